/*
 * Reads, lists and creates proximity placement groups through the resource manager web interface.
 * Each operation builds a request address from the connection's management endpoint, the
 * subscription and RESTAPIVersion, and passes it to ARMRESTOps. The returned JSON is then parsed
 * into ProximityPlacementGroup objects. Public calls return a bool instead of throwing: exceptions
 * are caught, their message is stored in LastErrorString and the error is logged. Get is layered
 * on GetJSON, and the typed Create serializes its spec before handing it to the string-based
 * Create, which falls back to Get when the service sends no body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups
{
    /// <summary>
    /// Relies on AzConnection, ARMRESTOps, AzureLogger and LastErrorString, none of which is
    /// declared in this class.
    /// </summary>
    public class ProximityPlacementGroupRESTOps : ARMRESTOpsBase
    {


        #region ProximityPlacementGroupRESTOps
        /// <summary>
        /// Read each time an address is built, so a new value takes effect on the next request.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        /// <summary>
        /// Passes every dependency straight to the base. The optional arguments default to null,
        /// but the URL builders below always need the connection.
        /// </summary>
        public ProximityPlacementGroupRESTOps(IAzureConnection connection, IAzureLogger logger = default(IAzureLogger), ILastErrorInfoCallback lastErrorUpdater = default(ILastErrorInfoCallback), CancellationTokenSource cancellationTokenSource = default(CancellationTokenSource))
            : base(connection, logger, lastErrorUpdater, cancellationTokenSource)
        {

        }
        #endregion


        #region ProximityPlacementGroup

        #region Parameter Builders

        /// <summary>
        /// Builds one group's address. For example, resourceGroup rg1 and name ppg1 give
        /// subscriptions/&lt;sub&gt;/resourceGroups/rg1/providers/Microsoft.Compute/proximityPlacementGroups/ppg1?api-version=&lt;RESTAPIVersion&gt;
        /// after the endpoint.
        /// </summary>
        internal string GenerateURL(string resourceGroup, string proximityPlacementGroupName)
        {
            // The endpoint is joined directly to subscriptions/, so it has to end with a slash for
            // the address to be well formed.
            return String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/proximityPlacementGroups/{3}?api-version={4}",
                              AzConnection.GetManagementEndPoint(),
                              AzConnection.GetSubscriptionId(),
                              resourceGroup,
                              proximityPlacementGroupName,
                              RESTAPIVersion);
        }

        /// <summary>
        /// A null or empty resourceGroup lists groups across the whole subscription; any other
        /// value limits the list to that resource group.
        /// </summary>
        internal string GenerateListURL(string resourceGroup)
        {
            if (String.IsNullOrEmpty(resourceGroup))
            {
                return string.Format("{0}subscriptions/{1}/providers/Microsoft.Compute/proximityPlacementGroups?api-version={2}",
                                AzConnection.GetManagementEndPoint(),
                                AzConnection.GetSubscriptionId(),
                                RESTAPIVersion);

            }

            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/proximityPlacementGroups?api-version={3}",
                                AzConnection.GetManagementEndPoint(),
                                AzConnection.GetSubscriptionId(),
                                resourceGroup,
                                RESTAPIVersion);
        }

        #endregion

        #region Public Get Methods Overloads
        /// <summary>
        /// Splits a full resource ID into name and group with AzureUtils and delegates to the
        /// three-argument overload, which handles the request, logging and errors.
        /// </summary>
        public bool GetJSON(string proximityPlacementGroupId, out string proximityPlacementGroupJSON)
        {
            string proximityPlacementGroupName;
            string resourceGroup;

            AzureUtils.GetResourceNameAndGroupFromID(proximityPlacementGroupId, out resourceGroup, out proximityPlacementGroupName);

            return GetJSON(resourceGroup, proximityPlacementGroupName, out proximityPlacementGroupJSON);
        }

        /// <summary>
        /// Sends a GET for one group and returns the raw response text. If an exception is thrown,
        /// the JSON stays null. On a failed request the JSON holds whatever GetResource wrote.
        /// </summary>
        public bool GetJSON(string resourceGroup, string proximityPlacementGroupName, out string proximityPlacementGroupJSON)
        {
            proximityPlacementGroupJSON = null;
            bool bOperationStatus;

            try
            {
                var url = GenerateURL(resourceGroup, proximityPlacementGroupName);

                AzureRESTAPIErrorResponse errorResponse;

                bOperationStatus = ARMRESTOps.GetResource(url, out proximityPlacementGroupJSON, out errorResponse);

                if (bOperationStatus)
                {
                    AzureLogger.Debug("ProximityPlacementGroup::GetJSON", "Successfully got proximity placement group [{0}] from resource group [{1}]",
                        proximityPlacementGroupName, resourceGroup);
                }
                else
                {
                    // This path does not assign LastErrorString itself, so the logged text is
                    // whatever was last stored there.
                    AzureLogger.Error("ProximityPlacementGroup::GetJSON", "Failed to get proximity placement group [{0}] in resource group [{1}]. Error [{2}]",
                        proximityPlacementGroupName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Exceptions never escape this method: the message becomes LastErrorString and the
                // call reports false.
                LastErrorString = ex.Message;
                AzureLogger.Error("ProximityPlacementGroup::GetJSON", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

        /// <summary>
        /// Typed read. The JSON is parsed only after GetJSON succeeds, so whenever this returns
        /// false the out value is null.
        /// </summary>
        public bool Get(string resourceGroup, string proximityPlacementGroupName, out ProximityPlacementGroup proximityPlacementGroup)
        {
            proximityPlacementGroup = null;
            bool bOperationStatus;
            try
            {
                string proximityPlacementGroupJSON;
                bOperationStatus = GetJSON(resourceGroup, proximityPlacementGroupName, out proximityPlacementGroupJSON);
                if (bOperationStatus)
                {
                    // If parsing throws, the catch below turns an otherwise successful request
                    // into false.
                    proximityPlacementGroup = ProximityPlacementGroup.FromJSON(proximityPlacementGroupJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("ProximityPlacementGroup::Get", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }


        public bool GetList(string resourceGroup, out List<ProximityPlacementGroup> proximityGroups)
        {
            AzureRESTAPIErrorResponse errorResponse;

            return GetList(resourceGroup, out proximityGroups, out errorResponse);
        }

        /// <summary>
        /// Makes a single list request, scoped as GenerateListURL decides. errorResponse carries
        /// the service's error details from GetResource back to the caller.
        /// </summary>
        public bool GetList(string resourceGroup, out List<ProximityPlacementGroup> proximityGroups, out AzureRESTAPIErrorResponse errorResponse)
        {
            proximityGroups = null;
            errorResponse = null;
            bool bOperationStatus;
            try
            {
                var url = GenerateListURL(resourceGroup);

                string proximityPlacementGroupJSON;
                bOperationStatus = ARMRESTOps.GetResource(url, out proximityPlacementGroupJSON, out errorResponse);
                if (bOperationStatus)
                {
                    // The reply is read into a ProximityPlacementGroups wrapper, and its
                    // ProximityPlacementGroupList becomes the result. That list may be null, in
                    // which case the log reports 0.
                    var proximityPlacementGroupsObj = ProximityPlacementGroups.FromJSON(proximityPlacementGroupJSON);
                    proximityGroups = proximityPlacementGroupsObj.ProximityPlacementGroupList;
                    AzureLogger.DebugLow("ProximityPlacementGroup::GetList", "Successfully got [{0}] proximity placement groups from resource group [{1}]",
                        proximityGroups?.Count ?? 0, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("ProximityPlacementGroup::GetList", "Failed to get proximity placement groups from resource group [{0}].  Error [{1}]", resourceGroup, LastErrorString);
                }

            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("ProximityPlacementGroup::GetList", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }

        #endregion

        #region Create Proximity Placement Group
        /// <summary>
        /// Typed create: createSpec is serialized with its own ToJSON and the text goes to the
        /// string overload. A null createSpec throws here, outside any catch, so the exception
        /// reaches the caller.
        /// </summary>
        public bool Create(string resourceGroup, string proximityPlacementGroupName, ProximityPlacementGroup createSpec, out ProximityPlacementGroup newProximityPlacementGroup)
        {
            var createSpecJSON = createSpec.ToJSON();
            return Create(resourceGroup, proximityPlacementGroupName, createSpecJSON, out newProximityPlacementGroup);
        }

        internal bool Create(string resourceGroup, string proximityPlacementGroupName, string proximityPlacementGroupCreateSpec, out ProximityPlacementGroup newProximityPlacementGroup)
        {
            newProximityPlacementGroup = null;
            bool bOperationStatus;
            try
            {
                var url = GenerateURL(resourceGroup, proximityPlacementGroupName);

                string proximityPlacementGroupJSON;
                AzureRESTAPIErrorResponse errorResponse;
                bOperationStatus = ARMRESTOps.CreateResource(url, proximityPlacementGroupCreateSpec, out proximityPlacementGroupJSON, out errorResponse);

                if (bOperationStatus)
                {
                    // When the service replies with no body, the group is read back with Get. That
                    // read's status becomes the result, so a failed read returns false.
                    if (String.IsNullOrEmpty(proximityPlacementGroupJSON))
                    {
                        bOperationStatus = Get(resourceGroup, proximityPlacementGroupName, out newProximityPlacementGroup);
                    }
                    else
                    {
                        // A non-empty reply is taken as the created group and parsed directly,
                        // with no extra request.
                        newProximityPlacementGroup = ProximityPlacementGroup.FromJSON(proximityPlacementGroupJSON);
                    }


                    AzureLogger.Debug("ProximityPlacementGroup::Create", "Created proximity placement group [{0}] in resource group [{1}]", proximityPlacementGroupName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("ProximityPlacementGroup::Create", "Error creating proximity placement group [{0}] in resource group [{1}].  Error [{2}]", proximityPlacementGroupName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("ProximityPlacementGroup::Create", "Exception - [{0}]", ex.ToString());
                bOperationStatus = false;
            }

            return bOperationStatus;
        }
        #endregion


        #endregion
    }
}
