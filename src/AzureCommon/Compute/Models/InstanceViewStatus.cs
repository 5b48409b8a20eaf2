/*
 * One status entry of an instance view: code, display status, message and time. Time is kept as
 * the text the service sent; callers convert it with AzureUtils.GetUTCDateTimeFromISO8601.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Instance view status.
    /// </summary>
    public class InstanceViewStatus
    {
        /// <summary>
        /// Initializes a new instance of the InstanceViewStatus class.
        /// </summary>
        public InstanceViewStatus()
        {
        }

        /// <summary>
        /// Initializes a new instance of the InstanceViewStatus class.
        /// </summary>
        public InstanceViewStatus(string code = null, string displayStatus = null, string message = null, string time = null)
        {
            Code = code;
            DisplayStatus = displayStatus;
            Message = message;
            Time = time;
        }

        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the short localizable label for the status.
        /// </summary>
        [JsonProperty(PropertyName = "displayStatus")]
        public string DisplayStatus { get; set; }

        /// <summary>
        /// Gets or sets the detailed status message, including for alerts and
        /// error messages.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the time of the status, as ISO 8601 text.
        /// </summary>
        [JsonProperty(PropertyName = "time")]
        public string Time { get; set; }
    }
}
