/*
 * Models one virtual machine resource, plus a wrapper for a list response whose machines sit under
 * value. FromJSON parses a response body into the model and keeps the raw text alongside it.
 * ToJSON produces a body that omits nulls and defaults, and ResourceGroup is derived from Id on
 * each read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class VirtualMachine
    {
        /// <summary>
        /// Every property here ignores nulls on output, so only the fields a caller sets appear in
        /// a body built from a fresh object.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty("extendedLocation", NullValueHandling = NullValueHandling.Ignore)]
        public string ExtendedLocation { get; set; }

        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }

        [JsonProperty("resources", NullValueHandling = NullValueHandling.Ignore)]
        public List<VirtualMachineExtension> Resources { get; set; }

        [JsonProperty("plan", NullValueHandling = NullValueHandling.Ignore)]
        public Plan Plan { get; set; }

        [JsonProperty("zones", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Zones { get; set; }

        #region derived variables
        [JsonIgnore]
        public string ResourceGroup
        {
            // Recomputed from Id on every access through AzureUtils, so it follows any change to
            // Id and is never serialized.
            get { return AzureUtils.GetResourceGroupFromResourceId(Id); }
        }

        /// <summary>
        /// Parses the text as a JSON object, which throws for malformed input or a top-level array.
        /// It then maps the object onto the model and stores the exact input text in
        /// VirtualMachineJSON.
        /// </summary>
        public static VirtualMachine FromJSON(string jsonString)
        {
            JObject jsonObj = JObject.Parse(jsonString);
            VirtualMachine virtualMachine = jsonObj?.ToObject<VirtualMachine>();
            if (virtualMachine != null)
            {
                virtualMachine.VirtualMachineJSON = jsonString;
            }
            return virtualMachine;
        }

        /// <summary>
        /// Holds the raw text given to FromJSON; Json.NET ignores it, so ToJSON never includes it
        /// and objects built any other way leave it null.
        /// </summary>
        [JsonIgnore]
        public string VirtualMachineJSON { get; set; }

        #endregion

        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, settings: new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }

    public class VirtualMachines
    {
        [JsonProperty("value")]
        public List<VirtualMachine> VirtualMachineList { get; set; }

        /// <summary>
        /// Parses a body shaped as an object with a value array into VirtualMachineList; a missing
        /// value key leaves the list null.
        /// </summary>
        public static VirtualMachines FromJSON(string jsonString)
        {
            JObject jsonObj = JObject.Parse(jsonString);
            VirtualMachines virtualMachines = jsonObj?.ToObject<VirtualMachines>();
            return virtualMachines;
        }
    }
}
