/*
 * Builds and runs Azure Resource Manager virtual machine operations from SVMInfoLib descriptions:
 * data disk and network profile setup, deployment with rollback, deletion, power control and disk
 * reconfiguration. DeployVM prepares parameters through InitDeploymentParams, creates the VM, then
 * on failure deletes the VM, the NICs it created and, for unmanaged restores, the template blob.
 * InitNetworkProfile calls AdjustNetworkCardConfigurations first, because NIC creation relies on
 * the normalized names and primary flag it writes into each network card. ReconfigureVM,
 * AddDisksToVM and UpdateVM read the VM's current state and then attach or detach disks so that
 * the VM's disks match newVMInfo.diskList. Errors are reported by a false return, with the message
 * in m_lastErrorString.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using AzureSDKWrapper.SDKDecl;

using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using StorageService = AzureSDKWrapper.AzureStorage<AzureSDKWrapper.AzureResourceConnection, AzureSDKWrapper.AzureResourceManagement>;
using Microsoft.Azure.KeyVault.Models;
using StorageServiceModel = Microsoft.Azure.Management.Storage.Models;
using NetworkServiceModel = Microsoft.Azure.Management.Network.Models;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute
    {
        #region Private Functions

        /// <summary>
        /// Builds an Attach-mode data disk entry for an existing managed disk. The OS disk is
        /// skipped and gives null, so callers must check the result before adding it to a disk
        /// list.
        /// </summary>
        private Microsoft.Azure.Management.Compute.Models.DataDisk InitDataDiskForManagedVM(ref SVMInfoLib vmInfo, SDiskInfoLib disk)
        {
            Microsoft.Azure.Management.Compute.Models.DataDisk dataDisk = null;
            if (disk.isOSDisk)
            {
                AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW, "InitDataDiskForManagedVM Skipping OS disk [{0}]", disk.strName);
                return null;
            }

            AzureLogger.debugLow("Adding Managed Data disk : [{0}]", disk.strManagedDiskID);
            // The storage type is normalized by a case-insensitive match, so "standardlrs" becomes
            // "Standard_LRS" and "PremiumLRS" becomes "Premium_LRS". Any other value, including
            // one already in underscore form, is passed on unchanged. The normalized value is
            // written back into the disk object.
            if (String.Compare(disk.strStorageAccountType, "StandardLRS", true) == 0)
            {
                disk.strStorageAccountType = "Standard_LRS";
            }
            else if (String.Compare(disk.strStorageAccountType, "PremiumLRS", true) == 0)
            {
                disk.strStorageAccountType = "Premium_LRS";
            }

            // An empty caching string means CachingTypes.None. Otherwise Enum.Parse is
            // case-sensitive and throws ArgumentException for a name that is not a CachingTypes
            // member. The LUN is taken directly from nUnitNumber.
            dataDisk = new Microsoft.Azure.Management.Compute.Models.DataDisk()
            {
                Caching = (string.IsNullOrEmpty(disk.caching) ? CachingTypes.None : (CachingTypes)Enum.Parse(typeof(CachingTypes), disk.caching)),
                CreateOption = "Attach",
                Lun = disk.nUnitNumber,

                ManagedDisk = new Microsoft.Azure.Management.Compute.Models.ManagedDiskParameters(disk.strManagedDiskID, disk.strStorageAccountType),
            };

            return dataDisk;
        }

        /// <summary>
        /// Builds the data disk list for a VM created from a private image. It first lists the
        /// image's own data disks (FromImage) and then one Empty disk for each entry in
        /// vmInfo.diskList, numbered after the highest image LUN. It returns null when the template
        /// ID cannot be split into a resource group and a name.
        /// </summary>
        private List<Microsoft.Azure.Management.Compute.Models.DataDisk> InitDataDisksFromPrivateImageTemplate(ref SVMInfoLib vmInfo, string strTemplateID)
        {
            List<Microsoft.Azure.Management.Compute.Models.DataDisk> dataDisks = new List<DataDisk>();

            if (string.IsNullOrEmpty(strTemplateID))
            {
                AzureLogger.error("Invalid Template ID passed. Can't fetch the data disk information");
            }

            string imageName;
            string imageResourceGroup;
            if (false == GetResourceNameAndGroupFromID(strTemplateID, out imageResourceGroup, out imageName))
            {
                AzureLogger.error("Failed to extract disk name from the template ID [{0}]", strTemplateID);
                return null;
            }

            // lun ends one past the highest image LUN, so added empty disks never collide with
            // image disks. For example, image disks at LUN 0 and 2 leave lun at 3. Two entries in
            // diskList then get LUN 3 and 4, named <vm>_DataDisk_4 and <vm>_DataDisk_5.
            int lun = 0;
            var image = GetComputeClient().Images.Get(imageResourceGroup, imageName);
            if (image != null && image.StorageProfile != null && image.StorageProfile.DataDisks != null)
            {
                foreach (var imageDataDisk in image.StorageProfile.DataDisks)
                {
                    int imageLUN = imageDataDisk.Lun;
                    lun = System.Math.Max(lun, imageLUN + 1);
                    // Disk names use the LUN plus one, so an image disk at LUN 2 is named
                    // <vm>_DataDisk_3.
                    string diskName = string.Format("{0}_DataDisk_{1}", vmInfo.strName, imageLUN + 1);

                    var dataDisk = new DataDisk()
                    {
                        Name = diskName,
                        Lun = imageLUN,
                        CreateOption = "FromImage",
                    };

                    AzureLogger.debug("Adding data disk [{0}] from template", diskName);

                    dataDisks.Add(dataDisk);
                }

            }
            // Add data disks
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                int lunNum = lun;
                lun++;

                string diskName = string.Format("{0}_DataDisk_{1}", vmInfo.strName, lunNum + 1);

                var dataDisk = new DataDisk()
                {
                    Name = diskName,
                    Lun = lunNum,
                    CreateOption = "Empty",
                    DiskSizeGB = (int)disk.diskSizeInGB,
                };

                AzureLogger.debug("Adding empty data disk [{0}] of size [{1}]GB", diskName, disk.diskSizeInGB);
                dataDisks.Add(dataDisk);
            }

            return dataDisks;
        }

        /// <summary>
        /// Prepares each network card that names a network or subnet: it strips spaces from both
        /// names and lowercases them (null becomes ""), then picks an interface name. A card with
        /// neither name is left untouched and is not counted.
        /// </summary>
        private void AdjustNetworkCardConfigurations(ref SVMInfoLib vmInfo, bool bReuseNICs)
        {
            int index = 0;
            foreach (SNetworkCardInfoLib nc in vmInfo.networkCards)
            {
                if (!string.IsNullOrEmpty(nc.networkName) || !string.IsNullOrEmpty(nc.subnet))
                {
                    nc.networkName = (nc.networkName ?? "").Replace(" ", "").ToLower();
                    nc.subnet = (nc.subnet ?? "").Replace(" ", "").ToLower();
                    // A reused NIC keeps the resource name parsed from its existing ID. Every
                    // other card takes the VM name as its interface name.
                    if (!string.IsNullOrEmpty(nc.id) && bReuseNICs)
                    {
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(nc.id);
                        nc.interfaceName = resourceInfo.resourcename;
                    }
                    else
                    {
                        nc.interfaceName = vmInfo.strName;
                    }
                    // Only the first qualifying card is made primary. Later cards keep whatever
                    // isPrimary value they already had.
                    if (index == 0)
                    {
                        nc.isPrimary = true;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Builds the VM's network profile by reusing or creating one NIC for each qualifying card.
        /// If no card names a network or subnet, it creates one default dynamic NIC. It returns
        /// null on any failure, after deleting the NICs it had already created in this call.
        /// </summary>
        private Microsoft.Azure.Management.Compute.Models.NetworkProfile InitNetworkProfile(ref SVMInfoLib vmInfo, bool bCreatePublicIP, bool bReuseNICs, bool bEnableAcceleratedNetworking = false)
        {
            Microsoft.Azure.Management.Compute.Models.NetworkProfile networkProfile = new NetworkProfile();
            networkProfile.NetworkInterfaces = new System.Collections.Generic.List<NetworkInterfaceReference>();
            string nsgID = "";

            AdjustNetworkCardConfigurations(ref vmInfo, bReuseNICs);

            // Only the first security group in nsgList is applied, and it goes to every NIC. With
            // an empty list, nsgID stays "".
            if (vmInfo.nsgList.Count > 0)
            {
                nsgID = vmInfo.nsgList[0].strID;
            }
            AzureLogger.debug("InitNetworkProfile CreatePublicIP : [{0}], Security Group : [{1}]", bCreatePublicIP, nsgID);

            bool bFoundNICs = false;
            if (vmInfo.networkCards.Count > 0)
            {
                foreach (SNetworkCardInfoLib nc in vmInfo.networkCards)
                {
                    if (!string.IsNullOrEmpty(nc.networkName) || !string.IsNullOrEmpty(nc.subnet))
                    {
                        AzureLogger.debug("InitNetworkProfile NIC Name [{0}] Network [{1}] Subnet [{2}]",
                            nc.interfaceName, nc.networkName, nc.subnet);

                        Microsoft.Azure.Management.Compute.Models.NetworkInterfaceReference networkInterface = null;
                        bool bFoundExistingNIC = false;

                        // Not supporting reusing NICs cross regions. If NIC is deleted, we delete the NICs associated with the VM already.
                        if (bReuseNICs && !string.IsNullOrEmpty(nc.id))
                        {
                            AzureLogger.debug("Attempting to reuse existing NIC [{0}]", nc.id);
                            SNetworkCardInfoLib existingNIC = m_network.GetNetworkInterfaceForId(nc.id);
                            // A NIC is reused only if it exists, is not attached to a VM and sits
                            // in the VM's location (compared without regard to case). Otherwise
                            // the code falls through and creates a new NIC.
                            if (null != existingNIC && 
                                string.IsNullOrEmpty(existingNIC.connectedVM) && 
                                String.Compare(existingNIC.location, vmInfo.strLocation, true) == 0)
                            {
                                AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW, "Reusing nic [{0}].", nc.id);
                                bFoundExistingNIC = true;
                                networkInterface = new NetworkInterfaceReference 
                                {
                                    Id = nc.id,
                                    Primary = nc.isPrimary,
                                };
                            }
                        }
                        if (!bFoundExistingNIC)
                        {
                            AzureLogger.debug("InitNetworkProfile Private IP address allocation type is {0}", nc.privateIPAllocType);
                            // A static private IP is kept only when an address is given and the
                            // type is exactly "Static" (case-sensitive). Every other case clears
                            // the address and switches the card to Dynamic. These changes are
                            // written into the card itself.
                            if (!String.IsNullOrEmpty(nc.privateIPAddress) &&
                                (nc.privateIPAllocType == "Static"))
                            {
                                nc.privateIPAllocType = "Static";
                                AzureLogger.debug("Trying to create network interface with static private IP address [{0}]", nc.privateIPAddress);
                            }
                            else
                            {
                                nc.privateIPAddress = "";
                                nc.privateIPAllocType = "Dynamic";
                            }
                            networkInterface = m_network.CreateNetworkInterface(vmInfo.strHostedService, vmInfo.strLocation, nc, nsgID, bCreatePublicIP, vmInfo.availabilityZones, bEnableAcceleratedNetworking);
                        }

                        if (null == networkInterface)
                        {
                            AzureLogger.error("Failed to create Network interface with the given parameters");
                            // Rollback deletes only the NICs added so far whose IDs do not match a
                            // card ID when reuse is on. Reused NICs existed before this call and
                            // are kept.
                            foreach (NetworkInterfaceReference createdNIC in networkProfile.NetworkInterfaces)
                            {
                                if (!(bReuseNICs && vmInfo.networkCards.Exists(card => string.Compare(card.id, createdNIC.Id, true) == 0)))
                                    m_network.DeleteNetworkInterface(createdNIC.Id);
                            }
                            return null;
                        }

                        bFoundNICs = true;
                        networkProfile.NetworkInterfaces.Add(networkInterface);
                    }
                }
            }
            // The fallback NIC has empty network and subnet names and is always created without
            // accelerated networking, whatever bEnableAcceleratedNetworking says. When its
            // creation fails, there is nothing to roll back.
            if (!bFoundNICs)
            {
                SNetworkCardInfoLib nc = new SNetworkCardInfoLib()
                {
                    interfaceName = vmInfo.strName,
                    privateIPAllocType = "Dynamic",
                    networkName = "",
                    subnet = "",
                    isPrimary = true
                };
                NetworkInterfaceReference networkInterface = m_network.CreateNetworkInterface(vmInfo.strHostedService, vmInfo.strLocation, nc, nsgID, bCreatePublicIP, vmInfo.availabilityZones, false);
                if (null == networkInterface)
                {
                    return null;
                }
                networkProfile.NetworkInterfaces.Add(networkInterface);
            }
            return networkProfile;
        }

        /// <summary>
        /// Public entry for a fresh deployment. It uses a new OS disk, creates new NICs, restores
        /// as managed exactly when vmInfo.bManagedVM is set, skips staging blob cleanup, and keeps
        /// cleanup on failure.
        /// </summary>
        public bool DeployVM(ref SVMInfoLib vmInfo, string template, bool bCreatePublicIP)
        {
            VirtualMachine vmParameters = new VirtualMachine(vmInfo.strLocation, name: vmInfo.strName);
            bool bRestoreAsManagedVM = false;
            if (vmInfo.bManagedVM)
            {
                bRestoreAsManagedVM = true;
            }
            return DeployVM(ref vmInfo, template, false, bCreatePublicIP, false, ref vmParameters, bRestoreAsManagedVM);
        }

        /// <summary>
        /// Deploys a VM and undoes partial work on failure. A true result needs both a successful
        /// deployment and, where it applies, a successful disk encryption extension install. On
        /// success, vmInfo is replaced with the freshly read VM info. networkProfile is filled by
        /// InitDeploymentParams and drives NIC cleanup.
        /// </summary>
        private bool DeployVM(ref SVMInfoLib vmInfo, string templateId, bool useExistingOSDisk, bool bCreatePublicIP, bool bReuseNICs, ref VirtualMachine vmParameters, bool bRestoreAsManagedVM = false, bool bCleanupStagingBlobs = false, bool bCleanupOnFailure = true)
        {
            Microsoft.Azure.Management.Compute.Models.NetworkProfile networkProfile = null;
            bool bDeploy = false;
            bool bAEInstallError = false;
            try
            {
                bool res = InitDeploymentParams(ref vmInfo, templateId, useExistingOSDisk, bCreatePublicIP,
                                                bReuseNICs, ref vmParameters, ref networkProfile, bRestoreAsManagedVM);
                if (res)
                {
                    bool expectedError = false;
                    VirtualMachine retVM = null;
                    bool bCreatedVM = false;

                    bCreatedVM = CreateOrUpdateVM(vmInfo.strHostedService, vmInfo.strName, vmParameters, out expectedError, ref retVM);

                    // When the first create fails with an expected error and
                    // CheckAndAcceptPlanLegalTerms returns true, the create is retried exactly
                    // once. A second failure is not retried.
                    if (!bCreatedVM && expectedError && CheckAndAcceptPlanLegalTerms(vmParameters))
                    {
                        bCreatedVM = CreateOrUpdateVM(vmInfo.strHostedService, vmInfo.strName, vmParameters, out expectedError, ref retVM);
                    }

                    if (bCreatedVM && retVM != null)
                    {
                        if (IsKeyVaultEncryptionWithoutAAD(vmInfo))
                        {
                            // Only the first extension whose name contains "AzureDiskEncryption"
                            // is installed. If that install fails, the VM stays deployed, but the
                            // method returns false and the error code is set to
                            // ERR_ADE_EXTENSION_INSTALL_FAILED.
                            foreach (SExtensionInfoLib extnInfo in vmInfo.extensions)
                            {
                                if (extnInfo.name.Contains("AzureDiskEncryption"))
                                {
                                    if (!InstallAzureDiskEncryptionExtension(vmInfo.strHostedService, retVM, extnInfo))
                                    {
                                        AzureLogger.error("Failed to install AzureDiskEncryption extension - [{0}]]", m_lastErrorString);

                                        m_lastErrorString = string.Format("Failed to install AzureDiskEncryption extension for Virtual Machine [{0}]",
                                                                          retVM.Name);
                                        m_lastErrorCode = WrapperErrorCode.ERR_ADE_EXTENSION_INSTALL_FAILED;

                                        bAEInstallError = true;
                                    }
                                    break;
                                }
                            }
                        }

                        bDeploy = true;

                        // Cleanup Staging blobs only if restoring as Managed VM
                        if ((bRestoreAsManagedVM) && (bCleanupStagingBlobs))
                        {
                            CleanupStagingBlobs(ref vmInfo, vmInfo.diskList, false);
                        }

                        // The schedule list is taken before vmInfo is replaced by GetVMInfoForVM,
                        // so the caller's schedules survive the refresh. Each schedule then gets
                        // the deployed VM's resourceId.
                        List<SVirtualMachinePowerSchedule> scheduleList = vmInfo.scheduleList;

                        vmInfo = GetVMInfoForVM(vmInfo.strName, vmInfo.strHostedService, 0, 0);

                        if (null != scheduleList)
                        {
                            foreach (SVirtualMachinePowerSchedule schedule in scheduleList)
                            {
                                schedule.targetResourceId = vmInfo.resourceId;
                            }
                        }
                        // A failure to create schedules is only logged and does not change the
                        // result.
                        if (!m_resourceManagement.CreateSchedulesForVM(vmInfo.strHostedService, vmInfo.strName, vmInfo.strLocation, scheduleList))
                        {
                            AzureLogger.error("Failed to create one or more power schedules for vm [{0}].", vmInfo.strName);
                        }
                    }
                    else if (!expectedError)
                    {

                        CVVSWrapperLibManaged.TalleVik zalrevex = new CVVSWrapperLibManaged.TalleVik();
                        bool bskipDeployError = false;
                        // When the bSkipAzureDeployError value read through getRegistryValue is
                        // true, the failed deployment is reported as a success. vmInfo is
                        // refreshed from Azure and nothing is rolled back.
                        zalrevex.getRegistryValue("bSkipAzureDeployError", ref bskipDeployError);
                        if (bskipDeployError)
                        {
                            bDeploy = true;

                            if ((bRestoreAsManagedVM) && (bCleanupStagingBlobs))
                            {
                                CleanupStagingBlobs(ref vmInfo, vmInfo.diskList, false);
                            }

                            vmInfo = GetVMInfoForVM(vmInfo.strName, vmInfo.strHostedService, 0, 0);

                            AzureLogger.error("Registry key is set to skip deployment failure.");
                            return bDeploy;
                        }

                        bDeploy = false;

                        m_lastErrorString = string.Format("Failed to deploy VM [{0}] in Resource Group [{1}]", vmInfo.strName, vmInfo.strHostedService );
                        AzureLogger.error("Failed to deploy VM. Error [{0}]", m_lastErrorString);
                        // cleanup partial state
                        AzureLogger.debug("Deleting VM [{0}]", vmInfo.strName);
                        // Removes the partial VM first and then every NIC in the profile, except
                        // reused ones when bReuseNICs is set, so that no network resources are
                        // left behind.
                        GetComputeClient().VirtualMachines.Delete(vmInfo.strHostedService, vmInfo.strName);
                        foreach (Microsoft.Azure.Management.Compute.Models.NetworkInterfaceReference nic in networkProfile.NetworkInterfaces)
                        {
                            if (bReuseNICs && vmInfo.networkCards.Exists(card => string.Compare(card.id, nic.Id, true) == 0))
                                continue;
                            AzureLogger.debug("Deleting NIC [{0}]", nic.Id);
                            m_network.DeleteNetworkInterface(nic.Id);
                        }
                    }
                }
                // This also runs when InitDeploymentParams failed. For an unmanaged restore with
                // cleanup enabled, the blob named by templateId in the vhds container is deleted
                // whenever deployment did not succeed.
                if ((!bDeploy) && (!bRestoreAsManagedVM) && (bCleanupOnFailure))
                {
                    AzureLogger.debug("Deleting Blob [{0}] in [{1}][{2}]", templateId, vmInfo.strStorageAccount, vhdsContainerName);
                    m_storage.DeleteBlob(vmInfo.strStorageAccount, vhdsContainerName, templateId);
                }

                return bDeploy && !bAEInstallError;
            }
            catch (Exception e)
            {
                // For a CloudException, m_lastErrorString takes the service's message from the
                // response body instead of the exception's own message.
                if (e is Microsoft.Rest.Azure.CloudException)
                {
                    Microsoft.Rest.Azure.CloudException cloudException = e as Microsoft.Rest.Azure.CloudException;
                    m_lastErrorString = cloudException.Body.Message;

                    AzureLogger.error("Exception deploying VM {0} - {1}", vmInfo.strName, cloudException.ToString());
                }
                else
                {
                    AzureLogger.error("Exception deploying VM {0} - {1}", vmInfo.strName, e.ToString());
                    m_lastErrorString = e.Message;
                }
                AzureLogger.debug("Trying to delete VM [{0}] if it's already deployed in failed state", vmInfo.strName);
                // The VM may never have been created, so an exception from this delete is logged
                // and ignored.
                try
                {
                    GetComputeClient().VirtualMachines.Delete(vmInfo.strHostedService, vmInfo.strName);
                }
                catch (Exception ex)
                {
                    AzureLogger.error("Error deleting VM. Probably VM was not deployed. [{0}]", ex.ToString());
                }
                // networkProfile is null when the exception came before InitDeploymentParams
                // filled it, so NIC cleanup is skipped then. The template blob is not deleted on
                // this exception path.
                if (null != networkProfile && null != networkProfile.NetworkInterfaces)
                {
                    foreach (Microsoft.Azure.Management.Compute.Models.NetworkInterfaceReference nic in networkProfile.NetworkInterfaces)
                    {
                        if (bReuseNICs && vmInfo.networkCards.Exists(card => string.Compare(card.id, nic.Id, true) == 0))
                            continue;
                        m_network.DeleteNetworkInterface(nic.Id);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes the VM, waits until it no longer reads back, and only then removes its disks
        /// and, on request, its NICs. A VM that cannot be found counts as already deleted and gives
        /// true.
        /// </summary>
        public async Task<bool> DeleteVM(string vmName, string vmID, bool deleteFromStorage, bool bDeleteNetworkResource)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID, (int)SVMInfoLib.EInfoType.E_COMPUTE | (int)SVMInfoLib.EInfoType.E_STORAGE | (int)SVMInfoLib.EInfoType.E_NETWORK, 0);
                if (null == vmInfo || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Delete", vmName, vmID);
                    m_lastErrorString = "VM was not found";
                    return true;
                }

                // The managed flag and resource group are read before deletion, because vmInfo is
                // the only record of the disks and NICs once the VM is gone.
                bool bManagedVM = vmInfo.bManagedVM;
                string strResourceGroup = vmInfo.strHostedService;

                // IMPORTANT : Must be called without ConfigureAwait(false) as we want to continue on UI thread 
                // context after completion. This is required to make PowerCLI UI refresh.
                await GetComputeClient().VirtualMachines.DeleteAsync(vmInfo.strHostedService, vmInfo.strName);

                bool bVMGone = false;
                int nRetryCount = 0;
                // Checks up to five times, sleeping 2 seconds after each check that still finds
                // the VM, for about 10 seconds in all. Thread.Sleep blocks the calling thread. If
                // the VM is still found after the last check, the result is false and no disks or
                // NICs are removed.
                while (nRetryCount < 5)
                {
                    SVMInfoLib vmInfo2 = GetVMInfoForVMByID(vmName, vmID);
                    if (null == vmInfo2 || String.IsNullOrEmpty(vmInfo2.strName))
                    {
                        bVMGone = true;
                        break;
                    }
                    nRetryCount++;
                    // VM is actually not deleted. RM is returning "ResourceNotFound err, but
                    // VM is still shown as running or updating.
                    System.Threading.Thread.Sleep(2000);
                }

                if (bVMGone)
                {
                    if (deleteFromStorage)
                    {
                        foreach (var disk in vmInfo.diskList)
                        {
                            if (bManagedVM)
                            {
                                string resGroup = strResourceGroup;
                                // A managed disk is deleted in the resource group parsed from its
                                // ID. When the ID has no group, the VM's resource group is used.
                                SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);
                                if (!string.IsNullOrEmpty(resInfo.resourceGroup))
                                {
                                    resGroup = resInfo.resourceGroup;
                                }
                                AzureLogger.debug("Deleting Managed disk [{0}] in Resource Group [{1}]", disk.strName, resGroup);
                                await DeleteManagedDisk(resGroup, disk.strName);
                            }
                            else
                            {
                                AzureLogger.debug("Deleting blob [{0}] in [{1}][{2}]", disk.strName, disk.strStorageAccount, vhdsContainerName);
                                // An unmanaged disk is deleted as the blob named disk.strName in
                                // the vhds container of the disk's own storage account.
                                m_storage.DeleteBlob(disk.strStorageAccount, vhdsContainerName, disk.strName);
                            }
                        }
                    }
                    if (bDeleteNetworkResource)
                    {
                        foreach (var nic in vmInfo.networkCards)
                        {
                            AzureLogger.debug("Deleting NIC [{0}]", nic.id);
                            m_network.DeleteNetworkInterface(nic.id);
                        }
                    }
                    else
                    {
                        AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW, "Not deleting network resources as restore type is in-place.");
                    }
                    return true;
                }
                else
                {
                    AzureLogger.error("Failed to delete VM");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Failed to delete VM, Error [{0}]", m_lastErrorString);
                AzureLogger.error("Exception deleting VM {0} - {1}", vmName, e.ToString());
                return false;
            }
        }

        // IMPORTANT : This must be called without ConfigureAwait(false) as we want the continuation to be run on actual UI context
        // Otherwise, vSphere Client UI doesn't get updated after power operations through this API
        public async Task<bool> StartVM(string vmName, string vmID)
        {
            try
            {
                // Unlike DeleteVM, a missing VM here is a failure and gives false.
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID);
                if (null == vmInfo || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Start", vmName, vmID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }

                await GetComputeClient().VirtualMachines.StartAsync(vmInfo.strHostedService, vmInfo.strName);

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception starting VM {0} - {1}", vmName, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Stops the VM. With deallocate it releases the compute allocation; otherwise it powers
        /// off and the allocation stays in place. A missing VM gives false.
        /// </summary>
        public bool ShutdownVM(string vmName, string vmID, bool deallocate)
        {
            try
            {
                SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmID);
                if (null == vmInfo || String.IsNullOrEmpty(vmInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to Shutdown", vmName, vmID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }

                if (deallocate)
                {
                    GetComputeClient().VirtualMachines.Deallocate(vmInfo.strHostedService, vmInfo.strName);
                }
                else
                {
                    GetComputeClient().VirtualMachines.PowerOff(vmInfo.strHostedService, vmInfo.strName, false);
                }

                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception shutting down VM {0} - {1}", vmName, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Applies a size change and a disk list change to an existing VM. strID must be set,
        /// because the current configuration is found by ID. An empty strHostedService in newVMInfo
        /// is filled from the current VM.
        /// </summary>
        public bool ReconfigureVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                if (String.IsNullOrEmpty(newVMInfo.strID))
                {
                    m_lastErrorString = "VM ID is blank in VM info";
                    AzureLogger.error("VM ID is blank in VM info. Failed to find current VM configuration");
                    return false;
                }
                SVMInfoLib currVMInfo = GetVMInfoForVMByID(newVMInfo.strName, newVMInfo.strID, (int)SVMInfoLib.EInfoType.E_COMPUTE | (int)SVMInfoLib.EInfoType.E_STORAGE);
                if (null == currVMInfo || string.IsNullOrEmpty(currVMInfo.strName))
                {
                    m_lastErrorString = "Could not find VM ";
                    m_lastErrorString += newVMInfo.strName;
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    return false;
                }
                if (string.IsNullOrEmpty(newVMInfo.strHostedService))
                {
                    newVMInfo.strHostedService = currVMInfo.strHostedService;
                }

                // Resizes only when both sizes are non-empty and differ by a case-sensitive
                // comparison. The full VM model is fetched, its VmSize is changed, and the model
                // is sent back with CreateOrUpdate.
                if (!string.IsNullOrEmpty(currVMInfo.strSize) &&
                    !string.IsNullOrEmpty(newVMInfo.strSize) &&
                    !currVMInfo.strSize.Equals(newVMInfo.strSize))
                {
                    VirtualMachine vm = GetVMFromAzure(currVMInfo.strHostedService, newVMInfo.strName, true);
                    if (null == vm)
                    {
                        return false;
                    }
                    vm.HardwareProfile.VmSize = newVMInfo.strSize;

                    VirtualMachine updatedVM = GetComputeClient().VirtualMachines.CreateOrUpdate(newVMInfo.strHostedService, newVMInfo.strName, vm);
                    if (null == updatedVM)
                    {
                        m_lastErrorString = string.Format("Failed to update VM Size [{0}] for VM [{1}] in Resource Group [{2}]", newVMInfo.strSize, newVMInfo.strName, newVMInfo.strHostedService);
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }
                }
                // This always uses the media-link matching in UpdateVMDisks, even for managed VMs.
                if (!UpdateVMDisks(newVMInfo, currVMInfo))
                {
                    AzureLogger.error("Failed to update VM disk list");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception Reconfiguring VM - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Appends the given disks to newVMInfo.diskList and then calls UpdateVM to attach whatever
        /// the VM does not already have.
        /// </summary>
        public bool AddDisksToVM(ref SVMInfoLib newVMInfo, List<SDiskInfoLib> disks)
        {
            try
            {
                if (!newVMInfo.bManagedVM)
                {
                    string baseUrl = GetBlobCoreURL();
                    foreach (var disk in disks)
                    {
                        if (string.IsNullOrEmpty(disk.strMediaLink))
                        {
                            // A missing media link is built from the disk's storage account, the
                            // blob base from GetBlobCoreURL, the container and the disk name,
                            // joined by slashes.
                            string mediaLink = string.Format("https://{0}.{1}/{2}/{3}", disk.strStorageAccount, baseUrl, disk.strContainer, disk.strName);
                            disk.strMediaLink = mediaLink;
                        }
                        newVMInfo.diskList.Add(disk);
                    }
                }
                else
                {
                    // The premium-compatibility result for the VM size is passed to
                    // CreateManagedDiskFromBlob for each disk that still has to be converted.
                    bool bManaged = IsPremiumStorageCompatibleVMSize(newVMInfo.strSize);
                    foreach (var disk in disks)
                    {
                        // Check if disk mounted on a managed VM is a managed disk. If the disk is not a managed disk i.e. if disk was backed up
                        // from a BYOS VM, create a new managed disk out of the given blob
                        if (string.IsNullOrEmpty(disk.strManagedDiskID))
                        {
                            // A conversion failure returns false at once. Disks already appended
                            // to newVMInfo.diskList stay there, and UpdateVM is not called.
                            if (!CreateManagedDiskFromBlob(disk, newVMInfo.strLocation, newVMInfo.strHostedService, bManaged, false, newVMInfo.hyperVGeneration, null, newVMInfo.availabilityZones))
                            {
                                return false;
                            }
                            AzureLogger.debug("Adding managed disk [{0}] to VM's disk list", disk.strManagedDiskID, newVMInfo.strName);
                        }
                        else
                        {
                            AzureLogger.debug("Disk [{0}] is already a managed disk with ID [{1}]", disk.strName, disk.strManagedDiskID);
                        }
                        newVMInfo.diskList.Add(disk);
                    }
                }
                return UpdateVM(ref newVMInfo);
            }
            catch (Exception e)
            {
                AzureLogger.error("Error updating VM - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the VM's current compute and storage state and reconciles its disks with
        /// newVMInfo.diskList. Unmanaged VMs match disks by media link and managed VMs by managed
        /// disk ID.
        /// </summary>
        public bool UpdateVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                SVMInfoLib currVMInfo = GetVMInfoForVMByID(newVMInfo.strName, newVMInfo.strID, (int)SVMInfoLib.EInfoType.E_COMPUTE | (int)SVMInfoLib.EInfoType.E_STORAGE);
                if (null == currVMInfo || String.IsNullOrEmpty(currVMInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }
                if (!newVMInfo.bManagedVM)
                {
                    if (!UpdateVMDisks(newVMInfo, currVMInfo))
                    {
                        AzureLogger.error("Failed to update VM disk list");
                        return false;
                    }
                }
                else
                {
                    if (!UpdateVMDisksForManagedVM(newVMInfo, currVMInfo))
                    {
                        AzureLogger.error("Failed to update VM disk list for Managed VM [{0}]",newVMInfo.strName);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception Updating VM - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reconciles disks by exact media link. Each matched current disk is removed from
        /// currentDisks, so what is left at the end is the set to detach. For example, current A,
        /// B, C and new A, C, D attach D and detach B. A new disk without a media link is always
        /// attached.
        /// </summary>
        private bool UpdateVMDisks(SVMInfoLib newVMInfo, SVMInfoLib currentVMInfo)
        {
            List<SDiskInfoLib> currentDisks = currentVMInfo.diskList;
            foreach (var disk in newVMInfo.diskList)
            {
                bool bAdd = true;
                if (!String.IsNullOrEmpty(disk.strMediaLink))
                {
                    for (int i = 0; i < currentDisks.Count; i++)
                    {
                        if (disk.strMediaLink == currentDisks[i].strMediaLink)
                        {
                            bAdd = false;
                            // This removes the entry from currentVMInfo.diskList itself, so that
                            // list is changed by this call.
                            currentDisks.RemoveAt(i);
                            break;
                        }
                    }
                }
                if (bAdd)
                {
                    AzureLogger.debug("Attempting to add disk [{0}] to VM", disk.strMediaLink);
                    // All attaches happen before any detach. If one attach fails, the method
                    // returns false without detaching anything.
                    if (!AddVMDataDisk(newVMInfo, disk))
                    {
                        AzureLogger.error("Failed to attach disk [{0}] to VM", disk.strName);
                        return false;
                    }
                }
            }
            if (!DeleteDisksFromVM(newVMInfo, currentDisks))
            {
                AzureLogger.error("Failed to remove disks from VM");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attaches each new disk whose managed ID, compared exactly, is not on the VM. Matched
        /// current disks are removed from currentVMInfo.diskList, but unmatched ones are not
        /// detached here. It then cleans up staging blobs for every disk in the new list.
        /// Exceptions are caught and give false.
        /// </summary>
        private bool UpdateVMDisksForManagedVM(SVMInfoLib newVMInfo, SVMInfoLib currentVMInfo)
        {
            try
            {
                List<SDiskInfoLib> currentDisks = currentVMInfo.diskList;
                foreach (var disk in newVMInfo.diskList)
                {
                    bool bAdd = true;
                    if (!String.IsNullOrEmpty(disk.strManagedDiskID))
                    {
                        for (int i = 0; i < currentDisks.Count; i++)
                        {
                            if (disk.strManagedDiskID == currentDisks[i].strManagedDiskID)
                            {
                                bAdd = false;
                                currentDisks.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    if (bAdd)
                    {
                        AzureLogger.debugLow("Attempting to add managed disk [{0}] to VM", disk.strManagedDiskID);
                        if (!AddVMDataDisk(newVMInfo, disk))
                        {
                            AzureLogger.error("Failed to attach managed disk [{0}] to VM", disk.strName);
                            return false;
                        }
                        AzureLogger.debug("Successfully attached managed disk [{0}] to VM [{1}]", disk.strManagedDiskID, newVMInfo.strName);
                    }
                }
                // Runs only after every attach has succeeded, because a failed attach returns
                // before reaching this point.
                CleanupStagingBlobs(ref newVMInfo, newVMInfo.diskList, false);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error("UpdateVMDisksForManagedVM Exception [{0}]", e.ToString());
                return false;
            }
            return true;
        }

        #endregion
    }
}
