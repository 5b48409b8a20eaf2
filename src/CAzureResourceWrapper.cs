/*
 * Exposes cloud VM, disk, snapshot, restore point, blob and database operations to a backup layer
 * by forwarding them to Azure Resource Manager helpers. On failure, most methods copy the helper's
 * last error string, and sometimes its code, into this object's error fields. Connect builds one
 * connection and stacks helpers on it: resource first, then storage and network, then compute from
 * those three, then database from compute. Every other call depends on those fields, so Connect
 * must succeed first, and Dispose tears them down in reverse order. Snapshot creation and
 * deletion, SAS-based page-range reads, and clone and restore flows add their own orchestration
 * here, often running in parallel over a VM's disks with shared counters and locks. Registry
 * values read in the constructor, in Connect and in the page-blob helper getter control canonical
 * snapshot set IDs, VM tag copying and change-tracking segment sizes.
 */
#pragma warning disable 1591
#define CODE_ANALYSIS

using AzureSDKWrapper.AzureCommon;
using Hyak.Common;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
 

namespace AzureSDKWrapper
{
    /// <summary>
    /// Holds one set of helper objects per instance, all sharing the single connection created by
    /// SetWebProxy or Connect. The helper fields are rebuilt on every successful Connect, except
    /// the lazily built page-blob helper, which is kept once created.
    /// </summary>
    public class CAzureResourceWrapper : CAzureWrapper
    {
        /// <summary>
        /// Created by SetWebProxy or Connect, whichever runs first, and reused afterwards, so a
        /// proxy set beforehand is still in place when Connect authenticates. Every helper below is
        /// constructed on top of it, and Dispose releases it last.
        /// </summary>
        private AzureResourceConnection m_connection;

        /// <summary>
        /// Compute helper that most VM, managed disk, managed snapshot, SAS token and restore point
        /// calls go through. Connect builds it only after the storage, network and resource helpers
        /// exist, because its constructor takes all three.
        /// </summary>
        internal AzureResourceCompute m_compute;  // may need to be public?
        /// <summary>
        /// Storage helper for storage accounts, blob containers, page and block blobs, and blob
        /// snapshots. It is built from the connection and the resource helper, and unmanaged disk
        /// snapshots, page reads and uploads all pass through it.
        /// </summary>
        private AzureStorage<AzureResourceConnection, AzureResourceManagement> m_storage;
        /// <summary>
        /// Resource-group and key-vault helper. It is the first helper built after the connection,
        /// because the storage, network, compute and database helpers all take it.
        /// </summary>
        internal AzureResourceManagement m_resource;
        /// <summary>
        /// Network helper used for virtual networks, public IP and application security group
        /// listings, and as a source of warnings after restores.
        /// </summary>
        internal AzureResourceNetwork m_network;
        /// <summary>
        /// Database helper, built last in Connect because it needs the compute helper. It serves
        /// the DB instance listing and DB server creation methods.
        /// </summary>
        private AzureResourceDatabase m_database;

        /// <summary>
        /// Read from the registry on each Connect. When true, snapshot and restore point creation
        /// fetches the VM's tags through GetVMTags, filtered by m_vmTagsToCopy, and attaches them
        /// to the snapshots.
        /// </summary>
        private bool m_bAzureCopyVMTagsToSnapshot = false;
        /// <summary>
        /// Tag names split from the comma-separated registry value. This is read only when tag
        /// copying is on and the value is non-empty, so it can stay null and is then passed to
        /// GetVMTags as null.
        /// </summary>
        private List<string> m_vmTagsToCopy = null;

        /// <summary>
        /// Controls whether a set of managed-disk snapshots is reported under a canonical snapshot
        /// set ID derived from the snapshot list, rather than the bare set GUID. The constructor
        /// turns it on by default before reading the registry.
        /// </summary>
        protected bool m_bAzureEnableCanonicalSnapshotSets;

        /// <summary>
        /// Makes Dispose run its teardown once, even when an explicit Dispose and the finalizer
        /// both reach it.
        /// </summary>
        private bool m_bHasBeenDisposed = false;

        /// <summary>
        /// Backing field for BlobCommon, which stays null until first use. SignalTimeToQuit checks
        /// this field directly, so a stop request never builds a helper just to stop it.
        /// </summary>
        private AzureCommon.AzurePageBlobCommon _blobCommon;

