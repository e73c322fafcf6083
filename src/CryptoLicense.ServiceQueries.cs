using LogicNP.CryptoLicensing.NetStandard;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using System.Runtime.InteropServices;

namespace LogicNP.CryptoLicensing {
	/// <summary>
	/// This class is the client-side representation (deserialized) of the 
	/// customer license and provides public interface for the developer to
	/// retrieve licensee and feature information, and to validate the license.
	/// </summary> 
	public partial class CryptoLicense {
		/// <param name="separator">The separator character used to separate field name/value pairs 
		/// in the UserData string.</param>
        /// <summary>
		/// Returns the parsed custom user information. For example, if UserData format is 
		/// &lt;em&gt;key1=value1:key2=value2&lt;/em&gt;, call ParseUserData(":") and you will
		/// get a dictionary containing:
		/// key1 -> value1
		/// key2 -> value2
		/// </summary>
		[ComVisible(false)]
        public Dictionary<string, string> ParseUserData(string separator) {
			AllocateFile();
			return ParseStringGetValues(this.urlInstance, separator);
		}

		/// <param name="userData">User data string.</param>
		/// <param name="fieldName">Field name for which to return the value</param>
		/// <param name="separator">The separator character used to separate field name/value pairs in the UserData</param>
		/// <returns></returns>
		/// <summary>
		/// Parse the specified user data string and return the field value.
		/// </summary>
		public static string GetUserDataFieldValueFromString(string userData, string fieldName, string separator) {
			if (userData == null || userData == "") return null;
			if (separator == null || separator == "") return null;
			if (fieldName == null || fieldName == "") return null;
			// Both strings get the separator prefixed so the first field matches the same way as
			// later ones, and a name only matches at the start of a field. Example: userData
			// "a=1:ab=2", field "ab", separator ":" gives s2 ":a=1:ab=2" and s1 ":ab", found at
			// index 4, so the value starts at index 8 and is "2".
			string s1 = separator + fieldName;
			string s2 = separator + userData;
			int i = 0;
			while (i < s2.Length) {
				i = s2.IndexOf(s1, i);
				if (i == -1) return null;
				i += s1.Length;
				// A field name at the very end with no '=' after it yields null.
				if (i >= s2.Length) return null;
				// A match must be followed directly by '=', so field "a" does not match "ab=2". On
				// a miss the search resumes one character further on.
				if (s2[i] != '=') {
					i++;
					continue;
				}
				i++;
				// The value runs up to the next separator or the end of the string, so it may
				// itself contain '='.
				int j = s2.IndexOf(separator, i);
				if (j == -1) return s2.Substring(i);
				return s2.Substring(i, j - i);
			}
			return null;
		}

		/// <summary>
		/// Parse the UserData and return the field value.
		/// </summary>
		public string GetUserDataFieldValue(string fieldName, string separator) {
			return CryptoLicense.GetUserDataFieldValueFromString(this.urlInstance, fieldName, separator);
		}

		/// <param name="str">User data string</param>
		/// <summary>
		/// Utility function that callers can use to parse their custom user information that is normally retrieved
		/// by the ParseUserData method.
		/// </summary>
		public static Dictionary<string, string> ParseStringGetValues(string str, string separator) {
			try {
				Dictionary<string, string> map = new Dictionary<string, string>();
				// When WindowInfo.PublishEmulator accepts the input, an empty map is returned,
				// whereas any exception below yields null. Callers must handle both.
				if (WindowInfo.PublishEmulator(str))
					return map;
				string[] separators = new string[1];
				separators[0] = separator;
				foreach (string s in WindowInfo.FormatStream(str, separators)) {
					// Only the first '=' splits key from value; segments without '=' are skipped
					// and a segment starting with '=' gives an empty key.
					int k = s.IndexOf('=');
					if (k >= 0) {
						string sKey = s.Substring(0, k);
						string sVal = s.Substring(k + 1);
						// Duplicate keys do not throw; the last occurrence wins.
						map[sKey] = sVal;
					}
				}
				return map;
			} catch {
			}
			return null;
		}

