/*
 * Adjusts a VM's network interfaces from restore configuration, cleans up after a failed restore,
 * and answers inventory browse requests for images, regions, storage accounts and tags. The Browse
 * methods read the requested depth from the parent node and its chain of first children: an unset
 * level returns that level's choices, and a fully set chain returns leaf items. Listing helpers
 * catch their own exceptions, store the message in m_lastErrorString and return the list they
 * built, so callers get an empty list rather than an exception. Raw REST calls go through
 * InvokeRESTAPI or InvokeRESTAPI_V2, which attach a bearer token from m_connection and hand back
 * the response body as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CVVSWrapperLibManaged;
using AzureSDKWrapper.AzureCommon;

using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        /// <summary>
        /// Merges the NIC settings from parser.GetNetworkConfiguration into vm.networkCards, in one
        /// of two modes chosen by whether the VM already has NICs. Example: with 3 NICs on the VM
        /// and 2 configured entries, NICs 0 and 1 take the configured values and NIC 2 keeps its
        /// own. With no NICs on the VM, every configured entry in the VM's region is appended.
        /// </summary>
        private void AdjustNetworkInterfaceConfiguration(ref SVMInfoLib vm,
            ref CAzureConfigurationParser parser)
        {
            // Adjust network interfaces
            var configuredInterfaces =
                parser.GetNetworkConfiguration();

            // For backwards compatibility
            if (configuredInterfaces == null)
                return;

            // For restore we just add all adapters from the json file
            // to the vm.
            // The hope is that some other code validated that configuration
            // against if we're actually able to restore to the desired
            // resource group.
            if (vm.networkCards.Count == 0)
            {
                // Restore path: NICs are copied from the configuration as they are, and only those
                // whose location matches vm.strLocation, ignoring case, are kept.
                foreach (SNetworkCardInfoLib nic in configuredInterfaces)
                {
                    // Needs to be in the same region to proceed
                    if (string.Compare(nic.location, vm.strLocation,
                        true) != 0)
                        continue;

                    vm.networkCards.Add(nic);
                }
            }
            // For recovery operations we just tweak the parameters based
            // on the results of the configuration parser
            else
            {
                // Configuration exists, tweak the values
                int i = 0;
                // Recovery path: NICs are paired with configuration entries by position, so the
                // i-th NIC always takes the i-th entry and the order of both lists matters.
                foreach (SNetworkCardInfoLib nic in vm.networkCards)
                {
                    // NICs past the end of the configuration list are left unchanged, and surplus
                    // configuration entries are ignored.
                    if (configuredInterfaces.Count > i)
                    {
                        // Update all values based on the select network configuration
                        nic.privateIPAllocType = configuredInterfaces[i].privateIPAllocType;
                        nic.privateIPAddress = configuredInterfaces[i].privateIPAddress;
                        nic.securityGroup = configuredInterfaces[i].securityGroup;
                        nic.publicIPAddressId = configuredInterfaces[i].publicIPAddressId;
                        nic.publicIpAllocationType = configuredInterfaces[i].publicIpAllocationType;
                        nic.publicIPaddress = configuredInterfaces[i].publicIPaddress;
                        nic.fqdn = configuredInterfaces[i].fqdn;
                        nic.domainNameLabel = configuredInterfaces[i].domainNameLabel;
                        // The NIC id is replaced as well, not only its addressing and security
                        // settings.
                        nic.id = configuredInterfaces[i].id;

                        // Only update subnet if it wasn't set by the user
                        if (string.IsNullOrEmpty(nic.subnet))
                        {
                            // An empty string counts as unset here, the same as null.
                            nic.subnet = configuredInterfaces[i].subnet;
                        }
                    }
                    // The index advances for every NIC, including those without a matching entry,
                    // which keeps the positional pairing aligned.
                    ++i;
                }
            }
        }

        /// <summary>
        /// Returns false only when cleanup throws, with the exception text kept in
        /// m_lastErrorString. Staging blobs are cleaned up when either the source VM is managed or
        /// the restore targets a managed VM. Otherwise it does nothing and returns true.
        /// </summary>
        public bool CleanupRestoreVM(ref SVMInfoLib vm, List<SDiskInfoLib> diskList, bool bRestoreAsManagedVM)
        {
            try
            {
                AzureLogger.debug("CleanupRestoreVM() - Performing cleanup of Restored VM [{0}] on failure...", vm.strName);
                // For Unmanaged VM, cleanup will be performed inline in RestoreVM
                if (vm.bManagedVM | bRestoreAsManagedVM)
                {
                    bool bIsRestore = true;
                    CleanupStagingBlobs(ref vm, diskList, bIsRestore);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CleanupRestoreVM Exception - {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Answers one level of the image tree Region -&gt; Template Type -&gt; Publisher -&gt;
        /// Offer per call, chosen by how many levels the parent chain supplies. Example: the chain
        /// regionA -&gt; Public -&gt; pubA yields the offers of pubA in regionA. The chain regionA
        /// -&gt; Private yields the subscription's custom images in regionA. A null parent yields
        /// all regions.
        /// </summary>
        public List<SInventoryInfoLib> BrowseImages(SInventoryInfoLib parent)
        {
            string strRegion = "";
            string strTemplateType = "";
            string strPublisher = "";
            string strOffer = "";

            List<SInventoryInfoLib> imgList = new List<SInventoryInfoLib>();

            // Parse Parent Inventory Path like Region -> Template Type -> Publisher -> Offer
            parseInventoryToImageParams(parent, ref strRegion, ref strTemplateType, 
                ref strPublisher, ref strOffer);

            AzureLogger.debug("Location [{0}], Template Type [{1}], publisher [{2}], Offer [{3}]",
                strRegion, strTemplateType, strPublisher, strOffer);

            // Region items use the location string for both name and Id, and the image parser
            // reads the root's name back as the region on the next call.
            if (string.IsNullOrEmpty(strRegion))
            {
                // return all Azure Regions : level-1 in Inventory(Region -> Template Type -> Publisher -> Offer)
                List<string> locations = m_resourceManagement.GetAvailableLocations();

                foreach (string location in locations)
                {
                    imgList.Add(new SInventoryInfoLib{ name = location, Id = location });
                }
            }
            else if (string.IsNullOrEmpty(strTemplateType))
            {
                // return Template Types : level-2 in Inventory(Region -> Template Type -> Publisher -> Offer)
                imgList.Add(new SInventoryInfoLib { name = "Public", Id = "Public" });
                imgList.Add(new SInventoryInfoLib { name = "Private", Id = "Private" });
            }
            else
            {
                // The comparison is exact and case-sensitive, so any template type other than
                // "Public", including a lowercase "public", falls into the private-image branch.
                if (strTemplateType == "Public")
                {
                    // Public images need the publisher and offer levels before leaf images are
                    // returned; the private branch ignores both.
                    if (string.IsNullOrEmpty(strPublisher))
                    {
                        // return Image Publishers : level-3 in Inventory(Region -> Template Type -> Publisher -> Offer)
                        return GetImagePublishers(strRegion);
                    }
                    else if (string.IsNullOrEmpty(strOffer))
                    {
                        // return Image Offers : level-4 in Inventory(Region -> Template Type -> Publisher -> Offer)
                        return GetImageOffers(strRegion, strPublisher);
                    }
                    else
                    {
                        // return Public Images : level-5 in Inventory(Region -> Template Type -> Publisher -> Offer)
                        return GetPublicImages(strRegion, strPublisher, strOffer);
                    }
                }
                else
                {
                    // return Private Images : level-3 in Inventory(Region -> Template Type -> Publisher -> Offer)
                    return GetPrivateImages(strRegion);
                }
            }

            // Reached only for the region and template-type levels; deeper levels return directly
            // from their helpers.
            return imgList;
        }

        /// <summary>
        /// Walks the chain root -&gt; first child -&gt; first child, assigning the root name to
        /// location and each following node's name to template type, publisher and offer in turn.
        /// It stops at the first missing child and leaves the remaining outputs as the caller set
        /// them (empty strings in BrowseImages), which is how BrowseImages learns the requested
        /// depth. Only the first child at each level is read; siblings are ignored.
        /// </summary>
        private void parseInventoryToImageParams(SInventoryInfoLib parent, ref string location,
            ref string templateType, ref string publisher, ref string offer)
        {
            if (parent == null)
                return;

            SInventoryInfoLib currParent = parent;
            AzureLogger.debugLow("Parent path for Images inventory [{0}]", parent.name);

            // Check for Location, Type, Publisher, Offer

            // Get Location from inventory
            location = parent.name;
            currParent = GetNextChildInput(currParent);
            if (currParent == null)
                return;

            // Get Type from inventory
            templateType = currParent.name;
            currParent = GetNextChildInput(currParent);
            if (currParent == null)
                return;

            // Get Publisher from inventory
            publisher = currParent.name;
            currParent = GetNextChildInput(currParent);
            if (currParent == null)
                return;

            // Get Offer from inventory
            offer = currParent.name;
        }

        /// <summary>
        /// Returns the first child of a node, or null when the node is null or has no children;
        /// every parse helper here uses it to step one level down the request chain.
        /// </summary>
        private SInventoryInfoLib GetNextChildInput(SInventoryInfoLib parent)
        {
            if (parent == null || parent.children == null || parent.children.Count == 0)
                return null;

            // go to first child
            return parent.children[0];
        }

        /// <summary>
        /// Lists the VM image publishers offered in a location through the compute client. On
        /// failure the error is logged and stored, and an empty list is returned.
        /// </summary>
        private List<SInventoryInfoLib> GetImagePublishers(string location)
        {
            List<SInventoryInfoLib> imgList = new List<SInventoryInfoLib>();

            try
            {
                var plist = GetComputeClient().VirtualMachineImages.ListPublishers(location);

                if (plist != null)
                {
                    foreach (VirtualMachineImageResource publisher in plist)
                    {
                        // The publisher's name becomes the inventory name, which the next browse
                        // level reads back as the publisher.
                        imgList.Add(new SInventoryInfoLib { Id = publisher.Id, name = publisher.Name });
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return imgList;
        }

        /// <summary>
        /// Lists the offers of one publisher in a location, with the same error handling as
        /// GetImagePublishers; the offer name is what the next level passes back as the offer.
        /// </summary>
        private List<SInventoryInfoLib> GetImageOffers(string location, string publisher)
        {
            List<SInventoryInfoLib> imgList = new List<SInventoryInfoLib>();

            try
            {
                var plist = GetComputeClient().VirtualMachineImages.ListOffers(location, publisher);

                if (plist != null)
                {
                    foreach (VirtualMachineImageResource publisher_id in plist)
                    {
                        imgList.Add(new SInventoryInfoLib { Id = publisher_id.Id, name = publisher_id.Name });
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return imgList;
        }

        /// <summary>
        /// Builds leaf image entries by listing the offer's SKUs, then the versions of each SKU,
        /// then fetching each version for its OS type. That costs 1 + S + S x V service calls; for
        /// example 3 SKUs with 4 versions each need 1 + 3 + 12 = 16 calls. Any exception stops the
        /// whole enumeration and returns the entries gathered so far.
        /// </summary>
        private List<SInventoryInfoLib> GetPublicImages(string location, string publisher, string offer)
        {
            List<SInventoryInfoLib> imgList = new List<SInventoryInfoLib>();
            try
            {
                var skuList = GetComputeClient().VirtualMachineImages.ListSkus(location, publisher, offer);

                if (skuList != null)
                {
                    foreach (VirtualMachineImageResource sku in skuList)
                    {
                        var vList = GetComputeClient().VirtualMachineImages.List(location, publisher,
                                                offer, sku.Name, null);

                        if (vList != null)
                        {
                            foreach (VirtualMachineImageResource version in vList)
                            {
                                var vImg = GetComputeClient().VirtualMachineImages.Get(location, publisher,
                                offer, sku.Name, version.Name);

                                if (vImg != null)
                                {
                                    SInventoryInfoLib sInventory = new SInventoryInfoLib();
                                    // The OS type stays an empty string when the image has no OS
                                    // disk description.
                                    string strOsType = "";
                                    if (vImg.OsDiskImage != null)
                                    {
                                        strOsType = vImg.OsDiskImage.OperatingSystem.ToString();

                                    }
                                    // The Id packs publisher:offer:sku:version:osType, for example
                                    // pubA:offerB:skuC:1.0.0:Linux, or pubA:offerB:skuC:1.0.0:
                                    // with a trailing colon when the OS type is unknown. The
                                    // display name joins the same parts with spaces and leaves out
                                    // the OS type.
                                    sInventory.Id = string.Format("{0}:{1}:{2}:{3}:{4}", 
                                        publisher, offer, sku.Name, version.Name, strOsType);
                                    sInventory.name = string.Format("{0} {1} {2} {3}",
                                        publisher, offer, sku.Name, version.Name);
                                    // Leaf images are typed VM, the same type GetPrivateImages
                                    // gives its entries.
                                    sInventory.type = EInventoryTypeLib.VM;
                                    imgList.Add(sInventory);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }

            return imgList;
        }

        /// <summary>
        /// Collects the custom images of the whole subscription and keeps only those in the
        /// requested location, comparing in lower case. Images.List returns pages, and the loop
        /// follows NextPageLink until it is empty, so every page is scanned. Any exception ends the
        /// scan and returns the images gathered so far.
        /// </summary>
        private List<SInventoryInfoLib> GetPrivateImages(string location)
        {
            AzureLogger.debug("Fetching private images for location [{0}]", location);

            List<SInventoryInfoLib> imgList = new List<SInventoryInfoLib>();
            
            try
            {
                var pImgList = GetComputeClient().Images.List();

                while (pImgList != null)
                {
                    foreach (Microsoft.Azure.Management.Compute.Models.Image img in pImgList)
                    {
                        if (img.Location.ToLower() == location.ToLower())
                        {
                            AzureLogger.debugLow("Adding Image [{0}]", img.Name);
                            imgList.Add(new SInventoryInfoLib { Id = img.Id, name = img.Name, 
                                type = EInventoryTypeLib.VM });
                        }
                    }
                    // An empty NextPageLink marks the last page and sets pImgList to null, which
                    // ends the while loop.
                    pImgList = string.IsNullOrEmpty(pImgList.NextPageLink) ? null :
                        GetComputeClient().Images.ListNext(pImgList.NextPageLink);
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("GetPrivateImages Exception - {0}", ex.ToString());
            }

            return imgList;
        }

        /// <summary>
        /// Two-level browse. With no location in the parent chain it returns all subscription
        /// locations as Datacenter items; with a location it returns the VMs in that location.
        /// </summary>
        public List<SInventoryInfoLib> BrowseRegions(SInventoryInfoLib parent)
        {
            string strLocation = "";

            // Parse Parent Inventory Path to get Requested Location
            _ParseInventoryToRegionParams(parent, ref strLocation);

            AzureLogger.debugLow("Location : [{0}]", strLocation);

            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();
            if (string.IsNullOrEmpty(strLocation))
            {
                // Level-1 Inventory, Need to get the List of Locations

                Dictionary<string, string> locationsMap = new Dictionary<string, string>();
                // The bool result is ignored: on REST failure the map stays empty and an empty
                // list is returned.
                _GetAllLocations(ref locationsMap);

                // Return the list of locations : This is level-1
                foreach (KeyValuePair<string, string> location in locationsMap)
                {
                    // Id carries the location name (the map key) and name carries the display
                    // name; _ParseInventoryToRegionParams reads the Id back, so the display text
                    // never drives a lookup.
                    invList.Add(new SInventoryInfoLib { name = location.Value, Id = location.Key, type = EInventoryTypeLib.Datacenter });
                }
            }
            else
            {
                // Call your required function which will give you Level-2 Inventory List for the Supplied Paramters.
                return _GetVMInventoryListForLocation(strLocation);
            }

            return invList;
        }

        /// <summary>
        /// Unlike the image parser, the root node's own name is not used: the location comes from
        /// the Id of the root's first child, so a request for VMs has the shape root -&gt; location
        /// item.
        /// </summary>
        private void _ParseInventoryToRegionParams(SInventoryInfoLib parent, ref string strLocation)
        {
            if (parent == null)
                return;

            SInventoryInfoLib currParent = parent;

            AzureLogger.debugLow("Parent Path for Region Inventory : [{0}]", parent.name);

            currParent = GetNextChildInput(currParent);
            if (currParent == null)
                return;

            AzureLogger.debugLow("Location, ID : [{0}], Name : [{1}]", currParent.Id, currParent.name);
            strLocation = currParent.Id;
        }

        /// <summary>
        /// Fills locationsMap with location name -&gt; display name from the subscription's
        /// locations REST resource. Returns false when the call or the parsing fails. An empty
        /// response body still returns true with the map unchanged, and a repeated name overwrites
        /// the earlier display name.
        /// </summary>
        private bool _GetAllLocations(ref Dictionary<string, string> locationsMap)
        {
            try
            {
                // Sample URL : /subscriptions/subscriptionid/locations?api-version=2016-06-01                
                string strRelativeURL = @"locations";
                string strOutput = "";
                if (!InvokeRESTAPI(strRelativeURL, "2016-06-01", ref strOutput))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(strOutput))
                {
                    // The locations are read from a "value" array whose objects carry "name" and
                    // "displayName"; a body without "value" adds nothing.
                    JObject outputList = JObject.Parse(strOutput);
                    if (outputList != null && outputList["value"] != null)
                    {
                        foreach (JToken jobj in outputList["value"])
                        {
                            string strLocationName = (string)jobj["name"];
                            string strLocationDisplayName = (string)jobj["displayName"];
                            locationsMap[strLocationName] = strLocationDisplayName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Issues a GET against the ARM management endpoint for a path relative to the current
        /// subscription and returns the body in strOutput. The URL is endpoint + "subscriptions/" +
        /// subscription id + "/" + relative path + "?api-version=" + version, so the endpoint
        /// string must already end with a slash. Any exception, including the WebException raised
        /// for an error HTTP status, is logged with the URL and turns into false; m_lastErrorString
        /// is not set here.
        /// </summary>
        private bool InvokeRESTAPI(string strRelativeURL, string strRESTAPIVersion, ref string strOutput, bool bLogOutput = true)
        {
            string RESTAPI_URL = "";
            try
            {
                string strEndPointURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM); // Get ARM Endpoint

                // Construct REST API URL
                RESTAPI_URL = string.Format("{0}subscriptions/{1}/{2}?api-version={3}", strEndPointURL,
                    m_connection.GetSubscriptionId(), strRelativeURL, strRESTAPIVersion);

                AzureLogger.debugLow("REST API URL : [{0}]", RESTAPI_URL);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RESTAPI_URL);
                request.ContentType = "application/json";
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());

                // Invoke the REST API
                using (HttpWebResponse webresponse = (HttpWebResponse)request.GetResponse())
                {
                    // Parse the response
                    var encoding = string.IsNullOrEmpty(webresponse.CharacterSet) ? Encoding.UTF8 :
                        Encoding.GetEncoding(webresponse.CharacterSet);
                    // The response charset picks the decoder, falling back to UTF-8 when the
                    // server names none.
                    using (var reader = new System.IO.StreamReader(webresponse.GetResponseStream(), encoding))
                    {
                        strOutput = reader.ReadToEnd();
                    }
                }

                // With bLogOutput false the body is not logged; the call otherwise behaves the
                // same.
                if (bLogOutput)
                {
                    AzureLogger.debugLow("ContentString [{0}]", strOutput);
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("InvokeRESTAPI Exception- {0}, URL [{1}]", ex.ToString(), RESTAPI_URL);
                return false;
            }

            return true;
        }

        /// <summary>
        /// General REST helper. It takes a full URL, a method, an optional body and extra headers,
        /// and returns the body, the status code and optionally the Azure-AsyncOperation header
        /// through ref parameters. Only HTTP 429 is retried, up to maxAttempts tries in total with
        /// retryWaitInSeconds between them; any other failure returns false at once. With the
        /// defaults (maxAttempts 1) a 429 returns false after one try, with the error body in
        /// strOutput and 429 in responseStatusCode.
        /// </summary>
        public bool InvokeRESTAPI_V2(string strURL, 
            string strRequestMethod, 
            string strBody,
            Dictionary<string, string> dictAdditionalHeaders, 
            ref string strOutput, ref string strAsyncOperationHeader,
            ref HttpStatusCode responseStatusCode,
            bool bLogOutput = true,
            bool bAsyncOperation = false,
            bool bNeedsAuth = true,
            int maxAttempts = 1,
            int retryWaitInSeconds = 10)
        {
            int attempt = 1;
            bool bDone = false;

            do
            {
                try
                {
                    // The pause comes before each retry, never after the last failure. Example:
                    // maxAttempts 3 with a 10-second wait gives tries at about 0, 10 and 20
                    // seconds, plus the time of the calls.
                    if (attempt > 1)
                    {
                        AzureLogger.Debug("InvokeRESTAPI_V2", "Sleeping {0} seconds before attempt {1}", retryWaitInSeconds, attempt);
                        Thread.Sleep(retryWaitInSeconds * 1000);
                    }
                    string RESTAPI_URL = strURL;

                    AzureLogger.debugLow("InvokeRESTAPI_V2 REST API URL : [{0}]", RESTAPI_URL);

                    if (string.IsNullOrEmpty(strRequestMethod))
                    {
                        // An empty method defaults to GET; the parameter itself is overwritten, so
                        // later attempts reuse the same value.
                        strRequestMethod = "GET";
                    }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RESTAPI_URL);
                    request.ContentType = "application/json";
                    request.Method = strRequestMethod;
                    if (bNeedsAuth)
                    {
                        // The token is read on every attempt, so a retry sends whatever token
                        // m_connection holds at that moment.
                        request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + m_connection.GetToken());
                    }

                    if (dictAdditionalHeaders != null)
                    {
                        foreach (string strhdr in dictAdditionalHeaders.Keys)
                        {
                            // Header names are added as given; an exception from Headers.Add, such
                            // as for a restricted header, lands in the general catch and ends the
                            // call with false.
                            request.Headers.Add(strhdr, dictAdditionalHeaders[strhdr]);
                        }
                    }

                    // The body must be written to the request stream before GetResponse sends the
                    // request; disposing the writer closes the stream.
                    if (!string.IsNullOrEmpty(strBody))
                    {
                        AzureLogger.debugLow("Request Body [{0}]", strBody);
                        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            streamWriter.Write(strBody);
                        }
                    }

                    // Invoke the REST API
                    HttpWebResponse webresponse = (HttpWebResponse)request.GetResponse();
                    if(webresponse == null)
                    {
                        AzureLogger.error("Failed to get response for URL [{0}] within the expected time.", RESTAPI_URL);
                        LogDict(dictAdditionalHeaders, AzureLoggerLevel.LOG_NORMAL);
                        return false;
                    }

                    // Parse the response
                    string content_type = webresponse.CharacterSet;
                    // CharacterSet names the charset of the body; when it is absent the body is
                    // decoded as UTF-8.
                    if (string.IsNullOrEmpty(content_type))
                    {
                        AzureLogger.debug("No character set specified in HTTP response.  Assuming UTF-8");
                        content_type = "utf-8";
                    }
                    var encoding = Encoding.GetEncoding(content_type);
                    // For long-running operations the Azure-AsyncOperation header is captured so
                    // the caller can poll it, and all response headers are logged; the header
                    // value is null when the response lacks it.
                    if (bAsyncOperation)
                    {
                        // set the stuff that I need to do polling
                        LogResponseHeaders(webresponse.Headers);
                        strAsyncOperationHeader = webresponse.Headers["Azure-AsyncOperation"];
                    }

                    using (var reader = new System.IO.StreamReader(webresponse.GetResponseStream(), encoding))
                    {
                        strOutput = reader.ReadToEnd();
                    }

                    if (bLogOutput)
                    {
                        AzureLogger.debugLow("Server Response Status [{0}-{1}]", (int)webresponse.StatusCode, webresponse.StatusCode);
                        // Headers are logged here only for non-async calls, because the async
                        // branch above has already logged them.
                        if (webresponse.Headers != null && webresponse.Headers.Count > 0 && !bAsyncOperation)
                        {
                            AzureLogger.debugLow("Response Headers:");
                            LogResponseHeaders(webresponse.Headers);
                        }
                        AzureLogger.debugLow("JSON Response [{0}]", strOutput);
                    }

                    // log remaining reads
                    if (webresponse?.Headers != null)
                    {
                        bool bAzureLogRemainingSubscriptionReads = false;
                        // Logging of remaining subscription reads is switched by a registry value
                        // that is read on every successful response.
                        new TalleVik().getRegistryValue(AZURE_LOG_REMAINING_SUBSCRIPTION_READS, ref bAzureLogRemainingSubscriptionReads);
                        if (bAzureLogRemainingSubscriptionReads)
                        {
                            try
                            {
                                AzureLogger.debug("Remaining API reads in subscription [{0}] is [{1}]",
                                    m_connection.GetSubscriptionId(),
                                    webresponse.Headers.Get("x-ms-ratelimit-remaining-subscription-reads"));
                            }
                            catch (Exception)
                            {
                                // do nothing. we're just logging. This can occur if we arent placing
                                // the correct headers in the request.
                            }
                        }
                    }
                    // The status is set here only on success; bDone makes the loop stop after this
                    // attempt.
                    responseStatusCode = webresponse.StatusCode;
                    bDone = true;
                }
                catch (WebException webEx)
                {
                    // An HTTP error status raises a WebException with the server's response
                    // attached. Without a response, as on a connection failure, there is nothing
                    // to inspect and the call fails at once.
                    HttpWebResponse wResponse = (HttpWebResponse)webEx.Response;
                    if (wResponse == null)
                    {
                        AzureLogger.error("InvokeRESTAPI_V2 Failed {0}", webEx.Message.ToString());
                        return false;
                    }
                    // The status and error body are handed back even on failure, so the caller can
                    // read the service's error message.
                    responseStatusCode = wResponse.StatusCode;
                    using (Stream data = webEx.Response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        strOutput = reader.ReadToEnd();
                        AzureLogger.error("InvokeRESTAPI_V2 Exception- [{0}], URL [{1}]", webEx.ToString(), strURL);
                        AzureLogger.error("Error Message [{0}]", strOutput);
                        // 429 : Too Many Requests
                        if (responseStatusCode == (HttpStatusCode)429)
                        {
                            // A 429 leaves bDone false so the loop retries while attempts remain;
                            // every other status returns false right away.
                            AzureLogger.error("Attempt {0} of {1}", attempt, maxAttempts);
                            bDone = false;
                        }
                        else
                        {
                            return false;

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions, such as an unknown charset name passed to
                    // Encoding.GetEncoding, are never retried.
                    AzureLogger.error("InvokeRESTAPI_V2 Exception- [{0}], URL [{1}]", ex.ToString(), strURL);
                    return false;
                }
                if (bDone)
                {
                    break;
                }
            } while (++attempt <= maxAttempts);

            // True only if some attempt completed; running out of attempts on 429 returns false.
            return bDone;
        }

        /// <summary>
        /// Logs each key and value at the level the caller chooses; a null dictionary logs nothing.
        /// </summary>
        private static void LogDict(Dictionary<string, string> dict, AzureLoggerLevel debugLevel)
        {
            if (dict != null)
            {
                foreach (string strhdr in dict.Keys)
                {
                    AzureLoggerSingleton.Instance.debugLvl(debugLevel, "[{0}] : [{1}]", strhdr, dict[strhdr]);
                }
            }
        }

        /// <summary>
        /// Logs every response header name and value at the low debug level.
        /// </summary>
        private static void LogResponseHeaders(WebHeaderCollection headers)
        {
            if (headers != null)
            {
                foreach (string strhdr in headers.AllKeys)
                {
                    AzureLoggerSingleton.Instance.debugLow("[{0}] : [{1}]", strhdr, headers.Get(strhdr));
                }
            }
        }

        /// <summary>
        /// Returns the VMs of one location as inventory items, requesting only the basic ID
        /// property for each VM. Exceptions are logged and stored, and give an empty list.
        /// </summary>
        private List<SInventoryInfoLib> _GetVMInventoryListForLocation(string strLocation)
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();
            try
            {
                List<SVMInfoLib> vmInfoList = GetVMInfoListForRegion(
                    strLocation,
                    (ulong)(EBasicVirtualMachineProperties.PROP_BASIC_CSVMINFOLIB_ID),
                    0);
                if (vmInfoList != null)
                {
                    foreach (SVMInfoLib oneVM in vmInfoList)
                    {
                        SInventoryInfoLib sVMInventory = _GetVMInventoryInfoFromVMInfo(oneVM);
                        invList.Add(sVMInventory);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForLocation - {0}", ex.ToString());
            }
            return invList;
        }

        /// <summary>
        /// Lists the resource groups whose location matches strLocation, ignoring case, with the
        /// group name as both Id and name. It fetches every group in the subscription and filters
        /// locally.
        /// </summary>
        private List<SInventoryInfoLib> _GetResourceGroupInventoryListForLocation(string strLocation)
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();
            try
            {
                List<SHostInfoLib> hostInfoList = GetHostInfoList(
                    (ulong)(EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_ID),
                    0);

                if (hostInfoList != null)
                {
                    foreach (SHostInfoLib oneHost in hostInfoList)
                    {
                        if (string.Compare(oneHost.strLocation, strLocation, true) == 0)
                        {
                            invList.Add(new SInventoryInfoLib{ Id = oneHost.strName, name = oneHost.strName, type = EInventoryTypeLib.Host });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }
            return invList;
        }

        /// <summary>
        /// Returns the VMs of one resource group: the VMLIST flag makes GetHostInfoForHost fill
        /// vmInfoList, which this loop converts into inventory items.
        /// </summary>
        private List<SInventoryInfoLib> _GetVMInventoryListForResourceGroup(string strLocation, string strResourceGroup)
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();
            try
            {
                // Only the ID property and the VM list for the specific Resource Group
                ulong nBasicPropFlags = (ulong)(EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_ID | EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_VMLIST);

                SHostInfoLib hostInfo = GetHostInfoForHost(strResourceGroup, nBasicPropFlags, 0 /*nExPropFlags*/);
                if (hostInfo != null)
                {
                    foreach (SVMInfoLib oneVM in hostInfo.vmInfoList)
                    {
                        SInventoryInfoLib sVMInventory = _GetVMInventoryInfoFromVMInfo(oneVM);
                        invList.Add(sVMInventory);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception - {0}", ex.ToString());
            }
            return invList;
        }

        /// <summary>
        /// Pages through ListByLocation and ListByLocationNext to get every VM in a location, then
        /// converts each into SVMInfoLib with FillVMInfo and the requested property flags. The page
        /// fetch is tried up to 5 times with a 30-second sleep after each failure, so giving up
        /// takes at least 5 x 30 = 150 seconds. A failure part-way through paging discards the
        /// pages already read, because VMlist is rebuilt on each attempt. If every attempt fails,
        /// an empty list is returned and the last error is in m_lastErrorString.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForRegion(string strLocation, ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> vmInfoList = new List<SVMInfoLib>();

            // Setting specific retry loop here. these MSFT APIs are returning a ton of errors.
            //
            int maxAttempts = 5;
            int Attempt = 0;
            try
            {
                while (Attempt < maxAttempts)
                {
                    Attempt++;

                    List<VirtualMachine> VMlist = new List<VirtualMachine>();
                    try
                    {
                        bool isFirstTime = true;
                        String nextPageLink = "";
                        // isFirstTime forces the first ListByLocation call; after that the loop
                        // runs while the service supplies a NextPageLink.
                        while (isFirstTime || !String.IsNullOrEmpty(nextPageLink))
                        {
                            Microsoft.Rest.Azure.IPage<VirtualMachine> values = null;
                            if (String.IsNullOrEmpty(nextPageLink))
                            {
                                values = VirtualMachinesOperationsExtensions.ListByLocation(GetComputeClient().VirtualMachines, strLocation);
                            }
                            else
                            {
                                values = VirtualMachinesOperationsExtensions.ListByLocationNext(GetComputeClient().VirtualMachines, nextPageLink);
                            }
                            VMlist.AddRange(values.ToList<VirtualMachine>());
                            nextPageLink = values.NextPageLink;
                            isFirstTime = false;
                        }
                    }
                    catch (Exception vmListEx)
                    {
                        AzureLogger.error("GetVMInfoListForRegion: Error fetching the list of VMs by location. Retrying after 30 seconds.. Exception - [{0}]", vmListEx.Message);
                        m_lastErrorString = vmListEx.Message;
                        Thread.Sleep(30000);
                        continue;
                    }

                    if (VMlist == null)
                    {
                        break;
                    }

                    foreach (VirtualMachine oneVM in VMlist)
                    {
                        SVMInfoLib vm = new SVMInfoLib();

                        // The resource group is taken from the VM's resource Id and passed to
                        // FillVMInfo.
                        SResourceInfoLib resource = AzureResourceManagement.parseResourceID(oneVM.Id);
                        FillVMInfo(ref vm, oneVM, resource.resourceGroup,
                            nBasicPropFlags,
                            nExPropFlags);
                        AzureLogger.debugLow("Discovered VM [{0}] in Resource Group [{1}]", oneVM.Name, resource.resourceGroup);
                        vmInfoList.Add(vm);
                    }
                    // Both paths break out: an empty result and a filled one end the retry loop
                    // alike, so retries happen only when fetching throws.
                    if (vmInfoList.Count <= 0)
                    {
                        break;
                    }
                    AzureLogger.debug("Adding [{0}] VMs in Location [{1}]", vmInfoList.Count, strLocation);
                    break;
                }
                // The same error is logged whether the region has no VMs or every attempt failed.
                if (vmInfoList.Count == 0)
                {
                    AzureLogger.error("GetVMInfoListForRegion: Unable to fetch VMs or no VMs found under subscription..");
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception GetVMInfoListForRegion - {0}", ex.ToString());
            }

            return vmInfoList;
        }

        /// <summary>
        /// Two-level browse. With no storage account in the parent chain it lists storage accounts;
        /// with a named account it lists the VMs whose strStorageAccount matches it, ignoring case.
        /// </summary>
        public List<SInventoryInfoLib> BrowseStorageAccounts(SInventoryInfoLib parent)
        {
            string strStorageAccount = "";

            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();

            // Parse Parent Inventory Path to get Requested Storage Account
            _ParseInventoryToStorageAccountParams(parent, ref strStorageAccount);

            AzureLogger.debugLow("StorageAccount : [{0}]", strStorageAccount);

            if (string.IsNullOrEmpty(strStorageAccount))
            {
                // Level-1 Inventory,
                // First Return the list of available storage accounts as inventory
                return _GetStorageAccountInventoryList();
            }
            else
            {
                // Level-2 Inventory, Call your required function which will give you Level-2 Inventory List for the Supplied Paramters.
                return _GetVMInventoryListForStorageAccount(strStorageAccount);
            }
        }

        /// <summary>
        /// Like the region parser, it skips the root and reads the account from the first child,
        /// but from its name rather than its Id; account items carry the same string in both.
        /// </summary>
        private void _ParseInventoryToStorageAccountParams(SInventoryInfoLib parent, ref string strStorageAccount)
        {
            if (parent == null)
                return;

            SInventoryInfoLib currParent = parent;

            AzureLogger.debugLow("Parent Path for Storage Account Inventory : [{0}]", parent.name);

            currParent = GetNextChildInput(currParent);
            if (currParent == null)
                return;
            
            AzureLogger.debugLow("Storage Account, ID : [{0}], Name : [{1}]", currParent.Id, currParent.name);
            strStorageAccount = currParent.name;
        }

        /// <summary>
        /// Lists every resource group in the subscription as a Host item, with the group name as
        /// both Id and name, fetching only the ID property.
        /// </summary>
        private List<SInventoryInfoLib> _GetResourceGroupInventoryList()
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();

            try
            {
                // Only need to enumerate the host names at this step
                List<SHostInfoLib> hostInfoList = GetHostInfoList(
                    (ulong)(EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_ID),
                    0);

                foreach (SHostInfoLib oneHost in hostInfoList)
                {

                    invList.Add(new SInventoryInfoLib { name = oneHost.strName, Id = oneHost.strName, type = EInventoryTypeLib.Host });
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetResourceGroupInventoryList - {0}", ex.ToString());
            }

            return invList;
        }

        /// <summary>
        /// Gathers storage accounts from resource-group host info loaded with the storage-account
        /// list flag. The HashSet records locations already visited: only the first resource group
        /// seen in each location contributes its storageAccountList, and later groups in that
        /// location are skipped. Example: groups A and B, both in regionA, give only A's accounts.
        /// </summary>
        private List<SInventoryInfoLib> _GetStorageAccountInventoryList()
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();

            try
            {
                ulong nBasicPropFlags = (ulong)EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_STORAGEACCOUNTLIST;
                List<SHostInfoLib> hostInfoList = GetHostInfoList(nBasicPropFlags, 0);

                HashSet<string> locationStorageMap = new HashSet<string>();
                if (hostInfoList != null)
                {
                    foreach (SHostInfoLib oneHostGroup in hostInfoList)
                    {
                        if (oneHostGroup != null && !locationStorageMap.Contains(oneHostGroup.strLocation))
                        {
                            locationStorageMap.Add(oneHostGroup.strLocation);
                            foreach (var oneStorageGroup in oneHostGroup.storageAccountList)
                            {
                                invList.Add(new SInventoryInfoLib { Id = oneStorageGroup.strName, name = oneStorageGroup.strName, type = EInventoryTypeLib.Datastore });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetStorageAccountInventoryList - {0}", ex.ToString());
            }

            return invList;
        }

        /// <summary>
        /// Fetches the matching VMs with only the ID property and converts them to inventory items;
        /// the storage-account match is checked again here on the returned list.
        /// </summary>
        private List<SInventoryInfoLib> _GetVMInventoryListForStorageAccount(string strStorageAccount)
        {
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();
            try
            {
                List<SVMInfoLib> vmInfoList = GetVMInfoListForStorageAccount(
                    strStorageAccount,
                    (ulong)(EBasicVirtualMachineProperties.PROP_BASIC_CSVMINFOLIB_ID),
                    0
                    );
                if (vmInfoList != null)
                {
                    foreach (SVMInfoLib oneVM in vmInfoList)
                    {
                        if (string.Compare(oneVM.strStorageAccount, strStorageAccount, true) == 0)
                        {
                            SInventoryInfoLib sVMInventory = _GetVMInventoryInfoFromVMInfo(oneVM);
                            invList.Add(sVMInventory);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForStorageAccount - {0}", ex.ToString());
            }
            return invList;
        }

        /// <summary>
        /// Scans every resource group in parallel, loading each group's VM list and keeping the VMs
        /// whose strStorageAccount equals strStorageAccount, ignoring case. The threads add to one
        /// shared list under the sync lock, so the order of the result depends on scheduling. An
        /// exception in any group comes out of Parallel.ForEach as an AggregateException and is
        /// caught below; the list then holds whatever was added before it.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForStorageAccount(string strStorageAccount, ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SVMInfoLib> vmInfoList = new List<SVMInfoLib>();
            try
            {
                List<SHostInfoLib> hostInfoList = GetHostInfoList(
                    (ulong)(EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_ID),
                    0);
                if (hostInfoList != null)
                {
                    // Multi-threaded approach, inline lock to protect vmInfoList
                    object sync = new object();
                    Parallel.ForEach(hostInfoList,
                        oneHost =>
                        {
                            string strHostName = oneHost.strName;
                            int nAddedVMCount = 0;
                            // VMLIST is added to the requested flags so GetHostInfoForHost returns
                            // each group's VMs together with the caller's properties.
                            nBasicPropFlags |= (ulong)(EBasicResourceGroupProperties.PROP_BASIC_SHOSTINFOLIB_VMLIST);
                            SHostInfoLib hostInfo = GetHostInfoForHost(strHostName, nBasicPropFlags, nExPropFlags);
                            foreach (SVMInfoLib oneVM in hostInfo.vmInfoList)
                            {
                                if (string.Compare(oneVM.strStorageAccount, strStorageAccount, true) == 0)
                                {
                                    // The lock guards the shared vmInfoList against concurrent Add
                                    // calls; nAddedVMCount is local to this group's iteration.
                                    lock (sync)
                                    {
                                        vmInfoList.Add(oneVM);
                                        nAddedVMCount++;
                                    }
                                }
                            }
                            if (nAddedVMCount > 0)
                                AzureLogger.debug("Adding [{0}] VMs in Resource Group [{1}] for which the OS disk is in StorageAccount [{2}]", nAddedVMCount, hostInfo.strName, strStorageAccount);
                        });
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception GetVMInfoListForStorageAccount - {0}", ex.ToString());
            }

            return vmInfoList;
        }

        // TAGS
        public List<SInventoryInfoLib> BrowseTags(SInventoryInfoLib parent)
        {
            // Two-level tag browse: with no tag key it lists the available tags, and otherwise the
            // VMs for the key and value parsed from the parent chain.
            string strTagKey = "";
            string strTagValue = "";
            List<SInventoryInfoLib> invList = new List<SInventoryInfoLib>();

            // Parse Parent Inventory Path to get Requested Tag
            _ParseInventoryToTagParams(parent, ref strTagKey, ref strTagValue);

            AzureLogger.debugLow("Tag Key : [{0}], Tag Value : [{1}]", strTagKey, strTagValue);

            // The key alone decides the level; the value may be empty at the second level and is
            // passed on as it is.
            if (string.IsNullOrEmpty(strTagKey))
            {
                // Level-1 Inventory,
                // First Return the list of available tags as inventory
                return _GetTagInventoryList();
            }
            else
            {
                // Level-2 Inventory, Call your required function which will give you Level-2 Inventory List for the Supplied Paramters.
                return _GetVMInventoryListForTag(strTagKey, strTagValue);
            }
        }

    }
}
