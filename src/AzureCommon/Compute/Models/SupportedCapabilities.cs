/*
 * The capabilities a disk, snapshot or disk restore point supports; only the CPU architecture
 * ("x64" or "Arm64"), under "architecture", is carried.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// List of supported capabilities persisted on the disk resource for VM
    /// use.
    /// </summary>
    public class SupportedCapabilities
    {
        /// <summary>
        /// Initializes a new instance of the SupportedCapabilities class.
        /// </summary>
        public SupportedCapabilities()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SupportedCapabilities class.
        /// </summary>
        /// <param name="architecture">CPU architecture supported by an OS
        /// disk.</param>
        public SupportedCapabilities(string architecture = null)
        {
            Architecture = architecture;
        }

        /// <summary>
        /// Gets or sets CPU architecture supported by an OS disk. Possible values
        /// include: 'x64', 'Arm64'
        /// </summary>
        [JsonProperty(PropertyName = "architecture")]
        public string Architecture { get; set; }
    }
}
