/*
 * Maps between the EResourceType enum and the Azure resource-type strings found in resource JSON,
 * in both directions, and supplies two Newtonsoft converters built on that mapping.
 * ConvertResourceTypeToString returns the exact mixed-case provider form.
 * ConvertStringToResourceType lowercases its input first, so matching ignores case.
 * ResourceTypeConverter is attached by attribute to DefaultData.Type, so the "type" field of a
 * query row becomes an enum value on read and a provider string on write. KeyValueConverter reads
 * a two-element JSON array into a KeyValuePair and writes a pair as a one-property JSON object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AzureSDKWrapper.ResourceGraph {

    public class Converters {
        /// <summary>
        /// Each mapped enum member has exactly one string here. For a round trip, every string must
        /// also appear in lowercase as a case in ConvertStringToResourceType, so adding an enum
        /// member means adding it to both switches.
        /// </summary>
        public static string ConvertResourceTypeToString(EResourceType resourceType)
        {
            switch (resourceType)
            {
                case EResourceType.VirtualNetwork:
                    return "Microsoft.Network/virtualNetworks";
                case EResourceType.PublicIPAddress:
                    return "Microsoft.Network/publicIPAddresses";
                case EResourceType.VirtualMachine:
                    return "Microsoft.Compute/virtualMachines";
                case EResourceType.VirtualMachineClassic:
                    return "Microsoft.ClassicCompute/virtualMachines";
                case EResourceType.StorageAccount:
                    return "Microsoft.Storage/storageAccounts";
                case EResourceType.StorageAccountClassic:
                    return "Microsoft.ClassicStorage/storageAccounts";
                case EResourceType.VirtualNetworkClassic:
                    return "Microsoft.ClassicNetwork/virtualNetworks";
                case EResourceType.KeyVault:
                    return "Microsoft.KeyVault/vaults";
                case EResourceType.ManagedSnapshots:
                    return "Microsoft.Compute/snapshots";
                case EResourceType.ManagedDisk:
                    return "Microsoft.Compute/disks";
                case EResourceType.RestorePointCollection:
                    return "Microsoft.Compute/restorePointCollections";
                case EResourceType.ProximityPlacementGroup:
                    return "Microsoft.Compute/proximityPlacementGroups";
                case EResourceType.ApplicationSecurityGroup:
                    return "Microsoft.Network/applicationSecurityGroups";
                case EResourceType.AvailabilitySet:
                    return "Microsoft.Compute/availabilitySets";
            }
            // Unknown, and any member without a case, ends here with an empty string, so writing
            // an Unknown type produces an empty "type" value rather than an exception.
            return "";
        }

        /// <summary>
        /// Conver Azure string resource type to EResourceType
        /// </summary>
        /// <param name="resourceType">String resource type from Azure</param>
        /// <returns>Resource type of type EResourceType</returns>
        public static EResourceType ConvertStringToResourceType(string resourceType)
        {
            // Lowercasing makes the match ignore case. For example, "Microsoft.Compute/Disks"
            // becomes "microsoft.compute/disks" and yields ManagedDisk. A null argument throws
            // NullReferenceException at this call.
            switch (resourceType.ToLower())
            {
                case "microsoft.network/virtualnetworks":
                    return EResourceType.VirtualNetwork;
                case "microsoft.network/publicipaddresses":
                    return EResourceType.PublicIPAddress;
                case "microsoft.compute/virtualmachines":
                    return EResourceType.VirtualMachine;
                case "microsoft.classiccompute/virtualmachines":
                    return EResourceType.VirtualMachineClassic;
                case "microsoft.storage/storageaccounts":
                    return EResourceType.StorageAccount;
                case "microsoft.classicstorage/storageaccounts":
                    return EResourceType.StorageAccountClassic;
                case "microsoft.classicnetwork/virtualnetworks":
                    return EResourceType.VirtualNetworkClassic;
                case "microsoft.keyvault/vaults":
                    return EResourceType.KeyVault;
                case "microsoft.compute/snapshots":
                    return EResourceType.ManagedSnapshots;
                case "microsoft.compute/disks":
                    return EResourceType.ManagedDisk;
                case "microsoft.compute/restorepointcollections":
                    return EResourceType.RestorePointCollection;
                case "microsoft.compute/proximityplacementgroups":
                    return EResourceType.ProximityPlacementGroup;
                case "microsoft.network/applicationsecuritygroups":
                    return EResourceType.ApplicationSecurityGroup;
                case "microsoft.compute/availabilitysets":
                    return EResourceType.AvailabilitySet;
            }

            // Any type not listed, such as "Microsoft.Web/sites", maps to Unknown instead of
            // failing, so rows for unsupported resources still deserialize.
            return EResourceType.Unknown;
        }

        /// <summary>
        /// Newtonsoft converter to parse EResourceType from resource's JSON response
        /// </summary>
        public class ResourceTypeConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // This check claims only string targets. When the converter is applied through a
                // JsonConverter attribute, as on DefaultData.Type, Newtonsoft uses it for that
                // property without consulting this check.
                return (objectType == typeof(string));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                                                                JsonSerializer serializer)
            {
                // The current token's value is cast straight to string, so the JSON field must be
                // a string token. The lookup itself never throws for unrecognised text; it returns
                // Unknown.
                return Converters.ConvertStringToResourceType((string)reader.Value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // The unboxing cast requires the boxed value to be an EResourceType. The enum is
                // then written in its provider string form, for example VirtualMachine as
                // "Microsoft.Compute/virtualMachines".
                EResourceType type = (EResourceType)value;
                writer.WriteValue(Converters.ConvertResourceTypeToString(type));
            }
        }

        /// <summary>
        /// Newtonsoft converter to parse KeyValuePair<> from JSON object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class KeyValueConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // Matches only a KeyValuePair with a string key and the same T this converter was
                // built with, for example KeyValueConverter<string> for TagData.TagPair.
                return (objectType == typeof(System.Collections.Generic.KeyValuePair<string, T>));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                                                                JsonSerializer serializer)
            {
                // A JSON null yields null before any further token is consumed.
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                System.Collections.Generic.KeyValuePair<string, T> keyValuePair;

                string key = null;
                T value = default(T);

                // The reader starts on the pair's opening token, and each Read advances exactly
                // one token. The expected input is therefore a two-element array such as ["env",
                // "prod"], read as key "env" and then value "prod".
                reader.Read();
                if (reader.TokenType != JsonToken.EndArray)
                {
                    key = (string)reader.Value;
                }

                reader.Read();
                if (reader.TokenType != JsonToken.EndArray)
                {
                    // This is an unboxing cast of the raw token value, so T must equal the CLR
                    // type Newtonsoft produced for that token. JSON integers arrive as long, so
                    // KeyValueConverter<int> would throw InvalidCastException on ["n", 5].
                    value = (T)reader.Value;
                }

                // The third token must close the array. A longer array such as ["a", "b", "c"]
                // reaches a value here and throws JsonSerializationException.
                reader.Read();
                if (reader.TokenType != JsonToken.EndArray)
                {
                    throw new JsonSerializationException("Not a valid key value pair");
                }

                keyValuePair = new KeyValuePair<string, T>(key, value);

                return keyValuePair;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                System.Collections.Generic.KeyValuePair<string, T> keyValuePair = (System.Collections.Generic.KeyValuePair<string, T>)value;
                // Writes an object rather than an array. The key becomes the property name, and
                // the value is first serialized to JSON text and then written as a string, so
                // ("env", "prod") becomes {"env":"\"prod\""}.
                writer.WriteStartObject();
                writer.WritePropertyName(keyValuePair.Key);
                writer.WriteValue(JsonConvert.SerializeObject(keyValuePair.Value));
                writer.WriteEndObject();
            }
        }


    }
}
