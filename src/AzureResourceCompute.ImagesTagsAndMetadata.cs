/*
 * Answers compute questions for an Azure subscription: marketplace image search, tag-filtered VM
 * listing, the disk-encryption type and disk state of managed disks and snapshots, and the details
 * of the local machine. VM listing and disk queries build Azure Resource Manager URLs from
 * m_connection and send them through InvokeRESTAPI_V2, then read the JSON replies with Newtonsoft.
 * BuildVMInfoFromJson turns each VM's JSON into an SVMInfoLib, asking m_network for NIC addresses
 * and m_storage or the managed-disk REST helper for disk sizes and account types. Public methods
 * catch their own exceptions and report failure through a false or null return, usually storing a
 * message in m_lastErrorString. Each VM built from ARM JSON is also added by its vmId to the
 * shared m_guidToVMCache.
 */
using CVVSWrapperLibManaged;
using Microsoft.Azure.Management.KeyVault.Models;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;
using AzureSDKWrapper.AzureCommon.Network;
using AzureSDKWrapper.AzureCommon.Compute.ResourceSkus;
using Microsoft.Azure.Management.ResourceManager.Models;
using Newtonsoft.Json;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// This function retrieves all images from all the publishers with matching OS type.
        /// </summary>
        /// <param name="location">Location of the image</param>
        /// <param name="filterImageName">Image name</param>
        /// <param name="osType">OS type of the image</param>
        /// <param name="images">VM info describing the discovered images</param>
        /// <returns>True on success; False otherwise</returns>
        public bool GetFilteredImages(string location, string filterImageName, string osType, ref List<SVMInfoLib> images)
        {
            // Every failure, including a malformed filter that makes the splits below throw, ends
            // in a false return with m_lastErrorString set.
            try
            {
                // Validation failures return before images is reassigned, so the caller's list is
                // left as it was.
                if (string.IsNullOrEmpty(location))
                {
                    string errorMsg = string.Format("Required values for location is not provided");
                    AzureLogger.error(errorMsg);
                    m_lastErrorString = errorMsg;
                    return false;
                }

                // Only emptiness is checked here; the Publisher\Offer Sku layout is enforced by
                // the splits below, which throw into the catch when a backslash or a space is
                // missing.
                if (string.IsNullOrEmpty(filterImageName))
                {
                    string errorMsg = string.Format("Required values for image and publisher is not provided");
                    AzureLogger.error(errorMsg);
                    m_lastErrorString = errorMsg;
                    return false;
                }

                // The caller's list is replaced, not appended to, so results from an earlier call
                // are dropped once validation passes.
                images = new List<SVMInfoLib>();

                // The first query tree is location -> "Public" -> publisher, and it is passed to
                // BrowseImages to list what sits under that publisher.
                SInventoryInfoLib locationInv = new SInventoryInfoLib();
                locationInv.name = location;

                SInventoryInfoLib serverLocationInv = new SInventoryInfoLib();
                serverLocationInv.name = "Public";

                // Worked example: "PubA\Offer Sku1*" splits into publisherName "PubA" and
                // imageName "Offer Sku1*"; any text after a second backslash is ignored.
                string[] filterparts = filterImageName.Split('\\');
                string publisherName = filterparts[0];
                string imageName = filterparts[1];

                // We do a regex search for SKU: $image<space> hencing the need for the '1' index and stripping replacement.
                string imageSKU = imageName.Split(' ')[1].Replace("*", "");
                // Continuing the example, imageSKU is "Sku1" (the second space-separated word with
                // '*' removed) and imageOffer is "OfferSku1*" (all spaces removed, '*' kept).
                string imageOffer = imageName.Replace(" ", "");

                if (string.IsNullOrEmpty(publisherName))
                {
                    string errorMsg = string.Format("Publisher details not provided in the image name. Expected format : Publisher\\ImageName");
                    AzureLogger.error(errorMsg);
                    m_lastErrorString = errorMsg;
                    return false;
                }

                if (string.IsNullOrEmpty(imageOffer))
                {
                    string errorMsg = string.Format("Image name not provided in correct format. Expected format : Publisher\\ImageName");
                    AzureLogger.error(errorMsg);
                    m_lastErrorString = errorMsg;
                    return false;
                }

                AzureLogger.debugLow("Browsing images for location: [{0}] imageName: [{1}] OsType: [{2}]", location, imageOffer, osType);
                // The offer pattern is anchored at the start and used as a regular expression, so
                // any '*' or other regex characters left in imageOffer act as regex operators, not
                // literal text.
                string inpFilter = string.Format("^{0}", imageOffer);

                SInventoryInfoLib publisher = new SInventoryInfoLib();
                publisher.name = publisherName;

                // Children are attached bottom-up so that locationInv holds the complete
                // three-level path before BrowseImages sees it.
                serverLocationInv.children.Add(publisher);
                locationInv.children.Add(serverLocationInv);

                // now call browseimages to filter images based on imagenamefilter
                foreach (var vmOfferSku in BrowseImages(locationInv))
                {
                    // Each result of the first browse gets its own fresh four-level tree (location
                    // -> "Public" -> publisher -> that result), because the second BrowseImages
                    // call takes a single path and returns the entries under it.
                    SInventoryInfoLib locationInv1 = new SInventoryInfoLib();
                    locationInv1.name = location;

                    SInventoryInfoLib serverLocationInv1 = new SInventoryInfoLib();
                    serverLocationInv1.name = "Public";

                    SInventoryInfoLib publisher1 = new SInventoryInfoLib();
                    publisher1.name = publisherName;
                    publisher1.children.Add(vmOfferSku);

                    serverLocationInv1.children.Add(publisher1);
                    locationInv1.children.Add(serverLocationInv1);

                    // get the list of sku belonging to particular publisher i.e. vmOfferSku
                    foreach (var vmSku in BrowseImages(locationInv1))
                    {
                        SInventoryInfoLib vmSkuObj = new SInventoryInfoLib();

                        vmSkuObj = vmSku;

                        string[] skuId = vmSkuObj.Id.Split(':');
                        // Matching uses the colon-separated Id: the third field must match the
                        // offer pattern and the fifth must equal the SKU, both case-insensitively.
                        // An Id with fewer than five fields throws and aborts the whole search.
                        if (Regex.Match(skuId[2].ToLower(), inpFilter.ToLower()).Success
                                            && string.Compare(skuId[4].ToLower(), imageSKU.ToLower()) == 0)
                        {
                            SVMInfoLib tempImage = new SVMInfoLib();
                            tempImage = _GetVMInfoFromInventoryInfo(vmSkuObj);
                            images.Add(tempImage);
                        }
                    }
                }
                // Reaching here with an empty list means every browse returned no matching Id,
                // which is reported as a failure and not as an empty success.
                if (images.Count == 0)
                {
                    // this implies no match found
                    string errMsg = string.Format("Could not find image with name [{0}] in location [{1}]", filterImageName, location);
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; images may already hold matches added before
                // the exception.
                string errMsg = string.Format("Exception [{0}]", ex.Message);
                AzureLogger.error(errMsg);
                m_lastErrorString = errMsg;
                return false;
            }
        }

        /// <summary>
        /// This function converts the info object retuned by inventory info i.e. SInventoryInfoLib to SVMInfoLib
        /// </summary>
        /// <param name="sInventoryInfoLib">Info object containing the vm information</param>
        /// <returns>VM Info object; Empty in case no matching object found</returns>
        private SVMInfoLib _GetVMInfoFromInventoryInfo(SInventoryInfoLib sInventoryInfoLib)
        {
            // Copies only the name and Id out of an inventory node, for the image results of
            // GetFilteredImages.
            string sFunctionTag = "AzureResourceCompute::_GetVMInfoFromInventoryInfo";

            var retVal = new SVMInfoLib();
            try
            {
                // templateVM is set only when a name is present, so a node with just an Id yields
                // a result that is not flagged as a template.
                if (!string.IsNullOrEmpty(sInventoryInfoLib.name))
                {
                    retVal.strName = sInventoryInfoLib.name;
                    retVal.templateVM = true;
                }

                if (!string.IsNullOrEmpty(sInventoryInfoLib.Id))
                {
                    retVal.strID = sInventoryInfoLib.Id;
                }
            }
            catch (Exception ex)
            {
                // On an exception, for example a null node, the partly filled or empty result is
                // still returned, and only m_lastErrorString shows the failure.
                AzureLogger.Error(sFunctionTag, "Exception - {0}", ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? string.Empty : ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// List the VMs using Tag filters.
        /// 
        /// This is an optimized API that uses the REST API as opposed to the SDK API..
        /// </summary>
        /// <param name="strTagName">Value of the tag name</param>
        /// <param name="strTagValue">Value of the tag</param>
        /// <param name="virtualMachines">Output list of SVMInfoLib objects.</param>
        /// <returns>TRUE on success; FALSE otherwise</returns>
        public bool GetVMInfoListForTagRESTApi(string strTagName, string strTagValue, out List<SVMInfoLib> virtualMachines)
        {
            // The output list is created before any call, so the caller always gets a list, even
            // on failure; after a failed later page it holds the VMs from earlier pages.
            virtualMachines = new List<SVMInfoLib>();

            try
            {
                // Lists every VM in the subscription across all resource groups and filters by tag
                // on the client side, since the URL carries no tag filter.
                string strAzureMgmtEndPointURI = AzureUtils.GetAzureEndpointURI(
                    EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(),
                    EAzureDeploymentModel.ARM);
                string strAPIVersion = "2019-12-01";
                string strListVMUrl = string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/virtualMachines?api-version={2}",
                    strAzureMgmtEndPointURI, m_connection.GetSubscriptionId(), strAPIVersion);
                string strOperation = "GET";
                // Each pass fetches one page; the loop ends when the reply carries no nextLink,
                // whose value becomes the next request URL.
                do
                {

                    string strBody = "";
                    string strErrorDetails = "";
                    String jsonResponse = "";
                    Dictionary<string, string> addHeaders = null;
                    bool bOperationStarted = false;
                    bool bOperationCompleted = false;
                    bool bResponseNeeded = true;
                    HttpStatusCode statusCode = HttpStatusCode.OK;
                    // Any failed request ends the whole listing with false, even if earlier pages
                    // succeeded.
                    if (!InvokeRESTAPI_V2(strListVMUrl, strOperation, strBody, addHeaders, ref jsonResponse, ref strErrorDetails, ref statusCode,
                        bOperationStarted, bOperationCompleted, bResponseNeeded, 1, 10))
                    {
                        m_lastErrorString = string.Format("Failed to get virtual machine list via REST API");
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }

                    var vms = JObject.Parse(jsonResponse);
                    var vmJsonArrays = vms?.SelectToken("value") as JArray;
                    // Tag matching has three modes: with both name and value, one tag must match
                    // both; with only a name, any tag with that key matches; with only a value,
                    // any tag with that value matches. With neither, nothing is selected and the
                    // result is empty.
                    bool filterCheck = (!string.IsNullOrEmpty(strTagName)) && (!string.IsNullOrEmpty(strTagValue));
                    bool filterCheckName = !string.IsNullOrEmpty(strTagName);
                    bool filterCheckVal = !string.IsNullOrEmpty(strTagValue);
                    // A page without a value array adds nothing, but its nextLink is still
                    // followed.
                    if (vmJsonArrays?.Count > 0)
                    {
                        foreach (JObject oneVM in vmJsonArrays)
                        {
                            // VMs with no tags object are never selected, whatever the filter.
                            if (oneVM.SelectToken("tags") != null)
                            {
                                foreach (var tags in oneVM.SelectToken("tags").ToObject<Dictionary<string, string>>())
                                {
                                    bool selection = false;
                                    // Key and value comparisons ignore case, so a filter of
                                    // env=prod matches a tag Env=PROD.
                                    if (filterCheck)
                                    {
                                        if (string.Compare(tags.Key, strTagName, true) == 0 &&
                                            string.Compare(tags.Value, strTagValue, true) == 0)
                                        {
                                            selection = true;
                                        }
                                    }
                                    else if (filterCheckName)
                                    {
                                        if (string.Compare(tags.Key, strTagName, true) == 0)
                                        {
                                            selection = true;
                                        }
                                    }
                                    else if (filterCheckVal)
                                    {
                                        if (string.Compare(tags.Value, strTagValue, true) == 0)
                                        {
                                            selection = true;
                                        }
                                    }
                                    // The break after the first matching tag keeps a VM from being
                                    // added twice when several of its tags match.
                                    if (selection)
                                    {
                                        SVMInfoLib vm;
                                        BuildVMInfoFromJson(oneVM, out vm);
                                        virtualMachines.Add(vm);
                                        AzureLogger.debugLow("Discovered VM [{0}] in Resource Group [{1}]", vm.strName, vm.strHostedService);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // A missing nextLink casts to null, which ends the do-while loop.
                    strListVMUrl = (string)vms.SelectToken("nextLink");
                } while (!string.IsNullOrEmpty(strListVMUrl));
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here, so m_lastErrorString keeps whatever value it
                // had before.
                AzureLogger.error("GetVMListInSubscriptionRESTApi Exception - [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Build a SVMInfoLib object from JSON response from Azure REST APIs
        /// </summary>
        /// <param name="oneVM">JSON Response</param>
        /// <param name="vmInfo">SVMInfoLib object to populate</param>
        /// <returns>TRUE on success; FALSE otherwise</returns>
        public bool BuildVMInfoFromJson(JObject oneVM, out SVMInfoLib vmInfo)
        {
            // vmInfo is created first, so the caller gets an object even on failure, holding every
            // field set before the exception.
            vmInfo = new SVMInfoLib();
            try
            {
                vmInfo.strName = (string)(oneVM.SelectToken("name"));
                vmInfo.strDisplayName = (string)(oneVM.SelectToken("name"));
                vmInfo.strID = (string)(oneVM.SelectToken("properties.vmId"));
                vmInfo.resourceId = (string)(oneVM.SelectToken("id"));
                vmInfo.strLocation = (string)(oneVM.SelectToken("location"));
                // A VM counts as managed when its OS disk has a managedDisk id, and that flag
                // decides how every disk below is read.
                vmInfo.bManagedVM = (oneVM.SelectToken("properties.storageProfile.osDisk.managedDisk.id") != null);
                var availabilityZones = (oneVM.SelectToken("zones")) as JArray;
                // zones is set only when the array has entries; for a VM with no zones it stays
                // null, not an empty list.
                vmInfo.availabilityZones = (availabilityZones?.Count > 0) ? availabilityZones.Values<string>().ToList() : null;

                AzureLogger.debugLow("Getting resoruce group of VM [{0}] from resourceID [{1}]", vmInfo.strName, vmInfo.resourceId);
                SResourceInfoLib resInfo;
                // The resource group is taken from the ARM resource id, because the VM JSON has no
                // separate group field.
                resInfo = AzureResourceManagement.parseResourceID(vmInfo.resourceId);
                vmInfo.strHostedService = resInfo.resourceGroup;
                // poweredState starts at -1 and is changed only for managed VMs further down, so
                // an unmanaged VM always keeps -1.
                vmInfo.poweredState = -1;

                try
                {
                    // The first object stored for a vmId is kept, and later builds of the same VM
                    // do not replace it. The entry is this same vmInfo object, so the fields
                    // filled below also show up through the cache.
                    if (!m_guidToVMCache.ContainsKey(vmInfo.strID))
                    {
                        m_guidToVMCache[vmInfo.strID] = vmInfo;
                    }
                }
                catch (Exception ex)
                {
                    AzureLogger.error("Exception in adding VM ID [{0}] to cache: {1}", vmInfo.strID, ex.ToString());
                }

                // computerName and adminUsername are read only when an osProfile exists; otherwise
                // they keep their defaults.
                if (oneVM.SelectToken("properties.osProfile") != null)
                {
                    vmInfo.strDNSHostName = (string)(oneVM.SelectToken("properties.osProfile.computerName"));
                    vmInfo.strGuestUserName = (string)(oneVM.SelectToken("properties.osProfile.adminUsername"));
                }

                // Every tag is copied into tagList as a name/value pair, in the order the JSON
                // dictionary yields them.
                if (oneVM.SelectToken("tags") != null)
                {
                    foreach (var tags in oneVM.SelectToken("tags").ToObject<Dictionary<string, string>>())
                    {
                        STagInfoLib tag = new STagInfoLib()
                        {
                            strTagName = tags.Key,
                            strTagValue = tags.Value
                        };
                        vmInfo.tagList.Add(tag);
                    }
                }

                // NIC lookups go through m_network by resource id, because the VM JSON holds only
                // references to its network interfaces.
                var nwArr = (oneVM.SelectToken("properties.networkProfile.networkInterfaces")) as JArray;
                if (nwArr != null && nwArr.Count > 0)
                {
                    // index counts NICs in list order, and the first NIC is handled like the
                    // primary one even when it carries no primary flag.
                    int index = 0;
                    foreach (var networkInterface in nwArr)
                    {
                        SNetworkCardInfoLib oneNetworkCard;
                        oneNetworkCard = m_network.GetNetworkInterfaceForId((string)(networkInterface.SelectToken("id")));
                        index++;
                        if (oneNetworkCard != null)
                        {
                            // Later writes overwrite earlier ones. Example: if NIC 1 is unflagged
                            // and NIC 2 is primary, NIC 1 writes first and NIC 2 then replaces it.
                            // If NIC 1 is the primary, only NIC 1 writes. A NIC that m_network
                            // cannot resolve still counts toward index.
                            if ((networkInterface.SelectToken("properties.primary") != null &&
                                    (bool)(networkInterface.SelectToken("properties.primary")))
                                || index == 1)
                            {
                                vmInfo.strIPAddress = oneNetworkCard.publicIPaddress;

                                // The public IP is preferred, and the private IP is used only when
                                // the NIC has no public address.
                                if (string.IsNullOrEmpty(vmInfo.strIPAddress))
                                    vmInfo.strIPAddress = oneNetworkCard.privateIPAddress;

                                // The SSH or RDP address is chosen by whether osProfile has
                                // linuxConfiguration or windowsConfiguration. Only the public IP
                                // is used, so it can stay empty for a VM reachable only on private
                                // addresses.
                                if (oneVM.SelectToken("properties.osProfile") != null)
                                {
                                    if (oneVM.SelectToken("properties.osProfile.linuxConfiguration") != null)
                                    {
                                        vmInfo.strSSHAddress = oneNetworkCard.publicIPaddress;
                                    }
                                    else if (oneVM.SelectToken("properties.osProfile.windowsConfiguration") != null)
                                    {
                                        vmInfo.strRDPAddress = oneNetworkCard.publicIPaddress;
                                    }
                                }
                            }
                        }
                        // This runs inside the loop, so it logs the running count after each NIC,
                        // not only the total.
                        AzureLogger.debugLow("VM [{0}] has [{1}] NICs", vmInfo.strName, index);
                    }
                }

                // A missing vmSize becomes an empty string rather than null.
                vmInfo.strSize = (string)(oneVM.SelectToken("properties.hardwareProfile.vmSize")) ?? "";
                if (oneVM.SelectToken("properties.storageProfile") != null)
                {
                    if (oneVM.SelectToken("properties.storageProfile.osDisk") != null)
                    {
                        JToken osDiskNode = oneVM.SelectToken("properties.storageProfile.osDisk");

                        vmInfo.strGuestOSName = (string)(osDiskNode.SelectToken("osType"));

                        SDiskInfoLib one = new SDiskInfoLib();

                        string strAccountName = "";
                        // An unmanaged OS disk is a blob, so its account, container and blob name
                        // come from splitting the vhd URI.
                        if (!vmInfo.bManagedVM)
                        {
                            one.strMediaLink = AzureResourceBase.GetUnescapedUri((string)(osDiskNode.SelectToken("vhd.uri")));
                            m_storage.ParseMediaLink(one.strMediaLink, out one.strStorageAccount, out one.strContainer, out one.strName, out strAccountName);
                            vmInfo.strStorageAccount = one.strStorageAccount;
                            one.strDiskLabel = (string)(osDiskNode.SelectToken("name"));
                        }
                        else
                        {
                            // A managed disk has no blob, so the disk name and the resource group
                            // from its disk id identify it for any later lookup.
                            one.isManagedDisk = true;
                            one.strName = (string)(osDiskNode.SelectToken("name"));
                            one.strManagedDiskID = (string)(osDiskNode.SelectToken("managedDisk.id"));
                            one.strDiskLabel = (string)(osDiskNode.SelectToken("name"));

                            var mdiskres = AzureResourceManagement.parseResourceID(one.strManagedDiskID);
                            one.strResourceGroup = mdiskres.resourceGroup ?? "";
                            // Managed VMs have no real storage account, so a placeholder name is
                            // built from the VM name; for VM "web1" it is
                            // "md-StorageAccount-web1".
                            vmInfo.strStorageAccount = string.Format("{0}-{1}", "md-StorageAccount", vmInfo.strName);
                        }

                        if (vmInfo.bManagedVM)
                        {
                            // For managed VMs, poweredState is 1 when the OS disk JSON carries
                            // diskSizeGB and 0 when it does not.
                            vmInfo.poweredState = (osDiskNode.SelectToken("diskSizeGB") != null) ? 1 : 0;
                        }

                        // The OS disk is always recorded as IDE unit 0, while data disks below use
                        // SCSI with their LUN as the unit number.
                        one.strControllerType = "ide";
                        one.nUnitNumber = 0;
                        if (!vmInfo.bManagedVM)
                        {
                            // For unmanaged disks, the size comes from the blob and the account
                            // type comes from a separate storage-account query.
                            one.diskSizeInGB = m_storage.GetBlobSize(one.strStorageAccount, one.strContainer, one.strName);
                            SStorageAccountInfoLib saInfo;
                            saInfo = m_storage.GetStorageAccountInfo(one.strStorageAccount,0,0);
                            one.strStorageAccountType = saInfo.strAccountType;
                        }
                        else
                        {
                            // we need to get the disk object and fill in the attributes
                            // we shouldn't be too picky and get the fields we want unconditionally. For now, will do a NULL check
                            if (osDiskNode.SelectToken("diskSizeGB") != null && osDiskNode.SelectToken("managedDisk.storageAccountType") != null)
                            {
                                // When both fields are in the VM JSON, they are used directly and
                                // no extra request is made.
                                one.diskSizeInGB = (long)osDiskNode.SelectToken("diskSizeGB");
                                one.strStorageAccountType = (string)osDiskNode.SelectToken("managedDisk.storageAccountType");
                            }
                            else
                            {
                                ManagedDisk inf;
                                // Otherwise the disk is fetched by resource group and name; if
                                // that returns nothing, the size becomes 0 and the account type an
                                // empty string.
                                ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(one.strResourceGroup, one.strName, out inf);
                                one.diskSizeInGB = inf?.Properties?.DiskSizeGB ?? 0;
                                one.strStorageAccountType = inf?.Sku?.Name ?? "";
                            }
                        }
                        // The OS disk is always the first entry in diskList, ahead of any data
                        // disks.
                        one.isOSDisk = true;
                        vmInfo.diskList.Add(one);

                        if (oneVM.SelectToken("properties.storageProfile.dataDisks") != null)
                        {
                            // Each data disk goes through the same managed or unmanaged path as
                            // the OS disk, using the VM-level bManagedVM flag and not a per-disk
                            // check.
                            foreach (var oneDDSK in oneVM.SelectToken("properties.storageProfile.dataDisks"))
                            {
                                SDiskInfoLib oneDisk = new SDiskInfoLib();
                                if (!vmInfo.bManagedVM)
                                {
                                    // An unmanaged data disk always reads its size from the blob
                                    // and makes its own storage-account query, with no shortcut
                                    // through the JSON.
                                    oneDisk.strMediaLink = AzureResourceBase.GetUnescapedUri((string)(oneDDSK.SelectToken("vhd.uri")));

                                    strAccountName = "";
                                    m_storage.ParseMediaLink(oneDisk.strMediaLink, out oneDisk.strStorageAccount, out oneDisk.strContainer, out oneDisk.strName, out strAccountName);
                                    oneDisk.diskSizeInGB = m_storage.GetBlobSize(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);
                                    oneDisk.strDiskLabel = (string)(oneDDSK.SelectToken("name"));

                                    SStorageAccountInfoLib saInfo;
                                    saInfo = m_storage.GetStorageAccountInfo(oneDisk.strStorageAccount,0,0);
                                    oneDisk.strStorageAccountType = saInfo.strAccountType;
                                }
                                else
                                {
                                    // A managed data disk prefers the size and account type from
                                    // the VM JSON and fetches the disk only when one of them is
                                    // missing, as for the OS disk.
                                    oneDisk.isManagedDisk = true;
                                    oneDisk.strName = (string)(oneDDSK.SelectToken("name"));
                                    oneDisk.strManagedDiskID = (string)(oneDDSK.SelectToken("managedDisk.id"));
                                    oneDisk.strDiskLabel = (string)(oneDDSK.SelectToken("name"));
                                    var mdiskres = AzureResourceManagement.parseResourceID(oneDisk.strManagedDiskID);
                                    oneDisk.strResourceGroup = mdiskres.resourceGroup ?? "";
                                    if (oneDDSK.SelectToken("diskSizeGB") != null && oneDDSK.SelectToken("managedDisk.storageAccountType") != null)
                                    {
                                        oneDisk.diskSizeInGB = (long)oneDDSK.SelectToken("diskSizeGB");
                                        oneDisk.strStorageAccountType = (string)oneDDSK.SelectToken("managedDisk.storageAccountType");
                                    }
                                    else
                                    {
                                        ManagedDisk inf;
                                        ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(oneDisk.strResourceGroup, oneDisk.strName, out inf);
                                        oneDisk.diskSizeInGB = inf?.Properties?.DiskSizeGB ?? 0;
                                        oneDisk.strStorageAccountType = inf?.Sku?.Name ?? "";
                                    }
                                }
                                // lun is cast to int with no null check, so a data disk without a
                                // lun throws and the whole build returns false.
                                oneDisk.strControllerType = "scsi";
                                oneDisk.nUnitNumber = (int)(oneDDSK.SelectToken("lun"));

                                vmInfo.diskList.Add(oneDisk);
                            }
                        }
                        // The count is data disks plus the OS disk: two data disks give 3, and no
                        // dataDisks array gives 1.
                        vmInfo.numOfDisks = ((oneVM.SelectToken("properties.storageProfile.dataDisks") as JArray)?.Count ?? 0) + 1;
                    }
                }


            }
            catch (Exception ex)
            {
                // The full exception text goes into m_lastErrorString, and vmInfo keeps every
                // field already filled, including any disks already in diskList.
                AzureLogger.Error("BuildVMInfoFromJson", "Exception while filling VMInfo from JSON response - [{0}]", ex.ToString());
                m_lastErrorString = string.Format("Exception while filling VMInfo from JSON response - [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if the given managed disk is encrypted with customer managed keys
        /// 
        /// This is a REST API call.
        /// </summary>
        /// <param name="strResourceGroup">Resource group the managed disk is in</param>
        /// <param name="strManagedDiskName">Managed disk name</param>
        /// <returns>TRUE if the disk is encrypted with a customer managed key; FALSE otherwise</returns>
        public bool IsManagedDiskEncryptedWithCMK(string strResourceGroup, string strManagedDiskName)
        {
            try
            {
                // Reads the disk resource and checks its encryption type.
                string azureEndpointURI = AzureUtils.GetAzureEndpointURI(
                    EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(),
                    EAzureDeploymentModel.ARM);
                string apiVersion = "2019-07-01";

                string URL = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/disks/{3}?api-version={4}",
                    azureEndpointURI, m_connection.GetSubscriptionId(), strResourceGroup, strManagedDiskName, apiVersion);

                string strErrorDetails = "";
                String jsonResponse = "";
                Dictionary<string, string> addHeaders = null;
                string strOperation = "GET";
                bool bOperationStarted = false;
                bool bOperationCompleted = false;
                bool bResponseNeeded = true;
                HttpStatusCode statusCode = HttpStatusCode.OK;

                // A failed request gives false, the same result as an unencrypted disk, so only
                // m_lastErrorString tells the two apart.
                if (!InvokeRESTAPI_V2(URL, strOperation, "", addHeaders, ref jsonResponse, ref strErrorDetails, ref statusCode, bOperationStarted, bOperationCompleted, bResponseNeeded, 1, 10))
                {
                    AzureLogger.error("Failed to invoke URL [{0}]", URL);
                    m_lastErrorString = string.Format("Failed to invoke URL [{0}]", URL);
                    return false;
                }

                // An empty reply from a successful call falls through to false without setting
                // m_lastErrorString.
                if (!string.IsNullOrEmpty(jsonResponse))
                {

                    JObject jObj = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);

                    if (jObj != null)
                    {
                        string encryptionType = (string)jObj.SelectToken("properties.encryption.type");

                        // Only the exact type EncryptionAtRestWithCustomerKey, in any letter case,
                        // counts; platform-key encryption or a missing encryption block gives
                        // false.
                        if (!string.IsNullOrEmpty(encryptionType) && string.Compare(encryptionType, "EncryptionAtRestWithCustomerKey", true) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception also gives false, so callers cannot tell an error from an
                // unencrypted disk without checking m_lastErrorString.
                m_lastErrorString = e.Message;
                AzureLogger.error("IsManagedDiskEncryptedWithCMK Exception - {0}", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Check the state of a snapshot
        /// 
        /// This is a REST API.
        /// </summary>
        /// <param name="strResourceGroupName">Resource group the snapshot is in</param>
        /// <param name="strSnapshotName">Snapshot name</param>
        /// <returns>value of diskState on success; NULL otherwise</returns>
        public string GetSnapshotDiskState(string strResourceGroupName, string strSnapshotName)
        {
            // Same as GetDiskState with the snapshot path, so the null and error rules there
            // apply.
            return GetDiskState(strResourceGroupName, strSnapshotName, true);
        }

        /// <summary>
        /// Get the diskState property of an Azure managed disk or snapshot.
        /// </summary>
        /// <param name="strResourceGroupName">Resource group name</param>
        /// <param name="strDiskName">(Snapshot/Disk) name</param>
        /// <param name="bIsSnapshot">TRUE to query a snapshot. FALSE to query a managed disk.</param>
        /// <returns>Values of diskState on success; NULL otherwise</returns>
        public string GetDiskState(string strResourceGroupName, string strDiskName, bool bIsSnapshot)
        {
            // The label is used only in log and error text; the URL segment below is chosen
            // separately as "snapshots" or "disks".
            string strResourceType = bIsSnapshot ? "Snapshot" : "Disk";
            AzureLogger.DebugLow("GetDiskState", "Entering for resource type [{0}]", strResourceType);

            // Empty inputs return null before any request and leave m_lastErrorString unchanged.
            if (string.IsNullOrEmpty(strDiskName) || string.IsNullOrEmpty(strResourceGroupName))
            {
                return null;
            }
            try
            {
                string azureEndpointURI = AzureUtils.GetAzureEndpointURI(
                    EAzureEndpointType.Management,
                    m_connection.GetEndPointRegion(),
                    EAzureDeploymentModel.ARM);
                string apiVersion = "2019-07-01";
                // Example: with bIsSnapshot true, group "rg1" and name "snap1", the path ends with
                // resourceGroups/rg1/providers/Microsoft.Compute/snapshots/snap1.
                string snapshotRESTURI = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/{3}/{4}?api-version={5}"
                    , azureEndpointURI, m_connection.GetSubscriptionId()
                    , strResourceGroupName
                    , bIsSnapshot ? "snapshots" : "disks"
                    , strDiskName
                    , apiVersion);
                AzureLogger.debug("REST API URL : [{0}]", snapshotRESTURI);

                string strBody = "";
                string strErrorDetails = "";
                String jsonResponse = "";
                string diskState = "";
                Dictionary<string, string> addHeaders = null;
                string strOperation = "GET";
                bool bOperationStarted = false;
                bool bOperationCompleted = false;
                bool bResponseNeeded = true;
                HttpStatusCode statusCode = HttpStatusCode.OK;
                // This call passes different trailing arguments to InvokeRESTAPI_V2 than the other
                // requests in this class.
                if (!InvokeRESTAPI_V2(snapshotRESTURI, strOperation, strBody, addHeaders, ref jsonResponse, ref strErrorDetails, ref statusCode,
                    bOperationStarted, bOperationCompleted, bResponseNeeded, 3, 30))
                {
                    // A 404 is given its own message so callers can tell a missing resource from
                    // another failure; both cases return null.
                    if (statusCode == HttpStatusCode.NotFound)
                    {
                        m_lastErrorString = string.Format("{0} [{1}] Not Found in Resource Group [{2}]", strResourceType, strDiskName, strResourceGroupName);
                        AzureLogger.error("{0} [{1}] Not Found in Resource Group [{2}]", strResourceType, strDiskName, strResourceGroupName);
                    }
                    else
                    {
                        string errMsg = string.Format("Failed to invoke URL [{0}]", snapshotRESTURI);
                        m_lastErrorString = errMsg;
                        AzureLogger.error(errMsg);
                    }
                    return null;
                }
                if (!string.IsNullOrEmpty(jsonResponse))
                {
                    JObject jObj = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                    AzureLogger.debugLow("JSON Response [{0}]", jsonResponse?.Replace(Environment.NewLine, "") ?? "");
                    // A reply without properties.diskState is a failure that returns null; the
                    // value itself is returned as text with no check against known states.
                    if (jObj != null && jObj["properties"] != null && jObj["properties"]["diskState"] != null)
                    {
                        diskState = (string)jObj["properties"]["diskState"];
                    }
                    else
                    {
                        AzureLogger.error("The JSON response [{0}] doesn't contain the {1} properties.", jsonResponse, strResourceType);
                        return null;
                    }
                    // An empty reply body skips this block and reaches the final null return.
                    return diskState;
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged here, and m_lastErrorString is not updated.
                AzureLogger.error("Disk state for {0} [{1}] in resource group [{2}] is not found, Error message [{3}]", strResourceType, strDiskName, strResourceGroupName, e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Reads the local VM's details from the Azure Instance Metadata Service and turns them
        /// into an SVMInfoLib through BuildLocalVMInfoFromJson; any failure gives null.
        /// </summary>
        public SVMInfoLib QueryInstanceMetadata(ulong nBasicPropFlags, int nExPropFlags)
        {
            string sFunctionTag = "QueryInstanceMetadata";
            try
            {
                SVMInfoLib vmInfo = null;
                // The default is 30000. The registry value, when present, is in seconds and is
                // converted to milliseconds for HttpWebRequest.Timeout.
                int timeOut = 30000; // in milli seconds
                int timeOutSec = timeOut / 1000;
                string azureLocalInstanceUrl = string.Format("{0}{1}?api-version={2}",
                    AzureUtils.GetInstanceMetadataEndpointURI(), AZURE_IMDS_INSTANCE_ENDPOINT, REST_API_IMDS_VERSION_2020);
                // The range passed is the whole int range.
                PIWrapper.getRegistryValue(AZURE_INSTANCE_METADATA_TIMEOUT_SEC, ref timeOutSec,
                    int.MinValue, int.MaxValue);
                timeOut = (timeOutSec > 0) ? (int)Math.Min((long)timeOutSec * 1000, int.MaxValue) : timeOutSec;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(azureLocalInstanceUrl);
                // A WebProxy with no address makes the request go direct, so a system-wide proxy
                // is not used for the link-local metadata endpoint.
                httpWebRequest.Proxy = new WebProxy();
                httpWebRequest.Timeout = timeOut;
                // The Instance Metadata Service rejects requests that lack the Metadata: true
                // header.
                httpWebRequest.Headers.Add("Metadata", "true");
                AzureLogger.Debug(sFunctionTag, "Querying local VM details using Azure IMDS URL [{0}]", azureLocalInstanceUrl);
                try
                {
                    // The response, stream and reader are disposed in reverse order by the nested
                    // using blocks, including on the early return.
                    using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                            {
                                string contents = sr.ReadToEnd();
                                AzureLogger.DebugLow(sFunctionTag, "Response from Instance metadata service : {0}", contents);

                                // An empty body gives null before any parsing is attempted.
                                if (string.IsNullOrEmpty(contents))
                                {
                                    AzureLogger.Error(sFunctionTag,
                                        "Empty response received from Instance metadata service",
                                        contents);
                                    return null;
                                }

                                JObject jsonObj = JObject.Parse(contents);
                                // The bool result is not checked, so a partly filled vmInfo can be
                                // returned when parsing fails midway.
                                BuildLocalVMInfoFromJson(jsonObj, out vmInfo, nBasicPropFlags, nExPropFlags);
                            }
                        }
                    }
                    // vmInfo stays null only if BuildLocalVMInfoFromJson never ran; otherwise it
                    // holds at least a new, possibly partial, object.
                    return vmInfo;
                }
                catch (WebException wEx)
                {
                    // Network failures and timeouts return null here without updating
                    // m_lastErrorString. The outer catch handles everything else and does update
                    // it.
                    AzureLogger.Error(sFunctionTag, "WebException - [{0}] ", wEx.Message.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.Error(sFunctionTag, "Exception - {0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Build a SVMInfoLib object from JSON response from Azure REST APIs for IMS
        /// </summary>
        /// <param name="vmInfoJson">JSON Response</param>
        /// <param name="vmInfo">SVMInfoLib object to populate</param>
        /// <returns>TRUE on success; FALSE otherwise</returns>
        public bool BuildLocalVMInfoFromJson(JObject vmInfoJson, out SVMInfoLib vmInfo, ulong nBasicPropFlags, int nExPropFlags)
        {
            // Fields are read from the compute section of the metadata reply, which uses names
            // such as resourceGroupName that differ from the ARM VM JSON.
            vmInfo = new SVMInfoLib();
            string sFunctionTag = "BuildLocalVMInfoFromJson";
            try
            {
                // A missing compute section or any missing field below makes ToString throw, and
                // the catch returns false with the fields read so far kept.
                JToken vmDetails = vmInfoJson.SelectToken("compute");

                // This path fills strResourceId, while BuildVMInfoFromJson fills resourceId.
                vmInfo.strID = vmDetails.SelectToken("vmId").ToString();
                vmInfo.strSize = vmDetails.SelectToken("vmSize").ToString();
                vmInfo.strResourceId = vmDetails.SelectToken("resourceId").ToString();
                vmInfo.strLocation = vmDetails.SelectToken("location").ToString();
                // zone is split on commas, so "1" gives ["1"] and an empty zone gives a
                // one-element list holding an empty string, never null.
                vmInfo.availabilityZones = vmDetails.SelectToken("zone").ToString().Split(',').ToList();

                vmInfo.strName = vmDetails.SelectToken("name").ToString();
                vmInfo.strHostedService = vmDetails.SelectToken("resourceGroupName").ToString();
                // bManagedVM is worked out the same way as in BuildVMInfoFromJson, by the presence
                // of the OS disk's managedDisk id.
                vmInfo.bManagedVM = (vmDetails.SelectToken("storageProfile.osDisk.managedDisk.id") != null);

                // Get SKU information
                if (!string.IsNullOrEmpty(vmInfo.strSize) &&
                        (nBasicPropFlags & (UInt64)AzureInterface.ECmdDiscBasicProperties.ECMD_DB_CPU) != 0)
                {
                    // The SKU lookup runs only when vmSize is non-empty and the ECMD_DB_CPU bit is
                    // set in nBasicPropFlags, because it costs an extra request for the region's
                    // VM SKUs.
                    ResourceSkuOps skuObj = new ResourceSkuOps(this);
                    List<ResourceSkuEx> resourceSkus;
                    skuObj.GetVirtualMachineResourceSkus(vmInfo.strLocation, out resourceSkus);
                    // The SKU is matched to vmSize by name, ignoring case, and the first match is
                    // used. A null SKU list also leads to no match.
                    var vmResourceSku = resourceSkus?.Where(item => string.Compare(item.Name, (vmDetails.SelectToken("vmSize")).ToString(), true) == 0)?.FirstOrDefault();
                    // With no matching SKU, numOfCPUs and memorySizeInMB keep their default
                    // values.
                    if (vmResourceSku != null)
                    {
                        vmInfo.numOfCPUs = vmResourceSku.NumberOfCores;
                        vmInfo.memorySizeInMB = vmResourceSku.MemoryInMB;
                    }
                }
                AzureLogger.Debug(sFunctionTag, "Local VM Name [{0}] VMGuid [{1}] VmSize [{2}]", vmInfo.strName, vmInfo.strID, vmInfo.strSize);

                return true;
            }
            catch (Exception ex)
            {
                // Only the message is stored for callers, while the full exception goes to the
                // log.
                m_lastErrorString = ex.Message;
                AzureLogger.error("BuildLocalVMInfoFromJson Exception - {0}", ex.ToString());
                return false;
            }
        }
    }
}
