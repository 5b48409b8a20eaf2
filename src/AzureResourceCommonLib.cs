/*
 * Supplies Azure management clients to derived classes and helps them retry calls.
 * SDKHTTPClientHelper hands out one HttpClient at a time over a shared handler, replacing the
 * previous client on each request. AzureResourceBase builds Resource Manager, Storage, Key Vault
 * management and Key Vault data clients over shared HTTP objects in its constructor. Every getter
 * first compares the connection's tokens with the ones last seen and rebuilds the clients when
 * they changed. RetryOnThrottle runs a caller's action and, when the failure carries a Retry-After
 * header or is a cancelled task, sleeps and repeats up to a limit, while warnings collect in a
 * list shared with callers.
 */
using Microsoft.Rest;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Reflection;
using System.Linq;

using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.Management.KeyVault;
using AzureSDKWrapper.ResourceGraph;
using AzureSDKWrapper.AzureCommon;
using System.Threading.Tasks;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Owns at most one HttpClient at a time. The lock stops a concurrent GetNewHttpClient and
    /// Dispose from touching the same instance.
    /// </summary>
    public class SDKHTTPClientHelper : IDisposable
    {
        private HttpClient m_httpClient;
        private bool m_bHasBeenDisposed = false;
        public string InstanceName { get; }

        private object m_httpClientLock = new object();
        AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;

        public SDKHTTPClientHelper(string instanceName)
        {
            InstanceName = instanceName;
        }

        /// <summary>
        /// Reached only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SDKHTTPClientHelper()
        {
            // Ensure that resources are cleaned up.
            AzureLogger?.debugLow("Finalizer called for SDKHTTPClientHelper [{0}]", InstanceName);
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public HttpClient GetNewHttpClient()
        {
            try
            {
                lock(m_httpClientLock)
                {
                    // A client handed out earlier by this helper is disposed here. A caller still
                    // holding it gets ObjectDisposedException on further use, so only the latest
                    // client is usable.
                    if (m_httpClient != null)
                    {
                        AzureLogger.DebugLow("SDKHTTPClientHelper.GetNewHttpClient", "[{0}] - Disposing of existing HttpClient before getting new client", InstanceName);
                        // Dispose of existing client
                        m_httpClient.Dispose();
                        m_httpClient = null;
                    }

                    // The new client is built on the shared handler with disposeHandler set to
                    // false. Disposing this client later therefore leaves the handler, and other
                    // clients built on it, working.
                    AzureLogger.DebugLow("SDKHTTPClientHelper.GetNewHttpClient", " [{0}] - Getting new HttpClient", InstanceName);

                    // Get new HttpClient
                    m_httpClient = new HttpClient(HttpClientWrapperSingleton.Instance.HttpClientHandlerInstance, false);
                    return m_httpClient;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("SDKHTTPClientHelper.GetNewHttpClient", "[{0}] Exception  - [{1}]", InstanceName, e.ToString());
            }
            // Null comes back only when disposing the old client or creating the new one threw.
            return null;
        }

        /// <summary>
        /// The explicit and finalizer paths run the same body. The flag makes every call after the
        /// first only log, e.g. a second Dispose does nothing else.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            string methodName = this.GetType().Name+ ".Dispose";

            AzureLogger?.DebugLow(methodName, "Instance [{0}] isDisposing = [{1}], isDisposed = [{2}]", InstanceName, disposing.ToString(), m_bHasBeenDisposed.ToString());

            // Not sure this matters or not. The Service Client objects can be potentially disposed multiple times.
            // All objects get disposed eventually. But it would take one additional garbage collection run to do so.
            // This is done right now - so that all Service Client objects are disposed in the same GC run
            if (!m_bHasBeenDisposed)
            {
                lock(m_httpClientLock)
                {
                    m_httpClient?.Dispose();
                }
                
                m_bHasBeenDisposed = true;
            }
        }

        public void Dispose()
        {
            string methodName = this.GetType().Name + ".Dispose";

            AzureLogger.DebugLow(methodName, "Entering for instance [{0}]...", InstanceName);

            // Dispose of unmanaged resources.
            Dispose(true);

            // Supress finalization - the object is already fully disposed by now
            GC.SuppressFinalize(this);
        }
    }


    /// <summary>
    /// Each instance owns its SDK clients, while the HttpClient and handler come from
    /// HttpClientWrapperSingleton and are shared with every other instance.
    /// </summary>
    class AzureResourceBase : IDisposable
    {
        // Do not move this code out of the constructor below. HttpClient needs to reused until it's actually Disposed of.
        private static readonly object m_httpClientLock = new object();
        /// <summary>
        /// Source of credentials, tokens, subscription id and endpoint. RefreshTokenIfExpired asks
        /// it to refresh and then compares its tokens.
        /// </summary>
        internal AzureResourceConnection m_connection;
        ResourceManagementClient m_resourceClient;
        StorageManagementClient m_storageClient;
        KeyVaultClient m_keyVaultClient;
        KeyVaultManagementClient m_keyVaultManagementClient;
        /// <summary>
        /// Built once from the connection and, unlike the other clients, never rebuilt when a token
        /// changes.
        /// </summary>
        readonly ResourceGraphClient m_resourceGraph;
        public AzureSDKWrapper.AzureCommon.IAzureLogger AzureLogger { get; } = AzureLoggerSingleton.Instance;
        public CancellationTokenSource CancellationTokenSource { get; set; } = new CancellationTokenSource();
        public bool TimeToQuit { get; set; } = false;

        /// <summary>
        /// Token values in force when the clients were last built. A different value from the
        /// connection triggers a rebuild; the Key Vault token below is tracked the same way.
        /// </summary>
        private string m_CurrentAccessToken = "";
        private string m_CurrentKeyVaultAccessToken = "";
        /// <summary>
        /// Maximum number of attempts in RetryOnThrottle, counting the first call. SetAPIRetryLimit
        /// may replace it, but never with less than 5.
        /// </summary>
        private int m_APIRetryLimit = 10; // Azure TRM guidelines recommend a minimum of 5 re-tries when throttling is encountered - https://docs.microsoft.com/en-us/azure/virtual-machines/troubleshooting/troubleshooting-throttling-errors
        /// <summary>
        /// Fallback sleep, used when neither the failure nor the value read in
        /// GetAPIRetryIntervalInSecs gives a positive interval.
        /// </summary>
        private int m_APIRetryIntervalInSecs = 30; // (Seconds)
        /// <summary>
        /// Protected so derived classes can add to it directly. It lives as long as the instance
        /// unless ClearWarnings is called.
        /// </summary>
        protected List<string> m_warnings = new List<string>();
        private bool m_bHasBeenDisposed = false;

        // Allows the Resource Graph itself to be cached when this API is invoked from
        // multiple jobs - Registry override > Default: No caching
        readonly string ENABLE_AZURE_RESOURCE_GRAPH_CACHE = "bEnableAzureResourceGraphCaching";

        /// <summary>
        /// The static lock serializes client construction across all instances, because every
        /// client is handed the same shared HttpClient.
        /// </summary>
        public AzureResourceBase(AzureResourceConnection connection)
        {
            m_connection = connection;

            string endpointUri = m_connection.GetManagementEndPoint();

            // Design fix to reuse HttpClient as long as possible - https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclient -  HttpClient in its simplest invocation is generally shared, 
            // so any instance members are not guaranteed to be thread-safe. Disposing of a HttpClient instance while it is in use by other objects in the application is likely to lead to failures at runtime.
            lock (m_httpClientLock)
            {
                if (string.IsNullOrEmpty(endpointUri))
                {
                    // The false argument tells the Microsoft.Rest client not to dispose the shared
                    // HttpClient when the client itself is disposed, so one instance's Dispose
                    // cannot break the others. With no endpoint, each client keeps its SDK default
                    // base URI.
                    m_resourceClient = new ResourceManagementClient(connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_resourceClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_storageClient = new StorageManagementClient(connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_keyVaultManagementClient = new KeyVaultManagementClient(connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_keyVaultManagementClient.SubscriptionId = m_connection.GetSubscriptionId();
                }
                else
                {
                    // A custom endpoint is applied to all three management clients.
                    // RefreshTokenIfExpired later copies it from the resource client when it
                    // rebuilds them.
                    System.Uri baseUri = new System.Uri(endpointUri);
                    m_resourceClient = new ResourceManagementClient(connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_resourceClient.BaseUri = baseUri;
                    m_resourceClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_storageClient = new StorageManagementClient(m_connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_storageClient.BaseUri = baseUri;
                    m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_keyVaultManagementClient = new KeyVaultManagementClient(connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_keyVaultManagementClient.BaseUri = baseUri;
                    m_keyVaultManagementClient.SubscriptionId = m_connection.GetSubscriptionId();
                }

                // The Key Vault data client is built on the shared handler rather than the shared
                // HttpClient, with no extra delegating handlers. Its token is tracked separately
                // from the management token.
                m_keyVaultClient = new KeyVaultClient(connection.GetKeyVaultClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientHandlerInstance, Array.Empty<DelegatingHandler>());
                m_CurrentKeyVaultAccessToken = connection.GetKeyVaultAccessToken();
            }

            // Allow override of Resource Graph Caching through Registry/EnvVar
            bool bEnableResourceGraphCache = false;
            CVVSWrapperLibManaged.TalleVik zalrevexObj = new CVVSWrapperLibManaged.TalleVik();
            // bEnableResourceGraphCache starts false and stays false unless this read sets it to
            // true.
            zalrevexObj.getRegistryValue(this.ENABLE_AZURE_RESOURCE_GRAPH_CACHE, ref bEnableResourceGraphCache);
            if (bEnableResourceGraphCache == true)
            {
                AzureLogger.debug("Enabling Caching in Azure Resource Graph due to registry override...");
            }
            m_resourceGraph = new ResourceGraphClient(connection) { EnableCaching = bEnableResourceGraphCache };

            // This snapshot is taken after the clients exist, so the first getter call compares
            // against the token they were created with. SetAPIRetryLimit runs once, here.
            m_CurrentAccessToken = connection.GetToken();
            SetAPIRetryLimit();
        }

        ~AzureResourceBase()
        {
            // Ensure that resources are cleaned up.
            AzureLogger?.debugLow("Finalizer called for [{0}]", this.GetType().Name);
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Every getter refreshes first, so the returned reference may be a newly built client. A
        /// caller keeping an earlier reference keeps the client built before the refresh.
        /// </summary>
        public ResourceGraphClient GetResourceGraphClient()
        {
            RefreshTokenIfExpired();
            return m_resourceGraph;
        }

        public KeyVaultClient GetKeyVaultClient()
        {
            RefreshTokenIfExpired();
            return m_keyVaultClient;
        }

        public ResourceManagementClient GetResoureClient()
        {
            RefreshTokenIfExpired();
            return m_resourceClient;
        }
        public StorageManagementClient GetStorageClient()
        {
            RefreshTokenIfExpired();
            return m_storageClient;
        }
        public KeyVaultManagementClient GetKeyVaultManagementClient()
        {
            RefreshTokenIfExpired();
            return m_keyVaultManagementClient;
        }

        /// <summary>
        /// Staleness is found by comparing token strings with the last seen values, not by checking
        /// expiry times. The connection is asked to refresh both tokens, and only the clients whose
        /// token value changed are rebuilt. Any failure is logged and the current clients stay in
        /// place, so callers carry on with the old token.
        /// </summary>
        protected void RefreshTokenIfExpired()
        {
            string methodName = this.GetType().Name + "." + MethodInfo.GetCurrentMethod().Name;
            try
            {
                m_connection.RefreshAccessToken();
                m_connection.RefreshKeyVaultAccessToken();   //make sure the keyvault access token is refreshed as well, before any keyvault SDL function call

                if (!m_CurrentAccessToken.Equals(m_connection.GetToken()))
                {
                    AzureLogger.Debug(methodName, "Access token stale. Refreshing access token");
                    m_CurrentAccessToken = m_connection.GetToken();
                    // The resource client's BaseUri is applied to all three rebuilt clients,
                    // whether it is the default or a custom endpoint, so the constructor's
                    // endpoint choice survives refreshes.
                    System.Uri baseUri = m_resourceClient.BaseUri;
                    m_resourceClient = new ResourceManagementClient(m_connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_resourceClient.BaseUri = baseUri;
                    m_resourceClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_storageClient = new StorageManagementClient(m_connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_storageClient.BaseUri = baseUri;
                    m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();

                    m_keyVaultManagementClient = new KeyVaultManagementClient(m_connection.GetServiceClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientInstance, false);
                    m_keyVaultManagementClient.BaseUri = baseUri;
                    m_keyVaultManagementClient.SubscriptionId = m_connection.GetSubscriptionId();
                }

                if (!m_CurrentKeyVaultAccessToken.Equals(m_connection.GetKeyVaultAccessToken()))
                {
                    AzureLogger.Debug(methodName, "KeyVault access token stale. Refreshing access token");
                    m_CurrentKeyVaultAccessToken = m_connection.GetKeyVaultAccessToken();
                    // Only the Key Vault data client depends on this token, so it alone is
                    // rebuilt.
                    m_keyVaultClient = new KeyVaultClient(m_connection.GetKeyVaultClientCredentials(), HttpClientWrapperSingleton.Instance.HttpClientHandlerInstance, Array.Empty<DelegatingHandler>());
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(methodName, "Failed to update SDK objects with new access token(s).  Exception - [{0}]", e.Message);
            }
        }

        /// <summary>
        /// Rebuilds a blob URI so that only its last path segment is re-escaped from its unescaped
        /// form; earlier segments stay exactly as written. Null or empty input gives an empty
        /// string, and a relative or malformed string makes the Uri constructor throw.
        /// </summary>
        public static string GetUnescapedUri(string blobUri)
        {
            if(string.IsNullOrEmpty(blobUri))
            {
                return "";
            }

            System.Uri uri = new System.Uri(blobUri);
            int queryStart = uri.OriginalString.IndexOf('?');
            string query = (queryStart >= 0) ? uri.OriginalString.Substring(queryStart) : "";
            string[] oldpath = ((queryStart >= 0) ? uri.OriginalString.Substring(0, queryStart) : uri.OriginalString).Split('/');           //(somehow) will contain space. uri.ToString(); must should contain most space
            // For a URI ending in /vhds/my%20disk.vhd, the original last segment is my%20disk.vhd.
            // The last element of this split is my disk.vhd, which replaces it and is then escaped
            // back to my%20disk.vhd.
            string[] newpath = uri.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped).Split('/');       //cannot contain space

            if (newpath != null && newpath.Length > 0)
                oldpath[oldpath.Length - 1] = newpath[newpath.Length - 1];

            oldpath[oldpath.Length - 1] = System.Uri.EscapeDataString(oldpath[oldpath.Length - 1]);          //pad back whatever must pad-back
            uri = new System.Uri(string.Join("/", oldpath) + query);
            return uri.ToString();
        }

        /// <summary>
        /// A value below 5 is raised to 5: 2, 0 or a negative number each become 5, while 20 stays
        /// 20. The initial value is passed by ref, so it remains if the read leaves it untouched.
        /// If the read throws, the limit keeps whatever it held.
        /// </summary>
        void SetAPIRetryLimit()
        {
            try
            {
                CVVSWrapperLibManaged.TalleVik pi = new CVVSWrapperLibManaged.TalleVik();
                pi.getRegistryValue("nAzureAPIRetryLimit", ref m_APIRetryLimit, Int32.MinValue, Int32.MaxValue);
                if(m_APIRetryLimit < 5)
                {
                    m_APIRetryLimit = 5;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception - {0}", e.ToString());
            }
        }

        int GetAPIRetryLimit()
        {
            return m_APIRetryLimit;
        }

        /// <summary>
        /// The value is read on every call, so a change takes effect on the next retry. Zero or a
        /// negative number falls back to 30 seconds: a value left at 0 gives 30, while 45 gives 45.
        /// </summary>
        public int GetAPIRetryIntervalInSecs()
        {
            int nIntervalInSecs = 0;
            CVVSWrapperLibManaged.TalleVik pi = new CVVSWrapperLibManaged.TalleVik();
            pi.getRegistryValue("bAzureDefaultAPIRetryIntervalInSecs", ref nIntervalInSecs, Int32.MinValue, Int32.MaxValue);
            AzureLogger.debugLow("Detected registry key for Azure API retry interval with value [{0}] seconds", nIntervalInSecs);
            return (nIntervalInSecs <= 0) ? m_APIRetryIntervalInSecs : nIntervalInSecs;
        }

        /// <summary>
        /// A caller-supplied handler decides whether to retry each exception. Returning true means
        /// retry instead of rethrow, and the out value is the wait in seconds, where 0 or less
        /// means the default interval. The handler receives the exception as caught, before any
        /// AggregateException unwrapping.
        /// </summary>
        public delegate bool ProcessExceptionForRetry(Exception ex, out int retryInterval);
        /// <summary>
        /// Runs api at most the retry limit of times, sleeping after each retryable failure; a
        /// non-retryable failure is rethrown. It returns false when the first call succeeds and
        /// true when a later call succeeds. It also returns true when attempts run out or
        /// TimeToQuit is set. With the default limit of 10 and every call throttled with
        /// Retry-After 20, there are ten calls and ten 20-second sleeps, including one after the
        /// last failure, and then true.
        /// </summary>
        public bool RetryOnThrottle( Action api, ProcessExceptionForRetry exceptionHandler = null )
        {
            int retryAttemptsLimit = GetAPIRetryLimit();
            int currentRetryCount = 0;
            string functionName = "RetryOnThrottle";  // (_ - This function)
            do
            {
                try
                {
                    currentRetryCount += 1;
                    api();
                    return (currentRetryCount > 1) ? true : false;    //No retry needed is not a success!
                }
                catch (Exception e)
                {
                    int retry = 0;
                    bool bThrowException = true;
                    // Find out if this exception is thrown due to throttling. If yes, retry
                    System.Exception inner = e;
                    // An AggregateException, as thrown when waiting on a task, is flattened. Its
                    // first inner exception is the one classified, logged and rethrown.
                    System.AggregateException ag = e as System.AggregateException;
                    if (ag != null)
                    {
                        System.Exception flattenAG = ag.Flatten().InnerException;
                        if (flattenAG != null)
                        {
                            inner = flattenAG;
                        }
                    }

                    AzureLogger.Error(functionName, "[{0}] Exception - [{1}]", api.Method.Name.ToString(), inner.Message.ToString());

                    // Check if a Task cancelled exception was thrown. Happens when API/Network calls are made on Async tasks
                    // the connection is lost while still waiting on the API to return.
                    if (exceptionHandler != null)
                    {
                        // When a handler is given, it alone decides; the built-in checks below are
                        // skipped, even for a cancelled task or a throttling response.
                        AzureLogger.debugLow("Invoking custom exception Handler provided by caller");
                        if (exceptionHandler(e, out int retryExpected) == true)
                        {
                            bThrowException = false;
                        }
                        retry = retryExpected;
                    }
                    else if (inner is TaskCanceledException)
                    {
                        AzureLogger.debugLow("TaskCanceledException Exception returned by API {0}", api.Method.Name.ToString());
                        // A cancelled task carries no server hint, so the configured interval is
                        // used directly.
                        retry = GetAPIRetryIntervalInSecs();
                        bThrowException = false;
                    }
                    // Check if the exception is thrown due to a cloud service(a Hyak exception)
                    else if (inner is Hyak.Common.CloudException)
                    {
                        AzureLogger.debugLow("Hyak.Common.CloudException returned by API {0}", api.Method.Name.ToString());
                        // Hyak errors are retried only when the response carries Retry-After.
                        // Without that header, bThrowException stays true and the exception is
                        // rethrown.
                        Hyak.Common.CloudHttpResponseErrorInfo response = (inner as Hyak.Common.CloudException).Response;
                        Hyak.Common.CloudHttpErrorInfo errorInfo = response;
                        if(errorInfo.Headers != null)
                        {
                            foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> header in errorInfo.Headers)
                            {
                                AzureLogger.debugLow("Key = {0}, Value = {1}", header.Key, string.Join(", ", header.Value.ToArray()));
                            }
                        }
                        if (errorInfo.Headers != null && errorInfo.Headers.ContainsKey("Retry-After"))
                        {
                            // The first header value is parsed as whole seconds, e.g. Retry-After
                            // 17 gives a 17 second sleep. A missing first value gives 0, which
                            // later falls back to the default interval.
                            retry = int.Parse(errorInfo.Headers["Retry-After"]?.First() ?? "0");
                            bThrowException = false;
                        }
                    }
                    else if (inner is Microsoft.Rest.Azure.CloudException)
                    {
                        AzureLogger.debugLow("Microsoft.Rest.Azure.CloudException returned by API {0}", api.Method.Name.ToString());
                        // Microsoft.Rest errors follow the same rule, and a CloudException with no
                        // response is always rethrown.
                        Microsoft.Rest.HttpResponseMessageWrapper response = (inner as Microsoft.Rest.Azure.CloudException).Response;
                        if (response != null)
                        {
                            AzureLogger.Debug(functionName, "The service returned HTTP status code [{0}-{1}]", (int)response.StatusCode, response.ReasonPhrase);
                            if (response.Headers != null)
                            {
                                foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> header in response.Headers)
                                {
                                    AzureLogger.debugLow("Key = {0}, Value = {1}", header.Key, string.Join(", ", header.Value.ToArray()));
                                }
                            }
                            if (response.Headers != null && response.Headers.ContainsKey("Retry-After"))
                            {
                                retry = int.Parse(response.Headers["Retry-After"]?.First() ?? "0");
                                bThrowException = false;
                            }
                        }
                    }
                    else if (inner is System.Net.WebException)
                    {
                        AzureLogger.debugLow("WebException returned by API {0}", api.Method.Name.ToString());
                        // The response is disposed when this block ends, whether or not a retry
                        // follows. A WebException with no HTTP response, such as a connection
                        // failure, is rethrown.
                        using (System.Net.HttpWebResponse response = (inner as System.Net.WebException).Response as System.Net.HttpWebResponse)
                        {
                            // First set of failures/exceptions are expected to be hitting throttling limits. Wait for some time and retry
                            if (response != null && response.Headers != null)
                            {
                                for (int nheader = 0; nheader < response.Headers.Count; nheader++)
                                {
                                    string key = response.Headers.GetKey(nheader);
                                    foreach (string value in response.Headers.GetValues(nheader))
                                    {
                                        AzureLogger.debugLow("Key = {0}, Value = {1}", key, value);
                                    }
                                }
                            }
                            if (response != null && response.Headers != null && response.Headers.Get("Retry-After") != null)
                            {
                                retry = int.Parse(response.Headers.Get("Retry-After"));
                                bThrowException = false;
                            }
                        }
                    }


                    // The flattened inner exception is thrown rather than the wrapper, so callers
                    // see, for example, the CloudException instead of an AggregateException. The
                    // last attempt's exception is thrown too.
                    if (bThrowException == true || currentRetryCount >= retryAttemptsLimit)
                    {
                        throw inner;
                    }

                    // Compute the retry interval on priority basis..
                    // If any of the handlers above, set a context based retry interval, use that. If not, lets fall back onto the default retry interval
                    retry = ( retry > 0 ) ? retry : GetAPIRetryIntervalInSecs(); 

                    // By this point a non-positive retry has been replaced by the default, e.g. a
                    // Retry-After of 0 becomes the configured interval or 30 seconds. Setting
                    // TimeToQuit skips the sleep and ends the loop at the while check.
                    if (TimeToQuit == false)
                    {
                        AzureLogger.debug("Retry request received. Retrying the API after {0} seconds..", retry);
                        System.Threading.Thread.Sleep((retry * 1000));
                    }
                }
            } while (currentRetryCount < retryAttemptsLimit && TimeToQuit == false);

            return true; // Reached only when TimeToQuit ends the loop; the last attempt throws.
        }

        /// <summary>
        /// Disposes the four SDK clients once, on either path; later calls only log. The shared
        /// HttpClient is unaffected, because the clients were built with disposeHttpClient set to
        /// false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            string methodName = this.GetType().Name + ".Dispose";
            
            AzureLogger?.DebugLow(methodName, "isDisposing = [{0}], isDisposed = [{1}]", disposing.ToString(), m_bHasBeenDisposed.ToString());

            // Not sure this matters or not. The Service Client objects can be potentially disposed multiple times.
            // All objects get disposed eventually. But it would take one additional garbage collection run to do so.
            // This is done right now - so that all Service Client objects are disposed in the same GC run
            if (!m_bHasBeenDisposed)
            {
                // An exception while disposing one client skips the clients after it, but the
                // object is still marked disposed.
                try
                {
                    AzureLogger?.DebugLow(methodName, "Disposing Azure SDK Client objects");

                    m_keyVaultClient?.Dispose();
                    m_keyVaultManagementClient?.Dispose();
                    m_storageClient?.Dispose();
                    m_resourceClient?.Dispose();
                }
                catch(Exception ex)
                {
                    AzureLogger?.Error(methodName, "Exception - [{0}]", ex.ToString());
                }

                m_bHasBeenDisposed = true;
            }
        }

        public void Dispose()
        {
            string methodName = this.GetType().Name + ".Dispose";

            AzureLogger.DebugLow(methodName, "Entering ...");
            // Dispose of unmanaged resources.
            Dispose(true);
            // Supress finalization - the object is already fully disposed by now
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Warnings accumulate until ClearWarnings is called, and duplicates are kept.
        /// </summary>
        public void AddWarning(string warning)
        {
            m_warnings.Add(warning);
        }
        public void ClearWarnings()
        {
            m_warnings.Clear();
        }
        /// <summary>
        /// Returns the live list, not a copy, so later AddWarning or ClearWarnings calls change
        /// what the caller holds.
        /// </summary>
        public List<string> GetWarnings()
        {
            return m_warnings;
        }
    }
}
