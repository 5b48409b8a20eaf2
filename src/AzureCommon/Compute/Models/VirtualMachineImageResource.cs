/*
 * Serializable model of an image resource: a name and a location that must both be set, plus
 * optional tags and an extended location, on top of the id passed to the SubResource base
 * constructor. Newtonsoft.Json maps each property to the lower-camel key in its JsonProperty
 * attribute. Either constructor can build the object. Nothing is enforced until Validate is
 * called, which checks the two required fields before the object is used in a request.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Microsoft.Rest;
    using Newtonsoft.Json;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Virtual machine image resource information.
    /// </summary>
    public partial class VirtualMachineImageResource : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the
        /// VirtualMachineImageResource class.
        /// </summary>
        public VirtualMachineImageResource()
        {
            // CustomInit is a partial method with no body in this part of the class. If no other
            // part supplies one, the compiler removes the call and the constructor leaves every
            // property null.
            CustomInit();
        }

        /// <summary>
        /// Initializes a new instance of the
        /// VirtualMachineImageResource class.
        /// </summary>
        /// <param name="name">The name of the resource.</param>
        /// <param name="location">The supported Azure location of the
        /// resource.</param>
        /// <param name="id">Resource Id</param>
        /// <param name="tags">The tags attached to the
        /// resource.</param>
        /// <param name="extendedLocation">The extended location of the
        /// Virtual Machine.</param>
        public VirtualMachineImageResource(string name, string location, string id = default(string), IDictionary<string, string> tags = default(IDictionary<string, string>), ExtendedLocation extendedLocation = default(ExtendedLocation))
            : base(id)
        {
            // The constructor does not validate, so a null name or location is stored as given and
            // is rejected only later, by Validate.
            Name = name;
            Location = location;
            Tags = tags;
            ExtendedLocation = extendedLocation;
            // CustomInit runs after the assignments, so any default it sets would overwrite the
            // values passed in.
            CustomInit();
        }

        /// <summary>
        /// An initialization method that performs custom operations like setting defaults
        /// </summary>
        partial void CustomInit();

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the supported Azure location of the resource.
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the tags attached to the resource.
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public IDictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Gets or sets the extended location of the Virtual Machine.
        /// </summary>
        [JsonProperty(PropertyName = "extendedLocation")]
        public ExtendedLocation ExtendedLocation { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // Name is checked before Location, so when both are null the exception reports only
            // Name.
            if (Name == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, "Name");
            }
            if (Location == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, "Location");
            }
        }
    }
}
