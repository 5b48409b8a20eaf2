/*
 * Turns the compute service's VirtualMachine models into SVMInfoLib records, lists public
 * marketplace images as template records, and builds the OSDisk and DataDisk settings used to
 * create or attach machines. FillVMInfo copies identity, tags, NIC addresses, disks, power state,
 * encryption and owners into one record. The caller's flag bits decide which of the slower
 * per-NIC, per-disk and owner lookups run. Image listing walks publishers, offers, SKUs and
 * versions through GetComputeClient. The disk builders read a filled SVMInfoLib's diskList and
 * write derived names and storage accounts back into its entries. Failures are logged, and some
 * also set m_lastErrorString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.KeyVault.Models;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.Management.ResourceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.Authentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.Management.ResourceManager;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute:AzureResourceBase,IAzureCompute
    {
        /// <summary>
        /// Fills vmInfo in place, one section after another, and later sections depend on earlier
        /// ones: bManagedVM picks the disk branches, and the disk list gates the encryption pass.
        /// NetworkCards turns on the NIC lookups, VMOSDiskLabel or DiskInfo turns on disk size and
        /// type lookups, and Owners turns on the owner query. Any exception is logged and
        /// swallowed, so vmInfo can come back only partly filled.
        /// </summary>
        void FillVMInfo(ref SVMInfoLib vmInfo, VirtualMachine virtualMachine, string resourceGroup,ulong nBasicPropFlags,int nExPropFlags)
        {
            try
            {
                // This is set before any disk handling, because every later disk branch tests
                // vmInfo.bManagedVM rather than calling isStorageManagedVM again.
                if (isStorageManagedVM(virtualMachine))
                {
                    vmInfo.bManagedVM = true;
                    AzureLogger.debugLow("Virtual machine [{0}] is using Azure managed disks", virtualMachine.Name);
                }

                vmInfo.strName = virtualMachine.Name;
                vmInfo.strDisplayName = virtualMachine.Name;
                vmInfo.strID = virtualMachine.VmId;
                vmInfo.resourceId = virtualMachine.Id;
                vmInfo.strLocation = virtualMachine.Location;
                vmInfo.availabilityZones = virtualMachine.Zones?.ToList();
                // With no group supplied, the group is parsed out of the VM's resource ID and
                // stored as the hosted service, so strHostedService is filled on both paths.
                if (string.IsNullOrEmpty(resourceGroup)) {
                    // REST API doesn't specify the resource group. Get it from the ResourceID
                    AzureLogger.debugLow("Getting resoruce group of VM [{0}] from resourceID [{1}]", vmInfo.strName, vmInfo.resourceId);
                    SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(vmInfo.resourceId);
                    vmInfo.strHostedService = resourceInfo.resourceGroup;
                } else {
                    vmInfo.strHostedService = resourceGroup;
                }

                // -1 means unknown. A managed OS disk can set it below, and the instance view
                // statuses, when present, override both.
                vmInfo.poweredState = -1;
                // The cache is keyed by VmId, and the first record stored wins: later calls for
                // the same ID do not replace it. A failure here is only logged and does not stop
                // filling.
                try { if(!m_guidToVMCache.ContainsKey(vmInfo.strID)) m_guidToVMCache[vmInfo.strID] = vmInfo; }
                catch (Exception e) { AzureLogger.error("Exception in adding VM ID [{0}] to cache:  {1}", vmInfo.strID, e.Message); }

                if (virtualMachine.OsProfile != null)
                {
                    vmInfo.strDNSHostName = virtualMachine.OsProfile.ComputerName;
                    vmInfo.strGuestUserName = virtualMachine.OsProfile.AdminUsername;
                }

                if (virtualMachine.Tags != null)
                {
                    // Each tag is appended, so calling this twice on the same record would list
                    // the tags twice.
                    foreach (KeyValuePair<string, string> tag in virtualMachine.Tags)
                    {
                        STagInfoLib taginfo = new STagInfoLib();
                        taginfo.strTagName = tag.Key;
                        taginfo.strTagValue = tag.Value;
                        vmInfo.tagList.Add(taginfo);
                    }
                }

                // The NIC loop runs only when NetworkCards is requested, so without that flag the
                // IP, RDP and SSH addresses stay unset.
                if (virtualMachine.NetworkProfile != null && (nBasicPropFlags & (ulong)BasicProp.NetworkCards) != 0)
                {
                    // Counts only NICs that GetNetworkInterfaceForId resolved, so an unresolved
                    // NIC never counts as the first one.
                    Int32 nwIndex = 0;
                    foreach (var networkInf in virtualMachine.NetworkProfile.NetworkInterfaces)
                    {
                        SNetworkCardInfoLib networkInfo = m_network.GetNetworkInterfaceForId(networkInf.Id);
                        if (networkInfo != null)
                        {
                            ++nwIndex;
                            if ((nBasicPropFlags & (ulong)BasicProp.NetworkCards) != 0)
                            {
                                vmInfo.networkCards.Add(networkInfo);
                            }

                            Boolean IsPrimaryInterface = networkInf.Primary ?? false;

                            // The addresses come from the first resolved NIC and are then
                            // overwritten by any primary NIC. For example, with NIC A (not
                            // primary) then NIC B (primary), A sets the addresses first and B
                            // replaces them.
                            if (IsPrimaryInterface || nwIndex == 1)
                            {
                                vmInfo.strIPAddress = networkInfo.publicIPaddress;
                                AzureLogger.debugLow("ip address {0} ", vmInfo.strIPAddress);
                                // With no public address, the private address is used for
                                // strIPAddress only. The RDP and SSH addresses below always take
                                // the public value, even when it is empty.
                                if (string.IsNullOrEmpty(vmInfo.strIPAddress))
                                {
                                    vmInfo.strIPAddress = networkInfo.privateIPAddress;
                                    AzureLogger.debugLow("ip address2 {0} ", vmInfo.strIPAddress);
                                }
                                if (virtualMachine.OsProfile != null)
                                {
                                    // Windows configuration gives the RDP address and Linux
                                    // configuration the SSH address. If the VM has no OS profile,
                                    // neither is set.
                                    if (virtualMachine.OsProfile.WindowsConfiguration != null)
                                    {
                                        vmInfo.strRDPAddress = networkInfo.publicIPaddress;
                                    }
                                    else if (virtualMachine.OsProfile.LinuxConfiguration != null)
                                    {
                                        vmInfo.strSSHAddress = networkInfo.publicIPaddress;
                                    }
                                }
                            }
                        }
                    }

                    AzureLogger.debugLow("VM [{0}] has [{1}] NICs", virtualMachine.Name, nwIndex);
                }

                if (virtualMachine.HardwareProfile != null)
                {
                    vmInfo.strSize = virtualMachine.HardwareProfile.VmSize;
                }

                if (virtualMachine.StorageProfile != null && virtualMachine.StorageProfile.OsDisk != null)
                {
                    // The guest OS name is the OsType enum text of the OS disk, for example
                    // Windows or Linux.
                    vmInfo.strGuestOSName = virtualMachine.StorageProfile.OsDisk.OsType.ToString();
                    OSDisk osDisk = virtualMachine.StorageProfile.OsDisk;
                    SDiskInfoLib diskInfo = new SDiskInfoLib();
                    String dummyString = "";
                    // An unmanaged OS disk is identified by its VHD URI. The URI is unescaped and
                    // then split into storage account, container and blob name. The fourth output
                    // of ParseMediaLink is discarded.
                    if (!vmInfo.bManagedVM)
                    {
                        diskInfo.strMediaLink = GetUnescapedUri(osDisk.Vhd.Uri);
                        m_storage.ParseMediaLink(diskInfo.strMediaLink, out diskInfo.strStorageAccount,
                                    out diskInfo.strContainer, out diskInfo.strName, out dummyString);
                        vmInfo.strStorageAccount = diskInfo.strStorageAccount;
                        diskInfo.strDiskLabel = osDisk.Name;
                    }
                    else
                    {
                        diskInfo.isManagedDisk = true;
                        diskInfo.strName = osDisk.Name;
                        diskInfo.strManagedDiskID = osDisk.ManagedDisk.Id;
                        diskInfo.strDiskLabel = osDisk.Name;

                        SResourceInfoLib managedDiskResource = AzureResourceManagement.parseResourceID(diskInfo.strManagedDiskID);
                        diskInfo.strResourceGroup = managedDiskResource.resourceGroup ?? "";
                        // Managed disks have no storage account, so a placeholder is built from
                        // the VM name: VM web1 gives md-StorageAccount-web1.
                        vmInfo.strStorageAccount = string.Format("{0}-{1}", "md-StorageAccount", vmInfo.strName);
                    }

                    // For a managed VM, a size reported on the OS disk is taken as Running, and no
                    // size as Off. This is only a first guess that PowerState statuses later
                    // replace.
                    if (vmInfo.bManagedVM)
                    {
                        if (osDisk.DiskSizeGB != null)
                        {
                            vmInfo.poweredState = (int)MachinePowerState.Running;
                        }
                        else
                        {
                            vmInfo.poweredState = (int)MachinePowerState.Off;
                        }
                    }

                    // Disk details, including all data disks, are collected only under these
                    // flags. The OS disk is always recorded at controller ide, unit 0.
                    if ((nBasicPropFlags & (ulong)BasicProp.VMOSDiskLabel) != 0
                        || (nBasicPropFlags & (ulong)BasicProp.DiskInfo) != 0)
                    {
                        // For now assume all OS disks will be in IDE controller at LUN 0
                        diskInfo.strControllerType = "ide";
                        diskInfo.nUnitNumber = 0;
                        if (!vmInfo.bManagedVM)
                        {
                            // For an unmanaged disk, the size comes from the blob and the account
                            // type from a storage account lookup, so each disk costs two more
                            // remote calls.
                            diskInfo.diskSizeInGB = m_storage.GetBlobSize(diskInfo.strStorageAccount, diskInfo.strContainer, diskInfo.strName);
                            var storageaccountinfo = m_storage.GetStorageAccountInfo(diskInfo.strStorageAccount, 0, 0);
                            diskInfo.strStorageAccountType = storageaccountinfo.strAccountType;

                        }
                        else
                        {
                            // The values in the VM model are used only when both size and account
                            // type are present. Otherwise the Disk resource is fetched by group
                            // and name, and if it is missing the size becomes 0 and the type an
                            // empty string.
                            if (osDisk.DiskSizeGB != null && osDisk.ManagedDisk?.StorageAccountType != null)
                            {
                                diskInfo.diskSizeInGB = (long)osDisk.DiskSizeGB;
                                diskInfo.strStorageAccountType = osDisk.ManagedDisk.StorageAccountType;
                            }
                            else
                            {
                                Disk managedDisk = GetComputeClient().Disks.Get(diskInfo.strResourceGroup, osDisk.Name);
                                diskInfo.diskSizeInGB = managedDisk?.DiskSizeGB ?? 0;
                                diskInfo.strStorageAccountType = managedDisk?.Sku?.Name ?? "";
                            }
                        }

                        // Sizes add onto the record's existing total. For example, a 128 GB OS
                        // disk with 256 and 512 GB data disks adds 896.
                        vmInfo.usedDiskSizeInGB += diskInfo.diskSizeInGB;
                        diskInfo.isOSDisk = true;
                        vmInfo.diskList.Add(diskInfo);
                        

                        // Data disks use the same managed or unmanaged split as the OS disk, with
                        // the same fallback to a Disk fetch when size or type is missing.
                        if (virtualMachine.StorageProfile.DataDisks != null)
                        {
                            foreach (DataDisk dataDisk in virtualMachine.StorageProfile.DataDisks)
                            {
                                SDiskInfoLib ddInfo = new SDiskInfoLib();
                                if (!vmInfo.bManagedVM)
                                {
                                    ddInfo.strMediaLink = GetUnescapedUri(dataDisk.Vhd.Uri);
                                    dummyString = "";
                                    m_storage.ParseMediaLink(ddInfo.strMediaLink, out ddInfo.strStorageAccount,
                                        out ddInfo.strContainer, out ddInfo.strName, out dummyString);

                                    ddInfo.diskSizeInGB = m_storage.GetBlobSize(ddInfo.strStorageAccount, ddInfo.strContainer, ddInfo.strName);
                                    ddInfo.strDiskLabel = dataDisk.Name;
                                    var storageaccountinfo = m_storage.GetStorageAccountInfo(ddInfo.strStorageAccount, 0, 0);
                                    ddInfo.strStorageAccountType = storageaccountinfo.strAccountType;

                                }
                                else
                                {
                                    ddInfo.isManagedDisk = true;
                                    ddInfo.strName = dataDisk.Name;
                                    ddInfo.strManagedDiskID = dataDisk.ManagedDisk.Id;
                                    ddInfo.strDiskLabel = dataDisk.Name;

                                    SResourceInfoLib managedDiskResource = AzureResourceManagement.parseResourceID(ddInfo.strManagedDiskID);
                                    ddInfo.strResourceGroup = managedDiskResource.resourceGroup ?? "";
                                    if (dataDisk.DiskSizeGB != null && dataDisk.ManagedDisk?.StorageAccountType != null)
                                    {
                                        ddInfo.diskSizeInGB = (long)dataDisk.DiskSizeGB;
                                        ddInfo.strStorageAccountType = dataDisk.ManagedDisk.StorageAccountType;
                                    }
                                    else
                                    {
                                        Disk managedDisk = GetComputeClient().Disks.Get(ddInfo.strResourceGroup, dataDisk.Name);
                                        ddInfo.diskSizeInGB = managedDisk?.DiskSizeGB ?? 0;
                                        ddInfo.strStorageAccountType = managedDisk?.Sku?.Name ?? "";
                                    }
                                }

                                vmInfo.usedDiskSizeInGB += ddInfo.diskSizeInGB;
                                // Data disks are recorded on the scsi controller at their own LUN,
                                // while the OS disk is at ide 0.
                                ddInfo.strControllerType = "scsi";
                                ddInfo.nUnitNumber = dataDisk.Lun;
                                vmInfo.diskList.Add(ddInfo);
                            }
                        }
                    }

                    // Counted from the model whatever the flags are: two data disks give 3, and a
                    // null data disk list gives 1.
                    vmInfo.numOfDisks = 1 + (virtualMachine.StorageProfile.DataDisks?.Count ?? 0);
                }
                // The instance view is read only when the model carries one. Without it, the power
                // state stays at the disk-based guess or at -1.
                VirtualMachineInstanceView instanceView = virtualMachine.InstanceView;
                if (instanceView != null)
                {
                    vmInfo.hyperVGeneration = instanceView.HyperVGeneration;

                    if (instanceView.Statuses != null)
                    {
                        // Statuses are read in order. A running status sets Running, a stopped or
                        // deallocated status sets Off, and the last PowerState status seen wins.
                        foreach (InstanceViewStatus status in instanceView.Statuses)
                        {
                            if (status.Code.Equals("ProvisioningStatus/Provisioned"))
                            {
                                if (status.Time.HasValue)
                                {
                                    // The provisioning time is converted to local time, so
                                    // createdTime depends on the time zone of the host running
                                    // this code.
                                    vmInfo.createdTime = status.Time.Value.ToLocalTime();
                                }
                            }
                            else if (status.Code.Equals("PowerState/stopped")
                                || status.Code.Equals("PowerState/deallocated"))
                            {
                                vmInfo.poweredState = (int)MachinePowerState.Off;
                            } else if (status.Code.Equals("PowerState/running"))
                            {
                                vmInfo.poweredState = (int)MachinePowerState.Running;
                            }
                        }
                    }
                }

                // The encryption pass needs disks to mark, so it runs only when the disk flags
                // have filled diskList.
                if (virtualMachine.Resources != null && virtualMachine.Resources.Count > 0 && vmInfo.diskList.Count > 0)
                {
                    foreach (VirtualMachineExtension VME in virtualMachine.Resources)
                    {
                        // Only the first extension whose name contains AzureDiskEncryption is
                        // read, because of the break below. Its VolumeType setting picks which
                        // disks to mark. A missing or unknown value marks nothing.
                        if (VME.Name.Contains("AzureDiskEncryption"))
                        {
                            // volumeType has three values: OS, Data and All.
                            string volumeType = (string)JObject.Parse(VME.Settings.ToString()).SelectToken("VolumeType");
                            foreach (SDiskInfoLib disk in vmInfo.diskList)
                            {
                                switch (volumeType)
                                {
                                    case "OS":
                                        {
                                            if (disk.isOSDisk == true)
                                                disk.isEncrypted = true;
                                            break;
                                        }
                                    case "Data":
                                        {
                                            if (disk.isOSDisk == false)
                                                disk.isEncrypted = true;
                                            break;
                                        }
                                    case "All":
                                        {
                                            disk.isEncrypted = true;
                                            break;
                                        }
                                }
                            }

                            break;
                        }
                    }
                }

                // Owners are skipped when every flag bit is set (MaxValue), so an all-properties
                // request does not trigger the owner query. The group passed is strHostedService,
                // which holds the caller's group or the one parsed from the resource ID.
                if (nBasicPropFlags != UInt64.MaxValue && (nBasicPropFlags & (UInt64)BasicProp.Owners) != 0)
                {
                    VMOwnerUtils.GetVMOwners(virtualMachine.Name, vmInfo.strHostedService, out vmInfo.owners, "2020-04-01-preview");
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("FillVMInfo Exception [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// Reads a managed disk's size by calling the REST path for that disk and taking
        /// properties.diskSizeGB from the JSON. Group rg1 and disk d1 give
        /// resourceGroups/rg1/providers/Microsoft.Compute/disks/d1. It returns 0 on a failed call,
        /// empty output or missing properties. An exception also sets m_lastErrorString.
        /// </summary>
        private long _GetManagedDiskSize(string strResourceGroup, string strManagedDiskName)
        {
            long diskSize = 0;
            try
            {
                string strPath = string.Format("resourceGroups/{0}/providers/Microsoft.Compute/disks/{1}", strResourceGroup, strManagedDiskName);
                string strOutput = "";
                if (!InvokeRESTAPI(strPath, REST_API_VERSION_2017, ref strOutput, true))
                {
                    return diskSize;
                }
                if (!string.IsNullOrEmpty(strOutput))
                {
                    var jObject = JObject.Parse(strOutput);
                    if (jObject != null && jObject["properties"] != null)
                    {
                        diskSize = (long)(jObject["properties"]["diskSizeGB"]);
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("_GetManagedDiskSize Exception - {0}", ex.ToString());
            }

            return diskSize;
        }

        /// <summary>
        /// Concatenates the public image lists of every available location. Each location is walked
        /// in full, so the number of remote calls grows with locations times publishers, offers,
        /// SKUs and versions.
        /// </summary>
        public List<SVMInfoLib> GetTemplateInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();

            // Get all public templates

            foreach(string location in m_resourceManagement.GetAvailableLocations())
            {
                templateList.AddRange(GetPublicTemplateList(location));
            }

            return templateList;
        }

        /// <summary>
        /// Walks publishers, then offers, then SKUs in one location, and collects each SKU's
        /// versions. Any exception discards everything gathered for that location and returns an
        /// empty list, so callers see either a full walk or nothing.
        /// </summary>
        private List<SVMInfoLib> GetPublicTemplateList(string location)
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();
            // Wrap any exceptions and send empty list. It avoids breaking components catering to public
            // cloud resources for calls like GetTemplateInfoList
            try
            {
                var vmPublisherList = GetComputeClient().VirtualMachineImages.ListPublishers(location);
                if (vmPublisherList != null)
                {
                    foreach (var publisher in vmPublisherList)
                    {
                        var vmOfferList = GetComputeClient().VirtualMachineImages.ListOffers(location, publisher.Name);
                        if (vmOfferList != null)
                        {
                            foreach (var vmOffer in vmOfferList)
                            {
                                var vmSKUList = GetComputeClient().VirtualMachineImages.ListSkus(location, publisher.Name, vmOffer.Name);
                                if (vmSKUList != null)
                                {
                                    foreach (var vmSKU in vmSKUList)
                                    {
                                        templateList.AddRange(GetVMImages(location, publisher.Name, vmOffer.Name, vmSKU.Name));
                                    }
                                }

                            }
                        }
                    }

                }
            }catch(Exception ex)
            {
                AzureLogger.error("Failed to get Virtual Machine images: " + ex.Message);
                templateList = new List<SVMInfoLib>();
            }
            return templateList;
        }

        /// <summary>
        /// Lists the versions of one SKU and fetches each version on its own to learn its OS type.
        /// Publisher P, offer O, SKU S and version 1.0 give ID P:O:S:1.0 and name P O S 1.0. This
        /// ID is the colon form that InitImageReference splits. On any exception the whole list for
        /// this SKU is emptied.
        /// </summary>
        private List<SVMInfoLib> GetVMImages(string location,string publisherName, string offerName, string skusName)
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();
            // Wrap any exceptions and send empty list. It avoids breaking components catering to public
            // cloud resources for calls like GetTemplateInfoList
            try
            {
                var versionlist = GetComputeClient().VirtualMachineImages.List(location, publisherName, offerName, skusName);
                if (versionlist != null)
                {
                    foreach (var version in versionlist)
                    {
                        var versionVM = GetComputeClient().VirtualMachineImages.Get(location, publisherName, offerName, skusName, version.Name);
                        if (versionVM != null)
                        {
                            SVMInfoLib vminfo = new SVMInfoLib();
                            vminfo.strID = string.Format("{0}:{1}:{2}:{3}", publisherName, offerName, skusName, version.Name);
                            vminfo.strName = string.Format("{0} {1} {2} {3}", publisherName, offerName, skusName, version.Name);
                            vminfo.strDisplayName = vminfo.strName;
                            vminfo.strLocation = location;
                            if (versionVM.OsDiskImage != null)
                            {
                                vminfo.strGuestOSName = versionVM.OsDiskImage.OperatingSystem.ToString();
                            }
                            vminfo.templateType = ETemplateType.Public;
                            vminfo.templateVM = true;
                            templateList.Add(vminfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to get Virtual Machine images: " + ex.Message);
                templateList = new List<SVMInfoLib>();
            }
            return templateList;
        }

        private List<SVMInfoLib> GetPrivateTemplateList()
        {
            List<SVMInfoLib> templateList = new List<SVMInfoLib>();
            return templateList;
        }

        /// <summary>
        /// Returns null for an empty ID. A private image ID is split into name and group and then
        /// fetched as an image, which gives a PrivateGeneralized record. A public ID is split into
        /// image parts and fetched as a marketplace image, which gives a Public record. On any
        /// exception the record is returned only if it was built before the exception, the message
        /// goes to m_lastErrorString, and the location argument is copied onto the result as given.
        /// </summary>
        public SVMInfoLib GetTemplateInfo(string location, string templateImageId,ulong nBasicPropFlags,int nExPropFlags,bool isPrivateImageTemplate)
        {
            if (string.IsNullOrEmpty(templateImageId))
                return null;

            SVMInfoLib templateInfo = null;
            try
            {
                if (isPrivateImageTemplate)
                {
                    string resourceName, resourceGroupName;
                    // If the ID cannot be parsed, null is returned after logging, and
                    // m_lastErrorString is not set.
                    if(!GetResourceNameAndGroupFromID(templateImageId,out resourceGroupName, out resourceName))
                    {
                        AzureLogger.error("Failed to extract disk name from the template Image ID [{0}]", templateImageId);
                        return null;
                    }
                    AzureLogger.debug("Image ID [{0}], Resource Group [{1}], Image Name [{2}]", templateImageId, resourceGroupName, resourceName);

                    var image = GetComputeClient().Images.Get(resourceGroupName, resourceName);
                    if (image != null)
                    {
                        templateInfo = new SVMInfoLib();
                        templateInfo.strID = templateImageId;
                        templateInfo.strName = resourceName;
                        templateInfo.strDisplayName = resourceName;
                        if (image.StorageProfile != null && image.StorageProfile.OsDisk != null)
                        {
                            templateInfo.strGuestOSName = image.StorageProfile.OsDisk.OsType.ToString();
                            AzureLogger.debug("Template Image OS : [{0}]", templateInfo.strGuestOSName);
                        }
                        templateInfo.templateType = ETemplateType.PrivateGeneralized;
                        templateInfo.templateVM = true;
                        templateInfo.strLocation = location;
                    }
                }else
                {
                    // isPrivateImageTemplate is false here, so the reference carries Publisher,
                    // Offer, Sku and Version rather than an ID.
                    var vmImageReference = InitImageReference(templateImageId, isPrivateImageTemplate);
                    var vmImage = GetComputeClient().VirtualMachineImages.Get(location, vmImageReference.Publisher, vmImageReference.Offer, vmImageReference.Sku, vmImageReference.Version);

                    if (vmImage != null)
                    {
                        templateInfo = new SVMInfoLib();
                        templateInfo.strID = templateImageId;
                        templateInfo.strName = string.Format("{0} {1} {2} {3}", vmImageReference.Publisher, vmImageReference.Offer, vmImageReference.Sku, vmImageReference.Version);
                        templateInfo.strDisplayName = templateInfo.strName;
                        if (vmImage.OsDiskImage != null)
                        {
                            templateInfo.strGuestOSName = vmImage.OsDiskImage.OperatingSystem.ToString();
                        }
                        templateInfo.templateType = ETemplateType.Public;
                        templateInfo.templateVM = true;
                        templateInfo.strLocation = location;
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Failed to get virtual machine image - {0}", ex.ToString());
            }

            return templateInfo;
        }

        /// <summary>
        /// A private template keeps the whole ID as the reference ID. A public one is split on
        /// colons, so P:O:S:1.0 gives Publisher P, Offer O, Sku S and Version 1.0. Any tokens after
        /// the fourth are ignored. Fewer than four tokens throw IndexOutOfRangeException, which
        /// GetTemplateInfo catches.
        /// </summary>
        private ImageReference InitImageReference(string templateId, bool isPrivateImageTemplate)
        {
            var reference = new ImageReference();

            if (isPrivateImageTemplate)
            {
                reference.Id = templateId;
            }
            else
            {
                // parse publisher:offer:sku:version:location
                string[] tokens = templateId.Split(':');
                reference.Publisher = tokens[0];
                reference.Offer = tokens[1];
                reference.Sku = tokens[2];
                reference.Version = tokens[3];
            }
            return reference;
        }

        private OSDisk InitOSDiskFromImage(string name, string resourceGroup, string storageAccount, bool bManagedVM = false)
        {
            OSDisk osDisk = new OSDisk();
            osDisk.Name = name;
            // If we are using Managed disks, ignore the storage account and adjust request
            // accordingly (following pattern from MS SDK tests
            osDisk.CreateOption = DiskCreateOptionTypes.FromImage;
            if (!bManagedVM)
            {
                DateTime now = DateTime.Now;
                string blobUriCoreURL = GetBlobCoreURL();
                osDisk.Vhd = new VirtualHardDisk
                {
                    Uri = string.Format("https://{0}.{1}/{2}/{3}-{4}-{5}.vhd", storageAccount, blobUriCoreURL, vhdsContainerName, resourceGroup, name, now.ToString("yyyy-MM-dd"))
                };
            }
            else
            {
                osDisk.ManagedDisk = new ManagedDiskParameters(null, "Standard_LRS");
            }
            return osDisk;
        }


        /// <summary>
        /// Only the name and create option are set: vm1 gives vm1_OSDisk_1. No VHD or managed disk
        /// parameters are set.
        /// </summary>
        private OSDisk InitOSDiskFromPrivateImageTemplate(string name)
        {
            OSDisk osDisk = new OSDisk();
            osDisk.Name = name + "_OSDisk_1";
            osDisk.CreateOption = DiskCreateOptionTypes.FromImage;
            return osDisk;
        }

        /// <summary>
        /// Attaches an existing VHD as the OS disk. The OS type is Windows only when the text
        /// exactly equals the Windows enum name; anything else, including a different case, gives
        /// Linux. vhdName is put into the URI as given, under the vhds container.
        /// </summary>
        private OSDisk InitOSDiskFromExistingdisk(string operatingSystemType, string name, string storageAccount, string vhdName)
        {
            OSDisk osDisk = new OSDisk();
            osDisk.Name = name;
            osDisk.CreateOption = DiskCreateOptionTypes.Attach;
            osDisk.OsType = operatingSystemType == OperatingSystemTypes.Windows.ToString() ? OperatingSystemTypes.Windows : OperatingSystemTypes.Linux;
            string baseURI = GetBlobCoreURL();
            osDisk.Vhd = new VirtualHardDisk
            {
                Uri = string.Format("https://{0}.{1}/{2}/{3}", storageAccount, baseURI, vhdsContainerName, vhdName)
            };
            return osDisk;
        }

        /// <summary>
        /// Attaches the managed OS disk found in diskList. If several entries are flagged as OS
        /// disks, the last one sets the result. If none is, an empty OSDisk is returned. The OS
        /// type comes from the record's guest OS name, with the same exact-match rule as for an
        /// existing VHD.
        /// </summary>
        private OSDisk InitOSDiskForManagedVM(ref SVMInfoLib vmInfo)
        {
            OSDisk osDisk = new OSDisk();


            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                // If Disk is OS Type then create OS Disk configuration to create from existing one
                if (disk.isOSDisk == true)
                {
                    String GuestOStype = vmInfo.strGuestOSName;
                    AzureLogger.debugLow("Adding Managed OS disk : [{0}]", disk.strManagedDiskID);

                    // Convert storage account type to SKU expected by OSDisk
                    if (String.Compare(disk.strStorageAccountType, "StandardLRS", true) == 0)
                        disk.strStorageAccountType = "Standard_LRS";
                    else if (String.Compare(disk.strStorageAccountType, "PremiumLRS", true) == 0)
                        disk.strStorageAccountType = "Premium_LRS";

                    osDisk.CreateOption = DiskCreateOptionTypes.Attach;
                    osDisk.OsType = GuestOStype == OperatingSystemTypes.Windows.ToString() ? OperatingSystemTypes.Windows : OperatingSystemTypes.Linux;
                    osDisk.ManagedDisk = new ManagedDiskParameters(disk.strManagedDiskID, disk.strStorageAccountType);
                 }
            }

            return osDisk;
        }

        /// <summary>
        /// Builds unmanaged data disks for every entry in diskList, in list order. OS disk entries
        /// give null and are left out.
        /// </summary>
        private List<DataDisk> InitDataDisks(ref SVMInfoLib vmInfo)
        {
            List<DataDisk> dataDisks = new List<DataDisk>();
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                DataDisk dataDisk = InitDataDiskForUnmanagedVM(ref vmInfo,disk);
                if (dataDisk != null) dataDisks.Add(dataDisk);
            }
            return dataDisks;
        }


        /// <summary>
        /// Returns null for the OS disk. A disk without a storage account takes the VM's account,
        /// and this is written back into the entry. A disk without a name is created empty with a
        /// generated name, and a named disk is attached.
        /// </summary>
        private DataDisk InitDataDiskForUnmanagedVM(ref SVMInfoLib vmInfo, SDiskInfoLib disk)
        {
            string blobUriCoreURL = GetBlobCoreURL();
            DataDisk dataDisk = null;

            // OS Disks will be handled separately
            if(disk.isOSDisk)
            {
                return dataDisk;
            }

            // Additional Data Disks will be placed on the same storage account
            // as OS disk if not specified explicitly
            if(string.IsNullOrEmpty(disk.strStorageAccount))
            {
                disk.strStorageAccount = vmInfo.strStorageAccount;
            }
            if (string.IsNullOrEmpty(disk.strName))
            {
                // Assume we need to create a new disk, named after the hosted service, LUN, VM name and date
                DateTime now = DateTime.Now;
                // The generated name is written back into the disk entry. Hosted service rg1, LUN
                // 2 and VM vm1 give rg1-2-vm1-yyyy-MM-dd.vhd.
                disk.strName = string.Format("{0}-{1}-{2}-{3}.vhd", vmInfo.strHostedService,
                                            disk.nUnitNumber, vmInfo.strName, now.ToString("yyyy-MM-dd"));
                dataDisk = new DataDisk
                {
                    Caching = string.IsNullOrEmpty(disk.caching) ? CachingTypes.None : (CachingTypes)Enum.Parse(typeof(CachingTypes), disk.caching),
                    DiskSizeGB = (int)disk.diskSizeInGB,
                    CreateOption = DiskCreateOptionTypes.Empty,
                    Name = disk.strName,
                    Lun = disk.nUnitNumber,
                    Vhd = new VirtualHardDisk
                    {
                        Uri = string.Format("https://{0}.{1}/{2}/{3}", disk.strStorageAccount, blobUriCoreURL, disk.strContainer, disk.strName),
                    }
                };
            }
            else
            {
                // An attached disk carries no size, so the size comes from the existing VHD at the
                // built URI.
                dataDisk = new DataDisk
                {
                    Caching = string.IsNullOrEmpty(disk.caching) ? CachingTypes.None : (CachingTypes)Enum.Parse(typeof(CachingTypes), disk.caching),
                    CreateOption = DiskCreateOptionTypes.Attach,
                    Name = disk.strName,
                    Lun = disk.nUnitNumber,
                    Vhd = new VirtualHardDisk
                    {
                        Uri = string.Format("https://{0}.{1}/{2}/{3}", disk.strStorageAccount, blobUriCoreURL, disk.strContainer,disk.strName),
                    }
                };
            }
            
            return dataDisk;
        }

        /// <summary>
        /// Builds managed data disks with InitDataDiskForManagedVM for every entry in diskList, in
        /// list order, and keeps only the results that are not null.
        /// </summary>
        private List<DataDisk> InitDataDisksForManagedVM(ref SVMInfoLib vmInfo)
        {
            List<DataDisk> dataDisks = new List<DataDisk>();
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                DataDisk dataDisk = InitDataDiskForManagedVM(ref vmInfo,disk);
                if (dataDisk != null) dataDisks.Add(dataDisk);
            }
            return dataDisks;
        }
    }
}
