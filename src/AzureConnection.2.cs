/*
 * Holds a certificate-based connection to the classic management service and verifies it before
 * reporting success. Connect finds the certificate by thumbprint and builds the credentials. It
 * then reads the cloud region from the registry so that GetEndPoint can choose the management
 * address, and applies process-wide connection and proxy settings. Finally it lists locations as a
 * probe, retrying once with TLS 1.2 if the first attempt fails. The getters return what the last
 * Connect stored, and SetProxy must be called before Connect for the proxy to take effect.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management;
using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    internal class AzureConnection
    {
        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Set by Connect as soon as a certificate is found, even if the later probe fails; null
        /// until then.
        /// </summary>
        private SubscriptionCloudCredentials m_credentials = null;
        private string m_proxyServer = null;
        private string m_proxyUsername = null;
        private string m_proxyPassword = null;
        private string m_subscriptionId = null;
        /// <summary>
        /// Written only on failure paths and never cleared, so after a successful Connect it may
        /// still hold an earlier error.
        /// </summary>
        private string m_lastErrorString = "";
        private X509Certificate2 m_certificate = null;
        /// <summary>
        /// Empty means no region setting, which GetAzureEndpointURI treats as the public cloud.
        /// </summary>
        private string m_cloudEndpointRegion = "";

        public SubscriptionCloudCredentials GetCredentials()
        {
            return m_credentials;
        }

        /// <summary>
        /// Accepts a server certificate only when the handshake reported no policy errors; Connect
        /// registers it only when a proxy is configured.
        /// </summary>
        static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Only stores the values; they are applied in the next Connect call.
        /// </summary>
        public void SetProxy(string proxyServer, string username, string password)
        {
            m_proxyServer = proxyServer;
            m_proxyUsername = username;
            m_proxyPassword = password;
        }

        /// <summary>
        /// Returns true only when a locations list came back; on false the reason is available from
        /// getLastErrorMessage.
        /// </summary>
        public bool Connect(string subscriptionId, string certThumbprint)
        {
            try
            {
                X509Certificate2 certificate = GetCertificate(certThumbprint);
                if (certificate == null)
                {
                    m_lastErrorString = $"Failed to connect to Azure. Certificate with thumbprint [{certThumbprint}] is either missing or not installed into local computer store in proxy machine.";
                    AzureLogger.error("Connection Failed. Reason [{0}]", m_lastErrorString);
                    return false;
                }

                // Stored before the connection is verified, so the getters reflect this
                // subscription and certificate even when Connect later returns false.
                m_subscriptionId = subscriptionId;
                m_certificate = certificate;
                m_credentials = new CertificateCloudCredentials(subscriptionId, certificate);

                TalleVik zalrevex = new TalleVik();
                // Must be read before GetEndPoint, which picks the management address from this
                // region.
                m_cloudEndpointRegion = zalrevex.getRegistryValue("AzureRegion", "");
                if (!string.IsNullOrEmpty(m_cloudEndpointRegion))
                {
                    AzureLogger.debug("Additonal setting [AzureRegion] detected with value [{0}]", m_cloudEndpointRegion);
                }

                ManagementClient mgmtClient = null;
                string strCloudEndpointUri = GetEndPoint();

                if (string.IsNullOrEmpty(strCloudEndpointUri))
                {
                    mgmtClient = new ManagementClient(m_credentials);
                }
                else
                {
                    mgmtClient = new ManagementClient(m_credentials, new Uri(strCloudEndpointUri));
                }
                // increase the limit of service point connections
                int nDefaultConnectionLimit = 20;
                zalrevex.getRegistryValue("nDefaultConnectionLimit", ref nDefaultConnectionLimit, int.MinValue, int.MaxValue);
                // Only zero is replaced by the default. This setting and the proxy settings below
                // apply to the whole process, not just this client.
                if (nDefaultConnectionLimit == 0)
                {
                    nDefaultConnectionLimit = 20;
                }
                ServicePointManager.DefaultConnectionLimit = nDefaultConnectionLimit;

                // setup proxy if appropriate
                if (!string.IsNullOrEmpty(m_proxyServer))
                {
                    string proxyServer = m_proxyServer;

                    string serverAddress = string.Format("http://{0}", proxyServer);
                    AzureLogger.debug("Connecting to Azure using proxy, server [{0}], user name [{1}]", serverAddress, m_proxyUsername);
                    WebProxy proxyObject = new WebProxy(serverAddress, true);
                    // Credentials are attached only when both user name and password are
                    // non-empty; otherwise the proxy is used without them.
                    if (!string.IsNullOrEmpty(m_proxyUsername) && !string.IsNullOrEmpty(m_proxyPassword))
                    {
                        proxyObject.Credentials = new NetworkCredential(m_proxyUsername, m_proxyPassword);
                    }
                    WebRequest.DefaultWebProxy = proxyObject;
                    ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                    ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                }

                // now try to list the regions
                Microsoft.WindowsAzure.Management.Models.LocationsListResponse locationRespone = null;
                // The first probe's exception is logged and swallowed so the TLS 1.2 retry below
                // can run.
                try
                {
                    locationRespone = mgmtClient.Locations.List();
                }
                catch (Exception exList)
                {
                    AzureLogger.error("Failed to connect to Azure using default security protocol - {0}", exList.ToString());
                }
                if (locationRespone == null)
                {
                    AzureLogger.debug("Attempting to connect via TLS channel");
                    // Replaces the process-wide protocol setting with TLS 1.2 alone, affecting
                    // every later request in the process; if this second List call throws, the
                    // outer catch records the exception message.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    locationRespone = mgmtClient.Locations.List();
                    if (locationRespone == null)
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
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        public bool CheckConnection()
        {
            return true;
        }

        private X509Certificate2 GetCertificate(String thumbprint)
        {
            try
            {
                // The current user's store is searched first, so a match there wins over one in
                // the local machine store.
                X509Certificate2 cert = GetCertificate(thumbprint, StoreLocation.CurrentUser);
                if (cert == null)
                {
                    cert = GetCertificate(thumbprint, StoreLocation.LocalMachine);
                }

                return cert;
            }
            catch
            {
                return null;
            }
        }

        private X509Certificate2 GetCertificate(String thumbprint, StoreLocation storeLocation)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // Passing false for validOnly returns matches regardless of expiry or chain
                    // validity. When nothing matches, the collection is empty, indexing it throws,
                    // and the outer catch turns that into null; the finally block still closes the
                    // store.
                    X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                    if (certCollection == null)
                    {
                        return null;
                    }

                    return certCollection[0];
                }
                finally
                {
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

        public AzureConnection()
        {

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
            // The classic model is passed, so for the public cloud this yields the classic
            // management address rather than the resource manager one.
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_cloudEndpointRegion, EAzureDeploymentModel.Classic);
        }

        public string GetEndPointRegion()
        {
            return m_cloudEndpointRegion;
        }
    }
}
