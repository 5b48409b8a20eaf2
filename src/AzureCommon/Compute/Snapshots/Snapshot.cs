/*
 * Models a managed disk snapshot in the JSON form the management API uses, both for reading
 * responses and for writing bodies. Snapshot holds the resource-level keys and nests a Properties
 * object whose members map one to one onto the "properties" keys through JsonProperty names.
 * Members with private setters, such as timeCreated, diskSizeBytes, uniqueId and
 * provisioningState, are filled only by deserialization, because Newtonsoft uses a private setter
 * on a property marked with JsonProperty. ResourceGroup is not stored; it is derived from Id on
 * each read and excluded from JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Snapshots
{
    /// <summary>
    /// The Properties class for Snapshots, used for JSON deserialization
    /// This class has little use outside of deserialization, and was mainly
    /// created to support deserialization.
    /// 
    /// </summary>
    public class Properties
    {
        /// <summary>
        /// The time that the disk was created
        /// </summary>
        [JsonProperty(PropertyName = "timeCreated")]
        public string TimeCreated { get; private set; }

        /// <summary>
        /// Gets or sets the operating system type. Possible values include:
        /// 'Windows', 'Linux'
        /// </summary>
        [JsonProperty(PropertyName = "osType")]
        public OperatingSystemTypes? OsType { get; set; }

        /// <summary>
        /// Gets or sets the hypervisor generation of the Virtual Machine. Applicable
        /// to OS disks only. Possible values include: 'V1', 'V2'
        /// </summary>
        [JsonProperty(PropertyName = "hyperVGeneration")]
        public string HyperVGeneration { get; set; }

        /// <summary>
        /// Gets or sets the Purchase plan for marketplace images.
        /// </summary>
        [JsonProperty(PropertyName = "purchasePlan")]
        public PurchasePlan PurchasePlan { get; set; }

        /// <summary>
        /// Gets or sets list of supported capabilities for the image..
        /// </summary>        
        [JsonProperty(PropertyName = "supportedCapabilities")]
        public SupportedCapabilities SupportedCapabilities { get; set; }

        /// <summary>
        /// Gets or sets disk source information. CreationData information cannot be
        /// changed after the disk has been created. Cannot be used at the second level
        /// of managed disk in the hierarchy.
        /// </summary>        
        [JsonProperty(PropertyName = "creationData")]
        public CreationData CreationData { get; set; }

        /// <summary>
        /// Gets or sets the size of the managed disk in gigabytes. This is the size of
        /// the managed disk when the disk is not attached to a running Virtual
        /// Machine. When the disk is attached to a running VM, then the DiskSize
        /// field represents the size of the managed disk on the running
        /// VM. DiskSizeGB is the number unit (GibiBytes).
        /// </summary>
        [JsonProperty(PropertyName = "diskSizeGB")]
        public int? DiskSizeGB { get; set; }

        /// <summary>
        /// Gets or sets the size of the managed disk in bytes. This field is read only.
        /// Initially, it set to DiskSizeGB. When the disk is attached to a running
        /// VM, then the DiskSize field represents the size of the managed disk on the
        /// running VM. A new value for this field is updated when the OS re-partitions
        /// the Disk. DiskSizeBytes is in "Decimal" (Metric calculation). DiskSizeGB
        /// sets the size of the managed disk in "IEC" or "Binary" calculation (1024
        /// calculations) The human digestible form -- initially it set to DiskSizeGB
        /// </summary>
        [JsonProperty(PropertyName = "diskSizeBytes")]
        public long? DiskSizeBytes { get; private set; }

        /// <summary>
        /// Gets the state of the disk. Possible values include: 'Unattached', 'Attached',
        /// 'Reserved', 'ActiveSAS', 'ReadyToUpload',
        /// 'ActiveUpload', maybe others
        /// </summary>
        [JsonProperty(PropertyName = "diskState")]
        public string DiskState { get; set; }

        /// <summary>
        /// Gets UniqueId identifier for the managed disk.
        /// </summary>
        [JsonProperty(PropertyName = "uniqueId")]
        public string UniqueId { get; private set; }

        /// <summary>
        /// Gets or sets disk encryption settings collection if it is enabled for
        /// the managed disk. Please refer to EncryptionSettingsCollection class for
        /// more details.
        /// </summary>
        [JsonProperty(PropertyName = "encryptionSettingsCollection")]
        public EncryptionSettingsCollection EncryptionSettingsCollection { get; set; }

        /// <summary>
        /// Gets the disk provisioning state.
        /// State is an hierarchical representation of the current state of the resource
        /// Example: LongrunningState/StateMachine1/State1/... Also, please note that the
        /// state can never be incomplete
        /// (This means that there could be long running async operations against the resource.)
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether a new snapshot is incremental or full.
        /// </summary>
        [JsonProperty(PropertyName = "incremental")]
        public bool? Incremental { get; set; }

        /// <summary>
        /// Gets or sets encryption settings for disk or snapshot
        /// </summary>
        [JsonProperty(PropertyName = "encryption")]
        public Encryption Encryption { get; set; }

        /// <summary>
        /// Gets or sets policy for accessing the disk via network.
        /// Possible values include: 'AllowAll', 'AllowPrivate', 'DenyAll'
        /// </summary>
        [JsonProperty(PropertyName = "networkAccessPolicy")]
        public string NetworkAccessPolicy { get; set; }

        /// <summary>
        /// Gets or sets the ARM id of the DiskAccess resource for using private
        /// endpoints on disks Required if NetworkAccessPolicy is set to AllowPrivate.
        /// </summary>
        [JsonProperty(PropertyName = "diskAccessId")]
        public string DiskAccessId { get; set; }

        /// <summary>
        /// Gets or sets contains the security related information for the resource.
        /// </summary>
        [JsonProperty(PropertyName = "securityProfile")]
        public DiskSecurityProfile SecurityProfile { get; set; }

        /// <summary>
        /// Gets or sets dSet in the case of a Virtual Machine restore operation, if
        /// the Virtual Machine was enabled for hibernation, set it to true if you want
        /// your VM to be able to support hibernation
        /// </summary>
        [JsonProperty(PropertyName = "supportsHibernation")]
        public bool? SupportsHibernation { get; set; }

        /// <summary>
        /// Gets or sets pOLICY for controlling export on the disk. Possible values include: 'Enabled',
        /// 'Disabled'.
        /// </summary>
        [JsonProperty(PropertyName = "publicNetworkAccess")]
        public string PublicNetworkAccess { get; set; }

        // The below are only for funciton level REST API calls
        // Specify a value only when you are using Managed Disks snapshots.
        // Indicates the completion percentage of the total request in the case of
        // a snapshot copy
        /// <summary>
        /// Gets or sets percentage complete for the background copy when a resource is
        /// created via the CopyStart operation.
        /// </summary>
        [JsonProperty(PropertyName = "completionPercent")]
        public double? CompletionPercent { get; set; }

        /// <summary>
        /// Gets or sets report indicating the error the occurred if the background
        /// copy of a resource created via the CopyStart operation fails.
        /// </summary>
        [JsonProperty(PropertyName = "copyCompletionError")]
        public ManagedDiskCommon.CopyCompletionError CopyCompletionError { get; set; }

        /// <summary>
        /// Gets or sets additional authentication requirements when exporting or
        /// uploading to a disk or snapshot. Possible values include: 'AzureActiveDirectory',
        /// 'None'
        /// </summary>
        [JsonProperty(PropertyName = "dataAccessAuthMode")]
        public string DataAccessAuthMode { get; set; }
    }

    /// <summary>
    /// Snapshot Object
    /// This is an implementation of the swagger object defined here:
    /// https://docs.microsoft.com/en-us/rest/api/compute/snapshots/createorupdate
    /// </summary>
    public class Snapshot
    {
        // Resource-level Properties
        /// <summary>
        /// Gets or sets unused. Always Null.
        /// </summary>
        [JsonProperty("managedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string ManagedBy { get; set; }

        /// <summary>
        /// Gets or sets the disks sku name.Can be Standard_LRS,
        /// Premium_LRS, StandardSSD_LRS, or UltraSSD_LRS.
        /// </summary>
        [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
        public DiskSku Sku { get; set; }

        // Swagger object properties
        /// <summary>
        /// Get or sets the snapshot properties.
        /// </summary>
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }

        /// <summary>
        /// Gets or sets the resource type
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the resource location
        /// </summary>
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the resource tags
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Gets or sets Resource Id
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets Resource name
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Logical zone list for Snapshot.
        /// </summary>        
        [JsonProperty("zones", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Zones { get; set; }


        // These are derived
        [JsonIgnore]
        public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(Id); } }


        // Create from JSON
        public static Snapshot FromJSON(string jsonString)
        {
            // JObject.Parse throws on null or on text whose top level is not a JSON object, and
            // this method does not catch the exception. ToObject uses default serializer settings,
            // so keys with no matching member are ignored and a missing key leaves its member
            // null. For example, a body without "zones" gives Zones as null, not as an empty list.
            return JObject.Parse(jsonString)?.ToObject<Snapshot>();
        }

        // To JSON
        public string ToJSON()
        {
            // DefaultValueHandling.Ignore skips a member only when it equals its type's default.
            // Most members here are strings or nullable values whose default is null, so only
            // unset members disappear: Incremental = false and DiskSizeGB = 0 are still written,
            // and an empty Tags dictionary is written as {}. Private-set members are written too,
            // so text read by FromJSON and written back through ToJSON still carries
            // provisioningState and uniqueId. The same settings apply to nested objects.
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }

    }
}
