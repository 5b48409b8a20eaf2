/*
 * Carries an error as the compute API returns it. It holds a code, a message, a target, an
 * optional inner error and a list of detail entries, each mapped to its lower-case JSON field. It
 * has no behaviour of its own; EncryptionSetProperties uses it to report a failed automatic key
 * rotation.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Api error.
    /// </summary>
    public class ApiError
    {
        /// <summary>
        /// Initializes a new instance of the ApiError class.
        /// </summary>
        public ApiError()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApiError class.
        /// </summary>
        /// <param name="details">The Api error details.</param>
        /// <param name="innererror">The Api inner error.</param>
        /// <param name="code">The error code.</param>
        /// <param name="target">The target of the particular error.</param>
        /// <param name="message">The error message.</param>
        public ApiError(IList<ApiErrorBase> details = null, InnerError innererror = null, string code = null, string target = null, string message = null)
        {
            // All five values are stored as passed. With every argument left out, the object
            // equals one built by the parameterless constructor.
            Details = details;
            Innererror = innererror;
            // Detail entries are ApiErrorBase, which has only code, target and message, so details
            // nest just one level deep in this model.
            Code = code;
            Target = target;
            Message = message;
        }

        /// <summary>
        /// Get or set the Api error details.
        /// </summary>
        [JsonProperty(PropertyName = "details")]
        public IList<ApiErrorBase> Details { get; set; }

        /// <summary>
        /// Get or set the Api inner error.
        /// </summary>
        [JsonProperty(PropertyName = "innererror")]
        public InnerError Innererror { get; set; }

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
