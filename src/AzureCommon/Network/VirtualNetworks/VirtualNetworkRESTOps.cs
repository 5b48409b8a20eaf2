/*
 * Reads, lists, creates, updates and deletes virtual networks through ARMRESTOps. Every operation
 * first builds its URL from the connection's management endpoint, subscription, resource group and
 * RESTAPIVersion. It then sends the request and turns the JSON reply into VirtualNetwork models.
 * Callers holding a full resource ID use overloads that split it into group and name and call the
 * group-and-name versions. Listing takes two steps: GetVirtualNetworks returns the first page plus
 * a next link, and GetNextVirtualNetworks is called with that link until it comes back empty.
 * Inside each operation, exceptions are caught, their message is kept in LastErrorString, the full
 * exception is logged and the method returns false.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.VirtualNetworks
{
    public class VirtualNetworkRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Read each time a URL is built, so setting it changes the api-version query value of
        /// every later request from this instance.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        public VirtualNetworkRESTOps(
            IAzureConnection connection, 
            IAzureLogger logger = null, 
            ILastErrorInfoCallback lastErrorInfoCallback = null, 
            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        /// <summary>
        /// Builds the URL of one virtual network. The management endpoint is joined directly to
        /// "subscriptions/", so it must already end with a slash. With bInstanceView true,
        /// $expand=virtualMachine,networkSecurityGroup goes ahead of api-version: for group rg1 and
        /// network vnet1 the tail is
        /// .../resourceGroups/rg1/providers/Microsoft.Network/virtualNetworks/vnet1?$expand=virtualMachine,networkSecurityGroup&amp;api-version=&lt;RESTAPIVersion&gt;.
        /// Without it the tail is just ?api-version=&lt;RESTAPIVersion&gt;. Names are inserted as
        /// given, without URL encoding.
        /// </summary>
        protected internal string GenerateVirtualNetworkURL(
            string resourceGroup, 
            string vNetName, 
            bool bInstanceView)
        {
            string expandString = bInstanceView ? "$expand=virtualMachine,networkSecurityGroup&" : "";
            return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/resourceGroups/{resourceGroup}" +
                $"/providers/Microsoft.Network/virtualNetworks/{vNetName}" +
                $"?{expandString}api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Resource-ID form of the JSON getter. The ID is split by
        /// AzureUtils.GetResourceNameAndGroupFromID outside any try block, so an exception from
        /// that call reaches the caller instead of becoming a false return.
        /// </summary>
        public bool GetVirtualNetworkJSON(
            string vNetResourceId,
            bool bExpandChildProperties,
            out string virtualNetworkJSON)
        {
            AzureUtils.GetResourceNameAndGroupFromID(
                vNetResourceId,
                out string resourceGroup,
                out string vNetName);

            return GetVirtualNetworkJSON(resourceGroup, vNetName, bExpandChildProperties, out virtualNetworkJSON);
        }

        /// <summary>
        /// Fetches the raw JSON of one virtual network; bExpandChildProperties selects the $expand
        /// query. virtualNetworkJSON stays null unless the read succeeds, and any exception becomes
        /// a false return with its message in LastErrorString. GetVirtualNetwork, and through it
        /// the create and update read-backs, all go through here.
        /// </summary>
        public bool GetVirtualNetworkJSON(
            string resourceGroup, 
            string vNetName, 
            bool bExpandChildProperties, 
            out string virtualNetworkJSON)
        {
            virtualNetworkJSON = null;
            bool bRet = false;

            try
            {
                string url = GenerateVirtualNetworkURL(resourceGroup, vNetName, bExpandChildProperties);

                bRet = ARMRESTOps.GetResource(url, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    virtualNetworkJSON = resultJSON;

                    AzureLogger.Debug(nameof(GetVirtualNetworkJSON),
                        "Successfully got virtual network [{0}] from resource group [{1}]",
                        vNetName,
                        resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(GetVirtualNetworkJSON),
                        "Failed to get virtual network [{0}] in resource group [{1}].  Error [{2}]",
                        vNetName,
                        resourceGroup,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetVirtualNetworkJSON), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Resource-ID form of GetVirtualNetwork; as with the JSON overload, the ID is split before
        /// any exception handling.
        /// </summary>
        public bool GetVirtualNetwork(
            string vNetResourceId,
            bool bExpandChildProperties,
            out VirtualNetwork virtualNetwork)
        {
            AzureUtils.GetResourceNameAndGroupFromID(
                vNetResourceId,
                out string resourceGroup,
                out string vNetName);

            return GetVirtualNetwork(resourceGroup, vNetName, bExpandChildProperties, out virtualNetwork);
        }

        /// <summary>
        /// Typed getter layered on GetVirtualNetworkJSON: success and failure logging come from
        /// that call, and this method only parses the reply with VirtualNetwork.FromJSON. A parse
        /// exception is caught here, so the result is false and virtualNetwork stays null.
        /// </summary>
        public bool GetVirtualNetwork(
            string resourceGroup, 
            string vNetName, 
            bool bExpandChildProperties,
            out VirtualNetwork virtualNetwork)
        {
            virtualNetwork = null;
            bool bRet = false;

            try
            {
                bRet = GetVirtualNetworkJSON(resourceGroup, vNetName, bExpandChildProperties, out string resultJSON);

                if (bRet)
                {
                    virtualNetwork = VirtualNetwork.FromJSON(resultJSON);
                }
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetVirtualNetwork), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Builds the list URL. A null or empty resourceGroup drops the resourceGroups segment,
        /// giving a subscription-wide list; otherwise only that group's networks are listed. No
        /// $expand is ever added here.
        /// </summary>
        protected internal string GenerateListURL(
            string resourceGroup)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                return $"{AzConnection.GetManagementEndPoint()}" +
                    $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                    $"/providers/Microsoft.Network/virtualNetworks" +
                    $"?api-version={RESTAPIVersion}";
            }
            else
            { 
                return $"{AzConnection.GetManagementEndPoint()}" +
                    $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                    $"/resourceGroups/{resourceGroup}" +
                    $"/providers/Microsoft.Network/virtualNetworks" +
                    $"?api-version={RESTAPIVersion}";
            }
        }

        /// <summary>
        /// Fetches the first page of virtual networks. On success vnets and nextLink come from the
        /// parsed ListResponse. vnets may still be null, which the log reports as 0, and an empty
        /// nextLink means there are no more pages. Pass a non-empty nextLink to
        /// GetNextVirtualNetworks to continue.
        /// </summary>
        public bool GetVirtualNetworks(
            string resourceGroup,
            out List<VirtualNetwork> vnets,
            out string nextLink)
        {
            vnets = null;
            nextLink = null;
            bool bRet = false;

            try
            {
                // Label used only in log text, so an empty group reads as a subscription-wide
                // search.
                string rgStr = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;

                AzureLogger.Debug(nameof(GetVirtualNetworks), "Getting virtual networks in resource group [{0}]", rgStr);

                string url = GenerateListURL(resourceGroup);

                bRet = ARMRESTOps.ListResources(url, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<VirtualNetwork> vnetResults = ListResponse<VirtualNetwork>.FromJSON(resultJSON);

                    vnets = vnetResults.ResponseList;
                    nextLink = vnetResults.NextLink;

                    // The NextLink value logged is a true/false flag for whether another page
                    // exists, not the link itself.
                    AzureLogger.Debug(nameof(GetVirtualNetworks),
                        "Successfully got [{0}] virtual networks in resource group [{1}].  NextLink=[{2}]",
                        vnets?.Count ?? 0,
                        rgStr,
                        !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetVirtualNetworks),
                        "Failed to get virtual networks in resource group [{0}].  Error [{1}]",
                        rgStr,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetVirtualNetworks), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Uses nextLink as the full request URL and, on success, replaces it with the link to the
        /// page after it, so a loop can call this until nextLink is empty. On failure nextLink is
        /// left untouched, so the same page can be requested again. resourceGroup only feeds the
        /// log text and does not affect the request.
        /// </summary>
        public bool GetNextVirtualNetworks(
            string resourceGroup,
            ref string nextLink,
            out List<VirtualNetwork> vnets)
        {
            vnets = null;
            bool bRet = false;

            try
            {
                string rgStr = string.IsNullOrEmpty(resourceGroup) ? "All resource groups" : resourceGroup;

                AzureLogger.Debug(nameof(GetNextVirtualNetworks), "Getting next page of virtual networks in resource group [{0}]", rgStr);

                bRet = ARMRESTOps.ListResources(nextLink, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<VirtualNetwork> vnetResults = ListResponse<VirtualNetwork>.FromJSON(resultJSON);

                    vnets = vnetResults.ResponseList;
                    nextLink = vnetResults.NextLink;

                    AzureLogger.Debug(nameof(GetNextVirtualNetworks),
                        "Successfully got [{0}] virtual networks in resource group [{1}].  NextLink=[{2}]",
                        vnets?.Count ?? 0,
                        rgStr,
                        !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetNextVirtualNetworks),
                        "Failed to get virtual networks in resource group [{0}].  Error [{1}]",
                        rgStr,
                        LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNextVirtualNetworks), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Creates the network at its non-expanded URL with vNetSpec.ToJSON() as the body. A null
        /// vNetSpec throws inside the try and yields false.
        /// </summary>
        internal bool CreateVirtualNetwork(
            string resourceGroup,
            string vNetName,
            VirtualNetwork vNetSpec,
            out VirtualNetwork newVirtualNetwork)
        {
            newVirtualNetwork = null;
            bool bRet = false;

            try
            {
                string url = GenerateVirtualNetworkURL(resourceGroup, vNetName, false);

                bRet = ARMRESTOps.CreateResource(
                    url, vNetSpec.ToJSON(), out string resultJSON,
                    out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    // An empty reply body leaves nothing to parse, so the new network is read back
                    // by group and name through GetVirtualNetwork.
                    if (string.IsNullOrEmpty(resultJSON))
                    {
                        bRet = GetVirtualNetwork(resourceGroup, vNetName, false, out newVirtualNetwork);
                    }
                    else
                    {
                        newVirtualNetwork = VirtualNetwork.FromJSON(resultJSON);
                    }

                    AzureLogger.Debug(nameof(CreateVirtualNetwork), "Created Virtual Network [{0}] in resource group [{1}]",
                        vNetName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreateVirtualNetwork), "Error creating Virtual Network [{0}] in resource group [{1}].  Error [{2}]",
                        vNetName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreateVirtualNetwork), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Sends updateSpecJSON as given to ARMRESTOps.UpdateResource for the network URL; the
        /// string is not checked or parsed here. The returned model is parsed from the reply, or
        /// re-read with GetVirtualNetwork when the reply is empty, the same pattern as
        /// CreateVirtualNetwork.
        /// </summary>
        public bool UpdateVirtualNetwork(
            string resourceGroup,
            string vnetName,
            string updateSpecJSON,
            out VirtualNetwork virtualNetwork)
        {
            virtualNetwork = null;
            bool bRet = false;

            try
            {
                string url = GenerateVirtualNetworkURL(resourceGroup, vnetName, false);

                bRet = ARMRESTOps.UpdateResource(url, updateSpecJSON, 
                    out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    if (string.IsNullOrEmpty(resultJSON))
                    {
                        bRet = GetVirtualNetwork(resourceGroup, vnetName, false, out virtualNetwork);
                    }
                    else
                    {
                        virtualNetwork = VirtualNetwork.FromJSON(resultJSON);
                    }

                    AzureLogger.Debug(nameof(UpdateVirtualNetwork),
                        "Updated virtual network [{0}] in resource group [{1}]",
                        vnetName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(UpdateVirtualNetwork),
                        "Error updating network interface [{0}] in resource group [{1}].  Error [{2}]",
                        vnetName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(UpdateVirtualNetwork), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Deletes the network at its non-expanded URL, forwarding bSkipAsyncPoll unchanged to
        /// ARMRESTOps.DeleteResource. The delete result is returned as is; only an exception
        /// changes it to false.
        /// </summary>
        public bool DeleteVirtualNetwork(
            string resourceGroup, 
            string virtualNetworkName,
            bool bSkipAsyncPoll = false)
        {
            bool bRet = false;

            try
            {
                string url = GenerateVirtualNetworkURL(resourceGroup, virtualNetworkName, false);

                bRet = ARMRESTOps.DeleteResource(url, bSkipAsyncPoll, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    AzureLogger.Debug(nameof(DeleteVirtualNetwork), "Deleted virtual network [{0}] in resource group [{1}]",
                        virtualNetworkName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(DeleteVirtualNetwork), "Error deleting virtual network [{0}] in resource group [{1}].  Error [{2}]",
                        virtualNetworkName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(DeleteVirtualNetwork), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

    }
}
