/*
 * The OS profile of a virtual machine: computer name, administrator name and password, and the
 * Windows or Linux configuration. Members left null are not written, because the VM creator
 * serializes this profile without settings of its own.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class OsProfile
    {
        [JsonProperty(PropertyName = "computerName", NullValueHandling = NullValueHandling.Ignore)]
        public string ComputerName { get; set; }

        [JsonProperty(PropertyName = "adminUsername", NullValueHandling = NullValueHandling.Ignore)]
        public string AdminUsername { get; set; }

        /// <summary>
        /// Only sent in a create request; the service never returns it.
        /// </summary>
        [JsonProperty(PropertyName = "adminPassword", NullValueHandling = NullValueHandling.Ignore)]
        public string AdminPassword { get; set; }

        [JsonProperty(PropertyName = "windowsConfiguration", NullValueHandling = NullValueHandling.Ignore)]
        public WindowsConfiguration WindowsConfiguration { get; set; }

        [JsonProperty(PropertyName = "linuxConfiguration", NullValueHandling = NullValueHandling.Ignore)]
        public LinuxConfiguration LinuxConfiguration { get; set; }
    }
}
