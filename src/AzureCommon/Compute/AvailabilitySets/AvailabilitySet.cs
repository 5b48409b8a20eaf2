/*
 * Newtonsoft.Json models of an availability set and of its list reply, with each property mapped
 * to its JSON field. FromJSON reads a reply; GetCreateBody makes a deep copy without id and name,
 * and ToJSON writes that copy, leaving out properties that hold their default values.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets
{
    public class Status
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("displayStatus")]
        public string DisplayStatus { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Not nullable, so a missing time reads as DateTime.MinValue, and ToJSON then drops it as
        /// a default value.
        /// </summary>
        [JsonProperty("time")]
        public DateTime Time { get; set; }
    }

    public class Properties
    {
        /// <summary>
        /// NullValueHandling.Ignore drops unset values on writing, so a request body contains only
        /// the fields that were given.
        /// </summary>
        [JsonProperty("platformFaultDomainCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? PlatformFaultDomainCount { get; set; }

        [JsonProperty("platformUpdateDomainCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? PlatformUpdateDomainCount { get; set; }

        [JsonProperty("virtualMachines", NullValueHandling = NullValueHandling.Ignore)]
        public List<SubResource> VirtualMachines { get; set; }

        [JsonProperty("proximityPlacementGroup", NullValueHandling = NullValueHandling.Ignore)]
        public SubResource ProximityPlacementGroup { get; set; }

        [JsonProperty("statuses", NullValueHandling = NullValueHandling.Ignore)]
        public List<Status> Statuses { get; set; }
    }

    public class Sku
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("tier", NullValueHandling = NullValueHandling.Ignore)]
        public string Tier { get; set; }

        [JsonProperty("capacity", NullValueHandling = NullValueHandling.Ignore)]
        public int? Capacity { get; set; }
    }

    /// <summary>
    /// An availability set contains the following read/write fields:<br></br>
    ///     name<br></br>
    ///     location<br></br>
    ///     tags<br></br>
    ///     properties<br></br>
    ///     sku
    /// </summary>
    public class AvailabilitySet
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }

        [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
        public Sku Sku { get; set; }

        /// <summary>
        /// Derived from Id on every read and never serialized; a null Id is passed on as an empty
        /// string.
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup => AzureUtils.GetResourceGroupFromResourceId(Id ?? "");

        /// <summary>
        /// Works on a deep copy, so the original keeps its Id and Name while the copy keeps every
        /// other field; returns null when the copy yields null.
        /// </summary>
        public AvailabilitySet GetCreateBody()
        {
            var createBody = AzureUtils.DeepCopyObject<AvailabilitySet>(this);
            if (createBody != null)
            {
                createBody.Id = null;
                createBody.Name = null;
            }

            return createBody;
        }

        public static AvailabilitySet FromJSON(string jsonString) => Newtonsoft.Json.Linq.JObject.Parse(jsonString)?.ToObject<AvailabilitySet>() ?? null;
        /// <summary>
        /// DefaultValueHandling.Ignore drops each type's default: a PlatformFaultDomainCount of 0
        /// is still written because the default of int? is null, while a Time of DateTime.MinValue
        /// is left out.
        /// </summary>
        public string ToJSON() => JsonConvert.SerializeObject(this, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });
    }

    /// <summary>
    /// Has no access modifier, so it is internal to its assembly; it unwraps the value array of a
    /// list reply.
    /// </summary>
    class AvailabilitySets
    {
        [JsonProperty("value")]
        public List<AvailabilitySet> AvailabilitySetList { get; set; }

        public static AvailabilitySets FromJSON(string jsonString) => Newtonsoft.Json.Linq.JObject.Parse(jsonString)?.ToObject<AvailabilitySets>() ?? null;
    }
}
