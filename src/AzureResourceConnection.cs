/*
 * Holds one connection's credentials and hands out bearer tokens for the management, key vault,
 * graph, Microsoft graph and storage endpoints. Each token is cached with its own expiry and
 * fetched again once that expiry has passed. When the application ID is empty, every token comes
 * from the VM's managed identity through the instance metadata endpoint. Otherwise the client
 * secret is posted to the tenant's token endpoint through RestHelper, or handed to ADAL in
 * GetAccessTokenForResource. GetToken and GetAuthenticationHeader refresh the management token on
 * demand and rebuild the service client credentials from it, and every failure path writes
 * m_lastErrorString for callers to read.
 */
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using TenantIdDescription = Microsoft.Azure.Management.ResourceManager.Models.TenantIdDescription;
using System.Collections.Concurrent;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Tenants;
using AzureSDKWrapper.AzureCommon.Subscriptions;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Azure.Management.KeyVault.Models;
using Microsoft.Rest.Azure.OData;
using Microsoft.Rest.Azure;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.KeyVault.WebKey;
using Microsoft.Azure.KeyVault;
using Microsoft.Rest.TransientFaultHandling;
using TransientFaultHandling = Microsoft.Rest.TransientFaultHandling;
using System.Security.Cryptography;

namespace AzureSDKWrapper
{
    /// <summary>
    /// One object serves as the connection, the token provider and the last-error callback, which
    /// lets the constructor hand this same instance to the REST helper it builds.
    /// </summary>
    class AzureResourceConnection : IAzureConnection, IDisposable, ITokenProvider, ILastErrorInfoCallback
    {
        private static readonly IWebProxy c_originalGlobalDefaultProxy = System.Net.WebRequest.DefaultWebProxy;

        #region Private Data Member
        /// <summary>
        /// Query template whose {0} receives the full endpoint URI of the requested service. It is
        /// plain HTTP, and RequestAzureMSIToken adds the Metadata header that the endpoint
        /// requires.
        /// </summary>
        const string AZURE_MSI_TOKEN_URL = @"{1}/metadata/identity/oauth2/token?api-version=2018-02-01&resource={0}";
        const string AZURE_SKIP_WEB_PROXY_FOR_STORAGE_REQ = "bAzureSkipWebProxyForStorageReq";
        const string AZURE_URL_PATTERN_TO_SKIP_WEB_PROXY = "AzureUrlPatternToSkipWebProxy";
        const string AZURE_STORAGE_HOSTNAME_REGEX = @"[-0-z]+\.blob.core\.[a-z]+";
        const string AZURE_BLOB_STORAGE_SERVICE_REGEX = @"[-0-z]+\.blob.storage\.[a-z]+";
        /// <summary>
        /// Only RefreshAccessToken sets this, building it from a newly fetched management token,
        /// and Dispose clears it. Until the first successful refresh it stays null.
        /// </summary>
        ServiceClientCredentials m_serviceClientCredentials = null;
        /// <summary>
        /// Only RefreshKeyVaultAccessToken sets this, building it from a newly fetched key vault
        /// token. It stays null until that first fetch succeeds.
        /// </summary>
        ServiceClientCredentials m_keyVaultClientCredentials = null;
        private string m_accessToken = "";
        private string m_keyVaultAccessToken = "";
        /// <summary>
        /// Every expiry field starts at construction time. The first "expires on &lt;= now" check
        /// therefore treats the empty cache as expired and fetches a token.
        /// </summary>
        private DateTimeOffset m_keyVaultTokenExpiresOn = DateTimeOffset.Now;
        private string m_graphAccessToken = "";
        private DateTimeOffset m_graphTokenExpiresOn = DateTimeOffset.Now;
        private string m_MicrosoftgraphAccessToken = "";
        private DateTimeOffset m_MicrosoftgraphTokenExpiresOn = DateTimeOffset.Now;
        private string m_storageAccessToken = "";
        private DateTimeOffset m_storageTokenExpiresOn = DateTimeOffset.Now;
        private string m_subscriptionId = "";
        private string m_subscriptionName = "";
        private string m_tenantId = "";
        private string m_appId = "";
        /// <summary>
        /// Used together with m_appId and m_tenantId for every client-secret request. An empty
        /// m_appId switches all token paths to the managed identity.
        /// </summary>
        private string m_appPassword = "";
        private string m_proxyServer = null;
        private string m_proxyUsername = null;
        private string m_proxyPassword = null;
        private string[] m_proxyBypassList = null;
        /// <summary>
        /// Expiry of m_accessToken, checked by RefreshAccessToken before each management-token
        /// fetch.
        /// </summary>
        private DateTimeOffset m_tokenExpiresOn = DateTimeOffset.Now;
        private readonly object m_tokenLock = new object();
        /// <summary>
        /// Holds the most recent failure text, written by most methods here and by
        /// SetLastErrorString. A later call that succeeds does not clear it.
        /// </summary>
        private string m_lastErrorString = "";
        /// <summary>
        /// Passed to every AzureUtils.GetAzureEndpointURI lookup, so all token requests and
        /// GetManagementEndPoint resolve against the same cloud's endpoints.
        /// </summary>
        private string m_cloudEndpointRegion = "";

        public string LastErrorString
        {
            get { return m_lastErrorString; }
            set { m_lastErrorString = value; }
        }

        private AzureLoggerSingleton AzureLogger { get; set; } = AzureLoggerSingleton.Instance;
        private IAzureRESTHelper RestHelper { get; }

        #endregion Private Data Member

        #region Public Functions
        public AzureResourceConnection()
        {
            // Every client-secret token request in GetAccessTokenForScope goes through this
            // helper. It is given this connection and the common retry delegate from
            // AzureRESTExceptionDelegate.
            RestHelper = new AzureSDKRESTHelper(this, null, null)
            {
                ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate(null).CommonExceptionRetryDelegate)
            };
        }

