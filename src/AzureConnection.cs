/*
 * Connects to a cloud subscription's classic management service with a client certificate, then
 * proves the link works by listing the subscription's locations. Connect drives the whole
 * sequence. It looks up the certificate in the current-user store and then the local-machine
 * store, and builds credentials. It reads an optional region and a connection limit from the
 * registry, picks the endpoint, and applies any proxy given earlier through SetProxy. The list
 * call is tried first with the default protocol and then again with TLS 1.2. Failure text is kept
 * for getLastErrorMessage, and the getters expose the subscription, certificate and credentials
 * that Connect stored.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Models;
using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    class AzureConnection
    {
        #region Private Fields

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;

        /// <summary>
        /// Stays null until Connect finds a certificate; it is assigned before the connection is
        /// verified, so it stays set even when Connect then returns false.
        /// </summary>
        private Microsoft.Azure.SubscriptionCloudCredentials m_credentials;
        private string m_lastErrorString = "";
        /// <summary>
        /// The proxy fields are read only inside Connect, so SetProxy has to be called before
        /// Connect to have any effect.
        /// </summary>
        private string m_proxyServer;
        private string m_proxyUsername;
        private string m_proxyPassword;
        /// <summary>
        /// Filled from the registry on every Connect; GetEndPoint builds the management URI from
        /// it.
        /// </summary>
        private string m_cloudEndpointRegion = "";
        private string m_subscriptionId;
        private X509Certificate2 m_certificate;


        #endregion

        #region Public Methods

        /**
         * Returns the credentials used for the connection to Azure.
         **/
        public Microsoft.Azure.SubscriptionCloudCredentials GetCredentials()
        {
            return m_credentials;
        }

        /**
         * This is a callback made to Validate Remote Certificate.
         **/
        static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            // Accepts the server certificate only when the platform reported no policy errors.
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /**
         * This function is used to connect using proxy server.
         **/
        public void SetProxy(string proxyServer, string username, string password)
        {
            m_proxyServer = proxyServer;
            m_proxyUsername = username;
            m_proxyPassword = password;
        }

        /**
         * This function connects to the subscription using the certificate
         * with the given thumbprint and verifies the connection by listing locations.
         **/
        public bool Connect(string subscriptionId, string certThumbprint)
        {
            try
            {
                // Search order is current user first, then local machine; the first match wins.
                X509Certificate2 cert = GetCertificate(certThumbprint);
                if (cert == null)
                {
                    m_lastErrorString = string.Format("Failed to connect to Azure. Certificate with thumbprint [{0}] is either missing or not installed into local computer store in proxy machine.", certThumbprint);
                    AzureLogger.error("Connection Failed. Reason [{0}]", m_lastErrorString);
                    return false;
                }

                m_subscriptionId = subscriptionId;
                m_certificate = cert;
                // These three fields are set before the location check, so the getters return them
                // even when verification later fails.
                m_credentials = new Microsoft.Azure.CertificateCloudCredentials(subscriptionId, cert);

                TalleVik wrapper = new TalleVik();
                // The region must be read before GetEndPoint runs, because the endpoint is derived
                // from it.
                m_cloudEndpointRegion = wrapper.getRegistryValue("AzureRegion", "");
                if (!string.IsNullOrEmpty(m_cloudEndpointRegion))
                {
                    AzureLogger.debug("Additonal setting [AzureRegion] detected with value [{0}]", m_cloudEndpointRegion);
                }

                ManagementClient client = null;
                string endpoint = GetEndPoint();
                // An empty endpoint means the client falls back to its own default address.
                if (string.IsNullOrEmpty(endpoint))
                {
                    client = new ManagementClient(m_credentials);
                }
                else
                {
                    client = new ManagementClient(m_credentials, new Uri(endpoint));
                }

                int connectionLimit = 20;
                // Any int is accepted. A stored 0 is replaced by 20 below, so a value of 0 gives a
                // limit of 20 and a value of 50 gives 50.
                wrapper.getRegistryValue("nDefaultConnectionLimit", ref connectionLimit, int.MinValue, int.MaxValue);
                if (connectionLimit == 0)
                {
                    connectionLimit = 20;
                }
                // This and the proxy settings below are process-wide, so they affect every web
                // request in the process, not just this client.
                ServicePointManager.DefaultConnectionLimit = connectionLimit;

                LocationsListResponse locations;
                if (!string.IsNullOrEmpty(m_proxyServer))
                {
                    string proxyAddress = string.Format("http://{0}", m_proxyServer);
                    AzureLogger.debug("Connecting to Azure using proxy, server [{0}], user name [{1}]", proxyAddress, m_proxyUsername);
                    WebProxy proxy = new WebProxy(proxyAddress, true);
                    // Proxy credentials are attached only when both the user name and the password
                    // are non-empty; otherwise the proxy is used anonymously.
                    if (!string.IsNullOrEmpty(m_proxyUsername) && !string.IsNullOrEmpty(m_proxyPassword))
                    {
                        proxy.Credentials = new NetworkCredential(m_proxyUsername, m_proxyPassword);
                    }
                    WebRequest.DefaultWebProxy = proxy;
                    ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                }

                locations = null;
                // The first attempt's exception is only logged, so control always reaches the TLS
                // retry instead of failing outright.
                try
                {
                    locations = client.Locations.List();
                }
                catch (Exception ex)
                {
                    AzureLogger.error("Failed to connect to Azure using default security protocol - {0}", ex.ToString());
                }

                if (locations == null)
                {
                    AzureLogger.debug("Attempting to connect via TLS channel");
                    // Forces TLS 1.2 for the whole process before retrying. An exception from this
                    // second call is handled by the outer catch, which records its message.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    locations = client.Locations.List();
                    if (locations == null)
                    {
                        m_lastErrorString = "Failed to connect to Azure. Please verify credentials are correct and certificate is uploaded to Azure.";
                        AzureLogger.error("Failed to get locations to verify connection");
                        return false;
                    }
                }

                AzureLogger.debug("Connected to subscription [{0}]", subscriptionId);
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("Failed to connect to Azure subscription. Please make sure certificate is uploaded to Azure. - {0}", ex.ToString());
                // The raw exception message replaces any earlier error text, so
                // getLastErrorMessage reports the latest failure.
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        public bool CheckConnection()
        {
            return true;
        }

        /**
         * This function locates the certificate in the certificate store.
         **/
        X509Certificate2 GetCertificate(string thumbprint)
        {
            try
            {
                X509Certificate2 cert = GetCertificate(thumbprint, StoreLocation.CurrentUser);
                if (cert == null)
                {
                    // Checked only when the current-user store has no match.
                    cert = GetCertificate(thumbprint, StoreLocation.LocalMachine);
                }

                return cert;
            }
            catch
            {
                return null;
            }
        }

        X509Certificate2 GetCertificate(string thumbprint, StoreLocation storeLocation)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // The final argument is false, so expired or otherwise invalid certificates
                    // are still returned.
                    X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                    if (collection == null)
                        return null;
                    else
                        return collection[0];
                }
                finally
                {
                    // Closing in finally releases the store even when reading the match throws;
                    // the outer catch then turns that error into null.
                    store.Close();
                }
            }
            catch
            {
                return null;
            }
        }

        public string getLastErrorMessage()
        {
            return m_lastErrorString;
        }

        public string GetSubscriptionId()
        {
            return m_subscriptionId;
        }

        public X509Certificate2 GetCertificate()
        {
            return m_certificate;
        }

        public string GetEndPoint()
        {
            // Always asks for the classic-model management URI, scoped to the region read during
            // Connect.
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.Classic);
        }

        public string GetEndPointRegion()
        {
            return m_cloudEndpointRegion;
        }
        #endregion
    }
}