        /// <summary>
        /// Builds the page-blob helper on first access from the compute, connection and storage
        /// objects present at that moment, so Connect must have succeeded before any caller touches
        /// it. The same instance is then returned for the lifetime of this object, even if Connect
        /// rebuilds the other helpers later. GetPageRangesForManagedSnapshot and
        /// GetBlobPageRangesDiffForManagedDiskURIs use it for SAS-based page-range queries.
        /// </summary>
        internal AzureCommon.AzurePageBlobCommon BlobCommon
        {
            get
            {
                if (this._blobCommon == null)
                {
                    this._blobCommon = new AzureCommon.AzurePageBlobCommon(
                        this.m_compute, 
                        this.m_connection, 
                        this.m_storage,
                        this.AzureLogger);

                    // The registry overrides are optional tuning. An exception while reading them
                    // is logged, and the helper is still cached and returned with whatever sizes
                    // it had at that point.
                    try
                    {
                        // Starts at 0, so a missing value leaves the check below false and the
                        // helper keeps its own default segment size.
                        int nCBTSegmentSizeInMB = 0;
                        TalleVik.getRegistryValue("nAzureCBTSegmentSizeInMB", ref nCBTSegmentSizeInMB);

                        // Only positive values override. For example, a registry value of 64 sets
                        // the change-tracking segment size to 64 MB, while 0 or a negative value
                        // leaves the helper's default untouched.
                        if(nCBTSegmentSizeInMB > 0)
                        {
                            AzureLogger.Debug("AzureResourceWrapperBlobCommonGetter",
                                "Registry key [{0}] is set. Setting the CBT segment size to [{1}] MB",
                                "nAzureCBTSegmentSizeInMB", nCBTSegmentSizeInMB);
 
                            this._blobCommon.CBTSegmentSizeInMB = nCBTSegmentSizeInMB;
                        }

                        // Second, independent override that caps the segment size used when
                        // reading page ranges. It also starts at 0 so that absence means no
                        // change.
                        int nMaxCBTSegmentSizeInMB = 0;
                        TalleVik.getRegistryValue("nAzureMaxCBTSegmentSizeInMB", ref nMaxCBTSegmentSizeInMB);

                        // Same positive-only rule. A value of 256 limits page-range requests to
                        // 256 MB segments, and this holds whether or not the first override was
                        // set.
                        if (nMaxCBTSegmentSizeInMB > 0)
                        {
                            AzureLogger.Debug("AzureResourceWrapperBlobCommonGetter",
                                "Registry key [{0}] is set. Setting the max CBT segment size to [{1}] MB",
                                "nAzureMaxCBTSegmentSizeInMB", nMaxCBTSegmentSizeInMB);

                            this._blobCommon.MaxGetBlobPageRangeSegmentSizeMB = nMaxCBTSegmentSizeInMB;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error("AzureResourceWrapperBlobCommonGetter",
                            "Exception - [{0}]", ex.ToString());
                    }
                }

                return this._blobCommon;
            }
        }

        /// <summary>
        /// Runs once per process, before the first instance is created or any static member is
        /// used, so the resolver context is registered before any helper type is loaded through
        /// this class.
        /// </summary>
        static CAzureResourceWrapper()
        {
            AzureAssemblyResolver.AddResolverContext("Azure", null);
        }

        /// <summary>
        /// Only sets the canonical snapshot set flag: true by default, then overridable by the
        /// registry value of the same name. The resulting setting is logged so the chosen ID scheme
        /// can be traced in the logs.
        /// </summary>
        public CAzureResourceWrapper() : base()
        {
            m_bAzureEnableCanonicalSnapshotSets = true; // Default to true. Use CanonicalSnapshotSet GUIDs by default

            // The registry read runs after the default assignment, so the stored value, when
            // present, wins over the default of true.
            TalleVik.getRegistryValue("bAzureEnableCanonicalSnapshotSets", ref m_bAzureEnableCanonicalSnapshotSets);
            this.AzureLogger.Debug("CAzureResourceWrapper", "Use CanonicalSnapshotSet ID generation = [{0}]",
                                    m_bAzureEnableCanonicalSnapshotSets);
        }

        /// <summary>
        /// Reached only when the object was never disposed with disposing true, because that path
        /// suppresses finalization. It passes false, so the teardown runs without calling
        /// GC.SuppressFinalize again.
        /// </summary>
        ~CAzureResourceWrapper()
        {
            AzureLogger?.debugLow("Finalizer called for [{0}]", this.GetType().Name);

            // Cleanup managed resources
            Dispose(false);
        }

        /// <summary>
        /// The proxy is stored on the connection, creating it if needed, and takes effect at the
        /// next Connect, which reuses this same connection object.
        /// </summary>
        public override void SetWebProxy(string proxyServer, string username, string password,
                                            List<string> bypassList)
        {
            if (m_connection == null)
            {
                m_connection = new AzureResourceConnection();
            }
            m_connection.SetProxy(proxyServer, username, password, bypassList);
        }

        /// <summary>
        /// Authenticates and then rebuilds every helper in dependency order: resource, storage,
        /// network, compute, database. If the connection refuses, the method returns false with the
        /// connection's message and leaves the helpers from any earlier Connect as they were. Any
        /// exception, including one from the registry reads at the end, also returns false with its
        /// message, even if authentication already succeeded. Tag-copy settings are refreshed on
        /// each call.
        /// </summary>
        public override bool Connect(string subscriptionId, string strApplicatonId, string password)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide ServicePointManager protocol set without
                // removing protocols already enabled. This affects every HTTP caller in the
                // process, not just this instance.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                // Keeps an existing connection, and with it any proxy configured earlier by
                // SetWebProxy. A new connection is created only when none exists yet.
                if (m_connection == null)
                {
                    m_connection = new AzureResourceConnection();
                }    

                if (!m_connection.Connect(subscriptionId, strApplicatonId, password))
                {
                    m_lastErrorString = m_connection.GetLastErrorMessage();
                    return false;
                }

                // The resource helper comes first because the storage, network, compute and
                // database constructors below all take it.
                m_resource = new AzureResourceManagement(m_connection);

                m_storage = new AzureStorage<AzureResourceConnection,
                                            AzureResourceManagement>(m_connection, m_resource, true);
                m_network = new AzureResourceNetwork(m_connection, m_resource);

                // Compute needs storage, network and resource, so this line has to stay after all
                // three.
                m_compute = new AzureResourceCompute(m_connection, m_storage, m_network, m_resource);

                m_database = new AzureResourceDatabase(m_connection, m_resource, m_compute);



                // Tag-copy settings are read after the helpers exist. Both values are read from
                // the registry on every Connect.
                CVVSWrapperLibManaged.TalleVik vpiWrapper = new CVVSWrapperLibManaged.TalleVik();
                vpiWrapper.getRegistryValue("bAzureCopyVMTagsToSnapshot", ref m_bAzureCopyVMTagsToSnapshot);

                // The tag-name list is only read when copying is on. When it is off,
                // m_vmTagsToCopy keeps whatever an earlier Connect stored, but the flag check in
                // the snapshot paths means that list is never used.
                if (m_bAzureCopyVMTagsToSnapshot)
                {
                    AzureLogger.debug("Copy Azure VM tags to Snapshot Enabled [{0}]", m_bAzureCopyVMTagsToSnapshot ? "1" : "0");

                    string strVMTagsToCopy = vpiWrapper.getRegistryValue("sVMTagsToCopyList", null);

                    if (!String.IsNullOrEmpty(strVMTagsToCopy))
                    {
                        // The null check below lets the utility return null for input it cannot
                        // split, in which case no list is logged and the field is null.
                        m_vmTagsToCopy = AzureUtils.GetListFromCommaDelimitedString(strVMTagsToCopy);

                        if (m_vmTagsToCopy != null)
                        {
                            AzureLogger.debug("VM Tags to copy list = [{0}]", string.Join(",", m_vmTagsToCopy));

                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks up a VM by resource group and name through the compute helper. The helper's
        /// wrapper error code is returned as an int, and on any non-success code the compute
        /// helper's message is copied here. Callers should check that code rather than rely only on
        /// the returned info.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SVMInfoLib GetVMInfoByName(string resourceGroup, string vmName, 
                                                           UInt64 nBasicPropFlags, int nExPropFlags,
                                                           out int outWrapperErrorCode)
        {
            AzureLogger.Debug("GetVMInfoByName", "Getting info for VM [{0}] in resource group [{1}]",
                                                        vmName, resourceGroup);

            WrapperErrorCode wrapperErrorCode = WrapperErrorCode.Success;
            // The property flags pass through unchanged and decide how much of the VM the helper
            // fills in. For example, the snapshot paths pass PROP_DISK_LIST to get only the disk
            // list.
            SVMInfoLib vmInfo = m_compute.GetVMInfoForVMByName(resourceGroup, vmName, nBasicPropFlags, nExPropFlags, out wrapperErrorCode);
            outWrapperErrorCode = (int) wrapperErrorCode;

            if (wrapperErrorCode != WrapperErrorCode.Success)
            {
                m_lastErrorString = m_compute.LastErrorString;
            }

            return vmInfo;
        }

        /// <summary>
        /// Looks up a VM by its ID through the compute helper, with the same error-code convention
        /// as GetVMInfoByName. CreateVMSnapshot uses it as its fallback lookup when no name and
        /// resource group are given, and _DeleteVMSnapshot uses it as its only lookup.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SVMInfoLib GetVMInfoByGUID(string vmGUID, string vmNameHint, ulong nBasicPropFlags,
                                                           int nExPropFlags, out int outWrapperErrorCode)
        {
            AzureLogger.Debug("GetVMInfoByGUID", "Getting info for VM GUID [{0}]", vmGUID);

            WrapperErrorCode wrapperErrorCode = WrapperErrorCode.Success;
            SVMInfoLib vmInfo = m_compute.GetVMInfoForVMByID(vmGUID, nBasicPropFlags, nExPropFlags, out wrapperErrorCode);
            outWrapperErrorCode = (int) wrapperErrorCode;

            if (wrapperErrorCode != WrapperErrorCode.Success)
            {
                m_lastErrorString = m_compute.LastErrorString;
            }

            return vmInfo;
        }

        /// <summary>
        /// Lists resource groups reported as hosts. On failure both the compute helper's message
        /// and its error code are copied, so callers can read either.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetHostInfoList(UInt64 nBasicPropFlags, int nExPropFlags, out List<SHostInfoLib> hostInfoList)
        {
            // Currently, resource groups are treated as hosts.  No functionality to create new resource groups from Command Center
            //
            if (!m_compute.GetHostInfoList(nBasicPropFlags, nExPropFlags, out hostInfoList))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                m_lastErrorCode = m_compute.GetLastErrorCode();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the compute helper's template list as given. No error state is copied into this
        /// object on this path.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SVMInfoLib> GetTemplateInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetTemplateInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Lists VMs in one region through the compute helper. The list is returned as given and
        /// this object's error fields are left untouched.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SVMInfoLib> GetVMInfoListForRegion(string strRegionName, UInt64 nBasicPropFlags,
                                                                          int nExPropFlags)
        {
            return m_compute.GetVMInfoListForRegion(strRegionName, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Lists VMs whose disks live in the named storage account, passed straight through to the
        /// compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccountName,
                                                                UInt64 nBasicPropFlags, int nExPropFlags) 
        {
            return m_compute.GetVMInfoListForStorageAccount(strStorageAccountName, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Lists VMs carrying a given tag name and value, passed straight through to the compute
        /// helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SVMInfoLib> GetVMInfoListForTag(string tagName, string tagValue, UInt64 nBasicPropFlags,
                                                                     int nExPropFlags)
        {
            return m_compute.GetVMInfoListForTag(tagName, tagValue, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// vmInfo is passed by ref so the compute helper can write deployed values back into the
        /// caller's object. On failure only the message is copied, not an error code.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being deployed in Azure")]
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            if (!m_compute.DeployVM(ref vmInfo, template, bCreatePublicIP))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the caller's edited VM info in Azure. The ref parameter lets the helper refresh
        /// it, and failures copy the compute message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being updated in Azure")]
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool ReconfigureVM(ref SVMInfoLib vmInfo)
        {
            if (!m_compute.ReconfigureVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attaches the given disks to the VM. The VM info is passed by ref so the helper can
        /// update its disk list, and failures copy the compute message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being updated in Azure")]
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool AddDisksToVM(ref SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            if (!m_compute.AddDisksToVM(ref vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the given disks from the VM through the compute helper. The VM info is passed by
        /// value here, so no update flows back to the caller.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being updated in Azure")]
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> disks)
        {
            if (!m_compute.DeleteDisksFromVM(vmInfo, disks))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pushes the modified VM info to Azure through the compute helper, with the same ref and
        /// error convention as ReconfigureVM.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being updated in Azure")]
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UpdateVM(ref SVMInfoLib vmInfo)
        {
            // Update the VM in Azure with modified values
            if (!m_compute.UpdateVM(ref vmInfo))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocks on the compute helper's task through Result, so the caller waits for the whole
        /// deletion. The two flags pass through unchanged and decide whether storage and network
        /// resources are removed along with the VM.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteVM(string vmName, string vmID, string resourceGroup, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            if (!m_compute.DeleteVM(vmName, vmID, resourceGroup, deleteFromStorage, bDeleteNetworkResource).Result)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a VM identified by group, name and ID. On failure the compute helper's
        /// LastErrorString property is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool StartVM(string resourceGroup, string vmName, string vmID)
        {
            if(!m_compute.StartVM(resourceGroup, vmName, vmID))
            {
                m_lastErrorString = m_compute.LastErrorString;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops a VM. The deallocate flag passes through unchanged to the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            if (!m_compute.ShutdownVM(vmName, vmID, deallocate))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Snapshots every disk of one VM under a new set GUID, in parallel. Managed disks become
        /// managed snapshots in strSnapshotResourceGroup, and unmanaged disks become blob snapshots
        /// whose metadata maps the backup key to the GUID. Disks listed in strSnapFilteredDisks are
        /// skipped. If any disk fails, the snapshots already made are deleted and false is returned
        /// with an empty disk list. On success the list holds one entry per snapshotted disk,
        /// snapshotSetId is the GUID, and strSnapshotMetadata holds either a canonical set ID or
        /// encoded snapshot metadata for DeleteVMSnapshot.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreateVMSnapshot(string vmName, string vmID, string vmResourceGroup, bool isSnapBackup,
            string strSnapshotResourceGroup, string strSnapFilteredDisks, long nJobId, List<STagInfoLib> customTags, 
            out string snapshotSetId, out List<SDiskInfoLib> snapshotDiskList, out string strSnapshotMetadata)
        {
            // Outputs are set before the try block, so every return path, including the catch,
            // hands back defined values: an empty list and empty strings.
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotSetId = "";

            strSnapshotMetadata = "";
            try
            {
                SVMInfoLib vmInfo = null;

                this.AzureLogger.Debug("CreateVMSnapshot", 
                    "Creating VM snapshot for VM Name [{0}], VM GUID [{1}], VM Resource Group [{2}], SnapBackup [{3}], Snap Resource Group [{4}], JobId [{5}]",
                                                  vmName, vmID, vmResourceGroup, isSnapBackup, strSnapshotResourceGroup, nJobId);

                // Name and resource group together allow a direct lookup. If either is missing,
                // the VM is found by ID instead.
                if(!String.IsNullOrEmpty(vmName) && !String.IsNullOrEmpty(vmResourceGroup))
                {
                    WrapperErrorCode wrapperErrorCode;

                    vmInfo = m_compute.GetVMInfoForVMByName(vmResourceGroup, vmName, (ulong) SVMInfoFlag.PROP_DISK_LIST,
                                                            0, out wrapperErrorCode);
                }
                else
                {
                    // The ID lookup's error code is discarded on purpose. A missing VM is detected
                    // from the returned info just below.
                    int dummy;
                    vmInfo = GetVMInfoByGUID(vmID, vmName, (ulong)SVMInfoFlag.PROP_DISK_LIST, 0, out dummy);
                }

                // A VM info with an empty name is treated as not found, the same as null, and no
                // snapshot is attempted.
                if (vmInfo == null || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("CreateVMSnapshot Could not find VM [{0}][{1}]", vmName, vmID);
                    return false;
                }

                // A single GUID identifies the whole set. Every managed entry and every blob's
                // metadata carries it, which is how _DeleteVMSnapshot and DeleteDiskSnapshots
                // later find the set again.
                Guid guidSnapshotId = System.Guid.NewGuid();
                snapshotSetId = guidSnapshotId.ToString();

                Dictionary<string, string> metadata = new Dictionary<string, string>();
                // Snap backups use a separate metadata key so the two kinds can be told apart.
                // _DeleteVMSnapshot, DeleteDiskSnapshots and GetSnapshotURI rebuild the same key
                // from the same flag, so the flag must match on both sides.
                string strBackupKeyName = (isSnapBackup) ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";

                metadata[strBackupKeyName] = snapshotSetId;
                // The description records job ID, local time and host name in readable form. Only
                // blob snapshots receive this dictionary; managed snapshots get the job ID through
                // the context instead.
                metadata["Description"] = String.Format("Created by jobID [{0}] at [{1}] from [{2}]",
                    nJobId.ToString(),
                    DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"), Dns.GetHostName());

                // Each entry is compared case-insensitively against managed disk IDs and against
                // blob media links. One comma-separated string can therefore filter disks of both
                // kinds.
                List<string> listFilteredDisks = new List<string>();
                _DecodeSnapFilteredDisks(strSnapFilteredDisks, ref listFilteredDisks);
                foreach (string s in listFilteredDisks)
                {
                    this.AzureLogger.debugLow("Filtered disk from Info layer [{0}]", s);
                }

                // If even one snapshot fails to create, we will
                // cleanup all the ones that were created
                //
                List<SDiskInfoLib> tempSnapshotDiskList = new List<SDiskInfoLib>();
                // A local copy is required because snapshotSetId is an out parameter, and C#
                // lambdas such as the Parallel.ForEach body cannot capture out or ref parameters.
                string strSnapshotIDCopy = snapshotSetId;
                // Shared by all worker threads and changed only through Interlocked.Increment, so
                // concurrent failures are each counted exactly once.
                int failureCount = 0;
                // Guards tempSnapshotDiskList, because List<T>.Add is not safe when several
                // threads write at the same time.
                object sync = new object();

                IDictionary<string, string> tagList = null;

                // VM tags are copied only when the first disk is managed and copying is enabled,
                // so a VM with mixed disks is judged by its first disk. The tag names come from
                // the list read in Connect.
                if(vmInfo?.diskList?[0] != null && vmInfo.diskList[0].isManagedDisk && m_bAzureCopyVMTagsToSnapshot)
                {
                    tagList = m_compute.GetVMTags(vmInfo.strHostedService, vmInfo.strName, m_vmTagsToCopy);
                }

                // Custom tags are merged after the VM tags through the indexer, so a custom tag
                // overwrites a VM tag of the same name. For example, VM tag env=prod plus custom
                // tag env=test gives env=test on the snapshots.
                if(customTags?.Count > 0)
                {
                    if (tagList == null)
                    {
                        tagList = new Dictionary<string, string>();
                    }
                    
                    foreach(STagInfoLib customTag in customTags)
                    {
                        tagList[customTag.strTagName] = customTag.strTagValue;
                    }
                }

                // Parallelize snapshot creation for multiple disks
                // 
                Parallel.ForEach(vmInfo.diskList, diskInfo =>
                {
                    // The disk kind decides both the filter key and the snapshot mechanism: the
                    // managed disk ID and a compute snapshot, or the media link and a storage
                    // snapshot.
                    if (diskInfo.isManagedDisk)
                    {
                        // Filter disks before snapshot creation
                        //
                        if (listFilteredDisks.Contains(diskInfo.strManagedDiskID, StringComparer.OrdinalIgnoreCase))
                        {
                            AzureLogger.debug("Filtering Managed disk [{0}] , ID [{1}]",
                                diskInfo.strName,
                                diskInfo.strManagedDiskID);

                            // Skip snapshot for this disk
                            return;
                        }

                        AzureLogger.debug("Creating snapshot for disk [{0}] with ID [{1}]...",
                            diskInfo.strName,
                            diskInfo.strManagedDiskID);

                        // The entry the helper fills in is a new object built from the disk. This
                        // is the entry added to the result, so the VM info's own list is handed to
                        // the helper only as context.
                        var newDiskInfo = new SDiskInfoLib(diskInfo);
                        // Snap backups ask the helper not to create a SAS token URI for the new
                        // snapshot. Streaming backups ask for one.
                        bool bCreateSASTokenURI = true;
                        if (isSnapBackup)
                        {
                            bCreateSASTokenURI = false;
                        }

                        // The snapshot is placed in the caller-supplied snapshot resource group
                        // but in the VM's location. The set GUID, tags and job ID travel with it
                        // so later lookups can match the snapshot to this set.
                        var snapshotCtx = new ManagedSnapshotCtx()
                        {
                            strResourceGroup = strSnapshotResourceGroup,
                            strLocation = vmInfo.strLocation,
                            diskInfo = diskInfo,
                            strSnapshotGUID = strSnapshotIDCopy,
                            bCreateSASTokenURI = bCreateSASTokenURI,
                            bSnapBackup = isSnapBackup,
                            vmTagList = tagList,
                            strJobID = nJobId.ToString()
                        };

                        if (m_compute.CreateManagedDiskSnapshot(snapshotCtx, ref newDiskInfo))
                        {
                            lock (sync)
                            {
                                // Every managed entry is stamped with the set GUID under the lock,
                                // so all managed entries of one call share the same snapshotId.
                                newDiskInfo.snapshotId = strSnapshotIDCopy;
                                tempSnapshotDiskList.Add(newDiskInfo);
                            }
                        }
                        else
                        {
                            // A failing disk does not stop the loop. The remaining disks still
                            // run, and everything that was created is rolled back after the loop.
                            m_lastErrorString = m_compute.GetLastErrorString();

                            AzureLogger.debug("Failed to create snapshot for Managed disk [{0}]", diskInfo.strName);
                            Interlocked.Increment(ref failureCount);

                            return;
                        }
                    }
                    else
                    {
                        // Filter disks before snapshot creation
                        //
                        if (listFilteredDisks.Contains(diskInfo.strMediaLink, StringComparer.OrdinalIgnoreCase))
                        {
                            AzureLogger.debug("Filtering Blob [{0}], URI [{1}]",
                                diskInfo.strName,
                                diskInfo.strMediaLink);

                            // Skip snapshot for this disk
                            return;
                        }

                        SBlobInfoLib blobInfo;
                        // Only blob snapshots receive the metadata dictionary. The key-to-GUID
                        // pair written here is what GetBlobSnapshots filters on later.
                        if (m_storage.CreateBlobSnapshot(diskInfo.strMediaLink, metadata, out blobInfo))
                        {
                            AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", blobInfo.snapshot, diskInfo.strMediaLink);
                            // The media link of the result entry becomes the URI returned for the
                            // blob snapshot, and snapshotId becomes the blob snapshot's own
                            // identifier rather than the set GUID. Rollback and DeleteVMSnapshot
                            // use that URI to delete it.
                            var newDiskInfo = diskInfo;
                            newDiskInfo.strMediaLink = blobInfo.uri;
                            newDiskInfo.snapshotId = blobInfo.snapshot;

                            lock (sync)
                            {
                                tempSnapshotDiskList.Add(newDiskInfo);
                            }
                        }
                        else
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                                          diskInfo.strMediaLink, m_lastErrorString);

                            Interlocked.Increment(ref failureCount);

                            return;
                        }
                    }
                });
                // end of Parallel.ForEach

                if (failureCount > 0)
                {
                    AzureLogger.error("Snapshot creation failed for atleast one disk for VM [{0}][{1}]. Cleaning up any remaining snapshots..",
                        vmName, vmID);

                    foreach (SDiskInfoLib snapshot in tempSnapshotDiskList)
                    {
                        if (snapshot.isManagedDisk)
                        {
                            // These calls run in the background and so don't check the result
                            // Managed disk may not have been created in the storage account
                            //
                            var resourceInfo = AzureResourceManagement.parseResourceID(snapshot.strManagedDiskID);

                            if(String.IsNullOrEmpty(resourceInfo.resourceGroup) ||
                               String.IsNullOrEmpty(resourceInfo.resourcename))
                            {
                                // Should not occur
                                //
                                AzureLogger.error("Resource group or Name is empty for snapshot [{0}]",
                                        snapshot.strManagedDiskID);
                            }
                            else if (m_compute.DeleteManagedDiskSnapshotByName(
                                                resourceInfo.resourceGroup,
                                                resourceInfo.resourcename))
                            {
                                AzureLogger.debug("Successfully cleaned up managed disk snapshot [{0}] in resource group [{1}]",
                                    resourceInfo.resourcename, resourceInfo.resourceGroup);
                            }
                        }
                        else if (m_storage.DeleteBlobSnapshot(snapshot.strMediaLink))
                        {
                            AzureLogger.debug("Successfully cleaned up blob snapshot [{0}]",
                                snapshot.strMediaLink);
                        }
                    }

                    // Clear any partial snapshot info
                    //
                    return false;
                }

                // Reached only when every disk that was not filtered got its snapshot. Filtered
                // disks are absent from the list rather than marked.
                snapshotDiskList.AddRange(tempSnapshotDiskList);

                // A canonical set ID is produced only for managed VMs and only when the
                // constructor's setting is on. Unmanaged VMs always take the metadata path below.
                if (vmInfo.bManagedVM && m_bAzureEnableCanonicalSnapshotSets)
                {
                    // We'll encode a canonical snapshot set ID if the managed VM GUID indicates
                    // that this is an existing Managed VM
                    //
                    var canonicalSnapshotSet = new CanonicalSnapshotSet(snapshotDiskList, snapshotSetId);
                    // The canonical ID is derived from the snapshot list together with the GUID.
                    // The GUID itself is still returned through snapshotSetId.
                    strSnapshotMetadata = canonicalSnapshotSet.SnapshotSetId;

                    AzureLogger.Debug("CreateVMSnapshot", "Generated canonical snapshot set ID [{0}] for GUID [{1}]",
                                          strSnapshotMetadata, snapshotSetId);
                }
                else
                {
                    // The snapshot list is serialized into a metadata string. DeleteVMSnapshot
                    // later decodes it with DecodeSnapshotMetadata to find each snapshot again.
                    if (!m_compute.EncodeSnapshotMetadata(snapshotDiskList, ref strSnapshotMetadata))
                    {
                        AzureLogger.debug("Failed to generate snapshot Metadata for snapshots of VM [{0}][{1}]",
                                         vmName, vmID);
                        return false;
                    }

                    AzureLogger.Debug("CreateVMSnapshot", "Generated snapshot metadata [{0}] for GUID [{1}]",
                                    strSnapshotMetadata, snapshotSetId);
                }

                return true;
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateVMSnapshot Exception VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Splits the filter string on commas and appends each piece to the caller's list. Pieces
        /// are not trimmed, so the string must have no spaces around commas: "a,b" yields a and b,
        /// while "a, b" yields a and " b". If splitting throws, for example on null input, the
        /// message is recorded and false is returned.
        /// </summary>
        bool _DecodeSnapFilteredDisks(string strSnapFilteredDisks, ref List<string> listFilteredDisks)
        {
            try
            {
                foreach (var diskID in strSnapFilteredDisks.Split(',').ToList())
                {
                    listFilteredDisks.Add(diskID);
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("DecodeSnapFilteredDisks Exception [{0}]", ex.Message.ToString());
                return false;
            }

            return true;
        }


        /// <summary>
        /// Deletes one VM's snapshot set by one of two routes. With metadata, the snapshot list is
        /// decoded from it, and each entry is deleted by managed ID and/or blob URI, three at a
        /// time. Without metadata, _DeleteVMSnapshot finds the snapshots from the set ID instead.
        /// On the metadata route every failure is collected and joined into a single error message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteVMSnapshot(string vmName, string vmID, string snapshotSetId, string strSnapshotMetadata, bool isSnapBackup)
        {
            try
            {
                if(!String.IsNullOrEmpty(strSnapshotMetadata))  
                {
                    // Going forward, all snapshots with metadata are being deleted via the metadata
                    //
                    AzureLogger.debug("DeleteVMSnapshot, Snapshot Metadata [{0}]", strSnapshotMetadata);

                    // Both lists are filled from worker threads and are only touched inside
                    // lock(sync).
                    List<string> listDeletionErrors = new List<string>();
                    List<string> listDeleteFailedSnapshots = new List<string>();
                    List<SDiskInfoLib> listSnapshotsToBeDeleted = new List<SDiskInfoLib>();
                    object sync = new object();

                    // If the metadata cannot be decoded, nothing is deleted, and the error names
                    // the metadata and the VM.
                    if (!m_compute.DecodeSnapshotMetadata(strSnapshotMetadata, ref listSnapshotsToBeDeleted))
                    {
                        string strErrorString = String.Format("Failed to decode snapshot Metadata [{0}] for VM [{1}][{2}]",
                                                                        strSnapshotMetadata, vmName, vmID);
                        m_lastErrorString = strErrorString;
                        return false;
                    }

                    if (listSnapshotsToBeDeleted != null)
                    {
                         // At most three deletions run at once. An entry with both a managed ID
                         // and a media link has both deleted, and each failure is recorded
                         // separately.
                         Parallel.ForEach(listSnapshotsToBeDeleted, new ParallelOptions { MaxDegreeOfParallelism = 3 }, oneSnapshot =>
                        {
                            if ((!String.IsNullOrEmpty(oneSnapshot.strManagedDiskID)))
                            {
                                var snapshotId = oneSnapshot.strManagedDiskID;

                                if (!m_compute.DeleteManagedDiskSnapshotById(snapshotId, isSnapBackup))
                                {
                                    lock (sync)
                                    {
                                        listDeletionErrors.Add(m_compute.GetLastErrorString());
                                        listDeleteFailedSnapshots.Add(snapshotId);
                                    }
                                }
                            }

                            if ((!String.IsNullOrEmpty(oneSnapshot.strMediaLink)))
                            {
                                var snapshotUri = oneSnapshot.strMediaLink;

                                if (!m_storage.DeleteBlobSnapshot(snapshotUri))
                                {
                                    lock (sync)
                                    {
                                        listDeletionErrors.Add(m_storage.GetLastErrorString());
                                        listDeleteFailedSnapshots.Add(snapshotUri);
                                    }
                                }

                                return;
                            }
                        });
                    }

                    // Any failed entry makes the call false. For example, two failures give a
                    // message of the form "first error, second error".
                    if (listDeleteFailedSnapshots.Count > 0)
                    {
                        AzureLogger.error("Failed to delete at least one VM snapshot");
                        m_lastErrorString = string.Join(", ", listDeletionErrors);
                        return false;
                    }
                }
                else
                { 
                    // An empty metadata string selects the set-ID route, which also covers
                    // canonical IDs.
                    return _DeleteVMSnapshot(vmName, vmID, snapshotSetId, isSnapBackup);
                }

                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("DeleteVMSnapshot Exception VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes one snapshot set across a VM's disks, three disks at a time. A canonical ID goes
        /// straight to the compute helper. A GUID needs the VM's disk list, and when the VM is gone
        /// the whole subscription is scanned by _DeleteDiskSnapshot instead. Managed-disk failures
        /// are counted and make the result false; blob snapshot deletions are not checked.
        /// CleanupVMSnapshot also calls this method.
        /// </summary>
        bool _DeleteVMSnapshot(string vmName, string vmID, string snapshotSetId, bool isSnapBackup)
        {
            try
            {
                // This would only work for managed disks snapshots maintained by Command Center
                //
                if (CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
                {
                    AzureLogger.Debug("_DeleteVMSnapshot", "Snapshot set ID is not a GUID.  Treating ID as canonical snapshot set ID [{0}]", 
                                            snapshotSetId);

                    return m_compute.DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId(snapshotSetId);
                }

                // For a non-canonical ID, the set ID is the GUID itself.
                string snapshotGUID = snapshotSetId;

                int dummy;
                // The ID lookup's error code is not used. A missing VM is recognised from the
                // returned info instead.
                SVMInfoLib vmInfo = GetVMInfoByGUID(vmID, vmName, (ulong) SVMInfoFlag.PROP_DISK_LIST, 0, out dummy);

                if (vmInfo == null || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("VM [{0}][{1}] not found in Azure subscription [{2}]. Deleting disk snapshot by scanning entire subscription", 
                        vmName, vmID, m_connection.GetSubscriptionId());

                    // A deleted VM has no disk list to walk, so scanning the subscription for the
                    // GUID is the only route left.
                    return _DeleteDiskSnapshot(snapshotGUID);
                }

                // Shared counter changed only through Interlocked. Any non-zero value at the end
                // makes the call fail.
                int failureCount = 0;

                // Must be built from the same flag the creator used. Otherwise the metadata filter
                // below matches nothing.
                string strBackupKeyName = (isSnapBackup) ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";
                // For unmanaged disks, only blob snapshots whose metadata maps this key to this
                // GUID are listed and deleted.
                var metadataFilter = new Tuple<string, string>(strBackupKeyName, snapshotGUID);

                // Parallelize deletion of snapshots for multiple disks
                // 
                Parallel.ForEach(vmInfo.diskList,
                                 new ParallelOptions {MaxDegreeOfParallelism = 3}, diskInfo =>
                    {
                        if (diskInfo.isManagedDisk)
                        {
                            // Retrieve disk name from ID
                            //
                            var resourceInfo = AzureResourceManagement.parseResourceID(diskInfo.strManagedDiskID);

                            // An ID that does not parse into a group and name counts as a failure
                            // for this disk. The other disks still run.
                            if(String.IsNullOrEmpty(resourceInfo.resourceGroup) ||
                               String.IsNullOrEmpty(resourceInfo.resourcename))
                            {
                                AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]",
                                              diskInfo.strManagedDiskID);

                                Interlocked.Increment(ref failureCount);

                                return;
                            }

                            // The disk's own resource group is kept as a second place to search,
                            // because it can differ from the VM's.
                            string diskName = resourceInfo.resourcename;
                            string resourceGroup = resourceInfo.resourceGroup;

                            // Ignore Backup VM snapshots
                            //
                            if (diskName.Contains("_PELVEVEL_GXMD_SNAP_"))
                                return;

                             // We cannot simply lookup the snapshot by name in the VM resource group here
                             // because the original snapshot can exist in a different resource group
                             // from the VM.  So we create a temporary SDiskInfoLib without a resource
                             // group and let GetManagedDiskSnapshots() to figure out the resource
                             // group by doing snapshot lookups by GUID
                             //
                             SDiskInfoLib tempDiskInfo = new SDiskInfoLib();

                             tempDiskInfo.strName                = diskName;
                             tempDiskInfo.strManagedDiskID       = diskInfo.strManagedDiskID;

                            string snapshotName          = "";
                            // The first search runs in the VM's resource group, with GUID
                            // validation turned on.
                            var snapshotInfoList = m_compute.GetManagedDiskSnapshots(tempDiskInfo, 
                                                                                     snapshotGUID,
                                                                                     isSnapBackup,
                                                                                     vmInfo.strHostedService,
                                                                                     true);

                            // If we didn't find the snapshot in the VM resource group, then look
                            // in the disk's resource group (retrieved from the disk ID)
                            //
                            if (!vmInfo.strHostedService.Equals(resourceGroup, StringComparison.OrdinalIgnoreCase))
                            {
                                if ((snapshotInfoList == null) || (snapshotInfoList.Count == 0))
                                {
                                    AzureLogger.Debug("DeleteVMSnapshot",
                                                          "Could not find snapshot for disk [{0}] in VM resource group [{1}], retrying in disk resource group [{2}]",
                                                            tempDiskInfo.strName, vmInfo.strHostedService,
                                                            resourceGroup);

                                    snapshotInfoList = m_compute.GetManagedDiskSnapshots(tempDiskInfo,
                                                                                         snapshotGUID,
                                                                                         isSnapBackup,
                                                                                         resourceGroup,
                                                                                         true);
                                }
                            }

                            // Only the first match is deleted for each disk. Its strManagedDiskID
                            // is the snapshot's resource ID.
                            if ((snapshotInfoList != null) && (snapshotInfoList.Count > 0))
                            {
                                snapshotName = snapshotInfoList[0].strManagedDiskID;
                            }
                            else
                            {
                                // The VM could have been deployed with one or more disks from 
                                // older snapshot.  The new disk creation may not have gone through
                                // because a backup is taking place.   Once the backup is completed 
                                // successfully, Azure won't be able to locate the old snapshot.
                                // disk.
                                //
                                AzureLogger.debug("No snapshots for disk [{0}] with snapshot GUID [{1}]", diskName, snapshotGUID);
                            }

                            // A disk with no snapshot for this set was only logged above and is
                            // not counted as a failure.
                            if (!String.IsNullOrEmpty(snapshotName))
                            {
                                // Extract name from the ID
                                resourceInfo = AzureResourceManagement.parseResourceID(snapshotName);

                                if (String.IsNullOrEmpty(resourceInfo.resourceGroup) ||
                                String.IsNullOrEmpty(resourceInfo.resourcename))
                                {
                                    AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]",
                                        snapshotName);
                                    Interlocked.Increment(ref failureCount);
                                    return;
                                }

                                // A failed delete is counted. Snapshots of other disks may already
                                // have been deleted by then.
                                if (m_compute.DeleteManagedDiskSnapshotByName(resourceInfo.resourceGroup, resourceInfo.resourcename))
                                {
                                    AzureLogger.debug("Successfully deleted managed disk Snapshot [{0}] in Resource Group [{1}]",
                                        resourceInfo.resourcename, resourceInfo.resourceGroup);
                                }
                                else
                                {
                                    AzureLogger.debug("Failed to Delete snapshot [{0}] in Resource Group [{1}]",
                                        resourceInfo.resourcename, resourceInfo.resourceGroup);

                                    Interlocked.Increment(ref failureCount);
                                }
                            }
                        }
                        else
                        {
                            // A failed blob snapshot deletion is counted like a managed one.
                            var listBlobSnapshots = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);

                            foreach (SBlobInfoLib snapshot in listBlobSnapshots)
                            {
                                if (!m_storage.DeleteBlobSnapshot(snapshot.uri))
                                {
                                    AzureLogger.error("Failed to delete blob snapshot [{0}]", snapshot.uri);
                                    Interlocked.Increment(ref failureCount);
                                    continue;
                                }
                                AzureLogger.debug("Deleted blob snapshot [{0}]",
                                               snapshot.uri);
                            }
                        }
                    });
                // end of Parallel.ForEach

                if (failureCount > 0)
                {
                    AzureLogger.error("Failed to delete at least one snapshot of VM [{0}][{1}]",
                                     vmName, vmID);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("_DeleteVMSnapshot Exception VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes every managed snapshot that carries the set GUID anywhere in the subscription,
        /// one at a time. If nothing matches, the call counts as success. The first unparsable ID
        /// or failed delete stops the loop and returns false, so snapshots later in the list stay
        /// in place.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public bool _DeleteDiskSnapshot(string snapshotSetId)
        {
            try
            {
                if(CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
                {
                    AzureLogger.Debug("_DeleteDiskSnapshot", "Snapshot set ID is not a GUID.  Treating ID as canonical snapshot set ID [{0}]", 
                                            snapshotSetId);

                    return m_compute.DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId(snapshotSetId);
                }

                string snapshotGUID = snapshotSetId;

                // The lookup covers the whole subscription, which is why _DeleteVMSnapshot uses
                // this method once the VM itself cannot be found.
                var snapshotInfoList = m_compute.GetSnapshotListForGuid(snapshotGUID);

                if(snapshotInfoList == null || snapshotInfoList.Count == 0 )
                {
                    AzureLogger.debug("No matching snapshots found for snapshot GUID [{0}]", snapshotGUID);
                    return true;
                }

                foreach(var snapshotInfo in snapshotInfoList)
                {
                    // Retrieve snapshot name from ID
                    //
                    var resourceInfo = AzureResourceManagement.parseResourceID(snapshotInfo.strManagedDiskID);

                    if (String.IsNullOrEmpty(resourceInfo.resourceGroup) ||
                        String.IsNullOrEmpty(resourceInfo.resourcename))
                    {
                        AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]",
                            snapshotInfo.strManagedDiskID);

                        return false;
                    }

                    string snapshotName = resourceInfo.resourcename;
                    string resourceGroup = resourceInfo.resourceGroup;

                    if (m_compute.DeleteManagedDiskSnapshotByName(resourceInfo.resourceGroup, snapshotName))
                    {
                        AzureLogger.debug("Successfully deleted managed disk Snapshot [{0}] in Resource Group [{1}]",
                            snapshotName, resourceGroup);
                    }
                    else
                    {
                        AzureLogger.debug("Failed to Delete snapshot [{0}] in Resource Group [{1}]",
                            snapshotName, resourceGroup);

                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("_DeleteDiskSnapshot Exception {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies the compute helper's message and code after the call whether it succeeded or not.
        /// A success therefore replaces any earlier error held here with whatever the helper holds.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            bool status = m_compute.GetVMConfigAndKeyBackups(resGrp, vmName, ref vmConfigJson, ref diskEncrKeyBkp, ref keyEncrKeyBkp);

            m_lastErrorString = m_compute.GetLastErrorString();
            m_lastErrorCode = m_compute.GetLastErrorCode();

            return status;
        }

        /// <summary>
        /// Snapshots a caller-given disk list one disk at a time under a new GUID. Unlike
        /// CreateVMSnapshot, it stops at the first failing disk, deletes what was already made,
        /// clears the list and returns false with the first error. On success snapshotSetGUID is
        /// the GUID. snapshotSetId equals it unless some disk was managed and canonical IDs are on,
        /// in which case it is the canonical set ID.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreateDiskSnapshots(List<SDiskInfoLib> inputDiskList, string strVmResourceGroup, string strSnapshotRG, string strLocation,
                            string vmName, UInt32 nSubclientId, Int64 nJobId, string snapshotNameTag,
                            string snapshotDescr, List<STagInfoLib> customTags, out string snapshotSetGUID, out string snapshotSetId, out List<SDiskInfoLib> snapshotDiskList)
        {
            snapshotDiskList = new List<SDiskInfoLib>();
            snapshotSetGUID = "";
            snapshotSetId = "";

            bool containsManagedDisk = false;

            try
            {
                IDictionary<string, string> tagList = null;

                // A null list counts as zero disks, which keeps the tag check below from indexing
                // into it.
                int nTotalDisks = inputDiskList?.Count ?? 0;

                // VM tags are fetched only when a VM name is given, at least one disk exists, the
                // first disk is managed, and copying is on.
                if (!String.IsNullOrEmpty(vmName) && nTotalDisks > 0 && inputDiskList[0].isManagedDisk &&
                        m_bAzureCopyVMTagsToSnapshot)
                {
                    tagList = m_compute.GetVMTags(strVmResourceGroup, vmName, m_vmTagsToCopy);
                }

                // Custom tags overwrite VM tags of the same name, as in CreateVMSnapshot.
                if (customTags?.Count > 0)
                {
                    if (tagList == null)
                    {
                        tagList = new Dictionary<string, string>();
                    }

                    foreach (STagInfoLib customTag in customTags)
                    {
                        tagList[customTag.strTagName] = customTag.strTagValue;
                    }
                }

                Guid guidSnapshotId = System.Guid.NewGuid();
                snapshotSetGUID = guidSnapshotId.ToString();
                snapshotSetId = snapshotSetGUID;
                var metadata = new Dictionary<string, string>();

                // This method always uses the streaming key; it has no snap-backup variant.
                // DeleteDiskSnapshots must therefore be called with isSnapBackup false to find
                // these blob snapshots.
                metadata["__GX_BACKUP__"] = snapshotSetGUID;
                // A caller-supplied description replaces the generated one entirely.
                metadata["Description"] = !string.IsNullOrEmpty(snapshotDescr) ? snapshotDescr : 
                                   String.Format("Created by jobID [{0}] at [{1}] from [{2}]",
                    nJobId.ToString(), 
                    DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"), Dns.GetHostName());

                // The Name entry is added only when a tag is supplied. Like the description, it
                // reaches blob snapshots only.
                if (!string.IsNullOrEmpty(snapshotNameTag))
                {
                    metadata["Name"] = snapshotNameTag;
                }

                int failureCount = 0;
                foreach (SDiskInfoLib diskInfo in inputDiskList)
                {
                    if (diskInfo.isManagedDisk)
                    {
                        containsManagedDisk = true;
                        var newDiskInfo = new SDiskInfoLib(diskInfo);
                        // Unlike CreateVMSnapshot's context, this one always requests a SAS token
                        // URI, never marks a snap backup, and carries the subclient ID.
                        var snapshotCtx = new ManagedSnapshotCtx()
                        {
                            strResourceGroup = strSnapshotRG,
                            strLocation = strLocation,
                            diskInfo = diskInfo,
                            strSnapshotGUID = snapshotSetGUID,
                            bCreateSASTokenURI = true,
                            bSnapBackup = false,
                            nSubclientId = nSubclientId,
                            vmTagList = tagList,
                            strJobID = nJobId.ToString()
                        };

                        if (m_compute.CreateManagedDiskSnapshot(snapshotCtx, ref newDiskInfo))
                        {
                            // Each result entry gets the set GUID as snapshotId and keeps the
                            // input disk's strGuid, so every snapshot can be matched back to its
                            // source disk.
                            newDiskInfo.snapshotId = snapshotSetGUID;
                            newDiskInfo.strGuid = diskInfo.strGuid;

                            snapshotDiskList.Add(newDiskInfo);
                        }
                        else
                        {
                            AzureLogger.debug("Failed to create snapshot for Managed disk [{0}]", diskInfo.strName);
                            m_lastErrorString = m_compute.GetLastErrorString();
                            failureCount++;
                            // break ends the loop, so disks after the failing one are never
                            // attempted.
                            break;
                        }
                    }
                    else // Unmanaged disk
                    {
                        String fqdnBlob = diskInfo.strMediaLink;
                        // Without a media link, the blob URL is assembled from the storage
                        // account's blob URL, the container and the disk name, as blobUrl +
                        // container + "/" + name. The format adds no separator between the blob
                        // URL and the container, so strBlobUrl must already end with one.
                        if (string.IsNullOrEmpty(fqdnBlob))
                        {
                            string blobContainerName;
                            string accountName;
                            ParseStorageAccountToContainer(diskInfo.strStorageAccount, out accountName,
                                                            out blobContainerName);

                            var storageAccountInfo = m_storage.GetStorageAccountInfo(accountName);
                            fqdnBlob = String.Format("{0}{1}/{2}", storageAccountInfo.strBlobUrl, blobContainerName,
                                                     diskInfo.strName);
                        }
                        SBlobInfoLib blobInfo;
                        if (m_storage.CreateBlobSnapshot(fqdnBlob, metadata, out blobInfo))
                        {
                            AzureLogger.debug("Created snapshot [{0}] on blob [{1}]", blobInfo.snapshot, diskInfo.strName);
                            var newDiskInfo = new SDiskInfoLib(diskInfo)
                            {
                                strMediaLink = blobInfo.uri,
                                snapshotId = blobInfo.snapshot,
                                strGuid = diskInfo.strGuid
                            };
                            snapshotDiskList.Add(newDiskInfo);
                        }
                        else
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            AzureLogger.error("Failed to Create snapshot for Blob [{0}], Error [{1}]",
                                          diskInfo.strMediaLink, m_lastErrorString);
                            failureCount++;
                            // Same early exit as the managed branch. Rollback below covers only
                            // the entries added so far.
                            break;
                        }
                    }
                    // end of else: Unmanaged disk
                }   // end of foreach diskinfo
                if (failureCount > 0)
                {
                    String strError = m_lastErrorString;
                    AzureLogger.error("Snapshot creation failed for atleast one disk for VM [{0}]. Cleaning up snapshots created on other disk(s)", vmName);
                    // Rollback walks only the successful entries, deleting each by its kind.
                    // Results are logged, not counted.
                    foreach (SDiskInfoLib snapshot in snapshotDiskList)
                    {
                        if (snapshot.isManagedDisk)
                        {
                            // These calls run in the background and so don't check the result
                            // Managed disk may not have been created in the storage account
                            //
                            var resourceInfo = AzureResourceManagement.parseResourceID(snapshot.strManagedDiskID);

                            if (String.IsNullOrEmpty(resourceInfo.resourceGroup) ||
                               String.IsNullOrEmpty(resourceInfo.resourcename))
                            {
                                // Should not occur
                                //
                                AzureLogger.error("Resource group or Name is empty for snapshot [{0}]",
                                        snapshot.strManagedDiskID);
                            }
                            else if (m_compute.DeleteManagedDiskSnapshotByName(
                                                resourceInfo.resourceGroup,
                                                resourceInfo.resourcename))
                            {
                                AzureLogger.debug("Successfully cleaned up managed disk snapshot [{0}] in resource group [{1}]",
                                    resourceInfo.resourcename, resourceInfo.resourceGroup);
                            }
                        }
                        else if (m_storage.DeleteBlobSnapshot(snapshot.strMediaLink))
                        {
                            AzureLogger.debug("Successfully cleaned up blob snapshot [{0}]",
                                snapshot.strMediaLink);
                        }
                    }
                    // Clear any partial snapshot info
                    snapshotDiskList.Clear();

                    // The status of the apis after successfully deleting the snapshot
                    // would reset the m_lastErrorString so populating it the original error
                    //
                    if (!string.IsNullOrEmpty(strError))
                    {
                        m_lastErrorString = strError;
                    }
                    return false;
                }

                // For managed disks, we will return a different snapshot set ID after we have
                // all the snapshots in place.
                if (containsManagedDisk && m_bAzureEnableCanonicalSnapshotSets)
                {
                    CanonicalSnapshotSet canonicalSnapshotSet = new CanonicalSnapshotSet(snapshotDiskList, snapshotSetGUID);
                    snapshotSetId = canonicalSnapshotSet.SnapshotSetId;

                    AzureLogger.Debug("CreateDiskSnapshots", "Generated canonical snapshot set ID [{0}] for GUID [{1}]",
                                          snapshotSetId, snapshotSetGUID);
                }

                // The GUID is returned in both outputs unless the canonical branch above replaced
                // snapshotSetId.
                return true;
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateDiskSnapshots Exception {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes a snapshot set disk by disk. A canonical ID goes to the compute helper. For a
        /// GUID, an empty disk list with no resource group scans the whole subscription. Otherwise
        /// each listed disk is handled four at a time: managed disks by set GUID in
        /// strResourceGroup, unmanaged disks through a metadata filter. Only managed failures make
        /// the result false. Compute warnings are moved into this object either way.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteDiskSnapshots(string snapshotSetId, List<SDiskInfoLib> snapshotDiskList, string strResourceGroup, bool isSnapBackup)
        {
            try
            {
                // This would only work for snapshots maintained by CC with snapshotSetId being 
                // a canonical snapshot set ID
                if (CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
                {
                    AzureLogger.Debug("DeleteDiskSnapshots", "Snapshot set ID is not a GUID.  Treating ID as canonical snapshot set ID [{0}]", 
                                            snapshotSetId);

                    return m_compute.DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId(snapshotSetId);
                }

                // Parsing snapshot GUID from a regular snapshot ID
                string snapshotSetGUID = snapshotSetId;

                string strBackupKeyName = (isSnapBackup) ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";

                Tuple<string, string> metadataFilter = new Tuple<string, string>(strBackupKeyName, snapshotSetGUID);
                // Workers only ever set this to false, so unsynchronised writes from several
                // threads still end at false if any disk failed.
                bool bDeleted = true;

                AzureLogger.Debug("DeleteDiskSnapshots", "Deleting disk snapshots for id [{0}]. VM Resource group [{1}], SnapBackup [{2}], SnapshotDiskList count [{3}]",
                               snapshotSetGUID, strResourceGroup, isSnapBackup, snapshotDiskList.Count);

                // if the disk list is empty, we will scan the entire subscription for snapshots that match the snapshot guid
                if (snapshotDiskList.Count == 0 && string.IsNullOrEmpty(strResourceGroup))
                    return _DeleteDiskSnapshot(snapshotSetGUID);

                // Parallelize
                Parallel.ForEach(snapshotDiskList, new ParallelOptions { MaxDegreeOfParallelism = 4}, diskInfo =>
                {
                    if (diskInfo.isManagedDisk)
                    {
                        // The compute helper is given the resource group, the set GUID and the
                        // source disk, and finds the matching snapshot itself.
                        if ( !m_compute.DeleteManagedDiskSnapshotsBySetGUID( strResourceGroup, snapshotSetGUID, diskInfo ) )
                        {
                            bDeleted = false;
                        }

                    }
                    else
                    {
                        List<SBlobInfoLib> listBlobSnapshots;
                        if (!String.IsNullOrEmpty(diskInfo.strMediaLink))
                        {
                            listBlobSnapshots = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);
                        }
                        else
                        {
                            // Without a media link, the blob is found by account, container and
                            // name, the same way CreateDiskSnapshots built its URL.
                            string blobContainerName;
                            string accountName;
                            ParseStorageAccountToContainer(diskInfo.strStorageAccount, out accountName,
                                                            out blobContainerName);
                            listBlobSnapshots = m_storage.GetBlobSnapshots(accountName, blobContainerName, diskInfo.strName, metadataFilter);
                        }
                        // A failed blob deletion makes this call return false.
                        foreach (SBlobInfoLib snapshot in listBlobSnapshots)
                        {
                            if (!m_storage.DeleteBlobSnapshot(snapshot.uri))
                            {
                                m_lastErrorString = m_storage.GetLastErrorString();
                                AzureLogger.error("Failed to delete blob snapshot [{0}]", snapshot.uri);
                                bDeleted = false;
                                continue;
                            }
                            AzureLogger.debug("Deleted blob snapshot [{0}]", snapshot.uri);
                        }
                    }
                });     // Parallelize
               
                // Warnings are copied and then cleared, so the next call does not report them
                // again.
                AddWarnings(m_compute.GetWarnings());
                m_compute.ClearWarnings();

                return bDeleted;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("DeleteDiskSnapshots Exception {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Lists blob snapshots of strDiskURI whose metadata maps the backup key, chosen by
        /// isSnapBackup, to snapshotId, and returns the first one's URI. If none matches, false is
        /// returned with a message naming both the ID and the blob.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetSnapshotURI(string strDiskURI, string snapshotId, bool isSnapBackup, out string strSnapshotURI)
        {
            strSnapshotURI = "";
            try
            {
                string strBackupKeyName = (isSnapBackup) ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";

                Tuple<string, string> metadataFilter = new Tuple<string, string>(strBackupKeyName, snapshotId);
                var listSnapshots = m_storage.GetBlobSnapshots(strDiskURI, metadataFilter);

                if (listSnapshots == null || listSnapshots.Count < 1)
                {
                    m_lastErrorString = string.Format("There are no snapshots with SnapshotID {0} for Blob {1}", snapshotId, strDiskURI);
                    AzureLogger.error("GetSnapshotURI Error {0}", m_lastErrorString);
                    return false;
                }

                strSnapshotURI = listSnapshots[0].uri;

                return true;
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("GetSnapshotURI Exception {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Spaces are removed from the region name first, so "East US" becomes "EastUS". A name
        /// that is empty after that returns null without touching the error state.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the called method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SStorageAccountInfoLib> GetStorageAccountInfoListForRegion(string region, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            List<SStorageAccountInfoLib> storageAccountInfoList = null;

            region = region.Replace(" ", string.Empty);
            if (!string.IsNullOrEmpty(region))
            {
                storageAccountInfoList = m_storage.GetStorageAccountInfoList(region, nBasicPropFlags, nExPropFlags);

                if (storageAccountInfoList == null)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                }
            }

            return storageAccountInfoList;
        }

        /// <summary>
        /// Narrows the listing to the location of the given resource group when that group exists.
        /// An empty or unknown group leaves the location empty, which makes the storage helper list
        /// every account in the subscription.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the calls to helper methods")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_resource object is shared and cannot be freed by this function")]
        public override List<SStorageAccountInfoLib> GetStorageAccountInfoList(string resourceGroup, UInt64 nBasicPropFlags, int nExPropFlags,
                                                                                                            Boolean bIncludeManagedStorageAccounts)
        {
            string sLocation = "";

            if (!string.IsNullOrEmpty(resourceGroup))
            {
                var resourceGroupInfo = m_resource.GetResourceGroupInfo(resourceGroup);

                if (resourceGroupInfo != null)
                {
                    sLocation = resourceGroupInfo.strLocation;
                }
            }

            // If the location is not set, this will query all storage accounts in the subscription
            var storageAccountInfoList = m_storage.GetStorageAccountInfoList(sLocation, nBasicPropFlags, nExPropFlags);
            if (storageAccountInfoList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            return storageAccountInfoList;
        }

        /// <summary>
        /// Details of one storage account, returned directly from the storage helper. No error
        /// state is copied here.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
                   Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override SStorageAccountInfoLib GetStorageAccountInfo(string storageAccount, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            return m_storage.GetStorageAccountInfo(storageAccount, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// The outputs are preset to empty strings; the storage helper then supplies the table
        /// endpoint URL and access key.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetTableStorageAuthenticationInfo(string storageAccountName, out string tableStorageUrl, out string accessKey)
        {
            tableStorageUrl = "";
            accessKey = "";
            return m_storage.GetTableStorageAuthenticationInfo(storageAccountName, out tableStorageUrl, out accessKey);
        }

        /// <summary>
        /// A null list from the storage helper means failure, and its message is copied. The
        /// account is found by name alone.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the caller of API in Info layer")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override List<SBlobInfoLib> GetStorageAccountContainers(string resourceGroup, string storageAccount)
        {
            var containerList = new List<SBlobInfoLib>();
            containerList = m_storage.GetStorageAccountContainers(storageAccount);
            if (containerList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return containerList;
        }

        /// <summary>
        /// Lists blobs under a path in one container. A null result copies the storage message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the caller of API in Info layer")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override List<SBlobInfoLib> GetBlobsOnStorageAccount(string resourceGroup, string storageAccount, string container, string path)
        {
            var blobList = new List<SBlobInfoLib>();
            blobList = m_storage.GetBlobsOnStorageAccount(storageAccount, container, path);
            if (blobList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }
            return blobList;
        }

        /// <summary>
        /// Case-sensitive prefix test: "md-abc" counts as managed, "MD-abc" does not, and a null
        /// name throws.
        /// </summary>
        private bool IsManagedStorageAccount(string strStorageAccount)
        {
            return strStorageAccount.StartsWith("md-");
        }

        /// <summary>
        /// Lists every snapshot of one blob without a metadata filter. A null result copies the
        /// storage message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SBlobInfoLib> GetBlobSnapshots(string storageAccount, string container, string path)
        {
            var blobSnapshotList = m_storage.GetBlobSnapshots(storageAccount, container, path);
            if (blobSnapshotList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            return blobSnapshotList;
        }

        /// <summary>
        /// Same listing keyed by a blob info object instead of account, container and path.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SBlobInfoLib> GetBlobSnapshots(SBlobInfoLib blobInfo)
        {
            var blobSnapshotList = m_storage.GetBlobSnapshots(blobInfo);
            if (blobSnapshotList == null)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            return blobSnapshotList;
        }

        /// <summary>
        /// The out list is preset, then replaced by the storage helper's output from startOffset
        /// onward. On failure the storage message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetBlobPageRanges(string storageAccountName, string containerName, string blobName, string snapshot
                                              , Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            if (!m_storage.GetBlobPageRanges(storageAccountName, containerName, blobName, snapshot, startOffset, out blobPageRanges))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Page ranges for a blob given by URL. The flag tells the storage helper whether the URL
        /// carries a SAS token, and 0 is passed as the last argument in the same way as in
        /// GetManagedDiskPageRanges.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetBlobPageRangesForBlobURI(string url, Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges, bool bSASTokenURI)
        {
            if (!m_storage.GetBlobPageRanges(url, startOffset, out blobPageRanges, bSASTokenURI, 0))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Reads a managed snapshot's page ranges through the lazily built page-blob helper, using
        /// only the SAS URI and offset. An exception becomes false with its message, and
        /// blobPageRanges stays null on that path.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean GetPageRangesForManagedSnapshot(string SASTokenURI, string strResourceGroup,
                                                string strManagedDiskName, Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            bool bResult = false;
            blobPageRanges = null;
            try
            {
                bResult = BlobCommon.GetPageRangesForManagedSnapshot(SASTokenURI, startOffset,
                                                                     out blobPageRanges);
                
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetPageRangesForManagedSnapshot", "Exception - [{0}]", ex.ToString());
                bResult = false;

            }
            return bResult;
        }

        /// <summary>
        /// Pages that changed between two blob snapshot URLs, from startOffset, through the storage
        /// helper. Exceptions become false with their message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetBlobPageRangesDiff(string strCurrentSnapshotURL, string strPrevSnapshotURL,
                                                Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();

            try
            {
                if (!m_storage.GetBlobPageRangesDiff(strCurrentSnapshotURL, strPrevSnapshotURL, startOffset, out blobPageRanges))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works from two managed snapshot resource IDs: it gets a SAS URI for each, diffs them
        /// through GetBlobPageRangesDiffForManagedDiskURIs, and revokes both SAS tokens in the
        /// finally block whether the diff worked, failed or threw.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetBlobPageRangesDiffForManagedDisks(string strCurrentSnapshotID, string strPrevSnapshotID,
                                                Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = new List<SBlobPageRangeLib>();
            string strResourceGroup = "";
            string strCurrentSnapshotName = "";
            string strPrevSnapshotName = "";

            try
            {
                // A resource ID split on '/' starts with an empty element. For example,
                // "/subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/snapshots/snap1"
                // gives index 4 = "rg" and a last element of "snap1".
                string[] list = strCurrentSnapshotID.Split('/');
                strCurrentSnapshotName = list[list.Length - 1];
                strResourceGroup = list[4];

                // Get a SAS URI for the current snapshot
                string strCurrentSnapshotURI = "";
                if (!GetSASTokenURI(strResourceGroup, strCurrentSnapshotName, out strCurrentSnapshotURI))
                {
                    Console.WriteLine("Failed to get SAS URI for snapshot [{0}] in resource group [{1}]", strCurrentSnapshotName, strResourceGroup);
                }

                // Only the name is taken from the previous ID. Both the SAS request and the revoke
                // for that snapshot use the current snapshot's resource group.
                string[] list2 = strPrevSnapshotID.Split('/');
                strPrevSnapshotName = list2[list2.Length - 1];
                // Get a SAS token for the prev snapshot
                string strPrevSnapshotURI = "";
                if (!GetSASTokenURI(strResourceGroup, strPrevSnapshotName, out strPrevSnapshotURI))
                {
                    Console.WriteLine("Failed to get SAS URI for snapshot [{0}] in resource group [{1}]", strPrevSnapshotName, strResourceGroup);
                }

                // Get page ranges diff
                if (!GetBlobPageRangesDiffForManagedDiskURIs(strCurrentSnapshotURI, strPrevSnapshotURI, startOffset, out blobPageRanges))
                {
                    AzureLogger.error("Failed to get PageRangesDiff for Managed disk snapshot URIs [{0}] and [{1}]", strCurrentSnapshotURI, strPrevSnapshotURI);
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("GetBlobPageRangesDiffForManagedDisks Exception {0}", ex.ToString());
                return false;
            }
            finally
            {
                // Revoke SAS tokens for both snapshots
                RevokeSASToken(strResourceGroup, strCurrentSnapshotName);
                RevokeSASToken(strResourceGroup, strPrevSnapshotName);
            }

            return true;
        }

        /// <summary>
        /// Diffs two managed snapshot SAS URIs with the page-blob helper from startOffset. A false
        /// result copies that helper's message; an exception copies the exception's message and
        /// returns false.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
                   Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean GetBlobPageRangesDiffForManagedDiskURIs(string strCurrentSnapshotURL, string strPrevSnapshotURL,
                                                Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            blobPageRanges = null;
            bool bResult = false;

            try
            {
                bResult = BlobCommon.GetChangedPageRangesForManagedSnapshot(strCurrentSnapshotURL, 
                                                                                        strPrevSnapshotURL,
                                                                                        startOffset,
                                                                                        out blobPageRanges);
                if (!bResult)
                {
                    m_lastErrorString = BlobCommon.LastErrorString;
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetBlobPageRangesDiffForManagedDiskURIs", "Exception - [{0}]", ex.ToString());
            }

            return bResult;
        }

        /// <summary>
        /// Writes one page of a blob to a local file by page index. The resource group is accepted
        /// for the interface but not needed by the storage call.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlobPageToFile(string resourceGroup, string storageAccountName, string containerName, string blobName, int page,
                                                string localFileName)
        {
            return m_storage.DownloadBlobPageToFile(storageAccountName, containerName, blobName, page, localFileName);
        }

        /// <summary>
        /// Byte-addressed variant: downloads sizeInBytes bytes starting at offset into a local
        /// file.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override bool DownloadBlobPageToFile(string storageAccountName, string containerName, string blobName,
                                        Int64 offset, Int32 sizeInBytes, string localFileName)
        {
            return m_storage.DownloadBlobPageToFile(storageAccountName, containerName, blobName, offset, sizeInBytes, localFileName);
        }

        /// <summary>
        /// Downloads one page of the base blob into buffer, with bufferSize as the requested
        /// length. On failure the storage message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, Int64 page,
                                                    Int64 bufferSize, ref Byte[] buffer)
        {
            AzureLogger.debugLow("Downloading page [{0}]", page);

            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same page download, read from the named blob snapshot instead of the base blob.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlobPageToBuffer(string storageAccountName, string containerName, string blobName, string snapshot,
                                                        Int64 page, Int64 bufferSize, ref Byte[] buffer)
        {
            if (!m_storage.DownloadBlobPageToBuffer(storageAccountName, containerName, blobName, snapshot, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same page download through a SAS token URI. This is the form used once a managed disk or
        /// snapshot has been opened with GetSASTokenURI.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlobPageToBufferForURI(string strSASTokenURI, Int64 page,
                                Int64 bufferSize, ref Byte[] buffer)
        {
            AzureLogger.debugLow("Downloading page [{0}] of size [{1}] for URI [{2}]", page, bufferSize, strSASTokenURI);

            if (!m_storage.DownloadBlobPageToBuffer(strSASTokenURI, page, bufferSize, ref buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download page [{0}], Error Message [{1}]", page, m_lastErrorString);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes buffer as one page of the blob. The direct-upload flag passes through unchanged
        /// to the storage helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadBlobPageFromBuffer(string storageAccountName, string containerName, string blobName, Int64 page,
                                                    Byte[] buffer, bool bDirectUploadEnabled)
        {
            if (!m_storage.UploadBlobPageFromBuffer(storageAccountName, containerName, blobName, page, buffer, bDirectUploadEnabled))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes buffer at a byte offset into the named blob. UploadVhdFooter uses this to place
        /// the footer after the data area.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadBlobPageFromBufferForOffset(string storageAccountName, string containerName, string blobName, Int64 offset,
                                                    Byte[] buffer)
        {
            if (!m_storage.UploadBlobPageFromBufferForOffset(storageAccountName, containerName, blobName, offset, buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Offset write through a SAS URI, as used for disks created by
        /// CreateDirectUploadManagedDisk.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadBlobPageFromBufferForOffsetForURI(string SASUri, Int64 offset,
                                                                    Byte[] buffer)
        {
            if (!m_storage.UploadBlobPageFromBufferForOffset(SASUri, offset, buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }


        /// <summary>
        /// Downloads a whole page blob to a local file. On failure the storage message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadPageBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName,
                                                                string localFileName)
        {
            if (!m_storage.DownloadPageBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the container first. If that fails, nothing is uploaded and false is returned
        /// with only a log entry.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadPageBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName,
                                                            string localFileName)
        {
            // Create the container if doesn't exist
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }

            return m_storage.UploadPageBlobToStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }

        /// <summary>
        /// Downloads a whole block blob to a local file. On failure the storage message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlockBlobFromStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName,
                                                                string localFileName)
        {
            if (!m_storage.DownloadBlockBlobFromStorageAccount(storageAccountName, containerName, blobName, localFileName))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same container-first rule as the page blob upload before uploading the block blob.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadBlockBlobToStorageAccount(string resourceGroup, string storageAccountName, string containerName, string blobName,
                                                            string localFileName)
        {
            // Create the container if doesn't exist
            if (!m_storage.CreateStorageAccountContainer(storageAccountName, containerName))
            {
                AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", containerName, storageAccountName);
                return false;
            }

            return m_storage.UploadBlockBlobToStorageAccount(storageAccountName, containerName, blobName, localFileName);
        }

        /// <summary>
        /// Deploys a VM from an existing OS disk. The compute helper's extra flag between
        /// bCreatePublicIP and bDeployAsManagedVM is always passed false from here.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being deployed in Azure")]
        public override bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bDeployAsManagedVM)
        {
            if (!m_compute.DeployVMFromOSDisk(ref vm, osDisk, bCreatePublicIP, false, bDeployAsManagedVM))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the named blob through the storage helper. On failure the storage message is
        /// copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeletePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName)
        {
            if (!m_storage.DeleteBlob(storageAccountName, containerName, blobName))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes one named snapshot of a blob. The storage helper's result is returned as is.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override bool DeleteBlobSnapshot(string resourceGroup, string storageAccountName, string containerName, string blobName, string snapshot)
        {
            return m_storage.DeleteBlobSnapshot(storageAccountName, containerName, blobName, snapshot);
        }

        /// <summary>
        /// Deletes a blob snapshot given by its full URI, the same call the snapshot rollback paths
        /// use.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteBlobSnapshot(string resourceGroup, string blobUri)
        {
            return m_storage.DeleteBlobSnapshot(blobUri);
        }

        /// <summary>
        /// VM sizes offered in a location, passed straight from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute object is shared and cannot be freed by this function")]
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string location)
        {
            return m_compute.GetAvailableVMSizesInLocation(location);
        }

        /// <summary>
        /// VM sizes available to a resource group, which this class treats as a host.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SVMSizeInfoLib> GetAvailableVMSizesInHost(string resourceGroup)
        {
            return m_compute.GetAvailableVMSizesInResourceGroup(resourceGroup);
        }

        /// <summary>
        /// Details for one named size in one location, from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            return m_compute.GetVMSizeInfoForSize(sizeName, location);
        }

        /// <summary>
        /// Changes a page blob's size to pageBlobSize bytes. The storage helper's result is
        /// returned directly.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool ResizePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, Int64 pageBlobSize)
        {
            return m_storage.ResizePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        /// <summary>
        /// Creates an empty page blob of pageBlobSize bytes through the storage helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreatePageBlob(string resourceGroup, string storageAccountName, string containerName, string blobName, Int64 pageBlobSize)
        {
            return m_storage.CreatePageBlob(storageAccountName, containerName, blobName, pageBlobSize);
        }

        /// <summary>
        /// Closes the blob, then revokes the disk's SAS even if closing failed, so access granted
        /// for the upload is always withdrawn. Both steps must succeed for true. If both fail, the
        /// compute helper's message is the one kept, because it is written last.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool ClosePageBlobForURI(string managedDiskName, string resourceGroup, string SASUri)
        {
            // Close the blob first
            bool bResult = m_storage.ClosePageBlobForURI(SASUri);
            if (!bResult)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
            }

            // Revoke the SAS Token
            bool bRevoked = m_compute.RevokeSAS(managedDiskName, resourceGroup, SASUri);
            if (!bRevoked)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }

            return bResult && bRevoked;
        }

        /// <summary>
        /// Data-center view of one location from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SDCInfoLib GetDCInfoForDC(string location, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.GetDCInfoForDC(location, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Host view of one resource group from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SHostInfoLib GetHostInfoForHost(string resourceGroup, UInt64 nBasicPropFlags,
                                                                                    int nExPropFlags)
        {
            return m_compute.GetHostInfoForHost(resourceGroup, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Returns the VM's configuration JSON. The helper also reports the source resource group
        /// and location, which this method discards.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            string strSourceResourceGroup,  // unused output parameter for this context
                            strSourceLocation;  // unused output parameter for this context

            if (!m_compute.GetVMConfigurationForVM(resourceGroup, vmName, out vmConfigurationJson, out strSourceResourceGroup,
                                                    out strSourceLocation))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                m_lastErrorCode = m_compute.GetLastErrorCode();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores a VM through the compute helper, with every flag passed through unchanged. The
        /// error message and code are copied unconditionally, so after a success they hold whatever
        /// the helper last recorded. Warnings from the compute and network helpers are moved into
        /// this object and cleared there, so each restore reports only its own.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object +passed in is being deployed in Azure")]
        public override bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP,
                                        bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure,
                                        string dekBkp, string kekBkp, bool bCleanupStagingBlobs,
                                        bool bConvertFullVM, bool bRestoreConfigVMTags)
        {
            bool bResult = m_compute.RestoreVM(ref vm, osDisk, vmConfiguration, bCreatePublicIP, bIsInPlaceRestore,
                                                    bRestoreAsManagedVM, bCleanupOnFailure, dekBkp, kekBkp, bCleanupStagingBlobs,
                                                    bConvertFullVM, bRestoreConfigVMTags);

            m_lastErrorString = m_compute.GetLastErrorString();
            m_lastErrorCode = m_compute.GetLastErrorCode();

            AddWarnings(m_compute.GetWarnings());
            AddWarnings(m_network.GetWarnings());
            m_compute.ClearWarnings();
            m_network.ClearWarnings();

            return bResult;
        }

        /// <summary>
        /// Removes what a restore left behind for the VM and disks, according to the managed and
        /// from-snap flags. On failure the compute message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CleanupRestoreVM(ref SVMInfoLib vm, List<SDiskInfoLib> disks, bool bRestoreAsManagedVM, bool bRestoreFromSnap)
        {
            if (!m_compute.CleanupRestoreVM(ref vm, disks, bRestoreAsManagedVM, bRestoreFromSnap))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Existence check on one blob. The resource group is not needed by the storage call.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DoesBlobExist(string resourceGroup, string storageAccount, string container, string blobName)
        {
            return m_storage.CheckIfBlobExists(storageAccount, container, blobName);
        }

        /// <summary>
        /// Existence check on one container in a storage account.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DoesContainerExist(string resourceGroup, string storageAccount, string container)
        {
            return m_storage.DoesContainerExists(storageAccount, container);
        }

        /// <summary>
        /// Creates the container through the storage helper. On failure its message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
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
        /// Deletes a VM's backup snapshots older than nSnapshotExpiryInHours, except the sets
        /// listed to be skipped. Returns false if the VM name or group is missing or the VM cannot
        /// be found. Managed VMs have their snapshots and restore points aged out and empty restore
        /// point collections removed. Unmanaged VMs have each disk's streaming blob snapshots aged
        /// out, stopping at the first failing disk.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteExpiredSnapshots(string resourceGroup, string vmName, Int32 nSnapshotExpiryInHours,
                                                    List<string> snapshotSetIDsToSkip)
        {
            try
            {
                if (String.IsNullOrEmpty(vmName) || String.IsNullOrEmpty(resourceGroup))
                {
                    return false;
                }

                List<string> snapshotSetGUIDsToSkip = new List<string>();
                if (snapshotSetIDsToSkip?.Count > 0)
                {
                    // Skip IDs may be plain GUIDs or canonical set IDs, and both are reduced to
                    // GUIDs for the snapshot deletion; the restore point deletion takes the
                    // caller's list, whose restore point ids it compares.
                    foreach (var snapshotSetId in snapshotSetIDsToSkip)
                    {
                        // snapshotSetId is in the CCanonicalSnapshot ID format, extract guid from it
                        //  or set it just GUID.
                        if (String.IsNullOrEmpty(snapshotSetId))
                        {
                            continue;
                        }

                        Guid guidId;
                        // For example, a plain GUID string is added as is, a canonical ID adds
                        // only its GUID part, and anything else is logged and ignored.
                        if (Guid.TryParse(snapshotSetId, out guidId)) // set skip just guid
                        {
                            snapshotSetGUIDsToSkip.Add(snapshotSetId);
                            continue;
                        }

                        // Set skip id to guid from canonical id
                        if (CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
                        {
                            string guid = CanonicalSnapshotSet.GetSnapshotSetGUIDFromId(snapshotSetId);

                            if (!String.IsNullOrEmpty(guid))
                            {
                                AzureLogger.Debug("DeleteExpiredSnapshots",
                                                    "Found canonical set id with GUID [{0}] in set skip list.  Adding to GUID skip list",
                                                    guid);
                                snapshotSetGUIDsToSkip.Add(guid);
                            }
                        }
                        // Else we'll just ignore the skip list
                        else
                        {
                            AzureLogger.Error("DeleteExpiredSnapshots",
                                 "Could not parse the given snapshot set id [{0}]. Ignorning id", snapshotSetId);
                        }
                    }
                }

                // The lookup's error code lands directly in m_lastErrorCode, so it is already set
                // if the VM is not found.
                var vmInfo = m_compute.GetVMInfoForVMByName(resourceGroup, vmName, (ulong)SVMInfoFlag.PROP_DISK_LIST,
                                                            0, out m_lastErrorCode);

                if (vmInfo == null || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.Error("DeleteExpiredSnapshots", "Failed to find VM [{0}] in resource group [{1}]",
                        vmName, resourceGroup);

                    return false;
                }

                if(vmInfo.bManagedVM)
                {
                    // Both deletions run even if the first fails. The collection cleanup then runs
                    // with its result ignored, and only the first two results decide the return
                    // value.
                    bool bComputeSnapshotsDeleted = m_compute.DeleteExpiredManagedDiskSnapshots(ref vmInfo, nSnapshotExpiryInHours,
                                                        snapshotSetGUIDsToSkip);

                    bool bComputeRestorePointsDeleted =  m_compute.DeleteExpiredRestorePoints(resourceGroup, vmName, nSnapshotExpiryInHours,
                                                        snapshotSetIDsToSkip);

                    m_compute.CleanupEmptyRestorePointsCollections(nSnapshotExpiryInHours, false);

                    if(!bComputeSnapshotsDeleted || !bComputeRestorePointsDeleted)
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                        AddWarnings(m_compute.GetWarnings());
                        m_compute.ClearWarnings();
                        return false;
                    }
                }
                else if (vmInfo.diskList != null)
                {
                    // Each disk's media link identifies its blob. The first failing disk ends the
                    // loop, leaving later disks unprocessed.
                    foreach (var diskInfo in vmInfo.diskList)
                    {
                        // Only the streaming backup key is passed to the storage helper here.
                        if (!m_storage.DeleteExpiredSnapshots(diskInfo.strMediaLink, nSnapshotExpiryInHours, "__GX_BACKUP__", snapshotSetGUIDsToSkip))
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            return false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Image tree below the given parent node, from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            var images = m_compute.BrowseImages(parent);
            return images;
        }

        /// <summary>
        /// Region nodes below the given parent, from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            var regions = m_compute.BrowseRegions(parent);
            return regions;
        }

        /// <summary>
        /// Storage account nodes below the given parent, from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            var storageAccounts = m_compute.BrowseStorageAccounts(parent);
            return storageAccounts;
        }

        /// <summary>
        /// Tag nodes below the given parent, from the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            var tags = m_compute.BrowseTags(parent);
            return tags;
        }

        /// <summary>
        /// Reverts each disk's blob, in list order, to the snapshot whose streaming-key metadata
        /// equals snapshotId. The first failure stops the loop, leaving earlier disks reverted and
        /// later ones unchanged.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool RevertBlobSnapshots(List<SDiskInfoLib> inputDiskList, string snapshotId)
        {
            try
            {
                foreach(SDiskInfoLib diskInfo in inputDiskList)
                {
                    if(!m_storage.RevertSnapshot(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName, "__GX_BACKUP__", snapshotId))
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        AzureLogger.error("Failed to revert snapshot on blob. Error - [{0}]", m_lastErrorString);
                        return false;
                    }
                }

                return true;
            }
            catch(System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Counts a VM's streaming backup snapshots, using the compute helper for managed VMs and
        /// GetUnmanagedVMSnapshotCount for unmanaged ones. The VM is looked up by ID, and that
        /// lookup's error code goes straight into m_lastErrorCode.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetVMSnapshotCount(string vmGUID, string vmNameHint,
                                        out int snapshotCount)
        {
            snapshotCount = 0;
            bool bResult = false;

            try
            {
                var vmInfo = m_compute.GetVMInfoForVMByID(vmGUID, (ulong) SVMInfoFlag.PROP_DISK_LIST, 0, out m_lastErrorCode);

                if (vmInfo == null || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("GetVMSnapshotCount Could not find VM [{0}][{1}]", vmNameHint, vmGUID);
                    m_lastErrorString = m_compute.GetLastErrorString();
                    return false;
                }

                if(vmInfo.bManagedVM)
                {
                    // Get a count of Managed snapshots
                    bResult = m_compute.GetManagedVMStreamingSnapshotCount(vmInfo, out snapshotCount);
                    if(!bResult)
                    {
                        m_lastErrorString = m_compute.GetLastErrorString();
                    }
                }
                else
                {
                    // Unmanaged VM
                    bResult = GetUnmanagedVMSnapshotCount(vmInfo, out snapshotCount);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetVMSnapshotCount", "Exception {0}", ex.ToString());
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Counts the snapshots of one managed disk with the compute helper's graph query.
        /// bSnapBackup selects which kind is counted.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetManagedDiskSnapshotCount(string diskResourceId, bool bSnapBackup, out int snapshotCount)
        {
            snapshotCount = 0;
            bool bResult = false;

            try
            {
                bResult = m_compute.GetManagedDiskSnapshotCountFromGraph(diskResourceId, bSnapBackup, out snapshotCount);
                if (!bResult)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetManagedDiskSnapshotCount", "Exception {0}", ex.ToString());
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Counts a VM's restore points of the kind bSnapBackup selects, through the compute
        /// helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetVMRestorePointCount(string vmResourceGroup, string vmName, bool bSnapBackup, out int restorePointCount)
        {
            restorePointCount = 0;
            bool bResult = false;

            try
            {
                bResult = m_compute.GetVMRestorePointCount(vmResourceGroup, vmName, bSnapBackup, out restorePointCount);
                if (!bResult)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("GetVMRestorePointCount", "Exception {0}", ex.ToString());
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Returns the smallest per-disk count of streaming snapshots, because a backup point is
        /// only usable if every disk has it. For example, disks with 5 and 3 streaming snapshots
        /// give 3. Snapshots carrying the snap-backup key are not counted. A disk with no snapshots
        /// at all ends the scan early with true and the count reached so far, which is 0 if it is
        /// the first disk.
        /// </summary>
        public bool GetUnmanagedVMSnapshotCount(SVMInfoLib vmInfo, out int snapshotCount)
        {
            snapshotCount = 0;

            try
            {
                // The filter pairs the streaming key with an empty value, the same form
                // GetBlobSnapshotCount uses.
                var metadataFilter = new Tuple<string, string>("__GX_BACKUP__", "");

                foreach (SDiskInfoLib diskInfo in vmInfo.diskList)
                {
                    List<SBlobInfoLib> snapshotList = m_storage.GetBlobSnapshots(diskInfo.strMediaLink, metadataFilter);

                    if (snapshotList == null || snapshotList.Count == 0)
                    {
                        // If one disk doesn't have snapshots, we won't consider it for the count
                        // The caller will display snapshots if atleast one blob has snapshots
                        //
                        AzureLogger.DebugLow("GetUnmanagedVMSnapshotCount", "Blob [{0}] doesn't have any snapshot", diskInfo.strName);
                        return true;
                    }

                    int diskSnapshotCount = 0;

                    foreach (var snapshotInfo in snapshotList)
                    {
                        // Don't count standalone backup snapshots
                        if (snapshotInfo.metadata.ContainsKey("__GX_BACKUP__SNAP__"))
                            continue;

                        // Count it as a streaming backup snapshot
                        ++diskSnapshotCount;
                    }

                    if (snapshotCount == 0)
                    {
                        // First disk
                        snapshotCount = diskSnapshotCount;
                    }
                    else
                    {
                        // Get minimum count of snapshots
                        snapshotCount = Math.Min(diskSnapshotCount, snapshotCount);
                    }
                }
            }
            catch (System.Exception ex)
            {
                AzureLogger.error("Exception {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

            AzureLogger.Debug("GetUnmanagedVMSnapshotCount", "Counted [{0}] streaming backup snapshots for unmanaged VM [{1}]",
                                                            snapshotCount, vmInfo.strDisplayName);

            return true;
        }

        /// <summary>
        /// Number of snapshots of one blob listed under the key chosen by isSnapBackup. A return of
        /// 0 covers no snapshots, a listing failure and an exception alike, and the error string is
        /// set in each case.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override int GetBlobSnapshotCount(string storageAccount, string container, string blobName,
                                                bool isSnapBackup)
        {
            Int32 nSnapshotCount = 0;

            try
            {
                string strBackupKeyName = "";
                if(isSnapBackup)
                {
                    strBackupKeyName = "__GX_BACKUP__SNAP__";
                }
                else 
                {
                    strBackupKeyName = "__GX_BACKUP__";
                }

                var metadataFilter = new Tuple<string, string>(strBackupKeyName, "");
                List<SBlobInfoLib> snapshotList = m_storage.GetBlobSnapshots(storageAccount, container, blobName, metadataFilter);

                if (snapshotList == null || snapshotList.Count == 0)
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Blob [{0}] doesn't have any snapshot", blobName);
                    return 0;
                }

                nSnapshotCount = snapshotList.Count;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
            }
            return nSnapshotCount;
        }

        /// <summary>
        /// Copies the blob snapshot marked with snapshotId, under the chosen key, into a new blob
        /// and returns its URI. An exception is only logged and returns false without touching the
        /// error string.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreateDiskFromSnapshot(string sourceDiskUri, string destStorageAccount, string container, string blobName, string snapshotId,
                                                        out string destinationUri, bool isSnapBackup, bool isSASTokenURI)
        {
            string strBackupKeyName = "";
            if (isSnapBackup)
            {
                strBackupKeyName = "__GX_BACKUP__SNAP__";
            }
            else
            {
                strBackupKeyName = "__GX_BACKUP__";
            }

            destinationUri = "";
            try
            {
                if (!m_storage.CreateDiskFromSnapshot(sourceDiskUri, destStorageAccount, container, blobName, strBackupKeyName, snapshotId, out destinationUri, isSASTokenURI))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception {0}", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Creates a managed disk from either a VM restore point or a snapshot set. When
        /// snapshotSetId is a restore point resource ID, the restore point path is used, and it
        /// needs no VM configuration, snap-backup or managed-snapshot flags. Otherwise the snapshot
        /// path receives all of them. Availability zones arrive as one string and are split by
        /// AzureUtils before either call.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreateManagedDiskFromSnapshot(string strSourceDiskID, string strSourceLocation,
            string snapshotSetId, string strManagedDiskName, string strResourceGroup,
            string strLocation, string strVMSize, string strDiskSku, string strVMConfigJSON,
            bool bSnapBackup, bool bOSDisk, bool bManagedDiskSnapshot, bool bIsInPlaceRestore,
            string strAvailabilityZones, string diskEncryptionSetTypeId, 
            string diskEncryptionSetResourceId,

            out string strManagedDiskID)
        {
            strManagedDiskID = "";
            try
            {
                bool bResult = false;

                if (RestorePointUtils.IsRestorePointResourceId(snapshotSetId))
                {
                    bResult = m_compute.CreateManagedDiskFromRestorePoint(strSourceDiskID, strSourceLocation, 
                                                                snapshotSetId,
                                                                strResourceGroup, strManagedDiskName, strLocation, strVMSize, strDiskSku, 
                                                                bOSDisk, bIsInPlaceRestore,
                                                                AzureUtils.GetAvailabilityZoneListFromString(strAvailabilityZones),
                                                                diskEncryptionSetTypeId,
                                                                diskEncryptionSetResourceId,
                                                                out strManagedDiskID);
                }
                else
                {
                    bResult = m_compute.CreateManagedDiskFromSnapshot(strSourceDiskID, strSourceLocation, snapshotSetId,
                                                                strManagedDiskName, strResourceGroup, strLocation, strVMSize, strDiskSku,
                                                                strVMConfigJSON, bSnapBackup, bOSDisk, bManagedDiskSnapshot, bIsInPlaceRestore,
                                                                AzureUtils.GetAvailabilityZoneListFromString(strAvailabilityZones),
                                                                diskEncryptionSetTypeId,
                                                                diskEncryptionSetResourceId,
                                                                out strManagedDiskID);
                }
                if(!bResult)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }

                return bResult;
            }
            catch (Exception ex)
            {
                AzureLogger.error("CreateManagedDiskFromSnapshot Exception {0}", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Snapshots of a managed disk that belong to a set, searched in the given resource group
        /// with optional GUID validation. _DeleteVMSnapshot relies on the same compute helper call.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo,
                                                                string snapshotSetId,
                                                                bool bSnapBackup,
                                                                string resourceGroup,
                                                                bool bValidateSnapshotGUID)

        {
            var snapshotList = m_compute.GetManagedDiskSnapshots(diskInfo, snapshotSetId,
                                                                         bSnapBackup,
                                                                        resourceGroup, bValidateSnapshotGUID);
            if (snapshotList == null)
            {
                m_lastErrorString = m_compute.GetLastErrorString();

            }
            return snapshotList;
        }

        /// <summary>
        /// An empty source disk ID means failure, and the compute message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the callers of this method")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetSourceDiskForSnapshot(string strSnapshotID, out string strSourceDiskID)
        {
            strSourceDiskID = m_compute.GetSourceDiskForSnapshot(strSnapshotID);
            if (String.IsNullOrEmpty(strSourceDiskID))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Details of one managed snapshot given its resource ID. On failure the compute message is
        /// copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetManagedDiskSnapshotInfo(string snapshotResourceId, out SManagedSnapshotInfoLib snapshotInfo)
        {
            bool bResult = m_compute.GetManagedDiskSnapshotInfo(snapshotResourceId, out snapshotInfo);
            if (!bResult)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }
            return bResult;
        }

        /// <summary>
        /// Finds the snapshot of one source disk that belongs to a set, optionally within a
        /// resource group. bSnap selects which kind.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetManagedDiskSnapshotInfoForSnapshotGUID(string strSourceDiskID, string snapshotSetId,
                                                                    bool bSnap,
                                                                    out SManagedSnapshotInfoLib snapshotInfo,
                                                                    string strResourceGroup)
        {
            if (!m_compute.GetManagedSnapshotInfoBySourceId(strSourceDiskID, snapshotSetId, bSnap,
                                                            out snapshotInfo, strResourceGroup))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a SAS URI for the named resource, reads its page ranges from startOffset, then
        /// revokes the SAS. The revoke runs on both the success path and the failure path.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetManagedDiskPageRanges(string strResourceGroup, string strDiskName,
                                                    Int64 startOffset, out List<SBlobPageRangeLib> blobPageRanges)
        {
            Int32 nSASTokenAccessDuration = AzureUtils.GetSASTokenAccessDuration();

            // Get SAS Token URI for the managed disk
            string strSASTokenURI = "";
            this.GetSASTokenURI(strResourceGroup, strDiskName, out strSASTokenURI);

            // Get the page ranges
            string url = "";
            this.GetSASTokenURI(strResourceGroup, strDiskName, out url);

            if (!m_storage.GetBlobPageRanges(url, startOffset, out blobPageRanges, true, 0))
            {
                RevokeSASToken(strResourceGroup, strDiskName);

                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            RevokeSASToken(strResourceGroup, strDiskName);

            return true;
        }

        /// <summary>
        /// Same SAS-then-revoke pattern: the token is revoked whether the page download succeeds or
        /// not.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadManagedDiskPageToFile(string strResourceGroup, string strDiskName, Int32 page,
                                            string localFileName)
        {
            string strSASTokenURI = "";
            this.GetSASTokenURI(strResourceGroup, strDiskName, out strSASTokenURI);

            if (!m_storage.DownloadBlobPageToFile(strSASTokenURI, page, localFileName, true))
            {
                RevokeSASToken(strResourceGroup, strDiskName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            RevokeSASToken(strResourceGroup, strDiskName);
            return true;
        }

        /// <summary>
        /// Stores whatever size the storage helper reports and always returns true. Callers must
        /// judge the size itself.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_storage object is shared and cannot be freed by this function")]
        public override Boolean GetBlobSizeInBytes(string strURI, ref Int64 blobSizeInBytes)
        {
            blobSizeInBytes = m_storage.GetBlobSizeInBytes(strURI);
            return true;
        }

        /// <summary>
        /// Read-access SAS URI for any resource ID, valid for the duration AzureUtils configures.
        /// It is withdrawn later with RevokeSASTokenById.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetSASTokenURIById(string resourceId, out string strSASTokenURI)
        {
            Int32 nSASTokenAccessDuration = AzureUtils.GetSASTokenAccessDuration();
            
            strSASTokenURI = "";
            if (!m_compute.GetReadAccessSASTokenURIById(resourceId, nSASTokenAccessDuration,
                                    ref strSASTokenURI))
            {
                AzureLogger.debugLow("Failed to get a new SAS token URI for resource [{0}]",
                                       resourceId);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read-access SAS URI for a resource given by group and name, always requested with
        /// resource type ManagedSnapshots. It is paired with RevokeSASToken for the same group and
        /// name.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetSASTokenURI(string strResourceGroup, string strManagedDiskName, out string strSASTokenURI)
        {
            Int32 nSASTokenAccessDuration = AzureUtils.GetSASTokenAccessDuration();

            strSASTokenURI = "";
            if (!m_compute.GetReadAccessSASTokenURI(strResourceGroup, strManagedDiskName, 
                                                    nSASTokenAccessDuration, ref strSASTokenURI, EResourceType.ManagedSnapshots))
            {
                AzureLogger.debugLow("Failed to get a new SAS token URI for Snapshot [{0}] in Resource Group [{1}]",
                                        strManagedDiskName, strResourceGroup);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Withdraws a SAS granted through GetSASTokenURIById. On failure the compute message is
        /// copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool RevokeSASTokenById(string resourceId)
        {
            if (!m_compute.RevokeSASToken(resourceId))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Withdraws a SAS granted through GetSASTokenURI. The page-range and download paths call
        /// it after each use.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            if (!m_compute.RevokeSASToken(strResourceGroup, strSnapshotName))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the connection's storage access token and always reports success.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetStorageAccessToken( out string strStorageAccessToken)
        {
            // We don't use AccessToken at all.  This is included for backward compatibility
            strStorageAccessToken = m_connection.GetStorageAccessToken();
            return true;
        }

        /// <summary>
        /// Fills in a missing location from the network's resource group before creating the
        /// network. If the group is unknown, the location stays empty and is passed on that way.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being deployed in Azure")]
        public override bool CreateVirtualNetwork(ref SNetworkInfoLib network)
        {
            try
            {
                if (String.IsNullOrEmpty(network.location) && !String.IsNullOrEmpty(network.resourceGroup))
                {
                    SHostInfoLib resourceGroupInfo = m_resource.GetResourceGroupInfo(network.resourceGroup);

                    if(resourceGroupInfo != null)
                    {
                        network.location = resourceGroupInfo.strLocation;
                    }
                }

                if (!m_network.CreateVirtualNetwork(ref network))
                {
                    m_lastErrorString = m_network.GetLastErrorString();
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes a virtual network through the network helper. Exceptions become false with their
        /// message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteVirtualNetwork(SNetworkInfoLib network)
        {
            try
            {
                if (!m_network.DeleteVirtualNetwork(ref network))
                {
                    m_lastErrorString = m_network.GetLastErrorString();
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies a snapshot blob into a backup blob in the given account and container, and
        /// returns its URI.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CreateBackupBlobFromSnapshot(string sourceDiskUri, string storageAccount, string container, string blobName,
                                                        out string destinationUri)
        {
            destinationUri = "";

            try
            {
                if(!m_storage.CreateBackupBlobFromSnapshot(sourceDiskUri, storageAccount, container, blobName, out destinationUri))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes staging blobs for the given URI. No result is reported.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override void CleanupStagingBlobs(string uri)
        {
            m_storage.CleanupStagingBlobs(uri);
        }

        /// <summary>
        /// Reads a whole block blob into a string. DownloadVMConfig uses this to fetch saved VM
        /// configurations.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DownloadBlockBlobToString(string storageAccountName, string containerName, string blobName, out string buffer)
        {
            if (!m_storage.DownloadBlockBlobToString(storageAccountName, containerName, blobName, out buffer))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to download blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uploads length bytes of buffer starting at startIndex as a block blob.
        /// CloneStagingResources uses this for the rewritten configuration.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool UploadBlockBlobFromBuffer(string storageAccountName, string containerName, string blobName,
                                        Byte[] buffer, Int32 startIndex, Int32 length)
        {
            if (!m_storage.UploadBlockBlobFromBuffer(storageAccountName, containerName, blobName, buffer, startIndex, length))
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to upload blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Records a VM deployment for later instead of deploying now, passing the restore inputs
        /// and the config file name on to the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "lib object passed in is being deployed in Azure")]
        public override bool DelayVMDeployment(ref SVMInfoLib vm, string osDisk, string vmConfiguration,
                                        bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM,
                                        string dekBkp, string kekBkp, string configFileName)
        {
            if (!m_compute.DelayVMDeployment(ref vm, osDisk, vmConfiguration,
                                                            bCreatePublicIP, bIsInPlaceRestore, bRestoreAsManagedVM,
                                                            dekBkp, kekBkp, configFileName))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// A size of 0 is treated as a failure and the storage message is copied, so an empty blob
        /// looks the same as a failed query.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Int64 GetBlockBlobSize(string storageAccountName, string containerName, string blobName)
        {
            Int64 blobSize = m_storage.GetBlockBlobSize(storageAccountName, containerName, blobName);
            if (blobSize == 0)
            {
                m_lastErrorString = m_storage.GetLastErrorString();
                AzureLogger.debug("Failed to get blob size for blob [{0}], Error Message [{1}]", blobName, m_lastErrorString);
            }
            return blobSize;
        }

        /// <summary>
        /// Deploys a VM from configuration JSON. CloneVMFromConfig calls it with staging-blob
        /// cleanup turned off.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute object is shared and cannot be freed by this function")]
        public override bool DeployVMFromConfig(string vmConfiguration, ref SVMInfoLib vm, bool bCleanupStagingBlobs)
        {

            if (!m_compute.DeployVMFromConfig(vmConfiguration, ref vm, bCleanupStagingBlobs))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes disposable blobs from every storage account in one region. Only the "vhds"
        /// container is scanned, and a blob's snapshots are deleted before the blob itself, so a
        /// blob whose snapshots could not all be removed is kept. Failures do not stop the scan.
        /// The result is false if any failure occurred, with the storage helper's last message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteExpiredDisks(string regionName, DateTime expiredTime)
        {
            // An empty resource group makes GetStorageAccountInfoList return every account in the
            // subscription.
            List<SStorageAccountInfoLib> storageAccountInfoList = GetStorageAccountInfoList("", 0, 0, false);
            if (storageAccountInfoList == null)
            {
                return false;
            }

            bool bFailures = false;
            foreach (SStorageAccountInfoLib storageAccountInfo in storageAccountInfoList)
            {
                // The region match is an exact, case-sensitive string comparison with the
                // account's location.
                if (storageAccountInfo.strLocation == regionName)
                {
                    string containerName = "vhds";
                    List<SBlobInfoLib> blobInfoList = GetBlobsOnStorageAccount(storageAccountInfo.strResourceGroup, 
                                                            storageAccountInfo.strName, containerName, 
                                                            "");
                    if (blobInfoList == null)
                    {
                        bFailures = true;
                        continue;
                    }

                    foreach (var blobInfo in blobInfoList)
                    {
                        // The storage helper decides disposability from the blob and expiredTime.
                        // Only blobs it approves are touched.
                        if (m_storage.IsBlobDisposable(storageAccountInfo.strName, containerName,
                                                        blobInfo.name, expiredTime))
                        {
                            if (!m_storage.DeleteAllSnapshotsForBlob(blobInfo))
                            {
                                // ignore delete if snapshot exist
                                bFailures = true;
                            }
                            else if (!m_storage.DeleteBlob(storageAccountInfo.strName, containerName, blobInfo.name))
                            {
                                bFailures = true;
                            }
                        }
                    }
                }
            }

            if (bFailures)
            {
                AzureLogger.error("Atleast one or more eligible blobs failed to delete - {0}", m_storage.m_lastErrorString);

                m_lastErrorString = string.Format("Atleast one or more eligible blobs failed to delete - {0}", 
                                                                            m_storage.m_lastErrorString);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The error string is cleared first, so a success leaves it empty. Any return value other
        /// than 1 counts as failure and copies the database helper's message.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override int RefreshDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags,
                                                                   string tagName, string tagValue,
                                                                   SDBInstanceFilterLib dbInstanceFilter)
        {
            m_lastErrorString = "";
            int ret = m_database.RefreshDBInstanceInfoList(nBasicPropFlags, nExPropFlags,
                                                                tagName, tagValue, dbInstanceFilter);
            if (ret != 1)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }

            return ret;
        }

        /// <summary>
        /// Clears the error string and returns the database helper's list as given.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SDBInstanceInfoLib> GetDBInstanceInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            m_lastErrorString = "";

            List<SDBInstanceInfoLib> ret = m_database.GetDBInstanceInfoList(nBasicPropFlags, nExPropFlags);

            return ret;
        }

        /// <summary>
        /// Fetches the VM first, because the cleanup needs its disk list. A missing VM or a failed
        /// cleanup returns false with the compute message and the lookup's error code.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CleanupStagingResources(string vmName, string resourceGroup)
        {
            SVMInfoLib vmInfo;
            WrapperErrorCode wrapperErrorCode;

            // Fetch the VM info
            vmInfo = m_compute.GetVMInfoForVMByName(resourceGroup, vmName, (ulong) SVMInfoFlag.PROP_DISK_LIST, 
                                                    0, out wrapperErrorCode);
        
            bool bResult = !string.IsNullOrEmpty(vmInfo?.strName);
            if (bResult)
            {
                // Delete any remaining snapshot resources
                bResult = m_compute.CleanupStagingResources(resourceGroup, ref vmInfo);
            }
            if (!bResult)
            {
                m_lastErrorString = m_compute.LastErrorString;
                m_lastErrorCode = wrapperErrorCode;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes each listed blob that still exists. Delete failures are only logged, so the loop
        /// always covers every disk and nothing is reported to the caller.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "SDiskInfoLib m_lastErrorString")]
        void _CleanupStagingBlobs(ref SVMInfoLib vm, List<SDiskInfoLib> diskList)
        {
            AzureLogger.debug("Cleaning up staging Blobs ...");

            foreach (SDiskInfoLib disk in diskList)
            {
                if(m_storage.CheckIfBlobExists(disk.strStorageAccount, disk.strContainer, disk.strName))

                {
                    AzureLogger.debugLow("Cleaning up staging blob [{0}] in Storage Account [{1}][{2}]",
                                            disk.strName, disk.strStorageAccount, disk.strContainer);

                    if (!m_storage.DeleteBlob(disk.strStorageAccount, disk.strContainer, disk.strName))
                    {
                        AzureLogger.error("Failed to cleanup staging blob [{0}] in Storage Account [{1}][{2}]",
                                                disk.strName, disk.strStorageAccount, disk.strContainer);
                    }
                    else
                    {
                        AzureLogger.debug("Successfully cleaned up staging blob [{0}] in Storage Account [{1}][{2}]",
                                                disk.strName, disk.strStorageAccount, disk.strContainer);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the blob's media link URI, then has the compute helper delete the disks in the
        /// resource group that were created from that URI. An empty URI means the lookup failed.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool DeleteDisksOriginatingFromBlob(string resourceGroup, string storageAccount,
                                       string container, string blobName)
        {
            string uri = m_storage.GetBlobMediaLinkUri(storageAccount, container, blobName);

            if (uri == String.Empty)
            {
                AzureLogger.error("Failed to get blob media link - {0}", m_storage.m_lastErrorString);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            if (!m_compute.DeleteDisksOriginatingFromBlob(resourceGroup, uri))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Managed disks read resource tags, and unmanaged disks read blob metadata. On failure the
        /// message comes from whichever helper matches the disk's kind.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "()")]
        public override bool GetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, ref List<SInventoryInfoLib> tags)
        {
            if (disk.isManagedDisk && m_compute.GetManagedDiskTags(resourceGroup, disk.strName, out tags))
            {
                return true;
            }
            else if (!disk.isManagedDisk && m_storage.GetBlobMetadata(disk.strStorageAccount, disk.strContainer, 
                                                                            disk.strName, out tags, true))
            {
                return true;
            }

            AzureLogger.error("Failed to get tag information for disk [{0}]", disk.strName);

            m_lastErrorString = disk.isManagedDisk ? m_compute.GetLastErrorString() : m_storage.GetLastErrorString();
            
            return false;
        }

        /// <summary>
        /// The write counterpart of GetDiskTagInfo, with the same routing by disk kind.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool SetDiskTagInfo(string resourceGroup, SDiskInfoLib disk, List<SInventoryInfoLib> tags)
        {
            if (disk.isManagedDisk && m_compute.SetManagedDiskTags(resourceGroup, disk.strName, tags))
            {
                return true;
            }
            else if (!disk.isManagedDisk && m_storage.SetBlobMetadata(disk.strStorageAccount, disk.strContainer, 
                                                                        disk.strName, tags))
            {
                return true;
            }

            AzureLogger.error("Failed to set tag information for disk [{0}]", disk.strName);

            m_lastErrorString = disk.isManagedDisk ? m_compute.GetLastErrorString() : m_storage.GetLastErrorString();

         
            return false;
        }

        /// <summary>
        /// Three steps, each run only after the previous one succeeded: create an empty managed
        /// disk, get a write SAS for it, then prepare it for direct page upload. A failure after
        /// the disk exists deletes it again, and a failure in the first step has nothing to delete.
        /// sasToken is the URI callers then write pages through, and ClosePageBlobForURI closes it
        /// and revokes it.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
                Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean CreateDirectUploadManagedDisk(string resourceGroup, string managedDiskName,
                                                        string region, Int64 diskSize, Boolean isOSDisk,
                                                        string vmSize, string firmware,
                                                        string availabilityZones, string diskEncryptionSetTypeId, 
                                                        string diskEncryptionSetResourceId, string creationDataType,
                                                        string  diskSku, bool bIsInPlaceRestore,
                               ref string strManagedDiskID, ref string createdDiskName, ref string sasToken)
        {
            List<string> avZoneList = AzureUtils.GetAvailabilityZoneListFromString(availabilityZones);
            AzureLogger.Debug("CreateDirectUploadManagedDisk", "Creating managed disk from name [{0}] in resource group [{1}], region=[{2}], diskSize=[{3}], isOsDisk=[{4}], vmSize=[{5}], firmware=[{6}], avZones=[{7}], desType=[{8}], desResId=[{9}], createOption=[{10}]",
                                                        managedDiskName, resourceGroup, region, diskSize, isOSDisk, vmSize, firmware, availabilityZones, 
                                                            diskEncryptionSetTypeId, diskEncryptionSetResourceId,
                                                            creationDataType);

            bool bResult = m_compute.CreateManagedDisk(resourceGroup, managedDiskName, diskSize, region,
                                                        isOSDisk, vmSize, firmware, avZoneList,
                                                        diskEncryptionSetTypeId, diskEncryptionSetResourceId,
                                                        creationDataType, diskSku, bIsInPlaceRestore,
                                                        ref strManagedDiskID,
                                                        ref createdDiskName);

            // Starts false, so a failed creation returns false without running the later steps.
            bool bSuccess = false;
            if(!bResult)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }
            else
            {
                bSuccess = m_compute.GetWriteSASTokenURIForManagedDisk(resourceGroup, createdDiskName,
                                                        AzureUtils.GetSASTokenAccessDuration(), out sasToken);
                if(!bSuccess)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }
                else
                {
                    bSuccess = m_storage.CreateDirectUploadManagedPageBlob(sasToken);
                    if(!bSuccess)
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                    }
                }

                if(!bSuccess)
                {
                    // Cleanup the created disk
                    m_compute.DeleteManagedDisk(resourceGroup, createdDiskName, true);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Copies a managed disk into a staging blob through a read SAS, then deletes the disk. The
        /// disk is deleted only after the copy succeeded, so a failed copy keeps it. A failed
        /// delete returns false even though the staging blob now exists.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean ConvertManagedDiskToStagingBlob(string resourceGroup, string storageAccount, string container,
                                        string blobName, SDiskInfoLib managedDisk)
        {
            AzureLogger.debug("Creating a staging blob [{0}] from Managed Disk [{1}. Resource Group [{2}]",
                                blobName, managedDisk.strName, resourceGroup);

            // Get a ReadAccessSASTokenURI for Managed Disk
            //
            string strSourceUri = "";
            Int32 nSASTokenAccessDuration = AzureUtils.GetSASTokenAccessDuration();

            if (!m_compute.GetReadAccessSASTokenURI(resourceGroup, managedDisk.strName,
                                    nSASTokenAccessDuration, ref strSourceUri, EResourceType.ManagedDisk))
            {
                AzureLogger.error("Failed to get Read access SAS token for Managed Disk [{0}]",
                    managedDisk.strName);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            // CopyBlob staging blob from SAS token

            string destinationUri = "";
            Int64 blobSizeInBytes = 0;

            if (!m_storage.CreateBlobFromBlobOrSnapshot(strSourceUri, storageAccount, container, blobName,
                                                        out destinationUri, out blobSizeInBytes, true))
            {
                AzureLogger.error("Failed to create staging blob for Managed Disk [{0}]",
                    managedDisk.strName);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            AzureLogger.debug("Successfully created staging blob [{0}] in storage account [{1}] from Managed Disk [{2}]",
                              blobName, storageAccount, managedDisk.strName);

            // Cleanup the Managed Disk
            if(!m_compute.DeleteManagedDisk( resourceGroup, managedDisk.strName, true))
            {
                AzureLogger.error("Failed to delete Managed Disk [{0}]", managedDisk.strName);
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }


            return true;
        }

        /// <summary>
        /// Writes a fixed-disk VHD footer right after the data area of an existing blob. For 2 GB,
        /// the data size is 2 × 1024³ = 2,147,483,648 bytes, and the footer is written at that byte
        /// offset. The blob must already exist and extend past that offset.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean UploadVhdFooter(string storageAccount, string container, string blob,
                                                           Int64 diskSizeInGb)
        {
            string strFnName = "UploadVhdFooter";

            if (!m_storage.CheckIfBlobExists( storageAccount, container, blob))
            {
                AzureLogger.Error(strFnName, "Blob [{0}] doesn't exist to upload footer",
                                        blob);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            // Create footer
            //
            Int64 diskSizeInBytes = diskSizeInGb * 1024 * 1024 * 1024;
            var footer = new VhdUtils.Footer(diskSizeInBytes, null, VhdUtils.FileType.Fixed);

            // serialize footer
            byte[] writeBuffer;
            footer.ToBytes(out writeBuffer);

            // upload footer
            if (!m_storage.UploadBlobPageFromBufferForOffset(storageAccount, container, blob, diskSizeInBytes, writeBuffer))
            {
                AzureLogger.Error(strFnName, "Failed to upload footer for blob [{0}]]",
                                        blob);
                m_lastErrorString = m_storage.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adjusts a deserialized configuration for cloning from the caller's VM info. It applies
        /// the size when one is given, forces managed deployment, takes each disk's media link and
        /// snapshot ID from the caller's disk at the same index, and copies NIC network and subnet
        /// when both are set. Disks and NICs are matched by position, so the configuration's lists
        /// must be at least as long as the caller's. A shorter list throws, and the catch returns
        /// false.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        private bool _InitCloneDeploymentParams(SVMInfoLib vmInfo, 
                                            ref SVirtualMachineConfiguration vmConfiguration)
        {
            try
            {
                if (vmConfiguration != null && vmConfiguration.virtualMachine != null)
                {
                    // Override size name if given size name is valid
                    //
                    if (!string.IsNullOrEmpty(vmInfo.strSize))
                    {
                        vmConfiguration.virtualMachine.strSize = vmInfo.strSize;
                    }
                    // We only need clone VM to be a managed VM
                    // so we'll override the deployment model
                    vmConfiguration.bRestoreAsManagedVM = true;

                    // Override source data disk 
                    if (vmInfo.diskList.Count > 0 && 
                        vmConfiguration.virtualMachine.diskList != null && 
                        vmConfiguration.virtualMachine.diskList.Count > 0)
                    {

                        for (int i = 0; i < vmInfo.diskList.Count; ++i)
                        {
                            SDiskInfoLib sourceDisk = vmInfo.diskList[i];

                            string blobEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix,
                                                                                  m_connection.GetEndPointRegion());

                            vmConfiguration.virtualMachine.diskList[i].strMediaLink =
                                $"https://{sourceDisk.strStorageAccount}.{blobEndpoint}/{sourceDisk.strContainer}/{sourceDisk.strMediaLink}";

                            vmConfiguration.virtualMachine.diskList[i].snapshotId = sourceDisk.snapshotId;
                        }
                    }

                    // NICs are only touched when the caller lists some and the configuration has a
                    // matching list.
                    if (vmInfo.networkCards.Count > 0 &&
                        vmConfiguration.virtualMachine.networkCards != null &&
                        vmConfiguration.virtualMachine.networkCards.Count > 0)
                    {
                        for (int i = 0; i < vmInfo.networkCards.Count; ++i)
                        {
                            SNetworkCardInfoLib source = vmInfo.networkCards[i];

                            if (!String.IsNullOrEmpty(source.networkName) &&
                                !String.IsNullOrEmpty(source.subnet))
                            {
                                vmConfiguration.virtualMachine.networkCards[i].networkName = source.networkName;
                                vmConfiguration.virtualMachine.networkCards[i].subnet = source.subnet;

                                // Set connected to true to make sure a nic gets added
                                //
                                vmConfiguration.virtualMachine.networkCards[i].connected = true;

                                AzureLogger.debug("Network name [{0}], subnet [{1}] will be applied for Clone VM",
                                                    source.networkName, source.subnet);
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
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("_InitCloneDeploymentParams Exception {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deploys a clone from saved configuration JSON in the same region. The caller's vmInfo
        /// supplies the clone name, size, disks and NICs. After _InitCloneDeploymentParams, vmInfo
        /// is replaced by the configuration's VM, renamed, given a fresh OS disk name, deployed,
        /// and finally re-read from Azure so the caller sees the deployed values.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_lastErrorCode is set by the caller of API in Info layer")]
        public override bool CloneVMFromConfig(string vmConfiguration, ref SVMInfoLib vmInfo)
        {
            try
            {
                SVirtualMachineConfiguration cloneVMConfiguration
                                            = JsonConvert.DeserializeObject<SVirtualMachineConfiguration>(vmConfiguration);

                if (cloneVMConfiguration != null &&
                    cloneVMConfiguration.virtualMachine != null)
                {
                    string resourceGroup = "";
                    // Captured before vmInfo is overwritten with the configuration's VM, whose
                    // name would otherwise win.
                    string cloneName = vmInfo.strName;
                    if (!_InitCloneDeploymentParams(vmInfo, ref cloneVMConfiguration))
                    {
                        m_lastErrorString = String.Format("Init clone deploy params failed for VM [{0}]",
                                                        vmInfo.strName);
                        AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);
                        return false;
                    }

                    // From here the caller's ref points at the configuration's VM object, and its
                    // resource group becomes the target for the re-read at the end.
                    vmInfo = cloneVMConfiguration.virtualMachine;
                    resourceGroup = vmInfo.strHostedService;

                    if (String.IsNullOrEmpty(cloneVMConfiguration.osDisk))
                    {
                        AzureLogger.error("No OS Disk found");
                        m_lastErrorString = "No OS Disk found";
                        return false;
                    }

                    vmInfo.strName = cloneName;
                    var now = DateTime.Now;
                    // A timestamped name keeps repeated clones apart. For example, clone web01
                    // gets web01-, then the local time in yyyyMMdd-HHmmss form on a 24-hour clock,
                    // then .vhd.
                    cloneVMConfiguration.osDisk = String.Format("{0}-{1}.vhd", cloneName, now.ToString("yyyyMMdd-HHmmss"));

                    cloneVMConfiguration.virtualMachine = vmInfo;
                    // The modified configuration is serialized again, because DeployVMFromConfig
                    // takes JSON rather than the object.
                    var configString = JsonConvert.SerializeObject(cloneVMConfiguration);
                    AzureLogger.debug("Deploy VM from config [{0}]", cloneName);

                    // Clone VM to same region
                    if (!DeployVMFromConfig(configString, ref vmInfo, false))
                    {
                        AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);
                        return false;
                    }

                    AzureLogger.debug("Clone VM [{0}] success", vmInfo.strName);

                    // Make sure we get the right network info too
                    //
                    WrapperErrorCode wrapperErrorCode;
                    // Re-read with no extra property flags, so vmInfo ends up reflecting what
                    // Azure reports for the deployed clone.
                    vmInfo = m_compute.GetVMInfoForVM(resourceGroup, vmInfo.strName, 0, 0, out wrapperErrorCode);
                }
                else
                {
                    m_lastErrorString = string.Format("Failed to DeserializeObject [{0}]", cloneVMConfiguration);
                    AzureLogger.error("CloneVMFromConfig Error {0}", m_lastErrorString);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CloneVMFromConfig Exception {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills blobRef with details of one blob, straight from the storage helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetBlobInfo(string storageAccount, string container, string blobName, ref SDiskInfoLib blobRef)
        {
            return m_storage.GetBlobInfo(storageAccount, container, blobName, ref blobRef);
        }

        /// <summary>
        /// Clears the error string first. Any false result copies the database helper's message,
        /// and the host name comes back through dbServerHost.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean CreateDBServer(SCreateDBServerReqLib req, out string dbServerHost)
        {
            m_lastErrorString = "";
            bool ret = m_database.CreateDBServer(req, out dbServerHost);
            if (ret != true)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }

            return ret;
        }

        /// <summary>
        /// Same clear-then-copy error pattern for creating a firewall rule.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override Boolean CreateDBServerFirewallRule(SCreateDBServerFirewallRuleReqLib req)
        {
            m_lastErrorString = "";
            bool ret = m_database.CreateDBServerFirewallRule(req);
            if (ret != true)
            {
                m_lastErrorString = m_database.GetLastErrorString();
            }

            return ret;
        }

        /// <summary>
        /// A false result copies the helper's message, whether it means a same-subscription
        /// configuration or an error.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool IsCrossSubscriptionRestore(string vmConfig)
        {
            if(!m_compute.IsCrossSubscriptionRestore(vmConfig))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a script with parameters inside the guest VM through the compute helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute object is shared and cannot be freed by this function")]
        public override bool RunScript(string resourceGroupName, string vmName, string vmGuid, string script, string parameters)
        {
            if (!m_compute.RunScriptInGuest(resourceGroupName, vmName, vmGuid, script, parameters))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Images in a location filtered by name and OS type. The caller's list is passed by ref to
        /// be filled.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute object is shared and cannot be freed by this function")]
        public override bool GetLocationFilteredImages(string location, string filterImageName, string osType,
                                                            ref List<SVMInfoLib> images)
        {
            if(!m_compute.GetFilteredImages(location, filterImageName, osType, ref images))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Finds the snapshot of one source disk that carries the set ID. The out value is preset
        /// to null.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetDiskSnapshotWithGUID(string strSourceDiskID, string snapshotSetId,
                                                        out SDiskInfoLib snapshotInfo
                                                    )
        {
            snapshotInfo = null;
            if (!m_compute.GetDiskSnapshotBySourceId(strSourceDiskID, snapshotSetId, out snapshotInfo ))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the compute helper's static resource-group snapshot cache lifetime to 10 minutes
        /// before deleting. Because the value is static, it changes the cache for every instance in
        /// the process, and it is not set back here. The deletion then follows the same route as
        /// DeleteVMSnapshot without metadata.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "FALSE POSITIVE")]
        public override bool CleanupVMSnapshot(string vmName, string vmID, string snapshotSetId, bool isSnapBackup)
        {
            // Set the lingering time for snapshots
            if (AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes != 10)
            {
                AzureLogger.debug("Adjusting snapshot cache duration to [{0}] minutes", 10);
                AzureResourceCompute.c_ResGroupSnapCacheExpiryMinutes = 10;
            }

            return _DeleteVMSnapshot(vmName, vmID, snapshotSetId, isSnapBackup);
        }

        /// <summary>
        /// Describes the VM this process runs on, through the compute helper's instance metadata
        /// query.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override SVMInfoLib GetLocalVMInfo(string vmName, string vmID, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            return m_compute.QueryInstanceMetadata(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Lists disk encryption sets. On failure the compute helper's LastErrorString is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetDiskEncryptionSets(out List<SDiskEncryptionSetLib> diskEncryptionSets)
        {
            bool bResult = m_compute.GetDiskEncryptionSets(out diskEncryptionSets);
            if(!bResult)
            {
                m_lastErrorString = m_compute.LastErrorString;
            }
            return bResult;
        }

        /// <summary>
        /// Public IPs in a region, optionally limited to static or unused ones, from the network
        /// helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override List<SPublicIPInfoLib> GetPublicIPInfoList(string strRegion, bool bStaticIP, bool bUnused)
        {
            return m_network.GetPublicIPInfoList(strRegion, bStaticIP, bUnused);
        }

        /// <summary>
        /// Backs up a key vault key or secret given by URL through the resource helper. The backup
        /// text is returned through keyBackup.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool BackupKeyOrSecretRestAPI(string keyUrl, ref string keyBackup)
        {
            return m_resource.BackupKeyOrSecretRestAPI(keyUrl, ref keyBackup);
        }

        /// <summary>
        /// Forwards the stop request to the compute helper, the storage helper and the page-blob
        /// helper, each only if it exists. Reading _blobCommon instead of BlobCommon avoids
        /// building a helper only to stop it.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorCode is set by the helper method being called")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override void SignalTimeToQuit(bool cancelOperations)
        {
            AzureLogger.debug("AzureResourceWrapper SignalTimeToQuit: Received time to quit signal. Cancel Operations = [{0}]",
                                        cancelOperations.ToString());

            if (m_compute != null)
            {
                m_compute.SignalTimeToQuit(cancelOperations);
            }

            if (m_storage != null)
            {
                m_storage.SignalTimeToQuit(cancelOperations);
            }

            if (this._blobCommon != null)
            {
                this._blobCommon.SignalTimeToQuit(cancelOperations);
            }
        }
        
        /// <summary>
        /// Runs the teardown once; the flag turns later calls into no-ops. Helpers are disposed in
        /// reverse of their construction order in Connect (database, compute, network, storage,
        /// resource, then the shared connection), so nothing is released while something built on
        /// it is still live. The shared HTTP client wrapper's resources are released as well.
        /// Finalization is suppressed only on the explicit Dispose path.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-4004:Incorrect Class Implementation Detected",
            Justification = "m_lastErrorString is set by base class")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        protected override void Dispose(bool disposing)
        {
            string strFnName = this.GetType().Name + ".Dispose";

            AzureLogger?.DebugLow(strFnName, "isDisposing = [{0}], isDisposed = [{1}]",
                                        disposing.ToString(), m_bHasBeenDisposed.ToString());

            if (!m_bHasBeenDisposed)
            {
                AzureUtils.DumpLoadedAssemblyInfo(AzureLoggerLevel.LOG_DETAILS);

                // Runs before the helpers are disposed, while they and the connection are still
                // usable.
                Disconnect();

                if (m_database != null)
                    m_database.Dispose();

                if (m_compute != null)
                    m_compute.Dispose();

                if (m_network != null)
                    m_network.Dispose();

                if (m_storage != null)
                    m_storage.Dispose();

                if (m_resource != null)
                    m_resource.Dispose();

                if (m_connection != null)
                    m_connection.Dispose();

                // The wrapper is a process-wide singleton, so this releases resources shared by
                // every instance, not just this one.
                HttpClientWrapperSingleton.Instance.ReleaseResources();
		        
                // Suppress finalization.
                //
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
                m_bHasBeenDisposed = true;
            }
        }

        /// <summary>
        /// Returns the URI a managed disk was created from. The string is preset to empty, and on
        /// failure the compute message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "Lib Object passed in is modified in Azure")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool GetSourceUriForManagedDisk(string resourceGroup, string diskName, ref string sourceUri)
        {
            sourceUri = "";

            if (!m_compute.GetSourceUriForManagedDisk(resourceGroup, diskName, out sourceUri))
            {
                m_lastErrorString = m_compute.GetLastErrorString();
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Clones a VM's staging blobs and configuration. It downloads the configuration, copies
        /// each disk blob to a "-clone" name in the same account and container, points the
        /// configuration's VM at the copies under the caller's name and ID, and uploads the result
        /// as newConfigFile. A failed copy deletes the copies already made. On any false return,
        /// clone may already refer to the configuration's VM.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "Lib Object passed in is modified in Azure")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool CloneStagingResources(string storageAccount, string container, string configFile,
                                                    string newConfigFile, ref SVMInfoLib clone)
        {
            string strFnName = "CloneStagingResources";

            try
            {
                // The caller's name and ID are saved here, because clone is reassigned to the
                // configuration's VM below.
                var cloneName = clone.strName;
                var cloneID = clone.strID;
                SVMInfoLib  sourceVM = new SVMInfoLib();
                SVirtualMachineConfiguration vmConfiguration = new SVirtualMachineConfiguration();

                // Download VM Configuration
                if (!DownloadVMConfig(storageAccount, container, configFile, ref vmConfiguration))
                {
                    return false;
                }

                // Clone disks
                clone = sourceVM = vmConfiguration.virtualMachine;
                List<SDiskInfoLib> clonedDiskList = new List<SDiskInfoLib>();
                string blobEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix,
                                                                        m_connection.GetEndPointRegion());
                foreach (SDiskInfoLib diskInfo in sourceVM?.diskList)
                {
                    // For example, "os.vhd" becomes "os-clone.vhd". Every ".vhd" in the name is
                    // replaced.
                    var cloneBlob = diskInfo.strName.Replace(".vhd", "-clone.vhd");
                    var cloneDisk = new SDiskInfoLib(diskInfo)
                    {
                        strName = cloneBlob,
                        strContainer = container,
                        strStorageAccount = storageAccount
                    };
                    // The source blob is taken to live in the given account and container, so its
                    // media link is rewritten to point there before copying.
                    diskInfo.strMediaLink = $"https://{storageAccount}.{blobEndpoint}/{container}/{diskInfo.strName}";
                    cloneDisk.strMediaLink = $"https://{storageAccount}.{blobEndpoint}/{container}/{cloneBlob}";
                    // Sync
                    if (!m_storage.CopyBlob(diskInfo, cloneDisk))
                    {
                        AzureLogger.Error(strFnName, "Failed to clone blob [{0}]. Cleaning up created blobs if any...",
                                            diskInfo.strName);

                        // Cleanup cloned
                        foreach (var clonedDisk in clonedDiskList)
                        {
                            m_storage.DeleteBlob(storageAccount, container, clonedDisk.strName);
                        }
                        return false;
                    }

                    clonedDiskList.Add(cloneDisk);
                }

                // Assign clone name
                clone.strName = cloneName;
                clone.strID = cloneID;

                // Assign cloned disk VHD
                clone.diskList = clonedDiskList;
                vmConfiguration.virtualMachine = clone;

                // Upload VM configuration
                var configString = JsonConvert.SerializeObject(vmConfiguration);
                AzureLogger.Debug(strFnName, "Uploading final configuration for clone : [{0}]", newConfigFile);
                // The JSON is written as UTF-16 little-endian bytes through Encoding.Unicode.
                var fileBytes = System.Text.Encoding.Unicode.GetBytes(configString);
                // Blob names are case-sensitive, so lower-casing changes which blob is written.
                // For example, "Clone.JSON" is stored as "clone.json".
                newConfigFile = newConfigFile.ToLower();
                if (!m_storage.UploadBlockBlobFromBuffer(storageAccount, container, newConfigFile,
                                                                    fileBytes, 0, fileBytes.Length))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();

                    AzureLogger.Error(strFnName, "Failed to upload config file. Error [{0}]",
                                        m_lastErrorString);
                    return false;
                }

                AzureLogger.Debug(strFnName, "Successfully cloned resources based on [{0}] with new config file [{1}]",
                                        configFile, newConfigFile);
            }
            catch (System.Exception ex)
            {
                AzureLogger.Error(strFnName, "Exception - [{0}]", ex.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that the config blob exists, downloads it as a string and deserializes it into
        /// vmConfig. vmConfig is replaced only after a successful download. Every failure,
        /// including a bad JSON exception, is logged and returns false.
        /// </summary>
        public bool DownloadVMConfig(string storageAccount, string container, string configFile,
                                                    ref SVirtualMachineConfiguration vmConfig)
        {

            string strFnName = "DownloadVMConfig";

            try
            {
                AzureLogger.Debug(strFnName, "Checking for config file [{0}] in storage account [{1}]",
                                        configFile, storageAccount);

                if( !DoesBlobExist("", storageAccount, container, configFile))
                {
                    AzureLogger.Error(strFnName, "VM Config [{0}] doesn't exist in storage account [{1}]",
                                        configFile, storageAccount);
                    return false;
                }

                string configString;

                if (!DownloadBlockBlobToString(storageAccount, container, configFile, out configString))
                {
                    AzureLogger.Error(strFnName, "Failed to download VM Config [{0}] from storage account [{1}]",
                                            configFile, storageAccount);

                    return false;
                }
                
                vmConfig = JsonConvert
                        .DeserializeObject<SVirtualMachineConfiguration>(configString);
            }
            catch (System.Exception ex)
            {
                AzureLogger.Error(strFnName, "Exception [{0}]", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// vm becomes the configuration's VM object, and its serialized form is logged at low debug
        /// level.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "Lib Object passed in is modified in Azure")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool BuildVMInfoFromConfig(string storageAccount, string container, string configFile, 
                                                    ref SVMInfoLib vm)
        {
            string strFnName = "BuildVMInfoFromConfig";

            try
            {
                SVirtualMachineConfiguration vmConfiguration = new SVirtualMachineConfiguration();

                if (!DownloadVMConfig(storageAccount, container, configFile, ref vmConfiguration))
                {
                    return false;
                }

                vm = vmConfiguration.virtualMachine;

                AzureLogger.DebugLow(strFnName, "SVMInfo from Configuration JSON - [{0}]",
                                        vm?.ToString());
            }
            catch (System.Exception ex)
            {
                AzureLogger.Error(strFnName, "Exception [{0}]", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills vmConfig from the saved configuration blob; DownloadVMConfig does all the work.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3004:Ownership Violation Detected",
            Justification = "Lib Object passed in is modified in Azure")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "False Positive")]
        public override bool BuildRestoreParamsFromConfig(string storageAccount, string container, 
                                                        string configFile, ref SVirtualMachineConfiguration vmConfig)
        {
            string strFnName = "BuildRestoreParamsFromConfig";

            try
            {
                if( !DownloadVMConfig(storageAccount, container, configFile, ref vmConfig))
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                AzureLogger.Error(strFnName, "Exception [{0}]", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Existence check on a resource group, straight from the resource helper.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_resource object is shared and cannot be freed by this function")]
        public override bool DoesResourceGroupExist(string resourceGroup)
        {
            return m_resource.DoesResourceGroupExist( resourceGroup);
        }

        /// <summary>
        /// Turns the compute helper's resource graph caching on or off.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "False Positive: m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute object is shared and cannot be freed by this function")]
        public override void ToggleResourceGraphCaching(bool enable)
        {
            m_compute.ToggleResourceGraphCaching(enable);
        }

        /// <summary>
        /// Entry point for the interface. It always keeps SAS generation on by delegating with
        /// bSkipSASGeneration false.
        /// </summary>
        public override bool CreateVMRestorePoint(List<string> excludeDiskIdList,
                                                    string location,
                                                    string resourceGroup,
                                                    string vmResourceGroup,
                                                    string vmName,
                                                    UInt32 subclientId,
                                                    Int64 jobId,
                                                    bool bUseAppConsistent,
                                                    bool bIsSnapBackup,
                                                    List<STagInfoLib> customTags,
                                                    out string restorePointId,
                                                    out List<SDiskInfoLib> snapshotDiskList)
        {
            bool bSkipSASGeneration = false;
            return CreateVMRestorePoint(excludeDiskIdList, location, resourceGroup, vmResourceGroup, vmName, subclientId, jobId,
                bUseAppConsistent, bIsSnapBackup, bSkipSASGeneration, customTags, out restorePointId, out snapshotDiskList);
        }

        /// <summary>
        /// Creates a VM restore point through the compute helper, in resourceGroup or, when that is
        /// empty, in the VM's resource group. Unlike the snapshot paths, VM tag copying here does
        /// not depend on the first disk being managed. Custom tags still overwrite VM tags of the
        /// same name. On failure, or on an exception, the message is copied and false is returned.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is an owned resource")]
        public bool CreateVMRestorePoint(List<string> excludeDiskIdList,
                                                    string location,
                                                    string resourceGroup,
                                                    string vmResourceGroup,
                                                    string vmName,
                                                    UInt32 subclientId,
                                                    Int64 jobId,
                                                    bool bUseAppConsistent,
                                                    bool bIsSnapBackup,
                                                    bool bSkipSASGeneration,
                                                    List<STagInfoLib> customTags,
                                                    out string restorePointId,
                                                    out List<SDiskInfoLib> restorePointDiskList)
        {
            restorePointId = null;
            restorePointDiskList = null;
            bool bSuccess = false;

            try
            {
                if(String.IsNullOrEmpty(resourceGroup))
                {
                    AzureLogger.Debug("CreateVMRestorePoint", "RestorePointCollection resource group is empty, using VM resource group [{0}] to create restore point",
                                                                vmResourceGroup);
                    resourceGroup = vmResourceGroup;
                }

                IDictionary<string, string> tagList = null;

                if (m_bAzureCopyVMTagsToSnapshot)
                {
                    tagList = m_compute.GetVMTags(vmResourceGroup, vmName, m_vmTagsToCopy);
                }

                if(customTags?.Count > 0)
                {
                    if (tagList == null)
                    {
                        tagList = new Dictionary<string, string>();
                    }
                    
                    foreach(STagInfoLib customTag in customTags)
                    {
                        tagList[customTag.strTagName] = customTag.strTagValue;
                    }
                }

                bSuccess = m_compute.CreateVMRestorePoint(excludeDiskIdList, location, resourceGroup, vmResourceGroup, vmName, tagList,
                                                        subclientId, jobId, bUseAppConsistent, bIsSnapBackup, bSkipSASGeneration,
                                                        out restorePointId, out restorePointDiskList);

                if(!bSuccess)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }
            }
            catch(Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("CreateVMRestorePoint", "Exception - [{0}]", ex.ToString());
            }

            return bSuccess;
        }
        

        /// <summary>
        /// Lists the VM's restore point collections and wraps each one in the library type. The
        /// list is left null if the compute call fails.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public bool GetVMRestorePointCollectionByAppId(string vmResourceGroup, string vmName,
                                                            string appId, 
                                                            out List<SRestorePointCollectionInfoLib> collectionInfoList)
        {
            collectionInfoList = null;
            bool bSuccess = false;
            try
            {
                List<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection> azureCollectionList;
                bSuccess = m_compute.GetVMRestorePointCollections(vmResourceGroup, vmName, out azureCollectionList);

                if(!bSuccess)
                {
                    m_lastErrorString = m_compute.LastErrorString;
                    return false;
                }

                collectionInfoList = new List<SRestorePointCollectionInfoLib>();
                foreach(var azureCollection in azureCollectionList)
                {
                    collectionInfoList.Add(new SRestorePointCollectionInfoLib(azureCollection));
                }
            }
            catch(Exception ex)
            {
                AzureLogger.Error("GetVMRestorePointCollectionByAppId", "Exception [{0}]", ex.ToString());
            }

            return bSuccess;
        }

        /// <summary>
        /// Finds, inside restorePointId, the disk restore point whose source disk matches that of
        /// referenceDiskRestorePointId. For example, a reference taken from an older restore point
        /// of disk X returns this restore point's entry for X. The match ignores case. If no entry
        /// matches, false is returned with a message naming the restore point, its collection and
        /// the disk.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool GetAssociatedDiskRestorePoint(string restorePointId,
                                                    string referenceDiskRestorePointId,
                                                    out string diskRestorePointId)
        {
            diskRestorePointId = null;
            try
            {
                WrapperErrorCode wrapperErrorCode;

                bool bSuccess = false;
                // Retrieve the managed disk that the given DRP id points to
                //
                List<AzureSDKWrapper.AzureCommon.Compute.Models.DiskRestorePoint> diskRestorePointList;

                bSuccess = m_compute.GetDiskRestorePoints(restorePointId, out diskRestorePointList, out wrapperErrorCode);

                if(bSuccess)
                {
                    AzureSDKWrapper.AzureCommon.Compute.Models.DiskRestorePoint referenceDiskRestorePoint;
                    bSuccess = m_compute.GetDiskRestorePoint(referenceDiskRestorePointId, out referenceDiskRestorePoint);

                    if(bSuccess)
                    {
                        // Find returns the first match or null, and ?. turns null into an empty ID
                        // for the check below.
                        var associatedDiskRestorePoint = diskRestorePointList.Find(
                            drp => drp.Properties.SourceResourceId.Equals(referenceDiskRestorePoint.Properties.SourceResourceId,
                                                                            StringComparison.InvariantCultureIgnoreCase)
                        );

                        diskRestorePointId = associatedDiskRestorePoint?.Id;

                        if(String.IsNullOrEmpty(diskRestorePointId))
                        {
                            AzureLogger.Error("GetAssociatedDiskRestorePoint",
                                    "Could not find a disk restore point for managed disk ID [{0}] in restore point ID [{1}]",
                                    referenceDiskRestorePoint.Properties.SourceResourceId, restorePointId);

                            m_lastErrorString = String.Format("Restore point [{0}] in collection [{1}] does not contain a disk restore point for managed disk [{2}]",
                                                              RestorePointUtils.GetRestorePointNameFromId(restorePointId),
                                                              RestorePointUtils.GetParentCollectionNameFromId(restorePointId),
                                                              AzureUtils.GetResourceNameFromResourceId(referenceDiskRestorePoint.Properties.SourceResourceId));

                            return false;
                        }
                    }
                }

                // Reached when either lookup failed, so the compute message is copied.
                if(!bSuccess)
                {
                    m_lastErrorString = m_compute.GetLastErrorString();
                }

                return bSuccess;
            }
            catch(Exception ex)
            {
                AzureLogger.Error("GetAssociatedDiskRestorePoint", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds the disk restore point of one source disk inside a restore point. On failure the
        /// message, the compute error code and the wrapper code are all reported.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString and m_lastErrorCode are set in their respective methods")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool GetDiskRestorePointInfoBySourceId(string parentRestorePointId, string sourceDiskId,
                                                              out SManagedSnapshotInfoLib diskRestorePointInfo,
                                                              out int outWrapperErrorCode)
        {
            diskRestorePointInfo = null;
            outWrapperErrorCode = 0;

            bool bSuccess = false;
            try 
            {
                AzureSDKWrapper.AzureCommon.Compute.Models.DiskRestorePoint azureDiskRestorePoint;
                WrapperErrorCode wrapperErrorCode;

                bSuccess = m_compute.GetDiskRestorePointBySourceId(parentRestorePointId, sourceDiskId, out azureDiskRestorePoint, out wrapperErrorCode);
                
                if(!bSuccess)
                {
                    m_lastErrorCode = m_compute.GetLastErrorCode();
                    m_lastErrorString = m_compute.LastErrorString;
                    outWrapperErrorCode = (int) wrapperErrorCode;
                    return false;
                }

                diskRestorePointInfo = new SManagedSnapshotInfoLib(azureDiskRestorePoint);
            }
            catch(Exception ex)
            {
                AzureLogger.Error("GetDiskRestorePointInfoBySourceId", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Deletes one restore point by resource ID. False comes from the helper or from an
        /// exception.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool DeleteRestorePoint(string restorePointId)
        {
            bool bSuccess = false;
            try
            {
                bSuccess = m_compute.DeleteRestorePoint(restorePointId);

                if (!bSuccess)
                {
                    m_lastErrorString = m_compute.LastErrorString;
                }
            }
            catch(Exception ex)
            {
                AzureLogger.Error("DeleteRestorePoint", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Removes empty restore point collections. ageThresholdHours and bIgnoreLastCleanupTime
        /// pass through unchanged; DeleteExpiredSnapshots calls the helper directly with false.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool CleanupEmptyRestorePointsCollections(int ageThresholdHours, bool bIgnoreLastCleanupTime)
        {
            bool bSuccess = false;

            try
            { 
                bSuccess = m_compute.CleanupEmptyRestorePointsCollections(ageThresholdHours, bIgnoreLastCleanupTime);

                if (!bSuccess)
                {
                    m_lastErrorString = m_compute.LastErrorString;
                }
            }
            catch(Exception ex)
            {
                AzureLogger.Error("DeleteRestorePoint", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return bSuccess;
        }


        /// <summary>
        /// Attaches an existing managed disk to a VM. Location and size are passed along for the
        /// compute call.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool AttachDiskToVM(string resourceGroup, string vmName,
                                            string vmLocation, string vmSize,
                                            string managedDiskId)
        {
            bool bSuccess = false;
            try
            {
                bSuccess = m_compute.AttachDiskToVM(resourceGroup, vmName, vmLocation, vmSize, managedDiskId);

                if (!bSuccess)
                {
                    m_lastErrorString = m_compute.LastErrorString;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("AttachDiskToVM", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Detaches a managed disk from a VM by its ID.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool DetachDiskFromVM(string resourceGroup, string vmName, string managedDiskId)
        {
            bool bSuccess = false;
            try
            {
                bSuccess = m_compute.DetachDiskFromVM(resourceGroup, vmName, managedDiskId);

                if (!bSuccess)
                {
                    m_lastErrorString = m_compute.LastErrorString;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("DetachDiskFromVM", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// The same disk creation as CreateDirectUploadManagedDisk's first step, without the SAS
        /// and upload preparation. Zones arrive as one string and are split by AzureUtils.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool CreateManagedDisk(string resourceGroup, string managedDiskName,
                                                string region, long diskSize, bool isOSDisk,
                                                string vmSize, string firmware, string availabilityZones,
                                                string diskEncryptionSetTypeId, 
                                                string diskEncryptionSetResourceId, 
                                                string creationDataType,
                                                string diskSku,
                                                bool bIsInPlaceRestore,
                                                ref string strManagedDiskID, ref string createdDiskName)
        {
            List<string> avZoneList = AzureUtils.GetAvailabilityZoneListFromString(availabilityZones);
            bool bSuccess = m_compute.CreateManagedDisk(resourceGroup, managedDiskName, diskSize, region,
                                                        isOSDisk, vmSize, firmware, avZoneList,
                                                        diskEncryptionSetTypeId, diskEncryptionSetResourceId,
                                                        creationDataType,
                                                        diskSku, bIsInPlaceRestore,
                                                        ref strManagedDiskID,
                                                        ref createdDiskName);

            if(!bSuccess)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }

            return bSuccess;
        }

        /// <summary>
        /// Proximity placement groups in a region, from the compute helper.
        /// </summary>
        public override List<SProximityPlacementGroupInfoLib> GetProximityPlacementGroupInfoList(string strRegion)
        {
            return m_compute.GetProximityPlacementGroupInfoList(strRegion);
        }

        /// <summary>
        /// Application security groups in a region, from the network helper.
        /// </summary>
        public override List<SApplicationSecurityGroupInfoLib> GetApplicationSecurityGroupInfoList(string strRegion)
        {
            return m_network.GetApplicationSecurityGroupInfoList(strRegion);
        }

        /// <summary>
        /// Key vaults in a region, from the compute helper.
        /// </summary>
        public override List<SKeyVaultInfoLib> GetKeyVaultInfoList(string strRegion)
        {
            return m_compute.GetKeyVaultInfoList(strRegion);
        }

        /// <summary>
        /// Availability sets in a region, from the compute helper.
        /// </summary>
        public override List<SAvailabilitySetInfoLib> GetAvailabilitySetInfoList(string strRegion)
        {
            return m_compute.GetAvailabilitySetInfoList(strRegion);
        }

        /// <summary>
        /// Records the last backup time on the VM through the compute helper. Its result is
        /// returned as is.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool SetLastBackupTime(string resourceGroup, string vmName)
        {
            bool bSuccess = m_compute.SetLastBackupTime(resourceGroup, vmName);

            return bSuccess;
        }

        /// <summary>
        /// Deletes a managed disk, passing the same true flag used by the other disk cleanup paths
        /// in this class.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString()")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool CleanupManagedDisk(string resourceGroup, string diskName)
        {
            bool bSuccess = m_compute.DeleteManagedDisk(resourceGroup, diskName, true);

            if(!bSuccess)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }

            return bSuccess;
        }

        /// <summary>
        /// Details of one managed disk by group and name. On failure the compute message is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool GetManagedDisk(string resourceGroup, string diskName, out SDiskInfoLib managedDiskInfo)
        {
            bool bSuccess = m_compute.GetManagedDiskDetails(resourceGroup, diskName, out managedDiskInfo);

            if (!bSuccess)
            {
                m_lastErrorString = m_compute.GetLastErrorString();
            }

            return bSuccess;
        }

        /// <summary>
        /// Maximum number of data disks allowed for a size in a location. On failure the compute
        /// helper's LastErrorString is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
           Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
           Justification = "m_compute is owned by this object")]
        public override bool GetMaxDataDiskAllowedForVMSize(string vmSize, string vmLocation, out int maxDataDisks)
        {
            bool bSuccess = m_compute.GetMaxDataDiskAllowedForVMSize(vmSize, vmLocation, out maxDataDisks);

            if(!bSuccess)
            {
                m_lastErrorString = m_compute.LastErrorString;
            }

            return bSuccess;
        }

        /// <summary>
        /// Number of data disks currently on a VM. On failure the compute helper's LastErrorString
        /// is copied.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool GetVMDataDisksCount(string resourceGroup, string vmName, out int dataDisksCount)
        {
            bool bSuccess = m_compute.GetVMDataDisksCount(resourceGroup, vmName, out dataDisksCount);

            if (!bSuccess)
            {
                m_lastErrorString = m_compute.LastErrorString;
            }

            return bSuccess;
        }

        /// <summary>
        /// Whether a size in a location can use premium storage. The helper's answer is returned
        /// with no error handling.
        /// </summary>
        [SuppressMessage("GXAzureCode", "APC-2003:Unsupported Write Operation Detected",
            Justification = "m_lastErrorString is set in GetLastErrorString(), and m_lastErrorCode is set by m_compute")]
        [SuppressMessage("GXAzureCode", "APC-3002:Multiple Resource Acquisition",
            Justification = "m_compute is owned by this object")]
        public override bool IsPremiumStorageCompatibleVMSize(string location, string vmSize)
        {
            bool bSuccess = m_compute.IsPremiumStorageCompatibleVMSize(location, vmSize);

            return bSuccess;
        }
    }
}
