/*
 * Wraps the classic Azure service-management compute client. It lists cloud services, deployments
 * and role instances and maps them into SVMInfoLib and SHostInfoLib records. It also deploys,
 * starts, shuts down, resizes and deletes VMs, attaches and detaches data disks, registers blobs
 * as OS disks, and answers inventory browse requests. A VM is identified by a string
 * "roleName#deploymentPrivateId": FormVMID builds it, and BreakupVMID splits it back and then
 * scans every hosted service to find the matching deployment, which is how the start, shutdown,
 * delete, update and reconfigure paths find their target. Long-running service calls return a
 * request id that GetOperationStatus polls every two seconds until the operation leaves
 * InProgress. Many failures come back as false with a message stored in m_lastErrorString.
 */
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CVVSWrapperLibManaged;
using System.Threading;
using Microsoft.Azure;
using Hyak.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace AzureSDKWrapper
{
    /// <summary>
    /// Instances hold mutable state that the public methods change as they run: m_lastErrorString
    /// and the shared randomPortGen. Storage, network and management lookups are delegated to the
    /// helper objects passed in or built by the constructor.
    /// </summary>
    class AzureCompute
    {

        #region member variables

        /// <summary>
        /// Created once in the constructor. Every compute call this class makes itself goes through
        /// this client; storage and network calls go through m_storage and m_network instead.
        /// </summary>
        ComputeManagementClient m_computeClient;
        /// <summary>
        /// Supplies the location list, the location behind an affinity group, and memory, CPU and
        /// disk counts for a role size name. The inventory, host listing and configuration export
        /// paths depend on it.
        /// </summary>
        AzureManagement m_management;
        /// <summary>
        /// Used to find storage accounts, list them by location, create the vhds container, check
        /// whether a blob exists, and split a media link into account, container and blob name.
        /// </summary>
        AzureStorage<AzureConnection, AzureManagement> m_storage;
        /// <summary>
        /// Built from the same connection and management objects. It lists every virtual network,
        /// and it checks that a named network exists before subnets or a deployment network are
        /// set.
        /// </summary>
        AzureNetwork m_network;
        /// <summary>
        /// Holds the message of the most recent recorded failure. Nothing clears it, so after a
        /// later success it can still hold an older error; read it right after a false result.
        /// </summary>
        string m_lastErrorString = "";
        // Required to attach data disks to VM, applicable only for CreateVirtualMachineDeployment API, where 
        // following containerName is system generated to placeholder the VHDs
        private const string vhdsContainerName = "vhds";

        /// <summary>
        /// Kept so GetBlobCoreURL can read the endpoint region when building blob URLs for data
        /// disks.
        /// </summary>
        AzureConnection m_connection;

        /// <summary>
        /// Random generator for public endpoint ports
        /// </summary>
        Random randomPortGen = new Random();

        /// <summary>
        /// Logger
        /// </summary>
        AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;

        #endregion

        #region constructors

        /// <summary>
        /// The storage helper is shared with the caller, while the network helper is built here
        /// from the same connection and management objects. The client is created before any other
        /// field is set, so a bad endpoint throws before the object exists.
        /// </summary>
        public AzureCompute(AzureConnection connection, AzureManagement management, AzureStorage<AzureConnection, AzureManagement> storage)
        {
            // A null or empty endpoint selects the client's built-in base address. A non-empty
            // value must parse as an absolute URI, or new Uri throws and construction fails.
            if (string.IsNullOrEmpty(connection.GetEndPoint()))
            {
                m_computeClient = new ComputeManagementClient(connection.GetCredentials());
            }
            else
            {
                m_computeClient = new ComputeManagementClient(connection.GetCredentials(), new Uri(connection.GetEndPoint()));
            }
            m_management = management;
            m_storage = storage;
            m_connection = connection;
            m_network = new AzureNetwork(connection, m_management);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the stored message without clearing it, so two failures in a row leave only the
        /// second message.
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        // use '#' to separate VM ID parts
        const char VM_ID_SEPARATOR = '#';

        /// <summary>
        /// Splits an ID of the form "role#deploymentId" and turns the deployment id into service
        /// and deployment names. Example: "web1#abc123" gives roleName "web1", and
        /// GetDeploymentNameForId then looks for a deployment whose PrivateId is "abc123". All
        /// three outputs start as empty strings. If a later step fails, roleName can already be
        /// filled while the other two stay empty.
        /// </summary>
        bool BreakupVMID(string vmID, out string roleName, out string deploymentName, out string serviceName)
        {
            roleName = "";
            deploymentName = "";
            serviceName = "";

            // The split must give exactly two parts. "web1" gives one part and "a#b#c" gives
            // three; both are logged and rejected before any remote call.
            string[] arrIdParts = vmID.Split(VM_ID_SEPARATOR);
            if (arrIdParts.Length != 2)
            {
                AzureLogger.error("Failed to parse virtual machine ID [{0}]", vmID);
                return false;
            }

            // Azure ID does not contains VM name. 
            // In this case, VM name is combination of, roleName, hostedService. Azure fixed it to be same as Role Name in this case.
            roleName = arrIdParts[0];
            string deploymentId = arrIdParts[1];

            // "#abc123" or "web1#" passes the part count but leaves one side empty. It is rejected
            // here, and this path also records a message for GetLastErrorString.
            if (string.IsNullOrEmpty(roleName) || string.IsNullOrEmpty(deploymentId))
            {
                m_lastErrorString = "VM GUID is incorrect. Failed to find VM";
                AzureLogger.error("Failed to get VM details. VM GUID {0} is invalid", vmID);
                return false;
            }

            // This lookup is the costly step of every ID-based operation: one List call, then one
            // GetDetailed call per hosted service until a match is found.
            if (!GetDeploymentNameForId(deploymentId, out serviceName, out deploymentName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches linearly: it lists every hosted service, fetches each one's detailed response,
        /// and compares each deployment's PrivateId with the given id. The first match returns at
        /// once with the service name and deployment name. Any exception from the listing or detail
        /// calls is logged and stored, and returns false exactly like an id that is not found.
        /// </summary>
        bool GetDeploymentNameForId(string deploymentId, out string cloudService, out string deploymentName)
        {
            cloudService = "";
            deploymentName = "";
            if (string.IsNullOrEmpty(deploymentId))
            {
                return false;
            }
            try
            {
                HostedServiceListResponse listHostedServ = m_computeClient.HostedServices.List();
                foreach (HostedServiceListResponse.HostedService hostedService in listHostedServ.HostedServices)
                {
                    HostedServiceGetDetailedResponse response = m_computeClient.HostedServices.GetDetailed(hostedService.ServiceName);
                    foreach (HostedServiceGetDetailedResponse.Deployment deployment in response.Deployments)
                    {
                        // Ordinal, case-sensitive comparison, so the id must match exactly the
                        // PrivateId the service reports, as FormVMID records it.
                        if (deployment.PrivateId == deploymentId)
                        {
                            cloudService = hostedService.ServiceName;
                            deploymentName = deployment.Name;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = "Failed to get deployment details";
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Inverse of BreakupVMID. The format puts the separator, argument 2, between role and id,
        /// so FormVMID("web1", "abc123") gives "web1#abc123". The round trip only works when
        /// neither part contains '#'.
        /// </summary>
        string FormVMID(string roleName, string deploymentId)
        {
            // Form the VM ID with roleName and deploymentId separated by VM_ID_SEPARATOR
            return string.Format("{0}{2}{1}", roleName, deploymentId, VM_ID_SEPARATOR);
        }

        /// <summary>
        /// Passes zero flags, so no size or network details are fetched; only whether a name comes
        /// back matters. Role names are matched without regard to case, so "VM1" counts as existing
        /// when "vm1" is deployed.
        /// </summary>
        public bool CheckVMExists(string strVMName, string strDeployment, string strHostedService)
        {
            SVMInfoLib vmInfo = GetVMInfoForVM(strVMName, strDeployment, strHostedService, 0, 0);
            if (string.IsNullOrEmpty(vmInfo.strName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty SVMInfoLib, with strName empty, when the ID cannot be resolved. Callers
        /// test strName rather than null to detect failure.
        /// </summary>
        public SVMInfoLib GetVMInfoForVMByID(string vmName, string vmID, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            SVMInfoLib vmInfo = new SVMInfoLib();
            string roleName;
            string deploymentName;
            string serviceName;
            if (!BreakupVMID(vmID, out roleName, out deploymentName, out serviceName))
            {
                return vmInfo;
            }

            return GetVMInfoForVM(roleName, deploymentName, serviceName, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Without a cloud service name, the method tries each hosted service in listing order with
        /// no deployment filter and returns the first VM whose role name matches. Each miss costs
        /// two service calls inside GetVMInfoForVM. The List call is not inside a try block, so its
        /// exceptions reach the caller. If nothing matches, a fresh empty SVMInfoLib is returned.
        /// </summary>
        public SVMInfoLib GetVMInfoForVMByName(string vmName, string strCloudService, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            if (string.IsNullOrEmpty(strCloudService))
            {
                // Bruteforce
                HostedServiceListResponse listHostedServ = m_computeClient.HostedServices.List();
                foreach (HostedServiceListResponse.HostedService cloudService in listHostedServ.HostedServices)
                {
                    SVMInfoLib vmInfo = GetVMInfoForVM(vmName, "", cloudService.ServiceName, nBasicPropFlags, nExPropFlags);
                    if (vmInfo != null && !string.IsNullOrEmpty(vmInfo.strName))
                    {
                        return vmInfo;
                    }
                }
            }
            else
            {
                SVMInfoLib vmInfo = GetVMInfoForVM(vmName, "", strCloudService, nBasicPropFlags, nExPropFlags);
                if (vmInfo != null && !string.IsNullOrEmpty(vmInfo.strName))
                {
                    return vmInfo;
                }
            }

            return new SVMInfoLib();
        }

        /// <summary>
        /// Checks first that the service exists with Get; any exception there returns the empty
        /// record silently. It then loads the detailed service and walks each deployment that
        /// passes the optional name filter. For every role instance whose role name matches without
        /// regard to case, it pairs the instance with its Role definition and fills vmInfo. Size
        /// and network details are added only when their flag bits are set. An empty strVMName
        /// skips every instance, so the result stays empty.
        /// </summary>
        public SVMInfoLib GetVMInfoForVM(string strVMName, string strDeployment, string strHostedService, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            SVMInfoLib vmInfo = new SVMInfoLib();
            HostedServiceGetResponse hostedServiceGet = null;
            try
            {
                // A service that does not exist, or any other failure here, ends the lookup
                // without logging.
                hostedServiceGet = m_computeClient.HostedServices.Get(strHostedService);
            }
            catch (Exception)
            {
                return vmInfo;
            }

            if (hostedServiceGet != null)
            {
                HostedServiceGetDetailedResponse hostedServiceGetDetailed = null;
                try
                {
                    hostedServiceGetDetailed = m_computeClient.HostedServices.GetDetailed(strHostedService);
                }
                catch(Exception ex)
                {
                    AzureLogger.error("Exception- {0}", ex.ToString());
                    // retry...
                    if (ex.Message != null && ex.Message.Contains("retry"))
                    {
                        hostedServiceGetDetailed = m_computeClient.HostedServices.GetDetailed(strHostedService);
                    }
                }

                if (hostedServiceGetDetailed == null)
                {
                    return vmInfo;
                }

                foreach (HostedServiceGetDetailedResponse.Deployment deployment in hostedServiceGetDetailed.Deployments)
                {
                    // An empty strDeployment searches every deployment in the service. A non-empty
                    // one must match the deployment name exactly.
                    if (!string.IsNullOrEmpty(strDeployment) && deployment.Name != strDeployment) continue;

                    foreach (RoleInstance roleInstance in deployment.RoleInstances)
                    {
                        // Both sides are lower-cased, so "Web1" matches "web1". Instances of other
                        // roles are skipped.
                        if (string.IsNullOrEmpty(strVMName) || roleInstance.RoleName.ToLower() != strVMName.ToLower()) continue;

                        Role role = null;
                        // The Role holds the configuration (size, OS disk, data disks,
                        // configuration sets), while the RoleInstance holds runtime data (power
                        // state, IP, endpoints); FillVMInfo needs both. This name match is exact,
                        // unlike the instance match above.
                        foreach (Role subrole in deployment.Roles)
                        {
                            if (subrole.RoleName == roleInstance.RoleName)
                            {
                                role = subrole;
                                break;
                            }
                        }

                        if(role == null)
                        {
                            AzureLogger.error("could not find role for role instance {0}", roleInstance.RoleName);
                            continue;
                        }

                        // deployment.Uri.Host becomes the base of the RDP and SSH addresses, and
                        // PrivateId becomes the second half of strID. When several deployments
                        // hold a matching role, each later match writes over the name and address
                        // fields.
                        FillVMInfo(ref vmInfo, role, roleInstance, deployment.Name, strHostedService, deployment.Uri.Host, deployment.PrivateId);

                        // fill Size Info
                        if ((nBasicPropFlags & (UInt64)EVMBasisInfoFlags.Size) != 0)
                        {
                            int memSizeInMB;
                            int numOfCPUs;
                            int numOfDisks;
                            m_management.GetSizeDetails(vmInfo.strSize, out memSizeInMB, out numOfCPUs, out numOfDisks);
                            vmInfo.memorySizeInMB = memSizeInMB;
                            vmInfo.numOfCPUs = numOfCPUs;
                            vmInfo.numOfDisks = numOfDisks;
                        }

                        // Fill Network Info
                        if ((nBasicPropFlags & (UInt64)EVMBasisInfoFlags.NetworkCards) != 0 && !string.IsNullOrEmpty(deployment.VirtualNetworkName))
                        {
                            FillNetworkInfo(ref vmInfo, role, deployment.VirtualNetworkName);
                        }
                    }
                }
            }

            return vmInfo;
        }

        /// <summary>
        /// Fill network info for a VM
        /// NOTE: In Azure, VMs are attached to networks which are attached to all interfaces. There is no individual NIC access.
        ///       Hence, there will beo only one element in the list
        /// </summary>
        private void FillNetworkInfo(ref SVMInfoLib vmInfo, Role role, string deploymentVirtualNetworkName)
        {
            if (role.ConfigurationSets != null)
            {
                foreach (ConfigurationSet networkConfigurationSet in role.ConfigurationSets)
                {
                    if (networkConfigurationSet == null || networkConfigurationSet.ConfigurationSetType != "NetworkConfiguration"
                        || networkConfigurationSet.SubnetNames == null) continue;

                    foreach (string subnet in networkConfigurationSet.SubnetNames)
                    {
                        if (string.IsNullOrEmpty(subnet)) continue;

                        // Note: in Azure, VM can belong to one network & subnet only. This network applies to all it's interfaces
                        SNetworkCardInfoLib newCard = new SNetworkCardInfoLib
                        {
                            networkName = deploymentVirtualNetworkName,
                            subnet = subnet,
                            connected = true
                        };
                        vmInfo.networkCards.Add(newCard);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one SHostInfoLib per hosted service. Storage accounts and virtual networks are
        /// fetched once at the start when their flags are set, then handed out by location or
        /// network name instead of being queried per service. Asking for VMs or networks adds one
        /// GetDetailed call per service. None of the remote calls here is inside a try block, so a
        /// failure stops the whole listing with an exception.
        /// </summary>
        public List<SHostInfoLib> GetHostInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            List<SHostInfoLib> hostInfoList = new List<SHostInfoLib>();
            var netListForAllHosts = new List<SNetworkInfoLib>();
            Dictionary<string, List<SStorageAccountInfoLib>> locationToStoragesMap = new Dictionary<string, List<SStorageAccountInfoLib>>();
            // All accounts are fetched in one call with an empty filter, then grouped under each
            // location from m_management.GetLocations(). Accounts in a location that is not in
            // that list get no group.
            if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.StorageAccounts) != 0)
            {
                // query all storage accounts...
                List<SStorageAccountInfoLib> allStorageAccounts = m_storage.GetStorageAccountInfoList("", nBasicPropFlags, nExPropFlags);

                foreach (string location in m_management.GetLocations())
                {
                    // Locations are compared as exact strings. A location with no accounts still
                    // gets an entry holding an empty list. A location listed twice would make
                    // Dictionary.Add throw ArgumentException.
                    var locationStorageAccounts = allStorageAccounts.Where(s => s.strLocation == location);
                    if (locationStorageAccounts != null)
                    {
                        locationToStoragesMap.Add(location, locationStorageAccounts.ToList());
                    }
                }
            }

            if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0)
            {
                netListForAllHosts = m_network.GetvirtualNetworks();
            }

            HostedServiceListResponse listHostedServ = m_computeClient.HostedServices.List();
            foreach(HostedServiceListResponse.HostedService hostedService in listHostedServ.HostedServices)
            {
                SHostInfoLib newHostInfo = new SHostInfoLib();
                newHostInfo.strName = hostedService.ServiceName;
                newHostInfo.vmInfoList = new List<SVMInfoLib>();
                newHostInfo.nwList = new List<SNetworkInfoLib>();
                if(hostedService.Properties != null)
                {
                    newHostInfo.strLocation = hostedService.Properties.Location;
                    // A service placed in an affinity group can report an empty Location. In that
                    // case the affinity group's location is looked up and used.
                    if(string.IsNullOrEmpty(newHostInfo.strLocation) && !string.IsNullOrEmpty(hostedService.Properties.AffinityGroup))
                    {
                        newHostInfo.strLocation = m_management.GetLocationForAffinityGroup(hostedService.Properties.AffinityGroup);
                    }
                }

                // A null location, or one with no group, takes the else branch and gets an empty
                // list. storageAccountList is therefore set on every returned host, whatever the
                // flags.
                if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.StorageAccounts) != 0 && newHostInfo.strLocation != null
                    && locationToStoragesMap.ContainsKey(newHostInfo.strLocation))
                {
                    newHostInfo.storageAccountList = locationToStoragesMap[newHostInfo.strLocation];
                }
                else
                {
                    // We don't have storage accounts for this location.
                    // We can create vhd here, we do so in restore-create. Hence create empty list!
                    newHostInfo.storageAccountList = new List<SStorageAccountInfoLib>();
                }

                if (
                    (nBasicPropFlags & (UInt64)EHostBasicPropFlags.VMs) != 0
                    ||
                    (nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0 
                    )
                {
                    // One detailed call per service, made only when VMs or networks are requested.
                    HostedServiceGetDetailedResponse response = m_computeClient.HostedServices.GetDetailed(hostedService.ServiceName);
                    bool areVmsOrRoleInstancesInCloudService = false;
                    foreach (HostedServiceGetDetailedResponse.Deployment deployment in response.Deployments)
                    {
                        if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.VMs) != 0)
                        {
                            FillVMInfoList(ref newHostInfo, deployment);
                        }

                        if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0 
                            && !string.IsNullOrEmpty(deployment.VirtualNetworkName))
                        {
                            // Networks are matched by name without regard to case. Each deployment
                            // that has a network name replaces nwList, so when several deployments
                            // have one, the last one wins.
                            var nwList = netListForAllHosts.Where(n => n.strNetworkName.ToLower() == deployment.VirtualNetworkName.ToLower());
                            if (nwList != null)
                            {
                                newHostInfo.nwList = nwList.ToList();
                            }
                        }

                        // Records whether any deployment has role instances. This decides the
                        // location-based fallback below.
                        if (deployment.RoleInstances != null && deployment.RoleInstances.Count() > 0)
                        {
                            areVmsOrRoleInstancesInCloudService = true;
                        }
                    }

                    // When no deployment has role instances, nwList becomes every network whose
                    // location equals the service's location, replacing any name match made above.
                    // Example: an empty service in "West Europe" gets all networks whose location
                    // is "West Europe".
                    if (
                        !areVmsOrRoleInstancesInCloudService
                        && (nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0
                        )
                    {
                        var nwListForLocation = netListForAllHosts.Where(n => n.location == newHostInfo.strLocation);
                        if (nwListForLocation != null)
                        {
                            newHostInfo.nwList = nwListForLocation.ToList();
                        }
                    }
                }

                hostInfoList.Add(newHostInfo);
            }

            AzureLogger.debug("Discovered {0} host services", hostInfoList.Count);
            return hostInfoList;
        }

        /// <summary>
        /// Single-service version of GetHostInfoList. Unlike the list version, it asks storage for
        /// accounts filtered by this service's location, and it wraps all remote calls in one try
        /// block. On an exception it logs and returns whatever was filled so far. An empty name
        /// returns a blank record without any remote call.
        /// </summary>
        public SHostInfoLib GetHostInfoForHost(string cloudService, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            AzureLogger.debugLow("Fetching Information for Cloud Service [{0}]", cloudService);
            SHostInfoLib newHostInfo = new SHostInfoLib();
            var netListForAllHosts = new List<SNetworkInfoLib>();

            if (string.IsNullOrEmpty(cloudService))
            {
                return newHostInfo;
            }

            try
            {
                HostedServiceGetResponse response = m_computeClient.HostedServices.Get(cloudService);
                newHostInfo.strName = response.ServiceName;
                newHostInfo.strLocation = response.Properties.Location;
                if (string.IsNullOrEmpty(newHostInfo.strLocation) && !string.IsNullOrEmpty(response.Properties.AffinityGroup))
                {
                    newHostInfo.strLocation = m_management.GetLocationForAffinityGroup(response.Properties.AffinityGroup);
                }

                if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.StorageAccounts) != 0)
                {
                    // Filters storage accounts by the service location resolved just above,
                    // including one taken from an affinity group.
                    newHostInfo.storageAccountList = m_storage.GetStorageAccountInfoList(newHostInfo.strLocation, nBasicPropFlags, nExPropFlags);
                }

                if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0)
                {
                    netListForAllHosts = m_network.GetvirtualNetworks();
                }

                // Set only after the storage and network lookups succeed. When VMs are not
                // requested, callers that iterate vmInfoList still get an empty list.
                newHostInfo.vmInfoList = new List<SVMInfoLib>();
                newHostInfo.nwList = new List<SNetworkInfoLib>();

                if (
                    (nBasicPropFlags & (UInt64)EHostBasicPropFlags.VMs) != 0
                    ||
                    (nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0
                    )
                {
                    bool areVmsOrRoleInstancesInCloudService = false;
                    string strVirtualNetworkatDeployment = "";
                    HostedServiceGetDetailedResponse responseDetailed = m_computeClient.HostedServices.GetDetailed(cloudService);
                    foreach (HostedServiceGetDetailedResponse.Deployment deployment in responseDetailed.Deployments)
                    {
                        if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.VMs) != 0)
                        {
                            FillVMInfoList(ref newHostInfo, deployment);
                        }
                        // The deployment network is taken whether or not networks are requested.
                        // The last deployment with a non-empty network name wins.
                        if (!string.IsNullOrEmpty(deployment.VirtualNetworkName))
                        {
                            strVirtualNetworkatDeployment = deployment.VirtualNetworkName;
                        }
                        if (deployment.RoleInstances != null && deployment.RoleInstances.Count() > 0)
                        {
                            areVmsOrRoleInstancesInCloudService = true;
                        }
                    }

                    if ((nBasicPropFlags & (UInt64)EHostBasicPropFlags.Networks) != 0)
                    {
                        IEnumerable<SNetworkInfoLib> nwList = null;
                        // Order of choice: with no role instances, every network in the service's
                        // location; otherwise, networks whose name matches the deployment network
                        // without regard to case; otherwise nwList stays empty.
                        if (!areVmsOrRoleInstancesInCloudService)
                        {
                            nwList = netListForAllHosts.Where(n => n.location == newHostInfo.strLocation);
                        }
                        else if (!string.IsNullOrEmpty(strVirtualNetworkatDeployment))
                        {
                            nwList = netListForAllHosts.Where(n => n.strNetworkName.ToLower() == strVirtualNetworkatDeployment.ToLower());
                        }

                        if (nwList != null)
                        {
                            newHostInfo.nwList = nwList.ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get cloud services details for service {0}, {1}", cloudService, ex.Message);
            }

            return newHostInfo;
        }

        /// <summary>
        /// Appends one SVMInfoLib per role instance whose Role is found by exact name; instances
        /// without a role are logged and skipped. hostInfo.strName is used as the service name in
        /// each record and ID, so it must be set before this call. Size and network details are not
        /// added here.
        /// </summary>
        private void FillVMInfoList(ref SHostInfoLib hostInfo, HostedServiceGetDetailedResponse.Deployment deployment)
        {
            foreach (RoleInstance roleInstance in deployment.RoleInstances)
            {
                Role role = null;
                foreach (Role subrole in deployment.Roles)
                {
                    if (subrole.RoleName == roleInstance.RoleName)
                    {
                        role = subrole;
                        break;
                    }
                }

                if (role == null)
                {
                    AzureLogger.error("could not find role for role instance {0}", roleInstance.RoleName);
                    continue;
                }

                SVMInfoLib vmInfo = new SVMInfoLib();
                FillVMInfo(ref vmInfo, role, roleInstance, deployment.Name, hostInfo.strName, deployment.Uri.Host, deployment.PrivateId);

                hostInfo.vmInfoList.Add(vmInfo);
            }
        }

        /// <summary>
        /// Maps one Role and its RoleInstance onto vmInfo: names, ID, addresses, OS, size, power
        /// state, RDP and SSH addresses, then the OS disk followed by the data disks. Disks are
        /// appended, so vmInfo is expected to start with an empty diskList, which keeps the OS disk
        /// at index 0. Getting the OS disk size costs one extra remote GetDisk call per VM.
        /// </summary>
        private void FillVMInfo(ref SVMInfoLib vmInfo, Role role, RoleInstance roleInstance, string deploymentName, 
            string serviceName, string cloudServiceHostName, string deploymentId)
        {
            vmInfo.strName = roleInstance.RoleName;
            vmInfo.strID = FormVMID(roleInstance.RoleName, deploymentId);
            vmInfo.strHostedService = serviceName;
            vmInfo.strDeployment = deploymentName;
            vmInfo.strDNSHostName = roleInstance.HostName;
            vmInfo.strIPAddress = roleInstance.IPAddress;
            vmInfo.strGuestOSName = role.OSVersion;
            vmInfo.strSize = role.RoleSize;
            // OSVersion can be empty, for example when the role was built from an existing disk.
            // The operating system named on the OS disk is then used instead.
            if (string.IsNullOrEmpty(vmInfo.strGuestOSName))
            {
                // If configuration set disk is attached, that's not having OSVirtualHardDisk=> OSVersion is null
                vmInfo.strGuestOSName = role.OSVirtualHardDisk.OperatingSystem;
            }
            RoleInstancePowerState roleState = roleInstance.PowerState;

            // Only Started and Stopped are mapped to a known state. Every other power state value
            // becomes POWERED_UNKNOWN.
            switch (roleState)
            {
                case RoleInstancePowerState.Started:
                    vmInfo.poweredState = (int)SVMInfoLib.ePoweredState.POWERED_ON;
                    break;
                case RoleInstancePowerState.Stopped:
                    vmInfo.poweredState = (int)SVMInfoLib.ePoweredState.POWERED_OFF;
                    break;
                default:
                    vmInfo.poweredState = (int)SVMInfoLib.ePoweredState.POWERED_UNKNOWN;
                    break;
            }

            //Get RDP/SSH address
            foreach(InstanceEndpoint endpoint in roleInstance.InstanceEndpoints)
            {
                // Endpoint names are compared exactly with "Remote Desktop" and "SSH", the names
                // InitInputEndPoints gives its default endpoints. The address is the cloud service
                // host, a colon and the public port, for example "<host>:52000".
                if (endpoint != null && string.Compare(endpoint.Name, "Remote Desktop") == 0)
                {
                    vmInfo.strRDPAddress = cloudServiceHostName + ":" + endpoint.Port.ToString();
                } 
                else if (endpoint!=null && string.Compare(endpoint.Name, "SSH") == 0)
                {
                    vmInfo.strSSHAddress = cloudServiceHostName + ":" + endpoint.Port.ToString();
                }
            }


            // fill OS Disk info...
            SDiskInfoLib osDisk = new SDiskInfoLib();
            // AzureStorage splits the link into storage account, container and blob name. The
            // absolute-path output is discarded.
            osDisk.strMediaLink = role.OSVirtualHardDisk.MediaLink.ToString();
            string bsolutePath = "";
            m_storage.ParseMediaLink(osDisk.strMediaLink, out osDisk.strStorageAccount, out osDisk.strContainer, out osDisk.strName, out bsolutePath);
            // The role's OS disk entry carries no size, so the disk is fetched by name. The size
            // is 0 if that call fails.
            osDisk.diskSizeInGB = GetVirtualDiskSize(role.OSVirtualHardDisk.Name);
            osDisk.strDiskLabel = role.OSVirtualHardDisk.Name;
            // The OS disk is always reported as IDE unit 0. Data disks below are reported as SCSI
            // with their LUN, which InitDataDisks and UpdateVMDisks expect.
            osDisk.strControllerType = "ide";
            osDisk.nUnitNumber = 0;
            osDisk.isOSDisk = true;
            vmInfo.diskList.Add(osDisk);
            // fill data disk info...

            vmInfo.strStorageAccount = osDisk.strStorageAccount;
            if (role.DataVirtualHardDisks != null)
            {
                foreach (DataVirtualHardDisk dataDisk in role.DataVirtualHardDisks)
                {
                    SDiskInfoLib dataDiskLib = new SDiskInfoLib();
                    dataDiskLib.strMediaLink = dataDisk.MediaLink.ToString();
                    m_storage.ParseMediaLink(dataDiskLib.strMediaLink, out dataDiskLib.strStorageAccount, out dataDiskLib.strContainer, out dataDiskLib.strName, out bsolutePath);
                    // A null size or LUN becomes 0, so a disk at LUN 0 and a disk with no LUN look
                    // the same.
                    dataDiskLib.diskSizeInGB = dataDisk.LogicalDiskSizeInGB.GetValueOrDefault(0);
                    dataDiskLib.strDiskLabel = dataDisk.Name;
                    dataDiskLib.strControllerType = "scsi";
                    dataDiskLib.nUnitNumber = dataDisk.LogicalUnitNumber.GetValueOrDefault(0);
                   
                    vmInfo.diskList.Add(dataDiskLib);
                }
            }
        }

        /// <summary>
        /// Get the actual disk size. size attribute is not set in disk config
        /// </summary>
        /// <param name="diskName"></param>
        /// <returns></returns>
        private int GetVirtualDiskSize(string diskName)
        {
            int diskSize = 0;
            try
            {
                VirtualMachineDiskGetResponse diskResponse = m_computeClient.VirtualMachineDisks.GetDisk(diskName);
                diskSize = diskResponse.LogicalSizeInGB;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get disk info, exception :" + ex.Message);
            }
            return diskSize;
        }

        /// <summary>
        /// Public OS images come first, then private VM images, in one list. Callers cannot tell
        /// them apart by position, only by templateType.
        /// </summary>
        public List<SVMInfoLib> GetTemplateInfoList(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();

            // public vm images...
            templateList.AddRange(GetPublicTemplateList());

            // private vm images here...
            templateList.AddRange(GetPrivateTemplateList());

            return templateList;
        }

        /// <summary>
        /// Images explicitly hidden from the UI are skipped. Each entry uses the image Name as both
        /// ID and name and the Label as display name, and carries one disk entry that has only a
        /// size.
        /// </summary>
        private List<SVMInfoLib> GetPublicTemplateList()
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();

            VirtualMachineOSImageListResponse osImages = m_computeClient.VirtualMachineOSImages.List();
            foreach (VirtualMachineOSImageListResponse.VirtualMachineOSImage image in osImages)
            {
                // ShowInGui is a nullable bool. Null counts as shown; only an explicit false skips
                // the image.
                if (image.ShowInGui != null && image.ShowInGui == false) continue;

                SVMInfoLib templateInfo = new SVMInfoLib();
                templateInfo.strID = image.Name;
                templateInfo.strName = image.Name;
                templateInfo.strDisplayName = image.Label;
                templateInfo.strGuestOSName = image.OperatingSystemType;
                templateInfo.createdTime = image.PublishedDate;

                templateInfo.templateType = ETemplateType.Public;
                templateInfo.templateVM = true;

                SDiskInfoLib imageDisk = new SDiskInfoLib();
                // The explicit cast to long drops any fractional part of the reported size.
                imageDisk.diskSizeInGB = (long)image.LogicalSizeInGB;
                templateInfo.diskList.Add(imageDisk);

                templateList.Add(templateInfo);
            }

            return templateList;
        }

        /// <summary>
        /// Each VM image becomes a template whose diskList has the OS disk at index 0, followed by
        /// the non-null data disks in service order. The template type is generalized unless the
        /// image reports a non-empty OS state other than "Generalized".
        /// </summary>
        private List<SVMInfoLib> GetPrivateTemplateList()
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();

            // return private vm images...
            VirtualMachineVMImageListResponse vmImages = m_computeClient.VirtualMachineVMImages.List();
            foreach (VirtualMachineVMImageListResponse.VirtualMachineVMImage image in vmImages)
            {
                SVMInfoLib templateInfo = new SVMInfoLib();
                templateInfo.strID = image.Name;
                templateInfo.strName = image.Name;
                templateInfo.strDisplayName = image.Label;
                templateInfo.strLocation = image.Location;
                SDiskInfoLib osImageDisk = new SDiskInfoLib();
                if (image.OSDiskConfiguration != null)
                {
                    templateInfo.strGuestOSName = image.OSDiskConfiguration.OperatingSystem;
                    osImageDisk.diskSizeInGB = image.OSDiskConfiguration.LogicalDiskSizeInGB;
                    osImageDisk.strName = image.OSDiskConfiguration.Name;
                }
                templateInfo.diskList.Add(osImageDisk);

                // data disks...
                if (image.DataDiskConfigurations != null)
                {
                    foreach (VirtualMachineVMImageListResponse.DataDiskConfiguration dataDisk in image.DataDiskConfigurations)
                    {
                        if (dataDisk == null) continue;
                        SDiskInfoLib dataDiskInfo = new SDiskInfoLib();
                        dataDiskInfo.diskSizeInGB = dataDisk.LogicalDiskSizeInGB;
                        // A null LUN becomes 0, like the data disks mapped in FillVMInfo.
                        dataDiskInfo.nUnitNumber = (dataDisk.LogicalUnitNumber == null) ? 0 : dataDisk.LogicalUnitNumber.Value;
                        dataDiskInfo.strName = dataDisk.Name;
                        templateInfo.diskList.Add(dataDiskInfo);
                    }
                }

                if (image.CreatedTime.HasValue)
                {
                    templateInfo.createdTime = image.CreatedTime.Value;
                }

                templateInfo.templateVM = true;
                templateInfo.templateType = ETemplateType.PrivateGeneralized;
                // Case-sensitive check. "Specialized" gives PrivateSpecialized, while
                // "Generalized" or an empty state gives PrivateGeneralized. InitConfigurationSet
                // adds a provisioning set only for the generalized and public types.
                if (!string.IsNullOrEmpty(image.OSDiskConfiguration.OSState) && !image.OSDiskConfiguration.OSState.Equals("Generalized"))
                {
                    templateInfo.templateType = ETemplateType.PrivateSpecialized;
                }

                templateList.Add(templateInfo);
            }

            return templateList;
        }


        /// <summary>
        /// First asks for a public OS image with exactly this name; any exception there, including
        /// not found, is ignored. Otherwise it lists all private VM images and returns the first
        /// whose name matches without regard to case. A public hit sets strName from the Label and
        /// has no disk list, unlike entries from GetPublicTemplateList. It returns null when
        /// neither kind matches.
        /// </summary>
        public SVMInfoLib GetTemplateInfo(string templateImageName, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            SVMInfoLib templateInfo = null;
            // check in public templates
            try
            {
                VirtualMachineOSImageGetResponse osImage = m_computeClient.VirtualMachineOSImages.Get(templateImageName);
                if (osImage != null)
                {
                    templateInfo = new SVMInfoLib();
                    templateInfo.strID = osImage.Name;
                    templateInfo.strName = osImage.Label;
                    templateInfo.strGuestOSName = osImage.OperatingSystemType;
                    templateInfo.createdTime = osImage.PublishedDate;

                    templateInfo.templateType = ETemplateType.Public;
                }
            }
            catch
            {
            }

            // Listing every private image is the fallback path, so a name that matches nothing
            // costs a failed Get plus a full listing.
            if (templateInfo == null)
            {
                // check in private templates
                List<SVMInfoLib> templates = GetPrivateTemplateList();
                foreach (SVMInfoLib template in templates)
                {
                    if (!string.IsNullOrEmpty(template.strName) && template.strName.ToLower().Equals(templateImageName.ToLower()))
                    {
                        return template;
                    }
                }
            }

            return templateInfo;
        }

        /// <summary>
        /// Overload that always builds a provisioning set when the template type allows one.
        /// </summary>
        private List<ConfigurationSet> InitConfigurationSet(SVMInfoLib vmInfo, SVMInfoLib templateInfo)
        {
            return InitConfigurationSet(vmInfo, templateInfo, false);
        }

        /// <summary>
        /// Builds the configuration sets for a new role: a provisioning set for public or
        /// generalized templates unless skipProvisioning is set, then always a network set with
        /// input endpoints and subnets. osType starts as "Windows". It comes from the template when
        /// a provisioning set is built, and from vmInfo.strGuestOSName when provisioning is
        /// skipped. Specialized private templates get only the network set.
        /// </summary>
        private List<ConfigurationSet> InitConfigurationSet(SVMInfoLib vmInfo, SVMInfoLib templateInfo, bool skipProvisioning)
        {
            List<ConfigurationSet> configSets = new List<ConfigurationSet>();
            string osType = "Windows";
            if (!skipProvisioning)
            {
                // When skipProvisioning is false, templateInfo must not be null. DeployVM passes a
                // null template only together with useExistingOSDisk, which sets skipProvisioning.
                if (templateInfo.templateType == ETemplateType.Public || templateInfo.templateType == ETemplateType.PrivateGeneralized)
                {
                    ConfigurationSet provSet = new ConfigurationSet();
                    // Starts as the Windows type and is set again below. A guest OS name other
                    // than exactly "Windows" or "Linux" leaves a Windows-type set with only
                    // HostName filled.
                    provSet.ConfigurationSetType = ConfigurationSetTypes.WindowsProvisioningConfiguration;

                    //fill host names for Virtual Machines
                    provSet.HostName = vmInfo.strDNSHostName;

                    // fill additional properties based on the OS type...
                    if (templateInfo.strGuestOSName == "Windows")
                    {
                        provSet.ConfigurationSetType = ConfigurationSetTypes.WindowsProvisioningConfiguration;
                        provSet.ComputerName = vmInfo.strName;
                        provSet.AdminUserName = vmInfo.strGuestUserName;
                        provSet.AdminPassword = vmInfo.strGuestUserPassword;
                    }
                    else if (templateInfo.strGuestOSName == "Linux")
                    {
                        provSet.ConfigurationSetType = ConfigurationSetTypes.LinuxProvisioningConfiguration;
                        provSet.UserName = vmInfo.strGuestUserName;
                        provSet.UserPassword = vmInfo.strGuestUserPassword;
                    }

                    // The provisioning set is added before the network set, so the network set is
                    // never first when both exist. handleUniquePortDeployVMException finds it by
                    // type for that reason.
                    configSets.Add(provSet);

                    // determine the OS type for input endpoints...
                    osType = templateInfo.strGuestOSName;
                }
            }
            else if (vmInfo != null && !string.IsNullOrEmpty(vmInfo.strGuestOSName))
            {
                osType = vmInfo.strGuestOSName;
            }

            ConfigurationSet configSetNW = new ConfigurationSet();
            configSetNW.ConfigurationSetType = ConfigurationSetTypes.NetworkConfiguration;
            // Endpoints listed in vmInfo.endpoints take precedence. Without them, the OS defaults
            // with random public ports are used.
            configSetNW.InputEndpoints = InitInputEndPoints(osType, vmInfo.endpoints);
            foreach(SNetworkCardInfoLib nic in vmInfo.networkCards)
            {
                // A subnet is added only when both names are present and GetVirtualNetworkInfo
                // returns a non-empty network name. Otherwise the VM gets no subnet and falls back
                // to platform network settings. This makes one network lookup per card.
                if (!string.IsNullOrEmpty(nic.networkName) && !string.IsNullOrEmpty(nic.subnet)
                    && !string.IsNullOrEmpty(m_network.GetVirtualNetworkInfo(nic.networkName).strNetworkName))//Fall back to Platform Network Settings
                {
                    configSetNW.SubnetNames.Add(nic.subnet); 
                }
            }

            configSets.Add(configSetNW);

            return configSets;
        }

        /// <summary>
        /// Returns no endpoints at all when the value skipConfigureAzureEndpoint is 1. Otherwise
        /// the public port range comes from azurePortRangeBegin and azurePortRangeEnd, with 0
        /// meaning unset. Given endpoints are copied field by field with their own ports. With none
        /// given, Windows gets Remote Desktop (3389) and PowerShell (5986), Linux gets SSH (22),
        /// and any other OS name gets nothing. Default public ports are drawn independently, so two
        /// endpoints can get the same port.
        /// </summary>
        private List<InputEndpoint> InitInputEndPoints(string osType, List<EndPoint> endpoints)
        {
            List<InputEndpoint> inputEndPoints = new List<InputEndpoint>();
            int rangeBegin = 0;
            int rangeEnd = 0;
            TalleVik talleVik = new TalleVik();
            int skipConfigureAzureEndpoint = 0;
            // Each value starts at 0 and is filled through getRegistryValue, with bounds that
            // accept any int. A value left at 0 is treated below as unset.
            talleVik.getRegistryValue("skipConfigureAzureEndpoint", ref skipConfigureAzureEndpoint, int.MinValue, int.MaxValue);
            if (skipConfigureAzureEndpoint == 1)
            {
                return inputEndPoints;
            }
            talleVik.getRegistryValue("azurePortRangeBegin", ref rangeBegin, int.MinValue, int.MaxValue);
            // Default starting port number for Azure endpoints. This value
            // is not customer-specific. Customers should not need to modify
            // this value.
            if (rangeBegin == 0)
            {
                rangeBegin = 8001;
            }

            talleVik.getRegistryValue("azurePortRangeEnd", ref rangeEnd, int.MinValue, int.MaxValue);
            // Default ending port number for Azure endpoints. This value
            // is not customer-specific. Customers should not need to modify
            // this value.
            if (rangeEnd == 0)
            {
                rangeEnd = 65535;
            }

            // fill endpoints info if available
            if (endpoints != null && endpoints.Count > 0)
            {
                foreach (EndPoint endPoint in endpoints)
                {
                    InputEndpoint newEP = new InputEndpoint
                    {
                        Name = endPoint.name,
                        Protocol = endPoint.protocol,
                        LocalPort = endPoint.privatePort,
                        Port = endPoint.publicPort
                    };
                    inputEndPoints.Add(newEP);
                }
            }
            else
            {
                //Fallback - use the default endpoints
                if (osType == "Windows")
                {
                    InputEndpoint remoteDesktopEndPoint = new InputEndpoint
                    {
                        Name = "Remote Desktop",
                        Protocol = "TCP",
                        LocalPort = 3389,
                        Port = randomPortGen.Next(rangeBegin, rangeEnd)
                    };
                    inputEndPoints.Add(remoteDesktopEndPoint);
                    InputEndpoint powerShellEndPoint = new InputEndpoint
                    {
                        Name = "PowerShell",
                        Protocol = "TCP",
                        LocalPort = 5986,
                        Port = randomPortGen.Next(rangeBegin, rangeEnd)
                    };
                    inputEndPoints.Add(powerShellEndPoint);
                }
                else if (osType == "Linux")
                {
                    InputEndpoint sshEndpoint = new InputEndpoint
                    {
                        Name = "SSH",
                        Protocol = "TCP",
                        LocalPort = 22,
                        Port = randomPortGen.Next(rangeBegin, rangeEnd)
                    };
                    inputEndPoints.Add(sshEndpoint);
                }
            }

            return inputEndPoints;
        }

        /// <summary>
        /// Used only for public images. It names a new blob
        /// "vhds/&lt;service&gt;-&lt;vm&gt;-&lt;yyyy-MM-dd&gt;.vhd" under the account's blob URL
        /// and lets the platform copy the image into it. Deploying a VM with the same service and
        /// name twice on the same day gives the same blob path. The OS disk is resized only when
        /// the first diskList entry has a positive size.
        /// </summary>
        private OSVirtualHardDisk InitOSVirtualHardDisk(SVMInfoLib vmInfo, SVMInfoLib templateInfo, SStorageAccountInfoLib storageAccountInfo)
        {
            OSVirtualHardDisk osDisk = new OSVirtualHardDisk();
            osDisk.SourceImageName = templateInfo.strID;
            DateTime currentTime = DateTime.Now;
            //Azure Portal allow only one container in storage account
            string blobPath = string.Format("{0}/{1}-{2}-{3}.vhd", vhdsContainerName, vmInfo.strHostedService, vmInfo.strName, currentTime.ToString("yyyy-MM-dd"));
            Uri baseUri = new Uri(storageAccountInfo.strBlobUrl);
            // new Uri(base, relative) resolves the blob path like a link. It is appended after the
            // account root when the blob URL ends in '/', and it replaces the last path segment
            // when the URL does not.
            Uri combinedUri = new Uri(baseUri, blobPath);
            osDisk.MediaLink = combinedUri;
            // diskList[0] is taken as the OS disk entry, following the order FillVMInfo and
            // GetPrivateTemplateList use. ResizedSizeInGB takes the size cast to int.
            if (vmInfo.diskList != null && vmInfo.diskList.Count > 0)
            {
                SDiskInfoLib osDiskInfo = vmInfo.diskList[0];
                if (osDiskInfo != null && osDiskInfo.diskSizeInGB > 0)
                {
                    osDisk.ResizedSizeInGB =(int) osDiskInfo.diskSizeInGB;
                }
            }

            return osDisk;
        }

        private List<DataVirtualHardDisk> InitDataDisks(ref SVMInfoLib vmInfo)
        {
            List<DataVirtualHardDisk> dataDisks = new List<DataVirtualHardDisk>();
            string strBlobCoreURL = GetBlobCoreURL();
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                if (disk.isOSDisk) continue;
                DataVirtualHardDisk dataDisk = new DataVirtualHardDisk
                {
                    HostCaching = disk.caching,
                    SourceMediaLink = new Uri(string.Format("https://{0}.{1}/{2}/{3}", disk.strStorageAccount, strBlobCoreURL, disk.strContainer, disk.strName)),
                    LogicalUnitNumber = disk.nUnitNumber,
                    
                };
                dataDisks.Add(dataDisk);
            }

            return dataDisks;
        }
        /// <summary>
        /// Return information about the VM deployed
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public bool DeployVM(ref SVMInfoLib vmInfo, string template)
        {
            return DeployVM(ref vmInfo, template, false);
        }

        /// <summary>
        /// Deploys a new VM in the same cloud service
        /// Return information about the VM deployed
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <param name="deployImageName">Template to use for VM, or the OS disk name when using an existing OS disk</param>
        /// <param name="useExistingOSDisk"></param>
        /// <returns></returns>
        private bool DeployVM(ref SVMInfoLib vmInfo, string deployImageName, bool useExistingOSDisk)
        {
            VirtualMachineCreateDeploymentParameters deploymentParams = null;
            VirtualMachineCreateParameters createVMParams = null;
            string deploymentName = null;
            string osType = "Windows";
            try
            {
                if (string.IsNullOrEmpty(vmInfo.strHostedService))
                {
                    vmInfo.strHostedService = vmInfo.strName;
                }

                if (string.IsNullOrEmpty(vmInfo.strDeployment))
                {
                    vmInfo.strDeployment = vmInfo.strName;
                }

                if (string.IsNullOrEmpty(vmInfo.strDNSHostName))
                {
                    // Default dns name is same as vm name created.
                    vmInfo.strDNSHostName = vmInfo.strName;
                }
                if (string.IsNullOrEmpty(vmInfo.strSize))
                {
                    vmInfo.strSize = "Small";
                }

                if (string.IsNullOrEmpty(vmInfo.strLocation))
                {
                    vmInfo.strLocation = "East US";
                }

                // Check if a VM already exists with the given name
                if (CheckVMExists(vmInfo.strName, vmInfo.strDeployment, vmInfo.strHostedService))
                {
                    return false;
                }

                SVMInfoLib templateInfo = null;
                if (!useExistingOSDisk)
                {
                    // Check if the template exists
                    templateInfo = GetTemplateInfo(deployImageName, 0, 0);
                    if (templateInfo == null || string.IsNullOrEmpty(templateInfo.strName))
                    {
                        AzureLogger.error("Unable to find template [{0}]", deployImageName);
                        return false;
                    }
                    // The template's OS name is kept for the port-retry path in the catch block,
                    // which rebuilds the default endpoints from it.
                    osType = templateInfo.strGuestOSName;
                }
                else
                {
                    // OSDisk will be Name of uploaded vhd
                    osType = vmInfo.strGuestOSName;
                }

                // Check if the storage account exists.
                SStorageAccountInfoLib storageAccountInfo = new SStorageAccountInfoLib();
                if (!useExistingOSDisk)
                {
                    storageAccountInfo = m_storage.GetStorageAccountInfo(vmInfo.strStorageAccount, 0, 0);
                    if (storageAccountInfo == null || string.IsNullOrEmpty(storageAccountInfo.strName))
                    {
                        AzureLogger.error("Unable to find storage account [{0}]", vmInfo.strStorageAccount);
                        return false;
                    }

                    // Ensure 'vhds' container is present in the storage account
                    if (!m_storage.CreateStorageAccountContainer(vmInfo.strStorageAccount, vhdsContainerName))
                    {
                        AzureLogger.error("Unable to create the vhds container [{0}] on storage account [{1}]", 
                            vhdsContainerName, vmInfo.strStorageAccount);
                        return false;
                    }
                }

                // Check if a hosted service with the given name exists
                HostedServiceGetResponse hostedServiceGet = null;
                // Any exception from Get is taken to mean the service does not exist yet.
                try
                {
                    hostedServiceGet = m_computeClient.HostedServices.Get(vmInfo.strHostedService);
                }
                catch
                {
                }

                // Create a hosted service if it is not present, this is required to deploy VM
                if (hostedServiceGet == null)
                {
                    HostedServiceCreateParameters createHostedServiceParameters = new HostedServiceCreateParameters();
                    createHostedServiceParameters.ServiceName = vmInfo.strHostedService;
                    createHostedServiceParameters.Label = vmInfo.strHostedService;
                    createHostedServiceParameters.Location = vmInfo.strLocation;
                    // The create result is not checked. A failure throws and is handled by the
                    // outer catch like any other deploy error.
                    m_computeClient.HostedServices.Create(createHostedServiceParameters);
                }

                // Deploy the VM 
                DeploymentGetResponse deploymentGetResponse = null;
                // Any exception here is taken to mean the service has no production deployment
                // yet.
                try
                {
                    deploymentGetResponse = m_computeClient.Deployments.GetBySlot(vmInfo.strHostedService, DeploymentSlot.Production);
                }
                catch
                {
                }

                OperationStatusResponse deployResponse = null;
                // The first VM in a service creates the production deployment, named after the VM.
                // Every later VM is added as a role to that existing deployment.
                if (deploymentGetResponse == null)
                {
                    deploymentParams = new VirtualMachineCreateDeploymentParameters();
                    deploymentParams.Name = vmInfo.strName;
                    deploymentParams.Label = vmInfo.strName;
                    deploymentParams.DeploymentSlot = DeploymentSlot.Production;
                    Role role = new Role();
                    role.RoleName = vmInfo.strName;
                    role.RoleSize = vmInfo.strSize;
                    role.RoleType = "PersistentVMRole";
                    role.ProvisionGuestAgent = true;
                    // Create configuration and network settings
                    role.ConfigurationSets = InitConfigurationSet(vmInfo, templateInfo, useExistingOSDisk);
                    // The OS disk has three sources: a public image copies into a new vhd blob, a
                    // private VM image is named through VMImageName and brings its own disks, and
                    // an existing disk is named directly, with data disks built from vmInfo.
                    if (!useExistingOSDisk)
                    {
                        if (templateInfo.templateType == ETemplateType.Public)
                        {
                            role.OSVirtualHardDisk = InitOSVirtualHardDisk(vmInfo, templateInfo, storageAccountInfo);
                        }
                        else
                        {
                            role.VMImageName = templateInfo.strID;
                        }
                    }
                    else
                    {
                        role.OSVirtualHardDisk = new OSVirtualHardDisk();
                        //Disk name is Existing Image
                        role.OSVirtualHardDisk.Name = deployImageName;
                        role.DataVirtualHardDisks = InitDataDisks(ref vmInfo);
                    }

                    deploymentParams.Roles.Add(role);

                    // set virtual network
                    if (vmInfo.networkCards.Count > 0)
                    {
                        // Note: in Azure, VM can belong to one network & subnet only. This network applies to all it's interfaces
                        SNetworkCardInfoLib nics = vmInfo.networkCards[0];
                        if (!string.IsNullOrEmpty(nics.networkName)
                            && !string.IsNullOrEmpty(m_network.GetVirtualNetworkInfo(nics.networkName).strNetworkName))
                        {
                            deploymentParams.VirtualNetworkName = nics.networkName;
                        }
                    }

                    // Logged through SerializeRequestForLog, which replaces the guest password
                    // values with asterisks in the logged text.
                    AzureLogger.debug("VM deployment request: [{0}]", SerializeRequestForLog(deploymentParams));

                    deployResponse = m_computeClient.VirtualMachines.CreateDeployment(vmInfo.strHostedService, deploymentParams);
                    // Recorded so the lookup after the operation can fetch the new deployment by
                    // name.
                    vmInfo.strDeployment = deploymentParams.Name;
                }
                else
                {
                    // Create another VM in the cloud service
                    createVMParams = new VirtualMachineCreateParameters();
                    deploymentName = deploymentGetResponse.Name;
                    createVMParams.RoleName = vmInfo.strName;
                    createVMParams.RoleSize = vmInfo.strSize;
                    createVMParams.ProvisionGuestAgent = true;
                    createVMParams.ConfigurationSets = InitConfigurationSet(vmInfo, templateInfo, useExistingOSDisk);
                    // Create configuration and network settings
                    if (!useExistingOSDisk)
                    {
                        if (templateInfo.templateType == ETemplateType.Public)
                        {
                            createVMParams.OSVirtualHardDisk = InitOSVirtualHardDisk(vmInfo, templateInfo, storageAccountInfo);
                        }
                        else
                        {
                            createVMParams.VMImageName = templateInfo.strID;
                        }
                    }
                    else
                    {
                        createVMParams.OSVirtualHardDisk = new OSVirtualHardDisk();
                        //Disk name is Existing Image
                        createVMParams.OSVirtualHardDisk.Name = deployImageName;
                        createVMParams.DataVirtualHardDisks = InitDataDisks(ref vmInfo);
                    }

                    AzureLogger.debug("VM deployment request: [{0}]", SerializeRequestForLog(createVMParams));
                    deployResponse = m_computeClient.VirtualMachines.Create(vmInfo.strHostedService, deploymentGetResponse.Name, createVMParams);
                    vmInfo.strDeployment = deploymentGetResponse.Name;
                }

                // Check for activity status
                bool bResult = GetOperationStatus(deployResponse.RequestId);

                // Update vmInfo.strID only if deployment creation successful
                if (bResult && deploymentGetResponse == null)
                {
                    try
                    {
                        deploymentGetResponse = m_computeClient.Deployments.GetByName(vmInfo.strHostedService, vmInfo.strDeployment);
                    }
                    catch
                    {
                    }
                }
                if (bResult && deploymentGetResponse != null && deploymentGetResponse.PrivateId!=null)
                {
                    vmInfo.strID = FormVMID(vmInfo.strName, deploymentGetResponse.PrivateId);
                }

                return bResult;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception deploying VM {0} - {1}", vmInfo.strName, ex.ToString());
                // A port-uniqueness failure from either create call is retried with new random
                // ports. Only the parameter object for the branch taken is non-null, which tells
                // the retry which call to repeat. Every other error is stored and returns false.
                if (ex.Message.Contains("Ensure that the port numbers are unique across endpoints within a deployment"))
                {
                    return handleUniquePortDeployVMException(vmInfo.strHostedService, deploymentParams, createVMParams, deploymentName, osType);
                }
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds the network set in whichever parameter object was used. It then repeats the same
        /// create call up to 100 times, each time with newly drawn default endpoints, for as long
        /// as the error is the port-uniqueness message. The first call that gets through returns
        /// its polled status, and any other error returns false. There is no pause between
        /// attempts.
        /// </summary>
        private bool handleUniquePortDeployVMException(string hostedService, VirtualMachineCreateDeploymentParameters deploymentParams, VirtualMachineCreateParameters createVMParams, string deploymentName, string osType)
        {
            bool bRetVal = false;
            int retryCounter = 0;
            ConfigurationSet configSetNW = null;

            try
            {
                // network configuration
                if (deploymentParams != null)
                {
                    // The network set of the first role. First throws when there is none, which is
                    // logged here and returns false.
                    configSetNW = deploymentParams.Roles.ElementAt(0).ConfigurationSets.First(set => set.ConfigurationSetType == ConfigurationSetTypes.NetworkConfiguration);
                }
                else if (createVMParams != null)
                {
                    configSetNW = createVMParams.ConfigurationSets.First(set => set.ConfigurationSetType == ConfigurationSetTypes.NetworkConfiguration);
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception: {0}", e.Message);
                return false;
            }

            while (!bRetVal && retryCounter < 100)
            {
                try
                {
                    AzureLogger.debug("Retrying to deploy VM to Azure...");
                    retryCounter++;
                    //Create random input end points.
                    configSetNW.InputEndpoints = InitInputEndPoints(osType, new List<EndPoint>());
                    OperationStatusResponse deployResponse = null;
                    if (deploymentParams != null)
                    {
                        deployResponse = m_computeClient.VirtualMachines.CreateDeployment(hostedService, deploymentParams);
                    }
                    else
                    {
                        deployResponse = m_computeClient.VirtualMachines.Create(hostedService, deploymentName, createVMParams);
                    }

                    // Check for activity status
                    return GetOperationStatus(deployResponse.RequestId);
                }
                catch (Exception e)
                {
                    AzureLogger.error("Exception: {0}", e.Message);
                    if (!e.Message.Contains("Ensure that the port numbers are unique across endpoints within a deployment"))
                    {
                        return false;
                    }
                }
            }

            // Reached only after 100 port conflicts in a row; still false.
            return bRetVal;
        }

        /// <summary>
        /// Resolves the ID, loads the deployment, and deletes either the whole deployment or just
        /// this VM's role. deleteFromStorage is passed to the service so media blobs can be removed
        /// too.
        /// </summary>
        public bool DeleteVM(string vmName, string vmID, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID, 0, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Delete", vmName, vmID);
                    return false;
                }

                // Find the list of deployments in cloud service
                DeploymentGetResponse deploymentGet = null;
                try
                {
                    //hostedservice
                    deploymentGet = m_computeClient.Deployments.GetByName(vmInfo.strHostedService, vmInfo.strDeployment);
                }
                catch
                {
                }

                if (deploymentGet == null)
                {
                    AzureLogger.error("Could not find deployment {0} to delete VM {1} from hosted service {2}", 
                        vmInfo.strDeployment, vmInfo.strName, vmInfo.strHostedService);
                    return false;
                }

                // A single role instance is taken to be this VM, so the whole deployment is
                // deleted with DeleteByName. The hosted service itself is not deleted by this
                // call.
                if (deploymentGet.RoleInstances.Count == 1)
                {
                    // This is the only VM in the cloud service, delte the cloud service
                    return DeleteVirtualMachine(vmInfo.strHostedService, vmInfo.strName, vmInfo.strDeployment, true, deleteFromStorage, 0);
                }

                return DeleteVirtualMachine(vmInfo.strHostedService, vmInfo.strName, vmInfo.strDeployment, false, deleteFromStorage, 0);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception deleting VM {0} - {1}", vmName, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Issues the delete and waits for the result. A CloudException whose message contains
        /// InternalError or ConflictError is retried after 10 seconds by calling this method again
        /// with a higher counter, up to 10 retries (11 attempts). Other CloudExceptions are stored
        /// and return false, and exceptions of other types go to the caller. A failed operation
        /// status is returned without a retry.
        /// </summary>
        private bool DeleteVirtualMachine(string cloudService, string vmName, string deployment, bool deleteDeployment, bool deleteFromStorage, int retryCounter)
        {
            bool bRetVal = false;
            bool isRetry = false;
            try
            {
                OperationStatusResponse deleteResponse = null;
                if (deleteDeployment)
                {
                    deleteResponse = m_computeClient.Deployments.DeleteByName(cloudService, deployment, deleteFromStorage);
                }
                else
                {
                    deleteResponse = m_computeClient.VirtualMachines.Delete(cloudService, deployment, vmName, deleteFromStorage);
                }

                return GetOperationStatus(deleteResponse.RequestId);
            }
            catch (CloudException ex)
            {
                // Once the counter reaches 10, this falls through and returns false without
                // setting m_lastErrorString.
                if (ex.Message.Contains("InternalError") || ex.Message.Contains("ConflictError"))
                {
                    if (retryCounter < 10)
                    {
                        isRetry = true;
                    }
                }
                else
                {
                    m_lastErrorString = ex.Message;
                    AzureLogger.error("Exception deleting VM {0} - {1}", vmName, ex.ToString());
                    return false;
                }
            }

            if (isRetry)
            {
                Thread.Sleep(10000);
                bRetVal = DeleteVirtualMachine(cloudService, vmName, deployment, deleteDeployment, deleteFromStorage, ++retryCounter);
            }

            return bRetVal;
        }

        /// <summary>
        /// Resolves the ID to service, deployment and role, starts the role, and waits for the
        /// operation. Any exception is stored and returns false.
        /// </summary>
        public bool StartVM(string vmName, string vmID)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID, 0, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Start", vmName, vmID);
                    return false;
                }

                OperationStatusResponse startResponse = null;
                startResponse = m_computeClient.VirtualMachines.Start(vmInfo.strHostedService, vmInfo.strDeployment, vmInfo.strName);

                return GetOperationStatus(startResponse.RequestId);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception starting VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// With deallocate set, the VM is left StoppedDeallocated; otherwise it is left Stopped.
        /// The service and deployment come from the ID lookup, not from the caller.
        /// </summary>
        public bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID, 0, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Shutdown", vmName, vmID);
                    return false;
                }

                var shutDownParams = new VirtualMachineShutdownParameters();
                if (deallocate)
                {
                    shutDownParams.PostShutdownAction = PostShutdownAction.StoppedDeallocated;
                }
                else
                {
                    shutDownParams.PostShutdownAction = PostShutdownAction.Stopped;
                }

                OperationStatusResponse shutdownResponse = null;
                shutdownResponse = m_computeClient.VirtualMachines.Shutdown(vmInfo.strHostedService, vmInfo.strDeployment, vmInfo.strName, shutDownParams);

                return GetOperationStatus(shutdownResponse.RequestId);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception shutting down VM {0} - {1}", vmName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Requires strID. It loads the current VM, fills in a blank service or deployment from it,
        /// and resizes only when both sizes are non-empty and differ by case-sensitive Equals. The
        /// data disks are then brought in line with newVMInfo.diskList through UpdateVMDisks. The
        /// DiskList flag passed to the lookup is not needed for disks, since FillVMInfo always
        /// fills them.
        /// </summary>
        public bool ReconfigureVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                if (string.IsNullOrEmpty(newVMInfo.strID))
                {
                    m_lastErrorString = "VM ID is blank in VM info";
                    AzureLogger.error("VM ID is blank in VM info. Failed to find current VM configuration");
                    return false;
                }

                SVMInfoLib vmInfo = GetVMInfoForVMByID(newVMInfo.strName, newVMInfo.strID, (UInt64)EVMBasisInfoFlags.DiskList, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    m_lastErrorString = "Could not find VM ";
                    m_lastErrorString += newVMInfo.strName;
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    return false;
                }

                if (string.IsNullOrEmpty(newVMInfo.strHostedService))
                {
                    newVMInfo.strHostedService = vmInfo.strHostedService;
                }

                if (string.IsNullOrEmpty(newVMInfo.strDeployment))
                {
                    newVMInfo.strDeployment = vmInfo.strDeployment;
                }

                if (!string.IsNullOrEmpty(vmInfo.strSize)
                    && (!(string.IsNullOrEmpty(newVMInfo.strSize)))
                    && !vmInfo.strSize.Equals(newVMInfo.strSize)) 
                {
                    Role roleinstanceToUpdate = GetRoleinstance(newVMInfo.strHostedService, newVMInfo.strDeployment, newVMInfo.strName);
                    if (roleinstanceToUpdate == null)
                    {
                        m_lastErrorString = "Could not find VM ";
                        m_lastErrorString += newVMInfo.strName;
                        AzureLogger.error("Could not find Role instance [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                        return false;
                    }
                    VirtualMachineUpdateParameters parameters = new VirtualMachineUpdateParameters();
                    OperationStatusResponse deleteResponse = null;
                    parameters.RoleName = newVMInfo.strName;
                    parameters.RoleSize = newVMInfo.strSize;
                    // Every other setting is copied from the live role, so the update differs from
                    // the current definition only in RoleSize.
                    parameters.ProvisionGuestAgent = roleinstanceToUpdate.ProvisionGuestAgent;
                    parameters.OSVirtualHardDisk = roleinstanceToUpdate.OSVirtualHardDisk;
                    parameters.ResourceExtensionReferences = roleinstanceToUpdate.ResourceExtensionReferences;
                    parameters.Label = roleinstanceToUpdate.Label;
                    parameters.AvailabilitySetName = roleinstanceToUpdate.AvailabilitySetName;
                    parameters.ConfigurationSets = roleinstanceToUpdate.ConfigurationSets;
                    parameters.DataVirtualHardDisks = roleinstanceToUpdate.DataVirtualHardDisks;

                    try
                    {
                        deleteResponse = m_computeClient.VirtualMachines.Update(newVMInfo.strHostedService, newVMInfo.strDeployment, newVMInfo.strName, parameters);
                        
                        // A null response skips the status check, and the resize counts as done.
                        if (deleteResponse != null)
                        {
                            if (!GetOperationStatus(deleteResponse.RequestId))
                            {
                                m_lastErrorString = deleteResponse.ToString();
                                AzureLogger.error("Failing to update VM size");
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_lastErrorString = ex.Message;
                        AzureLogger.error("Exception Reconfiguring VM size - [{0}]", ex.ToString());
                        return false;
                    }
                }

                // update VM disks
                if (!UpdateVMDisks(newVMInfo, vmInfo))
                {
                    m_lastErrorString = "Failed to update VM disk list";
                    AzureLogger.error("Failed to update VM disk list");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception Reconfiguring VM - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds a media link for each disk that has none, from account, blob suffix, container
        /// and name, then appends the disks to the caller's diskList through ref. UpdateVM then
        /// compares that list with the live VM. UpdateVMDisks detaches and deletes any current data
        /// disk whose link is missing from newVMInfo.diskList, so that list must already include
        /// the disks to keep.
        /// </summary>
        public bool AddDisksToVM(ref SVMInfoLib newVMInfo, List<SDiskInfoLib> disks)
        {
            try
            {
                //Fill media links
                string strBlobCoreURL = GetBlobCoreURL();
                foreach (SDiskInfoLib disk in disks)
                {
                    if (string.IsNullOrEmpty(disk.strMediaLink))
                    {
                        string vhdBlobString = string.Format("https://{0}.{1}/{2}/{3}", disk.strStorageAccount, strBlobCoreURL, disk.strContainer, disk.strName);
                        disk.strMediaLink = vhdBlobString;
                    }
                    newVMInfo.diskList.Add(disk);
                }
                return UpdateVM(ref newVMInfo);
            }
            catch (Exception ex)
            {
                AzureLogger.error("Error updating VM - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Update VM info in the same cloud service
        /// </summary>
        /// <param name="newVMInfo"></param>
        /// <returns></returns>
        public bool UpdateVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(newVMInfo.strName, newVMInfo.strID, (UInt64)EVMBasisInfoFlags.DiskList, 0);
                if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    return false;
                }

                if (string.IsNullOrEmpty(newVMInfo.strDeployment))
                {
                    newVMInfo.strDeployment = vmInfo.strDeployment;
                }

                // update VM disks
                if (!UpdateVMDisks(newVMInfo, vmInfo))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception Updating VM - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Compares disks by media link. Every current data disk starts as a candidate for removal.
        /// Each requested data disk whose link matches a candidate keeps that disk; requested disks
        /// with no match, or no link, are attached. Candidates that remain are then detached and
        /// deleted. Example: current {A, B}, requested {B, C}: C is attached, then A is removed.
        /// Attaching happens first, and the first failed attach returns false before anything is
        /// removed.
        /// </summary>
        private bool UpdateVMDisks(SVMInfoLib newVMInfo, SVMInfoLib currentVMInfo)
        {
            List<SDiskInfoLib> disksToRemove = new List<SDiskInfoLib>();
            foreach (SDiskInfoLib currentVMInfoDisk in currentVMInfo.diskList)
            {
                if (!currentVMInfoDisk.isOSDisk)
                {
                    disksToRemove.Add(currentVMInfoDisk);
                }
            }

            foreach (SDiskInfoLib newVMInfoDisk in newVMInfo.diskList)
            {
                if (!newVMInfoDisk.isOSDisk)
                {
                    bool bNewDisk = true;
                    if (!string.IsNullOrEmpty(newVMInfoDisk.strMediaLink))
                    {
                        for (int i = 0; i < disksToRemove.Count; i++)
                        {
                            // Exact, case-sensitive string compare. DeleteDisksFromVM later
                            // compares without regard to case.
                            if (newVMInfoDisk.strMediaLink == disksToRemove[i].strMediaLink)
                            {
                                bNewDisk = false;
                                disksToRemove.RemoveAt(i);
                                break;
                            }
                        }
                    }

                    if (bNewDisk)
                    {
                        // new disk...
                        AzureLogger.debug("Attempting to add disk to VM");
                        if (!AddVMDataDisk(newVMInfo, newVMInfoDisk))
                        {
                            AzureLogger.error("Failed to attach disk [{0}] to VM", newVMInfoDisk.strName);
                            return false;
                        }
                    }
                }
            }

            // Remove any existing disk
            if (!DeleteDisksFromVM(newVMInfo, disksToRemove))
            {
                AzureLogger.error("Failed to remove disk(s) from VM");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The storage account defaults to the VM's OS-disk account. Without a media link, a new
        /// blob "vhds/&lt;service&gt;-&lt;vm&gt;-&lt;lun&gt;-&lt;yyyy-MM-dd&gt;.vhd" is named under
        /// the account blob URL and an empty disk is created there. With a link, the last path
        /// segment is taken as the blob name; if that blob exists in the vhds container, it is
        /// attached as an existing disk. Host caching is always ReadOnly. ConflictError is retried
        /// on a fixed interval, and an "Accepted" message is followed to completion through its
        /// request id.
        /// </summary>
        private bool AddVMDataDisk(SVMInfoLib vm, SDiskInfoLib disk)
        {
            try
            {
                //Check if media link has a disk file name..
                string diskName = "";
                string storageAccount = disk.strStorageAccount;
                if (string.IsNullOrEmpty(storageAccount))
                {
                    //default it's the same storage account as OS disk...
                    storageAccount = vm.strStorageAccount;
                }
                // The generated link is written back into disk.strMediaLink, changing the caller's
                // object.
                if (string.IsNullOrEmpty(disk.strMediaLink))
                {
                    //Azure Portal allow only one container in storage account
                    string blobPath = string.Format("{0}/{1}-{2}-{3}-{4}.vhd", vhdsContainerName, vm.strHostedService, vm.strName, disk.nUnitNumber, DateTime.Now.ToString("yyyy-MM-dd"));
                    // get the storage URL for the new blob to create
                    var storageAccountInfo = m_storage.GetStorageAccountInfo(storageAccount, 0, 0);
                    if (string.IsNullOrEmpty(storageAccountInfo.strName))
                    {
                        AzureLogger.error("Could not get storage account info for [{0}]", storageAccount);
                        return false;
                    }
                    Uri baseUri = new Uri(storageAccountInfo.strBlobUrl);
                    Uri combinedUri = new Uri(baseUri, blobPath);
                    disk.strMediaLink = combinedUri.ToString();
                }
                else
                {
                    //if disk name exists, extract from url
                    int lastslashIndex = disk.strMediaLink.LastIndexOf('/');
                    if (lastslashIndex >= 0)
                    {
                        diskName = disk.strMediaLink.Substring(lastslashIndex + 1);
                    }
                }

                var dataParams = new VirtualMachineDataDiskCreateParameters();
                dataParams.LogicalDiskSizeInGB = (int)disk.diskSizeInGB;
                dataParams.LogicalUnitNumber = disk.nUnitNumber;
                dataParams.MediaLinkUri = new Uri(disk.strMediaLink);
                dataParams.HostCaching = "ReadOnly";
                // Existence is checked only in the vhds container, whichever container the media
                // link names.
                if (!string.IsNullOrEmpty(diskName) && m_storage.CheckIfBlobExists(storageAccount, vhdsContainerName, diskName))
                {
                    dataParams.Name = diskName;
                    dataParams.SourceMediaLinkUri = new Uri(disk.strMediaLink);
                }

                // make API call to attach disk
                AzureLogger.debug("Adding disk [{0}] to VM [{1}]", disk.strMediaLink, vm.strName);

                #region Retry logic to avoid Conflict errors from Azure

                int ConflictRetryCount = 0;
                int intervalSeconds = 60;
                int retryCount = 3;
                TalleVik talleVik = new TalleVik();
                // Values read through getRegistryValue replace the defaults of 3 attempts and 60
                // seconds.
                talleVik.getRegistryValue("nAzureMaxAttachDiskAttempts", ref retryCount, int.MinValue, int.MaxValue);
                talleVik.getRegistryValue("nAzureAttachDiskAttemptIntervalInSec", ref intervalSeconds, int.MinValue, int.MaxValue);
                // setup for retry...
                do
                {
                    try
                    {
                        var response = m_computeClient.VirtualMachineDisks.CreateDataDisk(vm.strHostedService, vm.strDeployment, vm.strName, dataParams);
                        return GetOperationStatus(response.RequestId);
                    }
                    catch (CloudException ex)
                    {
                        // OperationReponse does not have status-code, 
                        // Below exception is thrown if Request was accepted, amd azure is processing
                        if (ex.Message == "Accepted")
                        {
                            IEnumerable<string> headerValues = ex.Response.Headers["x-ms-request-id"];
                            if (headerValues == null || headerValues.Count() == 0)
                            {
                                return true;
                            }

                            return GetOperationStatus(headerValues.ElementAt(0));
                        }
                        else if (ex.Message.Contains("ConflictError"))
                        {
                            m_lastErrorString = ex.Message;
                            AzureLogger.debug("Encountered conflict error. Retrying after [{0}] seconds.", intervalSeconds);
                            // With the defaults, a conflict that persists gets 3 attempts and 3
                            // waits of 60 seconds before giving up. The do-while always makes at
                            // least one attempt, even when the count is 0 or negative.
                            Thread.Sleep(intervalSeconds * 1000);
                            ConflictRetryCount++;
                        }
                        else
                        {
                            m_lastErrorString = ex.Message;
                            AzureLogger.error("Exception adding disk - [{0}].", ex.ToString());
                            return false;
                        }
                    }
                } while (ConflictRetryCount < retryCount);
                AzureLogger.error("Couldn't attach disk even after retries.");
                return false;
                #endregion
            }
            catch (Exception ex)
            {
                // Catches non-cloud exceptions from the setup and the loop. An "Accepted" message
                // here is still treated as success.
                if (ex.Message == "Accepted")
                {
                    return true;
                }
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception Adding VM Data disk - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Checks that the account exists and the blob exists in the given container. It then
        /// registers the blob as a platform disk whose name and label are the blob name, marked
        /// Windows or Linux by the flag. Later deploys refer to the disk by that name, as RestoreVM
        /// does through DeployVMFromOSDisk. The blob URI is resolved against the account blob URL
        /// like InitOSVirtualHardDisk.
        /// </summary>
        public bool RegisterBlobAsOSDisk(string storageAccountName, string containerName, string blobName, bool isWindows)
        {
            try
            {
                AzureLogger.debug("Registering blob as OS disk [{0}]", blobName);
                if (string.IsNullOrEmpty(storageAccountName))
                {
                    AzureLogger.error("Storage account is empty. Failed to register OS disk");
                    return false;
                }

                // Get the storage account info
                SStorageAccountInfoLib storageAccountInfo = m_storage.GetStorageAccountInfo(storageAccountName, 0, 0);
                if (string.IsNullOrEmpty(storageAccountInfo.strName))
                {
                    AzureLogger.error("Could not get storage account info for [{0}]", storageAccountName);
                    return false;
                }

                // Get the url to the osdisk vhd

                if (!m_storage.CheckIfBlobExists(storageAccountName, containerName, blobName))
                {
                    m_lastErrorString = string.Format("Could not find blob [{0}] on storage account[{1}] container [{2}]",
                        blobName, storageAccountName, containerName);
                    AzureLogger.error("Could not find blob [{0}] on storage account[{1}] container [{2}]",
                        blobName, storageAccountName, containerName);
                    return false;
                }
                string blobPath = string.Format("{0}/{1}", containerName, blobName);
                Uri baseUri = new Uri(storageAccountInfo.strBlobUrl);
                Uri osDiskBlobUri = new Uri(baseUri, blobPath);

                AzureLogger.debug("registering existing blob [{0}] as OS disk", blobName);
                VirtualMachineDiskCreateParameters registerVMOSDiskParams = new VirtualMachineDiskCreateParameters();
                registerVMOSDiskParams.Name = blobName;
                registerVMOSDiskParams.MediaLinkUri = osDiskBlobUri;
                registerVMOSDiskParams.Label = blobName;
                if (isWindows)
                {
                    registerVMOSDiskParams.OperatingSystemType = "Windows";
                }
                else
                {
                    registerVMOSDiskParams.OperatingSystemType = "Linux";
                }

                AzureOperationResponse registerOSDiskResonse = null;
                // The registration is asynchronous, and its request id is polled. A null response
                // is logged and returns false.
                registerOSDiskResonse = m_computeClient.VirtualMachineDisks.CreateDisk(registerVMOSDiskParams);
                if (registerOSDiskResonse != null)
                {
                    return GetOperationStatus(registerOSDiskResonse.RequestId);
                }

                AzureLogger.error("Failed to Register Blob [{0}] as OS Disk", blobName);
                return false;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception in CreateOSTemplateFromDisk() - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// With a blob URI, it lists every disk and deletes the first whose MediaLinkUri string
        /// equals blobUri exactly. Without one, it deletes the disk named imageName.
        /// deleteAttachedDisk is passed as DeleteDisk's second argument. A disk that is not found,
        /// or a ResourceNotFound error, counts as success. InternalError and ConflictError are
        /// retried after 10 seconds, up to 10 retries.
        /// </summary>
        public bool DeleteVirtualMachineDisks(string blobUri, string imageName, bool deleteAttachedDisk, int retryCounter)
        {
            bool isRetry = false;
            AzureOperationResponse response = null;
            try
            {
                if (!string.IsNullOrEmpty(blobUri))
                {
                    VirtualMachineDiskListResponse vmDisks = m_computeClient.VirtualMachineDisks.ListDisks();
                    if (vmDisks != null && vmDisks.Disks != null)
                    {
                        foreach (VirtualMachineDiskListResponse.VirtualMachineDisk disk in vmDisks.Disks)
                        {
                            if (disk.MediaLinkUri.ToString() == blobUri)
                            {
                                response = m_computeClient.VirtualMachineDisks.DeleteDisk(disk.Name, deleteAttachedDisk);
                                if (response != null)
                                {
                                    return GetOperationStatus(response.RequestId);
                                }

                                AzureLogger.error("Failed to remove disk from virtual machine Disks");
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // If GetDisk throws a CloudException mentioning ResourceNotFound, the catch
                    // below returns true.
                    if (m_computeClient.VirtualMachineDisks.GetDisk(imageName) != null)
                    {
                        response = m_computeClient.VirtualMachineDisks.DeleteDisk(imageName, deleteAttachedDisk);
                        if (response != null)
                        {
                            return GetOperationStatus(response.RequestId);
                        }

                        AzureLogger.error("Failed to remove disk from virtual machine Disks");
                        return false;
                    }
                }

                // Disk not found
                return true;
            }
            catch (CloudException ex)
            {
                if (ex.Message.Contains("InternalError") || ex.Message.Contains("ConflictError"))
                {
                    if (retryCounter < 10)
                    {
                        isRetry = true;
                    }
                }
                else if (ex.Message.Contains("ResourceNotFound"))
                {
                    // disk not found...
                    return true;
                }
                else
                {
                    AzureLogger.error("Exception - {0}", ex.ToString());
                    m_lastErrorString = ex.Message;
                    return false;
                }
            }
            bool retValue = false;
            if (isRetry)
            {
                AzureLogger.error("Retrying to remove disk");
                Thread.Sleep(10000);
                retValue = DeleteVirtualMachineDisks(blobUri, imageName, deleteAttachedDisk, ++retryCounter);
            }

            return retValue;
        }

        /// <summary>
        /// Deploys from an existing, already registered OS disk. If the deploy fails,
        /// DeleteVirtualMachineDisks is asked to remove that disk by name with its second flag set
        /// to true. The result of that cleanup is ignored, and false is still returned.
        /// </summary>
        public bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk)
        {

            bool bRetVal = false;

            if (!DeployVM(ref vm, osDisk, true))
            {
                AzureLogger.error("Failed to deploy VM");
                bRetVal = false;
                //Cleanup the OS disk-since the deployment failed
                DeleteVirtualMachineDisks("", osDisk, true, 0);
            }
            else
            {
                AzureLogger.debug("Deployed VM [{0}]", vm.strName);
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// An empty id returns false at once. Otherwise it polls every 2 seconds while the status
        /// is InProgress and stops on any other status, with no time limit. "Succeeded" gives true;
        /// anything else logs the error and stores its message. An exception during polling is
        /// logged and returns false without changing m_lastErrorString.
        /// </summary>
        public bool GetOperationStatus(string requestId)
        {
            if (string.IsNullOrEmpty(requestId))
            {
                return false;
            }

            try
            {
                OperationStatusResponse operationStatusResponse;

                do
                {
                    operationStatusResponse = m_computeClient.GetOperationStatus(requestId);
                    if (operationStatusResponse != null)
                    {
                        // The status enum is compared through its name string.
                        if (operationStatusResponse.Status.ToString() == "InProgress")
                        {
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            break;
                        }
                    }
                } while (true);

                bool success = false;

                if (operationStatusResponse.Status.ToString() == "Succeeded")
                {
                    success = true;
                }
                else
                {
                    AzureLogger.error("Failed to process request with message [{0}]", operationStatusResponse.Error.Message);
                    success = false;
                }

                if (!success)
                {
                    if (operationStatusResponse.Error != null && !string.IsNullOrEmpty(operationStatusResponse.Error.Message))
                    {
                        m_lastErrorString = operationStatusResponse.Error.Message;
                        AzureLogger.error("{0}", m_lastErrorString);
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                AzureLogger.error("Error in gettng status of request [{0}]", e.Message);
            }

            return false;
        }

        /// <summary>
        /// An empty list returns true at once, and a live role with no data disks also returns
        /// true. Otherwise the role is rewritten with its own settings, keeping every data disk
        /// whose MediaLink does not match a listed disk. ProvisionGuestAgent is set to true here,
        /// while ReconfigureVM copies it. After the detach succeeds, each listed disk is deleted by
        /// its strDiskLabel through DeleteDisk, which also deletes the blob. The first failed
        /// delete returns false and the remaining disks stay.
        /// </summary>
        public bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> diskListToDelete)
        {
            bool bRet = true;
            string functionTag = "AzureCompute.DeleteDisksFromVM";
            if (diskListToDelete == null || diskListToDelete.Count == 0)
            {
                return true;
            }

            Role roleinstanceToUpdate = GetRoleinstance(vmInfo.strHostedService, vmInfo.strDeployment, vmInfo.strName);
            if (roleinstanceToUpdate == null)
            {
                m_lastErrorString = "Could not find VM ";
                m_lastErrorString += vmInfo.strName;
                AzureLogger.error("Could not find Role instance [{0}][{1}] to update", vmInfo.strName, vmInfo.strID);
                return false;
            }

            if (roleinstanceToUpdate.DataVirtualHardDisks == null || roleinstanceToUpdate.DataVirtualHardDisks.Count == 0)
            {
                //Nothing to remove...
                return true;
            }

            VirtualMachineUpdateParameters parameters = new VirtualMachineUpdateParameters();
            parameters.RoleName = roleinstanceToUpdate.RoleName;
            parameters.RoleSize = roleinstanceToUpdate.RoleSize;
            parameters.ProvisionGuestAgent = true;
            parameters.OSVirtualHardDisk = roleinstanceToUpdate.OSVirtualHardDisk;
            parameters.ResourceExtensionReferences = roleinstanceToUpdate.ResourceExtensionReferences;
            parameters.Label = roleinstanceToUpdate.Label;
            parameters.AvailabilitySetName = roleinstanceToUpdate.AvailabilitySetName;
            parameters.ConfigurationSets = roleinstanceToUpdate.ConfigurationSets;

            List<DataVirtualHardDisk> dataDisksToUpdate = new List<DataVirtualHardDisk>();
            foreach (DataVirtualHardDisk dataDiskInfo in roleinstanceToUpdate.DataVirtualHardDisks)
            {
                bool bRemoveDisk = false;
                // Data disks with no Name are always kept.
                if (!string.IsNullOrEmpty(dataDiskInfo.Name))
                {
                    foreach (SDiskInfoLib diskInfo in diskListToDelete)
                    {
                        if (!string.IsNullOrEmpty(diskInfo.strMediaLink)
                            && dataDiskInfo.MediaLink.AbsoluteUri.ToUpper().Equals(diskInfo.strMediaLink.ToUpper()))
                        {
                            bRemoveDisk = true;
                            break;
                        }
                    }
                }
                if (!bRemoveDisk)
                {
                    dataDisksToUpdate.Add(dataDiskInfo);
                }
            }

            parameters.DataVirtualHardDisks = dataDisksToUpdate;

            // Remove any existing disks
            try
            {
                OperationStatusResponse deleteResponse;
                if (string.IsNullOrEmpty(vmInfo.strDeployment))
                {
                    // A blank deployment name is filled from a name-based lookup in the same
                    // service, so the update call targets a real deployment.
                    SVMInfoLib existingVMInfo = GetVMInfoForVMByName(vmInfo.strName, vmInfo.strHostedService, 0, 0);
                    if (existingVMInfo == null)
                    {
                        AzureLogger.Error(functionTag, "Failed to get VMInfo for VM[{0}].", vmInfo.strName);
                        return false;
                    }
                    vmInfo.strDeployment = existingVMInfo.strDeployment;
                }
                deleteResponse = m_computeClient.VirtualMachines.Update(vmInfo.strHostedService, vmInfo.strDeployment, vmInfo.strName, parameters);


                if (deleteResponse != null)
                {
                    if (!GetOperationStatus(deleteResponse.RequestId))
                    {
                        m_lastErrorString = deleteResponse.ToString();
                        AzureLogger.error("Failed to detach disks from VM");
                        return false;
                    }
                    AzureLogger.debugLow("Detached disks from VM, response message [{0}]", deleteResponse.ToString());
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception while detaching disks from VM [{0}]", ex.ToString());
                return false;
            }

            foreach (var disk in diskListToDelete)
            {
                // The label is the disk name FillVMInfo copied from dataDisk.Name. Disks that come
                // from the current VM, as they do through UpdateVMDisks, carry it.
                if (!DeleteDisk(disk.strDiskLabel, 0))
                {
                    // failures already logged in function..
                    return false;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Deletes the disk record and its blob. A ConflictError waits 10 seconds and calls again
        /// with attempt + 1; starting from 0, that allows 11 calls before the attempt &gt; 10 guard
        /// gives up. ResourceNotFound, matched on the error code without regard to case, counts as
        /// success. A null response also returns true.
        /// </summary>
        public bool DeleteDisk(string diskName, int attempt)
        {
            bool bRet = true;
            string functionTag = "AzureCompute.DeleteDisk";
            if(attempt > 10)
            {
                AzureLogger.error("Failed to delete disks in all attempts. Disk needs to be cleaned up manually from storage account");
                m_lastErrorString = "Failed to delete disks in all attempts. Disk needs to be cleaned up manually from storage account";
                return false;
            }

            try
            {
                AzureOperationResponse response = m_computeClient.VirtualMachineDisks.DeleteDisk(diskName, true);
                if (response != null)
                {
                    if (!GetOperationStatus(response.RequestId))
                    {
                        m_lastErrorString = response.ToString();
                        AzureLogger.error("Failed to delete disks [{0}]", diskName);
                        return false;
                    }

                    AzureLogger.debugLow("Deleted disk from storage, response message [{0}]", response.ToString());
                }
            }
            catch (CloudException e)
            {
                if (e.Message.Contains("ConflictError"))
                {
                    // We do retry in CreateVM, but it is failing with conflict error...So sleep for a while and then remove disk
                    AzureLogger.debug("Azure deployment is currently busy. Retrying to delete disk after 10 seconds.");
                    Thread.Sleep(10000);
                    return DeleteDisk(diskName, ++attempt);
                }
                else if (e.Error.Code.ToUpper() == "RESOURCENOTFOUND")
                {
                    AzureLogger.Debug(functionTag, "Disk [{0}] was not found.", diskName);
                    return true;
                }
                else
                {
                    m_lastErrorString = e.Message;
                    AzureLogger.error("Exception in deleting disk [{0}]", e.ToString());
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception in deleting disk [{0}]", e.ToString());
                return false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns the Role definition, not the runtime instance, whose name matches without regard
        /// to case. The search covers the named deployment or, with an empty name, every deployment
        /// in order, and returns null when none matches. Exceptions from GetDetailed go to the
        /// caller.
        /// </summary>
        Role GetRoleinstance(string hostService, string deploymentName, string roleName)
        {
            HostedServiceGetDetailedResponse hostServDetailedInfo = m_computeClient.HostedServices.GetDetailed(hostService);
            Role roleInstance = null;
            foreach (HostedServiceGetDetailedResponse.Deployment deployment in hostServDetailedInfo.Deployments)
            {
                if (!string.IsNullOrEmpty(deploymentName) && deployment.Name != deploymentName)
                {
                    continue;
                }

                foreach (Role role in deployment.Roles)
                {
                    if (!string.IsNullOrEmpty(role.RoleName) && !string.IsNullOrEmpty(roleName) && role.RoleName.ToLower() == roleName.ToLower())
                    {
                        roleInstance = role;
                        break;
                    }
                }

                if (roleInstance != null)
                {
                    break;
                }
            }

            return roleInstance;
        }

        #region Backup related methods
        /// <summary>
        /// Get the VM config for the given VM
        /// </summary>
        /// <param name="resourceGroup">Resource group (cloud service)for which the details needs to be fetched</param>
        /// <param name="vmName">VM for which the configuration needs to be fetched</param>
        /// <param name="vmConfiguration">VM configuration returned as string</param>
        /// <returns></returns>
        public bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfiguration)
        {
            vmConfiguration = "";
            try
            {
                string hostedService = resourceGroup;
                string deployment = "";

                // #1 First get VM details from azure API
                SVMInfoLib vmInfo = GetVMInfoForVM(vmName, "", resourceGroup, 0, 0);
                if (string.IsNullOrEmpty(vmInfo.strName) || string.IsNullOrEmpty(vmInfo.strDeployment) || string.IsNullOrEmpty(vmInfo.strHostedService))
                {
                    return false;
                }
                hostedService = vmInfo.strHostedService;
                deployment = vmInfo.strDeployment;

                // #2, Get VM configuration
                VirtualMachineGetResponse vm= m_computeClient.VirtualMachines.Get(hostedService, deployment, vmName);
                if (vm != null)
                {
                    JObject json = JObject.FromObject(vm);

                    // Prefill additional VM configuration
                    Dictionary<string, string> additionalConfig = new Dictionary<string, string>();

                    // Populate "memorySizeInMb", "noOfCPUs" and "noOfDisks" based on VmSize
                    GetAdditionalConfig(vm, additionalConfig);

                    // Create a JSON object for the additional configuration
                    JObject additionalConfigJson = new JObject();
                    foreach(string key in additionalConfig.Keys)
                    {
                        // Values stay strings, including the literal "null" for unknown sizes,
                        // rather than JSON nulls.
                        additionalConfigJson[key] = additionalConfig[key];
                    }
                    json["AdditionalConfiguration"] = additionalConfigJson;
                    vmConfiguration = JsonConvert.SerializeObject(json);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Failed to get VM configuration, {0}", e.Message);
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the stored configuration to vm, decides Windows or Linux from the guest OS name,
        /// and registers the osDisk blob in the vhds container of vm.strStorageAccount as an OS
        /// disk. It then deploys a VM on that disk. A failed registration returns false before any
        /// deploy. A failed deploy removes the disk registration inside DeployVMFromOSDisk.
        /// </summary>
        public bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore)
        {
            try
            {
                // Adjust the vmcConfiguration with any changes applicable at restore..
                AdjustVMConfiguration(ref vmConfiguration, ref vm, bIsInPlaceRestore);

                // Create VM using the updated info
                bool isWindows = false;
                if(!string.IsNullOrEmpty(vm.strGuestOSName))
                {
                    string osType = vm.strGuestOSName.ToLower();
                    // "win" already covers "windows". "Windows Server" gives true, while "Linux"
                    // or an empty name gives false and registers the disk as Linux.
                    if(osType.Contains("windows") || osType.Contains("win"))
                    {
                        isWindows = true;
                    }
                }
                if (!RegisterBlobAsOSDisk(vm.strStorageAccount, vhdsContainerName, osDisk, isWindows))
                {
                    return false;
                }

                // Deploy VM
                if (!DeployVMFromOSDisk(ref vm, osDisk))
                {
                    AzureLogger.error("Failed to restore VM to Azure");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty or unparseable configuration leaves vm unchanged. An in-place restore takes its
        /// location from the configuration; size and OS type come from it only when vm's own values
        /// are empty. The OS disk takes its caching from the configuration, and data disks look up
        /// caching and LUN by strSourceDiskName. Endpoints are always replaced, and
        /// InitInputEndPoints then uses them instead of random defaults.
        /// </summary>
        private void AdjustVMConfiguration(ref string configurationJson, ref SVMInfoLib vm, bool bIsInPlaceRestore)
        {
            if (string.IsNullOrEmpty(configurationJson))
            {
                return;
            }

            // Load the configuration
            CAzureLegacyConfigurationParser parser = new CAzureLegacyConfigurationParser(true);
            if (!parser.LoadVMConfiguration(configurationJson))
            {
                return;
            }
            
            // Get all changed VM info - Location & Size
            if(bIsInPlaceRestore) 
                vm.strLocation = parser.GetVMLocation();

            if(string.IsNullOrEmpty(vm.strSize))
                vm.strSize = parser.GetVMSize();

            // Get OS type from config only when the input OS type is empty..
            if(string.IsNullOrEmpty(vm.strGuestOSName))
                vm.strGuestOSName = parser.GetOSType();

            // Update each of the disk's information
            foreach(SDiskInfoLib diskInfo in vm.diskList)
            {
                if(diskInfo.isOSDisk)
                {
                    diskInfo.caching = parser.GetOSDiskCaching();
                    continue;
                }
                else
                {
                    // Get the disk info
                    parser.GetDataDiskCachingAndLUN(diskInfo.strSourceDiskName, out diskInfo.caching, out diskInfo.nUnitNumber);
                }
            }

            // Update the endpoint info
            vm.endpoints = parser.GetEndPoints();

        }

        #endregion Backup related methods

        #region Inventory related methods

        /// <summary>
        /// Walks the parent path through first children only: root, then region, then cloud
        /// service. With no region it lists every location as a Datacenter item. With a region
        /// only, it lists that region's cloud services as Host items. With both, it lists that
        /// service's VMs as VM items keyed by VM ID. Example: root → "East US" → "svc1" lists the
        /// VMs in svc1.
        /// </summary>
        public List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            string strLocation = "";
            string strCloudService = "";

            List<SInventoryInfoLib> inventories = new List<SInventoryInfoLib>();
            ParseInventoryToRegionParams(parent, ref strLocation, ref strCloudService);

            AzureLogger.debugLow("Location : [{0}], CloudService : [{1}]", strLocation, strCloudService);

            if (string.IsNullOrEmpty(strLocation))
            {
                List<string> locations = GetAllLocations();
                foreach (string location in locations)
                {
                    inventories.Add(new SInventoryInfoLib
                    {
                        name = location,
                        Id = location,
                        type = EInventoryTypeLib.Datacenter
                    });
                }
            }
            else if (string.IsNullOrEmpty(strCloudService))
            {
                return GetCloudServiceInventoryListForLocation(strLocation);
            }
            else
            {
                return GetVMInventoryListForCloudService(strLocation, strCloudService);
            }

            return inventories;
        }

        /// <summary>
        /// Follows children[0] at each level, so sibling nodes and anything below the cloud service
        /// are ignored. A missing level leaves the remaining outputs unchanged.
        /// </summary>
        void ParseInventoryToRegionParams(SInventoryInfoLib parent, ref string strLocation, ref string strCloudService)
        {
            // Note: this function can be moved to AzureUtils so that other modules like AzureCompute, AzureStorage etc can parse it
            if (parent == null) return;

            SInventoryInfoLib inventry = parent;
            AzureLogger.debugLow("Parent Path for Region Inventory : [{0}]", parent.name);

            inventry = GetNextChildInput(inventry);
            if (inventry == null) return;

            AzureLogger.debugLow("Region, ID : [{0}], Name : [{1}]", inventry.Id, inventry.name);
            // 1 element is Region Name
            strLocation = inventry.name;
            inventry = GetNextChildInput(inventry);
            if (inventry == null) return;


            AzureLogger.debugLow("Cloud Service, ID : [{0}], Name : [{1}]", inventry.Id, inventry.name);
            // 2 element is CloudService
            strCloudService = inventry.name;
        }

        SInventoryInfoLib GetNextChildInput(SInventoryInfoLib parent)
        {
            if (parent == null || parent.children==null || parent.children.Count == 0) return null;

            return parent.children[0];
        }

        /// <summary>
        /// Zero flags fetch only service names and locations. Services are kept when their location
        /// equals strLocation exactly. Exceptions are stored and an empty or partial list is
        /// returned.
        /// </summary>
        List<SInventoryInfoLib> GetCloudServiceInventoryListForLocation(string strLocation)
        {
            List<SInventoryInfoLib> inventories = new List<SInventoryInfoLib>();
            try
            {
                // Fetch the host service list
                List<SHostInfoLib> hostinfoList = GetHostInfoList(0, 0);
                if (hostinfoList != null)
                {
                    foreach (SHostInfoLib hostInfo in hostinfoList)
                    {
                        if (hostInfo.strLocation == strLocation)
                        {
                            inventories.Add(new SInventoryInfoLib
                            {
                                Id = hostInfo.strName,
                                name = hostInfo.strName,
                                type = EInventoryTypeLib.Host
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return inventories;
        }

        /// <summary>
        /// GetHostInfoForHost with only the VMs flag returns the service's role instances. Each
        /// becomes an inventory item whose Id is the "role#deploymentId" VM ID, so the ID-based
        /// operations can accept it.
        /// </summary>
        List<SInventoryInfoLib> GetVMInventoryListForCloudService(string strLocation, string strCloudService)
        {
            List<SInventoryInfoLib> inventories = new List<SInventoryInfoLib>();
            try
            {
                // Fetch the host service list
                UInt64 uBasicFlag = (UInt64)EHostBasicPropFlags.VMs;
                SHostInfoLib hostInfo = GetHostInfoForHost(strCloudService, uBasicFlag, 0);
                if (hostInfo != null)
                {
                    foreach (SVMInfoLib vmInfo in hostInfo.vmInfoList)
                    {
                        inventories.Add(new SInventoryInfoLib
                        {
                            Id = vmInfo.strID,
                            name = vmInfo.strName,
                            type = EInventoryTypeLib.VM
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return inventories;
        }

        /// <summary>
        /// Returns an empty list when the management lookup fails, so callers see no regions rather
        /// than an exception.
        /// </summary>
        public List<string> GetAllLocations()
        {
            List<string> locations = new List<string>();
            try
            {
                locations = m_management.GetLocations();
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get all locations, {0}", e.Message);
            }

            return locations;
        }

        /// <summary>
        /// Lists every hosted service with the caller's flags, then fetches each service in the
        /// region again with the VMs flag added and collects its VMs. Adding VMs to nBasicPropFlags
        /// lasts for later iterations; it has no effect on the listing call already made.
        /// Exceptions are stored and the VMs gathered so far are returned.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForRegion(string strLocation, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> vmList = new List<SVMInfoLib>();
            AzureLogger.debugLow("Fetching VMs For Region [{0}], BasicProps [{1}], ExProps [{2}]", strLocation, nBasicPropFlags, nExPropFlags);
            try
            {
                // recurse over all host services in the region...
                List<SHostInfoLib> hostinfoList = GetHostInfoList(nBasicPropFlags, nExPropFlags);
                foreach (SHostInfoLib hostInfo in hostinfoList)
                {
                    if (hostInfo.strLocation == strLocation)
                    {
                        nBasicPropFlags |= (UInt64)EHostBasicPropFlags.VMs;
                        SHostInfoLib newHostInfo = GetHostInfoForHost(hostInfo.strName, nBasicPropFlags, nExPropFlags);

                        AzureLogger.debug("Adding [{0}] VMs in Cloud Service [{1}] for Region [{2}]", newHostInfo.vmInfoList.Count, hostInfo.strName, strLocation);
                        vmList.AddRange(newHostInfo.vmInfoList);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return vmList;
        }

        #endregion Inventory related methods

        #region Browser methods

        /// <summary>
        /// Walks the parent's first child for a storage account name. With none it lists storage
        /// accounts; with one it lists VMs whose OS disk is in that account.
        /// </summary>
        public List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            string strStorageAccount = "";

            ParseInventoryToStorageAccountParams(parent, ref strStorageAccount);

            AzureLogger.debugLow("StorageAccount : [{0}]", strStorageAccount);

            if (string.IsNullOrEmpty(strStorageAccount))
            {
                return GetStorageAccountInventoryList();
            }
            else
            {
                return GetVMInventoryListForStorageAccount(strStorageAccount);
            }
        }

        /// <summary>
        /// Reads only the first child's name; deeper nodes are ignored.
        /// </summary>
        private void ParseInventoryToStorageAccountParams(SInventoryInfoLib parent, ref string strStorageAccount)
        {
            // Note: this function can be moved to AzureUtils so that other modules like AzureCompute, AzureStorage etc can parse it
            if (parent == null) return;

            SInventoryInfoLib inventry = parent;
            AzureLogger.debug("Parent Path for Region Inventory : [{0}]", parent.name);

            inventry = GetNextChildInput(inventry);
            if (inventry == null) return;

            AzureLogger.debugLow("Storage Account, ID : [{0}], Name : [{1}]", inventry.Id, inventry.name);
            // 1 element is StorageAccount,
            strStorageAccount = inventry.name;
        }

        /// <summary>
        /// Each host gets the storage accounts of its location. The HashSet of locations lists each
        /// location's accounts once, even when several services share that location. Accounts in a
        /// location with no hosted service do not appear.
        /// </summary>
        List<SInventoryInfoLib> GetStorageAccountInventoryList()
        {
            List<SInventoryInfoLib> inventories = new List<SInventoryInfoLib>();
            try
            {
                // Fetch the host service list
                UInt64 uBasicFlag = (UInt64)EHostBasicPropFlags.StorageAccounts;
                List<SHostInfoLib> hostinfoList = GetHostInfoList(uBasicFlag, 0);
                HashSet<string> saCollection = new HashSet<string>();
                if (hostinfoList != null)
                {
                    foreach (SHostInfoLib hostInfo in hostinfoList)
                    {
                        if (hostInfo == null || saCollection.Contains(hostInfo.strLocation)) continue;

                        saCollection.Add(hostInfo.strLocation);
                        foreach (SStorageAccountInfoLib sa in hostInfo.storageAccountList)
                        {
                            inventories.Add(new SInventoryInfoLib
                            {
                                Id = sa.strName,
                                name = sa.strName,
                                type = EInventoryTypeLib.Datastore
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetStorageAccountInventoryList - {0}", ex.ToString());
            }

            return inventories;
        }

        /// <summary>
        /// Items use the VM ID as their Id, so they can be passed to the ID-based operations.
        /// </summary>
        List<SInventoryInfoLib> GetVMInventoryListForStorageAccount(string strStorageAccount)
        {
            List<SInventoryInfoLib> inventories = new List<SInventoryInfoLib>();
            try
            {
                // Fetch the host service list
                List<SVMInfoLib> vmInfoList = GetVMInfoListForStorageAccount(strStorageAccount, 0, 0);
                if (vmInfoList != null)
                {
                    foreach (SVMInfoLib vmInfo in vmInfoList)
                    {
                        if (vmInfo.strStorageAccount == strStorageAccount)
                        {
                            inventories.Add(new SInventoryInfoLib
                            {
                                Id = vmInfo.strID,
                                name = vmInfo.strName,
                                type = EInventoryTypeLib.VM
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception GetVMInventoryListForStorageAccount - {0}", ex.ToString());
            }

            return inventories;
        }

        /// <summary>
        /// Ignores the flags passed in and always asks for VMs only. It then keeps VMs whose
        /// OS-disk storage account equals the given name exactly, logging a count per service.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccount, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> vmList = new List<SVMInfoLib>();
            try
            {
                nBasicPropFlags = (UInt64)EHostBasicPropFlags.VMs;

                // recurse over all host services in the region...
                List<SHostInfoLib> hostinfoList = GetHostInfoList(nBasicPropFlags, 0);
                if (hostinfoList != null)
                {
                    foreach (SHostInfoLib hostInfo in hostinfoList)
                    {
                        int nVMCount = 0;
                        foreach (SVMInfoLib vmInfo in hostInfo.vmInfoList)
                        {
                            if (vmInfo.strStorageAccount == strStorageAccount)
                            {
                                vmList.Add(vmInfo);
                                nVMCount++;
                            }
                        }

                        if (nVMCount > 0)
                        {
                            AzureLogger.debug("Adding [{0}] VMs in Cloud Service [{1}] for which the OS disk is in StorageAccount [{2}]", nVMCount, hostInfo.strName, strStorageAccount);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception GetVMInfoListForStorageAccount - {0}", ex.ToString());
            }

            return vmList;
        }

        #endregion Browser methods

        #endregion

        #region Private methods

        private string GetBlobCoreURL()
        {
            // Temporary hack - Ideally use the Connection variable below throughout the code
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
        }

        // Serialize a deployment request for logging, with guest passwords masked
        private static string SerializeRequestForLog(object request)
        {
            JToken token = JToken.FromObject(request);
            List<JProperty> secretProperties = ((JContainer)token).Descendants().OfType<JProperty>()
                .Where(p => p.Name == "AdminPassword" || p.Name == "UserPassword").ToList();
            foreach (JProperty property in secretProperties)
            {
                property.Value = "*****";
            }
            return token.ToString(Formatting.None);
        }

        // Get the additional configuration required for a VM
        private void GetAdditionalConfig(VirtualMachineGetResponse vm, Dictionary<string, string> additionalConfig)
        {
            int memorySizeMb;
            int noOfCPUs;
            int noOfDisks;
            m_management.GetSizeDetails(vm.RoleSize, out memorySizeMb, out noOfCPUs, out noOfDisks);
            additionalConfig["memorySizeInMb"] = (memorySizeMb > 0) ? memorySizeMb.ToString() : "null";
            additionalConfig["noOfCPUs"] = (noOfCPUs > 0) ? noOfCPUs.ToString() : "null";
            additionalConfig["noOfDisks"] = (noOfDisks > -1) ? noOfDisks.ToString() : "null";
        }
        #endregion
    }
}
