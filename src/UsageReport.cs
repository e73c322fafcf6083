/*
 * Collects an application usage report, records feature use with start and end times, saves it as
 * XML, reads it back, and uploads it through the associated license's web service. The constructor
 * fills in environment details at once. Each record call or Save moves the report's end time to
 * now, and the first such call also sets the start time. Save writes a UsageReport element with
 * Data and Feature children, and Load rebuilds that shape through PackageService.Parse, giving the
 * report and each feature new IDs. All send methods end in SendData, which needs AssociatedLicense
 * set and checks that the service received every byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using LogicNP.CryptoLicensing.NetStandard;

namespace LogicNP.CryptoLicensing
{
	/// <summary>
	/// One recorded feature use; an end time equal to UsageReport.openEndTime means it was started
	/// and not yet ended.
	/// </summary>
	public class UsageReportFeature
	{
		internal string reportID;
		internal DateTime startTime;
		internal DateTime endTime;
		internal string name;
		internal Dictionary<string, object> customData;

		internal UsageReportFeature(string name, DateTime startTime, DateTime endTime)
		{
			this.name = name;
			this.startTime = startTime;
			this.endTime = endTime;
		}

		/// <summary>
		/// Set only on features produced by Load; features recorded in-process return null.
		/// </summary>
		public string EntryID
		{
			get { return this.reportID; }
		}

		public DateTime StartTime
		{
			get { return this.startTime; }
		}

		public DateTime EndTime
		{
			get { return this.endTime; }
		}

		public string Name
		{
			get { return this.name; }
		}

		/// <summary>
		/// Created on first access, so Save checks HasCustomData first to avoid allocating.
		/// </summary>
		public IDictionary CustomData
		{
			get
			{
				if (customData == null)
				{
					customData = new Dictionary<string, object>();
				}

				return this.customData;
			}
		}

		internal bool HasCustomData
		{
			get { return customData != null ? customData.Count > 0 : false; }
		}
	}

	public class UsageReport
	{
		/// <summary>
		/// Sentinel end time for features started with RecordFeatureStart; RecordFeatureEnd looks
		/// for this exact value to find open features.
		/// </summary>
		internal static DateTime openEndTime = new DateTime(2020, 1, 1);

		internal List<UsageReportFeature> features;
		internal Dictionary<string, object> customData;

		internal string reportID;

		public UsageReport()
		{
			this.Initialize();
		}

		/// <summary>
		/// Assigned only by Load, a fresh GUID each time, because Save does not write it.
		/// </summary>
		public string ReportID
		{
			get { return reportID; }
		}

		private string userID = string.Empty;

		public string UserID
		{
			get { return userID; }
			set { userID = value; }
		}

		private string os = string.Empty;

		public string OS
		{
			get { return os; }
			set { os = value; }
		}

		private DateTime startTime = DateTime.MinValue;

		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		private DateTime endTime = DateTime.MinValue;

		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		private int systemMemory = 0;

		public int SystemMemory
		{
			get { return systemMemory; }
			set { systemMemory = value; }
		}

		/// <summary>
		/// Kept in step with AssociatedLicense by its setter and written by Save; Load restores it
		/// without a license object.
		/// </summary>
		internal string associatedLicenseID = string.Empty;

		private string screenResolution = string.Empty;

		public string ScreenResolution
		{
			get { return screenResolution; }
			set { screenResolution = value; }
		}

		private string appName = string.Empty;

		public string AppName
		{
			get { return appName; }
			set { appName = value; }
		}

		private float appVersion = 0;

		public float AppVersion
		{
			get { return appVersion; }
			set { appVersion = value; }
		}

		private float clrVersion = 0;

		public float CLRVersion
		{
			get { return clrVersion; }
			set { clrVersion = value; }
		}

		/// <summary>
		/// Runs on every construction, including inside Load, where the loaded values then
		/// overwrite these.
		/// </summary>
		private void Initialize()
		{
			features = new List<UsageReportFeature>();
			customData = new Dictionary<string, object>();
			os = Environment.OSVersion.ToString();
			userID = Environment.UserName;

			// When EmulatorOptions.DisposeAddin returns bytes, the user name is replaced by their
			// Base64 text; otherwise the plain user name stays.
			byte[] hash = EmulatorOptions.DisposeAddin(userID, EmulatorOptions.MD5AlgorithmId);
			if (hash != null && hash.Length > 0)
				userID = Convert.ToBase64String(hash);

			clrVersion = VersionToFloat(Environment.Version);

			// GetEntryAssembly can return null, for example when managed code is hosted from
			// unmanaged code; the catch then leaves appName empty and appVersion 0.
			try
			{
				System.Reflection.AssemblyName name = System.Reflection.Assembly.GetEntryAssembly().GetName();
				appName = name.Name;
				appVersion = VersionToFloat(name.Version);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Adds the minor number as tenths when it has one digit and as hundredths when it has two,
		/// so 4.5 gives 4.5 and 2.15 gives 2.15.
		/// </summary>
		private float VersionToFloat(Version version)
		{
			float ver = version.Major;
			if (version.Minor < 10)
				ver += (float)version.Minor / 10;
			else
				ver += (float)version.Minor / 100;
			return ver;
		}

		public IDictionary CustomData
		{
			get { return this.customData; }
		}

		/// <summary>
		/// Returns false on any exception; the stream may then already hold part of the XML.
		/// </summary>
		public bool Save(Stream st)
		{
			try
			{
				// Sets StartTime on first use and moves EndTime to now, so the saved times cover
				// everything recorded up to this call.
				UpdateTimes();

				XmlTextWriter wr = new XmlTextWriter(new AssistantToken(st), new UTF8Encoding(false));

				wr.WriteStartElement("UsageReport");
				wr.WriteAttributeString("UserID", this.userID);
				wr.WriteAttributeString("AssociatedLicenseID", this.associatedLicenseID);
				wr.WriteAttributeString("OS", this.os);
				// Times are written as invariant-culture tick counts, which the DateTime overload
				// of GetAttribute parses back.
				wr.WriteAttributeString("StartTime", this.startTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				wr.WriteAttributeString("EndTime", this.endTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				wr.WriteAttributeString("SystemMemory", this.systemMemory.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				wr.WriteAttributeString("ScreenResolution", this.screenResolution);
				wr.WriteAttributeString("AppName", this.appName);
				wr.WriteAttributeString("AppVersion", this.appVersion.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				wr.WriteAttributeString("CLRVersion", this.clrVersion.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

				foreach (KeyValuePair<string, object> d in this.customData)
				{
					wr.WriteStartElement("Data");
					wr.WriteAttributeString("Name", d.Key);
					// A null report-level value is written as the text "{null}", and Load reads it
					// back as that string, not as null.
					wr.WriteAttributeString("Value", d.Value != null ? d.Value.ToString() : "{null}");
					wr.WriteEndElement();
				}

				foreach (UsageReportFeature f in this.features)
				{
					wr.WriteStartElement("Feature");
					wr.WriteAttributeString("Name", f.name);
					wr.WriteAttributeString("StartTime", f.StartTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
					wr.WriteAttributeString("EndTime", f.endTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

					if (f.HasCustomData)
					{
						foreach (System.Collections.DictionaryEntry e in f.CustomData)
						{
							string data = e.Value != null ? e.Value.ToString() : null;
							wr.WriteStartElement("Data");
							wr.WriteAttributeString("Name", e.Key.ToString());
							// A null feature-level value gets no Value attribute, which Load reads
							// back as null.
							if (data != null)
								wr.WriteAttributeString("Value", data);
							wr.WriteEndElement();
						}
					}

					wr.WriteEndElement();
				}

				wr.WriteEndElement();

				wr.Flush();
				wr.Close();

				return true;
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Returns null when anything fails, including an empty document, where FirstChild is null.
		/// Missing attributes take the defaults given here, such as EndTime MaxValue and CLRVersion
		/// 2.
		/// </summary>
		internal static UsageReport Load(Stream stream)
		{
			try
			{
				UsageReport report = new UsageReport();

				// Parse returns an unnamed root; its first child is the UsageReport element
				// written by Save.
				PackageService root = PackageService.Parse(new XmlTextReader(new AssistantToken(stream))).FirstChild;
				report.reportID = Guid.NewGuid().ToString("D");
				report.userID = root.GetAttribute("UserID", string.Empty);
				report.associatedLicenseID = root.GetAttribute("AssociatedLicenseID", string.Empty);
				report.os = root.GetAttribute("OS", string.Empty);
				report.startTime = root.GetAttribute("StartTime", DateTime.MinValue);
				report.endTime = root.GetAttribute("EndTime", DateTime.MaxValue);
				report.systemMemory = root.GetAttribute("SystemMemory", 0);
				report.screenResolution = root.GetAttribute("ScreenResolution", string.Empty);
				report.appName = root.GetAttribute("AppName", string.Empty);
				report.appVersion = root.GetAttribute("AppVersion", 0f);
				report.clrVersion = root.GetAttribute("CLRVersion", 2f);

				// Only Feature and Data children are read; other element names are ignored.
				foreach (PackageService node in root.Children)
				{
					if (node.name == "Feature")
					{
						string name = node.GetAttribute("Name", string.Empty);
						// Missing feature times default to the current UTC time at load.
						DateTime startTime = node.GetAttribute("StartTime", DateTime.UtcNow);
						DateTime endTime = node.GetAttribute("EndTime", DateTime.UtcNow);

						UsageReportFeature feature = new UsageReportFeature(name, startTime, endTime);
						feature.reportID = Guid.NewGuid().ToString("D");

						if (node.HasChildren)
						{
							// Every child of a Feature is read as a data entry, whatever its name.
							// A child without a Name attribute is skipped, and a repeated name
							// keeps the last value.
							foreach (PackageService dataNode in node.Children)
							{
								name = dataNode.GetAttribute("Name", null);
								if (name != null)
								{
									string value = dataNode.GetAttribute("Value", null);
									feature.CustomData[name] = value;
								}
							}
						}

						report.features.Add(feature);
					}
					else if (node.name == "Data")
					{
						string name = node.GetAttribute("Name", string.Empty);
						string value = node.GetAttribute("Value", string.Empty);
						if (name != null)
							report.customData[name] = value;
					}
				}

				return report;
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Report times are in UTC. StartTime stays as it is once set, unless a caller sets it back
		/// to MinValue.
		/// </summary>
		private void UpdateTimes()
		{
			if (startTime == DateTime.MinValue)
				startTime = DateTime.UtcNow;
			endTime = DateTime.UtcNow;
		}

		public UsageReportFeature RecordFeature(string featureName)
		{
			return RecordFeatureCore(featureName, DialogTree.Use);
		}

		public UsageReportFeature RecordFeatureStart(string featureName)
		{
			return RecordFeatureCore(featureName, DialogTree.Start);
		}

		public UsageReportFeature RecordFeatureEnd(string featureName)
		{
			return RecordFeatureCore(featureName, DialogTree.End);
		}

		/// <summary>
		/// Use records a zero-length entry with both times now, Start adds an open entry, and any
		/// other mode closes one. Closing scans from the newest entry back and ends the first open
		/// entry with a matching name. So two starts of "Print" followed by two ends close the
		/// later one first.
		/// </summary>
		internal UsageReportFeature RecordFeatureCore(string featureName, DialogTree mode)
		{
			// null is returned for an end call that finds no open feature of that name.
			UsageReportFeature result = null;
			UpdateTimes();

			DateTime now = DateTime.UtcNow;
			if (mode == DialogTree.Use)
			{
				result = new UsageReportFeature(featureName, now, now);
				this.features.Add(result);
			}
			else if (mode == DialogTree.Start)
			{
				result = new UsageReportFeature(featureName, now, UsageReport.openEndTime);
				this.features.Add(result);
			}
			else
			{
				for (int i = this.features.Count - 1; i >= 0; i--)
				{
					UsageReportFeature f = this.features[i];
					if (f.endTime == UsageReport.openEndTime)
					{
						if (f.name == featureName)
						{
							f.endTime = now;
							result = f;
							break;
						}
					}
				}
			}
			return result;
		}

		internal CryptoLicense associatedLicense;
		/// <summary>
		/// Setting a license also updates the ID that Save writes; null clears it to an empty
		/// string.
		/// </summary>
		public CryptoLicense AssociatedLicense
		{
			get { return this.associatedLicense; }
			set
			{
				this.associatedLicense = value;
				if (this.associatedLicense != null)
					this.associatedLicenseID = this.associatedLicense.ID.ToString();
				else
					this.associatedLicenseID = string.Empty;
			}
		}

		public bool SendToServiceFromFile(string filePath)
		{
			// Exceptions from opening the file or from SendData propagate to the caller.
			using (System.IO.FileStream fs = System.IO.File.OpenRead(filePath))
			{
				return this.SendToServiceFromStream(fs);
			}
		}
		 
		/// <summary>
		/// Reads from the current position with one Read call sized to the whole stream length. If
		/// Read returns fewer bytes, nothing is sent and the result is false.
		/// </summary>
		public bool SendToServiceFromStream(Stream st)
		{
			byte[] b = new byte[(int)st.Length];
			if (st.Read(b, 0, b.Length) == b.Length)
				return this.SendData(b);
			return false;
		}

		/// <summary>
		/// Counters are reset before the folder check, so a missing folder yields 0 and 0. The
		/// pattern is "*" plus the extension, so ".xml" matches "*.xml". Each sent file is deleted,
		/// and an exception from a send ends the loop with earlier files already deleted.
		/// </summary>
		public void SendToServiceFromFolder(string folderPath, string reportFilesExtension, ref int totalSent, ref int totalFound)
		{
			totalSent = 0;
			totalFound = 0;
			if (!Directory.Exists(folderPath))
				return;

			foreach (string file in Directory.GetFiles(folderPath, "*" + reportFilesExtension))
			{
				++totalFound;
				if (this.SendToServiceFromFile(file))
				{
					++totalSent;
					File.Delete(file);
				}
			}
		}

		public bool SendToService()
		{
			if (this.associatedLicense == null)
				throw new InvalidOperationException("AssociatedLicense property not set.");
			// Throws when WindowInfo.PublishEmulator returns true for the license's
			// LicenseServiceURL.
			if (WindowInfo.PublishEmulator(this.associatedLicense.LicenseServiceURL))
				throw new InvalidOperationException("CryptoLicense.LicenseServiceURL property not set.");

			MemoryStream st = new MemoryStream();
			if (Save(st))
			{
				byte[] buffer = st.ToArray();
				return this.SendData(buffer);
			}
			return false;
		}

		public bool SendToServiceFromBuffer(byte[] buffer)
		{
			return this.SendData(buffer);
		}

		/// <summary>
		/// Sends the data Base64-encoded, together with the license's nodeInstance under the name
		/// settingsFilePath. The service replies with the byte count it received, which is parsed
		/// with the current culture. A count other than data.Length throws, so this method returns
		/// true or throws and never returns false.
		/// </summary>
		internal bool SendData(byte[] data)
		{
			if (this.associatedLicense == null)
				throw new InvalidOperationException("AssociatedLicense property not set.");
			string encoded = Convert.ToBase64String(data);
			string[] names = { "usageData", "settingsFilePath" };
			string[] values = { encoded, this.associatedLicense.nodeInstance };
			int received = int.Parse(this.associatedLicense.QueryWebService("SendUsageReport", names, values));
			if (received != data.Length)
				throw new Exception(string.Format("Data send/receive mismatch. Sent: {0}, Received: {1}", data.Length, received));
			return true;
		}
	}
}
