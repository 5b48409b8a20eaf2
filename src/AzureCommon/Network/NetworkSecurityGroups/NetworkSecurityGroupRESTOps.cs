/*
 * Handles the network security group (NSG) calls to the resource-management REST interface. Each
 * operation builds a URL from the connection's management endpoint, subscription ID and this
 * class's API version, then hands it to ARMRESTOps to get, list, create or delete, and reports the
 * outcome as a bool. The resource-ID overloads split the ID with AzureUtils and forward to the
 * name-based overloads. The typed getters call the JSON getter and then deserialize. Listing is
 * paged: the first call returns a page and a next link, and the caller passes that link back in
 * until it comes back empty. Every method catches exceptions, logs them and returns false rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups
{
    /// <summary>
    /// All requests go through the ARMRESTOps member and the AzConnection, AzureLogger and
    /// LastErrorString members inherited from ARMRESTOpsBase, so one instance shares a single
    /// connection, logger and error slot across all its calls.
    /// </summary>
    public class NetworkSecurityGroupRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Added to every URL this class builds, including list URLs. The setter is public, so
        /// changing it affects every later request made through this instance.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        /// <summary>
        /// Only the connection is required. The logger, error callback and cancellation source are
        /// passed unchanged to the base class.
        /// </summary>
        public NetworkSecurityGroupRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null) 
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource) { }

        /// <summary>
        /// Builds the URL of a single group. The endpoint is placed directly before
        /// "subscriptions", so it has to end with a slash. With bInstanceView true, the expand
        /// clause goes ahead of api-version and keeps its trailing '&amp;', for example
        /// ".../networkSecurityGroups/web?$expand=virtualMachine,networkSecurityGroup&amp;api-version=...".
        /// With false, the query holds only api-version. The resource group and name are inserted
        /// exactly as given.
        /// </summary>
        protected internal string GenerateNetworkSecurityGroupURL(string resourceGroup, string nsgName, bool bInstanceView)
        {
            string optionalurlportion = bInstanceView ? "$expand=virtualMachine,networkSecurityGroup&" : "";
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/networkSecurityGroups/{3}?{4}api-version={5}",
                AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), resourceGroup, nsgName, optionalurlportion, RESTAPIVersion);
        }


        /// <summary>
        /// Resource-ID form of the JSON getter. AzureUtils extracts a name and a resource group
        /// from the ID, and both are forwarded to the four-argument overload, which does the
        /// request and the logging.
        /// </summary>
        public bool GetNetworkSecurityGroupJSON(string nsgResourceId, bool bExpandChildProperties, out string networkSecurityGroupJSON)
        {
            string nsgName;
            string resourceGroup;
            AzureUtils.GetResourceNameAndGroupFromID(nsgResourceId, out resourceGroup, out nsgName);
            return GetNetworkSecurityGroupJSON(resourceGroup, nsgName, bExpandChildProperties, out networkSecurityGroupJSON);
        }

        /// <summary>
        /// Returns the raw response body instead of a model, so callers can read fields that the
        /// model does not map. GetNetworkSecurityGroup builds on this method, so any change here
        /// also changes the typed getter.
        /// </summary>
        public bool GetNetworkSecurityGroupJSON(string resourceGroup, string nsgName, bool bExpandChildProperties, out string networkSecurityGroupJSON)
        {
            // Cleared first, so the out value is non-null only after a successful GET and never
            // left stale by a failure or an exception.
            networkSecurityGroupJSON = null;
            bool bOK = false;

            try
            {
                string requestUrl = GenerateNetworkSecurityGroupURL(resourceGroup, nsgName, bExpandChildProperties);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // errorResponse is received but only the bool is examined, and that bool alone
                // decides which branch is logged.
                bOK = ARMRESTOps.GetResource(requestUrl, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    networkSecurityGroupJSON = jsonResponse;
                    AzureLogger.Debug("GetNetworkSecurityGroupJSON", "Successfully got Network Security Group [{0}] from resource group [{1}]", nsgName, resourceGroup);
                }
                else
                {
                    // LastErrorString is not assigned in this method. The log shows whatever value
                    // it holds when the GET reports failure.
                    AzureLogger.Error("GetNetworkSecurityGroupJSON", "Failed to get Network Security Group [{0}] in resource group [{1}].  Error [{2}]", nsgName, resourceGroup, LastErrorString);
                }

            }
            catch (Exception e)
            {
                // Turns any exception into a false return. The short message goes into
                // LastErrorString, and the full exception text, including the stack trace, goes to
                // the error log.
                LastErrorString = e.Message;
                AzureLogger.Error("GetNetworkSecurityGroupJSON", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// Resource-ID form of the typed getter. It uses the same split-and-forward pattern as the
        /// JSON variant.
        /// </summary>
        public bool GetNetworkSecurityGroup(string nsgResourceId, bool bExpandChildProperties, out Models.NetworkSecurityGroup networkSecurityGroup)
        {
            string nsgName;
            string resourceGroup;
            AzureUtils.GetResourceNameAndGroupFromID(nsgResourceId, out resourceGroup, out nsgName);

            return GetNetworkSecurityGroup(resourceGroup, nsgName, bExpandChildProperties, out networkSecurityGroup);
        }

        /// <summary>
        /// Adds only deserialization on top of GetNetworkSecurityGroupJSON. URL building, expansion
        /// and logging of the HTTP outcome all happen inside that call.
        /// </summary>
        public bool GetNetworkSecurityGroup(string resourceGroup, string nsgName, bool bExpandChildProperties, out Models.NetworkSecurityGroup networkSecurityGroup)
        {
            networkSecurityGroup = null;
            bool bOK = false;

            try
            {
                string jsonResponse;
                bOK = GetNetworkSecurityGroupJSON(resourceGroup, nsgName, bExpandChildProperties, out jsonResponse);
                if (bOK)
                {
                    // If FromJSON throws, the catch below turns a successful fetch into a false
                    // return, and networkSecurityGroup stays null.
                    networkSecurityGroup = Models.NetworkSecurityGroup.FromJSON(jsonResponse);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNetworkSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// A null or empty resourceGroup selects the subscription-wide list; otherwise the list is
        /// limited to that group. For example, null gives
        /// "{endpoint}subscriptions/{sub}/providers/Microsoft.Network/networkSecurityGroups?api-version=...",
        /// while "rg1" inserts "resourceGroups/rg1/" before "providers".
        /// </summary>
        protected internal string GenerateListURL(string resourceGroup)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                return string.Format("{0}subscriptions/{1}/providers/Microsoft.Network/networkSecurityGroups?api-version={2}",
                    AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), RESTAPIVersion);
            }

            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/networkSecurityGroups?api-version={3}",
                AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), resourceGroup, RESTAPIVersion);
        }

        /// <summary>
        /// Fetches the first page of a listing. On success, nsgs holds that page's groups and
        /// nextLink holds the continuation URL. A null or empty nextLink means there are no more
        /// pages. To get the rest, pass the returned link to GetNextNetworkSecurityGroups.
        /// </summary>
        public bool GetNetworkSecurityGroups(string resourceGroup, out List<Models.NetworkSecurityGroup> nsgs, out string nextLink)
        {
            nsgs = null;
            nextLink = null;
            bool bOK = false;
            try
            {
                // Used only as a label in the log text. The URL is still built from the original
                // argument, so an empty string still selects the subscription-wide list.
                string resourceGroupToUse = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetNetworkSecurityGroups", "Getting nsgs in resource group [{0}]", resourceGroupToUse);

                string requestUrl = GenerateListURL(resourceGroup);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                bOK = ARMRESTOps.ListResources(requestUrl, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    // The page's items and continuation link both come from ListResponse. If this
                    // parse throws, nsgs and nextLink keep the nulls set above.
                    ListResponse<Models.NetworkSecurityGroup> listResponse = ListResponse<Models.NetworkSecurityGroup>.FromJSON(jsonResponse);
                    nsgs = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;
                    // The log guards nsgs with ?. and ?? 0, so a page with no list logs 0. It
                    // records only whether a next link exists (true or false), not the URL itself.
                    AzureLogger.Debug("GetNetworkSecurityGroups", "Successfully got [{0}] nsgs in resource group [{1}].  NextLink=[{2}]",
                        nsgs?.Count ?? 0, resourceGroupToUse, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNetworkSecurityGroups", "Failed to get nsgs in resource group [{0}].  Error [{1}]", resourceGroupToUse, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNetworkSecurityGroups", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// Fetches one further page. On entry, nextLink must be the link returned by the previous
        /// call. On success it is replaced by the next page's link, so a loop can run until it
        /// becomes null or empty. On failure or an exception it keeps its entry value, so the same
        /// page can be requested again. resourceGroup affects only the log text.
        /// </summary>
        public bool GetNextNetworkSecurityGroups(string resourceGroup, ref string nextLink, out List<Models.NetworkSecurityGroup> nsgs)
        {
            nsgs = null;
            
            bool bOK = false;
            try
            {
                string resourceGroupToUse = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetNextNetworkSecurityGroups", "Getting next page of nsgs in resource group [{0}]", resourceGroupToUse);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // The continuation URL is sent exactly as received, with no api-version or
                // resource group added.
                bOK = ARMRESTOps.ListResources(nextLink, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    ListResponse<Models.NetworkSecurityGroup> listResponse = ListResponse<Models.NetworkSecurityGroup>.FromJSON(jsonResponse);
                    nsgs = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;
                    AzureLogger.Debug("GetNextNetworkSecurityGroups", "Successfully got [{0}] nsgs in resource group [{1}].  NextLink=[{2}]",
                        nsgs?.Count ?? 0, resourceGroupToUse, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextNetworkSecurityGroups", "Failed to get nsgs for in resource group [{0}].  Error [{1}]", resourceGroupToUse, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextNetworkSecurityGroups", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }


        /// <summary>
        /// Sends nsgSpec, serialized by ToJSON, to the group's plain URL (no expansion). The new
        /// group is read from the response body when there is one. When the body is empty, a
        /// follow-up GET fills it in. Being internal, it is callable only from within this
        /// assembly.
        /// </summary>
        internal bool CreateNetworkSecurityGroup(string resourceGroup, string nsgName, Models.NetworkSecurityGroup nsgSpec, out Models.NetworkSecurityGroup newNetworkSecurityGroup)
        {
            newNetworkSecurityGroup = null;
            bool bOK = false;

            try
            {
                string requestUrl = GenerateNetworkSecurityGroupURL(resourceGroup, nsgName, false);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // A null nsgSpec throws at ToJSON, and the catch below reports that as a false
                // return.
                bOK = ARMRESTOps.CreateResource(requestUrl, nsgSpec.ToJSON(), out jsonResponse, out errorResponse);
                if (bOK)
                {

                    // Operation can return empty body if it is complete on the create call.
                    if (string.IsNullOrEmpty(jsonResponse))
                    {
                        // Reads the group back by name, so the caller still receives a model when
                        // the create response has no body.
                        bOK = GetNetworkSecurityGroup(resourceGroup, nsgName, false, out newNetworkSecurityGroup);
                    }
                    else
                    {
                        newNetworkSecurityGroup = Models.NetworkSecurityGroup.FromJSON(jsonResponse);
                    }
                    // The logged name and resource group come from the returned model when there
                    // is one, otherwise from the arguments. ResourceGroup in the model is derived from its Id.
                    AzureLogger.Debug("CreateNetworkSecurityGroup", "Created Network Security Group [{0}] in resource group [{1}]", newNetworkSecurityGroup?.Name ?? nsgName, newNetworkSecurityGroup?.ResourceGroup ?? resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateNetworkSecurityGroup", "Error creating Network Security Group [{0}] in resource group [{1}].  Error [{2}]", nsgName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("CreateNetworkSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }



        /// <summary>
        /// Sends a DELETE to the group's plain URL. bSkipAsyncPoll is passed unchanged to
        /// ARMRESTOps.DeleteResource. This method adds only URL building, logging and exception
        /// handling.
        /// </summary>
        public bool DeleteNetworkSecurityGroup(string resourceGroup, string nsgName, bool bSkipAsyncPoll = false)
        {
            bool bOK = false;

            try
            {
                string requestUrl = GenerateNetworkSecurityGroupURL(resourceGroup, nsgName, false);
                AzureRESTAPIErrorResponse errorResponse;
                bOK = ARMRESTOps.DeleteResource(requestUrl, bSkipAsyncPoll, out errorResponse);
                if (bOK)
                {
                    AzureLogger.Debug("DeleteNetworkSecurityGroup", "Deleted network security group [{0}] in resource group [{1}]", nsgName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("DeleteNetworkSecurityGroup", "Error deleting network security group [{0}] in resource group [{1}].  Error [{2}]", nsgName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("DeleteNetworkSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

    }

}
