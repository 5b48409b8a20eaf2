/*
 * Changes existing cloud VMs in place. ReconfigureVM resizes a machine and then reconciles its
 * data disks, while AddDisksToVM appends disks to the desired list and hands it to UpdateVM for
 * the same reconciliation. Reconciliation diffs the desired disk list against a fresh read of the
 * VM: blob disks are matched by media link, managed disks by label and resource group. Leftover
 * disks are then detached through DeleteDisksFromVM, and new ones are attached one at a time
 * through AddVMDataDisk, each a read-modify-write of the whole VM. Failures return false and leave
 * the reason in m_lastErrorString. The remaining methods deploy a VM from a restored OS disk,
 * clean up staging blobs, delete managed disks and look up machine sizes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Management.Compute;
using CVVSWrapperLibManaged;
using Microsoft.WindowsAzure.Management.Storage;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Network;
using System.Net.Http;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using VirtualMachines = AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using ManagedDisks = AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;


namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Resizes the VM first and then reconciles its data disks, so a resize that fails stops
        /// before any disk is touched. On success the caller's newVMInfo is replaced by a fresh
        /// read of the VM. Any failure returns false with the reason in m_lastErrorString or
        /// LastErrorString.
        /// </summary>
        public bool ReconfigureVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                // The ID is the only key used to find the live VM, so without it there is no
                // baseline to compare against.
                if (string.IsNullOrEmpty(newVMInfo.strID))
                {
                    m_lastErrorString = "VM ID is blank in VM info";
                    AzureLogger.error("VM ID is blank in VM info. Failed to find current VM configuration");
                    return false;
                }

                WrapperErrorCode wrapperErrorCode;
                // Reads the live VM with its disks, NICs and public IPs; its disk list is the
                // baseline that the disk reconciliation diffs against.
                SVMInfoLib currentVMInfo = GetVMInfoForVMByID(newVMInfo.strID, (ulong)(InfoLevel.InfoLevel_Disks |
                                                                                       InfoLevel.InfoLevel_NICs |
                                                                                       InfoLevel.InfoLevel_PublicIPs),
                                                                  0,
                                                                  out wrapperErrorCode);

                // A null result and an entry with no name both mean the ID did not resolve to a
                // VM.
                if (currentVMInfo == null || string.IsNullOrEmpty(currentVMInfo.strName))
                {
                    m_lastErrorString = "Could not find VM ";
                    m_lastErrorString += newVMInfo.strName;
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    return false;
                }

                //
                // If resource group is missing from the input update parameters,
                // default to the current resource group as RG can't be changed for existing VM.
                //
                if (string.IsNullOrEmpty(newVMInfo.strHostedService))
                {
                    newVMInfo.strHostedService = currentVMInfo.strHostedService;
                }

                // Update the size of the VM if the desired size is different from the current one
                if (!string.IsNullOrEmpty(currentVMInfo.strSize) &&
                    !string.IsNullOrEmpty(newVMInfo.strSize) &&
                    currentVMInfo.strSize.Equals(newVMInfo.strSize) == false)
                {
                    // Resizes only when both sizes are known and differ by exact, case-sensitive
                    // comparison. For example, current Standard_D2 and requested Standard_D4
                    // trigger a resize, while a blank requested size leaves the VM as it is.
                    if (VMOps.UpdateVMSize(newVMInfo.strHostedService, newVMInfo.strName, newVMInfo.strSize) == false)
                    {
                        // Wraps the error text left by the resize call, so the caller sees both
                        // the context and the underlying reason.
                        LastErrorString = string.Format("Failed to update VM Size [{0}] for VM [{1}] in Resource Group [{2}].  {3}",
                                                        newVMInfo.strSize,
                                                        newVMInfo.strName,
                                                        newVMInfo.strHostedService,
                                                        LastErrorString);
                        AzureLogger.Error("Failed to update VM Size [{0}] for VM [{1}] in Resource Group [{2}]",
                                          newVMInfo.strSize,
                                          newVMInfo.strName,
                                          newVMInfo.strHostedService);
                        return false;
                    }
                }

                //
                // Update the disk list for the VM
                //
                if (currentVMInfo.bManagedVM == false)
                {
                    // The branch follows the live VM's bManagedVM flag, not the caller's: blob VMs
                    // are matched by media link, managed VMs by disk label and resource group.
                    if (UpdateVMDisks(newVMInfo, currentVMInfo) == false)
                    {
                        AzureLogger.error("Failed to update VM disk list");
                        return false;
                    }
                }
                else
                {
                    if (UpdateVMDisksForManagedVM(newVMInfo, currentVMInfo) == false)
                    {
                        AzureLogger.error("Failed to update VM disk list");
                        return false;
                    }
                }

                // Update the newVMInfo with the latest VM data
                newVMInfo = GetVMInfoForVMByID(newVMInfo.strID, (ulong)(InfoLevel.InfoLevel_Disks |
                                                                        InfoLevel.InfoLevel_NICs |
                                                                        InfoLevel.InfoLevel_PublicIPs),
                                              0,
                                              out wrapperErrorCode);

                return true;
            }
            catch (Exception x)
            {
                m_lastErrorString = x.Message;
                AzureLogger.error("Exception Reconfiguring VM - {0}", x.ToString());
                return false;
            }
        }

        /// <summary>
        /// Appends the given disks to newVMInfo.diskList, preparing each for its VM type, and then
        /// calls UpdateVM so the attached disks are reconciled with the extended list. newVMInfo is
        /// passed by ref and its list is changed in place, so disks appended before a failure stay
        /// in the caller's list.
        /// </summary>
        public bool AddDisksToVM(ref SVMInfoLib newVMInfo, List<SDiskInfoLib> disks)
        {
            try
            {
                // The branch follows newVMInfo.bManagedVM: blob disks need only a media link,
                // while managed disks may first need creating.
                if (!newVMInfo.bManagedVM)
                {
                    // The blob endpoint suffix is fetched once and reused for every disk.
                    string blobCoreURL = GetBlobCoreURL();
                    foreach (SDiskInfoLib disk in disks)
                    {
                        if (string.IsNullOrEmpty(disk.strMediaLink))
                        {
                            disk.strMediaLink =
                                string.Format("https://{0}.{1}/{2}/{3}",
                                            disk.strStorageAccount,
                                            blobCoreURL,
                                            disk.strContainer,
                                            disk.strName);
                        }
                        newVMInfo.diskList.Add(disk);
                    }
                }
                else
                {
                    //
                    // Managed disk code path
                    //

                    bool bCreatePremiumDisk = IsPremiumStorageCompatibleVMSize(newVMInfo.strLocation, newVMInfo.strSize);
                    
                    //
                    // If the disk is an unmanaged disk then ManagedDiskID is blank and we create a 
                    // managed disk from the seeding blob.
                    // If we are just attaching a managed disk to the VM then ManagedDiskID is 
                    // populated and no additional work is necessary
                    //
                    foreach (SDiskInfoLib disk in disks)
                    {
                        // A disk without a managed disk ID is turned into a managed disk from its
                        // blob, using the VM's location, resource group, hyper-V generation and
                        // availability zones. Premium creation depends on whether the VM size
                        // supports premium storage, worked out once for all disks.
                        if (string.IsNullOrEmpty(disk.strManagedDiskID))
                        {
                            if (CreateManagedDiskFromBlob(disk,
                                                          newVMInfo.strLocation,
                                                          newVMInfo.strHostedService,
                                                          bCreatePremiumDisk,
                                                          false,
                                                          newVMInfo.hyperVGeneration,
                                                          null,
                                                          newVMInfo.availabilityZones) == false)
                            {
                                // Stops at the first disk that cannot be created, before UpdateVM
                                // runs, so nothing is attached to the VM.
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

                // UpdateVM re-reads the VM and attaches only the list entries it cannot match to a
                // disk already on it.
                return UpdateVM(ref newVMInfo);
            }
            catch (Exception x)
            {
                AzureLogger.error("Error updating VM - {0}", x.ToString());
                m_lastErrorString = x.Message;
                return false;
            }
        }

        /// <summary>
        /// Reconciles the VM's data disks with newVMInfo.diskList against a fresh read of the VM.
        /// Unlike ReconfigureVM, it picks the blob or managed path from the caller's bManagedVM
        /// flag and leaves newVMInfo as it was passed.
        /// </summary>
        public bool UpdateVM(ref SVMInfoLib newVMInfo)
        {
            try
            {
                WrapperErrorCode wrapperErrorCode;
                // The live VM is read here rather than trusting the caller's list, so the diff
                // reflects the disks attached right now.
                SVMInfoLib currentVMInfo = GetVMInfoForVMByID(newVMInfo.strID, (ulong)(InfoLevel.InfoLevel_Disks |
                                                                                       InfoLevel.InfoLevel_NICs |
                                                                                       InfoLevel.InfoLevel_PublicIPs),
                                                              0,
                                                              out wrapperErrorCode);

                if (currentVMInfo == null || string.IsNullOrEmpty(currentVMInfo.strName))
                {
                    AzureLogger.error("Could not find VM [{0}][{1}] to update", newVMInfo.strName, newVMInfo.strID);
                    m_lastErrorString = "VM was not found";
                    return false;
                }

                //
                // Update the disk list for the VM
                //
                if (newVMInfo.bManagedVM == false)
                {
                    if (UpdateVMDisks(newVMInfo, currentVMInfo) == false)
                    {
                        AzureLogger.error("Failed to update VM disk list");
                        return false;
                    }
                }
                else
                {
                    if (UpdateVMDisksForManagedVM(newVMInfo, currentVMInfo) == false)
                    {
                        AzureLogger.error("Failed to update VM disk list for Managed VM [{0}]", newVMInfo.strName);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception x)
            {
                AzureLogger.error("Exception Updating VM - {0}", x.ToString());
                m_lastErrorString = x.Message;
                return false;
            }
        }

        /// <summary>
        /// Diffs by media link. Each desired disk that matches an attached disk is removed from
        /// currentDiskList, each unmatched one is attached at once, and whatever stays in
        /// currentDiskList afterwards is detached and its blob deleted. currentDiskList is the same
        /// list object as currentVMInfo.diskList, so that list is consumed. For example, attached
        /// {A,B} and desired {B,C} attach C, then detach and delete A.
        /// </summary>
        private bool UpdateVMDisks(SVMInfoLib newVMInfo, SVMInfoLib currentVMInfo)
        {
            // Determine the list of disks to delete and the list of disks to add
            List<SDiskInfoLib> currentDiskList = currentVMInfo.diskList;

            //
            // Go through the new VM's disk list. Disks that are not attached to the existing VM should be added
            //
            foreach (SDiskInfoLib newDisk in newVMInfo.diskList)
            {
                // A desired disk counts as new until a matching attached disk is found; a blank
                // media link can never match.
                bool bAddDisk = true;

                //
                // If the media link isnt populated then we cant do the comparison, so add the disk
                //
                if (string.IsNullOrEmpty(newDisk.strMediaLink) == false)
                {
                    for (int i = 0; i < currentDiskList.Count; ++i)
                    {
                        if (newDisk.strMediaLink == currentDiskList[i].strMediaLink)
                        {
                            bAddDisk = false;
                            // Removing the match makes the leftovers exactly the set to detach. A
                            // second desired disk with the same link then finds no match and is
                            // attached as well.
                            currentDiskList.RemoveAt(i);
                            break;
                        }
                    }
                }

                if (bAddDisk)
                {
                    AzureLogger.debug("Attempting to add disk [{0}] to VM", newDisk.strMediaLink);

                    // Attaching happens before any detach, so a failure here returns false with
                    // nothing removed from the VM, though disks attached earlier in the loop stay
                    // attached.
                    if (AddVMDataDisk(newVMInfo, newDisk) == false)
                    {
                        AzureLogger.error("Failed to attach disk [{0}] to VM", newDisk.strName);
                        return false;
                    }
                }
            }

            //
            // Any disks remaining in the current disk list should be removed from the VM
            //
            if (DeleteDisksFromVM(newVMInfo, currentDiskList) == false)
            {
                AzureLogger.error("Failed to remove disks from VM");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Diffs data disks by label and resource group, ignoring case, and leaves OS disks out on
        /// both sides. Leftover attached disks are detached and deleted first, then new disks are
        /// attached one by one, and finally the staging blobs behind the desired disks are removed.
        /// Exceptions are caught and reported as false with the message in m_lastErrorString.
        /// </summary>
        private bool UpdateVMDisksForManagedVM(SVMInfoLib newVMInfo, SVMInfoLib currentVMInfo)
        {
            try
            {
                AzureLogger.DebugLow("UpdateVMDisksForManagedVM", "Updating disks for VM [{0}] in resource group [{1}]",
                                     currentVMInfo.strName, currentVMInfo.strHostedService);
                AzureLogger.DebugDetailed("UpdateVMDisksForManagedVM", "Existing VM Info [{0}]", currentVMInfo.ToString());
                AzureLogger.DebugDetailed("UpdateVMDisksForManagedVM", "Updated VM Info [{0}]", newVMInfo.ToString());

                //
                // We cant match on ManagedDiskID because in the case when during clone, the disk ends up in a different resource group than the existing disk.
                // So, we need to match on the ManagedDiskName
                //
                List<SDiskInfoLib> disksToDeleteFromVM = currentVMInfo.diskList.Where((SDiskInfoLib disk) => disk.isOSDisk == false).ToList();
                List<SDiskInfoLib> disksToAttachToVM = new List<SDiskInfoLib>();

                foreach (SDiskInfoLib disk in newVMInfo.diskList)
                {
                    // OS disks are never attached or detached by this method.
                    if (disk.isOSDisk == false)
                    {
                        //
                        // We dont need to do anything if the the same disk is part of this VM
                        // because we dont support detach/attach in the same session
                        //
                        var thisDisk = currentVMInfo.diskList
                            .Where((currentDiskItem) => currentDiskItem.strDiskLabel.Equals(disk.strDiskLabel, StringComparison.InvariantCultureIgnoreCase) &&
                                                        currentDiskItem.strResourceGroup.Equals(disk.strResourceGroup, StringComparison.InvariantCultureIgnoreCase)
                            )?.FirstOrDefault();

                        // Every attached data disk starts as a deletion candidate, and a match
                        // removes it from that list and needs no attach. Equals is called on the
                        // attached disk's label and resource group, so a null value there throws
                        // and the catch returns false.
                        if (thisDisk != null)
                        {
                            AzureLogger.DebugLow("UpdateVMDisksForManagedVM", "Found match for disk [{0}] in resource group [{1}] on existing VM",
                                                 disk.strDiskLabel, disk.strResourceGroup);
                            disksToDeleteFromVM.Remove(thisDisk);
                        }
                        else
                        {
                            AzureLogger.DebugLow("UpdateVMDisksForManagedVM", "No match found for disk [{0}] in resource group [{1}] on existing VM",
                                                 disk.strDiskLabel, disk.strResourceGroup);
                            disksToAttachToVM.Add(disk);
                        }
                    }
                }

                //
                // Any disks remaining in the current disk list should be removed from the VM
                //
                if (DeleteDisksFromVM(newVMInfo, disksToDeleteFromVM, false) == false)
                {
                    AzureLogger.Error("UpdateVMDisksForManagedVM", "Failed to remove disks from VM [{0}]", newVMInfo.strName);
                    return false;
                }

                //
                // Attach the disks to the VM
                //
                foreach (SDiskInfoLib disk in disksToAttachToVM)
                {
                    AzureLogger.DebugLow("UpdateVMDisksForManagedVM", "Adding managed disk [{0}] to VM", disk.strDiskLabel);
                    // Attaching stops at the first failure. Disks already detached above stay
                    // detached, and the staging blob cleanup below is skipped.
                    if (AddVMDataDisk(newVMInfo, disk) == false)
                    {
                        AzureLogger.Error("UpdateVMDisksForManagedVM", "Failed to attach managed disk [{0}] to VM", disk.strDiskLabel);
                        return false;
                    }

                    AzureLogger.Debug("UpdateVMDisksForManagedVM", "Successfully attached managed disk [{0}] to VM [{1}]", disk.strManagedDiskID, newVMInfo.strName);
                }

                //
                // Cleanup staging blobs. If 'ManagedDiskSourceSnapshotStagingBlobUri' is populated then start cleanup
                // in the other resource group
                //
                CleanupStagingBlobs(ref newVMInfo, newVMInfo.diskList);

                // CleanupStagingBlobs returns true on every path, so its outcome does not change
                // this result.
                return true;
            }
            catch (Exception x)
            {
                m_lastErrorString = x.Message;
                AzureLogger.Error("UpdateVMDisksForManagedVM", "Exception - [{0}]", x.ToString());
                return false;
            }
        }

        /// <summary>
        /// Attaches one disk by reading the whole VM, appending a DataDisk to its storage profile
        /// and writing the VM back with CreateVirtualMachine. For blob VMs it fills in a missing
        /// media link and name, and chooses between attaching an existing blob and creating an
        /// empty disk. For managed VMs the DataDisk comes from InitDataDiskForManagedVM.
        /// </summary>
        private bool AddVMDataDisk(SVMInfoLib vm, SDiskInfoLib disk)
        {
            try
            {

                //
                // Build the Azure REST DataDisk object used to associate the disk to the VM
                //
                VirtualMachines.DataDisk azureDataDisk = new VirtualMachines.DataDisk();
                if (vm.bManagedVM == false)
                {

                    // Blob code path

                    string vhdParentBlob = "";
                    // The disk's own storage account wins, and the VM's account is the fallback.
                    string sourceAccount = disk.strStorageAccount;

                    if (String.IsNullOrEmpty(sourceAccount))
                        sourceAccount = vm.strStorageAccount;

                    if (String.IsNullOrEmpty(disk.strMediaLink))
                    {
                        // One timestamp feeds both generated names, so they carry the same date.
                        DateTime now = DateTime.Now;

                        // The generated blob path is vhdsContainerName, then resource group, VM
                        // name, LUN and the local date as yyyy-MM-dd. For example, rg1, web and
                        // LUN 2 give <container>/rg1-web-2-<date>.vhd.
                        string blobName = string.Format("{0}/{1}-{2}-{3}-{4}.vhd",
                                                        vhdsContainerName,
                                                        vm.strHostedService,
                                                        vm.strName,
                                                        disk.nUnitNumber,
                                                        now.ToString("yyyy-MM-dd"));

                        // The account is looked up to get its blob endpoint; an empty name in the
                        // result means it was not found.
                        SStorageAccountInfoLib storageAccountInfo = m_storage.GetStorageAccountInfo(sourceAccount);

                        if (String.IsNullOrEmpty(storageAccountInfo.strName))
                        {
                            m_lastErrorString = string.Format("Could not find storage account [{0}]", sourceAccount);
                            AzureLogger.error(m_lastErrorString);
                            return false;
                        }

                        // The relative blob path is resolved against the account's blob endpoint
                        // URL, and the result becomes the disk's media link.
                        Uri mediaBlobUri = new Uri(new Uri(storageAccountInfo.strBlobUrl), blobName);

                        disk.strMediaLink = mediaBlobUri.ToString();
                        if (String.IsNullOrEmpty(disk.strName))
                        {
                            // The disk name is the blob name of the path above, e.g.
                            // rg1-web-2-<date>.vhd.
                            disk.strName = string.Format("{0}-{1}-{2}-{3}.vhd",
                                                                vm.strHostedService,
                                                                vm.strName,
                                                                disk.nUnitNumber,
                                                                now.ToString("yyyy-MM-dd"));
                        }
                    }
                    else
                    {
                        //
                        // Derive the blob name from the mediaLink
                        //
                        int indexOfLastFSlash = disk.strMediaLink.LastIndexOf('/');
                        // The blob name is the text after the last slash, so .../data/d1.vhd gives
                        // d1.vhd. With no slash, vhdParentBlob stays empty.
                        if (indexOfLastFSlash > -1)
                        {
                            vhdParentBlob = disk.strMediaLink.Substring(indexOfLastFSlash + 1);
                        }
                    }

                    // The size in GB is cast to int for the REST model, and the LUN comes straight
                    // from nUnitNumber.
                    azureDataDisk.DiskSizeGB = (int)disk.diskSizeInGB;
                    azureDataDisk.Lun = disk.nUnitNumber;
                    azureDataDisk.Name = disk.strName;
                    azureDataDisk.Vhd = new VirtualMachines.VirtualHardDisk { Uri = disk.strMediaLink };

                    // Attach is chosen only for a caller-supplied link whose blob exists in
                    // vhdsContainerName of the source account, whatever container the link itself
                    // names. Generated links leave vhdParentBlob empty and always get Empty, which
                    // asks the platform for a new blank disk.
                    if (String.IsNullOrEmpty(vhdParentBlob) == false &&
                        m_storage.CheckIfBlobExists(sourceAccount, vhdsContainerName, vhdParentBlob))
                    {
                        azureDataDisk.CreateOption = "Attach";
                    }
                    else
                    {
                        azureDataDisk.CreateOption = "Empty";
                    }

                    AzureLogger.debug("Adding disk [{0}] to VM [{1}]", disk.strMediaLink, vm.strName);
                }
                else
                {                    
                    //
                    // Managed disk code path
                    //

                    bool accountTypeStandardLRS = string.IsNullOrEmpty(disk.strManagedDiskID);
                    // accountTypeStandardLRS is true only when the disk has no managed disk ID
                    // yet.
                    AzureLogger.Debug("AddVMDataDisk", "Initializing Data disk with resource ID [{0}]", disk.strManagedDiskID);

                    // On the managed path the DataDisk is built entirely by
                    // InitDataDiskForManagedVM.
                    azureDataDisk = InitDataDiskForManagedVM(ref vm, disk, accountTypeStandardLRS);
                }

                //
                // Get the virtual machine in order to update the disk list
                //
                VirtualMachines.VirtualMachine virtualMachineCreateOk;
                // The VM is fetched fresh so the new disk is appended to whatever is attached now,
                // including disks attached earlier in the same loop.
                if (VMOps.VMRESTOps.GetVirtualMachine(vm.strHostedService, vm.strName, false, out virtualMachineCreateOk) == false ||
                    virtualMachineCreateOk == null)
                {
                    return false;
                }

                // A null data disk list is replaced with an empty one so the Add below works.
                if (virtualMachineCreateOk.Properties.StorageProfile.DataDisks == null)
                {
                    virtualMachineCreateOk.Properties.StorageProfile.DataDisks = new List<VirtualMachines.DataDisk>();
                }

                virtualMachineCreateOk.Properties.StorageProfile.DataDisks.Add(azureDataDisk);

                // The update body copies only tags, location, plan and the listed profile fields
                // from the fetched VM. Anything else the fetched VM carried is left out of the
                // request.
                VirtualMachines.VirtualMachine updateVMWithDisks = new VirtualMachines.VirtualMachine
                {
                    Tags = virtualMachineCreateOk.Tags,
                    Location = virtualMachineCreateOk.Location,
                    Plan = virtualMachineCreateOk.Plan,
                    Properties = new VirtualMachines.Properties
                    {
                        AvailabilitySet = virtualMachineCreateOk.Properties.AvailabilitySet,
                        OsProfile = virtualMachineCreateOk.Properties.OsProfile,
                        DiagnosticsProfile = virtualMachineCreateOk.Properties.DiagnosticsProfile,
                        HardwareProfile = virtualMachineCreateOk.Properties.HardwareProfile,
                        LicenseType = virtualMachineCreateOk.Properties.LicenseType,
                        NetworkProfile = virtualMachineCreateOk.Properties.NetworkProfile,

                        // We are updating the disk list
                        StorageProfile = virtualMachineCreateOk.Properties.StorageProfile
                    }
                };

                //
                // Update the VM with the new disk
                //
                VirtualMachines.VirtualMachine createVMOKResponse;
                // The whole VM is written back with the extended StorageProfile. On false, the
                // error already in m_lastErrorString is kept and wrapped with the disk label and
                // VM name.
                if (VMOps.VMRESTOps.CreateVirtualMachine(vm.strHostedService, vm.strName, updateVMWithDisks.ToJSON(), out createVMOKResponse))
                {
                    AzureLogger.debugLow("Successfully added Data disk [{0}] to VM [{1}]", disk.strDiskLabel, vm.strName);
                    return true;
                }

                m_lastErrorString = string.Format("Failed to add Data disk [{0}] to VM [{1}].  Error [{2}]", disk.strDiskLabel,
                                                       vm.strName, m_lastErrorString);
                AzureLogger.error(m_lastErrorString);
                return false;

            }
            catch (Exception x)
            {
                // An exception whose message is exactly Accepted is counted as a successful
                // attach.
                if (x.Message == "Accepted")
                {
                    return true;
                }

                m_lastErrorString = x.Message;
                AzureLogger.error("Exception Adding VM Data disk - {0}", x.ToString());
                return false;
            }
        }

        /// <summary>
        /// Convenience overload: builds the configuration from vm itself, cleans up on failure and
        /// leaves staging blobs in place.
        /// </summary>
        public bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bReuseNICs, bool bRestoreAsManagedVM = false)
        {
            AzureVMConfiguration vmConfig = new AzureVMConfiguration(vm);
            return DeployVMFromOSDisk(vmConfig, ref vm, osDisk, bCreatePublicIP, bReuseNICs, bRestoreAsManagedVM, true, false);
        }

        /// <summary>
        /// Deploys a new VM from a restored OS disk through DeployVM. For an unmanaged restore, the
        /// OS disk blob must already exist in vhdsContainerName of vm.strStorageAccount, or the
        /// call fails before deploying. A managed restore skips this check.
        /// </summary>
        public bool DeployVMFromOSDisk(AzureVMConfiguration vmConfig,
                                       ref SVMInfoLib vm,
                                       string osDisk,
                                       bool bCreatePublicIP,
                                       bool bReuseNICs,
                                       bool bRestoreAsManagedVM = false,
                                       bool bCleanupOnFailure = true,
                                       bool bCleanupStagingBlobs = false)
        {
            //
            // Check for restore as unmanaged VM. Managed disk restore do not have seed blobs
            // 
            if (bRestoreAsManagedVM == false &&
                m_storage.CheckIfBlobExists(vm.strStorageAccount, vhdsContainerName, osDisk) == false)
            {
                m_lastErrorString = "OS disk is missing in storage account";
                AzureLogger.error("OS disk [{0}] is not present in storage account [{1}]", osDisk, vm.strStorageAccount);
                return false;
            }

            if (DeployVM(vmConfig,
                         ref vm,
                         osDisk,
                         true,
                         bCreatePublicIP,
                         bReuseNICs,
                         bRestoreAsManagedVM,
                         bCleanupStagingBlobs,
                         bCleanupOnFailure) == false)
            {
                AzureLogger.error("Failed to deploy VM [{0}]", vm.strName);
                return false;
            }

            AzureLogger.debug("Deployed VM [{0}]", vm.strName);
            return true;
        }

        /// <summary>
        /// Deletes the staging blob behind each managed disk that still names a storage account,
        /// and optionally the managed disk itself. Individual failures are only logged and the
        /// method always returns true. Setting the registry value bSkipStagingBlobCleanup to true
        /// skips all of it.
        /// </summary>
        private bool CleanupStagingBlobs(ref SVMInfoLib vm, List<SDiskInfoLib> diskList, bool bDeleteAssociatedManagedDisk = false)
        {
            AzureLogger.debug("Cleaning up staging Blobs ...");
            bool skip = false;
            // skip starts false, so cleanup runs unless the registry read sets it.
            this.PIWrapper.getRegistryValue("bSkipStagingBlobCleanup", ref skip);
            if (true == skip)
            {
                AzureLogger.debug("Skipping clean up of staging blobs as Registry key is set");
                return true;
            }
            foreach (SDiskInfoLib disk in diskList)
            {
                // Only disks flagged as managed that still carry a storage account are touched;
                // that account, container and name identify the staging blob.
                if (disk.isManagedDisk && (false == String.IsNullOrEmpty(disk.strStorageAccount)))
                {
                    AzureLogger.debugLow("Blob [{0}], IsManagedDisk [{1}], ManagedDisk ID [{2}]", disk.strName, disk.isManagedDisk, disk.strManagedDiskID);
                    // The existence check means a blob that is already gone is passed over rather
                    // than treated as a failed delete.
                    if (m_storage.CheckIfBlobExists(disk.strStorageAccount, disk.strContainer, disk.strName))
                    {
                        AzureLogger.debugLow("Cleaning up staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                        if (false == m_storage.DeleteBlob(disk.strStorageAccount, disk.strContainer, disk.strName))
                        {
                            AzureLogger.error("Failed to cleanup staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                        }
                        AzureLogger.debug("Successfully cleaned up staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                    }
                    // Removing the managed disk needs both the flag and an ID. The group and name
                    // come from parsing the resource ID, and nothing is deleted unless both parse,
                    // so the vm.strHostedService default is never used for a delete.
                    if (bDeleteAssociatedManagedDisk && false == String.IsNullOrEmpty(disk.strManagedDiskID))
                    {
                        string managedDiskName = "";
                        string managedDiskRG = vm.strHostedService;
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);
                        if (!String.IsNullOrEmpty(resourceInfo.resourceGroup) && !String.IsNullOrEmpty(resourceInfo.resourcename))
                        {
                            managedDiskRG = resourceInfo.resourceGroup;
                            managedDiskName = resourceInfo.resourcename;
                            bool hasActiveSAS = false;
                            if (CheckIfManagedDiskExists(managedDiskRG, managedDiskName, out hasActiveSAS))
                            {
                                // Access is revoked before deletion only when the disk state shows
                                // an active SAS.
                                if (DeleteManagedDisk(managedDiskRG, managedDiskName, hasActiveSAS))
                                {
                                    AzureLogger.debug("Successfully cleaned up managed disk [{0}] in ResourceGroup [{1}]", managedDiskName, managedDiskRG);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the GET succeeds and yields a disk object; hasActiveSAS then
        /// reflects its DiskState, and missing Properties give a null state. Exceptions are logged
        /// and reported as false, the same as a missing disk.
        /// </summary>
        public bool CheckIfManagedDiskExists(string strResourceGroup, string strManagedDisk, out bool hasActiveSAS)
        {
            hasActiveSAS = false;
            try
            {
                ManagedDisks.ManagedDisk MDOut;
                if (ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(strResourceGroup, strManagedDisk, out MDOut))
                {
                    if (MDOut != null)
                    {
                        hasActiveSAS = AzureSASCommon.IsActiveSASDiskState(MDOut.Properties?.DiskState);
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                AzureLogger.error("CheckIfManagedDiskExists Exception- {0}", x.ToString());
            }
            return false;
        }


        /// <summary>
        /// Runs the synchronous delete on a thread-pool task tied to CancellationTokenSource. A
        /// token cancelled before the task starts makes the await throw, which the catch reports as
        /// false. After a normal await, the delete's own result is returned.
        /// </summary>
        public async Task<bool> DeleteManagedDiskAsync(string strResourceGroup,
                                                       string strDiskName,
                                                       bool bRevokeAccess = true)
        {
            try
            {
                Task<bool> optask;
                if (bRevokeAccess == true)
                {
                    optask = Task.Run(() => {
                                                return ManagedDiskOps.RevokeAndDeleteManagedDisk(strResourceGroup, strDiskName);
                                            }, this.CancellationTokenSource.Token);
                }
                else
                {
                    optask = Task.Run(() => {
                                                return ManagedDiskOps.DeleteManagedDisk(strResourceGroup, strDiskName);
                                            }, this.CancellationTokenSource.Token);
                }

                //
                // Wait until the task completes or we are cancelled
                //
                await optask;

                return optask.Result;
            }
            catch (Exception x)
            {
                m_lastErrorString = x.Message;
                AzureLogger.Error("DeleteManagedDisk Exception [{0}]", x.ToString());
                return false;
            }
        }

        /// <summary>
        /// Revoking access before deletion is the default. CleanupStagingBlobs passes the disk's
        /// active SAS state here instead.
        /// </summary>
        public bool DeleteManagedDisk(string strResourceGroup, string strDiskName, bool bRevokeAccess = true)
        {
            try
            {
                if (bRevokeAccess == true)
                {
                    return ManagedDiskOps.RevokeAndDeleteManagedDisk(strResourceGroup, strDiskName);
                }

                return ManagedDiskOps.DeleteManagedDisk(strResourceGroup, strDiskName);
            }
            catch (Exception x)
            {
                m_lastErrorString = x.Message;
                AzureLogger.Error("DeleteManagedDisk", "Exception [{0}]", x.ToString());
            }

            return false;
        }

        /// <summary>
        /// Detaches the listed disks by rewriting the VM's data disk list without them. Unless
        /// bDetachOnly is set, it then deletes each listed disk: managed disks by resource ID with
        /// access revoked first, blobs by name in vhdsContainerName. Deletion runs for every listed
        /// disk, matched on the VM or not, and delete failures are only logged. False means the VM
        /// could not be read, the update failed or an exception occurred.
        /// </summary>
        public bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> diskListToDelete, bool bDetachOnly = false)
        {
            bool opStatus = false;
            VirtualMachines.VirtualMachine virtualMachine;

            // A null or empty list needs no VM call and counts as success.
            if (diskListToDelete == null || diskListToDelete.Count == 0)
            {
                return true;
            }

            try
            {
                //
                // Get the virtual machine in order to update the disk list
                //
                AzureRESTAPIErrorResponse restAPIError;
                if (VMOps.VMRESTOps.GetVirtualMachine(vmInfo.strHostedService, vmInfo.strName, true, out virtualMachine, out restAPIError) == false || virtualMachine == null)
                {
                    AzureLogger.Error("DeleteDisksFromVM", "Could not find virtual machine [{0}] in resource group [{1}]", vmInfo.strName, vmInfo.strHostedService);
                    return false;
                }

                // A VM with no data disks has nothing to detach, and the listed disks are not
                // deleted in that case either.
                if ((virtualMachine.Properties.StorageProfile?.DataDisks?.Count ?? 0) == 0)
                {
                    return true;
                }

                //
                // Determine which disks we should detach from the VM. I.E. remove them from the DataDisk list in the VM object
                //
                var dataDiskListAfterUpdate = new List<VirtualMachines.DataDisk>();

                foreach (var disk in virtualMachine.Properties.StorageProfile.DataDisks)
                {
                    bool bFoundDisk = false;

                    // Account and container are parsed from the attached disk's blob URI; both
                    // stay empty when it has no Vhd URI.
                    string storageAccountFromVHDUri = "";
                    string containerNameFromVHDUri = "";
                    if (disk.Vhd != null &&
                        String.IsNullOrEmpty(disk.Vhd.Uri) == false)
                    {
                        Uri blobUri = new Uri(disk.Vhd.Uri);
                        // The account is the first host label, so acct1.blob.core.windows.net
                        // gives acct1.
                        storageAccountFromVHDUri = String.IsNullOrEmpty(blobUri.Host) ? "" : blobUri.Host.Split('.')[0];

                        if (blobUri.Segments != null)
                        {
                            containerNameFromVHDUri = blobUri.Segments.Length > 1 ? blobUri.Segments[1] : "";
                            containerNameFromVHDUri = containerNameFromVHDUri.TrimEnd('/');
                        }
                    }

                    //
                    // Now check to see if we should remove it from the VM data disk, use the below logic
                    // for disks which are unmanaged or managed
                    if (String.IsNullOrEmpty(disk.Name) == false)
                    {
                        // An attached disk is marked for detach when any listed disk has the same
                        // name, compared by upper-casing both sides; a listed disk with a blank
                        // name never matches.
                        foreach (SDiskInfoLib diskInfo in diskListToDelete)
                        {
                            // for identifying managed vs unmanaged disks, diskInfo.strManagedDiskID is not a reliable way to identify the type of disk
                            // Example: a clone operation for restored managed disks to unmanaged disks results in unmanaged disks with diskInfo.strManagedDiskID set and virtualMachine.Properties.StorageProfile.DataDisks.ManagedDisk.Id set to null

                            if (String.IsNullOrEmpty(diskInfo.strName) == false &&
                                disk.Name.ToUpper().Equals(diskInfo.strName.ToUpper()))
                            {
                                // When the listed disk names a storage account and the attached
                                // disk has a blob URI, the name match alone is not enough. The
                                // account must match and the container must be vhdsContainerName,
                                // otherwise the next listed disk is tried.
                                if (String.IsNullOrEmpty(diskInfo.strStorageAccount) == false && 
                                    String.IsNullOrEmpty(storageAccountFromVHDUri) == false &&
                                    String.IsNullOrEmpty(containerNameFromVHDUri) == false)
                                {
                                    if (storageAccountFromVHDUri.ToUpper().Equals(diskInfo.strStorageAccount.ToUpper()) == false ||
                                        containerNameFromVHDUri.ToUpper().Equals(vhdsContainerName.ToUpper()) == false)
                                    {
                                        //Dont plan on deleting disks which are NOT from the same VM
                                        continue;
                                    }

                                    AzureLogger.Debug("DeleteDisksFromVM", "Detaching unmanaged disk [{0}] in storage account [{1}][{2}] from VM [{3}]",
                                                           diskInfo.strName, storageAccountFromVHDUri, containerNameFromVHDUri, vmInfo.strName);
                                    //Mark for Detach
                                    bFoundDisk = true;
                                    break;
                                }
                                else
                                {
                                    //Managed disk code path

                                    // Update the disk info with the managed disk ID
                                    if (String.IsNullOrEmpty(diskInfo.strManagedDiskID))
                                    {
                                        // A listed disk without a managed disk ID takes the
                                        // attached disk's ID, so the deletion step below can find
                                        // it; this changes the caller's disk object.
                                        if (String.IsNullOrEmpty(disk.ManagedDisk?.Id) == false)
                                        {
                                            AzureLogger.Debug("DeleteDisksFromVM", "Detaching managed disk [{0}] in resource group [{1}] from VM [{2}]",
                                                               diskInfo.strName, diskInfo.strResourceGroup, vmInfo.strName);
                                            diskInfo.strManagedDiskID = disk.ManagedDisk.Id;
                                        }
                                    }

                                    //Mark for Detach
                                    bFoundDisk = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Unmatched disks are carried over unchanged, so the update keeps their order
                    // and settings.
                    if (bFoundDisk == false)
                    {
                        // This disk was not marked for deletion. Leave it in the VM disk list
                        dataDiskListAfterUpdate.Add(disk);
                    }
                }

                // The trimmed list replaces the VM's data disks in one update, and deletion runs
                // only after that update succeeds.
                if (VMOps.UpdateVMDataDisks(vmInfo.strHostedService, vmInfo.strName, dataDiskListAfterUpdate) == true)
                {
                    AzureLogger.Debug("DeleteDisksFromVM", "Detached disks from VM. Detach Only = [{0}]", bDetachOnly);

                    if (bDetachOnly == false)
                    {
                        //
                        // Delete the orphaned disks from azure storage
                        //
                        AzureLogger.Debug("DeleteDisksFromVM", "Deleting detached disks from Azure storage.");
                        foreach (SDiskInfoLib disk in diskListToDelete)
                        {
                            // The path follows vmInfo.bManagedVM, not each disk; on a managed VM,
                            // a listed disk with no ID is skipped.
                            if (vmInfo.bManagedVM)
                            {
                                // Managed Disk deletion
                                if (String.IsNullOrEmpty(disk.strManagedDiskID) == false)
                                {
                                    // The resource ID gives the group and disk name, and access is
                                    // revoked before deletion.
                                    SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);

                                    AzureLogger.Debug("DeleteDisksFromVM", "Deleting managed disk [{0}] from resource group [{1}]",
                                                      resourceInfo.resourcename, resourceInfo.resourceGroup);
                                    if (DeleteManagedDisk(resourceInfo.resourceGroup, resourceInfo.resourcename, true) == false)
                                    {
                                        AzureLogger.Error("DeleteDisksFromVM", "Unable to delete Managed Disk [{0}] with ID [{1}]", resourceInfo.resourcename, resourceInfo.resourceGroup);
                                    }
                                }
                            }
                            else
                            {
                                // Blob deletion
                                AzureLogger.Debug("DeleteDisksFromVM", "Deleting Blob [{0}] in [{1}][{2}]", disk.strName, disk.strStorageAccount, vhdsContainerName);
                                // Blobs are deleted from vhdsContainerName in the listed disk's
                                // account, whatever container its strContainer names.
                                if (m_storage.DeleteBlob(disk.strStorageAccount, vhdsContainerName, disk.strName) == false)
                                {
                                    AzureLogger.Error("DeleteDisksFromVM", "Failed to delete Blob [{0}]", disk.strName);
                                }
                            }
                        }
                    }

                    opStatus = true;
                }
            }
            catch (Exception x)
            {
                AzureLogger.Error("DeleteDisksFromVM", "Exception - [{0}]", x.ToString());
                m_lastErrorString = x.Message;
                opStatus = false;
            }

            return opStatus;
        }

        //=============================================================================
        // VM Size DB related API's
        //=============================================================================
        public List<SVMSizeInfoLib> GetAvailableVMSizesInResourceGroup(string resourceGroupName)
        {
            // Sizes are offered per location, so the group's location is resolved first and the
            // lookup delegated.
            string location = this.m_resourceManagement.GetResourceGroupLocation(resourceGroupName);
            return this.GetAvailableVMSizesInLocation(location);
        }

        /// <summary>
        /// Finds a size by Id, ignoring case, among the sizes offered at the location. When none
        /// matches, it returns a new, empty SVMSizeInfoLib rather than null, so callers must check
        /// its fields.
        /// </summary>
        public SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            var vmSizeList = this.GetAvailableVMSizesInLocation(location);
            SVMSizeInfoLib vmSizeInfo = new SVMSizeInfoLib();
            bool bFound = false;
            foreach (SVMSizeInfoLib sizeInfo in vmSizeList)
            {
                // string.Compare with ignoreCase true, so standard_d2 matches Standard_D2, and the
                // first match wins.
                if (string.Compare(sizeInfo.Id, sizeName, true) == 0)
                {
                    vmSizeInfo = sizeInfo;
                    bFound = true;
                    break;
                }
            }
            if (!bFound)
            {
                AzureLogger.debug("Could not find details of size {0}.", sizeName);
            }
            return vmSizeInfo;
        }
    }
}
