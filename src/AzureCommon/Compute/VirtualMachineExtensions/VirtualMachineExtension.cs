/// <summary>
/// Class <c>VirtualMachineExtension</c>
/// This is a wrapper class for an VirtualMachineExtension API Object
/// The API definition is here:
/// https://docs.microsoft.com/en-us/rest/api/compute/virtualmachineextensions/createorupdate#request-body
/// Top-level schema objects are defined in underlying C# objects.
/// </summary>

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions
{
    /// <summary>
    /// Settings object for a disk encryption extension. Its JSON names are PascalCase, unlike the
    /// camelCase names of the other classes here, and a null member is left out of the output
    /// entirely.
    /// </summary>
    public class ADEExtensionSettings
    {
        [JsonProperty("EncryptionOperation", NullValueHandling = NullValueHandling.Ignore)]
        public string EncryptionOperation { get; set; }

        [JsonProperty("KeyVaultURL", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyVaultURL { get; set; }

        [JsonProperty("KeyVaultResourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyVaultResourceId { get; set; }

        [JsonProperty("KeyEncryptionAlgorithm", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyEncryptionAlgorithm { get; set; }

        [JsonProperty("VolumeType", NullValueHandling = NullValueHandling.Ignore)]
        public string VolumeType { get; set; }

        [JsonProperty("KeyEncryptionKeyURL", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyEncryptionKeyURL { get; set; }

        [JsonProperty("KekVaultResourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string KekVaultResourceId { get; set; }

        /// <summary>
        /// Parsing goes through AzureUtils.JsonToObject rather than JObject.Parse, unlike the other
        /// FromJSON methods in this file.
        /// </summary>
        public static ADEExtensionSettings FromJSON(string jsonString)
        {
            return AzureUtils.JsonToObject<ADEExtensionSettings>(jsonString);
        }

        public string ToJSON()
        {
            // DefaultValueHandling.Ignore drops members equal to their type's default; every
            // member here is a string, so only the null ones are removed. ToString returns the
            // same text, so logging an instance prints its JSON.
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }

    /// <summary>
    /// Body of an extension's "properties" object. Settings, ProtectedSettings and
    /// ProtectedSettingsFromKeyVault are typed object, so after deserialization they hold
    /// Newtonsoft JToken values (a JObject for a JSON object) rather than a specific class. An
    /// ADEExtensionSettings can be read from one by passing its JSON text to
    /// ADEExtensionSettings.FromJSON.
    /// </summary>
    public class Properties
    {
        /// <summary>
        /// A bool is never null, so NullValueHandling has no effect here. ToJSON omits false
        /// through DefaultValueHandling.Ignore, while GetCreateBody, built with default settings,
        /// always writes the value.
        /// </summary>
        [JsonProperty("autoUpgradeMinorVersion", NullValueHandling = NullValueHandling.Ignore)]
        public bool AutoUpgradeMinorVersion { get; set; }

        [JsonProperty("forceUpdateTag", NullValueHandling = NullValueHandling.Ignore)]
        public string ForceUpdateTag { get; set; }

        [JsonProperty("provisioningState", NullValueHandling = NullValueHandling.Ignore)]
        public string ProvisioningState { get; set; }

        [JsonProperty("publisher", NullValueHandling = NullValueHandling.Ignore)]
        public string Publisher { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("typeHandlerVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string TypeHandlerVersion { get; set; }

        [JsonProperty("settings", NullValueHandling = NullValueHandling.Ignore)]
        public object Settings { get; set; }

        [JsonProperty("protectedSettings", NullValueHandling = NullValueHandling.Ignore)]
        public object ProtectedSettings { get; set; }

        [JsonProperty("protectedSettingsFromKeyVault", NullValueHandling = NullValueHandling.Ignore)]
        public object ProtectedSettingsFromKeyVault { get; set; }
    }

    /// <summary>
    /// Whole extension resource. Type maps to the top-level "type" key, which is separate from
    /// Properties.Type under "properties". ResourceGroup is computed from Id on each read and never
    /// serialized.
    /// </summary>
    public class VirtualMachineExtension
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }

        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public object Tags { get; set; }

        // These are derived
        [JsonIgnore]
        public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(Id); } }

        /// <summary>
        /// JObject.Parse throws on null or on text that is not a JSON object. The REST methods that
        /// call this catch the exception and return false.
        /// </summary>
        public static VirtualMachineExtension FromJSON(string jsonString)
        {
            return JObject.Parse(jsonString)?.ToObject<VirtualMachineExtension>();
        }

        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

        // These methods return JSON that can be consumed as a body by the VirtualMachineExtensions REST API
        public string GetCreateBody()
        {
            try
            {
                // JObject.FromObject uses default serializer settings, so the JsonProperty names
                // and the null skipping apply but default-value skipping does not.
                JObject vm_json = JObject.FromObject(this);
                // Name, id and type are removed, so the body carries location, tags and
                // properties. JObject.Remove on an absent key just returns false.
                vm_json.Remove("name");
                vm_json.Remove("id");
                // The cast on the next line removes provisioningState from the properties. If
                // Properties is null there is no "properties" key, so the cast yields null, the
                // call throws, and the catch returns null.
                vm_json.Remove("type");
                ((JObject)vm_json["properties"]).Remove("provisioningState");

                return JsonConvert.SerializeObject(vm_json);
            }
            catch (Exception e)
            {
                // This model class has no logger of its own, so it uses the shared singleton;
                // callers must treat a null result as failure.
                AzureLoggerSingleton.Instance.Error("GetCreateBody", "Exception - [{0}]", e.ToString());
                return null;
            }
        }
    }

    /// <summary>
    /// Wrapper for a list response: the "value" array maps to VirtualMachineExtensionList.
    /// </summary>
    internal class VirtualMachineExtensions
    {
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public List<VirtualMachineExtension> VirtualMachineExtensionList { get; set; }

        public static VirtualMachineExtensions FromJSON(string jsonString)
        {
            // Null or empty text yields null instead of an exception.
            if (String.IsNullOrEmpty(jsonString))
            {
                return null;
            }

            return JObject.Parse(jsonString)?.ToObject<VirtualMachineExtensions>();
        }
    }
}
