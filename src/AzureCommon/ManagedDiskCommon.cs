/*
 * Types shared by the managed disk and snapshot models. CopyCompletionError is the report the
 * service gives when the background copy of a resource created with CopyStart fails.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    public static class ManagedDiskCommon
    {
        /// <summary>
        /// Error of a failed background copy.
        /// </summary>
        public class CopyCompletionError
        {
            /// <summary>
            /// Error code, e.g. CopySourceNotFound
            /// </summary>
            [JsonProperty("errorCode", NullValueHandling = NullValueHandling.Ignore)]
            public string ErrorCode { get; set; }

            /// <summary>
            /// Error message
            /// </summary>
            [JsonProperty("errorMessage", NullValueHandling = NullValueHandling.Ignore)]
            public string ErrorMessage { get; set; }
        }
    }
}
