/*
 * Turns a saved VM configuration in JSON into an AzureVMConfiguration object, first rebuilding
 * older layouts into the current one. FromJSON reads the schema version and sends any version
 * below 3 through ConvertLegacyConfig. ConvertLegacyConfig copies the leading root properties into
 * a new "virtualMachine" object. It then walks the remaining legacy siblings in order and hands
 * each one to a converter for networks, disks (with encryption keys), schedules or availability
 * sets. The network converter advances the shared walking token past the public IP properties it
 * consumes. GetSourceDiskDetailFromConfigJSON runs FromJSON and then picks one managed disk by
 * resource ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Network.Models;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups;
using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.DevTestLab.Schedules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper
{
    /// <summary>
    /// Serialized shape of a VM configuration. Properties marked to ignore nulls are left out of
    /// the JSON when unset, so a configuration holding only a VM writes just "configSchemaVersion"
    /// and "virtualMachine".
    /// </summary>
    public class AzureVMConfiguration
    {
    #region Properties
       /// <summary>
       /// Instances built in code carry "3". A deserialized instance takes whatever the JSON holds,
       /// including the "4" that ConvertLegacyConfig writes.
       /// </summary>
       [JsonProperty("configSchemaVersion")]
       public string ConfigSchemaVersion { get; set; } = "3";

       [JsonProperty("virtualMachine", NullValueHandling = NullValueHandling.Ignore)]
       public VirtualMachine VirtualMachine { get; set; }

       [JsonProperty("networkInterfaces", NullValueHandling = NullValueHandling.Ignore)]
       public List<AzureCommon.Network.Models.NetworkInterface> NetworkInterfaces { get; set; }

       [JsonProperty("schedule", NullValueHandling = NullValueHandling.Ignore)]
       public Schedule Schedule { get; set; }

       /// <summary>
       /// One entry per disk. Encryption settings converted from a legacy layout sit inside each
       /// entry's managed or unmanaged disk part.
       /// </summary>
       [JsonProperty("diskDetails", NullValueHandling = NullValueHandling.Ignore)]
       public List<AzureDiskDetail> DiskDetails { get; set; }

       [JsonProperty("availabilitySet", NullValueHandling = NullValueHandling.Ignore)]
       public AvailabilitySet AvailabilitySet { get; set; }

       [JsonProperty("proximityPlacementGroup", NullValueHandling = NullValueHandling.Ignore)]
       public ProximityPlacementGroup ProximityPlacementGroup { get; set; }

       [JsonProperty("virtualNetwork", NullValueHandling = NullValueHandling.Ignore)]
       public VirtualNetwork VirtualNetwork { get; set; }

       [JsonProperty("networkSecurityGroups", NullValueHandling = NullValueHandling.Ignore)]
       public List<AzureCommon.Network.Models.NetworkSecurityGroup> NetworkSecurityGroups { get; set; }

       /// <summary>
       /// Not serialized. FromJSON fills it with the current-layout JSON the object was built from,
       /// which for a legacy input is the converted text rather than the caller's string.
       /// </summary>
       [JsonIgnore]
       public string ConfigJson { get; set; }
       #endregion

       #region Constructors
       public AzureVMConfiguration()
       {

       }

       /// <summary>
       /// A null vmInfo leaves an empty configuration whose only value is the default schema
       /// version "3".
       /// </summary>
       public AzureVMConfiguration(SVMInfoLib vmInfo)
       {
           if (vmInfo == null)
           {
               return;
           }

           this.VirtualMachine = AzureUtils.VMInfoLibToVirtualMachine(vmInfo);
       }
       #endregion

       /// <summary>
       /// Reads only the root "configSchemaVersion" property. A missing property yields 0, so a
       /// legacy file with no version field is treated as older than 3 and gets converted.
       /// </summary>
       private static int GetConfigSchemaVersion(string configJson)
        {
            // Comments and line info are dropped because only one root value is needed here.
            JsonLoadSettings loadSettings = new JsonLoadSettings()
            {
                CommentHandling = CommentHandling.Ignore,
                LineInfoHandling = LineInfoHandling.Ignore
            };

            // The indexer returns null for a missing key, and "?? 0" swaps in a token holding 0.
            // The explicit int cast accepts a number or a numeric string, so both 3 and "3" give
            // 3.
            int schemaVersion = (int)(JObject.Parse(configJson, loadSettings)["configSchemaVersion"] ?? 0);

            AzureLoggerSingleton.Instance.Debug(nameof(GetConfigSchemaVersion), "Using vm config version [{0}]", schemaVersion);

            return schemaVersion;
        }

        /// <summary>
        /// Convert a legacy VM configuration to the latest schema version of AzureVMConfiguration class
        /// </summary>
        /// <param name="configJson">Old VM config JSON</param>
        /// <param name="oldVersion">VM config version of supplied config JSON</param>
        /// <returns>JSON string of latest schema version</returns>
        public static string ConvertLegacyConfig(string configJson, int oldVersion)
        {
            const string LogTag = nameof(ConvertLegacyConfig);

            AzureLoggerSingleton.Instance.Debug(LogTag, "Converting legacy vm config json version [{0}] to version [{1}]", oldVersion, "3");

            // The legacy tree is only read. New tokens are built under newConfigRoot, and the
            // legacy root is walked again later by sibling links.
            JObject legacyConfigRoot = JObject.Parse(configJson);

            // Create the current root 
            JObject newConfigRoot = new JObject();

            // The rebuilt root is tagged "4", which is not below 3. Parsing the result again
            // through FromJSON therefore does not convert it a second time.
            newConfigRoot.Add("configSchemaVersion", "4");

            // Every legacy root property that appears before the first property in legacyRootProps
            // is treated as a VM property and copied under this object.
            newConfigRoot.Add("virtualMachine", new JObject());
            JObject vmRootJObj = (JObject)newConfigRoot["virtualMachine"];

            // These names mark where the legacy non-VM section of the root begins. "disks" is only
            // a marker: the switch below has no case for it, and its content is read by
            // ConvertLegacyEncryptionDetails straight from the root.
            List<string> legacyRootProps = new List<string>()
            {
                "configSchemaVersion",
                "networks",
                "diskDetails",
                "disks", // Used when a legacy root did not explicitly have a disk details element
                "powerSchedule"
            };

            // Holds the first marker property found. From there the while loop walks forward with
            // Next, so order in the legacy file decides which properties are copied and which are
            // converted.
            JToken childOfLegacy = null;
            foreach (JToken child in legacyConfigRoot.Children())
            {
                // A root child's Path equals its property name, so this is an exact,
                // case-sensitive name match.
                bool isLegacyChild = legacyRootProps.Exists(propName => child.Path == propName);

                if (isLegacyChild)
                {
                    childOfLegacy = child;
                    break;
                }
                else
                {
                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Adding legacy config vm property [{child.Path}] to current vm config");

                    // The legacy root keeps its children while they are added here, so the walk
                    // still works from the stopping point.
                    vmRootJObj.Add(child);
                }
            }

            // Go back through the children but from the 1st legacy one found
            while (childOfLegacy != null)
            {
                // Each pass handles one sibling. A converter may move the token forward itself, as
                // the network converter does for public IP properties, and the Next at the bottom
                // then continues after what it consumed.
                AzureLoggerSingleton.Instance.Debug(LogTag, $"Evaluating legacy config property [{childOfLegacy.Path}] for conversion");

                // Only properties at or after the first marker reach this switch. An
                // "availabilitySet" or "schedules" that comes earlier in the file has already been
                // copied under virtualMachine instead.
                switch (childOfLegacy.Path)
                {
                    case "networks":
                        // The token is passed by ref so the network converter can consume the
                        // "Public IP Address", "Domain Name Label", "FQDN", "Reverse FQDN" and
                        // "Public IP Allocation Type" siblings that follow "networks".
                        ConvertLegacyNetworkConfig(legacyConfigRoot, ref childOfLegacy, out JArray networkInterfacesJObj);

                        newConfigRoot["networkInterfaces"] = networkInterfacesJObj;

                        break;

                    case "powerSchedule":
                        // The V2 schedule converter copies the value only when oldVersion is
                        // exactly 2. For any other version the "schedule" property is set to null.
                        ConvertLegacyPowerScheduleConfigV2(configJson, oldVersion, childOfLegacy, out JObject scheduleJObj);

                        newConfigRoot["schedule"] = scheduleJObj;

                        break;

                    case "schedules":
                        // Only the first element of the legacy "schedules" array is kept, wrapped
                        // as {"properties": element}.
                        ConvertLegacyPowerScheduleConfigV1(configJson, oldVersion, childOfLegacy, out JObject scheduleV1JObj);

                        newConfigRoot["schedule"] = scheduleV1JObj;

                        break;

                    case "diskDetails":
                        // The converter also reads the root's "disks" property to add encryption
                        // keys to the matching disks.
                        ConvertLegacyDiskDetailsConfig(childOfLegacy, out JArray diskDetailsJObj);
                        
                        newConfigRoot["diskDetails"] = diskDetailsJObj;

                        break;
                    
                    case "availabilitySet":
                        ConvertLegacyAvailabilitySetConfig(childOfLegacy, out JObject availabilitySetJObj);

                        newConfigRoot["availabilitySet"] = availabilitySetJObj;

                        break;

                    case "configSchemaVersion":
                        // Just skip over this one
                        break;

                    default:
                        // This catches "disks", any public IP property the network converter did
                        // not consume (for example one out of the expected order), and unknown
                        // names. None of these are carried into the new configuration.
                        AzureLoggerSingleton.Instance.Debug(LogTag, $"ignoring legacy config property [{childOfLegacy.Path}] for conversion (it may have already been converted)");
                        break;
                }

                // Moves to the next sibling, or to null after the last one, which ends the loop.
                childOfLegacy = childOfLegacy.Next;
            }

            // Compact output. The null-ignore setting does not remove null entries already stored
            // in the JObject.
            return JsonConvert.SerializeObject(newConfigRoot, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Reads the root's first property whose name contains "disks". Its value is either a JSON
        /// string holding a disk array or the array itself. Each disk's legacy encryption settings
        /// are copied onto the AzureDiskDetail with the same name. Returns true whenever both lists
        /// exist and diskDetails is non-empty, even when no name matched.
        /// </summary>
        protected static bool ConvertLegacyEncryptionDetails(JToken rootConfigToken, List<AzureDiskDetail> diskDetails)
        {
            const string LogTag = nameof(ConvertLegacyEncryptionDetails);

            List<SDiskInfoLib> legacyDiskInfoListSDK = null;
            // A substring test, so any root property whose name contains "disks" qualifies. Only
            // the first match is used.
            var legacyDiskInfo = rootConfigToken.Children().Where(child => child.Path.Contains("disks"));
            if (legacyDiskInfo.Count() > 0)
            {

                // For a root JProperty the Value is the disk list, or a string that contains one.
                JToken legacyEncryptionDetailsToken = (legacyDiskInfo.First() as JProperty)?.Value;
                // Some legacy files store the disk list as escaped JSON text. This text is parsed
                // once more before binding.
                if (legacyEncryptionDetailsToken.Type == JTokenType.String)
                {
                    legacyDiskInfoListSDK = JToken.Parse(legacyEncryptionDetailsToken.ToString())?.ToObject<List<SDiskInfoLib>>();
                }
                else
                {
                    legacyDiskInfoListSDK = (legacyEncryptionDetailsToken as JArray)?.ToObject<List<SDiskInfoLib>>();
                }

                // A value that is neither an array nor a string holding one leaves the list null.
                // The error is only logged, and the method then returns false below.
                if (legacyDiskInfoListSDK == null)
                {
                    AzureLoggerSingleton.Instance.Error(LogTag, $"Could not convert legacy encryption details");
                }
            }

            if (diskDetails.Count > 0 && legacyDiskInfoListSDK != null)
            {
                foreach (var diskDetail in diskDetails)
                {
                    // Matches by exact, case-sensitive name (strName against DiskName). A disk
                    // without a match, or with a match that has no encryption settings, is left
                    // unchanged.
                    SDiskInfoLib legacyDiskInfoSDK = legacyDiskInfoListSDK.Find(element => element.strName == diskDetail.DiskName);
                    if (legacyDiskInfoSDK?.encryptionSettings != null)
                    {
                        var encryptionSettingsCollection = new EncryptionSettingsCollection
                        {
                            EncryptionSettings = new List<EncryptionSettingsElement>()
                                {
                                    new EncryptionSettingsElement()
                                    {
                                        DiskEncryptionKey = new DiskEncryptionKey()
                                        {
                                            SecretUrl = legacyDiskInfoSDK.encryptionSettings.diskEncryptionKey.strId,
                                            SourceVault = new SourceVault()
                                            {
                                                Id = legacyDiskInfoSDK.encryptionSettings.diskEncryptionKey.strVaultId
                                            },
                                        },
                                        KeyEncryptionKey = legacyDiskInfoSDK.encryptionSettings.keyEncryptionKey == null ? null : new KeyEncryptionKey()
                                        {
                                            KeyUrl = legacyDiskInfoSDK.encryptionSettings.keyEncryptionKey.strId,
                                            SourceVault = new SourceVault()
                                            {
                                                Id = legacyDiskInfoSDK.encryptionSettings.keyEncryptionKey.strVaultId
                                            },
                                        },
                                    }
                                }
                        };

                        // The same settings object goes to whichever disk form the detail uses.
                        // The enabled flag is set only for that form, ManagedEnabled or
                        // UnmanagedEnabled.
                        if (diskDetail.IsManagedDisk)
                        {
                            encryptionSettingsCollection.ManagedEnabled = true;
                            diskDetail.ManagedDisk.Properties.EncryptionSettingsCollection = encryptionSettingsCollection;
                        }
                        else
                        {
                            encryptionSettingsCollection.UnmanagedEnabled = true;
                            diskDetail.UnmanagedDisk.EncryptionSettingsCollection = encryptionSettingsCollection;
                        }
                    }

                }

                AzureLoggerSingleton.Instance.Debug(LogTag, "Converted legacy encryption details");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds AzureDiskDetail entries from the "diskDetails" property, then attaches encryption
        /// keys from the sibling "disks" property. The array is returned through the out parameter.
        /// An empty list gives false and a null array.
        /// </summary>
        protected static bool ConvertLegacyDiskDetailsConfig(JToken configToken, out JArray diskDetailsJObj)
        {
            diskDetailsJObj = null;

            List<AzureDiskDetail> diskDetails = new List<AzureDiskDetail>();

            // On a JProperty, Children() gives its single value (the array), and the second
            // Children() gives the array elements. Each element must bind to SDiskInfoLib.
            foreach (JToken legacyConfigChild in configToken.Children().First().Children())
            {
                AzureDiskDetail diskDetail = AzureDiskDetail.FromSDiskInfoLib(legacyConfigChild.ToObject<SDiskInfoLib>());

                diskDetails.Add(diskDetail);
            }

            if (diskDetails?.Count > 0)
            {
                AzureLoggerSingleton.Instance.Debug(nameof(ConvertLegacyDiskDetailsConfig), "Converted legacy disk details");

                // The parent of the "diskDetails" property is the legacy root, which is where the
                // "disks" property lives. The encryption result is not checked, and the disk list
                // is returned either way.
                ConvertLegacyEncryptionDetails(configToken.Parent, diskDetails);

                // Serialized after the encryption step, so keys added there are part of the
                // output.
                diskDetailsJObj = JArray.FromObject(diskDetails);

                return true;
            }

            AzureLoggerSingleton.Instance.Error(nameof(ConvertLegacyDiskDetailsConfig), "Could not convert legacy disk details");

            return false;
        }
        
        /// <summary>
        /// Chooses the V1 or V2 network converter from the shape of the first legacy network. The
        /// result becomes an ARM-style NetworkInterface list. The first interface then gets any
        /// public IP properties that follow "networks" in the root. configToken is moved to the
        /// last property consumed so the caller's walk skips those properties.
        /// </summary>
        protected static bool ConvertLegacyNetworkConfig(JToken oldConfig, ref JToken configToken, out JArray networkInterfacesJObj)
        {
            const string LogTag = nameof(ConvertLegacyNetworkConfig);
            networkInterfacesJObj = null;

            AzureLoggerSingleton.Instance.Debug(LogTag, $"Checking for legacy network config version for [{configToken.Path}]");

            // Reads "networks" from the legacy root rather than from configToken. Both point to
            // the same array when called from ConvertLegacyConfig.
            JArray legacyNetConfig = oldConfig.SelectToken("networks") as JArray;

            bool success = false;

            // A missing, non-array or empty "networks" value skips conversion. The method then
            // logs and returns false with a null array.
            if (legacyNetConfig?.Count > 0)
            {
                List<AzureCommon.Network.Models.NetworkInterface> networkInterfaces = null;

                // Only the first element decides the layout for all of them. A property named
                // exactly "IpConfigurations" picks V1, and anything else picks V2.
                if (legacyNetConfig[0].SelectToken("IpConfigurations") != null)
                {
                    // Legcacy network arrangement was V1 with single ip configuration per network 
                    success = ConvertLegacyNetworkConfigV1(configToken, out networkInterfaces);
                }
                else
                {
                    // Legcacy network arrangement was V2 with multiple ip configurations per network 
                    success = ConvertLegacyNetworkConfigV2(configToken, out networkInterfaces);
                }

                // The public IP values below are written only to the first interface's first IP
                // configuration, and only when that configuration already has a public IP object.
                if (success && networkInterfaces.Count > 0)
                {
                    // Manage the adding of legacy Public IP adresses and it's properties to the 1st ARM network config.
                    AzureCommon.Network.Models.NetworkInterface firstNetworkInterface = networkInterfaces.First();

                    // Manage the presence of additional legacy VM root level properties that must be added to each of the
                    // ARM properties 
                    // Currently this was the case of Public IP address properties
                    if ((configToken.Next as JProperty)?.Name == "Public IP Address")
                    {
                        // Moves the shared token first, so the caller skips "Public IP Address"
                        // even if the checks below find nothing to fill.
                        configToken = configToken.Next;

                        // When the first interface has no IP configuration or no public IP, the
                        // consumed siblings are dropped. The token still points at "Public IP
                        // Address", so later DNS properties fall through to the caller's default
                        // case.
                        if (firstNetworkInterface.Properties?.IpConfigurations?.Count > 0)
                        {
                            // Both converters give a non-null Properties object to every public IP
                            // they create, so the assignments below have a target.
                            if (firstNetworkInterface.Properties?.IpConfigurations?[0].Properties?.PublicIPAddress != null)
                            {
                                // We are ensured to have 1 in RM so were okay
                                AzureCommon.Network.Models.PublicIPAddress legacyPublicIpAddress = firstNetworkInterface.Properties.IpConfigurations[0].Properties.PublicIPAddress;

                                AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy network config property [{(configToken as JProperty)?.Name}]");

                                // Add Public IP address to current v3 PublicIpAddressFormat object
                                legacyPublicIpAddress.Properties.IpAddress = (string)(configToken as JProperty).Value;

                                // The three DNS values are gathered first and applied as one
                                // DnsSettings object. A field whose legacy property is absent
                                // stays null inside that object.
                                string domainNameLabel = null;
                                string fqdn = null;
                                string reverseFqdn = null;
                                bool isDnsSettingsChanged = false;

                                // Convert legacy Domain Name Label  to DnsSettings
                                if ((configToken.Next as JProperty)?.Name == "Domain Name Label")
                                {
                                    // The chain only goes forward while each expected name is the
                                    // immediate next sibling. Example: root order "networks",
                                    // "Public IP Address", "FQDN" skips the label check, takes
                                    // FQDN, and leaves DomainNameLabel null.
                                    configToken = configToken.Next;

                                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy network config property [{(configToken as JProperty)?.Name}]");

                                    domainNameLabel = (string)(configToken as JProperty).Value;

                                    isDnsSettingsChanged = true;
                                }

                                // Convert legacy FQDN to DnsSettings
                                if ((configToken.Next as JProperty)?.Name == "FQDN")
                                {
                                    configToken = configToken.Next;

                                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy network config property [{(configToken as JProperty)?.Name}]");

                                    fqdn = (string)(configToken as JProperty).Value;

                                    isDnsSettingsChanged = true;

                                }

                                // Convert legacy Reverse FQDN to DnsSettings
                                if ((configToken.Next as JProperty)?.Name == "Reverse FQDN")
                                {
                                    configToken = configToken.Next;

                                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy network config property [{(configToken as JProperty)?.Name}]");

                                    reverseFqdn = (string)(configToken as JProperty).Value;

                                    isDnsSettingsChanged = true;
                                }

                                // Convert legacy Public IP Allocation Type  to PublicIPAddressFormat
                                if ((configToken.Next as JProperty)?.Name == "Public IP Allocation Type")
                                {
                                    // The allocation type goes onto the public IP properties
                                    // directly, not into DnsSettings, so it alone does not create
                                    // DnsSettings.
                                    configToken = configToken.Next;

                                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy network config property [{(configToken as JProperty)?.Name}]");

                                    legacyPublicIpAddress.Properties.PublicIPAllocationMethod = (string)(configToken as JProperty).Value;
                                }

                                // DnsSettings is created only when at least one DNS property was
                                // found. Otherwise the public IP's existing DnsSettings is kept.
                                if (isDnsSettingsChanged)
                                {
                                    legacyPublicIpAddress.Properties.DnsSettings = new PublicIPAddressDnsSettings()
                                    {
                                        DomainNameLabel = domainNameLabel,
                                        Fqdn = fqdn,
                                        ReverseFqdn = reverseFqdn

                                    };
                                }
                            }
                        }
                    }

                    // Serialized after the public IP changes, so they are part of the returned
                    // array.
                    networkInterfacesJObj = JArray.FromObject(networkInterfaces);
                    
                    return true;
                }
            }

            // Reached when "networks" is empty or a converter produced no interfaces. success then
            // carries the converter's result.
            AzureLoggerSingleton.Instance.Debug(LogTag, $"Could not covert legacy network config [{configToken.Path}]");

            return success;
        }

        /// <summary>
        /// V2 legacy networks are serialized Azure management SDK NetworkInterface objects. Each
        /// one is bound to that SDK type and copied field by field into the wrapper model. Values
        /// with no legacy source are passed as null. Returns true when at least one interface was
        /// produced.
        /// </summary>
        protected static bool ConvertLegacyNetworkConfigV2(JToken configToken, out List<AzureCommon.Network.Models.NetworkInterface> networkInterfaces)
        {
            const string LogTag = nameof(ConvertLegacyNetworkConfigV2);

            AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy config property v2 [{configToken.Path}] for network config");

            networkInterfaces = new List<AzureCommon.Network.Models.NetworkInterface>();

            // The elements are taken from configToken's own value, so configToken must be the
            // "networks" property.
            foreach (JToken legacyConfigChild in configToken.Children().First().Children())
            {
                Microsoft.Azure.Management.Network.SDKModels.NetworkInterface sdkNetInterface = legacyConfigChild.ToObject<Microsoft.Azure.Management.Network.SDKModels.NetworkInterface>();

                // New ARM based network config
                AzureCommon.Network.Models.NetworkInterface networkInterface = new AzureCommon.Network.Models.NetworkInterface(
                    id: null,
                    name: sdkNetInterface.Name,
                    type: sdkNetInterface.Type,
                    location: null,
                    tags: null,
                    extendedLocation: null,
                    properties: null,
                    identity: null)
                {
                    Id = sdkNetInterface.Id,
                    Location = sdkNetInterface.Location,
                    Tags = (sdkNetInterface.Tags?.Count ?? 0) == 0 ? null : new Dictionary<string, string>(sdkNetInterface.Tags),

                    Properties = new AzureCommon.Network.Models.NetworkInterfacePropertiesFormat(
                        sdkNetInterface.VirtualMachine?.Id == null ? null : new AzureCommon.Network.Models.SubResource() { Id = sdkNetInterface.VirtualMachine.Id },
                        null,
                        null,
                        null,
                        null,
                        null,
                        sdkNetInterface.MacAddress,
                        sdkNetInterface.Primary,
                        null,
                        null,
                        null,
                        (sdkNetInterface.HostedWorkloads == null) ? null : new List<string>(sdkNetInterface.HostedWorkloads),
                        null,
                        sdkNetInterface.ResourceGuid,
                        sdkNetInterface.ProvisioningState,
                        null,
                        null,
                        null,
                        null,
                        null)
                    {
                        EnableAcceleratedNetworking = sdkNetInterface.EnableAcceleratedNetworking,
                        EnableIPForwarding = sdkNetInterface.EnableIPForwarding,
                        NicType = sdkNetInterface.NicType
                    }
                };
                
                // Each IP configuration gets the fixed ARM resource type. Its public IP, subnet
                // and application security groups keep only the referenced IDs and a few settings.
                // A public IP without its own location takes the interface's location.
                networkInterface.Properties.IpConfigurations = sdkNetInterface.IpConfigurations == null ? null : new List<AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfiguration>(sdkNetInterface.IpConfigurations.Select(sdk => new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfiguration()
                {
                    Id = sdk.Id,
                    Name = sdk.Name,
                    Type = "Microsoft.Network/networkInterfaces/ipConfigurations",
                    Properties = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfigurationPropertiesFormat(
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        sdk.ProvisioningState,
                        null)
                    {
                        Primary = sdk.Primary,
                        PrivateIPAddress = sdk.PrivateIPAddress,
                        PrivateIPAddressVersion = sdk.PrivateIPAddressVersion,
                        PrivateIPAllocationMethod = sdk.PrivateIPAllocationMethod,
                        PublicIPAddress = sdk.PublicIPAddress == null ? null :
                            new AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress(
                                id: null,
                                name: sdk.PublicIPAddress.Name,
                                type: "Microsoft.Network/publicIPAddresses",
                                location: null,
                                tags: null,
                                extendedLocation: null,
                                sku: null,
                                properties: null,
                                identity: null,
                                zones: null)
                            {
                                Id = sdk.PublicIPAddress.Id,
                                Location = string.IsNullOrEmpty(sdk.PublicIPAddress.Location) ? sdkNetInterface.Location : sdk.PublicIPAddress.Location,
                                Sku = (sdk.PublicIPAddress?.Sku == null) ? null : 
                                    new AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddressSku() { 
                                        Name = sdk.PublicIPAddress.Sku.Name, 
                                        Tier = sdk.PublicIPAddress.Sku.Tier},
                                Properties = new AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddressPropertiesFormat(
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    sdk.PublicIPAddress.ProvisioningState,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null)
                                {
                                    IpAddress = sdk.PublicIPAddress.IpAddress,
                                    DeleteOption = sdk.PublicIPAddress.DeleteOption,
                                    IdleTimeoutInMinutes = sdk.PublicIPAddress.IdleTimeoutInMinutes
                                }
                            },
                        Subnet = sdk.Subnet == null ? null : 
                            new AzureSDKWrapper.AzureCommon.Network.Models.Subnet(sdk.Subnet.Id, null, null, null, null),
                        ApplicationSecurityGroups = sdk.ApplicationSecurityGroups == null ? null : new List<AzureSDKWrapper.AzureCommon.Network.Models.ApplicationSecurityGroup>(
                            sdk.ApplicationSecurityGroups.Select(sdkApplicationSecurityGroup => new AzureSDKWrapper.AzureCommon.Network.Models.ApplicationSecurityGroup()
                            { 
                                Id=sdkApplicationSecurityGroup.Id
                            }).ToList())
                    }
                    
                }).ToList());

                

                // DnsSettings is created only when the legacy interface has one. Applied and
                // configured DNS server lists are copied into new lists, and a null list stays
                // null.
                networkInterface.Properties.DnsSettings = sdkNetInterface?.DnsSettings == null ? null : new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceDnsSettings(null, sdkNetInterface.DnsSettings?.AppliedDnsServers == null ? null : new List<string>(sdkNetInterface.DnsSettings.AppliedDnsServers), null, null, sdkNetInterface.DnsSettings.InternalDomainNameSuffix)
                {
                    DnsServers = sdkNetInterface.DnsSettings?.DnsServers == null ? null : new List<string>(sdkNetInterface.DnsSettings.DnsServers)
                };

                // Only the ID of the network security group is carried over, as a reference.
                networkInterface.Properties.NetworkSecurityGroup = sdkNetInterface.NetworkSecurityGroup == null ? null : 
                    new AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup()
                    {
                        Id=sdkNetInterface.NetworkSecurityGroup.Id
                    };

                networkInterfaces.Add(networkInterface);
            }

            // An empty "networks" array gives false, and the caller then skips the public IP step.
            return networkInterfaces.Count > 0;
        }

        /// <summary>
        /// V1 legacy networks use the AzureSDKV1NetworkingConfigModel.Network shape. That shape has
        /// fewer fields than V2, so tags, hosted workloads, DNS settings and application security
        /// groups are not carried over. Returns true when at least one interface was produced.
        /// </summary>
        protected static bool ConvertLegacyNetworkConfigV1(JToken configToken, out List<AzureCommon.Network.Models.NetworkInterface> networkInterfaces)
        {
            const string LogTag = nameof(ConvertLegacyNetworkConfigV1);

            AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy config property v1 [{configToken.Path}] for network config");

            networkInterfaces = new List<AzureCommon.Network.Models.NetworkInterface>();

            // Same walk as V2: configToken must be the "networks" property and its value an array.
            foreach (JToken legacyConfigChild in configToken.Children().First().Children())
            {
                // Each element must bind to the V1 network model. A binding failure throws out of
                // ConvertLegacyConfig.
                AzureCommon.AzureSDKV1NetworkingConfigModel.Network sdkNetInterface = legacyConfigChild.ToObject<AzureCommon.AzureSDKV1NetworkingConfigModel.Network>();

                // New ARM based network config
                AzureCommon.Network.Models.NetworkInterface networkInterface = new AzureCommon.Network.Models.NetworkInterface(
                    id: null,
                    name: sdkNetInterface.Name,
                    type: sdkNetInterface.Type,
                    location: null,
                    tags: null,
                    extendedLocation: null,
                    properties: null,
                    identity: null)
                {
                    Id = sdkNetInterface.Id,
                    Location = sdkNetInterface.Location,
                    Tags = null,
        
                    Properties = new AzureCommon.Network.Models.NetworkInterfacePropertiesFormat(
                        sdkNetInterface.VirtualMachine?.Id == null ? null : new AzureCommon.Network.Models.SubResource() { Id = sdkNetInterface.VirtualMachine.Id },
                        null,
                        null,
                        null,
                        null,
                        null,
                        sdkNetInterface.MacAddress,
                        sdkNetInterface.Primary,
                        null,
                        null,
                        null,
                        null,
                        null,
                        sdkNetInterface.ResourceGuid,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null)
                    {
                        EnableAcceleratedNetworking = sdkNetInterface.EnableAcceleratedNetworking,
                        EnableIPForwarding = sdkNetInterface.EnableIPForwarding,

                        // This was the norm, sdk.NEtworkInterface didn't match any condition for premium v nonstandard nic type
                        NicType = "Standard"
                    }
                };

                // A V1 public IP keeps only its ID and the interface's location. Its Properties
                // object is created empty, so the root-level "Public IP Address" values can be
                // written into it later.
                networkInterface.Properties.IpConfigurations = sdkNetInterface.IpConfigurations == null ? null : new List<AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfiguration>(sdkNetInterface.IpConfigurations.Select(sdk => new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfiguration()
                {
                    Id = sdk.Id,
                    Name = sdk.Name,
                    Type = "Microsoft.Network/networkInterfaces/ipConfigurations",
                    Properties = new AzureSDKWrapper.AzureCommon.Network.Models.NetworkInterfaceIPConfigurationPropertiesFormat()
                    {
                        Primary = sdk.Primary,
                        PrivateIPAddress = sdk.PrivateIPAddress,
                        PrivateIPAddressVersion = sdk.PrivateIPAddressVersion,
                        PrivateIPAllocationMethod = sdk.PrivateIPAllocationMethod,
                        PublicIPAddress = sdk.PublicIPAddress == null ? null :
                            new AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddress(
                                id: null,
                                name: null,
                                type: "Microsoft.Network/publicIPAddresses",
                                location: null,
                                tags: null,
                                extendedLocation: null,
                                sku: null,
                                properties: null,
                                identity: null,
                                zones: null)
                            {
                                Id = sdk.PublicIPAddress.Id,
                                Location = sdkNetInterface.Location,
                                Sku = null,
                                Properties = new AzureSDKWrapper.AzureCommon.Network.Models.PublicIPAddressPropertiesFormat()
                            },
                        Subnet = sdk.Subnet == null ? null :
                            new AzureSDKWrapper.AzureCommon.Network.Models.Subnet()
                            {
                                Id = sdk.Subnet.Id
                            },
                        ApplicationSecurityGroups = null
                    }
                    
                }).ToList());


                // As in V2, only the security group ID is kept.
                networkInterface.Properties.NetworkSecurityGroup = sdkNetInterface.NetworkSecurityGroup == null ? null : 
                    new AzureSDKWrapper.AzureCommon.Network.Models.NetworkSecurityGroup()
                    {
                        Id=sdkNetInterface.NetworkSecurityGroup.Id
                    };

                networkInterfaces.Add(networkInterface);
            }

            return networkInterfaces.Count > 0;
        }

        /// <summary>
        /// Converts a legacy v2 (V2)powerScheduleJObj config to v3 schedules config
        /// </summary>
        /// <param name="configToken">The powerScheduleJObj root property</param>
        /// <returns>True on successful conversion, False otherwise</returns>
        protected static bool ConvertLegacyPowerScheduleConfigV2(string legacyVMConfigJson, int legacyVersion, JToken configToken, out JObject powerScheduleJObj)
        {
            const string LogTag = nameof(ConvertLegacyPowerScheduleConfigV2);

            powerScheduleJObj = null;
            // Any legacyVersion other than 2 falls through to the error log, and no schedule is
            // produced.
            if (legacyVersion == 2)
            {
                // Check to see if there are any child elements                
                JToken schedulesJObj = (configToken as JProperty)?.Value;
                if (schedulesJObj != null)
                {
                    powerScheduleJObj = schedulesJObj as JObject;
                    // The "powerSchedule" value is used as is only when it already has a
                    // "properties" member. Otherwise the result is false and null, and no error is
                    // logged on that path.
                    if (powerScheduleJObj?["properties"] != null)
                    {
                        AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy V2 power schedule config [{configToken.Path}]");

                        // The legacy object itself is returned, not a copy, so it stays attached
                        // to the legacy tree.
                        powerScheduleJObj = schedulesJObj as JObject;

                        return true;
                    }
                    else
                    {
                        powerScheduleJObj = null;
                        return false;
                    }
                }
            }

            // The path goes in as a format argument, but the message has no placeholder for it.
            AzureLoggerSingleton.Instance.Error(LogTag, $"Error: could not convert legacy V2 power schedule config", configToken.Path);

            powerScheduleJObj = null;
            return false;
        }

        /// <summary>
        /// Converts a legacy v2 (V1)powerScheduleJObj config to v3 schedules config
        /// </summary>
        /// <param name="configToken">The powerScheduleJObj root property</param>
        /// <returns>True on successful conversion, False otherwise</returns>
        protected static bool ConvertLegacyPowerScheduleConfigV1(string legacyVMConfigJson, int legacyVersion, JToken configToken, out JObject scheduleJObj)
        {
            const string LogTag = nameof(ConvertLegacyPowerScheduleConfigV1);

            scheduleJObj = null;

            // Check to see if there are any child elements                
            JArray powerScheduleArray = (configToken as JProperty)?.Value as JArray;
            // Requires "schedules" to be a non-empty array. Any other value logs an error and
            // returns false.
            if (powerScheduleArray?.Count > 0)
            {
                // An array element that is not an object also fails conversion, and later elements
                // are never inspected.
                JObject powerScheduleJObj = powerScheduleArray[0] as JObject;
                if (powerScheduleJObj != null)
                {
                    AzureLoggerSingleton.Instance.Debug(LogTag, $"Converting legacy V1 power schedule config [{configToken.Path}]");

                    // Wrapping the legacy schedule under "properties" gives V1 the same shape the
                    // V2 converter takes as already current.
                    scheduleJObj = new JObject();
                    scheduleJObj["properties"] = powerScheduleJObj;

                    return true;
                }
            }

            AzureLoggerSingleton.Instance.Error(LogTag, $"Error: could not convert legacy V1 schedule config", configToken.Path);

            scheduleJObj = null;
            return false;
        }

        protected static bool ConvertLegacyAvailabilitySetConfig(JToken configToken, out JObject avSetJObj)
        {
            const string LogTag = nameof(ConvertLegacyAvailabilitySetConfig);
            // The availabilitySet value is bound to the Azure management SDK model and then copied
            // into the wrapper model. The cast assumes configToken is a JProperty.
            Microsoft.Azure.Management.Compute.SDKModels.AvailabilitySet sdkAvSet = (configToken as JProperty).Value.ToObject<Microsoft.Azure.Management.Compute.SDKModels.AvailabilitySet>();

            // The resource type is fixed. Empty tags and an empty VM list become null rather than
            // empty collections.
            AvailabilitySet availabilitySet = new AzureCommon.Compute.AvailabilitySets.AvailabilitySet()
            {
                Name = sdkAvSet.Name,
                Id = sdkAvSet.Id,
                Location = sdkAvSet.Location,
                Type = "Microsoft.Compute/availabilitySets",
                Sku = sdkAvSet?.Sku == null ? null : new AzureCommon.Compute.AvailabilitySets.Sku()
                {
                    Name = sdkAvSet.Sku.Name,
                    Capacity = !sdkAvSet.Sku.Capacity.HasValue ? (int?)null : (int)sdkAvSet.Sku.Capacity.GetValueOrDefault(),
                    Tier = sdkAvSet.Sku.Tier
                },
                Tags = (sdkAvSet.Tags?.Count ?? 0) == 0 ? null : new Dictionary<string, string>(sdkAvSet.Tags)
                ,
                Properties = new AzureCommon.Compute.AvailabilitySets.Properties()
                {
                    PlatformUpdateDomainCount = sdkAvSet.PlatformUpdateDomainCount,
                    PlatformFaultDomainCount = sdkAvSet.PlatformFaultDomainCount,
                    ProximityPlacementGroup = sdkAvSet.ProximityPlacementGroup == null ? null : new AzureCommon.Compute.Models.SubResource()
                    {
                        Id = sdkAvSet.ProximityPlacementGroup.Id
                    },
                    VirtualMachines = (sdkAvSet.VirtualMachines?.Count ?? 0) == 0 ? null : new List<AzureCommon.Compute.Models.SubResource>
                    (
                        sdkAvSet.VirtualMachines.Select(vmSDK => new AzureCommon.Compute.Models.SubResource()
                        {
                            Id = vmSDK.Id
                        }).ToList()
                    )
                }
            };

            // Serialized with default settings, so unset wrapper properties are written as nulls
            // in the new root.
            avSetJObj = JObject.FromObject(availabilitySet);

            AzureLoggerSingleton.Instance.Debug(LogTag, $"Converted config property [{configToken.Path}] for avSet config");

            return true;
        }

        /// <summary>
        /// Returns the disk detail whose managed disk ID matches sourceDiskID, or null. Null comes
        /// back for empty inputs, for no match, or when parsing or searching throws. Legacy JSON is
        /// upgraded through FromJSON before the search.
        /// </summary>
        public static AzureDiskDetail GetSourceDiskDetailFromConfigJSON(string sourceDiskID, string configJSON)
        {
           AzureDiskDetail diskDetailToReturn = null;

           // Empty input is logged at low level and not treated as an error.
           if (string.IsNullOrEmpty(configJSON))
           {
              AzureLoggerSingleton.Instance.DebugLow(nameof(GetSourceDiskDetailFromConfigJSON), "Config JSON string is null or empty."
                 + "  Returning null disk detail list");
              return diskDetailToReturn;
           }
           if (string.IsNullOrEmpty(sourceDiskID))
           {
              AzureLoggerSingleton.Instance.DebugLow(nameof(GetSourceDiskDetailFromConfigJSON), "Disk resource ID string is null or empty."
                 + "  Returning null disk detail list");
              return diskDetailToReturn;
           }

           try
           {
              // Goes through FromJSON, so a legacy configuration is converted before its disks are
              // searched.
              AzureVMConfiguration vmConfig = AzureVMConfiguration.FromJSON(configJSON);
              // Only the first match is returned, so a duplicate ID later in the list is never
              // seen.
              diskDetailToReturn = vmConfig.DiskDetails.Where(
                 disk => 
                 {
                    // The comparison ignores case. A disk without a ManagedDisk part never
                    // matches.
                    return disk.ManagedDisk?.Id.Equals(sourceDiskID, StringComparison.InvariantCultureIgnoreCase) ?? false;
                 }).FirstOrDefault();
              if (diskDetailToReturn == null)
              {
                 AzureLoggerSingleton.Instance.Error(nameof(GetSourceDiskDetailFromConfigJSON), "Cound not find source disk ID [{0}] in VM config JSON for original VM [{1}]",
                    sourceDiskID, vmConfig.VirtualMachine?.Name);
              }
              else
              {
                 AzureLoggerSingleton.Instance.DebugLow(nameof(GetSourceDiskDetailFromConfigJSON), "Found source disk ID [{0}] in VM config JSON for original VM [{1}]",
                    sourceDiskID, vmConfig.VirtualMachine?.Name);
              }
           }
           catch (Exception e)
           {
              // Every exception, including one from a configuration without disk details, is
              // logged here. The method then returns the null it started with.
              AzureLoggerSingleton.Instance.Error(nameof(GetSourceDiskDetailFromConfigJSON), "Exception - [{0}]", e.ToString());
           }

           return diskDetailToReturn;
        }

        /// <summary>
        /// Deserialize an AzureVMConfiguration from JSON
        /// </summary>
        /// <param name="jsonString">JSON from which to deserialize</param>
        /// <returns>Populated AzureVMConfiguration object from JSON</returns>
        public static AzureVMConfiguration FromJSON(string jsonString)
        {
            // Null or empty input gives null without reading the version.
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }

            string modernJson = null;

            #region Check version, convert if needed

            // Example: a file with no "configSchemaVersion" gives 0, and "2" gives 2. Both are
            // converted, while "3" or higher is used as it stands.
            int legacyVersion = GetConfigSchemaVersion(jsonString);
            if (legacyVersion < 3)
            {
                // The converted JSON carries version "4" and a "virtualMachine" object holding the
                // leading legacy properties.
                modernJson = ConvertLegacyConfig(jsonString, legacyVersion);
            }
            else
            {
                modernJson = jsonString;
            }

            #endregion

            #region Populate from current json

            if (string.IsNullOrEmpty(modernJson))
            {
                return null;
            }

            // Binding goes through a JObject, so input that is not an object throws from Parse
            // instead of returning null.
            AzureVMConfiguration deserializedVMConfig = JObject.Parse(modernJson)?.ToObject<AzureVMConfiguration>();

            if (deserializedVMConfig != null)
            {
                // Keeps the JSON that was bound, which is the converted text for legacy input, so
                // callers see the current layout.
                deserializedVMConfig.ConfigJson = modernJson;
            }

            return deserializedVMConfig;
            #endregion
        }
    }
}
