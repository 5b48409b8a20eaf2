/*
 * Reads, lists and creates subnets of a virtual network through ARMRESTOps, addressing each subnet
 * by resource group, network name and subnet name. URLs are built from the connection's management
 * endpoint, subscription and RESTAPIVersion. GetSubnet parses the JSON returned by GetSubnetJSON,
 * and CreateSubnet falls back to GetSubnet when the create reply is empty. Listing returns a first
 * page and a next link, which GetNextSubnets follows page by page until it is empty. Exceptions
 * inside each operation are caught, kept in LastErrorString and logged, and the method returns
 * false.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.Subnets
{
    public class SubnetRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Read every time a URL is built, so changing it affects all later requests from this
        /// instance.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        public SubnetRESTOps(
            IAzureConnection connection, 
            IAzureLogger logger = null, 
            ILastErrorInfoCallback lastErrorInfoCallback = null, 
            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        /// <summary>
        /// Builds the URL of one subnet as a child of its network: for group rg1, network vnet1 and
        /// subnet sn1 the path ends in
        /// .../virtualNetworks/vnet1/subnets/sn1?api-version=&lt;RESTAPIVersion&gt;. The endpoint
        /// is joined straight to "subscriptions/", so it must end with a slash, and names are
        /// inserted without URL encoding.
        /// </summary>
        protected internal string GenerateSubnetURL(
            string resourceGroup, 
            string vnetName, 
            string subnetName)
        {
            return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/resourceGroups/{resourceGroup}" +
                $"/providers/Microsoft.Network/virtualNetworks/{vnetName}" +
                $"/subnets/{subnetName}" +
                $"?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Fetches one subnet's raw JSON. subnetJSON stays null unless the read succeeds, and an
        /// exception becomes a false return with its message in LastErrorString.
        /// </summary>
        public bool GetSubnetJSON(
            string resourceGroup, 
            string vnetName,
            string subnetName,
            out string subnetJSON)
        {
            subnetJSON = null;
            bool bRet = false;

            try
            {
                string url = GenerateSubnetURL(resourceGroup, vnetName, subnetName);

                bRet = ARMRESTOps.GetResource(url, out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    subnetJSON = resultJSON;

                    AzureLogger.Debug(nameof(GetSubnetJSON), "Successfully got subnet [{0}] for vnet [{1}] in resource group [{2}]",
                        subnetName, vnetName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(GetSubnetJSON), "Failed to get subnet [{0}] for vnet [{1}] in resource group [{2}].  Error [{3}]",
                        subnetName, vnetName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubnetJSON), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Typed wrapper over GetSubnetJSON: the request outcome is logged there, and this method
        /// adds only Subnet.FromJSON. Its exceptions are caught, so the call returns false with
        /// subnet null.
        /// </summary>
        public bool GetSubnet(
            string resourceGroup, 
            string vnetName,
            string subnetName,
            out Subnet subnet)
        {
            subnet = null;
            bool bRet = false;

            try
            {
                bRet = GetSubnetJSON(resourceGroup, vnetName, subnetName, out string resultJSON);

                if (bRet)
                {
                    subnet = Subnet.FromJSON(resultJSON);
                }
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubnet), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Builds the URL that lists all subnets of one network. Unlike the network and prefix list
        /// URLs there is no subscription-wide form, so resourceGroup and vnetName always go into
        /// the path.
        /// </summary>
        protected internal string GenerateListURL(
            string resourceGroup,
            string vnetName)
        {
            return $"{AzConnection.GetManagementEndPoint()}" +
                $"subscriptions/{AzConnection.GetSubscriptionId()}" +
                $"/resourceGroups/{resourceGroup}" +
                $"/providers/Microsoft.Network/virtualNetworks/{vnetName}/subnets" +
                $"?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Fetches the first page of a network's subnets. On success subnets may still be null,
        /// which is logged as a count of 0. nextLink is empty when there are no further pages;
        /// otherwise hand it to GetNextSubnets.
        /// </summary>
        public bool GetSubnets(
            string resourceGroup,
            string vnetName,
            out List<Subnet> subnets,
            out string nextLink)
        {
            subnets = null;
            nextLink = null;
            bool bRet = false;

            try
            {
                AzureLogger.Debug(nameof(GetSubnets),
                    "Getting subnets for vnet [{0}] in resource group [{1}]", vnetName, resourceGroup);

                string url = GenerateListURL(resourceGroup, vnetName);

                bRet = ARMRESTOps.ListResources(url, 
                    out string resultJSON, out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<Subnet> subnetResult = ListResponse<Subnet>.FromJSON(resultJSON);

                    subnets = subnetResult.ResponseList;
                    nextLink = subnetResult.NextLink;

                    AzureLogger.Debug(nameof(GetSubnets),
                        "Successfully got [{0}] subnets for vnet [{1}] in resource group [{2}].  NextLink=[{3}]",
                        subnets?.Count ?? 0, vnetName, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetSubnets),
                        "Failed to get subnets for vnet [{0}] in resource group [{1}].  Error [{2}]",
                        vnetName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSubnets), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Uses nextLink as the complete request URL and, on success, overwrites it with the link
        /// to the following page, so a caller loops until it is empty. A failed call leaves
        /// nextLink as it was. resourceGroup and vnetName only feed the log messages.
        /// </summary>
        public bool GetNextSubnets(
            string resourceGroup,
            string vnetName,
            ref string nextLink,
            out List<Subnet> subnets)
        {
            subnets = null;
            bool bRet = false;

            try
            {
                AzureLogger.Debug(nameof(GetNextSubnets),
                    "Getting next page of subnets for vnet [{0}] in resource group [{1}]",
                    vnetName, resourceGroup);

                bRet = ARMRESTOps.ListResources(
                    nextLink, out string resultJSON, 
                    out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    ListResponse<Subnet> subnetResult = ListResponse<Subnet>.FromJSON(resultJSON);

                    subnets = subnetResult.ResponseList;
                    nextLink = subnetResult.NextLink;

                    AzureLogger.Debug(nameof(GetNextSubnets),
                        "Successfully got [{0}] subnets for vnet [{1}] in resource group [{2}].  NextLink=[{3}]",
                        subnets?.Count ?? 0,
                        vnetName,
                        resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error(nameof(GetNextSubnets),
                        "Failed to get subnets for vnet [{0}] in resource group [{1}].  Error [{2}]",
                        vnetName, resourceGroup, LastErrorString);
                }
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNextSubnets), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Creates a subnet at the URL built from resourceGroup, vnetName and subnetName, sending
        /// subnetSpec.ToJSON() as the body. A null subnetSpec throws inside the try and gives
        /// false.
        /// </summary>
        internal bool CreateSubnet(
            string resourceGroup,
            string vnetName,
            string subnetName,
            Subnet subnetSpec,
            out Subnet newSubnet)
        {
            newSubnet = null;
            bool bRet = false;

            try
            {
                string url = GenerateSubnetURL(resourceGroup, vnetName, subnetName);

                bRet = ARMRESTOps.CreateResource(
                    url, subnetSpec.ToJSON(), out string resultJSON,
                    out AzureRESTAPIErrorResponse azureError);

                if (bRet)
                {
                    // With an empty reply body the subnet is read back through GetSubnet. The
                    // log lines take the group and name from subnetSpec, not from the
                    // resourceGroup and subnetName parameters.
                    if (string.IsNullOrEmpty(resultJSON))
                    {
                        bRet = GetSubnet(resourceGroup, vnetName, subnetName, out newSubnet);
                    }
                    else
                    {
                        newSubnet = Subnet.FromJSON(resultJSON);
                    }

                    AzureLogger.Debug(nameof(CreateSubnet),
                        "Created subnet [{0}] for vnet [{1}] in resource group [{2}]",
                        subnetSpec.Name, vnetName, subnetSpec.ResourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreateSubnet),
                        "Error creating subnet [{0}] for vnet [{1}] in resource group [{2}].  Error [{3}]",
                        subnetSpec.Name, vnetName, subnetSpec.ResourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreateSubnet), "Exception - [{0}]", ex.ToString());
                bRet = false;
            }

            return bRet;
        }
    }
}
