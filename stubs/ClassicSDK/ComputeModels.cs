/*
 * Stand-in for the models of the classic service-management compute SDK (namespace
 * Microsoft.WindowsAzure.Management.Compute.Models; not served by any registry, and the service
 * behind it is retired): hosted services, deployments, roles and role instances, configuration
 * sets, endpoints, OS and data disks, OS and VM images, and the parameters and responses of the
 * operations in Compute.cs. Only the members the code reads or sets are here. Property names are
 * the SDK's own, since the code serialises VirtualMachineGetResponse as the classic VM
 * configuration that the configuration parser reads back (RoleSize, OSVirtualHardDisk,
 * DataVirtualHardDisks, ConfigurationSets).
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    /// <summary>
    /// This stub defines only Production; the SDK's enum also has Staging.
    /// </summary>
    public enum DeploymentSlot
    {
        Production
    }

    /// <summary>
    /// This stub defines only these two states; the SDK's enum also has transitional and unknown
    /// states such as Starting and Stopping, so a power state read from this stub is never in
    /// transition.
    /// </summary>
    public enum RoleInstancePowerState
    {
        Started,
        Stopped
    }

    public enum PostShutdownAction
    {
        Stopped,
        StoppedDeallocated
    }

    public static class ConfigurationSetTypes
    {
        public const string WindowsProvisioningConfiguration = "WindowsProvisioningConfiguration";
        public const string LinuxProvisioningConfiguration = "LinuxProvisioningConfiguration";
        public const string NetworkConfiguration = "NetworkConfiguration";
    }

    public class HostedServiceProperties
    {
        public string Location { get; set; }
        public string AffinityGroup { get; set; }
    }

    public class HostedServiceCreateParameters
    {
        public string ServiceName { get; set; }
        public string Label { get; set; }
        public string Location { get; set; }
    }

    public class HostedServiceGetResponse
    {
        public string ServiceName { get; set; }
        public HostedServiceProperties Properties { get; set; }
    }

    public class HostedServiceListResponse
    {
        public IList<HostedService> HostedServices { get; set; } = new List<HostedService>();

        public class HostedService
        {
            public string ServiceName { get; set; }
            public HostedServiceProperties Properties { get; set; }
        }
    }

    public class HostedServiceGetDetailedResponse
    {
        public IList<Deployment> Deployments { get; set; } = new List<Deployment>();

        public class Deployment
        {
            public string Name { get; set; }
            public string PrivateId { get; set; }
            public Uri Uri { get; set; }
            public string VirtualNetworkName { get; set; }
            public IList<Role> Roles { get; set; } = new List<Role>();
            public IList<RoleInstance> RoleInstances { get; set; } = new List<RoleInstance>();
        }
    }

    public class DeploymentGetResponse
    {
        public string Name { get; set; }
        public string PrivateId { get; set; }
        public IList<RoleInstance> RoleInstances { get; set; } = new List<RoleInstance>();
    }

    public class RoleInstance
    {
        public string RoleName { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public RoleInstancePowerState PowerState { get; set; }
        public IList<InstanceEndpoint> InstanceEndpoints { get; set; } = new List<InstanceEndpoint>();
    }

    public class InstanceEndpoint
    {
        public string Name { get; set; }
        public int Port { get; set; }
    }

    /// <summary>A virtual machine of a deployment.</summary>
    public class Role
    {
        public string RoleName { get; set; }
        public string RoleType { get; set; }
        public string RoleSize { get; set; }
        public string Label { get; set; }
        public string OSVersion { get; set; }
        public string AvailabilitySetName { get; set; }
        public bool? ProvisionGuestAgent { get; set; }
        public string VMImageName { get; set; }
        public IList<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();
        public OSVirtualHardDisk OSVirtualHardDisk { get; set; }
        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; } = new List<DataVirtualHardDisk>();
        public IList<ResourceExtensionReference> ResourceExtensionReferences { get; set; } = new List<ResourceExtensionReference>();
    }

    /// <summary>An extension on a role; the code only copies the list from a role to its update.</summary>
    public class ResourceExtensionReference
    {
    }

    public class ConfigurationSet
    {
        public string ConfigurationSetType { get; set; }
        public string HostName { get; set; }
        public string ComputerName { get; set; }
        public string AdminUserName { get; set; }
        public string AdminPassword { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public IList<InputEndpoint> InputEndpoints { get; set; } = new List<InputEndpoint>();
        public IList<string> SubnetNames { get; set; } = new List<string>();
    }

    public class InputEndpoint
    {
        public string Name { get; set; }
        public string Protocol { get; set; }
        public int LocalPort { get; set; }
        public int Port { get; set; }
    }

    public class OSVirtualHardDisk
    {
        public string Name { get; set; }
        public Uri MediaLink { get; set; }
        public string SourceImageName { get; set; }
        public string OperatingSystem { get; set; }
        public string HostCaching { get; set; }
        public int? ResizedSizeInGB { get; set; }
    }

    public class DataVirtualHardDisk
    {
        public string Name { get; set; }
        public Uri MediaLink { get; set; }
        public Uri SourceMediaLink { get; set; }
        public string HostCaching { get; set; }
        public int? LogicalDiskSizeInGB { get; set; }
        public int? LogicalUnitNumber { get; set; }
    }

    public class VirtualMachineCreateDeploymentParameters
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public DeploymentSlot DeploymentSlot { get; set; }
        public string VirtualNetworkName { get; set; }
        public IList<Role> Roles { get; set; } = new List<Role>();
    }

    public class VirtualMachineCreateParameters
    {
        public string RoleName { get; set; }
        public string RoleSize { get; set; }
        public bool? ProvisionGuestAgent { get; set; }
        public string VMImageName { get; set; }
        public IList<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();
        public OSVirtualHardDisk OSVirtualHardDisk { get; set; }
        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; } = new List<DataVirtualHardDisk>();
    }

    public class VirtualMachineUpdateParameters
    {
        public string RoleName { get; set; }
        public string RoleSize { get; set; }
        public string Label { get; set; }
        public string AvailabilitySetName { get; set; }
        public bool? ProvisionGuestAgent { get; set; }
        public IList<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();
        public OSVirtualHardDisk OSVirtualHardDisk { get; set; }
        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; } = new List<DataVirtualHardDisk>();
        public IList<ResourceExtensionReference> ResourceExtensionReferences { get; set; } = new List<ResourceExtensionReference>();
    }

    public class VirtualMachineShutdownParameters
    {
        public PostShutdownAction PostShutdownAction { get; set; }
    }

    /// <summary>A role as read by VirtualMachines.Get; the fields below are those of the saved VM configuration.</summary>
    public class VirtualMachineGetResponse
    {
        public string RoleName { get; set; }
        public string RoleSize { get; set; }
        public IList<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();
        public OSVirtualHardDisk OSVirtualHardDisk { get; set; }
        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; } = new List<DataVirtualHardDisk>();
    }

    public class VirtualMachineDataDiskCreateParameters
    {
        public string Name { get; set; }
        public string HostCaching { get; set; }
        public int LogicalDiskSizeInGB { get; set; }
        public int LogicalUnitNumber { get; set; }
        public Uri MediaLinkUri { get; set; }
        public Uri SourceMediaLinkUri { get; set; }
    }

    public class VirtualMachineDiskCreateParameters
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public Uri MediaLinkUri { get; set; }
        public string OperatingSystemType { get; set; }
    }

    public class VirtualMachineDiskGetResponse
    {
        public int LogicalSizeInGB { get; set; }
    }

    public class VirtualMachineDiskListResponse
    {
        public IList<VirtualMachineDisk> Disks { get; set; } = new List<VirtualMachineDisk>();

        public class VirtualMachineDisk
        {
            public string Name { get; set; }
            public Uri MediaLinkUri { get; set; }
        }
    }

    public class VirtualMachineOSImageGetResponse
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string OperatingSystemType { get; set; }
        public DateTime PublishedDate { get; set; }
    }

    /// <summary>The public OS images; enumerable as its Images.</summary>
    public class VirtualMachineOSImageListResponse : IEnumerable<VirtualMachineOSImageListResponse.VirtualMachineOSImage>
    {
        public IList<VirtualMachineOSImage> Images { get; set; } = new List<VirtualMachineOSImage>();

        public IEnumerator<VirtualMachineOSImage> GetEnumerator()
        {
            return Images.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class VirtualMachineOSImage
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public string OperatingSystemType { get; set; }
            public DateTime PublishedDate { get; set; }
            public double LogicalSizeInGB { get; set; }
            public bool? ShowInGui { get; set; }
        }
    }

    /// <summary>The subscription's own VM images; enumerable as its VMImages.</summary>
    public class VirtualMachineVMImageListResponse : IEnumerable<VirtualMachineVMImageListResponse.VirtualMachineVMImage>
    {
        public IList<VirtualMachineVMImage> VMImages { get; set; } = new List<VirtualMachineVMImage>();

        public IEnumerator<VirtualMachineVMImage> GetEnumerator()
        {
            return VMImages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class VirtualMachineVMImage
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public string Location { get; set; }
            public DateTime? CreatedTime { get; set; }
            public OSDiskConfiguration OSDiskConfiguration { get; set; }
            public IList<DataDiskConfiguration> DataDiskConfigurations { get; set; } = new List<DataDiskConfiguration>();
        }

        /// <summary>MediaLink is the image's OS disk blob, which a VM created from the image uses.</summary>
        public class OSDiskConfiguration
        {
            public string Name { get; set; }
            public string OperatingSystem { get; set; }
            public string OSState { get; set; }
            public int LogicalDiskSizeInGB { get; set; }
            public Uri MediaLink { get; set; }
        }

        public class DataDiskConfiguration
        {
            public string Name { get; set; }
            public int LogicalDiskSizeInGB { get; set; }
            public int? LogicalUnitNumber { get; set; }
        }
    }
}
