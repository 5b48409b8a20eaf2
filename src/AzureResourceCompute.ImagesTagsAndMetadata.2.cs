/*
 * Reads Azure compute information and turns it into SVMInfoLib and related records: public images
 * filtered by publisher, name pattern and version; virtual machines carrying a given tag, gathered
 * page by page from the ARM virtual machine list; a managed disk's encryption type; a snapshot's
 * disk state; the local VM's identity from the instance metadata service; and marketplace
 * legal-terms acceptance for an image. Subscription ARM calls build their URL from m_connection's
 * endpoint region and subscription id, go through InvokeRESTAPI_V2 or AzureSDKRESTHelper, and read
 * the body with Newtonsoft JObject paths. BuildVMInfoFromJson is the shared converter for VM list
 * entries. It also asks m_network for NIC addresses and m_storage for unmanaged disk blobs, and
 * records each VM in m_guidToVMCache. Failures come back as a false or null result, usually with
 * m_lastErrorString set and a log entry, and each public method catches its own exceptions.
 */
namespace AzureSDKWrapper
{
    using AzureSDKWrapper.AzureCommon;
    using CVVSWrapperLibManaged;
    using Microsoft.WindowsAzure.Management.Network;
    using Microsoft.Azure;
    using Microsoft.WindowsAzure.Management;
    using Microsoft.Azure.Management.Compute;
    using Microsoft.Azure.Management.Compute.Models;
    using Microsoft.Azure.Management.Network.Models;
    using Microsoft.Azure.Management.ResourceManager;
    using Microsoft.Rest;
    using Microsoft.Azure.Management.Storage;
    using Microsoft.WindowsAzure.Storage;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.Azure.KeyVault.Models;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Implements IAzureCompute over ARM REST calls and the compute SDK; the three fields below are
    /// the collaborators its methods share.
    /// </summary>
    internal class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        /// <summary>
        /// Turns unmanaged disk VHD links into account, container and blob name, and supplies blob
        /// sizes and storage account type; it is used only for VMs whose OS disk has no managed
        /// disk id.
        /// </summary>
        private AzureStorage<AzureResourceConnection, AzureResourceManagement> m_storage;
        /// <summary>
        /// Looked up once per NIC id in BuildVMInfoFromJson; a null result leaves that NIC's
        /// addresses out of the VM record.
        /// </summary>
        private AzureResourceNetwork m_network;
        /// <summary>
        /// Supplies the endpoint region and subscription id for every ARM URL built here, and is
        /// handed to AzureSDKRESTHelper for the legal-terms call.
        /// </summary>
        private AzureResourceConnection m_connection;

        /// <summary>
        /// API version for the marketplace agreements request in GetSkuLegalTermsStatusForImage;
        /// the other ARM calls pass their version strings inline.
        /// </summary>
        private const string REST_API_VERSION_2015 = "2015-06-01";
        /// <summary>
        /// Appended as the api-version query by QueryInstanceMetadata.
        /// </summary>
        private const string REST_API_IMDS_VERSION_2020 = "2020-06-01";
        /// <summary>
        /// Queried directly with an empty WebProxy, so no configured proxy sits between this code
        /// and the endpoint.
        /// </summary>
        private const string AZURE_IMDS_INSTANCE_ENDPOINT = "http://169.254.169.254/metadata/instance";
        /// <summary>
        /// Name of the setting read through TalleVik.getRegistryValue to override the 30 second
        /// metadata request timeout.
        /// </summary>
        private const string AZURE_INSTANCE_METADATA_TIMEOUT_SEC = "nAzureInstanceMetadataTimeOutSec";

