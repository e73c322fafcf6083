/*
 * Copies, checks and stores license state for CryptoLicense instances. CopySettingsFrom copies
 * license settings, re-points shared helper objects at the new owner and moves running state out
 * of the source. The feature checks test bit masks after the license has been loaded through
 * AllocateFile. The profile and update calls send their parameters through EncryptString to
 * QueryWebService and pass the reply through DecryptString. Load, Save and Remove handle assembly
 * resources and isolated storage, depending on StorageMode. Setting ValidationKey or StorageMode
 * resets validation state, and most failures are recorded in parentUri under
 * LicenseStatus.NotValidated instead of being thrown.
 */
namespace LogicNP.CryptoLicensing
{
    using LogicNP.CryptoLicensing.NetStandard;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;

    public partial class CryptoLicense
    {
        [ComVisible(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void CopySettingsFrom_WithState(CryptoLicense src)
        {
            // The full settings copy comes first, then lineCount is carried over as well, so the
            // target keeps the source's validation state rather than starting from scratch.
            this.CopySettingsFrom(src);
            this.lineCount = src.lineCount;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public virtual void CopySettingsFrom(CryptoLicense src)
        {
            // License-level fields go first; the helper objects and running state below are then
            // handed over to this instance.
            this.CopyLicenseSettingsFrom(src);
            this.parentGenerator = src.parentGenerator;
            this.uriInitialized = src.uriInitialized;
            if (this.uriInitialized != null)
            {
                // The helper's back-reference is pointed at this instance, so the helper now
                // reports to the copy even though src still holds a reference to the same object.
                this.uriInitialized.optionsInitialized = this;
            }
            this.managerToken = src.managerToken;
            if (this.managerToken != null)
            {
                this.managerToken.license = this;
            }
            this.timerHandle = src.timerHandle;
            // Running state must move last, after the shared helpers are rebound, because it
            // resets the source's fields.
            this.MoveRunningStateFrom(src);
        }

        /// <summary>
        /// Hands each running-state field to this instance and resets the source's field to a
        /// static default, so only one instance holds that state afterwards.
        /// </summary>
        private void MoveRunningStateFrom(CryptoLicense src)
        {
            this.nextPath = src.nextPath;
            src.nextPath = Line.filterList;
            this.rootName = src.rootName;
            src.rootName = MenuService.filterList;
            this.userDataCount = src.userDataCount;
            src.userDataCount = MenuService.filterList;
            this.currentFont = src.currentFont;
            // parentUrl is read from src before src.currentFont and src.parentUrl are reset below,
            // so both values reach this instance intact.
            this.parentUrl = src.parentUrl;
            src.currentFont = PcitureHelper.filterList;
            src.parentUrl = PackageContext.filterList;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void CopyLicenseSettingsFrom(CryptoLicense src)
        {
            this.optionsInitialized = src.optionsInitialized;
            this.cancelInstance = src.cancelInstance;
            this.nextVariable = src.nextVariable;
            this.categoryCount = src.categoryCount;
            // captionToken, the byte array that IsFeaturePresentEx tests, goes through
            // WindowInfo.SplitPackage instead of a plain reference copy.
            this.captionToken = WindowInfo.SplitPackage(src.captionToken);
            this.idEnabled = src.idEnabled;
            this.syncObjectInstance = src.syncObjectInstance;
            this.dataMap = src.dataMap;
            this.valuesInstance = src.valuesInstance;
            this.childPropStore = src.childPropStore;
            this.urlInstance = src.urlInstance;
            this.dataToken = src.dataToken;
            this.childId = src.childId;
            this.previousPropStore = src.previousPropStore;
            this.logID = src.logID;
            this.filterInitialized = src.filterInitialized;
            this.firstNames = src.firstNames;
            this.activeColor = src.activeColor;
            this.previousUserData = src.previousUserData;
            this.currentHandler = src.currentHandler;
            this.logInitialized = src.logInitialized;
            this.containerInitialized = src.containerInitialized;
            this.activeCaption = src.activeCaption;
            this.childVersion = src.childVersion;
            this.reasonHeader = src.reasonHeader;
            // AssemblyName.Clone gives this instance its own object, so a later change to one
            // instance's host assembly name does not show in the other; a null source gets the
            // static default.
            this.firstUrl = (src.firstUrl != null) ? (src.firstUrl.Clone() as AssemblyName) : TextFileLoader.filterList;
            this.Dispose(true);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsEvaluationExpired()
        {
            // Reads only the Status flags; a combined status that includes EvaluationExpired along
            // with other bits still returns true.
            return ((this.Status & LicenseStatus.EvaluationExpired) != 0);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsEvaluationLicense()
        {
            // AllocateFile runs first so the fields tested below are loaded. A lineCount other
            // than TemplateEventArgs.parentGenerator alone makes the result true; otherwise the
            // colorCache bit of optionsInitialized decides.
            this.AllocateFile();
            return ((this.lineCount != TemplateEventArgs.parentGenerator) ? true : ((this.optionsInitialized & ActivatorToken.colorCache) != 0));
        }

        /// <summary>
        /// Accepts a serial only if, after every '-' and 'Z' is removed, exactly 31 characters
        /// remain and WindowInfo.NavigateAssembly (the decoder DecodeFromBase32String uses) returns
        /// a non-null array. Null input returns false instead of throwing.
        /// </summary>
        internal static bool IncreaseSolution(string serial)
        {
            if (serial == null)
            {
                return false;
            }
            // Dashes are stripped before the length test, so a grouped serial such as blocks
            // joined by '-' is measured only by its remaining characters.
            serial = serial.Replace("-", string.Empty);
            serial = serial.Replace("Z", string.Empty);
            if (serial.Length != 0x1f)
            {
                return false;
            }
            if (WindowInfo.NavigateAssembly(serial) == null)
            {
                return false;
            }
            return true;
        }

        public static bool IsSerial(string str)
        {
            return CryptoLicense.IncreaseSolution(str);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsFeaturePresent(LicenseFeatures feature, bool considerHigherFeatures)
        {
            // Unless optionsDisposed is set, AllocateFile must succeed before any feature is
            // reported; a failed load gives false rather than an exception.
            if (!this.optionsDisposed && !this.AllocateFile())
            {
                return false;
            }
            if (this.categoryCount == 0)
            {
                return false;
            }
            // A direct bit match wins; with considerHigherFeatures the numeric value is compared
            // instead. For example, with categoryCount 8 and feature 2, the bit test fails but 8 >
            // 2 returns true.
            return ((this.categoryCount & feature) != 0) || (considerHigherFeatures && (this.categoryCount > feature));
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsFeaturePresentEx(int bitNum)
        {
            // Exact-bit check only; higher feature bits are not counted.
            return this.IsFeaturePresentEx(bitNum, false);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool IsFeaturePresentEx(int bitNum, bool considerHigherFeatures)
        {
            if (!this.optionsDisposed && !this.AllocateFile())
            {
                return false;
            }
            if (this.captionToken == null)
            {
                return false;
            }
            try
            {
                // bitNum is 1-based. For bitNum 10 this gives 9, so byte index 1 and bit 1, which
                // is mask 2 in captionToken[1].
                bitNum--;
                int num = bitNum / 8;
                int num2 = bitNum % 8;
                // A bit beyond the stored bytes counts as absent.
                if (num >= this.captionToken.Length)
                {
                    return false;
                }
                bool c = (this.captionToken[num] & (1 << (num2 & 0x1f))) > 0;
                if (c)
                {
                    return c;
                }
                if (considerHigherFeatures)
                {
                    int num3 = 1 << (num2 & 0x1f);
                    // The mask bit is clear here and the lower bits add up to at most mask - 1, so
                    // a byte value above the mask means some higher bit in the same byte is set.
                    // For example, byte 0x04 with mask 2 returns true.
                    if (this.captionToken[num] > num3)
                    {
                        return true;
                    }
                    // Any non-zero later byte holds a higher-numbered feature bit.
                    for (int i = num + 1; i < this.captionToken.Length; i++)
                    {
                        if (this.captionToken[i] != 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached on a missing feature and also when the empty catch swallows an error such as
            // a negative index.
            return false;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool GetLicenseFromProfile(string profileName, string userData)
        {
            // A null profile name throws, while a null userData is treated as an empty string.
            if (profileName == null)
            {
                throw new ArgumentNullException("profileName");
            }
            if (userData == null)
            {
                userData = string.Empty;
            }
            bool result = false;
            try
            {
                // Parameter names and values are matched by position; profile name and user data
                // go through EncryptString, while the machine code and nodeInstance are sent as
                // they are.
                string[] allocation = new string[] { "profileName", "userData", "machineCodeString", "settingsFilePath" };
                string[] localMachineCodeAsString = new string[] { this.EncryptString(profileName), this.EncryptString(userData), this.GetLocalMachineCodeAsString(), this.nodeInstance };
                string str = this.QueryWebService("GetLicenseFromProfile", allocation, localMachineCodeAsString);
                // DecryptString can throw, for example on a hash mismatch in RSA mode, and that
                // ends up in the catch below.
                str = this.DecryptString(str);
                if ((str != null) && (str.Length > 0))
                {
                    // Setting LicenseCode replaces the current license with the one the service
                    // returned.
                    this.LicenseCode = str;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Failures are stored under NotValidated instead of being thrown, and the method
                // returns false.
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string GetSerialFromProfile(string profileName)
        {
            if (profileName == null)
            {
                throw new ArgumentNullException("profileName");
            }
            string str = null;
            try
            {
                string[] defaultValue = new string[] { "profileName", "settingsFilePath" };
                string[] exceptionInfo = new string[] { this.EncryptString(profileName), this.nodeInstance };
                // The reply is decrypted the same way as in GetLicenseFromProfile; any failure is
                // recorded and gives null.
                string str2 = this.QueryWebService("GetSerialFromProfile", defaultValue, exceptionInfo);
                str = this.DecryptString(str2);
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
                return null;
            }
            return str;
        }

        [Obsolete("Use the UpdateLicense method instead."), MethodImpl(MethodImplOptions.PreserveSig), EditorBrowsable(EditorBrowsableState.Never)]
        public bool RenewLicense(string userData)
        {
            if (userData == null)
            {
                userData = string.Empty;
            }
            bool result = false;
            try
            {
                string[] allocation = new string[] { "licenseCode", "userData", "machineCodeString", "settingsFilePath" };
                // The current license code (parentGenerator) is sent encrypted so the service can
                // identify which license to renew.
                string[] localMachineCodeAsString = new string[] { this.EncryptString(this.parentGenerator), this.EncryptString(userData), this.GetLocalMachineCodeAsString(), this.nodeInstance };
                string str = this.QueryWebService("RenewLicense", allocation, localMachineCodeAsString);
                str = this.DecryptString(str);
                // Any non-empty reply is accepted, even if it equals the current code;
                // UpdateLicense differs on this point.
                if ((str != null) && (str.Length > 0))
                {
                    this.LicenseCode = str;
                    return true;
                }
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool UpdateLicense(string userData)
        {
            if (userData == null)
            {
                userData = string.Empty;
            }
            bool result = false;
            try
            {
                string[] allocation = new string[] { "licenseCode", "userData", "machineCodeString", "settingsFilePath" };
                string[] localMachineCodeAsString = new string[] { this.EncryptString(this.parentGenerator), this.EncryptString(userData), this.GetLocalMachineCodeAsString(), this.nodeInstance };
                string str = this.QueryWebService("UpdateLicense", allocation, localMachineCodeAsString);
                str = this.DecryptString(str);
                // A reply equal to the current code counts as no update, so the method returns
                // false and LicenseCode is left alone.
                if (((str != null) && (str.Length > 0)) && (this.parentGenerator != str))
                {
                    this.LicenseCode = str;
                    return true;
                }
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string EncodeToBase64String(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public byte[] DecodeFromBase64String(string str)
        {
            return Convert.FromBase64String(str);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string EncodeToBase32String(byte[] data)
        {
            // Delegates to WindowInfo.DeleteRegistry; Base64StringToBase32String uses the same
            // encoder.
            return WindowInfo.DeleteRegistry(data);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public byte[] DecodeFromBase32String(string str)
        {
            // Uses the same decoder that IncreaseSolution relies on to accept a serial.
            return WindowInfo.NavigateAssembly(str);
        }

        /// <summary>
        /// Returns null instead of throwing when the input is not valid Base64 or the encoder
        /// fails.
        /// </summary>
        public string Base64StringToBase32String(string base64String)
        {
            string str = null;
            try
            {
                byte[] data = Convert.FromBase64String(base64String);
                if (data != null)
                {
                    str = WindowInfo.DeleteRegistry(data);
                }
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Returns null when WindowInfo.NavigateAssembly fails or yields null, so an invalid input
        /// never throws.
        /// </summary>
        public string Base32StringToBase64String(string base32String)
        {
            string str = null;
            try
            {
                byte[] data = WindowInfo.NavigateAssembly(base32String);
                if (data != null)
                {
                    str = Convert.ToBase64String(data);
                }
            }
            catch
            {
            }
            return str;
        }

        public LicenseStorageMode StorageMode
        {
            get
            {
                return this.parentValues;
            }
            // Changing the mode discards earlier validation: status goes back to NotValidated,
            // lineCount is reset, Dispose runs and recorded errors are cleared.
            set
            {
                this.parentValues = value;
                this.timerHandle = LicenseStatus.NotValidated;
                this.lineCount = TemplateEventArgs.filterList;
                this.Dispose();
                this.parentUri.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public virtual bool Load()
        {
            bool flag = false;
            try
            {
                // The FromAssembly branch throws for missing settings, and the outer catch turns
                // those exceptions into recorded errors with a false result.
                if (this.parentValues == LicenseStorageMode.FromAssembly)
                {
                    if ((this.previousMessage == null) || (this.previousMessage == ""))
                    {
                        throw new Exception("The AssemblyStoragePath property is null/empty");
                    }
                    string resourcePath = this.previousMessage;
                    // UncheckBookmark runs before HostAssembly is tested, so it may fill in
                    // nextReason when it is not yet set.
                    this.UncheckBookmark();
                    if (this.nextReason == FunctionEditor.filterList)
                    {
                        throw new Exception("A host assembly is not specified via the HostAssembly property");
                    }
                    // Without a comma the path is a manifest resource name. With one, the part
                    // before the comma is the resource base name and the rest is the entry; for
                    // example "App.Lic.resources,Key" gives base "App.Lic" and entry "Key".
                    int index = resourcePath.IndexOf(',');
                    if (index == -1)
                    {
                        Stream manifestResourceStream = this.nextReason.GetManifestResourceStream(resourcePath);
                        if (manifestResourceStream == null)
                        {
                            throw new Exception("The resource specified via the AssemblyStoragePath property was not found");
                        }
                        // The resource is read as ASCII text and the whole content becomes the
                        // license code.
                        StreamReader reader = new StreamReader(manifestResourceStream, Encoding.ASCII);
                        this.LicenseCode = reader.ReadToEnd();
                        reader.Close();
                        manifestResourceStream.Close();
                        flag = true;
                    }
                    else
                    {
                        string baseName = resourcePath.Substring(0, index).Replace(".resources", string.Empty);
                        string name = resourcePath.Substring(index + 1);
                        ResourceManager manager = new ResourceManager(baseName, this.nextReason);
                        object resource = manager.GetObject(name);
                        if (resource == null)
                        {
                            throw new Exception("The resource specified via the AssemblyStoragePath property was not found");
                        }
                        // A non-string resource object yields a null LicenseCode, yet flag is
                        // still set to true.
                        this.LicenseCode = resource as string;
                        manager.ReleaseAllResources();
                        flag = true;
                    }
                }
                if (this.parentValues == LicenseStorageMode.ToIsolatedStorage)
                {
                    string storagePath = this.IsolatedStoragePath;
                    // Surrounding braces are removed, so "{abc}" and "abc" name the same isolated
                    // storage file.
                    storagePath = storagePath.Trim(new char[] { '{', '}' });
                    try
                    {
                        using (IsolatedStorageFile file = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, AssemblyEditor.filterList))
                        {
                            using (IsolatedStorageFileStream stream2 = new IsolatedStorageFileStream(storagePath, FileMode.Open, file))
                            {
                                StreamReader reader2 = new StreamReader(stream2);
                                this.LicenseCode = reader2.ReadToEnd();
                                // The code is assigned even when this test fails; only the return
                                // value reports whether usable content was found.
                                if (!WindowInfo.PublishEmulator(this.LicenseCode))
                                {
                                    flag = true;
                                }
                                reader2.Close();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // With no storage mode nothing is read, and the failure is recorded rather than
                // thrown.
                if (this.parentValues == 0)
                {
                    this.parentUri[LicenseStatus.NotValidated] = new InvalidOperationException("StorageMode property set to None");
                }
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return flag;
        }

        /// <summary>
        /// Rewrites every "HKCR\CLSID" in the path to the per-user "HKCU\Software\Classes\CLSID"
        /// form when the path starts with it; any other path gives null.
        /// </summary>
        private string ListLine(string path)
        {
            if (path.StartsWith("HKCR\\CLSID"))
            {
                return path.Replace("HKCR\\CLSID", "HKCU\\Software\\Classes\\CLSID");
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public virtual bool Save()
        {
            bool flag = false;
            try
            {
                if (this.parentValues == LicenseStorageMode.FromAssembly)
                {
                    // Thrown inside the try, so the caller sees a recorded error and a false
                    // result, not an exception.
                    throw new InvalidOperationException("License cannot be saved when StorageMode is FromAssembly");
                }
                if (this.parentValues == LicenseStorageMode.ToIsolatedStorage)
                {
                    string storagePath = this.IsolatedStoragePath;
                    storagePath = storagePath.Trim(new char[] { '{', '}' });
                    try
                    {
                        using (IsolatedStorageFile file = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, AssemblyEditor.filterList))
                        {
                            // FileMode.Create overwrites any earlier file, so only the current
                            // code (parentGenerator) is kept.
                            using (IsolatedStorageFileStream stream2 = new IsolatedStorageFileStream(storagePath, FileMode.Create, file))
                            {
                                StreamWriter writer = new StreamWriter(stream2);
                                writer.Write(this.parentGenerator);
                                writer.Close();
                                flag = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (this.parentValues == 0)
                {
                    this.parentUri[LicenseStatus.NotValidated] = new InvalidOperationException("StorageMode property set to None");
                }
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return flag;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public virtual bool Remove()
        {
            bool flag = false;
            try
            {
                if (this.parentValues == LicenseStorageMode.ToIsolatedStorage)
                {
                    string storagePath = this.IsolatedStoragePath;
                    storagePath = storagePath.Trim(new char[] { '{', '}' });
                    try
                    {
                        using (IsolatedStorageFile file = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, AssemblyEditor.filterList))
                        {
                            // Opening with FileMode.Create truncates the file to zero length
                            // instead of deleting it; a later Load then reads an empty code.
                            using (new IsolatedStorageFileStream(storagePath, FileMode.Create, file))
                            {
                                flag = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (this.parentValues == 0)
                {
                    this.parentUri[LicenseStatus.NotValidated] = new InvalidOperationException("StorageMode property set to None");
                }
            }
            catch (Exception exception)
            {
                this.parentUri[LicenseStatus.NotValidated] = exception;
            }
            return flag;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void RevertNotifyLicenseValidated()
        {
            // Delegates to HideActivator.UnregisterAddin.
            this.HideActivator.UnregisterAddin();
        }

        public Assembly HostAssembly
        {
            get
            {
                return this.nextReason;
            }
            set
            {
                this.nextReason = value;
            }
        }

        [ComVisible(false)]
        public AssemblyName HostAssemblyName
        {
            get
            {
                // AllocateFile runs first so firstUrl reflects the loaded license.
                this.AllocateFile();
                return this.firstUrl;
            }
            set
            {
                // Writes are only allowed while optionsDisposed is set; otherwise they throw.
                if (!this.optionsDisposed)
                {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
                this.firstUrl = value;
                if (value == null)
                {
                    // Clearing the name ANDs optionsInitialized with a mask of the other listed
                    // flags, which clears the categoryCount bit that HasHostAssemblyName tests.
                    this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer
                        | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable
                        | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData
                        | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore
                        | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken
                        | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance
                        | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed
                        | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
                }
                else
                {
                    // A non-null name sets the categoryCount bit, so HasHostAssemblyName then
                    // returns true.
                    this.optionsInitialized |= ActivatorToken.categoryCount;
                }
            }
        }

        [ComVisible(false)]
        public bool HasHostAssemblyName
        {
            get
            {
                this.AllocateFile();
                // Reads the flag that the HostAssemblyName setter maintains, not firstUrl itself.
                return ((this.optionsInitialized & ActivatorToken.categoryCount) != 0);
            }
        }

        [ComVisible(false)]
        public bool PerformHostAssemblyStrongNameVerification
        {
            get
            {
                this.AllocateFile();
                return ((this.optionsInitialized & ActivatorToken.idEnabled) != 0);
            }
            set
            {
                if (!this.optionsDisposed)
                {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
                if (!value)
                {
                    // The mask lists every flag shown except idEnabled, so false clears only the
                    // bit the getter reads.
                    this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer
                        | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable
                        | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData
                        | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore
                        | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken
                        | ActivatorToken.categoryCount | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance
                        | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed
                        | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
                }
                else
                {
                    this.optionsInitialized |= ActivatorToken.idEnabled;
                }
            }
        }

        public string AssemblyStoragePath
        {
            get
            {
                return this.previousMessage;
            }
            set
            {
                this.previousMessage = value;
            }
        }

        public string IsolatedStoragePath
        {
            get
            {
                // A null or empty path is derived on each read; a failed derivation stores an
                // empty string, so the next read tries again.
                if ((this.isolatedStoragePath == null) || (this.isolatedStoragePath.Length == 0))
                {
                    this.isolatedStoragePath = this.DeriveIsolatedStoragePath();
                }
                return this.isolatedStoragePath;
            }
            set
            {
                this.isolatedStoragePath = value;
            }
        }

        /// <summary>
        /// Computes the default storage path from the validation key string via
        /// WindowInfo.ReduceView; any failure gives an empty string.
        /// </summary>
        private string DeriveIsolatedStoragePath()
        {
            try
            {
                return WindowInfo.ReduceView(this.rootPath);
            }
            catch
            {
            }
            return string.Empty;
        }

        public string ValidationKey
        {
            get
            {
                return this.rootPath;
            }
            set
            {
                // Rejected before any state changes, so an invalid argument leaves the current key
                // and status untouched.
                if (WindowInfo.PublishEmulator(value))
                {
                    throw new ArgumentException("Validation key cannot be null or empty");
                }
                // A new key makes earlier results stale, so status, lineCount, disposal and
                // recorded errors are reset the same way StorageMode does.
                this.timerHandle = LicenseStatus.NotValidated;
                this.lineCount = TemplateEventArgs.filterList;
                this.Dispose();
                this.parentUri.Clear();
                try
                {
                    if (value == null)
                    {
                        value = string.Empty;
                    }
                    value = value.Trim();
                    // Surrounding whitespace is trimmed, so a key pasted with line breaks at
                    // either end still decodes.
                    byte[] array = Convert.FromBase64String(value);
                    if (!WindowInfo.PublishEmulator(array))
                    {
                        // The static flags choose how the decoded bytes are prepared:
                        // WindowInfo.TestActivator in place, a byte reversal, or no change.
                        if (!CryptoLicense.get_ChangePlugin())
                        {
                            if (CryptoLicense.get_BatchBuildRegistry())
                            {
                                WindowInfo.TestActivator(array);
                            }
                            else if (CryptoLicense.get_QuoteMemory())
                            {
                                Array.Reverse(array);
                            }
                        }
                        // fontList holds the key bytes that EncryptString and DecryptString use,
                        // and rootPath holds the text from which IsolatedStoragePath is derived.
                        this.fontList = array;
                        this.rootPath = value;
                    }
                    if (!this.AllocateFile())
                    {
                        // ShowToolbox runs only when loading with the new key fails.
                        this.ShowToolbox();
                    }
                }
                catch (Exception exception)
                {
                    // Any error, including bad Base64, clears the key bytes and is rethrown
                    // wrapped with the original as inner exception.
                    this.fontList = AssemblyLayout.filterList;
                    throw new Exception("The validation key is invalid/malformed - a Base64 string is expected.", exception);
                }
            }
        }

        public ServiceParamEncryptionMode ServiceParamEncryptionMode
        {
            get
            {
                return this.serviceParamEncryptionMode;
            }
            set
            {
                this.serviceParamEncryptionMode = value;
                // The flag records that the mode was set explicitly, even when the value assigned
                // is the current one.
                this.serviceParamEncryptionModeSet = true;
            }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string EncryptString(string str)
        {
            if (this.serviceParamEncryptionMode == ServiceParamEncryptionMode.None)
            {
                // In None mode parameters go out unchanged, which DecryptString mirrors by
                // returning replies as they are.
                return str;
            }
            if (WindowInfo.PublishEmulator(str))
            {
                return string.Empty;
            }
            byte[] data = Encoding.UTF8.GetBytes(str);
            if (this.serviceParamEncryptionMode == ServiceParamEncryptionMode.RSA)
            {
                // RSA mode sends the MD5 hash of the UTF-8 plaintext along with the data encrypted
                // under fontList, joined by WindowInfo.FindServer and Base64-encoded, so
                // DecryptString can check the result.
                byte[] hash = EmulatorOptions.DisposeAddin(data, EmulatorOptions.MD5AlgorithmId);
                byte[] encrypted = ToolbarService.Encrypt(data, this.fontList);
                return Convert.ToBase64String(WindowInfo.FindServer(new byte[][] { hash, encrypted }));
            }
            // Other modes transform the UTF-8 bytes in place with WindowInfo.BatchBuildTreeNode
            // before Base64 encoding; DecryptString applies the same call on the way back.
            WindowInfo.BatchBuildTreeNode(data);
            return Convert.ToBase64String(data);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string DecryptString(string str)
        {
            if (this.serviceParamEncryptionMode == ServiceParamEncryptionMode.None)
            {
                return str;
            }
            if (WindowInfo.PublishEmulator(str))
            {
                return string.Empty;
            }
            string result = null;
            // Invalid Base64 throws FormatException here, which the web-service callers record as
            // a failed call.
            byte[] data = Convert.FromBase64String(str);
            if (this.serviceParamEncryptionMode == ServiceParamEncryptionMode.RSA)
            {
                byte[] hash;
                byte[] encrypted;
                // The first 16 bytes, the size of an MD5 hash, are split off as the hash; the rest
                // is the ciphertext.
                WindowInfo.GenerateDockingPane(data, out hash, out encrypted, 16);
                byte[] decrypted = ToolbarService.Decrypt(encrypted, this.fontList);
                byte[] computedHash = EmulatorOptions.DisposeAddin(decrypted, EmulatorOptions.MD5AlgorithmId);
                // The hash of the decrypted bytes must match the received hash, otherwise the
                // reply is rejected with an exception rather than returned as text.
                if (WindowInfo.ListPane(hash, 0, computedHash, 0, 16))
                {
                    result = Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
                }
                else
                {
                    throw new Exception("Decryption failed - hash is invalid");
                }
                return result;
            }
            WindowInfo.BatchBuildTreeNode(data);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }
    }
}
