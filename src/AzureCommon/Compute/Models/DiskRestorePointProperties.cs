/*
 * Holds the details of an incremental disk restore point as they appear in its JSON "properties"
 * object. Many fields have private setters, so callers can read them, but only the constructor or
 * Newtonsoft.Json can fill them. Newtonsoft.Json does so because it uses non-public setters marked
 * with JsonProperty. The other fields can be set freely. Validate checks only the purchase plan
 * and leaves the other nested objects unchecked.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Properties of an incremental disk restore point
    /// </summary>
    public class DiskRestorePointProperties
    {
        /// <summary>
        /// Initializes a new instance of the DiskRestorePointProperties class.
        /// </summary>
        public DiskRestorePointProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskRestorePointProperties class.
        /// </summary>
        /// <param name="osType">Possible values include: 'Windows', 'Linux'</param>
        public DiskRestorePointProperties(DateTime? timeCreated = default(DateTime?), string sourceResourceId = null, OperatingSystemTypes? osType = default(OperatingSystemTypes?), string hyperVGeneration = null, PurchasePlan purchasePlan = null, SupportedCapabilities supportedCapabilities = null, string familyId = null, string sourceUniqueId = null, Encryption encryption = null, bool? supportsHibernation = default(bool?), string networkAccessPolicy = default(string), string publicNetworkAccess = default(string), string diskAccessId = null, double? completionPercent = default(double?), string replicationState = null, string sourceResourceLocation = null, DiskSecurityProfile securityProfile = null)
        {
            // Every argument is optional and defaults to null. A call with no arguments therefore
            // gives the same empty object as the parameterless constructor. Outside
            // deserialization, this constructor is the only way to give the read-only fields a
            // value.
            TimeCreated = timeCreated;
            SourceResourceId = sourceResourceId;
            // OsType is nullable, so a body without osType leaves it null rather than picking a
            // default type.
            OsType = osType;
            // HyperVGeneration, like NetworkAccessPolicy and PublicNetworkAccess, is a plain
            // string, so any value is kept as text without checks.
            HyperVGeneration = hyperVGeneration;
            PurchasePlan = purchasePlan;
            SupportedCapabilities = supportedCapabilities;
            // FamilyId and SourceUniqueId are read-only to callers; they are normally filled from
            // a deserialized reply.
            FamilyId = familyId;
            SourceUniqueId = sourceUniqueId;
            // Encryption also has a private setter. It can be read from a reply but cannot be
            // changed later on an instance.
            Encryption = encryption;
            SupportsHibernation = supportsHibernation;
            NetworkAccessPolicy = networkAccessPolicy;
            PublicNetworkAccess = publicNetworkAccess;
            DiskAccessId = diskAccessId;
            // CompletionPercent is a double here, while DiskRestorePointReplicationStatus holds
            // its percentage as an int, so a value such as 42.5 keeps its fraction only in this
            // class.
            CompletionPercent = completionPercent;
            // ReplicationState and SourceResourceLocation are read-only strings with no enum
            // behind them, so any text the reply carries is kept.
            ReplicationState = replicationState;
            SourceResourceLocation = sourceResourceLocation;
            // SecurityProfile is settable and, like the other nested objects apart from the
            // purchase plan, is never validated.
            SecurityProfile = securityProfile;
        }

        /// <summary>
        /// Gets creation time of the restore point
        /// </summary>
        [JsonProperty(PropertyName = "timeCreated")]
        public DateTime? TimeCreated { get; private set; }

        /// <summary>
        /// Gets arm id of source disk or source disk restore point
        /// </summary>
        [JsonProperty(PropertyName = "sourceResourceId")]
        public string SourceResourceId { get; private set; }

        /// <summary>
        /// Gets the operating system type. Possible values include: 'Windows',
        /// 'Linux'
        /// </summary>
        [JsonProperty(PropertyName = "osType")]
        public OperatingSystemTypes? OsType { get; private set; }

        /// <summary>
        /// Gets or sets the hypervisor generation
        /// </summary>
        [JsonProperty(PropertyName = "hyperVGeneration")]
        public string HyperVGeneration { get; set; }

        /// <summary>
        /// Gets or sets the purchase plan
        /// </summary>
        [JsonProperty(PropertyName = "purchasePlan")]
        public PurchasePlan PurchasePlan { get; set; }

        /// <summary>
        /// Gets or sets the supported capabilities
        /// </summary>
        [JsonProperty(PropertyName = "supportedCapabilities")]
        public SupportedCapabilities SupportedCapabilities { get; set; }

        /// <summary>
        /// Gets the family id
        /// </summary>
        [JsonProperty(PropertyName = "familyId")]
        public string FamilyId { get; private set; }

        /// <summary>
        /// Gets disk restore point unique id
        /// </summary>
        [JsonProperty(PropertyName = "sourceUniqueId")]
        public string SourceUniqueId { get; private set; }

        /// <summary>
        /// Gets the encryption settings
        /// </summary>
        [JsonProperty(PropertyName = "encryption")]
        public Encryption Encryption { get; private set; }

        /// <summary>
        /// Gets or sets whether hibernation is supported
        /// </summary>
        [JsonProperty(PropertyName = "supportsHibernation")]
        public bool? SupportsHibernation { get; set; }

        /// <summary>
        /// policy for accessing the disk via network.
        /// </summary>
        [JsonProperty(PropertyName = "networkAccessPolicy")]
        public string NetworkAccessPolicy { get; set; }

        /// <summary>
        /// policy for controlling export on the disk.
        /// </summary>
        [JsonProperty(PropertyName = "publicNetworkAccess")]
        public string PublicNetworkAccess { get; set; }

        /// <summary>
        /// ARM id of the disk access resource
        /// </summary>
        [JsonProperty(PropertyName = "diskAccessId")]
        public string DiskAccessId { get; set; }

        /// <summary>
        /// Gets the % of completion of restorePoint creation
        /// </summary>
        [JsonProperty(PropertyName = "completionPercent")]
        public double? CompletionPercent { get; set; }

        /// <summary>
        /// Gets the replication state of restorePoint
        /// </summary>
        [JsonProperty(PropertyName = "replicationState")]
        public string ReplicationState { get; private set; }

        /// <summary>
        /// Gets the location of source restore point
        /// </summary>
        [JsonProperty(PropertyName = "sourceResourceLocation")]
        public string SourceResourceLocation { get; private set; }

        /// <summary>
        /// Contains the security related information for the resource.
        /// </summary>
        [JsonProperty(PropertyName = "securityProfile")]
        public DiskSecurityProfile SecurityProfile { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // PurchasePlan is the only field with a Validate call, and a null plan skips it.
            // SupportedCapabilities, Encryption and SecurityProfile are not checked even when set.
            if (PurchasePlan != null)
            {
                PurchasePlan.Validate();
            }
        }
    }
}
