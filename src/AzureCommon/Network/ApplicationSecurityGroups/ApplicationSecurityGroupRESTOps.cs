/*
 * Handles the application security group (ASG) calls to the resource-management REST interface. It
 * follows the same pattern as the network security group operations, but its single-resource URL
 * has no expand option. Each method builds a URL from the connection and the API version, calls
 * ARMRESTOps, logs the result and returns a bool. It catches exceptions instead of letting them
 * escape. The ID overloads parse the resource ID with AzureUtils and delegate to the name-based
 * overloads. The typed getter wraps the JSON getter. Paging uses a first-page call followed by
 * repeated next-link calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.ApplicationSecurityGroups
{
    /// <summary>
    /// One instance shares its connection, logger and LastErrorString across every call. Concurrent
    /// calls on the same instance can overwrite each other's LastErrorString.
    /// </summary>
    public class ApplicationSecurityGroupRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Appended to the group URL and to both list URLs. It can be changed per instance through
        /// the public setter.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        /// <summary>
        /// Only the connection is required. The optional logger, error callback and cancellation
        /// source go straight to ARMRESTOpsBase.
        /// </summary>
        public ApplicationSecurityGroupRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null, CancellationTokenSource cancellationTokenSource = null) 
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource) { }

        /// <summary>
        /// Always produces a plain resource URL with only api-version in the query. For example,
        /// group "rg1" and name "app" give
        /// "{endpoint}subscriptions/{sub}/resourceGroups/rg1/providers/Microsoft.Network/applicationSecurityGroups/app?api-version=...".
        /// The endpoint must end with a slash.
        /// </summary>
        protected internal string GenerateApplicationSecurityGroupURL(string resourceGroup, string asgName)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/applicationSecurityGroups/{3}?api-version={4}",
                AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), resourceGroup, asgName, RESTAPIVersion);
        }


        /// <summary>
        /// Splits the resource ID with AzureUtils into a name and a resource group, then forwards
        /// both to the three-argument overload, which does the request and the logging.
        /// </summary>
        public bool GetApplicationSecurityGroupJSON(string asgResourceId, out string applicationSecurityGroupJSON)
        {
            string asgName;
            string resourceGroup;
            AzureUtils.GetResourceNameAndGroupFromID(asgResourceId, out resourceGroup, out asgName);
            return GetApplicationSecurityGroupJSON(resourceGroup, asgName, out applicationSecurityGroupJSON);
        }

        /// <summary>
        /// Returns the unparsed body. The out value is null unless the GET succeeds, and any
        /// exception becomes a false return.
        /// </summary>
        public bool GetApplicationSecurityGroupJSON(string resourceGroup, string asgName, out string applicationSecurityGroupJSON)
        {
            applicationSecurityGroupJSON = null;
            bool bOK = false;

            try
            {
                string requestUrl = GenerateApplicationSecurityGroupURL(resourceGroup, asgName);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // Only the bool result is examined. errorResponse is received here but not passed
                // on to the caller.
                bOK = ARMRESTOps.GetResource(requestUrl, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    applicationSecurityGroupJSON = jsonResponse;
                    AzureLogger.Debug("GetApplicationSecurityGroupJSON", "Successfully got application security group [{0}] from resource group [{1}]", asgName, resourceGroup);
                }
                else
                {
                    // LastErrorString is not set in this method. The log shows the value it
                    // already holds at this point.
                    AzureLogger.Error("GetApplicationSecurityGroupJSON", "Failed to get application security group [{0}] in resource group [{1}].  Error [{2}]", asgName, resourceGroup, LastErrorString);
                }

            }
            catch (Exception e)
            {
                // The exception message goes into LastErrorString for the caller, and the full
                // exception text goes to the error log.
                LastErrorString = e.Message;
                AzureLogger.Error("GetApplicationSecurityGroupJSON", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// Resource-ID form of the typed getter. It uses the same split-and-forward pattern as the
        /// JSON variant.
        /// </summary>
        public bool GetApplicationSecurityGroup(string asgResourceId, out Models.ApplicationSecurityGroup applicationSecurityGroup)
        {
            string asgName;
            string resourceGroup;
            AzureUtils.GetResourceNameAndGroupFromID(asgResourceId, out resourceGroup, out asgName);

            return GetApplicationSecurityGroup(resourceGroup, asgName, out applicationSecurityGroup);
        }

        /// <summary>
        /// Depends on GetApplicationSecurityGroupJSON for the request and its logging. It only adds
        /// the FromJSON step, and a parse failure there ends in a false return with a null model.
        /// </summary>
        public bool GetApplicationSecurityGroup(string resourceGroup, string asgName, out Models.ApplicationSecurityGroup applicationSecurityGroup)
        {
            applicationSecurityGroup = null;
            bool bOK = false;

            try
            {
                string jsonResponse;
                bOK = GetApplicationSecurityGroupJSON(resourceGroup, asgName, out jsonResponse);
                if (bOK)
                {
                    applicationSecurityGroup = Models.ApplicationSecurityGroup.FromJSON(jsonResponse);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetApplicationSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// A null or empty resourceGroup lists the whole subscription. Any other value adds
        /// "resourceGroups/{group}/" before "providers" to limit the list to that group.
        /// </summary>
        protected internal string GenerateListURL(string resourceGroup)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                return string.Format("{0}subscriptions/{1}/providers/Microsoft.Network/applicationSecurityGroups?api-version={2}",
                    AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), RESTAPIVersion);
            }

            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/applicationSecurityGroups?api-version={3}",
                AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), resourceGroup, RESTAPIVersion);
        }

        /// <summary>
        /// Fetches the first page of a listing. On success, asgs holds that page's items and
        /// nextLink holds the continuation URL, which is null or empty when there are no further
        /// pages. Both stay null if the request fails or the parse throws.
        /// </summary>
        public bool GetApplicationSecurityGroups(string resourceGroup, out List<Models.ApplicationSecurityGroup> asgs, out string nextLink)
        {
            asgs = null;
            nextLink = null;
            bool bOK = false;
            try
            {
                // This label appears only in log messages. GenerateListURL still receives the
                // original argument.
                string resourceGroupToUse = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetApplicationSecurityGroups", "Getting asgs in resource group [{0}]", resourceGroupToUse);

                string requestUrl = GenerateListURL(resourceGroup);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                bOK = ARMRESTOps.ListResources(requestUrl, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    // ListResponse supplies the page's items and continuation link. The log uses
                    // ?. and ?? 0 because the list may be absent.
                    ListResponse<Models.ApplicationSecurityGroup> listResponse = ListResponse<Models.ApplicationSecurityGroup>.FromJSON(jsonResponse);
                    asgs = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;
                    AzureLogger.Debug("GetApplicationSecurityGroups", "Successfully got [{0}] asgs in resource group [{1}].  NextLink=[{2}]",
                        asgs?.Count ?? 0, resourceGroupToUse, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetApplicationSecurityGroups", "Failed to get asgs in resource group [{0}].  Error [{1}]", resourceGroupToUse, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetApplicationSecurityGroups", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// Continues a listing. The nextLink passed in is the request URL. On success it is
        /// replaced by the following page's link, ready for the next call. When it comes back null
        /// or empty, the listing is complete. If the call fails or throws, nextLink is left
        /// unchanged, so the same page can be tried again.
        /// </summary>
        public bool GetNextApplicationSecurityGroups(string resourceGroup, ref string nextLink, out List<Models.ApplicationSecurityGroup> asgs)
        {
            asgs = null;
            
            bool bOK = false;
            try
            {
                string resourceGroupToUse = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug("GetNextApplicationSecurityGroups", "Getting next page of asgs in resource group [{0}]", resourceGroupToUse);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // The continuation link is used as the full URL, with nothing appended.
                // resourceGroup is used only in the log messages.
                bOK = ARMRESTOps.ListResources(nextLink, out jsonResponse, out errorResponse);
                if (bOK)
                {
                    ListResponse<Models.ApplicationSecurityGroup> listResponse = ListResponse<Models.ApplicationSecurityGroup>.FromJSON(jsonResponse);
                    asgs = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;
                    AzureLogger.Debug("GetNextApplicationSecurityGroups", "Successfully got [{0}] asgs in resource group [{1}].  NextLink=[{2}]",
                        asgs?.Count ?? 0, resourceGroupToUse, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextApplicationSecurityGroups", "Failed to get asgs for in resource group [{0}].  Error [{1}]", resourceGroupToUse, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextApplicationSecurityGroups", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }


        /// <summary>
        /// Sends asgSpec, serialized by ToJSON, to the group URL. The result is parsed from the
        /// response body, or fetched with a separate GET when the body is empty. Failures and
        /// exceptions return false, and asgSpec must not be null.
        /// </summary>
        internal bool CreateApplicationSecurityGroup(string resourceGroup, string asgName, Models.ApplicationSecurityGroup asgSpec, out Models.ApplicationSecurityGroup newApplicationSecurityGroup)
        {
            newApplicationSecurityGroup = null;
            bool bOK = false;

            try
            {
                string requestUrl = GenerateApplicationSecurityGroupURL(resourceGroup, asgName);
                string jsonResponse;
                AzureRESTAPIErrorResponse errorResponse;
                // A null asgSpec throws at ToJSON, and the catch below turns that into a false
                // return.
                bOK = ARMRESTOps.CreateResource(requestUrl, asgSpec.ToJSON(), out jsonResponse, out errorResponse);
                if (bOK)
                {

                    // Operation can return empty body if it is complete on the create call.
                    if (string.IsNullOrEmpty(jsonResponse))
                    {
                        // The follow-up GET supplies the created group when the create call
                        // returned no body.
                        bOK = GetApplicationSecurityGroup(resourceGroup, asgName, out newApplicationSecurityGroup);
                    }
                    else
                    {
                        newApplicationSecurityGroup = Models.ApplicationSecurityGroup.FromJSON(jsonResponse);
                    }
                    // The logged name and resource group are read from the returned model when there
                    // is one, otherwise from the arguments. ResourceGroup in the model is derived from its Id.
                    AzureLogger.Debug("CreateApplicationSecurityGroup", "Created application security group [{0}] in resource group [{1}]", newApplicationSecurityGroup?.Name ?? asgName, newApplicationSecurityGroup?.ResourceGroup ?? resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateApplicationSecurityGroup", "Error creating application security group [{0}] in resource group [{1}].  Error [{2}]", asgName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("CreateApplicationSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }



        /// <summary>
        /// Issues a DELETE to the group's URL. bSkipAsyncPoll is forwarded unchanged to
        /// ARMRESTOps.DeleteResource. The return value reports only what that call reported, or
        /// false on an exception.
        /// </summary>
        public bool DeleteApplicationSecurityGroup(string resourceGroup, string asgName, bool bSkipAsyncPoll = false)
        {
            bool bOK = false;

            try
            {
                string requestUrl = GenerateApplicationSecurityGroupURL(resourceGroup, asgName);
                AzureRESTAPIErrorResponse errorResponse;
                bOK = ARMRESTOps.DeleteResource(requestUrl, bSkipAsyncPoll, out errorResponse);
                if (bOK)
                {
                    AzureLogger.Debug("DeleteApplicationSecurityGroup", "Deleted network security group [{0}] in resource group [{1}]", asgName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("DeleteApplicationSecurityGroup", "Error deleting network security group [{0}] in resource group [{1}].  Error [{2}]", asgName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("DeleteApplicationSecurityGroup", "Exception - [{0}]", e.ToString());
                bOK = false;
            }

            return bOK;
        }

    }
}
