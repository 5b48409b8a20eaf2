/*
 * Decides whether a failed REST call should be tried again, and when it should, blocks the calling
 * thread for the wait before returning true. Only an HttpRequestException can lead to a retry, and
 * not when the response holds a valid 400, 401 or 403 status. Any other exception is logged and
 * ends the retries. The wait is the response's retry-after seconds when positive, otherwise
 * RetryWaitSeconds, and RetrySleepIfNotMax stops once the attempt number reaches MaxAttempts.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace AzureSDKWrapper.AzureCommon
{
    public class AzureRESTExceptionDelegate
    {
        /// <summary>
        /// Compared strictly against the attempt number, so with 10 the call for attempt 9 may
        /// still wait and retry, while attempt 10 gives up.
        /// </summary>
        public int MaxAttempts { get; set; } = 10;
        public int RetryWaitSeconds { get; set; } = 30;

        protected IAzureLogger AzureLogger { get; }

        public AzureRESTExceptionDelegate()
        {
            AzureLogger = AzureLoggerSingleton.Instance;
        }
        
        public AzureRESTExceptionDelegate(IAzureLogger logger)
        {
            AzureLogger = logger;
        }

        /// <summary>
        /// A true result means the wait has already been slept and the caller may send the request
        /// again. The ref responseInfo is only read here.
        /// </summary>
        public virtual bool CommonExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, 
            ref RESTResponseInfo responseInfo, int attempt)
        {
            if (ex is HttpRequestException)
            {
                // These statuses are treated as permanent failures, so they are logged once and no
                // wait is spent on them.
                if (responseInfo.IsStatusValid &&
                    (responseInfo.StatusCode == HttpStatusCode.BadRequest ||
                     responseInfo.StatusCode == HttpStatusCode.Forbidden ||
                     responseInfo.StatusCode == HttpStatusCode.Unauthorized))
                {
                    AzureLogger.Error("CommonExceptionRetryDelegate", "InvokeRESTAPI Helper Exception- [{0}], URL [{1}]",
                        ex.ToString(), requestInfo?.Uri ?? "");
                    return false;
                }

                AzureLogger.Error("CommonExceptionRetryDelegate", "Exception- [{0}], URL [{1}]",
                    ex.ToString(), requestInfo?.Uri ?? "");
                AzureLogger.error("Error Message [{0}]", ex.Message);

                // A response asking for 5 seconds gives a 5 second wait. Zero or less falls back
                // to RetryWaitSeconds, which is 30 unless it has been changed.
                int sleepTimeInSeconds = responseInfo?.RetryAfterSeconds > 0 ? responseInfo.RetryAfterSeconds : RetryWaitSeconds;

                return RetrySleepIfNotMax(requestInfo, attempt, sleepTimeInSeconds, "CommonExceptionRetryDelegate");
            }
            AzureLogger.Error("CommonExceptionRetryDelegate", "InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", 
                ex.ToString(), requestInfo?.Uri ?? "");
            return false;
        }

        protected bool RetrySleepIfNotMax(RESTRequestInfo requestInfo, int attempt, int sleepTimeInSeconds, string callerName)
        {
            // At or past the limit nothing is slept and false is returned.
            if (attempt < MaxAttempts)
            {
                try
                {
                    AzureLogger.Debug(callerName, "Attempt [{0}] waiting for [{1}] seconds before retry.", attempt, sleepTimeInSeconds);
                    // Seconds are turned into milliseconds, so 30 becomes 30000 and the current
                    // thread is held for the whole wait.
                    System.Threading.Thread.Sleep(sleepTimeInSeconds * 1000);
                    return true;
                }
                catch (Exception e)
                {
                    AzureLogger.Error(callerName, "Delegate Exception- [{0}], URL [{1}]",
                        e.ToString(), requestInfo?.Uri ?? "");
                }
            }
            else
                AzureLogger.Error(callerName, "Exceeded max of [{0}] attempts.  Aborting retries", MaxAttempts);

            return false;
        }
    }
}
