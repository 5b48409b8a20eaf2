/*
 * The properties block of an image; only its storage profile, under "storageProfile", is carried.
 * Validate checks the storage profile when one is set.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes the properties of an Image.
    /// </summary>
    public class ImageProperties
    {
        /// <summary>
        /// Initializes a new instance of the ImageProperties class.
        /// </summary>
        public ImageProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ImageProperties class.
        /// </summary>
        public ImageProperties(ImageStorageProfile storageProfile = null)
        {
            StorageProfile = storageProfile;
        }

        /// <summary>
        /// Gets or sets specifies the storage settings for the virtual machine
        /// disks.
        /// </summary>
        [JsonProperty(PropertyName = "storageProfile")]
        public ImageStorageProfile StorageProfile { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            if (StorageProfile != null)
            {
                StorageProfile.Validate();
            }
        }
    }
}
