namespace LogicNP.CryptoLicensing
{
	using LogicNP.CryptoLicensing.NetStandard;
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;

	/// <summary>
	/// The CryptoLicense class is the main class for validating a license key. It can also be used to access the license properties, 
	/// such as the number of users and the maximum number of instances.
	/// </summary>
	[ComVisibleAttribute(true)]
	[GuidAttribute("D5C6A29A-0399-46ad-880C-33F3A8A5B19F")]
	public partial class CryptoLicense
	{
		internal static SelectionOptions filterList;
		internal SelectionOptions userDataInitialized;
		internal string parentGenerator;
		internal string currentContainer;
		internal byte[] fontList;
		internal byte[] dataToken;
		internal ActivatorToken optionsInitialized;
		internal StubCollection cancelInstance;
		internal PathSettings nextVariable;
		internal TemplateEventArgs lineCount;
		internal bool optionsDisposed;
		private static string idCount;
		internal short previousUserData;
		internal short filterInitialized;
		internal short firstNames;
		internal short activeColor;
		internal short childPropStore;
		internal short childId;
		internal short previousPropStore;
		internal short logID;
		internal byte[] captionToken;
		internal LicenseFeatures categoryCount;
		internal DateTime idEnabled;
		internal DateTime syncObjectInstance;
		internal TimeSpan containerInitialized;
		internal string urlInstance;
		internal byte[] dataMap;
		private IsMachineCodeValidEventHandler childTimer;
		private bool urlDisposed;
		private static int activeQuery;
		private GetLocalMachineCodeEventHandler propStoreDisposed;
		private static byte[] currentNames;
		// Minutes between cumulative-runtime ticks.
		internal static int colorCache = 1;
		private EventHandler userDataMap;
		private ConnectionTable rootName;
		private EventHandler outputDisposed;
		private ConnectionTable userDataCount;
		private DeploymentOptions nextPath;
		internal LicenseStatus timerHandle;
		private WindowContext uriInitialized;
		private DeploymentSerializer managerToken;
		internal string childOptions;
		internal string pathHeader;
		private bool colorAvailable;
		private bool currentPropStore;
		private InitWebRequestEventHandler initWebRequestHandler;
		private byte[] currentVariable;
		internal string reasonHeader;
		internal AssemblyName firstUrl;
		internal Assembly nextReason;
		internal bool serviceParamEncryptionModeSet;
		internal ServiceParamEncryptionMode serviceParamEncryptionMode;
		internal static int cancelLength;
		internal string messageAvailable;
		private LoadSaveCustomInfoEventHandler loadCustomInfoHandler;
		private LoadSaveCustomInfoEventHandler saveCustomInfoHandler;
		private LoadSaveEvaluationInfoEventHandler optionsMap;
		private LoadSaveEvaluationInfoEventHandler captionID;
		internal string currentHandler;
		internal string logInitialized;
		private FloatingHeartBeatHandler rootNames;
		internal int activeCaption;
		private ManualResetEvent currentFont;
		private Thread parentUrl;
		private FloatingHeartBeatResult generatorEnabled;
		private DateTime childVersion;
		private bool lastWrapper;
		private bool handlerLength;
		private EventHandler urlHeader;
		private ManualResetEvent propStoreCache;
		private Thread previousLock;
		internal byte[] valuesInstance;

		#region Static Methods and Properties

		internal static bool get_ChangePlugin()
		{
			// These three getters report which static mode is in effect by comparing the shared
			// filterList.
			return (CryptoLicense.filterList == SelectionOptions.filterList);
		}

		internal static bool get_BatchBuildRegistry()
		{
			return CryptoLicense.filterList == SelectionOptions.userDataInitialized;
		}

