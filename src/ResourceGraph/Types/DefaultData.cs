/*
 * Plain data shapes for one resource row returned by a resource graph query. Sku holds a name and
 * a tier, and DefaultData holds the fields every resource carries, with Newtonsoft mapping each
 * property from its camel-case JSON name. Resource-specific settings stay unparsed in the
 * Properties JObject so that each resource type can be read on its own terms. The "type" string is
 * turned into an EResourceType through Converters.ResourceTypeConverter. Null properties are left
 * out when serializing, and null JSON values are not assigned when reading.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.ResourceGraph.Types
{
    /// <summary>
    /// Defines the fields under sku element in the default JSON response from Resource graph query for a resource
    /// </summary>
    public class Sku
    {
        /// <summary>
        /// Name of default Sku for a resource
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Tier of default Sku for a resource
        /// </summary>
        [JsonProperty("tier", NullValueHandling = NullValueHandling.Ignore)]
        public string Tier { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">sku name</param>
        /// <param name="tier">sku based </param>
        public Sku(string name, string tier)
        {
            // Sku has no parameterless constructor, so Newtonsoft builds it through this
            // constructor, matching the "name" and "tier" JSON properties to the parameters by
            // name.
            Name = name;
            Tier = tier;
        }
    }

    /// <summary>
    /// Encasulates the basic resource info normally returned by Azure for all resources.
    /// Resource graph queries can return only this information say for resources that aren't supported by graph query.
    /// Graph query would return this data for unsupported resources as well.
    /// </summary>
    public class DefaultData
    {
        /// <summary>
        /// Azure identifier for the resource
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Returns user defined name for the resource
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        
        /// <summary>
        /// Azure location in which the resource is deployed
        /// </summary>
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        /// <summary>
        /// Azure resource group in which the resource is present
        /// </summary>
        [JsonProperty("resourceGroup", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceGroup { get; set; }
        
        /// <summary>
        /// If a resource is managed by say an SDDC, then this property can specify the resource ID of the managing SDDC instance
        /// </summary>
        [JsonProperty("managedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string ManagedBy { get; set; }

        /// <summary>
        /// Default SKU that Azure provides for the resource. Some higher level aggregated resources like HCX and SDDC don't have this data set.
        /// </summary>
        [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
        public Sku Sku { get; set; }

        /// <summary>
        /// Resource specific sub-properties
        /// 
        /// </summary>
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Properties { get; set; }

        /// <summary>
        /// Resource type
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(Converters.ResourceTypeConverter))]
        public EResourceType Type { get; set; }

        /// <summary>
        /// List of availability zones that the resource is present in. For ex. VNGs are tied to a VNet's zone id.
        /// </summary>
        [JsonProperty("zones", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Zones { get; set; }

        /// <summary>
        /// List of tags set at resource level. Note that these tags don't include BMC name, resource name, or management domain id tags that
        /// SDDC manager adds for deployment purposes.
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Newtonsoft picks this public parameterless constructor when deserializing, then sets
        /// each property whose JSON field is present and not null. Missing fields keep their
        /// defaults: Type stays the default value of EResourceType, and Sku, Zones, Tags and
        /// Properties stay null.
        /// </summary>
        public DefaultData()
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="location"></param>
        /// <param name="resourceGroup"></param>
        /// <param name="managedBy"></param>
        /// <param name="sku"></param>
        /// <param name="properties"></param>
        /// <param name="type"></param>
        /// <param name="zones"></param>
        public DefaultData(string id, string name, string location, string resourceGroup, string managedBy, Sku sku,
                           JObject properties, EResourceType type, List<string> zones, Dictionary<string,string> tags)
        {
            // Every argument is stored as given, with no null checks and no copying. The zones
            // list, the tags dictionary and the properties JObject therefore remain shared with
            // the caller, and changes made through either reference are seen by both.
            this.Id = id;
            this.Name = name;
            this.Location = location;
            this.ResourceGroup = resourceGroup;
            this.ManagedBy = managedBy;
            this.Sku = sku;
            this.Type = type;
            this.Zones = zones;
            this.Properties = properties;
            this.Tags = tags;
        }

    }
}
