/*
 * The inner error of an ApiError: the exception type and the error detail, under the all
 * lower-case JSON names "exceptiontype" and "errordetail".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Inner error details.
    /// </summary>
    public class InnerError
    {
        /// <summary>
        /// Initializes a new instance of the InnerError class.
        /// </summary>
        public InnerError()
        {
        }

        /// <summary>
        /// Initializes a new instance of the InnerError class.
        /// </summary>
        /// <param name="exceptiontype">The exception type.</param>
        /// <param name="errordetail">The internal error message or exception
        /// dump.</param>
        public InnerError(string exceptiontype = null, string errordetail = null)
        {
            Exceptiontype = exceptiontype;
            Errordetail = errordetail;
        }

        /// <summary>
        /// Gets or sets the exception type.
        /// </summary>
        [JsonProperty(PropertyName = "exceptiontype")]
        public string Exceptiontype { get; set; }

        /// <summary>
        /// Gets or sets the internal error message or exception dump.
        /// </summary>
        [JsonProperty(PropertyName = "errordetail")]
        public string Errordetail { get; set; }
    }
}
