/*
 * Maps a data disk image's lun; lun 0 disappears from image ToJSON.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class DataDiskImage
    {
        [JsonProperty("lun")]
        public int Lun { get; set; }
    }
}
