/*
 * Turns cloud virtual machine and image-template descriptions into the SVMInfoLib records the
 * engine consumes, filling in disks, sizes, network addresses, tags, power state, disk encryption
 * and owners. FillVMInfo does the main work: it uses isStorageManagedVM to pick between unmanaged
 * blob-backed disks (read through m_storage) and managed disks (read through GetManagedDiskInfo),
 * and it records each VM in the shared m_guidToVMCache. Public marketplace images are listed by
 * walking publishers, offers, SKUs and versions for every available location in parallel, and the
 * results are collected in a thread-safe bag. GetTemplateInfo describes one public or private
 * template by its ID, and the InitOSDisk helpers build the OS disk definition for a new machine
 * from an image, a private template or an existing VHD.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Network.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute
        : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Treats a VM as managed when its OS disk has no VHD URI, or, when the OS disk has one or
        /// is absent, when any data disk lacks a VHD URI. A null VM, a missing storage profile or
        /// an exception all give false.
        /// </summary>
        private bool isStorageManagedVM(VirtualMachine virtualMachine)
        {
            try
            {
                if (virtualMachine != null)
                {
                    if (virtualMachine.Properties?.StorageProfile != null)
                    {
                        StorageProfile storageProfile = virtualMachine.Properties.StorageProfile;
                        // A VHD URI is present only for blob-backed disks, so a null Vhd marks a
                        // managed disk.
                        if (storageProfile.OsDisk != null && storageProfile.OsDisk.Vhd == null)
                        {
                            // OsDisk is on managed disk
                            return true;
                        }

                        if (storageProfile.DataDisks != null)
                            return storageProfile.DataDisks.Any(d => d.Vhd == null);
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// vmInfo is assigned before anything else, so the caller always receives an object. When
        /// an exception is caught part way through, the record keeps whatever was filled up to that
        /// point. nBasicPropFlags is tested bit by bit against EVMDiscoveryFlags to decide which
        /// costly lookups run; nExPropFlags is not read here.
        /// </summary>
        private void FillVMInfo(out SVMInfoLib vmInfo, VirtualMachine virtualMachine, string resourceGroup, ulong nBasicPropFlags, int nExPropFlags)
        {
            vmInfo = new SVMInfoLib();
            try
            {
                // The managed or unmanaged decision is made once and then steers every disk branch
                // below, the provisional power state and the encryption step.
                if (isStorageManagedVM(virtualMachine))
                {
                    //Virtual machine is using Azure managed disk//
                    vmInfo.bManagedVM = true;
                    AzureLogger.debugLow("Virtual machine [{0}] is using Azure managed disks", virtualMachine.Name);
                }
                vmInfo.strName = virtualMachine.Name;
                vmInfo.strDisplayName = virtualMachine.Name;
                vmInfo.strID = virtualMachine.Properties.VmId;
                vmInfo.resourceId = virtualMachine.Id;
                vmInfo.strLocation = virtualMachine.Location;
                vmInfo.availabilityZones = virtualMachine.Zones?.ToList();
                vmInfo.strProximityPlacementGroupId = virtualMachine.Properties.ProximityPlacementGroup?.Id;
                vmInfo.strAvailabilitySetId = virtualMachine.Properties.AvailabilitySet?.Id;

                // When no resource group is supplied, it is taken from the segments of the VM's
                // resource ID.
                if (string.IsNullOrEmpty(resourceGroup))
                {
                    AzureLogger.debugLow("Getting resource group of VM [{0}] from resourceID [{1}]", vmInfo.strName, vmInfo.resourceId);
                    SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(vmInfo.resourceId);
                    vmInfo.strHostedService = resourceInfo.resourceGroup;
                }
                else
                    vmInfo.strHostedService = resourceGroup;

                //VM is not powered on
                //Second call to ARM is needed to get powered on state
                vmInfo.poweredState = -1;

                #region Update vmGuid to vm object cache
                //Update vmGuid to vm object cache
                try
                {
                    // Keyed by VmId, and only the first record for an ID is stored, so a later
                    // call for the same VM leaves the cached record unchanged.
                    if (!m_guidToVMCache.ContainsKey(vmInfo.strID))
                    {
                        m_guidToVMCache[vmInfo.strID] = vmInfo;
                    }
                }
                catch (Exception ex)
                {
                    AzureLogger.error("Exception in adding VM ID [{0}] to cache:  {1}", vmInfo.strID, ex.Message);
                }
                #endregion
                //set OsProfile
                if (virtualMachine.Properties.OsProfile != null)
                {
                    vmInfo.strDNSHostName = virtualMachine.Properties.OsProfile.ComputerName;
                    vmInfo.strGuestUserName = virtualMachine.Properties.OsProfile.AdminUsername;
                }
                //Update tags
                if (virtualMachine.Tags != null)
                {
                    #region Process LastBackupCustomField
                    // Removes the tag from the caller's VirtualMachine object itself, so the tag
                    // is also gone for any later use of that object.
                    if(!String.IsNullOrEmpty(m_LastBackupCustomField))
                    {
                        //Engine does not recognize this tag//
                        //Remove LastBackupCustomField from the list//
                        virtualMachine.Tags.Remove(m_LastBackupCustomField);
                    }
                    #endregion
                    foreach (KeyValuePair<string, string> pair in virtualMachine.Tags)
                    {
                        STagInfoLib tag = new STagInfoLib();
                        tag.strTagName = pair.Key;
                        tag.strTagValue = pair.Value;
                        vmInfo.tagList.Add(tag);
                    }
                }
                //Network Profile contains the first N IPs//
                if (virtualMachine.Properties.NetworkProfile != null)
                {
                    // NIC lookups happen only when the NETWORK_INFO or IP_ADDRESSES bit is set;
                    // otherwise networkCards stays empty and strIPAddress is not set.
                    if (((nBasicPropFlags & (uint)EVMDiscoveryFlags.NETWORK_INFO) != 0) ||
                        ((nBasicPropFlags & (uint)EVMDiscoveryFlags.IP_ADDRESSES) != 0))
                    {
                        // Counts only the NICs that GetNetworkInterfaceForId resolved, so a NIC
                        // that cannot be found neither appears in networkCards nor counts as the
                        // first NIC.
                        int nInstanceIndex = 0;
                        foreach (NetworkInterface networkInterface in virtualMachine.Properties.NetworkProfile.NetworkInterfaces)
                        {
                            SNetworkCardInfoLib netInfo = m_network.GetNetworkInterfaceForId(networkInterface.Id);
                            if (netInfo != null)
                            {
                                nInstanceIndex++;
                                vmInfo.networkCards.Add(netInfo);
                                //When multiple network cards are attached to a VM, vm.IPAddress will be another IP address
                                if (netInfo.isPrimary || nInstanceIndex == 1)
                                {
                                    vmInfo.strIPAddress = netInfo.publicIPaddress;
                                    // If public IP is not present fill the private IP.
                                    bool isPublicIpAvailable = true;
                                    // Prefers the public IP and falls back to the private IP only
                                    // when the public one is null or empty.
                                    if (string.IsNullOrEmpty(vmInfo.strIPAddress))
                                    {
                                        vmInfo.strIPAddress = netInfo.privateIPAddress;
                                        isPublicIpAvailable = false;
                                    }
                                    AzureLogger.Debug("FillVMInfo", "Found [{0}] ip address [{1}] ",isPublicIpAvailable?"public":"private", vmInfo.strIPAddress);

                                    //fill rdp/ssh private/public fqdn
                                    if (virtualMachine.Properties?.OsProfile != null)
                                    {
                                        // The RDP or SSH address is always the public IP, even
                                        // when strIPAddress fell back to the private one, so it
                                        // can be empty.
                                        if (virtualMachine.Properties.OsProfile.WindowsConfiguration != null)
                                            vmInfo.strRDPAddress = netInfo.publicIPaddress;
                                        else if (virtualMachine.Properties.OsProfile.LinuxConfiguration != null)
                                            vmInfo.strSSHAddress = netInfo.publicIPaddress;
                                    }
                                }
                            }
                        }
                        AzureLogger.debugLow("VM [{0}] has [{1}] NICs", virtualMachine.Name, nInstanceIndex);
                    }
                }
                //set hardware profile
                if (virtualMachine.Properties.HardwareProfile != null)
                    vmInfo.strSize = virtualMachine.Properties.HardwareProfile.VmSize;

                //set storage profile
                if (virtualMachine.Properties.StorageProfile != null)
                {
                    if (virtualMachine.Properties.StorageProfile.OsDisk != null)
                    {
                        // The OS type enum name becomes the guest OS name, which
                        // InitOSDiskFromExistingdisk later compares with "Windows".
                        vmInfo.strGuestOSName = virtualMachine.Properties.StorageProfile.OsDisk.OsType.ToString();
                        OsDisk osDisk = virtualMachine.Properties.StorageProfile.OsDisk;
                        List<SInventoryInfoLib> metadataList = new List<SInventoryInfoLib>();
                        //fill osdisk info
                        SDiskInfoLib diskInfo = new SDiskInfoLib();
                        string strIgnore = "";

                        #region OSDisk Info
                        #region OSDisk Properties
                        if (!vmInfo.bManagedVM)
                        {
                            // The VHD URI is unescaped before parsing, so the storage account,
                            // container and blob name are read from the plain form.
                            diskInfo.strMediaLink = GetUnescapedUri(osDisk.Vhd.Uri);
                            m_storage.ParseMediaLink(diskInfo.strMediaLink, out diskInfo.strStorageAccount, out diskInfo.strContainer, out diskInfo.strName, out strIgnore);
                            vmInfo.strStorageAccount = diskInfo.strStorageAccount;
                            diskInfo.strDiskLabel = osDisk.Name; //for SQL OS discs doesnt map to 'Disk' resource and hence prefer name.
                        }
                        else
                        {
                            //Managed disk backup
                            diskInfo.isManagedDisk = true;
                            diskInfo.strName = osDisk.Name;
                            diskInfo.strManagedDiskID = osDisk.ManagedDisk.Id;
                            diskInfo.strDiskLabel = osDisk.Name;  //for SQL OS discs doesnt map to 'Disk' resource and hence prefer name.
                            // Uses the resource group from the managed disk's own ID, which can
                            // differ from the VM's group; null becomes an empty string.
                            SResourceInfoLib managedDiskResourceInfo = AzureResourceManagement.parseResourceID(diskInfo.strManagedDiskID);
                            diskInfo.strResourceGroup = managedDiskResourceInfo.resourceGroup ?? "";

                            //If we do not have storage account name for managed disk, create a dummy name
                            //If we do not have this, Engine crashes
                            vmInfo.strStorageAccount = string.Format("{0}-{1}", "md-StorageAccount", vmInfo.strName);
                        }
                        #endregion

                        #region BackupProxy Limitation - vmInfo.poweredState is set to -1.
                        // Gives managed VMs a provisional power state from whether the OS disk
                        // reports a size: 1 when DiskSizeGB has a value, 0 otherwise. Unmanaged
                        // VMs stay at -1. The instance view statuses below overwrite this when
                        // they carry a power state.
                        if (vmInfo.bManagedVM == true) 
                        {
                            if (osDisk.DiskSizeGB.HasValue == true)
                                vmInfo.poweredState = 1;
                            else
                                vmInfo.poweredState = 0;
                        }
                        #endregion

                        // Disk records are built only when DISK_INFO or DISK_METADATA is set.
                        // Without them diskList stays empty, which also skips the encryption step
                        // further down.
                        if (((nBasicPropFlags & (uint)EVMDiscoveryFlags.DISK_INFO) != 0) ||
                            ((nBasicPropFlags & (uint)EVMDiscoveryFlags.DISK_METADATA) != 0))
                        {
                            // The OS disk is always reported as controller "ide", unit 0; data
                            // disks below use "scsi" with their LUN.
                            diskInfo.strControllerType = "ide";
                            diskInfo.nUnitNumber = 0;

                            if (!vmInfo.bManagedVM)
                            {
                                // For blob-backed disks the size comes from the blob itself, and
                                // the account type from a separate storage account lookup.
                                diskInfo.diskSizeInGB = m_storage.GetBlobSize(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName);
                                SStorageAccountInfoLib storageInfo = m_storage.GetStorageAccountInfo(diskInfo.strStorageAccount);
                                diskInfo.strStorageAccountType = storageInfo.strAccountType;

                                m_storage.GetBlobMetadata(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName, out metadataList);
                            }
                            else
                            {
                                //disk size
                                GetManagedDiskInfo(diskInfo.strResourceGroup, diskInfo.strName, ref diskInfo);
                                // The size and type carried on the VM model are used only when
                                // GetManagedDiskInfo left both at their defaults, 0 and null. If
                                // either one was filled, the VM model values are not used.
                                if (diskInfo.diskSizeInGB == 0 && diskInfo.strStorageAccountType == null)
                                {
                                    // Normal case: disk size and strStorageAccountType will be obtained from _GetManagedDiskInfo API
                                    // Fallback case: If _GetManagedDiskInfo API is not able to return the disk size and storage account type, use this info from VM
                                    diskInfo.diskSizeInGB = (int)(osDisk.DiskSizeGB ?? 0);
                                    diskInfo.strStorageAccountType = osDisk.ManagedDisk.StorageAccountType;
                                }
                                vmInfo.strArchitecture = diskInfo.strArchitecture;
                            }

                            // usedDiskSizeInGB is the sum of the OS disk and every data disk size,
                            // as far as each size was found.
                            vmInfo.usedDiskSizeInGB += diskInfo.diskSizeInGB;

                            diskInfo.isOSDisk = true;
                            vmInfo.diskList.Add(diskInfo);

                            //fill data disks info
                            if(virtualMachine.Properties.StorageProfile.DataDisks != null)
                            foreach(DataDisk dataDisk in virtualMachine.Properties.StorageProfile.DataDisks)
                            {
                                // Each data disk gets a fresh record and repeats the OS disk logic
                                // for its own storage kind, chosen by the VM-wide managed flag.
                                metadataList = new List<SInventoryInfoLib>();
                                SDiskInfoLib dataDiskInfo = new SDiskInfoLib();
                                if (!vmInfo.bManagedVM)
                                {
                                    dataDiskInfo.strMediaLink = GetUnescapedUri(dataDisk.Vhd.Uri);
                                    strIgnore = "";
                                    m_storage.ParseMediaLink(dataDiskInfo.strMediaLink, out dataDiskInfo.strStorageAccount, out dataDiskInfo.strContainer, out dataDiskInfo.strName, out strIgnore);
                                    dataDiskInfo.diskSizeInGB = m_storage.GetBlobSize(dataDiskInfo.strStorageAccount,
                                                                                        dataDiskInfo.strContainer,
                                                                                        dataDiskInfo.strName
                                                                                      );
                                    dataDiskInfo.strDiskLabel = dataDisk.Name; //for SQL OS discs doesnt map to 'Disk' resource and hence prefer name.

                                    SStorageAccountInfoLib storageInfo = m_storage.GetStorageAccountInfo(dataDiskInfo.strStorageAccount);
                                    dataDiskInfo.strStorageAccountType = storageInfo.strAccountType;

                                    m_storage.GetBlobMetadata(dataDiskInfo.strStorageAccount, dataDiskInfo.strContainer, dataDiskInfo.strName, out metadataList);
                                }
                                else
                                {
                                    //Managed disk backup
                                    dataDiskInfo.isManagedDisk = true;
                                    dataDiskInfo.strName = dataDisk.Name;
                                    dataDiskInfo.strManagedDiskID = dataDisk.ManagedDisk.Id;
                                    dataDiskInfo.strDiskLabel = dataDisk.Name;  //for SQL OS discs doesnt map to 'Disk' resource and hence prefer name.
                                    SResourceInfoLib managedDiskResourceInfo = AzureResourceManagement.parseResourceID(dataDiskInfo.strManagedDiskID);
                                    dataDiskInfo.strResourceGroup = managedDiskResourceInfo.resourceGroup ?? "";


                                    //disk size
                                    GetManagedDiskInfo(dataDiskInfo.strResourceGroup, dataDisk.Name, ref dataDiskInfo);
                                    if (dataDiskInfo.diskSizeInGB == 0 && dataDiskInfo.strStorageAccountType == null)
                                    {
                                        // Normal case: disk size and strStorageAccountType will be obtained from _GetManagedDiskInfo API
                                        // Fallback case: If _GetManagedDiskInfo API is not able to return the disk size and storage account type, use this info from VM
                                        dataDiskInfo.diskSizeInGB = (int)(dataDisk.DiskSizeGB ?? 0);
                                        dataDiskInfo.strStorageAccountType = dataDisk.ManagedDisk.StorageAccountType;
                                    }
                                }
                                vmInfo.usedDiskSizeInGB += dataDiskInfo.diskSizeInGB;

                                dataDiskInfo.strControllerType = "scsi";
                                // A data disk without a LUN gets unit number 0.
                                dataDiskInfo.nUnitNumber = dataDisk.Lun ?? 0;
                                vmInfo.diskList.Add(dataDiskInfo);
                            }
                        }
                        // The count includes the OS disk. For example, two data disks give 3, and
                        // it is 1 when the DataDisks list is null.
                        vmInfo.numOfDisks = virtualMachine.Properties.StorageProfile.DataDisks == null ? 1 : 1 + virtualMachine.Properties.StorageProfile.DataDisks.Count;
                        #endregion
                    }
                }

                #region Instance View Properties
                // Present only when the VM was fetched with its instance view. Without it the
                // power state keeps the value set above.
                InstanceView instanceView = virtualMachine.Properties.InstanceView;
                if(instanceView != null)
                {
                    vmInfo.hyperVGeneration = instanceView.HyperVGeneration;
                    if(instanceView.Statuses != null)
                    {
                        // Statuses are read in order and a later power state replaces an earlier
                        // one: 0 for stopped or deallocated, 1 for running.
                        foreach(InstanceViewStatus status in instanceView.Statuses)
                        {
                            if (status.Code.Equals("ProvisioningStatus/Provisioned"))
                            {
                                // The ISO 8601 provisioning time is parsed as UTC and stored in
                                // local time.
                                if(status.Time != null)
                                    vmInfo.createdTime = AzureUtils.GetUTCDateTimeFromISO8601(status.Time).ToLocalTime();
                            }
                            else if (status.Code.Equals("PowerState/stopped") || status.Code.Equals("PowerState/deallocated"))
                            { vmInfo.poweredState = 0; }
                            else if (status.Code.Equals("PowerState/running"))
                            { vmInfo.poweredState = 1; }
                        }
                    }
                }
                #endregion
                #region Encryption Settings
                // Encryption flags are derived only for unmanaged VMs, and only when disk records
                // were built.
                if (vmInfo.bManagedVM == false)
                {
                    //This field is not set for managed VMs//
                    if (virtualMachine.Resources != null && virtualMachine.Resources.Count > 0 && vmInfo.diskList.Count > 0)
                    {
                        //Get detailed info
                        foreach (VirtualMachineExtension item in virtualMachine.Resources)
                        {
                            // Only the first extension whose type contains AzureDiskEncryption is
                            // used, because the loop breaks after it.
                            if (item.Properties?.Type?.Contains("AzureDiskEncryption") == true)
                            {
                                JObject encJson = JObject.Parse(item.Properties.Settings.ToString());

                                // VolumeType is lower-cased, so "OS", "Data" and "All" in any case
                                // match the cases below. A missing value becomes an empty string
                                // and marks no disk.
                                string strVolumeType = ((string)encJson.SelectToken("VolumeType"))?.ToLower() ?? "";

                                foreach (SDiskInfoLib sdiskInfo in vmInfo.diskList)
                                {
                                    switch (strVolumeType)
                                    {
                                        case "os":
                                            if (sdiskInfo.isOSDisk)
                                                sdiskInfo.isEncrypted = true;
                                            break;

                                        case "data":
                                            if (!sdiskInfo.isOSDisk)
                                                sdiskInfo.isEncrypted = true;
                                            break;

                                        case "all":
                                            sdiskInfo.isEncrypted = true;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                // The key vault ID is stored whenever the extension matches, even
                                // when the volume type marked no disk.
                                vmInfo.strKeyvaultId = (string)encJson.SelectToken("KeyVaultResourceId");
                                break;
                            }
                        }
                    }
                }
                #endregion
                #region Process VM tags and populate vm owners
                // Owner lookup runs only when the ALL_PROPERTIES bit is set and the flags are not
                // UInt64.MaxValue, so passing every bit skips it.
                if ((nBasicPropFlags != UInt64.MaxValue) && ((nBasicPropFlags & (UInt64)EVMDiscoveryFlags.ALL_PROPERTIES) != 0))
                {
                    // Passes the resource group held in strHostedService, which was derived
                    // above when the argument was empty.
                    VMOwnerUtils.GetVMOwners(virtualMachine.Name,
                        vmInfo.strHostedService,
                        out vmInfo.owners,
                        REST_API_VERSION_ROLE_ASSIGN: "2020-04-01-preview");
                }
                #endregion
            }
            catch (Exception ex)
            {
                AzureLogger.error("FillVMInfo Exception [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// Sends an ARM GET for the disk resource and reads properties.diskSizeGB. A failed request
        /// returns 0. A parse or conversion error, such as a missing diskSizeGB, ends in the catch,
        /// records the message in m_lastErrorString and also returns 0.
        /// </summary>
        private long _GetManagedDiskSize(string strResourceGroup, string strManagedDiskName)
        {
            long diskSizeInGB = 0;
            try
            {
                // The path is relative to the subscription; InvokeRESTAPI supplies the rest of the
                // URL.
                string strVmDiskPath = string.Format("resourceGroups/{0}/providers/Microsoft.Compute/disks/{1}", strResourceGroup, strManagedDiskName);
                string strResponse = "";
                if (InvokeRESTAPI(strVmDiskPath, REST_API_VERSION_2017, ref strResponse) == false)
                {
                    return diskSizeInGB;
                }
                if (!string.IsNullOrEmpty(strResponse))
                {
                    Newtonsoft.Json.Linq.JObject jsonObj = Newtonsoft.Json.Linq.JObject.Parse(strResponse);
                    if (jsonObj != null && jsonObj["properties"] != null )
                    {
                        diskSizeInGB = (long)jsonObj["properties"]["diskSizeGB"];      
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("_GetManagedDiskSize Exception - {0}", ex.ToString());
            }
            return diskSizeInGB;
        }

        /// <summary>
        /// Concatenates the public image list of each location in turn. An image offered in several
        /// locations appears once per location, told apart by strLocation. The flag arguments are
        /// not read.
        /// </summary>
        public List<SVMInfoLib> GetTemplateInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            List<SVMInfoLib> lstTemplates = new List<SVMInfoLib>();
            /*
             * No particular structure is assumed for public templates; each template is individually sent to engine. Earlier, only first instance of template was being sent to engine, causing failures in multiple Deploys using the same template as template size information was not correct.
             */
            //Get available locations from resource management. Not able to hardcode since the AzureSDKWrapper doesnt know about all locations//
            foreach (string availableLocation in m_resourceManagement.GetAvailableLocations())
            {
                // A location whose listing fails adds nothing, because GetPublicTemplateList
                // returns an empty list on error.
                lstTemplates.AddRange(GetPublicTemplateList(availableLocation));
            }
            return lstTemplates;
        }

        /// <summary>
        /// Walks publishers, then offers, then SKUs, then versions. Publishers and the offers
        /// inside each publisher run in parallel, up to 6 each, so up to 36 offer workers can be
        /// active at once. Return values of the list calls are not checked; a null or empty list
        /// simply ends that branch.
        /// </summary>
        private List<SVMInfoLib> GetPublicTemplateList(string location)
        {
            List<SVMInfoLib> vmList = new List<SVMInfoLib>();
            // The bag is needed because the parallel workers all add to it at once. Its order is
            // unspecified, which is why the result is sorted at the end.
            ConcurrentBag<SVMInfoLib> vmListBag = new ConcurrentBag<SVMInfoLib>();
            ParallelOptions parallelOptions = new ParallelOptions()
            {
                MaxDegreeOfParallelism = 6,
            };
            ParallelOptions parallelOptionsOffers = new ParallelOptions()
            {
                MaxDegreeOfParallelism = 6,
            };
            try
            {
                // Get all the Publishers
                List<AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource> imagePublishersList;
                bool bSuccess = VMOps.GetVirtualMachineImagePublishers(location, out imagePublishersList);
                if (imagePublishersList?.Count > 0)
                {
                    // An exception escaping a worker surfaces as an AggregateException in the
                    // catch below, and then the whole location yields an empty list.
                    Parallel.ForEach(imagePublishersList, parallelOptions, imagePublisher =>
                    {
                        // Get all the Offers for selected Publisher
                        List<AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource> imageOffersList;
                        bSuccess = VMOps.GetVirtualMachineImageOffers(location, imagePublisher.Name, out imageOffersList);
                        if (imageOffersList?.Count > 0)
                        {
                            Parallel.ForEach(imageOffersList, parallelOptionsOffers, imageOffer =>
                            {
                                // Get all the SKUs for selected Publisher and Offer
                                List<AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource> imageSkusList;
                                bSuccess = VMOps.GetVirtualMachineImageSkus(location, imagePublisher.Name, imageOffer.Name, out imageSkusList);
                                if (imageSkusList?.Count > 0)
                                {
                                    foreach (AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource imageSku in imageSkusList)
                                    {
                                        GetVMImages(location, imagePublisher.Name, imageOffer.Name, imageSku.Name, ref vmListBag);
                                    }
                                }
                            });
                        }
                    });
                }
                if (vmListBag?.Any() == true)
                {
                    // Sorting by the publisher:offer:sku:version ID makes the order the same on
                    // every run.
                    vmList = vmListBag.OrderBy(item => item.strID).ToList();
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Virtual Machine images: " + ex.Message);
                // Discards every image gathered so far, so a failure returns nothing rather than a
                // partial list.
                vmList = new List<SVMInfoLib>();
            }
            return vmList;
        }

        /// <summary>
        /// Makes one image GET per version of the SKU and adds a template record for each image
        /// that comes back. An exception stops the remaining versions of this SKU only; other SKUs
        /// keep running.
        /// </summary>
        private void GetVMImages(string location, string publisherName, string offerName, string skusName, ref ConcurrentBag<SVMInfoLib> vmListBag)
        {
            try
            {
                SVMInfoLib vminfo;
                List<AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource> imageVersionsList;
                // Get all the Versions for selected Publisher, Offer and SKU
                bool bSuccess = VMOps.GetVirtualMachineImageVersions(location, publisherName, offerName, skusName, out imageVersionsList);
                if (imageVersionsList?.Count > 0)
                {
                    //Iterate on each image versions
                    foreach (AzureSDKWrapper.AzureCommon.Compute.Models.VirtualMachineImageResource item in imageVersionsList)
                    {
                        AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages.VirtualMachineImage model;
                        bSuccess = VMOps.VMImageRESTOps.GetVirtualMachineImage(location, publisherName, offerName, skusName, item.Name, out model);
                        if (model != null)
                        {
                            vminfo = new SVMInfoLib();
                            // For publisher P, offer O, SKU S and version 1.0.0 this gives the ID
                            // "P:O:S:1.0.0" and the name "P O S 1.0.0". The colon form is the one
                            // InitImageReference splits back into parts.
                            vminfo.strID = String.Format("{0}:{1}:{2}:{3}", publisherName, offerName, skusName, item.Name);
                            vminfo.strName = String.Format("{0} {1} {2} {3}", publisherName, offerName, skusName, item.Name);
                            vminfo.strDisplayName = vminfo.strName;
                            vminfo.strLocation = location;
                            #region Platform Image OS is missing fix
                            if (model.Properties?.OsDiskImage != null)
                            {
                                // Templates whose image has no OS disk description leave the guest
                                // OS name unset.
                                vminfo.strGuestOSName = model.Properties.OsDiskImage.OperatingSystem.ToString();
                            }
                            #endregion
                            vminfo.templateType = ETemplateType.Public;
                            vminfo.templateVM = true;
                            vmListBag.Add(vminfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Virtual Machine images: " + ex.Message);
            }          
        }

        /// <summary>
        /// Always returns an empty list.
        /// </summary>
        private List<SVMInfoLib> GetPrivateTemplateList()
        {
            return new List<SVMInfoLib>();
        }

        /// <summary>
        /// Returns null for an empty ID, for an image that cannot be found, and after any
        /// exception. The exception message is also kept in m_lastErrorString. Private images leave
        /// diskList unfilled, while public images list their data disks.
        /// </summary>
        public SVMInfoLib GetTemplateInfo(string location, String templateImageId, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            if (string.IsNullOrEmpty(templateImageId))
                return null;

            SVMInfoLib vmInfo = null;
            //templateImageId = <publisher>:<offer>:<sku>:<version> in case of public image or full resource ID in case of private image
            bool bPrivateTemplate = AzureUtils.IsPrivateImageTemplate(templateImageId);
            try
            {
                if (bPrivateTemplate)
                {
                    // get the resourceGroup and ImageName from the private image resource ID
                    string strResourceGroupName;
                    string strImageName;
                    // Both the resource group and the image name must come out of the ID;
                    // otherwise null is returned without any request.
                    if (!GetResourceNameAndGroupFromID(templateImageId, out strResourceGroupName, out strImageName))
                    {
                        AzureLogger.error("Failed to extract disk name from the template Image ID [{0}]", templateImageId);
                        return null;
                    }
                    AzureLogger.debug("Image ID [{0}], Resource Group [{1}], Image Name [{2}]", templateImageId, strResourceGroupName, strImageName);

                    AzureSDKWrapper.AzureCommon.Compute.Models.Image model;
                    // Built per call with this instance, which supplies the connection to
                    // ImageRESTOps.
                    AzureSDKWrapper.AzureCommon.Compute.Images.ImageRESTOps imagesOps = new AzureSDKWrapper.AzureCommon.Compute.Images.ImageRESTOps(this);
                    
                    imagesOps.GetImage(strResourceGroupName, strImageName, out model);
                    if (model != null)
                    {
                        vmInfo = new SVMInfoLib();
                        vmInfo.strID = templateImageId;
                        vmInfo.strName = strImageName;
                        vmInfo.strDisplayName = strImageName;

                        if (model.Properties?.StorageProfile?.OsDisk != null)
                        {
                            vmInfo.strGuestOSName = model.Properties.StorageProfile.OsDisk.OsType.ToString();
                            AzureLogger.debug("Template Image OS : [{0}]", vmInfo.strGuestOSName);
                        }
                        // Private images are reported as generalized templates.
                        vmInfo.templateType = ETemplateType.PrivateGeneralized;
                        vmInfo.templateVM = true;
                        vmInfo.strLocation = location;
                        //disk information is not filled//
                    }
                }
                else
                {
                    //Is public image
                    AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.ImageReference imageRef = InitImageReference(templateImageId);

                    AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages.VirtualMachineImage model;
                    VMOps.VMImageRESTOps.GetVirtualMachineImage(location, imageRef.Publisher, imageRef.Offer, imageRef.Sku, imageRef.Version, out model);
                    if (model != null)
                    {
                        vmInfo = new SVMInfoLib();
                        vmInfo.strID = templateImageId;
                        vmInfo.strName = String.Format("{0} {1} {2} {3}", imageRef.Publisher, imageRef.Offer, imageRef.Sku, imageRef.Version);
                        vmInfo.strDisplayName = vmInfo.strName;
                        if (model.Properties?.OsDiskImage != null)
                        {
                            vmInfo.strGuestOSName = model.Properties.OsDiskImage.OperatingSystem.ToString();
                        }
                        vmInfo.templateType = ETemplateType.Public;
                        vmInfo.templateVM = true;
                        vmInfo.strLocation = location;
                        //populate disk info from image info//
                        if (model.Properties.DataDiskImages?.Any() == true)
                        {
                            // Only the image's data disks are listed, each with its LUN as unit
                            // number and marked to be created from the image; the OS disk is not
                            // in this list.
                            vmInfo.diskList = new List<SDiskInfoLib>(model.Properties.DataDiskImages.Select(ddImage => new SDiskInfoLib { nUnitNumber = ddImage.Lun, createFromImage = true }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Failed to get virtual machine image - {0}", ex.ToString());
            }
            return vmInfo;
        }

        #region Helpers
        /// <summary>
        /// A private ID sets only Id; a public ID sets only publisher, offer, SKU and version.
        /// Parts after the fourth colon-separated piece are ignored.
        /// </summary>
        private AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.ImageReference InitImageReference(String templateId)
        {
            AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.ImageReference imageRef = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.ImageReference();
            if (AzureUtils.IsPrivateImageTemplate(templateId))
            {
                //private template, it is a fully qualified ID
                imageRef.Id = templateId;
            }
            else
            {
                //public template, template is <publisher>:<offer>:<sku>:<version>
                string[] strPart = templateId.Split(':');
                imageRef.Publisher = strPart[0];
                imageRef.Offer = strPart[1];
                imageRef.Sku = strPart[2];
                imageRef.Version = strPart[3];
            }

            return imageRef;
        }
        #endregion
        #region TemplateHelpers
        /// <summary>
        /// Every new OS disk is named "&lt;vmName&gt;_OsDisk_1" and created from the image. An
        /// unmanaged disk gets a VHD URI built here, and a managed disk gets parameters with no ID
        /// and Standard_LRS storage.
        /// </summary>
        private AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.OsDisk InitOSDiskFromImage(String vmName, string resourceGroup, string storageAccount, bool bManagedVM = false)
        {
            OsDisk osDisk = new OsDisk();

            osDisk.Name = vmName + "_OsDisk_1";
            osDisk.CreateOption = "FromImage";
            if (!bManagedVM)
            {
                DateTime utcTime = DateTime.Now;
                string strStorageBlobUri = GetBlobCoreURL();
                osDisk.Vhd = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualHardDisk() { Uri = String.Format("https://{0}.{1}/{2}/{3}-{4}-{5}.vhd", storageAccount, strStorageBlobUri, vhdsContainerName, resourceGroup, vmName, utcTime.ToString("yyyy-MM-dd")) };
            }
            else
                osDisk.ManagedDisk = new AzureSDKWrapper.AzureCommon.Compute.Models.ManagedDiskParameters() { Id = null, StorageAccountType = "Standard_LRS" };
            return osDisk;
        }

        /// <summary>
        /// Sets only the name and the create option, with no VHD or managed disk parameters.
        /// </summary>
        private AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.OsDisk InitOSDiskFromPrivateImageTemplate(String name)
        {
            OsDisk osDisk = new OsDisk();

            osDisk.Name = name + "_OsDisk_1";
            osDisk.CreateOption = "FromImage";
            return osDisk;
        }

        /// <summary>
        /// Builds an OS disk that attaches an existing VHD in vhdsContainerName of the VM's storage
        /// account, named by the VM.
        /// </summary>
        private AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.OsDisk InitOSDiskFromExistingdisk(SVMInfoLib vmInfo, String vhdName)
        {
            OsDisk osDisk = new OsDisk();

            osDisk.Name = vmInfo.strName;
            osDisk.CreateOption = "Attach";
            // The OS type is Windows only when the guest OS name is exactly "Windows"; any other
            // value, including null, gives Linux.
            osDisk.OsType = (vmInfo.strGuestOSName == "Windows") ? "Windows" : "Linux";

            string strStorageBlobUri = GetBlobCoreURL();

            osDisk.Vhd = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualHardDisk() { Uri = String.Format("https://{0}.{1}/{2}/{3}", vmInfo.strStorageAccount, strStorageBlobUri, vhdsContainerName, vhdName) };
            SStorageAccountInfoLib storageInfo = null;
            // The storage account is looked up through the resource graph client or through the
            // storage service, depending on m_UseResourceGraphClient.
            if (m_UseResourceGraphClient == true)
            {
                storageInfo = GetResourceGraphClient().StorageAccounts.Get(vmInfo.strStorageAccount);
            }
            else
            {
                storageInfo = m_storage.GetStorageAccountInfo(vmInfo.strStorageAccount);
            }

            // A missing account does not stop the call: the same disk definition is returned, and
            // the only trace is m_lastErrorString and the log.
            if(storageInfo == null || string.IsNullOrEmpty(storageInfo.strName))
            {
                m_lastErrorString = string.Format("Storage account [{0}] is not present in resource group [{1}]", vmInfo.strStorageAccount, vmInfo.strHostedService);
                AzureLogger.error(m_lastErrorString);
                return osDisk;
            }

            // The account type is only logged, and is not copied onto the disk.
            AzureLogger.Debug("InitOSDiskFromExistingdisk", "Created OS disk of type : [{0}]", storageInfo.strAccountType);
            return osDisk;
        }
        #endregion
    }
}
