/*
 * Talks to a license web service to turn a serial number or a request filename into a license
 * code, and unpacks a binary activation code into the license's many fields. Each online call
 * builds matching arrays of parameter names and values, sends them through QueryWebService as a
 * form POST, and decrypts the returned text before storing it in LicenseCode. Exceptions from
 * these calls are recorded in parentUri under a LicenseStatus value, and the caller gets a plain
 * failure result. ListActivity reads a 32-bit flag word and then only the fields whose flags are
 * set, in a fixed order. GetRunTimeLicenseCode uses the same flag word to build a run-time code.
 */
using System;
using System.Reflection;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using LogicNP.CryptoLicensing.NetStandard;
using System.Xml;

namespace LogicNP.CryptoLicensing
{
    /// <summary>
    /// Provides methods to handle license activation, online license requests, and 
    /// retrieval of standard or license-server-based run-time license.
    /// </summary>
    public partial class CryptoLicense
    {
        #region Software Activation

        /// <summary>
        /// Activate a software with the specified serial number and optional user data. 
        /// The return value indicates whether the activation is successful or not. If failed, the reason
        /// of failure can be retrieved from the LicenseStatus property.
        /// </summary>
        public SerialValidationResult GetLicenseFromSerial(string serial, string userData)
        {
            // Everything, including the format check, sits inside the try, so network, XML,
            // service and decryption errors all become a Failed result. A badly formatted serial
            // returns NotASerial without recording anything in parentUri.
            try
            {
                // check whether the serial number is a valid format
                if (!IsSerial(serial))
                    return SerialValidationResult.NotASerial;

                // Names and values are matched by position, so both arrays must keep the same
                // order and length. The serial and user data are sent encrypted, the machine code
                // as Base64 of its raw bytes, and nodeInstance as it is.
                string[] paramNames = { "serial", "machineCodeString", "userData", "settingsFilePath" };
                string[] paramValues =
				{
					EncryptString(serial),
                    Convert.ToBase64String(GetLocalMachineCode()),
                    EncryptString(userData),
                    nodeInstance
				};

                // A "##exception:" reply from the service arrives here as a
                // LicenseServiceException, which the catch below records.
                string license = QueryWebService("ValidateSerial", paramNames, paramValues);
                license = DecryptString(license);

                // If the decrypted text is null or empty, LicenseCode is left unchanged and the
                // method returns Failed without recording any exception.
                if (license != null && license.Length > 0)
                {
                    LicenseCode = license;
                    return SerialValidationResult.Success;
                }
            }
            catch (Exception ex)
            {
                // Every kind of exception is filed under SerialCodeInvalid, including transport
                // failures such as an unreachable server.
                parentUri[LicenseStatus.SerialCodeInvalid] = ex;
            }

            return SerialValidationResult.Failed;
        }

