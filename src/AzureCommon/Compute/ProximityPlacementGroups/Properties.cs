/*
 * Holds the properties block of a placement group record; each list holds SubResource references
 * to the virtual machines, scale sets or availability sets in the group.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups
{
    public class Properties
    {
        [JsonProperty("proximityPlacementGroupType", NullValueHandling = NullValueHandling.Ignore)] public string ProximityPlacementGroupType { get; set; }
        /// <summary>
        /// Null lists are left out of serialized JSON instead of being written as null.
        /// </summary>
        [JsonProperty("virtualMachines", NullValueHandling = NullValueHandling.Ignore)] public List<SubResource> VirtualMachines { get; set; }
        [JsonProperty("virtualMachineScaleSets", NullValueHandling = NullValueHandling.Ignore)] public List<SubResource> VirtualMachineScaleSets { get; set; }
        [JsonProperty("availabilitySets", NullValueHandling = NullValueHandling.Ignore)] public List<SubResource> AvailabilitySets { get; set; }
    }
}
