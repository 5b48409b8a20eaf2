/*
 * Stand-in for the classic (service-management) cloud service behind the
 * Microsoft.WindowsAzure.Management.* clients in this folder; that service is retired and no
 * registry serves its SDK. One in-process store holds the subscription's locations, affinity
 * groups, role sizes, hosted services with their deployments (roles and role instances), disks,
 * OS and VM images, virtual network sites and storage accounts with their keys. It is filled, the
 * first time any client uses it, from the JSON file named by the environment variable
 * AZURE_CLASSIC_STANDIN_SEED (an empty store when the variable is unset); see seed.example.json.
 * Every operation completes before it returns: it records a request id, which GetOperationStatus
 * then reports as Succeeded. A missing item raises Hyak.Common.CloudException with the error code
 * ResourceNotFound, a role whose name the hosted service already holds ConflictError. Readers get
 * copies, so changing a returned object does not change the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hyak.Common;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Models;
using Microsoft.WindowsAzure.Management.Network.Models;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Newtonsoft.Json;

namespace AzureSDKStubs
{
    internal class ClassicStore
    {
        public const string SeedVariable = "AZURE_CLASSIC_STANDIN_SEED";

        static readonly Lazy<ClassicStore> s_instance = new Lazy<ClassicStore>(Load);

        public static ClassicStore Instance => s_instance.Value;

        static ClassicStore Load()
        {
            string path = Environment.GetEnvironmentVariable(SeedVariable);
            if (string.IsNullOrEmpty(path))
            {
                return new ClassicStore();
            }
            return JsonConvert.DeserializeObject<ClassicStore>(File.ReadAllText(path)) ?? new ClassicStore();
        }

        // Seeded contents.
        public List<LocationsListResponse.Location> Locations { get; set; } = new List<LocationsListResponse.Location>();
        public List<AffinityGroupRecord> AffinityGroups { get; set; } = new List<AffinityGroupRecord>();
        public List<RoleSizeListResponse.RoleSize> RoleSizes { get; set; } = new List<RoleSizeListResponse.RoleSize>();
        public List<HostedServiceRecord> HostedServices { get; set; } = new List<HostedServiceRecord>();
        public List<DiskRecord> Disks { get; set; } = new List<DiskRecord>();
        public List<VirtualMachineOSImageListResponse.VirtualMachineOSImage> OSImages { get; set; } = new List<VirtualMachineOSImageListResponse.VirtualMachineOSImage>();
        public List<VirtualMachineVMImageListResponse.VirtualMachineVMImage> VMImages { get; set; } = new List<VirtualMachineVMImageListResponse.VirtualMachineVMImage>();
        public List<NetworkListResponse.VirtualNetworkSite> VirtualNetworkSites { get; set; } = new List<NetworkListResponse.VirtualNetworkSite>();
        public List<StorageAccountRecord> StorageAccounts { get; set; } = new List<StorageAccountRecord>();

        readonly HashSet<string> m_requestIds = new HashSet<string>();

        public class AffinityGroupRecord
        {
            public string Name { get; set; }
            public string Location { get; set; }
        }

        public class HostedServiceRecord
        {
            public string ServiceName { get; set; }
            public string Label { get; set; }
            public HostedServiceProperties Properties { get; set; } = new HostedServiceProperties();
            public List<DeploymentRecord> Deployments { get; set; } = new List<DeploymentRecord>();
        }

        public class DeploymentRecord
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public DeploymentSlot DeploymentSlot { get; set; }
            public string PrivateId { get; set; }
            public Uri Uri { get; set; }
            public string VirtualNetworkName { get; set; }
            public List<Role> Roles { get; set; } = new List<Role>();
            public List<RoleInstance> RoleInstances { get; set; } = new List<RoleInstance>();
        }

        public class DiskRecord
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public Uri MediaLinkUri { get; set; }
            public int LogicalSizeInGB { get; set; }
            public string OperatingSystemType { get; set; }
        }

        public class StorageAccountRecord : StorageAccount
        {
            public string PrimaryKey { get; set; }
            public string SecondaryKey { get; set; }
        }

        /// <summary>Runs one operation under the store's lock.</summary>
        public T Run<T>(Func<ClassicStore, T> operation)
        {
            lock (this)
            {
                return operation(this);
            }
        }

        /// <summary>A copy of value read as type T: fields of the same name carry over, others drop.</summary>
        public static T Copy<T>(object value)
        {
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        public static CloudException NotFound(string what, string name)
        {
            string message = string.Format("The {0} '{1}' does not exist.", what, name);
            return new CloudException("ResourceNotFound: " + message) { Error = new CloudError { Code = "ResourceNotFound", Message = message } };
        }

        /// <summary>Records a completed operation and returns its response.</summary>
        public T Completed<T>() where T : Microsoft.Azure.AzureOperationResponse, new()
        {
            string requestId = Guid.NewGuid().ToString("N");
            m_requestIds.Add(requestId);
            return new T { RequestId = requestId };
        }

        public Microsoft.Azure.OperationStatusResponse GetOperationStatus(string requestId)
        {
            if (!m_requestIds.Contains(requestId))
            {
                throw NotFound("operation", requestId);
            }
            return new Microsoft.Azure.OperationStatusResponse { RequestId = requestId, Status = Microsoft.Azure.OperationStatus.Succeeded };
        }

        public string LocationOfAffinityGroup(string name)
        {
            AffinityGroupRecord group = AffinityGroups.FirstOrDefault(g => g.Name == name);
            if (group == null)
            {
                throw NotFound("affinity group", name);
            }
            return group.Location;
        }

        public HostedServiceRecord HostedService(string serviceName)
        {
            HostedServiceRecord service = HostedServices.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                throw NotFound("hosted service", serviceName);
            }
            return service;
        }

        public DeploymentRecord Deployment(string serviceName, string deploymentName)
        {
            DeploymentRecord deployment = HostedService(serviceName).Deployments.FirstOrDefault(d => d.Name == deploymentName);
            if (deployment == null)
            {
                throw NotFound("deployment", deploymentName);
            }
            return deployment;
        }

        public Role Role(DeploymentRecord deployment, string roleName)
        {
            Role role = deployment.Roles.FirstOrDefault(r => string.Equals(r.RoleName, roleName, StringComparison.OrdinalIgnoreCase));
            if (role == null)
            {
                throw NotFound("role", roleName);
            }
            return role;
        }

        public DiskRecord Disk(string diskName)
        {
            DiskRecord disk = Disks.FirstOrDefault(d => d.Name == diskName);
            if (disk == null)
            {
                throw NotFound("disk", diskName);
            }
            return disk;
        }

        public StorageAccountRecord StorageAccount(string accountName)
        {
            StorageAccountRecord account = StorageAccounts.FirstOrDefault(a => a.Name == accountName);
            if (account == null)
            {
                throw NotFound("storage account", accountName);
            }
            return account;
        }

        /// <summary>
        /// Adds a role to a deployment, as creating a VM does: the OS disk comes from a registered
        /// disk (by name), from an OS image (a new disk at the given media link) or from a VM
        /// image; the new role instance is started and exposes the role's input endpoints.
        /// </summary>
        public void AddRole(string serviceName, DeploymentRecord deployment, Role role)
        {
            if (HostedService(serviceName).Deployments.Append(deployment).Any(d => d.Roles.Any(r => string.Equals(r.RoleName, role.RoleName, StringComparison.OrdinalIgnoreCase))))
            {
                string message = string.Format("A virtual machine with the name '{0}' already exists in the deployment.", role.RoleName);
                throw new CloudException("ConflictError: " + message) { Error = new CloudError { Code = "ConflictError", Message = message } };
            }
            OSVirtualHardDisk osDisk = role.OSVirtualHardDisk ?? new OSVirtualHardDisk();
            string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            if (!string.IsNullOrEmpty(role.VMImageName))
            {
                VirtualMachineVMImageListResponse.OSDiskConfiguration config = VMImages.FirstOrDefault(i => i.Name == role.VMImageName)?.OSDiskConfiguration;
                if (config == null)
                {
                    throw NotFound("VM image", role.VMImageName);
                }
                osDisk.Name = string.Format("{0}-{1}-0-{2}", serviceName, role.RoleName, stamp);
                osDisk.MediaLink = config.MediaLink;
                osDisk.OperatingSystem = config.OperatingSystem;
                Disks.Add(new DiskRecord { Name = osDisk.Name, Label = osDisk.Name, MediaLinkUri = osDisk.MediaLink, LogicalSizeInGB = config.LogicalDiskSizeInGB, OperatingSystemType = config.OperatingSystem });
            }
            else if (!string.IsNullOrEmpty(osDisk.SourceImageName))
            {
                VirtualMachineOSImageListResponse.VirtualMachineOSImage image = OSImages.FirstOrDefault(i => i.Name == osDisk.SourceImageName);
                if (image == null)
                {
                    throw NotFound("OS image", osDisk.SourceImageName);
                }
                osDisk.Name = string.Format("{0}-{1}-0-{2}", serviceName, role.RoleName, stamp);
                osDisk.OperatingSystem = image.OperatingSystemType;
                Disks.Add(new DiskRecord { Name = osDisk.Name, Label = osDisk.Name, MediaLinkUri = osDisk.MediaLink, LogicalSizeInGB = osDisk.ResizedSizeInGB ?? (int)image.LogicalSizeInGB, OperatingSystemType = image.OperatingSystemType });
            }
            else
            {
                DiskRecord disk = Disk(osDisk.Name);
                osDisk.MediaLink = disk.MediaLinkUri;
                osDisk.OperatingSystem = disk.OperatingSystemType;
            }
            role.OSVirtualHardDisk = osDisk;

            foreach (DataVirtualHardDisk dataDisk in role.DataVirtualHardDisks)
            {
                AttachDataDisk(serviceName, role.RoleName, dataDisk, dataDisk.MediaLink ?? dataDisk.SourceMediaLink);
            }

            deployment.Roles.Add(role);
            deployment.RoleInstances.Add(new RoleInstance
            {
                RoleName = role.RoleName,
                HostName = role.RoleName,
                PowerState = RoleInstancePowerState.Started,
                InstanceEndpoints = role.ConfigurationSets.Where(c => c.ConfigurationSetType == ConfigurationSetTypes.NetworkConfiguration)
                                        .SelectMany(c => c.InputEndpoints)
                                        .Select(e => new InstanceEndpoint { Name = e.Name, Port = e.Port })
                                        .ToList()
            });
        }

        /// <summary>
        /// Gives a data disk its registered disk: the one of its name, or else the one at its
        /// media link, or else a new one at that link.
        /// </summary>
        public void AttachDataDisk(string serviceName, string roleName, DataVirtualHardDisk dataDisk, Uri mediaLink)
        {
            DiskRecord disk = Disks.FirstOrDefault(d => (!string.IsNullOrEmpty(dataDisk.Name) && d.Name == dataDisk.Name)
                                                        || (mediaLink != null && d.MediaLinkUri == mediaLink));
            if (disk == null)
            {
                disk = new DiskRecord
                {
                    Name = string.IsNullOrEmpty(dataDisk.Name)
                        ? string.Format("{0}-{1}-{2}-{3}", serviceName, roleName, dataDisk.LogicalUnitNumber.GetValueOrDefault(0), DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"))
                        : dataDisk.Name,
                    MediaLinkUri = mediaLink,
                    LogicalSizeInGB = dataDisk.LogicalDiskSizeInGB.GetValueOrDefault(0)
                };
                disk.Label = disk.Name;
                Disks.Add(disk);
            }
            dataDisk.Name = disk.Name;
            dataDisk.MediaLink = disk.MediaLinkUri;
            dataDisk.LogicalDiskSizeInGB = disk.LogicalSizeInGB;
        }

        /// <summary>Removes the registered disks a role uses, as deleting with its media does.</summary>
        public void DeleteDisksOf(Role role)
        {
            Disks.RemoveAll(d => d.Name == role.OSVirtualHardDisk?.Name || role.DataVirtualHardDisks.Any(dd => dd.Name == d.Name));
        }
    }
}
