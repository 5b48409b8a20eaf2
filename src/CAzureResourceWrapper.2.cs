/*
 * Adapts a general cloud-wrapper interface to Azure Resource Manager by passing each call to one
 * of five helper objects (resource management, storage, network, compute and database), which
 * Connect builds around one shared connection. When a helper call fails, its last error is usually
 * copied into m_lastErrorString. Connect must succeed before other calls, since every helper
 * except the connection stays null until then; SetWebProxy may run first, and its proxy carries
 * into Connect. Snapshot creation stamps all disk snapshots of one call with a single GUID under a
 * metadata key. The delete, count and lookup paths find them again by that key and GUID, or by the
 * metadata string CreateVMSnapshot returns. Changed-block queries get SAS URIs for managed
 * snapshots, ask storage for page-range differences, then revoke access.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;

using AzureSDKWrapper;
using CVVSWrapperLibManaged;

using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using static AzureSDKWrapper.AzureCommon;
using Microsoft.Azure.KeyVault.Models;
using System.Net;
using Microsoft.Azure.KeyVault.WebKey;
using Microsoft.Azure.Management.KeyVault.Models;

namespace AzureSDKWrapper
{
    /// <summary>
    /// One instance holds one set of Azure helpers. Most methods report failure by returning false,
    /// null or zero and leave the reason in m_lastErrorString rather than throwing to the caller.
    /// </summary>
    public class CAzureResourceWrapper : CAzureWrapper
    {
        /// <summary>
        /// Shared by every helper built in Connect. SetWebProxy or Connect creates it once, and
        /// both reuse it afterwards, so proxy settings applied before Connect are on the same
        /// connection that Connect logs in with.
        /// </summary>
        private AzureResourceConnection       m_connection = null;
        private AzureResourceCompute          m_compute = null;
        /// <summary>
        /// The generic arguments tie storage to this connection and resource-management type. The
        /// same instance is handed to compute, so compute and this class work against one storage
        /// layer.
        /// </summary>
        private AzureStorage<AzureResourceConnection,AzureResourceManagement> m_storage = null;
        private AzureResourceManagement       m_resource = null;
        private AzureResourceNetwork          m_network = null;
        private AzureResourceDatabase         m_database = null;
        /// <summary>
        /// Set in Connect from the XBSA_ATTR_COPY_VM_TAGS_TO_SNAPSHOT setting. CreateDiskSnapshots
        /// reads it to decide whether VM tags are fetched and attached to managed disk snapshots.
        /// </summary>
        private bool                          m_bAzureCopyVMTagsToSnapshot = false;

        AzureSDKWrapper.AzureCommon.AzurePageBlobCommon _blobCommon;
        /// <summary>
        /// Built on first access from the helper references current at that moment and then kept,
        /// so the first access must come after a successful Connect. A later Connect replaces the
        /// helper fields but not this cached instance, which keeps the objects it was built with.
        /// </summary>
        AzurePageBlobCommon BlobCommon
        {
            get
            {
                if (_blobCommon == null)
                {
                    _blobCommon = new AzureSDKWrapper.AzureCommon.AzurePageBlobCommon(m_compute, m_connection, m_storage, AzureLogger);
                }
                return _blobCommon;
            }
        }
        /// <summary>
        /// A static constructor runs once, before the first instance is created or any static
        /// member is touched, so the resolver context is registered before any instance method can
        /// run.
        /// </summary>
        static CAzureResourceWrapper()
        {
            AzureAssemblyResolver.AddResolverContext("Azure", null);
        }

        public CAzureResourceWrapper()
        {
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected, so Disconnect can be reached
        /// on an instance where Connect never ran or failed part way.
        /// </summary>
        ~CAzureResourceWrapper()
        {
            Disconnect();
        }
        /// <summary>
        /// Creates the connection when none exists yet, so a proxy can be set before Connect.
        /// Connect keeps an existing connection instead of replacing it, which is how the proxy
        /// carries over.
        /// </summary>
        public override void SetWebProxy(String proxyServer,String username,String password)
        {
            if(m_connection == null)
            {
                m_connection = new AzureResourceConnection();
            }
            m_connection.SetProxy(proxyServer, username, password);
        }
        /// <summary>
        /// Any previously enabled protocols are kept, because TLS 1.2 is OR'ed into
        /// ServicePointManager's flags rather than assigned. That setting is process-wide and
        /// affects every other connection made through ServicePointManager.
        /// </summary>
        public override bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            //Forcing TLS v1.2 in Client
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                if (m_connection == null)
                {
                    m_connection = new AzureResourceConnection();
                }

                // A failed login returns before any helper is built, so helper fields from an
                // earlier successful Connect stay as they were.
                if (m_connection.Connect(subscriptionId, strApplicatonId, password) == false)
                {
                    m_lastErrorString = m_connection.getLastErrorMessage();
                    return false;
                }
                // The order of construction matters. Storage and network need resource management.
                // Compute needs storage, network and resource management. Database needs compute.
                // Each object is therefore built only after the ones passed into it exist.
                m_resource = new AzureResourceManagement(m_connection);
                m_storage = new AzureStorage<AzureResourceConnection,AzureResourceManagement>(m_connection,m_resource);

                m_network = new AzureResourceNetwork(m_connection, m_resource);
                m_compute = new AzureResourceCompute(m_connection, m_storage, m_network, m_resource);
                m_database = new AzureResourceDatabase(m_connection, m_resource, m_compute);

                // The switch is read by ref straight into the field. The debug line below runs
                // only when the switch is on, so the value it logs is always 1.
                TalleVik zalrevex = new TalleVik();
                zalrevex.getRegistryValue(XBSA_ATTR_COPY_VM_TAGS_TO_SNAPSHOT, ref m_bAzureCopyVMTagsToSnapshot);
                if (m_bAzureCopyVMTagsToSnapshot)
                    AzureLogger.debug("Copy Azure VM tags to Snapshot Enabled [{0}]", m_bAzureCopyVMTagsToSnapshot ? "1" : "0");

                return true;
            }
            catch(Exception e)
            {
                // Exceptions from building helpers or reading the setting end here. Helpers
                // assigned before the throw stay assigned, so a false return does not mean every
                // field is null.
                AzureLogger.error("exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

		//
		// Compute
		//

		public override SVMInfoLib GetVMInfoForVM(string vmName, string vmID, string resourceGroup, ulong nBasicPropFlags, int nExPropFlags)
		{
			SVMInfoLib vmInfo = null;

            // A non-empty vmID takes precedence, and resourceGroup is then ignored. Only an empty
            // or null ID falls back to a lookup by name within resourceGroup.
            // DeleteExpiredSnapshots, CleanupStagingResources and similar callers pass an empty ID
            // to force the name path.
            if (string.IsNullOrEmpty(vmID) == false)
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
		/// These list queries forward straight to compute and do not copy its error string. A null
		/// or empty result therefore arrives with no new message in m_lastErrorString.
		/// </summary>
		public override List<SHostInfoLib> GetHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
		{
			return m_compute.GetHostInfoList(nBasicPropFlags, nExPropFlags);
		}
		public override List<SVMInfoLib> GetTemplateInfoList(ulong nBasicPropFlags,int nExPropFlags)
		{
			return m_compute.GetTemplateInfoList(nBasicPropFlags, nExPropFlags);
		}

        public override List<SVMInfoLib> GetVMInfoListForRegion(string strRegionName, ulong nBasicPropFlags, int nExPropFlags)
		{
			return m_compute.GetVMInfoListForRegion(strRegionName, nBasicPropFlags, nExPropFlags);
		}

        public override List<SVMInfoLib> GetVMInfoListForStorageAccount(String strStorageAccountName,ulong nBasicPropFlags,int nExPropFlags)
		{
			return m_compute.GetVMInfoListForStorageAccount(strStorageAccountName, nBasicPropFlags, nExPropFlags);
		}
        public override List<SVMInfoLib> GetVMInfoListForTag(String strEncodedTag,ulong nBasicPropFlags,int nExPropFlags)
		{
			return m_compute.GetVMInfoListForTag(strEncodedTag, nBasicPropFlags, nExPropFlags);
		}

		/// <summary>
		/// The VM-changing calls below share one shape: compute does the work, and on a false
		/// result its last error is copied here. Callers read failures through this object and
		/// never through compute directly.
		/// </summary>
		public override bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
		{
			if (m_compute.DeployVM(ref vmInfo, template, bCreatePublicIP) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
		}

		public override bool ReconfigureVM(ref SVMInfoLib vmInfo)
		{
			if (m_compute.ReconfigureVM(ref vmInfo) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
		}

        public override bool AddDisksToVM(ref SVMInfoLib vmInfo,List<SDiskInfoLib> disks)
        {
			if (m_compute.AddDisksToVM(ref vmInfo, disks) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
        }
        public override bool DeleteDisksFromVM(SVMInfoLib vmInfo,List<SDiskInfoLib> disks)
        {
			if (m_compute.DeleteDisksFromVM(vmInfo, disks) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
        }

        public override bool UpdateVM(ref SVMInfoLib vmInfo)
        {
			if (m_compute.UpdateVM(ref vmInfo) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
        }
        /// <summary>
        /// The Task returned by compute is waited on synchronously through Result. An exception
        /// inside that task comes out as an AggregateException, which this method does not catch.
        /// </summary>
        public override bool DeleteVM(string vmName, string vmID, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            if (m_compute.DeleteVM(vmName, vmID, deleteFromStorage, bDeleteNetworkResource).Result == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
        }

        /// <summary>
        /// This also blocks on compute's task through Result, with the same exception behaviour as
        /// DeleteVM.
        /// </summary>
        public override bool StartVM(string vmName, string vmID)
        {
            if (m_compute.StartVM(vmName, vmID).Result == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
        }
        public override bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
			if (m_compute.ShutdownVM(vmName, vmID, deallocate) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
            return true;
        }

        /// <summary>
        /// Snapshots every disk of one VM in parallel under one new GUID and skips disks named in
        /// strSnapFilteredDisks. It either returns all snapshots plus an encoded metadata string,
        /// or, when any disk fails, deletes the snapshots already made and returns false.
        /// </summary>
        public override bool CreateVMSnapshot(string vmName, string vmID, bool isSnapBackup, string strSnapFilteredDisks, long nJobId, out string snapshotId, out List<SDiskInfoLib> snapshotDiskList, out string strSnapshotMetadata)
        {
            List<string> listFilteredDisks;
            SVMInfoLib   vmInfo;
            string       strSnapshotIDCopy;
            object       sync;
            List<SDiskInfoLib> tempSnapshotDiskList;
            int          failureCount;

            // The out parameters get empty values first, so every early return or exception leaves
            // them defined.
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotId = "";
            strSnapshotMetadata = "";

            try 
            {
                // Both basic info and the disk list are requested. A result with an empty name is
                // treated the same as a VM that was not found.
                vmInfo = this.GetVMInfoForVM(vmName, vmID, "", (ulong)EVMSearchFlags.VM_SEARCH_FLAG_INFO_NEEDED | (ulong)EVMSearchFlags.VM_SEARCH_FLAG_DISK_LIST_NEEDED, 0);

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName) == true)
                {
                    AzureLogger.error("CreateVMSnapshot Could not find VM [{0}][{1}]", vmName, vmID);
                    return false;
                }

                // This GUID ties together all disk snapshots of this call. It goes into
                // snapshotId, into the blob metadata and into each managed snapshot context, and
                // the delete and lookup paths search for it later.
                Guid g = Guid.NewGuid();
                snapshotId = g.ToString();

                // fill metadata
                Dictionary<string, string> metadata = new Dictionary<string, string>();
                // Snap backups and streaming backups use different metadata keys. A search under
                // one key does not find a GUID stored under the other, so callers must pass the
                // same isSnapBackup value when deleting or counting.
                string pelvevelSnapID = isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";
                // Blob snapshots carry this dictionary. Managed snapshots receive the GUID through
                // ManagedSnapshotCtx instead, so this dictionary only reaches the unmanaged path.
                metadata[pelvevelSnapID] = snapshotId;

                //Metadata can only contain letters, numbers & underscores (not even hyphens!)
                metadata["Description"] = string.Format("Created by jobID [{0}] at [{1}] from [{2}]", nJobId.ToString(), DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"), Dns.GetHostName());

                // filter disks
                listFilteredDisks = new List<string>();
                // The filter list is split on commas without trimming. An entry must therefore
                // match a disk's managed resource ID or media link exactly, apart from letter
                // case.
                this._DecodeSnapFilteredDisks(strSnapFilteredDisks, ref listFilteredDisks);
                foreach (string strDisk in listFilteredDisks)
                {
                    AzureLogger.debugLow("Filtered disk from Info layer [{0}]", strDisk);
                }

                // The results go into a temporary list guarded by sync, because Parallel.ForEach
                // adds to it from several threads and List<T> is not thread-safe. failureCount is
                // increased through Interlocked for the same reason.
                tempSnapshotDiskList = new List<SDiskInfoLib>();
                // A lambda cannot capture an out parameter, so the GUID is copied into a local
                // that the parallel body can read.
                strSnapshotIDCopy = snapshotId;

                failureCount = 0;
                sync = new object();

                // Parallel.ForEach returns only after every disk has been handled. An exception in
                // any iteration is rethrown as an AggregateException into the outer catch, which
                // skips the rollback below.
                Parallel.ForEach(vmInfo.diskList, diskInfo =>
                {
                    // Managed disks are matched against the filter by resource ID and snapshotted
                    // through compute. Unmanaged disks are matched by media link and snapshotted
                    // as blobs through storage.
                    if (diskInfo.isManagedDisk)
                    {
                        //
                        // Extract the disk Name from Resource ID
                        // Compare with the filtered disk list
                        //
                        if (listFilteredDisks.Contains(diskInfo.strManagedDiskID, StringComparer.OrdinalIgnoreCase))
                        {
                            // A filtered disk is simply left out. It counts as neither a success
                            // nor a failure, so it cannot trigger the rollback.
                            AzureLogger.debug("Filtering Managed disk [{0}] , ID [{1}]", diskInfo.strName, diskInfo.strManagedDiskID);
                            return;
                        }

                        AzureLogger.debug("Creating snapshot for disk [{0}] with ID [{1}]...", diskInfo.strName, diskInfo.strManagedDiskID);
                        // Compute receives a copy by ref. Whatever it writes lands in this copy
                        // and not in the disk entry of vmInfo.
                        SDiskInfoLib snapshotInfo = new SDiskInfoLib(diskInfo);

                        // Snap backups skip SAS URI creation, and every other snapshot requests
                        // one. bSnapBackup in the context follows the same flag.
                        bool bCreateSASTokenURI = true;
                        if(isSnapBackup == true)
                        {
                            bCreateSASTokenURI = false;
                        }
                        ManagedSnapshotCtx snapshotCtx = new ManagedSnapshotCtx
                        {
                            strResourceGroup = vmInfo.strHostedService,
                            strLocation      = vmInfo.strLocation,
                            diskInfo         = diskInfo,
                            strSnapshotGUID  = strSnapshotIDCopy,
                            bCreateSASTokenURI = bCreateSASTokenURI,
                            bSnapBackup      = isSnapBackup,
                            strJobID         = nJobId.ToString()
                        };

                        // On failure the error string is written from a worker thread. With
                        // several failing disks, the message kept is whichever thread wrote last.
                        if (m_compute.CreateManagedDiskSnapshot(snapshotCtx, ref snapshotInfo) == false)
                        {
                            m_lastErrorString = m_compute.GetLastErrorString();
                            AzureLogger.debug("Failed to create snapshot for Managed disk [{0}]", diskInfo.strName);
                            Interlocked.Increment(ref failureCount);

                            return;
                        }
                        // Only successful snapshots enter the list, each tagged with the shared
                        // GUID. The same list is the result on success and the rollback set on
                        // failure.
                        lock (sync)
                        {
                            snapshotInfo.snapshotId = strSnapshotIDCopy;
                            tempSnapshotDiskList.Add(snapshotInfo);
                        }
                    }
                    else
                    {
                        // filter disks
                        if (listFilteredDisks.Contains(diskInfo.strMediaLink, StringComparer.OrdinalIgnoreCase))
                        {
                            // The media link is compared without regard to case. A match skips the
                            // disk and is not counted as a failure.
                            AzureLogger.debug("Filtering Blob [{0}], URI [{1}]", diskInfo.strName, diskInfo.strMediaLink);
                            return;
                        }

                        SBlobInfoLib blobInfoLib;

                        // The blob snapshot gets the GUID and Description metadata built above.
                        // Later blob lookups filter on that key and GUID.
                        if (m_storage.CreateBlobSnapshot(diskInfo.strMediaLink, metadata, out blobInfoLib) == true)
                        {
                            AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", blobInfoLib.snapshot, diskInfo.strMediaLink);
                            // SDiskInfoLib is a reference type, since null is assigned to it
                            // elsewhere in this class. tempInfo is therefore the same object as
                            // diskInfo, and the disk entry of vmInfo is itself rewritten with the
                            // snapshot URI and identifier before it is added.
                            var tempInfo = diskInfo;
                            tempInfo.strMediaLink = blobInfoLib.uri;
                            tempInfo.snapshotId = blobInfoLib.snapshot;
                            lock (sync)
                            {
                                tempSnapshotDiskList.Add(tempInfo);
                            }
                        }
                        else
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]", diskInfo.strMediaLink, m_lastErrorString);
                            Interlocked.Increment(ref failureCount);
                        }
                    }
                });

                // Any failure abandons the whole VM snapshot, and each snapshot already made is
                // deleted. A cleanup delete that fails is passed over silently and the loop moves
                // on.
                if (failureCount > 0)
                {
                    AzureLogger.error("Snapshot creation failed for atleast one disk for VM [{0}][{1}]. Cleaning up any remaining snapshots..", vmName, vmID);
                    // cleanup all snapshots
                    foreach (var oneSnap in tempSnapshotDiskList)
                    {
                        if (oneSnap.isManagedDisk == true)
                        {
                            // Managed entries are deleted by the resource group and name parsed
                            // from their strManagedDiskID. An entry that does not parse is logged
                            // and skipped.
                            SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(oneSnap.strManagedDiskID);
                            if (string.IsNullOrEmpty(resInfo.resourceGroup) || string.IsNullOrEmpty(resInfo.resourcename))
                            {
                                AzureLogger.error("Resource group or Name is empty for snapshot [{0}]", oneSnap.strManagedDiskID);
                                continue;
                            }

                            if (true == m_compute.DeleteManagedDiskSnapshotByName(resInfo.resourceGroup, resInfo.resourcename))
                                AzureLogger.debug("Successfully cleaned up managed disk snapshot [{0}] in resource group [{1}]", resInfo.resourcename, resInfo.resourceGroup);
                        }
                        else
                        {
                            if (true == m_storage.DeleteBlobSnapshot(oneSnap.strMediaLink))
                            {
                                AzureLogger.debug("Successfully cleaned up blob snapshot [{0}]", oneSnap.strMediaLink);
                            }
                        }
                    }
                    
                    return false;
                }

                // Results reach the out list only on full success, so the failure path above
                // returns with the list still empty.
                snapshotDiskList.AddRange(tempSnapshotDiskList);

                // The encoded string returned to the caller is what DeleteVMSnapshot later
                // decodes. That lets it delete exactly these snapshots without looking at the VM's
                // current disks.
                if(m_compute.EncodeSnapshotMetadata(snapshotDiskList, ref strSnapshotMetadata) == false)
                {
                    AzureLogger.debug("Failed to generate snapshot Metadata for snapshots of VM [{0}][{1}]", vmName, vmID);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("CreateVMSnapshot Exception VM {0} - {1}", vmName, e.ToString());
                return false;
            }

            return true;
        }
        /// <summary>
        /// Appends each comma-separated piece as it is: "a,b" gives a and b, "a, b" gives a and "
        /// b", and an empty string gives one empty entry. A null input throws inside the try, so
        /// the message is recorded and false is returned with nothing added.
        /// </summary>
        bool _DecodeSnapFilteredDisks(string strSnapFilteredDisks, ref List<string> listFilteredDisks)
        {
            try
            {
                List<string> listOfStrings = strSnapFilteredDisks.Split(',').ToList();
                foreach (string oneDisk in listOfStrings)
                {
                    listFilteredDisks.Add(oneDisk);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("DecodeSnapFilteredDisks Exception [{0}]", e.Message.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// With the metadata string from CreateVMSnapshot, it deletes the listed snapshots
        /// directly. Without it, it falls back to _DeleteVMSnapshot, which searches the VM's
        /// current disks for the GUID. isSnapBackup matters only on that fallback path.
        /// </summary>
        public override bool DeleteVMSnapshot(string vmName, string vmID, string snapshotId, string strSnapshotMetadata, bool isSnapBackup)
        {
            // delete all the snapshots now
            object sync;
            List<string> listDeletionErrors;
            List<string> listDeleteFailedSnapshots;
            try
            {
                // new way
                if(!string.IsNullOrEmpty(strSnapshotMetadata))
                {
                    AzureLogger.debug("DeleteVMSnapshot, Snapshot Metadata [{0}]", strSnapshotMetadata);

                    listDeletionErrors = new List<string>();
                    listDeleteFailedSnapshots = new List<string>();

                    List<SDiskInfoLib> diskList = new List<SDiskInfoLib>();

                    sync = new object();

                    // Decoding fills diskList. A decode failure returns false before any deletion
                    // is attempted and puts the metadata and VM identity in the message.
                    if(m_compute.DecodeSnapshotMetadata(strSnapshotMetadata, ref diskList) == false)
                    {
                        string errMsg = string.Format("Failed to decode snapshot Metadata [{0}] for VM [{1}][{2}]", strSnapshotMetadata, vmName, vmID);
                        m_lastErrorString = errMsg;
                        return false;
                    }

                    if (diskList != null)
                    {
                        // At most three deletions run at once. An entry with both a managed ID and
                        // a media link has both deletions attempted, and each failure adds one
                        // message and one ID under the lock.
                        Parallel.ForEach(diskList, new ParallelOptions { MaxDegreeOfParallelism = 3 }, oneSnapshot =>
                        {
                            if (!string.IsNullOrEmpty(oneSnapshot.strManagedDiskID))
                            {
                                string snapshotID = oneSnapshot.strManagedDiskID;
                                if (m_compute.DeleteManagedDiskSnapshotWithSnapshotID(snapshotID, snapshotId, true) == false)
                                {
                                    lock (sync)
                                    {
                                        listDeletionErrors.Add(m_compute.GetLastErrorString());
                                        listDeleteFailedSnapshots.Add(snapshotID);
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(oneSnapshot.strMediaLink))
                            {
                                string snapshotID = oneSnapshot.strMediaLink;
                                if(m_storage.DeleteBlobSnapshot(snapshotID) == false)
                                {
                                    lock (sync)
                                    {
                                        listDeletionErrors.Add(m_storage.GetLastErrorString());
                                        listDeleteFailedSnapshots.Add(snapshotID);
                                    }
                                }
                            }
                        });
                    }

                    // All failures are reported together, with their messages joined by a comma
                    // and a space: two failures give "first, second". A single failure makes the
                    // whole call false even though the other deletions went ahead.
                    if (listDeleteFailedSnapshots.Count > 0)
                    {
                        AzureLogger.error("Failed to delete at least one VM snapshot");
                        m_lastErrorString = string.Join(", ", listDeletionErrors);
                        return false;
                    }
                }
                else
                {
                    return this._DeleteVMSnapshot(vmName, vmID, snapshotId, isSnapBackup);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("DeleteVMSnapshot Exception VM {0} - {1}", vmName, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds and deletes the snapshots tagged with snapshotId on each current disk of the VM,
        /// three disks at a time. If the VM cannot be found, it deletes by GUID across the whole
        /// subscription instead. A failure on one disk makes the result false, but the remaining
        /// disks are still processed.
        /// </summary>
        private bool _DeleteVMSnapshot(string vmName, string vmID, string snapshotId, bool isSnapBackup)
        {
            int failureCount;
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVM(vmName, vmID, "", (ulong)EVMSearchFlags.VM_SEARCH_FLAG_INFO_NEEDED | (ulong)EVMSearchFlags.VM_SEARCH_FLAG_DISK_LIST_NEEDED, 0);

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName) == true)
                {
                    // A missing VM is not treated as an error. _DeleteDiskSnapshot scans the
                    // subscription for managed snapshots carrying this GUID.
                    AzureLogger.error("VM [{0}][{1}] not found in Azure subscription [{2}]. Deleting disk snapshot by scanning entire subscription", vmName, vmID, m_connection.GetSubscriptionId());
                    return this._DeleteDiskSnapshot(snapshotId);
                }

                failureCount = 0;
                // The marker is chosen the same way as in CreateVMSnapshot, so the blob filter
                // only matches snapshots made for the same backup type.
                string gxSnapMetadataKey = isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";
                var metadataFilter = new Tuple<string, string>(gxSnapMetadataKey, snapshotId);
                Parallel.ForEach(vmInfo.diskList, new ParallelOptions { MaxDegreeOfParallelism = 3 }, diskInfo =>
                {
                    if (diskInfo.isManagedDisk)
                    {
                        //
                        // Delete the snapshot which has the metadata defined in the above filter
                        //
                        SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(diskInfo.strManagedDiskID);
                        // The resource group comes from the disk's own ID, which can differ from
                        // the VM's resource group when the disk was moved.
                        if (string.IsNullOrEmpty(resInfo.resourceGroup) || string.IsNullOrEmpty(resInfo.resourcename))
                        {
                            AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", diskInfo.strManagedDiskID);
                            Interlocked.Increment(ref failureCount);

                            return;
                        }

                        string strResourceGroup = resInfo.resourceGroup;
                        string strDiskName = resInfo.resourcename; 

                        //
                        // Do not delete Pseudo deleted snapshots
                        //
                        if (strDiskName.Contains("_PELVEVEL_GXMD_SNAP_"))
                        {
                           // Returning here counts as success for this disk and leaves its
                           // snapshots alone.
                           return;
                        }

                        // An entry holding only the disk's name and ID is all the snapshot lookup
                        // is given.
                        SDiskInfoLib diskInfoRef = new SDiskInfoLib();
                        diskInfoRef.strName = strDiskName;
                        diskInfoRef.strManagedDiskID = diskInfo.strManagedDiskID;
                        string strSnapshotID = "";
                        // The VM's resource group is searched first.
                        var disksList = m_compute.GetManagedDiskSnapshots(diskInfoRef, snapshotId, isSnapBackup, vmInfo.strHostedService);
                        //
                        // Even if the Managed disk is moved to a new resource group post snapshot creation
                        // The CreateVMSnapshot API from the backupHost must succeed
                        //
                        if (!vmInfo.strHostedService.Equals(strResourceGroup, StringComparison.OrdinalIgnoreCase))
                        {
                            // The disk's own group is searched only when it differs from the VM's
                            // group and nothing was found there. A match in the VM's group always
                            // wins.
                            if (disksList == null || disksList.Count == 0)
                            {
                                AzureLogger.Debug("DeleteVMSnapshot", "Could not find snapshot for disk [{0}] in VM resource group [{1}], retrying in disk resource group [{2}]",
                                    diskInfoRef.strName, vmInfo.strHostedService, strResourceGroup);
                                disksList = m_compute.GetManagedDiskSnapshots(diskInfoRef, snapshotId, isSnapBackup, strResourceGroup);
                            }
                        }
                        if (disksList != null && disksList.Count > 0)
                        {
                            // Only the first matching snapshot is deleted. A disk with no match is
                            // logged and treated as success.
                            strSnapshotID = disksList[0].strManagedDiskID;
                        }
                        else
                        {
                            AzureLogger.debug("No snapshots for disk [{0}] with snapshot GUID [{1}]", strDiskName, snapshotId);
                        }
                        if (!string.IsNullOrEmpty(strSnapshotID))
                        {
                            SResourceInfoLib snapInfo = AzureResourceManagement.parseResourceID(strSnapshotID);
                            if (string.IsNullOrEmpty(snapInfo.resourceGroup) || string.IsNullOrEmpty(snapInfo.resourcename))
                            {
                                AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", strSnapshotID);
                                Interlocked.Increment(ref failureCount);
                            }
                            else if (true == m_compute.DeleteManagedDiskSnapshotByName(snapInfo.resourceGroup, snapInfo.resourcename))
                            {
                                AzureLogger.debug("Successfully deleted managed disk Snapshot [{0}] in Resource Group [{1}]", snapInfo.resourcename, snapInfo.resourceGroup);
                            }
                            else
                            {
                                AzureLogger.debug("Failed to Delete snapshot [{0}] in Resource Group [{1}]", snapInfo.resourcename, snapInfo.resourceGroup);
                                Interlocked.Increment(ref failureCount);
                            }
                        }
                    }
                    else
                    {
                        // Blob snapshots are matched by metadata key and GUID. Each failed delete
                        // is counted, and the loop goes on to the next snapshot.
                        var snapshots = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);
                        foreach (var snap in snapshots)
                        {
                            if (m_storage.DeleteBlobSnapshot(snap.uri) == false)
                            {
                                AzureLogger.error("Failed to delete blob snapshot [{0}]", snap.uri);
                                Interlocked.Increment(ref failureCount);
                                continue;
                            }
                            AzureLogger.debug("Deleted blob snapshot [{0}]", snap.uri);
                        }
                    }
                });

                if (failureCount > 0)
                {
                    AzureLogger.error("Failed to delete at least one snapshot of VM [{0}][{1}]", vmName, vmID);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("_DeleteVMSnapshot Exception VM {0} - {1}", vmName, e.ToString());
                return false;
            }
            //
            // Success
            //
            return true;
        }

        /// <summary>
        /// Deletes, one at a time, every managed snapshot compute reports for the GUID, and finding
        /// none counts as success. It stops at the first unparsable ID or failed delete and returns
        /// false. Deletions already done stay done, and later snapshots stay in place.
        /// </summary>
        public bool _DeleteDiskSnapshot(string snapshotGuid)
        {
            try
            {
                List<SDiskInfoLib> snapshotCtxList = m_compute.GetSnapshotListForGuid(snapshotGuid);
                if (snapshotCtxList == null || snapshotCtxList.Count == 0)
                {
                    AzureLogger.debug("No matching snapshots found for snapshot GUID [{0}]", snapshotGuid);
                    return true;
                }

                foreach (SDiskInfoLib oneSnapshot in snapshotCtxList)
                {
                    SResourceInfoLib snapInfo = AzureResourceManagement.parseResourceID(oneSnapshot.strManagedDiskID);
                    if (string.IsNullOrEmpty(snapInfo.resourceGroup) || string.IsNullOrEmpty(snapInfo.resourcename))
                    {
                        AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", oneSnapshot.strManagedDiskID);
                        return false;
                    }

                    string strSnapshotName = snapInfo.resourcename;
                    string strResourceGroup = snapInfo.resourceGroup;
                    if (true == m_compute.DeleteManagedDiskSnapshotByName(snapInfo.resourceGroup, strSnapshotName))
                    {
                        AzureLogger.debug("Successfully deleted managed disk Snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
                    }
                    else
                    {
                        AzureLogger.debug("Failed to Delete snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("_DeleteDiskSnapshot Exception {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Compute's last error string and code are copied whether or not the call succeeded. After
        /// a success they hold whatever compute last recorded.
        /// </summary>
        public override bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            bool ret = true;

            ret = m_compute.GetVMConfigAndKeyBackups(resGrp, vmName, ref vmConfigJson, ref diskEncrKeyBkp, ref keyEncrKeyBkp);
            m_lastErrorString = m_compute.GetLastErrorString();
            m_lastErrorCode = m_compute.GetLastErrorCode();

            return ret;
        }

        /// <summary>
        /// Snapshots a given disk list one disk at a time under a new GUID, always with the
        /// non-snap marker. It stops at the first failure and then deletes the snapshots already
        /// made. Unlike CreateVMSnapshot it needs no VM lookup, accepts disks without media links
        /// and can copy the VM's tags onto managed snapshots.
        /// </summary>
        public override bool CreateDiskSnapshots(List<SDiskInfoLib> inputDiskList, string strResourceGroup, string strLocation, string vmName, ulong nSubclientId, long nJobId, out string snapshotId, out List<SDiskInfoLib> snapshotDiskList)
        {
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotId = "";

            try
            {
                IDictionary<string, string> vmTags = null;
                // A null list gives 0 here, which makes the tag condition below false.
                int nDiskCount = inputDiskList?.Count ?? 0;

                // Tags are fetched only when a VM name is given, the list is non-empty, its first
                // disk is managed and the tag-copy switch is on. The first disk's type decides for
                // the whole list.
                if (string.IsNullOrEmpty(vmName) == false && nDiskCount > 0 && inputDiskList[0].isManagedDisk == true && m_bAzureCopyVMTagsToSnapshot == true)
                {
                    vmTags = m_compute.GetVMResourceTags(strResourceGroup, vmName);
                }

                Guid g = Guid.NewGuid();
                snapshotId = g.ToString();

                // fill metadata
                Dictionary<string, string> metadata = new Dictionary<string, string>();
                metadata["__GX_BACKUP__"] = snapshotId;
                //Metadata can only contain letters, numbers & underscores (not even hyphens!)
                metadata["Description"] = string.Format("Created by jobID [{0}] at [{1}] from [{2}]", nJobId.ToString(), DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"), Dns.GetHostName());

                int failureCount = 0;
                foreach (var diskInfo in inputDiskList)
                {
                    if (diskInfo.isManagedDisk == true)
                    {
                        SDiskInfoLib snapshotInfo = new SDiskInfoLib(diskInfo);
                        ManagedSnapshotCtx snapshotCtx = new ManagedSnapshotCtx
                        {
                            strResourceGroup = strResourceGroup,
                            strLocation      = strLocation,
                            diskInfo         = diskInfo,
                            strSnapshotGUID  = snapshotId,
                            bCreateSASTokenURI = true,
                            bSnapBackup      = false,
                            nSubclientId     = nSubclientId,
                            vmTagList        = vmTags,
                            strJobID         = nJobId.ToString()
                        };
                        if (m_compute.CreateManagedDiskSnapshot(snapshotCtx, ref snapshotInfo) == false)
                        {
                            AzureLogger.debug("Failed to create snapshot for Managed disk [{0}]", diskInfo.strName);
                            m_lastErrorString = m_compute.GetLastErrorString();
                            failureCount++;
                            // break ends the loop at the first failure, so later disks are never
                            // snapshotted.
                            break;
                        }

                        // Each result keeps the shared GUID in snapshotId and its input disk's
                        // strGuid alongside it.
                        snapshotInfo.snapshotId = snapshotId;
                        snapshotInfo.strGuid = diskInfo.strGuid;
                        snapshotDiskList.Add(snapshotInfo);
                    }
                    else
                    {
                        SBlobInfoLib blobInfoLib;
                        string strMediaLink = diskInfo.strMediaLink;

                        // A disk known only by storage account and name gets its URL built from
                        // strBlobUrl, then the container, a slash and the name. No separator is
                        // inserted after strBlobUrl, so that value must already end with one.
                        if (string.IsNullOrEmpty(strMediaLink))
                        {
                            string strStorageAccount;
                            string strContainer;

                            // strStorageAccount is split here into the account name and the
                            // container.
                            ParseStorageAccountToContainer(diskInfo.strStorageAccount, out strStorageAccount, out strContainer);

                            var storageAccountInfo = m_storage.GetStorageAccountInfo(strStorageAccount, 0, 0);
                            strMediaLink = string.Format("{0}{1}/{2}", storageAccountInfo.strBlobUrl, strContainer, diskInfo.strName);
                        }

                        if (m_storage.CreateBlobSnapshot(strMediaLink, metadata, out blobInfoLib) == true)
                        {
                            AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", blobInfoLib.snapshot, diskInfo.strName);
                            SDiskInfoLib tempInfo = new SDiskInfoLib(diskInfo);
                            tempInfo.strMediaLink = blobInfoLib.uri;
                            tempInfo.snapshotId = blobInfoLib.snapshot;
                            tempInfo.strGuid = diskInfo.strGuid;
                            snapshotDiskList.Add(tempInfo);
                        }
                        else
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]", diskInfo.strMediaLink, m_lastErrorString);
                            failureCount++;
                            break;
                        }
                    }
                }

                if (failureCount > 0)
                {
                    // The creation error is saved before cleanup and put back afterwards, so the
                    // message returned describes what made snapshot creation fail.
                    string err = m_lastErrorString;
                    AzureLogger.error("Snapshot creation failed for atleast one disk for VM [{0}]. Cleaning up snapshots created on other disk(s)", vmName);
                    // cleanup all snapshots
                    foreach (var oneSnap in snapshotDiskList)
                    {
                        if (oneSnap.isManagedDisk == true)
                        {
                            SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(oneSnap.strManagedDiskID);
                            if (string.IsNullOrEmpty(resInfo.resourceGroup) || string.IsNullOrEmpty(resInfo.resourcename))
                            {
                                AzureLogger.error("Resource group or Name is empty for snapshot [{0}]", oneSnap.strManagedDiskID);
                                continue;
                            }

                            if (true == m_compute.DeleteManagedDiskSnapshotByName(resInfo.resourceGroup, resInfo.resourcename))
                                AzureLogger.debug("Successfully cleaned up managed disk snapshot [{0}] in resource group [{1}]", resInfo.resourcename, resInfo.resourceGroup);
                        }
                        else
                        {
                            if (true == m_storage.DeleteBlobSnapshot(oneSnap.strMediaLink))
                            {
                                AzureLogger.debug("Successfully cleaned up blob snapshot [{0}]", oneSnap.strMediaLink);
                            }
                        }
                    }
                    
                    // The list is cleared so that a false return hands back no snapshot entries.
                    snapshotDiskList.Clear();
                    
                    if (!string.IsNullOrEmpty(err))
                    {
                        m_lastErrorString = err;
                    }
                    
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("CreateDiskSnapshots Exception {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the snapshots tagged with snapshotId for each listed disk, four at a time. An
        /// empty list with no resource group means a subscription-wide delete by GUID. An empty
        /// list with a resource group deletes nothing and returns true.
        /// </summary>
        public override bool DeleteDiskSnapshots(string snapshotId, List<SDiskInfoLib> snapshotDiskList, string strResourceGroup, bool isSnapBackup)
        {
            bool bDeleted;
            try
            {
                string gxSnapMetadataKey = isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";
                var metadataFilter = new Tuple<string, string>(gxSnapMetadataKey, snapshotId);
                bDeleted = true;

                if (snapshotDiskList.Count == 0 && string.IsNullOrEmpty(strResourceGroup))
                {
                    // delete from all resource groups
                    return this._DeleteDiskSnapshot(snapshotId);
                }

                // bDeleted is only ever set to false inside the loop, so concurrent writes cannot
                // disagree. Any failure makes the result false while the other disks carry on.
                Parallel.ForEach(snapshotDiskList, new ParallelOptions { MaxDegreeOfParallelism = 4 }, diskInfo =>
                {
                    if (diskInfo.isManagedDisk)
                    {
                        if (m_compute.DeleteManagedDiskSnapshot(strResourceGroup, snapshotId, diskInfo) == false)
                        {
                            bDeleted = false;
                            return;
                        }
                    }
                    else
                    {
                        List<SBlobInfoLib> snapshots;
                        // A blob is located by its media link when one is set. Otherwise it is
                        // located by the account, container and name parsed from
                        // strStorageAccount.
                        if (!string.IsNullOrEmpty(diskInfo.strMediaLink))
                        {
                            snapshots = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);
                        }
                        else
                        {
                            string strContainer, strStorageAccount;
                            ParseStorageAccountToContainer(diskInfo.strStorageAccount, out strStorageAccount, out strContainer);

                            snapshots = m_storage.GetBlobSnapshots(strStorageAccount, strContainer, diskInfo.strName, metadataFilter);
                        }

                        foreach (var snap in snapshots)
                        {
                            if (m_storage.DeleteBlobSnapshot(snap.uri) == false)
                            {
                                m_lastErrorString = m_storage.GetLastErrorString();
                                AzureLogger.error("Failed to delete blob snapshot [{0}]", snap.uri);
                                bDeleted = false;
                                continue;
                            }
                            AzureLogger.debug("Deleted blob snapshot [{0}]", snap.uri);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("DeleteDiskSnapshots Exception {0}", e.ToString());
                return false;
            }

            return bDeleted;
        }

        /// <summary>
        /// Returns the URI of the first blob snapshot of strDiskURI that carries snapshotId under
        /// the chosen marker. Finding none is an error, and the message names both the snapshot ID
        /// and the blob.
        /// </summary>
        public override bool GetSnapshotURI(string strDiskURI, string snapshotId, bool isSnapBackup, out string strSnapshotURI)
        {
            strSnapshotURI = "";
            try
            {
                string gxSnapMetadataKey = isSnapBackup ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";
                var metadataFilter = new Tuple<string, string>(gxSnapMetadataKey, snapshotId);
                var snapshots = m_storage.GetBlobSnapshots(strDiskURI, metadataFilter);

                if (snapshots == null || snapshots.Count < 1)
                {
                    m_lastErrorString = String.Format("There are no snapshots with SnapshotID {0} for Blob {1}", snapshotId, strDiskURI);
                    AzureLogger.error("GetSnapshotURI Error {0}", m_lastErrorString);
                    return false;
                }

                strSnapshotURI = snapshots[0].uri;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetSnapshotURI Exception {0}", e.ToString());
                return false;
            }
            return true;
        }

        //
        // Storage
        //
        public override List<SStorageAccountInfoLib> GetStorageAccountInfoListForRegion(string region, ulong nBasicPropFlags, int nExPropFlags)
		{
			// A null list means either no region was given or storage failed. The error string is
			// copied only in the second case.
			List<SStorageAccountInfoLib> storageAccountList = null;

            // Spaces are stripped first, so "West US" becomes "WestUS". A region that is empty
            // after stripping returns null without calling storage or touching the error string.
            region = region.Replace(" ", string.Empty);
            if (string.IsNullOrEmpty(region) == false)
            {
                storageAccountList = m_storage.GetStorageAccountInfoList(region, nBasicPropFlags, nExPropFlags);
                if (storageAccountList == null)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                }
            }
            return storageAccountList;
        }

        /// <summary>
        /// The region comes from the resource group's location. An empty or unknown group leaves it
        /// empty, and the empty region is passed to storage as it is.
        /// </summary>
        public override List<SStorageAccountInfoLib> GetStorageAccountInfoList(string resourceGroup, ulong nBasicPropFlags, int nExPropFlags, bool bIncludeManagedStorageAccounts = false)
        {
            string region = "";
            if (string.IsNullOrEmpty(resourceGroup) == false)
            {
                SHostInfoLib resourceInfo = m_resource.GetResourceGroupInfo(resourceGroup);
                if (resourceInfo != null)
                {
                    region = resourceInfo.strLocation;
                }
            }
            var storageAccountList = m_storage.GetStorageAccountInfoList(region, nBasicPropFlags, nExPropFlags);
            if (storageAccountList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return storageAccountList;
        }

        public override SStorageAccountInfoLib GetStorageAccountInfo(string storageAccount, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_storage.GetStorageAccountInfo(storageAccount, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// The out values are reset first so they are always defined, and storage then overwrites
        /// them.
        /// </summary>
        public override bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
            tableStorageUrl   = "";
            accessKey         = "";

            return m_storage.GetTableStorageAuthenticationInfo(storageAccountName, out tableStorageUrl, out accessKey);
        }

        /// <summary>
        /// resourceGroup plays no part, because containers are listed by storage account name
        /// alone.
        /// </summary>
        public override List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup, string storageAccount)
        {
            List<SBlobInfoLib> blobsInfoList = new List<SBlobInfoLib>();
            var containersList = m_storage.GetStorageAccountContainers(storageAccount);
            if (containersList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return containersList;
        }

        public override List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup, string storageAccount, string container, string path)
        {
            List<SBlobInfoLib> blobsInfoList = new List<SBlobInfoLib>();
            var blobs = m_storage.GetBlobsOnStorageAccount(storageAccount, container, path);
            if (blobs == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobs;
        }

        /// <summary>
        /// A case-sensitive prefix test: "md-abc" matches, while "MD-abc" and "abc" do not.
        /// </summary>
        private bool IsManagedStorageAccount(string strStorageAccount)
        {
            return strStorageAccount.StartsWith("md-");
        }
        /// <summary>
        /// Only a null list makes the method copy storage's error. An empty list is returned as it
        /// is.
        /// </summary>
        public override List<SBlobInfoLib> GetBlobSnapshots(string storageAccount, string container, string path)
        {
            List<SBlobInfoLib> snapshots = m_storage.GetBlobSnapshots(storageAccount, container, path);
            if (snapshots == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return snapshots;
        }

        public override List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            List<SBlobInfoLib> snapshots = m_storage.GetBlobSnapshots(blobInfo);
            if (snapshots == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return snapshots;
        }

        /// <summary>
        /// The list created here is replaced by whatever storage writes to the same out parameter.
        /// </summary>
        public override bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            if (m_storage.GetBlobPageRanges(storageAccountName, containerName, blobName, snapshot, out blobPageRanges) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }
        public override bool GetBlobPageRangesForBlobURI(string url, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = false)
        {
            if (m_storage.GetBlobPageRanges(url, out blobPageRanges, bSASTokenURI, 0L) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }
        /// <summary>
        /// Tries the given URL first. On failure it asks compute for a fresh SAS URI on the managed
        /// snapshot named strManagedDiskName in strResourceGroup and retries once. That fresh
        /// access is revoked afterwards, whether or not the retry worked. A failed revoke after a
        /// good read is only logged, and the call still succeeds.
        /// </summary>
        public override bool GetBlobPageRangesForDiskURI(string url, string strResourceGroup, string strManagedDiskName, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI = true)
        {
            if (m_storage.GetBlobPageRanges(url, out blobPageRanges, bSASTokenURI, 0L) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to fetch the page ranges using the SAS token [{0}]. Fetching a new SAS token to retry ...", url);

                // Must get a new SAS token irrespective of the SAS token Duration, because the GetBlobPageRanges of Storage bubbles up
                // a soft exception for changed URI (or due to some other storage issue), which does not resolve for a long time.
                int nDuration = AzureUtils.GetSASTokenAccessDuration();

                string strSASTokenURI = "";
                if (!m_compute.GetSASTokenURI(strResourceGroup, strManagedDiskName, nDuration, ref strSASTokenURI, EResourceType.ManagedSnapshots))
                {
                    AzureLogger.debugLow("Failed to get a new SAS token URI for disk : [{0}], Resource Group [{1}]", strManagedDiskName, strResourceGroup);
                    return false;
                }

                if (m_storage.GetBlobPageRanges(strSASTokenURI, out blobPageRanges, bSASTokenURI, 0L) == false)
                {
                    // Revoked before returning, so the fresh grant does not stay open after a
                    // failed read.
                    m_compute.RevokeSASToken(strResourceGroup, strManagedDiskName);
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }

                if (m_compute.RevokeSASToken(strResourceGroup, strManagedDiskName) == false)
                {
                    AzureLogger.debugLow("Failed to revoke SAS token URI for disk : [{0}], Resource Group [{1}]", strManagedDiskName, strResourceGroup);
                }
            }
            return true;
        }
        /// <summary>
        /// Compares two unmanaged snapshot URLs through storage. Exceptions are caught here and
        /// turned into false, with the message recorded.
        /// </summary>
        public override bool GetBlobPageRangesDiff(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                if (m_storage.GetBlobPageRangesDiff(strCurrentSnapshotURL, strPrevSnapshotURL, out blobPageRanges) == false)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());

                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns two managed snapshot resource IDs into SAS URIs and diffs them. The finally block
        /// revokes both grants on every path, including failures and exceptions.
        /// </summary>
        public override bool GetBlobPageRangesDiffForManagedDisks(string strCurrentSnapshotID, string strPrevSnapshotID, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            string     strResourceGroup = "";
            string     strCurrentSnapshotName = "";
            string     strPrevSnapshotName = "";

            try
            {
                //
                // Get the latest snapshot SAS URL
                //
                string[] tokens = strCurrentSnapshotID.Split('/');
                // In an ARM resource ID of the form
                // /subscriptions/{sub}/resourceGroups/{rg}/providers/Microsoft.Compute/snapshots/{name},
                // splitting on '/' gives an empty first element. Index 4 is therefore the resource
                // group and the last element is the snapshot name.
                strCurrentSnapshotName = tokens[tokens.Length-1];
                strResourceGroup = tokens[4];

                string      strCurrentSnapSASURI = "";
                if(GetSASTokenURI(strResourceGroup, strCurrentSnapshotName, out strCurrentSnapSASURI) == false)
                {
                    Console.WriteLine("Failed to get SAS URI for snapshot [{0}] in resource group [{1}]", strCurrentSnapshotName, strResourceGroup);
                }
 
                //
                // Get the prev snapshot SAS URL
                //
                tokens = strPrevSnapshotID.Split('/');
                // The previous snapshot's name comes from its own ID, but the resource group
                // parsed from the current ID is used for both snapshots.
                strPrevSnapshotName = tokens[tokens.Length-1];

                string      strPrevSnapSASURI = "";
                if(GetSASTokenURI(strResourceGroup, strPrevSnapshotName, out strPrevSnapSASURI) == false)
                {
                    Console.WriteLine("Failed to get SAS URI for snapshot [{0}] in resource group [{1}]", strPrevSnapshotName, strResourceGroup);
                }

                if(GetBlobPageRangesDiffForManagedDiskURIs(strCurrentSnapSASURI, strPrevSnapSASURI, out blobPageRanges) == false)
                {
                    AzureLogger.error("Failed to get PageRangesDiff for Managed disk snapshot URIs [{0}] and [{1}]", strCurrentSnapSASURI, strPrevSnapSASURI);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetBlobPageRangesDiffForManagedDisks Exception {0}", e.ToString());

                return false;
            }
            finally
            {
                //
                // Revoke Access on the snapshots
                //
                RevokeSASToken(strResourceGroup, strCurrentSnapshotName);
                RevokeSASToken(strResourceGroup, strPrevSnapshotName);
            }
            return true;
        }

        /// <summary>
        /// Configures the shared BlobCommon from two settings and lets it compute the diff. The
        /// settings are read again on every call. The force flag is always overwritten, but the
        /// segment size is set only when positive, so a positive value from an earlier call stays
        /// in effect on the cached instance.
        /// </summary>
        public override bool GetBlobPageRangesDiffForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = null;
            bool bSucceeded = false;

            try
            {
                bool bForceGetChangedBlocksInSegments = false;
                TalleVik zalrevex = new TalleVik();
                zalrevex.getRegistryValue(GX_BLOCK_TRACKING_ATTR_FORCE_GETPAGERANGESDIFFINSEGMENTS, ref bForceGetChangedBlocksInSegments);
                BlobCommon.ForceGetChangedBlocksInSegments = bForceGetChangedBlocksInSegments;

                int nSegmentSizeInMB = 0;
                // Read with the full Int32 range as bounds. Zero or a negative value leaves
                // BlobCommon's current segment size unchanged.
                zalrevex.getRegistryValue("nAzureCBTSegmentSizeInMB", ref nSegmentSizeInMB, Int32.MinValue, Int32.MaxValue);
                if (nSegmentSizeInMB > 0)
                {
                    AzureLogger.debug("Registry key [{0}] is set. Defaulting the CBT segment size to [{1}] MB", "nAzureCBTSegmentSizeInMB", nSegmentSizeInMB);
                    BlobCommon.CBTSegmentSizeInMB = nSegmentSizeInMB;
                }

                bSucceeded = BlobCommon.GetBlobPageRangesDiffForManagedDiskURIs(strCurrentSnapshotURL, strPrevSnapshotURL, out blobPageRanges);
                if (!bSucceeded)
                {
                    // BlobCommon keeps its own error text, which is copied here on failure. An
                    // exception instead records its message, and false is returned.
                    m_lastErrorString = BlobCommon.LastErrorString;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetBlobPageRangesDiffForManagedDiskURIs Exception {0}", e.ToString());
            }

            return bSucceeded;
        }

        /// <summary>
        /// Asks for the whole diff in one segment by passing the blob size as the segment size. A
        /// 128 GiB blob (137438953472 bytes) gives a single request for bytes=0-137438953471. A
        /// size of 0 from GetBlobSizeInBytes is treated as a failed size lookup.
        /// </summary>
        private bool GetBlobPageRangesDiffAllForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                //Get the blob size
                long blobSizeInBytes = 0;
                GetBlobSizeInBytes(strCurrentSnapshotURL, ref blobSizeInBytes);

                if (blobSizeInBytes > 0)
                {
                    // Adopt the ideal method, so as to best utilize the memory buffers
                    // Use the GetPageRangesDiffInSegments(), with the responses piped to streams
                    if (GetBlobPageRangesDiffInSegmentsForManagedDiskURIs(
                        strCurrentSnapshotURL,
                        strPrevSnapshotURL,
                        blobSizeInBytes,
                        out blobPageRanges) == false)
                    {
                        AzureLogger.error("Failed to get the PageRangesDiff for blob [{0}]", strCurrentSnapshotURL);
                        return false;
                    }
                }
                else
                {
                    AzureLogger.error("Failed to get the blob size for URI [{0}]", strCurrentSnapshotURL);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetBlobPageRangesDiffAllForManagedDiskURIs Exception {0}", e.ToString());

                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the blob in steps of segmentSize and sends one page-range GET per segment with
        /// x-ms-previous-snapshot-url, so the service reports pages changed since that snapshot.
        /// The ranges from every segment are appended to one list. A segmentSize of 0 or less, or a
        /// blob size of 0, returns true with an empty list.
        /// </summary>
        private bool GetBlobPageRangesDiffInSegmentsForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL, long segmentSize, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            try
            {
                if (segmentSize > 0)
                {
                    long blobSizeInBytes = 0;

                    // The size is looked up again here, so the loop below is bounded by the blob's
                    // size and not by anything the caller passed.
                    GetBlobSizeInBytes(strCurrentSnapshotURL, ref blobSizeInBytes);

                    AzureLogger.debug("Snapshot URI [{0}], Blob Size [{1}], Segment Size [{2}]", strCurrentSnapshotURL, blobSizeInBytes, segmentSize);

                    if (blobSizeInBytes > 0)
                    {
                        // Read in the segment sizes now
                        long nStartOffset = 0;
                        // The parameter is appended with &, so the snapshot URL must already carry
                        // a query string, such as a SAS token.
                        string strSnapshotURLWithQueryString = string.Format("{0}&comp=pagelist", strCurrentSnapshotURL);

                        // The headers are built once per call. Only x-ms-range changes per
                        // segment, and the indexer below overwrites it.
                        var customHeaders = new Dictionary<string, string> { { "x-ms-version", "2019-04-04"} };
                        customHeaders.Add("x-ms-previous-snapshot-url", strPrevSnapshotURL);

                        do
                        {
                            // The last segment is cut down to what remains. A 10 MiB blob
                            // (10485760 bytes) with 4 MiB segments (4194304) gives
                            // bytes=0-4194303, bytes=4194304-8388607 and bytes=8388608-10485759;
                            // the end index is inclusive, hence the minus one.
                            long nBytesToRead = segmentSize;
                            //
                            // Do not read more than the remaining blob size
                            //
                            if (nStartOffset + nBytesToRead > blobSizeInBytes)
                            {
                                nBytesToRead = blobSizeInBytes - nStartOffset;
                            }
                            long nStartIndex = nStartOffset;

                            long nEndIndex = nStartOffset + nBytesToRead - 1;

                            string strRange = String.Format("bytes={0}-{1}", nStartIndex, nEndIndex);

                            AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "CBT In Segments Query Range : [{0}]", strRange);

                            customHeaders["x-ms-range"] = strRange;

                            string strXMLStringOutput = "";
                            string strPostContent = "";
                            string strOutputContent = "";
                            string outputFilePath = "";
                            bool appendToOutputFile = true;
                            bool downloadToFile = false;
                            bool returnResponseStream = false;

                            HttpStatusCode httpStatusCode = HttpStatusCode.OK;
                            bool bOperationExecuted = false;
                            int nAttemptCount = 0;
                            // Each segment gets up to five attempts with a 30-second sleep before
                            // every retry. A segment that keeps failing therefore blocks the
                            // thread for four sleeps, 120 seconds, plus request time before the
                            // method gives up.
                            int c_Retries = 5;
                            int c_RetryWaitTime = 30;
                            do
                            {
                                if (nAttemptCount > 0)
                                {
                                    // the api failed in the previous attempt for some reason
                                    // introduce a sleep between the retries.

                                    AzureLogger.debug("GetBlobPageRangesDiffInSegmentsForManagedDiskURIs, waiting for [{0}] seconds before retry.", c_RetryWaitTime);
                                    Thread.Sleep(c_RetryWaitTime * 1000);
                                }
                                nAttemptCount++;

                                // A false return from the call, a non-success HTTP status or an
                                // empty body all count as a failed attempt. continue inside a
                                // do-while jumps to the loop condition, so the attempt count still
                                // limits the retries.
                                if (true == m_compute.InvokeRESTAPI_V2(strSnapshotURLWithQueryString, "GET", strPostContent, customHeaders, ref strOutputContent, ref outputFilePath, ref httpStatusCode, appendToOutputFile, downloadToFile, returnResponseStream, 1, 10))
                                {
                                    if(false == AzureUtils.IsHTTPStatusCodeSuccess(httpStatusCode))
                                    { 
                                        AzureLogger.error("HTTP status code in response [{0}]", httpStatusCode.ToString());
                                        continue;
                                    }

                                    if (string.IsNullOrEmpty(strOutputContent))
                                    {
                                        AzureLogger.error("REST API response is empty");
                                        continue;
                                    }

                                    bOperationExecuted = true;
                                }              

                            } while (bOperationExecuted == false && nAttemptCount < c_Retries);
                            
                            // If every attempt failed, the whole diff fails. Ranges gathered from
                            // earlier segments remain in the out list, but the false return marks
                            // the result as incomplete.
                            if (bOperationExecuted == false)
                            {
                                string strErrorMsg = string.Format("Failed to invoke REST API for URL [{0}] after [{1}] attempts", strSnapshotURLWithQueryString, c_Retries);
                                m_lastErrorString = strErrorMsg;
                                AzureLogger.error("{0}", strErrorMsg);
                                return false;
                            }

                            // Parse the XML document
                            if (this.ProcessPageRangesFromXML(strOutputContent, ref blobPageRanges) == false)
                            {
                                AzureLogger.error("Failed to parse page ranges from ContentString XML");
                                return false;
                            }

                            // Advancing by nBytesToRead rather than segmentSize makes the loop end
                            // exactly at the blob size, even when the last segment is short.
                            nStartOffset += nBytesToRead; // unless we reached the end of the blob, the segment size should be a multiple of 4MB

                        } while (nStartOffset < blobSizeInBytes);
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetBlobPageRangesDiffInSegmentsForManagedDiskURIs Exception {0}", e.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends one range for each PageRange element that has both Start and End. Elements of
        /// any other name, such as ClearRange, are not collected. Start and End are inclusive byte
        /// offsets, so Start 0 and End 511 describe 512 bytes. Existing entries are kept, which
        /// lets the segment loop build up one list.
        /// </summary>
        bool ProcessPageRangesFromXML(string strOutput, ref List<SBlobPageRangeLib> blobPageRanges)
        {
            try
            {
                var doc = new XmlDocument();
                // Malformed XML throws here, as does a non-numeric Start or End in Int64.Parse
                // below. Both end in the catch, which records the message and returns false.
                doc.LoadXml(strOutput);

                XmlNodeList xmlNodeList = doc.GetElementsByTagName("PageRange");

                if (xmlNodeList != null)
                {
                    foreach (XmlNode pageRangeNode in xmlNodeList)
                    {
                        SBlobPageRangeLib rangeTuple = new SBlobPageRangeLib();
                        string startValue = "";
                        string endValue = "";

                        foreach( XmlNode node in pageRangeNode.ChildNodes )
                        {
                            if(node.Name == "Start")
                            {
                                startValue = node.InnerText;   
                            }
                            if(node.Name == "End")
                            {
                                endValue = node.InnerText;   
                            }
                        }
                        AzureLogger.debugLvl(AzureLoggerLevel.LOG_TRACE, "Range Start [{0}] - End [{1}]", startValue, endValue);

                        // A PageRange missing either child is skipped instead of failing the whole
                        // parse.
                        if (!string.IsNullOrEmpty(startValue) && !string.IsNullOrEmpty(endValue))
                        {
                            rangeTuple.start = Int64.Parse(startValue);
                            rangeTuple.end = Int64.Parse(endValue);

                            blobPageRanges.Add(rangeTuple);
                        }
                    }
                }
                else
                {
                    AzureLogger.error("ContentString [{0}] is not in the expected format", strOutput);
                    return false;
                }
            }
            catch(Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("ProcessPageRangesFromXML Exception {0}", e.ToString());

                return false;
            }
            return true;
        }

        /// <summary>
        /// resourceGroup is not used, because storage addresses the blob by account, container and
        /// name.
        /// </summary>
        public override bool DownloadBlobPageToFile(string resourceGroup, string storageAccountName, string containerName, string blobName, int page, string localFileName)
        {
            return m_storage.DownloadBlobPageToFile(storageAccountName, containerName, blobName, page, localFileName);
        }

        public override bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName, long offset, int sizeInBytes, string localFileName)
		{
            return m_storage.DownloadBlobPageToFile(storageAccountName, containerName, blobName, offset, sizeInBytes, localFileName);
		}

        /// <summary>
        /// The download overloads differ only in whether account and name, a snapshot, or a SAS URI
        /// selects the source. Each one copies storage's error on failure.
        /// </summary>
        public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, long page, long bufferSize, ref byte[] buffer)
        {
            AzureLogger.debugLow("Downloading page [{0}]", page);
            if (m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, page, bufferSize, ref buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

		public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot, long page, long bufferSize, ref byte[] buffer)
		{
            if (m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, snapshot, page, bufferSize, ref buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
		}

        /// <summary>
        /// The URI overload also logs the failing page and storage's message at debug level before
        /// returning false.
        /// </summary>
        public override bool DownloadBlobPageToBufferForURI(string strSASTokenURI, long page, long bufferSize, ref byte[] buffer)
        {
            AzureLogger.debugLow("Downloading page [{0}] of size [{1}] for URI [{2}]", page, bufferSize, strSASTokenURI);
            if (m_storage.DownloadBlobPageToBuffer(strSASTokenURI, page, bufferSize, ref buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download page [{0}], Error Message [{1}]", page, m_lastErrorString);
                return false;
            }
            return true;
        }

        public override bool UploadBlobPageFromBuffer(string storageAccountName, string containerName, string blobName, long page, byte[] buffer, bool bDirectUploadEnabled)
		{
            if (m_storage.UploadBlobPageFromBuffer(storageAccountName, containerName, blobName, page, buffer, bDirectUploadEnabled) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
		}

        public override bool UploadBlobPageFromBufferForOffset(string storageAccountName, string containerName, string blobName, long offset, byte[] buffer)
        {
            if (m_storage.UploadBlobPageFromBufferForOffset(storageAccountName, containerName, blobName, offset, buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool UploadBlobPageFromBufferForOffsetForURI(string SASUri, long offset, byte[] buffer)
        {
            if (m_storage.UploadBlobPageFromBufferForOffset(SASUri, offset, buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool DownloadPageBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            if (m_storage.DownloadPageBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// The container is created before the upload, so both steps must succeed for the call to
        /// return true.
        /// </summary>
        public override bool UploadPageBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            if (m_storage.CreateStorageAccountContainer(storageAccountName, containerName) == false)
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }

            if (m_storage.UploadPageBlobToStorageAccount(storageAccountName, containerName, blobName, localFileName) == false)
            {
                return false;
            }
            return true;
        }
        public override bool DownloadBlockBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            if (m_storage.DownloadBlockBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }
        public override bool UploadBlockBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName, string localFileName)
        {
            if (m_storage.CreateStorageAccountContainer(storageAccountName, containerName) == false)
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }

            if (m_storage.UploadBlockBlobToStorageAccount(storageAccountName,containerName,blobName,localFileName) == false)
            {
                return false;
            }
            return true;
        }

		//
		// Deployment management
		//
		public override bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bDeployAsManagedVM = false)
		{
			// The fourth argument to compute is fixed to false, and bDeployAsManagedVM is passed
			// through unchanged.
			if (m_compute.DeployVMFromOSDisk(ref vm, osDisk, bCreatePublicIP, false, bDeployAsManagedVM) == false)
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}
			return true;
		}

		//
		// Storage management
		//
		public override bool DeletePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName)
		{
			if(m_storage.DeleteBlob(storageAccountName,containerName,blobName) == false)
			{
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
			}
			return true;
		}
		/// <summary>
		/// Both DeleteBlobSnapshot overloads return storage's result directly and do not copy its
		/// error string.
		/// </summary>
		public override bool DeleteBlobSnapshot(string resourceGroup, string storageAccountName, string containerName, string blobName, string snapshot)
		{
			return m_storage.DeleteBlobSnapshot(storageAccountName, containerName, blobName, snapshot);
		}

        public override bool DeleteBlobSnapshot(string resourceGroup, string blobUri)
        {
            return m_storage.DeleteBlobSnapshot(blobUri);
        }


        //
        // helper API
        //
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string location)
		{
			return m_compute.GetAvailableVMSizesInLocation(location);
		}

        /// <summary>
        /// Here a resource group, not a location, scopes the list of sizes.
        /// </summary>
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInHost(string resourceGroup)
		{
			return m_compute.GetAvailableVMSizesInResourceGroup(resourceGroup);
		}

        public override SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
		{
            return m_compute.GetVMSizeInfoForSize(sizeName, location);
		}

        /// <summary>
        /// pageBlobSize is in bytes. ResizeDiskForReplication converts gigabytes to bytes before it
        /// calls the storage resize.
        /// </summary>
        public override bool ResizePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
            return m_storage.ResizePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        //
        // Create page blob
        //
        public override bool CreatePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, long pageBlobSize)
        {
			return m_storage.CreatePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        /// <summary>
        /// Both steps always run, so access is revoked even when closing the blob failed. If both
        /// fail, the compute error is the one left in m_lastErrorString because it is written last.
        /// True requires both to succeed.
        /// </summary>
        public override bool ClosePageBlobForURI(string managedDiskName, string resourceGroup, string SASUri)
        {
            bool response = m_storage.ClosePageBlobForURI(SASUri);
            if (response == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            bool response2 = m_compute.RevokeSAS(managedDiskName, resourceGroup, SASUri);
            if (response2 == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }

            return response && response2;
        }

        public override SDCInfoLib GetDCInfoForDC(string location, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetDCInfoForDC(location, nBasicPropFlags, nExPropFlags);
        }

        public override SHostInfoLib GetHostInfoForHost(string resourceGroup, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetHostInfoForHost(resourceGroup, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// The key backups compute returns alongside the configuration are discarded here.
        /// </summary>
        public override bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            string diskEncrKeyBkp, keyEncrKeyBkp;
            if (m_compute.GetVMConfigurationForVM(resourceGroup, vmName, out vmConfigurationJson, out diskEncrKeyBkp, out keyEncrKeyBkp) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure, string dekBkp, string kekBkp, bool bCleanupStagingBlobs, bool bConvertFullVM)
        {
            if (m_compute.RestoreVM(ref vm, osDisk, vmConfiguration, bCreatePublicIP, bIsInPlaceRestore, bRestoreAsManagedVM, bCleanupOnFailure, dekBkp, kekBkp, bCleanupStagingBlobs, bConvertFullVM) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool CleanupRestoreVM(ref SVMInfoLib vm, List<SDiskInfoLib> disks, bool bRestoreAsManagedVM)
        {
            if (m_compute.CleanupRestoreVM(ref vm, disks, bRestoreAsManagedVM) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool DoesBlobExist(string resourceGroup, string storageAccount, string container, string blobName)
        {
            return m_storage.CheckIfBlobExists(storageAccount, container, blobName);
        }

        //
        // Target management functions
        //
        public override bool DoesContainerExist(string resourceGroup, string storageAccount, string container)
        {
            return m_storage.DoesContainerExists(storageAccount, container);
        }

        public override bool CreateStorageContainer(string resourceGroup, string storageAccount, string container)
        {
            if (m_storage.CreateStorageAccountContainer(storageAccount, container) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs both the VM name and the resource group and looks the VM up by name. Managed VMs
        /// go to compute, which also gets the GUIDs to skip. For unmanaged VMs each disk's blob
        /// goes to storage with the expiry hours and the non-snap marker, stopping at the first
        /// failing disk; snapshotGUIDsToSkip plays no part there.
        /// </summary>
        public override bool DeleteExpiredSnapshots(string resourceGroup, string vmName, int nSnapshotExpiryInHours, List<string> snapshotGUIDsToSkip)
        {
            try
            {
                if (string.IsNullOrEmpty(vmName) || string.IsNullOrEmpty(resourceGroup))
                {
                    return false;
                }

                SVMInfoLib vmInfo = this.GetVMInfoForVM(vmName, "", resourceGroup, (ulong)EVMSearchFlags.VM_SEARCH_FLAG_INFO_NEEDED | (ulong)EVMSearchFlags.VM_SEARCH_FLAG_DISK_LIST_NEEDED, 0);

                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName) == true)
                {
                    AzureLogger.error("Failed to find VM [{0}] in resource group [{1}]", vmName, resourceGroup);
                    return false;
                }

                if (vmInfo.bManagedVM == true)
                {
                    if (m_compute.DeleteExpiredManagedDiskSnapshots(ref vmInfo, nSnapshotExpiryInHours, snapshotGUIDsToSkip) == false)
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                        return false;
                    }
                }
                else
                {
                    if (vmInfo.diskList != null)
                    {
                        foreach (SDiskInfoLib entry in vmInfo.diskList)
                        {
                            if (m_storage.DeleteExpiredSnapshots(entry.strMediaLink, nSnapshotExpiryInHours, "__GX_BACKUP__") == false)
                            {
                                m_lastErrorString = m_storage.GetLastErrorString();
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());

                return false;
            }
            return true;
        }

        public override List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            return m_compute.BrowseImages(parent);
        }

        public override List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            return m_compute.BrowseRegions(parent);
        }

        public override List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            return m_compute.BrowseStorageAccounts(parent);
        }

        public override List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            return m_compute.BrowseTags(parent);
        }

        /// <summary>
        /// Reverts each listed blob through storage, one at a time, using the non-snap marker and
        /// an empty last argument. The first failure stops the loop, leaving earlier blobs reverted
        /// and later ones untouched.
        /// </summary>
        public override bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList)
        {
            try
            {
                foreach (var diskInfo in inputDiskList)
                {
                    if (m_storage.RevertSnapshot(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName, "__GX_BACKUP__", "") == false)
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to revert snapshot on blob. Error - [{0}]", m_lastErrorString);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Managed VMs are counted by compute and unmanaged ones by GetUnmanagedVMSnapshotCount. A
        /// VM that cannot be found takes compute's last error string.
        /// </summary>
        public override bool GetVMSnapshotCount(string vmName, string vmID, string resourceGroup, out int snapshotCount)
        {
            snapshotCount = 0;
            var bSucceeded = false;
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVM(vmName, vmID, resourceGroup, (ulong)EVMSearchFlags.VM_SEARCH_FLAG_INFO_NEEDED | (ulong)EVMSearchFlags.VM_SEARCH_FLAG_DISK_LIST_NEEDED, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName) == true)
                {
                    AzureLogger.error("GetVMSnapshotCount Could not find VM [{0}][{1}]", vmName, vmID);

                    m_lastErrorString = m_compute.GetLastErrorString();
                    return false;
                }

                if (vmInfo.bManagedVM)
                {
                    bSucceeded = m_compute.GetManagedVMStreamingSnapshotCount(vmInfo, out snapshotCount);
                    if (!bSucceeded)
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                    }
                }
                else
                {
                    bSucceeded = GetUnmanagedVMSnapshotCount(vmInfo, out snapshotCount);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error("GetVMSnapshotCount", "Exception {0}", e.ToString());

                bSucceeded = false;
            }

            return bSucceeded;
        }

        /// <summary>
        /// The effective count is the smallest per-disk count of streaming snapshots, meaning those
        /// without the snap marker in their metadata: disks with 5, 3 and 4 give 3. The query
        /// filter pairs the non-snap key with an empty value rather than a GUID.
        /// </summary>
        public bool GetUnmanagedVMSnapshotCount(SVMInfoLib vmInfo, out int snapshotCount)
        {
            snapshotCount = 0;

            //
            // Find snapshot count for each of the disks, the one returning minimum count is the effective count
            //

            try
            {
                var metadataFilter = new Tuple<string, string>("__GX_BACKUP__", "");

                foreach (var diskInfo in vmInfo.diskList)
                {
                    var snapshots = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);

                    if (snapshots == null || snapshots.Count == 0)
                    {
                        AzureLogger.DebugLow("GetUnmanagedVMSnapshotCount", "Blob [{0}] doesn't have any snapshot", diskInfo.strName);
                        return true;
                    }
                    var snapshotCountForBlob = 0;
                    foreach (var snapshot in snapshots)
                    {
                        //
                        // Count only the streaming backups
                        //
                        if (!snapshot.metadata.ContainsKey("__GX_BACKUP__SNAP__"))
                        {
                            snapshotCountForBlob++;
                        }
                    }

                    //
                    // The snapshot count should never be zero
                    //
                    Debug.Assert(snapshotCountForBlob != 0);

                    // Zero doubles as "not yet set". That works because every counted disk is
                    // asserted to have at least one streaming snapshot, although Debug.Assert only
                    // runs in debug builds.
                    if (snapshotCount == 0)
                    {
                        snapshotCount = snapshotCountForBlob;
                    }
                    else
                    {
                        snapshotCount = Math.Min(snapshotCountForBlob, snapshotCount);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception {0}", e.ToString());
                m_lastErrorString = e.Message;

                return false;
            }

            AzureLogger.Debug("GetUnmanagedVMSnapshotCount", "Counted [{0}] streaming backup snapshots for unmanaged VM [{1}]", snapshotCount, vmInfo.strDisplayName);

            return true;
        }

        /// <summary>
        /// Returns the number of snapshots under the chosen marker. Zero covers no snapshots, a
        /// failed query and an exception alike, with any reason left in m_lastErrorString.
        /// </summary>
        public override int GetBlobSnapshotCount(string storageAccount, string container, string blobName, bool isSnapBackup)
        {
            var snapshotCount = 0;

            try
            {
                string pelvevelSnapID = "";
                if (isSnapBackup)
                {
                    pelvevelSnapID = "__GX_BACKUP__SNAP__";
                }
                else
                {
                    pelvevelSnapID = "__GX_BACKUP__";
                }
                var metadataFilter = new Tuple<string, string>(pelvevelSnapID, "");
                var snapshots = m_storage.GetBlobSnapshots(storageAccount, container, blobName, metadataFilter);

                if (snapshots == null || snapshots.Count == 0)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Blob [{0}] doesn't have any snapshot", blobName);
                    return 0;
                }

                snapshotCount = snapshots.Count;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());
            }

            return snapshotCount;
        }

        /// <summary>
        /// Storage receives the marker and snapshotId to pick which snapshot of sourceDiskUri the
        /// destination blob is made from. destinationUri stays empty unless that succeeds.
        /// </summary>
        public override bool CreateDiskFromSnapshot(string sourceDiskUri, string destStorageAccount, string container, string blobName, string snapshotId, out string destinationUri, bool isSnapBackup, bool isSASTokenURI = false)
        {
			string pelvevelSnapID = "";
			if(isSnapBackup)
			{
				pelvevelSnapID = "__GX_BACKUP__SNAP__";
			}
			else
			{
				pelvevelSnapID = "__GX_BACKUP__";
			}

            destinationUri = "";

            try
            {
                if (m_storage.CreateDiskFromSnapshot(sourceDiskUri, destStorageAccount, container, blobName, pelvevelSnapID, snapshotId, out destinationUri, isSASTokenURI) == false)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception {0}", e.ToString());
            }

            return false;
        }

        public override bool CreateManagedDiskFromSnapshot(string strSourceDiskID, string strSourceLocation, string strSnapshotGUID, string strManagedDiskName, string strResourceGroup, string strLocation, string strVMSize, string strDiskSku, string strVMConfigJSON, bool bSnapBackup, bool bOSDisk, bool bManagedDiskSnapshot, string strAvailabilityZones, out string strManagedDiskID)
        {
            strManagedDiskID = "";
            try
            {
                // The zone string is turned into a list by AzureUtils before compute sees it.
                if (m_compute.CreateManagedDiskFromSnapshot(strSourceDiskID, strSourceLocation, strSnapshotGUID, strManagedDiskName, strResourceGroup, strLocation, strVMSize, strDiskSku, strVMConfigJSON, bSnapBackup, bOSDisk, bManagedDiskSnapshot, AzureUtils.GetAvailabilityZoneListFromString(strAvailabilityZones), out strManagedDiskID) == false)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("CreateManagedDiskFromSnapshot Exception {0}", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// The arguments are passed by name so the optional values line up with compute's
        /// parameters. A null result means failure and brings compute's error with it.
        /// </summary>
        public override List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup = false, string resourceGroup = "", bool bValidateSnapshotGUID = true)
        {
            var snapshots = m_compute.GetManagedDiskSnapshots(diskInfo, strSnapshotGUID, bSnapBackup: bSnapBackup, resourceGroup:resourceGroup, bValidateSnapshotGUID:bValidateSnapshotGUID);
            if (snapshots == null)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }
            return snapshots;
        }
        /// <summary>
        /// An empty or null source disk ID is treated as failure.
        /// </summary>
        public override bool GetSourceDiskForSnapshot(string strSnapshotID, out string strSourceDiskID)
        {
            strSourceDiskID = m_compute.GetSourceDiskForSnapshot(strSnapshotID);
            if (string.IsNullOrEmpty(strSourceDiskID))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnap, out string strSnapshotID, string strResourceGroup = "")
        {
            strSnapshotID = "";
            if (m_compute.GetManagedDiskSnapshotIDForSnapshotGUID(strSourceDiskID, strSnapshotGUID, bSnap, ref strSnapshotID, strResourceGroup) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the page ranges of a managed snapshot through a SAS URI and revokes access on both
        /// outcomes, so the grant does not outlive the read.
        /// </summary>
        public override bool GetManagedDiskPageRanges(string strResourceGroup, string strDiskName, out List<SBlobPageRangeLib> blobPageRanges)
        {
            int nDuration = AzureUtils.GetSASTokenAccessDuration();

            string strSASTokenURI = "";
            GetSASTokenURI(strResourceGroup, strDiskName, out strSASTokenURI);

            string strPrevSASTokenURI = "";
            GetSASTokenURI(strResourceGroup, strDiskName, out strPrevSASTokenURI);

            if (m_storage.GetBlobPageRanges(strPrevSASTokenURI, out blobPageRanges, true, 0L) == false)
            {
                RevokeSASToken(strResourceGroup, strDiskName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            RevokeSASToken(strResourceGroup, strDiskName);
            return true;
        }

        /// <summary>
        /// Follows the same pattern for one page: it reads through a SAS URI, then revokes access
        /// whether or not the download worked.
        /// </summary>
        public override bool DownloadManagedDiskPageToFile(string strResourceGroup, string strDiskName, int page, string localFileName)
        {
            string strSASTokenURI = "";
            GetSASTokenURI(strResourceGroup, strDiskName, out strSASTokenURI);

            if (m_storage.DownloadBlobPageToFile(strSASTokenURI, page, localFileName, true) == false)
            {
                RevokeSASToken(strResourceGroup, strDiskName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            RevokeSASToken(strResourceGroup, strDiskName);
            return true;
        }

        /// <summary>
        /// Always returns true. Callers treat a size of 0 as failure, as
        /// GetBlobPageRangesDiffAllForManagedDiskURIs does.
        /// </summary>
        public override bool GetBlobSizeInBytes(string strURI, ref long blobSizeInBytes)
        {
            blobSizeInBytes = m_storage.GetBlobSizeInBytes(strURI);
            return true;
        }

        /// <summary>
        /// Asks compute for a SAS URI on a managed snapshot, not a managed disk, valid for the
        /// duration AzureUtils provides. On failure the out value stays empty.
        /// </summary>
        public override bool GetSASTokenURI(string strResourceGroup, string strManagedDiskName, out string strSASTokenURI)
        {
            int nDuration = AzureUtils.GetSASTokenAccessDuration();

            strSASTokenURI = "";
            if (!m_compute.GetSASTokenURI(strResourceGroup, strManagedDiskName, nDuration, ref strSASTokenURI, EResourceType.ManagedSnapshots))
            {
                AzureLogger.debugLow("Failed to get a new SAS token URI for Snapshot [{0}] in Resource Group [{1}]", strManagedDiskName, strResourceGroup);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Revokes access granted by GetSASTokenURI. A failure here copies compute's error and can
        /// replace an earlier message.
        /// </summary>
        public override bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            if (m_compute.RevokeSASToken(strResourceGroup, strSnapshotName) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Always returns true and passes on whatever the connection returns, including null or an
        /// empty string.
        /// </summary>
        public override bool GetStorageAccessToken(out string strStorageAccessToken)
        {
            strStorageAccessToken = m_connection.GetStorageAccessToken();

            return true;
        }

        /// <summary>
        /// A missing location is filled from the resource group's location before creation. The
        /// caller's network object is updated by ref, including that location.
        /// </summary>
        public override bool CreateVirtualNetwork(ref SNetworkInfoLib network)
        {
            try
            {
                if (string.IsNullOrEmpty(network.location) && !string.IsNullOrEmpty(network.resourceGroup))
                {
                    SHostInfoLib resourceInfo = m_resource.GetResourceGroupInfo(network.resourceGroup);
                    if (resourceInfo != null)
                    {
                        network.location = resourceInfo.strLocation;
                    }
                }

                if (m_network.CreateVirtualNetwork(ref network) == false)
                {
                    m_lastErrorString = m_network.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());
                return false;
            }

            return true;
        }

        public override bool DeleteVirtualNetwork(SNetworkInfoLib network)
        {
            try
            {
                if (m_network.DeleteVirtualNetwork(ref network) == false)
                {
                    m_lastErrorString = m_network.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());
                return false;
            }

            return true;
        }

        public override bool CreateBackupBlobFromSnapshot(string sourceDiskUri, string storageAccount, string container, string blobName, out string destinationUri)
        {
            destinationUri = "";

            try
            {
                if (m_storage.CreateBackupBlobFromSnapshot(sourceDiskUri, storageAccount, container, blobName, out destinationUri) == false)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception {0}", e.ToString());
                return false;
            }

            return true;
        }

        public override void CleanupStagingBlobs(string uri)
        {
            m_storage.CleanupStagingBlobs(uri);
        }

        public override bool DownloadBlockBlobToString(string storageAccountName, string containerName, string blobName, out string buffer)
        {
            if (m_storage.DownloadBlockBlobToString(storageAccountName, containerName, blobName, out buffer) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);
                return false;
            }
            return true;
        }

        public override bool UploadBlockBlobFromBuffer(string storageAccountName, string containerName, String blobName, byte[] buffer, int startIndex, int length)
        {
            if (m_storage.UploadBlockBlobFromBuffer(storageAccountName, containerName, blobName, buffer, startIndex, length) == false)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to upload blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);
                return false;
            }
            return true;
        }

        public override bool DelayVMDeployment(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, string dekBkp, string kekBkp)
        {
            if (m_compute.DelayVMDeployment(ref vm, osDisk, vmConfiguration, bCreatePublicIP, bIsInPlaceRestore, bRestoreAsManagedVM, dekBkp, kekBkp) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// A size of 0 copies storage's error and is logged. The size is returned either way.
        /// </summary>
        public override long GetBlockBlobSize(string storageAccountName, string containerName, string blobName)
        {
            long blobSize = m_storage.GetBlockBlobSize(storageAccountName, containerName, blobName);
            if (blobSize == 0)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to get blob size for blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);
            }

            return blobSize;
        }

        public override bool DeployVMFromConfig(string vmConfiguration, ref SVMInfoLib vm, bool bCleanupStagingBlobs = false)
        {
            if (m_compute.DeployVMFromConfig(vmConfiguration, ref vm, bCleanupStagingBlobs) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans storage accounts whose location equals regionName exactly, with case counting. In
        /// each account's vhds container it deletes the blobs storage marks as disposable for
        /// expiredTime, snapshots first and then the blob. Failures do not stop the scan; they set
        /// a flag that makes the result false with storage's last message.
        /// </summary>
        public override bool DeleteExpiredDisks(string regionName, DateTime expiredTime)
        {
            // An empty resource group leaves the region empty for the account listing. A null
            // result means the listing itself failed.
            List<SStorageAccountInfoLib> storageAccountInfoList = GetStorageAccountInfoList("", 0, 0);
            bool bBlobDeletionFailed = false;
            if (storageAccountInfoList == null)
            {
                return false;
            }

            foreach (var storageAccountInfo in storageAccountInfoList)
            {
                if (storageAccountInfo.strLocation != regionName)
                    continue;

                var blobLists = GetBlobsOnStorageAccount(storageAccountInfo.strResourceGroup, storageAccountInfo.strName, "vhds", "");
                if (blobLists == null)
                {
                    bBlobDeletionFailed = true;
                    continue;
                }

                foreach (var blob in blobLists)
                {
                    if (m_storage.IsBlobDisposable(storageAccountInfo.strName, "vhds", blob.name, expiredTime))
                    {
                        // Snapshots are removed first because Azure will not delete a blob that
                        // still has snapshots unless they go with it. A snapshot failure skips
                        // that blob's delete.
                        if(!m_storage.DeleteAllSnapshotsForBlob(blob))
                        {
                            bBlobDeletionFailed = true;
                        }
                        else if (!m_storage.DeleteBlob(storageAccountInfo.strName, "vhds", blob.name))
                        {
                            bBlobDeletionFailed = true;
                        }                        
                    }
                }
            }

            if (bBlobDeletionFailed)
            {
                AzureLogger.error("Atleast one or more eligible blobs failed to delete - {0}", m_storage.m_lastErrorString);
                m_lastErrorString = string.Format("Atleast one or more eligible blobs failed to delete - {0}", m_storage.m_lastErrorString);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A result of 1 counts as success, and any other value copies the database helper's error.
        /// The error string is cleared first, so a success leaves it empty.
        /// </summary>
        public override int RefreshDBInstanceInfoList (ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dbInstanceFilter)
        {
            m_lastErrorString = "";
            int result = m_database.RefreshDBInstanceInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue, dbInstanceFilter);
            if(result != 1)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }
            return result;
        }

        public override List<SDBInstanceInfoLib> GetDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            m_lastErrorString = "";
            return m_database.GetDBInstanceInfoList(nBasicPropFlags, nExPropFlags);
        }

        public override bool CleanupStagingResources(string vmName, string resourceGroup)
        {
            // The empty ID forces a lookup by name within resourceGroup.
            SVMInfoLib vmInfo = this.GetVMInfoForVM(vmName, "", resourceGroup, (ulong)EVMSearchFlags.VM_SEARCH_FLAG_INFO_NEEDED | (ulong)EVMSearchFlags.VM_SEARCH_FLAG_DISK_LIST_NEEDED, 0);

            //
            // Ignore unmanaged VM's & VM's that are not found
            //
            if (vmInfo != null && vmInfo.bManagedVM)
            {
                if (!m_compute.CleanupStagingResources(resourceGroup, ref vmInfo))
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works on a best-effort basis: each blob in the list that exists is deleted, missing ones
        /// are skipped, and a failed delete is only logged. No error reaches the caller, and vm is
        /// taken by ref but not used.
        /// </summary>
        void _CleanupStagingBlobs(ref SVMInfoLib vm, List<SDiskInfoLib> diskList)
        {
            AzureLogger.debug("Cleaning up staging Blobs ...");


            foreach (SDiskInfoLib diskInfo in diskList)
            {
                if (m_storage.CheckIfBlobExists(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName))
                {
                    AzureLogger.debugLow("Cleaning up staging blob [{0}] in Storage Account [{1}][{2}]", diskInfo.strName, diskInfo.strStorageAccount, diskInfo.strContainer);
                    if (m_storage.DeleteBlob(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName) == false)
                    {
                        AzureLogger.error("Failed to cleanup staging blob [{0}] in Storage Account [{1}][{2}]", diskInfo.strName, diskInfo.strStorageAccount, diskInfo.strContainer);
                    }
                    else
                    {
                        AzureLogger.debug("Successfully cleaned up staging blob [{0}] in Storage Account [{1}][{2}]", diskInfo.strName, diskInfo.strStorageAccount, diskInfo.strContainer);
                    }
                }
            }
        }

		/// <summary>
		/// Resolves the blob's media link first, since compute is given the link rather than
		/// account, container and name. An empty link stops the call before compute is reached.
		/// </summary>
		public override bool DeleteDisksOriginatingFromBlob(string resourceGroup, string storageAccount, string container, string blobName)
		{
			//
			// Get the media link
			//
			string strBlobMediaLink = m_storage.GetBlobMediaLinkUri(storageAccount, container, blobName);
			if (strBlobMediaLink == string.Empty)
			{
				AzureLogger.error("Failed to get blob media link - {0}", m_storage.m_lastErrorString);
				m_lastErrorString = m_storage.GetLastErrorString();
				return false;
			}

			if (!m_compute.DeleteDisksOriginatingFromBlob(resourceGroup, strBlobMediaLink))
			{
				m_lastErrorString = m_compute.GetLastErrorString();
				return false;
			}

			return true;

		}

		/// <summary>
		/// Managed disks read their tags through compute, and other disks read blob metadata
		/// through storage. On failure the error comes from whichever helper matches the disk's
		/// type.
		/// </summary>
		public override bool GetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, ref List<SInventoryInfoLib> tags)
		{
			if (disk.isManagedDisk && m_compute.GetManagedDiskTags(resourceGroup, disk.strName, out tags))
			{
				return true;
			}
			else if (!disk.isManagedDisk && m_storage.GetBlobMetadata(disk.strStorageAccount, disk.strContainer, disk.strName, out tags))
			{
				return true;
			}
			else
			{
				AzureLogger.error("Failed to get tag information for disk [{0}]", disk.strName);
				m_lastErrorString = disk.isManagedDisk ? m_compute.GetLastErrorString() : m_storage.GetLastErrorString();
				return false;
			}
		}

		/// <summary>
		/// Mirrors GetDiskTagInfo for writing, with the same choice of helper and the same error
		/// source.
		/// </summary>
		public override bool SetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, List<SInventoryInfoLib> tags)
		{
			if (disk.isManagedDisk && m_compute.SetManagedDiskTags(resourceGroup, disk.strName, tags))
			{
				return true;
			}
			else if (!disk.isManagedDisk && m_storage.SetBlobMetadata(disk.strStorageAccount, disk.strContainer, disk.strName, tags))
			{
				return true;
			}
			else
			{
				AzureLogger.error("Failed to set tag information for disk [{0}]", disk.strName);
				m_lastErrorString = disk.isManagedDisk ? m_compute.GetLastErrorString() : m_storage.GetLastErrorString();

				return false;
			}
		}
		
        /// <summary>
        /// Runs three steps in order: create the empty managed disk, grant write access to get
        /// sasToken, then prepare the page blob behind that token. The later steps use
        /// createdDiskName as compute sets it. If the grant or blob step fails, the new disk is
        /// deleted; if creation fails, there is nothing to delete.
        /// </summary>
        public override bool CreateDirectUploadManagedDisk(string managedDiskName, string resoureGroup, string region, long blobSize, bool isOSDisk, string vmSize, string firmware, ref string sasToken, ref string strManagedDiskID, ref string createdDiskName)
        {
            bool bCreated = m_compute.CreateManagedDisk(managedDiskName, blobSize, region, resoureGroup, isOSDisk, vmSize, firmware, ref strManagedDiskID, ref createdDiskName);
            bool bSucceeded = false;
            if (!bCreated)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }
            else
            {
                bSucceeded = m_compute.GrantWriteAccessToManagedDisk(createdDiskName, resoureGroup, AzureUtils.GetSASTokenAccessDuration(), ref sasToken);

                if(!bSucceeded)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }
                else
                {
                    bSucceeded = m_storage.CreateDirectUploadManagedPageBlob(sasToken);
                    if (!bSucceeded)
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                    }
                }

                if (!bSucceeded)
                {
                    // Wait blocks until the delete finishes, so the failure is returned only after
                    // the rollback. The delete's own result is not checked.
                    m_compute.DeleteManagedDisk(resoureGroup, createdDiskName).Wait();
                }
            }
            return bSucceeded;
        }

        /// <summary>
        /// Copies a managed disk into a staging blob through a read SAS URI, then deletes the
        /// managed disk. The delete runs only after the copy succeeded, so a failed copy leaves the
        /// source disk in place.
        /// </summary>
        public override bool ConvertManagedDiskToStagingBlob(string resourceGroup, string storageAccount, string container, string blobName, SDiskInfoLib managedDisk)
        {
            AzureLogger.debug("Creating a staging blob [{0}] from Managed Disk [{1}. Resource Group [{2}]", blobName, managedDisk.strName, resourceGroup);

            string sourceUri = "";
            int nDuration = AzureUtils.GetSASTokenAccessDuration();

            // Access is requested on the managed disk itself, unlike GetSASTokenURI, which targets
            // snapshots.
            if (!m_compute.GetSASTokenURI(resourceGroup, managedDisk.strName, nDuration, ref sourceUri, EResourceType.ManagedDisk))
            {
                AzureLogger.error("Failed to get Read access SAS token for Managed Disk [{0}]", managedDisk.strName);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            string destinationUri;
            long phySize;

            if (m_storage.CreateBlobFromBlobOrSnapshot(sourceUri, storageAccount, container, blobName, out destinationUri, out phySize, true) == false)
            {
                AzureLogger.error("Failed to create staging blob for Managed Disk [{0}]", managedDisk.strName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            AzureLogger.debug("Successfully created staging blob [{0}] in storage account [{1}] from Managed Disk [{2}]", blobName, storageAccount, managedDisk.strName);

            if (!m_compute.DeleteManagedDisk(resourceGroup, managedDisk.strName).Result)
            {
                AzureLogger.error("Failed to delete Managed Disk [{0}]", managedDisk.strName);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the page blob size to diskSizeInGB. Managed disks are reached through a source URI
        /// from compute and unmanaged ones through their media link. In both cases the URI is
        /// parsed into account, container and name for the resize.
        /// </summary>
        public override bool ResizeDiskForReplication(SDiskInfoLib disk, string resourceGroup)
        {
            string sasUrl = "";
            if (disk.isManagedDisk)
            {
                if (!m_compute.GetSourceUriForManagedDisk(resourceGroup, disk.strName, out sasUrl))
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                    return false;
                }
            }
            else
            {
                sasUrl = disk.strMediaLink;
            }
            string storageAccount, container, blobName, blobUri;

            m_storage.ParseMediaLink(sasUrl, out storageAccount, out container, out blobName, out blobUri);

            if (!m_storage.CheckIfBlobExists(sasUrl))
            {
                AzureLogger.error("ResizeDiskForReplication: Blob [{0}] doesn't exist", blobName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            // The cast to long before multiplying keeps the arithmetic in 64 bits: 128 GB becomes
            // 128 × 1024³ = 137438953472 bytes, which would overflow a 32-bit int.
            if (!m_storage.ResizePageBlob(storageAccount, container, blobName, (long)disk.diskSizeInGB * 1024L * 1024L * 1024L))
            {
                AzureLogger.error("ResizeDiskForReplication: Failed to resize blob [{0}] to [{1}] GB", sasUrl, disk.diskSizeInGB);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overlays the clone target onto a deserialized source configuration: an optional new
        /// size, managed restore always on, and each disk's media link and snapshot ID taken from
        /// the disk at the same index in vmInfo. Network settings come from the card at the same
        /// index. A config list shorter than the one in vmInfo throws and ends in the catch.
        /// </summary>
        bool _InitCloneDeploymentParams(SVMInfoLib vmInfo, ref SVirtualMachineConfiguration vmConfiguration)
        {
            try
            {
                if (vmConfiguration != null && vmConfiguration.virtualMachine != null)
                {
                    //
                    // VM Size
                    //
                    if (!string.IsNullOrEmpty(vmInfo.strSize))
                    {
                        vmConfiguration.virtualMachine.strSize = vmInfo.strSize;
                    }

                    vmConfiguration.bRestoreAsManagedVM = true;

                    //
                    // Update the disk media link
                    //
                    if (vmInfo.diskList.Count > 0 && vmConfiguration.virtualMachine.diskList != null && vmConfiguration.virtualMachine.diskList.Count > 0)
                    {
                        for (int i = 0; i < vmInfo.diskList.Count; i++)
                        {
                            var diskInfo = vmInfo.diskList[i];
                            // The link is rebuilt as https, the storage account as host prefix,
                            // the blob endpoint suffix for the connection's region, the container,
                            // and the blob name held in strMediaLink of vmInfo.
                            string endPointSuffix = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
                            vmConfiguration.virtualMachine.diskList[i].strMediaLink = string.Format("https://{0}.{1}/{2}/{3}", diskInfo.strStorageAccount, endPointSuffix, diskInfo.strContainer, diskInfo.strMediaLink);
                            vmConfiguration.virtualMachine.diskList[i].snapshotId = diskInfo.snapshotId;
                        }
                    }

                    //
                    // Network Info
                    //
                    if (vmInfo.networkCards.Count > 0 && vmConfiguration.virtualMachine.networkCards != null && vmConfiguration.virtualMachine.networkCards.Count > 0)
                    {
                        for (int i = 0; i < vmInfo.networkCards.Count; i++)
                        {
                            var netInfo = vmInfo.networkCards[i];

                            // A card is changed only when both network name and subnet are given,
                            // and it is then marked connected.
                            if (!string.IsNullOrEmpty(netInfo.networkName) && !string.IsNullOrEmpty(netInfo.subnet))
                            {
                                vmConfiguration.virtualMachine.networkCards[i].networkName = netInfo.networkName;
                                vmConfiguration.virtualMachine.networkCards[i].subnet = netInfo.subnet;
                                vmConfiguration.virtualMachine.networkCards[i].connected = true;

                                AzureLogger.debug("Network name [{0}], subnet [{1}] will be applied for Clone VM", netInfo.networkName, netInfo.subnet);
                            }
                        }
                    }
                }
                else
                {
                    m_lastErrorString = string.Format("vmConfiguration is null ");
                    AzureLogger.error("_InitCloneDeploymentParams Error {0}", m_lastErrorString);

                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("_InitCloneDeploymentParams Exception {0}", e.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Deserializes the source configuration, overlays the clone settings from vm, keeps the
        /// clone's name and gives the OS disk a fresh name. It then deploys and finally replaces vm
        /// with the deployed VM's info, looked up by name in the configuration's resource group.
        /// </summary>
        public override bool CloneVMFromConfig(string vmConfiguration, ref SVMInfoLib vm)
        {
            try
            {
                var oConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<SVirtualMachineConfiguration>(vmConfiguration);
                if(oConfiguration != null && oConfiguration.virtualMachine != null)
                {
                    string strResourceGroup = "";

                    //
                    // Reconstruct the deployment configuration from the souce VM
                    //
                    string strCloneVMName = vm.strName;

                    // This sets the media links of the disks using the disks of the source VM
                    // User preferences like clone VM size & network settings override respective settings of source VM
                    if (!this._InitCloneDeploymentParams(vm, ref oConfiguration))
                    {
                        m_lastErrorString = string.Format("Init clone deploy params failed for VM [{0}]", vm.strName);
                        AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);

                        return false;
                    }

                    // From here on vm is the configuration's VM, so the clone name saved above is
                    // written back into it.
                    vm = oConfiguration.virtualMachine;
                    strResourceGroup = vm.strHostedService;

                    // The source must have an OS disk. Its name is then replaced rather than
                    // reused.
                    if (string.IsNullOrEmpty(oConfiguration.osDisk))
                    {
                        AzureLogger.error("No OS Disk found");
                        m_lastErrorString = "No OS Disk found";
                        return false;
                    }
                    vm.strName = strCloneVMName;
                    DateTime localNow = DateTime.Now;
                    // The new OS disk name is the clone name, a hyphen, the local time as
                    // yyyyMMdd-HHmmss, and .vhd. Repeated clones with the same name get distinct
                    // disk names unless they start within the same second.
                    oConfiguration.osDisk = string.Format("{0}-{1}.vhd", strCloneVMName, localNow.ToString("yyyyMMdd-HHmmss"));
                    oConfiguration.virtualMachine = vm;

                    string updatedVMConfiguration = Newtonsoft.Json.JsonConvert.SerializeObject(oConfiguration);

                    AzureLogger.debug("Deploy VM from config [{0}]", updatedVMConfiguration);

                    if (this.DeployVMFromConfig(updatedVMConfiguration, ref vm) == false)
                    {
                        m_lastErrorString = string.Format("DeployVMFromConfig failed for VM [{0}]", vm.strName);
                        AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);
                        return false;
                    }
                    AzureLogger.debug("Clone VM [{0}] success", vm.strName);
                    vm = m_compute.GetVMInfoForVM(vm.strName, strResourceGroup, 0, 0);
                }
                else
                {
                    m_lastErrorString = string.Format("Failed to DeserializeObject [{0}]", oConfiguration);
                    AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("CloneVMFromConfig Exception {0}", e.ToString());

                return false;
            }
			return true;
		}
        public override bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            return m_storage.GetBlobInfo(storageAccount, container, blobName, ref blobRef);
        }

        /// <summary>
        /// The error string is cleared first, so a success leaves it empty.
        /// </summary>
        public override bool CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost)
        {
            m_lastErrorString = "";
            bool result = m_database.CreateDBServer(req, out dbServerHost);
            if (!result)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }
            return result;
        }

        public override bool CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            m_lastErrorString = "";
            bool result = m_database.CreateDBServerFirewallRule(req);
            if (!result)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }
            return result;
        }

        public override bool IsCrossSubscriptionRestore(string vmConfig)
        {
            if (m_compute.IsCrossSubscriptionRestore(vmConfig) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool RunScript(string resourceGroupName, string vmName, string vmGuid, string script, string parameters)
        {
            if(m_compute.RunScriptInGuest(resourceGroupName,vmName,vmGuid,script,parameters) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        public override bool GetLocationFilteredImages(string location, string filterImageName, string osType, ref List<SVMInfoLib> images)
        {
            if (m_compute.GetFilteredImages(location, filterImageName, osType,ref images) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// snapshotInfo starts as null and is filled only by compute.
        /// </summary>
        public override bool GetDiskSnapshotWithGUID(string strSourceDiskID, string strSnapshotGUID, out SDiskInfoLib snapshotInfo)
        {
            snapshotInfo = null;

            if (m_compute.GetDiskSnapshotWithGUID(strSourceDiskID, strSnapshotGUID, out snapshotInfo) == false)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the static snapshot cache expiry on AzureResourceCompute to 10 minutes. That value
        /// is shared by every instance and stays after this call. It then runs the VM-based delete
        /// in _DeleteVMSnapshot, never the metadata path.
        /// </summary>
        public override bool CleanupVMSnapshot(string vmName, string vmID, string snapshotId, bool isSnapBackup)
        {
            if (AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes != 10)
            {
                AzureLogger.debug("Adjusting snapshot cache duration to [{0}] minutes", 10);
                AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes = 10;
            }

            return this._DeleteVMSnapshot(vmName, vmID, snapshotId, isSnapBackup);
        }

        /// <summary>
        /// vmName and vmID play no part. The answer comes from QueryInstanceMetadata with only the
        /// property flags.
        /// </summary>
        public override SVMInfoLib GetLocalVMInfo(string vmName, string vmID, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.QueryInstanceMetadata(nBasicPropFlags, nExPropFlags);
        }
    }
}