        /// <summary>
        /// Finds public images in a location whose name and version match filterImageName, written
        /// as Publisher\Name Version, and replaces images with the matches. Returns false with
        /// m_lastErrorString set on missing input, when nothing matches, or on any exception. That
        /// includes the index errors thrown when the name has no backslash or no space.
        /// </summary>
        public bool GetFilteredImages(string location, string filterImageName, string osType, ref List<SVMInfoLib> images)
        {
            try
            {
                if (string.IsNullOrEmpty(location))
                {
                    string errMsg = string.Format("Required values for location is not provided");
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                if (string.IsNullOrEmpty(filterImageName))
                {
                    string errMsg = string.Format("Required values for image and publisher is not provided");
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                // Assigned only after the two input checks, so an early false leaves the caller's
                // list as it was. From here on the caller gets a new list, not an appended one.
                images = new List<SVMInfoLib>();

                // create browse query
                SInventoryInfoLib serviceProvider = new SInventoryInfoLib();
                serviceProvider.name = location;

                SInventoryInfoLib images1 = new SInventoryInfoLib();
                images1.name = "Public";

                // create image query
                string[] imagesplit = filterImageName.Split('\\');
                // Example: for "Pub\Img 1*" the publisher is "Pub" and fullImageName is "Img 1*".
                // The version is "1" once the star is dropped, and imageName is "Img1*" with
                // spaces removed. Only the text between the first and second backslash is used,
                // and only the word after the first space becomes the version.
                string imagePublisher = imagesplit[0];
                string fullImageName = imagesplit[1];
                string imageVersion = fullImageName.Split(' ')[1].Replace("*", "");
                string imageName = fullImageName.Replace(" ", "");

                // Checked after the split: an input such as "\Img 1" passes the earlier non-empty
                // check but yields an empty publisher here.
                if (string.IsNullOrEmpty(imagePublisher))
                {
                    string errMsg = string.Format("Publisher details not provided in the image name. Expected format : Publisher\\ImageName");
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                // imageName is empty only when fullImageName is made of spaces, as in "Pub\ ".
                if (string.IsNullOrEmpty(imageName))
                {
                    string errMsg = string.Format("Image name not provided in correct format. Expected format : Publisher\\ImageName");
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                AzureLogger.debugLow("Browsing images for location: [{0}] imageName: [{1}] OSType: [{2}]",
                                        location, imageName, osType);


                // Regular expression for image name matching (only '^' character supported for now)
                // e.g Ubuntu*   -- last character in regex is optional, but only '^' supported at the first
                string regexForImageName = string.Format("^{0}", imageName);
                // Builds the query tree location, then "Public", then the publisher, which
                // BrowseImages walks for the first level of results.
                SInventoryInfoLib Publisher = new SInventoryInfoLib();
                Publisher.name = imagePublisher;

                images1.children.Add(Publisher);
                serviceProvider.children.Add(images1);

                List<SInventoryInfoLib> browseResult = new List<SInventoryInfoLib>();

                // Each entry returned here becomes the only child of a fresh publisher node in the
                // second query below.
                browseResult = BrowseImages(serviceProvider);

                // A second browse runs for each first-level entry. A new tree is built every time
                // so that each query carries exactly one entry under the publisher.
                foreach (SInventoryInfoLib pulbisherInfo in browseResult)
                {
                    // create browse query
                    SInventoryInfoLib serviceProvider2 = new SInventoryInfoLib();

                    serviceProvider2.name = location;

                    SInventoryInfoLib images2 = new SInventoryInfoLib();
                    images2.name = "Public";

                    SInventoryInfoLib Publisher2 = new SInventoryInfoLib();
                    Publisher2.name = imagePublisher;
                    Publisher2.children.Add(pulbisherInfo);

                    images2.children.Add(Publisher2);

                    serviceProvider2.children.Add(images2);

                    List<SInventoryInfoLib> browseResult2 = new List<SInventoryInfoLib>();

                    browseResult2 = BrowseImages(serviceProvider2);

                    foreach (SInventoryInfoLib sImageInfo in browseResult2)
                    {

                        SInventoryInfoLib sImageInfoFiltered = new SInventoryInfoLib();
                        sImageInfoFiltered = sImageInfo;

                        string pattern = "";
                        Match mtch;
                        // Id is split on ':'. Segment 2 is matched against the name pattern and
                        // segment 4 against the version, so an Id with fewer than five segments
                        // throws and ends the whole search with false.
                        string[] ID = sImageInfoFiltered.Id.Split(':');

                        pattern = regexForImageName;
                        string matchWith = sImageInfoFiltered.Id.Split(':')[2].ToLower();

                        // Both sides are lowercased, which makes the match case-insensitive. The
                        // pattern is anchored only at the start and imageName keeps its regex
                        // meaning, so "^img1*" matches any segment starting with img, because the
                        // star lets the 1 be absent.
                        mtch = System.Text.RegularExpressions.Regex.Match(matchWith, pattern.ToLower());

                        // The version must equal segment 4 apart from case. With the example,
                        // segment 4 must be exactly "1", so "1.0" is rejected.
                        if (mtch.Success && string.Compare(ID[4].ToLower(), imageVersion.ToLower()) == 0)
                        {
                            SVMInfoLib vmInfo = new SVMInfoLib();

                            // Only the entry's name and Id are carried into the result.
                            vmInfo = _GetVMInfoFromInventoryInfo(sImageInfoFiltered);

                            images.Add(vmInfo);
                        }
                    }
                }

                // No match counts as failure, so a true result always comes with at least one
                // image.
                if (images.Count == 0)
                {
                    string errMsg = string.Format("Could not find image with name [{0}] in location [{1}]", filterImageName, location);
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Index errors from a malformed filter name end up here, and only the exception
                // message is kept.
                string errMsg = string.Format("Exception [{0}]", e.Message);
                AzureLogger.error(errMsg);
                m_lastErrorString = errMsg;
                return false;
            }
        }

        /// <summary>
        /// Copies an inventory entry's name and Id into a new SVMInfoLib and marks it as a template
        /// only when a name is present. Never returns null: an exception is only logged, and the
        /// fields already set are kept.
        /// </summary>
        private SVMInfoLib _GetVMInfoFromInventoryInfo(SInventoryInfoLib sInventoryInfoLib)
        {
            string context = "AzureResourceCompute::_GetVMInfoFromInventoryInfo";

            SVMInfoLib vmInfo = new SVMInfoLib();

            try
            {
                // VM Info
                if (!string.IsNullOrEmpty(sInventoryInfoLib.name))
                {
                    vmInfo.strName = sInventoryInfoLib.name;
                    vmInfo.templateVM = true;
                }

                if (!string.IsNullOrEmpty(sInventoryInfoLib.Id))
                {
                    vmInfo.strID = sInventoryInfoLib.Id;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(context, "Exception - {0}", e.ToString());
                m_lastErrorString = string.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }

            return vmInfo;
        }

        /// <summary>
        /// Lists every VM in the subscription and keeps those carrying tag strTagName, comparing
        /// keys without regard to case. When strTagValue is null or empty any value matches;
        /// otherwise the value must also match ignoring case. virtualMachines is created first, so
        /// on false it still holds the VMs collected before the failure.
        /// </summary>
        public bool GetVMInfoListForTagRESTApi(string strTagName,
                                                    string strTagValue,
                                                    out List<SVMInfoLib> virtualMachines)
        {
            virtualMachines = new List<SVMInfoLib>();

            try
            {
                ///https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.Compute/virtualMachines?api-version=2019-12-01
                string strAzureBaseURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                            m_connection.GetEndPointRegion(),
                                            EAzureDeploymentModel.ARM);

                // The first request targets the subscription-wide virtualMachines list; later
                // pages use nextLink exactly as returned.
                string strRequestURL = string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/virtualMachines?api-version={2}", strAzureBaseURL, m_connection.GetSubscriptionId(), "2019-12-01");

                // Each response's nextLink becomes the next request URL, and the loop ends when it
                // is absent or empty.
                do
                {
                    var requestContent = "";
                    var contentString = "";
                    Dictionary<string, string> headers = null;
                    bool needsJsonRequestHeader = false;
                    bool needsDebugging = false;
                    bool needsAuth = true;

                    string errStr = "";
                    HttpStatusCode responseStatus = HttpStatusCode.OK;

                    // A failed page ends the listing with false and m_lastErrorString set. VMs
                    // added from earlier pages stay in the list.
                    if (!InvokeRESTAPI_V2(strRequestURL, "GET", requestContent, headers, ref contentString, ref errStr,
                        ref responseStatus, needsJsonRequestHeader, needsDebugging, needsAuth, 1, 10))
                    {
                        m_lastErrorString = string.Format("Failed to get virtual machine list via REST API");
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }

                    // JObject.Parse throws on a body that is not JSON, and the outer catch turns
                    // that into false.
                    JObject jsonContent = JObject.Parse(contentString);
                    JArray vmJsonArray = jsonContent?.SelectToken("value") as JArray;
                    // A missing or empty value array adds nothing, but nextLink is still read so
                    // paging continues.
                    if (vmJsonArray?.Count > 0)
                    {
                        foreach (JObject vm in vmJsonArray)
                        {
                            if (vm.SelectToken("tags") != null)
                            {
                                // Tags are read as a string-to-string dictionary. Each tag whose
                                // key equals strTagName ignoring case is tested, and the VM is
                                // built and added once for each such tag.
                                foreach (KeyValuePair<string, string> tag in vm.SelectToken("tags").ToObject<Dictionary<string, string>>())
                                {
                                    if (string.Compare(tag.Key, strTagName, true) != 0)
                                        continue;

                                    bool bAdd = true;
                                    if (!string.IsNullOrEmpty(strTagValue) && string.Compare(tag.Value, strTagValue, true) != 0)
                                        bAdd = false;

                                    if (bAdd)
                                    {
                                        SVMInfoLib vmInfo;
                                        // Building a VM also fills m_guidToVMCache and looks up
                                        // each NIC through m_network, and for unmanaged disks
                                        // queries storage, so every matching VM costs further
                                        // requests.
                                        BuildVMInfoFromJson(vm, out vmInfo);
                                        virtualMachines.Add(vmInfo);
                                        AzureLogger.debugLow("Discovered VM [{0}] in Resource Group [{1}]", vmInfo.strName, vmInfo.strHostedService);
                                    }
                                }
                            }
                        }
                    }

                    // Read after the page is processed; a missing token casts to null, which ends
                    // the loop.
                    strRequestURL = (string)jsonContent.SelectToken("nextLink");
                } while (!string.IsNullOrEmpty(strRequestURL));
            }
            catch (Exception e)
            {
                // Exceptions end the listing with false without setting m_lastErrorString.
                AzureLogger.error("GetVMListInSubscriptionRESTApi Exception - [{0}]", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills vmInfo from one ARM virtual machine JSON object: identity, location, zones,
        /// resource group, login names, tags, primary address and disks. Returns false with
        /// m_lastErrorString set when anything throws. vmInfo is created first and keeps the fields
        /// set before the exception.
        /// </summary>
        public bool BuildVMInfoFromJson(JObject oneVM, out SVMInfoLib vmInfo)
        {
            vmInfo = new SVMInfoLib();
            try
            {
                // Using the complete serach path for VM object model to avoid crash and boum in case of unable to find this specific variable
                // https://xxxxx/providers/Microsoft.Compute/virtualMachines/testVm112",
                vmInfo.strName = (string)oneVM.SelectToken("name");
                vmInfo.strDisplayName = (string)oneVM.SelectToken("name");
                // strID takes properties.vmId, while resourceId keeps the full ARM id used below
                // to find the resource group.
                vmInfo.strID = (string)oneVM.SelectToken("properties.vmId");
                vmInfo.resourceId = (string)oneVM.SelectToken("id");
                vmInfo.strLocation = (string)oneVM.SelectToken("location");
                // A VM counts as managed when its OS disk has a managedDisk id, and this flag
                // selects every disk path below.
                vmInfo.bManagedVM = (oneVM.SelectToken("properties.storageProfile.osDisk.managedDisk.id") != null) ? true : false;
                JArray vmZones = oneVM.SelectToken("zones") as JArray;
                // An absent or empty zones array gives null, not an empty list.
                vmInfo.availabilityZones = vmZones?.Count > 0 ? vmZones.Values<string>().ToList() : null;
                AzureLogger.debugLow("Getting resoruce group of VM [{0}] from resourceID [{1}]", vmInfo.strName, vmInfo.resourceId);
                // The resource group comes from parsing the resource id, not from a JSON field.
                SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(vmInfo.resourceId);
                vmInfo.strHostedService = resourceInfo.resourceGroup;

                // Stays -1 for unmanaged VMs; managed VMs get 1 or 0 further down.
                vmInfo.poweredState = -1;   // unknown

                try
                {

                    // Keyed by vmId, and an entry already present is kept, so the first object
                    // built for a VM stays in the cache. Failures here are only logged so the rest
                    // of vmInfo is still filled.
                    if (!m_guidToVMCache.ContainsKey(vmInfo.strID))
                        m_guidToVMCache[vmInfo.strID] = vmInfo;
                }
                catch (Exception e)
                {
                    AzureLogger.error("Exception in adding VM ID [{0}] to cache: {1}", vmInfo.strID, e.ToString());
                }

                // computerName and adminUsername are read only when osProfile exists; otherwise
                // they keep their defaults.
                if (oneVM.SelectToken("properties.osProfile") != null)
                {
                    vmInfo.strDNSHostName = (string)oneVM.SelectToken("properties.osProfile.computerName");
                    vmInfo.strGuestUserName = (string)oneVM.SelectToken("properties.osProfile.adminUsername");
                }

                // Each tag becomes an STagInfoLib appended to tagList in the order the dictionary
                // yields them.
                if (oneVM.SelectToken("tags") != null)
                {
                    foreach (KeyValuePair<string, string> tag in oneVM.SelectToken("tags").ToObject<Dictionary<string, string>>())
                    {
                        STagInfoLib pTag = new STagInfoLib()
                        {
                            strTagName = tag.Key,
                            strTagValue = tag.Value
                        };

                        vmInfo.tagList.Add(pTag);
                    }
                }

                // NIC addresses come from m_network by each NIC's id, not from this JSON.
                JArray vmNetIntfs = oneVM.SelectToken("properties.networkProfile.networkInterfaces") as JArray;
                if (vmNetIntfs != null && vmNetIntfs.Count > 0)
                {
                    int numNICs = 0;
                    foreach (JToken vmNIC in vmNetIntfs)
                    {
                        SNetworkCardInfoLib netInfo = m_network.GetNetworkInterfaceForId((string)vmNIC.SelectToken("id"));
                        // Counted before the null check, so the first NIC in the array is the
                        // fallback primary even when its lookup returns null.
                        numNICs++;
                        if (netInfo != null)
                        {
                            // The first NIC and any NIC flagged primary both write the addresses,
                            // and a later write replaces an earlier one. Example: with NICs A and
                            // B where only B is primary, A's address is written first and B's then
                            // replaces it.
                            if (((vmNIC.SelectToken("properties.primary") != null) && (bool)vmNIC.SelectToken("properties.primary")) || (numNICs == 1)) // if there are more than 1 NIC -> the primary one is vmNIC.SelectToken("properties.primary") == true
                            {
                                // The public address is preferred and the private one is used when
                                // the public one is empty. The SSH and RDP addresses take only the
                                // public one and may be empty.
                                vmInfo.strIPAddress = netInfo.publicIPaddress;
                                if (string.IsNullOrEmpty(vmInfo.strIPAddress))
                                    vmInfo.strIPAddress = netInfo.privateIPAddress;
                                //need to get linux/win of vm to get ssh/rdp address
                                if (oneVM.SelectToken("properties.osProfile") != null)
                                {
                                    // linuxConfiguration is checked first; a profile with neither
                                    // setting leaves both SSH and RDP addresses unset.
                                    if (oneVM.SelectToken("properties.osProfile.linuxConfiguration") != null)
                                        vmInfo.strSSHAddress = netInfo.publicIPaddress;
                                    else if (oneVM.SelectToken("properties.osProfile.windowsConfiguration") != null)
                                        vmInfo.strRDPAddress = netInfo.publicIPaddress;
                                }
                            }
                        }

                        // Logged on every pass, so the count shown grows by one per NIC.
                        AzureLogger.debugLow("VM [{0}] has [{1}] NICs", vmInfo.strName, numNICs);
                    }
                }

                // An absent size becomes an empty string rather than null.
                vmInfo.strSize = (string)oneVM.SelectToken("properties.hardwareProfile.vmSize") ?? "";

                // With no OS disk entry the VM gets no disks, and strGuestOSName and numOfDisks
                // are not set.
                if (oneVM.SelectToken("properties.storageProfile") != null && oneVM.SelectToken("properties.storageProfile.osDisk") != null)
                {
                    JToken osDiskStorage = oneVM.SelectToken("properties.storageProfile.osDisk");
                    vmInfo.strGuestOSName = (string)osDiskStorage.SelectToken("osType");
                    SDiskInfoLib newDisk = new SDiskInfoLib();
                    string errStr = "";
                    if (!vmInfo.bManagedVM)
                    {
                        // For unmanaged disks, vhd.uri is unescaped and split by m_storage into
                        // account, container and blob name, which the size and account-type
                        // lookups below rely on.
                        newDisk.strMediaLink = GetUnescapedUri((string)osDiskStorage.SelectToken("vhd.uri"));   // get ovt file, not the whole path to blob in the link
                        m_storage.ParseMediaLink(newDisk.strMediaLink, out newDisk.strStorageAccount, out newDisk.strContainer, out newDisk.strName, out errStr);
                        vmInfo.strStorageAccount = newDisk.strStorageAccount;
                        newDisk.strDiskLabel = (string)osDiskStorage.SelectToken("name");
                    }
                    else
                    {
                        newDisk.isManagedDisk = true;
                        newDisk.strName = (string)osDiskStorage.SelectToken("name");
                        newDisk.strManagedDiskID = (string)osDiskStorage.SelectToken("managedDisk.id");
                        newDisk.strDiskLabel = (string)osDiskStorage.SelectToken("name");
                        resourceInfo = AzureResourceManagement.parseResourceID(newDisk.strManagedDiskID);
                        newDisk.strResourceGroup = resourceInfo.resourceGroup ?? "";
                        // A managed VM has no storage account of its own, so a name is built from
                        // the VM: VM web1 gives md-StorageAccount-web1.
                        vmInfo.strStorageAccount = string.Format("{0}-{1}", "md-StorageAccount", vmInfo.strName);
                    }
                    // For managed VMs the power state depends only on whether the OS disk reports
                    // diskSizeGB: present gives 1, absent gives 0.
                    if (vmInfo.bManagedVM)
                        vmInfo.poweredState = (osDiskStorage.SelectToken("diskSizeGB") != null) ? 1 : 0;

                    // The OS disk is always recorded as ide unit 0; data disks below use scsi with
                    // the LUN as unit.
                    newDisk.strControllerType = "ide";
                    newDisk.nUnitNumber = 0;

                    if (!vmInfo.bManagedVM)
                    {
                        // Each unmanaged disk needs a blob size query and a storage account query.
                        newDisk.diskSizeInGB = m_storage.GetBlobSize(newDisk.strStorageAccount, newDisk.strContainer, newDisk.strName);
                        SStorageAccountInfoLib storageInfo = m_storage.GetStorageAccountInfo(newDisk.strStorageAccount, 0, 0);
                        newDisk.strStorageAccountType = storageInfo.strAccountType;
                    }
                    else if (osDiskStorage.SelectToken("diskSizeGB") != null && osDiskStorage.SelectToken("managedDisk.storageAccountType") != null)    // it looks like this might be always true
                    {
                        newDisk.diskSizeInGB = (long)osDiskStorage.SelectToken("diskSizeGB");
                        newDisk.strStorageAccountType = (string)osDiskStorage.SelectToken("managedDisk.storageAccountType");
                    }
                    else
                    {
                        // fallback - this should never happen in any LM scenario, the information above should already be there.
                        Disk mdOsDisk = GetComputeClient().Disks.Get(newDisk.strResourceGroup, newDisk.strName);
                        // Reached only when the JSON lacks size or account type: the disk is
                        // fetched through the compute SDK by resource group and name. A null disk
                        // gives size 0 and an empty type.
                        newDisk.diskSizeInGB = mdOsDisk?.DiskSizeGB ?? 0;
                        newDisk.strStorageAccountType = mdOsDisk?.Sku?.Name ?? "";
                    }
                    // Marks this entry as the OS disk, which is always the first in diskList.
                    newDisk.isOSDisk = true;

                    vmInfo.diskList.Add(newDisk);


                    // Data disks follow the same managed or unmanaged split as the OS disk, and
                    // are appended after it in JSON order.
                    if (oneVM.SelectToken("properties.storageProfile.dataDisks") != null)
                    {
                        foreach (JToken storageInfo in oneVM.SelectToken("properties.storageProfile.dataDisks"))
                        {
                            SDiskInfoLib disk = new SDiskInfoLib();
                            if (!vmInfo.bManagedVM)
                            {
                                disk.strMediaLink = GetUnescapedUri((string)storageInfo.SelectToken("vhd.uri"));   // get ovt file, not the whole path to blob in the link
                                errStr = "";
                                m_storage.ParseMediaLink(disk.strMediaLink, out disk.strStorageAccount, out disk.strContainer, out disk.strName, out errStr);
                                // Like the OS disk, each unmanaged data disk costs a blob size
                                // query and a storage account query.
                                disk.diskSizeInGB = m_storage.GetBlobSize(disk.strStorageAccount, disk.strContainer, disk.strName);
                                disk.strDiskLabel = (string)storageInfo.SelectToken("name");
                                SStorageAccountInfoLib storageAccountInfo = m_storage.GetStorageAccountInfo(disk.strStorageAccount, 0, 0);
                                disk.strStorageAccountType = storageAccountInfo.strAccountType;
                            }
                            else
                            {
                                disk.isManagedDisk = true;
                                disk.strName = (string)storageInfo.SelectToken("name");
                                disk.strManagedDiskID = (string)storageInfo.SelectToken("managedDisk.id");
                                disk.strDiskLabel = (string)storageInfo.SelectToken("name");
                                resourceInfo = AzureResourceManagement.parseResourceID(disk.strManagedDiskID);
                                disk.strResourceGroup = resourceInfo.resourceGroup ?? "";
                                // When size or account type is absent, the same SDK fallback as
                                // for the OS disk is used.
                                if (storageInfo.SelectToken("diskSizeGB") != null && storageInfo.SelectToken("managedDisk.storageAccountType") != null)    // should always be true
                                {
                                    disk.diskSizeInGB = (long)storageInfo.SelectToken("diskSizeGB");
                                    disk.strStorageAccountType = (string)storageInfo.SelectToken("managedDisk.storageAccountType");
                                }
                                else
                                {
                                    // fallback
                                    Disk mdDataDisk = GetComputeClient().Disks.Get(disk.strResourceGroup, disk.strName);
                                    disk.diskSizeInGB = mdDataDisk?.DiskSizeGB ?? 0;
                                    disk.strStorageAccountType = mdDataDisk?.Sku?.Name ?? "";

                                }
                            }
                            disk.strControllerType = "scsi";
                            // lun is cast to int, so a data disk without lun throws and the whole
                            // method returns false.
                            disk.nUnitNumber = (int)storageInfo.SelectToken("lun");
                            vmInfo.diskList.Add(disk);
                        }
                    }

                    // Counts the OS disk plus the data disks: two data disks give 3, and a missing
                    // dataDisks array gives 1.
                    vmInfo.numOfDisks = 1 + (((JArray)oneVM.SelectToken("properties.storageProfile.dataDisks"))?.Count ?? 0);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("Exception while filling VMInfo from JSON response - [{0}]", e.ToString());
                m_lastErrorString = string.Format("Exception while filling VMInfo from JSON response - [{0}]", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the managed disk's ARM resource and returns true only when
        /// properties.encryption.type equals EncryptionAtRestWithCustomerKey, ignoring case. False
        /// covers other encryption types as well as failures. m_lastErrorString is set only when
        /// the call fails or throws, not when the body is empty or the disk uses another type.
        /// </summary>
        public bool IsManagedDiskEncryptedWithCMK(string strResourceGroup, string strManagedDiskName)
        {
            try
            {
                string strAzureBaseURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                        m_connection.GetEndPointRegion(),
                                                                        EAzureDeploymentModel.ARM);
                string strApiVersion = "2019-07-01";
                string strRequestURL = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/disks/{3}?api-version={4}",
                                                        strAzureBaseURL,
                                                        m_connection.GetSubscriptionId(),
                                                        strResourceGroup,
                                                        strManagedDiskName,
                                                        strApiVersion);

                var contentString = "";
                Dictionary<string, string> headers = null;
                bool needsAcceptHeader = false;
                bool needsDebugging = false;
                bool needsAuth = true;

                string errStr = "";
                HttpStatusCode responseStatus = HttpStatusCode.OK;

                if (!InvokeRESTAPI_V2(strRequestURL, "GET", "", headers, ref contentString, ref errStr, ref responseStatus,
                                      needsAcceptHeader, needsDebugging, needsAuth, 1, 10))
                {
                    AzureLogger.error("Failed to invoke URL [{0}]", strRequestURL);
                    m_lastErrorString = string.Format("Failed to invoke URL [{0}]", strRequestURL);
                    return false;
                }

                // An empty body or a missing encryption type falls through to false without an
                // error message.
                if (!string.IsNullOrEmpty(contentString))
                {
                    JObject jsonContent = JObject.Parse(contentString);
                    if (jsonContent != null)
                    {
                        string encryptionType = (string)jsonContent.SelectToken("properties.encryption.type");
                        if (!string.IsNullOrEmpty(encryptionType) &&
                            string.Compare(encryptionType, "EncryptionAtRestWithCustomerKey", true) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("IsManagedDiskEncryptedWithCMK Exception - {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns the snapshot's properties.diskState string. It returns null when either name is
        /// empty, the snapshot is not found, the call fails, the body is empty, the body lacks the
        /// property, or anything throws. A not-found response gets its own m_lastErrorString
        /// message; other call failures record the URL.
        /// </summary>
        public string GetSnapshotDiskState(string strResourceGroupName, string strSnapshotName)
        {
            AzureLogger.DebugLow("GetSnapshotDiskState", "Entering");

            if (string.IsNullOrEmpty(strSnapshotName) || string.IsNullOrEmpty(strResourceGroupName))
                return null;

            try
            {
                // Rest request to REST API VERSION_2019_07
                string strAzureBaseURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                    m_connection.GetEndPointRegion(),
                                                                    EAzureDeploymentModel.ARM);
                string strRequestURL = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/snapshots/{3}?api-version={4}",
                                                        strAzureBaseURL, m_connection.GetSubscriptionId(), strResourceGroupName, strSnapshotName, "2019-07-01");
                AzureLogger.debug("REST API URL : [{0}]", strRequestURL);

                string strRequestContent = "";
                string strContentString = "";
                string errStr = "";
                string strResponse = "";
                Dictionary<string, string> headers = null;
                bool needsAcceptHeader = false;
                bool needsDebugging = false;
                bool needsAuth = true;
                HttpStatusCode responseStatus = HttpStatusCode.OK;

                // Passes 3 and 30 as the last two arguments, where the other calls here pass 1 and
                // 10.
                if (!InvokeRESTAPI_V2(strRequestURL, "GET", strRequestContent, headers, ref strContentString, ref errStr, ref responseStatus,
                                      needsAcceptHeader, needsDebugging, needsAuth, 3, 30))
                {
                    // responseStatus is read after the failed call to tell a not-found answer
                    // apart from other errors.
                    if (responseStatus == HttpStatusCode.NotFound)
                    {
                        m_lastErrorString = string.Format("Snapshot [{0}] Not Found in Resource Group [{1}]", strSnapshotName, strResourceGroupName);
                        AzureLogger.error("Snapshot [{0}] Not Found in Resource Group [{1}]", strSnapshotName, strResourceGroupName);
                    }
                    else
                    {
                        m_lastErrorString = string.Format("Failed to invoke URL [{0}]", strRequestURL);
                        AzureLogger.error("Failed to invoke URL [{0}] to get snapshot disk state [{0}]", strRequestURL);
                    }
                    return null;
                }
                if (!string.IsNullOrEmpty(strContentString))
                {
                    JObject jsonContent = JObject.Parse(strContentString);
                    AzureLogger.debugLow("JSON Response [{0}]", strContentString);
                    // Each level is checked, so a body without properties or diskState is logged
                    // and returns null instead of throwing.
                    if (jsonContent != null && jsonContent["properties"] != null && jsonContent["properties"]["diskState"] != null)
                    {
                        strResponse = (string)jsonContent["properties"]["diskState"];
                    }
                    else
                    {
                        AzureLogger.error("The JSON response [{0}] doesn't contain the snapshot properties.", strContentString);
                        return null;
                    }
                    return strResponse;
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged; m_lastErrorString is left as it was.
                AzureLogger.error("Disk state for snapshot [{0}] in resource group [{1}] is not found, Error message [{2}]", strSnapshotName, strResourceGroupName, e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Queries the instance metadata service for the VM this code runs on and returns an
        /// SVMInfoLib built from the compute section. It returns null on an empty response, a web
        /// error or any other exception. The flag arguments are handed unchanged to
        /// BuildLocalVMInfoFromJson.
        /// </summary>
        public SVMInfoLib QueryInstanceMetadata(UInt64 nBasicPropFlags, int nExPropFlags)
        {
            string context = "QueryInstanceMetadata";
            SVMInfoLib vmInfo = null;
            try
            {
                int nAzureInstanceMetadataTimeOutSec = 30;  // default in case read from registry fails
                // For multiple API versions to work, download the JSON object as a string and then parse it.
                string url = $"{AZURE_IMDS_INSTANCE_ENDPOINT}?api-version={REST_API_IMDS_VERSION_2020}";
                // The value read here replaces the 30 second default; any int is accepted at this
                // point, and the range is handled when the timeout is set.
                new CVVSWrapperLibManaged.TalleVik().getRegistryValue(AZURE_INSTANCE_METADATA_TIMEOUT_SEC, ref nAzureInstanceMetadataTimeOutSec, int.MinValue, int.MaxValue);

                var request = (HttpWebRequest)WebRequest.Create(url);
                // Reload makes the request ignore any cached response.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
                request.Proxy = new WebProxy();
                // Seconds become milliseconds when the value is between 1 and int.MaxValue/1000,
                // the largest that can be multiplied without overflow: 30 gives 30000. Zero,
                // negative and larger values are used unchanged as milliseconds.
                request.Timeout = (nAzureInstanceMetadataTimeOutSec > 0 && nAzureInstanceMetadataTimeOutSec <= int.MaxValue / 1000)
                                    ? nAzureInstanceMetadataTimeOutSec * 1000
                                    : nAzureInstanceMetadataTimeOutSec;
                // The metadata service requires the Metadata: true header on every request.
                request.Headers.Add("Metadata", "true");

                AzureLogger.Debug(context, "Querying local VM details using Azure IMDS URL [{0}]", url);

                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                            {
                                string responseStr = reader.ReadToEnd();
                                AzureLogger.DebugLow(context, "Response from Instance metadata service : {0}", responseStr);

                                if (String.IsNullOrEmpty(responseStr))
                                {
                                    AzureLogger.Error(context, "Empty response received from Instance metadata service", responseStr);
                                    return null;
                                }

                                JObject responseJsonObject = JObject.Parse(responseStr);
                                // The parsed JSON goes to BuildLocalVMInfoFromJson, which creates
                                // and fills vmInfo.
                                BuildLocalVMInfoFromJson(responseJsonObject, out vmInfo, nBasicPropFlags, nExPropFlags);
                            }
                        }
                    }
                    return vmInfo;
                }
                catch (WebException e)
                {
                    // Timeouts and non-success HTTP statuses arrive as WebException and give null
                    // without setting m_lastErrorString.
                    AzureLogger.Error(context, "WebException - [{0}] ", e.Message.ToString());
                    return null;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(context, "Exception - {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fills vmInfo from the compute section of a metadata response: vmId, size, resource id,
        /// location, name and resource group. Each field is read with ToString, so a missing
        /// compute section or field throws and the method returns false with m_lastErrorString set.
        /// </summary>
        public bool BuildLocalVMInfoFromJson(JObject vmInfoJson, out SVMInfoLib vmInfo, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            vmInfo = new SVMInfoLib();
            string context = "BuildLocalVMInfoFromJson";
            try
            {
                // Basic VM Properties
                var computeInfo = vmInfoJson.SelectToken("compute");  // Compute basic properties

                vmInfo.strID = (computeInfo.SelectToken("vmId")).ToString();
                vmInfo.strSize = (computeInfo.SelectToken("vmSize")).ToString();
                vmInfo.strResourceId = (computeInfo.SelectToken("resourceId")).ToString();
                vmInfo.strLocation = (computeInfo.SelectToken("location")).ToString();
                vmInfo.strName = (computeInfo.SelectToken("name")).ToString();
                vmInfo.strHostedService = (computeInfo.SelectToken("resourceGroupName")).ToString();
                vmInfo.bManagedVM = (vmInfoJson.SelectToken("properties.storageProfile.osDisk.managedDisk.id") != null) ? true : false;

                AzureLogger.Debug(context, "Local VM Name [{0}] VMGuid [{1}] VMSize [{2}]", vmInfo.strName, vmInfo.strID, vmInfo.strSize);
                return true;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("BuildLocalVMInfoFromJson Exception - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns whether the marketplace agreement for the image's publisher, offer and SKU, used
        /// as the plan name, has been accepted. It copies the raw response into apiResponse when
        /// the response carries properties.accepted. False means not accepted, no flag in the body,
        /// or a failure. m_lastErrorString is set only for missing image fields, a failed call or
        /// an exception.
        /// </summary>
        private bool GetSkuLegalTermsStatusForImage(ImageReference imageReference, ref string apiResponse)
        {
            try
            {
                // All three of publisher, offer and SKU are needed to build the agreement URL.
                if (string.IsNullOrEmpty(imageReference.Publisher) || string.IsNullOrEmpty(imageReference.Offer)
                    || string.IsNullOrEmpty(imageReference.Sku))
                {
                    string errMsg = "Failed to get offer details. Image reference does not have publisher and offer details";
                    AzureLogger.error(errMsg);
                    m_lastErrorString = errMsg;
                    return false;
                }

                string strAzureBaseURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                    m_connection.GetEndPointRegion(),
                                                                    EAzureDeploymentModel.ARM);

                //https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.MarketplaceOrdering/
                //offertypes/{publisherId.offerId.planName}/publishers/{publisher}/offers/{offer}/plans/{plan}/agreements
                string strRequestURL = string.Format("{0}subscriptions/{1}/providers/Microsoft.MarketplaceOrdering/" +
                                                     "offertypes/virtualmachine/publishers/{2}/offers/{3}/plans/{4}/agreements/current?api-version={5}",
                                                        strAzureBaseURL,
                                                        m_connection.GetSubscriptionId(),
                                                        imageReference.Publisher,
                                                        imageReference.Offer,
                                                        imageReference.Sku,
                                                        REST_API_VERSION_2015);

                bool bInvokeAPI = false;
                RESTResponseInfo ResponseInfo = null;

                // Unlike the other calls here, this one goes through AzureSDKRESTHelper, built
                // from the connection and the logger.
                AzureSDKRESTHelper requestHelper = new AzureSDKRESTHelper(
                    m_connection,
                    AzureLogger
                );

                RESTRequestInfo requestInfo = new RESTRequestInfo()
                {
                    Uri = strRequestURL,
                    Method = "GET",
                    NeedsAuth = true
                };

                bInvokeAPI = requestHelper.InvokeRESTAPI(requestInfo, out ResponseInfo);

                bool bAccceptedTerms = false;
                string strLegalTermsApiResponse = "";

                // A failed call is logged at debug level, not as an error.
                if (!bInvokeAPI)
                {
                    string errMsg = string.Format("Failed to get legal terms for image sku[{0}]", imageReference.Sku);
                    AzureLogger.debug(errMsg);
                    m_lastErrorString = errMsg;
                    return false;

                }

                if (bInvokeAPI && ResponseInfo != null)
                {
                    strLegalTermsApiResponse = ResponseInfo.ContentString;

                    if (!string.IsNullOrEmpty(strLegalTermsApiResponse))
                    {
                        JObject jsonContent = JObject.Parse(strLegalTermsApiResponse);
                        if (jsonContent != null && jsonContent["properties"] != null && jsonContent["properties"]["accepted"] != null)
                        {
                            // apiResponse is set only together with a parsed accepted flag;
                            // otherwise the caller's value is left untouched.
                            bAccceptedTerms = (bool)(jsonContent.SelectToken("properties.accepted"));
                            apiResponse = strLegalTermsApiResponse;
                        }
                    }
                }
                return bAccceptedTerms;
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("GetSkuLegalTermsStatusForImage Exception - {0}", e.ToString());
                return false;
            }
        }
    }
}