        /// <summary>
        /// Connect to Azure subscription
        /// </summary>
        /// <param name="subscriptionTenantId">Azure subscription id and tenant id separated by a backslash</param>
        /// <param name="clientId">Azure AD client id; empty for the managed identity</param>
        /// <param name="password">Azure AD password</param>
        /// <returns>True on Success, False otherwise</returns>
        public bool Connect(string subscriptionTenantId, string clientId, string password)
        {
            try
            {
                CVVSWrapperLibManaged.TalleVik cvSettingsClass = new CVVSWrapperLibManaged.TalleVik();

                // The proxy stored by SetProxy becomes the process default, with the bypass
                // entries given there and those of the settings.
                if (!string.IsNullOrEmpty(m_proxyServer))
                {
                    string szProxyAddress = string.Format("http://{0}", m_proxyServer);
                    AzureLogger.debug("Connecting to Azure using proxy, server [{0}], user name [{1}]", szProxyAddress, m_proxyUsername);
                    WebProxy webProxy = new WebProxy(szProxyAddress, true);
                    if (!string.IsNullOrEmpty(m_proxyUsername) && !string.IsNullOrEmpty(m_proxyPassword))
                    {
                        webProxy.Credentials = new NetworkCredential(m_proxyUsername, m_proxyPassword);
                    }

                    List<string> bypassUrlHosts = new List<string>(m_proxyBypassList ?? new string[0]);
                    bool bSkipWebProxyForStorageReq = false;
                    cvSettingsClass.getRegistryValue(AZURE_SKIP_WEB_PROXY_FOR_STORAGE_REQ, ref bSkipWebProxyForStorageReq);
                    if (bSkipWebProxyForStorageReq)
                    {
                        bypassUrlHosts.Add(AZURE_STORAGE_HOSTNAME_REGEX);
                        bypassUrlHosts.Add(AZURE_BLOB_STORAGE_SERVICE_REGEX);
                    }

                    string newUrlListToSkipWebProxy = cvSettingsClass.getRegistryValue(AZURE_URL_PATTERN_TO_SKIP_WEB_PROXY, "");
                    if (!string.IsNullOrEmpty(newUrlListToSkipWebProxy))
                    {
                        bypassUrlHosts.AddRange(newUrlListToSkipWebProxy.Split(','));
                    }

                    webProxy.BypassList = bypassUrlHosts.ToArray();
                    WebRequest.DefaultWebProxy = webProxy;
                }

                /// Set cert validation handler
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

                /// Check if any additional setting exists to override default endpoint region
                m_cloudEndpointRegion = cvSettingsClass.getRegistryValue("AzureRegion", "");
                if (!string.IsNullOrEmpty(m_cloudEndpointRegion))
                {
                    AzureLogger.debug("Additonal setting [AzureRegion] detected with value [{0}]", m_cloudEndpointRegion);
                }

                /// API call performance
                int nDefaultConnectionLimit = 20;
                cvSettingsClass.getRegistryValue("nDefaultConnectionLimit", ref nDefaultConnectionLimit, int.MinValue, int.MaxValue);
                if (nDefaultConnectionLimit == 0) /// if its set to zero (returned from registry), set it to default
                {
                    nDefaultConnectionLimit = 20;
                }
                ServicePointManager.DefaultConnectionLimit = nDefaultConnectionLimit;

                string[] subscriptionTenantIdParts = subscriptionTenantId.Split(new string[] { "\\" }, StringSplitOptions.None);
                if (subscriptionTenantIdParts.Length > 1)
                {
                    m_subscriptionId = subscriptionTenantIdParts[0];
                    m_tenantId = subscriptionTenantIdParts[1];
                }

                m_appId = clientId;
                m_appPassword = password;

                // A new connection fetches a new management token whatever the cached one holds.
                m_tokenExpiresOn = DateTimeOffset.Now;
                m_keyVaultTokenExpiresOn = DateTimeOffset.Now;
                if (!RefreshAccessToken())
                {
                    m_lastErrorString = "Failed to get access token. Connection failed. " + m_lastErrorString;
                    AzureLogger.error("Failed to connect to Azure. Please check Azure credentials");
                    return false;
                }

                /// We need atleast one tenant info in list for validating connection
                if (!GetTenantsList(out List<Tenant> tenants) || tenants == null || tenants.Count == 0)
                {
                    AzureLogger.error("Failed to get tenant list to verify connection");
                    m_lastErrorString = "Failed to connect to Azure. Please check credentials and verify application has contributor role permission to subscription.";
                    return false;
                }

                /// Connection is valid now. The key vault needs a token of its own.
                if (!RefreshKeyVaultAccessToken())
                {
                    return false;
                }

                // A missing subscription leaves the name empty rather than failing the connection.
                new SubscriptionRESTOps(this).GetSubscription(m_subscriptionId, out AzureCommon.Subscriptions.Subscription sub);
                m_subscriptionName = sub?.DisplayName;

                AzureLogger.debug("Connected to subscription {0} [{1}]", m_subscriptionName, m_subscriptionId);
                return true;
            }
            catch (Exception exp)
            {
                AzureLogger.error("Connection failed - {0}", exp.ToString());
                m_lastErrorString = exp.Message;
                return false;
            }
        }

        #region IAzureConnection interface implementation
        public string GetTenantId()
        {
            return m_tenantId;
        }

        public string GetAppId()
        {
            return m_appId;
        }

        public ServiceClientCredentials GetServiceClientCredentials()
        {
            return m_serviceClientCredentials;
        }

        public ServiceClientCredentials GetKeyVaultClientCredentials()
        {
            return m_keyVaultClientCredentials;
        }

        /// <summary>
        /// Certificate validation callback that accepts a server certificate only when the chain
        /// and name checks report no policy errors at all.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        public void SetProxy(string proxyServer, string username, string password, List<string> bypassList)
        {
            m_proxyServer = proxyServer;
            m_proxyUsername = username;
            m_proxyPassword = password;
            // Only stores the settings. AzureUtils turns the bypass entries into
            // regular-expression patterns before they are kept.
            m_proxyBypassList = AzureUtils.ConvertBypassListToRegexArray(bypassList);
        }

