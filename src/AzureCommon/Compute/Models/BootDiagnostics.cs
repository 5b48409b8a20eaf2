/*
 * Holds a virtual machine's boot diagnostics switch and storage location as the "enabled" and
 * "storageUri" JSON fields. DiagnosticsProfile nests it under "bootDiagnostics". There is no
 * validation here, so any combination of values is kept and serialized as set.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Boot Diagnostics is a debugging feature which allows you to view Console
    /// Output and Screenshot to diagnose VM status. <br><br> You can easily enable
    /// your virtual machine boot diagnostics using ARM template (which is
    /// introduced by this doc), CLI, PowerShell clients and portal. After
    /// successfully enabling boot diagnostics storage account, by default it will
    /// create a folder "bootdiagnostics" under the container "boot" in the
    /// specified storage account you have designated to store the boot
    /// diagnostics. To default managed boot diagnostics storage account, it will
    /// create and place the diagnostics files in an automatically created storage
    /// account.
    /// </summary>
    public class BootDiagnostics
    {
        /// <summary>
        /// Initializes a new instance of the BootDiagnostics class.
        /// </summary>
        public BootDiagnostics()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BootDiagnostics class.
        /// </summary>
        public BootDiagnostics(bool? enabled = default(bool?), string storageUri = default(string))
        {
            // Enabled is a nullable bool, so three states exist: true, false, or null. Null means
            // the value was never set, and with default Newtonsoft settings it is written as a
            // JSON null rather than left out of the body.
            Enabled = enabled;
            // StorageUri is a plain string with no check of form. Per the property notes, an empty
            // value is allowed, so null and empty both pass through unchanged. For example,
            // Enabled true with StorageUri null is a valid object here.
            StorageUri = storageUri;
        }

        /// <summary>
        /// Gets or sets whether boot diagnostics should be enabled on the Virtual
        /// Machine.
        /// </summary>
        [JsonProperty(PropertyName = "enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Gets or sets the boot diagnostics storage Uri. <br><br> This property
        /// **can be left empty**. <br><br> NOTE: If storageUri being empty, the
        /// script will create a storage account in the following location: region
        /// of the VM itself. E.g. the region **East US** of **Resource Group 1** ->
        /// then the boot diagnostics storage account location will be **East
        /// US**.<br> - Naming convention for the storage account is: **“bootdiags”**
        /// + **{uniquestring}**, where {uniquestring} is 13 characters comprised of
        /// the resource group name and VM name.
        /// </summary>
        [JsonProperty(PropertyName = "storageUri")]
        public string StorageUri { get; set; }
    }
}
