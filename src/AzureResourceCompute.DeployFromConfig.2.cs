using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure;
using Microsoft.Azure.Management.KeyVault;
using Newtonsoft.Json;
using AzureSDKWrapper.AzureCommon;
using Microsoft.Rest.Azure;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        private List<Snapshot> _GetAllManagedSnapshots(string resourceGroup)
        {
            List<Snapshot> allSnaps = new List<Snapshot>();
            string nextUrl = "";
            bool firstPage = true;

            while (firstPage || !string.IsNullOrEmpty(nextUrl))
            {
                IPage<Snapshot> snaps = null;
                try
                {
                    AzureLogger.debugLow("Fetching all snapshots in resource group [{0}] ...", resourceGroup);
                    RetryOnThrottle(delegate ()
                    {
                        if (String.IsNullOrEmpty(resourceGroup))
                        {
                            if (String.IsNullOrEmpty(nextUrl))
                            {
                                snaps = GetComputeClient().Snapshots.List();
                            }
                            else
                            {
                                snaps = GetComputeClient().Snapshots.ListNext(nextUrl);
                            }
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(nextUrl))
                            {
                                snaps = GetComputeClient().Snapshots.ListByResourceGroup(resourceGroup);
                            }
                            else
                            {
                                snaps = GetComputeClient().Snapshots.ListByResourceGroupNext(nextUrl);
                            }
                        }
                    });

                    allSnaps.AddRange(snaps);
                    nextUrl = snaps.NextPageLink;
                    firstPage = false;
                }
                catch (Exception e)
                {
                    AzureLogger.error("Exception - {0}", e.ToString());
                    break;
                }
            }
            
            return allSnaps;
        }

        // Summary: Initializes the parameters required to deploy a VM
        // Input:
        // 1) vmInfo of type SVMInfoLib              :   The VM that has to be deployed. This object
        //                                                stores all VM parameters as required by SVMInfoLib
        // 2) templateId of type string              :    The template image from which the VM is deployed, or the
        //                                                source of the existing OS disk
        // 3) bCreatePublicIP of type bool           :    Specifies if a public IP should be created for the
        //                                                VM that will be deployed
        // Output:
        // 1) vmParameters of type VirtualMachine    :    The result of declarative intent to deploy a VM based on a certain
        //                                                image or existing disk
        // 2) networkProfile of type NetworkProfile  :    The result of declarative intent to deploy required network interface
        //                                                cards associated with this VM.
        //
        // Returns   :    true  : Success
        //                false : Failure. The function may have also updated vmInfo.strGuestOSName
        public bool InitDeploymentParams(ref SVMInfoLib vmInfo, string templateId, bool useExistingOSDisk,
            bool bCreatePublicIP, bool bReuseNICs, ref VirtualMachine vmParameters, ref NetworkProfile networkProfile,
            bool bRestoreAsManagedVM = false)
        {
            if (String.IsNullOrEmpty(vmInfo.strHostedService))
            {
                vmInfo.strHostedService = vmInfo.strName;
            }

            if (String.IsNullOrEmpty(vmInfo.strDNSHostName))
            {
                vmInfo.strDNSHostName = vmInfo.strName;
            }

            if (String.IsNullOrEmpty(vmInfo.strSize))
            {
                vmInfo.strSize = "Standard_A1";
            }

            if (String.IsNullOrEmpty(vmInfo.strLocation))
            {
                vmInfo.strLocation = m_resourceManagement.GetResourceGroupLocation(vmInfo.strHostedService);
            }

            bool isAcceleratedNetworkingRequired = false;
            List<SVMSizeInfoLib> availableVMSizes = new List<SVMSizeInfoLib>();
            availableVMSizes = GetAvailableVMSizesInLocation(vmInfo.strLocation);

            if (!availableVMSizes.Any())
            {
                AzureLogger.debugLow("Could not get available VM sizes in the given location");
            }
            else
            {
                string vmSize = vmInfo.strSize;
                isAcceleratedNetworkingRequired = availableVMSizes.Exists(delegate (SVMSizeInfoLib x)
                {
                    return x.Id.Equals(vmSize) && x.bAcceleratedNetworkingCompatible;
                });
            }

            if (CheckVMExists(vmInfo.strName, vmInfo.strHostedService))
            {
                AzureLogger.error("VM already exists in resource group");
                m_lastErrorString = "VM already exists";
                return false;
            }

            bool isTemplateImagePrivate = false;
            if (!String.IsNullOrEmpty(templateId) && templateId.ToLower().StartsWith("/subscriptions/"))
            {
                isTemplateImagePrivate = true;
                bRestoreAsManagedVM = true;
                AzureLogger.debug("Provided template image is private. Proceeding to create Managed VM...");
            }

            if (!useExistingOSDisk)
            {
                SVMInfoLib templateInfo = GetTemplateInfo(vmInfo.strLocation, templateId, 0, 0, isTemplateImagePrivate);
                if (templateInfo == null || String.IsNullOrEmpty(templateInfo.strName))
                {
                    AzureLogger.error("Unable to find template [{0}]", templateId);
                    m_lastErrorString = "Template is invalid or not available";
                    return false;
                }
                vmInfo.strGuestOSName = templateInfo.strGuestOSName;
            }

            if (!bRestoreAsManagedVM)
            {
                SStorageAccountInfoLib stgInfo = m_storage.GetStorageAccountInfo(vmInfo.strStorageAccount);
                if (stgInfo == null || String.IsNullOrEmpty(stgInfo.strName))
                {
                    m_lastErrorString = "Storage account is not present in resource group";
                    AzureLogger.error("Unable to find storage account [{0}]", vmInfo.strStorageAccount);
                    return false;
                }

                // Create vhds container in storage account
                if (!m_storage.CreateStorageAccountContainer(vmInfo.strStorageAccount, vhdsContainerName))
                {
                    m_lastErrorString = "Failed to create vhds container in storage account";
                    AzureLogger.error("Unable to create vhds container [{0}] on storage account [{1}]",
                        vhdsContainerName, vmInfo.strStorageAccount);
                    return false;
                }
            }

            if (vmParameters == null)
            {
                vmParameters = new VirtualMachine(vmInfo.strLocation, name: vmInfo.strName);
            }
            else
            {
                vmParameters.Location = vmInfo.strLocation;
            }

            vmParameters.HardwareProfile = new HardwareProfile()
            {
                VmSize = vmInfo.strSize
            };

            StorageProfile storageProfile = new StorageProfile();
            if (!useExistingOSDisk)
            {
                vmParameters.OsProfile = new OSProfile()
                {
                    AdminUsername = vmInfo.strGuestUserName,
                    AdminPassword = vmInfo.strGuestUserPassword,
                    ComputerName = vmInfo.strDNSHostName
                };

                ImageReference imageRef = InitImageReference(templateId, isTemplateImagePrivate);
                storageProfile.ImageReference = imageRef;

                if (isTemplateImagePrivate)
                {
                    storageProfile.OsDisk = InitOSDiskFromPrivateImageTemplate(vmInfo.strName);
                    storageProfile.DataDisks = InitDataDisksFromPrivateImageTemplate(ref vmInfo, templateId);
                }
                else
                {
                    VirtualMachineImage vmImage = this.GetComputeClient().VirtualMachineImages.Get(vmInfo.strLocation, imageRef.Publisher, imageRef.Offer, imageRef.Sku, imageRef.Version);
                    PurchasePlan planInfo = vmImage.Plan;
                    if (planInfo != null)
                    {
                        Plan vmPlanInfo = new Plan()
                        {
                            Name = planInfo.Name,
                            Publisher = planInfo.Publisher,
                            Product = planInfo.Product
                        };

                        vmParameters.Plan = vmPlanInfo;
                    }

                    storageProfile.OsDisk = InitOSDiskFromImage(vmInfo.strName, vmInfo.strHostedService, vmInfo.strStorageAccount, bRestoreAsManagedVM);
                    storageProfile.DataDisks = InitDataDisks(ref vmInfo);
                }
            }
            else
            {
                if (!bRestoreAsManagedVM)
                {
                    storageProfile.OsDisk = InitOSDiskFromExistingdisk(vmInfo.strGuestOSName, vmInfo.strName, vmInfo.strStorageAccount, templateId);
                    storageProfile.DataDisks = InitDataDisks(ref vmInfo);
                }
                else
                {
                    storageProfile.OsDisk = InitOSDiskForManagedVM(ref vmInfo);
                    storageProfile.DataDisks = InitDataDisksForManagedVM(ref vmInfo);
                }

            }

            SEncryptionSettings encryptionSettings = null;

            if (vmInfo.diskEncryptions != null)
            {
                foreach (SDiskInfoLib diskEncryptionDetails in vmInfo.diskEncryptions)
                {
                    if (diskEncryptionDetails.isOSDisk && diskEncryptionDetails.encryptionSettings != null)
                    {
                        encryptionSettings = diskEncryptionDetails.encryptionSettings;
                        break;
                    }
                }
            }

            if ((!bRestoreAsManagedVM) && (!IsKeyVaultEncryptionWithoutAAD(vmInfo)) && useExistingOSDisk && encryptionSettings != null && encryptionSettings.diskEncryptionKey != null)
            {
                storageProfile.OsDisk.EncryptionSettings = new DiskEncryptionSettings()
                {
                    DiskEncryptionKey = new KeyVaultSecretReference()
                    {
                        SecretUrl = encryptionSettings.diskEncryptionKey.strId,
                        SourceVault = new Microsoft.Azure.Management.Compute.Models.SubResource(encryptionSettings.diskEncryptionKey.strVaultId)
                    },
                    Enabled = true
                };

                if (encryptionSettings.keyEncryptionKey != null
                    && !String.IsNullOrEmpty(encryptionSettings.keyEncryptionKey.strId)
                    && !String.IsNullOrEmpty(encryptionSettings.keyEncryptionKey.strVaultId))
                {
                    storageProfile.OsDisk.EncryptionSettings.KeyEncryptionKey = new KeyVaultKeyReference()
                    {
                        KeyUrl = encryptionSettings.keyEncryptionKey.strId,
                        SourceVault = new Microsoft.Azure.Management.Compute.Models.SubResource(encryptionSettings.keyEncryptionKey.strVaultId)
                    };
                }
            }

            vmParameters.StorageProfile = storageProfile;

            networkProfile = InitNetworkProfile(ref vmInfo, bCreatePublicIP, bReuseNICs, isAcceleratedNetworkingRequired);
            if (networkProfile == null)
            {
                m_lastErrorString = m_network.GetLastErrorString();
                AzureLogger.error("Failed to create network interface card, {0}", m_network.GetLastErrorString());
                return false;
            }

            vmParameters.NetworkProfile = networkProfile;

            if (vmInfo.tags != null)
            {
                vmParameters.Tags = vmInfo.tags;
            }

            if (!String.IsNullOrEmpty(vmInfo.strAvailabilitySetId))
            {
                vmParameters.AvailabilitySet = new Microsoft.Azure.Management.Compute.Models.SubResource(vmInfo.strAvailabilitySetId);
            }

            if (vmInfo.availabilityZones != null)
            {
                vmParameters.Zones = vmInfo.availabilityZones;
            }

            return true;
        }

        // Summary: Checks if encryption key settings exist in a virtual machine request
        // Input:
        // 1) vmParameters of type VirtualMachine : The details of the machine that is to be deployed
        //
        // Returns                                :  true if encryption settings for OS disk exist
        //                                           false otherwise
        private bool IsEncryptionSettingsSet(VirtualMachine vmParams)
        {
            return vmParams.StorageProfile != null
                && vmParams.StorageProfile.OsDisk != null
                && vmParams.StorageProfile.OsDisk.EncryptionSettings != null
                && vmParams.StorageProfile.OsDisk.EncryptionSettings.Enabled == true;
        }

        // "Delays" the deployment of the required VM. The configuration needed to deploy
        // the VM is stored as a JSON blob in the vhds container of the VM's storage account,
        // so that DeployVMFromConfig can be called on it later
        public bool DelayVMDeployment(ref SVMInfoLib vm, string osDisk, string vmConfiguration,
                                        bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM,
                                        string dekBkp, string kekBkp)
        {
            try
            {
                string vmJsonString = JsonConvert.SerializeObject(new SVirtualMachineConfiguration
                {
                    virtualMachine = vm,
                    osDisk = osDisk,
                    sourceVMConfiguration = vmConfiguration,
                    bCreatePublicIP = bCreatePublicIP,
                    bIsInPlaceRestore = bIsInPlaceRestore,
                    bRestoreAsManagedVM = bRestoreAsManagedVM,
                    strDekBkp = dekBkp,
                    strKekBkp = kekBkp
                });
                AzureLogger.debug("Uploading final configuration for VM [{0}]", vm.strName);

                byte[] vmJsonStringBytes = Encoding.Unicode.GetBytes(vmJsonString);
                string blobName = string.Format("{0}-{1}.json", vm.strHostedService, vm.strName).ToLower();
                if (!m_storage.UploadBlockBlobFromBuffer(vm.strStorageAccount, vhdsContainerName, blobName, vmJsonStringBytes, 0, vmJsonStringBytes.Length))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Failed to upload config file. Error [{0}]", m_lastErrorString);
                    return false;
                }
                AzureLogger.debug("Successfully uploaded config file [{0}] to Azure", blobName);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debug("Exception while delaying deployment of VM [{0}] - {1}", vm.strName, e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        // Deploys a VM according to a JSON string formatting parameters required to deploy a VM
        // 1) Source VM's disk list
        // 2) Source VM configuration
        // 3) Parameters, for instance, for encryption, create public IP, placement, resource group, OS type etc
        // Output:
        // VM of type SVMInfoLib populated after parsing the JSON string
        public bool DeployVMFromConfig(string vmConfiguration, ref SVMInfoLib vm, bool bCleanupStagingBlobs = false)
        {
            try
            {
                SVirtualMachineConfiguration vmConfigurationObject = JsonConvert.DeserializeObject<SVirtualMachineConfiguration>(vmConfiguration);
                try
                {
                    if (!RestoreVM(ref vmConfigurationObject.virtualMachine, vmConfigurationObject.osDisk, vmConfigurationObject.sourceVMConfiguration, vmConfigurationObject.bCreatePublicIP, vmConfigurationObject.bIsInPlaceRestore, vmConfigurationObject.bRestoreAsManagedVM, false, vmConfigurationObject.strDekBkp, vmConfigurationObject.strKekBkp, bCleanupStagingBlobs, false))
                    {
                        return false;
                    }
                    vm = vmConfigurationObject.virtualMachine;
                }
                catch (Exception)
                {
                    AzureLogger.debug("Exception while fetching required parameters. Missing parameters or Configuration sent is insufficient.");
                    return false;
                }
            }
            catch (Exception)
            {
                AzureLogger.debug("Exception while parsing the configuration string.");
                return false;
            }
            return true;
        }

        private VirtualMachine GetVMFromAzure(string resourcegroup, string vmName, bool isInstanceView)
        {
            Task<VirtualMachine> getvmTask;
            try
            {
                getvmTask = null;
                RetryOnThrottle(delegate ()
                {
                    if (isInstanceView)
                    {
                        getvmTask = GetComputeClient().VirtualMachines.GetAsync(resourcegroup, vmName, InstanceViewTypes.InstanceView);
                    }
                    else
                    {
                        getvmTask = GetComputeClient().VirtualMachines.GetAsync(resourcegroup, vmName);
                    }
                    getvmTask.Wait();
                });
                return getvmTask.Result;
            }
            catch (Exception e)
            {
                AzureLogger.Trace("GetVMFromAzure Exception - {0}", e.Message.ToString());
            }
            return null;
        }

        // Summary: Gets key value pairs notated on a VM
        //
        // Input:
        // 1) resourceGroup of type string    : Resource group that contains the VM being considered
        // 2) vmName of type string           : Name of the VM on which we are doing this
        //
        // Returns            :                 The tags of the VM, or null on failure
        public IDictionary<string, string> GetVMResourceTags(string resourceGroup, string vmName)
        {
            try
            {
                IDictionary<string, string> tags = GetVMFromAzure(resourceGroup, vmName, false)?.Tags;

                return (tags == null) ? null : tags;
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetVMTags", "Exception - [{0}]", e.ToString());
                return null;
            }
        }

        public bool CleanupStagingResources(string resourceGroup, ref SVMInfoLib vm)
        {
            try
            {
                foreach (SDiskInfoLib protectedDisk in vm.diskList)
                {
                    Disk disk = this.GetComputeClient().Disks.Get(resourceGroup, protectedDisk.strName);

                    if (disk != null
                        && !String.IsNullOrEmpty(disk.CreationData.SourceUri))
                    {
                        if (!m_storage.CheckIfBlobExists(disk.CreationData.SourceUri))
                        {
                            AzureLogger.debug("Source blob with URI [{0}] of disk [{1}] doesn't exist", disk.CreationData.SourceUri, disk.Name);
                            continue;
                        }

                        if (!m_storage.DeleteBlob(disk.CreationData.SourceUri))
                        {
                            m_lastErrorString = m_storage.GetLastErrorString();
                            return false;
                        }

                        AzureLogger.debug("Deleted the source blob with URI [{0}] of disk [{1}]", disk.CreationData.SourceUri, disk.Name);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception - {0}", e.ToString());
                m_lastErrorString = e.ToString();
                return false;
            }

            return true;
        }

        public bool DeleteDisksOriginatingFromBlob(string resourceGroup, string blobMediaLink)
        {
            IPage<Disk> diskPage = this.GetComputeClient().Disks.List();
            List<Disk> allmDisks = diskPage.ToList();
            while (!string.IsNullOrEmpty(diskPage.NextPageLink))
            {
                diskPage = this.GetComputeClient().Disks.ListNext(diskPage.NextPageLink);
                allmDisks.AddRange(diskPage);
            }
            if (allmDisks == null)
            {
                return false;
            }

            try
            {
                foreach (Disk disk in allmDisks)
                {
                    if (disk.CreationData.SourceUri == blobMediaLink)
                    {
                        AzureLogger.debug("Deleting Managed Disk [{0}] with ID [{1}]", disk.Name, disk.Id);

                        if (DeleteManagedDisk(resourceGroup, disk.Name).Result == false)
                        {
                            AzureLogger.error("Unable to delete Managed Disk [{0}] with ID [{1}]", disk.Name, disk.Id);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
                m_lastErrorString = e.ToString();
                return false;
            }
            return true;
        }

        // Retrieves the list of VM sizes that
        // cannot be offered to the user in a certain location
        // Input:
        // 1) location of type string             :  the location whose list of unavailable VM
        //                                           sizes you want to know
        // Output:
        // 2) List of type string                 :  List of VM sizes that are not available
        //                                           for the subscription in the given location
        public List<string> GetVMSizesNotAvailableForSubscription(string location)
        {
            List<ResourceSku> resourceSkus;
            try
            {
                // Check cache
                if (m_unavailableSizesInLocationCache.ContainsKey(location.ToLower()))
                {
                    return m_unavailableSizesInLocationCache[location.ToLower()];
                }

                resourceSkus = null;

                RetryOnThrottle(delegate ()
                {
                    resourceSkus = GetComputeClient().ResourceSkus.List().ToList();
                });

                if (resourceSkus != null)
                {
                    // Consider only VM's
                    resourceSkus = resourceSkus.Where(resourceSku =>
                    resourceSku.ResourceType == "virtualMachines").ToList();

                    // Consider only sizes that have restrictions
                    resourceSkus = resourceSkus.Where(resourceSku =>
                        resourceSku.Restrictions != null && resourceSku.Restrictions.Count != 0).ToList();

                    m_unavailableSizesInLocationCache.Clear();
                    foreach (ResourceSku resourceSku in resourceSkus)
                    {
                        // Only important reason code is NotAvailableForSubscription
                        foreach (ResourceSkuRestrictions restriction in resourceSku.Restrictions)
                        {
                            if (restriction.ReasonCode == ResourceSkuRestrictionsReasonCode.NotAvailableForSubscription)
                            {
                                foreach (string restrictionLocation in restriction.RestrictionInfo.Locations)
                                {
                                    if (m_unavailableSizesInLocationCache.ContainsKey(restrictionLocation.ToLower()))
                                    {
                                        m_unavailableSizesInLocationCache[restrictionLocation.ToLower()].Add(resourceSku.Name);
                                    }
                                    else
                                    {
                                        m_unavailableSizesInLocationCache[restrictionLocation.ToLower()] = new List<string>(new[] { resourceSku.Name });
                                    }
                                }
                            }
                        }
                    }

                    if (m_unavailableSizesInLocationCache.ContainsKey(location.ToLower()))
                    {
                        return m_unavailableSizesInLocationCache[location.ToLower()];
                    }
                }
                else
                {
                    AzureLogger.debug("Unable to fetch unavailability size list for VMs in [{0}]", location);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
            }

            return null;
        }

        // Summary: Gets key value pairs notated on a managed disk
        // Input:
        // 1) resourceGroup of type string             : The resource group that contains the managed disk
        // 2) diskName of type string                  : The name of the managed disk from which key/value pairs are required
        // Output:
        // 3) tags of type List<SInventoryInfoLib>     : The list of key/value pair structures that are to be populated
        //                                               with the tags that are present on the specified disk

        public bool GetManagedDiskTags(string resourceGroup, string diskName, out List<SInventoryInfoLib> tags)
        {
            tags = new List<SInventoryInfoLib>();

            try
            {
                Disk managedDisk = this.GetComputeClient().Disks.Get(resourceGroup, diskName);
                if (managedDisk != null && managedDisk.Tags != null)
                {
                    foreach (KeyValuePair<string, string> tag in managedDisk.Tags)
                    {
                        tags.Add(new SInventoryInfoLib { name = tag.Key, Id = tag.Value });
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        // Summary: Updates key value pairs notated on a managed disk
        // Input:
        // 1) resourceGroup of type string             : The resource group that contains the managed disk
        // 2) diskName of type string                  : The name of the managed disk from which key/value pairs are required
        // Output:
        // 3) tags of type List<SInventoryInfoLib>     : The list of key/value pair structures that are to be used to
        //                                               update the tags present on the specified disk
        public bool SetManagedDiskTags(string resourceGroup, string diskName, List<SInventoryInfoLib> tags)
        {
            if (tags.Count == 0)
            {
                return true;
            }

            try
            {
                Disk inMemoryDiskInstance = this.GetComputeClient().Disks.Get(resourceGroup, diskName);
                if (inMemoryDiskInstance == null)
                {
                    AzureLogger.Error("Failed to get managed disk [{0}] in resource group [{1}]", diskName, resourceGroup);
                    return false;
                }

                if (inMemoryDiskInstance.Tags == null)
                {
                    inMemoryDiskInstance.Tags = new Dictionary<string, string>();
                }

                foreach (SInventoryInfoLib tag in tags)
                {
                    inMemoryDiskInstance.Tags[tag.name] = tag.Id;
                }

                this.GetComputeClient().Disks.Update(resourceGroup, diskName, new DiskUpdate { Tags = inMemoryDiskInstance.Tags });
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return true;
        }

        // Summary: Creates a managed disk in the specified resource group
        //
        // Input:
        // 1) strManagedDiskName of type string       : The managed disk we wish to be created
        //                                              in the given resource group
        // 2) sizeBytes of type long                  : The size in bytes of this managed disk
        // 3) strLocation of type string              : The location in whose datacenter this managed
        //                                              disk will be created
        // 4) strRG of type string                    : The resource group in which this managed disk
        //                                              is going to be created
        // 5) isOSDisk of type bool                   : Whether or not the disk is the OS disk of the VM
        // 6) vmSize of type string                   : The target VM size for which the disk is being created.
        //                                              Decides whether the disk is "Premium_LRS" or "Standard_LRS"
        // 7) firmware of type string                 : The firmware setting of the VM for which the disk is being created
        // Output:
        // 8) strManagedDiskID of type string         : The ID of the managed disk that was created
        // 9) createdDiskName of type string          : The name of the managed disk that was created
        //
        // Returns            :               Success/Failure
        public bool CreateManagedDisk(string strManagedDiskName, long sizeBytes, string strLocation, string strRG,
                                        bool isOSDisk, string vmSize, string firmware, ref string strManagedDiskID, ref string createdDiskName)
        {
            string msg = "CreateManagedDisk";
            createdDiskName = GetUniqueManagedDiskName(strManagedDiskName, strRG, isOSDisk);
            try
            {
                string hyperVGeneration = isOSDisk && firmware == "efi" ? "V2" : null;
                bool isPremium = IsPremiumStorageCompatibleVMSize(vmSize);
                AzureLogger.debug("Creating managed disk with name [{0}] as a {1} Gen {2} disk", createdDiskName, isPremium ? "Premium" : "Standard", hyperVGeneration != null ? "2" : "1");

                Microsoft.Azure.Management.Compute.Models.DiskSku diskSku = isPremium ?
                    new Microsoft.Azure.Management.Compute.Models.DiskSku("Premium_LRS") :
                    new Microsoft.Azure.Management.Compute.Models.DiskSku("Standard_LRS");

                Disk disk = new Disk(
                    strLocation,
                    creationData: new CreationData("Upload"),
                    diskSizeGB: (int)((sizeBytes + (1024L * 1024 * 1024) - 1) / (1024) / (1024) / (1024)),
                    sku: diskSku,
                    hyperVGeneration: hyperVGeneration
                    );

                this.GetComputeClient().Disks.CreateOrUpdate(strRG, createdDiskName, disk);

                Disk createdDisk = this.GetComputeClient().Disks.Get(strRG, createdDiskName);
                strManagedDiskID = createdDisk.Id;
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("{0}: Exception - [{1}].", msg, ex.ToString());
                m_lastErrorString = ex.Message;
            }

            return false;
        }

        // Summary: Creates a SAS URI for a managed disk giving write access to it
        //
        // Input:
        // 1) strManagedDiskName of type string       :  The name of the managed disk
        // 2) strResourceGroup of type string         :  The resource group that contains
        //                                               this managed disk
        // 3) sasExpirySeconds of type int            : Time in seconds for which the SAS URI should
        //                                              be valid for
        // Output:
        // 4) SASUri of type string                   : The SAS URI that was gained for the managed disk
        //
        // Returns            :               Success/Failure
        public bool GrantWriteAccessToManagedDisk(string strManagedDiskName, string strResourceGroup,
            int sasExpirySeconds, ref string SASUri)
        {
            AzureLogger.debug("Getting SASURI write access token for managed disk [{0}]", strManagedDiskName);
            try
            {
                var grantAccessData = new GrantAccessData("Write", sasExpirySeconds);
                AccessUri accessUri = this.GetComputeClient().Disks.GrantAccess(strResourceGroup, strManagedDiskName, grantAccessData);

                SASUri = accessUri.AccessSAS;
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debug("Caught exception {0} in GrantWriteAccessToManagedDisk()", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        // Summary: Revokes the SAS provided for a managed disk
        //
        // Input:
        // 1) managedDiskName of type string      : The name of the managed disk
        // 2) resourceGroup of type string        : The resource group that contains
        //                                          this managed disk
        // 3) SASUri of type string               : The SAS URI to revoke
        //
        // Returns            :                        Success/Failure
        public bool RevokeSAS(string managedDiskName, string resourceGroup, string SASUri)
        {
            try
            {
                this.GetComputeClient().Disks.RevokeAccess(resourceGroup, managedDiskName);

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debug("Caught exception {0} in RevokeSAS()", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        private bool IsValidDiskSKU(string diskSku)
        {
            if (diskSku.ToLower().Contains("standard") ||
                diskSku.ToLower().Contains("premium") ||
                diskSku.ToLower().Contains("ultrassd"))
            {
                return true;
            }
            return false;
        }

        // Summary: Gets the source URI for a managed disk
        // 1) diskName of type string         : The disk object whose source blob URI has to be found out
        // 2) resourceGroup of type string    : The resource group that contains the disk of interest
        // Output:
        // 3) sourceBlobUri of type string    : The source blob URI as given by Azure SDK
        //
        // Returns:       true : Success
        //                false: Failure
        public bool GetSourceUriForManagedDisk(string resourceGroup, string diskName, out string sourceBlobUri)
        {
            sourceBlobUri = "";
            try
            {
                Disk disk = this.GetComputeClient().Disks.Get(resourceGroup, diskName);
                sourceBlobUri = disk?.CreationData?.SourceUri;

                if (!String.IsNullOrEmpty(sourceBlobUri))
                {
                    return true;
                }

                AzureLogger.error("Failed to fetch details about the source blob for managed disk [{0}]", diskName);
                m_lastErrorString = String.Format("Failed to fetch details about the source blob for managed disk[{0}]", diskName);
            }
            catch (Exception e)
            {
                AzureLogger.error("GetSourceUriForManagedDisk: Exception {0}", e.ToString());
                m_lastErrorString = e.Message;
            }

            return false;
        }
    }
}
