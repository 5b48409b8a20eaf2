/*
 * Holds one set of Resource Manager clients built from an AzureResourceConnection: compute,
 * resource, network, storage, key vault management and key vault data. The getters hand them out
 * only after trying to refresh expired tokens. RefreshTokenIfExpired asks the connection to renew
 * its tokens and compares the main token with the one recorded at the last build. When it has
 * changed, it recreates the affected clients, so callers should fetch a client from a getter for
 * each use. RetryOnThrottle repeats an operation on throttling or timeout errors, using an attempt
 * limit and wait interval taken from the registry.
 */
using Microsoft.Azure;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.KeyVault;
using Hyak.Common;
using System;
using System.Linq;
using CVVSWrapperLibManaged;
using System.Net;

namespace AzureSDKWrapper
{
    class AzureResourceBase
    {
        AzureResourceConnection m_connection;
        ComputeManagementClient m_computeClient;
        ResourceManagementClient m_resourceClient;
        NetworkManagementClient m_networkClient;
        StorageManagementClient m_storageClient;
        KeyVaultClient m_keyVaultClient;
        KeyVaultManagementClient m_keyVaultManagementClient;

        protected AzureLoggerSingleton AzureLogger { get { return AzureLoggerSingleton.Instance; } }
        /// <summary>
        /// Tokens recorded when the clients were last built; RefreshTokenIfExpired compares the
        /// main one against the connection's current token, while the key vault one is only
        /// recorded.
        /// </summary>
        String m_CurrentAccessToken = "";
        String m_CurrentKeyVaultAccessToken = "";
        /// <summary>
        /// Attempt limit used by RetryOnThrottle; SetAPIRetryLimit may replace it from the registry
        /// but never lets it fall below 5.
        /// </summary>
        int m_APIRetryLimit = 5;

        // Default retry interval is now configurable through registry
        int m_APIRetryIntervalInSecs = 30;

        public AzureResourceBase(AzureResourceConnection connection)
        {
            m_connection = connection;
            String endpoint = m_connection.GetManagementEndPoint();
            // With no management endpoint, the clients use their library default address;
            // otherwise every client except the key vault data client is pointed at the given URI.
            if (String.IsNullOrEmpty(endpoint))
            {
                m_computeClient = new ComputeManagementClient(connection.GetServiceClientCredentials());
                m_computeClient.SubscriptionId = m_connection.GetSubscriptionId();

                m_resourceClient = new ResourceManagementClient(connection.GetCredentials());
                m_networkClient = new NetworkManagementClient(connection.GetServiceClientCredentials());
                m_networkClient.SubscriptionId = m_connection.GetSubscriptionId();
                m_storageClient = new StorageManagementClient(connection.GetServiceClientCredentials());
                m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();
                m_keyVaultManagementClient = new KeyVaultManagementClient(connection.GetCredentials());
            }
            else
            {
                Uri uri = new Uri(endpoint);
                m_computeClient = new ComputeManagementClient(uri,connection.GetServiceClientCredentials());
                m_computeClient.SubscriptionId = m_connection.GetSubscriptionId();

                m_resourceClient = new ResourceManagementClient(connection.GetCredentials(),uri);
                m_networkClient = new NetworkManagementClient(uri,connection.GetServiceClientCredentials());
                m_networkClient.SubscriptionId = m_connection.GetSubscriptionId();
                m_storageClient = new StorageManagementClient(uri, connection.GetServiceClientCredentials());
                m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();
                m_keyVaultManagementClient = new KeyVaultManagementClient(connection.GetCredentials(), uri );

                //We do not need to use ARM END points for KeyVaultClient
                //Microsoft.Azure.KeyVault.KeyVaultClient crednetails need to have Client Id/ClientSecret or KeyVault access token
                //In the case of ARM we will be given a KeyValut Endpoint. So a default connections needs to be made to
                //azure managment DNS to configure the KeyVaultClient successfully
            }
            // Built the same way in both cases, from key vault credentials, without regard to the
            // management endpoint.
            m_keyVaultClient = new KeyVaultClient(connection.GetKeyVaultClientCredentials());
            m_CurrentKeyVaultAccessToken = connection.GetKeyVaultAccessToken();
            m_CurrentAccessToken = connection.GetToken();

            // Read once here, so the attempt limit is fixed for the object's lifetime; the retry
            // interval, by contrast, is read from the registry on each retry.
            SetAPIRetryLimit();
        }

        /// <summary>
        /// Each getter refreshes first, so the instance it returns may differ from one returned by
        /// an earlier call.
        /// </summary>
        public KeyVaultClient GetKeyVaultClient()
        {
            RefreshTokenIfExpired();
            return m_keyVaultClient;
        }


