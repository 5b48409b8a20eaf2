/*
 * Holds the shapes for JSON about virtual machine SKUs and managed snapshots. VmSkuResourceType
 * turns its list of string name/value capabilities into typed properties. Each of these looks up a
 * capability by exact name and parses its value, and most return 0 or false when the entry is
 * missing, unparsable or the list is null. The snapshot classes map JSON keys through JsonProperty
 * attributes. NullValueHandling.Ignore leaves null members out when serializing and skips JSON
 * nulls when reading, so those properties keep their defaults.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using AzureSDKWrapper.AzureCommon;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Reached through SkuRestriction.restrictionInfo. It has no attributes, so property names act
    /// as JSON keys as written.
    /// </summary>
    public class SkuRestrictionInfo
    {
        public List<string> locations { get; set; }
        public List<string> zones { get; set; }
    }

    public class SkuRestriction
    {
        public string type { get; set; }
        public List<string> values { get; set; }
        public SkuRestrictionInfo restrictionInfo { get; set; }
        public string reasonCode { get; set; }
    }

    public class SkuZoneDetail
    {
        /// <summary>
        /// A list of strings, not a single name.
        /// </summary>
        public List<string> Name { get; set; }
        public List<SkuCapability> capabilities { get; set; }
    }

    public class SkuLocationInfo
    {
        public string location { get; set; }
        public List<string> zones { get; set; }
        public List<SkuZoneDetail> zoneDetails { get; set; }
    }

    public class SkuCapability
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class VmSkuResourceType
    {
        public string resourceType { get; set; }
        public string name { get; set; }
        public string tier { get; set; }
        public string size { get; set; }
        public string family { get; set; }
        public List<string> locations { get; set; }
        public List<SkuLocationInfo> locationInfo { get; set; }
        public List<SkuCapability> capabilities { get; set; }
        public List<SkuRestriction> restrictions { get; set; }
        /// <summary>
        /// MemoryGB is read as a float with the invariant culture, multiplied by 1024 and
        /// truncated. For example, "3.5" gives 3584 and "0.75" gives 768. A missing entry parses
        /// "0" to 0, and a null capabilities list throws inside the try, which also yields 0.
        /// </summary>
        public int MemoryInMB
        {
            get
            {
                try
                {
                    return (int)(1024 * float.Parse(capabilities.Find((SkuCapability cap) => cap.name == "MemoryGB")?.value ?? "0", System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        public int NumberOfCores
        {
            get
            {
                try
                {
                    // int.Parse takes whole numbers only, so "4" gives 4 while a value such as
                    // "2.5" throws and the property returns 0.
                    return int.Parse(capabilities.Find((SkuCapability cap) => cap.name == "vCPUs")?.value ?? "0");
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        public int MaxDataDiskCount
        {
            get
            {
                try
                {
                    // Same lookup and fallback as NumberOfCores, on the MaxDataDiskCount entry.
                    return int.Parse(capabilities.Find((SkuCapability cap) => cap.name == "MaxDataDiskCount")?.value ?? "0");
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        public int MaxNetworkInterfaces
        {
            get
            {
                try
                {
                    // Same lookup and fallback as NumberOfCores, on the MaxNetworkInterfaces
                    // entry.
                    return int.Parse(capabilities.Find((SkuCapability cap) => cap.name == "MaxNetworkInterfaces")?.value ?? "0");
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        public bool PremiumIO
        {
            get
            {
                try
                {
                    // bool.Parse ignores case, so "True" and "false" both parse, and any other
                    // text falls to false.
                    return bool.Parse(capabilities.Find((SkuCapability cap) => cap.name == "PremiumIO")?.value ?? "false");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        public bool Gen2Compatible
        {
            get
            {
                try
                {
                    // This is a substring test after upper-casing, so "V1,V2" gives true and "V1"
                    // gives false. A matching entry with a null value throws and yields false.
                    return capabilities.Exists((SkuCapability cap) => cap.name == "HyperVGenerations" && cap.value.ToUpper().Contains("V2"));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        public bool AcceleratedNetworkingCompatible
        {
            get
            {
                try
                {
                    // Parsed like PremiumIO: a missing or non-boolean value gives false.
                    return bool.Parse(capabilities.Find((SkuCapability cap) => cap.name == "AcceleratedNetworkingEnabled")?.value ?? "false");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        public string CpuArchitectureType
        {
            get
            {
                // Unlike the other properties, the value is returned as raw text, not parsed. It
                // is null when the list or the entry is missing, and there is no try block.
                return capabilities?.Find((SkuCapability cap) => cap.name == "CpuArchitectureType")?.value;
            }
        }
    }

    public class AzureSnapshotTags
    {
        /// <summary>
        /// The JSON keys here, such as "CV-SubclientId" and "_GXMD_", differ from the C# names, so
        /// renaming a property does not change the wire format.
        /// </summary>
        [JsonProperty("CreatedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBy { get; set; }

        [JsonProperty("_GXMD_", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Gxmd { get; set; }

        [JsonProperty("Description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        [JsonProperty("CV-SubclientId", NullValueHandling = NullValueHandling.Ignore)]
        public string CvSubclientId { get; set; }

        [JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
    }

    /// <summary>
    /// Nested under AzureSnapshotProperties.CreationData.
    /// </summary>
    public class AzureSnapshotCreationData
    {
        [JsonProperty("createOption", NullValueHandling = NullValueHandling.Ignore)]
        public string CreateOption { get; set; }

        [JsonProperty("sourceResourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceResourceId { get; set; }

        [JsonProperty("sourceUniqueId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? SourceUniqueId { get; set; }
    }

    public class AzureSnapshotEncryption
    {
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
    }

    public class AzureSnapshotSku
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("tier", NullValueHandling = NullValueHandling.Ignore)]
        public string Tier { get; set; }
    }

    public class AzureSnapshotProperties
    {
        [JsonProperty("osType", NullValueHandling = NullValueHandling.Ignore)]
        public string OsType { get; set; }

        [JsonProperty("hyperVGeneration", NullValueHandling = NullValueHandling.Ignore)]
        public string HyperVGeneration { get; set; }

        [JsonProperty("creationData", NullValueHandling = NullValueHandling.Ignore)]
        public AzureSnapshotCreationData CreationData { get; set; }

        /// <summary>
        /// Nullable so that a key absent from the JSON stays null instead of reading as 0. Size is
        /// carried both in gigabytes and in bytes, and the two are not checked against each other.
        /// </summary>
        [JsonProperty("diskSizeGB", NullValueHandling = NullValueHandling.Ignore)]
        public long? DiskSizeGb { get; set; }

        [JsonProperty("encryption", NullValueHandling = NullValueHandling.Ignore)]
        public AzureSnapshotEncryption Encryption { get; set; }

        [JsonProperty("incremental", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Incremental { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the offset given in the JSON timestamp.
        /// </summary>
        [JsonProperty("timeCreated", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? TimeCreated { get; set; }

        [JsonProperty("provisioningState", NullValueHandling = NullValueHandling.Ignore)]
        public string ProvisioningState { get; set; }

        [JsonProperty("diskState", NullValueHandling = NullValueHandling.Ignore)]
        public string DiskState { get; set; }

        [JsonProperty("diskSizeBytes", NullValueHandling = NullValueHandling.Ignore)]
        public long? DiskSizeBytes { get; set; }

        [JsonProperty("uniqueId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? UniqueId { get; set; }
    }

    /// <summary>
    /// Top-level snapshot object. Tags, Sku and Properties stay null when their keys are absent, so
    /// callers must check them before reading nested values.
    /// </summary>
    public class AzureManagedSnapshot
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public AzureSnapshotTags Tags { get; set; }

        [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
        public AzureSnapshotSku Sku { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public AzureSnapshotProperties Properties { get; set; }
    }
}
