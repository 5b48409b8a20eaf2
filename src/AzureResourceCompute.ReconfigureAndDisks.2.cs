/*
 * Manages Azure virtual machine disks and configuration through the compute management client and
 * the storage helper in m_storage. It attaches or creates data disks, deploys a VM from an
 * existing OS disk, detaches and deletes data disks, and cleans up staging blobs and managed
 * disks. Disk edits share one pattern: read the VM with GetVMFromAzure, change
 * StorageProfile.DataDisks, then write the whole VM back with VirtualMachines.CreateOrUpdate. It
 * also turns the raw compute SKU REST response into VM size lists, and builds a JSON backup of a
 * VM by merging the raw resource JSON from GetVMConfiguration with network, schedule, disk,
 * encryption and availability-set details. Most methods report failure by returning false or an
 * empty value, with the message in m_lastErrorString and AzureLogger, instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Azure.KeyVault.WebKey;
using System.Security.Cryptography;
using Microsoft.Rest;
using keyvaultModels = Microsoft.Azure.Management.KeyVault.Models;
using Newtonsoft.Json.Serialization;


namespace AzureSDKWrapper
{
	partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute
	{
		/***********************************************************************
		 *  Adds a VM Data disk to a specified virtual machine
		 * ********************************************************************/
		private bool AddVMDataDisk(SVMInfoLib vm, SDiskInfoLib disk)
		{
			// Builds one DataDisk, appends it to the disk list read fresh from Azure and writes
			// the VM back. It returns false when the storage account cannot be found, the VM
			// cannot be read or the update returns null. Any exception whose message is exactly
			// "Accepted" counts as success.
			try
			{
                DataDisk newDataDisk = new DataDisk();

                // Unmanaged VMs keep data disks as page blobs in a storage account. Managed VMs
                // hand the work to InitDataDiskForManagedVM, which gets vm by ref and so may
                // change it.
                if (!vm.bManagedVM)
                {
                    string strBlobName = "";
                    // The disk's own storage account takes priority. The VM's account is used only
                    // when the disk names none.
                    string strStorageAccountForDisk = disk.strStorageAccount;
                    if (string.IsNullOrEmpty(strStorageAccountForDisk))
                    {
                        strStorageAccountForDisk = vm.strStorageAccount;
                    }
                    // With no media link a new blob path and name are generated. With a link, only
                    // the blob name is taken from it, so the code can test whether that blob
                    // already exists.
                    if (string.IsNullOrEmpty(disk.strMediaLink))
                    {
                        DateTime currTime = DateTime.Now;
                        // Example: hosted service "rg1", VM "web" and unit 2 give
                        // "<container>/rg1-web-2-<local date>.vhd". Two calls for the same VM and
                        // unit number on the same local day therefore produce the same blob path.
                        string blobName = string.Format("{0}/{1}-{2}-{3}-{4}.vhd", vhdsContainerName,
                            vm.strHostedService, vm.strName, disk.nUnitNumber, currTime.ToString("yyyy-MM-dd"));
                        // A blank strName in the returned info is treated as "account not found".
                        // The method stops here before anything is sent to Azure.
                        SStorageAccountInfoLib storageAccountInfo = m_storage.GetStorageAccountInfo(strStorageAccountForDisk, 0, 0);
                        if (string.IsNullOrEmpty(storageAccountInfo.strName))
                        {
                            m_lastErrorString = string.Format("Could not find storage account [{0}]", strStorageAccountForDisk);
                            AzureLogger.error(m_lastErrorString);
                            return false;
                        }
                        // blobName is resolved relative to the account's blob endpoint using
                        // System.Uri rules, so any path text after the endpoint's last slash is
                        // replaced by blobName.
                        Uri diskMediaLink = new Uri(new Uri(storageAccountInfo.strBlobUrl), blobName);
                        // The generated link and name are written into disk because the DataDisk
                        // built below reads them from disk.
                        disk.strMediaLink = diskMediaLink.ToString();
                        if (string.IsNullOrEmpty(disk.strName))
                        {
                            // The disk name mirrors the blob file name without the container
                            // prefix, and it is set only when the caller supplied none.
                            disk.strName = string.Format("{0}-{1}-{2}-{3}.vhd", vm.strHostedService, vm.strName, disk.nUnitNumber, currTime.ToString("yyyy-MM-dd"));
                        }
                    }
                    else
                    {
                        // Example: a link ending in "/vhds/data1.vhd" gives "data1.vhd". A link
                        // with no slash leaves strBlobName empty, which later forces CreateOption
                        // "Empty".
                        int nIndx = disk.strMediaLink.LastIndexOf('/');
                        if (nIndx >= 0)
                        {
                            strBlobName = disk.strMediaLink.Substring(nIndx + 1);
                        }
                    }

                    newDataDisk.DiskSizeGB = (int)disk.diskSizeInGB;
                    // The unit number becomes the LUN, and Azure requires LUNs to be unique among
                    // a VM's data disks. A duplicate unit number makes the CreateOrUpdate call
                    // below fail.
                    newDataDisk.Lun = disk.nUnitNumber;
                    newDataDisk.Name = disk.strName;
                    newDataDisk.Vhd = new VirtualHardDisk { Uri = disk.strMediaLink };
                    // "Attach" is chosen only when a link was supplied and the storage helper
                    // reports the blob as present in vhdsContainerName of the resolved account. A
                    // generated link always leads to "Empty", which asks Azure to create a blank
                    // disk of DiskSizeGB.
                    if (!string.IsNullOrEmpty(strBlobName) &&
                        m_storage.CheckIfBlobExists(strStorageAccountForDisk, vhdsContainerName, strBlobName))
                    {
                        // Try to attach existing disk
                        newDataDisk.CreateOption = "Attach";
                    }
                    else
                    {
                        // Create a new disk
                        newDataDisk.CreateOption = "Empty";
                    }
                    AzureLogger.debug("Adding disk [{0}] to VM [{1}]", disk.strMediaLink, vm.strName);
                }
                else
                {
                    newDataDisk = InitDataDiskForManagedVM(ref vm, disk);
                }

                // The VM is re-read just before the update so the new disk is added to its current
                // disk list. A null result returns false without setting m_lastErrorString here.
                VirtualMachine azureVM = GetVMFromAzure(vm.strHostedService, vm.strName, false);
                if (azureVM == null)
                    return false;

                // A VM with no data disks may report a null list, so a list is created before the
                // Add.
                if (azureVM.StorageProfile.DataDisks == null)
                {
                    // There are no data disks, create a new list for data disks
                    azureVM.StorageProfile.DataDisks = new List<DataDisk>();
                }
                azureVM.StorageProfile.DataDisks.Add(newDataDisk);

                // Create Parameters for subsequent call as VM class have a larger number of fields
                VirtualMachine paramsToUpdateVm = new VirtualMachine()
                {
                    AvailabilitySet = azureVM.AvailabilitySet,
                    OsProfile = azureVM.OsProfile,
                    DiagnosticsProfile = azureVM.DiagnosticsProfile,
                    HardwareProfile = azureVM.HardwareProfile,
                    LicenseType = azureVM.LicenseType,
                    Location = azureVM.Location,
                    NetworkProfile = azureVM.NetworkProfile,
                    Plan = azureVM.Plan,
                    StorageProfile = azureVM.StorageProfile,
                    Tags = azureVM.Tags
                };
                // Only the properties copied into paramsToUpdateVm are sent, so other properties
                // of the VM read from Azure are left out of this request. A null response is
                // treated as failure.
                if (GetComputeClient().VirtualMachines.CreateOrUpdate(vm.strHostedService, vm.strName, paramsToUpdateVm) == null)
                {
                    m_lastErrorString = string.Format("Failed to add Data disk [{0}] to VM [{1}]", disk.strMediaLink, vm.strName);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }
                else
                {
                    AzureLogger.debugLow("Successfully added Data disk [{0}] to VM [{1}]", disk.strMediaLink, vm.strName);
                    return true;
                }
            }
            catch (CloudException ex)
            {
                // A CloudException with message "Accepted" is reported as success. Other cloud
                // errors store the service's error body message rather than the exception text.
                if (ex.Message == "Accepted")
                    return true;
                else
                {
                    m_lastErrorString = ex.Body.Message;
                    AzureLogger.error("Exception Adding VM Data disk - {0}", ex.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Non-cloud exceptions follow the same "Accepted" rule but store ex.Message.
                if (ex.Message == "Accepted")
                    return true;
                else
                {
                    m_lastErrorString = ex.Message;
                    AzureLogger.error("Exception Adding VM Data disk - {0}", ex.ToString());
                    return false;
                }
            }
        }

        /***********************************************************************
         * Deploys a VM from a specified OS VHD. For backwards compatibility
         * ********************************************************************/
        public bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bReuseNICs, bool bRestoreAsManagedVM = false)
        {
            // Supplies a fresh VirtualMachine and keeps the defaults of the full overload: cleanup
            // on failure on, staging blob cleanup off.
            VirtualMachine vmParameters = new VirtualMachine();
            return DeployVMFromOSDisk(ref vm, osDisk, bCreatePublicIP, bReuseNICs, ref vmParameters, bRestoreAsManagedVM);
        }

        /***********************************************************************
         * Deploys a VM from a specified OS VHD with VM & Vnet parameters
         * ********************************************************************/
        public bool DeployVMFromOSDisk(ref SVMInfoLib vm, string osDisk, bool bCreatePublicIP, bool bReuseNICs, 
            ref VirtualMachine vmParameters, bool bRestoreAsManagedVM = false, bool bCleanupOnFailure=true, bool bCleanupStagingBlobs = false)
        {
            // Check if the blob exists (For managed VMs, we cannot directly check)
            if (!bRestoreAsManagedVM && !m_storage.CheckIfBlobExists(vm.strStorageAccount, vhdsContainerName, osDisk))
            {
                // Reached only for unmanaged restores when blob osDisk is not found in
                // vhdsContainerName of the VM's storage account. Managed restores skip this check
                // and go straight to DeployVM.
                m_lastErrorString = "OS disk is missing in storage account";
                AzureLogger.error("OS disk [{0}] is not present in storage account [{1}]", osDisk, vm.strStorageAccount);
                return false;
            }

            // Deploy VM
            if (!DeployVM(ref vm, osDisk, true, bCreatePublicIP, bReuseNICs, ref vmParameters, bRestoreAsManagedVM, bCleanupStagingBlobs, bCleanupOnFailure))
            {
                // DeployVM receives bCleanupStagingBlobs ahead of bCleanupOnFailure, the reverse
                // of this method's parameter order, so keep both lists in step when changing
                // either signature. vm and vmParameters are passed by ref and may hold DeployVM's
                // changes on return.
                AzureLogger.error("Failed to deploy VM [{0}]", vm.strName);
                return false;
            }

            AzureLogger.debug("Deployed VM [{0}]", vm.strName);
            return true;
        }

        /***********************************************************************
         * Clean up the staging blobs that were uploaded in newer flows
         * ********************************************************************/
        private bool CleanupStagingBlobs(ref SVMInfoLib vm, List<SDiskInfoLib> diskList, bool bDeleteAssociatedManagedDisk = false)
        {
            // For each disk that is managed and has both a managed disk ID and a storage account,
            // deletes its staging blob if present and, on request, the managed disk named by the
            // ID. Other disks are skipped. Failures are only logged, and true is returned whenever
            // the loop completes.
            AzureLogger.debug("Cleaning up staging Blobs ...");
            // Check is skip cleanup is enabled
            bool bSkipCleanup = false;
            CVVSWrapperLibManaged.TalleVik talleVik = new CVVSWrapperLibManaged.TalleVik();
            // When getRegistryValue sets bSkipStagingBlobCleanup to true, nothing is deleted and
            // success is reported.
            talleVik.getRegistryValue("bSkipStagingBlobCleanup", ref bSkipCleanup);
            if (bSkipCleanup)
            {
                AzureLogger.debug("Skipping clean up of staging blobs as Registry key is set");
                return true;
            }

            foreach (SDiskInfoLib disk in diskList)
            {
                AzureLogger.debugLow("Blob [{0}], IsManagedDisk [{1}], ManagedDisk ID [{2}]", disk.strName, disk.isManagedDisk, disk.strManagedDiskID);
                // This guard also covers the managed disk deletion below, so a disk lacking a
                // storage account keeps its managed disk even when bDeleteAssociatedManagedDisk is
                // true.
                if (disk.isManagedDisk && !string.IsNullOrEmpty(disk.strManagedDiskID) && !string.IsNullOrEmpty(disk.strStorageAccount))
                {
                    if (m_storage.CheckIfBlobExists(disk.strStorageAccount, disk.strContainer, disk.strName))
                    {
                        AzureLogger.debugLow("Cleaning up staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                        if (!m_storage.DeleteBlob(disk.strStorageAccount, disk.strContainer, disk.strName))
                        {
                            AzureLogger.error("Failed to cleanup staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                        }
                        AzureLogger.debug("Successfully cleaned up staging blob [{0}] in Storage Account [{1}][{2}]", disk.strName, disk.strStorageAccount, disk.strContainer);
                    }
                    // Managed disk deletion does not depend on whether a staging blob was found or
                    // deleted above.
                    if (bDeleteAssociatedManagedDisk == true)
                    {
                        string mngDiskName = "";
                        string resourceGroup = vm.strHostedService;
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);
                        // The resource group parsed from the disk ID replaces the VM's group. If
                        // parsing yields no group or no name, the managed disk is left alone.
                        if (!string.IsNullOrEmpty(resourceInfo.resourceGroup) && !string.IsNullOrEmpty(resourceInfo.resourcename))
                        {
                            resourceGroup = resourceInfo.resourceGroup;
                            mngDiskName = resourceInfo.resourcename;
                            if (CheckIfManagedDiskExists(resourceGroup, mngDiskName))
                            {
                                // .Result blocks this thread until the revoke and delete finish.
                                // DeleteManagedDisk catches its own exceptions and returns false,
                                // and that outcome is not logged here.
                                bool bRes = DeleteManagedDisk(resourceGroup, mngDiskName).Result;
                                if (bRes == true)
                                {
                                    AzureLogger.debug("Successfully cleaned up managed disk [{0}] in ResourceGroup [{1}]", mngDiskName, resourceGroup);
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /*********************************************************************
         * Check if the managed resource exists
         * ******************************************************************/
        public bool CheckIfManagedDiskExists(string strResourceGroup, string strManagedDisk)
        {
            // Scans the resource group's disks page by page for a case-insensitive name match. Any
            // exception returns false, so a listing failure looks the same as a missing disk.
            try
            {
                var disks = GetComputeClient().Disks.ListByResourceGroup(strResourceGroup);
                while (disks != null)
                {
                    if (disks.Any(x => string.Compare(x.Name, strManagedDisk, true) == 0))
                        return true;
                    // An empty NextPageLink marks the last page. Otherwise the next page is
                    // fetched and searched.
                    if (string.IsNullOrEmpty(disks.NextPageLink))
                        break;
                    disks = GetComputeClient().Disks.ListByResourceGroupNext(disks.NextPageLink);
                }
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.error("CheckIfManagedDiskExists Exception- {0}", e.ToString());
                return false;
            }
        }

        /*********************************************************************
         * Helper function to Delete Managed Resource.
         * ******************************************************************/
        public async Task<bool> DeleteManagedDisk(string strResourceGroup, string strDiskName)
        {
            // Revokes any SAS access on the disk first, then deletes it. Each task is awaited
            // before the next starts, so the delete begins only after the revoke completes. If the
            // revoke throws, no delete is attempted.
            try
            {
                 var revokeTask = GetComputeClient().Disks.RevokeAccessAsync(strResourceGroup, strDiskName);
                 await revokeTask;

                 var disktask = GetComputeClient().Disks.DeleteAsync(strResourceGroup, strDiskName);
                 await disktask;

                 // Awaiting a faulted task rethrows its exception, so execution reaches this line
                 // only after the delete completed. Failures arrive through the catch block
                 // instead.
                 return !(disktask.IsFaulted);
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error("DeleteManagedDisk Exception [{0}]", ex.ToString());
                return false;
            }
        }

		/***********************************************************************
		 * Deletes a VM detached disks from configuration and deletes their
		 * ********************************************************************/
		public bool DeleteDisksFromVM(SVMInfoLib vmInfo, List<SDiskInfoLib> diskListToDelete)
		{
			// Removes matching data disks from the VM, writes the VM back, then deletes each
			// requested disk's storage. retVal becomes true only when the VM update returns a
			// result. Storage deletion failures after that point are logged but do not change the
			// outcome.
			bool retVal = false;

            // A null or empty request list succeeds without contacting Azure.
            if (diskListToDelete == null || diskListToDelete.Count == 0)
            {
                return true;
            }

            try
            {
                VirtualMachine vm = GetVMFromAzure(vmInfo.strHostedService, vmInfo.strName, true);
                if (vm == null)
                    return false;

                // check if there is anything to delete 
                if (vm.StorageProfile.DataDisks == null ||
                    vm.StorageProfile.DataDisks.Count == 0)
                    return true;

                // Receives every data disk that is not marked for removal. This list then replaces
                // the VM's disk list.
                List<DataDisk> newDataDisks = new List<DataDisk>();

                foreach (DataDisk datadisk in vm.StorageProfile.DataDisks)
                {

                    bool bRetainDataDisk = false;
                    string storageAccount = "";
                    string containerName = "";

                    // Example: a VHD host whose first label is "acct", with path "/vhds/d1.vhd",
                    // gives account "acct". The Segments are "/", "vhds/", "d1.vhd", so the
                    // container is "vhds/" trimmed to "vhds". Managed disks have no Vhd, so both
                    // values stay empty.
                    if (datadisk.Vhd != null && !string.IsNullOrEmpty(datadisk.Vhd.Uri))
                    {
                        Uri vhdUri = new Uri(datadisk.Vhd.Uri);
                        storageAccount = (string.IsNullOrEmpty(vhdUri.Host)) ? "" : vhdUri.Host.Split('.')[0];
                        if (vhdUri.Segments != null)
                        {
                            containerName = (vhdUri.Segments.Length > 1) ? vhdUri.Segments[1] : "";
                            containerName = containerName.TrimEnd('/');
                        }
                    }
                    if (!string.IsNullOrEmpty(datadisk.Name))
                    {
                        foreach (SDiskInfoLib diskToDelete in diskListToDelete)
                        {
                            // Disk names are compared case-insensitively through ToUpper, and
                            // requested entries with a blank name never match.
                            if (!string.IsNullOrEmpty(diskToDelete.strName) && datadisk.Name.ToUpper().Equals(diskToDelete.strName.ToUpper()))
                            {
                                // When the requested disk names a storage account and the VHD URI
                                // yields an account and container, removal also needs a matching
                                // account and a container equal to vhdsContainerName. On a
                                // mismatch, continue tries the next requested entry.
                                if (!string.IsNullOrEmpty(diskToDelete.strStorageAccount) &&
                                    !string.IsNullOrEmpty(storageAccount) && !string.IsNullOrEmpty(containerName))
                                {
                                    if (!storageAccount.ToUpper().Equals(diskToDelete.strStorageAccount.ToUpper()) ||
                                        !containerName.ToUpper().Equals(vhdsContainerName.ToUpper()))
                                        continue;
                                    // bRetainDataDisk set to true marks this disk for removal: it
                                    // is left out of newDataDisks.
                                    bRetainDataDisk = true;
                                    break;
                                }
                                else
                                {
                                    // Without enough location data to compare, such as for managed
                                    // disks, a name match alone marks the disk for removal.
                                    bRetainDataDisk = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!bRetainDataDisk)
                        newDataDisks.Add(datadisk);
                }

                vm.StorageProfile.DataDisks = newDataDisks;

                // Unlike AddVMDataDisk, the whole VM object as read is sent back. Storage is
                // deleted only after this update returns, because before that the disks are still
                // referenced by the VM.
                if (GetComputeClient().VirtualMachines.CreateOrUpdate(vmInfo.strHostedService, vmInfo.strName, vm) != null)
                {
                    AzureLogger.debug("Detached disks from VM. Deleting disks from Azure storage. ");
                    foreach (SDiskInfoLib diskToDelete in diskListToDelete)
                    {
                        // The managed branch is chosen by the VM's flag, not per disk. Managed
                        // entries need strManagedDiskID, and blob entries need strName and
                        // strStorageAccount.
                        if (vmInfo.bManagedVM == true)
                        {
                            // This is a managed disk deal with it differently. 
                            SResourceInfoLib diskInfo = AzureResourceManagement.parseResourceID(diskToDelete.strManagedDiskID);
                            AzureLogger.debug("Deleting managed disk [{0}] from resource group [{1}]", diskInfo.resourcename, diskInfo.resourceGroup);
                            if(!DeleteManagedDisk(diskInfo.resourceGroup, diskInfo.resourcename).Result)
                            {
                                AzureLogger.error("Unable to delete Managed Disk [{0}] with ID [{1}]", diskInfo.resourcename, diskInfo.resourceGroup);
                            }
                        }
                        else
                        {
                            // Old flow, delete the blob
                            AzureLogger.debug("Deleting Blob [{0}] in [{1}][{2}]",
                                diskToDelete.strName, diskToDelete.strStorageAccount, vhdsContainerName);
                            if (!m_storage.DeleteBlob(diskToDelete.strStorageAccount, vhdsContainerName, diskToDelete.strName))
                            {
                                AzureLogger.error("Failed to delete Blob [{0}]", diskToDelete.strName);
                            }
                        }
                    }
                    // Set whenever the VM update succeeded, even if some disk deletions above
                    // failed.
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception- {0}", e.ToString());
                m_lastErrorString = e.Message;
                retVal = false;
            }

			return retVal;

        }

        public List<SVMSizeInfoLib> GetAvailableVMSizesInResourceGroup(string resourceGroupName)
        {
            // Sizes are listed per region, so the resource group's location is looked up first. An
            // empty location makes the lookup span all regions.
            List<SVMSizeInfoLib> vmSizeList = new List<SVMSizeInfoLib>();

            // Get the location of the resource group to achieve better accuracy, as VM sizes are delivered by location
            string location = m_resourceManagement.GetResourceGroupLocation(resourceGroupName);

            vmSizeList = GetAvailableVMSizesInLocation(location);
            return vmSizeList;
        }

        public SVMSizeInfoLib GetVMSizeInfoForSize(string sizeName, string location)
        {
            // Fetches the full SKU list on every call and picks the first entry whose Id matches
            // sizeName case-insensitively. When nothing matches, a new empty SVMSizeInfoLib is
            // returned instead of null.
            List<SVMSizeInfoLib> vmList = GetAvailableVMSizesInLocation(location);
            SVMSizeInfoLib vmSizeToReturn = new SVMSizeInfoLib();
            bool bFound = false;

            foreach (SVMSizeInfoLib vm in vmList)
            {
                if (string.Compare(vm.Id, sizeName, true) == 0)
                {
                    vmSizeToReturn = vm;
                    bFound = true;
                    break;
                }
            }

            if (!bFound)
            {
                AzureLogger.debug("Could not find details of size {0}.", sizeName);
            }

            return vmSizeToReturn;
        }

        /*********************************************************************
         * Returns VM sizes available in the given Azure region. empty location
         * will return in a  location agnostic manner
         * ******************************************************************/
        public List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string location)
        {
            // Calls the compute SKU REST endpoint and turns each virtual machine SKU into an
            // SVMSizeInfoLib. It returns an empty list on a REST error. On an exception partway
            // through, it returns the sizes already added.
            List<SVMSizeInfoLib> availSizes = new List<SVMSizeInfoLib>();

            try
            {
                // As today we don't have an API support in .NET SDK for this, we need to call
                // a REST API and parse the response
                string apiVersion = "2019-04-01";

                if (!string.IsNullOrEmpty(location))
                {
                    // filter by location if provided
                    string locationEncoded = WebUtility.UrlEncode(string.Format("location eq '{0}'", location.ToLower()));
                    // The filter is appended to the api-version text, which InvokeRESTAPI places
                    // after "api-version=". Example: location "EastUS" becomes "location eq
                    // 'eastus'", encoded as "location+eq+%27eastus%27".
                    apiVersion += string.Format("&$filter={0}", locationEncoded);
                }

                string apiPath = "providers/Microsoft.Compute/skus";
                string resultJson = "";

                AzureLogger.DebugLow("GetAvailableVMSizesInLocation", "Calling REST API {0}?api-version={1}", apiPath, apiVersion);
                if (!InvokeRESTAPI(apiPath, apiVersion, ref resultJson, true))
                {
                    AzureLogger.Error("GetAvailableVMSizesInLocation", "REST API returned an error, returning empty vm size list.}");
                    return availSizes;
                }

                if (!string.IsNullOrEmpty(resultJson))
                {
                    JObject vmSkus = JObject.Parse(resultJson);
                    // The SKU list mixes resource types, so only entries whose resourceType is
                    // "virtualMachines" are kept. A response missing these keys throws and ends in
                    // the catch block.
                    var filteredVmSkus = vmSkus["value"].Where((vmSku) => vmSku["resourceType"].ToString() == "virtualMachines");

                    AzureLogger.DebugLow("GetAvailableVMSizesInLocation", "Found {0} VM Resource skus", filteredVmSkus.Count());

                    foreach (var vmSku in filteredVmSkus)
                    {
                        VmSkuResourceType currentVmSku = vmSku.ToObject<VmSkuResourceType>();

                        // find the location where sku was retreived
                        var skuLocation = location;
                        if(string.IsNullOrEmpty(location))
                        {
                            // skuLocation is used only in the log message below. With no requested
                            // location it comes from the SKU's first locationInfo entry, or
                            // "unspecified".
                            skuLocation = currentVmSku.locationInfo?.FirstOrDefault()?.location ?? "unspecified";
                        }

                        // Check if sku/size is available for this location
                        if (currentVmSku.restrictions.Exists(restriction => restriction.reasonCode.Equals("NotAvailableForSubscription", StringComparison.OrdinalIgnoreCase) && restriction.type.Equals("Location", StringComparison.OrdinalIgnoreCase)))
                        {
                            // A SKU is dropped only when one restriction has reason
                            // NotAvailableForSubscription and type Location. Restrictions of other
                            // types, such as zone limits, keep the SKU in the list.
                            AzureLogger.debugLow("SKU [{0}] is not available in region [{1}] and will not be added to the SKU list", currentVmSku.name, skuLocation);
                            continue;
                        }

                        SVMSizeInfoLib currentSize = new SVMSizeInfoLib();
                        // Above 1024 MB, memory is shown in GB with a fraction. Example: 3584 MB
                        // gives "X [2 core(s) : 3.5 GB : 4 Data Disk(s) : Gen 1,2]" for a
                        // Gen2-compatible SKU, while exactly 1024 stays "1024 MB".
                        if (currentVmSku.MemoryInMB > 1024)
                        {
                            currentSize.Name = string.Format("{0} [{1} core(s) : {2} GB : {3} Data Disk(s) : Gen 1{4}]",
                                currentVmSku.name, currentVmSku.NumberOfCores, currentVmSku.MemoryInMB / 1024.0, currentVmSku.MaxDataDiskCount, (currentVmSku.Gen2Compatible) ? ",2" : "");
                        }
                        else
                        {
                            currentSize.Name = string.Format("{0} [{1} core(s) : {2} MB : {3} Data Disk(s) : Gen 1{4}]",
                                currentVmSku.name, currentVmSku.NumberOfCores, currentVmSku.MemoryInMB, currentVmSku.MaxDataDiskCount, (currentVmSku.Gen2Compatible) ? ",2" : "");
                        }
                        currentSize.Id = currentVmSku.name;
                        currentSize.memoryInMB = currentVmSku.MemoryInMB;
                        currentSize.numOfCpu = currentVmSku.NumberOfCores; 
                        // Example: a SKU allowing 4 data disks is recorded with numOfDisks 5,
                        // counting the OS disk.
                        currentSize.numOfDisks = currentVmSku.MaxDataDiskCount + 1; // All Azure VMs will have max data disk count + 1 includes OS disk
                        currentSize.numOfNICs = currentVmSku.MaxNetworkInterfaces;
                        currentSize.bPremiumStorageCompatible = currentVmSku.PremiumIO;
                        currentSize.bGen2Compatible = currentVmSku.Gen2Compatible;

                        // Note: currenty it seems each VM Sku/Size has only one location (even though API returns a list).
                        //       Take the first a one and set the location
                        var skuLocationDetails = currentVmSku.locationInfo?.FirstOrDefault();
                        if(skuLocationDetails != null)
                        {
                            currentSize.location = skuLocationDetails.location;
                            // if zones information is there set it
                            if(skuLocationDetails.zones?.Count > 0)
                            {
                                currentSize.availabilityZones = string.Join(",", skuLocationDetails.zones.ToArray());
                            }
                        }
                        else
                        {
                            // sku location information is not there use the one retreived from the API call
                            currentSize.location = currentVmSku.locations?.FirstOrDefault() ?? location;
                        }
                        
                        AzureLogger.debugLow("Adding SKU {0}. Gen 2 support = {1}, Location = {2}, Supported AvailabilityZones = {3}", 
                            currentSize.Name, currentSize.bGen2Compatible.ToString(), currentSize.location, currentSize.availabilityZones);
                        availSizes.Add(currentSize);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetAvailableVMSizesInLocation Exception- {0}", e.ToString());
            }

            AzureLogger.DebugLow("GetAvailableVMSizesInLocation", "Returning VM size list with {0} SKUs for location [{1}]", availSizes.Count, location);
            return availSizes;
        }

        public string GetVMGUIDForVM(string resourceGroup, string type, string vmName)
        {
            // Returns the VM's vmId from its raw resource JSON, or "" when the configuration
            // cannot be read or parsed. The type argument takes no part in the lookup.
            string vmGuid = "";

            try
            {
                // This is a relatively lightweight api, so use that to get the vmID
                string vmConfigurationJson = "";
                if (!GetVMConfiguration(resourceGroup, vmName, out vmConfigurationJson))
                {
                    return "";
                }

                Newtonsoft.Json.Linq.JObject resultJObj = Newtonsoft.Json.Linq.JObject.Parse(vmConfigurationJson);
                // A response without a "properties" object throws here and is caught, so the
                // method returns "".
                if (resultJObj != null && resultJObj["properties"]["vmId"] != null)
                {
                     vmGuid = (string)resultJObj["properties"]["vmId"];

                    // update the Guid --> (resource group,type, vmName) mapping
                    SVMInfoLib currVMInfo = new SVMInfoLib();
                    currVMInfo.strHostedService = resourceGroup;
                    currVMInfo.strName = vmName;
                    // Maps the id to resource group and VM name. A repeat call for the same id
                    // overwrites the earlier entry.
                    m_guidToVMCache[vmGuid] = currVMInfo;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetVMGUIDForVM Exception- {0}", e.ToString());
            }

            return vmGuid;
        }

        bool GetVMConfiguration(string resourceGroup, string vmName, out string vmConfigurationJson)
        {
            // Issues a raw authorized GET for the VM resource through RetryOnThrottle.
            // HandleRetryForResourceManagementCalls decides from each exception whether to retry.
            // On final failure it returns false with the last attempted url logged.
            vmConfigurationJson = "";
            string url = "";
            try
            {
                string json = "";

                // The whole request, including client and URL creation, runs inside the retried
                // delegate, so each attempt rebuilds its request from scratch.
                RetryOnThrottle(delegate
                {
                    string apiPath = string.Format("subscriptions/{0}/resourcegroups/{1}/providers/Microsoft.Compute/virtualMachines/{2}",
                            m_connection.m_subscriptionID,
                            resourceGroup,
                            vmName);

                    // Uses the compute client's own api-version, so the JSON matches the shape
                    // that client expects.
                    string apiVersion = GetComputeClient().ApiVersion;
                    var mClient = m_connection.getManageMentClientOverRest(AZURE_MANAGEMENT_CLIENT_URL);
                    // The relative path is passed through the credentials' ProcessHttpRequestUri
                    // and then resolved against the management client's base URI.
                    Uri uri = new Uri(mClient.BaseUri, mClient.Credentials.ProcessHttpRequestUri(new Uri(apiPath + "?api-version=" + apiVersion, UriKind.Relative)));
                    url = uri.ToString();

                    HttpWebRequest request = WebRequest.CreateHttp(url);
                    request.Headers.Add("Authorization", mClient.Credentials.AuthorizationHeader);

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // GetResponse already throws WebException for error statuses. This check
                        // turns any other status besides 200 and 202 into an exception, so the
                        // retry handler sees it too.
                        if (response == null ||
                        (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Accepted))
                        {
                            throw new Exception(string.Format("Failed to view VM configuration, url:{0}", url));
                        }
                        string receiveBuffer;
                        using (Stream receiveStream = response.GetResponseStream())
                        using (StreamReader readStream = new StreamReader(receiveStream))
                        {
                            receiveBuffer = readStream.ReadToEnd();
                        }

                        // json is assigned only after a full read, so a failed attempt leaves it
                        // as it was.
                        json = receiveBuffer;
                    }

                }, delegate (Exception ex)
                {
                    return HandleRetryForResourceManagementCalls(ex);

                });

                vmConfigurationJson = json;
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Failed to get VM configuration, {0}", e.Message);
                AzureLogger.error("GetVMConfiguration URL [{0}], Exception- {1}", url, e.ToString());
                return false;
            }
            return true;
        }

        public bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            // Thin wrapper that turns GetVMConfigurationForVM's out results into ref results and
            // adds exception handling. Note that the full configuration JSON is written to the
            // debug log.
            string METHOD_NAME = "AzureResourceCompute.GetVMConfigAndKeyBackups";
            vmConfigJson = "";
            diskEncrKeyBkp = "";
            keyEncrKeyBkp = "";
            try
            {
                if (!GetVMConfigurationForVM(resGrp, vmName, out vmConfigJson, out diskEncrKeyBkp, out keyEncrKeyBkp))
                {
                    AzureLogger.Error(METHOD_NAME, "GetVMConfigurationForVM() failed.");
                    return false;

                }
                AzureLogger.Debug(METHOD_NAME, " Vm Configuration: [{0}]", vmConfigJson);
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Failed to get VM configuration and key backups, [{0}]", e.Message);
                AzureLogger.Error(METHOD_NAME, "Exception- [{0}]", e.ToString());
                return false;
            }
            return true;
        }

        public bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson, out string diskEncrKeyBkp, out string keyEncrKeyBkp)
        {
            // Builds the VM backup JSON by adding top-level keys to the raw resource JSON:
            // networks, public IP properties, schedules, diskDetails, disks and availabilitySet. A
            // failure in disk details or encryption keys returns false and leaves
            // vmConfigurationJson empty.
            vmConfigurationJson = "";
            diskEncrKeyBkp = "";
            keyEncrKeyBkp = "";
            string METHOD_NAME = "GetVMConfigurationForVM";
            try
            {
                string rawVMConfigurationJson;
                if (!GetVMConfiguration(resourceGroup, vmName, out rawVMConfigurationJson))
                {
                    return false;
                }

                Newtonsoft.Json.Linq.JObject resultJObj = Newtonsoft.Json.Linq.JObject.Parse(rawVMConfigurationJson);
                JArray networks = null;
                if (resultJObj != null)
                {
                    // get network configuration
                    networks = m_network.GetNetworkConfigurationForVM(ref resultJObj);
                    // resultJObj goes by ref so the network helper can read the raw VM properties.
                    // Its result is stored under a new top-level "networks" key.
                    resultJObj["networks"] = networks;

                    // get public IP configuration
                    Dictionary<string, string> networkBackup = new Dictionary<string, string>();
                    m_network.GetPublicIPAddressConfig(ref resultJObj, ref networkBackup);
                    foreach (string property in networkBackup.Keys)
                    {
                        AzureLogger.debug("Network config - property Name:{0}, value:{1}", property, networkBackup[property]);
                        // Each public IP backup entry becomes a top-level string property,
                        // replacing any existing key with the same name.
                        resultJObj[property] = networkBackup[property];
                    }

                    // get the VM power schedule if any
                    resultJObj["schedules"] = m_resourceManagement.GetPowerScheduleConfigurationForVM(resourceGroup, vmName);

                    // get details about disks
                    VirtualMachine azureVM = GetVMFromAzure(resourceGroup, vmName, false);
                    // If the VM cannot be read through the SDK, the disk, encryption and
                    // availability-set keys are left out, and the method still returns true.
                    if (azureVM != null)
                    {
                        JArray diskDetailsArray = null;
                        if (!GetVMDiskDetails(ref azureVM, ref diskDetailsArray))
                        {
                            AzureLogger.Error(METHOD_NAME, "Failed to backup virtual machine disk details");
                            return false;
                        }
                        resultJObj["diskDetails"] = diskDetailsArray;

                        string disksAndKeysStr = "";
                        if (!GetDiskEncryptionsKeys(ref azureVM, out disksAndKeysStr, out diskEncrKeyBkp, out keyEncrKeyBkp))
                        {
                            AzureLogger.error("Failed to backup virtual machine encryption details");
                            return false;
                        }
                        if (!string.IsNullOrEmpty(disksAndKeysStr))
                        {
                            // "disks" is stored as a JSON string value, not as a nested object,
                            // and only when the helper produced text.
                            resultJObj["disks"] = disksAndKeysStr;
                        }
                        // Reads properties.availabilitySet.id from the raw JSON. The key is added
                        // only when a set was found.
                        JObject availSetObjForVM = GetAvailabilitySetForVM(ref resultJObj);
                        if (availSetObjForVM != null)
                        {
                            resultJObj["availabilitySet"] = availSetObjForVM;
                        }
                    }
                }
                vmConfigurationJson = JsonConvert.SerializeObject(resultJObj);
            }
            catch (Exception e)
            {
                m_lastErrorString = string.Format("Failed to get VM configuration, {0}", e.Message);
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        public JObject GetAvailabilitySetForVM(ref JObject vmObject)
        {
            // Returns the VM's availability set as a JObject, or null when the VM has none, the ID
            // cannot be parsed or any exception occurs. A vmObject with no "properties" throws and
            // also yields null.
            JObject availObj = null;
            try
            {
                if (vmObject == null)
                    return null;

                string availabilitySetId = "";
                JToken jToken = vmObject["properties"]["availabilitySet"];
                if (jToken != null)
                {
                    availabilitySetId = (string)jToken["id"];
                }
                else
                {
                    AzureLogger.debug("No availability set present");
                    return null; // No availability set configured for this VM
                }

                AzureLogger.debug("Availability Set ID [{0}]", availabilitySetId);
                SResourceInfoLib availSetInfo = AzureResourceManagement.parseResourceID(availabilitySetId);
                if (availSetInfo == null)
                    return null;

                // The set is fetched using the group and name parsed from its resource ID, so it
                // may sit in a different group from the VM.
                AvailabilitySet availSetObj = GetComputeClient().AvailabilitySets.Get(availSetInfo.resourceGroup, availSetInfo.resourcename);
                if (availSetObj != null)
                {
                    availObj = JObject.FromObject(availSetObj);
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("GetAvailabilitySetForVM Exception- {0}", e.ToString());
                return null;
            }

            return availObj;
        }

        bool IsManagedDiskEncrypted(string resourceGroup, string diskName, ref bool diskEncrypted)
        {
            try
            {
                // The return value says whether the lookup succeeded, and diskEncrypted carries
                // the answer. A disk with no EncryptionSettingsCollection leaves diskEncrypted
                // false and still returns true.
                diskEncrypted = false;
                Task<Microsoft.Azure.Management.Compute.Models.Disk> getDiskTask = null;
                getDiskTask = GetComputeClient().Disks.GetAsync(resourceGroup, diskName);
                if(getDiskTask == null)
                {
                    AzureLogger.error("Task failed. Could not reterive encryption settings for disk [{0}]", diskName);
                    return false;
                }
                // Wait blocks until the call finishes. A faulted task makes Wait throw, which the
                // catch turns into false.
                getDiskTask.Wait();
                if (getDiskTask.Status == TaskStatus.RanToCompletion)
                {
                    if (getDiskTask.Result != null && getDiskTask.Result.EncryptionSettingsCollection != null)
                    {
                        diskEncrypted = getDiskTask.Result.EncryptionSettingsCollection.Enabled;
                        AzureLogger.error("Disk [{0}] is encrypted", diskName);
                    }
                    return true;
                }
                else
                {
                    AzureLogger.error("Task failed retirving encryption settings for disk [{0}] failed", diskName);
                    return false;
                }

            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message; ;
                AzureLogger.error("Exception - {0}", e.Message.ToString());
                return false;
            }
        }

        SEncryptionSettings GetManagedDiskEncryptions(string resourceGroup, string diskName)
        {
            // Maps the disk's encryption settings into SEncryptionSettings, or returns null when
            // the disk has none or an exception occurs. Only the first EncryptionSettings entry is
            // read. If that entry or its DiskEncryptionKey is absent, the resulting exception is
            // caught, m_lastErrorString is set and null is returned.
            SEncryptionSettings encryptionSettings = null;
            try
            {
                Microsoft.Azure.Management.Compute.Models.Disk diskObj = GetComputeClient().Disks.Get(resourceGroup, diskName);
                if (diskObj != null && diskObj.EncryptionSettingsCollection != null)
                {
                    var settingsCollection = diskObj.EncryptionSettingsCollection;
                    encryptionSettings = new SEncryptionSettings
                    {
                        bEnabled = settingsCollection.Enabled,
                        diskEncryptionKey = new SKeySettings
                        {
                            strId = settingsCollection.EncryptionSettings[0].DiskEncryptionKey.SecretUrl,
                            strVaultId = settingsCollection.EncryptionSettings[0].DiskEncryptionKey.SourceVault.Id
                        }
                    };
                    // The key encryption key is added only when present with a non-empty KeyUrl.
                    // Otherwise keyEncryptionKey stays unset and only the disk encryption secret
                    // is recorded.
                    if (settingsCollection.EncryptionSettings[0].KeyEncryptionKey != null &&
                        !string.IsNullOrEmpty(settingsCollection.EncryptionSettings[0].KeyEncryptionKey.KeyUrl))
                    {
                        encryptionSettings.keyEncryptionKey = new SKeySettings
                        {
                            strId = settingsCollection.EncryptionSettings[0].KeyEncryptionKey.KeyUrl,
                            strVaultId = settingsCollection.EncryptionSettings[0].KeyEncryptionKey.SourceVault.Id 
                        };
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message; ;
                AzureLogger.error("Exception - {0}", e.ToString());
            }
            
            return encryptionSettings;
        }
    }
}
