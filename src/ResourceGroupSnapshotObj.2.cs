/*
 * Caches a resource group's snapshot list, the time it was last synced, and a shared lock object
 * that guards both. DateTime.MinValue marks a cache that has never been synced, and IsCacheValid
 * treats it as stale. Otherwise the cache counts as valid while its age is under
 * AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes. ProbResourceLock lets a caller wait until
 * the lock is free without holding it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Compute;

namespace AzureSDKWrapper
{
    public class ResourceGroupSnapshotObj
    {
        public DateTime lastSyncedTime;
        public List<Snapshot> snapshotList;
        /// <summary>
        /// Public so other code can hold it while updating the list and timestamp; both methods
        /// here lock on the same object.
        /// </summary>
        public object lockObj;

        private AzureLoggerSingleton AzureLogger { get { return AzureLoggerSingleton.Instance; } }

        public ResourceGroupSnapshotObj()
        {
            lastSyncedTime = DateTime.MinValue;
            snapshotList = new List<Snapshot>();
            lockObj = new Object();
        }

        /// <summary>
        /// Acquires and releases the lock at once. True means the lock became free within the
        /// timeout, but another thread may take it again before the caller acts.
        /// </summary>
        public bool ProbResourceLock(int timeOutSeconds)
        {
            TimeSpan timeOut = TimeSpan.FromSeconds(timeOutSeconds);
            if (System.Threading.Monitor.TryEnter(this.lockObj, timeOut))
            {
                System.Threading.Monitor.Exit(this.lockObj);
                return true;
            }

            return false;
        }

        public bool IsCacheValid()
        {
            System.Threading.Monitor.Enter(this.lockObj);
            try
            {
                // MinValue, set by the constructor, means no sync has happened yet, so the cache
                // is reported invalid.
                if (this.lastSyncedTime != DateTime.MinValue)
                {
                    TimeSpan timeSinceLastSync = DateTime.Now - this.lastSyncedTime;

                    AzureLogger.debugLow("Current local timestamp: [{0}] Snapshot cache sync Timestamp: [{1}] Snapcache Age: [{2:0.##}] minutes",
                        DateTime.Now,
                        this.lastSyncedTime,
                        timeSinceLastSync.TotalMinutes
                        );

                    return timeSinceLastSync.TotalMinutes < AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes;
                }

                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(this.lockObj);
            }
        }
    }
}
