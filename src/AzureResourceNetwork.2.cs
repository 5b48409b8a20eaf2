/*
 * Wraps the Azure network management client to list virtual networks, subnets and network security
 * groups in a location, to create and delete virtual networks, and to build, look up and remove
 * network interfaces along with their public IP addresses. Most public methods catch every
 * exception, log it through AzureLogger, store the message in m_lastErrorString and signal failure
 * by returning null, false or an empty list, so callers read GetLastErrorString after a failed
 * call. CreateNetworkInterface is the main path. It picks a network and subnet through
 * GetSubnetInfoInNetwork, which builds on GetNetworkInfoList and the paged listers at the end of
 * the class. It then provisions the NIC through provisionNetworkInterface, attaches a security
 * group, and reuses or creates a public IP through CreatePublicIPAddress. The async listing and
 * creation methods are consumed synchronously through .Result.
 */
using System;
using System.Collections.Generic;

using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using ServiceClientCredentials = Microsoft.Rest.ServiceClientCredentials;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Rest;
using Microsoft.Azure.Management.Compute.Models;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Each operation calls GetNetworkClient from the base class whenever it needs the network
    /// client; the only state this class keeps is the last error message.
    /// </summary>
    internal class AzureResourceNetwork : AzureResourceBase
    {
        /// <summary>
        /// Failing operations set this and nothing resets it, so after a successful call it can
        /// still hold the message of an earlier failure. It stays "" until the first failure.
        /// </summary>
        private string m_lastErrorString = "";

        public AzureResourceNetwork(AzureResourceConnection connection, AzureResourceManagement resource) : base(connection)
        {
        }

        /// <summary>
        /// Returns the message stored by the most recent failure in any method of this instance,
        /// which tells callers why a call returned null, false or an empty list.
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Builds one SNetworkInfoLib per virtual network in the location, each carrying its
        /// subnets except the gateway subnet.
        /// </summary>
        public List<SNetworkInfoLib> GetNetworkInfoList(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            // This list is returned on every path. An empty location or a failure yields an empty
            // list rather than null, and a failure part way through keeps the networks already
            // added.
            List<SNetworkInfoLib> networkInfoList = new List<SNetworkInfoLib>();

            if (string.IsNullOrEmpty(location))
            {
                AzureLogger.error("Failed to get list of virtual networks. Location cannot be empty");
                return networkInfoList;
            }
            try
            {
                // .Result blocks until every page of the location-filtered listing has been read.
                // An exception from the listing reaches the catch below wrapped in an
                // AggregateException.
                List<VirtualNetwork> vNets = GetAllVirtualNetworks(location).Result;
                foreach (VirtualNetwork vNet in vNets)
                {
                    SNetworkInfoLib networkInfo = new SNetworkInfoLib();
                    networkInfo.strNetworkUuid = vNet.Id;
                    networkInfo.strNetworkName = vNet.Name;
                    networkInfo.location = vNet.Location;
                    // The resource group is parsed from the network's resource ID so that the
                    // subnet listing can address the network by group and name.
                    networkInfo.resourceGroup = AzureResourceManagement.GetResourceGroupFromID(vNet.Id);
                    AzureLogger.debugLow("Fetching subnet list for Network [{0}] in Resource Group [{1}]", networkInfo.strNetworkName, networkInfo.resourceGroup);
                    // This makes one extra paged listing per network, with the same blocking
                    // .Result.
                    List<Subnet> subNets = GetAllSubnets(networkInfo.resourceGroup, networkInfo.strNetworkName).Result;
                    foreach (Subnet subNet in subNets)
                    {
                        // The comparison is case-sensitive, so only a subnet named exactly
                        // GatewaySubnet is left out.
                        if (subNet.Name != "GatewaySubnet")
                        {
                            SSubnetInfoLib subnet = new SSubnetInfoLib();
                            subnet.id = subNet.Id;
                            subnet.strName = subNet.Name;
                            subnet.resourceGroup = networkInfo.resourceGroup;
                            subnet.strLabel = string.Format("{0} ({1})", subNet.Name, subNet.AddressPrefix);

                            networkInfo.subnets.Add(subnet);
                            AzureLogger.debugLow("Adding subnet [{0}] for Network [{1}]", subnet.strName, networkInfo.strNetworkName);
                        }
                    }
                    networkInfoList.Add(networkInfo);
                }

            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Failed to get list of virtual networks, Error [{0}]", e.Message);
            }
            return networkInfoList;
        }

        /// <summary>
        /// Lists security groups in every location and keeps those whose location matches
        /// case-insensitively, so "EastUS" matches "eastus". As with GetNetworkInfoList, an empty
        /// location or a failure returns an empty list.
        /// </summary>
        public List<SNetworkSecurityGroupInfoLib> GetNetworkSecurityGroupInfoList(string location, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            List<SNetworkSecurityGroupInfoLib> networkSecurityGroupInfoList = new List<SNetworkSecurityGroupInfoLib>();
            if (string.IsNullOrEmpty(location))
            {
                AzureLogger.error("Failed to get list of Network Security Groups. Location cannot be empty");
                return networkSecurityGroupInfoList;
            }
            try
            {
                // ListAll returns only the first page. The loop follows NextPageLink until it is
                // null so that groups on later pages are included.
                var nsgPage = GetNetworkClient().NetworkSecurityGroups.ListAll();
                List<NetworkSecurityGroup> nsgList = new List<NetworkSecurityGroup>(nsgPage);
                while (nsgPage.NextPageLink != null)
                {
                    nsgPage = GetNetworkClient().NetworkSecurityGroups.ListAllNext(nsgPage.NextPageLink);
                    nsgList.AddRange(nsgPage);
                }
                // Filtering happens after all pages are collected. Where is lazy and runs during
                // the foreach below, still inside the try.
                var nsgs = nsgList.Where(s => string.Compare(s.Location, location, true) == 0);
                foreach (NetworkSecurityGroup nsg in nsgs)
                {
                    SNetworkSecurityGroupInfoLib nsgInfo = new SNetworkSecurityGroupInfoLib();
                    nsgInfo.strName = nsg.Name;
                    nsgInfo.strID = nsg.Id;
                    nsgInfo.strLocation = nsg.Location;
                    networkSecurityGroupInfoList.Add(nsgInfo);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Failed to get list of Network Security Groups for location [{0}], Error [{1}]", location, e.Message);
            }
            return networkSecurityGroupInfoList;
        }

        /// <summary>
        /// Creates a public IP resource, retries with Dynamic allocation when a first attempt with
        /// another method fails, and then optionally applies DNS settings. It returns null when no
        /// IP could be created; every statement that can fail sits inside a try, so the returned
        /// task carries a result rather than an exception.
        /// </summary>
        async Task<PublicIPAddress> CreatePublicIPAddress(string resourceGroup, string strResourceName, string location, PublicIPAddressDnsSettings dnsSettings, string inputAllocationType, List<string> listVMAvailabilityZones)
        {
            PublicIPAddress publicIp = null;
            string strFunction = "CreatePublicIPAddress";
            try
            {
                // Public IP address creation fails for the 1st time for Basic sku and Dynamic allocation if Subscription is fresh and thats why we need to create dynamic IPs with Static allocation for now for creating VMs
                string strPublicIPAllocationType = "";
                string strSkuName = ""; //Default is "Basic"

                // Three cases. Zones ["1"] give Static with the Standard SKU, whatever
                // inputAllocationType says. No zones and an empty inputAllocationType give Dynamic
                // with Basic. No zones and "Static" give Static with Basic.
                if (listVMAvailabilityZones != null && listVMAvailabilityZones.Count > 0)
                {
                    strPublicIPAllocationType = PublicIPAllocationMethod.Static;
                    strSkuName = PublicIPAddressSkuName.Standard;
                }
                else
                {
                    // A non-empty inputAllocationType is passed to the service exactly as given,
                    // including its letter case.
                    strPublicIPAllocationType = string.IsNullOrEmpty(inputAllocationType) ? PublicIPAllocationMethod.Dynamic : inputAllocationType;
                    strSkuName = PublicIPAddressSkuName.Basic;
                }

                PublicIPAddress publicIPParams = null;

                try
                {
                    AzureLogger.Debug(strFunction, "Allocation Type [{0}], Sku Name [{1}]", strPublicIPAllocationType, strSkuName);
                    // Zones gets the list as passed, which is null or empty whenever the Basic SKU
                    // was chosen above.
                    publicIPParams = new PublicIPAddress
                    {
                        Location = location,
                        // public ip address can not be created without specifying the Allocation Method. This used to work by default with Dynamic before.
                        PublicIPAllocationMethod = strPublicIPAllocationType,
                        Zones = listVMAvailabilityZones,
                        Sku = new PublicIPAddressSku()
                        {
                            Name = strSkuName
                        }
                    };
                    publicIp = await GetNetworkClient().PublicIPAddresses.CreateOrUpdateAsync(resourceGroup, strResourceName, publicIPParams);
                    // A returned resource whose provisioning state is "Failed" is treated as no
                    // resource, so the retry below can run.
                    if (publicIp == null || publicIp.ProvisioningState == "Failed")
                    {
                        publicIp = null;
                    }
                }
                catch (Exception e)
                {
                    m_lastErrorString = e.Message;
                    AzureLogger.Error(strFunction, "Failed to create public IP address, Error message: {0} ", e.Message);
                }

                // If allocation is not Dynamic and it failed, try again with Dynamic
                if (publicIp == null && string.Compare(strPublicIPAllocationType, PublicIPAllocationMethod.Dynamic, true) != 0)
                {
                    try
                    {
                        // set allocation to dynamic
                        if (publicIPParams != null)
                        {
                            // Only the allocation method changes. Location, zones and SKU are
                            // kept, so a zonal request is retried as Dynamic with the Standard
                            // SKU.
                            publicIPParams.PublicIPAllocationMethod = PublicIPAllocationMethod.Dynamic;
                            publicIp = await GetNetworkClient().PublicIPAddresses.CreateOrUpdateAsync(resourceGroup, strResourceName, publicIPParams);
                            if (publicIp == null || publicIp.ProvisioningState == "Failed")
                            {
                                publicIp = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        m_lastErrorString = e.Message;
                        AzureLogger.Error(strFunction, "Failed to create public IP address using [Dynamic] allocation, Error message: {0} ", e.Message);
                    }
                }

                // This is null when both attempts failed. The method then returns null, and
                // m_lastErrorString holds the message of the last exception, if there was one.
                if (publicIp != null)
                {
                    AzureLogger.Debug(strFunction, "Public IP with Name [{0}] created successfully", strResourceName);

                    // DNS is applied in a second CreateOrUpdate on the resource that was already
                    // created, so a failed DNS update still returns the created IP. An empty
                    // DomainNameLabel skips the update.
                    if (dnsSettings != null && (string.IsNullOrEmpty(dnsSettings.DomainNameLabel) == false))
                    {
                        publicIp.DnsSettings = dnsSettings;
                        AzureLogger.Debug(strFunction, "Attepmting update of Public IP [{0}] with DNS settings of source VM", strResourceName);
                        PublicIPAddress publicIpWithDns = null;
                        publicIpWithDns = await GetNetworkClient().PublicIPAddresses.CreateOrUpdateAsync(resourceGroup, strResourceName, publicIp);
                        // Unlike the creation checks, a null provisioning state counts as failure
                        // here. On failure the IP from the creation step is returned.
                        if (publicIpWithDns != null && publicIpWithDns.ProvisioningState != null && publicIpWithDns.ProvisioningState != "Failed")
                        {
                            AzureLogger.Debug(strFunction, "Successfully Updated Public IP [{0}] with DNS settings of source VM", strResourceName);
                            publicIp = publicIpWithDns;
                        }
                        else
                        {
                            AzureLogger.Debug(strFunction, "Failed to update Public IP [{0}] with DNS settings of source VM", strResourceName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(strFunction, "Error: {0}", e.Message);
            }
            return publicIp;
        }

        /// <summary>
        /// Deletes the named public IP and returns true when Delete does not throw. Failures are
        /// logged but not stored in m_lastErrorString. CreateNetworkInterface calls this to remove
        /// an IP it created when a later step throws.
        /// </summary>
        private bool RemovePublicIPAddress(string resourceGroup, string publicIPName)
        {
            try
            {
                GetNetworkClient().PublicIPAddresses.Delete(resourceGroup, publicIPName);
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to remove public ip address [{0}], {1}", publicIPName, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the lookup throws, for example because the subnet does not exist, and
        /// logs the reason. Callers treat null as not found.
        /// </summary>
        private Subnet GetSubnet(string resourceGroup, string networkName, string subnetName)
        {
            Subnet subnet = null;
            try
            {
                subnet = GetNetworkClient().Subnets.Get(resourceGroup, networkName, subnetName);
            }
            catch (Exception e)
            {
                AzureLogger.error("Subnet [{0}] is not found in virtual network, {1}", subnetName, e.Message);
            }
            return subnet;
        }
        /// <summary>
        /// Follows the same null-on-exception rule as GetSubnet. CreateVirtualNetwork uses a
        /// non-null result to refuse a duplicate name.
        /// </summary>
        private VirtualNetwork GetVirtualNetwork(string resourceGroup, string networkName)
        {
            VirtualNetwork network = null;
            try
            {
                network = GetNetworkClient().VirtualNetworks.Get(resourceGroup, networkName);
            }
            catch (Exception e)
            {
                AzureLogger.error("Virtual network [{0}] is not found in resource group [{1}], {2}", networkName, resourceGroup, e.Message);
            }
            return network;
        }

        /// <summary>
        /// Creates the virtual network, then each subnet in network.subnets in list order, and
        /// writes each new subnet's ID back into its SSubnetInfoLib. It returns false at the first
        /// failure, leaving the network and any subnets already created in place.
        /// </summary>
        public bool CreateVirtualNetwork(ref SNetworkInfoLib network)
        {
            VirtualNetwork virtualNetwork = null;

            // A lookup error of any kind counts as "does not exist", because GetVirtualNetwork
            // returns null on every exception.
            virtualNetwork = GetVirtualNetwork(network.resourceGroup, network.strNetworkName);
            if (virtualNetwork != null)
            {
                m_lastErrorString = m_lastErrorString = string.Format("Another Virtual network with the same name [{0}] exists in resource group [{1}]", network.strNetworkName, network.resourceGroup);
                AzureLogger.error("Failed to CreateVirtualNetwork. Error: [{0}]", m_lastErrorString);
                return false;
            }

            virtualNetwork = new VirtualNetwork(name: network.strNetworkName);

            virtualNetwork.Location = network.location;
            virtualNetwork.AddressSpace = new AddressSpace();

            foreach (var subnetInfo in network.subnets)
            {
                virtualNetwork.AddressSpace.AddressPrefixes.Add(subnetInfo.addressSpace);
            }

            try
            {
                virtualNetwork = GetNetworkClient().VirtualNetworks.CreateOrUpdate(network.resourceGroup, network.strNetworkName, virtualNetwork);
                // Only the exact state "Succeeded" counts. Any other state, including null, ends
                // with false.
                if (virtualNetwork != null && virtualNetwork.ProvisioningState == "Succeeded")
                {
                    AzureLogger.debug("Virtual network [{0}] created successfully", network.strNetworkName);
                    // Subnets are created one at a time, each waiting for its CreateOrUpdate to
                    // return before the next starts.
                    foreach (var subnetInfo in network.subnets)
                    {
                        Subnet subnet = new Subnet();
                        subnet.AddressPrefix = subnetInfo.addressSpace;
                        subnet.Name = subnetInfo.strName;

                        subnet = GetNetworkClient().Subnets.CreateOrUpdate(network.resourceGroup, network.strNetworkName, subnetInfo.strName, subnet);
                        if (subnet != null && subnet.ProvisioningState == "Succeeded")
                        {
                            AzureLogger.debug("Subnet [{0}] created successfully", subnetInfo.strName);
                            // The subnet is read again after creation and its Id is stored in
                            // subnetInfo. Because these entries are objects shared with the
                            // caller's network.subnets, the caller sees the IDs once this returns
                            // true.
                            subnet = GetNetworkClient().Subnets.Get(network.resourceGroup, network.strNetworkName, subnetInfo.strName);
                            subnetInfo.id = subnet.Id;
                        }
                        else
                        {
                            m_lastErrorString = string.Format("Failed to create Subnet [{0}] in Virtual network [{1}]", subnetInfo.strName, network.strNetworkName);
                            AzureLogger.error(m_lastErrorString);
                            return false;
                        }
                    }
                }
                else
                {
                    m_lastErrorString = string.Format("Failed to create Virtual network [{0}]", network.strNetworkName);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to create Virtual network [{0}].Error: [{1}]", network.strNetworkName, e.Message);
                m_lastErrorString = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the network named by network's resource group and name. True only means Delete
        /// returned without throwing.
        /// </summary>
        public bool DeleteVirtualNetwork(ref SNetworkInfoLib network)
        {
            try
            {
                GetNetworkClient().VirtualNetworks.Delete(network.resourceGroup, network.strNetworkName);
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to delete Virtual network [{0}].Error: [{1}]", network.strNetworkName, e.Message);
                m_lastErrorString = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks a virtual network and subnet in the location that fit nic. When nic.subnet holds a
        /// subnet ID, that exact subnet in its resource group is chosen. Otherwise it takes the
        /// first subnet of the first network that passes the optional network-name filter. Returns
        /// true only when both outputs are set.
        /// </summary>
        private bool GetSubnetInfoInNetwork(string location, SNetworkCardInfoLib nic, out SNetworkInfoLib networkInfo, out SSubnetInfoLib subnetInfo)
        {
            networkInfo = null;
            subnetInfo = null;
            try
            {
                // Gateway subnets are already dropped by GetNetworkInfoList, so they are never
                // chosen here.
                List<SNetworkInfoLib> networks = GetNetworkInfoList(location, 0, 0);

                if (networks.Count == 0)
                {
                    m_lastErrorString = "Virtual network is not available in selected resource group's location.";
                    AzureLogger.error("Virtual network is not available in selected resource group's location. Please configure atleast one virtual network in location");
                    return false;
                }

                // Get resource group for subnet id
                string strResourceGroup = "";
                if (!string.IsNullOrEmpty(nic.subnet))
                {
                    // The group is parsed from the subnet ID and keeps only networks in that
                    // group. Both this filter and the network-name filter compare lowercased
                    // strings, so "RG1" matches "rg1". Without a subnet ID, networks from every
                    // group in the location qualify, and networks with no subnets are always
                    // skipped.
                    strResourceGroup = AzureResourceManagement.GetResourceGroupFromID(nic.subnet);
                }

                // get vnet in this resource group
                foreach (var vNet in networks.Where(vNet => (string.IsNullOrEmpty(strResourceGroup) || string.Equals(strResourceGroup.ToLower(), vNet.resourceGroup.ToLower())) 
                && (string.IsNullOrEmpty(nic.networkName) || string.Equals(nic.networkName.ToLower(), vNet.strNetworkName.ToLower()))))
                {
                    // check if it has any subnets
                    if (vNet.subnets != null && vNet.subnets.Count != 0)
                    {
                        //if the subnet Id is not available then return with any subnet name available for current network
                        if (string.IsNullOrEmpty(nic.subnet))
                        {
                            // This is the first subnet, in listing order, of the first qualifying
                            // network.
                            networkInfo = vNet;
                            subnetInfo = vNet.subnets[0];
                        }
                        else
                        {
                            // iterate through all subnets and compare with reference subnet
                            foreach (var subnet in vNet.subnets)
                            {
                                // IDs are compared after lowercasing, so letter-case differences
                                // between the stored ID and the listed ID do not matter.
                                if (string.Equals(subnet.id.ToLower(), nic.subnet.ToLower()))
                                {
                                    networkInfo = vNet;
                                    subnetInfo = subnet;
                                    break;
                                }
                            }

                        }
                        // A network that does not contain the ID leaves subnetInfo null, and the
                        // search moves on to the next qualifying network.
                        if (subnetInfo != null)
                        {
                            return true; // subnet an virtual network found
                        }
                    }
                }
                // Only a missing explicit subnet records an error message. When no subnet ID was
                // given and no qualifying network has subnets, the method falls through to the
                // final false without a new message.
                if (subnetInfo == null && !string.IsNullOrEmpty(nic.subnet))
                {
                    m_lastErrorString = string.Format("Subnet [{0}] is not available in resource group [{1}]", nic.subnet, strResourceGroup);
                    AzureLogger.error("Failed to get virtual network and subnet info: {0}", m_lastErrorString);
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception returns false without updating m_lastErrorString.
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Creates a NIC in resourceGroup on a subnet chosen from the location, attaches a security
        /// group, and for a primary NIC reuses or creates a public IP. Returns null when no network
        /// or subnet is found or the NIC cannot be provisioned. Once the NIC exists, failures in
        /// the security group and public IP steps are soft, and the reference built from the
        /// created NIC is kept.
        /// </summary>
        public NetworkInterfaceReference CreateNetworkInterface(string resourceGroup, string location, SNetworkCardInfoLib nic, string strSelectedNsgID, bool bCreatePublicIP, List<string> listAvailabilityZones, bool bEnableAcceleratedNetworking = false)
        {
            string strFunction = "CreateNetworkInterface";
            NetworkInterfaceReference networkInterfaceRef = null;
            SNetworkInfoLib networkInfo = null;
            SSubnetInfoLib subnetInfo = null;

            AzureLogger.Debug(strFunction, "Checking subnets in Location [{0}] ...", location);
            // There are two attempts. The first honours nic's subnet and network name. The second
            // passes a fresh SNetworkCardInfoLib so that nic's filters no longer apply and any
            // network in the location with a subnet can be used.
            if (!GetSubnetInfoInNetwork(location, nic, out networkInfo, out subnetInfo))
            {
                AzureLogger.debug("Falling back to the first available network in the destination location.");
                if (!GetSubnetInfoInNetwork(location, new SNetworkCardInfoLib(), out networkInfo, out subnetInfo))
                {
                    AzureLogger.error("Failed to get any network in the location [{0}].", location);
                    return null;
                }
            }

            // Check if another interface with same name exists, rename it if found
            string interfaceName = nic.interfaceName;
            int index = 1;

            // Appends _1, _2 and so on until the name is free; with "nic0" and "nic0_1" already
            // present, the new NIC is named "nic0_2". Each candidate is built from the original
            // name, not from the previous candidate.
            while (GetNetworkInterfaceForName(resourceGroup, interfaceName) != null)
            {
                interfaceName = string.Format("{0}_{1}", nic.interfaceName, index);
                index++;
            }

            // The subnet is fetched as an SDK Subnet object because the IP configuration below
            // embeds the object, not just its name.
            Subnet subnet = GetSubnet(networkInfo.resourceGroup, networkInfo.strNetworkName, subnetInfo.strName);
            if (subnet == null)
            {
                m_lastErrorString = string.Format("Subnet is not available in virtual network [{0}]", networkInfo.strNetworkName);
                AzureLogger.error(m_lastErrorString);
                return null;
            }

            PublicIPAddress publicIp = null;

            try
            {
                // The configuration name comes from the final interface name, for example
                // "nic0_2ipconfig". The private allocation method and address come from nic
                // unchanged.
                NetworkInterfaceIPConfiguration IpConfiguration = new NetworkInterfaceIPConfiguration
                {
                    Name = interfaceName + "ipconfig",
                    Subnet = subnet,
                    PrivateIPAllocationMethod = nic.privateIPAllocType,
                    PrivateIPAddress = nic.privateIPAddress
                };
                NetworkInterface networkInterface = new NetworkInterface
                {
                    Location = networkInfo.location,
                    IpConfigurations = new List<NetworkInterfaceIPConfiguration>() { IpConfiguration },
                    Primary = nic.isPrimary

                };
                if(bEnableAcceleratedNetworking)
                {
                    networkInterface.EnableAcceleratedNetworking = true;
                }

                // try to create network interface with specified IP allocation settings
                AzureLogger.Debug(strFunction, "Trying to create NIC [{0}] in Resource group [{1}] with Private IP Allocation type [{2}]", interfaceName, resourceGroup, nic.privateIPAllocType);
                // The first provisioning passes null as the public IP, so the NIC starts without
                // one. provisionNetworkInterface returns null instead of throwing.
                NetworkInterface nicObject = provisionNetworkInterface(resourceGroup, interfaceName, networkInterface, null);
                if (nicObject != null && nicObject.ProvisioningState != null && nicObject.ProvisioningState == "Succeeded")
                {
                    // get nic info
                    SNetworkCardInfoLib nicInfo = GetNetworkInterfaceForName(resourceGroup, nicObject.Name);
                    networkInterfaceRef = new NetworkInterfaceReference();
                    networkInterfaceRef.Id = nicInfo.id;
                    networkInterfaceRef.Primary = nicObject.Primary;
                }
                else if (nic.privateIPAllocType.ToLower() == "static")
                {
                    // // Network interface creation with Static (allocation method) fails for the 1st time and thats why we need to create dynamic private IPs with Static allocation for now for creating VMs
                    AzureLogger.Debug(strFunction, "Trying to create NIC [{0}] in Resource group [{1}] with Private IP Allocation type [Dynamic]", interfaceName, resourceGroup);
                    // When the attempt with Static failed, the same definition is sent again with
                    // Dynamic. Only the method changes; the requested PrivateIPAddress stays in
                    // the configuration.
                    networkInterface.IpConfigurations[0].PrivateIPAllocationMethod = "Dynamic";
                    nicObject = provisionNetworkInterface(resourceGroup, interfaceName, networkInterface, null);
                    if (nicObject != null && nicObject.ProvisioningState != null && nicObject.ProvisioningState == "Succeeded")
                    {
                        // get nic info
                        SNetworkCardInfoLib nicInfo = GetNetworkInterfaceForName(resourceGroup, nicObject.Name);
                        networkInterfaceRef = new NetworkInterfaceReference();
                        networkInterfaceRef.Id = nicInfo.id;
                        networkInterfaceRef.Primary = nicObject.Primary;
                    }
                    else
                    {
                        m_lastErrorString = string.Format("Failed to create NIC with name [{0}] in Resource group [{1}]", interfaceName, resourceGroup);
                        AzureLogger.error(m_lastErrorString);
                        return null;
                    }
                }
                else
                {
                    m_lastErrorString = string.Format("Failed to create NIC with name [{0}] in Resource group [{1}]", interfaceName, resourceGroup);
                    AzureLogger.error(m_lastErrorString);
                    return null;
                }
                // The NIC now exists and networkInterfaceRef is set, so later soft failures return
                // this reference instead of null.
                AzureLogger.Debug(strFunction, "Created NIC with name [{0}] in Resource Group [{1}]", nicObject.Name, resourceGroup);

                // Holds the ID of the security group to attach; empty means none is attached.
                string strAttachNsgSucceeded = "";
                // Set security group for network interface
                if (!string.IsNullOrEmpty(strSelectedNsgID))
                {
                    // user selected network security group in UI
                    strAttachNsgSucceeded = strSelectedNsgID;
                }
                else
                {
                    // Without a UI choice, nic.securityGroup is resolved. It is used only when
                    // that group lies in the same location as the chosen network.
                    NetworkSecurityGroup nsg = GetNetworkSecurityGroup(nic.securityGroup, networkInfo.location);
                    if (nsg != null)
                    {
                        strAttachNsgSucceeded = nsg.Id;
                    }
                }

                if (!string.IsNullOrEmpty(strAttachNsgSucceeded))
                {
                    AzureLogger.Debug(strFunction, "Adding Security Group [{0}] to NIC [{1}]", strAttachNsgSucceeded, nicObject.Name);
                    // Only the Id is filled in. The update goes through provisionNetworkInterface
                    // with null, so the first IP configuration still has no public IP at this
                    // stage.
                    nicObject.NetworkSecurityGroup = new NetworkSecurityGroup { Id = strAttachNsgSucceeded };
                    NetworkInterface nicObjectUpdated = null;
                    nicObjectUpdated = provisionNetworkInterface(resourceGroup, interfaceName, nicObject, null);
                    if (nicObjectUpdated != null && nicObjectUpdated.ProvisioningState != null && nicObjectUpdated.ProvisioningState == "Succeeded")
                    {
                        nicObject = nicObjectUpdated;
                        SNetworkCardInfoLib nicInfo = GetNetworkInterfaceForName(resourceGroup, nicObject.Name);
                        networkInterfaceRef = new NetworkInterfaceReference();
                        networkInterfaceRef.Id = nicInfo.id;
                        // Primary is taken from nic here, whereas the first reference took it from
                        // nicObject.
                        networkInterfaceRef.Primary = nic.isPrimary;
                    }
                    else
                    {
                        // already added network interface, this might fail once if you try it with Static allocation method. Ignoring and going ahead
                        AzureLogger.debug("Failed to attach Security Group [{0}] to NIC [{1}]. Treating this as soft failure and proceeding...", strAttachNsgSucceeded, nicObject.Name);
                        // This failure keeps the reference from the plain NIC and only records the
                        // message, so a caller can get a non-null result together with a non-empty
                        // error string.
                        m_lastErrorString = string.Format("Failed to attach Security Group [{0}] to NIC [{1}]", strAttachNsgSucceeded, nicObject.Name);
                    }
                }

                bool bIsPublicIPCreationNeeded = bCreatePublicIP;
                CVVSWrapperLibManaged.TalleVik oTalleVik = new CVVSWrapperLibManaged.TalleVik();
                int nSkipPublicIPValue = 0;
                // nSkipPublicIPValue starts at 0. If this call stores a positive value, public IP
                // handling is skipped regardless of bCreatePublicIP.
                oTalleVik.getRegistryValue("nSkipPublicIPconfig", ref nSkipPublicIPValue, int.MinValue, int.MaxValue);
                if (nSkipPublicIPValue > 0)
                {
                    bIsPublicIPCreationNeeded = false;
                }
                if (!bIsPublicIPCreationNeeded)
                {
                    // Its not a mistake to bring out public ip creation here again. Network interface is created even if public ip creation is not specified.
                    AzureLogger.Debug(strFunction, "Skipping public IP creation for NIC [{0}] as it is disabled via user option or the Registy key [nSkipPublicIPconfig]", nicObject.Name);
                }
                else if (!nic.isPrimary)
                {
                    // Secondary NICs never receive a public IP, so through this method only a
                    // primary NIC carries one.
                    AzureLogger.Debug(strFunction, "Skipping public IP creation for NIC [{0}] as it is NOT the primary interface", nicObject.Name);
                }
                // There should only be one public IP added to the virtual machine, We should add it to the 1st interface if there are multiple interface

                else // if this is primary NIC, create public IP and associate with it
                {
                    // Create public ip
                    AzureLogger.Debug(strFunction, "Creating public IP for NIC [{0}]...", nicObject.Name);
                    bool bReusedPublicIPSucceeded = true;
                    try
                    {
                        // A public IP ID already known from nic is tried first by pointing the
                        // NIC's first IP configuration at it.
                        if (!string.IsNullOrEmpty(nic.publicIPAddressId))
                        {
                            AzureLogger.Debug(strFunction, "Trying reuse of existing public IP resource [{0}]", nic.publicIPAddressId);
                            NetworkInterface nicObjectUpdated = null;
                            nicObjectUpdated = provisionNetworkInterface(resourceGroup, interfaceName, nicObject, new PublicIPAddress { Id = nic.publicIPAddressId });
                            // Only a null result counts as a failed reuse here. The provisioning
                            // state is checked at the end of the method.
                            if (nicObjectUpdated == null)
                            {
                                // Failed to reuse existing public IP
                                bReusedPublicIPSucceeded = false;
                            }
                            else
                            {
                                nicObject = nicObjectUpdated;
                            }
                        }
                        else
                        {
                            bReusedPublicIPSucceeded = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AzureLogger.Error(strFunction,"Failed to create virtual network interface. Error: " + ex.Message);
                        AzureLogger.Debug(strFunction, "Retrying by trying to retain DNS settings if any...");
                        bReusedPublicIPSucceeded = false;
                    }

                    if (!bReusedPublicIPSucceeded)
                    {
                        AzureLogger.Debug(strFunction ,"Unable to reuse existing public IP. Attempting to create a new one...");
                        // A new IP is named from the final interface name, for example
                        // "nic0_2_publicip". It carries nic's DNS label and FQDN, which
                        // CreatePublicIPAddress applies only when the label is not empty.
                        string publicIPResource = interfaceName + "_publicip";
                        AzureLogger.Debug(strFunction ,"Public IP Resource to be created is [{0}]", publicIPResource);
                        PublicIPAddressDnsSettings publicIPDnsSettings = new PublicIPAddressDnsSettings() { DomainNameLabel = nic.domainNameLabel, Fqdn = nic.fqdn };
                        // Blocks on the async creation. CreatePublicIPAddress handles its own
                        // exceptions and signals failure with null.
                        publicIp = CreatePublicIPAddress(resourceGroup, publicIPResource, networkInfo.location, publicIPDnsSettings, nic.publicIpAllocationType, listAvailabilityZones).Result;
                        if (publicIp != null)
                        {
                            AzureLogger.Debug(strFunction ,"Successfully created a new public IP resource. Updating network interface [{0}] with this public IP resource...", nicObject.Name);
                            NetworkInterface nicObjectUpdated = null;
                            nicObjectUpdated = provisionNetworkInterface(resourceGroup, interfaceName, nicObject, publicIp);
                            // If attaching fails, nicObject stays as it was and the new public IP
                            // exists without being attached to the NIC.
                            if (nicObjectUpdated != null)
                            {
                                nicObject = nicObjectUpdated;
                            }
                        }
                        else
                        {
                            AzureLogger.Debug(strFunction, "Failed to create and associate public IP [{0}] with NIC [{1}]. Treating this as a soft failure and proceeding...", publicIPResource, nicObject.Name);
                            // Returns the reference built when the NIC was created, which has no
                            // public IP.
                            return networkInterfaceRef;
                        }
                    }
                }

                // The final reference is rebuilt from a fresh lookup so that it reflects the NIC
                // after every update above.
                if (nicObject != null && nicObject.ProvisioningState == "Succeeded")
                {
                    // get nic info
                    SNetworkCardInfoLib nicInfo = GetNetworkInterfaceForName(resourceGroup, nicObject.Name);
                    networkInterfaceRef = new NetworkInterfaceReference();
                    networkInterfaceRef.Id = nicInfo.id;
                    networkInterfaceRef.Primary = nic.isPrimary;
                }
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message when one exception wraps another, so the
                // underlying error is logged and stored.
                string strErrorMessage = (e.InnerException ?? e).Message;
                AzureLogger.Error(strFunction, "Failed to create virtual network interface: " + strErrorMessage);
                m_lastErrorString = strErrorMessage;
                // publicIp is non-null only when this call created it, so an existing IP reused by
                // ID is never deleted here.
                if (publicIp != null)
                {
                    RemovePublicIPAddress(resourceGroup, publicIp.Name);
                }
            }
            return networkInterfaceRef;
        }

        /// <summary>
        /// Sends a CreateOrUpdate for the NIC and returns the service's copy, or null on exception;
        /// a non-null result may still be in a state other than "Succeeded". Every call overwrites
        /// the public IP of the first IP configuration with publicIp, so passing null removes any
        /// public IP from that configuration. The NIC must have at least one IP configuration.
        /// </summary>
        NetworkInterface provisionNetworkInterface(string resourceGroup, string networkInterfaceName, NetworkInterface networkInterface, PublicIPAddress publicIp)
        {
            string strFunction = "provisionNetworkInterface";
            networkInterface.IpConfigurations[0].PublicIPAddress = publicIp;
            NetworkInterface nicObject = null;
            try
            {
                nicObject = GetNetworkClient().NetworkInterfaces.CreateOrUpdate(resourceGroup, networkInterfaceName, networkInterface);
                if (nicObject != null && nicObject.ProvisioningState == "Succeeded")
                {
                    // this value be lost, so save this and set after interface is created
                    nicObject.Primary = networkInterface.Primary;
                    AzureLogger.Debug(strFunction, "NIC provisioning succeeded: is Primary [{0}]", nicObject.Primary == null || !nicObject.Primary.Value ? "False" : "True");
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(strFunction, "Exception- {0}", e.Message.ToString());
            }
            return nicObject;
        }

        /// <summary>
        /// Resolves a security group from its resource ID and returns it only if it lies in
        /// location, compared case-insensitively. Returns null for empty input, an ID without group
        /// or name, a lookup error, or a group in another location.
        /// </summary>
        private NetworkSecurityGroup GetNetworkSecurityGroup(string securityGroupId, string location)
        {
            NetworkSecurityGroup networkSecurityGroup = null;
            if (string.IsNullOrEmpty(securityGroupId) || string.IsNullOrEmpty(location))
                return null;

            try
            {
                SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(securityGroupId);
                if (resInfo != null && !string.IsNullOrEmpty(resInfo.resourceGroup) && !string.IsNullOrEmpty(resInfo.resourcename))
                {
                    networkSecurityGroup = GetNetworkClient().NetworkSecurityGroups.Get(resInfo.resourceGroup, resInfo.resourcename);
                    if (networkSecurityGroup != null && string.Compare(networkSecurityGroup.Location, location, true) == 0)
                    {
                        return networkSecurityGroup;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Fetches a NIC by name and flattens it into SNetworkCardInfoLib, or returns null when it
        /// is missing or a lookup throws. With several IP configurations each pass overwrites the
        /// fields, so the private IP, allocation type and subnet come from the last configuration
        /// and the public IP from the last one that has one.
        /// </summary>
        public SNetworkCardInfoLib GetNetworkInterfaceForName(string resourceGroup, string interfaceName)
        {
            SNetworkCardInfoLib nicInfo = new SNetworkCardInfoLib();
            try
            {
                NetworkInterface nicObject = GetNetworkClient().NetworkInterfaces.Get(resourceGroup, interfaceName);
                if (nicObject != null)
                {
                    nicInfo.id = nicObject.Id;
                    nicInfo.interfaceName = interfaceName;

                    if (nicObject.IpConfigurations != null)
                    {
                        foreach (var config in nicObject.IpConfigurations)
                        {
                            if (config.PublicIPAddress != null)
                            {
                                SResourceInfoLib pubIPResource = AzureResourceManagement.parseResourceID(config.PublicIPAddress.Id);
                                // Each public IP costs one extra Get to read the actual address,
                                // since the NIC holds only a reference.
                                nicInfo.publicIPaddress = GetNetworkClient().PublicIPAddresses.Get(pubIPResource.resourceGroup, pubIPResource.resourcename).IpAddress;
                                nicInfo.publicIPAddressId = config.PublicIPAddress.Id;
                            }
                            nicInfo.privateIPAddress = config.PrivateIPAddress;
                            nicInfo.privateIPAllocType = config.PrivateIPAllocationMethod;
                            if (config.Subnet != null)
                            {
                                nicInfo.subnet = config.Subnet.Id;
                            }
                        }
                    }

                    nicInfo.location = nicObject.Location;
                    nicInfo.connectedVM = nicObject.VirtualMachine == null ? null : nicObject.VirtualMachine.Id;
                    // A null Primary is reported as false.
                    nicInfo.isPrimary = nicObject.Primary == null ? false : nicObject.Primary.Value;
                    return nicInfo;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetNetworkInterfaceForName", "Network interface [{0}] is not found in resource group, {1}", interfaceName, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Parses a full NIC resource ID and delegates to GetNetworkInterfaceForName. Returns null
        /// for an empty ID, an ID without a resource name, or any failure.
        /// </summary>
        public SNetworkCardInfoLib GetNetworkInterfaceForId(string nicReferenceId)
        {
            SNetworkCardInfoLib info = null;
            try
            {
                if (string.IsNullOrEmpty(nicReferenceId))
                    return info;

                SResourceInfoLib nicResourceId = AzureResourceManagement.parseResourceID(nicReferenceId);

                // Get full network interface object
                if (!string.IsNullOrEmpty(nicResourceId.resourcename))
                    info = GetNetworkInterfaceForName(nicResourceId.resourceGroup, nicResourceId.resourcename);
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to get network interface details, Error message: {0}", e.Message);
                m_lastErrorString = "Failed to get virtual network details";
            }
            return info;
        }

        /// <summary>
        /// Deletes a NIC and then every public IP referenced by its IP configurations. An empty ID
        /// means nothing to delete and returns true, and any exception returns false.
        /// </summary>
        public bool DeleteNetworkInterface(string nicRefId)
        {
            if (string.IsNullOrEmpty(nicRefId))
                return true;

            try
            {
                SResourceInfoLib nicResourceId = AzureResourceManagement.parseResourceID(nicRefId);
                // The NIC is read before it is deleted so that its public IP references are still
                // available for the loop below. If the NIC deletion throws, no public IP is
                // removed.
                NetworkInterface nicObject = GetNetworkClient().NetworkInterfaces.Get(nicResourceId.resourceGroup, nicResourceId.resourcename);

                // Delete network interface
                GetNetworkClient().NetworkInterfaces.Delete(nicResourceId.resourceGroup, nicResourceId.resourcename);

                // Delete public ips
                foreach (var config in nicObject.IpConfigurations)
                {
                    if (config.PublicIPAddress != null)
                    {
                        SResourceInfoLib pubIPResource = AzureResourceManagement.parseResourceID(config.PublicIPAddress.Id);
                        GetNetworkClient().PublicIPAddresses.Delete(pubIPResource.resourceGroup, pubIPResource.resourcename);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Failed to delete network interface and associated IP address, {0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads NIC IDs from the VM JSON at properties.networkProfile.networkInterfaces[*].id,
        /// fetches each NIC, and serializes the list into a JArray with JToken.FromObject. Returns
        /// null for a null VM or any exception, including a JSON path that is missing.
        /// </summary>
        public JArray GetNetworkConfigurationForVM(ref JObject vmObject)
        {
            JArray networkInterfaceArray = null;
            try
            {
                if (vmObject == null)
                {
                    return null;
                }

                // Select is lazy, so the IDs are read as the foreach runs, inside the try.
                IEnumerable<string> networkInterfaceIds = vmObject["properties"]["networkProfile"]["networkInterfaces"].Select(p => (string)p["id"]);
                List<NetworkInterface> networkInterfaceObjects = new List<NetworkInterface>();
                foreach (string interfaceId in networkInterfaceIds)
                {
                    SResourceInfoLib nicResourceId = AzureResourceManagement.parseResourceID(interfaceId);
                    // IDs that parseResourceID turns into null are skipped rather than ending the
                    // call.
                    if (nicResourceId != null)
                    {
                        NetworkInterface nicObject = GetNetworkClient().NetworkInterfaces.Get(nicResourceId.resourceGroup, nicResourceId.resourcename);
                        if (nicObject != null)
                        {
                            networkInterfaceObjects.Add(nicObject);
                        }
                    }
                }
                networkInterfaceArray = (JArray)JToken.FromObject(networkInterfaceObjects);
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return null;
            }
            return networkInterfaceArray;
        }

        /// <summary>
        /// Fills ipConfig with the public IP details of the VM's primary NIC: the address, the
        /// allocation type and, when present, the DNS label, FQDN and reverse FQDN. Returns true
        /// even when no public IP is found, leaving ipConfig unchanged; returns false only for a
        /// null VM or an exception.
        /// </summary>
        public bool GetPublicIPAddressConfig(ref JObject vmObject, ref Dictionary<string, string> ipConfig)
        {
            try
            {
                if (vmObject == null)
                {
                    return false;
                }

                IEnumerable<string> networkInterfaceIds = vmObject["properties"]["networkProfile"]["networkInterfaces"].Select(p => (string)p["id"]);
                foreach (string interfaceId in networkInterfaceIds)
                {
                    SResourceInfoLib nicResourceId = AzureResourceManagement.parseResourceID(interfaceId);
                    if (nicResourceId == null)
                        continue;

                    NetworkInterface nicObject = GetNetworkClient().NetworkInterfaces.Get(nicResourceId.resourceGroup, nicResourceId.resourcename);
                    if (nicObject == null)
                        continue;

                    // Primary == true is false for a null Primary, so NICs without the flag are
                    // ignored.
                    if (nicObject.Primary == true && nicObject.IpConfigurations != null)
                    {
                        foreach (var config in nicObject.IpConfigurations)
                        {
                            if (config.PublicIPAddress != null)
                            {
                                SResourceInfoLib pubIPResource = AzureResourceManagement.parseResourceID(config.PublicIPAddress.Id);
                                if (!string.IsNullOrEmpty(pubIPResource.resourceGroup) && !string.IsNullOrEmpty(pubIPResource.resourcename))
                                {
                                    PublicIPAddress pubAddr = GetNetworkClient().PublicIPAddresses.Get(pubIPResource.resourceGroup, pubIPResource.resourcename);
                                    // The first configuration whose public IP ID parses with a
                                    // group and a name ends the loop for this NIC, whether or not
                                    // the address could be read.
                                    if (pubAddr == null)
                                        break;

                                    // Existing keys are overwritten, so if several NICs are marked
                                    // primary, the last one processed wins.
                                    ipConfig["Public IP Address"] = pubAddr.IpAddress;
                                    if (pubAddr.DnsSettings != null)
                                    {
                                        ipConfig["Domain Name Label"] = pubAddr.DnsSettings.DomainNameLabel;
                                        ipConfig["FQDN"] = pubAddr.DnsSettings.Fqdn;
                                        ipConfig["Reverse FQDN"] = pubAddr.DnsSettings.ReverseFqdn;
                                    }
                                    ipConfig["Public IP Allocation Type"] = pubAddr.PublicIPAllocationMethod;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists every virtual network in the subscription page by page and keeps those in
        /// location, compared case-insensitively. An empty location returns an empty list without
        /// calling the service.
        /// </summary>
        public async Task<List<VirtualNetwork>> GetAllVirtualNetworks(string location)
        {
            List<VirtualNetwork> vNets = new List<VirtualNetwork>();
            if(!string.IsNullOrEmpty(location))
            {
                var networks = await GetNetworkClient().VirtualNetworks.ListAllAsync();
                // Filtering is applied to each page as it arrives, so only matching networks are
                // kept in memory.
                vNets.AddRange(networks.Where((VirtualNetwork n) => string.Compare(n.Location, location, true) == 0));
                while (networks.NextPageLink != null)
                {
                    networks = await GetNetworkClient().VirtualNetworks.ListAllNextAsync(networks.NextPageLink);
                    vNets.AddRange(networks.Where((VirtualNetwork n) => string.Compare(n.Location, location, true) == 0));
                }
            }
            
            return vNets;
        }

        /// <summary>
        /// Lists the subnets of one network by following NextPageLink until it is null. Returns an
        /// empty list without calling the service when either argument is empty.
        /// </summary>
        public async Task<List<Subnet>> GetAllSubnets(string rg, string vNet)
        {
            List<Subnet> subnets = new List<Subnet>();
            if (!string.IsNullOrEmpty(rg) && !string.IsNullOrEmpty(vNet))
            {
                var snets = await GetNetworkClient().Subnets.ListAsync(rg, vNet);
                subnets.AddRange(snets);
                while (snets.NextPageLink != null)
                {
                    snets = await GetNetworkClient().Subnets.ListNextAsync(snets.NextPageLink);
                    subnets.AddRange(snets);
                }
            }

            return subnets;
        }
    }
}
