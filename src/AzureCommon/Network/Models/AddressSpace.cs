/*
 * Holds a virtual network's address space: a list of CIDR blocks that Newtonsoft reads and writes
 * under "addressPrefixes".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    public class AddressSpace
    {
        /// <summary>
        /// Initializes a new instance of the AddressSpace class.
        /// </summary>
        public AddressSpace() { }
        /// <summary>
        /// Initializes a new instance of the AddressSpace class.
        /// </summary>
        /// <param name="addressPrefixes">A list of address blocks reserved for
        /// this virtual network in CIDR notation.</param>
        public AddressSpace(IList<string> addressPrefixes = default(IList<string>))
        {
            // The caller's list is stored by reference rather than copied, so later edits to that
            // list show up here.
            AddressPrefixes = addressPrefixes;
        }

        /// <summary>
        /// Gets or sets a list of address blocks reserved for this virtual
        /// network in CIDR notation.
        /// </summary>
        [JsonProperty(PropertyName = "addressPrefixes")]
        public IList<string> AddressPrefixes { get; set; }
    }
}
