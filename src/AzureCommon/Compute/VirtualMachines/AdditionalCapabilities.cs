/*
 * Carries two optional capability flags of a virtual machine; each stays null unless set, and a
 * null flag is dropped when the owning model serializes with defaults ignored.
 */
using Newtonsoft.Json;


namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class AdditionalCapabilities
    {
        public AdditionalCapabilities() { }
        public AdditionalCapabilities(bool? ultraSSDEnabled = null, bool? hibernationEnabled = null)
        {
            UltraSSDEnabled = ultraSSDEnabled;
            HibernationEnabled = hibernationEnabled;
        }


        [JsonProperty(PropertyName = "ultraSSDEnabled")]
        public bool? UltraSSDEnabled { get; set; }

        [JsonProperty(PropertyName = "hibernationEnabled")]
        public bool? HibernationEnabled { get; set; }

    }
}