        public ComputeManagementClient GetComputeClient()
        {
            RefreshTokenIfExpired();
            return m_computeClient;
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

        public NetworkManagementClient GetNetworkClient()
        {
            RefreshTokenIfExpired();
            return m_networkClient;
        }

        /// <summary>
        /// The connection's refresh calls decide whether a token changed. A change of the main
        /// token is seen by string comparison; it rebuilds the compute, resource, network and
        /// storage clients and writes the new token into the key vault management client's existing
        /// credentials. The key vault data client is rebuilt only when RefreshKeyVaultAccessToken
        /// reports a change. Errors are logged and swallowed, and the getters then return the
        /// clients they already had.
        /// </summary>
        protected void RefreshTokenIfExpired()
        {
            try
            {
                m_connection.RefreshAccessToken();
                bool TokenChanged = m_connection.RefreshKeyVaultAccessToken();
                if (!m_CurrentAccessToken.Equals(m_connection.GetToken()))
                {
                    AzureLogger.debug("Access token expired. Refreshing access token");
                    m_CurrentAccessToken = m_connection.GetToken();
                    // The compute client's base URI is reused for each rebuilt client, including
                    // the resource client.
                    Uri uri = this.m_computeClient.BaseUri;
                    m_computeClient = new ComputeManagementClient(uri, m_connection.GetServiceClientCredentials());
                    m_computeClient.SubscriptionId = m_connection.GetSubscriptionId();
                    m_resourceClient = new ResourceManagementClient(m_connection.GetCredentials(), uri);
                    m_networkClient = new NetworkManagementClient(uri, m_connection.GetServiceClientCredentials());
                    m_storageClient = new StorageManagementClient(uri, m_connection.GetServiceClientCredentials());

                    m_networkClient.SubscriptionId = m_connection.GetSubscriptionId();
                    m_storageClient.SubscriptionId = m_connection.GetSubscriptionId();

                    ((TokenCloudCredentials)((KeyVaultManagementClient)m_keyVaultManagementClient).Credentials).Token = m_connection.GetToken();
                }
                if ( TokenChanged )
                {
                    AzureLogger.debug("KeyVault access token expired. Refreshing access token");
                    m_CurrentKeyVaultAccessToken = m_connection.GetKeyVaultAccessToken();
                    m_keyVaultClient = new KeyVaultClient(m_connection.GetKeyVaultClientCredentials());
                }
            }
            catch(Exception ex)
            {
                AzureLogger.error("Failed to refresh access token, {0}",ex.Message);
            }
        }

        // Given blob uri construct valid Uri by encoding last segment of the path
        // Becase of virtual directory support in SDK, the last segment of the blob uri i.e. blobname is not escaped by client API call
        // which leads to request failure. Escaping last segment of the path of blob uri.
        public static String GetUnescapedUri(string blobUri)
        {
            if (String.IsNullOrEmpty(blobUri))
            {
                return "";
            }

            Uri fullUri = new Uri(blobUri);
            // The query is cut off before splitting, so a '/' inside it cannot become the last
            // segment; it is reattached unchanged afterwards.
            int queryStart = fullUri.OriginalString.IndexOf('?');
            string query = (queryStart >= 0) ? fullUri.OriginalString.Substring(queryStart) : "";
            string[] bloblUriSegments = ((queryStart >= 0) ? fullUri.OriginalString.Substring(0, queryStart) : fullUri.OriginalString).Split('/');
            string[] paths = fullUri.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped).Split('/');

            if (paths != null && paths.Length != 0)
            {
                bloblUriSegments[bloblUriSegments.Length - 1] = paths[paths.Length - 1];
            }

            bloblUriSegments[bloblUriSegments.Length - 1] = Uri.EscapeDataString(bloblUriSegments[bloblUriSegments.Length - 1]);
            fullUri = new Uri(string.Join("/", bloblUriSegments) + query);
            return fullUri.ToString();
        }

