using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Threading;
using AzureSDKWrapper.AzureCommon;
using Newtonsoft.Json.Linq;
using System.Net;
using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureSDKWrapper.AzureCommon.IAzureCompute
    {
        private string m_lastErrorString = "";
        private AzureStorage<AzureResourceConnection, AzureResourceManagement> m_storage;
        private AzureResourceNetwork m_network;
        private AzureResourceManagement m_resourceManagement;
        private AzureResourceConnection m_connection;
        private IDictionary<string, SVMInfoLib> m_guidToVMCache = new System.Collections.Concurrent.ConcurrentDictionary<string, SVMInfoLib>();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<String>> m_unavailableSizesInLocationCache = new System.Collections.Concurrent.ConcurrentDictionary<string, List<string>>(20, 30);
        private int m_maxDiscoveryThreads = AZURE_MAX_DISCOVERY_THREADS_DEFAULT;
        private int m_maxAzureAPIAttempts = MAX_AZURE_API_ATTEMPTS_DEFAULT;

        private AzureManagedSnapshotCommon _snapshotCommon;
        private AzureSDKWrapper.AzureCommon.AzureManagedSnapshotCommon SnapshotCommon
        {
            get { 
                if (_snapshotCommon == null)
                {
                    _snapshotCommon = new AzureSDKWrapper.AzureCommon.AzureManagedSnapshotCommon(this, this.m_connection, this.m_storage, this.AzureLogger);
                }
                return _snapshotCommon;
            }
        }

        private AzureSDKWrapper.AzureCommon.AzureSASCommon _sasCommon;
        private AzureSDKWrapper.AzureCommon.AzureSASCommon SASCommon
        {
            get
            {
                if (_sasCommon == null)
                {
                    _sasCommon = new AzureSASCommon(this, this.m_connection, this.m_storage, this.m_resourceManagement, this.AzureLogger);
                }
                return _sasCommon;
            }
        }
        
        private AzureVMOwnerUtils _vmOwnerUtils;
        private AzureVMOwnerUtils VMOwnerUtils
        {
            get
            {
                if (_vmOwnerUtils == null)
                {
                    _vmOwnerUtils = new AzureVMOwnerUtils(m_connection, this.AzureLogger);
                }
                return _vmOwnerUtils;
            }
        }
        

        private WrapperErrorCode m_lastErrorCode;
        public string LastErrorString
        {
            get { return m_lastErrorString; }
            set { m_lastErrorString = value; }
        }

        private const string vhdsContainerName = "vhds";
        const string REST_API_COMPUTE_URL_VM_INFO = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}?api-version={4}";
        const string REST_API_COMPUTE_URL_VM_INFO_EXPAND = "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}?$expand=instanceView&api-version={4}";
        const string REST_API_VERSION = "2015-06-15";
        const string REST_API_VERSION_2015 = "2015-06-01";
        const string REST_API_VERSION_2017 = "2017-03-30";
        const string REST_API_VERSION_2019 = "2019-03-01";

        const string REST_API_IMDS_VERSION_2020 = "2020-06-01";


        // Registry keys relating to discoveringVMs in Azure
        const string AZURE_MAX_DISCOVERY_THREADS_SETTING = "nMaxAzureDiscoveryThreads";
        const int AZURE_MAX_DISCOVERY_THREADS_DEFAULT = 10;
        const string AZURE_SNAPSHOT_EXPIRY_DAYS = "nAzureSnapshotExpiry"; // number of days till which snapshots should be retained in source diff sync
        const string RESGROUP_SNAPCACHE_EXPIRY_MINUTES = "nResGroupSnapCacheExpiryMinutes";
        const string SNAPCACHEOBJ_WAIT_TIMEOUT_MINUTES = "nSnapCacheObjWaitTimeoutMinutes";

        const string AZURE_USE_RESTAPI_FOR_SAS_URI = "bAzureUseRestAPIForSASURI";
        Boolean m_UseRESTAPIForSASURI = false;

        //
        // Azure metadata related constants
        //
        const string AZURE_LOG_REMAINING_SUBSCRIPTION_READS = "bAzureLogRemainingSubscriptionReads";

        // Box IPs pointing to Azure magic IP(169.254.169.254) for instance metadata endpoints
        const string AZURE_IMDS_SERVER = "http://169.254.169.254"; 
        const string AZURE_IMDS_INSTANCE_ENDPOINT = AZURE_IMDS_SERVER + "/metadata/instance";

        // Instance Metadata http query timeout constants
        const string AZURE_INSTANCE_METADATA_TIMEOUT_SEC = "nAzureInstanceMetadataTimeOutSec";

        private const int RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MINUTES = 30;
        private const int SNAPSHOT_CACHE_OBJ_MAX_WAIT_TIMEOUT_MINUTES = 30;
        public const int RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MIN_MINUTES = 10;

        private const string REPLICATION_DISK_GUID_TAG_KEY = "_CV_REPLICATION_DISK_GUID_";

        const string MAX_AZURE_API_ATTEMPTS = "nMaxAzureAPIAttempts";
        const int MAX_AZURE_API_ATTEMPTS_DEFAULT = 5;


        public AzureResourceCompute(
            AzureResourceConnection connection,
            AzureStorage<AzureResourceConnection, AzureResourceManagement> storage,
            AzureResourceNetwork network,
            AzureResourceManagement resource)
            : base(connection)
        {
            m_storage = storage;
            m_network = network;
            m_resourceManagement = resource;
            m_connection = connection;

            // Registry settings for disocverying VMs in Azure
            TalleVik zalrevexReg = new TalleVik();
            // Max threads for VM discovery
            zalrevexReg.getRegistryValue(AZURE_MAX_DISCOVERY_THREADS_SETTING, ref m_maxDiscoveryThreads, 1, int.MaxValue);
            if (m_maxDiscoveryThreads != AZURE_MAX_DISCOVERY_THREADS_DEFAULT)
            {
                AzureLogger.debug("AzureResourceCompute:  Setting max VM Info Discovery threads to {0}", m_maxDiscoveryThreads);
            }

            zalrevexReg.getRegistryValue(RESGROUP_SNAPCACHE_EXPIRY_MINUTES, ref c_ResGroupSnapCacheExpiryMinutes, int.MinValue, int.MaxValue);
            if(c_ResGroupSnapCacheExpiryMinutes != RESOURCE_GROUP_SNAPSHOT_CACHE_EXPIRY_MINUTES)
            {
                AzureLogger.Debug("Resource Group snapshot cache expiry is set [{0}] minutes", c_ResGroupSnapCacheExpiryMinutes.ToString());
            }

            zalrevexReg.getRegistryValue(SNAPCACHEOBJ_WAIT_TIMEOUT_MINUTES, ref c_SnapCacheObjWaitTimeoutMinutes, int.MinValue, int.MaxValue);
            if (c_SnapCacheObjWaitTimeoutMinutes != SNAPSHOT_CACHE_OBJ_MAX_WAIT_TIMEOUT_MINUTES)
            {
                AzureLogger.Debug("Snapshot cache object wait timeout is set to [{0}] minutes", c_SnapCacheObjWaitTimeoutMinutes.ToString());
            }

            zalrevexReg.getRegistryValue(AZURE_USE_RESTAPI_FOR_SAS_URI, ref m_UseRESTAPIForSASURI);
            if (m_UseRESTAPIForSASURI)
            {
                AzureLogger.Debug("AzureResourceCompute", "REST API will be used for generating SAS URI for disks and snapshots");
            }

            // Azure API Retry
            zalrevexReg.getRegistryValue(MAX_AZURE_API_ATTEMPTS, ref m_maxAzureAPIAttempts, int.MinValue, int.MaxValue);
            if (m_maxAzureAPIAttempts != MAX_AZURE_API_ATTEMPTS_DEFAULT)
            {
                AzureLogger.debug("AzureResourceCompute:  Setting max Azure API attempts count to {0}", m_maxAzureAPIAttempts);
            }
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        public WrapperErrorCode GetLastErrorCode()
        {
            return m_lastErrorCode;
        }

        public bool CheckVMExists(string strVMName, string strResourceGroup)
        {
            AzureLogger.debug("Checking if VM already exists with name [{0}] in resource group [{1}]", strVMName, strResourceGroup);
            SVMInfoLib vmInfo = GetVMInfoForVM(strVMName, strResourceGroup, 0, 0);

            if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
            {
                return false;
            }
            return true;
        }

        public SVMInfoLib GetVMInfoForVMByID(string vmName, string vmID, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            SVMInfoLib vmInfo = null;
            vmInfo = GetVMNameFromGUID(vmID, vmName);
            if (vmInfo == null)
            {
                AzureLogger.Error("GetVMInfoForVMByID", "Unable to find VM [{0}] with ID [{1}] using resource graph lookup", vmName, vmID);
                return vmInfo;
            }

            string _vmName = vmInfo.strName;
            string _resourceGroupName = vmInfo.strHostedService;
            vmInfo = GetVMInfoForVM(_vmName, _resourceGroupName, nBasicPropFlags, nExPropFlags);
            return vmInfo;
        }
                
        private SVMInfoLib GetVMNameFromGUID(string vmGuid, string name)
        {
            if (string.IsNullOrEmpty(vmGuid))
            {
                return null;
            }
            
            // Check the guid to vm cache.
            if (m_guidToVMCache.ContainsKey(vmGuid))
            {
                return m_guidToVMCache[vmGuid];
            }
            
            try
            {

                string azureManagementEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                                m_connection.GetEndPointRegion(),
                                                                                EAzureDeploymentModel.ARM);

                // https://management.azure.com/providers/Microsoft.ResourceGraph/resources?api-version=2019-04-01 (POST)

                string apiVersion = "2019-04-01";
                string url = string.Format("{0}providers/Microsoft.ResourceGraph/resources?api-version={1}", azureManagementEndpoint, apiVersion);

                AzureLogger.debug("Querying resource graph URL [{0}] for VM with GUID [{1}]", url, vmGuid);

                string escapedVmGuid = vmGuid.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var requestObj = new JObject
                {
                    ["subscriptions"] = new JArray
                    {
                        m_connection.GetSubscriptionId()
                    },
                    ["query"] = string.Format("Resources | where type =~ \"microsoft.compute/virtualmachines\" | where properties.vmId =~ \"{0}\"", escapedVmGuid)
                };

                string serializedRequest = JsonConvert.SerializeObject(requestObj);
                string responseString = "";
                Dictionary<string, string> headers = null;
                bool tryCache = true;
                bool tryIMDS = false;
                bool logErrorResponse = true;
                string requestId = "";
                HttpStatusCode httpStatusCode = HttpStatusCode.OK;

                if (!InvokeRESTAPI_V2(url, "POST", serializedRequest, headers, ref responseString,ref requestId, ref httpStatusCode, tryCache, tryIMDS, logErrorResponse, m_maxAzureAPIAttempts, 30))
                {
                    AzureLogger.error("Failed to invoke URL [{0}].Remote server returned Http error[{1}]", url, (int)httpStatusCode);
                    m_lastErrorString = string.Format("Failed to invoke URL [{0}]", url);
                }

                if (!string.IsNullOrEmpty(responseString))
                {
                    var responseObj = JsonConvert.DeserializeObject(responseString) as JObject;
                    if ((int)responseObj["count"] > 0)
                    {
                        JArray columns = ((JToken)responseObj).SelectToken("data.columns") as JArray;
                        int nameIndex = 0;
                        int rgIndex = 0;
                        int regionIndex = 0;
                        int index = 0;
                        foreach (JObject column in columns)
                        {
                            if ((string)column["name"] == "name")
                            {
                                nameIndex = index;
                            }

                            if ((string)column["name"] == "location")
                            {
                                regionIndex = index;
                            }

                            if ((string)column["name"] == "resourceGroup")
                            {
                                rgIndex = index;
                            }
                            index++;
                        }

                        // Fill SVMInfo
                        JArray dataArray = ((JToken)responseObj).SelectToken("data.rows[0]") as JArray;
                        SVMInfoLib vmInfo = new SVMInfoLib()
                        {
                            strName = (string)dataArray[nameIndex],
                            strLocation = (string)dataArray[regionIndex],
                            strHostedService = (string)dataArray[rgIndex],
                            strID = vmGuid
                        };

                        // Fill the cache
                        try
                        {
                            m_guidToVMCache[vmGuid] = vmInfo;
                        }
                        catch (Exception ex)
                        {
                            AzureLogger.error("Exception in adding VM ID [{0}] to cache - {1}", vmInfo.strID, ex.Message);
                        }
                        return vmInfo;
                    }
                    else
                    {
                        m_lastErrorString = string.Format("Resource Graph API Response count is 0 for VM ID [{0}]", vmGuid);
                        AzureLogger.error(m_lastErrorString);
                    }
                }
                else
                {
                    AzureLogger.debugLow("API response for URL [{0}] is empty", url);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = string.Format("VM with GUID [{0}] is not found", vmGuid);
                AzureLogger.error("VM with GUID [{0}] is not found, Error message [{1}]", vmGuid, ex.ToString());
            }
            return null;
        }

        public SVMInfoLib GetVMInfoForVMByName(string vmName, string resourceGroupName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            try
            {
                if (string.IsNullOrEmpty(resourceGroupName))
                {
                    // Hosted Service (ResourceGroup name) is not provided.
                    List<SHostInfoLib> hostInfoList = m_resourceManagement.GetResourceGroupList();
                    AzureLogger.debug("Attempting to find VM {0} in {1} ResourceGroups", vmName, hostInfoList.Count);
                    foreach (SHostInfoLib hostInfo in hostInfoList)
                    {
                        SVMInfoLib vmInfo = GetVMInfoForVM(vmName, hostInfo.strName, nBasicPropFlags, nExPropFlags);
                        if (vmInfo != null && !string.IsNullOrEmpty(vmInfo.strName))
                        {
                            return vmInfo;
                        }
                    }
                    // vm not found in any resourceGroup. So return blank result
                    return new SVMInfoLib();
                }

                SVMInfoLib _vmInfo = GetVMInfoForVM(vmName, resourceGroupName, nBasicPropFlags, nExPropFlags);
                if (_vmInfo != null && !string.IsNullOrEmpty(_vmInfo.strName))
                {
                    return _vmInfo;
                }

            }
            catch (Exception ex)
            {
                m_lastErrorString = string.Format("VM [{0}] is not found in resource group", vmName);
                AzureLogger.error("VM [{0}] is not found in resource group, Error message [{1}]", vmName, ex.Message);
            }

            return new SVMInfoLib();
        }


        public SVMInfoLib GetVMInfoForVM(string strVMName,
                                                string strResourceGroup,
                                                UInt64 nBasicPropFlags,
                                                Int32 nExPropFlags)
        {
            SVMInfoLib vmInfo = new SVMInfoLib();
            if (String.IsNullOrEmpty(strResourceGroup))
            {
                m_lastErrorString = string.Format("Resource Group cannot be empty for VM [{0}]", strVMName);
                AzureLogger.error(m_lastErrorString);
                return vmInfo;
            }

            try
            {
                VirtualMachine response = GetVMFromAzure(strResourceGroup, strVMName, true);
                if (response != null)
                {
                    FillVMInfo(ref vmInfo, response, strResourceGroup, nBasicPropFlags, nExPropFlags);
                    if ((nBasicPropFlags & SBasicPropFlags.SPF_NUMCPU) != 0)
                    {
                        SVMSizeInfoLib sVMSizeInfoLib = GetVMSizeInfoForSize(vmInfo.strSize, vmInfo.strLocation);
                        vmInfo.memorySizeInMB = sVMSizeInfoLib.memoryInMB;
                        vmInfo.numOfCPUs = sVMSizeInfoLib.numOfCpu;
                        vmInfo.numOfDisks = sVMSizeInfoLib.numOfDisks;
                    }
                }
                else
                {
                    AzureLogger.debug("VM [{0}] is not found in resource group [{1}]", strVMName, strResourceGroup);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = string.Format("VM [{0}] is not found in resource group", strVMName);
                AzureLogger.error("VM [{0}] is not found in resource Group [{1}], Error [{2}]", strVMName, strResourceGroup, ex.Message);
            }
            
            return vmInfo;
        }

        public List<SHostInfoLib> GetHostInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            List<SHostInfoLib> hostInfoList = m_resourceManagement.GetResourceGroupList();

            if (((nBasicPropFlags & SBasicPropFlags.SPF_STORAGEINFOLIST) != 0 || (nBasicPropFlags & SBasicPropFlags.SPF_NWINFOLIST) != 0) && hostInfoList != null)
            {
                foreach (SHostInfoLib hostInfo in hostInfoList)
                {
                    hostInfo.storageAccountList = new List<SStorageAccountInfoLib>();
                    if ((nBasicPropFlags & SBasicPropFlags.SPF_STORAGEINFOLIST) != 0)
                    {
                        hostInfo.storageAccountList = m_resourceManagement.GetStorageAccountsList(hostInfo.strLocation, true);
                    }
                    if ((nBasicPropFlags & SBasicPropFlags.SPF_NWINFOLIST) != 0)
                    {
                        hostInfo.nwList = m_network.GetNetworkInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                        hostInfo.nsgList = m_network.GetNetworkSecurityGroupInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                    }
                }
            }
            if ((nBasicPropFlags & SBasicPropFlags.SPF_VMINFOLIST) != 0 && hostInfoList != null && hostInfoList.Count > 0)
            {
                int nRetries = 5;
                int count = 0;
                bool success = false;
                while (count < nRetries && !success)
                {
                    count++;

                    // 1) List all VMs in the subscription
                    List<VirtualMachine> listOfVMs = new List<VirtualMachine>();
                    try
                    {
                        // #1  Enumerate through the list of VMs that need to be protected
                        Boolean bIsFirstPage = true;
                        // Since page size is supposed to be null initially, and less than 500 later - do While loop
                        for (string nextPageLink = ""; bIsFirstPage || !string.IsNullOrEmpty(nextPageLink); bIsFirstPage = false)
                        {
                            IPage<VirtualMachine> computePages = null;
                            if (string.IsNullOrEmpty(nextPageLink))
                            {
                                computePages = GetComputeClient().VirtualMachines.ListAll();
                            }
                            else
                            {
                                computePages = GetComputeClient().VirtualMachines.ListAllNext(nextPageLink);
                            }
                            listOfVMs.AddRange(computePages.ToList());

                            nextPageLink = computePages.NextPageLink;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.error("Failed to fetch VMs under subscription. Retrying after 30 seconds.. Exception - [{0}]", ex.ToString());
                        m_lastErrorString = ex.Message;
                        Thread.Sleep(30*1000);// 30 seconds
                        continue;
                    }

                    // 2) Dictionary of VM with RG as key
                    Dictionary<string, List<VirtualMachine>> rgNameToVmInstanceDictionary = new Dictionary<string, List<VirtualMachine>>();
                    foreach (VirtualMachine compInst in listOfVMs)
                    {
                        string rgName = AzureResourceManagement.parseResourceID(compInst.Id).resourceGroup;
                        if (rgNameToVmInstanceDictionary.ContainsKey(rgName.ToLower()))
                        {
                            rgNameToVmInstanceDictionary[rgName.ToLower()].Add(compInst);
                        }
                        else
                        {
                            rgNameToVmInstanceDictionary[rgName.ToLower()] = new List<VirtualMachine>() { compInst };
                        }
                    }

                    foreach (SHostInfoLib hostInfo in hostInfoList)
                    {
                        if (rgNameToVmInstanceDictionary.ContainsKey(hostInfo.strName.ToLower()))
                        {
                            // VM exists in the Resource Group
                            List<SVMInfoLib> vmInfoList = new List<SVMInfoLib>();
                            foreach (var vmInst in rgNameToVmInstanceDictionary[hostInfo.strName.ToLower()])
                            {
                                if (vmInst != null)
                                {
                                    SVMInfoLib vmInfo = new SVMInfoLib();
                                    // Fill VM Properties
                                    FillVMInfo(ref vmInfo, vmInst, hostInfo.strName, nBasicPropFlags, nExPropFlags);
                                    AzureLogger.debugLow("Discovered VM [{0}] in Resource Group [{1}]", vmInst.Name, hostInfo.strName);
                                    if (!string.IsNullOrEmpty(vmInfo.strName))
                                    {
                                        vmInfoList.Add(vmInfo);
                                    }
                                }
                            }

                            hostInfo.vmInfoList = vmInfoList;
                        }
                        else 
                        {
                            AzureLogger.debugLow("No VMs found under resource group [{0}]", hostInfo.strName);
                        }
                    }
                    success = true;
                }
            }
            AzureLogger.debug("Discovered {0} host services", hostInfoList == null ? 0 : hostInfoList.Count);
            return hostInfoList;
        }

        public SDCInfoLib GetDCInfoForDC(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            SDCInfoLib dcInfo = new SDCInfoLib();
            dcInfo.strName = location;
            
            if ((nBasicPropFlags & SBasicPropFlags.SPF_NWINFOLIST) != 0)
            {
                dcInfo.nwList = m_network.GetNetworkInfoList(location, nBasicPropFlags, nExPropFlags); 
                dcInfo.nsgList = m_network.GetNetworkSecurityGroupInfoList(location, nBasicPropFlags, nExPropFlags);
            }

            if ((nBasicPropFlags & SBasicPropFlags.SPF_DCSTORAGEACCOUNTS) != 0)
            {
                dcInfo.storageAccountList = m_resourceManagement.GetStorageAccountsList(location, true);
            }
            
            return dcInfo;
        }

        public SHostInfoLib GetHostInfoForHost(string resourceGroup, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            SHostInfoLib hostInfo = m_resourceManagement.GetResourceGroupInfo(resourceGroup);
            try
            {
                if ((nBasicPropFlags & SBasicPropFlags.SPF_STORAGEINFOLIST) != 0)
                {
                    hostInfo.storageAccountList = m_storage.GetStorageAccountInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                }
                if ((nBasicPropFlags & SBasicPropFlags.SPF_NWINFOLIST) != 0)
                {
                    hostInfo.nwList = m_network.GetNetworkInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                    hostInfo.nsgList = m_network.GetNetworkSecurityGroupInfoList(hostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                }
                if ((nBasicPropFlags & SBasicPropFlags.SPF_VMINFOLIST) != 0)
                {
                    // VM Name is not provided. Let's get all instances and for each instance get the VM details.

                    int nRetries = 5;
                    int count = 0;
                    bool success = false;
                    while (count < nRetries && !success)
                    {
                        count++;

                        // 1) List all VMs in the resource group
                        List<VirtualMachine> listOfVMs = new List<VirtualMachine>();
                        try
                        {
                            Boolean bIsFirstPage = true;
                            // Since page size is supposed to be null initially, and less than 500 later - do While loop
                            for (string nextPageLink = ""; bIsFirstPage || !string.IsNullOrEmpty(nextPageLink); bIsFirstPage = false)
                            {
                                IPage<VirtualMachine> computePages = null;
                                if (string.IsNullOrEmpty(nextPageLink))
                                {
                                    computePages = GetComputeClient().VirtualMachines.List(resourceGroup);
                                }
                                else
                                {
                                    computePages = GetComputeClient().VirtualMachines.ListNext(nextPageLink);
                                }
                                listOfVMs.AddRange(computePages.ToList());

                                nextPageLink = computePages.NextPageLink;
                            }
                        }
                        catch (Exception ex)
                        {
                            AzureLogger.error("GetHostInfoForHost Failed to fetch VMs under resource group [{0}]. Retrying after 30 seconds.. Exception - [{1}]", resourceGroup, ex.ToString());
                            m_lastErrorString = ex.Message;
                            Thread.Sleep(30 * 1000);// 30 seconds
                            continue;
                        }
                        
                        List<SVMInfoLib> vmInfoList = new List<SVMInfoLib>();
                        foreach (var vmInst in listOfVMs)
                        {
                            if (vmInst != null)
                            {
                                SVMInfoLib vmInfo = new SVMInfoLib();
                                // Fill VM Properties
                                FillVMInfo(ref vmInfo, vmInst, resourceGroup, nBasicPropFlags, nExPropFlags);
                                AzureLogger.debugLow("Discovered VM [{0}] in Resource Group [{1}]", vmInst.Name, resourceGroup);
                                if (!string.IsNullOrEmpty(vmInfo.strName))
                                {
                                    vmInfoList.Add(vmInfo);
                                }
                            }
                        }

                        hostInfo.vmInfoList = vmInfoList;
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("GetHostInfoForHost: Exception getting info for resource group [{0}], exception[{1}", resourceGroup, ex.ToString());
            }

            AzureLogger.debug("Discovered [{0}] VMs in host [{1}]", hostInfo.vmInfoList.Count, resourceGroup);

            return hostInfo;
        }
        
        private bool isStorageManagedVM(VirtualMachine virtualMachine)
        {
            try
            {
                if (virtualMachine != null && virtualMachine.StorageProfile != null)
                {
                    StorageProfile storageProfile = virtualMachine.StorageProfile;

                    if (storageProfile.OsDisk != null && storageProfile.OsDisk.Vhd == null)
                    {
                        return true;
                    }

                    if (storageProfile.DataDisks != null)
                    {
                        return storageProfile.DataDisks.Any(d => d.Vhd == null);
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception {0}", ex.ToString());
            }

            return false;
        }

    }

}
