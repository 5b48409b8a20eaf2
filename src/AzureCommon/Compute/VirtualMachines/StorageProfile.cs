/*
 * The storage profile of a virtual machine: the image it was made from, its OS disk and its data
 * disks, each under its JSON name. DataDisks is a List so that callers can add and find disks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class StorageProfile
    {
        [JsonProperty(PropertyName = "imageReference")]
        public ImageReference ImageReference { get; set; }

        [JsonProperty(PropertyName = "osDisk")]
        public OsDisk OsDisk { get; set; }

        [JsonProperty(PropertyName = "dataDisks")]
        public List<DataDisk> DataDisks { get; set; }
    }
}
