/*
 * Lists the subscription's classic virtual networks through a NetworkManagementClient and turns
 * each one into an SNetworkInfoLib with its subnets. A single network is found by running that
 * listing again and matching on the name. The client is built once in the constructor. The
 * AzureManagement object is used only to look up a location when a network has none but names an
 * affinity group. Failures are logged rather than thrown, so callers always get back a list or an
 * object.
 */
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;

namespace AzureSDKWrapper
{
    class AzureNetwork
    {
        AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        NetworkManagementClient m_networkclient;
        AzureManagement m_management;

        /// <summary>
        /// With no endpoint from the connection, the client keeps the SDK's default base address.
        /// Otherwise the endpoint string must parse as an absolute Uri, or the constructor throws.
        /// </summary>
        public AzureNetwork(AzureConnection connection, AzureManagement management)
        {
            if (string.IsNullOrEmpty(connection.GetEndPoint()))
            {
                m_networkclient = new NetworkManagementClient(connection.GetCredentials());
            }
            else
            {
                m_networkclient = new NetworkManagementClient(connection.GetCredentials(), new System.Uri(connection.GetEndPoint()));
            }
            m_management = management;
        }

        /// <summary>
        /// This method is used to get list of virtual networks in the subscription
        /// </summary>
        /// <returns>list of virtual networks </returns>
        public System.Collections.Generic.List<SNetworkInfoLib> GetvirtualNetworks()
        {
            System.Collections.Generic.List<SNetworkInfoLib> vNets = new System.Collections.Generic.List<SNetworkInfoLib>();
            // An exception from the listing or from the affinity group lookup ends the loop. The
            // networks added before it are returned, which may be an empty list.
            try
            {
                NetworkListResponse networkListResponse = m_networkclient.Networks.List();
                if (networkListResponse != null)
                {
                    foreach (NetworkListResponse.VirtualNetworkSite networkSite in networkListResponse.VirtualNetworkSites)
                    {
                        string location = networkSite.Location;
                        // Networks placed by affinity group come back without a location, so the
                        // group's location is looked up instead. If both are empty, location stays
                        // empty.
                        if (string.IsNullOrEmpty(location) && (!string.IsNullOrEmpty(networkSite.AffinityGroup)))
                        {
                            location = m_management.GetLocationForAffinityGroup(networkSite.AffinityGroup);
                        }
                        SNetworkInfoLib network = new SNetworkInfoLib();
                        network.strNetworkName = networkSite.Name;
                        network.strNetworkUuid = networkSite.Id;
                        network.location = location;
                        foreach (NetworkListResponse.Subnet subnet in networkSite.Subnets)
                        {
                            SSubnetInfoLib obj = new SSubnetInfoLib();
                            obj.strLabel = string.Format("{0} ({1})", subnet.Name, subnet.AddressPrefix);
                            obj.strName = subnet.Name;
                            obj.id = subnet.Name;
                            network.subnets.Add(obj);
                        }
                        vNets.Add(network);
                    }
                }
            }
            catch (System.Exception e)
            {
                AzureLogger.debug("Failed to get list of Virtual networks in subscription, {0}", e.Message);
            }
            return vNets;
        }

        /// <summary>
        /// This method used to get virtual network information
        /// </summary>
        /// <param name="networkName"></param>
        /// <returns>return virtual network object if virtual network exists in Azure else it returns an empty network object</returns>
        public SNetworkInfoLib GetVirtualNetworkInfo(string networkName)
        {
            // Every lookup lists all networks again; nothing is kept between calls.
            System.Collections.Generic.List<SNetworkInfoLib> vNets = GetvirtualNetworks();
            try
            {
                foreach (SNetworkInfoLib networkInfo in vNets)
                {
                    // The match is exact and case sensitive, and the first network with that name
                    // wins.
                    if (networkInfo.strNetworkName == networkName)
                    {
                        return networkInfo;
                    }
                }
            }
            catch (System.Exception e)
            {
                AzureLogger.debug("Failed to find network [{0}], {1}", networkName, e.Message);
            }
            AzureLogger.debug("Virtual network [{0}] is not available in Azure", networkName);
            // A default-constructed object is returned instead of null, so callers must inspect
            // its fields to tell a miss from a hit.
            return new SNetworkInfoLib() ;
        }
    }
}
