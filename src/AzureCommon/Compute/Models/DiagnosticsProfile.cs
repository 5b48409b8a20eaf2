/*
 * Wraps a BootDiagnostics object under the "bootDiagnostics" JSON field. This gives a virtual
 * machine's diagnostics settings their own level of nesting in the serialized body. The class has
 * no validation or logic of its own.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Specifies the boot diagnostic settings state. <br><br>Minimum
    /// api-version: 2015-06-15.
    /// </summary>
    public class DiagnosticsProfile
    {
        /// <summary>
        /// Initializes a new instance of the DiagnosticsProfile class.
        /// </summary>
        public DiagnosticsProfile()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiagnosticsProfile class.
        /// </summary>
        /// <param name="bootDiagnostics">Boot Diagnostics is a debugging feature
        /// which allows you to view Console Output and Screenshot to diagnose VM
        /// status. <br><br> You can easily enable your virtual machine boot
        /// diagnostics using ARM template (which is introduced by this doc),
        /// CLI, PowerShell clients and portal. After successfully enabling boot
        /// diagnostics storage account, by default it will create a folder
        /// "bootdiagnostics" under the container "boot" in the specified storage
        /// account you have designated to store the boot diagnostics. To default
        /// managed boot diagnostics storage account, it will create and place the
        /// diagnostics files in an automatically created storage account.</param>
        public DiagnosticsProfile(BootDiagnostics bootDiagnostics = null)
        {
            // The only setting is stored by reference as passed, so later changes to that
            // BootDiagnostics object show through this profile. Leaving it null gives a profile
            // whose bootDiagnostics field is null. For example, a BootDiagnostics with Enabled
            // true and StorageUri null serializes, with default Newtonsoft settings, as
            // {"bootDiagnostics":{"enabled":true,"storageUri":null}}. Reading that JSON back
            // restores the same two values.
            BootDiagnostics = bootDiagnostics;
        }

        /// <summary>
        /// Gets or sets boot Diagnostics is a debugging feature which allows you to
        /// view Console Output and Screenshot to diagnose VM status. <br><br> You
        /// can easily enable your virtual machine boot diagnostics using ARM
        /// template (which is introduced by this doc), CLI, PowerShell clients and
        /// portal. After successfully enabling boot diagnostics storage account, by
        /// default it will create a folder "bootdiagnostics" under the container
        /// "boot" in the specified storage account you have designated to store the
        /// boot diagnostics. To default managed boot diagnostics storage account,
        /// it will create and place the diagnostics files in an automatically
        /// created storage account.
        /// </summary>
        [JsonProperty(PropertyName = "bootDiagnostics")]
        public BootDiagnostics BootDiagnostics { get; set; }
    }
}
