/*
 * Reads, lists and creates lab shutdown schedules through the resource manager REST interface and
 * turns the responses into Schedule objects. GenerateScheduleURL picks one of three address
 * scopes, and every operation hands that address to the shared ARMRESTOps helper, which returns
 * raw JSON and an error response. GetSchedule adds deserialization on top of GetScheduleJSON, and
 * CreateSchedule falls back on GetSchedule when the create call returns no body. Operations report
 * through a bool and out values instead of throwing. Exceptions are caught, their message is kept
 * in LastErrorString and the full text is logged, so out values stay null on failure.
 */
using Microsoft.Rest;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace AzureSDKWrapper.AzureCommon.DevTestLab.Schedules
{
    /// <summary>
    /// Each instance is bound to one connection, whose endpoint and subscription id are read again
    /// every time an address is built.
    /// </summary>
    public class ScheduleRESTOps : ARMRESTOpsBase
    {
        /// <summary>
        /// Schedule version
        /// </summary>
        public override string RESTAPIVersion { get; set; } = "2018-09-15";

        /// <summary>
        /// The optional logger, last-error callback and cancellation source go to the base class
        /// unchanged; this class adds no state of its own.
        /// </summary>
        public ScheduleRESTOps(IAzureConnection connection, 
                            IAzureLogger logger = null,
                            ILastErrorInfoCallback lastErrorInfoCallback = null,
                            CancellationTokenSource cancellationTokenSource = null)
            : base(connection, logger, lastErrorInfoCallback, cancellationTokenSource)
        {
        }


        /// <summary>
        /// Generate the URI for the schedule
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="scheduleName"></param>
        /// <returns></returns>
        protected internal string GenerateScheduleURL(string resourceGroup, string scheduleName)
        {
            // The checks run in this order, so an empty resource group always yields the
            // subscription-wide list address and any scheduleName is ignored.
            if (string.IsNullOrEmpty(resourceGroup))
            {
                // The management endpoint is joined directly to "subscriptions", so it must
                // already end in a slash for the address to be well formed.
                return string.Format("{0}subscriptions/{1}/providers/Microsoft.DevTestLab/schedules?api-version={2}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        this.RESTAPIVersion);
            }
            // With a group but no name the address lists that group's schedules;
            // ListAllResourceGroupSchedules relies on this by passing null.
            if (string.IsNullOrEmpty(scheduleName))
            {
                return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.DevTestLab/schedules?api-version={3}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        this.RESTAPIVersion);

            }
            // Example: group "rg1" and name "shut1" give the endpoint followed by
            // "subscriptions/", the subscription id and
            // "/resourceGroups/rg1/providers/Microsoft.DevTestLab/schedules/shut1?api-version=2018-09-15".
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.DevTestLab/schedules/{3}?api-version={4}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        scheduleName,
                                        this.RESTAPIVersion);
        }

        /// <summary>
        /// Get the schedule JSON
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="scheduleName">Name of schedule</param>
        /// <param name="scheduleJSON">[OUT] schedule JSON, if successful</param>
        /// <returns></returns>
        public bool GetScheduleJSON(string resourceGroup, string scheduleName, out string scheduleJSON)
        {
            // The error response is collected only to satisfy the four-argument overload and is
            // then dropped, so callers of this form see just the bool and the JSON.
            AzureRESTAPIErrorResponse errorResponse;

            return (this.GetScheduleJSON(resourceGroup, scheduleName, out scheduleJSON, out errorResponse));
        }

        /// <summary>
        /// Get the schedule JSON
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="scheduleName">Name of schedule</param>
        /// <param name="scheduleJSON">[OUT] schedule JSON, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetScheduleJSON(string resourceGroup, string scheduleName, out string scheduleJSON, out AzureRESTAPIErrorResponse errorResponse)
        {
            // Out values are cleared first so that every failure path, including an exception,
            // leaves them null.
            scheduleJSON = null;
            errorResponse = null;
            bool bSuccess = false;

            try
            {
                // GenerateScheduleURL switches to a list address when either name is empty, so an
                // empty scheduleName here requests a collection rather than one schedule.
                string listSchedulesUri = GenerateScheduleURL(resourceGroup, scheduleName);
                bSuccess = ARMRESTOps.GetResource(listSchedulesUri, out string jsonString, out errorResponse);
                if (bSuccess)
                {
                    scheduleJSON = jsonString;
                    AzureLogger.Debug(nameof(GetScheduleJSON), "Successfully got schedule [{0}] from resource group [{1}]", scheduleName, resourceGroup);
                }
                else
                {
                    // The logged error text is whatever LastErrorString holds at this point; this
                    // method does not assign it on this path.
                    AzureLogger.Error(nameof(GetScheduleJSON), "Failed to get schedule [{0}] in resource group [{1}].  Error [{2}]",
                                                    scheduleName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept for the caller, while the full exception text with its
                // stack trace goes to the log.
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetScheduleJSON), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Get the schedule
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="scheduleName">Name of schedule</param>
        /// <param name="schedule">[OUT] schedule, if successful</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool GetSchedule(string resourceGroup, string scheduleName, out Schedule schedule)
        {
            schedule = null;
            bool bSuccess = false;

            try
            {
                string scheduleJSON;
                // Request failures are already logged by GetScheduleJSON, so this method only
                // converts on success and ignores the error response.
                bSuccess = this.GetScheduleJSON(resourceGroup, scheduleName, out scheduleJSON, out var errorResponse);
                if (bSuccess)
                {
                    // An exception from Schedule.FromJSON lands in the catch below, so the method
                    // returns false and schedule stays null.
                    schedule = Schedule.FromJSON(scheduleJSON);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(GetSchedule), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// List all schedules specific to this resource group
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <returns></returns>
        public bool ListAllResourceGroupSchedules(string resourceGroup, out List<AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule> resourceGroupSchedule)
        {
            resourceGroupSchedule = null;
            bool bSuccess = false;

            try
            {
                // Passing null as the schedule name selects the group-level list address; an empty
                // resourceGroup instead lists every schedule in the subscription.
                string listSchedulessUri = GenerateScheduleURL(resourceGroup, null);
                bSuccess = ARMRESTOps.ListResources(listSchedulessUri, out string jsonString, out var errorResponse);
                if (bSuccess)
                {
                    // Only the "value" array of the response is read and no other property is
                    // used, so only the items in this one response are returned.
                    JObject schedulesJObject = JObject.Parse(jsonString);
                    if (schedulesJObject != null)
                    {
                        // If the response has no "value" array, jSchedules is null and the
                        // conversion throws; the catch then returns false with
                        // resourceGroupSchedule still null.
                        JArray jSchedules = schedulesJObject["value"] as JArray;
                        resourceGroupSchedule = jSchedules.ToObject<List<AzureSDKWrapper.AzureCommon.DevTestLab.Schedules.Schedule>>();
                    }
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(ListAllResourceGroupSchedules), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Create a new schedule
        /// </summary>
        /// <param name="resourceGroup">Name of resource group</param>
        /// <param name="scheduleName">Name of schedule</param>
        /// <param name="createSpecJSON">JSON of the schedule to create</param>
        /// <param name="newSchedule">[OUT] newly created Schedule</param>
        /// <returns>true if successful, false otherwise</returns>
        internal bool CreateSchedule(string resourceGroup, string scheduleName, string createSpecJSON, out Schedule newSchedule)
        {
            newSchedule = null;
            bool bSuccess = false;

            try
            {
                string uri = GenerateScheduleURL(resourceGroup, scheduleName);
                // The caller's JSON is sent unchanged as the create body; payload receives the
                // response body, which may be empty.
                bSuccess = ARMRESTOps.CreateResource(uri, createSpecJSON, out string payload, out var errorResponse);
                if (bSuccess)
                {
                    // An empty response body leads to a separate read of the new schedule. That
                    // read's result becomes the result, so a failed read returns false.
                    if (string.IsNullOrEmpty(payload))
                    {
                        bSuccess = this.GetSchedule(resourceGroup, scheduleName, out newSchedule);
                    }
                    else
                    {
                        newSchedule = Schedule.FromJSON(payload);
                    }
                    AzureLogger.Debug(nameof(CreateSchedule), "Created Schedule [{0}] in resource group [{1}]", scheduleName, resourceGroup);
                }
                else
                {
                    AzureLogger.Error(nameof(CreateSchedule), "Error creating Schedule [{0}] in resource group [{1}].  Error [{2}]",
                                                scheduleName, resourceGroup, LastErrorString);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(nameof(CreateSchedule), "Exception - [{0}]", ex.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }
    }
}
