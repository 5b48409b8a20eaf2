/*
 * The "error" object of a failed ARM or storage REST reply: code and message. The REST helper
 * fills it from the JSON or XML error body. IsNotFound reads Code, the same test as
 * AzureUtils.IsNotFoundErrorResponse.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Error details returned by an Azure REST API call.
    /// </summary>
    public class AzureRESTAPIErrorResponse
    {
        /// <summary>
        /// Error code, e.g. ResourceNotFound
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        /// <summary>
        /// Error message
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }

        /// <summary>
        /// True when Code contains NotFound, ignoring case. False when Code is empty.
        /// </summary>
        [JsonIgnore]
        public bool IsNotFound
        {
            get
            {
                return !string.IsNullOrEmpty(Code) && AzureUtils.IsNotFoundErrorResponse(this);
            }
        }
    }
}
