/*
 * Models an application security group. The base Resource supplies the id, name, type, location
 * and tags, and this class adds the properties object and the etag. FromJSON turns a response body
 * into this model and ToJSON turns the model into a request body. The derived ResourceGroup is
 * marked JsonIgnore, so it never appears in the JSON.
 */
using AzureSDKWrapper;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// An application security group in a resource group.
    /// </summary>
    public class ApplicationSecurityGroup : Resource
    {
        /// <summary>
        /// Initializes a new instance of the ApplicationSecurityGroup class.
        /// </summary>
        public ApplicationSecurityGroup() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationSecurityGroup class.
        /// </summary>
        /// <param name="id">Resource ID.</param>
        /// <param name="name">Resource name.</param>
        /// <param name="type">Resource type.</param>
        /// <param name="location">Resource location.</param>
        /// <param name="tags">Resource tags.</param>
        public ApplicationSecurityGroup(string id = default, string name = default, string type = default, string location = default, IDictionary<string, string> tags = default, ApplicationSecurityGroupPropertiesFormat properties = default, string etag = default)
            : base(id, name, type, location, tags)
        {
            // The first five arguments go to the Resource base constructor. Properties is stored
            // by reference, and Etag can be set outside the class only here or by deserialization.
            Properties = properties;
            Etag = etag;
        }

        /// <summary>
        /// Gets or sets properties for the application security group.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public ApplicationSecurityGroupPropertiesFormat Properties { get; set; }

        /// <summary>
        /// Gets a unique read-only string that changes whenever the resource is
        /// updated.
        /// </summary>
        [JsonProperty(PropertyName = "etag")]
        public string Etag { get; private set; }

        /// <summary>
        /// Helper Properties
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(Id); } }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object, including an empty string. Such
        /// errors reach the caller's catch, which returns false.
        /// </summary>
        public static ApplicationSecurityGroup FromJSON(string jsonString)
        {
            return JObject.Parse(jsonString)?.ToObject<ApplicationSecurityGroup>() ?? null;
        }

        /// <summary>
        /// Null and default-valued members are left out, so unset fields never appear in a request
        /// body. For example, a model with only Location and Tags set serializes to just those two
        /// keys. Etag and the nested properties are still written when they hold values.
        /// </summary>
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(
                this,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                }
            );
        }



    }
}
