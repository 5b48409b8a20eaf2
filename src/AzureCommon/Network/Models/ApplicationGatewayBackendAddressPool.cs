/*
 * Models an application gateway backend address pool as a SubResource: the Id comes from the base
 * class, and the other top-level JSON fields are declared here. The addresses themselves sit in
 * the nested Properties object. Newtonsoft fills Etag and Type on deserialization through their
 * private setters, because those properties carry JsonProperty.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Backend Address Pool of an application gateway.
    /// </summary>
    public class ApplicationGatewayBackendAddressPool : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayBackendAddressPool class.
        /// </summary>
        public ApplicationGatewayBackendAddressPool() { }

        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayBackendAddressPool class.
        /// </summary>
        /// <param name="id">Resource ID.</param>
        /// <param name="properties">Resource that is unique to a subscription.
        /// This resource is available to all Application Gateways in a
        /// subscription.</param>
        /// <param name="name">Resource that is unique to a subscription. This
        /// resource is unique for each Application Gateway within a
        /// subscription.</param>
        public ApplicationGatewayBackendAddressPool(string id = default, ApplicationGatewayBackendAddressPoolPropertiesFormat properties = default, string name = default, string etag = default, string type = default)
            : base(id)
        {
            // Etag and Type have private setters. Outside this class, only this constructor or
            // deserialization can give them values. Properties is stored by reference.
            Properties = properties;
            Name = name;
            Etag = etag;
            Type = type;
        }

        /// <summary>
        /// Gets or sets resource that is unique to a subscription. This resource
        /// is available to all Application Gateways in a subscription.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public ApplicationGatewayBackendAddressPoolPropertiesFormat Properties { get; set; }

        /// <summary>
        /// Gets or sets resource that is unique to a subscription. This resource
        /// is unique for each Application Gateway within a subscription.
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
