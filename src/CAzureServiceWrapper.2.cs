/*
 * Adapts an abstract cloud-wrapper interface to Azure by handing VM, disk, blob and
 * storage-account requests to three helper objects built over one shared connection. Connect signs
 * in and then builds the management, storage and compute helpers in dependency order, so every
 * other operation needs a successful Connect first. SetWebProxy may run earlier, and its proxy
 * stays on the connection that Connect reuses. Most methods are thin pass-throughs that copy the
 * helper's error text into the shared last-error string when the helper reports failure. The
 * snapshot methods add their own logic: they tag each disk blob's snapshot with a metadata key
 * whose value is a fresh GUID. Later they find snapshots again by that key and value to delete
 * them, count them, resolve their URIs or build disks from them.
 */
using System;
using System.Collections.Generic;
using AzureSDKWrapper;

namespace AzureSDKWrapper
{
    public class CAzureServiceWrapper : CAzureWrapper
    {
        /// <summary>
        /// Null until SetWebProxy or Connect creates it. Connect reuses an existing instance
        /// instead of replacing it, so proxy settings applied before Connect stay in effect for the
        /// sign-in.
        /// </summary>
        private AzureConnection m_connection;
        /// <summary>
        /// Built by each successful Connect from the connection. It answers the VM size queries and
        /// is passed into both the storage and compute helpers.
        /// </summary>
        private AzureManagement m_management;
        private AzureCompute m_compute;
        /// <summary>
        /// Storage helper typed over the concrete connection and management classes. The same
        /// instance is handed to the compute helper in Connect, and the snapshot and blob methods
        /// below call it directly.
        /// </summary>
        private AzureStorage<AzureConnection, AzureManagement> m_storage;

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used. It
        /// registers the resolver context named Azure, with null as the second argument.
        /// </summary>
        static CAzureServiceWrapper()
        {
            AzureAssemblyResolver.AddResolverContext("Azure", null);
        }

        public CAzureServiceWrapper()
        {
        }

        /// <summary>
        /// The finalizer calls Disconnect, which returns at once, so finalization releases nothing
        /// held by the helpers.
        /// </summary>
        ~CAzureServiceWrapper()
        {
            Disconnect();
        }

        /// <summary>
        /// Creates the connection lazily so a proxy can be set before Connect. Calling it after
        /// Connect changes the proxy on the connection the helpers already share.
        /// </summary>
        public override void SetWebProxy(string proxyServer, string username, string password)
        {
            if (null == m_connection)
            {
                m_connection = new AzureConnection();
            }

            m_connection.SetProxy(proxyServer, username, password);
        }

        public override bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            try
            {
                if (null == m_connection)
                {
                    m_connection = new AzureConnection();
                }

                // On a failed sign-in the helpers keep their previous values, which before the
                // first success means null. The connection's own error text becomes the last
                // error.
                if (!m_connection.Connect(strApplicatonId, password))
                {
                    m_lastErrorString = m_connection.getLastErrorMessage();
                    return false;
                }

                // Order matters: storage needs the connection and management, and compute needs
                // all three, so each is built after what it depends on. A repeated successful
                // Connect replaces all three helpers.
                m_management = new AzureManagement(m_connection);
                m_storage = new AzureStorage<AzureConnection, AzureManagement>(m_connection, m_management, false);
                m_compute = new AzureCompute(m_connection, m_management, m_storage);

                return true;
            }
            catch (Exception exp)
            {
                // This path only logs. m_lastErrorString is not updated, so callers see just the
                // false result.
                AzureLogger.error("exception - {0}", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns immediately. Nothing is torn down, and the fields keep their helpers.
        /// </summary>
        public override void Disconnect()
        {
            return;
        }

        #region Compute
        public override SVMInfoLib GetVMInfoForVM(
            string vmName,
            string vmID,
            string resourceGroup,
            ulong  nBasicPropFlags,
            int    nExPropFlags)
        {
            // An ID takes precedence. With a non-empty vmID the lookup goes by ID and
            // resourceGroup is not used. For example, vmID "" with resourceGroup "rg1" goes to the
            // by-name lookup in rg1.
            SVMInfoLib vmInfo = default(SVMInfoLib);

            if (!String.IsNullOrEmpty(vmID))
            {
                vmInfo = m_compute.GetVMInfoForVMByID(vmName, vmID, nBasicPropFlags, nExPropFlags);
            }
            else
            {
                vmInfo = m_compute.GetVMInfoForVMByName(vmName, resourceGroup, nBasicPropFlags, nExPropFlags);
            }

            return vmInfo;
        }

        /// <summary>
        /// Like the other pass-throughs, this has no null check on m_compute, so calling it before
        /// a successful Connect throws a NullReferenceException.
        /// </summary>
        public override List<SHostInfoLib> GetHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetHostInfoList(nBasicPropFlags, nExPropFlags);
        }

        public override List<SVMInfoLib> GetTemplateInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetTemplateInfoList(nBasicPropFlags, nExPropFlags);
        }

