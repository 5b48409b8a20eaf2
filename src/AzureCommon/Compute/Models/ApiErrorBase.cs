/*
 * Holds one error detail entry with code, target and message, mapped to JSON fields of the same
 * lower-case names. ApiError keeps a list of these under "details".
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Api error base.
    /// </summary>
    public class ApiErrorBase
    {
        /// <summary>
        /// Initializes a new instance of the ApiErrorBase class.
        /// </summary>
        public ApiErrorBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApiErrorBase class.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="target">The target of the particular error.</param>
        /// <param name="message">The error message.</param>
        public ApiErrorBase(string code = null, string target = null, string message = null)
        {
            // Each argument defaults to null, so a partly filled entry serializes its missing
            // fields as JSON null unless the serializer settings skip nulls.
            Code = code;
            Target = target;
            Message = message;
        }

        /// <summary>
        /// Get or set the error code.
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Get or set the target of the particular error.
        /// </summary>
        [JsonProperty(PropertyName = "target")]
        public string Target { get; set; }

        /// <summary>
        /// Get or set the error message.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
