/*
 * Groups the properties block of a machine image: plan, OS and data disk images, automatic upgrade
 * support, generation, disallowed disk type and features. Each key maps one to one, so a key
 * absent from the JSON leaves its member null. Plan is the same type the virtual machine models
 * use.
 */
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class Properties
    {
        [JsonProperty("plan")]
        public Plan Plan { get; set; }

        [JsonProperty("osDiskImage")]
        public OsDiskImage OsDiskImage { get; set; }

        [JsonProperty("dataDiskImages")]
        public List<DataDiskImage> DataDiskImages { get; set; }

        [JsonProperty("automaticOSUpgradeProperties")]
        public AutomaticOSUpgradeProperties AutomaticOSUpgradeProperties { get; set; }

        [JsonProperty("hyperVGeneration")]
        public string HyperVGeneration { get; set; }

        [JsonProperty("disallowed")]
        public Disallowed Disallowed { get; set; }

        [JsonProperty("features")]
        public List<Feature> Features { get; set; }

    }
}
