/*
 * Models a user image resource. The common resource fields come from Resource, and it adds the
 * image properties and an optional extended location. Validate runs the resource checks first,
 * then the checks on the properties.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The source user image virtual hard disk. The virtual hard disk will be
    /// copied before being attached to the virtual machine. If SourceImage is
    /// provided, the destination virtual hard drive must not exist.
    /// </summary>
    public class Image : Resource
    {
        /// <summary>
        /// Initializes a new instance of the Image class.
        /// </summary>
        public Image()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Image class.
        /// </summary>
        public Image(string location, string id = null, string name = null, string type = null, IDictionary<string, string> tags = null, ImageProperties properties = null, ExtendedLocation extendedLocation = null)
            : base(location, id, name, type, tags)
        {
            // location is required and goes to Resource with the other common fields; properties
            // and extendedLocation are stored as given.
            Properties = properties;
            ExtendedLocation = extendedLocation;
        }

        /// <summary>
        /// Gets or sets specifies the properties of the user image.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public ImageProperties Properties { get; set; }

        /// <summary>
        /// Gets or sets the extended location of the Image.
        /// </summary>
        [JsonProperty(PropertyName = "extendedLocation")]
        public ExtendedLocation ExtendedLocation { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public override void Validate()
        {
            // The base checks run first, so if they throw, the properties are never examined;
            // ExtendedLocation has no checks at all.
            base.Validate();
            // A null Properties is allowed and skips its nested checks.
            if (Properties != null)
            {
                Properties.Validate();
            }
        }
    }
}
