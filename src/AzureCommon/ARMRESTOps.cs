/*
 * Runs single ARM REST calls for one connection: get, list, create by PUT, patch, post and delete.
 * Each call becomes a RESTRequestInfo that is sent through RestAPIHelper with this object's
 * cancellation token. Every public call returns a bool instead of throwing. On failure it copies
 * the helper's error text into LastErrorString, which also forwards the text to the parent
 * callback, and it hands back any Azure error body through the errorResponse out parameter. When a
 * write call returns an async poll header, PollForOpCompletion waits for the operation; create and
 * patch then issue a fresh GetResource on the same URL to return the final resource body.
 * SignalTimeToQuit flags the helper and can cancel the shared token source.
 */
using System;
using System.Reflection;
using System.Net;
using RALVIBEXWrapperLibManaged;

namespace AzureSDKWrapper.AzureCommon
{
    public class ARMRESTOps : IAzureARMRESTOps
    {
        /// <summary>
        /// Created on first use by the RestAPIHelper getter unless a caller injects a helper
        /// through its setter.
        /// </summary>
        private IAzureRESTHelper _restAPIHelper = null;
        private IAzureLogger _logger = null;

        public IAzureConnection AzConnection { get; set; }

        /// <summary>
        /// Set only in the constructor. When non-null, it receives every error text assigned to
        /// LastErrorString.
        /// </summary>
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        /// <summary>
        /// Copied into every poll request that PollForOpCompletion builds, so changing either value
        /// affects only polls started afterwards.
        /// </summary>
        public int AsyncWaitTimeSeconds { get; set; } = 30;
        public int AsyncWaitMaxAttempts { get; set; } = 100;

        string _lastErrorString = "";
        /// <summary>
        /// The setter also pushes the text to ParentLastErrorInfoCallback. An owner such as
        /// ARMRESTOpsBase therefore sees the same message in the same step, without having to read
        /// it from here.
        /// </summary>
        public string LastErrorString
        {
            get
            {
                return _lastErrorString;
            }
            set
            {
                _lastErrorString = value;
                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }

        /// <summary>
        /// Built lazily from AzConnection on first access, so AzConnection must be set before the
        /// first request. Replacing AzConnection afterwards does not reach a helper that already
        /// exists.
        /// </summary>
        public IAzureRESTHelper RestAPIHelper
        {
            get
            {
                if (_restAPIHelper == null)
                {
                    _restAPIHelper = new AzureSDKRESTHelper(AzConnection);
                    // Every helper made here gets the common exception retry delegate, built with
                    // no time-to-quit callback.
                    _restAPIHelper.ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate(null).CommonExceptionRetryDelegate);

                }
                return _restAPIHelper;
            }

            set
            {
                _restAPIHelper = value;
            }
        }

        IAzureLogger AzureLogger
        {
            get
            {
                // Falls back to the shared singleton logger whenever none was injected, so a null
                // logger argument still produces log output.
                return _logger ?? AzureLoggerSingleton.Instance;
            }

            set
            {
                _logger = value;
            }
        }

        /// <summary>
        /// One token source serves every request from this instance. Once cancelled it stays
        /// cancelled, so all later calls receive an already-cancelled token.
        /// </summary>
        public System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }
        public bool TimeToQuit { get; set; } = false;

        /// <summary>
        /// Initializes the ARMRESTOps object
        /// </summary>
        /// <param name="connection"></param>
        public ARMRESTOps(IAzureConnection connection, IAzureLogger logger = null,
                          ILastErrorInfoCallback lastErrorInfoCallback = null,
                          System.Threading.CancellationTokenSource cancellationTokenSource = null)
        {
            AzConnection = connection;
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;

            // A source always exists after construction, so the .Token reads in the request
            // methods have a source to read unless the property is later set to null.
            if (cancellationTokenSource == null)
            {
                CancellationTokenSource = new System.Threading.CancellationTokenSource();
            }
            else
            {
                CancellationTokenSource = cancellationTokenSource;
            }
        }

