/*
 * Sends HTTP calls to cloud management endpoints and turns each reply into a RESTResponseInfo with
 * status, body, headers, retry delay and a parsed error. InvokeRESTAPI checks the request, builds
 * a fresh HttpRequestMessage with a bearer token on each attempt, sends it through a shared
 * HttpClient and lets a retry delegate decide whether to repeat after an exception.
 * WaitForAsyncOperation calls InvokeRESTAPI repeatedly against a status URL, reads the "status"
 * field of each JSON reply, and asks a pending handler to sleep or give up between polls.
 * LastErrorString is state shared by all these calls: a good reply clears it and each failure path
 * overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Web;
using System.Diagnostics;
using Microsoft.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CVVSWrapperLibManaged;
using System.Xml;

namespace AzureSDKWrapper.AzureCommon
{
  /// <summary>
  /// Result of one REST call. It is either built from an HttpResponseMessage, whose body and
  /// headers are read at once, or built from a plain string through the internal constructor.
  /// </summary>
  public class RESTResponseInfo
  {
    public HttpStatusCode StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    public string ContentString { get; set; }
    public string ContentMediaType { get; set; } = "application/json";
    public HttpContentHeaders ContentHeaders { get; set; }
    public HttpResponseHeaders ResponseHeaders { get; set; }
    public string AsyncOperationHeader { get; set; }
    public HttpRequestException RequestException { get; set; }
    public bool IsStatusValid { get; set; }
    public bool IsFaulted { get; set; }
    /// <summary>
    /// Seconds taken from Retry-After or x-ms-user-quota-resets-after. It stays 0 when neither
    /// header is present or neither can be read.
    /// </summary>
    public int RetryAfterSeconds { get; set; }
    /// <summary>
    /// Filled only for replies that did not succeed, or when the string constructor is told its
    /// content is an error. It stays null when the body matches no known error shape.
    /// </summary>
    public AzureRESTAPIErrorResponse ErrorResponse { get; set; }

    internal RESTResponseInfo()
    {
    }
    /// <summary>
    /// Wraps an existing string with no HTTP reply behind it. With isErrorString true the string
    /// goes through the JSON error parser, which also hands off bodies that start with an XML
    /// prolog.
    /// </summary>
    internal RESTResponseInfo(string contentString, bool isStatusValid, bool isErrorString)
    {
      ContentString = contentString;
      IsStatusValid = isStatusValid;
      if (isErrorString)
      {
        ErrorResponse = AzureSDKRESTHelper.GetErrorFromAzureRESTResponse(this.ContentString);
      }
    }
    /// <summary>
    /// Reads everything it needs from the reply, including a blocking ReadAsStringAsync().Result.
    /// After that the object does not depend on the content stream, so the caller may dispose the
    /// reply.
    /// </summary>
    public RESTResponseInfo(HttpResponseMessage httpResponse)
    {
      // Shallow Copy From Existing HttpResponseMessage
      this.StatusCode = httpResponse.StatusCode;
      this.IsStatusValid = true;
      this.ContentMediaType = AzureSDKRESTHelper.GetMediaTypeFromResponseHeader(httpResponse.Content?.Headers);
      // A successful HEAD reply is read with headers only and has no body, so ContentString is
      // left null and the stream is not read.
      this.ContentString = ((httpResponse.RequestMessage?.Method == HttpMethod.Head) &&  httpResponse.IsSuccessStatusCode) ? null : httpResponse.Content?.ReadAsStringAsync().Result;
      this.AsyncOperationHeader = AzureSDKRESTHelper.GetAzureAsyncOperationHeader(httpResponse.Headers);
      this.RetryAfterSeconds = AzureSDKRESTHelper.GetAzureRetryAfterValueFromResponseHeader(httpResponse.Headers);
      this.ContentHeaders = httpResponse.Content?.Headers;
      this.ResponseHeaders = httpResponse.Headers;
      this.ReasonPhrase = httpResponse.ReasonPhrase;
      if (!httpResponse.IsSuccessStatusCode)
      {
        // The media type defaults to application/json when the reply has no Content-Type. Only a
        // type containing "xml", such as application/xml, goes to the XML parser.
        if (this.ContentMediaType.Contains("xml"))
        {
          this.ErrorResponse = AzureSDKRESTHelper.GetErrorFromAzureXMLRESTResponse(this.ContentString);
        }
        else
        {
          // Assume json error response
          this.ErrorResponse = AzureSDKRESTHelper.GetErrorFromAzureRESTResponse(this.ContentString);
        }
      }
    }
  }

  public class AzureSDKRESTHelper : IAzureRESTHelper
  {
    /// <summary>
    /// Outcome of one poll as read by GetAsyncStatusFromResponseBody. NoStatus means the JSON had
    /// no "status" field.
    /// </summary>
    protected internal enum AsyncRequestStatus
    {
      NoStatus = 0,
      InProgress = 1,
      Succeeded = 2,
      Error = 3,
    }
    public IAzureConnection AzConnection { get; set; }
    public IAzureLogger AzureLogger { get; set; }

    private ITalleVik _pIWrapper = null;
    /// <summary>
    /// Falls back to TalleVikSingleton.Instance while no wrapper is injected. Setting it back to
    /// null restores that fallback.
    /// </summary>
    public ITalleVik PIWrapper {
      get {
        return _pIWrapper ?? TalleVikSingleton.Instance; 
      }
      set { _pIWrapper = value; }
    }
    public RESTAPIExceptionRetryDelegate ExceptionRetryDelegate { get; set; }
    public AsyncPendingHandlerDelegate AsyncPendingHandler { get; set; }
    private bool _timeToQuit = false;
    /// <summary>
    /// TimeToQuitHandler runs only on a change from false to true. Setting true again, or setting
    /// false, does not call it.
    /// </summary>
    public bool TimeToQuit
    {
      get
      {
        return _timeToQuit;
      }
      set
      {
        if (value == true && _timeToQuit == false)
        {
          TimeToQuitHandler();
        }
        _timeToQuit = value;
      }
    }

    private AzureLoggerLevel? _requestURLLogLevel { get; set; }
    /// <summary>
    /// Read once, on first use, from the setting AzureRESTRequestURLLogLevel through PIWrapper,
    /// with LOG_LOW as the starting value, then cached. The setter replaces the cached value, and
    /// later reads then skip the lookup.
    /// </summary>
    internal AzureLoggerLevel RequestURLLogLevel { get {
        if (!_requestURLLogLevel.HasValue)
        {
          int logLevel = (int)AzureLoggerLevel.LOG_LOW;
          PIWrapper.getRegistryValue("AzureRESTRequestURLLogLevel", ref logLevel, Int32.MinValue, Int32.MaxValue);
          _requestURLLogLevel = (AzureLoggerLevel)logLevel;
          if (logLevel != (int)AzureLoggerLevel.LOG_LOW)
          {
            AzureLogger.Debug("RequestURLLogLevelGetter", "Setting URL logging to [{0}]", logLevel);
          }
        }
        return _requestURLLogLevel ?? AzureLoggerLevel.LOG_LOW;
      }
      set
      {
        _requestURLLogLevel = value;
      }
    }

    /// <summary>
    /// Shared by every call on this helper. A reply that passes EnsureSuccessStatusCode resets it
    /// to "", and each failure path writes its own text.
    /// </summary>
    public string LastErrorString { get; set; } = "";

    internal AzureLoggerLevel HTTPRequestLogLevel { get; set; } = AzureLoggerLevel.LOG_DETAILS;
    internal AzureLoggerLevel HTTPResponseSuccessLogLevel { get; set; } = AzureLoggerLevel.LOG_DETAILS;

    /// <summary>
    /// When no client is passed in, this is the instance held by HttpClientWrapperSingleton and
    /// shared with other helpers. This class never disposes it.
    /// </summary>
    protected HttpClient _httpClient;

    /// <summary>
    /// Both constructors install the default retry delegate and the default pending handler.
    /// Callers may replace them through the public properties.
    /// </summary>
    public AzureSDKRESTHelper(IAzureConnection connection, IAzureLogger logger, ITalleVik piWrapper = null, HttpClient httpClient = null)
    {
      this._pIWrapper = piWrapper;
      this.AzureLogger = logger;
      this.AzConnection = connection;
      this.ExceptionRetryDelegate = DefaultRESTHelperExceptionRetryDelegate;
      this.AsyncPendingHandler = DefaultRESTHelperAsyncPendingHandler;
      if (httpClient == null)
      {
        _httpClient = HttpClientWrapperSingleton.Instance.HttpClientInstance;
      }
      else
      {
        _httpClient = httpClient;
      }
    }

    /// <summary>
    /// Same as the other constructor, except that logging goes to AzureLoggerSingleton.Instance.
    /// </summary>
    public AzureSDKRESTHelper(IAzureConnection connection, ITalleVik piWrapper = null, HttpClient httpClient = null)
    {
      this.AzureLogger = AzureLoggerSingleton.Instance;
      this._pIWrapper = piWrapper;
      this.AzConnection = connection;
      this.ExceptionRetryDelegate = DefaultRESTHelperExceptionRetryDelegate;
      this.AsyncPendingHandler = DefaultRESTHelperAsyncPendingHandler;
      if (httpClient == null)
      {
        _httpClient = HttpClientWrapperSingleton.Instance.HttpClientInstance;
      }
      else
      {
        _httpClient = httpClient;
      }
    }

    /// <summary>
    /// Logs the exception and never asks for a retry. With this default, InvokeRESTAPI makes
    /// exactly one attempt, and only a custom delegate that returns true makes its loop repeat.
    /// </summary>
    protected bool DefaultRESTHelperExceptionRetryDelegate(Exception  ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt, CancellationToken cancellationToken)
    {
      const string methodName = "DefaultRESTHelperExceptionRetryDelegate";
      // Exceptions raised inside SendAsync arrive through .Result wrapped in AggregateException.
      // So this branch matches the HttpRequestException thrown directly by
      // EnsureSuccessStatusCode, and at that point responseInfo is already set.
      if (ex is HttpRequestException httpReqEx)
      {
        if (responseInfo != null)
        {
          responseInfo.RequestException = httpReqEx;
        }

        AzureLogger.Error(methodName, "Exception- [{0}], URL [{1}]",
          AzureUtils.FlattenExceptionString(httpReqEx), requestInfo?.Uri ?? "");
      }
      else
      {
        AzureLogger.Error(methodName, "Exception- [{0}], URL [{1}]",
          AzureUtils.FlattenExceptionString(ex), requestInfo?.Uri ?? "");
      }
      // Both the token and TimeToQuit must be set for this message. It only adds a log line and
      // does not change the result.
      if (cancellationToken.IsCancellationRequested && TimeToQuit)
      {
        AzureLogger.Error(methodName, "Received cancellation and quit signal.  Exiting");
      }
      return false;
    }

    public static string GetAzureAsyncOperationHeader(HttpResponseHeaders httpResponseHeaders)
    {
      if (httpResponseHeaders == null)
      {
        return null;
      }

      string azAsyncOpHeader = null;
      // The Contains check comes first because HttpHeaders.GetValues throws
      // InvalidOperationException when the header is absent. Without it, a missing header would
      // become an exception instead of null.
      if (httpResponseHeaders.Contains("Azure-AsyncOperation"))
      {
        azAsyncOpHeader = httpResponseHeaders.GetValues("Azure-AsyncOperation").FirstOrDefault();
      }
      return azAsyncOpHeader;
    }

    /// <summary>
    /// Returns application/json when the header set or its Content-Type is missing. Callers rely on
    /// this to get a non-null string they can search.
    /// </summary>
    public static string GetMediaTypeFromResponseHeader(HttpContentHeaders httpContentHeader)
    {
      string mediaType = "application/json";
      if (httpContentHeader == null || 
        httpContentHeader.ContentType == null)
      {
        return mediaType;
      }

      mediaType = httpContentHeader.ContentType.MediaType;

      return mediaType;
    }
    /// <summary>
    /// Returns a delay in seconds, and Retry-After wins over the quota header. Any parsing
    /// exception is swallowed, so bad input, such as fewer than three colon-separated parts, yields
    /// 0.
    /// </summary>
    public static int GetAzureRetryAfterValueFromResponseHeader(HttpHeaders responseHeaders)
    {
      int retryDelay = 0;
      try
      {
        if (responseHeaders?.Contains("Retry-After") == true)
        {
          var rLimits = responseHeaders?.GetValues("Retry-After");
          string rLimitsString = rLimits?.FirstOrDefault();
          // Only the whole-number form of Retry-After is read. An HTTP-date value fails TryParse,
          // leaves rLimitVal at 0 and gives no delay.
          int.TryParse(rLimitsString, out int rLimitVal);
          if (rLimitVal > 0)
          {
            AzureLoggerSingleton.Instance.debugDetailed("[Retry-After] header has [{0}]", rLimitVal);
            retryDelay = rLimitVal;
          }
        }
        else if (responseHeaders?.Contains("x-ms-user-quota-resets-after") == true)
        {
          var rLimits = responseHeaders?.GetValues("x-ms-user-quota-resets-after");
          string rLimitsString = rLimits?.FirstOrDefault();
          if (!string.IsNullOrEmpty(rLimitsString))
          {
            // The three parts are used as days, hours and minutes fields. For "00:00:15" this
            // gives 15 + 0*60 = 15. For "00:02:30" it gives 30 + 2*60 = 150.
            string[] parts = rLimitsString.Split(new char[] { ':' });
            // ms-user-quota-resets-after:00:00:15 -> 15sec
            int resetD = Convert.ToInt32(parts[0]);
            int resetH = Convert.ToInt32(parts[1]);
            int resetMin = Convert.ToInt32(parts[2]);
            // Any non-zero first part, or a second part above 15, returns 0. So "1:00:00" and
            // "00:20:00" both give no delay at all.
            if (resetD > 0 || resetH > 15)
            {
              return retryDelay;
            }
            retryDelay = resetMin + (resetH * 60);
          }
        }
      }
      catch (Exception)
      {
      }
      return retryDelay;
    }

    /// <summary>
    /// When the error message differs from the reason phrase, the phrase is shown. Otherwise the
    /// enum name is shown. Example: message "Access token has expired.", code
    /// InvalidAuthenticationToken, 401 and "Unauthorized" give "Access token has expired.
    /// Code=InvalidAuthenticationToken, HTTP Code=401-Unauthorized". A null error gives " Code=,
    /// HTTP Code=404-NotFound".
    /// </summary>
    public static string FormatAzureRESTResponseErrorString(HttpStatusCode statusCode,  string httpReasonPhrase, AzureRESTAPIErrorResponse errorResponse)
    {
      if (errorResponse?.Message != null && !errorResponse.Message.Equals(httpReasonPhrase))
      {
        return string.Format("{0} Code={1}, HTTP Code={2}-{3}", errorResponse?.Message, errorResponse?.Code, (int)statusCode, httpReasonPhrase);
      }
      return string.Format("{0} Code={1}, HTTP Code={2}-{3}", errorResponse?.Message, errorResponse?.Code, (int)statusCode, statusCode.ToString());

    }

    /// <summary>
    /// Returns false only for a null reply. A reply that did not succeed makes this method throw
    /// instead, with responseInfo already filled and marked faulted, so the caller's catch block
    /// still sees the parsed error.
    /// </summary>
    protected internal bool GetResponseInfoFromHttpResponse(HttpResponseMessage httpResponse, bool bLogSuccessResponseBody, out RESTResponseInfo responseInfo)
    {
      responseInfo = null;

      if (httpResponse == null)
      {
        return false;
      }
      try
      {
        responseInfo = new RESTResponseInfo(httpResponse);

        // Replies that did not succeed are always logged at error level, whatever
        // HTTPResponseSuccessLogLevel is set to.
        AzureLoggerLevel responseLogLevel = httpResponse.IsSuccessStatusCode ? this.HTTPResponseSuccessLogLevel : AzureLoggerLevel.LOG_ERROR;

        AzureLogger.debugLvl(responseLogLevel, "Response Status Code: [{0} - {1}]", (int)responseInfo.StatusCode, responseInfo.StatusCode);
        if (!string.IsNullOrEmpty(responseInfo.ReasonPhrase))
        {
          AzureLogger.debugLvl(responseLogLevel, "Response Reason: [{0}]", responseInfo.ReasonPhrase);
        }

        AzureLogger.debugLvl(responseLogLevel, "Response Headers: [{0}]", HttpHeadersToLogString(httpResponse.Headers));

        AzureLogger.debugLvl(responseLogLevel, "Response Content Headers: [{0}]", HttpHeadersToLogString(httpResponse.Content?.Headers));

        // Bodies of successful replies are logged only when the request asks for it. Bodies of
        // failed replies are always logged.
        if (bLogSuccessResponseBody || !httpResponse.IsSuccessStatusCode)
        {
          AzureLogger.debugLvl(responseLogLevel, "Response Body: [{0}]", AzureUtils.FlattenString(responseInfo.ContentString) ?? "");
        }

        // This is where a status that did not succeed becomes an HttpRequestException. Every line
        // above runs first, so logging and error parsing happen before the throw.
        httpResponse.EnsureSuccessStatusCode();

        // Indicate success by resetting error
        this.LastErrorString = "";
      }
      catch (HttpRequestException httpEx)
      {
        // The generic exception text is kept only when no message could be parsed from the body.
        // Otherwise the formatted code, status and reason replace it.
        this.LastErrorString = httpEx.Message;
        if (responseInfo != null)
        {
          responseInfo.IsFaulted = true;
          if (!string.IsNullOrEmpty(responseInfo.ErrorResponse?.Message))
          {
            this.LastErrorString = FormatAzureRESTResponseErrorString(responseInfo.StatusCode, responseInfo.ReasonPhrase, responseInfo.ErrorResponse);
          }
        }
        // Rethrown so that InvokeRESTAPI's retry delegate decides what happens next. Because
        // LastErrorString is already set, InvokeRESTAPI does not overwrite it with its generic
        // text.
        throw;
      }
      return true;
    }

    /// <summary>
    /// Case-insensitive through ToUpper, so "get" passes. Any verb outside these six, such as
    /// OPTIONS, is rejected.
    /// </summary>
    protected internal bool IsValidMethod(string methodString)
    {
      if (string.IsNullOrEmpty(methodString))
      {
        return false;
      }

      string mUpper = methodString.ToUpper();
      switch (mUpper)
      {
        case "GET":
        case "HEAD":
        case "PUT":
        case "POST":
        case "PATCH":
        case "DELETE":
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// A null requestInfo fails the first check through ?. and does not throw.
    /// </summary>
    protected internal bool ValidateRequestInfo(RESTRequestInfo requestInfo)
    {
      if (string.IsNullOrEmpty(requestInfo?.Uri))
      {
        AzureLogger.Error("ValidateRequestInfo", "Error: Empty or Null request URL");
        return false;
      }
      if (!IsValidMethod(requestInfo.Method))
      {
        AzureLogger.Error("ValidateRequestInfo", "Error: invalid HTTP method '{0}'", requestInfo.Method);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Builds a new message each time it is called. The token getters run on every call, so each
    /// attempt sends whatever token the connection returns at that moment.
    /// </summary>
    protected internal bool GetHttpRequestFromRequestInfo(RESTRequestInfo requestInfo, out HttpRequestMessage httpRequest)
    {
      httpRequest = null;

      if (!ValidateRequestInfo(requestInfo))
      {
        return false;
      }
      httpRequest = new HttpRequestMessage(new HttpMethod(requestInfo.Method), requestInfo.Uri);


      // Add Auth header if needed

      if (requestInfo.NeedsAuth && this.AzConnection != null)
      {
        // Microsoft Graph endpoints take a separate token from the connection. All other endpoint
        // types use GetToken.
        if (requestInfo.AzureEndpointType == EAzureEndpointType.MicrosoftGraph)
        {
          httpRequest.Headers.Add("Authorization", $"Bearer {this.AzConnection.GetMicrosoftGraphAccessToken()}");
        }
        else
        {
          httpRequest.Headers.Add("Authorization", $"Bearer {this.AzConnection.GetToken()}");
        }
      }

      // Headers.Add checks each name against request headers. A content header such as
      // Content-Type put here throws, and the body's type comes from ContentMediaType instead.
      if (requestInfo.AdditionalHeaders != null)
      {
        foreach (string key in requestInfo.AdditionalHeaders.Keys)
        {
          httpRequest.Headers.Add(key, requestInfo.AdditionalHeaders[key]);
        }
      }

      AzureLogger.debugDetailed("Request Method: [{0}]", requestInfo.Method);

      if (httpRequest.Headers.Count() > 0)
      {
        AzureLogger.debugDetailed("Request Headers: [{0}]", HttpHeadersToLogString(httpRequest.Headers));
      }

      // Content is attached only for a non-empty body, so GET, HEAD and DELETE with no body send
      // no Content-Type. StringContent always encodes as UTF-8.
      if (!string.IsNullOrEmpty(requestInfo.Body))
      {
        if (requestInfo.LogRequestContent)
        {
          AzureLogger.debugDetailed("Request Body [{0}]", requestInfo.Body?.Replace(Environment.NewLine, "") ?? "");
        }
        httpRequest.Content = new StringContent(requestInfo.Body, Encoding.UTF8, requestInfo.ContentMediaType);
      }
      return true;
    }

    /// <summary>
    /// The overloads fill in the instance's ExceptionRetryDelegate and CancellationToken.None
    /// wherever the caller does not supply them.
    /// </summary>
    public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo)
    {
      return InvokeRESTAPI(requestInfo, out responseInfo, ExceptionRetryDelegate);
    }
    public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate)
    {
      return InvokeRESTAPI(requestInfo, out responseInfo, retryDelegate, CancellationToken.None);
    }
    public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, CancellationToken cancellationToken)
    {
      return InvokeRESTAPI(requestInfo, out responseInfo, ExceptionRetryDelegate, cancellationToken);
    }
    /// <summary>
    /// Returns true only when a reply arrived, its status succeeded and IsStatusValid is true.
    /// responseInfo can be non-null even when the result is false, for example after an HTTP error
    /// reply, and it then carries the parsed error.
    /// </summary>
    public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate, CancellationToken cancellationToken)
    {
      responseInfo = null;

      if (!ValidateRequestInfo(requestInfo))
      {
        return false;
      }

      bool bRetryOnException = false;
      bool bRetVal = false;
      int attempt = 0;

      do
      {
        // Cleared at the start of each pass, so the loop ends unless this pass's exception leads
        // the delegate to return true.
        bRetryOnException = false;
        this.LastErrorString = "";
        try
        {
          AzureLogger.DebugLvl(this.RequestURLLogLevel, "InvokeRESTAPI", "Calling [{0}]:[{1}]",
            requestInfo.Method, requestInfo.Uri);

          HttpRequestMessage httpRequest;
          // An HttpRequestMessage cannot be sent twice, so each retry builds a new one from
          // requestInfo.
          if (!GetHttpRequestFromRequestInfo(requestInfo, out httpRequest))
          {
            return false;
          }

          // HEAD replies are read with headers only, which matches RESTResponseInfo skipping the
          // body of a successful HEAD.
          HttpCompletionOption completionOption = (httpRequest.Method == HttpMethod.Head) ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead;
          using (var response = _httpClient.SendAsync(httpRequest, completionOption, cancellationToken).Result)
          {
            // With a null reply, bRetVal is false and no exception is raised, so the retry
            // delegate is not called for this case.
            if (response == null)
            {
              AzureLogger.error("Failed to get response for URL [{0}] within the expected time.", requestInfo.Uri);
              AzureLogger.error("Request Headers: [{0}]", HttpHeadersToLogString(httpRequest.Headers));

              bRetVal = false;

            }
            else
            {
              bRetVal = GetResponseInfoFromHttpResponse(response, requestInfo.LogResponseContent, out responseInfo);
            }

          }
        }
        catch (Exception ex)
        {
          // responseInfo is passed by ref so the delegate can attach the exception or replace the
          // object. attempt is 0 on the first try and grows by one per pass.
          bRetryOnException = retryDelegate(ex, requestInfo, ref responseInfo, attempt, cancellationToken);

          // Generic text is used only when nothing more specific was recorded, such as the parsed
          // error stored by GetResponseInfoFromHttpResponse.
          if (!bRetryOnException && string.IsNullOrEmpty(this.LastErrorString))
          {
            this.LastErrorString = String.Format("Request failed with error [{0}].", ex.Message);
          }
        }
        attempt++;

      } while (bRetryOnException);

      // A reply can pass EnsureSuccessStatusCode and still be rejected here when IsStatusValid is
      // false, or when responseInfo is null.
      if (bRetVal)
      {
        // One last check if response was Faulted as per the default logic
        // The TryParse failures is not taken into account there
        if (!(responseInfo?.IsStatusValid ?? false)) // An Faulted response.
        {
          bRetVal = false;
        }
      }

      return bRetVal;
    }

    /// <summary>
    /// Called between polls that are still in progress. Returning true means poll again and false
    /// means give up. A cancelled token gives up at once, so polling stops without waiting out the
    /// attempt limit.
    /// </summary>
    protected bool DefaultRESTHelperAsyncPendingHandler(
      RESTRequestInfo requestInfo, 
      RESTResponseInfo responseInfo, 
      int attempt, CancellationToken cancellationToken)
    {
      try
      {
        if (cancellationToken.IsCancellationRequested)
        {
          AzureLogger.Debug(nameof(DefaultRESTHelperAsyncPendingHandler), "Quit signaled.  Aborting pending wait");
          return false;
        }
        // attempt starts at 0, so with a limit of 10 the handler sleeps for attempts 0 through 10
        // and gives up on attempt 11.
        if (attempt > (requestInfo?.AsyncWaitMaxAttempts ?? 10))
        {
          return false;
        }
        // A positive Retry-After from the latest poll reply takes priority. Otherwise the
        // request's fixed AsyncWaitTimeInSecs is used. Example: RetryAfterSeconds 0 and
        // AsyncWaitTimeInSecs 5 give a 5 second sleep.
        int sleepDurationSecs = ((responseInfo?.RetryAfterSeconds > 0) ? responseInfo.RetryAfterSeconds : requestInfo.AsyncWaitTimeInSecs);
        AzureLogger.DebugDetailed(nameof(DefaultRESTHelperAsyncPendingHandler), "On attempt [{0}], sleeping [{1}] seconds...", attempt, sleepDurationSecs);
        // The wait uses the token's wait handle rather than Thread.Sleep, so cancelling the token
        // ends the sleep early.
        cancellationToken.WaitHandle.WaitOne(sleepDurationSecs * 1000);

        return true;
      }
      catch (Exception ex)
      {
        AzureLogger.Error(nameof(DefaultRESTHelperAsyncPendingHandler), "Exception - [{0}]", ex.ToString());
        return false;
      }
    }

    /// <summary>
    /// JObject.Parse throws when the body is not a JSON object. WaitForAsyncOperation catches that
    /// and returns false.
    /// </summary>
    protected internal AsyncRequestStatus GetAsyncStatusFromResponseBody(string responseBody)
    {
      var operationResult = JObject.Parse(responseBody);
      if (operationResult != null && operationResult["status"] != null)
      {
        string operationStatus = (string)operationResult["status"];
        AzureLogger.debugDetailed("Operation status [{0}]", operationStatus);
        // The match ignores case, so "InProgress" and "inprogress" count the same. Any other
        // value, such as "Failed" or "Canceled", is treated as Error.
        if (operationStatus.ToLower() == "inprogress")
        {
          return AsyncRequestStatus.InProgress;
        }
        else if (operationStatus.ToLower() == "succeeded")
        {
          return AsyncRequestStatus.Succeeded;
        }
        else
        {
          // return failed
          return AsyncRequestStatus.Error;
        }
      }
      return AsyncRequestStatus.NoStatus;
    }
    /// <summary>
    /// These overloads default to the instance's AsyncPendingHandler and CancellationToken.None.
    /// </summary>
    public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess)
    {
      return WaitForAsyncOperation(requestInfo, out responseInfo, ref opSuccess, AsyncPendingHandler);
    }
    public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess, AsyncPendingHandlerDelegate asyncPendingHandler)
    {
      return WaitForAsyncOperation(requestInfo, out responseInfo, ref opSuccess, asyncPendingHandler, CancellationToken.None);
    }
    public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess, CancellationToken cancellationToken)
    {
      return WaitForAsyncOperation(requestInfo, out responseInfo, ref opSuccess, AsyncPendingHandler, cancellationToken);
    }
    /// <summary>
    /// The return value tells whether polling itself worked. opSuccess tells whether the operation
    /// succeeded. An operation that failed, returned no status or was abandoned by the handler
    /// still returns true with opSuccess false, and LastErrorString then explains why.
    /// </summary>
    public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, ref bool opSuccess, AsyncPendingHandlerDelegate asyncPendingHandler, CancellationToken cancellationToken)
    {
      responseInfo = null;
      opSuccess = false;
      try
      {
        if (!ValidateRequestInfo(requestInfo))
        {
          LastErrorString = "URL to check the status of Async operation is empty!";
          return false;
        }
        // A Retry-After value carried over from the reply that started the operation delays the
        // first poll. Cancelling the token ends that wait early.
        if (requestInfo.RetryAfterSeconds > 0)
        {
          AzureLogger.DebugDetailed(nameof(WaitForAsyncOperation), "Retry-After indicated.  Sleeping [{0}] seconds before polling.", requestInfo.RetryAfterSeconds);
          cancellationToken.WaitHandle.WaitOne(requestInfo.RetryAfterSeconds * 1000);
        }

        AzureLogger.DebugDetailed(nameof(WaitForAsyncOperation), "Polling status of async operation.");

        int attempt = 0;
        bool isFinalState = false;
        do
        {
          // Fetch the status of async operation

          if (!InvokeRESTAPI(requestInfo, out responseInfo, cancellationToken))
          {
            LastErrorString = String.Format("Failed to fetch the status of Async operation using REST API URL [{0}]. {1}",
                                       requestInfo.Uri, LastErrorString);
            return false;
          }

          // Without this check an empty body would reach JObject.Parse. Here it returns false with
          // a plain message instead of an exception text.
          if (string.IsNullOrEmpty(responseInfo.ContentString))
          {
            LastErrorString = "REST API response is empty!";
            return false;
          }

          // Decide whether operation is done based on the response
          AsyncRequestStatus status = GetAsyncStatusFromResponseBody(responseInfo.ContentString);
          // Only InProgress keeps the loop running. Every other status ends it and sets opSuccess.
          switch (status)
          {
            case AsyncRequestStatus.Succeeded:
              {
                opSuccess = true;
                isFinalState = true;
              }
              break;
            case AsyncRequestStatus.InProgress:
              {
                isFinalState = false;
              }
              break;
            case AsyncRequestStatus.Error:
              {
                string errMsg = null;
                // Report error
                if (!string.IsNullOrEmpty(responseInfo?.ContentString))
                {
                  responseInfo.ErrorResponse = GetErrorFromAzureRESTResponse(responseInfo.ContentString);
                  if (!string.IsNullOrEmpty(responseInfo.ErrorResponse?.Message))
                  {
                    errMsg = string.Format("{0} Code={1}", responseInfo.ErrorResponse.Message, responseInfo.ErrorResponse.Code);
                  }
                }
                this.LastErrorString = !string.IsNullOrEmpty(errMsg) ? errMsg : "The operation poll request returned with an unspecified error";
                isFinalState = true;
                opSuccess = false;
              }
              break;
            case AsyncRequestStatus.NoStatus:
            default:
              LastErrorString = string.Format("Async poll returned no status");
              isFinalState = true;
              opSuccess = false;
              break;
          }

          // The handler is called only between polls that are still in progress, and it gets the
          // attempt index starting at 0.
          if (!isFinalState)
          {
            //Check if there are any pending conditions
            if (!asyncPendingHandler(requestInfo, responseInfo, attempt, cancellationToken))
            {
              // A handler that returns false is recorded as an abandoned poll under the code
              // CVErrorPollAbandoned. After a handler refusal, opSuccess is still false.
              string errMsg = string.Format("Async pending handler cancelling after [{0}] attempts", attempt);
              if (responseInfo != null)
              {
                responseInfo.ErrorResponse = new AzureRESTAPIErrorResponse()
                {
                  Code = "CVErrorPollAbandoned",
                  Message = errMsg
                };
              }
              this.LastErrorString = errMsg;
              opSuccess = false;
              // Leaves the loop while isFinalState is still false, so the method falls through and
              // returns true.
              break;
            }
          }
          attempt++;
        }
        while (!isFinalState);
        return true; //Polling REST API was done successfully
      }
      catch (Exception ex)
      {
        LastErrorString = string.Format("{0} - Exception [{1}]", nameof(WaitForAsyncOperation), ex.ToString());
        AzureLogger.Error("{0}", LastErrorString);
        return false;
      }
    }


    /// <summary>
    /// Reads the two error shapes shown above and returns null when the body matches neither. It
    /// also returns null for empty input, for JSON arrays and for any parsing exception, which is
    /// logged.
    /// </summary>
    public static AzureRESTAPIErrorResponse GetErrorFromAzureRESTResponse(string apiResponseContent)
    {
      // Note: This routine may not handle all
      // error types returned by all APIs.
      // AzureAD API authorization errors
      // {
      //   "error": "invalid_grant",
      //   "error_description": "Invalid username or password.", ...
      // }
      // Common errors
      // {
      //   "error": {
      //     "code": "InvalidAuthenticationToken",
      //     "message": "Access token has expired.", ...
      //   }
      // }
      try
      {
        if (string.IsNullOrEmpty(apiResponseContent))
        {
          return null;
        }
        // The XML prolog is tested before the JSON parse, which would otherwise throw on XML and
        // return null.
        if (apiResponseContent.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
          // This is an XML error response.
          return GetErrorFromAzureXMLRESTResponse(apiResponseContent);
        }

        // A top-level array cannot be a JObject. This check returns null before JObject.Parse
        // would throw on it.
        if (apiResponseContent.TrimStart(new char[] { ' ', '\r', '\t' }).StartsWith("["))
        {
          // This is an array
          return null;
        }
        AzureRESTAPIErrorResponse errorResponse = null;
        JObject errObj = JObject.Parse(apiResponseContent);

        // The standard form is error with two obj members code and
        // message
        if (errObj["error"] is JObject errContent)
        {
          // The nested object is mapped onto AzureRESTAPIErrorResponse by ToObject. Fields beyond
          // what that type declares are dropped.
          errorResponse = errContent?.ToObject<AzureRESTAPIErrorResponse>() ?? null;
        }
        // The alternate second error is just a flat set of
        // error and error_description
        else
        {
          // In the flat shape, "error" is a string. If it is missing or empty, no error object is
          // made and null is returned.
          string errCode = (string)errObj["error"];
          string errMessage = (string)errObj["error_description"];
          if (!string.IsNullOrEmpty(errCode))
          {
            // Normalize to the standard error type
            errorResponse = new AzureRESTAPIErrorResponse();
            errorResponse.Code = errCode;
            // Carriage returns are removed and newlines become spaces, so "line1\r\nline2" becomes
            // "line1 line2".
            errorResponse.Message = errMessage?.Replace("\r", "").Replace("\n", " ") ?? "";
          }
        }
        return errorResponse;
      }
      catch (Exception ex)
      {
        AzureLoggerSingleton.Instance.DebugDetailed("GetAzureAPIErrorFromResponseBody", "Exception - [{0}]", ex.ToString());
      }
      return null;
    }

    /// <summary>
    /// Needs the text to begin with an XML prolog and the root element to be named Error. Anything
    /// else, including an Error root with no children, gives null.
    /// </summary>
    public static AzureRESTAPIErrorResponse GetErrorFromAzureXMLRESTResponse(string apiResponseContent)
    {
      try
      {
        if (string.IsNullOrEmpty(apiResponseContent))
        {
          return null;
        }
        if (!apiResponseContent.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
          return null;
        }
        // This is an XML error response.
        // The common fields of interest in this error schema:
        // 
        // <Error>
        //  <Code>BlobNotFound</Code>
        //  <Message>The specified blob does not exist.
        //    RequestId:...
        //    Time:...
        //  </Message>
        //</Error>
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(apiResponseContent);
        XmlElement rootZ = xmlDoc.DocumentElement;
        // A single root element named Error is expected, with Code and Message as children.
        if (rootZ?.Name != "Error")
        {
          // This is not an error section as per XML
          return null;
        }
        if (rootZ.HasChildNodes)
        {
          // Get &  normalize to use AzureRESTAPIErrorResponse
          string errCode = "UnknownErrorCode";
          // If the element has no Code child, the code stays "UnknownErrorCode", and the message
          // stays empty when there is no Message child.
          string errMessage = "";
          string guideMessage = "";
          foreach (XmlNode childZ in rootZ.ChildNodes)
          {
            switch (childZ.Name)
            {
              case "Code":
                errCode = childZ.InnerText;
                break;
              case "Message":
                errMessage = childZ.InnerText;
                // Only text that comes after some other text is cut. "The specified blob does not
                // exist.\nRequestId:..." becomes "The specified blob does not exist." A Message
                // that begins with RequestId: stays whole.
                int reqIdPosition = errMessage.IndexOf(@"RequestId:");
                if (reqIdPosition > 0)
                {
                  errMessage = errMessage.Substring(0, reqIdPosition).TrimEnd(new char[] { '\r','\n'});
                }
                break;
              // Each extra child is appended as " Name: text.", with trailing dots collapsed to
              // one. An AuthenticationErrorDetail of "Foo." gives " AuthenticationErrorDetail:
              // Foo.".
              default:
                // Extra information
                string xmlField = string.Format(@" {0}: {1}.", childZ.Name, childZ.InnerText.TrimEnd('.'));
                guideMessage += xmlField;
                break;
            }
          }
          if (!string.IsNullOrEmpty(guideMessage))
          {
            errMessage += guideMessage;
          }

          // Extra fields follow the trimmed message in the order they appear in the document.
          return new AzureRESTAPIErrorResponse() { Code = errCode, Message = errMessage };
        }
      }
      catch (Exception ex)
      {
        AzureLoggerSingleton.Instance.DebugDetailed(nameof(GetErrorFromAzureXMLRESTResponse), "Exception - [{0}]", ex.ToString());
      }
      return null;
    }
    /// <summary>
    /// Logs one line for each entry at the given level, and does nothing for a null dictionary.
    /// </summary>
    private void LogDict(Dictionary<string, string> dict, AzureLoggerLevel debugLevel)
    {
      if (dict != null)
      {
        foreach (string key in dict.Keys)
        {
          AzureLogger.debugLvl(debugLevel, "     [{0}] : [{1}]", key, dict[key]);
        }
      }
    }
    /// <summary>
    /// Headers with several values log one line for each value, each repeating the header name.
    /// </summary>
    private void LogHttpHeaders(HttpHeaders headers, AzureLoggerLevel debugLevel)
    {
      if (headers != null)
      {
        foreach (KeyValuePair<string, IEnumerable<string>> h in headers)
        {
          foreach (string v in h.Value)
          {
            AzureLogger.debugLvl(debugLevel, "     [{0}] : [{1}]", h.Key, v);
          }
        }
      }
    }
    /// <summary>
    /// Puts braces around each header line on one log line. "A: 1\r\nB: 2\r\n" becomes "{A: 1},{B:
    /// 2},{", and dropping the last two characters gives "{A: 1},{B: 2}". Any exception yields "".
    /// </summary>
    public static string HttpHeadersToLogString(HttpHeaders headers)
    {
      string retVal = "";

      try
      {
        if (headers != null && headers.Count() > 0)
        {
          string concatZ = "{" + headers.ToString().Replace(Environment.NewLine, "},{");

          retVal = concatZ.Substring(0, concatZ.Length - 2);
        }
      }
      catch (Exception )
      {
      }

      return retVal;
    }

    /// <summary>
    /// True only when the reply carried a non-empty Azure-AsyncOperation header. A null
    /// responseInfo gives false.
    /// </summary>
    public static bool HasAsyncPollHeader(RESTResponseInfo responseInfo)
    {
      return (!string.IsNullOrEmpty(responseInfo?.AsyncOperationHeader)) ? true : false;
    }

    /// <summary>
    /// Called from the TimeToQuit setter before _timeToQuit is assigned, so TimeToQuit still reads
    /// false while this runs.
    /// </summary>
    private void TimeToQuitHandler()
    {
    }

  }
}
