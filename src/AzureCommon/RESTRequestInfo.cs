/*
 * Describes one REST request: URI, method, body, media type, extra headers, and settings for
 * logging, authentication, endpoint type and async polling. The defaults describe a plain
 * authenticated JSON GET. GetAsyncRequestInfo turns an accepted reply carrying an async operation
 * URI into a GET request for polling it.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Class holding all the data for a REST request
    /// </summary>
    public class RESTRequestInfo
    {
        /// <summary>
        /// Request URI
        /// </summary>
        public string Uri { get; set; }
        /// <summary>
        /// Request Body (optional)
        /// </summary>
        public string Body { get; set; }
        /// <summary>
        /// Content Media Type (json/xml)
        /// </summary>
        public string ContentMediaType { get; set; } = "application/json";
        /// <summary>
        /// Request Method
        /// </summary>
        public string Method { get; set; } = "GET";
        /// <summary>
        /// Additional headers to append to the request
        /// </summary>
        public Dictionary<string, string> AdditionalHeaders { get; set; }
        /// <summary>
        /// Retry after second value from a previous response
        /// </summary>
        public int RetryAfterSeconds { get; set; } = 0;
        /// <summary>
        /// Wait time before polling the async operation
        /// </summary>
        public int AsyncWaitTimeInSecs { get; set; } = 10;
        /// <summary>
        /// Maximum number of async polling attempts
        /// </summary>
        public int AsyncWaitMaxAttempts { get; set; } = 10;
        /// <summary>
        /// True to enable logging of request content
        /// </summary>
        public bool LogRequestContent { get; set; } = true;
        /// <summary>
        /// True to enable logging of response content
        /// </summary>
        public bool LogResponseContent { get; set; } = true;
        /// <summary>
        /// Older name of LogResponseContent
        /// </summary>
        public bool LogOutput
        {
            get { return LogResponseContent; }
            set { LogResponseContent = value; }
        }
        /// <summary>
        /// True if the request requires auth.  Set to false for SAS URI GETs
        /// </summary>
        public bool NeedsAuth
        {
            get; set;
        } = true;
        /// <summary>
        /// Azure endpoint type for the request.  This is used to determine if the corresponding
        /// proxies need to be turned on/off for the request
        /// </summary>
        public EAzureEndpointType AzureEndpointType { get; set; }

        /// <summary>
        /// Return a request interface for polling an async operation
        /// </summary>
        /// <param name="asyncResponseInfo">async response info containing async uri</param>
        /// <returns>request info for polling</returns>
        public static RESTRequestInfo GetAsyncRequestInfo(RESTResponseInfo asyncResponseInfo)
        {
            // Returns null when the reply is null or carries no async operation URI, so callers
            // cannot assume a poll request exists.
            if (string.IsNullOrEmpty(asyncResponseInfo?.AsyncOperationHeader))
            {
                return null;
            }

            // Copies only the URI and the server's retry-after value; wait time, attempt limit,
            // auth and logging keep their defaults of 10 seconds, 10 attempts, auth on and logging
            // on.
            RESTRequestInfo request = new RESTRequestInfo()
            {
                Uri = asyncResponseInfo.AsyncOperationHeader,
                Method = "GET",
                RetryAfterSeconds = asyncResponseInfo.RetryAfterSeconds
            };

            return request;
        }
    }
}
