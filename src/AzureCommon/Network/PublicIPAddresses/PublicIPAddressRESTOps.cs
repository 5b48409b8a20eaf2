/*
 * Manages public IP addresses through the resource manager REST interface: single reads, paged
 * listing, create, update and delete. GeneratePublicIPAddressURL targets one named address and can
 * expand its IP configuration, while GenerateListURL targets either a resource group or the whole
 * subscription. Listing is paged: GetPublicIPAddresses returns the first page and a next link,
 * which the caller passes to GetNextPublicIPAddresses for each further page. Create and update
 * read the address back when the service returns no body. Every operation catches exceptions,
 * keeps the message in LastErrorString and returns false.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using Microsoft.Rest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.PublicIPAddresses
{
    /// <summary>
    /// Holds no state of its own; list paging state lives entirely in the nextLink string that the
    /// caller keeps between calls.
    /// </summary>
    public class PublicIPAddressRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// PublicIPAddress ARM JSON schema version
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        /// <summary>
        /// Construct PublicIPAddress REST ops
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        /// <param name="lastErrorInfoCallback"></param>
        /// <param name="cancellationTokenSource"></param>
        public PublicIPAddressRESTOps(IAzureConnection connection,
                            IAzureLogger logger = null,
                            ILastErrorInfoCallback lastErrorInfoCallback = null,
                            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }


        /// <summary>
        /// Generate the URI for the publicIPAddress
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="publicIPAddressName"></param>
        /// <param name="bInstanceView"></param>
        /// <returns></returns>
        protected internal string GeneratePublicIPAddressURL(string resourceGroup, string publicIPAddressName, bool bInstanceView)
        {
            // With expansion on, the query becomes
            // "?$expand=ipConfiguration&api-version=2022-01-01"; with it off, the query is just
            // "?api-version=2022-01-01". The trailing "&" in the expand pair separates the two
            // pairs.
            string instanceViewString = bInstanceView ? "$expand=ipConfiguration&" : "";
            // Example: group "rg1", name "pip1" and no expansion give the endpoint,
            // "subscriptions/", the subscription id, then
            // "/resourceGroups/rg1/providers/Microsoft.Network/publicIPAddresses/pip1?api-version=2022-01-01".
            // The endpoint is joined directly to "subscriptions", so it must end with a slash.
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/publicIPAddresses/{3}?{4}api-version={5}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        publicIPAddressName,
                                        instanceViewString,
                                        this.RESTAPIVersion);

        }

        /// <summary>
        /// Get the JSON for the publicIPAddress
        /// </summary>
        /// <param name="pubIPResourceId"></param>
        /// <param name="bExpandChildProperties"></param>
        /// <param name="publicIPAddressJSON"></param>
        /// <returns></returns>
        public bool GetPublicIPAddressJSON(string pubIPResourceId, bool bExpandChildProperties, out string publicIPAddressJSON)
        {
            // The group and name parsed from the id are forwarded unchecked, so logging and error
            // handling all happen in the overload below.
            AzureUtils.GetResourceNameAndGroupFromID(pubIPResourceId, out string resourceGroup, out string publicIPAddressName);
            return (this.GetPublicIPAddressJSON(resourceGroup, publicIPAddressName, bExpandChildProperties, out publicIPAddressJSON));
        }

        /// <summary>
        /// Get the JSON for the publicIPAddress
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddressName">Name of the publicIPAddress</param>
        /// <param name="publicIPAddressJSON">[OUT] publicIPAddress JSON, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetPublicIPAddressJSON(string resourceGroup, 
                                            string publicIPAddressName,
                                            bool bExpandChildProperties,
                                            out string publicIPAddressJSON)
        {
            publicIPAddressJSON = null;
            bool bSuccess = false;

            try
            {
                // bExpandChildProperties only controls whether the expand query is added.
                string getPublicIPAddressUri = GeneratePublicIPAddressURL(resourceGroup, publicIPAddressName, bExpandChildProperties);
                // The error response is local and is dropped; the caller receives only the bool
                // and the JSON text.
                bSuccess = ARMRESTOps.GetResource(getPublicIPAddressUri, out string jsonString, out var errorResponse);
                if (bSuccess)
                {
                    publicIPAddressJSON = jsonString;
                    AzureLogger.Debug(nameof(GetPublicIPAddressJSON), "Successfully gotpublicIPAddress [{0}] from resource group [{1}]", publicIPAddressName, resourceGroup);
                }
                else
                {
                    // LastErrorString is logged as found; it is not assigned on this path.
                    AzureLogger.Error(nameof(GetPublicIPAddressJSON), "Failed to getpublicIPAddress [{0}] in resource group [{1}].  Error [{2}]",
                                                    publicIPAddressName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Only the message is saved for callers, while the log gets the full exception
                // text including the stack trace.
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPAddressJSON), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Get the publicIPAddress
        /// </summary>
        /// <param name="pubIPResourceId"></param>
        /// <param name="bExpandChildProperties"></param>
        /// <param name="publicIPAddress"></param>
        /// <returns></returns>
        public bool GetPublicIPAddress(string pubIPResourceId, bool bExpandChildProperties, out AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress publicIPAddress)
        {
            // Same id split as the JSON overload, forwarding to the group-and-name form.
            AzureUtils.GetResourceNameAndGroupFromID(pubIPResourceId, out string resourceGroup, out string publicIPAddressName);
            return (this.GetPublicIPAddress(resourceGroup, publicIPAddressName, bExpandChildProperties, out publicIPAddress));
        }

        /// <summary>
        /// Get the publicIPAddress
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddressName">Name of the publicIPAddress</param>
        /// <param name="publicIPAddress">[OUT] PublicIPAddress object, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetPublicIPAddress(string resourceGroup, 
                                        string publicIPAddressName,
                                        bool bExpandChildProperties,
                                        out AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress publicIPAddress)
        {
            publicIPAddress = null;
            bool bSuccess = false;

            try
            {
                // Request errors are logged inside GetPublicIPAddressJSON; this layer adds only
                // deserialization, and an exception from FromJSON is caught below, leaving
                // publicIPAddress null.
                bSuccess = GetPublicIPAddressJSON(resourceGroup, publicIPAddressName, bExpandChildProperties, out var publicIPAddressJSON);
                if (bSuccess)
                {
                    publicIPAddress = AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress.FromJSON(publicIPAddressJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPAddress), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Get the uri for the listing
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <returns></returns>
        internal string GenerateListURL(string resourceGroup)
        {
            // A null or empty group widens the listing to the whole subscription; any other value
            // restricts it to that group.
            if (String.IsNullOrEmpty(resourceGroup))
            {
                return string.Format("{0}subscriptions/{1}/providers/Microsoft.Network/publicIPAddresses?api-version={2}",
                                    AzConnection.GetManagementEndPoint(),
                                    AzConnection.GetSubscriptionId(),
                                    this.RESTAPIVersion);
            }

            // Example: group "rg1" gives the endpoint, "subscriptions/", the subscription id, then
            // "/resourceGroups/rg1/providers/Microsoft.Network/publicIPAddresses?api-version=2022-01-01";
            // with no group the resourceGroups segment is left out. Lists have no expand option.
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/publicIPAddresses?api-version={3}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        this.RESTAPIVersion);
        }

        /// <summary>
        /// Get the publicIPAddresses list for resource group or subscription
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddresses">[OUT] list of publicIPAddress objects, if successful</param>
        /// <param name="nextLink">[OUT] link for next page, if any</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetPublicIPAddresses(string resourceGroup,
                                        out List<PublicIPAddress> publicIPAddresses,
                                        out string nextLink)
        {
            // Both out values are cleared first, so any failure returns a null list and a null
            // nextLink, which looks the same as having no further page.
            publicIPAddresses = null;
            nextLink = null;
            bool bSuccess = false;

            try
            {
                // The label is used only in log messages; the address is still built from the raw
                // resourceGroup, so null or empty means the whole subscription.
                string resourceGroupName = String.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug(nameof(GetPublicIPAddresses), "Getting public IP addresses in resource group [{0}]", resourceGroupName);
                string getPublicIPAddressesUri = GenerateListURL(resourceGroup);
                // Only the first page comes back from this call; later pages need
                // GetNextPublicIPAddresses with the nextLink set below.
                bSuccess = ARMRESTOps.ListResources(getPublicIPAddressesUri, out string jsonString, out var errorResponse);
                if (bSuccess)
                {
                    // ListResponse parses the page once and exposes both the items and the
                    // continuation link.
                    ListResponse<AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress> listResponse = ListResponse<PublicIPAddress>.FromJSON(jsonString);
                    publicIPAddresses = listResponse.ResponseList;
                    // The log below and the paging methods treat a null or empty nextLink as
                    // meaning that no further page was reported.
                    nextLink = listResponse.NextLink;
                    // The NextLink field logs only true or false for whether a link exists, not
                    // the link itself, and a null list is counted as 0.
                    AzureLogger.Debug(nameof(GetPublicIPAddresses), "Successfully got [{0}] public IP addresses in resource group [{1}].  NextLink=[{2}]", publicIPAddresses?.Count ?? 0, resourceGroupName, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetPublicIPAddresses), "Failed to get public IP addresses in resource group [{0}].  Error [{1}]",
                                                    resourceGroupName, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetPublicIPAddresses), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Get the next public IP address list page
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="nextLink">[IN/OUT] link for next page in, next link out, if any</param>
        /// <param name="publicIPAddresses">[OUT] list of public IP adress, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetNextPublicIPAddresses(string resourceGroup,
                                        ref string nextLink,
                                        out List<PublicIPAddress> publicIPAddresses)
        {
            // publicIPAddresses is cleared but nextLink keeps the value passed in, so after a
            // failure the same link can be used again.
            publicIPAddresses = null;
            bool bSuccess = false;

            try
            {
                // resourceGroup is used only for log text here; the request address comes entirely
                // from nextLink.
                string resourceGroupName = String.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;
                AzureLogger.Debug(nameof(GetNextPublicIPAddresses), "Getting next page of public IP asddresses in resource group [{0}]", resourceGroupName);
                // nextLink is used as the complete request address, so it must be a link returned
                // by an earlier list call, not a group name or a built address.
                bSuccess = ARMRESTOps.ListResources(nextLink, out string jsonString, out var errorResponse);
                if (bSuccess)
                {
                    ListResponse<AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress> listResponse = ListResponse<PublicIPAddress>.FromJSON(jsonString);
                    publicIPAddresses = listResponse.ResponseList;
                    // nextLink is overwritten only on success, so each successful call moves one
                    // page on. Example: page 1 gives link A; calling with A returns page 2 and
                    // replaces A with link B, or with an empty value when no further page is
                    // reported.
                    nextLink = listResponse.NextLink;
                    AzureLogger.Debug(nameof(GetNextPublicIPAddresses), "Successfully got [{0}] public IP addresses in resource group [{1}].  NextLink=[{2}]", publicIPAddresses?.Count ?? 0, resourceGroupName, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    // LastErrorString is logged as it stands; this path does not assign it.
                    AzureLogger.Error(nameof(GetNextPublicIPAddresses), "Failed to get public IP addresses in resource group [{0}].  Error [{1}]",
                                                    resourceGroupName, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNextPublicIPAddresses), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Create a new publicIPAddress from the specified spec
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddressName">Name of publicIPAddress</param>
        /// <param name="publicIPAddressCreateSpec">Spec to create the publicIPAddress</param>
        /// <param name="newPublicIPAddress">[OUT] newly created PublicIPAddress</param>
        /// <returns>true if successful, false otherwise</returns>
        internal bool CreatePublicIPAddress(string resourceGroup,
                                            string publicIPAddressName,
                                            AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress publicIPAddressCreateSpec,
                                            out AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress newPublicIPAddress)
        {
            newPublicIPAddress = null;
            bool bSuccess = false;

            try
            {
                // Create asks for no expansion, so the address carries only api-version.
                string createPublicIPAddressUri = GeneratePublicIPAddressURL(resourceGroup, publicIPAddressName, false);
                // The spec is serialized by its ToJSON method and sent as the body; payload gets
                // the response body, which may be empty.
                bSuccess = ARMRESTOps.CreateResource(createPublicIPAddressUri, publicIPAddressCreateSpec.ToJSON(), out string payload, out var errorResponse);
                if (bSuccess)
                {
                    // An empty body leads to a separate unexpanded read of the new address. That
                    // read's result becomes the result, so a failed read returns false.
                    if (string.IsNullOrEmpty(payload))
                    {
                        bSuccess = this.GetPublicIPAddress(resourceGroup, publicIPAddressName, false, out newPublicIPAddress);
                    }
                    else
                    {
                        newPublicIPAddress = AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress.FromJSON(payload);
                    }
                    AzureLogger.Debug(nameof(CreatePublicIPAddress), "Created PublicIPAddress [{0}] in resource group [{1}]", publicIPAddressName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreatePublicIPAddress), "Error creating PublicIPAddress [{0}] in resource group [{1}].  Error [{2}]",
                                                publicIPAddressName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreatePublicIPAddress), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Update the publicIPAddress
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddressName">Name of publicIPAddress</param>
        /// <param name="updateSpecJSON">JSON to specify the publicIPAddress update</param>
        /// <param name="publicIPAddress">[OUT] Updated PublicIPAddress</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool UpdatePublicIPAddress(string resourceGroup,
                                        string publicIPAddressName,
                                        string updateSpecJSON,
                                        out AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress publicIPAddress)
        {
            publicIPAddress = null;
            bool bSuccess = false;

            try
            {
                string uri = GeneratePublicIPAddressURL(resourceGroup, publicIPAddressName, false);
                // The update body is the caller's JSON sent unchanged, whereas create serializes a
                // model object.
                bSuccess = ARMRESTOps.UpdateResource(uri, updateSpecJSON, out string payload, out var errorResponse);
                if (bSuccess)
                {
                    // The read-back rule is the same as for create: an empty body means a separate
                    // GET, and if that read fails publicIPAddress stays null and the method
                    // returns false.
                    if (string.IsNullOrEmpty(payload))
                    {
                        bSuccess = this.GetPublicIPAddress(resourceGroup, publicIPAddressName, false, out publicIPAddress);
                    }
                    else
                    {
                        publicIPAddress = AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress.FromJSON(payload);
                    }
                    AzureLogger.Debug(nameof(UpdatePublicIPAddress), "Updated public IP address [{0}] in resource group [{1}]", publicIPAddressName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(UpdatePublicIPAddress), "Error updating public IP address [{0}] in resource group [{1}].  Error [{2}]",
                                                publicIPAddressName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(UpdatePublicIPAddress), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Delete a publicIPAddress
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="bSkipAsyncPoll"></param>
        /// <returns></returns>
        public bool DeletePublicIPAddress(string resourceId, bool bSkipAsyncPoll = false)
        {
            // Unlike the network interface delete, neither delete form here exposes the error
            // response; callers get only the bool.
            AzureUtils.GetResourceNameAndGroupFromID(resourceId, out string resourceGroup, out string publicIPAddressName);
            return (this.DeletePublicIPAddress(resourceGroup, publicIPAddressName, bSkipAsyncPoll));
        }

        /// <summary>
        /// Delete a publicIPAddress
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="publicIPAddressName">Name of publicIPAddress</param>
        /// <param name="bSkipAsyncPoll">true to skip any asynvhronous operation polling, false to let function handle polling</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool DeletePublicIPAddress(string resourceGroup,
                                             string publicIPAddressName,
                                             bool bSkipAsyncPoll = false)
        {
            bool bSuccess = false;

            try
            {
                string uri = GeneratePublicIPAddressURL(resourceGroup, publicIPAddressName, false);
                // bSkipAsyncPoll goes straight to DeleteResource, which alone decides how the
                // asynchronous delete is followed; the error response stays local.
                bSuccess = ARMRESTOps.DeleteResource(uri, bSkipAsyncPoll, out var errorResponse);
                if (bSuccess)
                {
                    AzureLogger.Debug(nameof(DeletePublicIPAddress), "Deleted public IP address [{0}] in resource group [{1}]", publicIPAddressName, resourceGroup);
                }
                else
                {
                    // LastErrorString is logged as found; this method does not set it before
                    // logging on this path.
                    AzureLogger.Error(nameof(DeletePublicIPAddress), "Error deleting public IP address [{0}] in resource group [{1}].  Error [{2}]",
                                                publicIPAddressName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept for callers, the full exception is logged, and the
                // result is forced to false.
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(DeletePublicIPAddress), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }
    }
}
