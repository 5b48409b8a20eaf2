/*
 * Fetches, creates, updates and deletes network interfaces through the resource manager REST
 * interface and maps the JSON to NetworkInterface models. GenerateNetworkInterfaceURL builds every
 * address from a resource group and an interface name, and can ask the service to expand child
 * properties. Get and delete also have a resource-id form that splits the id with AzureUtils and
 * forwards to the group-and-name form. Object getters sit on the JSON getter, and create and
 * update reuse the object getter to read the interface back when the service returns an empty
 * body. Failures surface as false, with exception messages kept in LastErrorString.
 */
using AzureSDKWrapper.AzureCommon.Network.Models;
using Microsoft.Rest;
using System;
using System.Diagnostics;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces
{
    /// <summary>
    /// Holds no state beyond the base class: each call builds a fresh address from the connection
    /// and makes one request, plus at most one read-back.
    /// </summary>
    public class NetworkInterfaceRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// NetworkInterface ARM JSON schema version
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-01-01";

        /// <summary>
        /// Construct network interface REST ops
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        /// <param name="lastErrorInfoCallback"></param>
        /// <param name="cancellationTokenSource"></param>
        public NetworkInterfaceRESTOps(IAzureConnection connection,
                            IAzureLogger logger = null,
                            ILastErrorInfoCallback lastErrorInfoCallback = null,
                            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }


        /// <summary>
        /// Generate the URI for the network interface
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="niName"></param>
        /// <param name="bInstanceView"></param>
        /// <returns></returns>
        protected internal string GenerateNetworkInterfaceURL(string resourceGroup, string niName, bool bInstanceView)
        {
            // When expansion is requested, the expand pair ends in "&" so that it joins straight
            // onto the api-version pair; otherwise nothing is inserted and the query starts with
            // api-version.
            string instanceViewString = bInstanceView ? "$expand=networkInterface,networkSecurityGroup&" : "";
            // Example: group "rg1", name "nic1" and expansion on give the endpoint,
            // "subscriptions/", the subscription id, then
            // "/resourceGroups/rg1/providers/Microsoft.Network/networkInterfaces/nic1?$expand=networkInterface,networkSecurityGroup&api-version=2022-01-01".
            // There is no list form here: empty names are inserted as they are.
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Network/networkInterfaces/{3}?{4}api-version={5}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        niName,
                                        instanceViewString,
                                        this.RESTAPIVersion);

        }

        /// <summary>
        /// Get the JSON for the network interface
        /// </summary>
        /// <param name="niResourceId"></param>
        /// <param name="bExpandChildProperties"></param>
        /// <param name="networkInterfaceJSON"></param>
        /// <returns></returns>
        public bool GetNetworkInterfaceJSON(string niResourceId, bool bExpandChildProperties, out string networkInterfaceJSON)
        {
            // The group and name parsed from the id are forwarded as they are, so the overload
            // below does all of the request work and logging.
            AzureUtils.GetResourceNameAndGroupFromID(niResourceId, out string resourceGroup, out string niName);
            return (this.GetNetworkInterfaceJSON(resourceGroup, niName, bExpandChildProperties, out networkInterfaceJSON));
        }

        /// <summary>
        /// Get the JSON for the network interface
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="niName">Name of the network interface</param>
        /// <param name="networkInterfaceJSON">[OUT] Network interface JSON, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetNetworkInterfaceJSON(string resourceGroup, 
                                            string niName,
                                            bool bExpandChildProperties,
                                            out string networkInterfaceJSON)
        {
            // Clearing the out value first means every failure, including an exception, returns
            // null JSON.
            networkInterfaceJSON = null;
            bool bSuccess = false;

            try
            {
                // bExpandChildProperties only decides whether the expand query is added, so
                // callers choose here between a plain document and an expanded one.
                string getNetworkInterfaceUri = GenerateNetworkInterfaceURL(resourceGroup, niName, bExpandChildProperties);
                // Only the bool and the JSON are used; the error response from GetResource stays
                // local to this method.
                bSuccess = ARMRESTOps.GetResource(getNetworkInterfaceUri, out string jsonString, out var errorResponse);
                if (bSuccess)
                {
                    networkInterfaceJSON = jsonString;
                    AzureLogger.Debug(nameof(GetNetworkInterfaceJSON), "Successfully got network interface [{0}] from resource group [{1}]", niName, resourceGroup);
                }
                else
                {
                    // LastErrorString is logged as it stands; this path does not assign it.
                    AzureLogger.Error(nameof(GetNetworkInterfaceJSON), "Failed to get network interface [{0}] in resource group [{1}].  Error [{2}]",
                                                    niName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Keeps only the message for callers, logs the full exception text, then forces a
                // false result.
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNetworkInterfaceJSON), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Get the network interface
        /// </summary>
        /// <param name="niResourceId"></param>
        /// <param name="bExpandChildProperties"></param>
        /// <param name="networkInterface"></param>
        /// <returns></returns>
        public bool GetNetworkInterface(string niResourceId, bool bExpandChildProperties, out AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface networkInterface)
        {
            // Same id splitting as the JSON overload, forwarding to the group-and-name form.
            AzureUtils.GetResourceNameAndGroupFromID(niResourceId, out string resourceGroup, out string niName);
            return (this.GetNetworkInterface(resourceGroup, niName, bExpandChildProperties, out networkInterface));
        }

        /// <summary>
        /// Get the network interface
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="niName">Name of the network interface</param>
        /// <param name="networkInterface">[OUT] NetworkInterface object, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetNetworkInterface(string resourceGroup, 
                                        string niName,
                                        bool bExpandChildProperties,
                                        out AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface networkInterface)
        {
            networkInterface = null;
            bool bSuccess = false;

            try
            {
                // Request errors are logged inside GetNetworkInterfaceJSON; this method adds only
                // deserialization, whose exceptions are caught below and leave networkInterface
                // null.
                bSuccess = GetNetworkInterfaceJSON(resourceGroup, niName, bExpandChildProperties, out var networkInterfaceJSON);
                if (bSuccess)
                {
                    networkInterface = AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface.FromJSON(networkInterfaceJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetNetworkInterface), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Create a new network interface from the specified JSON
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="niName">Name of network interface</param>
        /// <param name="niSpec">Spec for network interface to create</param>
        /// <param name="newNetworkInterface">[OUT] newly created NetworkInterface</param>
        /// <returns>true if successful, false otherwise</returns>
        internal bool CreateNetworkInterface(string resourceGroup,
                                            string niName,
                                            AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface niSpec,
                                            out AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface newNetworkInterface)
        {
            newNetworkInterface = null;
            bool bSuccess = false;

            try
            {
                // Create, update and delete never ask for expansion, so their addresses carry only
                // the api-version query.
                string createVMURI = GenerateNetworkInterfaceURL(resourceGroup, niName, false);
                // The spec object is turned into JSON by its own ToJSON method and sent as the
                // body; payload receives the response body, which may be empty.
                bSuccess = ARMRESTOps.CreateResource(createVMURI, niSpec.ToJSON(), out string payload, out var errorResponse);
                if (bSuccess)
                {
                    // An empty response body triggers a plain, unexpanded read of the new
                    // interface. The read's return value becomes the result, so a failed read
                    // returns false.
                    if (string.IsNullOrEmpty(payload))
                    {
                        bSuccess = this.GetNetworkInterface(resourceGroup, niName, false, out newNetworkInterface);
                    }
                    else
                    {
                        newNetworkInterface = AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface.FromJSON(payload);
                    }
                    AzureLogger.Debug(nameof(CreateNetworkInterface), "Created Network Interface [{0}] in resource group [{1}]", niName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreateNetworkInterface), "Error creating Network Interface [{0}] in resource group [{1}].  Error [{2}]",
                                                niName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreateNetworkInterface), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Update the network interface
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="niName">Name of network interface</param>
        /// <param name="niUpdateSpecJSON">JSON to specify the network interface update</param>
        /// <param name="networkInterface">[OUT] Updated NetworkInterface</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool UpdateNetworkInterface(string resourceGroup,
                                        string niName,
                                        string niUpdateSpecJSON,
                                        out AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface networkInterface)
        {
            networkInterface = null;
            bool bSuccess = false;

            try
            {
                string uri = GenerateNetworkInterfaceURL(resourceGroup, niName, false);
                // Unlike create, which serializes a model, update sends the caller's ready-made
                // JSON unchanged.
                bSuccess = ARMRESTOps.UpdateResource(uri, niUpdateSpecJSON, out string payload, out var errorResponse);
                if (bSuccess)
                {
                    // The read-back rule is the same as for create: an empty body means a separate
                    // unexpanded GET, and a failed read leaves networkInterface null and makes the
                    // method return false.
                    if (string.IsNullOrEmpty(payload))
                    {
                        bSuccess = this.GetNetworkInterface(resourceGroup, niName, false, out networkInterface);
                    }
                    else
                    {
                        networkInterface = AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface.FromJSON(payload);
                    }
                    AzureLogger.Debug(nameof(UpdateNetworkInterface), "Updated network interface [{0}] in resource group [{1}]", niName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(UpdateNetworkInterface), "Error updating network interface [{0}] in resource group [{1}].  Error [{2}]",
                                                niName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(UpdateNetworkInterface), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }


        /// <summary>
        /// Delete a network interface
        /// </summary>
        /// <param name="niResourceId"></param>
        /// <param name="errorResponse"></param>
        /// <param name="bSkipAsyncPoll"></param>
        /// <returns></returns>
        public bool DeleteNetworkInterface(string niResourceId, out AzureRESTAPIErrorResponse errorResponse, bool bSkipAsyncPoll = false)
        {
            // This overload passes the error response back to the caller, so the resource-id form
            // and the name form report failures the same way.
            AzureUtils.GetResourceNameAndGroupFromID(niResourceId, out string resourceGroup, out string niName);
            return (this.DeleteNetworkInterface(resourceGroup, niName, out errorResponse, bSkipAsyncPoll));
        }

        /// <summary>
        /// Delete a network interface
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="niName">Name of network interface</param>
        /// <param name="errorResponse">[OUT] errorResponse if call not successful</param>
        /// <param name="bSkipAsyncPoll">true to skip any asynvhronous operation polling, false to let function handle polling</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool DeleteNetworkInterface(string resourceGroup,
                                            string niName,
                                             out AzureRESTAPIErrorResponse errorResponse,
                                             bool bSkipAsyncPoll = false)
        {
            bool bSuccess = false;
            // errorResponse is cleared first so that it is null after an exception; on a normal
            // return it holds whatever DeleteResource set.
            errorResponse = null;

            try
            {
                string deleteVMURI = GenerateNetworkInterfaceURL(resourceGroup, niName, false);
                // bSkipAsyncPoll is passed straight through, so how the asynchronous delete is
                // followed is decided entirely inside DeleteResource.
                bSuccess = ARMRESTOps.DeleteResource(deleteVMURI, bSkipAsyncPoll, out errorResponse);
                if (bSuccess)
                {
                    AzureLogger.Debug(nameof(DeleteNetworkInterface), "Deleted network interface [{0}] in resource group [{1}]", niName, resourceGroup);
                }
                else
                {
                    // LastErrorString is logged as found; this method does not set it before this
                    // point.
                    AzureLogger.Error(nameof(DeleteNetworkInterface), "Error deleting network interface [{0}] in resource group [{1}].  Error [{2}]",
                                                niName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(DeleteNetworkInterface), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }
    }
}
