/*
 * Models an application gateway IP configuration as a SubResource: the Id comes from the base
 * class, while the name, etag, type and nested properties are declared here. Newtonsoft fills the
 * private-set Etag and Type when reading JSON, because they are marked with JsonProperty.
 */
using Newtonsoft.Json;
using System;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// IP configuration of an application gateway. Currently 1 public and
    /// private IP configuration is allowed.
    /// </summary>
    public class ApplicationGatewayIPConfiguration : SubResource
    {

        /// <summary>
        /// Initializes a new instance of the ApplicationGatewayIPConfiguration
        /// class.
        /// </summary>
        public ApplicationGatewayIPConfiguration() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationGatewayIPConfiguration
        /// class.
        /// </summary>
        /// <param name="id">Resource Identifier.</param>
        /// <param name="properties">Properties of the application gateway IP
        /// configuration.</param>
        /// <param name="name">Name of the IP configuration that is unique
        /// within an Application Gateway.</param>
        /// <param name="etag">A unique read-only string that changes whenever
        /// the resource is updated.</param>
        public ApplicationGatewayIPConfiguration(string id = default, ApplicationGatewayIPConfigurationPropertiesFormat properties = default, string name = default, string etag = default, string type = default)
            : base(id)
        {
            // Besides deserialization, this constructor is the only way for code outside the class
            // to set Etag and Type. Properties is stored by reference, not copied.
            Properties = properties;
            Name = name;
            Etag = etag;
            Type = type;
        }

        /// <summary>
        /// Gets or sets properties of the application gateway IP configuration.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public ApplicationGatewayIPConfigurationPropertiesFormat Properties { get; set; }

        /// <summary>
        /// Gets or sets name of the IP configuration that is unique within an
        /// Application Gateway.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets a unique read-only string that changes whenever the resource is
        /// updated.
        /// </summary>
        [JsonProperty(PropertyName = "etag")]
        public string Etag { get; private set; }

        /// <summary>
        /// Gets type of the resource.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; private set; }
    }
}