        /// <summary>
        /// Fetches an ADAL token for a resource, making up to six attempts: the counter runs from 1
        /// to 6 and the loop continues while it is at most 5. Wait() wraps failures in an
        /// AggregateException, which is why every filter examines InnerException rather than the
        /// exception itself.
        /// </summary>
        private AuthenticationResult AcquireToken(AuthenticationContext authenticationContext, string strManagementEndpoint, ClientCredential appCreds)
        {
            try
            {
                int nRetryAttempt = 0;
                int nMaxRetryAttempt = 5;
                do
                {
                    nRetryAttempt++;
                    try
                    {
                        Task<AuthenticationResult> authenticationTask = authenticationContext.AcquireTokenAsync(strManagementEndpoint, appCreds);
                        authenticationTask.Wait();
                        return authenticationTask.Result;
                    }
                    catch (Exception exp) when ((exp.InnerException as System.Net.WebException) != null)
                    {
                        // A web timeout waits ten seconds and tries again. Any other web failure
                        // is rethrown, leaves the loop and lands in the outer catch, which records
                        // its message and returns null.
                        WebException webException = exp.InnerException as System.Net.WebException;
                        if (webException.Status == WebExceptionStatus.Timeout)
                        {
                            AzureLogger.Error("AcquireToken", "There was a timeout while trying to fetch the access token. Retrying after 10 seconds...");
                            Thread.Sleep(10000);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception exp) when (exp.InnerException is TaskCanceledException)
                    {
                        // A cancelled task is treated like a timeout: it is logged, followed by a
                        // ten-second wait, and counts as one attempt.
                        AzureLogger.Error("AcquireToken", "Exception - [{0}]", exp.ToString());
                        AzureLogger.Error("AcquireToken", "There was a task canceled exception while trying to fetch the access token. Retrying after 10 seconds...");
                        Thread.Sleep(10000);
                    }
                    catch (Exception exp) when (exp.InnerException as AdalException != null)
                    {
                        // Rejected credentials are never retried; the method returns null
                        // immediately, with a hint stored in the last error.
                        AdalException adalException = (AdalException)(exp.InnerException);
                        AzureLogger.Error("AcquireToken", "Invalid Credentials. Exception - [{0}]", adalException.ToString());
                        string credential = "credentials";
                        // Turns the ADAL error code into the setting most likely at fault. For
                        // example, "invalid_client" becomes "Application Secret", while an
                        // unlisted code leaves the generic word "credentials".
                        switch (adalException.ErrorCode)
                        {
                            case "invalid_request":
                                credential = "Tenant ID";
                                break;
                            case "unauthorized_client":
                                credential = "Application ID";
                                break;
                            case "invalid_client":
                                credential = "Application Secret";
                                break;
                        }
                        m_lastErrorString = String.Format("Credentails Validation Failed. Check {0} and try again.", credential);
                        return null;
                    }

                }
                while (nRetryAttempt <= nMaxRetryAttempt);
            }
            catch (Exception exp)
            {
                // Catches rethrown web failures and any exception that none of the inner filters
                // matched. The exception message becomes the last error and the result is null.
                AzureLogger.Error("AcquireToken", "Exception - [{0}]", exp.ToString());
                m_lastErrorString = exp.Message;
            }
            // Also reached when all six attempts end in timeouts or cancellations, in which case
            // the last error is left as it was.
            return null;
        }

        /// <summary>
        /// Management-token entry point used by RefreshAccessToken. With an empty appId it uses the
        /// managed identity; otherwise it delegates to GetAccessTokenForScope with the Management
        /// endpoint. The out values are reset first, so a failure leaves a null token and an expiry
        /// of now.
        /// </summary>
        public bool GetAccessTokenForManagementScope(string tenantId, string appId, string password, out string accessToken, out DateTimeOffset expiresOnOffset)
        {
            accessToken = null;
            expiresOnOffset = DateTimeOffset.Now;

            // if appid is empty that means we are dealing with Managed identity.
            if (string.IsNullOrEmpty(appId))
            {
                GenerateAzureMSITokenForManagement(out accessToken, out expiresOnOffset);
                // Success is judged by the token text, not by the helper's return value, because
                // the helper also returns true when the expiry could not be read.
                if (String.IsNullOrEmpty(accessToken))
                {
                    m_lastErrorString = "Failed to get authorization token from Azure Active Directory MSI. Please ensure Azure MSI is enabled for all proxies";
                    AzureLogger.Error("GetAccessTokenForManagementScope", m_lastErrorString);
                    return false;
                }
                return true;
            }

            return GetAccessTokenForScope(tenantId, appId, password, EAzureEndpointType.Management, out accessToken, out expiresOnOffset);
        }

        /// <summary>
        /// Requests a client-credentials token from the tenant's v2.0 endpoint for one service
        /// scope, or from the managed identity when appId is empty. The out parameters are reset on
        /// entry, so the caches passed in by the getters are overwritten even when the call fails.
        /// </summary>
        public bool GetAccessTokenForScope(string tenantId, string appId, string password, EAzureEndpointType endpointType, out string accessToken, out DateTimeOffset expiresOnOffset)
        {
            accessToken = null;
            expiresOnOffset = DateTimeOffset.Now;

            // if appid is empty that means we are dealing with Managed identity
            if (string.IsNullOrEmpty(appId))
            {
                if (!GenerateAzureMSITokenForResource(endpointType, out accessToken, out expiresOnOffset))
                {
                    m_lastErrorString = "Failed to get MSI authorization token from Azure Active Directory. Please ensure managed identity is enabled for the VSA proxy VM";
                    AzureLogger.Error("GetAccessTokenForScope", m_lastErrorString);
                    return false;
                }

                AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW, "GetAccessTokenForScope", "Successfully obtained token from MSI.");
                return true;
            }

            string authorizationEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Authorization, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
            // The tenant is appended straight after the authorization endpoint, so that endpoint
            // has to end in a slash: "X/" with tenant "T" gives "X/T/oauth2/v2.0/token".
            string tokenEndpoint = string.Format("{0}{1}/oauth2/v2.0/token", authorizationEndpoint, tenantId);


            // Trailing slashes are trimmed so the scope has exactly one separator: "X/" becomes
            // "X" and then "X/.default".
            string endpoint = AzureUtils.GetAzureEndpointURI(endpointType, m_cloudEndpointRegion, EAzureDeploymentModel.ARM).TrimEnd(new char[] { '/' });
            string scope = string.Format("{0}/.default", endpoint);

            AzureLogger.DebugLow("GetAccessTokenForScope", "Token Endpoint URL [{0}]", tokenEndpoint);
            AzureLogger.DebugLow("GetAccessTokenForScope", "Scope = [{0}]", scope);

            // The request body carries the client secret and the response carries the token, so
            // content logging is turned off for both directions.
            RESTRequestInfo requestInfo = new RESTRequestInfo()
            {
                Uri = tokenEndpoint,
                Method = "POST",
                ContentMediaType = "application/x-www-form-urlencoded",
                LogRequestContent = false,
                LogResponseContent = false,
                NeedsAuth = false // This one does not need Authization token to fetch authoirzation token :)
            };

            List<KeyValuePair<String, String>> list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
            list.Add(new KeyValuePair<string, string>("client_id", appId));
            list.Add(new KeyValuePair<string, string>("client_secret", password));
            list.Add(new KeyValuePair<string, string>("scope", scope));

            // FormUrlEncodedContent is used only to percent-encode the pairs. Its string form
            // becomes the body, and the content object is disposed right after reading.
            using (var body = new FormUrlEncodedContent(list))
            {
                requestInfo.Body = body.ReadAsStringAsync().Result;
            }

            // The timestamp is taken before sending, so the computed expiry can never fall after
            // the moment the server actually counts from.
            DateTime requestSentUtc = DateTime.UtcNow;
            bool bRes = RestHelper.InvokeRESTAPI(requestInfo, out RESTResponseInfo responseInfo);
            if (bRes)
            {
                try
                {
                    AzureLogger.DebugLow("GetAccessTokenForScope", "Parsing token response for scope [{0}]", scope);
                    JObject strResponse = JObject.Parse(responseInfo.ContentString);
                    if (strResponse != null)
                    {
                        accessToken = (string)strResponse["access_token"];
                        string expires_in = (string)strResponse["expires_in"];

                        // expires_in is a count of seconds. For example, "3600" becomes one hour
                        // added to the send time. The result here feeds only the log line below,
                        // while the next line computes the same instant for the caller.
                        int expireseInSec = int.Parse(expires_in);
                        TimeSpan expiresTimeSpan = new TimeSpan(0, 0, expireseInSec);
                        DateTime tokenExpiresUtc = requestSentUtc + expiresTimeSpan;

                        // Each second equals TimeSpan.TicksPerSecond (10,000,000) ticks, so "3600"
                        // becomes 36,000,000,000 ticks added to requestSentUtc.
                        expiresOnOffset = requestSentUtc + new TimeSpan(int.Parse(expires_in) * TimeSpan.TicksPerSecond);

                        AzureLogger.DebugLow("GetAccessTokenForScope", "Returning bearer token [{0}] expiring on [{1}]", GetTokenLogString(accessToken), tokenExpiresUtc.ToString("o", CultureInfo.InvariantCulture));
                    }
                }
                catch (Exception exp)
                {
                    // A parse failure is logged and stored as the last error, and the method
                    // reports failure. The expiry then stays at now, and the caller's cache
                    // fetches again on its next check.
                    AzureLogger.Error("GetAccessTokenForScope", "Error parsing token response for scope [{0}].  Exception - [{1}]", scope, exp.ToString());
                    m_lastErrorString = exp.Message;
                    bRes = false;
                }

            }
            else
            {
                // Takes over the helper's own error text, so callers see why the HTTP request
                // failed.
                LastErrorString = RestHelper.LastErrorString;
                AzureLogger.Error("GetAccessTokenForScope", "Error getting access token for scope [{0}].  Error [{1}]", scope, LastErrorString);
            }

            return bRes;
        }

