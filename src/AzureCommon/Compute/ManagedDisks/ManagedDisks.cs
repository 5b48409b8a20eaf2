/*
 * Defines the managed disk resource exchanged as JSON with the compute service, from the top-level
 * ManagedDisk down to its properties, creation data, SKU and encryption settings. JsonProperty
 * attributes map each member to its JSON name and leave nulls out, so a partly filled object
 * serializes to only the fields that were set. ManagedDisk.FromJSON and ToJSON are the entry and
 * exit points used by the disk REST operations. EncryptionSettingsCollection can also move its
 * on/off flag between the two JSON spellings, enabled and encryptionEnabled, before it is written.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq.JsonPath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.ManagedDisks
{
    /// <summary>
    /// SKU part of a disk; each field is omitted from JSON when null.
    /// </summary>
    public class DiskSku
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("tier", NullValueHandling = NullValueHandling.Ignore)]
        public string Tier { get; set; }
    }

    /// <summary>
    /// String constants for CreationData.CreateOption. That property is a plain string and is not
    /// checked against this list here.
    /// </summary>
    public class DiskCreateOption
    {
        public const string Attach = "Attach";
        public const string Copy = "Copy";
        public const string CopyStart = "CopyStart";
        public const string Empty = "Empty";
        public const string FromImage = "FromImage";
        public const string Import = "Import";
        public const string ImportSecure = "ImportSecure";
        public const string Restore = "Restore";
        public const string Upload = "Upload";
        public const string UploadPreparedSecure = "UploadPreparedSecure";
    }
    /// <summary>
    /// Data used when creating a disk.
    /// </summary>
    public class CreationData
    {
        /// <summary>
        /// CreateOption - This enumerates the possible sources of a disk's creation. Possible values include: 'Empty', 'Attach', 'FromImage', 
        ///     'Import', 'Copy', 'Restore', 'Upload', 'CopyStart', 'ImportSecure', 'UploadPreparedSecure'
        /// </summary>
        [JsonProperty("createOption", NullValueHandling = NullValueHandling.Ignore)]
        public string CreateOption { get; set; }

        [JsonProperty("imageReference", NullValueHandling = NullValueHandling.Ignore)]
        public ImageReference ImageReference { get; set; }

        /// <summary>
        /// Nullable, so an unset sector size is left out of the JSON instead of being sent as 0.
        /// </summary>
        [JsonProperty("logicalSectorSize", NullValueHandling = NullValueHandling.Ignore)]
        public int? LogicalSectorSize { get; set; }

        [JsonProperty("securityDataUri", NullValueHandling = NullValueHandling.Ignore)]
        public string SecurityDataUri { get; set; }

        [JsonProperty("sourceResourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceResourceId { get; set; }

        [JsonProperty("sourceUniqueId", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceUniqueId { get; set; }

        [JsonProperty("sourceUri", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceUri { get; set; }

        [JsonProperty("storageAccountId", NullValueHandling = NullValueHandling.Ignore)]
        public string StorageAccountId { get; set; }

        /// <summary>
        /// long? holds byte counts above the int limit of about 2 GiB, and null keeps the field out
        /// of the JSON.
        /// </summary>
        [JsonProperty("uploadSizeBytes", NullValueHandling = NullValueHandling.Ignore)]
        public long? UploadSizeBytes { get; set; }

    }


    /// <summary>
    /// The source image used for creating the disk.
    /// </summary>
    public class ImageReference
    {
        /// <summary>
        /// A relative uri containing either a Platform Image Repository or user
        /// image reference.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// If the disk is created from an image's data disk, this is an index that
        /// indicates which of the data disks in the image to use. For OS disks,
        /// this field is null. Default value: 0 .
        /// </summary>
        [JsonProperty("lun", NullValueHandling = NullValueHandling.Ignore)]
        public int Lun { get; set; }


    }

    public class BoolConverterSpecial : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var j = Newtonsoft.Json.Linq.JToken.FromObject(value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead
        {
            get { return base.CanRead; }
        }

        public override bool CanWrite
        {
            get { return base.CanWrite; }
        }


        /// <summary>
        /// Matches only the bool type exactly; bool? is a different Type and does not match.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(bool));
        }
    }


    /// <summary>
    /// Encryption settings that accept either spelling of the on/off flag: enabled maps to
    /// ManagedEnabled and encryptionEnabled maps to UnmanagedEnabled. Both flags are nullable, so
    /// an absent flag is distinct from false and is left out of JSON.
    /// </summary>
    public class EncryptionSettingsCollection
    {
        [JsonProperty("enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ManagedEnabled { get; set; }
        [JsonProperty("encryptionEnabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? UnmanagedEnabled { get; set; }
        [JsonProperty("encryptionSettings", NullValueHandling = NullValueHandling.Ignore)]
        public IList<EncryptionSettingsElement> EncryptionSettings { get; set; }
        [JsonProperty("encryptionSettingsVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string EncryptionSettingsVersion { get; set; }


        /// <summary>
        /// Folds the two flags into one answer: ManagedEnabled wins when present, then
        /// UnmanagedEnabled, otherwise false. For example, Managed null with Unmanaged true gives
        /// true, and Managed false with Unmanaged true gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsEnabled { get {
                if (!ManagedEnabled.HasValue && !UnmanagedEnabled.HasValue)
                    return false;

                if (!ManagedEnabled.HasValue)
                    return (bool) UnmanagedEnabled;

                return(bool) ManagedEnabled;
            } }

        /// <summary>
        /// Returns a collection that uses only the enabled spelling. If ManagedEnabled is already
        /// set, this same instance comes back unchanged, even if UnmanagedEnabled is also set.
        /// </summary>
        public EncryptionSettingsCollection ToManaged()
        {
            if (ManagedEnabled != null)
                return this;

            // The flag is moved on the object returned by DeepCopyObject, and none of this
            // instance's own fields are assigned. If both flags are null, the result has both
            // null.
            EncryptionSettingsCollection managedCopy = AzureUtils.DeepCopyObject<EncryptionSettingsCollection>(this);

            managedCopy.ManagedEnabled = UnmanagedEnabled;
            managedCopy.UnmanagedEnabled = null;

            return managedCopy;
        }
        /// <summary>
        /// Serializes with nulls and default values left out. With bAsManaged false, or when
        /// ManagedEnabled is already set, the object is written as it stands.
        /// </summary>
        public string ToJSON(bool bAsManaged = true)
        {
            // see if we need to convert unmanaged to managed
            if (bAsManaged)
            {
                // Same condition as ToManaged: the rewrite happens only when encryptionEnabled is
                // the sole flag. For example, Managed null with Unmanaged false writes
                // "enabled":false. False is still written because the default of bool? is null,
                // not false.
                if (ManagedEnabled == null && UnmanagedEnabled != null)
                {
                    EncryptionSettingsCollection managedCopy = AzureUtils.DeepCopyObject<EncryptionSettingsCollection>(this);

                    managedCopy.ManagedEnabled = UnmanagedEnabled;
                    managedCopy.UnmanagedEnabled = null;

                    return Newtonsoft.Json.JsonConvert.SerializeObject(managedCopy,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            DefaultValueHandling = DefaultValueHandling.Ignore,
                        });
                }
            }


            // Reached when no rewrite is needed, so both spellings are written exactly as set,
            // including both at once.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                });
        }
    }


    /// <summary>
    /// One entry of the encryptionSettings list, pairing a disk encryption key with a
    /// key-encryption key. Each sub-object is omitted when null.
    /// </summary>
    public class EncryptionSettingsElement
    {
        [JsonProperty("diskEncryptionKey", NullValueHandling = NullValueHandling.Ignore)]
        public DiskEncryptionKey DiskEncryptionKey { get; set; }

        [JsonProperty("keyEncryptionKey", NullValueHandling = NullValueHandling.Ignore)]
        public KeyEncryptionKey KeyEncryptionKey { get; set; }
    }

    /// <summary>
    /// Locates the disk key as a secret: the vault is given by SourceVault and the secret by its
    /// address.
    /// </summary>
    public class DiskEncryptionKey
    {
        [JsonProperty("sourceVault", NullValueHandling = NullValueHandling.Ignore)]
        public SourceVault SourceVault { get; set; }

        [JsonProperty("secretUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string SecretUrl { get; set; }
    }


    /// <summary>
    /// Same shape as DiskEncryptionKey, except keyUrl names a key instead of a secret.
    /// </summary>
    public class KeyEncryptionKey
    {
        [JsonProperty("sourceVault", NullValueHandling = NullValueHandling.Ignore)]
        public SourceVault SourceVault { get; set; }

        [JsonProperty("keyUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyUrl { get; set; }
    }

    /// <summary>
    /// Disk resource properties.
    /// </summary>
    public class Properties
    {
        [JsonProperty("osType", NullValueHandling = NullValueHandling.Ignore)]
        public string OSType { get; set; }

        /// <summary>
        /// HyperVGeneration - The hypervisor generation of the Virtual Machine.
        /// Applicable to OS disks only. Possible values include: 'V1', 'V2'
        /// </summary>
        [JsonProperty("hyperVGeneration", NullValueHandling = NullValueHandling.Ignore)]
        public string HyperVGeneration { get; set; }

        [JsonProperty("purchasePlan", NullValueHandling = NullValueHandling.Ignore)]
        public Models.PurchasePlan PurchasePlan { get; set; }

        /// <summary>
        /// A non-nullable bool, so NullValueHandling never applies to it. Under
        /// DefaultValueHandling.Ignore in the ToJSON methods here, false is dropped and only true
        /// is written.
        /// </summary>
        [JsonProperty("supportsHibernation", NullValueHandling = NullValueHandling.Ignore)]
        public bool SupportsHibernation { get; set; }

        [JsonProperty("securityProfile", NullValueHandling = NullValueHandling.Ignore)]
        public DiskSecurityProfile SecurityProfile { get; set; }

        [JsonProperty("creationData", NullValueHandling = NullValueHandling.Ignore)]
        public CreationData CreationData { get; set; }

        /// <summary>
        /// An int, so 0 counts as the default and the ToJSON methods leave it out. A spec with no
        /// size set sends no diskSizeGB.
        /// </summary>
        [JsonProperty("diskSizeGB", NullValueHandling = NullValueHandling.Ignore)]
        public int DiskSizeGB { get; set; }

        [JsonProperty("diskState", NullValueHandling = NullValueHandling.Ignore)]
        public string DiskState { get; set; }

        /// <summary>
        /// When a disk is serialized, this member goes through the ordinary serializer, so
        /// EncryptionSettingsCollection.ToJSON and its flag rewrite are not applied.
        /// </summary>
        [JsonProperty("encryptionSettingsCollection", NullValueHandling = NullValueHandling.Ignore)]
        public EncryptionSettingsCollection EncryptionSettingsCollection { get; set; }


        [JsonProperty("encryption", NullValueHandling = NullValueHandling.Ignore)]
        public Encryption Encryption { get; set; }

        [JsonProperty("timeCreated", NullValueHandling = NullValueHandling.Ignore)]
        public string TimeCreated { get; set; }

        [JsonProperty("provisioningState", NullValueHandling = NullValueHandling.Ignore)]
        public string ProvisioningState { get; set; }

        [JsonProperty("diskAccessId", NullValueHandling = NullValueHandling.Ignore)]
        public string DiskAccessId { get; set; }

        [JsonProperty("supportedCapabilities", NullValueHandling = NullValueHandling.Ignore)]
        public SupportedCapabilities SupportedCapabilities { get; set; }

        /// <summary>
        /// Writes only the properties block. DefaultValueHandling.Ignore drops nulls as well as
        /// zero and false values. For example, DiskSizeGB 0 and SupportsHibernation false produce
        /// neither field.
        /// </summary>
        public string ToJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this,
                new JsonSerializerSettings
                {
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                });
        }
    }

    /// <summary>
    /// Top-level disk resource, sent to and received from the service. The block comment below
    /// shows the full JSON shape that these members mirror.
    /// </summary>
    public class ManagedDisk
    {
        /*
      {
        "managedBy": "string",
        "sku": {
          "name": "string",
          "tier": "string"
        },
        "properties": {
          "osType": {},
          "hyperVGeneration": {},
          "purchasePlan": {
            "name": "string",
            "publisher": "string",
            "product": "string",
            "promotionCode": "string"
          },
          "supportsHibernation": "boolean",
          "securityProfile": {
            "securityType": "string"
          },
          "creationData": {
            "createOption": {},
            "storageAccountId": "string",
            "imageReference": {
              "id": "string",
              "lun": "int"
            },
            "sourceUri": "string",
            "sourceResourceId": "string",
            "sourceUniqueId": "string",
            "uploadSizeBytes": "string",
            "logicalSectorSize": "int",
            "securityDataUri": "string"
          },
          "diskSizeGB": "integer",
          "diskState": {},
          "encryptionSettingsCollection": {
            "enabled": "boolean",
            "encryptionSettings": [
              {
                "diskEncryptionKey": {
                  "sourceVault": {
                    "id": "string"
                  },
                  "secretUrl": "string"
                },
                "keyEncryptionKey": {
                  "sourceVault": {
                    "id": "string"
                  },
                  "keyUrl": "string"
                }
              }
            ],
            "encryptionSettingsVersion": {}
          },
          "encryption": {
            "type": "string",
            "diskEncryptionSetId": "string"
          },
          "timeCreated": {},
          "provisioningState": {},
          "diskAccessId": "string",
          "supportedCapabilities": {
            "diskControllerTypes": {}
          }
        },
        "type": {},
        "location": {},
        "tags": {},
        "id": {},
        "name": {},
        "zones": []
      }
        */



        [JsonProperty("managedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string ManagedBy { get; set; }

        [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
        public DiskSku Sku { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Properties Properties { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        /// <summary>
        /// A null dictionary is omitted, but an empty one is still written as {}, because only null
        /// is the default for this type.
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("zones", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Zones { get; set; }

        /// <summary>
        /// Computed from Id with AzureUtils on each read and not stored. JsonIgnore keeps it out of
        /// both serialization and parsing.
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup { get {
                return AzureUtils.GetResourceGroupFromResourceId(Id);
            }
        }


        /// <summary>
        /// Parses the text as a JSON object first, so invalid JSON or a top-level array throws
        /// here. The disk REST operations catch that exception and report false.
        /// </summary>
        public static ManagedDisk FromJSON(string jsonString)
        {

            var jObj = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

            return jObj?.ToObject<ManagedDisk>() ?? null;

        }

        /// <summary>
        /// Serializes the whole disk with default values ignored. Beyond the attribute-based null
        /// handling, this also drops zero numbers and false flags anywhere in the tree, such as an
        /// ImageReference.Lun of 0.
        /// </summary>
        public String ToJSON()
        {
            var serializerSettings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(this, serializerSettings);
        }
    }
}
