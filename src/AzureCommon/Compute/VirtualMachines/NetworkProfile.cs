/*
 * The network profile of a virtual machine: its network interfaces under "networkInterfaces". The
 * list holds network interface models, of which a request usually fills only the id and the
 * primary flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class NetworkProfile
    {
        [JsonProperty(PropertyName = "networkInterfaces")]
        public List<AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterface> NetworkInterfaces { get; set; }
    }
}