		/// <summary>
		/// Resets the alleged tampering status of the evaluation license so that the ValidationStatus can 
		/// revert to Valid if the tampering is not detected.
		/// </summary>
		public void ResetEvaluationInfo() {
			bool valid = AllocateFile();
			// Only acts when the ActivatorToken.colorCache flag is set in optionsInitialized.
			if ((optionsInitialized & ActivatorToken.colorCache) != 0)
				HideActivator.FormatCommand();
		}

        /// <summary>
		/// Indicates whether evaluation information has been tampered with.
		/// If the original customer license was not of the Evaluation type,
		/// this method will always return false.
		/// </summary>
        [Obsolete("Instead, validate the license using the CryptoLicense.Status property and check for a status code of LicenseStatus.EvaluationTampered")]
        public bool IsEvaluationTampered() {
			bool valid = AllocateFile();
			// Without the colorCache flag this always reports false.
			if ((optionsInitialized & ActivatorToken.colorCache) != 0)
				return HideActivator.TestActivator;
			else return false;
		}

		/// <summary>
		/// Call this method to determine whether the current customer license is disabled.
		/// </summary>
		/// <remarks>Calling this method results in a network call to the licensing service.</remarks>
		public bool IsLicenseDisabledInService() {
			// Starts as true, so any failure or empty response reports the license as disabled.
			// The exception, if any, is kept in parentUri under LicenseStatus.NotValidated.
			bool bRet = true;
			try {
				//Create data to send
				string[] keys = EditorSettings.DisposeAddin(2);
				keys[0] = "licenseCode";
				keys[1] = "settingsFilePath";
				string[] valueArray = EditorSettings.DisposeAddin(2);
				// This query sends parentGenerator, while the activation queries send
				// PublishMenuItem().
				valueArray[0] = EncryptString(this.parentGenerator);
				valueArray[1] = nodeInstance;
				//Call web service function
				string sIsLicenseDisabled = this.QueryWebService("IsLicenseDisabled", keys, valueArray);
				// The response is decrypted only when non-empty per PublishEmulator, and parsed
				// only if the decrypted text passes the same check. Otherwise the default value is
				// returned.
				if (WindowInfo.PublishEmulator(sIsLicenseDisabled) == false) {
					sIsLicenseDisabled = this.DecryptString(sIsLicenseDisabled);
					if (WindowInfo.PublishEmulator(sIsLicenseDisabled) == false)
						bRet = bool.Parse(sIsLicenseDisabled);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return bRet;
		}

		/// <summary>
		/// Returns the current activation count from node locking server.
		/// </summary>
		public int GetCurrentActivationCount() {
			// On any failure Int32.MaxValue is returned and the exception is stored under
			// LicenseStatus.NotValidated. A caller can only tell this apart from a real count
			// through that stored exception.
			int iRet = Int32.MaxValue;
			try {
				//Create data to send
				string[] keys = new string[3];
				keys[0] = "licenseCode";
				keys[1] = "machineCodeString";
				keys[2] = "settingsFilePath";
				string[] valueArray = new string[3];
				valueArray[0] = EncryptString(this.PublishMenuItem());
				valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
				valueArray[2] = nodeInstance;
				//Call web service function
				string sCurrCount = this.QueryWebService("GetCurrentActivationCount", keys, valueArray);
				if (WindowInfo.PublishEmulator(sCurrCount) == false) {
					sCurrCount = this.DecryptString(sCurrCount);
					if (WindowInfo.PublishEmulator(sCurrCount) == false)
						iRet = Int32.Parse(sCurrCount);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return iRet;
		}

		/// <summary>
		/// Returns remaining activation count after current activations have been applied
		/// </summary>
		public int GetRemainingActivationCount() {
			// As with the current count, failure yields Int32.MaxValue, not zero.
			int iRet = Int32.MaxValue;
			try {
				//Create data to send
				string[] keys = new string[3];
				keys[0] = "licenseCode";
				keys[1] = "machineCodeString";
				keys[2] = "settingsFilePath";
				string[] valueArray = new string[3];
				valueArray[0] = EncryptString(this.PublishMenuItem());
				valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
				valueArray[2] = nodeInstance;
				//Call web service function
				string sRemainCount = this.QueryWebService("GetRemainingActivationCount", keys, valueArray);
				if (WindowInfo.PublishEmulator(sRemainCount) == false) {
					sRemainCount = this.DecryptString(sRemainCount);
					if (WindowInfo.PublishEmulator(sRemainCount) == false)
						iRet = Int32.Parse(sRemainCount);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return iRet;
		}

		/// <summary>
		/// Returns true if the current machine is activated for the license.
		/// </summary>
		public bool IsCurrentMachineActivated() {
			// Defaults to false, so a failed query reports the machine as not activated.
			bool bRet = false;
			try {
				//Create data to send
				string[] keys = EditorSettings.DisposeAddin(3);
				keys[0] = "licenseCode";
				keys[1] = "machineCodeString";
				keys[2] = "settingsFilePath";
				string[] valueArray = EditorSettings.DisposeAddin(3);
				valueArray[0] = EncryptString(this.PublishMenuItem());
				valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
				valueArray[2] = nodeInstance;
				//Call web service function
				string sIsActivated = this.QueryWebService("IsMachineActivated", keys, valueArray);
				if (WindowInfo.PublishEmulator(sIsActivated) == false) {
					sIsActivated = this.DecryptString(sIsActivated);
					if (WindowInfo.PublishEmulator(sIsActivated) == false)
						bRet = bool.Parse(sIsActivated);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return bRet;
		}

		/// <summary>
		/// Asks the licensing service to deactivate the customer-deployed license.
		/// Returns the service response, or null on failure.
		/// </summary>
		public string DeactivateCustomerDeployedLicenseService() {
			try {
				bool valid = this.AllocateFile();
				//Create data to send
				string[] keys = EditorSettings.DisposeAddin(1);
				keys[0] = "settingsFilePath";
				string[] valueArray = EditorSettings.DisposeAddin(1);
				valueArray[0] = nodeInstance;
				//Call web service function
				string sRet = this.QueryWebService("DeactivateCustomerDeployedLicenseService", keys, valueArray);
				// The raw response is returned without decryption, unlike the other service calls.
				// Failures are stored under LicenseStatus.Deactivated.
				if (WindowInfo.PublishEmulator(sRet) == false) {
					return sRet;
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.Deactivated] = e;
			};
			return null;
		}

		/// <summary>
		/// Call this method to de-associate the current machine from the license.
		/// </summary>
		/// <remarks>This function deactivates the license locally AND removes the 
		/// device activation from the licensing service.<para>IMPORTANT: You should always 
		/// check the status code returned when caling this method to ensure the license was 
		/// successfully deactivated.</para></remarks>
		public string Deactivate() {
			bool bRet = false;
			try {
				// Throws if AllocateFile fails; the catch records that under
				// LicenseStatus.Deactivated and null is returned.
				this.InsertPlugin();
				// The local deactivation record is written before the service is contacted. If it
				// cannot be written, the service is not called.
				if (this.SearchResource()) {
					//Create data to send
					string[] keys = EditorSettings.DisposeAddin(3);
					keys[0] = "licenseCode";
					keys[1] = "machineCodeString";
					keys[2] = "settingsFilePath";
					string[] valueArray = EditorSettings.DisposeAddin(3);
					valueArray[0] = EncryptString(this.PublishMenuItem());
					valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
					valueArray[2] = nodeInstance;
					//Call web service function
					string sIsDeactivated = this.QueryWebService("Deactivate", keys, valueArray);
					if (WindowInfo.PublishEmulator(sIsDeactivated) == false) {
						sIsDeactivated = this.DecryptString(sIsDeactivated);
						if (WindowInfo.PublishEmulator(sIsDeactivated) == false)
							bRet = bool.Parse(sIsDeactivated);
					}
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.Deactivated] = e;
			};
			// Only a confirmed service deactivation returns the deactivation code. Any other
			// outcome removes the local record again, so the device is not left deactivated
			// locally while still active on the service.
			if (bRet)
				return ProcessNode();
			else {
				bool b = DeleteDeactivationRecord();
				return null;
			}
		}

		/// <summary>
		/// Prefers the status exception stored for SignatureInvalid, if any, over the generic
		/// message.
		/// </summary>
		private void InsertPlugin() {
			if (this.AllocateFile() == false) {
				Exception e = GetStatusException(LicenseStatus.SignatureInvalid);
				if (e != null) throw e;
				else throw new Exception("Cyptographic validation failed - signature invalid");
			}
		}

		/// <summary>
		/// Call this method to de-associate the current machine from the license.
		/// Current device activation will NOT be removed from the licensing service.
		/// An Internet connection is not required to run this method.
		/// </summary>
		public string DeactivateLocally() {
			try {
				this.InsertPlugin();
				// Same local steps as Deactivate, but the service is never contacted. Null means
				// the record could not be written or validation failed.
				if (this.SearchResource()) {
					return ProcessNode();
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.Deactivated] = e;
			};
			return null;
		}
		/// <summary>
		/// Builds the deactivation code from currentVariable and fontList. DisableDockingPane must
		/// apply the same transform with the same constant to verify it. Any failure yields null.
		/// </summary>
		internal string ProcessNode() {
			try {
				byte[][] parts = DiskProvider.DisposeAddin(2);
				parts[0] = this.currentVariable;
				parts[1] = this.fontList;
				byte[] buf2 = EmulatorOptions.DisposeAddin(parts, 32771u);
				buf2 = WindowInfo.AddPage(buf2);
				byte[][] codeParts = DiskProvider.DisposeAddin(2);
				codeParts[0] = buf2;
				codeParts[1] = this.currentVariable;
				return WindowInfo.ViewBitmap(WindowInfo.DeleteRegistry(WindowInfo.FindServer(codeParts)), "-", 5, false);
			} catch { }
			return null;
		}
		internal bool DisableDockingPane(string code) {
			try {
				// The decoded code is split into an 8-byte header and the payload. A code shorter
				// than 8 bytes makes BlockCopy throw, which ends up as false.
				byte[] buf3 = WindowInfo.NavigateAssembly(code);
				byte[] header = DirectoryAttribute.DisposeAddin(8);
				Buffer.BlockCopy(buf3, 0, header, 0, 8);
				byte[] encodedData = DirectoryAttribute.DisposeAddin(buf3.Length - 8);
				Buffer.BlockCopy(buf3, 8, encodedData, 0, encodedData.Length);
				byte[][] parts = DiskProvider.DisposeAddin(2);
				parts[0] = encodedData;
				parts[1] = this.fontList;
				byte[] decodedLicenseInfo = EmulatorOptions.DisposeAddin(parts, 32771u);
				decodedLicenseInfo = WindowInfo.AddPage(decodedLicenseInfo);
				// The header must match the first 8 bytes recomputed from the payload and
				// fontList. Otherwise nothing is changed.
				if (WindowInfo.ListPane(header, 0, decodedLicenseInfo, 0, header.Length) == false)
					return false;
				this.ListActivity(encodedData);
				// After acceptance, parentGenerator is cleared and the status is forced to Valid.
				this.parentGenerator = string.Empty;
				this.timerHandle = LicenseStatus.Valid;
				this.lineCount = TemplateEventArgs.parentGenerator;
				return true;
			} catch { }
			return false;
		}
		public string GetRecordGUID(string recordKey) {
			// The ID depends on parentGenerator, so it changes once DisableDockingPane clears it.
			return WindowInfo.ReduceView(this.parentGenerator + recordKey);
		}
		private void ExitToolbox() {
			// Computed once and cached. Later changes to parentGenerator do not change the record
			// ID used by the deactivation-record methods.
			if (this.messageAvailable == null)
				this.messageAvailable = WindowInfo.ReduceView(this.parentGenerator, true);
		}
		internal bool UpdateConnection() {
			try {
				this.ExitToolbox();
				// Any exception counts as no record present.
				return this.IsDeactivationRecordPresent(this.messageAvailable);
			} catch { }
			return false;
		}
		/// <summary>
		/// A record counts as present only when the file content equals messageAvailable, not
		/// merely when the file exists. A missing file throws and yields false. Overrides must keep
		/// the same pairing with CreateDeactivationRecord.
		/// </summary>
		public virtual bool IsDeactivationRecordPresent(string recordID) {
			try {
				using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication()) {
					IsolatedStorageFileStream fs = new IsolatedStorageFileStream(recordID, FileMode.Open, storage);
					try {
						StreamReader r = new StreamReader(fs);
						string sID = r.ReadToEnd();
						r.Close();
						return (sID == this.messageAvailable);
					} finally {
						if (fs != null)
							((IDisposable)fs).Dispose();
					}
				}
			} catch { }
			return false;
		}
		internal bool SearchResource() {
			this.ExitToolbox();
			return this.CreateDeactivationRecord(this.messageAvailable);
		}
		public virtual bool CreateDeactivationRecord(string recordID) {
			try {
				using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication()) {
					// FileMode.Create overwrites an existing record. The content written is
					// messageAvailable, which the presence check compares against.
					IsolatedStorageFileStream fs = new IsolatedStorageFileStream(recordID, FileMode.Create, storage);
					try {
						StreamWriter w = new StreamWriter(fs);
						w.Write(this.messageAvailable);
						w.Close();
						return true;
					} finally {
						if (fs != null)
							((IDisposable)fs).Dispose();
					}
				}
			} catch { }
			return false;
		}
		/// <summary>
		/// Clears the locally stored deactivation record of the current device.
		/// </summary>
		/// <remarks>This method does not require an Internet connection and does not contact 
		/// the licensing service.</remarks>
		public bool DeleteDeactivationRecord() {
			try {
				this.ExitToolbox();
				return this.DeleteDeactivationRecord(this.messageAvailable);
			} catch { }
			return false;
		}
		public virtual bool DeleteDeactivationRecord(string recordID) {
			try {
				using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication()) {
					// The file is truncated rather than removed. Because the presence check
					// compares content, the emptied file no longer holds the record ID.
					IsolatedStorageFileStream fs = new IsolatedStorageFileStream(recordID, FileMode.Create, storage);
					try {
						return true;
					} finally {
						if (fs != null)
							((IDisposable)fs).Dispose();
					}
				}
			} catch { }
			return false;
		}
		/// <summary>
		/// Attempts to communicate with the license service. Returns null if communication succeeded.
		/// Otherwise, an exception is returned.
		/// </summary>
		public Exception PingLicenseService() {
			// The response content is ignored; only whether QueryWebService throws decides the
			// result.
			Exception retE = null;
			try {
				//Create data to send
				string[] keys = new string[1];
				keys[0] = "settingsFilePath";
				string[] valueArray = new string[1];
				valueArray[0] = nodeInstance;
				//Call web service function
				this.QueryWebService("PingLicenseService", keys, valueArray);
			} catch (Exception e) {
				retE = e;
			};
			return retE;
		}
		/// <summary>
		/// Call this method to enable the license at the node locking service.
		/// </summary>
		/// <returns></returns>
		public bool EnableInLicenseService() {
			try {
				//Create data to send
				string[] keys = new string[3];
				keys[0] = "licenseCode";
				keys[1] = "machineCodeString";
				keys[2] = "settingsFilePath";
				string[] valueArray = new string[3];
				valueArray[0] = EncryptString(this.parentGenerator);
				valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
				valueArray[2] = nodeInstance;
				//Call web service function
				string sEnabled = this.QueryWebService("EnableLicense", keys, valueArray);
				if (WindowInfo.PublishEmulator(sEnabled) == false) {
					sEnabled = this.DecryptString(sEnabled);
					if (WindowInfo.PublishEmulator(sEnabled) == false)
						return bool.Parse(sEnabled);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return false;
		}
		/// <summary>
		/// Call this method to disable the license in the node locking service.
		/// </summary>
		/// <returns></returns>
		public bool DisableInLicenseService() {
			try {
				//Create data to send
				string[] keys = new string[3];
				keys[0] = "licenseCode";
				keys[1] = "machineCodeString";
				keys[2] = "settingsFilePath";
				string[] valueArray = new string[3];
				valueArray[0] = EncryptString(this.parentGenerator);
				valueArray[1] = Convert.ToBase64String(this.GetLocalMachineCode());
				valueArray[2] = nodeInstance;
				//Call web service function
				string sEnabled = this.QueryWebService("DisableLicense", keys, valueArray);
				if (WindowInfo.PublishEmulator(sEnabled) == false) {
					sEnabled = this.DecryptString(sEnabled);
					if (WindowInfo.PublishEmulator(sEnabled) == false)
						return bool.Parse(sEnabled);
				}
			} catch (Exception e) {
				parentUri[LicenseStatus.NotValidated] = e;
			};
			return false;
		}

		private bool OrderProject() {
			try {
				//Create data to send
				string[] keys = EditorSettings.DisposeAddin(1);
				keys[0] = "settingsFilePath";
				string[] valueArray = EditorSettings.DisposeAddin(1);
				valueArray[0] = nodeInstance;
				//Call web service function
				string sServerTime = this.QueryWebService("GetServerTime", keys, valueArray);
				if (WindowInfo.PublishEmulator(sServerTime) == false) {
					sServerTime = this.DecryptString(sServerTime);
					if (WindowInfo.PublishEmulator(sServerTime) == false) {
						// The server sends UTC time as a Windows file-time tick count.
						DateTime dtServerTime = DateTime.FromFileTimeUtc(long.Parse(sServerTime));
						DateTime dtUTCNow = DateTime.UtcNow;
						// The allowed skew is 4 hours either way. Example: with server time 10:00
						// UTC, a local 13:59 passes and 14:01 fails.
						if (Math.Abs((dtServerTime - dtUTCNow).TotalHours) <= 4d)
							return true;
						else
							throw new Exception(string.Format("Local time ({0}) differs from server time ({1})", dtUTCNow, dtServerTime));
					}
				}
			} catch (Exception e) {
				// Both the skew exception and parse failures are stored under
				// LicenseStatus.LocalTimeInvalid. An empty response returns false without
				// recording anything.
				parentUri[LicenseStatus.LocalTimeInvalid] = e;
			};
			return false;
		}
		/// <summary>
		/// Specifies the settings file path to use for this instance. If null, will use 
		/// the default licensing service settings file path.
		/// </summary>
		public string LicenseServiceSettingsFilePath {
			get { return nodeInstance; }
			set {
				nodeInstance = value;
				// Null is stored as an empty string, so the settingsFilePath value sent to the
				// service is never null after a set.
				if (nodeInstance == null)
					nodeInstance = string.Empty;
			}
		}
		/// <summary>
		/// The event handler that handles CryptoLicense.OnLoadCustomInfo event.
		/// </summary>
		public event LoadSaveCustomInfoEventHandler OnLoadCustomInfo {
            add {
                // Lock-free add: retries until the field still holds the handler read before
                // combining, so concurrent subscribers are not lost. The other event accessors
                // follow the same pattern.
                LoadSaveCustomInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.loadCustomInfoHandler;
                    newHandler = (LoadSaveCustomInfoEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.loadCustomInfoHandler, newHandler, oldHandler) != oldHandler);
            }
            remove {
                LoadSaveCustomInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.loadCustomInfoHandler;
                    newHandler = (LoadSaveCustomInfoEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.loadCustomInfoHandler, newHandler, oldHandler) != oldHandler);
            }
		}

		/// <summary>
		/// Called to load custom information stored alongside the license.
		/// </summary>
		/// <remarks>If the CryptoLicense.OnLoadCustomInfo event is implemented and handles the request,
		/// CryptoLicense.LoadCustomInfo does NOT use .Net Isolated Storage; the functionality
		/// is delegated to the user of the licensing module through the CryptoLicense.OnLoadCustomInfo event.</remarks>
		protected internal virtual byte[] LoadCustomInfo() {
			if (this.loadCustomInfoHandler != null) {
				LoadSaveCustomInfoEventArgs args = new LoadSaveCustomInfoEventArgs(null);
				this.loadCustomInfoHandler(this, args);
				// A handler that does not set Handled falls through to isolated
				// storage, even though it ran.
				if (args.handled) return args.data;
			}

			// The custom-info file name carries a "Custom" suffix, so it never collides with the
			// evaluation file derived from parentGenerator alone. Load and Save must derive the
			// name identically, including the brace trimming.
			string fileName = WindowInfo.ReduceView(this.parentGenerator + "Custom");
			char[] braces = new char[2];
			braces[0] = '{';
			braces[1] = '}';
			fileName = fileName.Trim(braces);
			try {
				using (IsolatedStorageFile storageFile = IsolatedStorageFile.GetUserStoreForApplication()) {
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Open, storageFile)) {
						// The buffer is sized to the whole file. A missing file or any I/O error
						// yields null.
						byte[] custInfo = new byte[isfs.Length];
						isfs.Read(custInfo, 0, custInfo.Length);
						return custInfo;
					}
				}
			} catch {
			}
			return null;
		}

        /// <summary>
        /// The event handler that handles CryptoLicense.OnSaveCustomInfo event.
        /// </summary>
        public event LoadSaveCustomInfoEventHandler OnSaveCustomInfo {
            add {
                LoadSaveCustomInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.saveCustomInfoHandler;
                    newHandler = (LoadSaveCustomInfoEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.saveCustomInfoHandler, newHandler, oldHandler) != oldHandler);
            }
            remove {
                LoadSaveCustomInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.saveCustomInfoHandler;
                    newHandler = (LoadSaveCustomInfoEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.saveCustomInfoHandler, newHandler, oldHandler) != oldHandler);
            }
		}

		/// <summary>
		/// Called to save custom information alongside the license.
		/// </summary>
		/// <remarks>If the CryptoLicense.OnSaveCustomInfo event is implemented and handles the request,
		/// CryptoLicense.SaveCustomInfo does NOT use .Net Isolated Storage; the functionality
		/// is delegated to the user of the licensing module through the CryptoLicense.OnSaveCustomInfo event.</remarks>
		protected internal virtual void SaveCustomInfo(byte[] info) {
			if (this.saveCustomInfoHandler != null) {
				LoadSaveCustomInfoEventArgs args = new LoadSaveCustomInfoEventArgs(info);
				this.saveCustomInfoHandler(this, args);
				// Once a handler sets Handled, nothing is written to isolated storage.
				if (args.handled) return;
			}

			string fileName = WindowInfo.ReduceView(this.parentGenerator + "Custom");
			char[] braces = new char[2];
			braces[0] = '{';
			braces[1] = '}';
			fileName = fileName.Trim(braces);
			try {
				using (IsolatedStorageFile storageFile = IsolatedStorageFile.GetUserStoreForApplication()) {
					// FileMode.Create replaces earlier content. Errors are swallowed, so a failed
					// save is silent.
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Create, storageFile)) {
						isfs.Write(info, 0, info.Length);
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// The event handler that handles CryptoLicense.OnLoadEvaluationInfo event.
		/// </summary>
		public event LoadSaveEvaluationInfoEventHandler OnLoadEvaluationInfo {
            add {
                LoadSaveEvaluationInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.optionsMap;
                    newHandler = (LoadSaveEvaluationInfoEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.optionsMap, newHandler, oldHandler) != oldHandler);
            }
            remove {
                LoadSaveEvaluationInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.optionsMap;
                    newHandler = (LoadSaveEvaluationInfoEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.optionsMap, newHandler, oldHandler) != oldHandler);
            }
		}

		/// <summary>
		/// Called to load evaluation information.
		/// </summary>
		/// <remarks>If the CryptoLicense.OnLoadEvaluationInfo event is implemented and handles the request,
		/// CryptoLicense.LoadEvaluationInfo does NOT use .Net Isolated Storage; the functionality
		/// is delegated to the user of the licensing module through the CryptoLicense.OnLoadEvaluationInfo event.</remarks>
		protected internal virtual byte[] LoadEvaluationInfo() {
			if (this.optionsMap != null) {
				LoadSaveEvaluationInfoEventArgs args = new LoadSaveEvaluationInfoEventArgs(AssemblyLayout.filterList);
				this.optionsMap(this, args);
				// Same rule as custom info: only a handled request skips isolated storage.
				if (args.userDataInitialized) return args.filterList;
			}

			// Uses the name from parentGenerator with no suffix. SaveEvaluationInfo must use the
			// same derivation.
			string fileName = WindowInfo.ReduceView(this.parentGenerator);
			char[] braces = GroupScope.DisposeAddin(2);
			braces[0] = '{';
			braces[1] = '}';
			fileName = fileName.Trim(braces);
			try {
				using (IsolatedStorageFile storageFile = IsolatedStorageFile.GetUserStoreForApplication()) {
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Open, storageFile)) {
						byte[] evalInfo = DirectoryAttribute.DisposeAddin((int)isfs.Length);
						int iRead = isfs.Read(evalInfo, 0, evalInfo.Length);
						return evalInfo;
					}
				}
			} catch {
			}
			return null;
		}

