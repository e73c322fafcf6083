/*
 * Records feature use on a report tied to a licence that fails validation, saves the report as XML
 * to a stream, then reads it back to check the licence ID, custom data and feature entries.
 */
using System;
using System.IO;
using System.Xml;
using LogicNP.CryptoLicensing;
using Xunit;

namespace Security.Tests
{
	public class UsageReportTests
	{
		[Fact]
		public void FeaturesAreRecordedAndSavedWithTheLicence()
		{
			CryptoLicense license = TestKeys.Refused();
			UsageReport report = new UsageReport();
			report.AssociatedLicense = license;
			report.CustomData["plan"] = "trial";

			UsageReportFeature once = report.RecordFeature("Print");
			Assert.Equal(once.StartTime, once.EndTime);
			UsageReportFeature first = report.RecordFeatureStart("Edit");
			UsageReportFeature second = report.RecordFeatureStart("Edit");
			// Ending "Edit" closes the newest open entry first, and a third end with none left
			// open gives null.
			Assert.Same(second, report.RecordFeatureEnd("Edit"));
			Assert.Same(first, report.RecordFeatureEnd("Edit"));
			Assert.Null(report.RecordFeatureEnd("Edit"));
			Assert.True(first.EndTime >= first.StartTime);
			once.CustomData["pages"] = 3;

			MemoryStream stream = new MemoryStream();
			Assert.True(report.Save(stream));
			// Save leaves the stream open, so it can be rewound and loaded.
			Assert.True(stream.CanWrite);
			stream.Position = 0;
			XmlDocument document = new XmlDocument();
			document.Load(stream);
			XmlElement root = document.DocumentElement;
			Assert.Equal(license.ID.ToString(), root.GetAttribute("AssociatedLicenseID"));
			Assert.Equal("trial", ((XmlElement)root.SelectSingleNode("Data[@Name='plan']")).GetAttribute("Value"));
			// Three entries: Print plus both Edit entries.
			Assert.Equal(3, root.SelectNodes("Feature").Count);
			// The integer 3 set after recording is saved as the text "3".
			Assert.Equal("3", ((XmlElement)root.SelectSingleNode("Feature[@Name='Print']/Data[@Name='pages']")).GetAttribute("Value"));
		}
	}
}
