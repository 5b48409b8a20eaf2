/*
 * Holds one resource group's cached snapshot list, the time it was last synced, and a lock object
 * for coordinating access. ProbResourceLock tests whether that lock can be taken within a timeout.
 * IsCacheValid, under the same lock, reports whether a sync has happened and is younger than
 * AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;

namespace AzureSDKWrapper
{
    public class ResourceGroupSnapshotObj
    {
        AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// MinValue means never synced. The value is compared with DateTime.Now, so it must be set
        /// in local time.
        /// </summary>
        public System.DateTime lastSyncedTime;
        public List<Snapshot> snapshotList;
        public Object lockObj;

        public ResourceGroupSnapshotObj()
        {
            lastSyncedTime = System.DateTime.MinValue;
            snapshotList = new List<Snapshot>();
            lockObj = new object();
        }

        /// <summary>
        /// Takes the lock and releases it at once, so true only means the lock was free within the
        /// timeout; another thread may take it right after. A timeout of 0 tries once without
        /// waiting.
        /// </summary>
        public bool ProbResourceLock(int timeOutSeconds)
        {
            TimeSpan waitSpan = TimeSpan.FromSeconds(timeOutSeconds);
            if (Monitor.TryEnter(lockObj, waitSpan))
            {
                Monitor.Exit(lockObj);
                return true;
            }
            return false;
        }

        //Ensure snapshot cache Sync with previously performed data synchronization - On if None...
        public bool IsCacheValid()
        {
            Monitor.Enter(lockObj);
            try
            {
                if (lastSyncedTime != DateTime.MinValue)
                {
                    TimeSpan lastSyncAge = DateTime.Now - lastSyncedTime;
                    AzureLogger.debugLow("Current local timestamp: [{0}] Snapshot cache sync Timestamp: [{1}] Snapcache Age: [{2:0.##}] minutes", DateTime.Now, lastSyncedTime, lastSyncAge.TotalMinutes);
                    // The age must be strictly below the limit, e.g. a sync 10 minutes ago is
                    // valid only if the limit is above 10.
                    return (lastSyncAge.TotalMinutes < AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes);
                }
                return false;
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
        }
    }
}
