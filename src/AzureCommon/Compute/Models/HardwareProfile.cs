/*
 * Holds a virtual machine's hardware settings: the size name as a string under "vmSize", and
 * optional size customizations under "vmSizeProperties". The class has no validation.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Specifies the hardware settings for the virtual machine.
    /// </summary>
    public class HardwareProfile
    {
        /// <summary>
        /// Initializes a new instance of the HardwareProfile class.
        /// </summary>
        public HardwareProfile()
        {
        }

        /// <summary>
        /// Initializes a new instance of the HardwareProfile class.
        /// </summary>
        public HardwareProfile(string vmSize = null, VMSizeProperties vmSizeProperties = null)
        {
            // VmSize is free text, so a size name is not checked here against the sizes available
            // in any region or availability set. Both values default to null, and a profile built
            // with no arguments serializes vmSize as a JSON null with default settings.
            VmSize = vmSize;
            // VmSizeProperties is stored by reference, so later changes to the passed object show
            // through. HardwareProfile has no Validate method, so the customizations are never
            // checked from here.
            VmSizeProperties = vmSizeProperties;
        }

        /// <summary>
        /// Specifies the size of the virtual machine. For more information about
        /// virtual machine sizes, see [Sizes for virtual machines](https://docs.microsoft.com/azure/virtual-machines/windows/sizes?toc=%2fazure%2fvirtual-machines%2fwindows%2ftoc.json).
        /// <br><br> The available VM sizes depend on region and availability set. For
        /// a list of available sizes use these APIs: <br><br> [List all available
        /// virtual machine sizes in an availability set](https://docs.microsoft.com/rest/api/compute/availabilitysets/listavailablesizes)
        /// <br><br> [List all available virtual machine sizes in a
        /// region](https://docs.microsoft.com/rest/api/compute/virtualmachines/listavailablesizes)
        /// <br><br> [List all available virtual machine sizes for
        /// resizing](https://docs.microsoft.com/rest/api/compute/virtualmachines/listavailablesizes).
        /// </summary>
        [JsonProperty(PropertyName = "vmSize")]
        public string VmSize { get; set; }

        /// <summary>
        /// Gets or sets specifies the properties for customizing the size of the
        /// virtual machine. Minimum api-version: 2021-07-01. <br><br>Please follow
        /// the instructions in <a
        /// href="https://docs.microsoft.com/azure/virtual-machines/windows/vm-
        /// customize-size">VM Customization</a> for more details.
        /// </summary>
        [JsonProperty(PropertyName = "vmSizeProperties")]
        public VMSizeProperties VmSizeProperties { get; set; }
    }
}
