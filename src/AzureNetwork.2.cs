/*
 * Wraps the classic network management client to read the subscription's virtual networks into
 * SNetworkInfoLib records, each carrying its subnets. The constructor picks either the client's
 * default address or the connection's endpoint. The AzureManagement object is kept only to find a
 * location from an affinity group. GetVirtualNetworkInfo builds on GetvirtualNetworks: it lists
 * every network again and picks one by name. Both methods log failures rather than throw them.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;

namespace AzureSDKWrapper
{
    class AzureNetwork
    {
        NetworkManagementClient m_networkclient;
        private AzureLoggerSingleton AzureLogger { get { return AzureLoggerSingleton.Instance; } }
        AzureManagement m_management;
        public AzureNetwork(AzureConnection connection, AzureManagement management)
        {
            // An empty endpoint leaves the client on its default service address; otherwise every
            // request goes to the given URI.
            if (String.IsNullOrEmpty(connection.GetEndPoint()))
            {
                m_networkclient = new NetworkManagementClient(connection.GetCredentials());
            }
            else
            {
                m_networkclient = new NetworkManagementClient(
                                            connection.GetCredentials(),
                                            new Uri(connection.GetEndPoint()));
            }

            m_management = management;
        }
        public List<SNetworkInfoLib> GetvirtualNetworks()
        {
            List<SNetworkInfoLib> networkList = new List<SNetworkInfoLib>();
            try
            {
                var result = m_networkclient.Networks.List();
                if (result != null )
                {
                    foreach (var network in result.VirtualNetworkSites)
                    {
                        String Location = network.Location;
                        // A network tied to an affinity group may report no location of its own,
                        // so the location is looked up through the management object; if both are
                        // empty, the location stays as returned.
                        if (String.IsNullOrEmpty(Location) && !String.IsNullOrEmpty(network.AffinityGroup))
                        {
                            Location = m_management.GetLocationForAffinityGroup(network.AffinityGroup);
                        }

                        var newNetwork = new SNetworkInfoLib()
                        {
                            strNetworkName = network.Name,
                            strNetworkUuid = network.Id,
                            location = Location
                        };

                        foreach (var subnet in network.Subnets)
                        {
                            SSubnetInfoLib snetobj = new SSubnetInfoLib()
                            {
                                strLabel = string.Format("{0} ({1})", subnet.Name, subnet.AddressPrefix),
                                strName = subnet.Name,
                                id = subnet.Name
                            };

                            newNetwork.subnets.Add(snetobj);
                        }
                        networkList.Add(newNetwork);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so the caller gets the networks added
                // before it failed, possibly an empty list.
                AzureLogger.debug("Failed to get list of Virtual networks in subscription, {0}", ex.Message);
            }
            
            return networkList;
        }
        /// <summary>
        /// The match is an exact, case-sensitive comparison on the network name, and the first hit
        /// is returned. When nothing matches, an empty SNetworkInfoLib is returned instead of null,
        /// so callers must check its fields to tell the two apart.
        /// </summary>
        public SNetworkInfoLib GetVirtualNetworkInfo(string networkName)
        {
            List<SNetworkInfoLib> networkList = GetvirtualNetworks();
            try
            {
                foreach (var network in networkList)
                {
                    if (network.strNetworkName == networkName)
                    {
                        return network;
                    }
                }
            }
            catch ( Exception ex )
            {
                AzureLogger.debug("Failed to find network [{0}], {1}",networkName, ex.Message);
            }

            AzureLogger.debug("Virtual network [{0}] is not available in Azure", networkName);
            return new SNetworkInfoLib();
        }
    }
}
