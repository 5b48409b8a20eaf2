/*
 * Models a lab schedule resource, such as an auto-shutdown task, for JSON read and write. Schedule
 * holds the top-level resource fields plus a Properties object with the task type, the weekly,
 * daily and hourly recurrence blocks, the time zone and the notification settings. FromJSON reads
 * a full resource. GetCreateBody turns an instance back into a request body without its name and
 * id. ResourceGroup is derived from Id on demand and is never serialized.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon.DevTestLab.Schedules
{
    public class WeekDetails
    {
        /// <summary>
        /// Every member here skips nulls on read and write, so only the recurrence fields that were
        /// set appear in the output.
        /// </summary>
        [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)]
        public string Time { get; set; }
        [JsonProperty("weekdays", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Weekdays { get; set; }
    }

    public class DayDetails
    {
        [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)]
        public string Time { get; set; }
    }

    public class HourDetails
    {
        /// <summary>
        /// Minute is a non-nullable int, so the null setting never removes it. An unset minute is
        /// written as 0, and a JSON null on input leaves it at 0.
        /// </summary>
        [JsonProperty("minute", NullValueHandling = NullValueHandling.Ignore)]
        public int Minute { get; set; }
    }

    public class NotificationSettings
    {
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        /// <summary>
        /// Nullable so that it can be left out of the output entirely when it is not set.
        /// </summary>
        [JsonProperty("timeInMinutes", NullValueHandling = NullValueHandling.Ignore)]
        public int? TimeInMinutes { get; set; }
        [JsonProperty("notificationLocale", NullValueHandling = NullValueHandling.Ignore)]
        public string NotificationLocale { get; set; }
        [JsonProperty("emailRecipient", NullValueHandling = NullValueHandling.Ignore)]
        public string EmailRecipient { get; set; }
        [JsonProperty("webHookUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string WebHookUrl { get; set; }
    }

    public class Properties
    {
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        [JsonProperty("taskType", NullValueHandling = NullValueHandling.Ignore)]
        public string TaskType { get; set; }
        [JsonProperty("weeklyRecurrence", NullValueHandling = NullValueHandling.Ignore)]
        public WeekDetails WeeklyRecurrence { get; set; }
        [JsonProperty("dailyRecurrence", NullValueHandling = NullValueHandling.Ignore)]
        public DayDetails DailyRecurrence { get; set; }
        [JsonProperty("hourlyRecurrence", NullValueHandling = NullValueHandling.Ignore)]
        public HourDetails HourlyRecurrence { get; set; }
        [JsonProperty("timeZoneId", NullValueHandling = NullValueHandling.Ignore)]
        public string TimeZoneId { get; set; }
        [JsonProperty("notificationSettings", NullValueHandling = NullValueHandling.Ignore)]
        public NotificationSettings NotificationSettings { get; set; }
        /// <summary>
        /// DateTime is non-nullable, so this key is always written. An unset value goes out as
        /// DateTime.MinValue instead of being omitted, including in GetCreateBody.
        /// </summary>
        [JsonProperty("createdDate", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedDate { get; set; }
        [JsonProperty("targetResourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string TargetResourceId { get; set; }
        [JsonProperty("provisioningState", NullValueHandling = NullValueHandling.Ignore)]
        public string ProvisioningState { get; set; }
        [JsonProperty("uniqueIdentifier", NullValueHandling = NullValueHandling.Ignore)]
        public string UniqueIdentifier { get; set; }
    }

    public class Schedule
    {
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
        /// <summary>
        /// Not serialized. It is recomputed from Id on every read, so it follows any change to Id.
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(Id); } }

        public static Schedule FromJSON(string jsonString)
        {
            // Throws on text that is not a JSON object.
            JObject jo = JObject.Parse(jsonString);
            return jo?.ToObject<Schedule>();
        }

        /// <summary>
        /// JObject.FromObject applies the per-property null rules, so null members are already
        /// absent before the keys are removed. The keys are removed by their JSON names, so
        /// renaming the JsonProperty of Id or Name would keep them in the body. Removing a key that
        /// is not present does nothing. Formatting.None produces the body on a single line.
        /// </summary>
        public string GetCreateBody()
        {
            JObject jo = JObject.FromObject(this);
            jo.Remove("name");
            jo.Remove("id");
             
            var jsonToSerialize = jo;

            var jsonSerializeSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(jsonToSerialize, Formatting.None, jsonSerializeSettings);
        }
    }
}
