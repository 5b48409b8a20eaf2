/*
 * Models a load balancer backend address pool as a SubResource: the Id comes from the base class,
 * and the name, etag, type and nested properties are declared here. Newtonsoft sets the
 * private-set Etag and Type when reading JSON, because they carry JsonProperty.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Pool of backend IP addresses.
    /// </summary>
    public class BackendAddressPool : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the BackendAddressPool class.
        /// </summary>
        public BackendAddressPool() { }

        /// <summary>
        /// Initializes a new instance of the BackendAddressPool class.
        /// </summary>
        /// <param name="id">Resource ID.</param>
        /// <param name="name">The name of the resource that is unique within a
        /// load balancer. This name can be used to access the
        /// resource.</param>
        public BackendAddressPool(string id = default, BackendAddressPoolPropertiesFormat properties = default, string name = default, string etag = default, string type = default)
            : base(id)
        {
            // Apart from deserialization, this constructor is the only way for code outside the
            // class to give Etag and Type values. Properties is stored by reference.
            Properties = properties;
            Name = name;
            Etag = etag;
            Type = type;
        }

        /// <summary>
        /// Gets or sets properties of the backend address pool.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public BackendAddressPoolPropertiesFormat Properties { get; set; }

        /// <summary>
        /// Gets or sets the name of the resource that is unique within a load
        /// balancer. This name can be used to access the resource.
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
