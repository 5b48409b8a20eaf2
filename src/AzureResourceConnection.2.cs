/*
 * Connects to a subscription and keeps its access tokens current, using either an app id and
 * password or, when no app id is given, the VM's managed identity. Connect must be called first,
 * after any SetProxy call. It applies process-wide proxy, certificate-check and connection-limit
 * settings and reads the endpoint region from the registry. It then splits the subscription and
 * tenant ids, gets a management token, checks it by listing tenants, and gets a key vault token.
 * Later callers read tokens through getters, and the getters renew a token once its stored expiry
 * has passed.
 */
using Microsoft.Azure;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.Rest.Azure.OData;
using Microsoft.Azure.Subscriptions;
using Microsoft.Azure.Subscriptions.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CVVSWrapperLibManaged;
using System.Net.Security;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.KeyVault;
using System.Security.Cryptography;
using SODCustomizations;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Wrapper class for Azure RM SDK. Simplifies usage of Azure RM SDK API
    /// </summary>
    class AzureResourceConnection : AzureSDKWrapper.AzureCommon.IAzureConnection
    {
        #region Attributes
        /// <summary>
        /// Management credential that pairs the subscription id with the management token; Connect
        /// and RefreshAccessToken rebuild it whenever that token changes.
        /// </summary>
        private SubscriptionCloudCredentials m_credentials;
        /// <summary>
        /// Bearer credential holding the same management token as m_credentials, for REST-based
        /// clients; it is replaced together with m_credentials.
        /// </summary>
        private ServiceClientCredentials m_serviceClientCredentials;
        /// <summary>
        /// Bearer credential holding the key vault token, not the management token; Connect and
        /// RefreshKeyVaultAccessToken rebuild it.
        /// </summary>
        private ServiceClientCredentials m_keyVaultClientCredentials;
        private string m_proxyServer;
        private string m_proxyUsername;
        private string m_proxyPassword;

        /// <summary>
        /// Managed identity token URL; the {0} placeholder takes the resource endpoint URI of the
        /// token being requested.
        /// </summary>
        private const string AZURE_MSI_TOKEN_URL = "http://169.254.169.254/metadata/identity/oauth2/token?api-version=2018-02-01&resource={0}";
        /// <summary>
        /// Registry value name for a flag that, when set, adds AZURE_STORAGE_HOSTNAME_REGEX to the
        /// proxy bypass list.
        /// </summary>
        private const string AZURE_SKIP_WEB_PROXY_FOR_STORAGE_REQ = "bAzureSkipWebProxyForStorageReq";
        /// <summary>
        /// Registry value name for a comma-separated list of extra bypass patterns.
        /// </summary>
        private const string AZURE_URL_PATTERN_TO_SKIP_WEB_PROXY = "AzureUrlPatternToSkipWebProxy";
        /// <summary>
        /// Bypass-list entries are regular expressions, so this pattern sends blob storage hosts
        /// such as "acct.blob.core.windows.net" around the proxy.
        /// </summary>
        private const string AZURE_STORAGE_HOSTNAME_REGEX = "[a-z]+\\.blob.core\\.[a-z]+";

        /// <summary>
        /// Holds the message of the most recent failure; getLastErrorMessage returns it. Success
        /// never clears it, so it can describe an earlier failure.
        /// </summary>
        private string m_lastErrorString = "";
        /// <summary>
        /// Management token. A failed renewal in RefreshAccessToken can set it to null.
        /// </summary>
        private string m_accessToken = "";
        /// <summary>
        /// Written only from the managed identity response in GenerateAzureMSIToken.
        /// </summary>
        private string m_refreshToken = "";
        /// <summary>
        /// Key vault token plus its expiry; Connect fills both, and RefreshKeyVaultAccessToken
        /// renews them.
        /// </summary>
        private string m_keyVaultAccessToken = "";
        /// <summary>
        /// Every expiry starts at construction time, so the first check treats the token as expired
        /// and fetches it.
        /// </summary>
        private DateTimeOffset m_keyVaultTokenExpiresOn = DateTimeOffset.Now;
        private string m_graphAccessToken = "";
        private DateTimeOffset m_graphTokenExpiresOn = DateTimeOffset.Now;
        /// <summary>
        /// Graph, Microsoft Graph and storage tokens are fetched only on first request, by their
        /// getters, and not during Connect.
        /// </summary>
        private string m_MicrosoftgraphAccessToken = "";
        private DateTimeOffset m_MicrosoftgraphTokenExpiresOn = DateTimeOffset.Now;
        private string m_storageAccessToken = "";
        private DateTimeOffset m_storageTokenExpiresOn = DateTimeOffset.Now;
        /// <summary>
        /// Subscription and tenant ids come from Connect's "subscription\tenant" argument. Without
        /// a backslash, both keep their previous values.
        /// </summary>
        private string m_subscriptionId = "";
        private string m_subscriptionName = "";
        private string m_tenantId = "";
        private string m_appId = "";
        /// <summary>
        /// The app id and password are kept so that later renewals can request tokens without the
        /// caller supplying them again.
        /// </summary>
        private string m_appPassword = "";
        /// <summary>
        /// Expiry of the management token. GetAccessToken sets it on the app path, and
        /// GenerateAzureMSIToken sets it on the managed identity path.
        /// </summary>
        private DateTimeOffset m_tokenExpiresOn = DateTimeOffset.Now;
        /// <summary>
        /// Region override read from the "AzureRegion" registry value in Connect; every endpoint
        /// lookup receives it, so lookups before Connect use the initial empty value.
        /// </summary>
        private string m_cloudEndpointRegion = "";
        #endregion

        #region Attribute accessors
        /// <summary>
        /// Get Tenant ID
        /// </summary>
        /// <returns>Tenant Id</returns>
        public string GetTenantId()
        {
            return m_tenantId;
        }

        /// <summary>
        /// Get Client ID used for connection
        /// </summary>
        /// <returns>Client ID</returns>
        public string GetAppId()
        {
            return m_appId;
        }

        /// <summary>
        /// Return credential object
        /// </summary>
        /// <returns>credential object for Azure connection</returns>
        public SubscriptionCloudCredentials GetCredentials()
        {
            // Returns null until Connect succeeds. After a token renewal, this returns a new
            // object, so callers holding the old one keep the old token.
            return m_credentials;
        }

        /// <summary>
        /// Return service client credential object
        /// </summary>
        /// <returns>Service client credential object for Azure connection</returns>
        public ServiceClientCredentials GetServiceClientCredentials()
        {
            // Returns null until Connect succeeds, and it is replaced on each management token
            // renewal.
            return m_serviceClientCredentials;
        }


        /// <summary>
        /// Return key vault client credential object
        /// </summary>
        /// <returns>Key vault client credential object for Azure connection</returns>
        public ServiceClientCredentials GetKeyVaultClientCredentials()
        {
            // Returns null until Connect gets the key vault token, and it is replaced on each key
            // vault renewal.
            return m_keyVaultClientCredentials;
        }
        #endregion

        #region Connection operations
        /// <summary>
        /// Custom Cert Validation Handler
        /// </summary>
        /// <param name="sender">Object for Sender</param>
        /// <param name="certificate">X509Cert</param>
        /// <param name="chain">X509Chain chain argument</param>
        /// <param name="policyErrors">SSLPolicy errors</param>
        /// <returns>True if the certificate is valid</returns>
        private static Boolean ValidateRemoteCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts a server certificate only when the platform reported no chain, name or
            // availability errors.
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Set proxy settings
        /// </summary>
        /// <param name="proxyServer">Proxy <IP Address/DNS>:<port></param>
        /// <param name="username">Proxy login username</param>
        /// <param name="password">Proxy login password</param>
        public void SetProxy(string proxyServer, string username, string password)
        {
            // Stores the settings only; Connect applies them, so calling this after Connect has no
            // effect until the next Connect.
            m_proxyServer = proxyServer;
            m_proxyUsername = username;
            m_proxyPassword = password;
        }

        /// <summary>
        /// Acquire security token from the authentication endpoint
        /// </summary>
        /// <param name="authenticationContext">AuthenticationContext for Azure AD</param>
        /// <param name="strManagementEndpoint">URI endpoint for management</param>
        /// <param name="appCreds">Credentials to authenticate</param>
        /// <returns>AuthenticationResult containing token</returns>
        private AuthenticationResult AcquireToken(AuthenticationContext authenticationContext, string strManagementEndpoint, ClientCredential appCreds)
        {
            // Blocks on the async call. A failure surfaces as an exception from Wait, which both
            // callers catch and log before treating the result as null.
            Task<AuthenticationResult> authContext = authenticationContext.AcquireTokenAsync(strManagementEndpoint, appCreds);
            authContext.Wait();
            return authContext.Result;
        }

        /// <summary>
        /// Get OAuth token from Azure Active Directory
        /// </summary>
        /// <param name="tenantId">Tenant name used for authentication. Identifies Azure AD tenant</param>
        /// <param name="appId">Application/Client Id used during authentication</param>
        /// <param name="password">Password used for authentication</param>
        /// <returns>Azure Active Directory acquired token as a string. Null on failure</returns>
        public string GetAccessToken(string tenantId, string appId, string password)
        {
            // An empty or null app id selects the managed identity, and the tenant id and password
            // are then ignored.
            if (string.IsNullOrEmpty(appId))
            {
                string strToken = "";
                // GenerateAzureMSIToken returns true on every path, so the only failure signal is
                // an empty token. It also updates m_accessToken and m_tokenExpiresOn itself.
                GenerateAzureMSIToken(out strToken);

                if (string.IsNullOrEmpty(strToken))
                {
                    m_lastErrorString = "Failed to get authorization token from Azure Active Directory MSI. Please ensure Azure MSI is enabled for all proxies";
                    AzureLogger.error(m_lastErrorString);
                    return null;
                }
                else
                {
                    return strToken;
                }
            }
            else
            {
                string strAuthEndpointURI = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Authorization, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                string strUriAuthEndpoint = string.Format("{0}{1}/oauth2/authorize?", strAuthEndpointURI, tenantId);
                AzureLogger.debugLow("Authentication Endpoint URL [{0}]", strUriAuthEndpoint);

                AuthenticationContext authenticationContext = new AuthenticationContext(strUriAuthEndpoint);
                // Clears the cached tokens first, so each call asks the service for a new
                // management token rather than reusing a cached one.
                authenticationContext.TokenCache.Clear();

                ClientCredential appCreds = new ClientCredential(appId, password);
                AuthenticationResult authResult = null;

                // The token is requested for the management endpoint of the configured region,
                // which is the token that Connect checks with the tenant list.
                string strManagementEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);

                try
                {
                    authResult = AcquireToken(authenticationContext, strManagementEndpoint, appCreds);
                }
                catch (Exception exp)
                {
                    AzureLogger.error("Failed to connect to Azure using default security protocol - {0}", exp.ToString());
                }

                // authResult stays null when AcquireToken threw, so an exception and a failed
                // credential both end here with null.
                if (authResult == null)
                {
                    m_lastErrorString = "Failed to get authorization token from Azure Active Directory. Please check Azure credentials";
                    AzureLogger.error("Failed to get authorization token from Azure Active Directory. Please check Azure credentials");
                    return null;
                }

                // Only this app path stores the token and expiry here; on the managed identity
                // path, GenerateAzureMSIToken stores them.
                m_accessToken = authResult.AccessToken;
                m_tokenExpiresOn = authResult.ExpiresOn;

                return authResult.AccessToken;
            }
        }

        /// <summary>
        /// Get OAuth token for a specific endpoint (resource) from Azure Active Directory
        /// </summary>
        /// <param name="tenantId">Tenant name used for authentication. Identifies Azure AD tenant</param>
        /// <param name="appId">Application/Client Id used during authentication</param>
        /// <param name="password">Password used for authentication</param>
        /// <param name="resourceEndPoint">Type of resource endpoint to get token for</param>
        /// <param name="strAccessToken">Access token for the specified resource end point. Empty string on failure</param>
        /// <param name="expiresOn">Expiration time of the token</param>
        /// <returns>True on success, False otherwise</returns>
        public bool GetAccessTokenForResource(string tenantId, string appId, string password, EAzureEndpointType resourceEndPoint, out string strAccessToken, out DateTimeOffset expiresOn)
        {
            String strFuncName = "AzureResourceConnection.GetAccessTokenForResource";
            // Outputs are reset first, so every failure path returns an empty token with a default
            // expiry. Getters that store these outputs then see an expired token and request a new
            // one on the next call.
            strAccessToken = "";
            expiresOn = new DateTimeOffset();

            // An empty app id selects the managed identity path, which retries the metadata
            // request before giving up.
            if (string.IsNullOrEmpty(appId))
            {
                if (!GenerateAzureMSITokenForResource(resourceEndPoint, out strAccessToken, out expiresOn))
                {
                    m_lastErrorString = "Failed to get authorization token from Azure Active Directory MSI. Please ensure Azure MSI is enabled for all proxies";
                    AzureLogger.Error(strFuncName, m_lastErrorString);
                    return false;
                }

                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW, strFuncName, "Successfully obtained token from MSI.");
                return true;
            }

            // Builds the same tenant authority as GetAccessToken, but the token cache is not
            // cleared here.
            string strAuthEndpointURI = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Authorization, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
            string strUriAuthEndpoint = string.Format("{0}{1}/oauth2/authorize?", strAuthEndpointURI, tenantId);
            AzureLogger.debugLow("Authentication Endpoint URL [{0}]", strUriAuthEndpoint);

            AuthenticationContext authenticationContext = new AuthenticationContext(strUriAuthEndpoint);

            ClientCredential appCreds = new ClientCredential(appId, password);
            AuthenticationResult authResult = null;
            // The requested resource is the endpoint of the given type for the configured region,
            // so each endpoint type gets its own token.
            string resourceEndPointURI = AzureUtils.GetAzureEndpointURI(resourceEndPoint, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);

            try
            {
                authResult = AcquireToken(authenticationContext, resourceEndPointURI, appCreds);
            }
            catch (Exception exp)
            {
                AzureLogger.error("Failed to obtain access token for resource end point {0} using default security protocol - {1}", resourceEndPointURI, exp.ToString());
            }

            // Failure sets the shared error text but not the tenant or app fields, so a later call
            // retries with the same credentials.
            if (authResult == null)
            {
                m_lastErrorString = "Failed to get authorization token from Azure Active Directory. Please check Azure credentials";
                AzureLogger.error("Failed to get authorization token from Azure Active Directory. Please check Azure credentials");
                return false;
            }

            // On success, both outputs are set from the result; callers usually pass their own
            // token and expiry fields to store them directly.
            strAccessToken = authResult.AccessToken;
            expiresOn = authResult.ExpiresOn;

            AzureLogger.debugLow("Access token for resource obtained, expiry date-time offset [{0}]", authResult.ExpiresOn.ToLocalTime().DateTime.ToString());
            return true;
        }

        /// <summary>
        /// Authenticate connection
        /// </summary>
        /// <param name="subscriptionTenantId">Azure subscription id and tenant id separated by a backslash</param>
        /// <param name="clientId">Azure AD client id</param>
        /// <param name="password">Azure AD password</param>
        /// <returns>True on Success, False otherwise</returns>
        public bool Connect(string subscriptionTenantId, string clientId, string password)
        {
            try
            {
                // Registry reader used below for the bypass, region and connection-limit settings.
                TalleVik cvSettingsClass = new TalleVik();

                /*Set Azure Security Protocol if needed now.
                This API is invoked during every session establishment, so it doesn't need to be set in Data Center OOTB scripts */
                CVVSWrapperUtils.SetSecurityProtocol("AzureSecurityProtocol");

                // The proxy is installed only when SetProxy supplied a server; otherwise the
                // process-wide default proxy is left unchanged.
                if (!string.IsNullOrEmpty(m_proxyServer))
                {
                    string proxyAddress = m_proxyServer;
                    string szProxyAddress = string.Format("http://{0}", proxyAddress);
                    AzureLogger.debug("Connecting to Azure using proxy, server [{0}], user name [{1}]", szProxyAddress, m_proxyUsername);
                    // The second argument makes local addresses bypass the proxy, in addition to
                    // the bypass list built below.
                    WebProxy webProxy = new WebProxy(szProxyAddress, true);
                    // Proxy credentials are attached only when both the user name and the password
                    // are non-empty.
                    if (!string.IsNullOrEmpty(m_proxyUsername) && !string.IsNullOrEmpty(m_proxyPassword))
                    {
                        webProxy.Credentials = new NetworkCredential(m_proxyUsername, m_proxyPassword);
                    }

                    // Starts from the bypass list of the new proxy, so entries added by an earlier
                    // Connect are not carried over.
                    List<string> bypassUrlHosts = new List<string>(webProxy.BypassList);
                    bool bSkipWebProxyForStorageReq = false;
                    // The flag keeps its false default when the registry value is absent.
                    cvSettingsClass.getRegistryValue(AZURE_SKIP_WEB_PROXY_FOR_STORAGE_REQ, ref bSkipWebProxyForStorageReq);
                    if (bSkipWebProxyForStorageReq)
                    {
                        bypassUrlHosts.Add(AZURE_STORAGE_HOSTNAME_REGEX);
                    }

                    // Entries are split on commas without trimming; for example, "a\.x, b\.y" adds
                    // "a\.x" and " b\.y", the second keeping its leading space.
                    string newUrlListToSkipWebProxy = cvSettingsClass.getRegistryValue(AZURE_URL_PATTERN_TO_SKIP_WEB_PROXY, "");
                    if (!string.IsNullOrEmpty(newUrlListToSkipWebProxy))
                    {
                        string[] urlList = newUrlListToSkipWebProxy.Split(',');
                        if (urlList != null && urlList.Length > 0)
                        {
                            foreach (string url in urlList)
                            {
                                bypassUrlHosts.Add(url);
                            }
                        }
                    }

                    // The bypass list is a property of the proxy, so it must be assigned before
                    // the proxy becomes the process default.
                    webProxy.BypassList = bypassUrlHosts.ToArray();
                    // Replaces the proxy for every later WebRequest in the process. The metadata
                    // requests below set an empty proxy of their own, so they go direct.
                    WebRequest.DefaultWebProxy = webProxy;
                }

                /// Set cert validation handler
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

                /// Check if any additional setting exists to override default endpoint region
                m_cloudEndpointRegion = cvSettingsClass.getRegistryValue("AzureRegion", "");
                // The region is read before any token request, because every endpoint lookup below
                // depends on it.
                if (!string.IsNullOrEmpty(m_cloudEndpointRegion))
                {
                    AzureLogger.debug("Additonal setting [AzureRegion] detected with value [{0}]", m_cloudEndpointRegion);
                }

                /// API call performance
                int nDefaultConnectionLimit = 20;
                // The registry value can lower or raise the default of 20. Zero is treated like an
                // unset value by the next check.
                cvSettingsClass.getRegistryValue("nDefaultConnectionLimit", ref nDefaultConnectionLimit, int.MinValue, int.MaxValue);
                // The registry read yields zero when nothing usable is stored, so zero falls back
                // to 20.
                if (nDefaultConnectionLimit == 0) /// if its set to zero (returned from registry), set it to default
                {
                    nDefaultConnectionLimit = 20;
                }
                // Process-wide limit on concurrent connections per host, applied before any
                // management calls are made.
                ServicePointManager.DefaultConnectionLimit = nDefaultConnectionLimit;

                // Splits "sub\tenant" into subscription and tenant ids. With more than two parts,
                // only the first two are used, and input with no backslash leaves both fields
                // unchanged.
                string[] subscriptionTenantIdParts = subscriptionTenantId.Split(new string[] { "\\" }, StringSplitOptions.None);
                if (subscriptionTenantIdParts.Length > 1)
                {
                    m_subscriptionId = subscriptionTenantIdParts[0];
                    m_tenantId = subscriptionTenantIdParts[1];
                }

                // The credentials are stored before any token request, so RefreshAccessToken and
                // the other getters reuse them later.
                m_appId = clientId;
                m_appPassword = password;

                // GetAccessToken also writes m_accessToken on its success paths; this assignment
                // makes a failure leave the field null or empty.
                m_accessToken = GetAccessToken(m_tenantId, clientId, password);

                if (string.IsNullOrEmpty(m_accessToken))
                {
                    m_lastErrorString = "Failed to get access token. Connection failed";
                    AzureLogger.error("Failed to connect to Azure. Please check Azure credentials");
                    return false;
                }

                // Both credential objects wrap the same token string; RefreshAccessToken rebuilds
                // both when the token is renewed.
                m_credentials =
                    new TokenCloudCredentials(m_subscriptionId, m_accessToken);

                m_serviceClientCredentials = new TokenCredentials(m_accessToken);

                SubscriptionClient subClient = null;

                string strManagementEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                Uri managementEndpointURI = new Uri(strManagementEndpoint);

                // The subscription client uses the regional management endpoint, so the check
                // below runs against the same cloud that issued the token.
                subClient = new SubscriptionClient(m_credentials, managementEndpointURI);

                /// Validate connection by fetching tenant information
                TenantListResult tenantListResult = subClient.Tenants.List();

                /// We need atleast one tenant info in list for validating connection
                if (tenantListResult == null || tenantListResult.TenantIds.Count == 0)
                {
                    // An empty tenant list fails the connection, although the token and
                    // credentials built above remain set.
                    AzureLogger.error("Failed to get tenant list to verify connection");
                    m_lastErrorString = "Failed to connect to Azure. Please check credentials and verify application has contributor role permission to subscription.";
                    return false;
                }

                /// Connection is valid now. Continue to set up other properties.
                ///
                /// Default for token acquire call permits us to obtain token only for ARM Management End point. 
                /// We'll need token for other end points
                if (!GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.KeyVault, out m_keyVaultAccessToken, out m_keyVaultTokenExpiresOn))
                {
                    // GetAccessTokenForResource has already set the error text. The management
                    // token and credentials stay in place even though Connect reports failure.
                    return false;
                }

                // Key vault clients need a credential built on the key vault token rather than the
                // management token.
                m_keyVaultClientCredentials = new TokenCredentials(m_keyVaultAccessToken);

                // A missing subscription or response leaves the name null rather than failing the
                // connection.
                Subscription sub = subClient.Subscriptions.Get(m_subscriptionId)?.Subscription;
                m_subscriptionName = sub?.DisplayName;

                AzureLogger.debug("Connected to subscription {0} [{1}]", m_subscriptionName, m_subscriptionId);
                return true;
            }
            catch (Exception exp)
            {
                // Any exception from the steps above, including a null subscriptionTenantId, ends
                // here. Connect then returns false with the exception message as the last error.
                AzureLogger.error("Connection failed - {0}", exp.ToString());
                m_lastErrorString = exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Connect using MSI
        /// </summary>
        /// <param name="endpointType">Resource enpoint type</param>
        /// <param name="strToken">Token acquired from endpoint</param>
        /// <param name="expiresOn">Token expiration time</param>
        /// <returns>True on success, False on failure</returns>
        private bool GenerateAzureMSITokenForResource(EAzureEndpointType endpointType,
                                                      out string strToken,
                                                      out DateTimeOffset expiresOn)
        {
            // Outputs are reset first, so every false return leaves an empty token and a default
            // expiry.
            strToken = "";
            expiresOn = new DateTimeOffset();

            try
            {
                string strEndpointResourceURI = AzureUtils.GetAzureEndpointURI(endpointType, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                // Builds the metadata token URL for the resource; for example, a key vault
                // endpoint type places the key vault URI in the resource query parameter.
                string msiAuthTokenEndpointURI = string.Format(AZURE_MSI_TOKEN_URL, strEndpointResourceURI);
                AzureLogger.debug("MSI auth token endpoint URI [{0}]", msiAuthTokenEndpointURI);

                /// Try upto 5 times with a wait time of 5 seconds in between to wait for 
                /// IMDS service endpoint to comeup
                int retries = 0;
                // At most five requests with a five-second wait after each non-OK status, so up to
                // about 25 seconds of waiting in total.
                int maxRetries = 5;
                bool bRetrieved = false;
                HttpWebResponse response = null;
                while (!bRetrieved && (retries < maxRetries))
                {
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(msiAuthTokenEndpointURI);
                    request.Headers["Metadata"] = "true";
                    request.Method = "GET";
                    // An empty proxy object sends the request directly instead of through the
                    // process default proxy that Connect may have installed.
                    request.Proxy = new WebProxy();
                    // The metadata service expects the "Metadata: true" header set just above. An
                    // exception without an HTTP response leaves the loop and is handled by the
                    // outer catch.
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException webExp) when (webExp.Response is HttpWebResponse)
                    {
                        response = (HttpWebResponse)webExp.Response;
                    }
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        response.Close();
                        int timeToWaitForIMDS = 5; // in seconds
                        AzureLogger.debug("Unable to fetch MSI auth token as the IMDS service is busy. Will retry in [{0}] seconds", timeToWaitForIMDS);
                        System.Threading.Thread.Sleep(timeToWaitForIMDS * 1000);
                        retries++;
                    }
                    else
                    {
                        bRetrieved = true;
                    }
                }

                // Reached only when all five attempts returned a status other than OK.
                if (!bRetrieved)
                {
                    m_lastErrorString = string.Format("Failed to fetch MSI authorization token after multiple retry attempts.");
                    return false;
                }

                // Reads the whole response body as JSON; malformed JSON throws, and the outer
                // catch handles it.
                string responseBody;
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    responseBody = reader.ReadToEnd();
                }
                var tokenResponse = JObject.Parse(responseBody);
                if (tokenResponse != null)
                {
                    strToken = (string)tokenResponse["access_token"];

                    // Load expiration time of the toke
                    string expires_on = (string)tokenResponse["expires_on"];
                    // A response with no expiry is treated as failure, even when it contains a
                    // token; the token is still left in strToken.
                    if (!string.IsNullOrEmpty(expires_on))
                    {
                        try
                        {
                            // expires_on is Unix seconds. It is multiplied by ten million ticks
                            // per second and added to the Unix epoch; for example, "60" gives
                            // 600,000,000 ticks, one minute after the epoch.
                            long epoch = long.Parse(expires_on) * TimeSpan.TicksPerSecond;
                            expiresOn = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddTicks(epoch);
                        }
                        catch (Exception exp)
                        {
                            AzureLogger.error("Failed to parse token expiry- {0}", exp.ToString());
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exp)
            {
                // Includes the inner exception message when there is one; otherwise it adds the
                // fixed text "Acquire token failed".
                string errorMessage = string.Format("{0} \n\n{1}", exp.Message, exp.InnerException != null ? exp.InnerException.Message : "Acquire token failed");
                AzureLogger.error("Connection failed - {0}", errorMessage);
                m_lastErrorString = exp.Message;
                return false;
            }
            // Reached only after a token and a parsed expiry were both read.
            return true;
        }

        /// <summary>
        /// Generate MSI token
        /// </summary>
        /// <param name="strToken">Token</param>
        /// <returns>True on Success, False otherwise</returns>
        private bool GenerateAzureMSIToken(out string strToken)
        {
            string strFuncName = "GenerateAzureMSIToken";

            // The token stays empty on every failure path, and callers test it because this method
            // returns true on all paths.
            strToken = "";
            try
            {
                // Managed identity token for the management endpoint only. Other endpoints go
                // through GenerateAzureMSITokenForResource.
                string resourceUri = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                string msiAuthTokenEndpointURI = string.Format(AZURE_MSI_TOKEN_URL, resourceUri);
                AzureLogger.Debug(strFuncName, "MSI auth token endpoint URI [{0}]", msiAuthTokenEndpointURI);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(msiAuthTokenEndpointURI);
                request.Headers["Metadata"] = "true";
                request.Method = "GET";
                // An empty proxy object makes the metadata request go direct. Unlike
                // GenerateAzureMSITokenForResource, this method makes a single attempt with no
                // retry.
                request.Proxy = new WebProxy();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                string responseBody;
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    responseBody = reader.ReadToEnd();
                }
                var tokenResponse = JObject.Parse(responseBody);
                if (tokenResponse != null)
                {
                    strToken = (string)tokenResponse["access_token"];
                    // Besides returning the token, this method stores it and its expiry in the
                    // shared fields that RefreshAccessToken checks.
                    m_refreshToken = (string)tokenResponse["refresh_token"];
                    m_accessToken = strToken;

                    // Load expiration time of the toke
                    string expires_on = (string)tokenResponse["expires_on"];
                    // The expiry is converted the same way as in GenerateAzureMSITokenForResource,
                    // from Unix seconds to ticks.
                    if (!string.IsNullOrEmpty(expires_on))
                    {
                        try
                        {
                            long epoch = long.Parse(expires_on) * TimeSpan.TicksPerSecond;
                            m_tokenExpiresOn = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddTicks(epoch);
                        }
                        catch (Exception exp)
                        {
                            // A parse failure is only logged here, so m_tokenExpiresOn keeps its
                            // previous value.
                            AzureLogger.error("Failed to parse token expiry- {0}", exp.ToString());
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                AzureLogger.Error(strFuncName, "Exception [{0}]", exp.ToString());
                string errorMessage = string.Format("{0} \n\n{1}", exp.Message, exp.InnerException != null ? exp.InnerException.Message : "Acquire token failed");
                // Errors are logged but m_lastErrorString is left unchanged; GetAccessToken sets
                // it when it sees the empty token.
                AzureLogger.error("Connection failed - {0}", errorMessage);
            }
            return true;
        }
        #endregion

        #region Logging

        /// <summary>
        /// AzureLogger
        /// </summary>
        private AzureLoggerSingleton AzureLogger
        {
            // The logger instance is captured once per connection object, when the object is
            // created.
            get;
        } = AzureLoggerSingleton.Instance;

        #endregion

        /// <summary>
        /// Get access token
        /// </summary>
        /// <returns>Access token</returns>
        public string GetToken()
        {
            // Renews the management token only if its expiry has passed. After a failed renewal,
            // this returns null.
            RefreshAccessToken();
            return m_accessToken;
        }

        /// <summary>
        /// Returns Azure Graph Access token
        /// </summary>
        /// <returns></returns>
        public string GetGraphAccessToken()
        {
            // The token is fetched when it is missing or expired; a failed fetch stores an empty
            // token and a default expiry, so the next call tries again.
            if (string.IsNullOrEmpty(m_graphAccessToken) ||
                m_graphTokenExpiresOn <= DateTimeOffset.Now)
            {
                // The result is ignored, so the caller sees failure only as an empty return value.
                GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword,
                    EAzureEndpointType.Graph, out m_graphAccessToken, out m_graphTokenExpiresOn);
            }
            return m_graphAccessToken;
        }

        /// <summary>
        /// Returns Microsoft Graph Access token
        /// </summary>
        /// <returns></returns>
        public string GetMicrosoftGraphAccessToken()
        {
            // Uses the same lazy renewal as GetGraphAccessToken, but for the Microsoft Graph
            // endpoint and with its own token and expiry fields.
            if (string.IsNullOrEmpty(m_MicrosoftgraphAccessToken) ||
                m_MicrosoftgraphTokenExpiresOn <= DateTimeOffset.Now)
            {
                GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword,
                    EAzureEndpointType.MicrosoftGraph, out m_MicrosoftgraphAccessToken, out m_MicrosoftgraphTokenExpiresOn);
            }
            return m_MicrosoftgraphAccessToken;
        }


        /// <summary>
        /// Returns Azure Storage Access token
        /// </summary>
        /// <returns></returns>
        public string GetStorageAccessToken()
        {
            // Uses the same lazy renewal, for storage tokens, with its own fields; an empty return
            // value means the fetch failed.
            if (string.IsNullOrEmpty(m_storageAccessToken) ||
                m_storageTokenExpiresOn <= DateTimeOffset.Now)
            {
                GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword,
                    EAzureEndpointType.Storage, out m_storageAccessToken, out m_storageTokenExpiresOn);
            }
            return m_storageAccessToken;
        }


        /// <summary>
        /// Get Key Vault Access Token
        /// </summary>
        /// <returns>Access token for Key Vault</returns>
        public string GetKeyVaultAccessToken()
        {
            // Renews the token only when it has expired; the renewal also rebuilds the key vault
            // credential object.
            RefreshKeyVaultAccessToken();
            return m_keyVaultAccessToken;
        }


        /// <summary>
        /// Get subscription id
        /// </summary>
        /// <returns>Subscription Id</returns>
        public string GetSubscriptionId()
        {
            return m_subscriptionId;
        }

        /// <summary>
        /// Get subscription name
        /// </summary>
        /// <returns>Subscription name</returns>
        public string GetSubscriptionName()
        {
            return m_subscriptionName;
        }

        /// <summary>
        /// Get the last reported error
        /// </summary>
        /// <returns>Last error message</returns>
        public string getLastErrorMessage()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Refresh access token used for Azure Graph calls if token is expired
        /// Re-try not relevant as acquiring token needs to be validated for expiration
        /// and then renewed
        /// </summary>
        /// <returns>True on success, false otherwise </returns>
        public bool RefreshGraphAccessToken()
        {
            // Returns false both when the token is still valid and when renewal fails, so true
            // means only that a new token was stored.
            if (m_graphTokenExpiresOn <= DateTimeOffset.Now)
            {
                if (!GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.Graph, out m_graphAccessToken, out m_graphTokenExpiresOn))
                {
                    return false;
                }

                AzureLogger.debug("Refreshed access token for [Graph] successfully.");
                return true;
            }

            // The token has not yet expired, so nothing was renewed.
            return false;
        }

        /// <summary>
        /// Refresh access token used for Azure Key Vault and related calls if token is expired
        /// Re-try not relevant as acquiring token needs to be validated for expiration
        /// and then renewed
        /// </summary>
        /// <returns>True on success, false otherwise </returns>
        public bool RefreshKeyVaultAccessToken()
        {
            string strFuncName = "AzureResourceCompute.RefreshKeyVaultAccessToken";
            // The key vault expiry is first set in Connect; until then it holds the construction
            // time, so the first call fetches a token.
            if (m_keyVaultTokenExpiresOn <= DateTimeOffset.Now)
            {
                AzureLogger.DebugLow(strFuncName, "Old key vault access token expired at [{0}].", m_keyVaultTokenExpiresOn.ToLocalTime().DateTime.ToString());

                if (!GetAccessTokenForResource(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.KeyVault, out m_keyVaultAccessToken, out m_keyVaultTokenExpiresOn))
                {
                    return false;
                }

                AzureLogger.debug("Refreshed access token for [KeyVault] successfully.");

                AzureLogger.debugLow("New key vault access token expiry [{0}]", m_keyVaultTokenExpiresOn.ToLocalTime().DateTime.ToString());

                // The key vault credential is rebuilt so that clients created afterwards use the
                // new token.
                m_keyVaultClientCredentials = new TokenCredentials(m_keyVaultAccessToken);
                return true;
            }

            // As in RefreshGraphAccessToken, a false return value also means the existing token is
            // still valid.
            return false;
        }

        /// <summary>
        /// Refresh access token if token is expired
        /// Re-try not relevant as acquiring token needs to be validated for expiration
        /// and then renewed
        /// </summary>
        /// <returns>True on success, false otherwise </returns>
        public bool RefreshAccessToken()
        {
            // The expiry is compared with the current time, with no margin, so a token is renewed
            // only after it has expired.
            if (m_tokenExpiresOn <= DateTimeOffset.Now)
            {
                // GetAccessToken returns null on failure, so this assignment can leave the stored
                // token null.
                m_accessToken = GetAccessToken(m_tenantId, m_appId, m_appPassword);

                // Only a null token skips the credential rebuild. On the managed identity path, a
                // failed request returns an empty string, which is not null, so the credentials
                // are rebuilt with an empty token.
                if (m_accessToken != null)
                {
                    AzureLogger.debug("Refreshed access token successfully.");
                    m_credentials =
                        new TokenCloudCredentials(m_subscriptionId, m_accessToken);
                    m_serviceClientCredentials = new TokenCredentials(m_accessToken);
                    return true;
                }
            }

            // Returns false both when no renewal was needed and when renewal failed.
            return false;
        }

        /// <summary>
        /// Get Azure Management endpoint
        /// </summary>
        /// <returns>URL string of the management endpoint URL</returns>
        public string GetManagementEndPoint()
        {
            // The result depends on the region read in Connect.
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
        }

        /// <summary>
        /// Get Azure End point region
        /// </summary>
        /// <returns>Region of the Azure endpoint</returns>
        public string GetEndPointRegion()
        {
            // Empty until Connect reads the "AzureRegion" registry value, and then whatever that
            // value holds.
            return m_cloudEndpointRegion;
        }

    }
}
