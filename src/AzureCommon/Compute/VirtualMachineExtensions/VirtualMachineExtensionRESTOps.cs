/*
 * Reads, lists and creates the extensions of one virtual machine through the management API. One
 * URL builder addresses a single extension by resource group, VM and extension name, and serves
 * both the read and the create; a second builds the list URL for all extensions on the VM. Results
 * come back as raw JSON or as VirtualMachineExtension objects parsed by the FromJSON methods.
 * Creation falls back to a fresh read when the create response has no body. Each method returns a
 * bool, leaves its out value null on failure, and turns exceptions into LastErrorString plus a log
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions
{
    /// <summary>
    /// Class <c>VirtualMachineExtensionRESTOps</c> 
    /// This class makes REST API calls to Microsoft.Compute to perform operations on VirtualMachineExtensions
    /// </summary>
    public class VirtualMachineExtensionRESTOps : ARMRESTOpsBase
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
        public VirtualMachineExtensionRESTOps(IAzureConnection connection,
                                IAzureLogger logger = null,
                                ILastErrorInfoCallback lastErrorInfoCallback = null,
                                CancellationTokenSource cancellationTokenSource = null) : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource) { }

        /// <summary>
        /// constructor parameterized
        /// </summary>
        /// <param name="connection"></param>
        public VirtualMachineExtensionRESTOps(IAzureConnection connection) : base(connection, null) { }

        /// <summary>
        /// With resourceGroup "rg1", vm "vm1" and extension "ext1", the result is the endpoint
        /// followed by
        /// subscriptions/{id}/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1/extensions/ext1?api-version=
        /// and RESTAPIVersion. The endpoint must end with a slash, and the arguments are inserted
        /// without escaping.
        /// </summary>
        protected internal string GenerateVirtualMachineExtensionURL(string resourceGroup, string parentVmName, string extensionName)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}/extensions/{4}?api-version={5}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        parentVmName,
                                        extensionName,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Reads one extension and hands back the body unparsed; the out string stays null unless
        /// GetResource reports success.
        /// </summary>
        public bool GetVirtualMachineExtensionJSON(string resourceGroup, string parentVmName, string extensionName, out string virtualMachineExtensionJSON)
        {
            virtualMachineExtensionJSON = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineExtensionURL = GenerateVirtualMachineExtensionURL(resourceGroup, parentVmName, extensionName);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.GetResource(GetVirtualMachineExtensionURL,
                                            out restResultJSON,
                                            out errorResponse);
                if (rc == true)
                {
                    virtualMachineExtensionJSON = restResultJSON;
                    AzureLogger.Debug("GetVirtualMachineExtensionJSON", "Successfully got VirtualMachineExtension [{0}] for vm [{1}] in resource group [{2}]",
                        extensionName, parentVmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineExtensionJSON", "Failed to get VirtualMachineExtension [{0}] for vm [{1}] in resource group [{2}].  Error [{3}]",
                        extensionName, parentVmName, resourceGroup, LastErrorString);
                }

            }
            catch (Exception e)
            {
                // Only the message is kept for callers; the full exception text goes to the log.
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineExtensionJSON", "Exception - [{0}]", e.ToString());
                // Cleared so that an exception after a successful request never reports true.
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Typed variant of GetVirtualMachineExtensionJSON: the fetch logs its own failures, and
        /// this method's catch covers parsing.
        /// </summary>
        public bool GetVirtualMachineExtension(string resourceGroup, string parentVmName, string extensionName, out VirtualMachineExtension virtualMachineExtension)
        {
            virtualMachineExtension = null;
            bool rc = false;
            try
            {
                string virtualMachineExtensionJSON;
                rc = GetVirtualMachineExtensionJSON(resourceGroup, parentVmName, extensionName, out virtualMachineExtensionJSON);

                if (rc == true)
                {
                    // FromJSON throws on a body that is not a JSON object. The catch below then
                    // clears rc, so the caller sees false with a null extension.
                    virtualMachineExtension = VirtualMachineExtension.FromJSON(virtualMachineExtensionJSON);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineExtension", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Same path as the single-extension URL without the final extension name, which addresses
        /// the VM's whole extension collection.
        /// </summary>
        internal string GenerateListURL(string resourceGroup, string parentVmName)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}/extensions?api-version={4}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        parentVmName,
                                        RESTAPIVersion);
        }

        /// <summary>
        /// Lists all extensions on the VM. The body is read with GetResource and parsed as an
        /// object whose "value" array becomes the list.
        /// </summary>
        public bool GetVirtualMachineExtensions(string resourceGroup, string parentVmName, out List<VirtualMachineExtension> virtualMachineExtensions)
        {
            virtualMachineExtensions = null;
            bool rc = false;
            try
            {
                string GetVirtualMachineExtensionsURL = GenerateListURL(resourceGroup, parentVmName);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.GetResource(GetVirtualMachineExtensionsURL,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    // An empty body makes VirtualMachineExtensions.FromJSON return null, so the
                    // member access throws and the catch below returns false. A body without
                    // "value" gives a null list with rc true.
                    virtualMachineExtensions = VirtualMachineExtensions.FromJSON(restResultJSON).VirtualMachineExtensionList;
                    // The count falls back to 0 for a null list, so the log call itself cannot
                    // throw here.
                    AzureLogger.Debug("GetVirtualMachineExtensions", "Successfully got [{0}] virtualMachineExtensions for vm [{1}] in resource group [{2}]",
                        virtualMachineExtensions?.Count ?? 0, parentVmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachineExtensions", "Failed to get virtualMachineExtensions for vm [{0}] in resource group [{1}].  Error [{2}]",
                        parentVmName, resourceGroup, LastErrorString);
                }

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineExtensions", "Exception - [{0}]", e.ToString());
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Creates the extension named in the path from a caller-supplied body, such as the text
        /// VirtualMachineExtension.GetCreateBody produces, and returns the resulting resource. The
        /// body goes to CreateResource as given.
        /// </summary>
        internal bool CreateVirtualMachineExtension(
                    string resourceGroup, 
                    string parentVmName,
                    string extensionName,
                    string vmSpecJSON, 
                    IDictionary<string, string> tags,
                    out VirtualMachineExtension newVirtualMachineExtension)
        {
            newVirtualMachineExtension = null;
            bool rc = false;
            try
            {
                // Uses the same URL as the single read, so the extension name in the path names
                // the created resource and the fallback read below targets the same address.
                string createVirtualMachineExtensionURL = GenerateVirtualMachineExtensionURL(resourceGroup, parentVmName, extensionName);

                string restResultJSON;
                AzureRESTAPIErrorResponse errorResponse;
                rc = ARMRESTOps.CreateResource(createVirtualMachineExtensionURL,
                                            vmSpecJSON,
                                            out restResultJSON,
                                            out errorResponse);

                if (rc == true)
                {
                    // When the create response has no body, the extension is read back instead,
                    // and a failed read makes rc false.
                    if (String.IsNullOrEmpty(restResultJSON))
                    {
                        rc = GetVirtualMachineExtension(resourceGroup, parentVmName, extensionName, out newVirtualMachineExtension);
                    }
                    else
                    {
                        // A non-empty body is parsed directly. A parse exception reaches the
                        // catch, which returns false even though the create request itself
                        // succeeded.
                        newVirtualMachineExtension = VirtualMachineExtension.FromJSON(restResultJSON);
                    }
                    AzureLogger.Debug("CreateVirtualMachineExtension", "Created VirtualMachineExtension [{0}] for vm [{1}] in resource group [{2}]", 
                            extensionName, parentVmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateVirtualMachineExtension", "Error creating VirtualMachineExtension [{0}] for vm [{1}] in resource group [{2}].  Error [{3}]",
                        extensionName, parentVmName, resourceGroup, LastErrorString);
                }

                // Both success and request failure return here; only exceptions fall through to
                // the return after the catch.
                return rc;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("CreateVirtualMachineExtension", "Exception - [{0}]", e.ToString());
                // Cleared because the exception may follow a create that already set rc to true.
                rc = false;
            }
            return rc;
        }
    }
}
