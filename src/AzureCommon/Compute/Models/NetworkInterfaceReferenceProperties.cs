/*
 * The properties block of a network interface reference: the primary flag, under "primary". It is
 * nullable, so an unset flag is not the same as false.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a network interface reference properties.
    /// </summary>
    public class NetworkInterfaceReferenceProperties
    {
        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceReferenceProperties
        /// class.
        /// </summary>
        public NetworkInterfaceReferenceProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceReferenceProperties
        /// class.
        /// </summary>
        /// <param name="primary">Specifies the primary network interface in case
        /// the virtual machine has more than 1 network interface.</param>
        public NetworkInterfaceReferenceProperties(bool? primary = default(bool?))
        {
            Primary = primary;
        }

        /// <summary>
        /// Gets or sets specifies the primary network interface in case the
        /// virtual machine has more than 1 network interface.
        /// </summary>
        [JsonProperty(PropertyName = "primary")]
        public bool? Primary { get; set; }
    }
}
