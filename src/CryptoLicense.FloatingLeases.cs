/*
 * Exposes license settings for floating leases, lease expiry, heartbeat interval, license-server
 * machine code and custom info, and runs the background loops that send heartbeats and watch for
 * lease expiry. Each getter calls AllocateFile before reading its backing field, and each setter
 * works only while optionsDisposed is true, otherwise throwing InvalidOperationException. Boolean
 * options live as bits in two flag fields, optionsInitialized (ActivatorToken values) and
 * nextVariable (PathSettings values). DisposeMenu waits on currentFont between heartbeats and
 * raises FloatingHeartBeat through DisableDisk. OpenBuilder waits on propStoreCache and raises
 * LeaseExpired through Generate. AddOutline and EnableControl stop these loops by signalling the
 * handle and resetting the fields.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using LogicNP.CryptoLicensing.NetStandard;

namespace LogicNP.CryptoLicensing
{
    public partial class CryptoLicense
    {
        /// <summary>
        /// Stores the string as given; a non-null, non-empty value also raises the
        /// containerInitialized bit that HasAllowedDomains reports.
        /// </summary>
        public string AllowedDomains {
            get {
                AllocateFile();
                return currentHandler;
            }
            set {
                if (optionsDisposed) {
                    currentHandler = value;
                    if (currentHandler != null && currentHandler.Length > 0) {
                        optionsInitialized |= ActivatorToken.containerInitialized;
                    }
                    else {
                        // Null or empty clears the bit by ANDing with a mask of the flags to keep;
                        // containerInitialized is not in the list, so only that bit and any
                        // unlisted flags drop out.
                        optionsInitialized &= ActivatorToken.propStoreDisposed | ActivatorToken.activeQuery | ActivatorToken.childTimer | ActivatorToken.dataMap | ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.urlInstance | ActivatorToken.childTimer | ActivatorToken.urlDisposed | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames | ActivatorToken.logAvailable;
                    }
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        /// <summary>
        /// True once the AllowedDomains setter has stored a non-empty string, because that is what
        /// raises containerInitialized.
        /// </summary>
        public bool HasAllowedDomains
        {
            get
            {
                AllocateFile();
                return ((optionsInitialized & ActivatorToken.containerInitialized) != 0);
            }
        }

        /// <summary>
        /// Read-only here: returns logInitialized after AllocateFile, with no setter in this part
        /// of the class.
        /// </summary>
        public string ProfileName {
            get {
                AllocateFile();
                return logInitialized;
            }
        }

        /// <summary>
        /// Unlike the other Has properties, this one has its own setter, so the fontList bit in
        /// nextVariable can be changed apart from ProfileName's value.
        /// </summary>
        public bool HasProfileName
        {
            get
            {
                AllocateFile();
                return ((nextVariable & PathSettings.fontList) != 0);
            }
            set
            {
                if (optionsDisposed)
                {
                    if (value)
                    {
                        nextVariable |= PathSettings.fontList;
                    }
                    else
                    {
                        nextVariable &= ~PathSettings.fontList;                        
                    }
                }
                else
                {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

		/// <summary>
		/// Kept as the dataMap bit in optionsInitialized.
		/// </summary>
		public bool DetectDateRollback {
			get {
				AllocateFile();
				return ((optionsInitialized & ActivatorToken.dataMap) != 0);
			}
			set {
				if (optionsDisposed) {
					if (value) {
						optionsInitialized |= ActivatorToken.dataMap;
					}
					else {
                        // The keep-mask lists the other flags but leaves out dataMap, so the AND
                        // clears just that option.
                        optionsInitialized &= ActivatorToken.propStoreDisposed | ActivatorToken.activeQuery | ActivatorToken.childTimer | ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.urlDisposed | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames | ActivatorToken.logAvailable;
                    }
				}
				else {
					throw new InvalidOperationException("Setting a license property is not allowed.");
				}
			}
		}

        /// <summary>
        /// Kept as the childTimer bit in optionsInitialized.
        /// </summary>
        public bool VerifyLocalTimeWithService {
            get {
                AllocateFile();
                return ((optionsInitialized & ActivatorToken.childTimer) != 0);
            }
            set {
                if (optionsDisposed) {
                    if (value) {
                        optionsInitialized |= ActivatorToken.childTimer;
                    }
                    else {
                        // Same keep-mask pattern, here with childTimer left out so that bit is
                        // cleared.
                        optionsInitialized &= ActivatorToken.propStoreDisposed | ActivatorToken.activeQuery | ActivatorToken.dataMap | ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.urlDisposed | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames | ActivatorToken.logAvailable;
                    }
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        /// <summary>
        /// Kept as the activeQuery bit in optionsInitialized.
        /// </summary>
        [ComVisible(false)]  
        public bool PerformCryptoLicensingModuleStrongNameVerification
        {
            get
            {
                AllocateFile();
                return ((optionsInitialized & ActivatorToken.activeQuery) != 0);
            }
            set
            {
                if (optionsDisposed) {
                    if (value) {
                        optionsInitialized |= ActivatorToken.activeQuery;
                    }
                    else {
                        // The keep-mask omits activeQuery, so false clears only that bit among the
                        // listed flags.
                        optionsInitialized &= ActivatorToken.propStoreDisposed | ActivatorToken.childTimer | ActivatorToken.dataMap | ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.urlDisposed | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames | ActivatorToken.logAvailable;
                    }
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        /// <summary>
        /// Adds a new key or overwrites an existing one in CheckComponent.values; a null key throws
        /// before anything changes.
        /// </summary>
        public void SetCustomInfo(string key, string value)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            // Save runs after every change to the custom-info store, so the stored copy is never
            // behind.
            CheckComponent.values[key] = value;
            CheckComponent.Save();
        }

        /// <summary>
        /// Reads CheckComponent.values without saving; on a miss the out value is null and the
        /// result false.
        /// </summary>
        public bool TryGetCustomInfo(string key, out string value)
        {
            if (key == null)
                throw new ArgumentNullException("key");            
            value = null;
            if (CheckComponent.values.ContainsKey(key)) {
                value = CheckComponent.values[key];
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null key throws; a key that is not present leaves the store unchanged.
        /// </summary>
        public void RemoveCustomInfo(string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            CheckComponent.values.Remove(key);
            // Save runs even when nothing was removed.
            CheckComponent.Save();
        }

        /// <summary>
        /// Empties every key at once and then persists the empty store through Save.
        /// </summary>
        public void ResetCustomInfo()
        {
            CheckComponent.values.Clear();
            CheckComponent.Save();
        }

        /// <summary>
        /// Subscriptions use a lock-free compare-and-swap loop on rootNames instead of a lock.
        /// </summary>
        public event FloatingHeartBeatHandler FloatingHeartBeat
        {
            add
            {
                // Each pass builds a new combined delegate from the value read, and
                // CompareExchange installs it only if rootNames still holds that value; if another
                // thread changed it, the returned newer value feeds the next pass.
                FloatingHeartBeatHandler currentHandler = this.rootNames;
                FloatingHeartBeatHandler formerHandler;
                do
                {
                    formerHandler = currentHandler;
                    FloatingHeartBeatHandler extendedHandler = (FloatingHeartBeatHandler)Delegate.Combine(formerHandler, value);
                    currentHandler = Interlocked.CompareExchange<FloatingHeartBeatHandler>(ref this.rootNames, extendedHandler, formerHandler);
                }
                while (!ReferenceEquals(currentHandler, formerHandler));
            }
            remove
            {
                // Same retry loop with Delegate.Remove; removing a handler that was never added
                // leaves the list as it was.
                FloatingHeartBeatHandler currentHandler = this.rootNames;
                FloatingHeartBeatHandler formerHandler;
                do
                {
                    formerHandler = currentHandler;
                    FloatingHeartBeatHandler extendedHandler = (FloatingHeartBeatHandler)Delegate.Remove(formerHandler, value);
                    currentHandler = Interlocked.CompareExchange<FloatingHeartBeatHandler>(ref this.rootNames, extendedHandler, formerHandler);
                }
                while (!ReferenceEquals(currentHandler, formerHandler));
            }
        }

        /// <summary>
        /// Raises FloatingHeartBeat with this license as sender, and does nothing when no handler
        /// is subscribed.
        /// </summary>
        internal void DisableDisk(FloatingHeartBeatEventArgs e)
        {
            if (rootNames != null) {
                rootNames(this, e);
            }
        }		
		
		/// <summary>
		/// The interval is in minutes, since DisposeMenu multiplies it by 60000 to get
		/// milliseconds.
		/// </summary>
		public int FloatingHeartBeatInterval {
			get {
                AllocateFile();
                return activeCaption;
			}
			set {
				if (optionsDisposed) {
					// 35790 minutes times 60000 is 2,147,400,000 ms, still below Int32.MaxValue,
					// so the timeout computed in DisposeMenu does not overflow.
					if (value > 35790) {
						throw new ArgumentOutOfRangeException("value", "Value cannot be less than or equal 0 and greater than 35790");
					}
					activeCaption = value;
					// A nonzero interval raises propStoreDisposed, which
					// HasFloatingHeartBeatInterval reports; zero clears it through a keep-mask
					// that leaves out propStoreDisposed.
					if (activeCaption != 0) {
						optionsInitialized |= ActivatorToken.propStoreDisposed;
					}
					else {
						optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.logAvailable | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.urlDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames | ActivatorToken.activeQuery | ActivatorToken.dataMap | ActivatorToken.childTimer;
					}
				}
				else {
					throw new InvalidOperationException("Setting a license property is not allowed.");
				}
			}
		}

        public bool HasFloatingHeartBeatInterval 
        {
            get {
                AllocateFile();
                return ((optionsInitialized & ActivatorToken.propStoreDisposed) != 0);
            }
        }

		/// <summary>
		/// Stops the heartbeat loop: signalling currentFont makes DisposeMenu's WaitOne return
		/// true. Join then blocks until that loop exits, including any heartbeat still in progress,
		/// before both fields are reset.
		/// </summary>
		private void AddOutline() 
        {
			if (currentFont != null) {
				bool ignored = currentFont.Set();
                parentUrl.Join();
				currentFont = PcitureHelper.filterList;
				parentUrl = PackageContext.filterList;
            }
		}

		/// <summary>
		/// Heartbeat loop. One args object is reused across passes, so handlers receive the same
		/// instance each time with updated fields.
		/// </summary>
		private void DisposeMenu() {
            FloatingHeartBeatEventArgs ea = new FloatingHeartBeatEventArgs();

			int timeout = activeCaption * 1000;
            timeout *= 60;  // seconds to minutes
            Random rnd = new Random(DateTime.Now.Millisecond);
            // Each wait is shortened at random by up to a tenth: with an interval of 5, timeout is
            // 300000 ms, windage 30000, and t falls between 270000 and 299999 (Next excludes its
            // upper bound). An interval of 0 gives t = 0.
            int windage = timeout / 10;
            ea.parentGenerator = DateTime.Now;
            ea.currentContainer = DateTime.Now;
			// lastResult starts from generatorEnabled, so the first outcome is compared against
			// that stored result.
			FloatingHeartBeatResult lastResult = generatorEnabled;
			while (true) {
				try {
                    int t = timeout + rnd.Next(-windage, 0);
                    // True means currentFont was signalled to stop; false means the wait timed out
                    // and a heartbeat is due.
                    if (currentFont.WaitOne(t, false)) break;

					// A false result is turned into an exception, so the catch below records
					// Failed with an exception object just as for any other error.
					if (!SaveConnection()) {
						throw new Exception("License Status Code: AcivationFailed");
					}
					ea.filterList = OptionsStream.filterList;
					// A success stamps currentContainer, while a failure stamps parentGenerator,
					// so each field keeps the time of the latest outcome of its kind.
					ea.userDataInitialized = FloatingHeartBeatResult.Succeeded;
                    ea.currentContainer = DateTime.Now;
                }
				catch (Exception e) {
					ea.filterList = e;
					ea.userDataInitialized = FloatingHeartBeatResult.Failed;
                    ea.parentGenerator = DateTime.Now;
				}
				try {
					// Every success raises the event, but a failure does so only when the previous
					// result differed: Succeeded, Failed, Failed, Succeeded raises on passes 1, 2
					// and 4.
					if (lastResult != ea.userDataInitialized || ea.userDataInitialized == FloatingHeartBeatResult.Succeeded) {
						lastResult = ea.userDataInitialized;
						// The surrounding empty catch swallows handler exceptions, so a faulty
						// subscriber cannot end the heartbeat loop.
						DisableDisk(ea);
					}
				}
				catch {}
			}
		}

		/// <summary>
		/// Kept as the userDataInitialized bit in nextVariable, which is cleared with a plain
		/// complement rather than a listed keep-mask.
		/// </summary>
		public bool DisallowInRemoteSession {
			get {
				AllocateFile();
                return ((nextVariable & PathSettings.userDataInitialized) != 0);
			}
			set {
				if (optionsDisposed) {
					if (value) {
						nextVariable |= PathSettings.userDataInitialized;
					}
					else {
						nextVariable &= ~PathSettings.userDataInitialized;
					}
				}
				else {
					throw new InvalidOperationException("Setting a license property is not allowed.");
				}
			}
		}

        /// <summary>
        /// Signals propStoreCache so OpenBuilder's WaitOne returns true, joins previousLock only
        /// when wait is true, then closes the handle and resets both fields. OpenBuilder itself
        /// passes false.
        /// </summary>
        private void EnableControl(bool wait)
        {
            //Stop timer
            if (propStoreCache != null) {
                bool ignored = propStoreCache.Set();
                if (wait)
                    previousLock.Join();
                propStoreCache.Close();
                propStoreCache = PcitureHelper.filterList;
                previousLock = PackageContext.filterList;
            }
        }

        /// <summary>
        /// Raises LeaseExpired with empty args; does nothing when no handler is subscribed.
        /// </summary>
        internal void Generate()
        {
            if (urlHeader != null)
                urlHeader(this, EventArgs.Empty);
        }

        /// <summary>
        /// lastWrapper stays true while ResetStatus runs and Status is read, and the finally clears
        /// it even when either throws.
        /// </summary>
        public LicenseStatus RenewLease()
        {
            lastWrapper = true;
            try {
                ResetStatus();
                return Status;
            }
            finally {
                lastWrapper = false;
            }
        }

        /// <summary>
        /// handlerLength is true during Dispose. A failure is recorded under
        /// LicenseStatus.NotValidated in parentUri and reported as false rather than thrown, and
        /// the flag is cleared in every case.
        /// </summary>
        public bool SurrenderLease()
        {
            handlerLength = true;
            try {
                Dispose();
                return true;
            }
            catch (Exception e) {
                parentUri[LicenseStatus.NotValidated] = e;
            }
            finally {
                handlerLength = false;
            }
            return false;
        }
        
        /// <summary>
        /// Same compare-and-swap subscription loop as FloatingHeartBeat, applied to urlHeader.
        /// </summary>
        public event EventHandler LeaseExpired
        {
            add
            {
                EventHandler currentHandler = this.urlHeader;
                EventHandler formerHandler;
                do
                {
                    formerHandler = currentHandler;
                    EventHandler extendedHandler = (EventHandler)Delegate.Combine(formerHandler, value);
                    currentHandler = Interlocked.CompareExchange<EventHandler>(ref this.urlHeader, extendedHandler, formerHandler);
                }
                while (!ReferenceEquals(currentHandler, formerHandler));
            }
            remove
            {
                EventHandler currentHandler = this.urlHeader;
                EventHandler formerHandler;
                do
                {
                    formerHandler = currentHandler;
                    EventHandler extendedHandler = (EventHandler)Delegate.Remove(formerHandler, value);
                    currentHandler = Interlocked.CompareExchange<EventHandler>(ref this.urlHeader, extendedHandler, formerHandler);
                }
                while (!ReferenceEquals(currentHandler, formerHandler));
            }
        }

        /// <summary>
        /// Lease watch loop: it wakes at least once a minute, or exactly at expiry if that comes
        /// sooner. With 20 seconds left, timeout becomes 20000.
        /// </summary>
        private void OpenBuilder() 
        {
            while (true) {
                try {
                    int timeout = 1000;
                    timeout *= 60; // seconds to minutes
                    // On expiry, EnableControl(false) closes and resets propStoreCache, so the
                    // break is needed before the WaitOne below would use the reset field.
                    if (EnablePackage()) {// It's past the expiration date, invalidate the license
                        EnableControl(false);
                        ResetStatus();
                        Generate();
                        break;
                    }
                    else {
                        // With LeaseExpires at DateTime.MaxValue the span is huge, but the int
                        // cast runs only when the span is under 60000 ms.
                        TimeSpan span = childVersion - DateTime.Now;
                        if (span.TotalMilliseconds < timeout)
                            timeout = (int)span.TotalMilliseconds;    // always less than the 32bits integer max value.
                    }
                    // True means EnableControl signalled a stop; any exception in the pass is
                    // swallowed and the loop starts another pass.
                    if (propStoreCache.WaitOne(timeout, false))
                        break;  //stop signal
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// DateTime.MaxValue means no expiry: any earlier value raises the parentGenerator bit in
        /// nextVariable, and MaxValue clears it.
        /// </summary>
        public DateTime LeaseExpires {
            get {
                AllocateFile();
                return childVersion;
            }
            set {
                if (optionsDisposed) {
                    childVersion = value;
                    if (childVersion < DateTime.MaxValue) {
                        nextVariable |= PathSettings.parentGenerator;
                    }
                    else {
                        nextVariable &= ~PathSettings.parentGenerator;
                    }
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        /// <summary>
        /// True only after LeaseExpires was set to a value earlier than DateTime.MaxValue.
        /// </summary>
        public bool HasLeaseExpires
        {
            get
            {
                AllocateFile();
                return ((nextVariable & PathSettings.parentGenerator) != 0);
            }
        }
		
		/// <summary>
		/// Internal flag kept as the dataToken bit in nextVariable.
		/// </summary>
		internal bool SortConnection {
			get {
				AllocateFile();
				return (nextVariable & PathSettings.dataToken) != 0;
			}
			set {
				if (optionsDisposed) {
					if (value) {
						nextVariable |= PathSettings.dataToken;
					}
					else {
						nextVariable &= ~PathSettings.dataToken;
					}
				}
				else {
					throw new InvalidOperationException("Setting a license property is not allowed.");
				}
			}
		}			

		/// <summary>
		/// Goes through the LeaseExpires getter, so AllocateFile runs first; compares against local
		/// time, so it never returns true while the value is DateTime.MaxValue.
		/// </summary>
		internal bool EnablePackage() {
			return LeaseExpires < DateTime.Now;
		}

        /// <summary>
        /// The getter returns the field itself, and the setter stores the caller's array reference,
        /// so later changes to that array show through.
        /// </summary>
        public byte[] LicenseServerMachineCode
        {
            get
            {
                AllocateFile();
                return valuesInstance;
            }
            set
            {
                if (optionsDisposed) {
                    // Null or empty replaces the code with AssemblyLayout.filterList and clears
                    // the currentContainer bit that HasLicenseServerMachineCode reports.
                    if (value == null || value.Length == 0) {
                        valuesInstance = AssemblyLayout.filterList;
                        nextVariable &= ~PathSettings.currentContainer;
                    }
                    else {
                        valuesInstance = value;
                        nextVariable |= PathSettings.currentContainer;
                    }
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        /// <summary>
        /// The getter gives Base64 text only when the currentContainer bit is set, otherwise an
        /// empty string.
        /// </summary>
        public string LicenseServerMachineCodeAsString
        {
            get
            {
                AllocateFile();
                if (HasLicenseServerMachineCode) {
                    return Convert.ToBase64String(valuesInstance);
                }
                else {
                    return string.Empty;
                }
            }
            set
            {
                if (optionsDisposed) {
                    // Null or empty input is ignored and leaves any stored code in place; other
                    // input must be valid Base64, or FromBase64String throws. For example, "AQID"
                    // decodes to bytes 1, 2, 3.
                    if (value == null || value.Length == 0) return;
                    byte[] bytes = Convert.FromBase64String(value);
                    LicenseServerMachineCode = bytes;
                }
                else {
                    throw new InvalidOperationException("Setting a license property is not allowed.");
                }
            }
        }

        public bool HasLicenseServerMachineCode
        {
            get
            {
                AllocateFile();
                return ((nextVariable & PathSettings.currentContainer) != 0);
            }
        }

        /// <summary>
        /// Compares the stored code with GetLocalMachineCode byte by byte. Stored 1,2,3 against
        /// local 1,2 fails on length, and any exception, such as a null array, also yields false.
        /// </summary>
        public virtual bool IsLicenseServerMachineCodeValid() {
            try {
                byte[] code = GetLocalMachineCode();
                if (valuesInstance.Length != code.Length)
                    return false;
                for (int i=0; i<valuesInstance.Length; i++) {
                    if (code[i] != valuesInstance[i])
                        return false;
                }
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Walks the 27 single-bit values from 1 to 67108864 and adds "Name: message" for each bit
        /// set in Status, joined by ". ".
        /// </summary>
        public string GetAllStatusExceptionsAsString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= 67108864; i <<= 1) {
                if ((i & (int)Status) != 0) {
                    if (sb.Length > 0)  sb.Append(". ");
                    sb.Append(((LicenseStatus)i).ToString());
                    sb.Append(": ");
                    Exception ex = GetStatusException((LicenseStatus)i);
                    // The placeholder is used when there is no exception for that bit or when
                    // WindowInfo.PublishEmulator returns true for its message.
                    if (ex != null && !WindowInfo.PublishEmulator(ex.Message))
                        sb.Append(ex.Message);
                    else
                        sb.Append("<no additional information>");
                }
            }
            return sb.ToString();
        }
    }
}
