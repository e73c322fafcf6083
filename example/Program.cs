// Validates a licence code against a validation key and, given a licence service URL, sends a
// usage report tied to that licence.
using System;
using LogicNP.CryptoLicensing;

if (args.Length < 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <validationKey> <licenseCode> [serviceUrl]");
	return 2;
}

CryptoLicense license = new CryptoLicense(args[1], args[0]);
Console.WriteLine("Status: " + license.Status);
Console.WriteLine(license.GetAllStatusExceptionsAsString());

if (args.Length > 2)
{
	license.LicenseServiceURL = args[2];
	UsageReport report = new UsageReport();
	report.AssociatedLicense = license;
	report.RecordFeature("Example");
	try
	{
		Console.WriteLine("Usage report sent: " + report.SendToService());
	}
	catch (Exception e)
	{
		Console.WriteLine("Usage report not sent: " + e.Message);
	}
}
return 0;