		internal static bool get_QuoteMemory()
		{
			return CryptoLicense.filterList == SelectionOptions.parentGenerator;
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new CryptoLicense instance with the specified validation key.
		/// </summary>
		/// <param name="validationKey">Validation key issued by LogicNP Software.</param>
		public CryptoLicense(string validationKey)
			: this()
		{
			this.ValidationKey = validationKey;
		}

		/// <summary>
		/// Initializes a new CryptoLicense instance with the specified license code and validation key.
		/// </summary>
		/// <param name="licenseCode">License that was issued to the customer.</param>
		/// <param name="validationKey">Validation key issued by LogicNP Software.</param>
		public CryptoLicense(string licenseCode, string validationKey)
			: this(validationKey)
		{
			this.LicenseCode = licenseCode;
		}

		/// <summary>
		/// Initializes a new CryptoLicense instance with the specified storage mode.
		/// </summary>
		/// <param name="storageMode">Specifies where the license will be to stored</param>
		/// <param name="validationKey">Validation key issued by LogicNP Software.</param>
		public CryptoLicense(LicenseStorageMode storageMode, string validationKey)
			: this(storageMode, String.Empty, validationKey)
		{ }

		/// <summary>
		/// Initializes a new CryptoLicense instance with the specified storage mode.
		/// </summary>
		/// <param name="storageMode">Specifies where the license will be to stored</param>
		/// <param name="storagePath">Directory for licensing storage</param>
		/// <param name="validationKey">Validation key issued by LogicNP Software.</param>
		public CryptoLicense(LicenseStorageMode storageMode, string storagePath, string validationKey)
			: this()
		{
			this.StorageMode = storageMode;
			// storagePath is only kept for the assembly and isolated storage modes. For any other
			// mode it is ignored.
			if (storageMode == LicenseStorageMode.FromAssembly)
				this.AssemblyStoragePath = storagePath;
			if (storageMode == LicenseStorageMode.ToIsolatedStorage)
				this.IsolatedStoragePath = storagePath;

			this.ValidationKey = validationKey;
		}

		#endregion

		private bool logAvailable = true;
		internal Dictionary<LicenseStatus, Exception> parentUri = new Dictionary<LicenseStatus, Exception>();
		internal NetworkHelper reasonEnabled = NetworkHelper.nextVariable;
		internal LicenseStorageMode parentValues = LicenseStorageMode.ToRegistry;
		internal string previousMessage = String.Empty, isolatedStoragePath = String.Empty, rootPath = String.Empty, nodeInstance = String.Empty;

		#region Constructors

		/// <summary>
		/// Initializes a new CryptoLicense instance.
		/// </summary>
		public CryptoLicense()
			: base()
		{
			// The static mode is copied per instance when it is constructed, so later changes to
			// the static field do not affect existing instances.
			this.userDataInitialized = CryptoLicense.filterList;
			this.timerHandle = LicenseStatus.NotValidated;
			this.lineCount = TemplateEventArgs.filterList;

			// ShowToolbox runs after the status is set to NotValidated, so a new instance starts
			// with every limit absent until a code is validated.
			this.ShowToolbox();

			this.currentContainer = String.Empty;
		}

		#endregion

		/// <summary>
		/// Sets every limit to its "absent" state. Int16.MaxValue marks an unset limit, matching
		/// the setters, which treat values of zero or less and Int16.MaxValue as absent. It does
		/// nothing when optionsDisposed is true, so limits assigned through the setters survive a
		/// failed validation.
		/// </summary>
		internal void ShowToolbox()
		{
			if (this.optionsDisposed)
				return;

			this.categoryCount = LicenseFeatures.DoesNotMatter;
			this.captionToken = AssemblyLayout.filterList;
			this.idEnabled = DateTime.MinValue;
			this.syncObjectInstance = DateTime.MaxValue;
			this.childVersion = DateTime.MaxValue;
			this.dataMap = this.valuesInstance = null;
			this.urlInstance = String.Empty;
			this.childPropStore = Int16.MaxValue;
			this.childId = Int16.MaxValue;
			this.previousPropStore = Int16.MaxValue;
			this.logID = Int16.MaxValue;
			this.filterInitialized = Int16.MaxValue;
			this.firstNames = Int16.MaxValue;
			this.activeColor = Int16.MaxValue;
			this.previousUserData = Int16.MaxValue;
			// Only these flags are set by default, so none of the per-limit Has* flags (users,
			// instances, runtime, activations) start out set.
			this.optionsInitialized = ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.optionsInitialized;
			this.cancelInstance = StubCollection.filterList;
			this.nextVariable = PathSettings.filterList;
			this.dataToken = AssemblyLayout.filterList;
			this.currentHandler = SelectionDictionary.filterList;
			this.logInitialized = SelectionDictionary.filterList;
			AddinResolver.DisposeAddin(ref this.containerInitialized);
			this.activeCaption = 0;
			this.firstUrl = TextFileLoader.filterList;
		}

		#region CryptoLicense Properties

		/// <summary>
		/// The license code.
		/// </summary>
		public string LicenseCode
		{
			get { return this.parentGenerator; }
			set
			{
				// Serials are rejected here because they must go through GetLicenseFromSerial;
				// assigning one directly throws before any state changes.
				if (CryptoLicense.IsSerial(value))
					throw new Exception("Serial specified. Use the GetLicenseFromSerial method instead of directly specifying a serial");

				this.parentGenerator = WindowInfo.UnregisterAddin(value);
				// The order matters: status, cached result, helper objects and recorded errors are
				// all cleared before ValidateSignature runs. Otherwise the new code would be
				// judged by the cached outcome of the previous one.
				this.messageAvailable = SelectionDictionary.filterList;
				this.timerHandle = LicenseStatus.NotValidated;
				this.lineCount = TemplateEventArgs.filterList;
				this.uriInitialized = AddinTable.filterList;
				this.managerToken = ActivatorQueue.filterList;
				this.Dispose();

				this.parentUri.Clear();

				// On a failed validation ShowToolbox puts every limit back to its default, so the
				// Has* properties report no limits instead of values read from a rejected key.
				if (!this.ValidateSignature())
					this.ShowToolbox();
			}
		}

		/// <summary>
		/// Clears the license status.
		/// </summary>
		public void ResetStatus()
		{
			// Nothing is validated here. The next property read validates again because lineCount
			// is back to its initial value.
			this.Dispose();

			this.messageAvailable = SelectionDictionary.filterList;
			this.timerHandle = LicenseStatus.NotValidated;
			this.lineCount = TemplateEventArgs.filterList;
			this.uriInitialized = AddinTable.filterList;
			this.managerToken = ActivatorQueue.filterList;

			this.parentUri.Clear();
		}

		/// <summary>
		/// Gets or sets the license service URL, if any.
		/// </summary>
		public string LicenseServiceURL
		{
			get { return this.currentContainer; }
			set { this.currentContainer = value; }
		}

		#endregion

		#region CryptoLicense Methods

		/// <summary>
		/// Validates the license key specified in the LicenseCode property. Subsequent calls to this method will not re-validate the license key again.
		/// </summary>
		/// <returns>True if the license is valid</returns>
		public bool ValidateSignature()
		{
			return this.AllocateFile();
		}

		/// <summary>
		/// Validation runs only while lineCount still holds its "not checked" value, so the outcome
		/// is cached and later calls return it without repeating EnableIcon. Anything that changes
		/// the key must reset lineCount, as the LicenseCode setter and ResetStatus do, or the old
		/// result stays in force.
		/// </summary>
		internal bool AllocateFile()
		{
			// No need to revalidate license code
			if (this.lineCount == TemplateEventArgs.filterList)
			{
				try
				{
					string message = SelectionDictionary.filterList;
					// EnableIcon may report a reason through message even on success; a non-empty
					// message is stored under SignatureInvalid so callers can read why the check
					// failed.
					this.lineCount = this.EnableIcon(ref message) ? TemplateEventArgs.parentGenerator : TemplateEventArgs.userDataInitialized;

					if (message != null && message.Length > 0)
						this.parentUri[LicenseStatus.SignatureInvalid] = new Exception(message);
				}
				catch (Exception e)
				{
					this.lineCount = TemplateEventArgs.userDataInitialized;
					this.parentUri[LicenseStatus.SignatureInvalid] = e;
				}
			}

			return this.lineCount == TemplateEventArgs.parentGenerator;
		}

		#endregion

		#region NOU Properties

		/// <summary>
		/// Gets or sets the NumberOfUsers value. Use the HasNumberOfUsers property to determine if NumberOfUsers is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 NumberOfUsers
		{
			get
			{
				this.ValidateSignature();

				return this.previousUserData;
			}
			set
			{
				// Limits can only be written when optionsDisposed is true. In every other case the
				// setter throws before touching the field.
				if (!this.optionsDisposed)
					throw new InvalidOperationException("Setting a license property is not allowed.");

				this.previousUserData = value;
				// The mask lists every flag except previousPropStore, so the &= clears only the
				// HasNumberOfUsers flag and leaves the others alone. For example, 0, -3 or 32767
				// clear it, and 10 sets it.
				if (this.previousUserData <= 0 || this.previousUserData >= Int16.MaxValue)
					this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
				else
					this.optionsInitialized |= ActivatorToken.previousPropStore;
			}
		}

		/// <summary>
		/// Indicates if the NumberOfUsers property is valid or not.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public bool HasNumberOfUsers
		{
			get
			{
				this.ValidateSignature();

				return (this.optionsInitialized & ActivatorToken.previousPropStore) != 0;
			}
		}

		#endregion

		#region MI Properties

		/// <summary>
		/// Gets or sets the MaxInstances value. Use the HasMaxInstances property to determine if MaxInstances is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 MaxInstances
		{
			get
			{
				this.ValidateSignature();

				return this.filterInitialized;
			}
			set
			{
				if (!this.optionsDisposed)
					throw new InvalidOperationException("Setting a license property is not allowed.");

				this.filterInitialized = value;
				// Same rule as NumberOfUsers: the mask leaves out only activeColor, so an
				// out-of-range value clears HasMaxInstances alone.
				if (this.filterInitialized <= 0 || this.filterInitialized >= Int16.MaxValue)
					this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
				else
					this.optionsInitialized |= ActivatorToken.activeColor;
			}
		}

		/// <summary>
		/// Indicates if the MaxInstances property is valid or not.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public bool HasMaxInstances
		{
			get
			{
				this.ValidateSignature();

				return (this.optionsInitialized & ActivatorToken.activeColor) != 0;
			}
		}

		/// <summary>
		/// Gets the number of license instances currently in use.
		/// </summary>
		public Int16 CurrentInstances
		{
			get
			{
				bool createdMutex = false;
				try
				{
					this.ValidateSignature();
              

					// Without an instance limit no count is kept, so zero is reported.
					if ((this.optionsInitialized & ActivatorToken.activeColor) == 0)
						return 0;

					if (this.nextPath == null)
					{
						// The shared object is named after the license code with a "Global\"
						// prefix, so every process using the same code sees the same count. Its
						// initial and maximum counts are both the instance limit.
						this.nextPath = new DeploymentOptions(this.filterInitialized, this.filterInitialized, "Global\\" + this.parentGenerator);
						createdMutex = true;
					}

					// WaitOne(0, true) does not block. Example: with MaxInstances 5, if
					// DisposeAddin(1) returns 3 the result is 5 - (3 + 1) = 1 in use. If the wait
					// fails, every slot is taken and MaxInstances is returned.
					return this.nextPath.WaitOne(0, true) ? (short)(this.MaxInstances - (this.nextPath.DisposeAddin(1) + 1)) : this.MaxInstances;
				}
				catch
				{
					return this.MaxInstances;
				}
				finally
				{
					try
					{
						// Only an object created by this call is closed and cleared. One that
						// already existed when the property was read is left open.
						if (createdMutex && this.nextPath != null)
						{
							this.nextPath.Close();
							this.nextPath = Line.filterList;
						}
					}
					catch
					{ }
				}
			}
		}

		/// <summary>
		/// Gets the number of license instances available for use.
		/// </summary>
		public Int16 RemainingInstances
		{
			get
			{
				Int16 remaining = (short)(this.MaxInstances - this.CurrentInstances);

				// The result is clamped so a count above the limit never yields a negative
				// remaining figure.
				if (remaining < 0)
					remaining = 0;

				return remaining;
			}
		}

		#endregion

		#region MRT Properties

		/// <summary>
		/// Gets or sets the MaxRuntime value. Use the HasMaxRuntime property to determine if MaxRuntime is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 MaxRuntime
		{
			get
			{
				this.ValidateSignature();

				return this.firstNames;
			}
			set
			{
				if (!this.optionsDisposed)
					throw new InvalidOperationException("Setting a license property is not allowed.");

				this.firstNames = value;
				// The mask leaves out only childPropStore, clearing just HasMaxRuntime for values
				// of zero or less and Int16.MaxValue.
				if (this.firstNames <= 0 || this.firstNames >= Int16.MaxValue)
					this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
				else
					this.optionsInitialized |= ActivatorToken.childPropStore;
			}
		}

		/// <summary>
		/// Indicates if the MaxRuntime property is valid or not.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public bool HasMaxRuntime
		{
			get
			{
				this.ValidateSignature();

				return (this.optionsInitialized & ActivatorToken.childPropStore) != 0;
			}
		}

		/// <summary>
		/// Gets the elapsed runtime in minutes, but only if HasMaxRuntime is true.
		/// </summary>
		public Int16 CurrentRuntime
		{
			get
			{
				this.ValidateSignature();

				// If the runtime was already exceeded, then return MaxRuntime
				if ((this.timerHandle & LicenseStatus.RunTimeExceeded) != 0)
					return this.MaxRuntime;

				// No start time has been recorded yet, so no runtime has elapsed.
				if (this.rootName == null)
					return 0;

				// The cast truncates to whole minutes. Example: 90.7 minutes since the recorded
				// start gives 90, and with MaxRuntime 120 RemainingRuntime returns 30.
				return (this.optionsInitialized & ActivatorToken.childPropStore) != 0 ? (Int16)(DateTime.Now - this.rootName.startTime).TotalMinutes : (Int16)0;
			}
		}

		/// <summary>
		/// Gets the number of minutes remaining in the license, but only if HasMaxRuntime is true.
		/// </summary>
		public Int16 RemainingRuntime
		{
			get
			{
				Int16 remaining = (short)(this.MaxRuntime - this.CurrentRuntime);

				// The result is clamped so runtime past the limit reports zero remaining, never a
				// negative value.
				if (remaining < 0)
					remaining = 0;

				return remaining;
			}
		}

		#endregion

		#region MCRT Properties

		/// <summary>
		/// Gets or sets the MaxCumulativeRuntime value. Use the HasMaxCumulativeRuntime property to determine if MaxCumulativeRuntime is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 MaxCumulativeRuntime
		{
			get
			{
				this.ValidateSignature();
				
				return this.activeColor;
			}
			set
			{
				if (!this.optionsDisposed)
					throw new InvalidOperationException("Setting a license property is not allowed.");

				this.activeColor = value;
				// The mask leaves out only childId, clearing just HasMaxCumulativeRuntime for
				// out-of-range values.
				if (this.activeColor <= 0 || this.activeColor >= Int16.MaxValue)
					this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
				else
					this.optionsInitialized |= ActivatorToken.childId;
			}
		}

		/// <summary>
		/// Gets or sets the cumulative time the license has been used. Use the HasMaxCumulativeRuntime property to determine if CurrentCumulativeRuntime is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 CurrentCumulativeRuntime
		{
			get
			{
				this.ValidateSignature();

				// Reads and writes pass through HideActivator only while the colorCache flag
				// is set. Otherwise the getter returns zero and the setter does nothing.
				return (this.optionsInitialized & ActivatorToken.colorCache) != 0 ? (short)this.HideActivator.ReduceView : (short)0;
			}
			set
			{
				this.ValidateSignature();

				if ((this.optionsInitialized & ActivatorToken.colorCache) != 0)
					this.HideActivator.ReduceView = value;
			}
		}

		/// <summary>
		/// Gets the remaining cumulative time the license can be used. Use the HasMaxCumulativeRuntime property to determine if RemainingCumulativeRuntime is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 RemainingCumulativeRuntime
		{
			get
			{
				Int16 remaining = (short)(this.MaxCumulativeRuntime - this.CurrentCumulativeRuntime);

				// The result is clamped so use beyond the cumulative limit reports zero remaining.
				if (remaining < 0)
					remaining = 0;

				return remaining;
			}
		}

		/// <summary>
		/// Indicates if the MaxCumulativeRuntime property is valid or not.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public bool HasMaxCumulativeRuntime
		{
			get
			{
				this.ValidateSignature();

				return (this.optionsInitialized & ActivatorToken.childId) != 0;
			}
		}

		#endregion

		#region MA Properties

		/// <summary>
		/// Gets or sets the MaxActivations value. Use the HasMaxActivations property to determine if MaxActivations is valid.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public Int16 MaxActivations
		{
			get
			{
				this.ValidateSignature();

				return this.childPropStore;
			}
			set
			{
				if (!this.optionsDisposed)
					throw new InvalidOperationException("Setting a license property is not allowed.");

				this.childPropStore = value;
				// The mask leaves out only optionsDisposed, clearing just HasMaxActivations. For a
				// short, the == test here covers the same values as the >= tests in the other
				// setters.
				if (this.childPropStore <= 0 || this.childPropStore == Int16.MaxValue)
					this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
				else
					this.optionsInitialized |= ActivatorToken.optionsDisposed;
			}
		}

		/// <summary>
		/// Indicates if the MaxActivations property is valid or not.
		/// </summary>
		/// <remarks>Calling ValidateSignature or setting LicenseCode causes the license to be validated.</remarks>
		public bool HasMaxActivations
		{
			get
			{
				this.ValidateSignature();

				return (this.optionsInitialized & ActivatorToken.optionsDisposed) != 0;
			}
		}

		#endregion

	}

}