        /// <summary>
        /// Retrieves the license code from a Customer-Deployed License Service by specifying
        /// a license request filename. The return value indicates whether the request is successfully
        /// granted. If not, the reason of failure can be retrieved from the LicenseStatus property.
        /// </summary>
        public bool RetrieveLicenseCodeFromCustomerDeployedLicenseService(string filename)
        {
            // Same request, decrypt and store pattern as GetLicenseFromSerial, but there is no
            // format check and only the encrypted filename and nodeInstance are sent.
            try
            {
                string[] paramNames = { "filename", "settingsFilePath" };
                string[] paramValues =
				{
					EncryptString(filename),
                    nodeInstance
				};

                string license = QueryWebService("RetrieveLicenseCodeFromCustomerDeployedLicenseService", 
                    paramNames, paramValues);

                license = DecryptString(license);
                if (license != null && license.Length > 0) 
                { 
                    LicenseCode = license;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is recorded under NotValidated; an empty reply returns false without
                // recording anything.
                parentUri[LicenseStatus.NotValidated] = ex;
            }

            return false;
        }

        /// <summary>
        /// Event raised when an HttpWebRequest object is created before it is about to be submitted to the License Server.
        /// </summary>
        public event InitWebRequestEventHandler OnInitWebRequest
        {
            // Lock-free subscribe: it builds a combined delegate from a snapshot of the field and
            // publishes it with CompareExchange only if the field still holds that snapshot. If
            // another thread changed the field in the meantime, CompareExchange returns the newer
            // value, the comparison fails, and the loop retries from that value, so no concurrent
            // subscription is lost.
            add
            {
                InitWebRequestEventHandler localOnProcess = this.initWebRequestHandler;
                InitWebRequestEventHandler compareOnProcess;
                do
                {
                    compareOnProcess = localOnProcess;
                    InitWebRequestEventHandler processHandler = 
                        (InitWebRequestEventHandler)Delegate.Combine(compareOnProcess, value);
                    localOnProcess = Interlocked.CompareExchange<InitWebRequestEventHandler>(
                        ref this.initWebRequestHandler, processHandler, compareOnProcess);

                } while ((object)localOnProcess != (object)compareOnProcess);
            }
            // Mirror of add: Delegate.Remove drops the last occurrence of the handler, or returns
            // the snapshot unchanged if it was never added. The same CompareExchange retry loop
            // keeps concurrent removals and additions from overwriting each other.
            remove
            {
                InitWebRequestEventHandler localOnProcess = this.initWebRequestHandler;
                InitWebRequestEventHandler compareOnProcess;
                do
                {
                    compareOnProcess = localOnProcess;
                    InitWebRequestEventHandler processHandler = 
                        (InitWebRequestEventHandler)Delegate.Remove(compareOnProcess, value);
                    localOnProcess = Interlocked.CompareExchange<InitWebRequestEventHandler>(
                        ref this.initWebRequestHandler, processHandler, compareOnProcess);

                } while ((object)localOnProcess != (object)compareOnProcess);
            }
        }

        /// <summary>
        /// QueryWebService calls this before it sets Method and ContentType, so a handler or
        /// override that changes those two is overwritten. Headers, proxy, credentials or timeouts
        /// it sets are kept.
        /// </summary>
        public virtual void InitWebRequest(HttpWebRequest request)
        {
            if (this.initWebRequestHandler != null)
            {
                InitWebRequestEventArgs ea = new InitWebRequestEventArgs(request);
                this.initWebRequestHandler(this, ea);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when currentContainer is null or empty. Otherwise it
        /// POSTs form-encoded parameters to an address built from currentContainer and the method
        /// name, and returns the root element's text of the XML reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public string QueryWebService(string methodName, string[] paramNames, string[] paramValues)
        {
            if(currentContainer == null || currentContainer.Length == 0)
                throw new InvalidOperationException("License server URL not specified. Use CryptoLicense.LicenseServiceURL to specify the license server.");
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                WindowInfo.JoinDialog(currentContainer, methodName));
            
            // Runs before the body is written, which is the only point where subscribers can still
            // change the request.
            InitWebRequest(request);
            
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            string paramString = WindowInfo.FormatCommand(paramNames, paramValues);

            // Encoding.ASCII turns each non-ASCII character into '?', so the names and values must
            // already be ASCII, as Base64 and encrypted strings are expected to be.
            byte[] paramData = Encoding.ASCII.GetBytes(paramString);
            request.ContentLength = paramData.Length;
            // The request stream is opened only for a non-empty body; with no parameters,
            // ContentLength is 0 and nothing is written.
            if (paramData.Length > 0)
            {
                Stream newStream = request.GetRequestStream();
                newStream.Write(paramData, 0, paramData.Length);
                newStream.Close();
            }

            WebResponse response = null;
            string responseText = string.Empty;
            StreamReader reader = null;

            try
            {
                response = request.GetResponse();
                reader = new StreamReader(response.GetResponseStream());
                responseText = reader.ReadToEnd();
                
                // A non-empty reply must be XML, and it is replaced by the InnerText of its
                // document element, which joins all the text below the root. An empty reply skips
                // parsing and is returned as an empty string.
                if (responseText.Length > 0)
                {
                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        xd.LoadXml(responseText);
                        responseText = xd.DocumentElement.InnerText;
                    }
                    catch
                    {
                        // Any parse problem, including a null document element, becomes a generic
                        // "Invalid response" exception, and the original exception is not carried
                        // along.
                        throw new Exception("Invalid response");
                    }
                }
            }
            finally
            {
                // The finally block closes the reader and the response even when reading or XML
                // parsing throws. HTTP error statuses make GetResponse throw a WebException, which
                // passes straight to the caller.
                if (reader != null)
                    reader.Close();
                if (response != null)
                    response.Close();
            }

            // The error marker is checked after the XML is unwrapped, so it must begin the root
            // element's text. Substring(12) removes exactly the twelve characters of
            // "##exception:", and the rest becomes the exception message.
            if (responseText.StartsWith("##exception:"))
                throw new LicenseServiceException(responseText.Substring(12));

            return responseText;
        }

        /// <summary>
        /// Indicates whether the project is protected with separate run-time license.
        /// </summary>
        public bool HasSeparateRuntimeLicense
        {
            // The flag is stored in optionsInitialized, and AllocateFile is called before every
            // read, as in the other getters of this file.
            get
            {
                AllocateFile();
                return (optionsInitialized & ActivatorToken.dataToken) != 0;
            }
            set
            {
                // Changes are allowed only while optionsDisposed is true; otherwise the setter
                // throws.
                if (!optionsDisposed)
                    throw new InvalidOperationException("Setting a license property is not allowed.");

                // Clearing ANDs with a mask that leaves out dataToken, so that bit is cleared. Any
                // ActivatorToken flag missing from this list is cleared too, so a newly added flag
                // must also be added here.
                if (value == true)
                    optionsInitialized |= ActivatorToken.dataToken;
                else
                    optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
            }
        }

        /// <summary>
        /// The layout is a 4-byte flag word at offset 0, followed by optional blocks in the fixed
        /// order below; each block is present only when its flag is set, and offset moves past it.
        /// For example, with only userDataInitialized and optionsInitialized set, bytes 4–7 are
        /// categoryCount, bytes 8–15 are a file time, and offset ends at 16. Every field is first
        /// reset to a default, and BitConverter uses the machine's byte order. A truncated array
        /// makes a read throw after earlier fields have already been updated.
        /// </summary>
        internal void ListActivity(byte[] activationCode)
        {
            int offset = 0;

            optionsInitialized = (ActivatorToken)BitConverter.ToUInt32(activationCode, offset);
            offset += 4;

            categoryCount = LicenseFeatures.DoesNotMatter;
            if ((optionsInitialized & ActivatorToken.userDataInitialized) != 0)
            {
                categoryCount = (LicenseFeatures)(int)BitConverter.ToUInt32(activationCode, offset);
                offset += 4;
            }

            // An absent start date becomes DateTime.MinValue and an absent end date
            // DateTime.MaxValue. FromFileTime converts 100-nanosecond ticks since 1601 UTC into
            // local time.
            this.idEnabled = DateTime.MinValue;
            if ((optionsInitialized & ActivatorToken.optionsInitialized) != 0)
            {
                long fileTime = BitConverter.ToInt64(activationCode, offset);
                this.idEnabled = DateTime.FromFileTime(fileTime);
                offset += 8;
            }

            this.syncObjectInstance = DateTime.MaxValue;
            if ((optionsInitialized & ActivatorToken.cancelInstance) != 0)
            {
                long fileTime = BitConverter.ToInt64(activationCode, offset);
                this.syncObjectInstance = DateTime.FromFileTime(fileTime);
                offset += 8;
            }

            dataMap = AssemblyLayout.filterList;
            // This block uses a signed 16-bit length followed by that many raw bytes; the string
            // blocks further down use an unsigned 16-bit length instead.
            if ((optionsInitialized & ActivatorToken.nextVariable) != 0)
            {
                int length = BitConverter.ToInt16(activationCode, offset);
                offset += 2;

                dataMap = new byte[length];
                Buffer.BlockCopy(activationCode, offset, dataMap, 0, length);
                offset += length;
            }
          
            // Each of these 16-bit fields defaults to 0x7fff, the largest Int16 value, when its
            // block is absent.
            childPropStore = 0x7fff;
            if ((optionsInitialized & ActivatorToken.optionsDisposed) != 0)
            {
                childPropStore = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            childId = 0x7fff;
            if ((optionsInitialized & ActivatorToken.idCount) != 0)
            {
                childId = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            previousPropStore = 0x7fff;
            if ((optionsInitialized & ActivatorToken.previousUserData) != 0)
            {
                previousPropStore = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            logID = 0x7fff;
            if ((optionsInitialized & ActivatorToken.filterInitialized) != 0)
            {
                logID = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            // Although its default is 0x7fff, this field is stored as a single byte, so any value
            // read from the code is between 0 and 255.
            filterInitialized = 0x7fff;
            if ((optionsInitialized & ActivatorToken.activeColor) != 0)
            {
                filterInitialized = activationCode[offset];
                offset += 1;
            }

            firstNames = 0x7fff;
            if ((optionsInitialized & ActivatorToken.childPropStore) != 0)
            {
                firstNames = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            activeColor = 0x7fff;
            if ((optionsInitialized & ActivatorToken.childId) != 0)
            {
                activeColor = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            previousUserData = 0x7fff;
            if ((optionsInitialized & ActivatorToken.previousPropStore) != 0)
            {
                previousUserData = BitConverter.ToInt16(activationCode, offset);
                offset += 2;
            }

            // UTF-8 string with a UInt16 length prefix; a zero length leaves the empty string and
            // moves offset by only 2. A later block with a 32-bit length can overwrite this value.
            urlInstance = string.Empty;
            if ((optionsInitialized & ActivatorToken.lineCount) != 0)
            {
                int length = BitConverter.ToUInt16(activationCode, offset);
                offset += 2;

                if (length > 0)
                {  
                    urlInstance = Encoding.UTF8.GetString(activationCode, offset, length);
                    offset += length;
                }
            }

            dataToken = AssemblyLayout.filterList;
            // The dataToken block is read only when urlDisposed is clear. Its size is the bit
            // count from CleanWindow(fontList) divided by 8, so a result of 64 copies 8 bytes.
            if ((optionsInitialized & ActivatorToken.dataToken) != 0 
                && (optionsInitialized & ActivatorToken.urlDisposed) == 0)
            {
                int bitLength = EmulatorOptions.CleanWindow(fontList);
                dataToken = new byte[bitLength / 8];
                Buffer.BlockCopy(activationCode, offset, dataToken, 0, bitLength / 8);
                offset += bitLength / 8;
            }

            // The assembly block is read with a BinaryReader over the remaining bytes. One byte of
            // sub-flags (reasonEnabled) decides whether a length-prefixed name, each of four Int32
            // version parts (default Int32.MaxValue) and an 8-byte public key token follow.
            firstUrl = TextFileLoader.filterList;
            if ((optionsInitialized & ActivatorToken.categoryCount) != 0)
            {
                firstUrl = new AssemblyName();

                MemoryStream stream = new MemoryStream(activationCode, offset, activationCode.Length - offset, false);
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);

                reasonEnabled = (NetworkHelper)reader.ReadByte();

                if ((reasonEnabled & NetworkHelper.userDataInitialized) != 0)
                    firstUrl.Name = reader.ReadString();

                int major = Int32.MaxValue, minor = Int32.MaxValue, build = Int32.MaxValue, revision = Int32.MaxValue;

                if ((reasonEnabled & NetworkHelper.parentGenerator) != 0)
                    major = reader.ReadInt32();

                if ((reasonEnabled & NetworkHelper.currentContainer) != 0)
                    minor = reader.ReadInt32();

                if ((reasonEnabled & NetworkHelper.fontList) != 0)
                    build = reader.ReadInt32();

                if ((reasonEnabled & NetworkHelper.dataToken) != 0)
                    revision = reader.ReadInt32();

                firstUrl.Version = new Version(major, minor, build, revision);

                if ((reasonEnabled & NetworkHelper.cancelInstance) != 0)
                {
                    byte[] publicKeyBlob = reader.ReadBytes(8);
                    if (publicKeyBlob != null)
                        firstUrl.SetPublicKeyToken(publicKeyBlob);
                }

                // The stream starts at offset, so its Position is the number of bytes this block
                // used, and adding it moves offset past the block.
                offset += (int)stream.Position;
            }

            currentHandler = SelectionDictionary.filterList;
            if ((optionsInitialized & ActivatorToken.containerInitialized) != 0)
            {
                int length = BitConverter.ToUInt16(activationCode, offset);
                offset += 2;

                if (length > 0)
                {
                    currentHandler = Encoding.UTF8.GetString(activationCode, offset, length);
                    offset += length;
                }
            }

            // One length byte (0–255) followed by that many bytes. When the categoryCount block
            // was absent, categoryCount is derived from these bytes. When this block is absent and
            // categoryCount is non-zero, captionToken becomes the 4-byte form of categoryCount, so
            // 5 gives {5,0,0,0} on a little-endian machine.
            captionToken = AssemblyLayout.filterList;
            if ((optionsInitialized & ActivatorToken.urlInstance) != 0)
            {
                int size = activationCode[offset];
                offset += 1;

                captionToken = new byte[size];
                Array.Copy(activationCode, offset, captionToken, 0, size);
                offset += size;

                if ((optionsInitialized & ActivatorToken.userDataInitialized) == 0)
                    categoryCount = WindowInfo.ClearPciture(captionToken);
            }
            else if((int)categoryCount != 0)
                captionToken = BitConverter.GetBytes((uint)(int)categoryCount);

            // The time span is reset by DisposeAddin before the optional read, and a stored value
            // is a count of Int64 ticks.
            AddinResolver.DisposeAddin(ref containerInitialized);
            if ((optionsInitialized & ActivatorToken.logAvailable) != 0)
            {
                containerInitialized = new TimeSpan(BitConverter.ToInt64(activationCode, offset));
                offset += 8;
            }

            // This holds the explicit run-time license code. Its flag also stops the dataToken
            // block above from being read, and it makes GetRunTimeLicenseCode return this string
            // directly.
            reasonHeader = SelectionDictionary.filterList;
            if ((optionsInitialized & ActivatorToken.urlDisposed) != 0)
            {
                int length = BitConverter.ToUInt16(activationCode, offset);
                offset += 2;

                if (length > 0)
                {
                    reasonHeader = Encoding.UTF8.GetString(activationCode, offset, length);
                    offset += length;
                }
            }

            activeCaption = 0;
            if ((optionsInitialized & ActivatorToken.propStoreDisposed) != 0)
            {
                activeCaption = BitConverter.ToInt32(activationCode, offset);
                offset += 4;
            }

            // Single-byte enums. nextVariable acts as a second flag byte that decides whether the
            // four blocks after it are present.
            cancelInstance = StubCollection.filterList;
            if ((optionsInitialized & ActivatorToken.parentUri) != 0)
            {
                cancelInstance = (StubCollection)activationCode[offset];
                offset += 1;
            }

            nextVariable = PathSettings.filterList;
            if ((optionsInitialized & ActivatorToken.currentNames) != 0)
            {
                nextVariable = (PathSettings)activationCode[offset];
                offset += 1;
            }

            this.childVersion = DateTime.MaxValue;
            if ((nextVariable & PathSettings.parentGenerator) != 0)
            {
                long fileTime = BitConverter.ToInt64(activationCode, offset);
                this.childVersion = DateTime.FromFileTime(fileTime);
                offset += 8;
            }

            valuesInstance = AssemblyLayout.filterList;
            if ((nextVariable & PathSettings.currentContainer) != 0)
            {
                int length = BitConverter.ToInt16(activationCode, offset);
                offset += 2;

                valuesInstance = new byte[length];

                Buffer.BlockCopy(activationCode, offset, valuesInstance, 0, length);
                offset += length;
            }

            logInitialized = SelectionDictionary.filterList;
            if ((nextVariable & PathSettings.fontList) != 0)
            {
                int length = BitConverter.ToUInt16(activationCode, offset);
                offset += 2;

                if (length > 0)
                {
                    logInitialized = Encoding.UTF8.GetString(activationCode, offset, length);
                    offset += length;
                }
            }
            // Unlike the block at the top, this form of urlInstance uses a 32-bit length and has
            // no reset. When both forms are present, this one wins; when only the first is
            // present, its value is kept.
            if ((nextVariable & PathSettings.optionsInitialized) != 0)
            {
                int length = (int)BitConverter.ToUInt32(activationCode, offset);
                offset += 4;

                if (length > 0)
                {
                    urlInstance = Encoding.UTF8.GetString(activationCode, offset, length);
                    offset += length;
                }
            }

            // The caller's array is stored by reference, so later changes the caller makes to it
            // show through currentVariable.
            this.currentVariable = activationCode;
        }

        /// <summary>
        /// Set explicit run-time license code manually.
        /// </summary>
        public string ExplicitRunTimeLicenseCode
        {
            get
            {
                AllocateFile();
                return reasonHeader;
            }
            set
            {
                if (!optionsDisposed)
                    throw new InvalidOperationException("Setting a license property is not allowed.");

                
                // The value is stored even when it is null. A non-empty value sets urlDisposed,
                // which GetRunTimeLicenseCode and ListActivity both check.
                this.reasonHeader = value;
               
                // A null or empty value clears urlDisposed through a mask that leaves out that
                // single flag. As with the other masks, any flag missing from this list would be
                // cleared too.
                if (reasonHeader != null && reasonHeader.Length > 0)
                    optionsInitialized |= ActivatorToken.urlDisposed;
                else
                    optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
            }
        }

        /// <summary>
        /// Retrieves the run-time license code for an activated copy of the software.
        /// Returns an empty string if the software is not activated.
        /// </summary>
        public string GetRunTimeLicenseCode()
        {
            AllocateFile();
            try
            {
                // An explicit run-time code always takes priority, and it is returned without
                // building anything.
                if((optionsInitialized & ActivatorToken.urlDisposed) != 0)
                {
                    return reasonHeader;
                }
                else
                {
                    // The flags are saved here because the code below changes optionsInitialized
                    // to build the run-time code, and the finally block restores them whether that
                    // returns or throws.
                    ActivatorToken oldOptionsInitialized = this.optionsInitialized;
                	try
                	{
	                    // With dataToken null, nothing is built and the method falls through to
	                    // String.Empty.
	                    if(dataToken != null)
	                    {
	                        // The mask leaves out parentGenerator and dataToken, so both bits are
	                        // cleared. urlDisposed is already clear in this branch, so the
	                        // run-time code does not announce a dataToken block. currentContainer
	                        // is then forced on.
	                        this.optionsInitialized &= ActivatorToken.userDataInitialized |
	                            ActivatorToken.currentContainer  |
	                            ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance |
	                            ActivatorToken.nextVariable | ActivatorToken.lineCount |
	                            ActivatorToken.optionsDisposed | ActivatorToken.idCount |
	                            ActivatorToken.previousUserData | ActivatorToken.filterInitialized |
	                            ActivatorToken.firstNames | ActivatorToken.activeColor |
	                            ActivatorToken.childPropStore | ActivatorToken.childId |
	                            ActivatorToken.previousPropStore | ActivatorToken.logID |
							    ActivatorToken.captionToken | ActivatorToken.categoryCount |
	                            ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance |
	                            ActivatorToken.containerInitialized | ActivatorToken.urlInstance |
								ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable |
								ActivatorToken.urlDisposed | 
	                            ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed |
	                            ActivatorToken.parentUri | ActivatorToken.currentNames;
	
	                        this.optionsInitialized |= ActivatorToken.currentContainer;
	
	                        byte[] newAC = HideServer();
	                        // The adjusted flag word is written over the first four bytes of
	                        // HideServer's array, which is where ListActivity expects the flag
	                        // word. That array must therefore be at least four bytes long.
	                        BitConverter.GetBytes((uint)optionsInitialized).CopyTo(newAC, 0);

	                        // The bit count from CleanWindow(fontList) chooses the encoder: 64
	                        // uses ShowReference with dataToken, offset 4 and false, and any other
	                        // value uses UpdateOutline.
	                        return EmulatorOptions.CleanWindow(fontList) == 64 ? EmulatorOptions.ShowReference(newAC, dataToken, 4, false) : EmulatorOptions.UpdateOutline(newAC, dataToken);
	                    }
                	}
                	finally
                	{
                		this.optionsInitialized = oldOptionsInitialized;
                	}                    
                }
            }
            catch
            {
            }

            // Reached when dataToken is null, or when any exception in the block above is
            // swallowed by the empty catch.
            return String.Empty;
        }
        #endregion
    }
}
