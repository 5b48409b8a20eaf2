/*
 * Builds management REST URLs for virtual machines and runs each operation through ARMRESTOps,
 * turning every result into a bool. Reads return raw JSON or parsed VirtualMachine objects. Lists
 * return one page plus a next link to feed into the matching GetNext method. Create and update
 * return the resulting machine, while start, power-off, deallocate, tag update and delete only
 * report status. Every public method catches exceptions, copies the message into LastErrorString,
 * logs the full exception and returns false, so exceptions from the calls inside are not rethrown.
 * All URLs share the connection's management endpoint, subscription id and RESTAPIVersion.
 */
using System;
using System.Collections.Generic;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    /// <summary>
    /// Wraps Azure Resource Manager REST APIs for Virtual Machine management
    /// </summary>
    public class VirtualMachineRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Sent as the api-version query parameter on every URL built here; changing it switches
        /// the version for all operations of this instance at once.
        /// </summary>
        override public string RESTAPIVersion { get; set; } = "2022-08-01";

        /// <summary>
        /// All arguments go straight to ARMRESTOpsBase; only the connection must be given, and the
        /// logger, last-error callback and cancellation source default to null.
        /// </summary>
        public VirtualMachineRESTOps(IAzureConnection connection, IAzureLogger logger = null
            , ILastErrorInfoCallback lastErrorInfoCallback = null
            , System.Threading.CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        { }

        #region GET
        /// <summary>
        /// Generates Virtual Machine request URL
        /// </summary>
        /// <param name="resourceGroup">Resource Group</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="bInstanceView">Flag to include instance view</param>
        /// <returns></returns>
        protected internal string GenerateVirtualMachineURL(string resourceGroup, string vmName, bool bInstanceView)
        {
            // The expand clause ends with & so that api-version can follow it; with the flag off
            // the string is empty and the query starts directly with api-version.
            string instanceString = bInstanceView ? "$expand=InstanceView&" : "";
            // Example: resourceGroup rg1, vmName vm1 and the flag on give
            // .../resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1?$expand=InstanceView&api-version=
            // followed by RESTAPIVersion; both names are inserted as given.
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/virtualMachines/{vmName}?{instanceString}api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Get virtual machine details
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="bIncludeChildren">Flag to get instance view of VM along with basic details</param>
        /// <param name="virtualMachineJSON">output virtual machine JSON</param>
        /// <param name="errorResponse">Reports Azure REST API error, if any</param>
        /// <returns>Resulting code from last operation, if there were any issues</returns>
        public bool GetVirtualMachineJSON(string resourceGroup, string vmName, bool bIncludeChildren, out string virtualMachineJSON, out AzureRESTAPIErrorResponse errorResponse)
        {
            // Both outputs are cleared first so every exit, including the exception path, leaves
            // them defined; they stay null unless the read succeeds.
            virtualMachineJSON = null;
            errorResponse = null;
            // Starts false so that a throw before the request, such as one while building the URL
            // from the connection, still returns false.
            bool bOpStatus = false;
            try
            {
                string vmUrl = GenerateVirtualMachineURL(resourceGroup, vmName, bIncludeChildren);
                // On success the response body is handed back unparsed; errorResponse comes
                // straight from ARMRESTOps and reaches the caller either way.
                bOpStatus = ARMRESTOps.GetResource(vmUrl, out string responseString, out errorResponse);
                if (bOpStatus)
                {
                    // virtual machine successfully fetched
                    virtualMachineJSON = responseString;
                    // Logged at debug level only; the body itself is never written to the log.
                    AzureLogger.Debug("GetVirtualMachineJSON", "Successfully got virtual machine [{0}] from resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    // The logged error text is whatever LastErrorString holds after the failed
                    // call.
                    AzureLogger.Error("GetVirtualMachineJSON", "Failed to get virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                // e.ToString() puts the stack trace in the log as well, while LastErrorString
                // keeps only the message.
                AzureLogger.Error("GetVirtualMachineJSON", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }

            return bOpStatus;
        }

        /// <summary>
        /// Gets details about specified virtual machine
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="bIncludeChildren">Flag to get instance view of VM along with basic details</param>
        /// <param name="virtualMachine">Reference to Virtual Machine Details</param>
        /// <returns>Status of operation</returns>
        public bool GetVirtualMachine(string resourceGroup, string vmName, bool bIncludeChildren, out VirtualMachine virtualMachine)
        {
            AzureRESTAPIErrorResponse errorResponse;
            // Convenience overload that discards the error response and otherwise behaves exactly
            // like the five-argument form.
            return GetVirtualMachine(resourceGroup, vmName, bIncludeChildren, out virtualMachine, out errorResponse);
        }

        /// <summary>
        /// Gets details about specified virtual machine
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="bIncludeChildren">Flag to get instance view of VM along with basic details</param>
        /// <param name="virtualMachine">Reference to Virtual Machine Details</param>
        /// <param name="errorResponse">Reports Azure REST API error, if any</param>
        /// <returns>Status of operation</returns>
        public bool GetVirtualMachine(string resourceGroup, string vmName, bool bIncludeChildren, out VirtualMachine virtualMachine, out AzureRESTAPIErrorResponse errorResponse)
        {
            virtualMachine = null;
            errorResponse = null;

            bool bOpStatus = false;
            try
            {
                // Reuses GetVirtualMachineJSON for the request and its logging, then parses only
                // when that succeeded; if parsing throws, virtualMachine stays null and the catch
                // below returns false.
                bOpStatus = GetVirtualMachineJSON(resourceGroup, vmName, bIncludeChildren, out string jsonString, out errorResponse);
                if (bOpStatus)
                {
                    // FromJSON keeps the fetched text in VirtualMachineJSON, so the parsed object
                    // carries the exact body returned, including the instance view when
                    // bIncludeChildren was true.
                    virtualMachine = VirtualMachine.FromJSON(jsonString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }

            return bOpStatus;
        }

        /// <summary>
        /// Generate VM list URL
        /// </summary>
        /// <param name="resourceGroup">Resource Group</param>
        /// <returns></returns>
        internal string GenerateListURL(string resourceGroup)
        {
            // A null or empty resourceGroup widens the listing to the whole subscription; any
            // other value scopes it, so rg1 gives
            // .../resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines.
            if (String.IsNullOrEmpty(resourceGroup))
            {
                return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/providers/Microsoft.Compute/virtualMachines?api-version={RESTAPIVersion}";
            }
            else
            {
                return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/virtualMachines?api-version={RESTAPIVersion}";
            }
        }

        /// <summary>
        /// Gets list of virtual machines in the specified resource group
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="virtualMachines">Reference to Virtual Machines</param>
        /// <param name="nextLink">Link to get next page of virtual machines</param>
        /// <returns>Status of operation</returns>
        public bool GetVirtualMachines(string resourceGroup, out List<VirtualMachine> virtualMachines, out string nextLink)
        {
            // Outputs start null, so a failure returns neither a list nor a next link, and a loop
            // that stops on an empty link ends there.
            virtualMachines = null;
            nextLink = null;
            bool bOpStatus = false;
            try
            {
                AzureLogger.Debug("GetVirtualMachines", "Getting virtual machines in resource group [{0}]", !String.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                var url = GenerateListURL(resourceGroup);
                // Fetches only the first page. The error response stays local, so on failure only
                // the log and LastErrorString carry detail.
                bOpStatus = ARMRESTOps.ListResources(url, out string jsonString, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    // Splits the page into its machines and the link to the following page; an
                    // empty NextLink means there is no further page. For example, 50 machines with
                    // a link log as [50] and NextLink=[True].
                    ListResponse<VirtualMachine> vmListResponse = ListResponse<VirtualMachine>.FromJSON(jsonString);
                    virtualMachines = vmListResponse.ResponseList;
                    nextLink = vmListResponse.NextLink;
                    // virtualMachines?.Count ?? 0 keeps the log call from throwing when the page
                    // carries no list, and reports 0 instead.
                    AzureLogger.Debug("GetVirtualMachines", "Successfully got [{0}] virtualMachines in resource group [{1}].  NextLink=[{2}]", virtualMachines?.Count ?? 0, resourceGroup, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachines", "Failed to get virtual machines.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachines", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Gets the next page of list of virtual machines
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="nextLink">Link to the next set of virtual machines</param>
        /// <param name="virtualMachines">Reference to Virtual Machines</param>
        /// <returns>Status of operation</returns>
        public bool GetNextVirtualMachines(string resourceGroup, ref string nextLink, out List<VirtualMachine> virtualMachines)
        {
            // Only virtualMachines is reset here. nextLink is a ref that is written only after a
            // page parses, so on failure or exception it keeps the value passed in.
            virtualMachines = null;

            bool bOpStatus = false;
            try
            {
                AzureLogger.Debug("GetNextVirtualMachines", "Getting next page of virtual machines in resource group [{0}]", !String.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                // No URL is built here: nextLink is requested exactly as given, and resourceGroup
                // serves only the log messages.
                bOpStatus = ARMRESTOps.ListResources(nextLink, out string jsonString, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    ListResponse<VirtualMachine> vmListResponse = ListResponse<VirtualMachine>.FromJSON(jsonString);
                    virtualMachines = vmListResponse.ResponseList;
                    // Replacing nextLink in place lets a caller loop with while
                    // (!String.IsNullOrEmpty(nextLink)) calling GetNextVirtualMachines(rg, ref
                    // nextLink, out page), stopping once a page returns no link.
                    nextLink = vmListResponse.NextLink;
                    AzureLogger.Debug("GetNextVirtualMachines", "Successfully got [{0}] virtual machines in resource group [{1}].  NextLink=[{2}]", virtualMachines?.Count ?? 0, resourceGroup, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextVirtualMachines", "Failed to get virtual machines.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextVirtualMachines", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Generate VM list by location URL
        /// </summary>
        /// <param name="location">Location</param>
        /// <returns></returns>
        internal string GenerateListLocationURL(string location)
        {
            // Lists across all resource groups of the subscription for one region; location eastus
            // gives .../providers/Microsoft.Compute/locations/eastus/virtualMachines, with the
            // location inserted as given.
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/providers/Microsoft.Compute/locations/{location}/virtualMachines?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Gets list of virtual machines in the specified Azure Region/Location
        /// </summary>
        /// <param name="location">Location</param>
        /// <param name="virtualMachines">Reference to Virtual Machines</param>
        /// <param name="nextLink">Link to get next page of virtual machines</param>
        /// <returns>Status of operation</returns>
        public bool GetVirtualMachinesByLocation(string location, out List<VirtualMachine> virtualMachines, out string nextLink)
        {
            virtualMachines = null;
            nextLink = null;
            bool bOpStatus = false;
            try
            {
                AzureLogger.Debug("GetVirtualMachinesByLocation", "Getting virtual machines in location [{0}]", location);
                var url = GenerateListLocationURL(location);
                // Follows the same first-page flow as GetVirtualMachines, only against the
                // location URL; paging continues through GetNextVirtualMachinesByLocation.
                bOpStatus = ARMRESTOps.ListResources(url, out string jsonString, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    ListResponse<VirtualMachine> vmListResponse = ListResponse<VirtualMachine>.FromJSON(jsonString);
                    virtualMachines = vmListResponse.ResponseList;
                    nextLink = vmListResponse.NextLink;
                    AzureLogger.Debug("GetVirtualMachinesByLocation", "Successfully got [{0}] virtual Machines in location [{1}].  NextLink=[{2}]", virtualMachines?.Count ?? 0, location, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetVirtualMachinesByLocation", "Failed to get virtual machines.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachinesByLocation", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Gets the next page of list of virtual machines by location
        /// </summary>
        /// <param name="location">Location</param>
        /// <param name="nextLink">Link to the next set of virtual machines</param>
        /// <param name="virtualMachines">Reference to Virtual Machines</param>
        /// <returns>Status of operation</returns>
        public bool GetNextVirtualMachinesByLocation(string location, ref string nextLink, out List<VirtualMachine> virtualMachines)
        {
            virtualMachines = null;

            bool bOpStatus = false;
            try
            {
                AzureLogger.Debug("GetNextVirtualMachinesByLocation", "Getting next page of virtual machines in location [{0}]", location);
                // Requests the given nextLink unchanged. location only labels the log lines, so
                // the method works the same with a link obtained from either listing.
                bOpStatus = ARMRESTOps.ListResources(nextLink, out string jsonString, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    ListResponse<VirtualMachine> vmListResponse = ListResponse<VirtualMachine>.FromJSON(jsonString);
                    virtualMachines = vmListResponse.ResponseList;
                    // Overwritten only after a page parses; a failed or throwing request leaves
                    // the caller's link as it was.
                    nextLink = vmListResponse.NextLink;
                    AzureLogger.Debug("GetNextVirtualMachinesByLocation", "Successfully got [{0}] virtual machines in location [{1}].  NextLink=[{2}]", virtualMachines?.Count ?? 0, location, !String.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextVirtualMachinesByLocation", "Failed to get virtual machines.  Error [{0}]", LastErrorString);
                }
            }
            catch (Exception e)
            {
                // Update last error and proceed as "not checked" (as opposed to fail)... only done because this is a probe to determine state
                LastErrorString = e.Message;
                AzureLogger.Error("GetNextVirtualMachinesByLocation", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }
        #endregion

        #region CREATE
        /// <summary>
        /// Creates a virtual machine in the specified location and resource group
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="vmSpecJSON">VM Specification JSON</param>
        /// <param name="newVirtualMachine">Reference to newly created Virtual Machine</param>
        /// <returns>Status of operation</returns>
        internal bool CreateVirtualMachine(string resourceGroup, string vmName, string vmSpecJSON, out VirtualMachine newVirtualMachine)
        {
            // Reachable only inside the assembly; vmSpecJSON is sent as the request body without
            // being checked or changed here.
            newVirtualMachine = null;
            bool bOpStatus = false;
            try
            {
                // Built without the expand clause, so this is the same path GetVirtualMachine
                // reads without instance view.
                string vmUrl = GenerateVirtualMachineURL(resourceGroup, vmName, false);

                // The error response from the create stays local; the status, the log and
                // LastErrorString are the only failure signals.
                bOpStatus = ARMRESTOps.CreateResource(vmUrl, vmSpecJSON, out string outputJSON, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    // When the create succeeds but returns no body, the machine is read back
                    // without instance view. That read's result becomes the result, so a failed
                    // read returns false.
                    if (String.IsNullOrEmpty(outputJSON))
                    {
                        // Some entities don't return the insantiated entitiy
                        bOpStatus = GetVirtualMachine(resourceGroup, vmName, false, out newVirtualMachine);
                    }
                    else
                    {
                        // Otherwise the returned body is parsed directly, and FromJSON keeps its
                        // raw text in VirtualMachineJSON.
                        newVirtualMachine = VirtualMachine.FromJSON(outputJSON);
                    }
                    AzureLogger.Debug("CreateVirtualMachine", "Created virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateVirtualMachine", "Error creating virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                // A parse failure on the create response lands here too, so false can come back
                // even though the create request itself succeeded.
                LastErrorString = e.Message;
                AzureLogger.Error("CreateVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Updates a virtual machine tags, NIC, IP address association, etc.
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="vmUpdateSpecJSON">VM Specification JSON</param>
        /// <param name="virtualMachine">Reference to updated Virtual Machine</param>
        /// <returns>Status of operation</returns>
        internal bool UpdateVirtualMachine(string resourceGroup, string vmName, string vmUpdateSpecJSON, out VirtualMachine virtualMachine)
        {
            virtualMachine = null;
            bool bOpStatus = false;
            try
            {
                string vmUrl = GenerateVirtualMachineURL(resourceGroup, vmName, false);

                // Uses the same machine URL as create but goes through ARMRESTOps.UpdateResource;
                // the update body is sent as given, and the result is handled like
                // CreateVirtualMachine, including the read-back when no body returns.
                bOpStatus = ARMRESTOps.UpdateResource(vmUrl, vmUpdateSpecJSON, out string outputJSON, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    // As with create, a failed read-back leaves virtualMachine null and returns
                    // false.
                    if (String.IsNullOrEmpty(outputJSON))
                    {
                        // Some entities don't return the insantiated entitiy
                        bOpStatus = GetVirtualMachine(resourceGroup, vmName, false, out virtualMachine);
                    }
                    else
                    {
                        virtualMachine = VirtualMachine.FromJSON(outputJSON);
                    }
                    AzureLogger.Debug("UpdateVirtualMachine", "Updated virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("UpdateVirtualMachine", "Error updating virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Generate VM operation URL
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="operation">Virtual Machine operation</param>
        /// <returns>Virtual machine operation URL</returns>
        protected internal string GenerateVMOperationURL(string resourceGroup, string vmName, string operation)
        {
            // Appends the operation as a path segment after lowercasing it, so powerOff becomes
            // .../virtualMachines/vm1/poweroff while start stays start; the three callers below
            // pass fixed strings.
            return $"{AzConnection.GetManagementEndPoint()}subscriptions/{AzConnection.GetSubscriptionId()}/resourceGroups/{resourceGroup}/providers/Microsoft.Compute/virtualMachines/{vmName}/{operation.ToLower()}?api-version={RESTAPIVersion}";
        }

        /// <summary>
        /// Start virtual machine 
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <returns>Status of operation</returns>
        public bool StartVirtualMachine(string resourceGroup, string vmName)
        {
            bool bOpStatus = false;
            try
            {
                // Resolves to .../virtualMachines/{vmName}/start with the configured api-version.
                string vmOpUrl = GenerateVMOperationURL(resourceGroup, vmName, "start");
                // Posts with a null body. Start, power-off and deallocate differ only in the
                // operation segment, and each discards the error response, leaving LastErrorString
                // and the log as the failure detail.
                bOpStatus = ARMRESTOps.PostResourceOp(vmOpUrl, null, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    AzureLogger.Debug("StartVirtualMachine", "Started virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("StartVirtualMachine", "Error starting virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("StartVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Power off virtual machine 
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <returns>Status of operation</returns>
        public bool PowerOffVirtualMachine(string resourceGroup, string vmName)
        {
            bool bOpStatus = false;
            try
            {
                // Follows the same post pattern as StartVirtualMachine; the camel-case name works
                // because GenerateVMOperationURL lowercases it.
                string vmOpUrl = GenerateVMOperationURL(resourceGroup, vmName, "powerOff");
                bOpStatus = ARMRESTOps.PostResourceOp(vmOpUrl, null, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    AzureLogger.Debug("PowerOffVirtualMachine", "Powered Off virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("PowerOffVirtualMachine", "Error powering off virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("PowerOffVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Deallocate virtual machine 
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <returns>Status of operation</returns>
        public bool DeallocateVirtualMachine(string resourceGroup, string vmName)
        {
            bool bOpStatus = false;
            try
            {
                // Resolves to .../virtualMachines/{vmName}/deallocate; apart from that segment and
                // the log texts, the method matches StartVirtualMachine.
                string vmOpUrl = GenerateVMOperationURL(resourceGroup, vmName, "deallocate");
                bOpStatus = ARMRESTOps.PostResourceOp(vmOpUrl, null, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    AzureLogger.Debug("DeallocateVirtualMachine", "Deallocated virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("DeallocateVirtualMachine", "Error deallocating virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("DeallocateVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }

        /// <summary>
        /// Updates the tags for the specified virtual machine
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <param name="tags">Updated Tags</param>
        /// <returns>Operation status</returns>
        public bool UpdateVmTags(string resourceGroup, string vmName, IDictionary<string, string> tags)
        {
            bool bOpStatus = false;
            try
            {
                // PATCH https://management.azure.com/subscriptions/{subscriptionId}/resourceGroups/myResourceGroup/providers/Microsoft.Compute/virtualMachines/myVM?api-version=2019-07-01
                string vmUrl = GenerateVirtualMachineURL(resourceGroup, vmName, false);
                // Copies the caller's tags into a new dictionary with a culture-invariant,
                // case-sensitive comparer before serializing. A null tags argument makes the
                // constructor throw ArgumentNullException, which the catch turns into false.
                ARMUpdateTags vmUpdateTags = new ARMUpdateTags { Tags = new Dictionary<string, string>(tags, StringComparer.InvariantCulture) };
                // The tag wrapper's JSON is sent to the plain machine URL through UpdateResource;
                // the returned body is not used, so this method hands back no refreshed machine.
                bOpStatus = ARMRESTOps.UpdateResource(vmUrl, vmUpdateTags.ToJSON(), out string outputJson, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    AzureLogger.Debug("UpdateVmTags", "Updated tags for VirtualMachine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("UpdateVmTags", "Error updating tags for VirtualMachine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateVmTags", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Deletes a virtual machine
        /// </summary>
        /// <param name="resourceGroup">Resource Group Name</param>
        /// <param name="vmName">Virtual Machine Name</param>
        /// <returns>Status of operation</returns>
        public bool DeleteVirtualMachine(string resourceGroup, string vmName, bool bSkipAsyncPoll = false)
        {
            bool bOpStatus = false;
            try
            {
                string vmUrl = GenerateVirtualMachineURL(resourceGroup, vmName, false);

                // bSkipAsyncPoll, false by default, is passed unchanged to
                // ARMRESTOps.DeleteResource; this method adds only logging and exception handling
                // around that call.
                bOpStatus = ARMRESTOps.DeleteResource(vmUrl, bSkipAsyncPoll, out AzureRESTAPIErrorResponse errorResponse);
                if (bOpStatus)
                {
                    AzureLogger.Debug("DeleteVirtualMachine", "Deleted virtual machine [{0}] in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("DeleteVirtualMachine", "Error deleting virtual machine [{0}] in resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception e)
            {
                // An exception from building the URL or from the delete call ends here with false;
                // this method makes no retry.
                LastErrorString = e.Message;
                AzureLogger.Error("DeleteVirtualMachine", "Exception - [{0}]", e.ToString());
                bOpStatus = false;
            }
            return bOpStatus;
        }
        #endregion
    }
}
