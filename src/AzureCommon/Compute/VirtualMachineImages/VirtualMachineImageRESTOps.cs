/*
 * Builds management API URLs for the virtual machine image catalog of one location and sends them,
 * walking the hierarchy publisher, offer, SKU, version and finally a single image. Each
 * GenerateXxxURL method formats a URL from the connection's endpoint and subscription id plus
 * RESTAPIVersion, and the matching Get method sends it through ARMRESTOps and logs the outcome.
 * List calls turn the response into VirtualMachineImageResource items with AzureUtils.JsonToList.
 * The single-image call returns raw text, or a parsed VirtualMachineImage through
 * GetVirtualMachineImage. Every Get method returns a bool, leaves its out value null on failure,
 * and records exception messages in LastErrorString instead of throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    /// <summary>
    /// Class <c>VirtualMachineImageRESTOps</c> 
    /// This class makes a REST API call to MS App Management to perform operations on Virtual Machine Images
    /// </summary>
    public class VirtualMachineImageRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// RESTAPIVersion
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        /// <summary>
        /// constructor parameterized
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        /// <param name="lastErrorInfoCallback"></param>
        /// <param name="cancellationTokenSource"></param>
        public VirtualMachineImageRESTOps(IAzureConnection connection,
                                IAzureLogger logger = null,
                                ILastErrorInfoCallback lastErrorInfoCallback = null,
                                CancellationTokenSource cancellationTokenSource = null) : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource) { }
        
        /// <summary>
        /// constructor parameterized
        /// </summary>
        /// <param name="connection"></param>
        public VirtualMachineImageRESTOps(IAzureConnection connection) : base(connection, null) { }

        /// <summary>
        /// constructor parameterized
        /// </summary>
        /// <param name="azCompute"></param>
        public VirtualMachineImageRESTOps(IAzureCompute azCompute) : base(azCompute.AzureConnection, azCompute.AzureLogger, azCompute.ComputeLastErrorInfoCallback, azCompute.CancellationTokenSource) { }

        /// <summary>
        /// Produces the URL of one image version. The format has no slash between {0} and
        /// "subscriptions", so the management endpoint must end with one. With location "westus",
        /// publisher "P", offer "O", sku "S" and version "1.0", the result is the endpoint followed
        /// by
        /// subscriptions/{id}/providers/Microsoft.Compute/locations/westus/publishers/P/artifacttypes/vmimage/offers/O/skus/S/versions/1.0?api-version=
        /// and RESTAPIVersion. Arguments are inserted verbatim with no escaping, so a value holding
        /// / or ? alters the path or the query.
        /// </summary>
        protected internal string GenerateGetVirtualMachineImageURL(string location, string publisherName, string offer, string sku, string version)
        {
            // RESTAPIVersion is read on every call, so assigning the property a new value changes
            // every URL built afterward. The same holds for each Generate method below.
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/locations/{2}/publishers/{3}/artifacttypes/vmimage/offers/{4}/skus/{5}/versions/{6}?api-version={7}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        location,
                                        publisherName,
                                        offer,
                                        sku,
                                        version,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Fetches one image version and hands back the response body unparsed. It returns true
        /// only when ARMRESTOps.GetResource reports success and no exception escapes; otherwise the
        /// out string is null. GetVirtualMachineImage builds on this method to give a typed result.
        /// </summary>
        public bool GetVirtualMachineImageJSON(string location, string publisherName, string offer, string sku, string version, out string virtualMachineImageJSON)
        {
            // The out parameter must be assigned on every path, and null marks failure for
            // callers.
            virtualMachineImageJSON = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineImageURL = GenerateGetVirtualMachineImageURL(location, publisherName, offer, sku, version);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.GetResource(GetVirtualMachineImageURL,
                                            out restResultJSON,
                                            out errorResponse);
                // Only a successful request copies the body to the out parameter; on failure it
                // keeps the null set above.
                if (rc == true)
                {
                    virtualMachineImageJSON = restResultJSON;
                    AzureLogger.DebugLow("GetVirtualMachineImageJSON", "Successfully got VirtualMachineImage location:[{0}], publisher:[{1}], offer:[{2}], sku[{3}], version [{4}]",
                        location, publisherName, offer, sku, version);
                }
                else
                {
                    // This method does not assign LastErrorString on this path, so the logged text
                    // is whatever the base class or the REST helper last stored there.
                    AzureLogger.Error("GetVirtualMachineImageJSON", "Failed to get VirtualMachineImagelocation:[{0}], publisher:[{1}], offer:[{2}], sku[{3}], version [{4}].  Error [{5}]",
                        location, publisherName, offer, sku, version, LastErrorString);
                }

            }
            catch (Exception e)
            {
                // Only the message is kept for callers; the full exception text, with its stack
                // trace, goes to the log.
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageJSON", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Typed variant that works in two stages: it fetches the body through
        /// GetVirtualMachineImageJSON, then parses it with VirtualMachineImage.FromJSON. The out
        /// image is set only when both stages succeed.
        /// </summary>
        public bool GetVirtualMachineImage(string location, string publisherName, string offer, string sku, string version, out VirtualMachineImage virtualMachineImage)
        {
            virtualMachineImage = null;
            bool rc = false;
            try
            {
                string virtualMachineImageJSON;
                // The inner call catches and logs its own failures, so this try block mainly
                // guards the parsing step.
                rc = GetVirtualMachineImageJSON(location, publisherName, offer, sku, version, out virtualMachineImageJSON);

                if (rc == true)
                {
                    virtualMachineImage = VirtualMachineImage.FromJSON(virtualMachineImageJSON);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImage", "Exception - [{0}]", e.ToString());
                // A parse failure comes after the fetch has already set rc to true, so rc must be
                // cleared here. Otherwise the caller would get true with a null image.
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Lists the publishers that offer images in one location. This is the top of the
        /// publisher, offer, SKU, version chain, and each level's names feed the next URL.
        /// </summary>
        internal string GenerateListPublishersURL(string location)
        {
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/locations/{2}/publishers?api-version={3}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        location,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Returns the publishers for a location as VirtualMachineImageResource items, using
        /// ARMRESTOps.ListResources and converting the whole body with AzureUtils.JsonToList. On
        /// failure the list stays null rather than empty, so callers must check the bool before
        /// using it.
        /// </summary>
        public bool GetVirtualMachineImagePublishers(string location, out List<VirtualMachineImageResource> virtualMachineImages)
        {
            virtualMachineImages = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineImagesURL = GenerateListPublishersURL(location);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.ListResources(GetVirtualMachineImagesURL,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    // If parsing throws or yields no list, reading Count in the log line throws
                    // too. The catch below then returns false with the list null, even though the
                    // request itself succeeded.
                    virtualMachineImages = AzureUtils.JsonToList<VirtualMachineImageResource>(restResultJSON);
                    AzureLogger.DebugLow("GetVirtualMachineImagePublishers", "Successfully got [{0}] virtualMachineImages publishers for location:[{1}]",
                        virtualMachineImages.Count, location);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineImagePublishers", "Failed to get virtualMachineImages publishers for location:[{0}].  Error [{1}]",
                        location, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImagePublishers", "Exception - [{0}]", e.ToString());
                // This is the same reset as in GetVirtualMachineImage: a failure in parsing or
                // logging follows a request that already set rc to true.
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// The offers URL takes a publisher name such as those returned by
        /// GetVirtualMachineImagePublishers for the same location.
        /// </summary>
        internal string GenerateListOffersURL(string location, string publisherName)
        {
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/locations/{2}/publishers/{3}/artifacttypes/vmimage/offers?api-version={4}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        location,
                                        publisherName,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Follows the same flow as GetVirtualMachineImagePublishers one level down: a list
        /// request, a JsonToList parse, a logged count, and a null list on any failure.
        /// </summary>
        public bool GetVirtualMachineImageOffers(string location, string publisherName, out List<VirtualMachineImageResource> virtualMachineImages)
        {
            virtualMachineImages = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineImagesURL = GenerateListOffersURL(location, publisherName);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.ListResources(GetVirtualMachineImagesURL,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    virtualMachineImages = AzureUtils.JsonToList<VirtualMachineImageResource>(restResultJSON);
                    AzureLogger.DebugLow("GetVirtualMachineImageOffers", "Successfully got [{0}] virtualMachineImages offers for location:[{1}], publisher:[{2}]",
                        virtualMachineImages.Count, location, publisherName);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineImageOffers", "Failed to get virtualMachineImages offers for location:[{0}], publisher:[{1}].  Error [{2}]",
                        location, publisherName, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageOffers", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// The SKUs URL matches the offers URL with the offer name and /skus appended.
        /// </summary>
        internal string GenerateListSkusURL(string location, string publisherName, string offer)
        {
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/locations/{2}/publishers/{3}/artifacttypes/vmimage/offers/{4}/skus?api-version={5}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        location,
                                        publisherName,
                                        offer,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Lists the SKUs of one offer; an exception from parsing or counting is handled as in the
        /// publisher listing.
        /// </summary>
        public bool GetVirtualMachineImageSkus(string location, string publisherName, string offer, out List<VirtualMachineImageResource> virtualMachineImages)
        {
            virtualMachineImages = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineImagesURL = GenerateListSkusURL(location, publisherName, offer);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.ListResources(GetVirtualMachineImagesURL,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    virtualMachineImages = AzureUtils.JsonToList<VirtualMachineImageResource>(restResultJSON);
                    AzureLogger.DebugLow("GetVirtualMachineImageSkus", "Successfully got [{0}] virtualMachineImages skus for location:[{1}], publisher:[{2}], offer:[{3}]",
                        virtualMachineImages.Count, location, publisherName, offer);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineImageSkus", "Failed to get virtualMachineImages skus for location:[{0}], publisher:[{1}], offer:[{2}].  Error [{3}]",
                        location, publisherName, offer, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageSkus", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// The versions URL lists the last level of the chain; a version taken from that list is
        /// the final argument GenerateGetVirtualMachineImageURL expects.
        /// </summary>
        internal string GenerateListVersionsURL(string location, string publisherName, string offer, string sku)
        {
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/locations/{2}/publishers/{3}/artifacttypes/vmimage/offers/{4}/skus/{5}/versions?api-version={6}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        location,
                                        publisherName,
                                        offer,
                                        sku,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Completes the listing chain: a version from this list, together with the same location,
        /// publisher, offer and sku, identifies one image for GetVirtualMachineImage.
        /// </summary>
        public bool GetVirtualMachineImageVersions(string location, string publisherName, string offer, string sku, out List<VirtualMachineImageResource> virtualMachineImages)
        {
            virtualMachineImages = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineImagesURL = GenerateListVersionsURL(location, publisherName, offer, sku);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.ListResources(GetVirtualMachineImagesURL,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    virtualMachineImages = AzureUtils.JsonToList<VirtualMachineImageResource>(restResultJSON);
                    AzureLogger.DebugLow("GetVirtualMachineImageVersions", "Successfully got [{0}] virtualMachineImages versions for location:[{1}], publisher:[{2}], offer:[{3}], sku[{4}]",
                        virtualMachineImages.Count, location, publisherName, offer, sku);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineImageVersions", "Failed to get virtualMachineImages versions for location:[{0}], publisher:[{1}], offer:[{2}], sku[{3}].  Error [{4}]",
                        location, publisherName, offer, sku, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageVersions", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }
    }
}
