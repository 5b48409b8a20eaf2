/*
 * Models a virtual machine image resource read from the management REST interface. FromJSON parses
 * a JSON object into it and throws on malformed text. ToJSON and ToString give the same output
 * with defaults ignored, so nested false flags and zero luns are omitted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class VirtualMachineImage
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("extendedLocation")]
        public ExtendedLocation ExtendedLocation { get; set; }

        /// <summary>
        /// Typed as object, so tags of any JSON shape are kept as parsed, and null tags are left
        /// out of the output.
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public object Tags { get; set; }

        [JsonProperty("properties")]
        public Properties Properties { get; set; }


        public static VirtualMachineImage FromJSON(string jsonString)
        {
            JObject jsonObj = JObject.Parse(jsonString);
            VirtualMachineImage vmImage = jsonObj?.ToObject<VirtualMachineImage>();
            return vmImage;
        }

        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, settings: new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, settings: new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }
}