        /// <summary>
        /// Fetches a token through ADAL, using the v1 authorize authority and a resource URI
        /// instead of a scope. Managed identity follows the same path as GetAccessTokenForScope.
        /// The result is true only when a token was obtained.
        /// </summary>
        public bool GetAccessTokenForResource(string tenantId, string appId, string password, EAzureEndpointType resourceEndPoint, out string strAccessToken, out DateTimeOffset expiresOn)
        {
            string caller = "GetAccessTokenForResource";
            strAccessToken = "";
            expiresOn = default;

            // if appid is empty that means we are dealing with Managed identity.
            if (string.IsNullOrEmpty(appId))
            {
                if (!GenerateAzureMSITokenForResource(resourceEndPoint, out strAccessToken, out expiresOn))
                {
                    m_lastErrorString = "Failed to get authorization token from Azure Active Directory MSI. Please ensure Azure MSI is enabled for all proxies";
                    AzureLogger.Error(caller, m_lastErrorString);
                    return false;
                }
                else
                {
                    AzureLogger.DebugLvl(AzureLoggerLevel.LOG_LOW, caller, "Successfully obtained token from MSI.");
                }
            }
            else
            {
                string authorizationEndpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Authorization, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                // Authority format: authorization endpoint, then tenant ID, then
                // "/oauth2/authorize?". As in the scope path, this relies on the endpoint ending
                // in a slash.
                string strAuthenticationEndpoint = string.Format("{0}{1}/oauth2/authorize?", authorizationEndpoint, tenantId);
                AzureLogger.debugLow("Authentication Endpoint URL [{0}]", strAuthenticationEndpoint);
                var authenticationContext = new AuthenticationContext(strAuthenticationEndpoint, new CVVSWrapperLibManaged.TalleVik().getRegistryValue("sCustomAzureAuthorizationEndpointURI", "").Length == 0);
                var appCreds = new ClientCredential(appId, password);
                AuthenticationResult authenticationResult = null;
                // The resource URI is passed as returned, with any trailing slash kept, unlike the
                // scope path, which trims it.
                string strResourceEndPoint = AzureUtils.GetAzureEndpointURI(resourceEndPoint, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                authenticationResult = AcquireToken(authenticationContext, strResourceEndPoint, appCreds);
                // AcquireToken has already written the last error for credential and unexpected
                // failures, so nothing more is recorded here.
                if (authenticationResult == null)
                {
                    return false;
                }
                else
                {
                    strAccessToken = authenticationResult.AccessToken;
                    expiresOn = authenticationResult.ExpiresOn;
                    AzureLogger.debugLow("Access token for resource : [{0}], expiry date-time offset [{1}]", GetTokenLogString(authenticationResult.AccessToken), authenticationResult.ExpiresOn.ToLocalTime().DateTime.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the "value" array of a tenant list response and builds one TenantIdDescription per
        /// element from its "id" and "tenantId" fields. An empty array yields an empty list.
        /// </summary>
        private List<TenantIdDescription> GetTenantListFromJSON(string contentJSON)
        {
            var result = new List<TenantIdDescription>();

            var json = JObject.Parse(contentJSON);
            JArray arr = (JArray)json["value"];
            foreach (var obj in arr)
            {
                var description = (string)obj["id"];
                var tenantId = (string)obj["tenantId"];

                TenantIdDescription tenantDescription = new TenantIdDescription(description, tenantId);
                result.Add(tenantDescription);
            }

            return result;
        }

        private bool GetTenantsList(out List<Tenant> tenants)
        {
            const string Caller = "GetTenantsList";
            tenants = null;
            try
            {
                TenantRESTOps tenantOps = new TenantRESTOps(this);
                // TenantRESTOps is given this connection, so the tenant query uses this object's
                // tokens.
                return tenantOps.GetTenants(out tenants);
            }
            catch (Exception exp)
            {
                // Any exception becomes a false result, with tenants left null and the last error
                // not updated.
                AzureLogger.Error(Caller, "Exception - [{0}]", exp.ToString());
            }

            return false;
        }

        /// <summary>
        /// Calls the instance metadata endpoint up to six times with growing waits and returns the
        /// raw JSON body of the first 200 response. False means the attempts ran out. Errors that
        /// are not retried are logged and rethrown for the caller to handle.
        /// </summary>
        private bool RequestAzureMSIToken(EAzureEndpointType endpointType, out string responseString)
        {
            bool success = false;
            responseString = "";

            try
            {
                /*
                 * NOTE: standard retry mechanism (such as the one in AzureSDKHTTPHelper::InvokeRESTAPI())
                 * does not seem to work for Instance Metadata Service (IMDS).
                 * https://docs.microsoft.com/en-us/azure/virtual-machines/windows/instance-metadata-service#errors-and-debugging
                 *
                 * When the compute resource is first starting up the endpoint at address 
                 * 169.254.169.254 might not be ready to accept connections. Your code should 
                 * expect connection failures and implement appropriate retry logic. Once the 
                 * service is ready, the endpoint will start responding to requests.
                 * 
                 * Retry behaviour is not explicitly documented outside of the following:
                 * https://docs.microsoft.com/en-us/azure/active-directory/managed-identities-azure-resources/how-to-use-vm-token#get-a-token-using-http
                 * 
                 * Retries
                 * The MSI endpoint's back-end is utilizing an Azure Active Directory service, which may require multiple retries, especially under
                 * conditions of heavy load. Your code needs to expect possible transient errors and retry. Also, consider using an exponential
                 * backoff policy for your code's retries, keeping in mind you may have to retry for up to 20 seconds or longer. Exponential backoff
                 * will prevent your code from blocking itself while it waits for the service to respond, as well as prevent the code from bombarding
                 * the service with frequent retries.
                 * 
                 * NOTE also that Azure MSI throttling has been observed down to 10 seconds (although not documented).
                 */
                string endpoint = AzureUtils.GetAzureEndpointURI(endpointType, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
                string requestUri = string.Format(AZURE_MSI_TOKEN_URL, endpoint, AzureUtils.GetInstanceMetadataEndpointURI());

                AzureLogger.debug("MSI auth token endpoint URI [{0}]", requestUri);

                int nRetryAttempt = 0;
                const int nMaxRetryAttempt = 6;
                // Each attempt doubles exp and adds it to the wait, so the sleeps before attempts
                // 2 to 6 are 2, 6, 14, 30 and 62 seconds, which is 114 seconds in total when
                // nothing throttles.
                int nWaitTimeInSecs = 0;
                int exp = 1;

                // Keep the http handler instance available in case of retries on exceptions.
                using (HttpClientHandler httpHandler = new HttpClientHandler())
                {
                    // With the proxy switched off, the request always goes directly to the
                    // link-local endpoint, whatever DefaultWebProxy or SetProxy holds.
                    httpHandler.Proxy = null;
                    httpHandler.UseProxy = false;

                    while (!success && nRetryAttempt < nMaxRetryAttempt)
                    {
                        // The first attempt runs without waiting. Every later attempt first sleeps
                        // for the wait accumulated so far.
                        if (nRetryAttempt > 0)
                        {
                            AzureLogger.debug("On retry attempt [{0}] waiting [{1}] seconds before next attempt", nRetryAttempt, nWaitTimeInSecs);
                            System.Threading.Thread.Sleep(nWaitTimeInSecs * 1000);
                        }

                        nRetryAttempt = nRetryAttempt + 1;

                        /*
                         * Exponential backoff for throttling 429 errors.
                         */
                        exp = exp * 2;
                        // Traced from the start: attempt 1 ends with exp 2 and a wait of 2,
                        // attempt 2 with exp 4 and a wait of 6, and attempt 3 with exp 8 and a
                        // wait of 14.
                        nWaitTimeInSecs = nWaitTimeInSecs + exp;

                        try
                        {
                            // Passing false keeps the shared handler alive when each attempt's
                            // HttpClient is disposed, so one handler serves every retry.
                            using (HttpClient httpClient = new HttpClient(httpHandler, false))
                            {
                                using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, requestUri))
                                {
                                    // The metadata endpoint accepts only requests that carry this
                                    // header set to true.
                                    httpRequest.Headers.Add("Metadata", "true");

                                    using (HttpResponseMessage message = httpClient.SendAsync(httpRequest).Result)
                                    {
                                        // Continue skips to the next attempt, which first sleeps
                                        // for the wait already grown for this attempt.
                                        if (message == null)
                                        {
                                            AzureLogger.debug("Unable to fetch MSI auth token response code.  No response from server. Attempt [{0}]. Will retry in [{1}] seconds", nRetryAttempt, nWaitTimeInSecs);
                                            continue;
                                        }

                                        /*
                                         * In order to get more detail at any future point, dump the RESTAPI error out as-is.
                                         */
                                        if (message.StatusCode != HttpStatusCode.OK)
                                        {
                                            // Every non-200 response, including a 429, has its
                                            // status, headers and single-line body logged before
                                            // it is handled.
                                            string errorMessage = message.Content?.ReadAsStringAsync().Result ?? "";
                                            string headersStr = AzureSDKRESTHelper.HttpHeadersToLogString(message.Headers);

                                            AzureLogger.error("MSI RESTAPI Response Status Code: [{0} - {1}]", (int)message.StatusCode, message.StatusCode);
                                            AzureLogger.error("MSI RESTAPI Response Headers : [{0}]", headersStr);
                                            AzureLogger.error("MSI RESTAPI Response Body :    [{0}]", errorMessage.Replace(Environment.NewLine, ""));
                                        }

                                        // A throttled response resets the backoff and replaces the
                                        // wait. With no Retry-After the next attempt sleeps 30
                                        // seconds, and the following wait becomes 32, then 36, as
                                        // doubling restarts from 2.
                                        if (message.StatusCode == (HttpStatusCode)429)
                                        {
                                            /*
                                             * Reset exponential backoff.
                                             */
                                            exp = 1;

                                            /*
                                             * RealWorld Azure API overloading can cause throttling limit to be hit, even when there are
                                             * plenty of retries and exponential backoff to keep things under control normally.  If 'retry-after'
                                             * exists then use it, otherwise default to a minimum of 30 seconds because Azure MSI has been
                                             * observed to throttle 10 seconds after being called.
                                             */
                                            int nAzureRetryAfter = AzureSDKRESTHelper.GetAzureRetryAfterValueFromResponseHeader(message.Headers);
                                            // A value of zero means no usable retry header was
                                            // found, so the fixed 30-second minimum is used.
                                            if (nAzureRetryAfter != 0)
                                            {
                                                nWaitTimeInSecs = nAzureRetryAfter;
                                                AzureLogger.debug("Unable to fetch MSI auth token response code due to throttle limit.  HTTPStatusCode({0}) -  Setting wait time to 'Retry-After' value of [{1}] seconds", message.StatusCode, nWaitTimeInSecs);
                                            }
                                            else
                                            {
                                                nWaitTimeInSecs = 30;
                                                AzureLogger.debug("Unable to fetch MSI auth token response code due to throttle limit.  HTTPStatusCode({0}) -  No 'Retry-After' setting found.  Defaulting to [{1}] seconds", message.StatusCode, nWaitTimeInSecs);
                                            }


                                            continue;
                                        }

                                        /*
                                         * IMDS errors and debugging https://docs.microsoft.com/en-us/azure/virtual-machines/windows/instance-metadata-service#errors-and-debugging
                                         * code = NotFoundRuntimeObject:
                                         * Cause: This error is returned under several conditions:
                                         *      The request was made to the host or network proxy rather than the IMDS endpoint address 169.254.169.254. Use proxy bypass.
                                         *      The request was made over HTTPS, but must be HTTP to call the IMDS endpoint.
                                         *      The VM's managed identity was deleted and recreated, but the identity change was not seen by the VM.
                                         *           If managed identity was enabled for the VM and then later deleted and recreated with the same name by the time the
                                         *           task reads the state, scenarios can occur where the VM was updated with a system-assigned identity that doesn't exist anymore.
                                         *           Referencing this identity will result in a failure to read from the IMDS endpoint. A VM restart can address this problem.
                                         */
                                        message.EnsureSuccessStatusCode();

                                        // Any other non-200 status has already thrown
                                        // HttpRequestException from EnsureSuccessStatusCode above,
                                        // so only a 200 response gets this far.
                                        success = true;
                                        // The body of the 200 response is returned unparsed; the
                                        // Generate methods read the token and expiry from it.
                                        responseString = message.Content?.ReadAsStringAsync().Result;
                                    }
                                }
                            }
                        }
                        catch (HttpRequestException hre)
                        {
                            /*
                             * The 'retry-after' or 'x-ms-retry-after-ms' response headers cannot be populated because the exception caught in
                             * this path does not have access to an actual response because it has already been thrown by the inner client at this point.
                             *
                             * HttpResponseMessage message is returned by HttpClient::SendAsync() (in the using block) thus, in order to make use of
                             * 'retry-after' and 'x-ms-retry-after-ms' exception code that accesses the HttpResponseMessage object needs to reside in
                             * the using block above as it does with, for example, the 429/StatusTooManyRequests response handling.
                             */
                            if (hre.Message.ToLower().Contains("timeout"))
                            {
                                // Only an HttpRequestException whose message mentions "timeout" is
                                // retried, after the wait this attempt has already grown. Any
                                // other one is rethrown, ends the loop and reaches the outer
                                // catch, which logs and rethrows again.
                                AzureLogger.error("There was a timeout while trying to fetch access token from IMDS endpoint. Retrying after [{0}] seconds...", nWaitTimeInSecs);
                                continue;
                            }

                            AzureLogger.error("HttpRequestException getting MSI Token [{0}]", hre.ToString());
                            throw;
                        }
                    } //retries
                }

                // The attempts ran out without a 200 response, so the method records which
                // endpoint type failed and returns false instead of throwing.
                if (!success)
                {
                    m_lastErrorString = string.Format("Failed to fetch MSI authorization token for resource [{0}] after multiple retry attempts.", endpointType.ToString());
                }
            }
            catch (Exception exp)
            {
                AzureLogger.error("Exception while requesting a Azure MSI Token - {0}", exp.ToString());
                throw;
            }

            return success;
        }

        /// <summary>
        /// Fetches a managed-identity token for any endpoint type and reads access_token and
        /// expires_on from it. The result is false when the request fails, when expires_on is
        /// missing or cannot be parsed, or when any exception escapes, including those rethrown by
        /// RequestAzureMSIToken.
        /// </summary>
        private bool GenerateAzureMSITokenForResource(EAzureEndpointType endpointType, out string strToken, out DateTimeOffset expiresOn)
        {
            strToken = "";
            expiresOn = default;

            try
            {
                string responseJSON;
                if (!RequestAzureMSIToken(endpointType, out responseJSON))
                {
                    m_lastErrorString = string.Format("Failed to fetch MSI authorization token after multiple retry attempts.");
                    return false;
                }

                JObject strResponse = JObject.Parse(responseJSON);
                if (strResponse != null)
                {
                    strToken = (string)strResponse["access_token"];
                    string unix_expiry_data_string = (string)strResponse["expires_on"];

                    if (!String.IsNullOrEmpty(unix_expiry_data_string))
                    {
                        try
                        {
                            // expires_on is a count of Unix seconds. It is multiplied into ticks
                            // and added to the epoch at offset zero, so "3600" gives the epoch
                            // plus one hour.
                            long ticks = long.Parse(unix_expiry_data_string) * TimeSpan.TicksPerSecond;
                            expiresOn = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Add(new TimeSpan(ticks)), TimeSpan.Zero);
                        }
                        catch (Exception e)
                        {
                            AzureLogger.error("Failed to parse token expiry- {0}", e.ToString());
                            return false;
                        }
                    }
                    else
                    {
                        // A missing expiry counts as failure here, whereas
                        // GenerateAzureMSITokenForManagement still returns true in that case.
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
                AzureLogger.Error("GenerateAzureMSITokenForResource", "Exception [{0}]", exp.ToString());
                // The outer and inner exception messages are combined only for the log, while the
                // last error receives just the outer message.
                string exceptionString = string.Format("{0} \n\n{1}", exp.Message, exp.InnerException != null ? exp.InnerException.Message : "Acquire token failed");
                AzureLogger.error("Connection failed - {0}", exceptionString);
                m_lastErrorString = exp.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works the same way as the resource variant but for the management endpoint only. It
        /// returns true even when expires_on is missing or cannot be parsed, leaving the expiry at
        /// now, and its catch block does not write the last error. That is why
        /// GetAccessTokenForManagementScope checks the token text itself.
        /// </summary>
        private bool GenerateAzureMSITokenForManagement(out string msiAccessToken, out DateTimeOffset expiresOnOffset)
        {
            const string Caller = "GenerateAzureMSITokenForManagement";
            msiAccessToken = "";
            expiresOnOffset = DateTimeOffset.Now;
            try
            {
                string responseJSON;
                if (!RequestAzureMSIToken(EAzureEndpointType.Management, out responseJSON))
                {
                    m_lastErrorString = string.Format("Failed to fetch MSI authorization token after multiple retry attempts.");
                    return false;
                }

                JObject strResponse = JObject.Parse(responseJSON);
                if (strResponse != null)
                {
                    msiAccessToken = (string)strResponse["access_token"];
                    string unix_expiry_data_string = (string)strResponse["expires_on"];

                    if (!String.IsNullOrEmpty(unix_expiry_data_string))
                    {
                        try
                        {
                            long ticks = long.Parse(unix_expiry_data_string) * TimeSpan.TicksPerSecond;
                            expiresOnOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Add(new TimeSpan(ticks)), TimeSpan.Zero);
                        }
                        catch (Exception e)
                        {
                            AzureLogger.error("Failed to parse token expiry- {0}", e.ToString());
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                AzureLogger.Error(Caller, "Exception [{0}]", exp.ToString());
                string exceptionString = string.Format("{0} \n\n{1}", exp.Message, exp.InnerException != null ? exp.InnerException.Message : "Acquire token failed");
                AzureLogger.error("Connection failed - {0}", exceptionString);
                return false;
            }
            return true;
        }

        public string GetToken()
        {
            // RefreshAccessToken returns false both when the cached token is still valid and when
            // a fetch fails, so its result is ignored. After a failed fetch the cached token is
            // null or empty.
            lock (m_tokenLock)
            {
                RefreshAccessToken();
                return m_accessToken;
            }
        }

        public String GetGraphAccessToken()
        {
            // Fetches lazily when the cache is empty or expired. Because the fields are passed as
            // out arguments, a failed fetch resets them to a null token and an expiry of now, and
            // the next call tries again. The return value is ignored, so callers may receive null.
            if (String.IsNullOrEmpty(m_graphAccessToken) || m_graphTokenExpiresOn <= DateTimeOffset.Now)
            {
                GetAccessTokenForScope(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.Graph, out m_graphAccessToken, out m_graphTokenExpiresOn);
            }
            return m_graphAccessToken;
        }

        public String GetMicrosoftGraphAccessToken()
        {
            // Follows the same cache rule as the graph token, but with the Microsoft graph
            // endpoint and its own pair of fields.
            if (String.IsNullOrEmpty(m_MicrosoftgraphAccessToken) || m_MicrosoftgraphTokenExpiresOn <= DateTimeOffset.Now)
            {
                GetAccessTokenForScope(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.MicrosoftGraph, out m_MicrosoftgraphAccessToken, out m_MicrosoftgraphTokenExpiresOn);
            }
            return m_MicrosoftgraphAccessToken;
        }

        public String GetStorageAccessToken()
        {
            // Follows the same cache rule for the storage scope; a failed fetch leaves null and is
            // retried on the next call.
            if (String.IsNullOrEmpty(m_storageAccessToken) || m_storageTokenExpiresOn <= DateTimeOffset.Now)
            {
                GetAccessTokenForScope(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.Storage, out m_storageAccessToken, out m_storageTokenExpiresOn);
            }
            return m_storageAccessToken;
        }

        public string GetKeyVaultAccessToken()
        {
            // RefreshKeyVaultAccessToken does nothing while the cached token is unexpired, so this
            // normally returns the cached value without a request.
            RefreshKeyVaultAccessToken();
            return m_keyVaultAccessToken;
        }

        public string GetSubscriptionId()
        {
            return m_subscriptionId;
        }

        public string GetSubscriptionName()
        {
            return m_subscriptionName;
        }

        public string GetLastErrorMessage()
        {
            return m_lastErrorString;
        }

        #endregion IAzureConnection interface implementation

        #region Function Interface

        /// <summary>
        /// Checks only the expiry, not whether the token is empty. The result is true only when a
        /// new token was just fetched; false means either the fetch failed or the cached token is
        /// still valid.
        /// </summary>
        public bool RefreshGraphAccessToken()
        {
            if (m_graphTokenExpiresOn <= DateTimeOffset.Now)
            {
                if (!GetAccessTokenForScope(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.Graph, out m_graphAccessToken, out m_graphTokenExpiresOn))
                {
                    return false;
                }
                AzureLogger.debug("Refreshed access token for [Graph] successfully.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a new key vault token was fetched, and in that case also rebuilds
        /// m_keyVaultClientCredentials from it. A failed fetch resets the expiry to now through the
        /// out argument, so the next call tries again.
        /// </summary>
        public bool RefreshKeyVaultAccessToken()
        {
            string strCaller = "AzureResourceCompute.RefreshKeyVaultAccessToken";
            if (m_keyVaultTokenExpiresOn <= DateTimeOffset.Now)
            {
                AzureLogger.DebugLow(strCaller, "Old key vault access token: [{0}].", GetTokenLogString(m_keyVaultAccessToken));
                if (!GetAccessTokenForScope(m_tenantId, m_appId, m_appPassword, EAzureEndpointType.KeyVault, out m_keyVaultAccessToken, out m_keyVaultTokenExpiresOn))
                {
                    return false;
                }
                AzureLogger.debug("Refreshed access token for [KeyVault] successfully.");
                AzureLogger.debugLow("New key vault access token: [{0}], Expiry [{1}]", GetTokenLogString(m_keyVaultAccessToken), m_keyVaultTokenExpiresOn.ToLocalTime().DateTime.ToString());

                m_keyVaultClientCredentials = new TokenCredentials(m_keyVaultAccessToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches a new management token once the expiry has passed and wraps it in new
        /// TokenCredentials for GetServiceClientCredentials. The result is true only in that case;
        /// a still-valid token, a failed fetch or an empty token all return false.
        /// </summary>
        public bool RefreshAccessToken()
        {
            if (m_tokenExpiresOn <= DateTimeOffset.Now)
            {
                if (!GetAccessTokenForManagementScope(m_tenantId, m_appId, m_appPassword, out m_accessToken, out m_tokenExpiresOn))
                {
                    return false;
                }

                // An empty token after a reported success keeps the previous service credentials
                // and returns false.
                if (!string.IsNullOrEmpty(m_accessToken))
                {
                    AzureLogger.debug("Refreshed access token successfully.");
                    m_serviceClientCredentials = new TokenCredentials(m_accessToken);
                    return true;
                }
            }
            return false;
        }

        public string GetManagementEndPoint()
        {
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.ARM);
        }

        public string GetEndPointRegion()
        {
            return m_cloudEndpointRegion;
        }

        /// <summary>
        /// Shortens a token for logging to its first and last ten characters. For example, a
        /// 30-character token logs characters 0 to 9, then "...", then characters 20 to 29. A null
        /// token or one of five characters or fewer logs as empty.
        /// </summary>
        private string GetTokenLogString(string token)
        {
            int length = (token == null)
                ? 0
                : token.Count();

            // Keep a few leading and trailing chars for rudimentary debugging
            return length <= 5
                ? ""
                : token.Substring(0, 10) + "..." + token.Substring(length - 10, 10);
        }

        /// <summary>
        /// Checks the management token on every call and refreshes it if expired. A null token
        /// becomes an empty bearer value rather than an exception.
        /// </summary>
        public AuthenticationHeaderValue GetAuthenticationHeader()
        {
            string strAccessToken = GetToken() ?? "";
            AzureLogger.DebugLow("GetAuthenticationHeader", "Returning bearer token [{0}]", GetTokenLogString(strAccessToken));
            return new AuthenticationHeaderValue("Bearer", strAccessToken);
        }

        public Task<AuthenticationHeaderValue> GetAuthenticationHeaderAsync(CancellationToken cancellationToken)
        {
            // Runs the blocking token fetch on the thread pool. The cancellation token only
            // prevents the work from starting if it is already cancelled.
            return Task.Run(() => { return GetAuthenticationHeader(); }, cancellationToken);
        }

        private bool m_bHasBeenDisposed = false;

        /// <summary>
        /// Only drops the two credential references, and only when called with disposing set to
        /// true. Later calls just log, because the flag is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            string strCaller = GetType().Name + ".Dispose";

            AzureLogger?.DebugLow(strCaller, "isDisposing = [{0}], isDisposed = [{1}]", disposing.ToString(), m_bHasBeenDisposed.ToString());

            if (!m_bHasBeenDisposed)
            {
                if (disposing)
                {
                    m_serviceClientCredentials = null;
                    m_keyVaultClientCredentials = null;
                }

                m_bHasBeenDisposed = true;
            }
        }

        public void Dispose()
        {
            string strCaller = GetType().Name + ".Dispose";
            AzureLogger?.DebugLow(strCaller, "Entering ...");
            Dispose(true);
        }

        /// <summary>
        /// Lets other components record failure text. It writes the same field that
        /// GetLastErrorMessage and LastErrorString read.
        /// </summary>
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }

        #endregion Function Interface
        #endregion Public Functions
    }
}
