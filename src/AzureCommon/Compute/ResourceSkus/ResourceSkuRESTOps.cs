/*
 * Lists the compute SKUs available to the connection's subscription, optionally filtered by
 * location, and returns them as ResourceSkuEx objects. GenerateListURL builds the query,
 * GetResourceSkus fetches the first page, and GetNextResourceSkus follows nextLink until it is
 * empty. Failures come back as false, with any exception message in LastErrorString.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.ResourceSkus
{
    public class ResourceSkuRESTOps : ARMRESTOpsBase
    {
        public override string RESTAPIVersion { get; set; } = "2021-07-01";

        public ResourceSkuRESTOps(IAzureConnection connection, IAzureLogger logger = null,
            ILastErrorInfoCallback lastErrorInfoCallback = null,
            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {

        }
        /// <summary>
        /// Uses the base overload that takes only a connection and a cancellation source; no logger
        /// or error callback is supplied.
        /// </summary>
        public ResourceSkuRESTOps(IAzureConnection connection) : base(connection, default(CancellationTokenSource)) 
        {

        }
        /// <summary>
        /// Takes the connection, logger, error callback and cancellation source from azCompute, so
        /// azCompute must not be null.
        /// </summary>
        public ResourceSkuRESTOps(IAzureCompute azCompute) : base(azCompute.AzureConnection, 
            azCompute.AzureLogger, azCompute.ComputeLastErrorInfoCallback, azCompute.CancellationTokenSource)
        {

        }

        /// <summary>
        /// Each optional part ends with "&amp;" so api-version can always be appended last. For
        /// location "westus" with bExtendedInfo true, the query is "$filter=location eq
        /// 'westus'&amp;includeExtendedLocations=true&amp;api-version=2021-07-01"; with neither
        /// option it holds only the api-version. The location is inserted without escaping.
        /// </summary>
        protected internal string GenerateListURL(string location, bool bExtendedInfo)
        {
            var filter = "";
            if(!string.IsNullOrEmpty(location))
            {
                filter = $"$filter=location eq '{location}'&";
            }
            if (bExtendedInfo)
            {
                filter += "includeExtendedLocations=true&";
            }
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/providers/Microsoft.Compute/skus?{filter}api-version={RESTAPIVersion}";
        }

        public bool GetResourceSkus(string location, bool bExtendedInfo, out List<ResourceSkuEx> resourceSkus, out string nextLink)
        {
            resourceSkus = null;
            bool bSuccess = false;
            nextLink = null;

            try
            {
                var url = GenerateListURL(location, bExtendedInfo);

                bSuccess = ARMRESTOps.ListResources(url, 
                    out string skusList, out var errorResponse);
                if (bSuccess)
                {
                    // An empty reply makes FromJSON return null, so reading ResourceSkus throws
                    // and the catch below returns false.
                    var skuListResponse = ResourceSkusListResponse.FromJSON(skusList);
                    resourceSkus = skuListResponse.ResourceSkus;
                    nextLink = skuListResponse.NextLink;
                    AzureLogger.Debug(nameof(GetResourceSkus), "Successfully got [{0}] resourceSkus.  NextLink=[{1}]", resourceSkus?.Count ?? 0, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetResourceSkus), "Failed to get resourceSkus.  Error [{0}]",
                        LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetResourceSkus), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }
            return bSuccess;
        }
        /// <summary>
        /// nextLink is the full URL of the page to read and is replaced with the link of the page
        /// after it; it keeps its old value when the call fails.
        /// </summary>
        public bool GetNextResourceSkus(ref string nextLink, out List<ResourceSkuEx> resourceSkus)
        {
            resourceSkus = null;
            var bSuccess = false;

            try
            {
                bSuccess = ARMRESTOps.ListResources(nextLink, out string skusList, out var errorResponse);
                if (bSuccess)
                {
                    var resourceSkuListResponse = ResourceSkusListResponse.FromJSON(skusList);

                    resourceSkus = resourceSkuListResponse.ResourceSkus;
                    nextLink = resourceSkuListResponse.NextLink;
                    AzureLogger.Debug(nameof(GetNextResourceSkus), "Successfully got [{0}] resourceSkus.  NextLink=[{1}]", resourceSkus?.Count ?? 0, 
                        !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetNextResourceSkus), "Failed to get resourceSkus.  Error [{0}]",
                        LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error(nameof(GetNextResourceSkus), "Exception - [{0}]", e.ToString());
                bSuccess = false;
            }
            return bSuccess;
        }
    }
}
