/*
 * Stand-in for Hyak.Common, the error types of the Hyak-generation Azure SDK (package
 * Microsoft.Azure.Common, not served by any registry). Hyak clients throw CloudException; the code
 * reads its message, its error code and the headers of the response that carried it.
 */
using System;
using System.Collections.Generic;

namespace Hyak.Common
{
    public class CloudException : Exception
    {
        public CloudException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public CloudError Error { get; set; }

        public CloudHttpResponseErrorInfo Response { get; set; }
    }

    public class CloudError
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }

    public class CloudHttpErrorInfo
    {
        public IDictionary<string, IEnumerable<string>> Headers { get; set; }
    }

    public class CloudHttpResponseErrorInfo : CloudHttpErrorInfo
    {
    }
}
