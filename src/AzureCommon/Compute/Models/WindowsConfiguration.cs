/*
 * Describes Windows guest settings for a virtual machine: whether the VM agent is provisioned,
 * whether automatic updates are on, and the time zone. The two flags are nullable booleans, so
 * three states can be told apart: true, false, and not given. The not-given state leaves the
 * service default in force. All three properties carry explicit JSON names. They are filled either
 * through the optional-argument constructor or by setting them one by one.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Microsoft.Rest;
    using Newtonsoft.Json;
    using System.Linq;

    /// <summary>
    /// Specifies Windows operating system settings on the virtual machine.
    /// </summary>
    public partial class WindowsConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the WindowsConfiguration class.
        /// </summary>
        public WindowsConfiguration()
        {
            // With no arguments, all three settings are null, meaning none of them is specified.
            CustomInit();
        }

        /// <summary>
        /// Initializes a new instance of the WindowsConfiguration class.
        /// </summary>
        /// <param name="provisionVMAgent">Indicates whether virtual machine agent
        /// should be provisioned on the virtual machine. <br><br> When this
        /// property is not specified in the request body, default behavior is to set
        /// it to true. This will ensure that VM Agent is installed on the VM so that
        /// extensions can be added to the VM
        /// later.</param>
        /// <param name="enableAutomaticUpdates">Indicates whether Automatic
        /// Updates is enabled for the Windows virtual machine. Default value is
        /// true.
        /// <br><br> For virtual machine scale sets, this property can be updated
        /// and updates will take effect on OS reprovisioning.</param>
        /// <param name="timeZone">Specifies the time zone of the virtual machine.
        /// e.g. \&quot;Pacific Standard Time\&quot;. <br><br>Possible values can be
        /// [TimeZoneInfo.Id](https://docs.microsoft.com/dotnet/api/system.timezoneinfo.id?#System_TimeZoneInfo_Id)
        /// value from time zones returned by
        /// [TimeZoneInfo.GetSystemTimeZones](https://docs.microsoft.com/dotnet/api/system.timezoneinfo.getsystemtimezones).
        /// </param>
        public WindowsConfiguration(bool? provisionVMAgent = default(bool?), bool? enableAutomaticUpdates = default(bool?), string timeZone = default(string))
        {
            // Passing false differs from omitting the argument. False is stored and sent, while
            // the default leaves null so the default described in the parameter comment applies.
            ProvisionVMAgent = provisionVMAgent;
            // The same three-state rule applies here: null, true and false are three distinct
            // requests.
            EnableAutomaticUpdates = enableAutomaticUpdates;
            // The time zone is kept as a raw string and is not looked up in TimeZoneInfo, so a
            // misspelled id passes through unchanged.
            TimeZone = timeZone;
            // CustomInit runs last, so any default it sets replaces the arguments above.
            CustomInit();
        }

        /// <summary>
        /// An initialization method that performs custom operations like setting defaults
        /// </summary>
        partial void CustomInit();

        /// <summary>
        /// Gets or sets indicates whether virtual machine agent should be
        /// provisioned on the virtual machine. <br><br> When this property is not
        /// specified in the request body, default behavior is to set it to true.
        /// This will ensure that VM Agent is installed on the VM so that extensions
        /// can be added to the VM later.
        /// </summary>
        [JsonProperty(PropertyName = "provisionVMAgent")]
        public bool? ProvisionVMAgent { get; set; }

        /// <summary>
        /// Gets or sets indicates whether Automatic Updates is enabled for the
        /// Windows virtual machine. Default value is true.<br><br> For virtual
        /// machine scale sets, this property can be updated and updates will take
        /// effect on OS reprovisioning.
        /// </summary>
        [JsonProperty(PropertyName = "enableAutomaticUpdates")]
        public bool? EnableAutomaticUpdates { get; set; }

        /// <summary>
        /// Gets or sets specifies the time zone of the virtual machine. e.g.
        /// \&quot;Pacific Standard Time\&quot;. <br><br>Possible values can be
        /// [TimeZoneInfo.Id](https://docs.microsoft.com/dotnet/api/system.timezoneinfo.id?#System_TimeZoneInfo_Id)
        /// value from time zones returned by
        /// [TimeZoneInfo.GetSystemTimeZones](https://docs.microsoft.com/dotnet/api/system.timezoneinfo.getsystemtimezones).
        /// </summary>
        [JsonProperty(PropertyName = "timeZone")]
        public string TimeZone { get; set; }

    }
}
