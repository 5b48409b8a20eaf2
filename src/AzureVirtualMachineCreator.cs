/*
 * Turns a saved virtual machine model into the JSON body of a create request and, when needed, a
 * separate body that updates only tags. A VirtualMachineCreateConfigurator is built either from an
 * SVMInfoLib or from stored configuration JSON. Both paths keep the untouched model in
 * OriginalVirtualMachine, keep a re-serialized copy under the "virtualMachine" key of m_vmObject,
 * and seed the public properties from the original. Callers then change the public properties, and
 * GetVMCreateBody compares each one with the original to decide whether to keep, replace or remove
 * the matching JSON node. GetCombinedVMTagList merges filtered original tags with caller tags for
 * both bodies. ARMGenericObject is a separate plain data shape for generic resource JSON.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace AzureSDKWrapper
{
    #region Vm Data Object
    /// <summary>
    /// Plain serialization shape for a generic resource, with JSON names set by the attributes;
    /// most members are left out of the output when null.
    /// </summary>
    public class ARMGenericObject
    {
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "location", NullValueHandling = NullValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "tags", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Excluded from serialization in both directions, so FromJSON never fills it and any value
        /// must be assigned by the caller.
        /// </summary>
        [JsonIgnore]
        public JObject JObjectProperties { get; set; }

        [JsonProperty(PropertyName = "properties", NullValueHandling = NullValueHandling.Ignore)]
        public string Properties { get; set; }

        [JsonProperty(PropertyName = "resources", NullValueHandling = NullValueHandling.Ignore)]
        public string Resources { get; set; }

        /// <summary>
        /// Unlike the other members this has no NullValueHandling setting, so a null Etag is
        /// written as an explicit null.
        /// </summary>
        [JsonProperty(PropertyName = "etag")]
        public string Etag { get; set; }

        [JsonProperty(PropertyName = "managedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string ManagedBy { get; set; }

        [JsonProperty(PropertyName = "sku", NullValueHandling = NullValueHandling.Ignore)]
        public object Sku { get; set; }

        [JsonProperty(PropertyName = "apiVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string ApiVersion { get; set; }

        public static ARMGenericObject FromJSON(string jsonString)
        {
            // A null or empty string returns null instead of throwing; any other text must parse
            // as a JSON object, because JObject.Parse throws on invalid JSON or a non-object root.
            if (String.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JObject.Parse(jsonString)?.ToObject<ARMGenericObject>();
        }
    }
    #endregion

    /// <summary>
    /// Holds the editable target values for one VM restore. Properties left as the constructors set
    /// them reproduce the original. Zones, VMSize, OsProfile, NetworkProfile, AvailabilitySetId and
    /// ProximityPlacementGroupId start unset, and GetVMCreateBody treats unset zones, OS profile,
    /// availability set and proximity placement group as removal of the original value.
    /// </summary>
    public class VirtualMachineCreateConfigurator
    {
        #region properties
        private IAzureLogger AzureLogger
        {
            get
            {
                // Falls back to the shared AzureLoggerSingleton instance whenever _logger has not
                // been assigned, so callers need not supply a logger.
                return _logger ?? AzureLoggerSingleton.Instance;
            }
            set { _logger = value; }
        }

        private AzureSDKWrapper.AzureCommon.IAzureLogger _logger = null;

        #endregion

        #region Construct/initialize

        public VirtualMachineCreateConfigurator()
        {
            // Leaves m_vmObject without a "virtualMachine" node, which sends GetVMCreateBody down
            // its build-from-scratch branch that uses only the public properties.
            this.m_vmObject = new JObject();
        }

        public VirtualMachineCreateConfigurator(SVMInfoLib vmInfo)
        {
            this.OriginalVirtualMachine = AzureUtils.VMInfoLibToVirtualMachine(vmInfo);

            this.m_vmObject = new JObject();
            // The converted model is serialized with ConfigJSONSerializer, so null and
            // default-valued members never appear in the working node that GetVMCreateBody edits.
            this.m_vmObject["virtualMachine"] = JObject.FromObject(this.OriginalVirtualMachine, this.ConfigJSONSerializer);

            this.VMName = vmInfo.strName;
            // Plan and StorageProfile take the same references as the original model; while they
            // stay untouched, GetVMCreateBody reuses the original plan and storage nodes.
            this.Plan = this.OriginalVirtualMachine.Plan;
            this.StorageProfile = this.OriginalVirtualMachine.Properties.StorageProfile;
            this.Location = this.OriginalVirtualMachine.Location;
            this.SubscriptionId = AzureUtils.GetSubscriptionIdFromResourceId(vmInfo.resourceId);

            // Boot diagnostics are only set when enabled. When disabled, BootDiagnostics stays
            // null, and GetVMCreateBody then removes an original diagnosticsProfile that carries
            // boot diagnostics.
            if (vmInfo.bEnableBootDiagnostics)
            {
                this.BootDiagnostics = new AzureSDKWrapper.AzureCommon.Compute.Models.BootDiagnostics
                {
                    Enabled = vmInfo.bEnableBootDiagnostics,
                    StorageUri = vmInfo.bootDiagnosticsStorageAccount
                };
            }
        }

        public VirtualMachineCreateConfigurator(string vmName, string vmConfigJSON)
        {
            // vmConfigJSON must be an object with a "virtualMachine" member whose model has
            // Properties, because the lines below read both without null checks; other top-level
            // members stay in m_vmObject.
            this.m_vmObject = JObject.Parse(vmConfigJSON);
            this.OriginalVirtualMachine = this.m_vmObject["virtualMachine"].ToObject<VirtualMachine>();
            // Replaces the parsed node with the model re-serialized by ConfigJSONSerializer,
            // dropping null and default values in the same way as the SVMInfoLib constructor.
            this.m_vmObject["virtualMachine"] = JObject.FromObject(this.OriginalVirtualMachine, ConfigJSONSerializer);

            this.VMName = vmName;
            this.Plan = this.OriginalVirtualMachine.Plan;
            this.StorageProfile = this.OriginalVirtualMachine.Properties.StorageProfile;
            this.Location = this.OriginalVirtualMachine.Location;
            this.SubscriptionId = AzureUtils.GetSubscriptionIdFromResourceId(this.OriginalVirtualMachine.Id);
            // Takes the original boot diagnostics object itself, so by default GetVMCreateBody
            // sees no diagnostics change and leaves that node alone.
            this.BootDiagnostics = this.OriginalVirtualMachine.Properties.DiagnosticsProfile?.BootDiagnostics;
            
        }

        #endregion

        #region Public Virtual Machine values

        /// <summary>
        /// Working JSON. GetVMCreateBody edits its "virtualMachine" node in place, so each call
        /// starts from the result of the previous one.
        /// </summary>
        private JObject m_vmObject = null;

        /// <summary>
        /// Drops nulls and Newtonsoft default values, such as false and 0, whenever a model is
        /// turned into JSON with it.
        /// </summary>
        private JsonSerializer ConfigJSONSerializer { get; } = new JsonSerializer()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        /// <summary>
        /// Baseline for every comparison in GetVMCreateBody and for the original tags in
        /// GetCombinedVMTagList; only the constructors assign it.
        /// </summary>
        private VirtualMachine OriginalVirtualMachine { get; set; }

        /// <summary>
        /// Read only by log messages in this class; the create body never carries a name, because
        /// GetVMCreateBody removes it.
        /// </summary>
        public string VMName { get; }
        /// <summary>
        /// Must be non-null before GetVMCreateBody runs on a loaded model, since Equals is called
        /// on it there.
        /// </summary>
        public string Location { get; set; }
        public string VMSize { get; set; }
        public OsProfile OsProfile { get; set; }
        public StorageProfile StorageProfile { get; set; }
        public NetworkProfile NetworkProfile { get; set; }

        /// <summary>
        /// When true, additional tags go into the create body and GetTagsUpdateBody returns null;
        /// when false, they are left for the separate update body.
        /// </summary>
        public bool GenerateCreateBodyWithAdditionalTags { get; set; } = false;
        /// <summary>
        /// When true, original tags minus TagsToSkip are kept in the create body; when this and
        /// GenerateCreateBodyWithAdditionalTags are both false, the create body carries no tags.
        /// </summary>
        public bool RestoreOriginalVMTags { get; set; } = true;

        public Dictionary<string, string> AdditionalTags { get; set; }

        public Plan Plan { get; set; }

        public string ExtendedLocation { get; set; }

        public object Identity { get; set; }

        public List<string> Zones { get; set; }

        public string AvailabilitySetId { get; set; }

        public string ProximityPlacementGroupId { get; set; }

        /// <summary>
        /// Compared with the subscription in the original resource id, but only to write a log
        /// entry.
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Original tag keys to drop before merging, matched ignoring case; additional tags are
        /// never filtered by it.
        /// </summary>
        public List<string> TagsToSkip { get; set; } = new List<string>();

        public AzureSDKWrapper.AzureCommon.Compute.Models.BootDiagnostics BootDiagnostics { get; set; }

        /// <summary>
        /// Edits the stored "virtualMachine" node step by step: it strips read-only members, then
        /// for each setting compares the public property with OriginalVirtualMachine and keeps,
        /// replaces or removes the node. Finally it serializes the node compactly.
        /// </summary>
        public string GetVMCreateBody()
        {
            // A missing "virtualMachine" key yields null here, which happens only with the
            // parameterless constructor.
            var vmNode = (JObject)this.m_vmObject["virtualMachine"];
            if (vmNode == null)
            {
                // just construct the vm object

                var vm = new VirtualMachine()
                {
                    Location = this.Location,
                    ExtendedLocation = this.ExtendedLocation,
                    Zones = this.Zones,
                    Tags = this.GetCombinedVMTagList(false, this.GenerateCreateBodyWithAdditionalTags),
                    Properties = new Properties()
                    {
                        HardwareProfile = new AzureSDKWrapper.AzureCommon.Compute.Models.HardwareProfile()
                        {
                            VmSize = this.VMSize
                        },
                        StorageProfile = this.StorageProfile,
                        OsProfile = this.OsProfile,
                        NetworkProfile = this.NetworkProfile,
                        AvailabilitySet = new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource()
                        {
                            Id = this.AvailabilitySetId
                        },
                        ProximityPlacementGroup = new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource()
                        {
                            Id = this.ProximityPlacementGroupId
                        },

                    }
                };

                // Skips every comparison below; SubResource objects for the availability set and
                // proximity placement group are created even when their ids are empty.
                return vm.ToJSON();
            }

            this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing [{0}], [{1}], and [{2}] properties from create body",
                                   "name", "id", "resources");

            // remove name, id, and resources since they are not accepted on a PUT request
            vmNode.Remove("name");
            vmNode.Remove("id");
            vmNode.Remove("resources");

            // Every later step assumes the node holds a "properties" object.
            var vmPropertiesNode = (JObject)vmNode["properties"];

            // remove the provision state only if it exists
            if (!String.IsNullOrEmpty(this.OriginalVirtualMachine.Properties?.ProvisioningState))
            {
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing [{0}] property from create body", "provisioningState");
                vmPropertiesNode.Remove("provisioningState");
            }

            this.AzureLogger.Debug(nameof(GetVMCreateBody), "Checking for cross region or cross subscription restores");

            // location can be overwritten in the case of a Cross Region Restore (CRR) restore
            if (!this.Location.Equals(this.OriginalVirtualMachine?.Location ?? "", StringComparison.InvariantCultureIgnoreCase))
            {
                // The comparison ignores case, so a difference in casing alone keeps the original
                // location node; only a real change rewrites it.
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating location from [{0}] to [{1}] for VM [{2}]",
                                    this.OriginalVirtualMachine.Location, this.Location, this.VMName);
                vmNode["location"] = this.Location;
            }

            // subscription can be overwritten in the case of a Cross Subscription Restore (CSR] restore
            string origSubscriptionId = AzureUtils.GetSubscriptionIdFromResourceId(this.OriginalVirtualMachine.Id);
            if (!String.IsNullOrEmpty(origSubscriptionId) &&
                !String.IsNullOrEmpty(this.SubscriptionId) &&
                !this.SubscriptionId.Equals(origSubscriptionId, StringComparison.InvariantCultureIgnoreCase))
            {
                // A differing subscription is only logged; the body is not changed for it.
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Cross subscription restore detected.  Original VM subscription [{0}], target VM subscription [{1}]",
                                    origSubscriptionId, this.SubscriptionId);
            }

            // overwrite the diagnostics profile if needed since that is outside of the vm properties node
            if (this.BootDiagnostics != this.OriginalVirtualMachine.Properties.DiagnosticsProfile?.BootDiagnostics)
            {
                // Reached only when BootDiagnostics no longer matches the original. A null value
                // removes any original node. A new value is applied to a profile passed through
                // AzureUtils.DeepCopyObject (or a new one), so other diagnostics settings are kept
                // and only BootDiagnostics is swapped.
                bool hasOriginalDiagnosticsProfile = this.OriginalVirtualMachine.Properties.DiagnosticsProfile != null;

                // DiagnosticProfile has changed
                if (this.BootDiagnostics == null)
                {
                    if (hasOriginalDiagnosticsProfile)
                    {
                        this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing original diagnostics profile from create body for VM [{0}]", this.VMName);
                        vmPropertiesNode.Remove("diagnosticsProfile");
                    }
                }
                else
                {
                    this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating diagnostics profile for VM [{0}]", this.VMName);
                    var diagnosticProfile = hasOriginalDiagnosticsProfile ? AzureUtils.DeepCopyObject(this.OriginalVirtualMachine.Properties.DiagnosticsProfile) :
                                                                            new DiagnosticsProfile();
                    diagnosticProfile.BootDiagnostics = this.BootDiagnostics;
                    vmPropertiesNode["diagnosticsProfile"] = JObject.FromObject(diagnosticProfile);
                }
            }
            else if (!String.IsNullOrEmpty(this.StorageProfile?.OsDisk.Vhd?.Uri) &&
                      this.OriginalVirtualMachine.Properties.DiagnosticsProfile?.BootDiagnostics?.Enabled == true &&
                      String.IsNullOrEmpty(this.OriginalVirtualMachine.Properties.DiagnosticsProfile.BootDiagnostics.StorageUri))
            {
                // in case we are restoring an unmanaged VM, we need to remove the boot diagnostics if it does not have a storage account set
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing Diagnostics Profile because managed storage locations are not allowed for unmanaged VMs");
                // Applies only when boot diagnostics are unchanged and the OS disk has a VHD uri,
                // with boot diagnostics enabled but no StorageUri. StorageProfile and its OsDisk
                // must be non-null here, since they are read without checks.
                vmPropertiesNode.Remove("diagnosticsProfile");
            }

            // set or overwrite the extended location since that is outside of the vm properties node
            if (!String.IsNullOrEmpty(this.ExtendedLocation))
            {
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating [{0}] property", "extendedLocation");
                // Only ever set: an empty ExtendedLocation leaves whatever the original node held.
                vmNode["extendedLocation"] = this.ExtendedLocation;
            }


            this.AzureLogger.Debug(nameof(GetVMCreateBody), "Checking for plan changes", "extendedLocation");
            // Same pattern as boot diagnostics: null removes the original plan, another object
            // replaces it, and the constructor's reference keeps the original node.
            if (this.Plan != this.OriginalVirtualMachine.Plan)
            {
                if (this.Plan == null)
                {
                    this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing original plan property from create body for VM [{0}]", this.VMName);
                    vmNode.Remove("plan");
                }
                else
                {
                    this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating plan property for VM [{0}]", this.VMName);
                    vmNode["plan"] = JObject.FromObject(this.Plan);
                }
            }

            // Rebuilt from the property on every call. No constructor sets Zones, so the original
            // zones are dropped unless the caller assigns a non-empty list.
            if ((this.Zones?.Count ?? 0) > 0)
            {
                vmNode["zones"] = JArray.FromObject(this.Zones);
            }
            else
            {
                vmNode.Remove("zones");
            }

            // check for VM size change
            if (!String.IsNullOrEmpty(this.VMSize))
            {
                // Requires the node to already contain a hardwareProfile object; an empty VMSize
                // keeps the original size.
                vmPropertiesNode["hardwareProfile"]["vmSize"] = this.VMSize;
            }

            // remove the vm id since that is a read only property
            vmPropertiesNode.Remove("vmId");

            // remove the instance view since that is a read only property
            if (this.OriginalVirtualMachine.Properties?.InstanceView != null)
            {
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing original instanceView property from create body for VM [{0}]", this.VMName);
                vmPropertiesNode.Remove("instanceView");
            }

            // set storage profile changes
            if (this.StorageProfile != this.OriginalVirtualMachine.Properties.StorageProfile)
            {
                // new storage profile
                if (this.StorageProfile != null)
                {
                    // A new profile is serialized with ConfigJSONSerializer, matching the
                    // constructors; a null StorageProfile falls through, leaving the original
                    // storage node as it was, image reference and create option included.
                    this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating storageProfile property for VM [{0}]", this.VMName);
                    vmPropertiesNode["storageProfile"] = JObject.FromObject(this.StorageProfile, ConfigJSONSerializer);
                }
            }
            else
            {
                // reusing original storage profile.  leave everything as is but remove the image reference since the disk create will be an Attach
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Using original storageProfile property for VM [{0}]", this.VMName);

                this.AzureLogger.DebugLow(nameof(GetVMCreateBody), "Removing image reference and setting disk create option to [{0}]", "Attach");
                (vmPropertiesNode["storageProfile"] as JObject).Remove("imageReference");
                // Requires the original node to contain storageProfile and osDisk. Because edits
                // persist, a repeated call finds imageReference already gone.
                vmPropertiesNode["storageProfile"]["osDisk"]["createOption"] = "Attach";
            }

            // No comparison with the original here: a null OsProfile always removes the original
            // osProfile, and no constructor sets one, so it is removed unless the caller assigns
            // it.
            if (this.OsProfile != null)
            {
                vmPropertiesNode["osProfile"] = JObject.FromObject(this.OsProfile);
            }
            else
            {
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing original osProfile property from create body for VM [{0}]", this.VMName);
                vmPropertiesNode.Remove("osProfile");
            }

            // A null NetworkProfile keeps the original networkProfile node untouched.
            if (this.NetworkProfile != null)
            {
                vmPropertiesNode["networkProfile"] = JObject.FromObject(this.NetworkProfile);
            }

            // Like zones, the availability set and proximity placement group are either set from
            // the ids or removed; no constructor fills these ids, so the original values are
            // dropped by default.
            if (!String.IsNullOrEmpty(this.AvailabilitySetId))
            {
                vmPropertiesNode["availabilitySet"] = JObject.FromObject(new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource() { Id = this.AvailabilitySetId });
            }
            else
            {
                vmPropertiesNode.Remove("availabilitySet");
            }

            if (!String.IsNullOrEmpty(this.ProximityPlacementGroupId))
            {
                vmPropertiesNode["proximityPlacementGroup"] = JObject.FromObject(new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource() { Id = this.ProximityPlacementGroupId });
            }
            else
            {
                vmPropertiesNode.Remove("proximityPlacementGroup");
            }

            // Original tags are included per RestoreOriginalVMTags, and additional tags only when
            // GenerateCreateBodyWithAdditionalTags is true. A null result means nothing qualified
            // and removes the tags node entirely.
            var finalTagsList = this.GetCombinedVMTagList(this.RestoreOriginalVMTags, this.GenerateCreateBodyWithAdditionalTags);

            if (finalTagsList == null)
            {
                // no tags
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Removing original tags from create body for VM [{0}]",
                                       this.VMName);
                vmNode.Remove("tags");
            }
            else
            {
                this.AzureLogger.Debug(nameof(GetVMCreateBody), "Updating tags for create body for VM [{0}], Use original VM tags=[{1}], Adding additional tags to create body=[{2}]",
                                       this.VMName, this.RestoreOriginalVMTags, this.GenerateCreateBodyWithAdditionalTags);
                vmNode["tags"] = JObject.FromObject(finalTagsList);
            }

            var serializedData = JsonConvert.SerializeObject(vmNode,
                                                             Formatting.None,
                                                             new JsonSerializerSettings 
                                                             { 
                                                                 NullValueHandling = NullValueHandling.Ignore,
                                                                 DefaultValueHandling = DefaultValueHandling.Ignore
                                                             });
            // The helper is applied only to the logged copy; the returned string is the unaltered
            // body.
            this.AzureLogger.DebugLow(nameof(GetVMCreateBody), "Create vm body [{0}]", AzureUtils.ObscurePasswordsInJSON(serializedData));
            return serializedData;
        }

        // Gets the combined merged list of tags based on the creator construct action
        internal Dictionary<string, string> GetCombinedVMTagList(bool bIncludeOriginalTags, bool bIncludeAdditionalTags)
        {
            // Returns original tags minus TagsToSkip when requested, merged with AdditionalTags
            // when both are requested and AdditionalTags is non-empty, with additional values
            // winning on key clashes. Returns null when nothing qualifies.
            Dictionary<string, string> finalTagsList = null;
            Dictionary<string, string> originalVMTags = null;

            // process original tags if specified
            if (bIncludeOriginalTags)
            {
                // Null or empty original tags leave originalVMTags null.
                if (this.OriginalVirtualMachine.Tags?.Any() == true)
                {
                    if (this.TagsToSkip?.Any() == true)
                    {
                        this.AzureLogger.DebugDetailed(nameof(GetCombinedVMTagList), "There are [{0}] tags on the skip list", this.TagsToSkip.Count);
                        foreach (var kvp in this.OriginalVirtualMachine.Tags)
                        {
                            // Matching ignores case, so a skip entry "Env" drops an original tag
                            // "env".
                            if (this.TagsToSkip.Contains(kvp.Key, StringComparer.InvariantCultureIgnoreCase))
                            {
                                this.AzureLogger.DebugDetailed(nameof(GetCombinedVMTagList), "Original tag [{0}] is on the skip list", kvp.Key);
                                continue;
                            }

                            // Created lazily, so if every original tag is skipped originalVMTags
                            // stays null; without additional tags the result is then null and the
                            // create body has no tags.
                            if (originalVMTags == null)
                            {
                                originalVMTags = new Dictionary<string, string>();
                            }

                            // add original tag that is not on the skip list
                            originalVMTags[kvp.Key] = kvp.Value;
                        }

                        // Logs the number dropped: for example, 5 original tags with 3 kept logs
                        // 2.
                        this.AzureLogger.DebugDetailed(nameof(GetCombinedVMTagList), "Filtered [{0}] tags from the original list",
                                                       this.OriginalVirtualMachine.Tags.Count - (originalVMTags?.Count ?? 0));
                    }
                    else
                    {
                        // use original tag list as is
                        originalVMTags = this.OriginalVirtualMachine.Tags;
                    }
                }
            }

            // Example with both flags true: original {env: prod, owner: a}, TagsToSkip [ENV] and
            // AdditionalTags {owner: b, team: x} give filtered {owner: a}, then final {owner: b,
            // team: x}.
            if (bIncludeAdditionalTags &&
                this.AdditionalTags?.Any() == true)
            {
                // seed the tag list with the original (or filtered) tag list since we are restoring original tags as well as adding additional tags
                if (originalVMTags?.Any() == true)
                {
                    this.AzureLogger.Debug(nameof(GetCombinedVMTagList), "Adding original tag list to combined list");
                    // Copied into a new dictionary with the default comparer, so adding tags
                    // leaves originalVMTags untouched, and keys that differ only in case stay as
                    // separate entries.
                    finalTagsList = new Dictionary<string, string>(originalVMTags);
                }
                else
                {
                    // create new tags collection
                    finalTagsList = new Dictionary<string, string>();
                }

                // add additional tags specified by the caller. Add in place if key exists.
                if (finalTagsList != null)
                {
                    foreach (var kvp in this.AdditionalTags)
                    {
                        // Indexer assignment overwrites, so an additional tag replaces an original
                        // value whose key is exactly the same.
                        finalTagsList[kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    finalTagsList = new Dictionary<string, string>(this.AdditionalTags);
                }

                this.AzureLogger.Debug(nameof(GetCombinedVMTagList), "Adding additional tag list to combined list");
            }
            else if (bIncludeOriginalTags)
            {
                this.AzureLogger.Debug(nameof(GetCombinedVMTagList), "Using filtered original tag list with no additional tags");
                // When no skip list was used, this is the original model's own Tags dictionary
                // rather than a copy.
                finalTagsList = originalVMTags;
            }

            return finalTagsList;
        }

        /// <summary>
        /// Returns {"tags": {...}} holding only AdditionalTags when they exist and were kept out of
        /// the create body; otherwise returns null. Original tags and TagsToSkip play no part, so
        /// AdditionalTags {team: x} gives {"tags":{"team":"x"}}.
        /// </summary>
        public string GetTagsUpdateBody()
        {
            // if the create body was created with the proper tags then skip this update tags body
            if (!this.GenerateCreateBodyWithAdditionalTags && this.AdditionalTags?.Any() == true)
            {
                // only the additional tags go into the update body
                var finalTagsList = this.GetCombinedVMTagList(false, true);

                var tagsNodeObject = new JObject();
               
                tagsNodeObject["tags"] = JObject.FromObject(finalTagsList);

                var serializedData = JsonConvert.SerializeObject(tagsNodeObject, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                this.AzureLogger.DebugLow(nameof(GetTagsUpdateBody), "Update VM Tags body [{0}]", serializedData);

                return serializedData;
            }

            // Null is returned in both remaining cases; only the log message tells whether the
            // tags were already in the create body or there were none to add.
            if (this.GenerateCreateBodyWithAdditionalTags)
            {
                this.AzureLogger.DebugLow(nameof(GetTagsUpdateBody), "Tags were set during create call.  Skipping VM tag update body creation");
            }
            else
            {
                this.AzureLogger.DebugLow(nameof(GetTagsUpdateBody), "No additional tags were set.  Skipping VM tag update body creation");
            }
            return null;
        }

        #endregion
    }
}
