/*
 * Serves as the compute layer over Azure. It finds virtual machines by name, by resource group or
 * by VM GUID, and builds resource-group and location views that list machines, networks, security
 * groups and storage accounts. The constructor reads tuning flags and limits from registry
 * settings once, so later calls see fixed values. A GUID lookup checks an in-memory cache before
 * asking Resource Graph, then hands the name and group to the by-name path. That path fetches the
 * VM object and maps it into an SVMInfoLib through FillVMInfo. Helper operation objects are
 * created on first use and reused, and failures are reported both through out parameters and
 * through the shared last error string and code fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using AvSCsiWriters;
using System.Collections.Concurrent;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.RestorePointCollections;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces;
using RalroNix;
using Microsoft.WindowsAzure.Storage.File;
using System.Collections;
using AzureSDKWrapper.AzureCommon.Compute;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;
using AzureSDKWrapper.AzureCommon.Network.VirtualNetworks;
using AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Collaborators passed to the constructor. The network object also receives the
        /// tag-inclusion setting, and the resource management object supplies the resource group
        /// and storage account lists used by the discovery methods below.
        /// </summary>
        private AzureStorage<AzureResourceConnection, AzureResourceManagement> m_storage;
        private AzureResourceNetwork m_network;
        private AzureResourceManagement m_resourceManagement;
        /// <summary>
        /// Backing fields for the helper properties below. Each one stays null until its property
        /// is first read, and is then kept for the life of this object.
        /// </summary>
        private ManagedDiskSnapshotOps _snapshotCommon = null;
        private string m_lastErrorString;
        private AzureVMOwnerUtils _vmOwnerUtils = null;
        private VirtualMachineOps _vmOps = null;
        private ManagedDiskOps _managedDiskOps = null;
        /// <summary>
        /// Maps a VM GUID to the SVMInfoLib found for it, which carries the VM name and resource
        /// group. An entry is added only after a successful Resource Graph lookup that returned a
        /// non-empty name.
        /// </summary>
        private IDictionary<string, SVMInfoLib> m_guidToVMCache;
        /// <summary>
        /// Starts true. The registry can turn it off, but a configured custom snapshot resource
        /// group forces it back on in the constructor.
        /// </summary>
        private bool m_UseResourceGraphClient = true;
        /// <summary>
        /// Holds lists of size names keyed by string. It is built with a concurrency level of 20
        /// and an initial capacity of 30.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> m_unavailableSizesInLocationCache;
        private RestorePointCollectionOps _rpcOps = null;
        const string vhdsContainerName = "vhds";
        private NetworkInterfaceRESTOps _niOps = null;
        private VirtualNetworkRESTOps _vNetOps = null;
        private NetworkSecurityGroupRESTOps _nsgOps = null;
        /// <summary>
        /// Upper bound on parallel discovery threads. The constructor accepts registry values from
        /// 1 up to int.MaxValue.
        /// </summary>
        private int m_maxDiscoveryThreads = AZURE_MAX_DISCOVERY_THREADS_DEFAULT;
        /// <summary>
        /// Format arguments: {0} is the management endpoint base, which must end in a slash because
        /// "subscriptions" follows it directly, {1} the subscription id, {2} the resource group,
        /// {3} the VM name and {4} the API version.
        /// </summary>
        private const string REST_API_COMPUTE_URL_VM_INFO = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}?api-version={4}";
        /// <summary>
        /// Same request as above with $expand=instanceView added, so the response also carries the
        /// VM's runtime instance view.
        /// </summary>
        private const string REST_API_COMPUTE_URL_VM_INFO_EXPAND = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}?$expand=instanceView&api-version={4}";
        private const string REST_API_VERSION = "2015-06-15";
        private const string REST_API_VERSION_2015 = "2015-06-01";
        private const string REST_API_VERSION_2017 = "2017-03-30";
        private const string REST_API_VERSION_2019 = "2019-03-01";
        private const string REST_API_IMDS_VERSION_2020 = "2020-06-01";
        private WrapperErrorCode m_lastErrorCode;
        internal ITalleVik _pi;
        public bool m_isCrossSubscriptionRestore;
        private const string AZURE_MAX_DISCOVERY_THREADS_SETTING = "nMaxAzureDiscoveryThreads";
        private const int AZURE_MAX_DISCOVERY_THREADS_DEFAULT = 10;
        private const string AZURE_SNAPSHOT_EXPIRY_DAYS = "nAzureSnapshotExpiry";
        private const string RESGROUP_SNAPCACHE_EXPIRY_MINUTES = "nResGroupSnapCacheExpiryMinutes";
        private const int RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MINUTES = 30;
        private const string SNAPCACHEOBJ_WAIT_TIMEOUT_MINUTES = "nSnapCacheObjWaitTimeoutMinutes";
        private const int SNAPSHOT_CACHE_OBJ_MAX_WAIT_TIMEOUT_MINUTES = 30;
        public const int RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MIN_MINUTES = 10;
        private const string MAX_AZURE_API_ATTEMPTS = "nMaxAzureAPIAttempts";
        private const int MAX_AZURE_API_ATTEMPTS_DEFAULT = 5;
        /// <summary>
        /// Attempt count taken from the registry with no range limit, so any int value that is read
        /// is kept. A value other than the default of 5 is logged in the constructor.
        /// </summary>
        private int m_maxAzureAPIAttempts = MAX_AZURE_API_ATTEMPTS_DEFAULT;
        /// <summary>
        /// Readonly, yet filled by ref in the constructor, which the language allows only inside a
        /// constructor.
        /// </summary>
        private readonly bool m_UseRESTAPIForSASURI;
        private const string AZURE_USE_RESTAPI_FOR_SAS_URI = "bAzureUseRestAPIForSASURI";
        private const string AZURE_LOG_REMAINING_SUBSCRIPTION_READS = "bAzureLogRemainingSubscriptionReads";
        private const string AZURE_CUSTOM_RESOURCE_GROUP_FOR_SNAPSHOT = "sAzureCustomResourceGroupForSnapshot";
        private const string AZURE_USE_RESOURCE_GRAPH_CLIENT = "bUseAzureResourceGraphClient";
        private const string AZURE_SKIP_DES_WARNING = "bAzureSkipDESWarning";
        private readonly bool m_bSuppressDESUpdateFailureWarning = false;
        /// <summary>
        /// Empty when no custom group is configured. A non-empty value also switches Resource Graph
        /// use back on.
        /// </summary>
        private readonly string m_SnapshotResourceGroup;
        private const string AZURE_IMDS_SERVER = "http://169.254.169.254";
        private const string AZURE_IMDS_INSTANCE_ENDPOINT = "/metadata/instance";
        private const string AZURE_INSTANCE_METADATA_TIMEOUT_SEC = "nAzureInstanceMetadataTimeOutSec";
        // Subnet Constants...
        private const string IP_ALLOCATION_METHOD_STATIC = "Static";
        private const string IP_ALLOCATION_METHOD_DYNAMIC = "Dynamic";
        private const string AZURE_ALLOW_CBT_FOR_ENCRYPTED_MANAGED_DISKS = "bAllowCBTForEncryptedManagedDisks";
        private const string AZURE_LOG_VM_DEPLOYMENT_XML = "bAzureLogVMDeploymentXML";
        private const string AZURE_SKIP_NON_REQUIRED_TAGS = "bAzureSkipNonRequiredTags";
        private bool m_bSkipNonRequiredTags = false;
        /// <summary>
        /// Field name for the last backup value. The constructor compares it to the default without
        /// regard to case.
        /// </summary>
        private string m_LastBackupCustomField = "Last Backup";
        private const string LAST_BACKUP_CUSTOM_FIELD_NAME = "LastBackupCustomFieldName";
        private const string AZURE_INCLUDE_TAGS_IN_CREATE_REQUESTS = "bAzureIncludeTagsInCreateRequests";
        private string MarketplaceOrderingRESTAPIVersion { get; } = "2021-01-01";
        private int RPCCleanupIntervalInDays { get; } = 7;

        /// <summary>
        /// Getter-only with no initializer, so it starts false and can be changed only in the
        /// constructor.
        /// </summary>
        public bool IncludeTagsInCreateRequests { get; }

        /// <summary>
        /// Keyed by a pair of strings. Being concurrent, several threads can add or read builders
        /// without extra locking.
        /// </summary>
        public ConcurrentDictionary<Tuple<string, string>, AzureVMConfigurationBuilder> VMConfigBuilderMap { get; } = new ConcurrentDictionary<Tuple<string, string>, AzureVMConfigurationBuilder>();

        public AzureSDKWrapper.AzureCommon.IAzureConnection AzureConnection => m_connection;
        public AzureSDKWrapper.AzureCommon.IAzureStorage AzureStorage => m_storage;

        /// <summary>
        /// Built on first access from the connection, storage, resource management and logger
        /// references held at that moment, and reused after that. It must therefore be read only
        /// after the constructor has set those fields.
        /// </summary>
        internal AzureSDKWrapper.AzureCommon.ManagedDiskSnapshotOps SnapshotCommon
        {
            get
            {
                if (_snapshotCommon == null)
                {
                    _snapshotCommon = new AzureSDKWrapper.AzureCommon.ManagedDiskSnapshotOps(this, m_connection, m_storage, m_resourceManagement, AzureLogger);
                }
                return _snapshotCommon;
            }
        }

        private AzureSDKWrapper.AzureCommon.AzureVMOwnerUtils VMOwnerUtils
        {
            get
            {
                if (_vmOwnerUtils == null)
                {
                    _vmOwnerUtils = new AzureSDKWrapper.AzureCommon.AzureVMOwnerUtils(m_connection, AzureLogger);
                }
                return _vmOwnerUtils;
            }
        }

        /// <summary>
        /// Receives this instance and is the route by which the lookups and listings below reach
        /// Azure, for example FindVMInResourceGroup and GetAllVirtualMachines.
        /// </summary>
        internal AzureSDKWrapper.AzureCommon.VirtualMachineOps VMOps
        {
            get
            {
                if (_vmOps == null)
                {
                    _vmOps = new AzureSDKWrapper.AzureCommon.VirtualMachineOps(this);
                }
                return _vmOps;
            }
        }

        internal AzureSDKWrapper.AzureCommon.ManagedDiskOps ManagedDiskOps
        {
            get
            {
                if (_managedDiskOps == null)
                {
                    _managedDiskOps = new AzureSDKWrapper.AzureCommon.ManagedDiskOps(this);
                }
                return _managedDiskOps;
            }
        }

        internal AzureSDKWrapper.AzureCommon.RestorePointCollectionOps RPCOps
        {
            get
            {
                if (_rpcOps == null)
                {
                    _rpcOps = new AzureSDKWrapper.AzureCommon.RestorePointCollectionOps(this);
                }
                return _rpcOps;
            }
        }

        /// <summary>
        /// The network interface and virtual network helpers are built from the connection alone.
        /// The security group helper further down also takes the logger and this instance.
        /// </summary>
        internal AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces.NetworkInterfaceRESTOps NIOps
        {
            get
            {
                if (_niOps == null)
                {
                    _niOps = new AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces.NetworkInterfaceRESTOps(m_connection);
                }
                return _niOps;
            }
        }

        internal AzureSDKWrapper.AzureCommon.Network.VirtualNetworks.VirtualNetworkRESTOps VNetOps
        {
            get
            {
                if (_vNetOps == null)
                {
                    _vNetOps = new AzureSDKWrapper.AzureCommon.Network.VirtualNetworks.VirtualNetworkRESTOps(m_connection);
                }
                return _vNetOps;
            }
        }

        internal AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups.NetworkSecurityGroupRESTOps NetworkSecurityGroupRESTOps
        {
            get
            {
                if (_nsgOps == null)
                {
                    _nsgOps = new AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups.NetworkSecurityGroupRESTOps(m_connection, AzureLogger, this);
                }
                return _nsgOps;
            }
        }

        /// <summary>
        /// Returns this object itself, so anyone holding the callback reads and writes the same
        /// LastErrorString that the lookup methods here set.
        /// </summary>
        public ILastErrorInfoCallback ComputeLastErrorInfoCallback => this;

        public String LastErrorString
        {
            get
            {
                return m_lastErrorString;
            }
            set
            {
                m_lastErrorString = value;
            }
        }

        /// <summary>
        /// Creates a new TalleVik on first read when nothing has been assigned. The constructor
        /// performs every registry read through this property.
        /// </summary>
        internal ITalleVik PIWrapper
        {
            get
            {
                if (_pi == null)
                {
                    _pi = new TalleVik();
                }
                return _pi;
            }
            set
            {
                _pi = value;
            }
        }

        public AzureResourceCompute(AzureResourceConnection connection, AzureStorage<AzureResourceConnection, AzureResourceManagement> storage, AzureResourceNetwork network, AzureResourceManagement resource) :
            base(connection)
        {
            m_lastErrorString = "";
            // A concurrent dictionary, so GUID lookups from several threads can read and add
            // entries without extra locking.
            m_guidToVMCache = new ConcurrentDictionary<string, SVMInfoLib>();
            m_unavailableSizesInLocationCache = new ConcurrentDictionary<string, List<string>>(20, 30);
            m_storage = storage;
            m_network = network; 
            m_resourceManagement = resource;
            m_connection = connection;
            // The thread limit is bounded to 1 through int.MaxValue. The log line fires only when
            // the result differs from the default of 10.
            PIWrapper.getRegistryValue(AZURE_MAX_DISCOVERY_THREADS_SETTING, ref m_maxDiscoveryThreads, 1, int.MaxValue);
            if (m_maxDiscoveryThreads != AZURE_MAX_DISCOVERY_THREADS_DEFAULT)
            {
                // default = 10; adjustable via registry
                AzureLogger.debug("AzureResourceCompute:  Setting max VM Info Discovery threads to {0}", m_maxDiscoveryThreads);
            }
            // Accepts any int, including zero or negative values. The log shows the value only
            // when it differs from the 30-minute default.
            PIWrapper.getRegistryValue(RESGROUP_SNAPCACHE_EXPIRY_MINUTES, ref c_ResGroupSnapCacheExpiryMinutes, Int32.MinValue, Int32.MaxValue);
            if (c_ResGroupSnapCacheExpiryMinutes != RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MINUTES)
            {
                AzureLogger.Debug("Resource Group snapshot cache expiry is set [{0}] minutes", c_ResGroupSnapCacheExpiryMinutes.ToString());
            }
            PIWrapper.getRegistryValue(SNAPCACHEOBJ_WAIT_TIMEOUT_MINUTES, ref c_SnapCacheObjWaitTimeoutMinutes, Int32.MinValue, Int32.MaxValue);
            if (c_SnapCacheObjWaitTimeoutMinutes != SNAPSHOT_CACHE_OBJ_MAX_WAIT_TIMEOUT_MINUTES)
            {
                AzureLogger.Debug("Snapshot cache object wait timeout is set to [{0}] minutes", c_SnapCacheObjWaitTimeoutMinutes.ToString());
            }
            PIWrapper.getRegistryValue(AZURE_USE_RESTAPI_FOR_SAS_URI, ref m_UseRESTAPIForSASURI);
            if (m_UseRESTAPIForSASURI)
            {
                AzureLogger.Debug("AzureResourceCompute", "REST API will be used for generating SAS URI for disks and snapshots");
            }
            // Read with the full int range as bounds, so even zero or negative attempt counts are
            // taken as read.
            PIWrapper.getRegistryValue(MAX_AZURE_API_ATTEMPTS, ref m_maxAzureAPIAttempts, Int32.MinValue, Int32.MaxValue);

            if (m_maxAzureAPIAttempts != MAX_AZURE_API_ATTEMPTS_DEFAULT)
            {
                AzureLogger.debug("AzureResourceCompute:  Setting max Azure API attempts count to {0}", m_maxAzureAPIAttempts);
            }

            PIWrapper.getRegistryValue(AZURE_USE_RESOURCE_GRAPH_CLIENT, ref m_UseResourceGraphClient);
            if (!m_UseResourceGraphClient)
            {
                AzureLogger.debug("AzureResourceCompute: Disabling Resource Graph Client based on registry settings...");
            }
            // The order of reads matters here. The Resource Graph flag is read first, so that a
            // custom snapshot group read afterwards can override a false flag. Reversing the reads
            // would let the registry flag win.
            m_SnapshotResourceGroup = PIWrapper.getRegistryValue(AZURE_CUSTOM_RESOURCE_GROUP_FOR_SNAPSHOT,"");
            if (!String.IsNullOrEmpty(m_SnapshotResourceGroup))
            {
                AzureLogger.debug("AzureResourceCompute:  Setting custom snapshot resource group as [{0}]", m_SnapshotResourceGroup);
                if (!m_UseResourceGraphClient)
                {
                    //Using custom resourcegroup some values cannot be queried using guid. Hence enabling resource graph client
                    m_UseResourceGraphClient = true;
                    AzureLogger.debug("AzureResourceCompute:  Switching to Resource Graph Client as custom resource group for snapshots was provided...");
                }
            }

            // Both this flag and the tag-skipping flag below start false, and only add a debug
            // line when the registry turns them on.
            PIWrapper.getRegistryValue(AZURE_SKIP_DES_WARNING, ref m_bSuppressDESUpdateFailureWarning);
            if (m_bSuppressDESUpdateFailureWarning)
            {
                AzureLogger.debug("AzureResourceCompute:  Suppressing warnings when updating managed disks with custom DiskEncryptionSet objects");
            }

            PIWrapper.getRegistryValue(AZURE_SKIP_NON_REQUIRED_TAGS, ref m_bSkipNonRequiredTags);
            if (m_bSkipNonRequiredTags)
            {
                AzureLogger.debug("AzureResourceCompute:  Additional setting for skipping non required tags on the disk snapshots is set.");
            }
            
            // Starts from the property's current value, which is false, so the registry read has a
            // default to keep. The property and the network object are updated together only when
            // the value changed, which keeps both in step.
            bool includeTagsInCreateRequests = IncludeTagsInCreateRequests; 
            PIWrapper.getRegistryValue(AZURE_INCLUDE_TAGS_IN_CREATE_REQUESTS, ref includeTagsInCreateRequests);
            if(includeTagsInCreateRequests != IncludeTagsInCreateRequests) 
            {
                IncludeTagsInCreateRequests = includeTagsInCreateRequests;
                m_network.IncludeTagsInCreateRequests  = includeTagsInCreateRequests;
                AzureLogger.debug("AzureResourceCompute:  Additional setting for including tags with resource manager \"create\" requests is [{0}]", IncludeTagsInCreateRequests ? "Enabled" : "Disabled");
            }
            // Reads the field name with "Last Backup" as its default. The comparison ignores case,
            // so a value of "last backup" counts as the default and is not logged.
            m_LastBackupCustomField = PIWrapper.getRegistryValue(LAST_BACKUP_CUSTOM_FIELD_NAME, "Last Backup");
            if (String.Compare(m_LastBackupCustomField, "Last Backup", true) != 0) {
                AzureLogger.debug("AzureResourceCompute:  Additional setting for custom backup field name is set to [{0}].", m_LastBackupCustomField);
            }

            // A local is needed because a property cannot be passed by ref. The lower bound of 1
            // keeps the interval at one day or more, and the property is reassigned only when the
            // value differs from 7.
            int cInterval = RPCCleanupIntervalInDays;
            PIWrapper.getRegistryValue("nAzureRPCCleanupIntervalDays", ref cInterval, 1, Int32.MaxValue);
            if (cInterval != RPCCleanupIntervalInDays) {
                RPCCleanupIntervalInDays = cInterval;
                AzureLogger.debug("AzureResourceCompute:  Additional setting for empty RPC Cleanup Interval is set to [{0}] days.", RPCCleanupIntervalInDays);
            }
        }

        /// <summary>
        /// Callback entry point. It writes through the LastErrorString property, so it shares its
        /// value with m_lastErrorString, which the lookup methods below set directly.
        /// </summary>
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }

        public string GetLastErrorString()
        {
            return LastErrorString;
        }

        /// <summary>
        /// m_lastErrorCode is written only on failure paths, such as a VM not being found or a
        /// subscription-wide listing failing. After a later success it still holds the earlier
        /// failure code.
        /// </summary>
        public WrapperErrorCode GetLastErrorCode()
        {
            return m_lastErrorCode;
        }

        public bool CheckVMExists(string strResourceGroup, string strVMName)
        {
            AzureLogger.debug("Checking if VM already exists with name [{0}] in resource group [{1}]", strVMName, strResourceGroup);
            AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine vm;
            // The return value of FindVMInResourceGroup is not used. Existence is decided only by
            // the out VM having a non-empty name, so a lookup that yields null also reads as "does
            // not exist".
            VMOps.FindVMInResourceGroup(strResourceGroup, strVMName, out vm);
            if (string.IsNullOrEmpty(vm?.Name))
            {
                return false;
            }
            return true;
        }

        public SVMInfoLib GetVMInfoForVMByID(String vmID, UInt64 nBasicPropFlags, Int32 nExPropFlags, out WrapperErrorCode wrapperErrorCode)
        {
            SVMInfoLib cvm = null;
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;
            // Resolves the GUID to a name and group first, then runs a full by-name query so the
            // requested property flags are honoured. The cached entry supplies only strName and
            // strHostedService, and the latter is used as the resource group.
            cvm = GetVMNameFromGUID(vmID, out wrapperErrorCode);

            // Null comes back for an empty GUID, with the code left at ERR_NONE, and in failure
            // cases where no VM object was produced. The code from the GUID step is returned
            // unchanged.
            if (cvm == null)
            {
                AzureLogger.Error("GetVMInfoForVMByID", "Unable to find VM with GUID [{0}] using resource graph lookup", vmID);
                return cvm;
            }

            string strVMName = cvm.strName;
            string strResourceGroup = cvm.strHostedService;
            cvm = GetVMInfoForVM(strResourceGroup, strVMName, nBasicPropFlags, nExPropFlags, out wrapperErrorCode);
            return cvm;
        }

        /// <summary>
        /// This function gets the VM name and Resource group from GUID.
        /// The identifier for VM in Azure appliance is Guid. It is converted to VM name.
        /// The local Guid vs VM cache is checked first, otherwise the VM is looked up by querying the Azure Resourcegraph.
        /// </summary>
        private SVMInfoLib GetVMNameFromGUID(string vmGuid, out WrapperErrorCode wrapperErrorCode)
        {
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;

            // A null or empty GUID returns null with ERR_NONE, so a caller cannot tell it apart
            // from success by the code alone.
            if (String.IsNullOrEmpty(vmGuid))
            {
                return null;
            }
            SVMInfoLib vmInfo = null;
            try
            {
                //See if the GUID is in our internal cache

                // Check if the VM is in Cache
                AzureLogger.DebugLow("GetVMNameFromGUID", "Looking for VM with GUID [{0}] in local cache and Resource Graph", vmGuid);
                // A cache hit skips Resource Graph entirely and leaves the error code at ERR_NONE.
                if (m_guidToVMCache.ContainsKey(vmGuid))
                {
                    vmInfo = m_guidToVMCache[vmGuid];
                    AzureLogger.Debug("GetVMNameFromGUID", "Found VM [{0}] with GUID [{1}] in local GUID cache", vmInfo.strName, vmGuid);
                }
                else
                {
                    AzureLogger.DebugLow("GetVMNameFromGUID", "VM GUID [{0}] not found in local GUID cache. Checking Resource Graph", vmGuid);

                    // A false return means the query itself failed. The client's own
                    // LastErrorString is copied here, so GetLastErrorString reports the Resource
                    // Graph reason.
                    if (!GetResourceGraphClient().VirtualMachines.GetByVmId(vmGuid, out vmInfo))
                    {
                        wrapperErrorCode = WrapperErrorCode.ERR_API_ERROR;
                        m_lastErrorString = GetResourceGraphClient().VirtualMachines.LastErrorString;
                        AzureLogger.Error("GetVMNameFromGUID", m_lastErrorString);
                    }

                    else if (!String.IsNullOrEmpty(vmInfo?.strName))
                    {
                        AzureLogger.Debug("GetVMNameFromGUID", "Found VM [{0}] with GUID [{1}] in Resource Graph", vmInfo.strName, vmGuid);
                        m_guidToVMCache[vmGuid] = vmInfo;
                    }
                    else
                    {
                        wrapperErrorCode = WrapperErrorCode.ERR_RESOURCE_NOT_FOUND;
                        AzureLogger.Debug("GetVMNameFromGUID", "VM GUID [{0}] not found in Resource Graph", vmGuid);
                    }
                }
            }
            catch (Exception exp)
            {
                // Any exception, including one raised while getting the Resource Graph client,
                // sets ERR_GENERIC_EXCEPTION and stores the message as the last error string.
                wrapperErrorCode = WrapperErrorCode.ERR_GENERIC_EXCEPTION;
                m_lastErrorString = exp.Message;
                AzureLogger.Error("GetVMNameFromGUID", "Exception - [{0}]", exp.ToString());
            }
            return vmInfo;
        }

        /// <summary>
        /// Get the VM info from Azure
        /// </summary>
        public SVMInfoLib GetVMInfoForVMByName(string resourceGroupName, string vmName, UInt64 nBasicPropFlags, Int32 nExPropFlags, out WrapperErrorCode wrapperErrorCode)
        {

            wrapperErrorCode = WrapperErrorCode.ERR_NONE;
            SVMInfoLib retInfo = null;
            try
            {
                // Without a resource group, every group in the subscription is tried in list order
                // and the first VM with a non-empty name wins. For example, a VM named "app" in
                // both groups "a" and "b" resolves to whichever group GetResourceGroupList returns
                // first.
                if (string.IsNullOrEmpty(resourceGroupName))
                {
                    AzureLogger.Debug("GetVMInfoForVMByName", "No resource group provided, searching all resource groups for VM [{0}]", vmName);
                    foreach (var rg in m_resourceManagement.GetResourceGroupList())
                    {
                        // wrapperErrorCode is overwritten on every iteration. When no group
                        // matches, it holds the result for the last group tried.
                        retInfo = GetVMInfoForVM(rg.strName, vmName, nBasicPropFlags, nExPropFlags, out wrapperErrorCode);
                        if (!String.IsNullOrEmpty(retInfo?.strName))
                        {
                            return retInfo;
                        }
                    }
                }
                else
                {

                    retInfo = GetVMInfoForVM(resourceGroupName, vmName, nBasicPropFlags, nExPropFlags, out wrapperErrorCode);
                    if (!String.IsNullOrEmpty(retInfo?.strName))
                    {
                        return retInfo;
                    }
                }
            }
            catch (Exception exp)
            {
                // An exception, for example from listing the resource groups, ends the search
                // early and is reported as ERR_GENERIC_EXCEPTION.
                wrapperErrorCode = WrapperErrorCode.ERR_GENERIC_EXCEPTION;
                m_lastErrorString = $"VM [{vmName}] is not found in resource group";
                AzureLogger.error("VM [{0}] is not found in resource group, Error message [{1}]", vmName, exp.Message);
            }
            // Every miss returns a new empty SVMInfoLib rather than null, so callers must test
            // strName rather than the reference.
            return new SVMInfoLib();
        }

        public SVMInfoLib GetVMInfoForVM(string strResourceGroup, string strVMName, UInt64 nBasicPropFlags, Int32 nExPropFlags, out WrapperErrorCode wrapperErrorCode)
        {
            // Starts as an empty object, which every early failure return hands back as is.
            SVMInfoLib cvmInfo = new SVMInfoLib();
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;

            // An empty group returns at once without setting wrapperErrorCode, which stays
            // ERR_NONE. Only the last error string records the problem.
            if (string.IsNullOrEmpty(strResourceGroup))
            {
                m_lastErrorString = "Resource Group cannot be empty";
                AzureLogger.Error("GetVMInfoForVM", "Resource Group cannot be empty for VM [{0}]", strVMName);
                return cvmInfo;
            }

            AzureLogger.DebugLow("GetVMInfoForVM", "Getting info for VM [{0}] in resource group [{1}], PropFlags = [{2:X}], ExtendedFlags = [{3:X}]", strVMName, strResourceGroup, nBasicPropFlags, nExPropFlags);
            try
            {
                // Passed as true, so the by-name lookup is asked for the full form of the VM
                // object that FillVMInfo then maps.
                bool getFullInfo = true;
                bool vmFound = GetVMByName(strResourceGroup, strVMName, getFullInfo, out var vmObj, out var errorResponse);
                if (!vmFound || vmObj == null)
                {
                    // A response flagged IsNotFound maps to ERR_RESOURCE_NOT_FOUND. Any other
                    // failure, including a null error response, maps to ERR_API_ERROR. The code is
                    // also kept in m_lastErrorCode for GetLastErrorCode.
                    wrapperErrorCode = errorResponse?.IsNotFound == true ? WrapperErrorCode.ERR_RESOURCE_NOT_FOUND :
                        WrapperErrorCode.ERR_API_ERROR;
                    m_lastErrorCode = wrapperErrorCode;
                    AzureLogger.Debug("GetVMInfoForVM", "VM [{0}] is not found in resource group [{1}]", strVMName, strResourceGroup);
                    return cvmInfo;
                }
                //Update VM info object from the VM object that was obtained
                FillVMInfo(out cvmInfo, vmObj, strResourceGroup, nBasicPropFlags, nExPropFlags);

                // Size details are looked up only when the VM_INFO_SIZE bit is set, so flags of 0
                // skip this step. With the bit set, memory, CPU count and disk count are taken
                // from the size info for the VM's size and location.
                if ((nBasicPropFlags & (ulong)VMInfoRequestProperty.VM_INFO_SIZE) != 0)
                {
                    SVMSizeInfoLib sizeInfo = GetVMSizeInfoForSize(cvmInfo.strSize, cvmInfo.strLocation);
                    cvmInfo.memorySizeInMB = sizeInfo.memoryInMB;
                    cvmInfo.numOfCPUs = sizeInfo.numOfCpu;
                    cvmInfo.numOfDisks = sizeInfo.numOfDisks;
                }
            }
            catch (Exception exp)
            {
                wrapperErrorCode = WrapperErrorCode.ERR_GENERIC_EXCEPTION;
                m_lastErrorString = $"VM [{strVMName}] is not found in resource group";
                AzureLogger.error("VM [{0}] is not found in resource Group [{1}], Error [{2}]", strVMName, strResourceGroup, exp.Message);
            }
            return cvmInfo;
        }

        public bool GetHostInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags, out List<SHostInfoLib> hostList)
        {
            // Each resource group becomes one host entry. Storage, network and VM details are
            // attached to it only for the flag bits that are set.
            hostList = m_resourceManagement.GetResourceGroupList();

            AzureLogger.Debug("GetHostInfoList", "Getting info for subscription, basic flags=[{0:X}], extended flags=[{1:X}]",
                                    nBasicPropFlags, nExPropFlags);
            // Resource Groups just contain a list of storage accounts or networks within them
            if ((nBasicPropFlags & ((ulong)VMInfoRequestProperty.VM_INFO_HOST_STORAGEACCOUNT | (ulong)VMInfoRequestProperty.VM_INFO_HOST_NWINFOLIST)) != 0 &&
                hostList != null)
            {
                foreach (var rp in hostList)
                {
                    // Reset to an empty list first, so a network-only request still leaves every
                    // host with a non-null storage list.
                    rp.storageAccountList = new List<SStorageAccountInfoLib>();
                    if ((nBasicPropFlags & (ulong)VMInfoRequestProperty.VM_INFO_HOST_STORAGEACCOUNT) != 0)
                    {
                        // Storage accounts, networks and security groups are requested by the
                        // group's location, not by the group. Groups that share a location
                        // therefore send the same request once per group.
                        rp.storageAccountList = m_resourceManagement.GetStorageAccountsList(rp.strLocation, true);
                    }

                    if ((nBasicPropFlags & (UInt64)VMInfoRequestProperty.VM_INFO_HOST_NWINFOLIST) != 0)
                    {
                        rp.nwList = m_network.GetNetworkInfoList(rp.strLocation, nBasicPropFlags, nExPropFlags);
                        rp.nsgList = m_network.GetNetworkSecurityGroupInfoList(rp.strLocation, nBasicPropFlags, nExPropFlags);
                    }
                }
            }

            if ((nBasicPropFlags & (ulong)VMInfoRequestProperty.VM_INFO_HOST_VMINFOLIST) != 0 &&
                hostList != null &&
                hostList.Count != 0)
            {
                //Get list of all VMs in a subscription
                List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine> vmList;
                // One subscription-wide listing, with a null resource group, replaces a call per
                // group. A failure ends the whole method with false and ERR_API_ERROR, even though
                // hostList may already carry storage and network lists.
                if (VMOps.GetAllVirtualMachines(null, out vmList) == false)
                {
                    AzureLogger.Error("GetHostInfoList", m_lastErrorString);
                    m_lastErrorCode = WrapperErrorCode.ERR_API_ERROR;
                    return false;
                }
                //Create a map of resource group to VM lists to make discovering the VMs...
                Dictionary<string, List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine>> rgToVMListMap = new Dictionary<string, List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine>>();
                // Keys are lowercased so that grouping ignores case. A VM whose ResourceGroup is
                // "Prod-RG" lands under "prod-rg" and later matches a host named "PROD-rg".
                foreach (var vmObj in vmList)
                {
                    var vmRg = vmObj.ResourceGroup;
                    if (rgToVMListMap.ContainsKey(vmRg.ToLower()))
                    {
                        rgToVMListMap[vmRg.ToLower()].Add(vmObj);
                    }
                    else
                    {
                        rgToVMListMap[vmRg.ToLower()] = new List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine>()
                        {
                            vmObj, //First VM for the input resource group...
                        };
                    }
                }
                // Now go through the list of hosts = resource group and pick up the list of VMs discovered in the map 
                foreach (var host in hostList)
                {
                    // Groups with no VMs in the map are only logged, and their vmInfoList is left
                    // untouched.
                    if (rgToVMListMap.ContainsKey(host.strName.ToLower()))
                    {
                        List<SVMInfoLib> vms = new List<SVMInfoLib>();
                        foreach (var vmObj in rgToVMListMap[host.strName.ToLower()])
                        {
                            if (vmObj != null)
                            {
                                FillVMInfo(out SVMInfoLib vm, vmObj, host.strName, nBasicPropFlags, nExPropFlags);
                                AzureLogger.DebugLow("GetHostInfoList", $"Discovered VM [{vmObj.Name}] in Resource Group [{host.strName}]");
                                // Entries that FillVMInfo leaves without a name are dropped rather
                                // than added as blanks.
                                if (!String.IsNullOrEmpty(vm.strName))
                                {
                                    vms.Add(vm);
                                }
                            }
                        }
                        //Fill the vm info get the host info list
                        host.vmInfoList = vms;
                    }
                    else
                    {
                        AzureLogger.DebugLow("GetHostInfoList", "No VMs found under resource group [{0}]", host.strName);
                    }
                }
            }
            AzureLogger.Debug("GetHostInfoList", "Discovered [{0}] hosts (resource groups) with requested object types", hostList?.Count ?? 0);
            return true;
        }

        public SDCInfoLib GetDCInfoForDC(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            // A datacenter is identified only by its location string, which becomes its name.
            // Nothing else is fetched unless a DC flag bit is set, so flags of 0 return an object
            // holding only the name.
            SDCInfoLib dcInfo = new SDCInfoLib();

            dcInfo.strName = location;

            // Get the network Information
            if ((nBasicPropFlags & (UInt64)VMInfoRequestProperty.VM_INFO_DC_NWINFOLIST) != 0)
            {
                // Networks and security groups are always fetched together under the single
                // network flag.
                dcInfo.nwList = m_network.GetNetworkInfoList(location, nBasicPropFlags, nExPropFlags);
                dcInfo.nsgList = m_network.GetNetworkSecurityGroupInfoList(location, nBasicPropFlags, nExPropFlags);
            }

            // Get the storage account information
            if ((nBasicPropFlags & (UInt64)VMInfoRequestProperty.VM_INFO_DC_STORAGEACCOUNT) != 0)
            {
                dcInfo.storageAccountList = m_resourceManagement.GetStorageAccountsList(location, true);
            }

            return dcInfo;
        }

        public SHostInfoLib GetHostInfoForHost(string resourceGroup, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            // In the new world...
            // Host = Resource Group itself
            SHostInfoLib hostInfo = m_resourceManagement.GetResourceGroupInfo(resourceGroup);

            AzureLogger.Debug("GetHostInfoForHost", "Getting resource group info for resource group [{0}], basic flags=[{1:X}], extended flags=[{2:X}]",
                                    resourceGroup, nBasicPropFlags, nExPropFlags);

            try
            {

                if ((nBasicPropFlags & (ulong)VMInfoRequestProperty.VM_INFO_HOST_STORAGEACCOUNT) != 0)
                {
                    // Unlike GetHostInfoList, storage here comes from the storage object's
                    // GetStorageAccountInfoList, which also receives the property flags.
                    hostInfo.storageAccountList = m_storage.GetStorageAccountInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                }

                if ((nBasicPropFlags & (UInt64)VMInfoRequestProperty.VM_INFO_HOST_NWINFOLIST) != 0)
                {
                    hostInfo.nwList = m_network.GetNetworkInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                    hostInfo.nsgList = m_network.GetNetworkSecurityGroupInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                }

                if ((nBasicPropFlags & (ulong)VMInfoRequestProperty.VM_INFO_HOST_VMINFOLIST) != 0)
                {
                    //Get list of all VMs in a resource group
                    List<AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine> vmList;
                    // A listing failure is only logged. vmInfoList keeps the value it had from
                    // GetResourceGroupInfo, and the method still returns the host.
                    if (VMOps.GetAllVirtualMachines(resourceGroup, out vmList) == false)
                    {
                        AzureLogger.Error("GetHostInfoForHost", "Error getting all virtual machines in resource group [{0}]", resourceGroup);
                    }
                    else
                    {
                        List<SVMInfoLib> cvms = new List<SVMInfoLib>();
                        foreach (var vmObj in vmList)
                        {
                            AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine vm = vmObj;
                            if (vm != null)
                            {
                                FillVMInfo(out SVMInfoLib cvm, vm, resourceGroup, nBasicPropFlags, nExPropFlags);
                                AzureLogger.DebugLow("GetHostInfoForHost", $"Discovered VM [{vm.Name}] in Resource Group [{resourceGroup}]");
                                if (!String.IsNullOrEmpty(cvm.strName))
                                {
                                    cvms.Add(cvm);
                                }
                            }
                        }
                        hostInfo.vmInfoList = cvms;
                    }
                }
            }
            catch (Exception exp)
            {
                // Exceptions are logged and not rethrown, so the caller gets a partly filled host
                // and the error text is set.
                m_lastErrorString = exp.Message;
                AzureLogger.Error("GetHostInfoForHost", "Exception getting info for resource group [{0}], exception[{1}", resourceGroup, exp.ToString());
            }
            AzureLogger.debug("Discovered [{0}] VMs in host (resource group) [{1}]", hostInfo.vmInfoList.Count, resourceGroup);
            return hostInfo;
        }
    }
}
