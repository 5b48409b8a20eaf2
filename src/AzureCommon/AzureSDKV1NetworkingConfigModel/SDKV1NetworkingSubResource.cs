/*
 * A reference to another resource in the legacy (V1) networking configuration: only its id.
 * JSON keys are PascalCase, like the rest of this model.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.AzureSDKV1NetworkingConfigModel
{
    public class SDKV1NetworkingSubResource
    {
        [JsonProperty("Id")]
        public string Id { get; set; }
    }
}
