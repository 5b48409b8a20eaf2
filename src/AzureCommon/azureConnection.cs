/*
 * Fetches provider information from the Azure Resource Manager endpoint and decides, for a failed
 * REST call, whether to try again and how long to wait first. AzureResourceManagerCommon builds a
 * GET URL from the connection's management endpoint and subscription, and hands it to an
 * IAzureRESTHelper that by default is wired to CommonExceptionRetryDelegate. That delegate unwraps
 * the exception, treats a few HTTP status codes as final, and for other HTTP failures, task
 * cancellations and some WebException statuses sleeps and returns true, until MaxAttempts is
 * reached or the quit flag is set. PageBlobCommonExceptionDelegate checks one retryable 403 and a
 * final 500 before passing everything else to the common logic.
 */
using AzureSDKWrapper;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AzureSDKWrapper.AzureCommon;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    // Class to encapsulate Azure Resource Manager common functions.
    class AzureResourceManagerCommon
    {

        // Azure REST API version to use to to get provider information.
        public string ProviderGetRESTAPIVersion { get; set; } = "2015-01-01";

        // Azure connection dependency.
        public IAzureConnection AzConnection { get; set; }
        // logger dependency.
        public IAzureLogger AzureLogger { get; set; }
        // Azure REST API call helper dependency.
        public IAzureRESTHelper RestAPIHelper { get; }

        // Constructor.  Pass an active IAzureConnection and IAzureLogger.
        // Automatically generates an IAzureRESTHelper which uses the SDK HttpClient via
        // the AzureSDKRESTHelper class.  If the connection is expired (i.e., as a result of AAD token
        // expiration) the IAzureRESTHelper will auto-refresh the connection and retry the REST call.
        public AzureResourceManagerCommon(IAzureConnection connection, IAzureLogger logger)
        {
            this.AzConnection = connection;
            this.AzureLogger = logger;
            RestAPIHelper = new AzureSDKRESTHelper(this.AzConnection, this.AzureLogger);
            // The delegate comes from a fresh AzureRESTExceptionDelegate, which logs through
            // AzureLoggerSingleton rather than the logger passed to this constructor.
            RestAPIHelper.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate().CommonExceptionRetryDelegate);
        }

        // Constructor.  Pass an active IAzureConnection, IAzureLogger and IAzureRESTHelper.
        public AzureResourceManagerCommon(IAzureConnection connection, IAzureLogger logger, IAzureRESTHelper restHelper)
        {
            this.AzConnection = connection;
            this.AzureLogger = logger;
            // A supplied helper is used as is, with whatever retry delegate it already has; only
            // the fallback helper is given the common delegate.
            RestAPIHelper = restHelper??new AzureSDKRESTHelper(connection, logger)
            {
                ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate().CommonExceptionRetryDelegate)
            };
        }

        // -----------------------------------------------------------
        // Provider resource support
        // -----------------------------------------------------------

        // Generate the specific provider resource URL.
        protected internal string GenerateGetProviderResourceListURL(string provider)
        {
            // No slash is inserted after the endpoint, so the endpoint value supplies it; e.g.
            // endpoint E/, subscription S and provider Microsoft.Compute give
            // E/subscriptions/S/providers/Microsoft.Compute?&api-version=2015-01-01.
            return
                string.Format("{0}subscriptions/{1}/providers/{2}?&api-version={3}",
                    AzConnection.GetManagementEndPoint(),    // {0}
                    AzConnection.GetSubscriptionId(),        // {1}
                    provider,                           // {2}
                    ProviderGetRESTAPIVersion);                // {3}
        }

        // Get provider resourse list for a specific provider
        public bool GetProviderResourceList(string provider, out string providerResourceListJSON)
        {
            // Retuens:
            //    providerResourceListJSON = (out string) JSON with provider information.

            providerResourceListJSON = null;

            // Sanity - need provider name.
            if (string.IsNullOrEmpty(provider))
            {
                // A missing provider name throws instead of returning false, so callers must
                // expect an exception for that case.
                throw new ArgumentException("Provider name is null or empty");
            }

            // Construct a request info object suitable for the RESTAPIHelper.
            RESTRequestInfo requestInfo = new RESTRequestInfo
            {
                Uri = GenerateGetProviderResourceListURL(provider),
                Method = "GET",
                NeedsAuth = true
            };

            // Make the REST API call.
            RESTResponseInfo responseInfo;
            if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo))
            {
                // The out value stays null when the call fails.
                AzureLogger.Error(
                    "GetProviderResourceList",
                    "Failed to get provider information for provider [{0}]",
                    provider);
                return false;
            }

            // The response body is returned as raw text, not parsed.
            providerResourceListJSON = responseInfo.ContentString;

            return true;
        }
    }

    // Default common class supporting the retry policy delegate signature.
    // A specialized class or direct assignment to the delegate method is possible.
    public class AzureRESTExceptionDelegate : ITimeToQuitCallback
    {
        // Logger
        protected IAzureLogger AzureLogger { get; }
        // Max number of retry attempts.
        public int MaxAttempts { get; set; } = 10;

        // Retry delay timespan in seconds.  May be overridden by rest response if retry-after
        // header has an appropriate value.
        public int RetryWaitSeconds { get; set; } = 30;
        /// <summary>
        /// Its TimeToQuit is checked before each retry wait; when no callback is given this is the
        /// object itself.
        /// </summary>
        private ITimeToQuitCallback TimeToQuitCallback { get; set; }

        // ITimeToQuitCallback will return true if true was set by a call to the IsTimeToQuit() interface method.
        // Cache in a local bool which is in return true if/when the stored callback returns true.
        bool ITimeToQuitCallback.TimeToQuit { get; set; } = false;

        // Constructor - pass in an optional ITimeToQuitCallback. If not passed in, will use this* (this being the callback dependency)
        public AzureRESTExceptionDelegate(ITimeToQuitCallback timeToQuit = null)
        {
            // Without a callback, the object's own explicit TimeToQuit property is read, which
            // stays false until it is set through the ITimeToQuitCallback interface.
            this.TimeToQuitCallback = timeToQuit??this;
            this.AzureLogger = AzureLoggerSingleton.Instance;
        }
        // Constructor - pass in an optional IAzureLogger and ITimeToQuitCallback. If not passed in, will use this* (this being the callback dependency)
        public AzureRESTExceptionDelegate(IAzureLogger logger, ITimeToQuitCallback timeToQuit = null)
        {
            this.TimeToQuitCallback = timeToQuit ?? this;
            this.AzureLogger = logger;
        }

        // Common exception handler to parse common, possibly retry-able exceptions.
        public virtual bool CommonExceptionRetryDelegate(
            Exception ex, 
            RESTRequestInfo requestInfo, 
            ref RESTResponseInfo responseInfo,
            int attempt, 
            CancellationToken cancellationToken)
        {
            // newEx is the exception that gets classified below; ex is used only to find it.
            Exception newEx = ex;

            // Unwrap the first inner exception of a flattened aggregate exception.
            AggregateException aggregateEx = ex as AggregateException;
            if (aggregateEx != null)
            {
                // Flatten merges nested aggregates and InnerException then gives the first inner
                // exception, so an HttpRequestException wrapped in a task's AggregateException is
                // classified as itself. Any further inner exceptions are not looked at.
                Exception flattenedInnerEx = aggregateEx.Flatten().InnerException;
                if (flattenedInnerEx != null)
                {
                    newEx = flattenedInnerEx;
                }
            }

            // Handle a response with a valid status code and actual HttpRequestException
            // ("pretend it's an exception") cases of exceptions which can be retried.
            if (responseInfo != null && newEx is HttpRequestException)
            {
                // Without a valid status code the HTTP failure is treated as retryable.
                if (responseInfo.IsStatusValid)
                {
                    switch (responseInfo.StatusCode)
                    {
                        // Exceptions considered fatal (non-retry able)
                        case HttpStatusCode.BadRequest:         // 400
                        case HttpStatusCode.Forbidden:          // 403
                        case HttpStatusCode.Unauthorized:       // 401
                        case HttpStatusCode.Conflict:           // 409
                        case HttpStatusCode.NotFound:           // 404
                            // These client errors return false at once, before the quit flag or
                            // the attempt count are looked at.
                            AzureLogger.Error(
                                "CommonExceptionRetryDelegate",
                                "Non-retryable Exception- [{0}], URL [{1}]",
                                AzureUtils.FlattenExceptionString(newEx),
                                requestInfo?.Uri ?? "");
                            return false;
                        // Exceptions considered retry-able - any other code will fall through unhandled
                        // to the retryable exception handler.
                        default:
                            // Any other code, such as 500 or 503, falls through to the retry path
                            // below.
                            break;
                    }
                }

                AzureLogger.Debug(
                    "CommonExceptionRetryDelegate",
                    "Retryable Exception - [{0}], URL [{1}]",
                    AzureUtils.FlattenExceptionString(newEx),
                    requestInfo?.Uri ?? "");

                // Retryable exception caught, determine appropriate sleep time.

                // If time to quit, abort retry.
                if (TimeToQuitCallback.TimeToQuit)
                {
                    // The quit flag stops retrying even when attempts remain.
                    return false;
                }

                // If there is a valid retry-after value provoided with the response, use it.  Otherwise use the
                // timespan set with RetryWaitSeconds.
                if (responseInfo.RetryAfterSeconds > 0)
                {
                    AzureLogger.Debug(
                        "CommonExceptionRetryDelegate",
                        "Will wait using retry-after header value of [{0}] seconds",
                        responseInfo.RetryAfterSeconds);
                }
                // E.g. a Retry-After of 5 gives a 5 second wait; 0 or less falls back to
                // RetryWaitSeconds, 30 by default.
                int retryWaitTimeSpec = (responseInfo.RetryAfterSeconds > 0) ? responseInfo.RetryAfterSeconds : RetryWaitSeconds;

                // Retry - true if successfully slept, false if exceeded max attempts to sleep.
                return RetrySleepIfNotMax(requestInfo, attempt, retryWaitTimeSpec, "CommonExceptionRetryDelegate", cancellationToken);
            }

            // Reached for non-HTTP exceptions and for HTTP exceptions with no response info; each
            // handler returns true only after it has waited for a retry.
            if (HandleTaskCanceledExceptions(newEx, requestInfo, attempt, cancellationToken))
            {
                return true;
            }

            if (HandleWebException(newEx, requestInfo, attempt, cancellationToken))
            {
                return true;
            }

            // Anything that neither handler retried is final.
            AzureLogger.Error(
                "CommonExceptionRetryDelegate",
                "Non-retriable Exception- [{0}], URL [{1}]",
                AzureUtils.FlattenExceptionString(newEx),
                requestInfo?.Uri ?? "");
            return false;
        }

        // Retry TaskCanceledExceptions
        internal bool HandleTaskCanceledExceptions(Exception ex, RESTRequestInfo requestInfo, int attempt, CancellationToken cancellationToken)
        {
            // Retry Task Canceled exception.
            if ((ex is System.Threading.Tasks.TaskCanceledException) || (ex?.InnerException is System.Threading.Tasks.TaskCanceledException))
            {
                // A cancellation requested on the token ends retrying, so a canceled task caused
                // by the caller is not retried, while one raised for another reason, such as an
                // HttpClient timeout, is.
                if (TimeToQuitCallback.TimeToQuit || cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                AzureLogger.Error(
                    "HandleTaskCanceledExceptions",
                    "Exception- [{0}], URL [{1}]",
                    AzureUtils.FlattenExceptionString(ex),
                    requestInfo?.Uri ?? "");
                if (ex is System.Threading.Tasks.TaskCanceledException)
                {
                    AzureLogger.error("Error Message [{0}]", ex.Message);
                }
                else
                {
                    AzureLogger.error("Error Message [{0}]", ex?.InnerException.Message ?? "");
                }
                // Always waits the fixed RetryWaitSeconds; no Retry-After value is used on this
                // path.
                return RetrySleepIfNotMax(requestInfo, attempt, RetryWaitSeconds, "HandleTaskCanceledExceptions", cancellationToken);
            }
            return false;
        }

        // Retry WebException
        internal bool HandleWebException(Exception ex, RESTRequestInfo requestInfo, int attempt, CancellationToken cancellationToken)
        {
            // Reyry Web Exception.
            if ((ex is System.Net.WebException) || (ex?.InnerException is System.Net.WebException))
            {
                if (TimeToQuitCallback.TimeToQuit || cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                AzureLogger.Error(
                    "HandleWebException",
                    "Exception - [{0}], URL [{1}]",
                    AzureUtils.FlattenExceptionString(ex),
                    requestInfo?.Uri ?? "");

                // Determine if inner exception is a webexception
                WebException webEx = null;
                // Takes whichever of ex or its direct inner exception is the WebException; deeper
                // nesting is not searched.
                if (ex is System.Net.WebException)
                {
                    webEx = ex as System.Net.WebException;
                }
                else
                {
                    webEx = ex.InnerException as System.Net.WebException;
                }
                AzureLogger.Error("HandleWebException", "WebException Error Message [{0}] Status [{1}]", webEx.Message, webEx.Status);

                // Proactively retry specific errors.
                // https://docs.microsoft.com/en-us/dotnet/api/system.net.webexceptionstatus?view=net-6.0#fields
                if (webEx != null)
                {
                    // Only these connection-level statuses are retried; others such as Timeout or
                    // ProtocolError return false.
                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ConnectionClosed:                 // 2 - The connection was prematurely closed.
                        case WebExceptionStatus.KeepAliveFailure:                 // 11 - The server did not keep the connection alive.
                        case WebExceptionStatus.NameResolutionFailure:            // 3 - The name resolver service could not resolve the host name.
                        case WebExceptionStatus.PipelineFailure:                  // 5 - The request was a piplined request and the connection was closed before the response was received.
                        case WebExceptionStatus.ReceiveFailure:                   // 8 - The response was received incompletely.
                        case WebExceptionStatus.SendFailure:                      // 7 - A complete request could not be sent.
                            return RetrySleepIfNotMax(requestInfo, attempt, RetryWaitSeconds, "HandleWebException", cancellationToken);
                        default:
                            break;
                    }
                }
            }
            return false;
        }

        // Sleeps the specified number of seconds (or until cancellation is signalled) if attempt is below MaxAttempts and returns true.
        // Returns false if attempt is not below MaxAttempts or the wait fails.
        protected bool RetrySleepIfNotMax(RESTRequestInfo requestInfo, int attempt, int sleepTimeInSeconds,
            string callerName, CancellationToken cancellationToken)
        {
            // attempt is compared as passed in: with MaxAttempts 10, attempt 9 still waits and
            // attempt 10 stops.
            if (attempt < MaxAttempts)
            {
                try
                {
                    AzureLogger.Debug(callerName, "Attempt [{0}] waiting for [{1}] seconds before retry.", attempt, sleepTimeInSeconds);
                    // The wait is in milliseconds, so 30 seconds becomes 30000. WaitOne returns
                    // early once the token is canceled, and the method still returns true in that
                    // case; if getting the wait handle throws, the catch logs and false is
                    // returned.
                    cancellationToken.WaitHandle.WaitOne(sleepTimeInSeconds * 1000);
                    return true;
                }
                catch (Exception ex)
                {
                    AzureLogger.Error(callerName, "Delegate Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
                }
            }
            else
            {
                AzureLogger.Error(callerName, "Exceeded max of [{0}] attempts.  Aborting retries", MaxAttempts);
            }
            return false;
        }
    }

    // Class added to extend the common exception handler to add
    // specific 403 forbidden exception handling presented during PageBlob/vdm complete with a 
    // special error message returned from services for the VDM case.
    public class PageBlobCommonExceptionDelegate : AzureRESTExceptionDelegate
    {
        // Pagblob-specific exception handler.

        // Note specific message returned along with 403 FORBIDDEN with the HTTPRequestException thrown:
        // {"error":{"code":"PreviousSnapshotNotFound","message":"Could not verify the previous snapshot
        // url within the specified time. Please specify the original coldsnapshot vdm url"}}
        public bool PageBlobCommonExceptionRetryDelegate(
        Exception ex,
        RESTRequestInfo requestInfo,
        ref RESTResponseInfo responseInfo,
        int attempt,
        CancellationToken cancellationToken)
        {
            // Handle HTTP Request exception with a status code indicating a retry-able exception.
            if ((ex is HttpRequestException) &&
                responseInfo?.IsStatusValid == true && (responseInfo.StatusCode == HttpStatusCode.Forbidden))
            {
                // The message text is all that separates this retryable 403 from the 403 the
                // common handler treats as final.
                HttpRequestException httpRequestException = ex as HttpRequestException;
                if (httpRequestException.Message.Contains("Could not verify the previous snapshot url within the specified time"))
                {
                    AzureLogger.Error(
                        "PageBlobCommonExceptionRetryDelegate",
                        "Handling InvokeRESTAPI Helper HTTPRequest Exception- [{0}], URL [{1}]",
                        httpRequestException.ToString(), requestInfo?.Uri ?? "");
                    // Same choice as the common handler: Retry-After when positive, otherwise
                    // RetryWaitSeconds.
                    int timeSpec = (responseInfo?.RetryAfterSeconds > 0) ? responseInfo.RetryAfterSeconds : RetryWaitSeconds;
                    return RetrySleepIfNotMax(requestInfo, attempt, timeSpec, "PageBlobCommonExceptionRetryDelegate", cancellationToken);
                }
            }

            // Watch for and prevent retry for Internal Server Error reesponse.
            // HTTP Error 500 indicates (from REST API protocol) the PUT snapshot request failed due to a
            // conflict with the current state of the resource.
            if (responseInfo?.IsStatusValid == true && 
                responseInfo.StatusCode == HttpStatusCode.InternalServerError)
            {
                // A 500 ends retrying here for any exception type, before the common handler could
                // treat it as retryable.
                AzureLogger.Error("PageBlobCommonExceptionRetryDelegate",
                    "Non-retriable Exception - [{0}], URL [{1}]. Error Message [{2}]",
                    AzureUtils.FlattenExceptionString(ex), requestInfo?.Uri ?? "",
                    AzureUtils.FlattenString(responseInfo?.ContentString) ?? "");
                return false;
            }

            // Pass the exception off to the common handler to handle other potentially retry-able exceptions
            // such as HTTP timeouts and common communication errors.
            if (PassThroughUnhandledExceptions)
            {
                AzureLogger.Error("PageBlobCommonExceptionRetryDelegate", "Passing exception to common handler");
                // Other 403s from an HttpRequestException are final in the common handler; other
                // failures get its usual treatment.
                return CommonExceptionRetryDelegate(ex, requestInfo, ref responseInfo, attempt, cancellationToken);
            }

            return false;
        }
        /// <summary>
        /// When false, any failure not matched above is final.
        /// </summary>
        internal bool PassThroughUnhandledExceptions { get; set; } = true;
    }
}