        /// <summary>
        /// The registry value is read into the field by ref. Anything below 5, such as 3 or a
        /// negative number, is raised to 5, while 8 is kept. A failure is logged and not rethrown.
        /// </summary>
        void SetAPIRetryLimit()
        {
            try
            {
                TalleVik wrapper = new TalleVik();
                wrapper.getRegistryValue("nAzureAPIRetryLimit", ref m_APIRetryLimit, Int32.MinValue, Int32.MaxValue);

                if (m_APIRetryLimit < 5)
                {
                    m_APIRetryLimit = 5;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("Exception - {0}", ex.ToString());
            }
        }

        int GetAPIRetryLimit()
        {
            return m_APIRetryLimit;
        }

        /// <summary>
        /// Reads the registry on every call and has no exception handling of its own. A value of
        /// zero or less falls back to the 30-second default, while 10 yields 10 seconds.
        /// </summary>
        public int GetAPIRetryIntervalInSecs()
        {
            int registryValue = 0;

            TalleVik wrapper = new TalleVik();
            wrapper.getRegistryValue(
                CVVSConstants.AZURE_CONFIG_KEY_API_RETRY_INTERVAL_IN_SECS,
                ref registryValue,
                Int32.MinValue,
                Int32.MaxValue);

            AzureLogger.debugLow(
                "Detected registry key for Azure API retry interval with value [{0}] seconds", 
                registryValue);

            return registryValue <= 0 ? m_APIRetryIntervalInSecs : registryValue;
        }

        /// <summary>
        /// Handler contract: return true to retry on the exception, and set retryInterval to the
        /// wait in seconds; zero or less means the configured interval.
        /// </summary>
        public delegate bool ProcessExceptionForRetry(Exception ex, out int retryInterval);

        // Retry a failed operation considering the attempted work as no-op
        // So, retry only when the call is get operation or idempotency of put/set operations is already guaranteed
        public bool RetryOnThrottle(Action api, ProcessExceptionForRetry exceptionHandler = null)
        {
            // Returns false when the first call succeeds and true when a later attempt succeeds.
            // With a limit of 5, the operation runs at most five times; the fifth failure, or any
            // failure not judged retryable, is rethrown.
            int limit = this.GetAPIRetryLimit();
            int retryCount = 0;
            String Name = "RetryOnThrottle";

            do
            {
                try
                {
                    retryCount++;
                    api();
                    // Considering retried call success indicates that there was a throttling error
                    // that has been recovered in the retry. Caller might be interested in knowing 
                    // that fact to implement throttling logic.
                    return retryCount > 1 ? true : false;   // Early Exit
                }
                catch (Exception exception)
                {
                    int retryInterval = 0;
                    bool throwException = true;
                    AzureLogger.Error(Name, "[{0}] Exception - {1}", api.Method.Name.ToString(), exception.Message.ToString());

                    // Handle the exception
                    if (exceptionHandler != null)
                    {
                        // Get the results from exceptionHandler
                        if (exceptionHandler(exception, out retryInterval))
                        {
                            throwException = false;
                        }
                    }
                    else if (exception.InnerException is System.Threading.Tasks.TaskCanceledException)
                    {
                        // Reached only when no handler is given, because a supplied handler alone
                        // decides. A TaskCanceledException inside the exception, as from a
                        // timed-out request, is retried after the configured interval.
                        retryInterval = this.GetAPIRetryIntervalInSecs();

                        throwException = false;
                    }
                    else if (exception is CloudException)
                    {
                        // A CloudException is retried only if the response carries a Retry-After
                        // header, which is read as whole seconds; a null header value parses as
                        // "0" and later falls back to the configured interval.
                        CloudHttpResponseErrorInfo response = (exception as CloudException).Response;

                        if (response.Headers != null && response.Headers.ContainsKey("Retry-After"))
                        {
                            retryInterval = int.Parse(response.Headers["Retry-After"]?.First() ?? "0");

                            throwException = false;
                        }
                    }
                    else if (exception is WebException)
                    {
                        // The same rule applies to a WebException, using the HTTP response's
                        // Retry-After header.
                        HttpWebResponse response = (exception as WebException).Response as HttpWebResponse;
                        if (response != null && response.Headers != null && response.Headers.Get("Retry-After") != null)
                        {
                            retryInterval = int.Parse(response.Headers.Get("Retry-After"));

                            throwException = false;
                        }
                    }

                    // rethrow the exception
                    if(throwException || retryCount >= limit)
                    {
                        // This check comes after classification, so the last permitted attempt
                        // rethrows even when its error was retryable.
                        throw exception;
                    }

                    // Example: a Retry-After of "0", or a handler giving 0, waits the configured
                    // interval (30 seconds by default), while "12" waits 12 seconds; the calling
                    // thread blocks for the whole wait.
                    retryInterval = retryInterval > 0 ? retryInterval : this.GetAPIRetryIntervalInSecs();

                    AzureLogger.debug("Retry request received. Retrying the API after {0} seconds..", retryInterval);

                    System.Threading.Thread.Sleep(retryInterval * 1000);
                }
            } while (retryCount < limit);

            // Given the situation of late decease arrival 
            // success/failure can't be guaranteed here
            // This come back is for compiler convenience
            return true;
        }
    }
}
