using System;
using LogicNP.CryptoLicensing.NetStandard;

namespace LogicNP.CryptoLicensing
{
/// <summary>
/// The CryptoLicense class represents a license and encapsulates its attributes.
/// </summary>
public partial class CryptoLicense
{
   /// <summary>
   /// The maximum number of days the product can be used before the license expires.
   /// </summary>
   public short MaxUsageDays
   {
      get {
         // AllocateFile runs before every read so that the stored fields and flags are current;
         // its result is not used here.
         AllocateFile();
         return childId;
      }
      set {
         // Setters only work while optionsDisposed is true; otherwise every property setter
         // throws, so this check must stay ahead of any state change.
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         childId = value;
         // Zero, negatives and short.MaxValue all mean no limit, so the flag is cleared while the
         // stored value is kept. Example: 30 sets the flag, 0 or 32767 clears it.
         if (childId <= 0 || childId == short.MaxValue) {
            // No expiration
            optionsInitialized &= ~(ActivatorToken.idCount);
         }
         else {
            optionsInitialized |= ActivatorToken.idCount;
         }
      }
   }

   /// <summary>
   /// The number of days the product has been used.
   /// </summary>
   public short CurrentUsageDays
   {
      get {
         AllocateFile();
         // The usage counters are only read from HideActivator when the colorCache flag is set;
         // otherwise the count is reported as 0, so RemainingUsageDays then equals MaxUsageDays.
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) return (short)HideActivator.InsertProject;
         return 0;
      }
      set {
         AllocateFile();
         // Writes are silently dropped when colorCache is not set; no exception is thrown.
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) HideActivator.InsertProject = value;
      }
   }

   /// <summary>
   /// The number of days the product can be used before the license expires.
   /// </summary>
   public short RemainingUsageDays {
      get {
         // The subtraction is done in int and cast back to short; a negative result (usage past
         // the limit, or a limit of zero or less) is clamped to 0. Example: max 30, used 35 gives
         // -5, reported as 0.
         short remaining = (short)(MaxUsageDays - CurrentUsageDays);
         if (remaining < 0) remaining = 0;
         return remaining;
      }
   }

   /// <summary>
   /// A Boolean value indicating if the license is valid only for a certain number of days
   /// of usage of the product.
   /// </summary>
   public bool HasMaxUsageDays
   {
      get {
         AllocateFile();
         // This flag is kept in step with MaxUsageDays by its setter, so it is false whenever the
         // limit is 0 or less or short.MaxValue.
         return (optionsInitialized & ActivatorToken.idCount) != 0;
      }
   }

   /// <summary>
   /// The maximum number of unique days the product can be used before the license expires.
   /// </summary>
   public short MaxUniqueUsageDays
   {
      get {
         AllocateFile();
         return previousPropStore;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         previousPropStore = value;
         // Same rule as MaxUsageDays: zero, negatives and short.MaxValue leave the unique-day
         // limit off.
         if (previousPropStore <= 0 || previousPropStore == short.MaxValue) {
            // No expiration
            optionsInitialized &= ~(ActivatorToken.previousUserData);
         }
         else {
            optionsInitialized |= ActivatorToken.previousUserData;
         }
      }
   }

   /// <summary>
   /// The number of unique days the product has been used.
   /// </summary>
   public short CurrentUniqueUsageDays
   {
      get {
         AllocateFile();
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) return (short)HideActivator.OrderView;
         return 0;
      }
      set {
         AllocateFile();
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) HideActivator.OrderView = value;
      }
   }

   /// <summary>
   /// The number of unique days the product can be used before the license expires.
   /// </summary>
   public short RemainingUniqueUsageDays {
      get {
         // Clamped to 0 like RemainingUsageDays; with colorCache unset the current count is 0 and
         // the full maximum is returned.
         short remaining = (short)(MaxUniqueUsageDays - CurrentUniqueUsageDays);
         if (remaining < 0) remaining = 0;
         return remaining;
      }
   }

   /// <summary>
   /// A Boolean value indicating if the license is valid only for a certain number of unique days
   /// of usage of the product.
   /// </summary>
   public bool HasMaxUniqueUsageDays
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.previousUserData) != 0;
      }
   }

   /// <summary>
   /// The maximum number of times the product can be run before the license expires.
   /// </summary>
   public short MaxExecutions
   {
      get {
         AllocateFile();
         return logID;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         logID = value;
         // Same rule as the day limits: zero, negatives and short.MaxValue turn the execution
         // limit off.
         if (logID <= 0 || logID == short.MaxValue) {
            // No expiration
            optionsInitialized &= ~(ActivatorToken.filterInitialized);
         }
         else {
            optionsInitialized |= ActivatorToken.filterInitialized;
         }
      }
   }

   /// <summary>
   /// The number of times the product has been run.
   /// </summary>
   public short CurrentExecutions
   {
      get {
         AllocateFile();
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) return (short)HideActivator.ClearPciture;
         return 0;
      }
      set {
         AllocateFile();
         if ((optionsInitialized & ActivatorToken.colorCache) != 0) HideActivator.ClearPciture = value;
      }
   }

   /// <summary>
   /// The number of times the product can be run before the license expires.
   /// </summary>
   public short RemainingExecutions {
      get {
         // Clamped to 0 once executions reach or pass the maximum.
         short remaining = (short)(MaxExecutions - CurrentExecutions);
         if (remaining < 0) remaining = 0;
         return remaining;
      }
   }

   /// <summary>
   /// A Boolean value indicating if the license is valid only for a certain number of executions
   /// of the product.
   /// </summary>
   public bool HasMaxExecutions
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.filterInitialized) != 0;
      }
   }

   /// <summary>
   /// A Boolean value indicating if the license is valid for validation at design time.
   /// </summary>
   public bool ValidAtDesignTime
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.parentGenerator) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         // Boolean options each own one bit of optionsInitialized; setting or clearing one leaves
         // all other bits unchanged.
         if (value) optionsInitialized |= ActivatorToken.parentGenerator;
         else optionsInitialized &= ~(ActivatorToken.parentGenerator);
      }
   }

   /// <summary>
   /// A Boolean value indicating if the license is valid for validation at run time.
   /// </summary>
   public bool ValidAtRunTime
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.currentContainer) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         if (value) optionsInitialized |= ActivatorToken.currentContainer;
         else optionsInitialized &= ~(ActivatorToken.currentContainer);
      }
   }

   /// <summary>
   /// A Boolean value indicating if activations are floating.
   /// </summary>
   public bool ActivationsAreFloating
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.firstNames) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         if (value) optionsInitialized |= ActivatorToken.firstNames;
         else optionsInitialized &= ~(ActivatorToken.firstNames);
      }
   }

   /// <summary>
   /// A Boolean value indicating if the service is notified when the license is validated.
   /// </summary>
   public bool NotifyServiceOnValidation
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.logID) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         if (value) optionsInitialized |= ActivatorToken.logID;
         else optionsInitialized &= ~(ActivatorToken.logID);
      }
   }

   /// <summary>
   /// A Boolean value indicating if to enable tamper checking.
   /// </summary>
   public bool EnableTamperChecking
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.captionToken) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         if (value) optionsInitialized |= ActivatorToken.captionToken;
         else optionsInitialized &= ~(ActivatorToken.captionToken);
      }
   }

   /// <summary>
   /// A Boolean value indicating if to enable anti-debugger protection.
   /// </summary>
   public bool EnableAntiDebuggerProtection
   {
      get {
         AllocateFile();
         return (optionsInitialized & ActivatorToken.syncObjectInstance) != 0;
      }
      set {
         if (!optionsDisposed) {
            throw new InvalidOperationException("Setting a license property is not allowed.");
         }
         if (value) optionsInitialized |= ActivatorToken.syncObjectInstance;
         else optionsInitialized &= ~(ActivatorToken.syncObjectInstance);
      }
   }

   /// <summary>
   /// Checks the license code first and then the validation key, and stops at the first one
   /// missing, so message names only that one. The message is written only on failure; otherwise
   /// the result comes from EmulatorOptions.ExitDomain.
   /// </summary>
   internal bool EnableIcon(ref string message)
   {
      if (WindowInfo.PublishEmulator(parentGenerator)) {
         // LicenseCode is null or empty
         message = "The LicenseCode property is null or empty. Before validating a license, set the LicenseCode property or use the Load method to load a license code.";
         return false;
      }
      // The validation key counts as missing if either rootPath or fontList is null or empty, and
      // both are checked.
      if (WindowInfo.PublishEmulator(rootPath) || WindowInfo.PublishEmulator((Array)fontList)) {
         // ValidationKey is null or empty
         message = "The ValidationKey property is null or empty. Before validating a license, set the ValidationKey property.";
         return false;
      }

      // Reached only when the license code and both key values are present.
      return EmulatorOptions.ExitDomain(this, fontList);
   }

   /// <summary>
   /// Dispose the license.
   /// </summary>
   public void Dispose()
   {
      // Standard dispose pattern: release through Dispose(true), then suppress finalization so the
      // cleanup does not run a second time.
      Dispose(true);
      GC.SuppressFinalize(this);
   }

}

}