		/// <summary>
		/// The event handler that handles CryptoLicense.OnSaveEvaluationInfo event.
		/// </summary>
		public event LoadSaveEvaluationInfoEventHandler OnSaveEvaluationInfo {
            add {
                LoadSaveEvaluationInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.captionID;
                    newHandler = (LoadSaveEvaluationInfoEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.captionID, newHandler, oldHandler) != oldHandler);
            }
            remove {
                LoadSaveEvaluationInfoEventHandler oldHandler, newHandler;
                do {
                    oldHandler = this.captionID;
                    newHandler = (LoadSaveEvaluationInfoEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref this.captionID, newHandler, oldHandler) != oldHandler);
            }
		}

		/// <summary>
		/// Called to save evaluation information.
		/// </summary>
		/// <remarks>If the CryptoLicense.OnSaveEvaluationInfo event is implemented and handles the request,
		/// CryptoLicense.SaveEvaluationInfo does NOT use .Net Isolated Storage; the functionality
		/// is delegated to the user of the licensing module through the CryptoLicense.OnSaveEvaluationInfo event.</remarks>
		protected internal virtual void SaveEvaluationInfo(byte[] info) {
			if (this.captionID != null) {
				LoadSaveEvaluationInfoEventArgs args = new LoadSaveEvaluationInfoEventArgs(info);
				this.captionID(this, args);
				if (args.userDataInitialized) return;
			}

			string fileName = WindowInfo.ReduceView(this.parentGenerator);
			char[] braces = GroupScope.DisposeAddin(2);
			braces[0] = '{';
			braces[1] = '}';
			fileName = fileName.Trim(braces);
			try {
				using (IsolatedStorageFile storageFile = IsolatedStorageFile.GetUserStoreForApplication()) {
					// Overwrites any previous evaluation data. Failures are swallowed.
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Create, storageFile)) {
						isfs.Write(info, 0, info.Length);
					}
				}
			} catch {
			}
		}
	}
}
