/*
 * Carries two optional integers that shape a virtual machine size: how many vCPUs to expose and
 * the vCPU-to-core ratio. Both are nullable, so null means the value was not given, and the
 * property comments tie that case to the size's default. Each value maps to its JSON key through
 * Newtonsoft.Json. Nothing in the class checks the numbers.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Microsoft.Rest;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    /// <summary>
    /// Specifies VM Size Property settings on the virtual machine.
    /// </summary>
    public partial class VMSizeProperties
    {
        /// <summary>
        /// Initializes a new instance of the VMSizeProperties class.
        /// </summary>
        public VMSizeProperties()
        {
            // Both values stay null, meaning neither override is requested.
            CustomInit();
        }

        /// <summary>
        /// Initializes a new instance of the VMSizeProperties class.
        /// </summary>
        /// <param name="vCPUsAvailable">Specifies the number of vCPUs
        /// available for the VM.<br><br>When this property is not specified in
        /// the request body the default behavior is to set it to the value of
        /// vCPUs available for that VM size exposed in api response of [List all
        /// available virtual machine
        /// sizes](https://docs.microsoft.com/rest/api/compute/virtual-machines/list-available-sizes).</param>
        /// <param name="vCPUsPerCore">Specifies the vCPU to physical core
        /// ratio.<br><br>When this property is not specified in the request body
        /// the default behavior is set to the value of vCPUsPerCore for the VM
        /// Size exposed in api response of [List all available virtual machine
        /// sizes](https://docs.microsoft.com/rest/api/compute/virtual-machines/list-available-sizes)
        /// <br><br>Setting this property to 1 also means that hyper-threading
        /// is disabled.</param>
        public VMSizeProperties(int? vCPUsAvailable = default(int?), int? vCPUsPerCore = default(int?))
        {
            // No range check is made, so zero or a negative count is stored unchanged and any
            // limit is left to the service.
            VCPUsAvailable = vCPUsAvailable;
            // The ratio divides the vCPUs over physical cores. For example, 8 vCPUs available with
            // a ratio of 2 means 4 cores, while a ratio of 1 gives one vCPU per core.
            VCPUsPerCore = vCPUsPerCore;
            // CustomInit runs after both assignments, so a default it sets would override the
            // arguments.
            CustomInit();
        }

        /// <summary>
        /// An initialization method that performs custom operations like setting defaults
        /// </summary>
        partial void CustomInit();

        /// <summary>
        /// Gets or sets specifies the number of vCPUs available for the
        /// VM.<br><br>When this property is not specified in the request body the
        /// default behavior is to set it to the value of vCPUs available for that
        /// VM size exposed in api response of [List all available virtual machine
        /// sizes](https://docs.microsoft.com/rest/api/compute/virtual-machines/list-available-sizes).
        /// </summary>
        [JsonProperty(PropertyName = "vCPUsAvailable")]
        public int? VCPUsAvailable { get; set; }

        /// <summary>
        /// Gets or sets specifies the vCPU to physical core ratio.
        /// <br><br>When this property is not specified in the request body the
        /// default behavior is set to the value of vCPUsPerCore for the VM Size
        /// exposed in api response of [List all available virtual machine
        /// sizes](https://docs.microsoft.com/rest/api/compute/virtual-machines/list-available-sizes)
        /// <br><br>Setting this property to 1 also means that hyper-threading is
        /// disabled.
        /// </summary>
        [JsonProperty(PropertyName = "vCPUsPerCore")]
        public int? VCPUsPerCore { get; set; }

    }
}
