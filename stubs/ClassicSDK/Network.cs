/*
 * Stand-in for the classic service-management SDK's NetworkManagementClient (namespaces
 * Microsoft.WindowsAzure.Management.Network and .Models; not served by any registry, and the
 * service behind it is retired): the listing of virtual network sites with their subnets,
 * answered from the in-process store of ClassicStore.cs.
 */
using System;
using System.Collections.Generic;
using AzureSDKStubs;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Network.Models;

namespace Microsoft.WindowsAzure.Management.Network
{
    public class NetworkManagementClient
    {
        public NetworkManagementClient(SubscriptionCloudCredentials credentials, Uri baseUri = null)
        {
        }

        public NetworkOperations Networks { get; } = new NetworkOperations();
    }

    public class NetworkOperations
    {
        public NetworkListResponse List()
        {
            return ClassicStore.Instance.Run(s => new NetworkListResponse { VirtualNetworkSites = ClassicStore.Copy<List<NetworkListResponse.VirtualNetworkSite>>(s.VirtualNetworkSites) });
        }
    }
}

namespace Microsoft.WindowsAzure.Management.Network.Models
{
    public class NetworkListResponse
    {
        public IList<VirtualNetworkSite> VirtualNetworkSites { get; set; } = new List<VirtualNetworkSite>();

        public class VirtualNetworkSite
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string Location { get; set; }
            public string AffinityGroup { get; set; }
            public IList<Subnet> Subnets { get; set; } = new List<Subnet>();
        }

        public class Subnet
        {
            public string Name { get; set; }
            public string AddressPrefix { get; set; }
        }
    }
}
