/*
 * Reads, lists and creates availability sets through the resource manager REST API, building each
 * request URL from the connection's management endpoint, its subscription id and the api-version
 * held in RESTAPIVersion. Every public method returns a bool for success and hands its results
 * back through out parameters. Each one catches all exceptions, copies the message into
 * LastErrorString and logs through AzureLogger instead of throwing. Reading goes from
 * GetAvailabilitySet to GetAvailabilitySetJSON to ARMRESTOps.GetResource. Listing returns one page
 * and a next link, which the caller feeds into GetNextAvailabilitySets until no link is left.
 * Creating sends a PUT body, then returns the new set, parsed from the reply or fetched again by
 * name when the reply is empty.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System;
using System.Collections.Generic;
using System.Threading;


namespace AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets
{
    public class AvailabilitySetRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Sent as the api-version query value on every URL this class builds, including the first
        /// list page. Next page URLs come from the service and are used as given, so this value is
        /// not added to them. The property is settable, so it can be changed before any call to use
        /// another API version.
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2022-08-01";

        #region Constructors

        /// <summary>
        /// Initialize a Compute Availability set Operations management object
        /// </summary>
        /// <param name="connection">Azure connection object</param>
        /// <param name="logger">Optional IAzureLogger instance to log progress</param>
        /// <param name="lastErrorInfoCallback">Optional last error posting callback</param>
        /// <param name="cancellationTokenSource">Optional cancellation token source</param>
        public AvailabilitySetRESTOps(IAzureConnection connection, IAzureLogger logger = null, ILastErrorInfoCallback lastErrorInfoCallback = null,
            CancellationTokenSource cancellationTokenSource = null)
                : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }

        /// <summary>
        /// Initialize a Compute Availability set Operations management object
        /// </summary>
        /// <param name="connection">Azure connection object</param>
        public AvailabilitySetRESTOps(IAzureConnection connection)
            : base(connection, null)
        {
        }

        #endregion

        /// <summary>
        /// Builds the URL of one named set. Both the GET and the PUT use it, so a set created here
        /// can always be read back by the same names. The endpoint is joined directly to
        /// "subscriptions", so it must end with a slash. For group rg1 and set av1 the result is
        /// the endpoint, then
        /// subscriptions/{subscription}/resourceGroups/rg1/providers/Microsoft.Compute/availabilitySets/av1?api-version=
        /// and the version.
        /// </summary>
        protected internal string GenerateAvailabilitySetURL(string resourceGroup, string avsName)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/availabilitySets/{3}" +
                "?api-version={4}",
                    AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(),
                    resourceGroup, avsName, RESTAPIVersion);
        }

        /// <summary>
        /// Get an availability set JSON object from ARM
        /// </summary>
        /// <param name="resourceGroup">Resource group name</param>
        /// <param name="avsName">Availability set name</param>
        /// <param name="availabilitySetJSON">Out Param - A string containing the availability set info</param>
        /// <returns>True if operation is successful</returns>
        public bool GetAvailabilitySetJSON(string resourceGroup, string avsName, out string availabilitySetJSON)
        {
            // The out value and the result are cleared first, so every failure path, an exception
            // included, leaves the caller with null and false.
            availabilitySetJSON = null;
            bool success = false;
            try
            {
                string url = GenerateAvailabilitySetURL(resourceGroup, avsName);

                string responseBody;

                AzureRESTAPIErrorResponse errResp;
                // The parsed error response is received but not passed on; callers of this method
                // see only the bool and LastErrorString.
                success = ARMRESTOps.GetResource(url, out responseBody, out errResp);

                if (success)
                {
                    // The raw body is handed back unparsed; GetAvailabilitySet does the
                    // deserializing for callers that want an object.
                    availabilitySetJSON = responseBody;
                    AzureLogger.Debug("GetAvailabilitySetJSON", "Successfully got availabilitySet [{0}] from resource group [{1}]",
                        avsName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("GetAvailabilitySetJSON", "Failed to get availabilitySet [{0}] " +
                        "in resource group [{1}].  Error [{2}]", avsName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a false result with the message kept in LastErrorString, so
                // callers must check the return value rather than catch.
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAvailabilitySetJSON", "Exception - [{0}]",
                    ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Get an availability set from a resource group
        /// </summary>
        /// <param name="resourceGroup">Resource group name</param>
        /// <param name="avsName">Availability set name</param>
        /// <param name="availabilitySet">AvailabilitySet instance to hold the Availability Set data</param>
        /// <returns>True if operation is successful</returns>
        public bool GetAvailabilitySet(string resourceGroup, string avsName, out AvailabilitySet availabilitySet)
        {
            availabilitySet = null;
            bool success = false;
            try
            {
                // First get the availability set from ARM
                string availabilitySetJSON;
                // The request and its logging are left to GetAvailabilitySetJSON. On failure its
                // bool is passed through and availabilitySet stays null.
                success = GetAvailabilitySetJSON(resourceGroup, avsName, out availabilitySetJSON);

                if (success)
                {
                    // If parsing throws, the catch below turns the result false even though the
                    // request itself succeeded.
                    availabilitySet = AvailabilitySet.FromJSON(availabilitySetJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAvailabilitySet", "Exception - [{0}]",
                    ex.ToString());
                success = false;
            }
            return success;
        }


        /// <summary>
        /// A null or empty group selects the subscription-wide URL. For example, null gives the
        /// endpoint plus
        /// subscriptions/{id}/providers/Microsoft.Compute/availabilitySets?api-version= and the
        /// version, while "rg1" inserts resourceGroups/rg1/ before providers.
        /// </summary>
        internal string GenerateListURL (string resourceGroup)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                return string.Format("{0}subscriptions/{1}/" +
                    "providers/Microsoft.Compute/availabilitySets?api-version={2}",
                    AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(),
                    RESTAPIVersion);
            }
            else
            {
                return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/" +
                "availabilitySets?api-version={3}",
                    AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(),
                    resourceGroup, RESTAPIVersion);
            }
            
        }

        /// <summary>
        /// Get a list of availability sets from a resource group.
        /// </summary>
        /// <param name="resourceGroup">Resource group name.  If null or empty string, list availability sets under the entire subscription</param>
        /// <param name="availabilitySets">Out param - The list of availability sets</param>
        /// <param name="nextLink">Out param - If there are more pages to the results, the 
        /// NextLink param will contain a link to get the next page of results</param>
        /// <returns>True if operation is successful</returns>
        public bool GetAvailabilitySets(string resourceGroup, out List<AvailabilitySet> availabilitySets, out string nextLink)
        {
            AzureRESTAPIErrorResponse errResp;

            // Use this overload when the error details are not needed. The error response is still
            // filled by the full overload and then dropped here.
            return GetAvailabilitySets(resourceGroup, out availabilitySets, out nextLink, out errResp);
        }

        /// <summary>
        /// Get a list of availability sets from a resource group.
        /// </summary>
        /// <param name="resourceGroup">Resource group name.  If null or empty string, list availability sets under the entire subscription</param>
        /// <param name="availabilitySets">Out param - The list of availability sets</param>
        /// <param name="nextLink">Out param - If there are more pages to the results, the 
        /// NextLink param will contain a link to get the next page of results</param>
        /// <param name="errorResponse">Azure REST API error response if call fails</param>
        /// <returns>True if operation is successful</returns>
        public bool GetAvailabilitySets(string resourceGroup, out List<AvailabilitySet> availabilitySets, out string nextLink,
            out AzureRESTAPIErrorResponse errorResponse)
        {
            // All three outs are cleared first so that a failure or exception never leaves stale
            // values from an earlier call.
            availabilitySets = null;
            nextLink = null;
            errorResponse = null;
            bool success = false;
            try
            {
                string url = GenerateListURL(resourceGroup);

                string responseBody;
            
                // ListResources returns a single page. Whether more pages exist is known only from
                // the next link read below.
                success = ARMRESTOps.ListResources(url, out responseBody, out errorResponse);

                if (success)
                {
                    // ListResponse splits the page body into the item list and the link to the
                    // following page; either of them may be null.
                    ListResponse<AvailabilitySet> listResponse = ListResponse<AvailabilitySet>.FromJSON(responseBody);

                    availabilitySets = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;

                    // The log records whether a next link exists as True or False, not the link
                    // itself, and counts a null list as 0.
                    AzureLogger.Debug("GetAvailabilitySets", "Successfully got [{0}] availabilitySets in resource group [{1}].  NextLink=[{2}]",
                        availabilitySets?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetAvailabilitySets", "Failed to get availabilitySets from resource group [{0}].  Error [{1}]",
                        resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAvailabilitySets", "Exception - [{0}]",
                    ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Get the next page of availability sets from the original GetAvailabilitySets call. 
        /// </summary>
        /// <param name="resourceGroup">Resource group name.  If null or empty string, list availability sets under the entire subscription</param>
        /// <param name="nextLink">Reference to the NextLink returned by the GetAvailabilitySets method call.  The NextLink 
        /// parameter will now contain a link to the next page of availability sets, or will be null if there are no more.</param>
        /// <param name="avSets">Out param - The list of availability sets in this page</param>
        /// <returns>True if operation is successful</returns>
        public bool GetNextAvailabilitySets(string resourceGroup, ref string nextLink, out List<AvailabilitySet> avSets)
        {
            // nextLink is passed by ref so the caller's variable moves on one page per call. For
            // three pages, the caller makes one GetAvailabilitySets call and then two calls here.
            // The loop stops once the returned link is null or empty.
            avSets = null;
            bool success = false;
            try
            {
                // resourceGroup only labels the log text here; the page URL comes entirely from
                // nextLink.
                AzureLogger.Debug("GetNextAvailabilitySets", "Getting next page of availability sets in resource group [{0}]",
                    !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");

                string responseBody;

                AzureRESTAPIErrorResponse errResp;
                // The link is requested exactly as received. nextLink is only overwritten on
                // success, so after a failure or exception it still points at the same page and
                // can be retried.
                success = ARMRESTOps.ListResources(nextLink, out responseBody, out errResp);

                if (success)
                {
                    ListResponse<AvailabilitySet> listResponse = ListResponse<AvailabilitySet>.FromJSON(responseBody);

                    avSets = listResponse.ResponseList;
                    nextLink = listResponse.NextLink;

                    AzureLogger.Debug("GetNextAvailabilitySets", "Successfully got [{0}] availability sets in resource group [{1}].  " +
                        "NextLink=[{2}]", avSets?.Count ?? 0, resourceGroup, !string.IsNullOrEmpty(nextLink));
                }
                else
                {
                    AzureLogger.Error("GetNextAvailabilitySets", "Failed to get availability sets.  Error [{0}]",
                        LastErrorString);
                }
                
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetNextAvailabilitySets", "Exception - [{0}]",
                    ex.ToString());
                success = false;
            }
            return success;
        }


        /// <summary>
        /// Serializes the spec and passes it to the string overload. This call sits outside any try
        /// block, so a null createSpec throws NullReferenceException here instead of returning
        /// false.
        /// </summary>
        public bool CreateAvailabilitySet(string resourceGroup, string avsName,
            AvailabilitySet createSpec, out AvailabilitySet newAvailabilitySet)
        {
            string createSpecJSON = createSpec.ToJSON();

            return CreateAvailabilitySet(resourceGroup, avsName, createSpecJSON, out newAvailabilitySet);
        }

        /// <summary>
        /// Sends a PUT to the same URL that GetAvailabilitySet reads. The result reflects only the
        /// PUT.
        /// </summary>
        internal bool CreateAvailabilitySet(string resourceGroup, string avsName,
            string createSpecJSON, out AvailabilitySet newAvailabilitySet)
        {
            newAvailabilitySet = null;
            bool success = false;
            try
            {
                // Generate the request URL
                string createAvailabilitySetUrl = GenerateAvailabilitySetURL(resourceGroup, avsName);

                string responseBody;

                AzureRESTAPIErrorResponse errResp;
                // createSpecJSON is given to CreateResource as the request body; errResp is
                // received but not returned.
                success = ARMRESTOps.CreateResource(createAvailabilitySetUrl, createSpecJSON, out responseBody, out errResp);

                if (success)
                {
                    // The PUT (Create) operation can return a response body.  Use it when present,
                    // otherwise execute a GetAvailabilitySet.
                    if (string.IsNullOrEmpty(responseBody))
                    {
                        // Get the newly created availabilitySet
                        success = GetAvailabilitySet(resourceGroup, avsName, out newAvailabilitySet);
                    }
                    else
                    {
                        // A non-empty body is taken as the created set. If parsing throws, the
                        // catch turns the overall result false although the PUT succeeded.
                        newAvailabilitySet = AvailabilitySet.FromJSON(responseBody);
                    }

                    // Reached whenever the PUT succeeded. If the follow-up GetAvailabilitySet
                    // fails, the method still returns true, with newAvailabilitySet left null.
                    AzureLogger.Debug("CreateAvailabilitySet", "Created AvailabilitySet [{0}] in resource group [{1}]",
                        avsName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error("CreateAvailabilitySet", "Error creating AvailabilitySet [{0}] in resource group [{1}].  Error [{2}]",
                        avsName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("CreateAvailabilitySet", "Exception - [{0}]",
                    ex.ToString());
                success = false;
            }
            return success;
        }
    }
}
