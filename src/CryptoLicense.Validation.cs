/*
 * Validates a license by running a chain of checks, most of them switched on by a bit in
 * optionsInitialized, and ORs one LicenseStatus flag into timerHandle for each check that fails.
 * Any exception behind a failed check is stored in parentUri under that flag, and
 * GetStatusException reads it back from there. Reading Status calls SplitVector, which runs
 * ConnectDisk only while the status is still NotValidated. The online steps (Activate,
 * NotifyValidated and Deactivate) all send the same three named fields to QueryWebService. Time
 * limits use timers whose callbacks set flags later and then raise RunTimeExceeded or
 * CumulativeRunTimeExceeded.
 */
using LogicNP.CryptoLicensing.NetStandard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace LogicNP.CryptoLicensing
{
    public partial class CryptoLicense
    {
        /// <summary>
        /// Starts from Valid and only adds flags, so the result lists every failed check instead of
        /// just the first one. A failed AllocateFile returns at once with SignatureInvalid and
        /// skips all later checks. An exception that escapes the inner try blocks replaces every
        /// flag with GenericFailure alone.
        /// </summary>
        internal LicenseStatus
    ConnectDisk()
        {
            try
            {
                timerHandle = LicenseStatus.Valid;

                if (!AllocateFile())
                {
                    timerHandle |= LicenseStatus.SignatureInvalid;
                    return timerHandle;
                }

                // When the dataToken bit of nextVariable is set, validation throws from 30 days
                // after idEnabled onward. The throw reaches the outer catch, so the status becomes
                // GenericFailure and nothing else.
                if ((nextVariable & PathSettings.dataToken) != 0)
                {
                    if (DateTime.Now > idEnabled.AddDays(30))
                        throw new Exception("License codes generated with the trial version of CryptoLicensing fail" + " validation after 30 days.");
                }

                if ((optionsInitialized & ActivatorToken.optionsDisposed) != 0)
                {
                    // If lastWrapper is false, the lease conditions hold and EnablePackage is
                    // false, activation is handed to a background OpenBuilder thread and this call
                    // does not wait for it. The thread gets a fresh unsignaled propStoreCache
                    // event. In every other case CloneDrive activates synchronously.
                    if (!lastWrapper && PrintPartition() && HasLeaseExpires && !EnablePackage())
                    {
                        propStoreCache = new ManualResetEvent(false);
                        previousLock = new Thread(OpenBuilder);
                        // A background thread does not keep the process alive when all foreground
                        // threads end.
                        previousLock.IsBackground = true;
                        previousLock.Start();
                    }
                    else
                    {
                        CloneDrive();

                        // The OpenBuilder thread is started here only after a synchronous
                        // activation that succeeded, and only under the same lease test.
                        if ((timerHandle & LicenseStatus.ActivationFailed) == 0)
                        {
                            if (PrintPartition() && HasLeaseExpires)
                            {
                                if (!EnablePackage())
                                {
                                    propStoreCache = new ManualResetEvent(false);
                                    previousLock = new Thread(OpenBuilder);
                                    previousLock.IsBackground = true;
                                    previousLock.Start();
                                }
                            }
                        }

                        // The DisposeMenu thread starts only if no OpenBuilder thread is running,
                        // SplitTreeNode holds, activations are floating and activeCaption is above
                        // zero.
                        if (previousLock == null)
                        {
                            if (SplitTreeNode())
                            {
                                if (ActivationsAreFloating && activeCaption > 0)
                                {
                                    currentFont = new ManualResetEvent(false);
                                    parentUrl = new Thread(DisposeMenu);
                                    parentUrl.IsBackground = true;
                                    // Seeds generatorEnabled before Start so the thread sees it
                                    // from the beginning: 0 if activation failed, 1 otherwise.
                                    generatorEnabled = (FloatingHeartBeatResult)((timerHandle & LicenseStatus.ActivationFailed) != 0 ? 0 : 1);
                                    parentUrl.Start();
                                }
                            }
                        }
                    }
                }

                if (UpdateConnection())
                    timerHandle |= LicenseStatus.Deactivated;

                // EditOutline sets ServiceNotificationFailed itself and clears it only on a
                // positive reply.
                if ((optionsInitialized & ActivatorToken.logID) != 0)
                    EditOutline();

                if ((optionsInitialized & ActivatorToken.nextVariable) != 0)
                {
                    if (!IsMachineCodeValid())
                        timerHandle |= LicenseStatus.MachineCodeInvalid;
                }

                if ((optionsInitialized & ActivatorToken.cancelInstance) != 0)
                {
                    // The comparison is strict, so the license still passes at the exact expiry
                    // instant.
                    if (DateTime.Now > syncObjectInstance)
                        timerHandle |= LicenseStatus.Expired;
                }

                if ((optionsInitialized & ActivatorToken.fontList) != 0)
                {
                    // At design time the parentGenerator bit must be set, and at run time the
                    // currentContainer bit must be set. For example, a license with only
                    // currentContainer that is used in a designer gets UsageModeInvalid.
                    if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                    {
                        if ((optionsInitialized & ActivatorToken.parentGenerator) == 0)
                            timerHandle |= LicenseStatus.UsageModeInvalid;
                    }
                    if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
                    {
                        if ((optionsInitialized & ActivatorToken.currentContainer) == 0)
                            timerHandle |= LicenseStatus.UsageModeInvalid;
                    }
                }

                try
                {
                    if ((optionsInitialized & ActivatorToken.userDataMap) != 0)
                    {
                        // HideActivator creates its WindowContext on first use. If this load or
                        // save fails, the later evaluation checks still read whatever that context
                        // holds.
                        HideActivator.NavigateAssembly();
                    }
                }
                catch (Exception ex)
                {
                    parentUri[LicenseStatus.EvaluationDataLoadSaveFailed] = ex;
                    timerHandle |= LicenseStatus.EvaluationDataLoadSaveFailed;
                }

                if ((optionsInitialized & ActivatorToken.captionToken) != 0)
                {
                    if (HideActivator.TestActivator)
                        timerHandle |= LicenseStatus.EvaluationlTampered;
                }

                if ((optionsInitialized & ActivatorToken.idCount) != 0)
                {
                    // The usage-day, unique-day and execution checks all use "greater than", so
                    // reaching the limit exactly still passes. For example, a limit of 10 with a
                    // count of 10 passes and a count of 11 fails.
                    if (HideActivator.InsertProject > childId)
                        timerHandle |= LicenseStatus.UsageDaysExceeded;
                }

                if ((optionsInitialized & ActivatorToken.previousUserData) != 0)
                {
                    if (HideActivator.OrderView > previousPropStore)
                        timerHandle |= LicenseStatus.UniqueUsageDaysExceeded;
                }

                if ((optionsInitialized & ActivatorToken.filterInitialized) != 0)
                {
                    if (HideActivator.ClearPciture > logID)
                        timerHandle |= LicenseStatus.ExecutionsExceeded;
                }

                if ((optionsInitialized & ActivatorToken.activeColor) != 0)
                {
                    try
                    {
                        // The object is named "Global\" plus parentGenerator and is tried with a
                        // zero timeout. If it cannot be taken at once, the instance limit counts
                        // as reached and the object is closed.
                        nextPath = new DeploymentOptions(filterInitialized, filterInitialized, @"Global\" + parentGenerator);
                        if (!nextPath.WaitOne(0, true))
                        {
                            DisposeVector(false);
                            timerHandle |= LicenseStatus.InstancesExceeded;
                        }
                    }
                    catch (Exception ex)
                    {
                        DisposeVector(false);
                        parentUri[LicenseStatus.InstancesExceeded] = ex;
                        timerHandle |= LicenseStatus.InstancesExceeded;
                    }
                }

                if ((optionsInitialized & ActivatorToken.childPropStore) != 0)
                {
                    try
                    {
                        // Due time is firstNames minutes in milliseconds, with a period of 0. For
                        // example, 15 minutes gives 15*1000*60 = 900,000 ms, and then
                        // IncreaseComponent runs. If the timer cannot be created, any existing one
                        // is stopped and RunTimeExceeded is recorded.
                        rootName = new ConnectionTable((uint)firstNames * (uint)1000 * (uint)60, 0, new EventHandler(IncreaseComponent));
                    }
                    catch (Exception ex)
                    {
                        NavigateTemplate();
                        parentUri[LicenseStatus.RunTimeExceeded] = ex;
                        timerHandle |= LicenseStatus.RunTimeExceeded;
                    }
                }

                if ((optionsInitialized & ActivatorToken.childId) != 0)
                {
                    try
                    {
                        if (activeColor - HideActivator.ReduceView > 0)
                        {
                            // Both the due time and the period are colorCache minutes (one). Each
                            // tick, SplitImage adds colorCache to ReduceView. For example, with
                            // activeColor 120 and ReduceView 115, the budget of 5 is above 0, so
                            // the timer starts; the fifth tick makes ReduceView 120, which is at
                            // least 120, so the limit is reported.
                            userDataCount = new ConnectionTable((uint)colorCache * (uint)1000 * (uint)60, (uint)colorCache * (uint)1000 * (uint)60,
                                new EventHandler(SplitImage));
                        }
                        else
                        {
                            // No run time is left in the budget, so the limit is reported now and
                            // no timer is created.
                            timerHandle |= LicenseStatus.CumulativeRunTimeExceeded;
                        }
                    }
                    catch (Exception ex)
                    {
                        DisposeTemplate();
                        parentUri[LicenseStatus.CumulativeRunTimeExceeded] = ex;
                        timerHandle |= LicenseStatus.CumulativeRunTimeExceeded;
                    }
                }

                if ((optionsInitialized & ActivatorToken.categoryCount) != 0)
                {
                    // The host assembly is resolved from the call stack by UncheckBookmark and
                    // then matched against firstUrl in DisconnectPlugin.
                    if (!BatchBuildDevice())
                        timerHandle |= LicenseStatus.HostAssemblyDifferent;
                }

                if ((optionsInitialized & ActivatorToken.idEnabled) != 0)
                {
                    if (!OpenAction())
                        timerHandle |= LicenseStatus.StrongNameVerificationFailed;
                }

                if ((optionsInitialized & ActivatorToken.activeQuery) != 0)
                {
                    if (!DisableStream())
                        timerHandle |= LicenseStatus.CryptoLicensingModuleTampered;
                }

                if ((optionsInitialized & ActivatorToken.syncObjectInstance) != 0)
                {
                    try
                    {
                        // An exception from the debugger probe also counts as a detected debugger.
                        if (ViewEditor.InsertProject())
                            timerHandle |= LicenseStatus.DebuggerDetected;
                    }
                    catch (Exception ex)
                    {
                        parentUri[LicenseStatus.DebuggerDetected] = ex;
                        timerHandle |= LicenseStatus.DebuggerDetected;
                    }
                }

                if ((optionsInitialized & ActivatorToken.containerInitialized) != 0)
                {
                    if (!ProcessIcon())
                        timerHandle |= LicenseStatus.DomainInvalid;
                }

                if ((optionsInitialized & ActivatorToken.dataMap) != 0)
                {
                    // Allows four hours of clock drift. For example, with idEnabled at 12:00, a
                    // clock reading 07:00 is flagged because 08:00 is later than 07:00, while
                    // 09:00 passes.
                    if (idEnabled.AddHours(-4).ToFileTime() > DateTime.Now.ToFileTime())
                        timerHandle |= LicenseStatus.DateRollbackDetected;
                }

                if ((optionsInitialized & ActivatorToken.childTimer) != 0)
                {
                    if (!OrderProject())
                        timerHandle |= LicenseStatus.LocalTimeInvalid;
                }

                // This check is switched on by a bit of nextVariable, not of optionsInitialized.
                if ((nextVariable & LogicNP.CryptoLicensing.NetStandard.PathSettings.userDataInitialized) != 0)
                {
                    if (ProcessImage())
                    {
                        timerHandle |= LicenseStatus.RemoteSessionDetected;
                    }
                }

                // Runs only when no exception escaped the checks above.
                CheckComponent.TogglePlugin();
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.GenericFailure] = ex;
                // Assignment, not OR, so flags collected earlier are discarded.
                timerHandle = LicenseStatus.GenericFailure;
            }

            return timerHandle;
        }

        /// <summary>
        /// If ResolvePage throws anyway, the result is true, so a failed probe counts as a remote
        /// session.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessImage()
        {
            try
            {
                return ResolvePage();
            }
            catch
            {
            }
            return true;
        }

        private bool ResolvePage()
        {
            try
            {
                // Only bit 0 of the OrderComponent(4096) result decides. Any exception is recorded
                // and also reported as a remote session.
                return (LogicNP.CryptoLicensing.NetStandard.BuilderOptions.OrderComponent(4096) & 1) != 0;
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.RemoteSessionDetected] = ex;
                return true;
            }
        }

        /// <summary>
        /// Any exception gives false, which ConnectDisk turns into DomainInvalid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessIcon()
        {
            try
            {
                return SplitProcess();
            }
            catch
            {
            }
            return false;
        }

        private bool SplitProcess()
        {
            try
            {
                // Reaches HttpContext.Current.Request.Url through reflection, with no compile-time
                // reference to System.Web. Outside a web request Current is null, so
                // obj1.GetType() throws and the catch records DomainInvalid. The same happens when
                // LoadWithPartialName finds no assembly and returns null.
                object obj1 = Assembly.LoadWithPartialName("System.Web").GetType("System.Web.HttpContext").
                    GetProperty("Current", BindingFlags.Public | BindingFlags.Static).GetValue(null, LogicNP.CryptoLicensing.NetStandard.DeviceCollection.filterList);
                object obj2 = obj1.GetType().GetProperty("Request", BindingFlags.Instance | BindingFlags.Public).GetValue(obj1, LogicNP.CryptoLicensing.NetStandard.DeviceCollection.filterList);
                string str = obj2.GetType().GetProperty("Url", BindingFlags.Instance | BindingFlags.Public).GetValue(obj2, LogicNP.CryptoLicensing.NetStandard.DeviceCollection.filterList).ToString();
                char[] chArray = LogicNP.CryptoLicensing.NetStandard.GroupScope.DisposeAddin(1);
                chArray[0] = '#';
                // currentHandler holds '#'-separated entries; for example, "a#b" gives two
                // patterns. Each pattern is the entry with "*" appended, passed through
                // WindowInfo.OrderComponent. The first regex that matches the URL returns true,
                // and if none match the result is false.
                foreach (string input in currentHandler.Split(chArray))
                {
                    Regex regex = new Regex(WindowInfo.OrderComponent(input + "*"));
                    if (regex.IsMatch(str))
                        return true;
                }
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.DomainInvalid] = ex;
                return false;
            }
            return false;
        }

        /// <summary>
        /// An assembly full name ends with its PublicKeyToken value. After upper-casing, this tests
        /// whether that token is one of ten fixed values. An unsigned name ends in
        /// "PUBLICKEYTOKEN=NULL" and never matches.
        /// </summary>
        private bool ReplaceReference(string assemblyFullName)
        {
            assemblyFullName = assemblyFullName.ToUpper();
            string[] tokens = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(10);
            tokens[0] = "4A3C0A4C668B48B4";
            tokens[1] = "31BF3856AD364E35";
            tokens[2] = "6D5C3888EF60E27D";
            tokens[3] = "71E9BCE111E9429C";
            tokens[4] = "89845DCD8080CC91";
            tokens[5] = "B03F5F7F11D50A3A";
            tokens[6] = "B77A5C561934E089";
            tokens[7] = "1C9E259686F921E0";
            tokens[8] = "7CEC85D7BEA7798E";
            tokens[9] = "969DB8053D3322AC";
            foreach (string str in tokens)
            {
                if (assemblyFullName.EndsWith(str))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the stack walk only while nextReason still equals FunctionEditor.filterList. The
        /// walk goes from the innermost frame outward and skips frames whose method is
        /// ActionManager.filterList or whose declaring type is AssemblyEditor.filterList. It stores
        /// the first assembly whose token is not on the ReplaceReference list. Any exception leaves
        /// nextReason unchanged, and callers then throw "Host assembly not specified".
        /// </summary>
        private void UncheckBookmark()
        {
            try
            {
                if (nextReason == LogicNP.CryptoLicensing.NetStandard.FunctionEditor.filterList)
                {
                    StackTrace stackTrace = new StackTrace(false);
                    for (int index = 0; index < stackTrace.FrameCount; ++index)
                    {
                        MethodBase method = stackTrace.GetFrame(index).GetMethod();
                        if (!(method == LogicNP.CryptoLicensing.NetStandard.ActionManager.filterList))
                        {
                            Type declaringType = method.DeclaringType;
                            if (!(declaringType == LogicNP.CryptoLicensing.NetStandard.AssemblyEditor.filterList))
                            {
                                Assembly assembly = declaringType.Assembly;
                                if (!ReplaceReference(assembly.GetName().FullName))
                                {
                                    nextReason = assembly;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        internal virtual bool BatchBuildDevice()
        {
            try
            {
                // The host must be resolved before the check below, which reports a host that
                // could not be found.
                UncheckBookmark();
                if (nextReason == LogicNP.CryptoLicensing.NetStandard.FunctionEditor.filterList)
                    throw new Exception("Host assembly not specified. Use the CryptoLicense.HostAssembly property" + " to specify this.");
                AssemblyName name = nextReason.GetName();
                return DisconnectPlugin(name);
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.HostAssemblyDifferent] = ex;
                return false;
            }
        }

        internal bool DisconnectPlugin(AssemblyName assemblyName)
        {
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.userDataInitialized) != 0)
            {
                if (assemblyName.Name != firstUrl.Name)
                    return false;
            }
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.parentGenerator) != 0)
            {
                if (assemblyName.Version.Major != firstUrl.Version.Major)
                    return false;
            }
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.currentContainer) != 0)
            {
                if (assemblyName.Version.Minor != firstUrl.Version.Minor)
                    return false;
            }
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.fontList) != 0)
            {
                if (assemblyName.Version.Build != firstUrl.Version.Build)
                    return false;
            }
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.dataToken) != 0)
            {
                if (assemblyName.Version.Revision != firstUrl.Version.Revision)
                    return false;
            }
            if ((reasonEnabled & LogicNP.CryptoLicensing.NetStandard.NetworkHelper.cancelInstance) != 0)
            {
                // Compares 8 bytes of the two public key tokens, starting at index 0 in each.
                if (!WindowInfo.ListPane(assemblyName.GetPublicKeyToken(), 0, firstUrl.GetPublicKeyToken(), 0, 8))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The host must carry a public key, and its file must then pass DisableMethod. Every
        /// failure, including the two thrown messages, is recorded under
        /// StrongNameVerificationFailed.
        /// </summary>
        internal virtual bool OpenAction()
        {
            try
            {
                UncheckBookmark();
                if (nextReason == LogicNP.CryptoLicensing.NetStandard.FunctionEditor.filterList)
                    throw new Exception("Host assembly not specified. Use the CryptoLicense.HostAssembly property to specify" + " the host assembly.");
                if (WindowInfo.PublishEmulator(nextReason.GetName().GetPublicKey()))
                    throw new Exception("Assembly is not strong-named.");
                return DisableMethod(nextReason.Location);
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.StrongNameVerificationFailed] = ex;
                return false;
            }
        }

        /// <summary>
        /// The Mono.Runtime type can be found only when running on Mono.
        /// </summary>
        private static bool BatchBuildAssembly() => Type.GetType("Mono.Runtime") != LogicNP.CryptoLicensing.NetStandard.AssemblyEditor.filterList;

        /// <summary>
        /// An empty or null path returns true; for example, an assembly loaded from bytes has an
        /// empty Location. On runtime version 4 or later, and not on Mono, the check goes to
        /// AddinInfo.ShowReference. Otherwise StrongNameSignatureVerificationEx runs with forced
        /// verification, and both its return value and wasVerified must be true.
        /// </summary>
        internal static bool DisableMethod(string path)
        {
            try
            {
                if (path == null || path.Length == 0)
                    return true;
                if (Environment.Version.Major >= 4)
                {
                    if (!BatchBuildAssembly())
                        return AddinInfo.ShowReference(path);
                }
                bool flag = false;
                bool verified = BuilderOptions.StrongNameSignatureVerificationEx(path, true, ref flag);
                return flag & verified;
            }
            catch (DllNotFoundException)
            {
                // If the native verifier library is missing, the check counts as passed. Other
                // exceptions reach the callers, which catch them.
                return true;
            }
        }

        /// <summary>
        /// Checks the assembly that defines the type NodeContext.DisposeAddin returns, and only
        /// when it is named LogicNP.CryptoLicensing; otherwise it returns true. Its token must
        /// equal currentNames over the full length of currentNames, and its file must then pass
        /// DisableMethod.
        /// </summary>
        internal virtual bool DisableStream()
        {
            try
            {
                Assembly assembly = Type.GetTypeFromHandle(NodeContext.DisposeAddin()).Assembly;
                AssemblyName name = assembly.GetName();
                if (name.Name != "LogicNP.CryptoLicensing")
                    return true;
                byte[] publicKeyToken = name.GetPublicKeyToken();
                if (WindowInfo.PublishEmulator(publicKeyToken))
                    return false;
                if (!WindowInfo.ListPane(publicKeyToken, 0, currentNames, 0, currentNames.Length))
                    return false;
                return DisableMethod(assembly.Location);
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.CryptoLicensingModuleTampered] = ex;
            }
            return false;
        }

        /// <summary>
        /// Timer callback for the one-run-time limit. The timer is stopped and the flag set before
        /// handlers run, so a handler that reads Status already sees RunTimeExceeded.
        /// </summary>
        internal void IncreaseComponent(object sender, EventArgs e)
        {
            NavigateTemplate();
            timerHandle |= LicenseStatus.RunTimeExceeded;
            if (userDataMap == null)
                return;
            userDataMap(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tick handler for the cumulative limit. Once the budget is used up, it stops the timer so
        /// no later ticks add more time, sets the flag and then raises CumulativeRunTimeExceeded.
        /// </summary>
        internal void SplitImage(object sender, EventArgs e)
        {
            WindowContext hideActivator = HideActivator;
            int num = hideActivator.ReduceView + colorCache;
            hideActivator.ReduceView = num;
            if (HideActivator.ReduceView < activeColor)
                return;
            DisposeTemplate();
            timerHandle |= LicenseStatus.CumulativeRunTimeExceeded;
            if (outputDisposed == null)
                return;
            outputDisposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lock-free subscription: the CompareExchange retries until no other thread replaced
        /// userDataMap between the read and the write.
        /// </summary>
        public event EventHandler RunTimeExceeded
        {
            add
            {
                EventHandler eventHandler = userDataMap;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Combine(comparand, value);
                    eventHandler = Interlocked.CompareExchange(ref userDataMap, value2, comparand);
                }
                while (eventHandler != comparand);
            }
            remove
            {
                EventHandler eventHandler = userDataMap;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Remove(comparand, value);
                    eventHandler = Interlocked.CompareExchange(ref userDataMap, value2, comparand);
                }
                while (eventHandler != comparand);
            }
        }

        /// <summary>
        /// Stops the run-time timer and swaps the field. Any exception from Stop is ignored, so
        /// cleanup never masks the status being reported.
        /// </summary>
        private void NavigateTemplate()
        {
            try
            {
                if (rootName != null)
                {
                    rootName.Stop();
                    rootName = LogicNP.CryptoLicensing.NetStandard.MenuService.filterList;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap loop as RunTimeExceeded, on the outputDisposed field.
        /// </summary>
        public event EventHandler CumulativeRunTimeExceeded
        {
            add
            {
                EventHandler eventHandler = outputDisposed;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Combine(comparand, value);
                    eventHandler = Interlocked.CompareExchange(ref outputDisposed, value2, comparand);
                }
                while (eventHandler != comparand);
            }
            remove
            {
                EventHandler eventHandler = outputDisposed;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Remove(comparand, value);
                    eventHandler = Interlocked.CompareExchange(ref outputDisposed, value2, comparand);
                }
                while (eventHandler != comparand);
            }
        }

        /// <summary>
        /// Stops the cumulative timer. Both ConnectDisk's catch and SplitImage call this before
        /// reporting CumulativeRunTimeExceeded.
        /// </summary>
        private void DisposeTemplate()
        {
            try
            {
                if (userDataCount != null)
                {
                    userDataCount.Stop();
                    userDataCount = LogicNP.CryptoLicensing.NetStandard.MenuService.filterList;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// DisposeAddin(1) runs only when release is true; both calls in ConnectDisk pass false and
        /// just close the object. Exceptions are ignored.
        /// </summary>
        private void DisposeVector(bool release)
        {
            try
            {
                if (nextPath != null)
                {
                    if (release)
                    {
                        int num = nextPath.DisposeAddin(1);
                    }
                    nextPath.Close();
                    nextPath = LogicNP.CryptoLicensing.NetStandard.Line.filterList;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first read triggers validation; later reads return the stored flags, which timer
        /// callbacks may have extended since then.
        /// </summary>
        public virtual LicenseStatus Status
        {
            get
            {
                SplitVector();
                return timerHandle;
            }
        }

        /// <summary>
        /// Returns null when nothing is recorded for the flag. Each flag keeps only its latest
        /// exception, because the indexer overwrites the earlier one.
        /// </summary>
        public Exception GetStatusException(LicenseStatus status) => !parentUri.ContainsKey(status) ? null : parentUri[status];

        internal void SplitVector()
        {
            // ConnectDisk overwrites timerHandle as its first step, so Status does not validate a
            // second time.
            if (timerHandle != LicenseStatus.NotValidated)
                return;
            LicenseStatus licenseStatus = ConnectDisk();
        }

        internal WindowContext HideActivator
        {
            get
            {
                // Created on first access through the virtual AddBitmap, so a subclass can supply
                // its own WindowContext.
                if (uriInitialized == null)
                    uriInitialized = AddBitmap();
                return uriInitialized;
            }
        }

        internal virtual WindowContext AddBitmap() => new WindowContext(this);

        internal DeploymentSerializer CheckComponent
        {
            get
            {
                // Created lazily through the virtual AddDialog, in the same way as HideActivator.
                if (managerToken == null)
                    managerToken = AddDialog();
                return managerToken;
            }
        }

        internal virtual DeploymentSerializer AddDialog() => new DeploymentSerializer(this);

        /// <summary>
        /// Returns MaxActivations when WindowInfo.PublishEmulator flags the context. Otherwise the
        /// value comes from GetUserDataFieldValue with "#" as the separator and is parsed as an
        /// int. A missing value or a parse failure gives 0.
        /// </summary>
        public virtual int GetActivationContextLimit(string activationContext)
        {
            if (WindowInfo.PublishEmulator(activationContext))
                return MaxActivations;
            try
            {
                string userDataFieldValue = GetUserDataFieldValue(activationContext, "#");
                if (userDataFieldValue != null)
                    return int.Parse(userDataFieldValue);
            }
            catch
            {
            }
            return 0;
        }

        public string ActivationContext
        {
            // Becomes the middle part of the licenseCode string that PublishMenuItem builds.
            get => childOptions;
            set => childOptions = value;
        }

        public string AdditionalData
        {
            get => pathHeader;
            set => pathHeader = value;
        }

        /// <summary>
        /// Joins parentGenerator, childOptions and pathHeader with '#'. For example, "ABC", "ctx"
        /// and "x" give "ABC#ctx#x". string.Concat treats null parts as empty, so a null context
        /// and null data give "ABC##".
        /// </summary>
        private string PublishMenuItem()
        {
            string[] strArray = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(5);
            strArray[0] = parentGenerator;
            strArray[1] = "#";
            strArray[2] = childOptions;
            strArray[3] = "#";
            strArray[4] = pathHeader;
            return string.Concat(strArray);
        }

        /// <summary>
        /// Sets ActivationFailed first, so an empty reply, an unusable license or any exception
        /// leaves activation marked as failed. Only a returned license that passes AllocateFile
        /// resets the status to Valid.
        /// </summary>
        private void CloneDrive()
        {
            timerHandle |= LicenseStatus.ActivationFailed;
            try
            {
                string[] fieldNames = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldNames[0] = "licenseCode";
                fieldNames[1] = "machineCodeString";
                fieldNames[2] = "settingsFilePath";
                string[] fieldValues = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldValues[0] = EncryptString(PublishMenuItem());
                fieldValues[1] = Convert.ToBase64String(GetLocalMachineCode());
                fieldValues[2] = nodeInstance;
                // SaveConnection and InsertMenuItem send the same three fields. An encrypted
                // license code and a Base64 machine code let the service tie the activation to
                // this machine.
                string webServiceResponse = QueryWebService("Activate", fieldNames, fieldValues);
                if (!WindowInfo.PublishEmulator(webServiceResponse))
                {
                    webServiceResponse = DecryptString(webServiceResponse);
                    if (!WindowInfo.PublishEmulator(webServiceResponse))
                    {
                        // The service reports a rejected machine code by sending back the enum
                        // member's name as text.
                        if (webServiceResponse == LicenseStatus.LicenseServerMachineCodeInvalid.ToString())
                        {
                            timerHandle |= LicenseStatus.LicenseServerMachineCodeInvalid;
                        }
                        else
                        {
                            CryptoLicense license = new CryptoLicense(webServiceResponse, rootPath);
                            if (license != null && license.AllocateFile())
                            {
                                // colorAvailable makes InsertMenuItem return early, so copying
                                // settings from the returned license cannot send a Deactivate
                                // request.
                                colorAvailable = true;
                                CopySettingsFrom(license);
                                colorAvailable = false;
                                timerHandle = LicenseStatus.Valid;
                                bool flag = false;
                                // The license is saved when activations are not floating, or when
                                // they are floating with a lease period. A failed Save throws, and
                                // the catch records it under ActivationFailed.
                                if (!ActivationsAreFloating)
                                    flag = true;
                                else if (HasFloatingLeasePeriod)
                                    flag = true;
                                if (flag && !Save())
                                    throw new Exception("Error occurred while saving the machine-locked license returned by" + " the license service", parentUri[LicenseStatus.NotValidated]);
                                bool drive = DeleteDeactivationRecord();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.ActivationFailed] = ex;
            }
        }

        /// <summary>
        /// Sends the same Activate request as CloneDrive but only reports whether a valid license
        /// came back. It changes no status flags and saves nothing.
        /// </summary>
        private bool SaveConnection()
        {
            string[] fieldNames = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
            fieldNames[0] = "licenseCode";
            fieldNames[1] = "machineCodeString";
            fieldNames[2] = "settingsFilePath";
            string[] fieldValues = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
            fieldValues[0] = EncryptString(PublishMenuItem());
            fieldValues[1] = Convert.ToBase64String(GetLocalMachineCode());
            fieldValues[2] = nodeInstance;
            string webServiceResponse = QueryWebService("Activate", fieldNames, fieldValues);
            if (!WindowInfo.PublishEmulator(webServiceResponse))
            {
                webServiceResponse = DecryptString(webServiceResponse);
                if (!WindowInfo.PublishEmulator(webServiceResponse))
                {
                    CryptoLicense license = new CryptoLicense(webServiceResponse, rootPath);
                    if (license != null && license.AllocateFile())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets ServiceNotificationFailed first and sends only the encrypted parentGenerator, not
        /// the full string from PublishMenuItem. A reply that bool.Parse reads as true
        /// (case-insensitive) ANDs the status with -32769, the complement of 32768, which clears
        /// that single bit. A reply that cannot be parsed throws and is recorded.
        /// </summary>
        private void EditOutline()
        {
            timerHandle |= LicenseStatus.ServiceNotificationFailed;
            try
            {
                string[] fieldNames = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldNames[0] = "licenseCode";
                fieldNames[1] = "machineCodeString";
                fieldNames[2] = "settingsFilePath";
                string[] fieldValues = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldValues[0] = EncryptString(parentGenerator);
                fieldValues[1] = Convert.ToBase64String(GetLocalMachineCode());
                fieldValues[2] = nodeInstance;
                string webServiceResponse = QueryWebService("NotifyValidated", fieldNames, fieldValues);
                if (!WindowInfo.PublishEmulator(webServiceResponse))
                {
                    webServiceResponse = DecryptString(webServiceResponse);
                    if (!WindowInfo.PublishEmulator(webServiceResponse) && bool.Parse(webServiceResponse))
                        timerHandle &= (LicenseStatus)(-32769);
                }
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.ServiceNotificationFailed] = ex;
            }
        }

        public bool ReleaseFloatingHeartbeatLicenseSlotOnDispose
        {
            // InsertMenuItem reads this when the logAvailable bit is clear and the
            // propStoreDisposed bit is set.
            get => currentPropStore;
            set => currentPropStore = value;
        }

        /// <summary>
        /// Sends Deactivate only when both the optionsDisposed and firstNames bits are set and
        /// activation did not fail. With logAvailable set, handlerLength must be true; otherwise,
        /// with propStoreDisposed set, currentPropStore must be true. The reply is ignored, and
        /// failures are recorded under Deactivated.
        /// </summary>
        internal void InsertMenuItem()
        {
            if (colorAvailable)
                return;
            try
            {
                if ((optionsInitialized & (ActivatorToken.optionsDisposed | ActivatorToken.firstNames)) != (ActivatorToken.optionsDisposed | ActivatorToken.firstNames))
                    return;
                if ((optionsInitialized & ActivatorToken.logAvailable) != 0 && !handlerLength)
                    return;
                if ((optionsInitialized & ActivatorToken.logAvailable) == 0 && (optionsInitialized & ActivatorToken.propStoreDisposed) != 0 && !currentPropStore)
                    return;
                if ((timerHandle & LicenseStatus.ActivationFailed) != 0)
                    return;
                string[] fieldNames = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldNames[0] = "licenseCode";
                fieldNames[1] = "machineCodeString";
                fieldNames[2] = "settingsFilePath";
                string[] fieldValues = LogicNP.CryptoLicensing.NetStandard.EditorSettings.DisposeAddin(3);
                fieldValues[0] = EncryptString(PublishMenuItem());
                fieldValues[1] = Convert.ToBase64String(GetLocalMachineCode());
                fieldValues[2] = nodeInstance;
                string webServiceResponse = QueryWebService("Deactivate", fieldNames, fieldValues);
            }
            catch (Exception ex)
            {
                parentUri[LicenseStatus.Deactivated] = ex;
            }
        }

        /// <summary>
        /// Passes an empty string as the second argument of the two-argument overload.
        /// </summary>
        public SerialValidationResult GetLicenseFromSerial(string serial) => GetLicenseFromSerial(serial, string.Empty);
    }
}
