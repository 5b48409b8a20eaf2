/*
 * Provides the base wrapper that native backup code calls for cloud VM, disk, snapshot, blob,
 * network and database work, along with the shared plumbing every derived wrapper inherits.
 * Initialize sets up the process-wide logger. SetVMInfoCallbackHandle then wraps a native job
 * handle and starts a thread-pool timer that keeps calling CheckAndSignalTimeToQuit. That check
 * sends a soft stop through SignalTimeToQuit when the job reports cancelled, and sends a hard
 * cancel only after a 240-second grace period, at which point polling also stops. Dispose halts
 * the timer and waits for any running tick before the derived cleanup hook runs. Error state and
 * warnings live in fields that derived classes fill and callers read back, and nearly every
 * operation only logs and returns a default value unless a derived class overrides it.
 */
using CVVSWrapperLibManaged;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Only derived classes can create instances, because the constructor is protected. Each
    /// instance owns at most one poll timer and one grace-period stopwatch, while the logger and
    /// the ZALREVEX wrapper are singletons shared by every instance in the process.
    /// </summary>
    public class CAzureWrapper : IDisposable
    {
        /// <summary>
        /// Every instance logs through the same singleton, so calling Initialize on any one
        /// instance changes the logging setup for all of them.
        /// </summary>
        protected AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Nothing in this class writes these two fields after construction. Until a derived class
        /// records a failure, GetLastErrorString returns an empty string and GetLastErrorCode
        /// returns the Success value.
        /// </summary>
        protected string m_lastErrorString = "";
        protected WrapperErrorCode m_lastErrorCode = WrapperErrorCode.Success;
        /// <summary>
        /// Times the grace period after a cancellation is first seen. CheckAndSignalTimeToQuit
        /// starts it exactly once, and whether it is running is the only record that the soft stop
        /// has already been sent.
        /// </summary>
        protected Stopwatch m_cancelOpsDelayStopwatch = new Stopwatch();
        /// <summary>
        /// A random per-instance identifier written into the cancel and dispose log lines, so that
        /// messages from several wrappers in one process can be told apart.
        /// </summary>
        private readonly Guid m_instanceID = Guid.NewGuid();
        
        // We check if Command Center has signaled the job should be cancelled (or no longer backup up / restoring).  However, we will not actually
        // cancel ongoing operations (particularly snapshots), as they count towards to snapshot limits.  We will only cancel operations if we haven't
        // been able to signal the SDK wrapper that we should cancel in certain amount of time.
        private const int c_cancelOpsDelaySeconds = 240;
        /// <summary>
        /// The first tick comes 10 s (10000 ms) after SetVMInfoCallbackHandle and later ticks
        /// follow every 10 s. Combined with the 240 s delay, the hard cancel fires on the first
        /// tick at which more than 240000 ms have passed since the soft stop.
        /// </summary>
        private const int c_pollTimerStartupDelaySeconds = 10;
        private const int c_pollTimerPeriodSeconds = 10;

        /// <summary>
        /// Created only by SetVMInfoCallbackHandle when it gets a non-zero handle; in every other
        /// case it stays null, and Dispose checks for that before trying to stop it.
        /// </summary>
        private System.Threading.Timer m_pollForQuitTimer;

        /// <summary>
        /// Holds warnings in insertion order, duplicates included, until ClearWarningList runs.
        /// GetWarningList hands out this same list object.
        /// </summary>
        protected List<string> m_warnings = new List<string>();

        // VMInfoCallback is the GlobalHandle of the pointer to callback telling us to cancel ongoing operations
        // Using a CVVSVMInfoCallback object as it does pinvoke on IsJobCancelled
        public CVVSVMInfoCallback VMInfoCallback { get; set; }

        // Provides interface to individual cvvswrapperlib.dll functions
        public ITalleVik TalleVik => TalleVikSingleton.Instance;

        /// <summary>
        /// Empty body. The field initialisers create the stopwatch, the warning list and the
        /// instance ID, and no timer exists until SetVMInfoCallbackHandle runs.
        /// </summary>
        protected CAzureWrapper()
        {
        }

        /// <summary>
        /// NoOptimization turns off JIT optimisation for this method, which keeps the otherwise
        /// unused JObject creation below from being optimised out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public bool Initialize(string focus, string appName, long jobId)
        {
            // The logger is configured first so that the error logged below goes through a logger
            // that already knows the app name, focus and job ID.
            AzureLogger.Initialize(appName, focus, jobId);

            // Trigger load of Newtonsoft
            try
            {
                // The instance is thrown away at once; only the side effect of touching a Json.NET
                // type matters.
                var defaultJsonObject = new JObject();
            }
            catch(Exception ex)
            {
                // A failure here is only logged, and initialisation carries on.
                AzureLogger.error("AzureWrapper.Initialize() Exception [{0}]", ex.ToString());
            }
                        
            // Always returns true, even when the JSON step failed, so callers cannot use the
            // result to detect that problem.
            return true;
        }

        /// <summary>
        /// Wraps the native handle that CheckAndSignalTimeToQuit queries, and starts cancel
        /// polling. A zero handle leaves VMInfoCallback and the timer untouched and returns false,
        /// so this instance never detects a cancellation on its own. An override that skips the
        /// base call also skips starting the timer.
        /// </summary>
        public virtual bool SetVMInfoCallbackHandle(ulong vmInfoCallbackHandle)
        {
            // The log line comes before the zero check, so even a rejected handle leaves a trace
            // that carries the job's identity and this instance's ID.
            AzureLogger.DebugLow("SetVMInfoCallbackHandle", "AppName [{0}], Focus [{1}], Job ID [{2}], Callback Handle [0x{3}], SDKWrapperInstanceId [{4}]", AzureLogger.GetAppName(), AzureLogger.GetFocus(), AzureLogger.GetJobID().ToString(), vmInfoCallbackHandle.ToString("X"), m_instanceID);
            if (vmInfoCallbackHandle != 0)
            {
                VMInfoCallback = new CVVSVMInfoCallback(vmInfoCallbackHandle);

                AzureLogger.debugLow("PollForQuitTimer:  Startup delay [{0}] seconds, Poll Period [{1}] seconds, Cancel delay [{2}] seconds", c_pollTimerStartupDelaySeconds, c_pollTimerPeriodSeconds, c_cancelOpsDelaySeconds);
                // The timer passes this instance as its state object, and TimeToQuitTimerCallback
                // casts it back. The seconds are converted to milliseconds, giving a 10000 ms
                // first delay and a 10000 ms period. Ticks run on thread-pool threads, so
                // CheckAndSignalTimeToQuit and any SignalTimeToQuit override can run at the same
                // time as the caller's own operations.
                m_pollForQuitTimer = new System.Threading.Timer(TimeToQuitTimerCallback, this, 1000* c_pollTimerStartupDelaySeconds, 1000* c_pollTimerPeriodSeconds);
                return true;
            }
            // With a zero handle there is no callback and no polling.
            return false;
        }

        public void SetLogParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
        {
            // Forwarded unchanged to the shared logger, so these limits affect every wrapper
            // instance in the process, not just this one.
            AzureLogger.SetLogParameters(maxLogFiles, maxLogFilesDefault, logFileSize, logFileSizeDefault);
        }

        /// <summary>
        /// Does nothing in the base class. Proxy settings take effect only in a derived wrapper
        /// that overrides this method.
        /// </summary>
        public virtual void SetWebProxy(string proxyServer, string username, string password, List<string> bypassList)
        {
        }

        // return true if we've started the post-cancel delay timer (will be true after calling this)
        public virtual bool CheckAndSignalTimeToQuit()
        {
            // Works in two phases that depend on the stopwatch. Before it runs, each call asks the
            // job callback whether the job was cancelled; the first yes sends a soft stop and
            // starts the clock. Once it runs, the callback is no longer asked, and each call only
            // compares the elapsed time with the grace period. For example, a cancel seen at one
            // tick starts the clock, the following ticks return false, and the first tick with
            // more than 240000 ms elapsed sends the hard cancel.
            if (!m_cancelOpsDelayStopwatch.IsRunning)
            {
                // A null callback, from no handle or from the property being set to null, counts
                // as not cancelled. In that case the method returns false and the stopwatch never
                // starts.
                if (VMInfoCallback != null && VMInfoCallback.IsJobCancelled())
                {
                    // The ?? 0 fallback only shapes the logged handle value; the callback was
                    // checked for null just above.
                    AzureLogger.DebugLow("CheckAndSignalTimeToQuit", "VMInfo IsJobCancelled returned [True] on Callback Handle [0x{0}], SDKWrapperInstanceId [{1}]", (VMInfoCallback?.InfoHandle ?? 0ul).ToString("X"), m_instanceID);

                    // The soft stop is sent before the stopwatch starts, so the grace period is
                    // measured from the moment SignalTimeToQuit returns.
                    SignalTimeToQuit(cancelOperations: false);
                    m_cancelOpsDelayStopwatch.Start();
                    // True tells the caller that the grace clock is now running.
                    return true;
                }
            }
            else if (m_cancelOpsDelayStopwatch.ElapsedMilliseconds > 1000 * c_cancelOpsDelaySeconds)
            {
                // Reached only after the soft stop was sent more than 240000 ms earlier.
                AzureLogger.DebugLow("CheckAndSignalTimeToQuit", "Cancel delay timeout of [{0}] seconds expired.  Signaling time to cancel for SDKWrapperInstanceId [{1}]", c_cancelOpsDelaySeconds, m_instanceID);

                // The same hook is called again, now with cancelOperations true, as the hard
                // request.
                SignalTimeToQuit(cancelOperations: true);
                // Stop polling now as we have signaled TimeToQuit with cancel.
                // Wait 30 seconds, because Command Center can delay up to 30 seconds in passing cancel job notification to VSALite if under load.
                m_pollForQuitTimer.Change(-1, 1000 * c_pollTimerPeriodSeconds * 3);
                return true;
            }
            // False means either that no cancellation has been seen yet or that the grace period
            // is still running.
            return false;
        }

        /// <summary>
        /// Static entry point handed to the timer; its state is the wrapper that created the timer.
        /// Every exception is logged and swallowed, because an exception escaping a thread-pool
        /// timer callback would be unhandled on that thread and end the process.
        /// </summary>
        public static void TimeToQuitTimerCallback(Object state)
        {
            try
            {
                var target = state as CAzureWrapper;
                target.CheckAndSignalTimeToQuit();
            }
            catch(Exception ex)
            {
                // Logs through the singleton directly because this method is static and has no
                // instance logger of its own.
                AzureLoggerSingleton.Instance.Error("TimeToQuitTimerCallback", "Exception - [{0}]", ex.ToString());
            }
        }

        /// <summary>
        /// The order matters. The timer is stopped, and any tick already running is awaited, before
        /// the derived Dispose(bool) hook runs. This lets an override release resources that
        /// SignalTimeToQuit uses without a tick racing it, unless the 30-second wait below times
        /// out.
        /// </summary>
        public void Dispose()
        {
            AzureLogger.DebugLow("AzureWrapper base Dispose", "Entering...");

            if(m_pollForQuitTimer != null)
            {
                AzureLogger.Debug("AzureWrapper base Dispose", "Disposing of PollForQuit Timer for SDKWrapperInstanceId [{0}]", m_instanceID);

                // Timer.Dispose(WaitHandle) signals this event once every callback already queued
                // has finished.
                System.Threading.ManualResetEvent waitHandle = new System.Threading.ManualResetEvent(false);

                m_pollForQuitTimer.Dispose(waitHandle);

                // The wait is capped at 30 s. On timeout, disposal continues and only a log line
                // records it.
                int timeoutSeconds = 30;
                AzureLogger.debug("Waiting up to [{0}] seconds for PollForQuit Timer callback to complete", timeoutSeconds);
                if(!waitHandle.WaitOne(timeoutSeconds * 1000))
                {
                    AzureLogger.debug("Warning: Timeout waiting on PollForQuit Timer callback to complete.");
                    System.Threading.ThreadPool.RegisterWaitForSingleObject(waitHandle, (s, t) => ((IDisposable)s).Dispose(), waitHandle, -1, true);
                }
                else
                {
                    AzureLogger.debug("PollForQuit Timer Dispose completed.");
                    waitHandle.Dispose();
                }
            }

            // The derived hook runs whether or not a timer existed, and also after a timed-out
            // wait.
            Dispose(true);
        }

        // For special disposal needs in derived classes
        protected virtual void Dispose(bool disposing)
        {
        }

        /*
          Authentication

          Should only call Connect() once, shortlived process will terminate and clean up singletons anyway
          For long-running process (Linux VSALite), simply drop client singletons during authentication errors
        */
        public virtual bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            // The base version only logs and reports success, so a caller holding a plain base
            // instance sees a successful connection.
            AzureLogger.Debug("Connect", "Not implemented");
            return true;
        }

        /// <summary>
        /// Nothing to release, since the base class keeps no connection state.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        public virtual bool CheckConnection()
        {
            // Returns true without checking anything, so the base class never reports a lost
            // connection.
            return true;
        }

        public string GetLastErrorString()
        {
            // Reading does not clear the value, so it stays in place across later successful calls
            // until a derived class overwrites it.
            return m_lastErrorString;
        }

        public int GetLastErrorCode()
        {
            // Cast to int for the native caller; the number is that of the WrapperErrorCode member
            // last stored.
            return (int)m_lastErrorCode;
        }

        /*
        *  VM Methods
		*/
        public virtual SVMInfoLib GetVMInfoByName(string resourceGroup, string vmName, UInt64 nBasicPropFlags, int nExPropFlags, out int outWrapperErrorCode)
        {
            SVMInfoLib vmInfo = new SVMInfoLib();
            // Success is reported together with an empty SVMInfoLib, so callers must look at the
            // returned fields, not at the code, to tell a real result from this default.
            outWrapperErrorCode = (int)WrapperErrorCode.Success;
            AzureLogger.Debug("GetVMInfoByName", "Not implemented");
            return vmInfo;
        }

        public virtual SVMInfoLib GetVMInfoByGUID(string vmGUID, string vmNameHint, UInt64 nBasicPropFlags, int nExPropFlags, out int outWrapperErrorCode)
        {
            SVMInfoLib vmInfo = new SVMInfoLib();
            // Same default as the lookup by name: a fresh, unfilled SVMInfoLib and the Success
            // code.
            outWrapperErrorCode = (int)WrapperErrorCode.Success;
            AzureLogger.Debug("GetVMInfoByGUID", "Not implemented");
            return vmInfo;
        }

        public virtual bool GetHostInfoList(UInt64 nBasicPropFlags, int nExPropFlags, out List<SHostInfoLib> hostInfoList)
        {
            // hostInfoList is null, not empty, when false is returned, so callers must check the
            // result before enumerating the list.
            hostInfoList = null;
            AzureLogger.Debug("GetHostInfoList", "Not implemented");
            return false;
        }

        public virtual SDCInfoLib GetDCInfoForDC(string location, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetDCInfoForDC", "Not implemented");
            // Returns a new, unfilled SDCInfoLib rather than null.
            return new SDCInfoLib();
        }

        public virtual SHostInfoLib GetHostInfoForHost(string cloudService, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetHostInfoForHost", "Not implemented");
            // Likewise returns an unfilled SHostInfoLib rather than null.
            return new SHostInfoLib();
        }

        public virtual List<SVMInfoLib> GetTemplateInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetTemplateInfoList", "Not implemented");
            // The list-returning lookups here return a new empty list, never null, so callers can
            // enumerate the result without a null check.
            return new List<SVMInfoLib>();
        }

        public virtual List<SVMInfoLib> GetVMInfoListForRegion(string strRegionName, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetVMInfoListForRegion", "Not implemented");
            // An empty region listing looks exactly like a region that has no VMs.
            return new List<SVMInfoLib>();
        }

        public virtual List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccountName, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetVMInfoListForStorageAccount", "Not implemented");
            // Same empty-list default; no error is recorded in the last-error fields.
            return new List<SVMInfoLib>();
        }

        public virtual List<SVMInfoLib> GetVMInfoListForTag(string tagName, string tagValue, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetVMInfoListForTag", "Not implemented");
            // Returns an empty list for any tag pair, including a null or empty tag name.
            return new List<SVMInfoLib>();
        }

        public virtual bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            // vmInfo is passed by ref so that an override can write back deployment results; the
            // base leaves it exactly as given and reports failure.
            AzureLogger.Debug("DeployVM", "Not implemented");
            return false;
        }

        public virtual bool ReconfigureVM(ref SVMInfoLib vmInfo)
        {
            // Leaves vmInfo unchanged.
            AzureLogger.Debug("ReconfigureVM", "Not implemented");
            return false;
        }

        public virtual bool AddDisksToVM(ref SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            // Neither vmInfo nor the disk list is changed.
            AzureLogger.Debug("AddDisksToVM", "Not implemented");
            return false;
        }

        public virtual bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            // Returns false without writing a log line, unlike most defaults in this class.
            return false;
        }

        public virtual bool UpdateVM(ref SVMInfoLib vmInfo)
        {
            AzureLogger.Debug("UpdateVM", "Not implemented");
            // vmInfo keeps whatever the caller passed in.
            return false;
        }

        public virtual bool DeleteVM(string vmName, string vmID, string resourceGroup, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            AzureLogger.Debug("DeleteVM", "Not implemented");
            // Nothing is deleted, whatever the storage and network flags say.
            return false;
        }

        public virtual bool StartVM(string resourceGroup, string vmName, string vmID)
        {
            AzureLogger.Debug("StartVM", "Not implemented");
            // Reports false for every VM.
            return false;
        }

        public virtual bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            AzureLogger.Debug("ShutdownVM", "Not implemented");
            // The deallocate flag has no effect in the base class.
            return false;
        }

        public virtual bool CreateVMSnapshot(
            string vmName, string vmID, string vmResourceGroup, bool isSnapBackup, string strSnapshotResourceGroup, string strFilteredDisks, long nJobId, List<STagInfoLib> customTags, out string snapshotId, out List<SDiskInfoLib> snapshotDiskList, out string strSnapshotMetadata)
        {
            AzureLogger.Debug("CreateVMSnapshot", "Not implemented");
            // On this path snapshotDiskList is null while the two strings are empty, so callers
            // need a null check on the list even if they only read the IDs after a failure.
            snapshotDiskList = null;
            snapshotId = "";
            strSnapshotMetadata = "";
            return false;
        }

        public virtual bool DeleteVMSnapshot(string vmName, string vmID, string snapshotId, string strSnapshotMetadata, bool isSnapBackup)
        {
            AzureLogger.Debug("DeleteVMSnapshot", "Not implemented");
            // Nothing is deleted; snapshotId and the metadata are not read.
            return false;
        }

        public virtual bool CreateDiskSnapshots(
            List<SDiskInfoLib> inputDiskList, string strVmResourceGroup, string strSnapshotRG, string strLocation, string vmName, uint nSubclientId, long nJobId, string snapshotNameTag, string snapshotDescr, List<STagInfoLib> customTags, out string snapshotSetGUID, out string snapshotSetId, out List<SDiskInfoLib> snapshotDiskList)
        {
            AzureLogger.Debug("CreateDiskSnapshots", "Not implemented");
            // snapshotDiskList is null and both set identifiers are empty strings on this path.
            snapshotDiskList = null;
            snapshotSetGUID = "";
            snapshotSetId = "";
            return false;
        }

        public virtual bool DeleteDiskSnapshots(string snapshotId, List<SDiskInfoLib> snapshotDiskList, string strResourceGroup, bool isSnapBackup)
        {
            // The snapshot list and resource group are not read.
            AzureLogger.Debug("DeleteDiskSnapshots", "Not implemented");
            return false;
        }

        public virtual bool GetSnapshotURI(string strDiskURI, string snapshotId, bool isSnapBackup, out string strSnapshotURI)
        {
            AzureLogger.Debug("GetSnapshotURI", "Not implemented");
            // strSnapshotURI is an empty string, never null, when false is returned.
            strSnapshotURI = "";
            return false;
        }

        // These APIs support Azure CVM
        //
        public virtual List<SStorageAccountInfoLib> GetStorageAccountInfoListForRegion(string region, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetStorageAccountInfoListForRegion", "Not implemented");
            // Returns an empty list for any region.
            return new List<SStorageAccountInfoLib>();
        }

        public virtual List<SStorageAccountInfoLib> GetStorageAccountInfoList(string resourceGroup, UInt64 nBasicPropFlags, int nExPropFlags, bool bIncludeManagedStorageAccounts)
        {
            AzureLogger.Debug("GetStorageAccountInfoList", "Not implemented");
            // The managed-account flag does not change the empty result.
            return new List<SStorageAccountInfoLib>();
        }

        public virtual SStorageAccountInfoLib GetStorageAccountInfo(string storageAccount, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetStorageAccountInfo", "Not implemented");
            // Returns an unfilled SStorageAccountInfoLib rather than null.
            return new SStorageAccountInfoLib();
        }

        public virtual bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
                // Both outputs are set to empty strings before false is returned, so callers never
                // receive null from this default.
                tableStorageUrl = "";
                accessKey       = "";
                AzureLogger.Debug("GetTableStorageAuthenticationInfo", "Not implemented");
                return false;
        }
        public virtual bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            // No log line, and the three ref strings keep whatever the caller passed in.
            return false;
        }

        public virtual List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup, string storageAccount)
        {
            // Returns an empty container list.
            AzureLogger.Debug("GetStorageAccountContainers", "Not implemented");
            return new List<SBlobInfoLib>();
        }

        public virtual List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup, string storageAccount, string container, string path)
        {
            // The path argument does not change the empty result.
            AzureLogger.Debug("GetBlobsOnStorageAccount", "Not implemented");
            return new List<SBlobInfoLib>();
        }

        public virtual List<SBlobInfoLib> GetBlobSnapshots(string storageAccount, string container, string path)
        {
            // This overload takes the account, container and path as separate strings; the next
            // overload takes an SBlobInfoLib instead.
            AzureLogger.Debug("GetBlobSnapshots", "Not implemented");
            return new List<SBlobInfoLib>();
        }

        public virtual List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            // Returns an empty list for any blob description.
            AzureLogger.Debug("GetBlobSnapshots", "Not implemented");
            return new List<SBlobInfoLib>();
        }

        public virtual bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            AzureLogger.Debug("GetBlobPageRanges", "Not implemented");
            // Unlike the snapshot-list outputs elsewhere, page-range outputs are set to a new
            // empty list, so callers can enumerate them even after false.
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        public virtual bool GetBlobPageRangesForBlobURI(string url, long startOffset, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI)
        {
            AzureLogger.Debug("GetBlobPageRangesForBlobURI", "Not implemented");
            // The bSASTokenURI flag does not change the empty result.
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        //
        // // List allocated page range blocks for a managed snapshot
        public virtual bool GetPageRangesForManagedSnapshot(
        string SASTokenURI, string strResourceGroup, string strDiskName, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // The SAS URI, resource group and disk name are all left unread.
            AzureLogger.Debug("GetPageRangesForManagedSnapshot", "Not implemented");
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        // Get incremental page ranges diff.  If startOffset is 0, you get an array of all allocated pages (basically same as Get.. above)
        public virtual bool GetBlobPageRangesDiff(string strCurrentSnapshotURL, string strPrevSnapshotURL, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Returns an empty diff for any pair of snapshot URLs.
            AzureLogger.Debug("GetBlobPageRangesDiff", "Not implemented");
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        // Get incremental page ranges diff. when given base snapshot
        public virtual bool GetBlobPageRangesDiffForManagedDisks(string strCurrentSnapshotID, string strPrevSnapshotID, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Returns an empty list, as the URL-based diff does.
            AzureLogger.Debug("GetBlobPageRangesDiffForManagedDisks", "Not implemented");
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        public virtual bool GetBlobPageRangesDiffForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, long startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Same empty-list default as the other diff methods.
            AzureLogger.Debug("GetBlobPageRangesDiffForManagedDiskURIs", "Not implemented");
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        public virtual bool DownloadBlobPageToFile(string resourceGroup, string storageAccountName, string containerName, string blobName, int page, string localFileName)
        {
            // This overload addresses a page by int index and takes a resource group; the next one
            // takes a byte offset and a size instead.
            AzureLogger.Debug("DownloadBlobPageToFile", "Not implemented");
            return false;
        }

        public virtual bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, long offset, int sizeInBytes, string localFileName)
        {
            // No file is written.
            AzureLogger.Debug("DownloadBlobPageToFile", "Not implemented");
            return false;
        }

        public virtual bool DownloadBlobPageToBuffer(
        string storageAccountName, string containerName, string blobName,
        long page, long bufferSize, ref byte[] buffer)
        {
            // The two buffer overloads take page and bufferSize in opposite orders (page first
            // here, bufferSize first in the snapshot overload), so positional arguments must match
            // the overload being called.
            AzureLogger.Debug("DownloadBlobPageToBuffer", "Not implemented");
            return false;
        }

        public virtual bool DownloadBlobPageToBuffer(
        string storageAccountName, string containerName, string blobName, string snapshot,
        long bufferSize, long page, ref byte[] buffer)
        {
            // buffer is left as the caller passed it.
            AzureLogger.Debug("DownloadBlobPageToBuffer", "Not implemented");
            return false;
        }

        public virtual bool  DownloadBlobPageToBufferForURI(
        string strSASTokenURI,
        long page, long bufferSize, ref byte[] buffer)
        {
            // The SAS URI is not read, and buffer is unchanged.
            AzureLogger.Debug("DownloadBlobPageToBufferForURI", "Not implemented");
            return false;
        }

        public virtual bool UploadBlobPageFromBuffer(string storageAccountName, string containerName, string blobName,
            long page, byte[] buffer, bool bDirectUploadEnabled)
        {
            // Nothing is uploaded, whatever the direct-upload flag says.
            AzureLogger.Debug("UploadBlobPageFromBuffer", "Not implemented");
            return false;
        }

        public virtual bool UploadBlobPageFromBufferForOffset(
        string storageAccountName,
        string containerName,
        string blobName,
        long offset,
        byte[] buffer)
        {
            // The offset and buffer are not read.
            AzureLogger.Debug("UploadBlobPageFromBufferForOffset", "Not implemented");
            return false;
        }

        public virtual bool UploadBlobPageFromBufferForOffsetForURI(
        string SASUri,
        long offset,
        byte[] buffer)
        {
            // Returns false for every SAS URI.
            AzureLogger.Debug("UploadBlobPageFromBufferForOffsetForURI", "Not implemented");
            return false;
        }

        public virtual bool DownloadBlockBlobToString(string storageAccountName, string containerName, string blobName, out string buffer)
        {
            AzureLogger.Debug("DownloadBlockBlobToString", "Not implemented");
            // buffer is an empty string, never null, on this path.
            buffer = "";
            return false;
        }

        public virtual bool   UploadBlockBlobFromBuffer(
        string storageAccountName, string containerName, string blobName,
        byte[] buffer, int startIndex, int length)
        {
            // startIndex and length mark a slice of buffer, but the base reads none of it.
            AzureLogger.Debug("UploadBlockBlobFromBuffer", "Not implemented");
            return false;
        }

        public virtual bool DownloadPageBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            // No local file is created.
            AzureLogger.Debug("DownloadPageBlobFromStorageAccount", "Not implemented");
            return false;
        }

        public virtual bool UploadPageBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            AzureLogger.Debug("UploadPageBlobToStorageAccount", "Not implemented");
            // Unlike the download default just above, this one reports true even though nothing is
            // uploaded.
            return true;
        }

        public virtual bool DownloadBlockBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            AzureLogger.Debug("DownloadBlockBlobFromStorageAccount", "Not implemented");
            // No local file is written.
            return false;
        }

        public virtual bool UploadBlockBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            AzureLogger.Debug("UploadBlockBlobToStorageAccount", "Not implemented");
            // Also reports true, matching the page-blob upload default.
            return true;
        }

        public virtual bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bDeployAsManagedVM)
        {
            // vm keeps whatever the caller passed in.
            AzureLogger.Debug("DeployVMFromOSDisk", "Not implemented");
            return false;
        }

        public virtual bool DeletePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName)
        {
            // Reports false for every blob.
            AzureLogger.Debug("DeletePageBlob", "Not implemented");
            return false;
        }

        public virtual bool DeleteBlobSnapshot(string resourceGroup, string storageAccountName, string containerName, string blobName, string snapshot)
        {
            // This overload names the snapshot by account, container, blob and snapshot; the next
            // one takes a single blob URI.
            AzureLogger.Debug("DeleteBlobSnapshot", "Not implemented");
            return false;
        }

        public virtual bool DeleteBlobSnapshot(string resourceGroup, string blobUri)
        {
            // Returns false for every URI.
            AzureLogger.Debug("DeleteBlobSnapshot", "Not implemented");
            return false;
        }

        public virtual bool RegisterBlobAsOSDisk(string storageAccountName, string containerName, string blobName, bool isWindows)
        {
            // The isWindows flag has no effect here.
            AzureLogger.Debug("RegisterBlobAsOSDisk", "Not implemented");
            return false;
        }

        public virtual bool ResizePageBlob(string resourceGroup, string storageAccountName,
            string containerName, string blobName, long pageBlobSize)
        {
            // The requested size is not read.
            AzureLogger.Debug("ResizePageBlob", "Not implemented");
            return false;
        }

        public virtual bool CreatePageBlob(string resourceGroup, string storageAccountName,
            string containerName, string blobName, long pageBlobSize)
        {
            // No blob is created.
            AzureLogger.Debug("CreatePageBlob", "Not implemented");
            return false;
        }

        public virtual bool ClosePageBlobForURI(string managedDiskName, string resourceGroup,string SASUri)
        {
            // Returns false for every disk and SAS URI.
            AzureLogger.Debug("ClosePageBlobForURI", "Not implemented");
            return false;
        }

        public virtual List<SVMSizeInfoLib> GetAvailableVMSizesInHost(
            string hostName)
        {
            // Returns an empty size list for any host name.
            AzureLogger.Debug("GetAvailableVMSizesInHost", "Not implemented");
            return new List<SVMSizeInfoLib>();
        }

        public virtual List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(
            string resourceGroup)
        {
            // Returns an empty list for any resource group.
            AzureLogger.Debug("GetAvailableVMSizesInLocation", "Not implemented");
            return new List<SVMSizeInfoLib>();
        }

        public virtual SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            AzureLogger.Debug("GetVMSizeInfoForSize", "Not implemented");
            // Returns an unfilled SVMSizeInfoLib rather than null.
            return new SVMSizeInfoLib();
        }

        //
        //  Restore and Long Term Retention
        //
        public virtual bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            AzureLogger.Debug("GetVMConfigurationForVM", "Not implemented");
            // vmConfigurationJson is empty on this path, so callers that parse it as JSON must
            // check the result first.
            vmConfigurationJson = "";
            return false;
        }

        public virtual bool RestoreVM(
            ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure, string dekBkp, string kekBkp, bool bCleanupStagingBlobs, bool bConvertFullVM, bool bRestoreConfigVMTags)
        {
            AzureLogger.Debug("RestoreVM", "Not implemented");
            // vm keeps its incoming values, and none of the cleanup or tag flags is acted on.
            return false;
        }

        public virtual bool CleanupRestoreVM(
            ref SVMInfoLib vm, List<SDiskInfoLib> disks, bool bRestoreAsManagedVM, bool bRestoreFromSnap)
        {
            AzureLogger.Debug("CleanupRestoreVM", "Not implemented");
            // Neither vm nor the disk list is changed.
            return false;
        }

        //
        // For Adoption
        //
        public virtual bool DoesBlobExist(string resourceGroup, string storageAccount, string container, string blobName)
        {
            AzureLogger.Debug("DoesBlobExist", "Not implemented");
            // A false result here also covers "could not check", so callers cannot read it as
            // proof that the blob is missing.
            return false;
        }

        public virtual bool DoesContainerExist(string resourceGroup, string storageAccount, string container)
        {
            AzureLogger.Debug("DoesContainerExist", "Not implemented");
            // As with the blob check, false does not establish that the container is missing.
            return false;
        }

        public virtual bool CreateStorageContainer(string resourceGroup, string storageAccount, string container)
        {
            AzureLogger.Debug("CreateStorageContainer", "Not implemented");
            // No container is created.
            return false;
        }

        public virtual bool DeleteExpiredSnapshots(
            string resourceGroup,
            string vmName,
            int expiredInHours,
            List<string> snapshotGUIDsToSkip)
        {
            AzureLogger.Debug("DeleteExpiredSnapshots", "Not implemented");
            // Nothing is deleted, and the skip list is not read.
            return false;
        }

        public virtual string GetSize(string vmSize)
        {
            AzureLogger.Debug("GetSize", "Not implemented");
            // Returns an empty string for any size name.
            return "";
        }

        // Tree browsing
        // images, regions, storage accounts, tags
        public virtual List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            AzureLogger.Debug("BrowseImages", "Not implemented");
            // Each browse call returns an empty child list for any parent, including null.
            return new List<SInventoryInfoLib>();
        }

        public virtual List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            AzureLogger.Debug("BrowseRegions", "Not implemented");
            // Same empty result for region browsing.
            return new List<SInventoryInfoLib>();
        }

        public virtual List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            AzureLogger.Debug("BrowseStorageAccounts", "Not implemented");
            // Same empty result for storage-account browsing.
            return new List<SInventoryInfoLib>();
        }

        public virtual List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            AzureLogger.Debug("BrowseTags", "Not implemented");
            // Same empty result for tag browsing.
            return new List<SInventoryInfoLib>();
        }

        public virtual bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList, string snapshotId)
        {
            AzureLogger.Debug("RevertBlobSnapshots", "Not implemented");
            // No disk is reverted.
            return false;
        }

        //
        // This call will optimize the Azure call return only the VM snapshot count
        // If vmGUID is not empty, CVM will use vmGUID, otherwise, it will use vmNameHint
        //
        public virtual bool GetVMSnapshotCount(string vmGUID, string vmNameHint,out int snapshotCount)
        {
            snapshotCount = 0;
            // snapshotCount is zero on failure, the same value a VM with no snapshots would give,
            // so the boolean result must be checked.
            AzureLogger.Debug("GetVMSnapshotCount", "Not implemented");
            return false;
        }

        public virtual bool GetManagedDiskSnapshotCount(string diskResourceId, bool bSnapBackup, out int snapshotCount)
        {
            snapshotCount = 0;
            // Zero count with false, as in the VM count above.
            AzureLogger.Debug("GetManagedDiskSnapshotCount", "Not implemented");
            return false;
        }

        public virtual bool GetVMRestorePointCount(string vmResourceGroup, string vmName, bool bSnapBackup, out int restorePointCount)
        {
            restorePointCount = 0;
            // restorePointCount is zero when false is returned.
            AzureLogger.Debug("GetVMRestorePointCount", "Not implemented");
            return false;
        }

        //
        //  Returns number of snaphots for the blob
        //
        public virtual int GetBlobSnapshotCount(string storageAccount, string container, string blobName, bool isSnapBackup)
        {
            AzureLogger.Debug("GetBlobSnapshotCount", "Not implemented");
            // Returns 0, with no separate failure signal, since the result is an int.
            return 0;
        }

        // Return blobstorage uri suffix for given azure endpoint
        public virtual bool GetBlobStorageSuffixForAzureEndpoint(string strEndpoint, out string strSuffix)
        {
            // This is a synchronous call as we are accessing a meta data stored locally
            strSuffix = AzureUtils.GetAzureEndpointURI(
                EAzureEndpointType.BlobStorageSuffix, strEndpoint, EAzureDeploymentModel.ARM);
            // True on every return; an exception from the endpoint lookup would reach the caller
            // instead.
            return true;
        }

        //
        // Parse storageAccount string (storageAccount\\container) from commcell to two strings storageAccount and container
        //
        public void ParseStorageAccountToContainer(
            string storageAccount,
            out string storageAccountName,
            out string container)
        {
            // Splits at the last backslash. For example, acct\logs gives account acct and
            // container logs; acct\a\b gives acct\a and b; acct\ gives acct and the default
            // container. Without any backslash the whole string is the account name and the
            // container is the default. The input must not be null, because Contains is called on
            // it.
            storageAccountName = storageAccount;
            container = "";
            if (storageAccount.Contains("\\"))
            {
                container = storageAccount.Substring(storageAccount.LastIndexOf("\\") + 1);
                storageAccountName = storageAccount.Substring(0, storageAccount.LastIndexOf("\\"));
            }

            if (string.IsNullOrEmpty(container))
            {
                // An empty container, whether from no separator or a trailing one, falls back to
                // vhds.
                container = "vhds";
            }
        }

        //
        // Make a space efficient VHD from snapshot
        //
        public virtual bool CreateDiskFromSnapshot(
        string sourceDiskUri,
        string destStorageAccount,
        string container,
        string blobName,
        string snapshotId,
        out string destinationUri,
        bool isSnapBackup,
        bool isSASTokenURI)
        {
            // destinationUri is an empty string on this path.
            destinationUri = "";
            AzureLogger.Debug("CreateDiskFromSnapshot", "Not implemented");
            return false;
        }


        //
        // Copy unmanaged disk into managed disk from snapshot
        //
        public virtual bool CreateManagedDiskFromSnapshot(
            string strSourceDiskID,
            string strSourceLocation,
            string strSnapshotGUID,
            string strManagedDiskName,
            string strResourceGroup,
            string strLocation,
            string strVMSize,
            string strDiskSku,
            string strVMConfigJSON,
            bool bSnapBackup,
            bool bOSDisk,
            bool bManagedDiskSnapshot,
            bool bIsInPlaceRestore,
            string strAvailabilityZones,
            string diskEncryptionSetTypeId,
            string diskEncryptionSetResourceId,
            out string strManagedDiskID)
        {
            // strManagedDiskID is empty, and none of the many inputs is read.
            strManagedDiskID = "";
            AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Not implemented");
            return false;
        }

        public virtual bool GetSourceDiskForSnapshot(string strSnapshotID, out string strSourceDiskID)
        {
            // strSourceDiskID is an empty string when false is returned.
            strSourceDiskID = "";
            AzureLogger.Debug("GetSourceDiskForSnapshot", "Not implemented");
            return false;
        }

        public virtual bool GetManagedDiskSnapshotInfo(
            string snapshotResourceId,
            out SManagedSnapshotInfoLib snapshotInfo)
        {
            // snapshotInfo is null here, not a default object.
            snapshotInfo = null;
            AzureLogger.Debug("GetManagedDiskSnapshotInfo", "Not implemented");
            return false;
        }

        public virtual bool GetManagedDiskSnapshotInfoForSnapshotGUID(
            string strSourceDiskID,
            string strSnapshotGUID,
            bool bSnap,
            out SManagedSnapshotInfoLib snapshotInfo,
            string strResourceGroup)
        {
            // snapshotInfo is null whatever the GUID and the snap flag are.
            snapshotInfo = null;
            AzureLogger.Debug("GetManagedDiskSnapshotInfoForSnapshotGUID", "Not implemented");
            return false;
        }

        public virtual List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo,
            string strSnapshotGUID, bool bSnapBackup, string resourceGroup, bool bValidateSnapshotGUID)
        {
            // Returns an empty list rather than null.
            AzureLogger.Debug("GetManagedDiskSnapshots", "Not implemented");
            return new List<SDiskInfoLib>();
        }

        public virtual bool GetManagedDiskPageRanges(string strResourceGroup, string strDiskName, long startOffset,
            out List<SBlobPageRangeLib> blobPageRanges)
        {
            // Page ranges come back as an empty list even on failure.
            AzureLogger.Debug("GetManagedDiskPageRanges", "Not implemented");
            blobPageRanges = new List<SBlobPageRangeLib>();
            return false;
        }

        //
        // Download a 4MB chunk of managed snapshot content starting at 'page * 4MB' into the buffer.
        //
        public virtual bool DownloadManagedDiskPageToFile(string resourceGroup,
            string strSnapshotName, int page, string localFileName)
        {
            // No file is written, whatever the page index is.
            AzureLogger.Debug("DownloadManagedDiskPageToFile", "Not implemented");
            return false;
        }

        //
        // Given a blob URI get its size in bytes
        //
        public virtual bool GetBlobSizeInBytes(string strURI, ref long blobSizeInBytes)
        {
            // blobSizeInBytes keeps the caller's value, because it is passed by ref, not out.
            AzureLogger.Debug("GetBlobSizeInBytes", "Not implemented");
            return false;
        }

        public virtual bool GetSASTokenURIById(string resourceId,
            out string strSASTokenURI)
        {
            strSASTokenURI = "";
            // strSASTokenURI is empty, never null, when false is returned.
            AzureLogger.Debug("GetSASTokenURIById", "Not implemented");
            return false;
        }

        public virtual bool GetSASTokenURI(string strResourceGroup,
            string strManagedDiskName,
            out string strSASTokenURI)
        {
            strSASTokenURI = "";
            // Same empty-string output as the lookup by ID.
            AzureLogger.Debug("GetSASTokenURI", "Not implemented");
            return false;
        }

        //
        // Revoke SAS access token
        //
        public virtual bool RevokeSASTokenById(string resourceId)
        {
            // No token is revoked.
            AzureLogger.Debug("RevokeSASTokenById", "Not implemented");
            return false;
        }

        public virtual bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            // Returns false for every snapshot name.
            AzureLogger.Debug("RevokeSASToken", "Not implemented");
            return false;
        }


        // Get storage access token
        public virtual bool GetStorageAccessToken( out string strStorageAccessToken)
        {
            strStorageAccessToken = "";
            // Callers receive true together with an empty token string.
            AzureLogger.Debug("GetStorageAccessToken", "Not implemented");
            //Always return true to enable reading MI snapshot
            return true;
        }
        
        // Virtual  Networks
        public virtual bool CreateVirtualNetwork(ref SNetworkInfoLib network)
        {
            // network keeps whatever the caller passed in.
            AzureLogger.Debug("CreateVirtualNetwork", "Not implemented");
            return false;
        }

        public virtual bool DeleteVirtualNetwork(SNetworkInfoLib network)
        {
            // Returns false for every network.
            AzureLogger.Debug("DeleteVirtualNetwork", "Not implemented");
            return false;
        }

        public virtual bool CreateBackupBlobFromSnapshot(
        string sourceDiskUri,
        string storageAccount,
        string container,
        string blobName,
        out string destinationUri)
        {
            // No log line, and destinationUri is empty.
            destinationUri = "";
            return false;
        }

        /// <summary>
        /// Does nothing in the base class, for any uri.
        /// </summary>
        public virtual void CleanupStagingBlobs(
        string uri)
        {
        }

        //
        // vhd = a copy of the parent vhd (or snapshot) that should be used
        // osDisk = the uri of the vhd of the vm as recorded in the vm configuration (it will be copied to vhd in this method)
        // vmConfiguration = configuration of the vm that should be used
        //
        public virtual bool DelayVMDeployment(
        ref SVMInfoLib vm,
        string osDisk,
        string vmConfiguration,
        bool bCreatePublicIP,
        bool bIsInPlaceRestore,
        bool bRestoreAsManagedVM,
        string dekBkp,
        string kekBkp,
        string configFileName)
        {
            // vm is left as passed, and the config file is not read.
            AzureLogger.Debug("DelayVMDeployment", "Not implemented");
            return false;
        }

        //
        // This method will return the size of a block blob
        // It is used to determine the size of an image blob where the vhd was downloaded from a managed disk snapshot
        //
        public virtual long GetBlockBlobSize(string storageAccountName,
        string containerName,
        string blobName)
        {
            AzureLogger.Debug("GetBlockBlobSize", "Not implemented");
            // Returns size 0, which callers cannot tell apart from an empty blob.
            return 0;
        }

        public virtual bool DeployVMFromConfig(string vmConfiguration,
            ref SVMInfoLib vm,
            bool bCleanupStagingBlobs)
        {
            // vm and the cleanup flag are left untouched.
            AzureLogger.Debug("DeployVMFromConfig", "Not implemented");
            return false;
        }
        //
        // Clean the expired disks which have been create before expiredTime
        //
        public virtual bool DeleteExpiredDisks(string regionName,
            DateTime expiredTime)
        {
            // expiredTime is not read, and no disks are removed.
            AzureLogger.Debug("DeleteExpiredDisks", "Not implemented");
            return false;
        }

        //
        // Database (PostgreSQL) Methods
        //
        public virtual int RefreshDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dbInstanceFilter)
        {
            AzureLogger.Debug("RefreshDBInstanceInfoList", "Not implemented");
            // Returns 1 here; unlike most of the other methods, this status is an int rather than
            // a bool.
            return 1;
        }

        public virtual List<SDBInstanceInfoLib> GetDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.Debug("GetDBInstanceInfoList", "Not implemented");
            // Returns null, not an empty list as the other list getters do, so callers must check
            // for null before enumerating.
            return null;
        }

        public virtual bool CleanupStagingResources(
        string vmName,
        string resourceGroup)
        {
            // No staging resources are touched.
            AzureLogger.Debug("CleanupStagingResources", "Not implemented");
            return false;
        }

        public virtual bool DeleteDisksOriginatingFromBlob(
        string resourceGroup,
        string storageAccount,
        string container,
        string blobName)
        {
            // Returns false for every blob.
            AzureLogger.Debug("DeleteDisksOriginatingFromBlob", "Not implemented");
            return false;
        }

        //
        // Disk Methods
        //
        public virtual bool GetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, ref List<SInventoryInfoLib> tags)
        {
            // tags is left as the caller passed it.
            AzureLogger.Debug("GetDiskTagInfo", "Not implemented");
            return false;
        }

        public virtual bool SetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, List<SInventoryInfoLib> tags)
        {
            // No tags are written.
            AzureLogger.Debug("SetDiskTagInfo", "Not implemented");
            return false;
        }

        public virtual bool CreateDirectUploadManagedDisk(string resourceGroup, string managedDiskName,
           string region, long diskSize, bool isOSDisk, string vmSize, string firmware, string availabilityZones,
            string diskEncryptionSetTypeId,
            string diskEncryptionSetResourceId,
            string creationDataType, string diskSku,
            bool bIsInPlaceRestore,
        ref string strManagedDiskID, ref string createdDiskName, ref string sasToken)
        {
            // The three ref outputs keep the caller's values.
            AzureLogger.Debug("CreateDirectUploadManagedDisk", "Not implemented");
            return false;
        }

        public virtual bool ConvertManagedDiskToStagingBlob(string resourceGroup,
           string storageAccount, string container, string blobName,
           SDiskInfoLib managedDisk)
        {
            // The managed disk is not read.
            AzureLogger.Debug("ConvertManagedDiskToStagingBlob", "Not implemented");
            return false;
        }

        public virtual bool UploadVhdFooter(
        string storageAccount,
        string container,
        string blobName,
        long diskSizeInGb)
        {
            // No footer is written, whatever the size is.
            AzureLogger.Debug("UploadVhdFooter", "Not implemented");
            return false;
        }

        public virtual bool CloneVMFromConfig(string vmConfiguration, ref SVMInfoLib vm)
        {
            // vm keeps its incoming values.
            AzureLogger.Debug("CloneVMFromConfig", "Not implemented");
            return false;
        }
        public virtual bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            // blobRef is left unchanged.
            AzureLogger.Debug("GetBlobInfo", "Not implemented");
            return false;
        }

        //
        // Create managed PostgreSQL instance
        //
        public virtual bool CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost)
        {
            // dbServerHost is an empty string on this path.
            dbServerHost = "";
            AzureLogger.Debug("CreateDBInstance", "Not implemented");
            return false;
        }

        public virtual bool CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            // Returns false for every firewall rule request.
            AzureLogger.Debug("CreateDBServerFirewallRule", "Not implemented");
            return false;
        }

        public virtual bool IsCrossSubscriptionRestore(string vmConfig)
        {
            // Reports false for any configuration string.
            AzureLogger.Debug("IsCrossSubscriptionRestore", "Not implemented");
            return false;
        }

        public virtual bool RunScript(string resourceGroupName, string vmName, string vmGuid, string script, string parameters)
        {
            // No script is run.
            AzureLogger.Debug("RunScript", "Not implemented");
            return false;
        }

        public virtual bool GetLocationFilteredImages(string location, string filterImageName, string osType, ref List<SVMInfoLib> images)
        {
            // images is left as the caller passed it.
            AzureLogger.Debug("GetLocationFilteredImages", "Not implemented");
            return false;
        }

        //
        // This method is used to find a snapshot with a specific GUID within a data disk's snapshots.
        //
        public virtual bool GetDiskSnapshotWithGUID(
           string strSourceDiskID, string strSnapshotGUID, out SDiskInfoLib snapshotInfo)
        {
            // snapshotInfo is null when false is returned.
            snapshotInfo = null;
            AzureLogger.Debug("GetDiskSnapshotWithGUID", "Not implemented");
            return false;
        }

        //
        // This method will check if there are any snapshots left for a VM
        //  If there is at least one snapshot then the VM can NOT be cleaned up,
        // otherwise, it can be cleaned up
        //
        public virtual bool CleanupVMSnapshot(string vmName, string vmID, string snapshotId, bool isSnapBackup)
        {
            // Returns false for every VM and snapshot.
            AzureLogger.Debug("CleanupVMSnapshot", "Not implemented");
            return false;
        }


        //
        //  Get local VM info
        //
        //      vmName : Azure VM name
        //      vmID : Azure VM ID
        //
        public virtual SVMInfoLib GetLocalVMInfo(string vmName, string vmID, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            // Returns null, unlike GetVMInfoByName, which returns an empty SVMInfoLib.
            AzureLogger.Debug("GetLocalVMInfo", "Not implemented");
            return null;
        }

        //
        //  Get the disk encryption sets
        public virtual bool GetDiskEncryptionSets(out List<SDiskEncryptionSetLib> diskEncryptionSets)
        {
            // diskEncryptionSets is null on this path, not an empty list.
            diskEncryptionSets = null;
            AzureLogger.Debug("GetDiskEncryptionSets", "Not implemented");
            return false;
        }

        //
        // Signal to quit action, i.e. cancel
        //
        public virtual void     SignalTimeToQuit(bool cancelOperations)
        {
            // CheckAndSignalTimeToQuit calls this on a timer thread: first with false once a
            // cancel is seen, and later with true once the grace period has passed. The base only
            // logs, so cancellation has no effect unless a derived class overrides this method,
            // and any override must expect to run at the same time as the operation it is
            // stopping.
            AzureLogger.Debug("TimeToQuitHandler", "Not implemented");
        }

        public virtual List<SPublicIPInfoLib> GetPublicIPInfoList(string strRegion, bool bStaticIP, bool bUnused)
        {
            // Returns an empty list for any region and flag combination.
            AzureLogger.Debug("GetPublicIPInfoList", "Not implemented");
            return new List<SPublicIPInfoLib>();
        }

        public void AddWarning(string warning)
        {
            // No de-duplication, so the same text added twice is reported twice.
            m_warnings.Add(warning);
        }

        public void AddWarnings(List<string> warnings)
        {
            // A null list makes AddRange throw ArgumentNullException; an empty list adds nothing.
            m_warnings.AddRange(warnings);
        }

        public List<string> GetWarningList()
        {
            // Returns the live list, not a copy. A later AddWarning or ClearWarningList changes
            // what the caller holds, and any edits the caller makes change the stored warnings.
            return m_warnings;
        }

        public void ClearWarningList()
        {
            // Empties the same list instance that earlier GetWarningList callers may still hold.
            m_warnings.Clear();
        }

		
        public virtual bool BackupKeyOrSecretRestAPI(string keyUrl, ref string keyBackup)
        {
            // keyBackup keeps the caller's value.
            AzureLogger.Debug("BackupKeyOrSecretRestAPI", "Not implemented");
            return false;
        }

        public virtual bool GetSourceUriForManagedDisk(string resourceGroup, string diskName, ref string sourceUri)
        {
           // sourceUri is left unchanged.
           AzureLogger.Debug("GetSourceUriForManagedDisk", "Not implemented");
           return false;
        }

       //
       // Clone the staging resources from one container/account to another account and container as given.
       //  The method will update the configuration file as needed during the clone operation
       //
       public virtual bool CloneStagingResources(
            string storageAccount,
            string container, string configFile,
            string newConfigFile, ref SVMInfoLib clone)
        {
            // clone keeps its incoming values, and no config file is written.
            AzureLogger.Debug("CloneStagingResources", "Not implemented");
            return false;
        }

        public virtual bool BuildVMInfoFromConfig(string storageAccount, string container, string configFile, ref SVMInfoLib vm)
        {
            // vm is left as the caller passed it.
            AzureLogger.Debug("BuildVMInfoFromConfig", "Not implemented");
            return false;
        }

        //
        //  BuildRestoreParamsFromConfig : Build restore parameters from config file
        //
        //   Potential candidates for pre-restore phase :
        //  1. validation of configuration file
        //  2. Checking for existing disk throughput/iops/capacity against the target VM size
        //  3. Try on some distros to ensure that the configuration will actually support instantiating VMs
        //
        //
        public virtual bool BuildRestoreParamsFromConfig(
            string storageAccount,
            string container, string configFile, ref SVirtualMachineConfiguration vmConfig)
        {
            // vmConfig keeps its incoming values.
            AzureLogger.Debug("BuildRestoreParamsFromConfig", "Not implemented");
            return false;
        }

       //
       // Check if resource group exist
       //
        public virtual bool DoesResourceGroupExist(string resourceGroup)
        {
            AzureLogger.Debug("DoesResourceGroupExist", "Not implemented");
            // Reports false for every resource group.
            return false;
        }
        
       //
       // Dynamic toggling of caching for Azure Resource Graph queries
       //
       //	bEnable - TRUE to enable, FALSE to disable
       //
        public virtual void ToggleResourceGraphCaching(bool enable)
        {
            // Caching state does not change in the base class.
            AzureLogger.Debug("ToggleResourceGraphCaching", "Not implemented");
        }		
		
        //
        // Create a restore point for the given VM
        // excludeDiskIDList : list of VM's disks id to exclude from the restore point creation
        // location : location where the VM resides
        // resourceGroup : resource group containing the restore point collection
        // vmResourceGroup : resource group containing the VM
        // vmName : name of the VM
        // subclientId : subclient id
        // jobId : job id of the backup job
        // bUseAppConsistent : false = crash-consistent (default), true = app-consistent (Windows only)
        // bIsSnapBackup : true = create restore point collection if needed
        // customTags : tags for the restore point collection and VM restore point
        // snapshotId : "out" variable containing the Azure resource id of the VM restore point being created
        // snapshotDiskList : "out" variable containing the list of disks protected by the VM restore point created
        //
        public virtual bool CreateVMRestorePoint(List<string> excludeDiskIdList,
            string location,
            string resourceGroup,
            string vmResourceGroup,
            string vmName,
            uint subclientId,
            long jobId,
            bool bUseAppConsistent,
            bool bIsSnapBackup,
            List<STagInfoLib> customTags,
            out string snapshotId,
            out List<SDiskInfoLib> snapshotDiskList)
        {
            // snapshotId is null here, whereas CreateVMSnapshot leaves an empty string, so callers
            // of both must handle each form.
            snapshotId = null;
            snapshotDiskList = null;
            AzureLogger.Debug("CreateVMRestorePoint", "Not implemented");
            return false;
        }

        //
        // Get the associated disk restore point id of the disk with the same
        // storage as that of the given reference disk restore point id
        // restorePointId : id of the parent restore point
        // referenceDukRestorePiontId : id of the restore point of the disk having the
        // same storage as that of the disk disk resotre point to search for
        // diskRestorePointId : out variable containing the resource id of the
        // disk restore point found else null
        //
        public virtual bool GetAssociatedDiskRestorePoint(
            string restorePointId,
            string referenceDiskRestorePointId,
            out string diskRestorePointId)
        {
            // diskRestorePointId is null on this path.
            diskRestorePointId = null;
            AzureLogger.Debug("GetAssociatedDiskRestorePoint", "Not implemented");
            return false;
        }

        public virtual bool GetDiskRestorePointInfoBySourceId(
            string parentRestorePointId,
            string sourceDiskId,
            out SManagedSnapshotInfoLib diskRestorePointInfo,
            out int outWrapperErrorCode)
        {
            // outWrapperErrorCode is Success even though false is returned, so the code alone does
            // not signal failure.
            outWrapperErrorCode = (int)WrapperErrorCode.Success;
            diskRestorePointInfo = null;
            AzureLogger.Debug("GetAssociatedDiskRestorePoint", "Not implemented");
            return false;
        }

        //
        // Delete the restore point given its id
        // restorePointId : id of the restore point to be deleted
        //
        public virtual bool DeleteRestorePoint(string restorePointId)
        {
            // No restore point is deleted.
            AzureLogger.Debug("DeleteRestorePoint", "Not implemented");
            return false;
        }
		
        public virtual bool CleanupEmptyRestorePointsCollections(int ageThresholdHours, bool bIgnoreLastCleanupTime)
        {
            // The age threshold and the ignore flag are not read.
            AzureLogger.Debug("CleanupEmptyRestorePointsCollections", "Not implemented");
            return false;
        }

        public virtual bool AttachDiskToVM(
            string resourceGroup,
            string vmName,
            string vmLocation,
            string VMSize,
            string managedDiskId)
        {
            // No disk is attached.
            AzureLogger.Debug("AttachDiskToVM", "Not implemented");
            return false;
        }

        public virtual bool DetachDiskFromVM(
            string resourceGroup,
            string vmName,
            string managedDiskId)
        {
            // No disk is detached.
            AzureLogger.Debug("DetachDiskFromVM", "Not implemented");
            return false;
        }

        public virtual bool CreateManagedDisk(
            string resourceGroup,
            string managedDiskName,
            string region,
            long diskSize,
            bool isOSDisk,
            string vmSize,
            string firmware,
            string availabilityZones,
            string creationDataType,
            string diskSku,
            string diskEncryptionSetTypeId,
            string diskEncryptionSetResourceId,
            bool bIsInPlaceRestore,
            ref string strManagedDiskID,
            ref string createdDiskName)
        {
            // Both ref outputs keep the caller's values.
            AzureLogger.Debug("CreateManagedDisk", "Not implemented");
            return false;
        }

        //
        // Gets all the Proximity Placement Groups in a specific region
        //
        public virtual List<SProximityPlacementGroupInfoLib> GetProximityPlacementGroupInfoList(string strRegion)
        {
            // Returns an empty list for any region.
            AzureLogger.Debug("GetProximityPlacementGroupInfoList", "Not implemented");
            return new List<SProximityPlacementGroupInfoLib>();
        }

        //
        // Gets all the Application Security Groups in a specific region
        //
        public virtual List<SApplicationSecurityGroupInfoLib> GetApplicationSecurityGroupInfoList(string strRegion)
        {
            // Same empty-list default for application security groups.
            AzureLogger.Debug("GetApplicationSecurityGroupInfoList", "Not implemented");
            return new List<SApplicationSecurityGroupInfoLib>();
        }

        //
        // Gets all the key vaults in a specific region
        //
        public virtual List<SKeyVaultInfoLib> GetKeyVaultInfoList(string strRegion)
        {
            // Same empty-list default for key vaults.
            AzureLogger.Debug("GetKeyVaultInfoList", "Not implemented");
            return new List<SKeyVaultInfoLib>();
        }

        //
        // Gets all the Availability Sets in a specific region
        //
        public virtual List<SAvailabilitySetInfoLib> GetAvailabilitySetInfoList(string strRegion)
        {
            // Same empty-list default for availability sets.
            AzureLogger.Debug("GetAvailabilitySetInfoList", "Not implemented");
            return new List<SAvailabilitySetInfoLib>();
        }

        public virtual bool SetLastBackupTime(string resourceGroup, string vmName)
        {
            // Nothing is recorded for the VM.
            AzureLogger.Debug("SetLastBackupTime", "Not implemented");
            return false;
        }

        public virtual bool CleanupManagedDisk(string resourceGroup, string diskName)
        {
            // Returns false for every disk.
            AzureLogger.Debug("CleanupManagedDisk", "Not implemented");
            return false;
        }

        public virtual bool GetManagedDisk(string resourceGroup, string diskName, out SDiskInfoLib managedDiskInfo)
        {
            // managedDiskInfo is null when false is returned.
            managedDiskInfo = null;
            AzureLogger.Debug("GetManagedDisk", "Not implemented");
            return false;
        }

        public virtual bool GetMaxDataDiskAllowedForVMSize(string vmSize, string vmLocation, out int maxDataDisks)
        {
            // maxDataDisks is zero on this path.
            maxDataDisks = 0;
            AzureLogger.Debug("GetMaxDataDiskAllowedForVMSize", "Not implemented");
            return false;
        }

        public virtual bool GetVMDataDisksCount(string resourceGroup, string vmName, out int dataDisksCount)
        {
            // dataDisksCount is zero, the same value a VM without data disks would give.
            dataDisksCount = 0;
            AzureLogger.Debug("GetVMDataDisksCount", "Not implemented");
            return false;
        }

        /// <summary>
        /// One of the few methods with real logic. It creates a new AzureResourceConnection on each
        /// call, casts the int endpoint to EAzureEndpointType, and returns the expiry as Unix
        /// seconds for the native caller.
        /// </summary>
        public bool GetAccessTokenForResource(string tenantId, string appId, string password, int resourceEndPoint, out string strAccessToken, out long expiresOn)
        {
            var azureResource = new AzureResourceConnection();
            // Filled by the out call below, and read only when that call succeeds.
            DateTimeOffset dtExpiresOn;

            var result =  azureResource.GetAccessTokenForResource(tenantId, appId, password, (EAzureEndpointType) resourceEndPoint, out strAccessToken, out dtExpiresOn);
            // On success the expiry is converted to UTC and then to Unix seconds; for example, an
            // expiry one hour after the Unix epoch gives 3600. On failure the current time is
            // returned instead, so a caller that compares the expiry with the clock treats the
            // token as already expired.
            expiresOn = result ? ((DateTimeOffset)dtExpiresOn.UtcDateTime).ToUnixTimeSeconds() : ((DateTimeOffset)DateTimeOffset.Now.UtcDateTime).ToUnixTimeSeconds();
            return result;
        }

        public virtual bool IsPremiumStorageCompatibleVMSize(string location, string vmSize)
        {
            // Reports false for every location and size.
            AzureLogger.Debug("IsPremiumStorageCompatibleVMSize", "Not implemented");
            return false;
        }
    }
}
