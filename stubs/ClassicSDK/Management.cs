/*
 * Stand-in for the classic service-management SDK's ManagementClient (namespaces
 * Microsoft.WindowsAzure.Management and .Models; not served by any registry, and the service
 * behind it is retired): the affinity group, location and role size reads the code makes,
 * answered from the in-process store of ClassicStore.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AzureSDKStubs;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Models;

namespace Microsoft.WindowsAzure.Management
{
    public class ManagementClient
    {
        /// <summary>
        /// The credentials and base URI are ignored in this stub, and every read is answered from
        /// ClassicStore; the real client uses them to authenticate and address its calls to the
        /// service.
        /// </summary>
        public ManagementClient(SubscriptionCloudCredentials credentials, Uri baseUri = null)
        {
        }

        public AffinityGroupOperations AffinityGroups { get; } = new AffinityGroupOperations();

        public LocationOperations Locations { get; } = new LocationOperations();

        public RoleSizeOperations RoleSizes { get; } = new RoleSizeOperations();
    }

    public class AffinityGroupOperations
    {
        public AffinityGroupGetResponse Get(string affinityGroupName)
        {
            return ClassicStore.Instance.Run(s => new AffinityGroupGetResponse { Location = s.LocationOfAffinityGroup(affinityGroupName) });
        }
    }

    public class LocationOperations
    {
        public LocationsListResponse List()
        {
            return ClassicStore.Instance.Run(s => new LocationsListResponse { Locations = ClassicStore.Copy<List<LocationsListResponse.Location>>(s.Locations) });
        }
    }

    public class RoleSizeOperations
    {
        public RoleSizeListResponse List()
        {
            return ClassicStore.Instance.Run(s => new RoleSizeListResponse { RoleSizes = ClassicStore.Copy<List<RoleSizeListResponse.RoleSize>>(s.RoleSizes) });
        }
    }
}

namespace Microsoft.WindowsAzure.Management.Models
{
    public class AffinityGroupGetResponse
    {
        public string Location { get; set; }
    }

    public class LocationsListResponse
    {
        public IList<Location> Locations { get; set; } = new List<Location>();

        public class Location
        {
            public string Name { get; set; }
        }
    }

    /// <summary>The role sizes (VM sizes) the subscription offers; enumerable as its RoleSizes.</summary>
    public class RoleSizeListResponse : IEnumerable<RoleSizeListResponse.RoleSize>
    {
        public IList<RoleSize> RoleSizes { get; set; } = new List<RoleSize>();

        public IEnumerator<RoleSize> GetEnumerator()
        {
            return RoleSizes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class RoleSize
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public int Cores { get; set; }
            public int MemoryInMb { get; set; }
            public int MaxDataDiskCount { get; set; }
        }
    }
}