        public override List<SVMInfoLib> GetVMInfoListForRegion(string strRegionName, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetVMInfoListForRegion(strRegionName, nBasicPropFlags, nExPropFlags);
        }

        public override List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccountName, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetVMInfoListForStorageAccount(strStorageAccountName, nBasicPropFlags, nExPropFlags);
        }

        public override bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            // This failure pattern repeats in the compute wrappers below. On false, the compute
            // helper's own error text is copied into m_lastErrorString so callers of this class
            // read errors from one place.
            if (!m_compute.DeployVM(ref vmInfo, template))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// vmInfo is passed by ref, so any changes the compute helper makes to it reach the caller.
        /// </summary>
        public override bool ReconfigureVM(ref SVMInfoLib vmInfo)
        {
            if(!m_compute.ReconfigureVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool AddDisksToVM(ref SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            // The disk list goes to the compute helper unchanged, and vmInfo is by ref so the
            // caller sees the helper's updates after the disks are attached.
            if(!m_compute.AddDisksToVM(ref vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            if(!m_compute.DeleteDisksFromVM(vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool UpdateVM(ref SVMInfoLib vmInfo)
        {
            if(!m_compute.UpdateVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both flags are forwarded unchanged. Whether storage and network resources go with the VM
        /// is decided entirely by the compute helper.
        /// </summary>
        public override bool DeleteVM(string vmName, string vmID, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            if(!m_compute.DeleteVM(vmName, vmID, deleteFromStorage, bDeleteNetworkResource))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool StartVM(string vmName, string vmID)
        {
            if(!m_compute.StartVM(vmName, vmID))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            // deallocate is forwarded unchanged to the compute helper.
            if(!m_compute.ShutdownVM(vmName, vmID, deallocate))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes one snapshot of every disk blob of a VM and tags each with the same new GUID,
        /// returned as snapshotId. The metadata key is chosen by isSnapBackup. snapshotDiskList
        /// returns one entry per disk, pointing at the snapshot instead of the live blob.
        /// </summary>
        public override bool CreateVMSnapshot(
            string vmName, 
            string vmID, 
            bool isSnapBackup,
            string strFilteredDisks,
            Int64 nJobId,
            out string snapshotId,
            out List<SDiskInfoLib> snapshotDiskList,
            out string strSnapshotMetadata)
        {
            // The out parameters are set first so every return path, including the exception path,
            // leaves them defined. strSnapshotMetadata stays empty on all paths.
            snapshotDiskList  = new List<SDiskInfoLib>();
            strSnapshotMetadata = "";

            snapshotId        = "";

            try
            {  
                    // Looks the VM up by ID when vmID is non-empty, otherwise by name with an
                    // empty resource group. Both property flag sets are zero.
                    SVMInfoLib vm = GetVMInfoForVM(vmName, vmID, "", 0, 0);
                   
                    // A result without a name counts as not found. This path logs but does not set
                    // m_lastErrorString.
                    if (null == vm || String.IsNullOrEmpty(vm.strName))
                    {
                        AzureLogger.error("CreateVMSnapshot Could not find VM [{0}][{1}]", vmName, vmID);
                        return false;
                    }

                    // One GUID per call is shared by all disks of the VM, so the snapshots from
                    // one call can later be found together by this value.
                    Guid g    = Guid.NewGuid();
                    snapshotId = g.ToString();

                    var metaData = new Dictionary<string, string>();
                    // The key depends on isSnapBackup. DeleteVMSnapshot and GetSnapshotURI build
                    // the same key from the same flag, so they must be called with the flag used
                    // here to find these snapshots.
                    if (isSnapBackup)
                    {
                        metaData["__GX_BACKUP__SNAP__"] = snapshotId;
                    }
                    else
                    {
                        metaData["__GX_BACKUP__"] = snapshotId;
                    }
                    
                    SBlobInfoLib blobSnapshotInfo;
                    // Disks are processed in list order. On the first failure the method returns
                    // false, snapshots already taken on earlier disks remain, and snapshotDiskList
                    // holds the entries added so far.
                    foreach(SDiskInfoLib disk in vm.diskList)
                    {
                        if (m_storage.CreateBlobSnapshot(disk.strMediaLink, metaData, out blobSnapshotInfo))
                        {
                            AzureLogger.debug("Created snapshot [{0}] on blob [{1}]",
                                blobSnapshotInfo.snapshot,
                                disk.strMediaLink);

                            // Each returned entry keeps the source disk's other fields but points
                            // strMediaLink at the snapshot's URI and records the snapshot value
                            // reported by storage.
                            SDiskInfoLib tempSnapDisk = disk;
                            tempSnapDisk.strMediaLink = blobSnapshotInfo.uri;
                            tempSnapDisk.snapshotId  = blobSnapshotInfo.snapshot;
                            snapshotDiskList.Add(tempSnapDisk);
                        }
                        else
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();

                            AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                                disk.strMediaLink,
                                m_lastErrorString);

                            return false;
                        }
                    }
                    
                    return true;
            }
            catch (Exception exp)
            {
                // Any exception ends the call with false after its message becomes the last error.
                // Snapshots made before the exception are not removed.
                m_lastErrorString = exp.Message;
                AzureLogger.error("CreateVMSnapshot Exception VM {0} - {1}", vmName, exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes, for each current disk of the VM, every blob snapshot whose metadata matches the
        /// key chosen by isSnapBackup and the given snapshotId. This is the counterpart of
        /// CreateVMSnapshot when both are called with the same flag and ID.
        /// </summary>
        public override bool DeleteVMSnapshot(
            string vmName, 
            string vmID, 
            string snapshotId, 
            string strSnapshotMetadata, 
            bool   isSnapBackup)
        {
            {  
                try
                {                  
                    SVMInfoLib vm = GetVMInfoForVM(vmName, vmID, "", 0, 0);
                    if (null == vm || String.IsNullOrEmpty(vm.strName))
                    {
                        AzureLogger.error("DeleteVMSnapshot Could not find VM [{0}][{1}]", vmName, vmID);
                        return false;
                    }

                    // Lookup uses a Tuple of key and value, while creation used a dictionary
                    // holding the same pair. A snapshot matches only when both parts agree.
                    var metaData = new Tuple<string, string>(isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__", snapshotId);
                    foreach (SDiskInfoLib disk in vm.diskList)
                    {
                        List<SBlobInfoLib> blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metaData);
                        // Stops at the first failed delete. Snapshots deleted before it stay
                        // deleted, so a retry with the same ID finds only the rest.
                        foreach (SBlobInfoLib blobInfo in blobSnapshots)
                        {
                            if (!m_storage.DeleteBlobSnapshot(blobInfo.uri))
                            {
                                m_lastErrorString = m_storage.GetLastErrorString();
                                AzureLogger.error("Failed to delete blob snapshot [{0}], Error [{1}]", blobInfo.uri, m_lastErrorString);
                                return false;
                            }
                            AzureLogger.debug("Deleted blob snapshot [{0}]", blobInfo.uri);
                        }
                    }

                    return true;
                }
                catch (Exception exp)
                {
                    m_lastErrorString = exp.Message;
                    AzureLogger.error("DeleteVMSnapshot Exception VM {0} - {1}", vmName, exp.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Snapshots a caller-supplied list of disks instead of a looked-up VM's disks. Every
        /// snapshot is tagged with the plain backup key and one new GUID, which is returned as
        /// snapshotId.
        /// </summary>
        public override bool CreateDiskSnapshots(
            List<SDiskInfoLib> inputDiskList,
            string strResourceGroup,
            string strLocation,
            string vmName,
            ulong  nSubclientId,
            Int64 nJobId,
            out string snapshotId,
            out List<SDiskInfoLib> snapshotDiskList)
        {
            // Both outputs are defined before any work so that the failure and exception paths
            // return empty values instead of unassigned ones.
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotId       = "";

            try
            {
                Guid g     = Guid.NewGuid();
                snapshotId = g.ToString();

                var metaData = new Dictionary<string, string>();
                metaData["__GX_BACKUP__"] = snapshotId;

                foreach (SDiskInfoLib disk in inputDiskList)
                {
                    SBlobInfoLib blobSnapshotInfo;
                    string strMediaLink = disk.strMediaLink;
                    // A disk without a media link gets one built from its storage-account field.
                    // ParseStorageAccountToContainer splits that field into an account name and a
                    // container.
                    if (String.IsNullOrEmpty(strMediaLink))
                    {
                        string strContainer, strStorageAccountName;
                        ParseStorageAccountToContainer(disk.strStorageAccount, out strStorageAccountName, out strContainer);

                        SStorageAccountInfoLib storageAccount = m_storage.GetStorageAccountInfo(strStorageAccountName,0,0);

                        // strBlobUrl is joined straight to the container with no separator between
                        // them, so it must end in one. For example, a blob URL ending in '/',
                        // container vhds and name d1.vhd give the blob URL followed by
                        // vhds/d1.vhd.
                        strMediaLink = String.Format("{0}{1}/{2}",
                            storageAccount.strBlobUrl,
                            strContainer,
                            disk.strName);
                    }

                    // The built link is used only to make the snapshot. The returned entry's
                    // strMediaLink is then replaced by the snapshot URI.
                    if (m_storage.CreateBlobSnapshot(strMediaLink, metaData, out blobSnapshotInfo))
                    {
                        AzureLogger.debug("Created snapshot [{0}] on blob [{1}]",
                            blobSnapshotInfo.snapshot,
                            disk.strName);

                        SDiskInfoLib tempSnapDisk = disk;
                        tempSnapDisk.strMediaLink = blobSnapshotInfo.uri;
                        tempSnapDisk.snapshotId = blobSnapshotInfo.snapshot;
                        snapshotDiskList.Add(tempSnapDisk);
                    }
                    else
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();

                        AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                            disk.strMediaLink,
                            m_lastErrorString);

                        // As in CreateVMSnapshot, snapshots taken on earlier disks remain after
                        // this early return, and snapshotDiskList keeps the entries already added.
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("CreateDiskSnapshots Exception {0}", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes the snapshots tagged with snapshotId from each listed disk. The blob is found by
        /// its media link when present, otherwise by the account, container and disk name. The
        /// lookup key is the plain backup key on every call, whatever isSnapBackup holds.
        /// </summary>
        public override bool DeleteDiskSnapshots(
            string snapshotId, 
            List<SDiskInfoLib> snapshotDiskList, 
            string strResourceGroup,
            bool isSnapBackup)
        {
            try
            {                 
                var metaData = new Tuple<string, string>("__GX_BACKUP__", snapshotId);
                foreach (SDiskInfoLib disk in snapshotDiskList)
                {
                    List<SBlobInfoLib> blobSnapshots;
                    // Lists returned by CreateDiskSnapshots carry snapshot URIs in strMediaLink,
                    // so this branch is the one taken for them.
                    if (!String.IsNullOrEmpty(disk.strMediaLink))
                    {
                        blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metaData);
                    }
                    else
                    {
                        string strContainer, strStorageAccountName;
                        // Same split as in CreateDiskSnapshots. Here the parts go to the
                        // four-argument lookup instead of being joined into a URL.
                        ParseStorageAccountToContainer(disk.strStorageAccount, out strStorageAccountName, out strContainer);
                        blobSnapshots = m_storage.GetBlobSnapshots(strStorageAccountName, strContainer, disk.strName, metaData);
                    }
                    // Deletes matches one at a time and returns false on the first failure.
                    // Earlier deletions are not undone.
                    foreach (SBlobInfoLib blobInfo in blobSnapshots)
                    {
                        if (!m_storage.DeleteBlobSnapshot(blobInfo.uri))
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to delete blob snapshot [{0}], Error [{1}]", blobInfo.uri, m_lastErrorString);
                            return false;
                        }
                        AzureLogger.debug("Deleted blob snapshot [{0}]", blobInfo.uri);
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("DeleteDiskSnapshots Exception {0}", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Resolves the URI of the snapshot of one disk blob that carries the given ID under the
        /// key chosen by isSnapBackup. strSnapshotURI stays empty on every failure path.
        /// </summary>
        public override bool GetSnapshotURI(string strDiskURI, string snapshotId, bool isSnapBackup, out string strSnapshotURI)
        {
            strSnapshotURI = "";

            try
            {
                var metaData = new Tuple<string, string>(isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__", snapshotId);
                List<SBlobInfoLib> blobSnapshots = m_storage.GetBlobSnapshots(strDiskURI, metaData);
                // A null list and an empty list are both treated as not found and produce this
                // method's own error message instead of the storage helper's.
                if (null == blobSnapshots || blobSnapshots.Count < 1)
                {
                    m_lastErrorString = String.Format("There are no snapshots with SnapshotID {0} for Blob {1}", snapshotId, strDiskURI);
                    AzureLogger.error("GetSnapshotURI Error {0}", m_lastErrorString);
                    return false;
                }
                // When several snapshots match, the first one in the order the storage helper
                // returns is used.
                strSnapshotURI = blobSnapshots[0].uri;
                return true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("GetSnapshotURI Exception {0}", exp.ToString());
                return false;
            }
        }


        /// <summary>
        /// Reports the smallest snapshot count across the VM's disks, meaning how many snapshots
        /// every disk has at least. For example, per-disk counts 3, 5 and 2 give 3, then
        /// min(5,3)=3, then min(2,3)=2.
        /// </summary>
        public override bool GetVMSnapshotCount(string vmName, string vmID, string resourceGroup, out int snapshotCount)
        {
            snapshotCount = 0;
            try
            {                  
                // The basic-flags value here is 16, not the 0 used by the snapshot methods. The
                // resourceGroup argument is not used; an empty string goes to the lookup instead.
                SVMInfoLib vm = GetVMInfoForVM(vmName, vmID, "", 16, 0);
                if (null == vm || String.IsNullOrEmpty(vm.strName))
                {
                    AzureLogger.error("GetVMSnapshotCount Could not find VM [{0}][{1}]", vmName, vmID);
                    return false;
                }

                // The key is the plain backup key, and the value is empty instead of a snapshot
                // ID.
                var metaData = new Tuple<string, string>("__GX_BACKUP__", "");
                foreach (SDiskInfoLib disk in vm.diskList)
                {
                    List<SBlobInfoLib> blobSnapshots = m_storage.GetBlobSnapshots(disk.strMediaLink, metaData);
                    
                    // A disk with no snapshots ends the scan early with success. snapshotCount
                    // then holds the minimum over the earlier disks, or 0 if this is the first
                    // disk.
                    if (null == blobSnapshots || blobSnapshots.Count == 0)
                    {
                        AzureLogger.DebugLow("GetVMSnapshotCount", "Blob [{0}] doesn't have any snapshot", disk.strName);
                        return true;
                    }

                    // Zero doubles as "no disk seen yet". Any disk that reaches this point has at
                    // least one snapshot, so a real minimum here is never 0.
                    if (snapshotCount == 0)
                    {
                        snapshotCount = blobSnapshots.Count;
                    }
                    else
                    {
                        snapshotCount = Math.Min(blobSnapshots.Count, snapshotCount);
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                // Returns false without setting m_lastErrorString. snapshotCount may already hold
                // a partial minimum from earlier disks.
                AzureLogger.error("Exception {0}", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Counts the snapshots on one blob under the key chosen by isSnapBackup, with an empty
        /// value. An empty result and an exception both give 0, so 0 alone does not tell them
        /// apart; m_lastErrorString is set in both cases.
        /// </summary>
        public override int GetBlobSnapshotCount(string storageAccount, string container, string blobName, bool isSnapBackup)
        {
            int blobSnapshotsCount = 0;
            try
            {
                string metaDataToCheck = "";
                if (isSnapBackup)
                {
                    metaDataToCheck = "__GX_BACKUP__SNAP__";
                }
                else
                {
                    metaDataToCheck = "__GX_BACKUP__";
                }         
                var metaData = new Tuple<string, string>(metaDataToCheck, "");
                List<SBlobInfoLib> blobSnapshots = m_storage.GetBlobSnapshots(storageAccount, container, blobName, metaData);

                if (null == blobSnapshots || blobSnapshots.Count == 0)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Blob [{0} doesn't have any snapshot", blobName);
                    return 0;
                }

                blobSnapshotsCount = blobSnapshots.Count;

            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());
            }

            return blobSnapshotsCount;
        }

        /// <summary>
        /// Maps isSnapBackup to the metadata key and leaves the snapshot lookup and copy to the
        /// storage helper. isSASTokenURI defaults to false and is forwarded as given.
        /// </summary>
        public override bool CreateDiskFromSnapshot(string sourceDiskUri, 
                                                    string destStorageAccount,
                                                    string container,
                                                    string blobName,
                                                    string snapshotId, 
                                                    out string destinationUri,
                                                    bool   isSnapBackup,
                                                    bool   isSASTokenURI = false)
        {
            string metaData = "";
            if (isSnapBackup)
            {
                metaData = "__GX_BACKUP__SNAP__";
            }
            else
            {
                metaData = "__GX_BACKUP__";
            }
            // destinationUri is cleared before the try, so it is defined when an exception makes
            // the method fall through to return false.
            destinationUri = "";
            try
            {
                return m_storage.CreateDiskFromSnapshot(sourceDiskUri, destStorageAccount, container, blobName, metaData, snapshotId, out destinationUri, isSASTokenURI);
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());

            }

            return false;
        }

        /// <summary>
        /// No metadata key or snapshot ID is passed to the storage helper. The helper's error text
        /// becomes the last error on a false result.
        /// </summary>
        public override bool CreateBackupBlobFromSnapshot(string sourceDiskUri,
                                                          string storageAccount,
                                                          string container,
                                                          string blobName,
                                                          out string destinationUri)
        {
            destinationUri = "";
            try
            {
                if (!m_storage.CreateBackupBlobFromSnapshot(sourceDiskUri, storageAccount, container, blobName, out destinationUri))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());
                return false;
            }

            return true;
        }

        public override void CleanupStagingBlobs(string uri)
        {
            // Has no error handling, so exceptions from the storage helper reach the caller.
            m_storage.CleanupStagingBlobs(uri);
        }
        #endregion

        #region Storage

        public override List<SStorageAccountInfoLib> GetStorageAccountInfoList(
            string   resourceGroup,
            ulong    nBasicPropFlags,
            int      nExPropFlags,
            bool     bIncludeManagedStorageAccounts = false)
        {
            // resourceGroup is used only to look up a host whose location narrows the
            // storage-account list. An empty group, or no host found, leaves location empty.
            string location = "";

            if (!String.IsNullOrEmpty(resourceGroup))
            {
                SHostInfoLib hostInfo = m_compute.GetHostInfoForHost(resourceGroup, 0,0);
                if (null != hostInfo)
                {
                    location = hostInfo.strLocation;
                }
            }

            List<SStorageAccountInfoLib> accountInfo = m_storage.GetStorageAccountInfoList(location, nBasicPropFlags, nExPropFlags);
            // A null list signals failure. The helper's error text is copied, and the null is
            // returned unchanged.
            if (null == accountInfo)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            return accountInfo;
        }

        public override SStorageAccountInfoLib GetStorageAccountInfo(
            string   storageAccount,
            ulong    nBasicPropFlags,
            int      nExPropFlags)
        {
            return m_storage.GetStorageAccountInfo(storageAccount, nBasicPropFlags, nExPropFlags);    
        }

        public override List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup, string storageAccount)
        {
            // Only the account name reaches the storage helper; resourceGroup is not passed.
            List<SBlobInfoLib> containers = m_storage.GetStorageAccountContainers(storageAccount);
            if (null == containers)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            return containers;
        }

        public override List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup, string storageAccount, string container, string path)
        {
            List<SBlobInfoLib> blobs = m_storage.GetBlobsOnStorageAccount(storageAccount, container, path);
            if (null == blobs)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobs;
        }

        public override List<SBlobInfoLib> GetBlobSnapshots(string storageAccount, string container, string path)
        {
            // This overload finds snapshots by account, container and path, and the next finds
            // them from an existing blob description. Both return null on failure after copying
            // the error text.
            List<SBlobInfoLib> blobs = m_storage.GetBlobSnapshots(storageAccount, container, path);
            if (null == blobs)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobs;
        }

        public override List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            List<SBlobInfoLib> blobs = m_storage.GetBlobSnapshots(blobInfo);
            if (null == blobs)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobs;
        }


        public override bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, out List<SBlobPageRangeLib> blobPageRanges)
        {
            // blobPageRanges is assigned only by the helper's out argument, so its contents on
            // failure are whatever the helper left.
            if (!m_storage.GetBlobPageRanges(storageAccountName, containerName, blobName, snapshot, out blobPageRanges))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool GetBlobPageRangesForBlobURI(string url, out List<SBlobPageRangeLib> blobPageRanges, 
                                                         bool SASTokenURI = false)
        {
            // Calls the URL overload with fixed extra arguments false and 0L.
            if(!m_storage.GetBlobPageRanges(url, out blobPageRanges, false, 0L))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool GetBlobPageRangesDiff(string strCurrentSnapshotURL, 
                                                   string strPrevSnapshotURL, 
                                                   out List<SBlobPageRangeLib> blobPageRanges)
        {
            // blobPageRanges is set to an empty list first so it is defined if the helper throws.
            // On a normal call the helper's out value replaces it.
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                if (!m_storage.GetBlobPageRangesDiff(strCurrentSnapshotURL,
                    strPrevSnapshotURL,
                    out blobPageRanges))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());
                return false;
            }

            return true;
        }

        public override bool DownloadBlobPageToFile(string resourceGroup, string storageAccountName, string containerName, string blobName, int page, string localFileName)
        {
            // page is an int here, while the buffer downloads below take Int64 page numbers.
            if (!m_storage.DownloadBlobPageToFile(storageAccountName, containerName, blobName, page, localFileName))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, Int64 page, Int64 bufferSize, ref byte[] buffer)
        {
            // buffer is by ref, so the helper may fill the caller's array or replace it.
            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot, Int64 page, Int64 bufferSize, ref byte[] buffer)
        {
            // Same as the overload above, but reads the named snapshot instead of the base blob.
            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, snapshot, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DownloadBlobPageToBufferForURI(string strURI, Int64 page, Int64 bufferSize, ref byte[] buffer)
        {
            // The only download wrapper that also logs the failing page number, at debug level.
            if (!m_storage.DownloadBlobPageToBuffer(strURI, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download page [{0}], Error Message [{1}]", page, m_lastErrorString);
                return false;
            }

            return true;
        }

        public override bool GetBlobSizeInBytes(string strURI, ref Int64 blobSizeInBytes)
        {
            // Returns true whenever the storage call returns normally. The size is whatever the
            // helper reports, and exceptions reach the caller.
            blobSizeInBytes = m_storage.GetBlobSizeInBytes(strURI);

            return true;
        }

        public override bool UploadBlobPageFromBuffer(
            string storageAccountName,
            string containerName,
            string blobName,
            Int64 page,
            byte[] buffer,
            bool bDirectUploadEnabled)
        {

            // bDirectUploadEnabled is forwarded unchanged and decides the upload path inside the
            // storage helper.
            if (!m_storage.UploadBlobPageFromBuffer(storageAccountName, containerName, blobName, page, buffer, bDirectUploadEnabled))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }
                
        public override bool DownloadPageBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            return m_storage.DownloadPageBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }
        
        public override bool UploadPageBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            // The container is created or confirmed before uploading. A failed container step is
            // logged and stops the upload without setting m_lastErrorString.
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]",
                             containerName,
                             storageAccountName);

                return false;
            }
            return m_storage.UploadPageBlobToStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }

        public override bool DownloadBlockBlobFromStorageAccount(
            string resourceGroup,
            string storageAccountName,
            string containerName,
            string blobName,
            string localFileName)
        {
            return m_storage.DownloadBlockBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }

        public override bool UploadBlockBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName) 
        {
            // Same container-first sequence as the page-blob upload, applied to a block blob.
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]",
                    containerName,
                    storageAccountName);

                return false;
            }

            return m_storage.UploadBlockBlobToStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }

        public override bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bDeployAsManagedVM = false)
        {
            return m_compute.DeployVMFromOSDisk(ref vm, osDisk);
        }

        /// <summary>
        /// Order matters: the disk is first removed from the compute side's disk registrations by
        /// its media link, then the blob itself is deleted. If the first step fails the blob is
        /// left untouched; if the second fails the registration is already gone.
        /// </summary>
        public override bool DeletePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName)
        {
            string mediaLink = m_storage.GetBlobMediaLinkUri(storageAccountName,
                                                             containerName,
                                                             blobName);

            if(!m_compute.DeleteVirtualMachineDisks(mediaLink, blobName, false, 0))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            if (!m_storage.DeleteBlob(storageAccountName, containerName, blobName))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        public override bool DeleteBlobSnapshot(string resourceGroup, string storageAccountName, string containerName, string blobName, string snapshot)
        {
            return m_storage.DeleteBlobSnapshot(storageAccountName, containerName, blobName, snapshot);
        }

        public override bool DeleteBlobSnapshot(string resourceGroup, string blobUri)
        {
            return m_storage.DeleteBlobSnapshot(blobUri);
        }

        public override bool RegisterBlobAsOSDisk(string storageAccountName, string containerName, string blobName, bool isWindows)
        {
            return m_compute.RegisterBlobAsOSDisk(storageAccountName, containerName, blobName, isWindows);
        }

        public override bool ResizePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            return m_storage.ResizePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        public override bool CreatePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            return m_storage.CreatePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }
        #endregion

        #region Common
        public override SHostInfoLib GetHostInfoForHost(
            string   cloudService,
            ulong    nBasicPropFlags,
            int      nExPropFlags)
        {
            return m_compute.GetHostInfoForHost(cloudService, nBasicPropFlags, nExPropFlags);
        }

        public override bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            // On failure the compute helper's error becomes the last error. vmConfigurationJson
            // holds whatever the helper assigned.
            if (!m_compute.GetVMConfigurationForVM(resourceGroup, vmName, out vmConfigurationJson))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both key backup outputs are cleared to empty strings, and only the configuration JSON is
        /// fetched, through the same call as GetVMConfigurationForVM.
        /// </summary>
        public override bool GetVMConfigAndKeyBackups(string resGrp, string vmName, 
                                                      ref string vmConfigJson, 
                                                      ref string diskEncrKeyBkp,
                                                      ref string keyEncrKeyBkp)
        {
            diskEncrKeyBkp = "";
            keyEncrKeyBkp = "";
            return m_compute.GetVMConfigurationForVM(resGrp, vmName, out vmConfigJson);
        }
       
        /// <summary>
        /// Only vm, osDisk, vmConfiguration and bIsInPlaceRestore reach the compute helper, with
        /// false as its fourth argument.
        /// </summary>
        public override bool RestoreVM(
            ref SVMInfoLib vm, string osDisk,
            string vmConfiguration, bool bCreatePublicIP,
            bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure,
            string dekBkp, string kekBkp,
            bool bCleanupStagingBlobs,
            bool bConvertFullVM
            )
        {
            if (!m_compute.RestoreVM(ref vm, osDisk, vmConfiguration, false, bIsInPlaceRestore))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both size-list methods ignore their argument and return the management helper's list for
        /// its own location.
        /// </summary>
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInHost(string cloudService)
        {
            return m_management.GetAvailableVMSizesInLocation();
        }
       
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string resourceGroup)
        {
            return m_management.GetAvailableVMSizesInLocation();
        }

        public override SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            // location is not passed; the management helper looks the size up by name alone.
            return m_management.GetVMSizeInfoForSize(sizeName);
        }

        public override bool DoesBlobExist(string resourceGroup, string storageAccount, string container, string blobName)
        {
            return m_storage.CheckIfBlobExists(storageAccount, container, blobName);
        }

        public override bool DoesContainerExist(string resourceGroup, string storageAccount, string container)
        {
            return m_storage.DoesContainerExists(storageAccount, container);
        }

        public override bool CreateStorageContainer(string resourceGroup, string storageAccount, string container)
        {
            if (!m_storage.CreateStorageAccountContainer(storageAccount, container))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes old snapshots under the plain backup key from every disk of a named VM. The
        /// cloud service serves as the resource group for the by-name VM lookup.
        /// </summary>
        public override bool DeleteExpiredSnapshots(
            string  cloudService, 
            string  vmName, 
            int     nSnapshotExpiryInHours,
            List<string> snapshotGUIDsToSkip)
        {
            try
            {                
                // Both names are required. If either is null or empty the method returns false
                // without logging or setting m_lastErrorString.
                if (String.IsNullOrEmpty(vmName) || String.IsNullOrEmpty(cloudService))
                        return false;

                SVMInfoLib vm = GetVMInfoForVM(vmName, "", cloudService, 16, 0);
                if (null == vm || String.IsNullOrEmpty(vm.strName))
                {
                    AzureLogger.error("Failed to find VM [{0}] in cloud service [{1}]", vmName, cloudService);
                    return false;
                }

                // A null disk list counts as nothing to clean and ends in success.
                if (vm.diskList != null)
                {
                    foreach (SDiskInfoLib disk in vm.diskList)
                    {
                        // The age threshold and skip list are handed to the storage helper for
                        // each disk. The first disk that fails stops the loop, and disks after it
                        // are not cleaned.
                        if (!m_storage.DeleteExpiredSnapshots(disk.strMediaLink, 
                                                              nSnapshotExpiryInHours, 
                                                              "__GX_BACKUP__",
                                                              snapshotGUIDsToSkip))
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            return false;
                        }
                    }
                }       
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());
                return false;
            }

            return true;
        }

        public override string GetSize(string vmSize)
        {
            return m_management.GetSize(vmSize);
        }

        public override List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            // Returns a new empty list on every call; parent is not read.
            List<SInventoryInfoLib> images = new List<SInventoryInfoLib>();
            return images;
        }

        public override List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            return m_compute.BrowseRegions(parent);
        }

        public override List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            return m_compute.BrowseStorageAccounts(parent);
        }

        #endregion

        #region MultiDiskVM methods

        /// <summary>
        /// For each disk, drops its compute-side disk registration and then reverts the blob to its
        /// snapshot tagged with the plain backup key. It stops at the first failure, and disks
        /// earlier in the list stay reverted.
        /// </summary>
        public override bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList)
        {
            try
            {
                foreach (SDiskInfoLib disk in inputDiskList)
                {
                    // The media link is built from the disk's account, container and name, unlike
                    // the snapshot methods, which use strMediaLink directly.
                    string mediaLink = m_storage.GetBlobMediaLinkUri(disk.strStorageAccount,
                                                                     disk.strContainer,
                                                                     disk.strName);

                    // An empty name and 0 are passed here, where DeletePageBlob passes the blob
                    // name. A failure leaves this disk's blob unreverted.
                    if (!m_compute.DeleteVirtualMachineDisks(mediaLink, "", false, 0))
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                        AzureLogger.error("Failed to remove disk from virtual machine disks list. Error - [{0}]", m_lastErrorString);
                        return false;
                    }

                    // The revert passes an empty value for the snapshot ID, where the
                    // snapshot-creation methods use a GUID.
                    if (!m_storage.RevertSnapshot(disk.strStorageAccount, disk.strContainer, disk.strName, "__GX_BACKUP__", ""))
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to revert snapshot on blob. Error - [{0}]", m_lastErrorString);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                AzureLogger.error("Exception {0}", exp.ToString());
                return false;
            }
        }

        #endregion
    }
}
