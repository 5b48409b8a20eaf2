/*
 * Reads machine images from the resource management service for the subscription of the
 * connection. Each URL builder joins the connection's management endpoint and subscription id with
 * a resource path and RESTAPIVersion as the api-version query parameter. The matching public
 * method then passes that URL to the shared ARMRESTOps helper. GetImage wraps GetImageJSON and
 * turns its text into an Image. Listing is paged: GetImages or GetImagesByResourceGroup returns
 * the first page and a nextLink, and GetNextImages is then called again with that link until it
 * comes back empty. Every method catches its own exceptions, stores the message in
 * LastErrorString, logs it and returns false instead of throwing.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.Images
{
    public class ImageRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Sent as the api-version query parameter by every URL builder in this class. Because it
        /// is settable, changing it redirects all later requests of this instance to another
        /// service version.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        /// <summary>
        /// The logger, last-error callback and cancellation source are optional and go to the base
        /// class unchanged.
        /// </summary>
        public ImageRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null) : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {

        }

        public ImageRESTOps(IAzureConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Takes the connection, logger, last-error callback and cancellation token source from an
        /// existing compute object, so this instance logs to the same place and shares its
        /// cancellation source.
        /// </summary>
        public ImageRESTOps(IAzureCompute azCompute) : base(azCompute.AzureConnection, azCompute.AzureLogger, azCompute.ComputeLastErrorInfoCallback, azCompute.CancellationTokenSource)
        {
        }

        /// <summary>
        /// The endpoint is placed directly before "subscriptions", so the URL is only well formed
        /// when the endpoint ends with a slash. resourceGroup and imageName are inserted exactly as
        /// given.
        /// </summary>
        protected internal string GenerateGetImageURL(string resourceGroup, string imageName)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/images/{3}?api-version={4}",
                                 AzConnection.GetManagementEndPoint(),          //{0}
                                 AzConnection.GetSubscriptionId(),              //{1}
                                 resourceGroup,                                 //{2}
                                 imageName,                                     //{3}
                                 RESTAPIVersion);                               //{4}
        }

        /// <summary>
        /// Returns true with imageJSON holding the raw response text, or false with imageJSON null.
        /// Exceptions, including any thrown while building the URL, are caught below and turned
        /// into a false result.
        /// </summary>
        public bool GetImageJSON(string resourceGroup, string imageName, out string imageJSON)
        {
            imageJSON = null;

            bool bSuccess = false;
            try
            {
                string url = GenerateGetImageURL(resourceGroup, imageName);

                bSuccess = ARMRESTOps.GetResource(url, out string jsonImageProps, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    imageJSON = jsonImageProps;
                    AzureLogger.DebugLow("GetImageJSON", "Successfully got image [{0}] in resource group:[{1}]", imageName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetImageJSON", "Failed to get image [{0}] in resource group:[{1}]", imageName, resourceGroup);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetImageJSON", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Fetches the text through GetImageJSON and deserializes it. If the conversion throws, the
        /// exception is caught here, so the method returns false and image stays null even though
        /// the fetch itself succeeded.
        /// </summary>
        public bool GetImage(string resourceGroup, string imageName, out Image image)
        {
            image = null;

            bool bSuccess = false;
            try
            {
                bSuccess = GetImageJSON(resourceGroup, imageName, out string jsonImageProps);
                if (bSuccess)
                {
                    image = AzureUtils.JsonToObject<Image>(jsonImageProps);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetImage", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Builds the URL that lists all images in the subscription.
        /// </summary>
        internal string GenerateListAllURL()
        {
            // There is no resourceGroups segment, so the list covers every resource group in the
            // subscription.
            return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/images?api-version={2}",
                                 AzConnection.GetManagementEndPoint(),          //{0}
                                 AzConnection.GetSubscriptionId(),              //{1}
                                 RESTAPIVersion);                               //{2}
        }

        /// <summary>
        /// Returns only the first page. When nextLink is non-empty, pass it to GetNextImages to
        /// read the rest. On failure both out values stay null.
        /// </summary>
        public bool GetImages(out List<Image> images, out string nextLink)
        {
            images = null;
            nextLink = null;

            bool bSuccess = false;
            try
            {
                string url = GenerateListAllURL();

                bSuccess = ARMRESTOps.ListResources(url, out string json, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    // The parsed page carries its items in ResponseList and the continuation link
                    // in NextLink. The list may be null, which is why the log line counts it with
                    // ?? 0.
                    ListResponse<Image> listResponseInfo = ListResponse<Image>.FromJSON(json);

                    images = listResponseInfo.ResponseList;
                    nextLink = listResponseInfo.NextLink;
                    // Logs only whether a next link exists, not the link itself.
                    AzureLogger.Debug("GetImages", "Successfully got [{0}] images in subscription.  NextLink=[{1}]", images?.Count ?? 0, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetImages", "Failed to get images.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetImages", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Same as GenerateListAllURL plus a resourceGroups/{group} segment, which limits the list
        /// to one group.
        /// </summary>
        internal string GenerateListByuResourceGroupURL(string resourceGroup)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/images?api-version={3}",
                                 AzConnection.GetManagementEndPoint(),          //{0}
                                 AzConnection.GetSubscriptionId(),              //{1}
                                 resourceGroup,                                 //{2}
                                 RESTAPIVersion);                               //{3}
        }

        /// <summary>
        /// Gives the first page for one resource group; continue with GetNextImages using the
        /// returned nextLink.
        /// </summary>
        public bool GetImagesByResourceGroup(string resourceGroup, out List<Image> images, out string nextLink)
        {
            images = null;
            nextLink = null;

            bool bSuccess = false;
            try
            {
                string url = GenerateListByuResourceGroupURL(resourceGroup);

                bSuccess = ARMRESTOps.ListResources(url, out string json, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    ListResponse<Image> listResponseInfo = ListResponse<Image>.FromJSON(json);

                    images = listResponseInfo.ResponseList;
                    nextLink = listResponseInfo.NextLink;
                    AzureLogger.Debug("GetImagesByResourceGroup", "Successfully got [{0}] images in resource group [{1}].  NextLink=[{2}]", images?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetImagesByResourceGroup", "Failed to get images.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetImagesByResourceGroup", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// This assumes nextLink is set by previous call on this instance and the query parms were identical
        /// </summary>
        public bool GetNextImages(string resourceGroup, ref string nextLink, out List<Image> images)
        {
            // nextLink is requested as the full URL, so it must come from an earlier GetImages or
            // GetImagesByResourceGroup call. resourceGroup only labels the log text. On success
            // nextLink is replaced by the following page's link, so callers loop until it is
            // empty. On failure it keeps its old value, so the same page can be retried.
            images = null;

            bool bSuccess = false;
            try
            {
                AzureLogger.Debug("GetNextImages", "Getting next page of images in resource group [{0}]", !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");

                bSuccess = ARMRESTOps.ListResources(nextLink, out string json, out AzureRESTAPIErrorResponse errorResponse);
                if (bSuccess)
                {
                    ListResponse<Image> listResponseInfo = ListResponse<Image>.FromJSON(json);
                    images = listResponseInfo.ResponseList;
                    nextLink = listResponseInfo.NextLink;
                    AzureLogger.Debug("GetNextImages", "Successfully got [{0}] images in resource group [{1}].  NextLink=[{2}]", images?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextImages", "Failed to get images.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextImages", "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
