/*
 * Stand-in for the classic service-management SDK's ComputeManagementClient (namespace
 * Microsoft.WindowsAzure.Management.Compute; not served by any registry, and the service behind
 * it is retired): the operation groups and synchronous operations the code calls on hosted
 * services, deployments, virtual machines (roles), disks and OS and VM images, applied to the
 * in-process store of ClassicStore.cs. The models are in ComputeModels.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzureSDKStubs;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute.Models;

namespace Microsoft.WindowsAzure.Management.Compute
{
    public class ComputeManagementClient
    {
        /// <summary>
        /// The credentials and base address are ignored in this stub, which sends no request; the
        /// SDK's client uses them to authenticate and address each call to the management service.
        /// </summary>
        public ComputeManagementClient(SubscriptionCloudCredentials credentials, Uri baseUri = null)
        {
        }

        public HostedServiceOperations HostedServices { get; } = new HostedServiceOperations();

        public DeploymentOperations Deployments { get; } = new DeploymentOperations();

        public VirtualMachineOperations VirtualMachines { get; } = new VirtualMachineOperations();

        public VirtualMachineDiskOperations VirtualMachineDisks { get; } = new VirtualMachineDiskOperations();

        public VirtualMachineOSImageOperations VirtualMachineOSImages { get; } = new VirtualMachineOSImageOperations();

        public VirtualMachineVMImageOperations VirtualMachineVMImages { get; } = new VirtualMachineVMImageOperations();

        /// <summary>Operations finish before they return, so every request id they gave out has Succeeded.</summary>
        public OperationStatusResponse GetOperationStatus(string requestId)
        {
            return ClassicStore.Instance.Run(s => s.GetOperationStatus(requestId));
        }
    }

    public class HostedServiceOperations
    {
        public AzureOperationResponse Create(HostedServiceCreateParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                // This stub adds the service without checking whether the name is already in use,
                // whereas the service refuses to create a cloud service under a name that is
                // taken.
                s.HostedServices.Add(new ClassicStore.HostedServiceRecord
                {
                    ServiceName = parameters.ServiceName,
                    Label = parameters.Label,
                    Properties = new HostedServiceProperties { Location = parameters.Location }
                });
                return s.Completed<AzureOperationResponse>();
            });
        }

        public HostedServiceGetResponse Get(string serviceName)
        {
            return ClassicStore.Instance.Run(s => ClassicStore.Copy<HostedServiceGetResponse>(s.HostedService(serviceName)));
        }

        public HostedServiceGetDetailedResponse GetDetailed(string serviceName)
        {
            return ClassicStore.Instance.Run(s => ClassicStore.Copy<HostedServiceGetDetailedResponse>(s.HostedService(serviceName)));
        }

        public HostedServiceListResponse List()
        {
            return ClassicStore.Instance.Run(s => new HostedServiceListResponse
            {
                HostedServices = ClassicStore.Copy<List<HostedServiceListResponse.HostedService>>(s.HostedServices)
            });
        }
    }

    public class DeploymentOperations
    {
        public DeploymentGetResponse GetByName(string serviceName, string deploymentName)
        {
            return ClassicStore.Instance.Run(s => ClassicStore.Copy<DeploymentGetResponse>(s.Deployment(serviceName, deploymentName)));
        }

        public DeploymentGetResponse GetBySlot(string serviceName, DeploymentSlot deploymentSlot)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.HostedService(serviceName).Deployments.FirstOrDefault(d => d.DeploymentSlot == deploymentSlot);
                if (deployment == null)
                {
                    throw ClassicStore.NotFound("deployment in slot", deploymentSlot.ToString());
                }
                return ClassicStore.Copy<DeploymentGetResponse>(deployment);
            });
        }

        /// <summary>Removes the deployment; deleteFromStorage also removes the disks its roles use.</summary>
        public OperationStatusResponse DeleteByName(string serviceName, string deploymentName, bool deleteFromStorage)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.Deployment(serviceName, deploymentName);
                if (deleteFromStorage)
                {
                    deployment.Roles.ForEach(s.DeleteDisksOf);
                }
                s.HostedService(serviceName).Deployments.Remove(deployment);
                return s.Completed<OperationStatusResponse>();
            });
        }
    }

    public class VirtualMachineOperations
    {
        public OperationStatusResponse Create(string serviceName, string deploymentName, VirtualMachineCreateParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                Role role = ClassicStore.Copy<Role>(parameters);
                role.RoleType = "PersistentVMRole";
                s.AddRole(serviceName, s.Deployment(serviceName, deploymentName), role);
                return s.Completed<OperationStatusResponse>();
            });
        }

        public OperationStatusResponse CreateDeployment(string serviceName, VirtualMachineCreateDeploymentParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.HostedServiceRecord service = s.HostedService(serviceName);
                ClassicStore.DeploymentRecord deployment = new ClassicStore.DeploymentRecord
                {
                    Name = parameters.Name,
                    Label = parameters.Label,
                    DeploymentSlot = parameters.DeploymentSlot,
                    PrivateId = Guid.NewGuid().ToString("N"),
                    Uri = new Uri(string.Format("http://{0}.cloudapp.net/", service.ServiceName)),
                    VirtualNetworkName = parameters.VirtualNetworkName
                };
                foreach (Role role in ClassicStore.Copy<List<Role>>(parameters.Roles))
                {
                    s.AddRole(serviceName, deployment, role);
                }
                // This stub adds the deployment without checking whether the slot already holds
                // one, whereas the service allows only one deployment in a slot and refuses a
                // second.
                service.Deployments.Add(deployment);
                return s.Completed<OperationStatusResponse>();
            });
        }

        public VirtualMachineGetResponse Get(string serviceName, string deploymentName, string virtualMachineName)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.Deployment(serviceName, deploymentName);
                return ClassicStore.Copy<VirtualMachineGetResponse>(s.Role(deployment, virtualMachineName));
            });
        }

        /// <summary>Replaces the role's settings with the parameters; a data disk new to the role is attached.</summary>
        public OperationStatusResponse Update(string serviceName, string deploymentName, string virtualMachineName, VirtualMachineUpdateParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.Deployment(serviceName, deploymentName);
                Role current = s.Role(deployment, virtualMachineName);
                Role updated = ClassicStore.Copy<Role>(parameters);
                updated.RoleType = current.RoleType;
                updated.OSVersion = current.OSVersion;
                updated.VMImageName = current.VMImageName;
                foreach (DataVirtualHardDisk dataDisk in updated.DataVirtualHardDisks.Where(d => !current.DataVirtualHardDisks.Any(c => c.Name == d.Name)))
                {
                    s.AttachDataDisk(serviceName, updated.RoleName, dataDisk, dataDisk.MediaLink ?? dataDisk.SourceMediaLink);
                }
                deployment.Roles[deployment.Roles.IndexOf(current)] = updated;
                return s.Completed<OperationStatusResponse>();
            });
        }

        public OperationStatusResponse Start(string serviceName, string deploymentName, string virtualMachineName)
        {
            return SetPowerState(serviceName, deploymentName, virtualMachineName, RoleInstancePowerState.Started);
        }

        /// <summary>Both post-shutdown actions leave the instance Stopped.</summary>
        public OperationStatusResponse Shutdown(string serviceName, string deploymentName, string virtualMachineName, VirtualMachineShutdownParameters parameters)
        {
            return SetPowerState(serviceName, deploymentName, virtualMachineName, RoleInstancePowerState.Stopped);
        }

        OperationStatusResponse SetPowerState(string serviceName, string deploymentName, string virtualMachineName, RoleInstancePowerState powerState)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.Deployment(serviceName, deploymentName);
                string roleName = s.Role(deployment, virtualMachineName).RoleName;
                deployment.RoleInstances.Where(i => i.RoleName == roleName).ToList().ForEach(i => i.PowerState = powerState);
                return s.Completed<OperationStatusResponse>();
            });
        }

        /// <summary>Removes the role and its instance; deleteFromStorage also removes the disks it uses.</summary>
        public OperationStatusResponse Delete(string serviceName, string deploymentName, string virtualMachineName, bool deleteFromStorage)
        {
            return ClassicStore.Instance.Run(s =>
            {
                ClassicStore.DeploymentRecord deployment = s.Deployment(serviceName, deploymentName);
                Role role = s.Role(deployment, virtualMachineName);
                if (deleteFromStorage)
                {
                    s.DeleteDisksOf(role);
                }
                deployment.Roles.Remove(role);
                deployment.RoleInstances.RemoveAll(i => i.RoleName == role.RoleName);
                return s.Completed<OperationStatusResponse>();
            });
        }
    }

    public class VirtualMachineDiskOperations
    {
        /// <summary>Attaches a data disk to a role: the registered disk of that name, or a new one at the media link.</summary>
        public AzureOperationResponse CreateDataDisk(string serviceName, string deploymentName, string roleName, VirtualMachineDataDiskCreateParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                Role role = s.Role(s.Deployment(serviceName, deploymentName), roleName);
                DataVirtualHardDisk dataDisk = new DataVirtualHardDisk
                {
                    Name = parameters.Name,
                    HostCaching = parameters.HostCaching,
                    LogicalDiskSizeInGB = parameters.LogicalDiskSizeInGB,
                    LogicalUnitNumber = parameters.LogicalUnitNumber
                };
                s.AttachDataDisk(serviceName, role.RoleName, dataDisk, parameters.SourceMediaLinkUri ?? parameters.MediaLinkUri);
                role.DataVirtualHardDisks.Add(dataDisk);
                return s.Completed<AzureOperationResponse>();
            });
        }

        /// <summary>Registers an existing blob as a disk; its size is not known to the stand-in, so it reads 0.</summary>
        public AzureOperationResponse CreateDisk(VirtualMachineDiskCreateParameters parameters)
        {
            return ClassicStore.Instance.Run(s =>
            {
                s.Disks.Add(new ClassicStore.DiskRecord
                {
                    Name = parameters.Name,
                    Label = parameters.Label,
                    MediaLinkUri = parameters.MediaLinkUri,
                    OperatingSystemType = parameters.OperatingSystemType
                });
                return s.Completed<AzureOperationResponse>();
            });
        }

        public AzureOperationResponse DeleteDisk(string diskName, bool deleteFromStorage)
        {
            // This stub ignores deleteFromStorage and removes only the disk record, whereas the
            // SDK, when it is true, also deletes the disk's blob from storage.
            return ClassicStore.Instance.Run(s =>
            {
                s.Disks.Remove(s.Disk(diskName));
                return s.Completed<AzureOperationResponse>();
            });
        }

        public VirtualMachineDiskGetResponse GetDisk(string diskName)
        {
            return ClassicStore.Instance.Run(s => ClassicStore.Copy<VirtualMachineDiskGetResponse>(s.Disk(diskName)));
        }

        public VirtualMachineDiskListResponse ListDisks()
        {
            return ClassicStore.Instance.Run(s => new VirtualMachineDiskListResponse
            {
                Disks = ClassicStore.Copy<List<VirtualMachineDiskListResponse.VirtualMachineDisk>>(s.Disks)
            });
        }
    }

    public class VirtualMachineOSImageOperations
    {
        public VirtualMachineOSImageGetResponse Get(string imageName)
        {
            return ClassicStore.Instance.Run(s =>
            {
                VirtualMachineOSImageListResponse.VirtualMachineOSImage image = s.OSImages.FirstOrDefault(i => i.Name == imageName);
                if (image == null)
                {
                    throw ClassicStore.NotFound("OS image", imageName);
                }
                return ClassicStore.Copy<VirtualMachineOSImageGetResponse>(image);
            });
        }

        public VirtualMachineOSImageListResponse List()
        {
            return ClassicStore.Instance.Run(s => new VirtualMachineOSImageListResponse
            {
                Images = ClassicStore.Copy<List<VirtualMachineOSImageListResponse.VirtualMachineOSImage>>(s.OSImages)
            });
        }
    }

    public class VirtualMachineVMImageOperations
    {
        public VirtualMachineVMImageListResponse List()
        {
            return ClassicStore.Instance.Run(s => new VirtualMachineVMImageListResponse
            {
                VMImages = ClassicStore.Copy<List<VirtualMachineVMImageListResponse.VirtualMachineVMImage>>(s.VMImages)
            });
        }
    }
}
