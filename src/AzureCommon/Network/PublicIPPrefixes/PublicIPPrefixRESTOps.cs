/*
 * Reads, lists, creates, updates and deletes public IP prefixes through ARMRESTOps. Each operation
 * builds a URL from the connection's management endpoint, subscription, resource group and
 * RESTAPIVersion, sends the request, and parses the JSON reply into PublicIPPrefix models.
 * Resource-ID overloads split the ID into group and name and call the group-and-name versions. The
 * typed getter sits on the JSON getter, and create and update both fall back to that getter when
 * the reply body is empty. Listing returns a first page plus a next link that
 * GetNextPublicIPPrefixes follows until it is empty, and exceptions inside each operation become a
 * false return with LastErrorString set.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.PublicIPPrefixes
{
    public class PublicIPPrefixRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Read each time a URL is built, so setting it changes the api-version of every later
        /// request from this instance.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        public PublicIPPrefixRESTOps(
            IAzureConnection connection, 
            IAzureLogger logger = null, 
            ILastErrorInfoCallback lastErrorInfoCallback = null, 
            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        /// <summary>
        /// Builds the URL of one prefix. bExpand inserts $expand=publicIPAddresses before
        /// api-version: for group rg1 and prefix p1 the tail is
        /// .../publicIPPrefixes/p1?$expand=publicIPAddresses&amp;api-version=&lt;RESTAPIVersion&gt;,
        /// or just ?api-version=&lt;RESTAPIVersion&gt; without it. The endpoint must end with a
        /// slash, since it is joined directly to "subscriptions/".
        /// </summary>
        protected internal string GeneratePublicIPPrefixURL(
            string resourceGroup, 
            string publicIPPrefixName,
            bool bExpand)
        {
            string expandString = bExpand ? "$expand=publicIPAddresses&" : "";
            return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/resourceGroups/{resourceGroup}" +
                $"/providers/Microsoft.Network/publicIPPrefixes/{publicIPPrefixName}" +
                $"?{expandString}api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Resource-ID form of the JSON getter. The ID is split before any try block, so an
        /// exception from AzureUtils.GetResourceNameAndGroupFromID reaches the caller.
        /// </summary>
        public bool GetPublicIPPrefixJSON(
            string pubIPPrefixResourceId,
            bool bExpandChildProperties,
            out string publicIPPrefixJSON)
        {
            AzureUtils.GetResourceNameAndGroupFromID(
                pubIPPrefixResourceId,
                out string resourceGroup,
                out string publicIPPrefixName);

            return GetPublicIPPrefixJSON(resourceGroup, publicIPPrefixName, bExpandChildProperties, out publicIPPrefixJSON);
        }

        /// <summary>
        /// Fetches one prefix's raw JSON, with bExpandChildProperties choosing the expanded form.
        /// publicIPPrefixJSON stays null unless the read succeeds, and an exception becomes a false
        /// return. The typed getter and the create and update read-backs all end up here.
        /// </summary>
        public bool GetPublicIPPrefixJSON(
            string resourceGroup, 
            string publicIPPrefixName, 
            bool bExpandChildProperties,
            out string publicIPPrefixJSON)
        {
            publicIPPrefixJSON = null;
            bool bRet = false;

            try
            {
                string url = GeneratePublicIPPrefixURL(resourceGroup, publicIPPrefixName, bExpandChildProperties);

                bRet = ARMRESTOps.GetResource(url, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    publicIPPrefixJSON = resultJSON;

                    AzureLogger.Debug(nameof(GetPublicIPPrefixJSON),
                        "Successfully got public IP prefix [{0}] from resource group [{1}]",
                        publicIPPrefixName,
                        resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(GetPublicIPPrefixJSON),
                        "Failed to get public IP prefix [{0}] in resource group [{1}].  Error [{2}]",
                        publicIPPrefixName,
                        resourceGroup,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPPrefixJSON), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Resource-ID form of GetPublicIPPrefix; as in the JSON overload, the ID is split outside
        /// exception handling.
        /// </summary>
        public bool GetPublicIPPrefix(
            string pubIPPrefixResourceId, 
            bool bExpandChildProperties,
            out PublicIPPrefix publicIPPrefix)
        {
            AzureUtils.GetResourceNameAndGroupFromID(
                pubIPPrefixResourceId,
                out string resourceGroup,
                out string publicIPPrefixName);

            return GetPublicIPPrefix(resourceGroup, publicIPPrefixName, bExpandChildProperties, out publicIPPrefix);
        }

        /// <summary>
        /// Parses the JSON from GetPublicIPPrefixJSON with PublicIPPrefix.FromJSON; the request
        /// itself is logged in that call. A parse exception is caught here, leaving publicIPPrefix
        /// null and the result false.
        /// </summary>
        public bool GetPublicIPPrefix(
            string resourceGroup, 
            string publicIPPrefixName, 
            bool bExpandChildProperties, 
            out PublicIPPrefix publicIPPrefix)
        {
            publicIPPrefix = null;
            bool bRet = false;

            try
            {
                bRet = GetPublicIPPrefixJSON(resourceGroup, publicIPPrefixName, 
                    bExpandChildProperties, out string resultJSON);

                if (bRet)
                {
                    publicIPPrefix = PublicIPPrefix.FromJSON(resultJSON);
                }
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPPrefix), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Builds the list URL. A null or empty resourceGroup leaves out the resourceGroups segment
        /// and lists every prefix in the subscription; otherwise only that group is listed. Lists
        /// never use $expand.
        /// </summary>
        internal string GenerateListURL(
            string resourceGroup)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/providers/Microsoft.Network/publicIPPrefixes" +
                $"?api-version={RESTAPIVersion}";
            }
            else
            {
                return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/resourceGroups/{resourceGroup}" +
                $"/providers/Microsoft.Network/publicIPPrefixes" +
                $"?api-version={RESTAPIVersion}";
            }
        }

        /// <summary>
        /// Fetches the first page of prefixes. On success publicIPPrefixes may be null, which is
        /// logged as 0. An empty nextLink means the list is complete; otherwise pass nextLink to
        /// GetNextPublicIPPrefixes.
        /// </summary>
        public bool GetPublicIPPrefixes(
            string resourceGroup, 
            out List<PublicIPPrefix> publicIPPrefixes, 
            out string nextLink)
        {
            publicIPPrefixes = null;
            nextLink = null;
            bool bRet = false;

            try
            {
                // Log-only label, so an empty group shows as a subscription-wide search.
                string rgStr = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;

                AzureLogger.Debug(nameof(GetPublicIPPrefixes), "Getting public IP prefixes in resource group [{0}]", rgStr);

                string url = GenerateListURL(resourceGroup);

                bRet = ARMRESTOps.ListResources(url, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<PublicIPPrefix> pubIPPrefixResults = ListResponse<PublicIPPrefix>.FromJSON(resultJSON);

                    publicIPPrefixes = pubIPPrefixResults.ResponseList;
                    nextLink = pubIPPrefixResults.NextLink;

                    // Logs whether a next page exists as true or false, rather than the link
                    // itself.
                    AzureLogger.Debug(nameof(GetPublicIPPrefixes),
                        "Successfully got [{0}] public IP prefixes in resource group [{1}].  NextLink=[{2}]",
                        publicIPPrefixes?.Count ?? 0,
                        rgStr,
                        !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetPublicIPPrefixes),
                        "Failed to get public IP prefixes in resource group [{0}].  Error [{1}]",
                        rgStr,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPPrefixes), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Requests nextLink as the full URL and, on success, replaces it with the link to the page
        /// after it, so callers loop until it is empty. On failure nextLink keeps its value and can
        /// be retried. resourceGroup is only used in log text.
        /// </summary>
        public bool GetNextPublicIPPrefixes(
            string resourceGroup,
            ref string nextLink,
            out List<PublicIPPrefix> publicIPPrefixes)
        {
            publicIPPrefixes = null;
            bool bRet = false;

            try
            {
                string rgStr = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;

                AzureLogger.Debug(nameof(GetNextPublicIPPrefixes), "Getting next page of public IP asddresses in resource group [{0}]", rgStr);

                bRet = ARMRESTOps.ListResources(nextLink, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<PublicIPPrefix> pubIPPrefixResults = ListResponse<PublicIPPrefix>.FromJSON(resultJSON);

                    publicIPPrefixes = pubIPPrefixResults.ResponseList;
                    nextLink = pubIPPrefixResults.NextLink;

                    AzureLogger.Debug(nameof(GetNextPublicIPPrefixes),
                        "Successfully got [{0}] public IP prefixes in resource group [{1}].  NextLink=[{2}]",
                        publicIPPrefixes?.Count ?? 0,
                        rgStr,
                        !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetNextPublicIPPrefixes),
                        "Failed to get public IP prefixes in resource group [{0}].  Error [{1}]",
                        rgStr,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNextPublicIPPrefixes), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Creates a prefix by sending publicIPPrefixCreateSpec.ToJSON() to the prefix URL built
        /// without $expand. A null spec throws inside the try and gives false.
        /// </summary>
        internal bool CreatePublicIPPrefix(
            string resourceGroup,
            string publicIPPrefixName,
            PublicIPPrefix publicIPPrefixCreateSpec,
            out PublicIPPrefix newPublicIPPrefix)
        {
            newPublicIPPrefix = null;
            bool bRet = false;

            try
            {
                string url = GeneratePublicIPPrefixURL(resourceGroup, publicIPPrefixName, false);

                bRet = ARMRESTOps.CreateResource(
                    url, publicIPPrefixCreateSpec.ToJSON(), out string resultJSON,
                    out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    // An empty reply body has nothing to parse, so the new prefix is read back by
                    // group and name through GetPublicIPPrefix.
                    if (string.IsNullOrEmpty(resultJSON))
                    {
                        bRet = GetPublicIPPrefix(resourceGroup, publicIPPrefixName, false, out newPublicIPPrefix);
                    }
                    else
                    {
                        newPublicIPPrefix = PublicIPPrefix.FromJSON(resultJSON);
                    }

                    AzureLogger.Debug(nameof(CreatePublicIPPrefix), "Created public IP prefix [{0}] in resource group [{1}]",
                        publicIPPrefixName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreatePublicIPPrefix), "Error creating public IP prefix [{0}] in resource group [{1}].  Error [{2}]",
                        publicIPPrefixName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreatePublicIPPrefix), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Sends updateSpecJSON unchanged to ARMRESTOps.UpdateResource for the prefix URL; the
        /// string is not parsed or checked here. The returned model comes from the reply, or from a
        /// GetPublicIPPrefix read-back when the reply is empty.
        /// </summary>
        public bool UpdatePublicIPPrefix(
            string resourceGroup,
            string publicIPPrefixName,
            string updateSpecJSON,
            out PublicIPPrefix publicIPPrefix)
        {
            publicIPPrefix = null;
            bool bRet = false;

            try
            {
                string url = GeneratePublicIPPrefixURL(resourceGroup, publicIPPrefixName, false);

                bRet = ARMRESTOps.UpdateResource(url, updateSpecJSON, 
                    out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    if (string.IsNullOrEmpty(resultJSON))
                    {
                        bRet = GetPublicIPPrefix(resourceGroup, publicIPPrefixName, false, out publicIPPrefix);
                    }
                    else
                    {
                        publicIPPrefix = PublicIPPrefix.FromJSON(resultJSON);
                    }

                    AzureLogger.Debug(nameof(UpdatePublicIPPrefix),
                        "Updated public IP prefix [{0}] in resource group [{1}]",
                        publicIPPrefixName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(UpdatePublicIPPrefix), 
                        "Error updating public IP prefix [{0}] in resource group [{1}].  Error [{2}]",
                        publicIPPrefixName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(UpdatePublicIPPrefix), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Resource-ID form of delete. The ID is split into group and name outside any try block,
        /// then passed to the group-and-name overload along with bSkipAsyncPoll.
        /// </summary>
        public bool DeletePublicIPPrefix(
            string resourceId,
            bool bSkipAsyncPoll = false)
        {
            AzureUtils.GetResourceNameAndGroupFromID(
                resourceId,
                out string resourceGroup,
                out string publicIPPrefixName);

            return DeletePublicIPPrefix(resourceGroup, publicIPPrefixName, bSkipAsyncPoll);
        }

        /// <summary>
        /// Deletes the prefix at its non-expanded URL, passing bSkipAsyncPoll unchanged to
        /// ARMRESTOps.DeleteResource. The delete result is returned as is; only an exception turns
        /// it into false.
        /// </summary>
        public bool DeletePublicIPPrefix(
            string resourceGroup, 
            string publicIPPrefixName,
            bool bSkipAsyncPoll = false)
        {
            bool bRet = false;

            try
            {
                string url = GeneratePublicIPPrefixURL(resourceGroup, publicIPPrefixName, false);

                bRet = ARMRESTOps.DeleteResource(url, bSkipAsyncPoll, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    AzureLogger.Debug(nameof(DeletePublicIPPrefix), "Deleted public IP prefix [{0}] in resource group [{1}]",
                        publicIPPrefixName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(DeletePublicIPPrefix), 
                        "Error deleting public IP prefix [{0}] in resource group [{1}].  Error [{2}]",
                        publicIPPrefixName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(DeletePublicIPPrefix), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }
    }
}
