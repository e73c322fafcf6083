using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LicenseService;
using LogicNP.CryptoLicensing;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The licence-service stand-in from stubs/LicenseService on a free loopback port.
	/// </summary>
	public sealed class StandInFixture : IDisposable
	{
		public readonly string Url;
		private readonly StandIn standIn;

		public StandInFixture()
		{
			this.Url = "http://127.0.0.1:" + FreePort() + "/";
			this.standIn = new StandIn(this.Url);
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			this.standIn.Dispose();
		}
	}

	public class ServiceTests : IClassFixture<StandInFixture>
	{
		private readonly string url;

		public ServiceTests(StandInFixture fixture)
		{
			this.url = fixture.Url;
		}

		private CryptoLicense Connected()
		{
			CryptoLicense license = TestKeys.Refused();
			license.LicenseServiceURL = this.url;
			return license;
		}

		[Fact]
		public void QueryWebServiceThrowsTheRefusalAfterInitWebRequest()
		{
			CryptoLicense license = Connected();
			Uri seen = null;
			license.OnInitWebRequest += (sender, e) => seen = e.Request.RequestUri;
			LicenseServiceException e = Assert.Throws<LicenseServiceException>(() => license.QueryWebService("Activate", new[] { "a" }, new[] { "b" }));
			Assert.StartsWith("Activate refused", e.Message);
			Assert.Equal(new Uri(this.url + "Activate"), seen);
			Assert.Equal(string.Empty, license.QueryWebService("PingLicenseService", new string[0], new string[0]));
		}

		[Fact]
		public void PingReportsWhetherTheServiceAnswers()
		{
			CryptoLicense license = Connected();
			// A null settings path reads back as empty.
			license.LicenseServiceSettingsFilePath = null;
			Assert.Equal(string.Empty, license.LicenseServiceSettingsFilePath);
			// Ping gives null when the service answers and otherwise returns the exception:
			// InvalidOperationException with no URL, WebException when nothing listens on the
			// port.
			Assert.Null(license.PingLicenseService());

			license.LicenseServiceURL = "";
			Assert.IsType<InvalidOperationException>(license.PingLicenseService());
			license.LicenseServiceURL = "http://127.0.0.1:" + StandInFixture.FreePort() + "/";
			Assert.IsType<WebException>(license.PingLicenseService());
		}

		[Fact]
		public void EveryLicenceCallIsRefused()
		{
			CryptoLicense license = Connected();
			Assert.Equal(SerialValidationResult.Failed, license.GetLicenseFromSerial("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-34567-8", "user"));
			Assert.StartsWith("ValidateSerial refused", license.GetStatusException(LicenseStatus.SerialCodeInvalid).Message);

			Assert.True(license.IsLicenseDisabledInService());
			Assert.StartsWith("IsLicenseDisabled refused", license.GetStatusException(LicenseStatus.NotValidated).Message);
			// A refused count comes back as int.MaxValue, and Status stays SignatureInvalid
			// through all these calls.
			Assert.Equal(int.MaxValue, license.GetCurrentActivationCount());
			Assert.Equal(int.MaxValue, license.GetRemainingActivationCount());
			Assert.StartsWith("GetRemainingActivationCount refused", license.GetStatusException(LicenseStatus.NotValidated).Message);
			Assert.False(license.IsCurrentMachineActivated());
			Assert.False(license.EnableInLicenseService());
			Assert.False(license.DisableInLicenseService());
			Assert.False(license.GetLicenseFromProfile("profile", null));
			Assert.StartsWith("GetLicenseFromProfile refused", license.GetStatusException(LicenseStatus.NotValidated).Message);
			Assert.Null(license.GetSerialFromProfile("profile"));
#pragma warning disable CS0618
			Assert.False(license.RenewLicense(null));
#pragma warning restore CS0618
			Assert.False(license.UpdateLicense("user"));
			Assert.StartsWith("UpdateLicense refused", license.GetStatusException(LicenseStatus.NotValidated).Message);
			Assert.False(license.RetrieveLicenseCodeFromCustomerDeployedLicenseService("request.xml"));
			Assert.Null(license.DeactivateCustomerDeployedLicenseService());
			Assert.StartsWith("DeactivateCustomerDeployedLicenseService refused", license.GetStatusException(LicenseStatus.Deactivated).Message);
			Assert.Equal(LicenseStatus.SignatureInvalid, license.Status);
		}

		[Fact]
		public void UsageReportsAreSentFromEverySource()
		{
			UsageReport report = new UsageReport();
			// Sending needs both an associated license and a service URL; without either it throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => report.SendToService());
			CryptoLicense license = TestKeys.Refused();
			report.AssociatedLicense = license;
			Assert.Throws<InvalidOperationException>(() => report.SendToService());
			license.LicenseServiceURL = this.url;

			report.RecordFeature("Open");
			Assert.True(report.SendToService());
			Assert.True(report.SendToServiceFromBuffer(new byte[] { 0xFB, 0xFF, 0xFE }));

			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			for (int i = 0; i < 2; i++)
			{
				using (FileStream file = File.Create(Path.Combine(folder, i + ".report")))
					Assert.True(report.Save(file));
			}
			File.WriteAllText(Path.Combine(folder, "other.txt"), "not a report");
			using (FileStream file = File.OpenRead(Path.Combine(folder, "0.report")))
				Assert.True(report.SendToServiceFromStream(file));
			Assert.True(report.SendToServiceFromFile(Path.Combine(folder, "1.report")));

			int sent = -1, found = -1;
			// Both counters start at -1 and end at 2, so they are set, not added to. Only files
			// with the extension are counted and sent, and those sent are deleted, leaving
			// other.txt.
			report.SendToServiceFromFolder(folder, ".report", ref sent, ref found);
			Assert.Equal(2, found);
			Assert.Equal(2, sent);
			Assert.Equal(new[] { Path.Combine(folder, "other.txt") }, Directory.GetFiles(folder));
			Directory.Delete(folder, true);
		}
	}
}
