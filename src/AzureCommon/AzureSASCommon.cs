/*
 * Obtains, caches and revokes temporary shared access URIs for compute resources such as managed
 * disks. It does this by sending beginGetAccess and endGetAccess POST requests to the management
 * REST interface. GetSASTokenURIForResource first checks a per-instance cache keyed by resource
 * group and qualified resource. On a miss it sends the request, polls an accepted (202) reply
 * through the REST helper, reads properties.output.accessSAS from the final 200 reply and caches
 * it. RevokeSASTokenForResource drops the cache entry before asking the server to end access, and
 * may try twice. Failures return false and set LastErrorString, which is also pushed to the parent
 * error callback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// String values placed in the "access" field of the beginGetAccess request body; Read is the
    /// value GetReadAccessSASTokenURIForResource passes.
    /// </summary>
    public class AccessLevel
    {
        public const string Read = "Read";
        public const string Write = "Write";
        public const string None = "None";
    }

    /// <summary>
    /// Common class to manage SAS tokens for resources through the REST API.
    /// </summary>
    public class AzureSASCommon : IAzureSASCommon, ITimeToQuitCallback
    {
        /// <summary>
        /// Backing store for LastErrorString; it starts empty so a read before any failure never
        /// returns null.
        /// </summary>
        private string _lastErrorString = "";

        public IAzureConnection AzConnection { get; set; }

        protected readonly CancellationTokenSource m_cancellationTokenSource;

        public IAzureLogger AzureLogger { get; set; }

        public IAzureRESTHelper RestAPIHelper { get; }

        /// <summary>
        /// Sent as the api-version query parameter on both the begin and end access URIs, so
        /// changing it affects grant and revoke alike.
        /// </summary>
        public string SASRestAPIVersion
        {
            get; set;
        } = "2019-07-01";

        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        public string LastErrorString
        {
            get
            {
                return _lastErrorString;
            }

            set
            {
                _lastErrorString = value;
                // Every assignment is forwarded to the parent callback when one was supplied, so
                // the owner sees the same message without asking this object.
                if (this.ParentLastErrorInfoCallback != null)
                { 
                    this.ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }

        /// <summary>
        /// Delay in seconds before starting to poll an accepted SAS request for completion
        /// </summary>
        public int InProgressInitialPollDelaySeconds { get; set; }

        /// <summary>
        /// Flag to indicate if the current command needs to quit
        /// </summary>
        public bool TimeToQuit { get; set; }

        /// <summary>
        /// Belongs to this instance only, so separate AzureSASCommon objects each request their own
        /// URI the first time a resource is asked for.
        /// </summary>
        private SASUriCache _uriCache = new SASUriCache();

        /// <summary>
        /// Builds its own REST helper over the given connection and logger, with the common
        /// exception retry delegate attached, so requests made here get that retry handling.
        /// </summary>
        public AzureSASCommon(ILastErrorInfoCallback lastErrorUpdater, IAzureConnection connection, IAzureLogger logger, CancellationTokenSource cancellationTokenSource)
        {
            ParentLastErrorInfoCallback = lastErrorUpdater;
            AzConnection = connection;
            AzureLogger = logger;
            RestAPIHelper = new AzureSDKRESTHelper(AzConnection, AzureLogger, null, null)
            {
                ExceptionRetryDelegate = new AzureRESTExceptionDelegate(null).CommonExceptionRetryDelegate
            };

            this._uriCache.AzureLogger = logger;
            m_cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Variant for callers that supply the REST helper themselves; no retry delegate is
        /// attached here, and the helper is used exactly as given.
        /// </summary>
        public AzureSASCommon(ILastErrorInfoCallback lastErrorUpdater, IAzureConnection connection, IAzureLogger logger, IAzureRESTHelper restHelper, CancellationTokenSource cancellationTokenSource)
        {
            ParentLastErrorInfoCallback = lastErrorUpdater;
            AzConnection = connection;
            AzureLogger = logger;
            RestAPIHelper = restHelper;
            this._uriCache.AzureLogger = logger;
            m_cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Gets a read access SAS token via the REST API.
        /// </summary>
        /// <param name="resourceGroup">resource group name (for managed disks)</param>
        /// <param name="qualifiedResource">Qualified resource name (i.e. Microsoft.Compute/disk/disk-name</param>
        /// <param name="accessDuration">duration for the access</param>
        /// <param name="strSASTokenURI">return SAS token Uri</param>
        /// <returns>true on success.  false otherwise</returns>
        public bool GetReadAccessSASTokenURIForResource(string resourceGroup, string qualifiedResource, int accessDuration, out string strSASTokenURI)
        {
            return GetSASTokenURIForResource(resourceGroup, qualifiedResource, accessDuration, AccessLevel.Read, out strSASTokenURI);
        }

        /// <summary>
        /// Gets a SAS token via the REST API.
        /// </summary>
        /// <param name="resourceGroup">resource group name (for managed disks)</param>
        /// <param name="qualifiedResource">Qualified resource name (i.e. Microsoft.Compute/disk/disk-name</param>
        /// <param name="accessDuration">duration for the access</param>
        /// <param name="accessLevel">the access level</param>
        /// <param name="strSASTokenURI">return SAS token Uri</param>
        /// <returns>true on success.  false otherwise</returns>
        public bool GetSASTokenURIForResource(string resourceGroup, string qualifiedResource, int accessDuration, string accessLevel, out string strSASTokenURI)
        {
            // Cleared first so every failure path hands back an empty string.
            strSASTokenURI = "";

            AzureLogger.DebugLow("GetSASTokenURIForResource", "Called with Resource Group [{0}], Type/Name [{1}], Duration [{2}]", resourceGroup, qualifiedResource, accessDuration);
            try
            {
                // A missing resource group would produce a malformed management path, so it is
                // rejected before any cache lookup or request.
                if (String.IsNullOrEmpty(resourceGroup))
                {
                    AzureLogger.error("Failed to generate SAS URL for Type/Name [{0}]. Resource group name is empty", qualifiedResource);
                    LastErrorString = String.Format("Failed to generate SAS URL for [{0}]", qualifiedResource);
                    return false;
                }

                AzureLogger.debugLow("Fetching SAS Token URI for [{0}] in Resource Group [{1}] for [{2}] seconds", qualifiedResource, resourceGroup, accessDuration);

                // The key holds only the group and resource, so a hit is returned whatever access
                // level this call asks for, if it has the same duration and has not expired; an
                // empty, expired or other-duration cached value falls through to a new request.
                if (this._uriCache.TryGetValue(resourceGroup, qualifiedResource, out strSASTokenURI))
                {
                    if (!String.IsNullOrEmpty(strSASTokenURI) && this._uriCache.IsValid(resourceGroup, qualifiedResource, accessDuration))
                    {
                        // Got a possibly preexisting SAS token that we can reuse
                        // from the cache
                        return true;
                    }
                    this._uriCache.Remove(resourceGroup, qualifiedResource);
                }
                strSASTokenURI = "";

                // The management endpoint is joined directly before "subscriptions", so it has to
                // end with a path separator; qualifiedResource supplies the text after
                // Microsoft.Compute/, a resource type segment followed by the name.
                string strAPIUri = String.Format(
                    "{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/{3}/beginGetAccess?api-version={4}",
                    AzConnection.GetManagementEndPoint(),
                    AzConnection.GetSubscriptionId(),
                    resourceGroup,
                    qualifiedResource,
                    SASRestAPIVersion
                    );

                AzureLogger.debug("Fetching SAS Token URI for url [{0}]", strAPIUri);

                DateTime requestTime = DateTime.UtcNow;
                bool success = false;
                RESTResponseInfo responseInfo = null;

                try
                {
                    // The duration is sent as a JSON string, so 3600 becomes "durationInSeconds":
                    // "3600" next to the access level.
                    string requestBody = new JObject()
                    {
                        ["access"] = accessLevel,
                        ["durationInSeconds"] = Convert.ToString(accessDuration)
                    }.ToString();

                    RESTRequestInfo restRequest = new RESTRequestInfo()
                    {
                        Uri = strAPIUri,
                        Body = requestBody,
                        Method = "POST"
                    };

                    success = RestAPIHelper.InvokeRESTAPI(
                        restRequest,
                        out responseInfo);
                }
                catch (Exception ex)
                {
                    // An exception here is only logged; success stays false and the error text is
                    // then taken from the helper's LastErrorString.
                    AzureLogger.Error("GetSASTokenURIForResource", "Exception [{0}], Uri [{1}]", ex.ToString(), strAPIUri);
                }

                // Captured now because polling may later overwrite the helper's error text; it
                // stays empty on success.
                string strError = success ? String.Empty : RestAPIHelper.LastErrorString;

                if (success)
                {
                    // A 202 means the grant runs asynchronously; its status URI becomes a GET poll
                    // request, and responseInfo is replaced by the final poll reply.
                    if (responseInfo.IsStatusValid && responseInfo.StatusCode == HttpStatusCode.Accepted)
                    {
                        // Got the status check URI.   Poll for completion.

                        // A much more benign alternative to this delay would be wait to send the first status poll
                        // call until this delay expires
                        if (InProgressInitialPollDelaySeconds > 0)
                        {
                            AzureLogger.debug("GetSASTokenURI accepted.  Waiting {0} seconds before starting to poll for success", InProgressInitialPollDelaySeconds);
                            Thread.Sleep(InProgressInitialPollDelaySeconds*1000);
                        }

                        AzureLogger.debugLow("GetSASTokenURI staring poll for success");
                        RESTRequestInfo asyncInfo = RESTRequestInfo.GetAsyncRequestInfo(responseInfo);
                        // Matches the RESTRequestInfo default; the other poll settings, such as
                        // the maximum attempt count, keep their defaults.
                        asyncInfo.AsyncWaitTimeInSecs = 10;
                        bool complete = false;
                        // A failed or unfinished poll only records the helper's error; the check
                        // below still decides the outcome, and it fails unless the last reply is a
                        // 200 with content.
                        if (!RestAPIHelper.WaitForAsyncOperation(asyncInfo,  out responseInfo, ref complete) || !complete)
                        { 
                            strError = RestAPIHelper.LastErrorString;
                        }
                    }

                    // Reached both for an immediate 200 and after polling; the URI is read from
                    // properties.output.accessSAS, and any other shape leaves strSASTokenURI
                    // empty.
                    if (responseInfo.IsStatusValid && responseInfo.StatusCode == HttpStatusCode.OK && !String.IsNullOrEmpty(responseInfo.ContentString))
                    {
                        JObject content = JObject.Parse(responseInfo.ContentString);
                        if (content != null && content["properties"] != null &&
                            content["properties"]["output"] != null)
                        {
                            JToken outputNode = content["properties"]["output"];
                            if (outputNode["accessSAS"] != null)
                            {
                                strSASTokenURI = (string)outputNode["accessSAS"];
                                // Only successful grants are cached, so later calls for the same
                                // group and resource reuse this URI until
                                // RevokeSASTokenForResource removes it.
                                this._uriCache.Add(resourceGroup, qualifiedResource, strSASTokenURI);
                                this._uriCache.SetExpiry(resourceGroup, qualifiedResource, accessDuration, requestTime);
                                AzureLogger.Debug("GetSASTokenURIForResource", "Generated SAS Token for [{0}]", qualifiedResource);
                            }
                        }
                    }
                }

                // Covers both a failed request and a success whose reply lacked the URI; the
                // second case gets a generic parse message when the helper reported no error.
                if (String.IsNullOrEmpty(strSASTokenURI) || !success)
                {
                    if (String.IsNullOrEmpty(strError))
                    {
                        strError = "API response is invalid or empty.  Failed to parse API response";
                    }

                    AzureLogger.error("Failed to fetch a Valid SAS Token for [{0}] Resource Group [{1}]", qualifiedResource, resourceGroup);
                    LastErrorString = "Failed to fetch a Valid SAS Token. " + strError;
                    return false;
                }

                return true;

            }
            catch (Exception ex)
            {
                // Catches failures outside the inner request block, such as JObject.Parse throwing
                // on malformed reply content.
                LastErrorString = ex.Message;
                AzureLogger.Error("GetSASTokenURIForResource", "Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Ends shared access with endGetAccess and returns true only when the final reply is valid
        /// with status 200.
        /// </summary>
        public bool RevokeSASTokenForResource(string resourceGroup, string qualifiedResource)
        {
            AzureLogger.DebugLow("RevokeSASTokenForResource", "Called with Resource Group [{0}], Name [{1}]", resourceGroup, qualifiedResource);

            if (String.IsNullOrEmpty(resourceGroup))
            {
                AzureLogger.error("Failed to Revoke SAS URL for [{0}]. Resource group name is empty", qualifiedResource);
                LastErrorString = String.Format("Failed to Revoke SAS URL for [{0}]", qualifiedResource);
                return false;
            }

            // Removed before the server call, so even a failed revoke makes the next
            // GetSASTokenURIForResource request a fresh URI.
            this._uriCache.Remove(resourceGroup, qualifiedResource);

            // Two attempts in total. A non-200 reply loops to the second attempt. A
            // TaskCanceledException while not quitting waits 10 seconds and retries. Any other
            // exception ends the loop.
            const int maxAttempts = 2;
            int attempt = 0;

            while (attempt < maxAttempts)
            {
                attempt++;

                try
                {
                    AzureLogger.debug("Revoking access for [{0}] in Resource Group [{1}]", qualifiedResource, resourceGroup);
                    string api = String.Format("resourceGroups/{0}/providers/Microsoft.Compute/{1}/endGetAccess", resourceGroup, qualifiedResource);
                    string strAPIUri = String.Format("{0}subscriptions/{1}/{2}?api-version={3}", AzConnection.GetManagementEndPoint(), AzConnection.GetSubscriptionId(), api, SASRestAPIVersion);
                    AzureLogger.debug("Revoking SAS Token URI for url [{0}]", strAPIUri);

                    RESTRequestInfo restRequest = new RESTRequestInfo()
                    {
                          Uri = strAPIUri,
                          Method = "POST"
                    };

                    RESTResponseInfo responseInfo;
                    // Accepted replies are polled to completion; a reply that is already 200 skips
                    // polling and is checked directly.
                    if (RestAPIHelper.InvokeRESTAPI(restRequest, out responseInfo) && responseInfo.StatusCode == HttpStatusCode.Accepted)
                    {
                        // Poll for completion.
                        // Stop polling after the operation has completed
                        AzureLogger.DebugLow("RevokeSASTokenForResource", "starting poll for success");
                        RESTRequestInfo asyncInfo = RESTRequestInfo.GetAsyncRequestInfo(responseInfo);
                        bool complete = false;
                        // The poll's own return value is not used; success is judged only from the
                        // reply left in responseInfo.
                        RestAPIHelper.WaitForAsyncOperation(asyncInfo, out responseInfo, ref complete);
                    }

                    // The null-conditional covers a helper that handed back no response object.
                    if (responseInfo?.IsStatusValid == true && responseInfo.StatusCode == HttpStatusCode.OK)
                    {
                        AzureLogger.DebugLow("RevokeSASTokenForResource", "Revoke access successful for [{0}] in Resource Group [{1}]", qualifiedResource, resourceGroup);
                        return true;
                    }
                    else
                    {
                        AzureLogger.Error("RevokeSASTokenForResource", "Failed for [{0}] in Resource Group [{1}]", qualifiedResource, resourceGroup);
                    }
                }
                catch (Exception ex)
                {
                    // The message is recorded on every exception, including one that is then
                    // retried.
                    LastErrorString = ex.Message;

                    // After SignalTimeToQuit a cancellation goes to the else branch and ends the
                    // loop like any other exception.
                    if( ex is TaskCanceledException && !this.TimeToQuit)
                    {
                        // The request was cancelled while we are not quitting, retry after a delay
                        TaskCanceledException tex = ex as TaskCanceledException;

                        AzureLogger.error("RevokeSASToken Exception when revoking SAS URL for [{0}],  [{1}] Task Info [{2}]", qualifiedResource, ex.ToString(), tex.Task?.ToString());
                        // The sleep is skipped on the last attempt, since the loop ends anyway.
                        if (attempt < maxAttempts)
                        {
                            AzureLogger.error("Retrying after 10 seconds");
                            Thread.Sleep(10000);
                        }
                    }
                    else
                    {
                        AzureLogger.error("Failed to revoke SAS token. Possibly the SAS token has expired");
                        AzureLogger.DebugLow("RevokeSASTokenForResource", "Exception when revoking SAS URL for [{0}], [{1}]", qualifiedResource, ex.ToString());
                        break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if the passed in disk state is a state supporting active SAS tokens
        /// </summary>
        /// <param name="diskState">disk state</param>
        /// <returns>true if diskState is an active SAS token state</returns>
        public static bool IsActiveSASDiskState(string diskState)
        {
            // A null or empty state is never active; comparison ignores case, so "activesas" also
            // matches.
            if (!String.IsNullOrEmpty(diskState))
            {
                if (diskState.Equals("ActiveSAS", StringComparison.InvariantCultureIgnoreCase) ||
                    diskState.Equals("ActiveUpload", StringComparison.InvariantCultureIgnoreCase) ||
                    diskState.Equals("ActiveSASFrozen", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the flag both here and on the REST helper, so this object's revoke loop and the
        /// helper both see the quit request.
        /// </summary>
        public void SignalTimeToQuit()
        {
            AzureLogger.debug("AzureSASCommon SignalTimeToQuit: Received time to quit signal");
            TimeToQuit = true;
            this.RestAPIHelper.TimeToQuit = true;
        }


        /// <summary>
        /// Internal class representing a cache of resource name to SAS URI mappings
        /// </summary>
        private class SASUriCache
        {
            public IAzureLogger AzureLogger { get; set; }

            /// <summary>
            /// Guards _uriDict; every member takes this lock, so the cache can be used from several
            /// threads at once.
            /// </summary>
            private object _lock = new object();

            /// <summary>
            /// Tuple keys compare by value, so separately built tuples with the same strings find
            /// the same entry; string matching is case-sensitive, so names differing only in case
            /// are separate entries.
            /// </summary>
            private Dictionary<Tuple<string, string>, string> _uriDict { get;  } =  new Dictionary<Tuple<string, string>, string>();

            /// <summary>
            /// Access duration and expiry time of each cached SAS URI
            /// </summary>
            private Dictionary<Tuple<string, string>, Tuple<int, DateTime>> _expiryDict = new Dictionary<Tuple<string, string>, Tuple<int, DateTime>>();

            /// <summary>
            /// Record the access duration and expiry time of a cached SAS URI
            /// </summary>
            public void SetExpiry(string resourceGroupName, string resourceName, int accessDuration, DateTime requestTime)
            {
                lock (_lock)
                {
                    _expiryDict[new Tuple<string, string>(resourceGroupName, resourceName)] = new Tuple<int, DateTime>(accessDuration, requestTime.AddSeconds(accessDuration));
                }
            }

            /// <summary>
            /// true if the cached SAS URI has the given duration and has not expired
            /// </summary>
            public bool IsValid(string resourceGroupName, string resourceName, int accessDuration)
            {
                lock (_lock)
                {
                    Tuple<int, DateTime> info;
                    return _expiryDict.TryGetValue(new Tuple<string, string>(resourceGroupName, resourceName), out info) &&
                           info.Item1 == accessDuration && DateTime.UtcNow < info.Item2;
                }
            }

            /// <summary>
            /// Try to get a SAS URI from the resource group name and resource name
            /// </summary>
            /// <param name="resourceGroupName">resource group for managed disks</param>
            /// <param name="resourceName">resource name.  For managed disks this is the disk name</param>
            /// <param name="SASURI">output SAS URI</param>
            /// <returns>true if SAS URI was found in cache.  false otherwise</returns>
            public bool TryGetValue(string resourceGroupName, string resourceName, out string SASURI)
            {
                SASURI = null;

                lock (_lock)
                {
                    var key = new Tuple<string, string>(resourceGroupName, resourceName);
                    bool result = _uriDict.TryGetValue(key, out SASURI);

                    if (result )
                    {
                        AzureLogger?.debug("Found [{0}] from resource group [{1}] in SAS URI cache",
                            resourceName, resourceGroupName);
                    }

                    return result;
                }
            }

            /// <summary>
            /// Try to add a resource name and SAS URI into the cache
            /// </summary>
            /// <param name="resourceGroupName">resource group for managed disks</param>
            /// <param name="resourceName">resource name for managed disks</param>
            /// <param name="SASURI">SAS URI to add</param>
            /// <returns>true or false</returns>
            public bool Add(string resourceGroupName, string resourceName, string SASURI)
            {
                lock (_lock)
                {
                    var key = new Tuple<string, string>(resourceGroupName, resourceName);
                    // An existing key is left unchanged and false is returned, so the first stored
                    // URI for a key stays until Remove.
                    if( !_uriDict.ContainsKey(key))
                    {
                        _uriDict.Add(key, SASURI);
                        AzureLogger?.debug("Adding resource [{0}] from resource group [{1}] to SAS URI cache",
                            resourceName, resourceGroupName);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Remove an entry from the cache if exists
            /// </summary>
            /// <param name="resourceGroupName"></param>
            /// <param name="resourceName"></param>
            /// <returns>true on success.  false otherwise</returns>
            public bool Remove(string resourceGroupName, string resourceName)
            {
                lock (_lock)
                {
                    var key = new Tuple<string, string>(resourceGroupName, resourceName);
                    _expiryDict.Remove(key);
                    // Returns false when the key is absent, so removing twice is harmless.
                    if (_uriDict.ContainsKey(key))
                    {
                        AzureLogger?.debug("Removing resource [{0}] from resource group [{1}] from SAS URI cache.", resourceName, resourceGroupName);
                        _uriDict.Remove(key);
                        return true;
                    }
                }

                return false;
            }
        }

    }
}
