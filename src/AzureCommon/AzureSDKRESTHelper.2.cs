using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Microsoft.Azure;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Storage.Models;

using RenviBex;

using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon
{
	/// <summary>
	/// REST request info needed to invoke REST API.
	/// </summary>
	public class RESTRequestInfo 
	{
		/// <summary>
		/// URL to be invoked
		/// </summary>
		/// <value>The URI.</value>
		public string Uri {get;set;}

		/// <summary>
		/// Method to be used like GET, PUT. POST. 
		/// Default method is set to "GET"
		/// </summary>
		/// <value>The method.</value>
		public string Method {get;set;} = "GET";

		/// <summary>
		/// The request's body.
		/// </summary>
		/// <value>The body.</value>
		public string Body {get;set;}

		/// <summary>
		/// Wait time in seconds while pollong the status of async operation
		/// Default is set to 10 seconds.
		/// </summary>
		/// <value>The async wait time in secs.</value>
		public int AsyncWaitTimeInSecs{get;set;} = 10;

		/// <summary>
		/// Additional Headers needed for the API
		/// </summary>
		/// <value>The headers.</value>
		public Dictionary<string,string> AdditionalHeaders {get;set;}

		/// <summary>
		/// To decide whether to log the server output (response)
		/// </summary>
		/// <value><c>true</c> if log output; otherwise, <c>false</c>.</value>
		public bool LogOutput {get;set;} = true;

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:AzureSDKWrapper.AzureCommon.RESTRequestInfo"/> needs authentication.
		/// </summary>
		/// <value><c>true</c> if needs auth; otherwise, <c>false</c>.</value>
		public bool NeedsAuth {get;set;} = true;

		/// <summary>
		/// Gets or sets the retry after seconds.
		/// </summary>
		/// <value>The retry after seconds.</value>
		public int RetryAfterSeconds {get;set;}

		/// <summary>
		/// Gets or sets the type of endpoint the request is sent to.
		/// Decides which access token is used for authentication.
		/// </summary>
		/// <value>The endpoint type.</value>
		public EAzureEndpointType AzureEndpointType {get;set;}

		/// <summary>
		/// Gets the async request info.  This is used for polling status of async
		/// operation.
		/// </summary>
		/// <returns>The async request info.</returns>
		/// <param name="asyncResponseInfo">Async response info.</param>
		public static RESTRequestInfo GetAsyncRequestInfo(RESTResponseInfo asyncResponseInfo)
		{
			return new RESTRequestInfo{
				Uri = asyncResponseInfo.AsyncOperationHeader,
				Method = "GET",
				RetryAfterSeconds = asyncResponseInfo.RetryAfterSeconds
			};
		}
	}

	/// <summary>
	/// REST response info returned by the REST API.
	/// </summary>
	public class RESTResponseInfo
	{
		/// <summary>
		/// Gets or sets the status code.
		/// </summary>
		/// <value>The status code.</value>
		public HttpStatusCode StatusCode {get;set;}
		/// <summary>
		/// Gets or sets the content string.
		/// </summary>
		/// <value>The content string.</value>
		public string ContentString {get;set;}
		/// <summary>
		/// Gets or sets the content media type.
		/// </summary>
		/// <value>The type of the content media.</value>
		public string ContentMediaType {get;set;} = "application/json";
		/// <summary>
		/// Gets or sets the response headers.
		/// </summary>
		/// <value>The response headers.</value>
		public HttpResponseHeaders ResponseHeaders {get;set;}
		/// <summary>
		/// Gets or sets the async operation header.  For polling status of an async operation.
		/// </summary>
		/// <value>The async operation header.</value>
		public string AsyncOperationHeader {get;set;}
		/// <summary>
		/// Gets or sets the request exception.
		/// </summary>
		/// <value>The request exception.</value>
		public HttpRequestException RequestException {get;set;}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:AzureSDKWrapper.AzureCommon.RESTResponseInfo"/> is status valid.
		/// </summary>
		/// <value><c>true</c> if is status valid; otherwise, <c>false</c>.</value>
		public bool IsStatusValid {get;set;} = false;
		/// <summary>
		/// Gets or sets the retry after seconds.
		/// </summary>
		/// <value>The retry after seconds.</value>
		public int RetryAfterSeconds {get;set;}
	}

	/// <summary>
	///  Assumption.  No concurrent calls and instances of this class.
	/// </summary>
	public class AzureSDKRESTHelper : IAzureRESTHelper 
	{
		/// <summary>
		/// HTTP Client object used for all Async Requests.
		/// </summary>
		protected HttpClient _httpClient;

		/// <summary>
		/// Gets or sets the connection object for the REST helper.
		/// </summary>
		/// <value>The connection OB.</value>
		public IAzureConnection AzConnection {get; set;}
		/// <summary>
		/// Gets or sets the azure logger object.
		/// </summary>
		/// <value>The azure logger.</value>
		public IAzureLogger AzureLogger {get; set;}

		/// <summary>
		/// Exception retry delegate. Override this to change default behavior
		/// </summary>
		/// <value>The exception retry delegate.</value>
		public RESTAPIExceptionRetryDelegate ExceptionRetryDelegate {get;set;}

		/// <summary>
		/// Async pending handler delegate. Override this to overide default behavior
		/// </summary>
		/// <value>The async pending handler.</value>
		public AsyncPendingHandlerDelegate AsyncPendingHandler {get;set;}

		/// <summary>
		/// Last error happened in REST API processing as a string message.
		/// </summary>
		/// <value>The last error string.</value>
		public string LastErrorString { get; set; } = "";

		/// <summary>
		/// Initializes a new instance of the <see cref="AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper"/> class.
		/// </summary>
		/// <param name="connection">Management object that holds the token and manages refreshes.</param>
		/// <param name="logger">
		/// AzureLogger object that uses prefix and can log based on severity.
		/// </param>
		public AzureSDKRESTHelper(IAzureConnection connection, IAzureLogger logger) 
		{
			this.AzureLogger = logger;
			this.AzConnection = connection;

			// set exception retry delegate to this class's default exception retry delegate
			this.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(DefaultExceptionRetryDelegate);

			// set async pending handler to default async pending handler
			this.AsyncPendingHandler = new AsyncPendingHandlerDelegate(DefaultAsyncPendingHandler);

			this._httpClient = HttpClientWrapperSingleton.Instance.HttpClientInstance;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AzureSDKWrapper.AzureCommon.AzureSDKRESTHelper"/> class.
		/// </summary>
		/// <param name="connection">Management object that holds the token and manages refreshes.</param>
		public AzureSDKRESTHelper(IAzureConnection connection) 
		{
			// default azure logger
			this.AzureLogger = AzureLoggerSingleton.Instance;
			this.AzConnection = connection;

			// set exception retry delegate to this class's default exception retry delegate
			this.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(DefaultExceptionRetryDelegate);

			// set async pending handler to default async pending handler
			this.AsyncPendingHandler = new AsyncPendingHandlerDelegate(DefaultAsyncPendingHandler);

			this._httpClient = HttpClientWrapperSingleton.Instance.HttpClientInstance;
		}

		/// <summary>
		/// Default exception retry delegate
		/// </summary>
		/// <param name="ex">Ex.</param>
		/// <param name="requestInfo">Request info.</param>
		/// <param name="responseInfo">Response info.</param>
		/// <param name="attempt">Attempt.</param>
		protected bool DefaultExceptionRetryDelegate(Exception ex, RESTRequestInfo requestInfo, ref RESTResponseInfo responseInfo, int attempt)
		{
			if (ex is HttpRequestException)
			{
				HttpRequestException httpReqEx = ex as HttpRequestException;
				if (responseInfo != null)
				{
					responseInfo.RequestException = httpReqEx;
				}
				this.AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
				this.AzureLogger.error("Error Message [{0}]", httpReqEx.Message);
			}
			else
			{
				this.AzureLogger.error("InvokeRESTAPI Helper Exception- [{0}], URL [{1}]", ex.ToString(), requestInfo?.Uri ?? "");
			}
			return false;
		}

		/// <summary>
		/// Gets the Azure async operation header from response header.
		/// </summary>
		/// <returns>The azure async operation header from response header.</returns>
		/// <param name="httpResponseHeaders">Http response headers.</param>
		private string GetAzureAsyncOperationHeader(HttpResponseHeaders httpResponseHeaders)
		{
			if (httpResponseHeaders == null) { return null; }

			if (httpResponseHeaders.Contains("Azure-AsyncOperation"))
			{
				return httpResponseHeaders.GetValues("Azure-AsyncOperation").FirstOrDefault();
			}

			return null;
		}

		/// <summary>
		/// Gets the media type from response header.
		/// </summary>
		/// <returns>The media type from response header.</returns>
		/// <param name="httpContentHeader">Http content header.</param>
		private string GetMediaTypeFromResponseHeader(HttpContentHeaders httpContentHeader)
		{
			var retval = "application/json";
			if (httpContentHeader == null || httpContentHeader.ContentType == null)
			{
				return retval;
			}
			return httpContentHeader.ContentType.MediaType;
		}

		/// <summary>
		/// Gets the retry-after value from azure response header.
		/// </summary>
		/// <returns>The azure retry after value from response header.</returns>
		/// <param name="responseHeaders">Response headers.</param>
		protected int GetAzureRetryAfterValueFromResponseHeader(HttpHeaders responseHeaders)
		{
			int retValue = 0;
			try
			{
				if (responseHeaders?.Contains("Retry-After") == true)
				{
					int parsedValue;
					int.TryParse(responseHeaders.GetValues("Retry-After").FirstOrDefault(), out parsedValue);
					if (parsedValue > 0)
					{
						this.AzureLogger.debugLow("[Retry-After] header has [{0}]", parsedValue);
						retValue = parsedValue;
					}
				}
			}
			catch(Exception)
			{

			}

			return retValue;
		}

		/// <summary>
		/// Gets the response info from HTTP response.
		/// </summary>
		/// <returns><c>true</c> if the response has success status code;
		/// <c>false</c> otherwise..</returns>
		/// <param name="httpResponse">Http response.</param>
		/// <param name="responseInfo">Response info.</param>
		protected internal bool GetResponseInfoFromHttpResponse(HttpResponseMessage httpResponse, out RESTResponseInfo responseInfo)
		{
			responseInfo = null;
			if (httpResponse == null) { return false;}

			responseInfo = new RESTResponseInfo();
			responseInfo.StatusCode = httpResponse.StatusCode;
			responseInfo.IsStatusValid = true;
			responseInfo.ContentMediaType = this.GetMediaTypeFromResponseHeader(httpResponse.Content?.Headers);
			responseInfo.ContentString = httpResponse.Content?.ReadAsStringAsync().Result;
			responseInfo.AsyncOperationHeader = this.GetAzureAsyncOperationHeader(httpResponse.Headers);
			responseInfo.RetryAfterSeconds = this.GetAzureRetryAfterValueFromResponseHeader(httpResponse.Headers);
			responseInfo.ResponseHeaders = httpResponse.Headers;
			this.AzureLogger.debugLow("Response Status Code: [{0} - {1}]", (int)responseInfo.StatusCode, responseInfo.StatusCode);
			this.AzureLogger.debugLow("Response Headers:");
			LogHttpHeaders(httpResponse.Headers, AzureLoggerLevel.LOG_LOW);
			this.AzureLogger.debugLow("Response Body: [{0}]", responseInfo.ContentString);

			httpResponse.EnsureSuccessStatusCode();
			return true;
		}

		/// <summary>
		/// Determines whether is valid method the specified methodString.
		/// </summary>
		/// <returns><c>true</c> if is valid method the specified methodString; otherwise, <c>false</c>.</returns>
		/// <param name="methodString">Method string.</param>
		protected internal bool IsValidMethod(string methodString)
		{
			if (string.IsNullOrEmpty(methodString))
			{
				return false;
			}

			var method = methodString.ToUpper();
			switch (method)
			{
				case "GET":
				case "PUT":
				case "POST":
				case "DELETE":
				{
					return true;
				} 
			}
			return false;
		}

		/// <summary>
		/// Validates the request info.
		/// </summary>
		/// <returns><c>true</c>, if all requirements are met, <c>false</c> otherwise.</returns>
		/// <param name="requestInfo">Request info.</param>
		protected internal bool ValidateRequestInfo(RESTRequestInfo requestInfo)
		{
			if (string.IsNullOrEmpty(requestInfo?.Uri))
			{
				this.AzureLogger.Error("ValidateRequestInfo", "Error: Empty or Null request URL");
				return false;
			}
			if (!this.IsValidMethod(requestInfo.Method))
			{
				this.AzureLogger.Error("ValidateRequestInfo", "Error: invalid HTTP method '{0}'", requestInfo.Method);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Gets the http request message from request info.
		/// </summary>
		/// <returns>Status of the operation.</returns>
		/// <param name="requestInfo">Request info.</param>
		/// <param name="httpRequest">Http request.</param>
		protected internal bool GetHttpRequestFromRequestInfo(RESTRequestInfo requestInfo, out HttpRequestMessage httpRequest)
		{
			httpRequest = null;
			if (!this.ValidateRequestInfo(requestInfo)) { return false; }

			// create new request based on requestInfo
			httpRequest = new HttpRequestMessage(new HttpMethod(requestInfo.Method), requestInfo.Uri);

			// Add auth header
			if (requestInfo.NeedsAuth && this.AzConnection != null)
			{
				if (requestInfo.AzureEndpointType == EAzureEndpointType.MicrosoftGraph)
				{
					httpRequest.Headers.Add("Authorization", $"Bearer {this.AzConnection.GetMicrosoftGraphAccessToken()}");
				}
				else
				{
					httpRequest.Headers.Add("Authorization", $"Bearer {this.AzConnection.GetToken()}");
				}
			}

			// add additional headers
			if (requestInfo.AdditionalHeaders != null)
			{
				foreach(var key in requestInfo.AdditionalHeaders.Keys)
				{
					httpRequest.Headers.Add(key, requestInfo.AdditionalHeaders[key]);
				}
			}

			this.AzureLogger.debugLow("Request Method: [{0}]", requestInfo.Method);
			if (httpRequest.Headers.Count() > 0)
			{
				this.AzureLogger.debugLow("Request Headers:");
				LogHttpHeaders(httpRequest.Headers, AzureLoggerLevel.LOG_LOW);
			}
			if (!string.IsNullOrEmpty(requestInfo.Body))
			{
				this.AzureLogger.debugLow("Request Body [{0}]", requestInfo.Body);
				httpRequest.Content = new StringContent(requestInfo.Body, Encoding.UTF8, "application/json");
			}

			return true;
		}

		/// <summary>
		/// Invokes the REST API.
		/// </summary>
		/// <returns>If the operation completed successfully, <c>true</c>; otherwise, <c>false</c>.</returns>
		/// <param name="requestInfo">Request info.</param>
		/// <param name="responseInfo">Response info.</param>
		public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo)
		{
			// call other overload with default exception retry delegate
			return this.InvokeRESTAPI(requestInfo, out responseInfo, this.ExceptionRetryDelegate);
		}

		/// <summary>
		/// Invokes the REST API.
		/// </summary>
		/// <returns>If the operation completed successfully, <c>true</c>; otherwise, <c>false</c>.</returns>
		/// <param name="requestInfo">Request info.</param>
		/// <param name="responseInfo">Response info.</param>
		/// <param name="retryDelegate">Exception Retry delegate</param>
		public bool InvokeRESTAPI(RESTRequestInfo requestInfo, out RESTResponseInfo responseInfo, RESTAPIExceptionRetryDelegate retryDelegate)
		{
			responseInfo = null;

			if (!this.ValidateRequestInfo(requestInfo)) { return false; }

			bool retry = false;
			bool retVal = false;
			int attempt = 0;

			// http request to invoke
			HttpRequestMessage httpRequest;

			do
			{
				retry = false;
				try
				{
					this.AzureLogger.debugLow("InvokeRESTAPI Helper REST API URL : [{0}]", requestInfo.Uri);

					if (!this.GetHttpRequestFromRequestInfo(requestInfo, out httpRequest))
					{
						return false;
					}

					// invoke REST api
					using (var httpResponse = _httpClient.SendAsync(httpRequest).Result)
					{
						if (httpResponse == null)
						{
							this.AzureLogger.error(@"Failed to get response for URL [{0}] within the expected time.", requestInfo.Uri);
							LogHttpHeaders(httpRequest.Headers, AzureLoggerLevel.LOG_NORMAL);
	
							retVal = false;
						}
						else
						{
							retVal = GetResponseInfoFromHttpResponse(httpResponse, out responseInfo);
						}
					}
				}
				catch(Exception exc)
				{
					retry = retryDelegate.Invoke(exc, requestInfo, ref responseInfo, attempt);
				}

				attempt++;

			} while (retry);

			return retVal;
		}

		/// <summary>
		/// Default async pending handler.  Called when the operation is still in-progress.
		/// </summary>
		/// <returns><c>true</c>, if we can retry, <c>false</c> otherwise.</returns>
		/// <param name="requestInfo">Request info.</param>
		/// <param name="responseInfo">Response info.</param>
		/// <param name="attempt">Attempt.</param>
		protected bool DefaultAsyncPendingHandler(RESTRequestInfo requestInfo, RESTResponseInfo responseInfo, int attempt)
		{
			if (attempt > 10)
			{
				return false;
			}

			// sleep before polling
			int sleepTimeSeconds = responseInfo?.RetryAfterSeconds > 0 ? responseInfo.RetryAfterSeconds :
								   requestInfo.AsyncWaitTimeInSecs;
			this.AzureLogger.Debug("DefaultAsyncPendingHandler", "On attempt [{0}], sleeping [{1}] seconds...", 
				                   attempt, sleepTimeSeconds);
			Thread.Sleep(sleepTimeSeconds * 1000);

			return true;
		}

		/// <summary>
		/// Gets the operation status from response body.
		/// </summary>
		/// <returns>The operation status from response body.</returns>
		/// <param name="responseBody">Response body.</param>
		protected internal AsyncRequestStatus GetAsyncStatusFromResponseBody(string responseBody)
		{
			JObject jsonResponse = JObject.Parse(responseBody);
			if ((jsonResponse != null) && (jsonResponse["status"] != null))
			{
				string opStatus = (string) jsonResponse["status"];
				this.AzureLogger.debugLow("Operation status [{0}]", opStatus);
				if (opStatus.ToLower() == "inprogress")
				{
					return AsyncRequestStatus.InProgress;
				}
				else if (opStatus.ToLower() == "succeeded")
				{
					return AsyncRequestStatus.Succeeded;
				}
				else
				{
					return AsyncRequestStatus.Error;
				}
			}
			return AsyncRequestStatus.NoStatus;
		}

		/// <summary>
		/// Waits the for async operation status label.  Polls the URI until success or error.
		/// Pools using the default async pending handler.
		/// </summary>
		/// <returns>The for async operation.</returns>
		/// <param name="requestInfo">URI of AsyncOperation header.</param>
		/// <param name="responseInfo">Response info.</param>
		/// <param name="opSuccess">Whether the operation succeeded.</param>
		public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, 
		                                  out RESTResponseInfo responseInfo, ref bool opSuccess)
		{
			return this.WaitForAsyncOperation(requestInfo, out responseInfo, ref opSuccess, this.AsyncPendingHandler);
		}

		/// <summary>
		/// Waits the for async operation status label.  Polls the URI until success or error.
		/// </summary>
		/// <returns>The for async operation.</returns>
		/// <param name="requestInfo">URI of AsyncOperation header.</param>
		/// <param name="responseInfo">Response info.</param>
		/// <param name="opSuccess">Whether the operation succeeded.</param>
		/// <param name="asyncPendingHandler">Async pending handler</param>
		public bool WaitForAsyncOperation(RESTRequestInfo requestInfo, 
		                                  out RESTResponseInfo responseInfo, ref bool opSuccess,
		                                  AsyncPendingHandlerDelegate asyncPendingHandler)
		{
			responseInfo = null;
			opSuccess = false;
			try
			{
				if (!this.ValidateRequestInfo(requestInfo))
				{
					this.AzureLogger.error("URL to check the status of Async operation is empty!");
					return false;
				}

				// if there is a retry after, sleep that much before we start polling
				if (requestInfo.RetryAfterSeconds > 0)
				{
					this.AzureLogger.Debug("WaitForAsyncOperation", "Retry-After indicated.  Sleeping [{0}] seconds before polling.", 
					                       requestInfo.RetryAfterSeconds);
					Thread.Sleep(requestInfo.RetryAfterSeconds * 1000);
				}
				this.AzureLogger.debug("Polling status of async operation..");

				int attempt = 0;
				bool done = false;
				do 
				{
					// get the status of operation
					if (! this.InvokeRESTAPI(requestInfo, out responseInfo))
					{
						// Log error and log  return types
						string errMsg = string.Format("Failed to fetch the status of Async operation using REST API URL [{0}]", 
						                              requestInfo.Uri);
						this.LastErrorString = errMsg;
						this.AzureLogger.error(errMsg);
						return false;
					}

					// get the response body
					if (string.IsNullOrEmpty(responseInfo.ContentString))
					{
						this.AzureLogger.error("REST API response is empty!");
						return false;
					}

					switch (GetAsyncStatusFromResponseBody(responseInfo.ContentString))
					{
						case AsyncRequestStatus.Succeeded: 
							opSuccess = true;
							done = true;
							break;
						case AsyncRequestStatus.InProgress:
							done = false;
							break;
						case AsyncRequestStatus.NoStatus: // never got 'status' in body ? 
						case AsyncRequestStatus.Error:
						default: 
							done = true;
							opSuccess = false;
							break;
					}
					if (!done)
					{
						// we are not done
						// check with the pending delegate if we can wait some more
						if (!asyncPendingHandler(requestInfo, responseInfo, attempt))
						{
							this.AzureLogger.Error("WaitForAsyncOperation", 
							                       "Async pending handler cancelling after {0} attempts", attempt);
							opSuccess = false;
							break;
						}
					}
					attempt++;
				} while (!done);

				return true;
			}
			catch(Exception exc)
			{
				this.AzureLogger.error("WaitForAsyncOperation Exception [{0}]", exc.ToString());
				return false;
			}
		}

		/// <summary>
		/// Logs the dictionary.
		/// </summary>
		/// <param name="dict">Dict.</param>
		private void LogDict(Dictionary<string,string> dict, AzureLoggerLevel debugLevel)
		{
			if (dict != null)
			{
				foreach(var key in dict.Keys)
				{
					this.AzureLogger.debugLvl(debugLevel, "     [{0}] : [{1}]", key, dict[key]);
				}
			}
		}


		/// <summary>
		/// Logs the http headers.
		/// </summary>
		/// <param name="headers">Headers.</param>
		private void LogHttpHeaders(HttpHeaders headers, AzureLoggerLevel debugLevel)
		{
			if (headers != null)
			{
				foreach(KeyValuePair<string,IEnumerable<string>> keyValPair in headers)
				{
					foreach(var val in keyValPair.Value)
					{
						string logValue = string.Equals(keyValPair.Key, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : val;
						this.AzureLogger.debugLvl(debugLevel, "     [{0}] : [{1}]", keyValPair.Key, logValue);
					}
				}
			}
		}

		/// <summary>
		/// Status of an async operation as reported in the response body.
		/// </summary>
		protected internal enum AsyncRequestStatus
		{
			NoStatus = 0,
			InProgress = 1,
			Succeeded = 2,
			Error = 3
		}
	}
}
