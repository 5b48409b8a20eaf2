/*
 * Holds one backend target of an application gateway: a fully qualified domain name, an IP
 * address, or both. Newtonsoft maps them to "fqdn" and "ipAddress".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Backend address of an application gateway.
    /// </summary>
    public class ApplicationGatewayBackendAddress
    {

        /// <summary>
        /// Initializes a new instance of the ApplicationGatewayBackendAddress
        /// class.
        /// </summary>
        public ApplicationGatewayBackendAddress() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationGatewayBackendAddress
        /// class.
        /// </summary>
        /// <param name="fqdn">Fully qualified domain name (FQDN).</param>
        /// <param name="ipAddress">IP address.</param>
        public ApplicationGatewayBackendAddress(string fqdn = default, string ipAddress = default)
        {
            // Both values default to null. Nothing here checks that either is set, that only one
            // is set, or that the strings are well formed.
            Fqdn = fqdn;
            IpAddress = ipAddress;
        }

        /// <summary>
        /// Gets or sets fully qualified domain name (FQDN).
        /// </summary>
        [JsonProperty(PropertyName = "fqdn")]
        public string Fqdn { get; set; }

        /// <summary>
        /// Gets or sets IP address.
        /// </summary>
        [JsonProperty(PropertyName = "ipAddress")]
        public string IpAddress { get; set; }

    }
}