        /// <summary>
        /// Gets an Azure resource by calling the GET call on the resource URI.
        /// </summary>
        /// <param name="getURL">URI to the resource to get the details of.</param>
        /// <param name="resourceJSON">If the resource is found, this is set to the resource JSON that specifies the attributes of the resource set by Azure.</param>
        /// <param name="errorResponse">If any errors, encapsulates any error codes/messages from Azure if valid.</param>
        /// <returns>True if the resource is found else warnings are logged, false on error.</returns>
        public bool GetResource(string getURL, out string resourceJSON, out AzureRESTAPIErrorResponse errorResponse)
        {
            // Gives "GetResource" as the tag used in the log lines below.
            string operationName = MethodBase.GetCurrentMethod().Name;

            resourceJSON = null;
            errorResponse = null;
            try
            {
                // Name and group are parsed from the URL only for logging. When the group parser
                // returns null, an empty string is logged instead.
                string resourceName = AzureUtils.GetQualifiedResourceNameFromARMProviderURI(getURL);
                string resourceGroup = AzureUtils.GetResourceGroupFromARMProviderURI(getURL) ?? "";

                AzureLogger.DebugLow(operationName, "Getting resource [{0}] in resource group [{1}]", resourceName, resourceGroup);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "GET",
                    Uri = getURL,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                // The helper reports failure by returning false, and responseInfo may still be
                // null at that point, so it is checked before ErrorResponse is read.
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token))
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }

                    // Copied from the helper so that this object and the parent callback hold the
                    // same message as the one just logged.
                    LastErrorString = RestAPIHelper.LastErrorString;
                    AzureLogger.Error(operationName, "Error getting resource [{0}] from resource group [{1}]. {2}", resourceName, resourceGroup, LastErrorString);
                    return false;
                }

                AzureLogger.DebugLow(operationName, "Successfully got resource [{0}] in resource group [{1}]", resourceName, resourceGroup);
                
                // On success the raw JSON body is returned unparsed. If no response object exists,
                // the method still returns true, with resourceJSON left null.
                if (responseInfo != null)
                {
                    resourceJSON = responseInfo.ContentString;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from URL parsing, the helper or logging all end here. Only the
                // message is kept as the error text, while the full exception text goes to the
                // log.
                LastErrorString = ex.Message;
                AzureLogger.Error("ARMRESTOps.GetResource", "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Lists resources using the URL provided. This method sends a simple HTTP GET call to the Azure URL specified to get the contents.
        /// </summary>
        /// <param name="listURL">URL to use for listing resources</param>
        /// <param name="resourceJSONList">List of resources returned as JSON in this string</param>
        /// <param name="errorResponse">Encapsulates any Azure errors returned</param>
        /// <returns>True on success, false if any errors are encountered.</returns>
        public bool ListResources(string listURL, out string resourceJSONList, out AzureRESTAPIErrorResponse errorResponse)
        {
            string operationName = MethodBase.GetCurrentMethod().Name;

            resourceJSONList = null;
            errorResponse = null;
            try
            {
                AzureLogger.DebugLow(operationName, "Listing resources for URL [{0}]", listURL);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "GET",
                    Uri = listURL,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                // Same flow as GetResource but without name parsing. The whole body is returned as
                // one JSON string that ListResponse<T>.FromJSON can parse; any nextLink in it is
                // not followed here.
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token))
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }

                    LastErrorString = RestAPIHelper.LastErrorString;
                    AzureLogger.Error(operationName, "Error listing resources for URL [{0}]. {1}", listURL, LastErrorString);
                    return false;
                }

                AzureLogger.DebugLow(operationName, "Successfully listed resources for URL [{0}]", listURL);

                if (responseInfo != null)
                {
                    resourceJSONList = responseInfo.ContentString;
                }

                return true;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("ARMRESTOps.GetResource", "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns false at once when the response has no async poll header, which is why the write
        /// methods check HasAsyncPollHeader before calling this.
        /// </summary>
        internal bool PollForOpCompletion(RESTResponseInfo responseInfo, out AzureRESTAPIErrorResponse errorResponse)
        {
            errorResponse = null;
            if (!AzureSDKRESTHelper.HasAsyncPollHeader(responseInfo))
            {
                return false;
            }
            bool isRunningInPreview = false;
            // The poll request is derived from the initial response, and this object's wait
            // settings are then applied to that request.
            RESTRequestInfo requestInfo = RESTRequestInfo.GetAsyncRequestInfo(responseInfo);
            requestInfo.AsyncWaitTimeInSecs = AsyncWaitTimeSeconds;
            requestInfo.AsyncWaitMaxAttempts = AsyncWaitMaxAttempts;

            RESTResponseInfo asyncResponseInfo;
            // WaitForAsyncOperation also sets isRunningInPreview through ref. Success requires
            // both a true return value and a true flag.
            bool waitSucceeded = RestAPIHelper.WaitForAsyncOperation(requestInfo, out asyncResponseInfo, ref isRunningInPreview);
            // Taken from the poll response before either check, so the caller gets whatever error
            // body the poll produced even when the wait itself fails.
            errorResponse = asyncResponseInfo?.ErrorResponse;
            if (!waitSucceeded)
            {
                // A failed wait puts the poll URI into the error text ahead of the helper's
                // message, so the failing operation can be identified.
                LastErrorString = string.Format("Failed to check the status of Azure Async Operation [{0}]. {1}", requestInfo.Uri, RestAPIHelper.LastErrorString);
                AzureLogger.Error("PollForOpCompletion", "{0}", LastErrorString);
                return false;
            }
            else if (!isRunningInPreview)
            {
                // The wait returned true but the flag came back false. The helper's message
                // becomes the error, and false is returned.
                LastErrorString = RestAPIHelper.LastErrorString;
                AzureLogger.Error("PollForOpCompletion", "Async operation failed for URL [{0}].  {1}",
                    requestInfo.Uri,
                    RestAPIHelper.LastErrorString);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Invokes the Create API for a resource
        /// </summary>
        /// <param name="createURL">PUT URL to use for invoking the Create API</param>
        /// <param name="requestBody">Request body that defines the resource to be created.</param>
        /// <param name="responseBody">Response body from Azure.</param>
        /// <param name="errorResponse">Encapsulates any error responses returned by Azure.</param>
        /// <returns>True on success, else logs any / warnings and error message in an errorResponse.</returns>
        public bool CreateResource(string createURL, string requestBody, out string responseBody, out AzureRESTAPIErrorResponse errorResponse)
        {
            string operationName = MethodBase.GetCurrentMethod().Name;
            responseBody = null;
            errorResponse = null;
            try
            {
                string resourceName = AzureUtils.GetQualifiedResourceNameFromARMProviderURI(createURL);
                string resourceGroup = AzureUtils.GetResourceGroupFromARMProviderURI(createURL) ?? "";
                AzureLogger.DebugLow(operationName, "Creating resource [{0}] in resource group [{1}]", resourceName, resourceGroup);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "PUT",
                    Uri = createURL,
                    Body = requestBody,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                // A PUT carries the full resource definition in requestBody. Failure follows the
                // same pattern as GetResource: error body out, helper text into LastErrorString.
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token))
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }


                    AzureLogger.Error(operationName, "Error calling Create API for resource [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                    LastErrorString = RestAPIHelper.LastErrorString;
                    return false;
                }

                // A poll header means the PUT was accepted but completes asynchronously, so the
                // body returned now may not describe the finished resource.
                if (AzureSDKRESTHelper.HasAsyncPollHeader(responseInfo))
                {
                    AzureLogger.DebugLow(operationName, "Starting poll for Create operation completion for resource [{0}]", resourceName);
                    // When polling fails, PollForOpCompletion has already set LastErrorString and
                    // errorResponse, so this path only logs.
                    if (!PollForOpCompletion(responseInfo, out errorResponse))
                    {
                        AzureLogger.Error(operationName, "Error polling Create operation for resource [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                        return false;
                    }

                    // The PUT URL also addresses the resource, so a GET on it returns the final
                    // state. GetResource overwrites errorResponse and stores its own error text,
                    // which the next lines then replace with the helper's current message.
                    if (!GetResource(createURL, out responseBody, out errorResponse))
                    {
                        AzureLogger.Debug(operationName, "Could not get created resource [{0}] details in resource group [{1}]", resourceName, resourceGroup);
                        LastErrorString = RestAPIHelper.LastErrorString;
                        return false;
                    }
                }
                else if (responseInfo != null)
                {
                    // Synchronous completion: the PUT response body is used as the resource
                    // description.
                    responseBody = responseInfo.ContentString;
                }

                AzureLogger.DebugLow(operationName, "Created resource [{0}] in resource group [{1}]", resourceName, resourceGroup);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(operationName, "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Invokes the Update / Patch API for a resource
        /// </summary>
        /// <param name="patchURL">PATCH URL for updating the resource</param>
        /// <param name="requestBody">Request body that specifies the properties of the resource to be updated.</param>
        /// <param name="responseBody">Response body from Azure.</param>
        /// <param name="errorResponse">Encapsulates any error responses returned by Azure.</param>
        /// <returns>True on success, else logs any / warnings and error message in an errorResponse.</returns>
        public bool UpdateResource(string patchURL, string requestBody, out string responseBody, out AzureRESTAPIErrorResponse errorResponse)
        {
            string operationName = MethodBase.GetCurrentMethod().Name;
            responseBody = null;
            errorResponse = null;
            try
            {

                string resourceName = AzureUtils.GetQualifiedResourceNameFromARMProviderURI(patchURL);
                string resourceGroup = AzureUtils.GetResourceGroupFromARMProviderURI(patchURL) ?? "";
                AzureLogger.DebugLow(operationName, "Patching resource [{0}] in resource group [{1}]", resourceName, resourceGroup);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "PATCH",
                    Uri = patchURL,
                    Body = requestBody,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                // Same sequence as CreateResource, but using PATCH with a body that lists only the
                // properties to change.
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token))
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }

                    AzureLogger.Error(operationName, "Error calling Patch API for resource [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                    LastErrorString = RestAPIHelper.LastErrorString;
                    return false;
                }

                if (AzureSDKRESTHelper.HasAsyncPollHeader(responseInfo))
                {
                    AzureLogger.DebugLow(operationName, "Starting poll for Patch operation completion for resource [{0}]", resourceName);
                    if (!PollForOpCompletion(responseInfo, out errorResponse))
                    {
                        AzureLogger.Error(operationName, "Error polling Patch operation for resource [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                        return false;
                    }

                    // The PATCH URL is reused for the GET, so after the operation finishes
                    // responseBody holds the full resource, not just the patched fields. On
                    // failure the error text stored by GetResource is kept.
                    if (!GetResource(patchURL, out responseBody, out errorResponse))
                    {
                        AzureLogger.Debug(operationName, "Could not get patched resource [{0}] details in resource group [{1}]", resourceName, resourceGroup);
                        return false;
                    }
                }
                else if (responseInfo != null)
                {
                    responseBody = responseInfo.ContentString;
                }

                AzureLogger.DebugLow(operationName, "Patched resource [{0}] in resource group [{1}]", resourceName, resourceGroup);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(operationName, "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Runs a POST action and waits for it when a poll header comes back. No response body is
        /// returned, only success and any Azure error response.
        /// </summary>
        public bool PostResourceOp(string postURL, string requestBody, out AzureRESTAPIErrorResponse errorResponse)
        {
            string operationName = MethodBase.GetCurrentMethod().Name;
            errorResponse = null;
            try
            {

                string resourceName = AzureUtils.GetQualifiedResourceNameFromARMProviderURI(postURL);
                string resourceGroup = AzureUtils.GetResourceGroupFromARMProviderURI(postURL) ?? "";
                AzureLogger.DebugLow(operationName, "Posting operation [{0}] in resource group [{1}]", resourceName, resourceGroup);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "POST",
                    Uri = postURL,
                    Body = requestBody,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                if (!RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token))
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }

                    AzureLogger.Error(operationName, "Error calling operation [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                    LastErrorString = RestAPIHelper.LastErrorString;
                    return false;
                }

                // Without a poll header, the POST is treated as complete on its first response.
                if (AzureSDKRESTHelper.HasAsyncPollHeader(responseInfo))
                {
                    AzureLogger.DebugLow(operationName, "Starting poll for completion for operation [{0}]", resourceName);
                    if (!PollForOpCompletion(responseInfo, out errorResponse))
                    {
                        AzureLogger.Error(operationName, "Error polling completion for operation [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                        return false;
                    }
                }
                AzureLogger.DebugLow(operationName, "Completed operation [{0}] in resource group [{1}]", resourceName, resourceGroup);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(operationName, "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Initiates deletion of a resource. This API returns after the Delete call is submitted.
        /// If there is an async polling URL returned by Azure for the delete operation for the particular resource,
        /// the polling URL will be used to poll for completion.<para/>
        /// If bSkipAsyncPoll is set to true, async poll won't be performed even if Azure expects polling to check for the
        /// deletion of the resource. Using bSkipAsyncPoll would be faster than the default behaviour but may result in subsequent
        /// calls failing because the delete async operation would still not have completed on the resource.
        /// </summary>
        /// <param name="deleteURL">Delete URL for the resource</param>
        /// <param name="bSkipAsyncPoll">If set to true, don't use the polling URL to check if the resource deletion has completed.</param>
        /// <param name="errorResponse">Encapsulates any errors passed by Azure in the responses.</param>
        /// <returns>True on success, false on failure and errors are logged and saved in errorResponse.</returns>
        public bool DeleteResource(string deleteURL, out AzureRESTAPIErrorResponse errorResponse)
        {
            // Default form of delete: it always waits for completion when Azure returns a poll
            // header.
            return DeleteResource(deleteURL, false, out errorResponse);
        }

        public bool DeleteResource(string deleteURL, bool bSkipAsyncPoll, out AzureRESTAPIErrorResponse errorResponse)
        {
            string operationName = MethodBase.GetCurrentMethod().Name;
            errorResponse = null;
            bool returnValue = false;
            try
            {
                string resourceName = AzureUtils.GetQualifiedResourceNameFromARMProviderURI(deleteURL);
                string resourceGroup = AzureUtils.GetResourceGroupFromARMProviderURI(deleteURL) ?? "";
                AzureLogger.DebugLow(operationName, "Deleting resource [{0}] in resource group [{1}]", resourceName, resourceGroup);

                RESTRequestInfo requestInfo = new RESTRequestInfo
                {
                    Method = "DELETE",
                    Uri = deleteURL,
                    NeedsAuth = true
                };

                RESTResponseInfo responseInfo;
                // returnValue carries the result through the rest of the method. The final return
                // reflects the request itself or, when polling runs, the poll result.
                returnValue = RestAPIHelper.InvokeRESTAPI(requestInfo, out responseInfo, CancellationTokenSource.Token);
                if (!returnValue)
                {
                    if (responseInfo != null)
                    {
                        errorResponse = responseInfo.ErrorResponse;
                    }

                    AzureLogger.Error(operationName, "Error calling Delete API for resource [{0}]. {1}", resourceName, RestAPIHelper.LastErrorString);
                    LastErrorString = RestAPIHelper.LastErrorString;
                    return false;
                }
                else if (responseInfo.StatusCode == HttpStatusCode.NoContent)
                {
                    AzureLogger.DebugLow(operationName, "Resource [{0}] not found in resource group [{1}]", resourceName, resourceGroup);
                    return true;
                }

                if (AzureSDKRESTHelper.HasAsyncPollHeader(responseInfo))
                {
                    // With a poll header and bSkipAsyncPoll set, returnValue stays true from the
                    // request, so the call reports success while the delete may still be running.
                    if (bSkipAsyncPoll)
                    {
                        AzureLogger.Debug(operationName, "Skipping async poll for Delete operation completion");
                    }
                    else
                    {
                        AzureLogger.DebugLow(operationName, "Starting poll for Delete operation completion for resource [{0}]", resourceName);
                        // A poll failure turns the overall result to false, and
                        // PollForOpCompletion has already recorded the error text.
                        returnValue = PollForOpCompletion(responseInfo, out errorResponse);
                    }
                }
                if (returnValue)
                {
                    AzureLogger.DebugLow(operationName, "Deleted Resource [{0}]] in resource group [{1}]", resourceName, resourceGroup);
                }
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error(operationName, "Exception - [{0}]", ex.ToString());
                // Any exception yields false, even after the request itself succeeded.
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Repeated calls are harmless: the flags are only ever set to true, and the token is
        /// cancelled at most once because of the IsCancellationRequested check.
        /// </summary>
        public virtual void SignalTimeToQuit(bool cancelOperations)
        {
            string operationName = GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            AzureLogger.Debug(operationName, "Received time to quit signal");

            TimeToQuit = true;
            // Reading RestAPIHelper creates a helper if none exists, so this check always passes
            // and the flag reaches the helper that later calls will use.
            if (RestAPIHelper != null)
            {
                RestAPIHelper.TimeToQuit = true;
            }

            // Without cancelOperations only the flags are set, and requests already in progress
            // are not cancelled by this method.
            if (cancelOperations && CancellationTokenSource != null)
            {
                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    CancellationTokenSource.Cancel();
                }
            }
        }

    }

}
