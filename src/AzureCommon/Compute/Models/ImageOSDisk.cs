/*
 * The OS disk of an image: the shared disk fields from ImageDisk plus the operating system type
 * under "osType".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes an Operating System disk.
    /// </summary>
    public class ImageOSDisk : ImageDisk
    {
        /// <summary>
        /// Initializes a new instance of the ImageOSDisk class.
        /// </summary>
        public ImageOSDisk()
        {
        }

        /// <summary>
        /// Gets or sets this property allows you to specify the type of the OS
        /// that is included in the disk if creating a VM from a custom image.
        /// Possible values include: 'Windows', 'Linux'
        /// </summary>
        [JsonProperty(PropertyName = "osType")]
        public OperatingSystemTypes OsType { get; set; }
    }
}
