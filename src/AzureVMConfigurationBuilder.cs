/*
 * Builds one JSON snapshot of a virtual machine's configuration. It fetches the VM first, then its
 * disks, network interfaces, security groups, availability set, proximity placement group and
 * power schedule, using the REST operation objects created in the constructor. BuildVMConfigJSON
 * drives all of it: it collects sections in a single JObject, inserts each fetched JSON string
 * unchanged, and serializes the whole object once at the end. Every operation object reports
 * errors back through SetLastErrorString, so LastErrorString holds the latest failure text that
 * the log calls quote. Some failed lookups are only logged and skipped, while a failed VM,
 * security group or virtual network lookup makes the whole build return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Network.Models;
using AzureSDKWrapper.AzureCommon.Network.NetworkInterfaces;
using AzureSDKWrapper.AzureCommon.Network.NetworkSecurityGroups;
using AzureSDKWrapper.AzureCommon.Network.PublicIPAddresses;
using AzureSDKWrapper.AzureCommon.Network.Subnets;
using AzureSDKWrapper.AzureCommon.Network.VirtualNetworks;

using AzureVM = AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine;
using AzureVMExt = AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions.VirtualMachineExtension;

namespace AzureSDKWrapper {
    /// <summary>
    /// Implements ILastErrorInfoCallback so the operation objects it owns can push their error text
    /// into it, and ITimeToQuitCallback so TimeToQuit can be raised from outside.
    /// </summary>
    public class AzureVMConfigurationBuilder : ILastErrorInfoCallback, ITimeToQuitCallback {
        #region Properties
        private IAzureLogger _logger;
        
        /// <summary>
        /// Azure Virtual Machine operations object
        /// </summary>
        internal VirtualMachineOps VirtualMachineOps { get; }
        
        /// <summary>
        /// Azure Managed disk REST operations object
        /// </summary>
        internal ManagedDiskRESTOps ManagedDiskRESTOps { get; }
        
        /// <summary>
        /// Azure Network interface REST operations object
        /// </summary>
        internal NetworkInterfaceRESTOps NetworkInterfaceRESTOps { get; }
        
        /// <summary>
        /// Azure Public IP Address REST operations object
        /// </summary>
        internal PublicIPAddressRESTOps PublicIPAddressRESTOps { get; }
        
        /// <summary>
        /// Azure Network Security Group REST operations object
        /// </summary>
        internal NetworkSecurityGroupRESTOps NetworkSecurityGroupRESTOps { get; }
        
        /// <summary>
        /// Azure Virtual Network REST operations object
        /// </summary>
        internal VirtualNetworkRESTOps VirtualNetworkRESTOps { get; }
        
        /// <summary>
        /// Azure storage object
        /// </summary>
        internal IAzureStorage AzStorage { get; set; }

        /// <summary>
        /// Falls back to the shared AzureLoggerSingleton instance whenever no logger has been
        /// assigned through the setter.
        /// </summary>
        private IAzureLogger AzureLogger { get {  return _logger ?? AzureLoggerSingleton.Instance; } set {  _logger = value; } }
        
        /// <summary>
        /// Indicates if the operation is to be Cancelled
        /// </summary>
        public bool TimeToQuit { get; set; }
        
        /// <summary>
        /// Last error callback object
        /// </summary>
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }
        
        /// <summary>
        /// Backing field for LastErrorString; setting that property also forwards the text to
        /// ParentLastErrorInfoCallback when one is present.
        /// </summary>
        private string _lastErrorString = "";
        
        /// <summary>
        /// Last Error string
        /// </summary>
        public string LastErrorString { get { return _lastErrorString;} set { _lastErrorString = value; if (ParentLastErrorInfoCallback != null) { ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString); } } }

        /// <summary>
        /// Current Virtual machine
        /// </summary>
        public AzureVM VirtualMachine { get; set; }

        /// <summary>
        /// Current virtual network
        /// </summary>
        public VirtualNetwork VirtualNetwork { get; set; }
        /// <summary>
        /// Set once from the constructor's collectNetworkDetails argument; when true,
        /// BuildVMConfigJSON also fetches the virtual network and adds the virtualNetwork and
        /// networkSecurityGroups sections.
        /// </summary>
        private bool EnableAdditonalNetworkConfig { get; set; }
        
        /// <summary>
        /// Holds the last snapshot that was built successfully; it is written only after
        /// serialization completes, so a failed build leaves the previous value in place.
        /// </summary>
        private string _vmConfigJSON;
        public string VMConfigurationJSON { get { return _vmConfigJSON; } }

        #endregion

        #region Methods
        /// <summary>
        /// Each operation object receives this builder as its error callback, so any error text it
        /// reports lands in LastErrorString through SetLastErrorString. The storage object is kept
        /// as given and is used only for unmanaged disks.
        /// </summary>
        public AzureVMConfigurationBuilder(IAzureConnection connection, IAzureStorage storage, bool collectNetworkDetails = false) {
            AzStorage = storage;
            VirtualMachineOps = new VirtualMachineOps(connection, _logger, this);
            ManagedDiskRESTOps = new ManagedDiskRESTOps(connection, _logger, this);
            NetworkInterfaceRESTOps = new NetworkInterfaceRESTOps(connection, _logger, this);
            PublicIPAddressRESTOps = new PublicIPAddressRESTOps(connection, _logger, this);
            NetworkSecurityGroupRESTOps = new NetworkSecurityGroupRESTOps(connection, _logger, this);
            VirtualNetworkRESTOps = new VirtualNetworkRESTOps(connection, _logger, this);

            EnableAdditonalNetworkConfig = collectNetworkDetails;
        }
        /// <summary>
        /// Called by the owned operation objects; going through the property also forwards the text
        /// to the parent callback.
        /// </summary>
        public void SetLastErrorString(string errorString) {
            LastErrorString = errorString;
        }
        /// <summary>
        /// Returns true only when a non-empty JSON string was produced; vmConfigJSON stays null on
        /// every false return, including exceptions, which are logged and swallowed.
        /// </summary>
        public bool BuildVMConfigJSON(string resourceGroup, string vmName, out string vmConfigJSON) {
            vmConfigJSON = null;

            // Both the final string serialization and the serializer used for network objects drop
            // null and default-valued members, so absent optional fields do not appear in the
            // snapshot.
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings {
                Formatting = Formatting.None,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
            };

            JsonSerializer jsonSerializer = new JsonSerializer {
                NullValueHandling = jsonSettings.NullValueHandling,
                DefaultValueHandling = jsonSettings.DefaultValueHandling,
            };

            try {
                JObject jo = new JObject();             // Top level object to store vm configuration
                // Schema version tag stored at the top of the snapshot next to the sections added
                // below.
                jo["configSchemaVersion"] = "4";
                
                // Cleared before the fetch so a failed lookup does not leave the previous VM
                // visible through the VirtualMachine property.
                VirtualMachine = null;
                // Failure here aborts the build, because every later section is derived from this
                // VM.
                if (!VirtualMachineOps.VMRESTOps.GetVirtualMachineJSON(resourceGroup, vmName, true, out string strVirtualMachine, out AzureRESTAPIErrorResponse err)) {
                    AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting virtual machine [{0}] from resource group [{1}].  Error [{2}]", vmName, resourceGroup, LastErrorString);
                    return false;
                }

                // The raw text goes into the snapshot unchanged, while the typed model parsed from
                // the same text drives the remaining lookups.
                jo["virtualMachine"] = JObject.Parse(strVirtualMachine);
                VirtualMachine = AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.VirtualMachine.FromJSON(strVirtualMachine);
                
                // Collects one entry per disk; the OS disk entry is always added before the data
                // disks.
                JArray ja = new JArray();
                #region Disk Details
                // Get OS Disk details
                if (VirtualMachine.Properties.IsManaged) {
                    // Managed OS disk: a failed fetch is logged and the disk is left out, and the
                    // build continues.
                    if (VirtualMachine.Properties?.StorageProfile?.OsDisk?.ManagedDisk?.Id != null) {
                        if (!ManagedDiskRESTOps.GetManagedDiskJSON(VirtualMachine.Properties.StorageProfile.OsDisk.ManagedDisk.Id, out string strManagedDiskOSDisk)) {
                            AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting managed OS disk id [{0}], Error [{1}]", VirtualMachine.Properties.StorageProfile.OsDisk.ManagedDisk.Id, LastErrorString);
                        } else {
                            // The entry keeps the IsOsDisk marker from AzureDiskDetail and
                            // attaches the fetched managed disk JSON untouched under managedDisk.
                            JObject jdiskObject = JObject.FromObject(new AzureDiskDetail { IsOsDisk = true });
                            jdiskObject["managedDisk"] = JObject.Parse(strManagedDiskOSDisk);
                            ja.Add(jdiskObject);
                        }
                    }
                }

                if (VirtualMachine.Properties.IsManaged) {
                    // Data disks without a managed disk id are skipped silently, and failed
                    // lookups are logged and skipped, so the array can hold fewer entries than the
                    // VM has disks.
                    if (VirtualMachine.Properties?.StorageProfile?.DataDisks?.Count > 0) {
                        foreach (var dataDisk in VirtualMachine.Properties.StorageProfile.DataDisks) {
                            // Get managed Data Disks
                            if (!string.IsNullOrEmpty(dataDisk.ManagedDisk?.Id)) {
                                if (!ManagedDiskRESTOps.GetManagedDiskJSON(dataDisk.ManagedDisk.Id, out string strManagedDataDisk)) {
                                    AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting managed disk id [{0}], Error [{1}]", dataDisk.ManagedDisk.Id, LastErrorString);
                                } else {
                                    JObject jdiskObject = JObject.FromObject(new AzureDiskDetail { IsOsDisk = false });
                                    jdiskObject["managedDisk"] = JObject.Parse(strManagedDataDisk);
                                    ja.Add(jdiskObject);
                                }
                            }
                        }
                    }
                }
                #endregion
                
                #region Unmanaged Disk
                // Add unmanaged disks
                if (!VirtualMachine.Properties.IsManaged) {
                    // Add unmanaged details here
                    SStorageAccountInfoLib saInfo = null;
                    if (!VirtualMachine.Properties.IsManaged) {
                        // Unmanaged OS disk: described from the VM's own VHD settings, plus blob
                        // metadata and the storage account type read through AzStorage.
                        if (VirtualMachine.Properties?.StorageProfile?.OsDisk?.Vhd?.Uri != null) {
                            AzureUnmanagedDisk unmanagedDisk = new AzureUnmanagedDisk {
                                IsOsDisk = true,
                                Uri = VirtualMachine.Properties.StorageProfile.OsDisk.Vhd.Uri,
                                LookupName = VirtualMachine.Properties.StorageProfile.OsDisk.Name,
                                DiskSizeGB = VirtualMachine.Properties.StorageProfile.OsDisk.DiskSizeGB,
                            };
                            List<SInventoryInfoLib> metadataInfo;
                            // Metadata is copied only when at least one item comes back; a later
                            // item with the same name overwrites an earlier one.
                            AzStorage.GetBlobMetadataForURI(unmanagedDisk.Uri, out metadataInfo, true);
                            if (metadataInfo?.Count > 0) {
                                unmanagedDisk.Metadata = new Dictionary<string, string>();
                                foreach (var ii in metadataInfo) {
                                    unmanagedDisk.Metadata[ii.name] = ii.Id;
                                }
                            }

                            // The account info is kept in saInfo so data disks on the same account
                            // can reuse it without another lookup.
                            saInfo = AzStorage.GetStorageAccountInfo(unmanagedDisk.StorageAccount, 0, 0);
                            unmanagedDisk.StorageAccountType = saInfo?.strAccountType;
                            AzureDiskDetail ddetails = new AzureDiskDetail { IsOsDisk = true, UnmanagedDisk = unmanagedDisk };
                            // Serialized with default-valued members dropped, unlike the managed
                            // entries above, which use the default serializer.
                            ja.Add(JObject.FromObject(ddetails, new JsonSerializer { DefaultValueHandling = DefaultValueHandling.Ignore }));
                        }
                    }
                    
                    if (!VirtualMachine.Properties.IsManaged) {
                        if (VirtualMachine.Properties?.StorageProfile?.DataDisks?.Count > 0) {
                            // Each unmanaged data disk is described the same way as the OS disk.
                            foreach (var dataDisk in VirtualMachine.Properties?.StorageProfile?.DataDisks) {
                                AzureUnmanagedDisk unmanagedDisk = new AzureUnmanagedDisk {
                                    IsOsDisk = false,
                                    Uri = dataDisk.Vhd.Uri,
                                    LookupName = dataDisk.Name,
                                    DiskSizeGB = dataDisk.DiskSizeGB,
                                };
                                List<SInventoryInfoLib> metadataInfo;
                                AzStorage.GetBlobMetadataForURI(unmanagedDisk.Uri, out metadataInfo, true);
                                if (metadataInfo?.Count > 0) {
                                    unmanagedDisk.Metadata = new Dictionary<string, string>();
                                    foreach (var ii in metadataInfo) {
                                        unmanagedDisk.Metadata[ii.name] = ii.Id;
                                    }
                                }
                                // Account info is fetched again only when this disk's
                                // StorageAccount differs from the last one fetched. For example,
                                // an OS disk on account a and data disks on a, a and b cause one
                                // lookup for the OS disk and one more for b.
                                if (unmanagedDisk.StorageAccount != (saInfo?.strName)) {
                                    saInfo = AzStorage.GetStorageAccountInfo(unmanagedDisk.StorageAccount, 0, 0);
                                }

                                unmanagedDisk.StorageAccountType = saInfo?.strAccountType;
                                AzureDiskDetail ddetails = new AzureDiskDetail { IsOsDisk = false, UnmanagedDisk = unmanagedDisk };
                                ja.Add(JObject.FromObject(ddetails, new JsonSerializer { DefaultValueHandling = DefaultValueHandling.Ignore }));
                            }
                        }
                    }
                }
                #endregion

                // The diskDetails key is left out entirely when no disk could be described.
                if (ja.Count > 0) {
                    jo["diskDetails"] = ja;
                }
                
                // Network section
                List<string> networkIds = new List<string>();
                // Security groups are keyed by id so that a group shared by several NICs, or later
                // by a subnet, is fetched and written only once.
                Dictionary<string, NetworkSecurityGroup> nsgs = new Dictionary<string, NetworkSecurityGroup>();

                if (VirtualMachine.Properties?.NetworkProfile?.NetworkInterfaces?.Count > 0) {
                    JArray ni = new JArray();
                    foreach (var networkInterfaceReference in VirtualMachine.Properties.NetworkProfile.NetworkInterfaces) {
                        // A NIC that cannot be fetched is logged and left out, and the remaining
                        // NICs are still processed.
                        if (!NetworkInterfaceRESTOps.GetNetworkInterface(networkInterfaceReference.Id, false, out NetworkInterface nic)) {
                            AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting network interface id [{0}], Error [{1}]", networkInterfaceReference.Id, LastErrorString);
                            continue;
                        }

                        // Only the first IP configuration is examined. When its public IP can be
                        // fetched, the bare reference is replaced by the full object, so the
                        // serialized NIC carries address and DNS details; on failure the reference
                        // stays as it was.
                        if (nic.Properties?.IpConfigurations?[0].Properties?.PublicIPAddress != null) {
                            if (!PublicIPAddressRESTOps.GetPublicIPAddress(nic.Properties.IpConfigurations[0].Properties.PublicIPAddress.Id, false, out var pip)) {
                                AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting public IP address id [{0}], Error [{1}]",
                                    nic.Properties.IpConfigurations[0].Properties.PublicIPAddress.Id, LastErrorString);
                            } else {
                                nic.Properties.IpConfigurations[0].Properties.PublicIPAddress = pip;
                            }
                        }

                        // Unlike most lookups here, a failed security group fetch aborts the whole
                        // build.
                        if (nic.Properties?.NetworkSecurityGroup?.Id != null) {
                            if (!nsgs.ContainsKey(nic.Properties?.NetworkSecurityGroup?.Id)) {
                                if (!NetworkSecurityGroupRESTOps.GetNetworkSecurityGroup(nic.Properties?.NetworkSecurityGroup?.Id, false, out var nsg)) {
                                    AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting network security group [{0}], Error [{1}]", nic.Properties?.NetworkSecurityGroup?.Id, LastErrorString);
                                    return false;
                                }

                                nsgs[nsg.Id] = nsg;
                            }
                        }

                        // The first IP configuration's subnet id is recorded for the optional
                        // virtual network section further down.
                        if (nic.Properties?.IpConfigurations?[0].Properties?.Subnet?.Id != null) {
                            networkIds.Add(nic.Properties.IpConfigurations?[0].Properties.Subnet.Id);
                        }
                        // Serialized after the public IP substitution, with nulls and defaults
                        // dropped.
                        ni.Add(JObject.FromObject(nic, jsonSerializer));
                    }
                    if (ni.Count > 0) {
                        jo["networkInterfaces"] = ni;
                    }
                }

                #region Availability Set,  Proximity Placement Group, VM Power Schedule Details
                // Availability Set
                if (!VirtualMachineOps.GetVirtualMachineAvailabilitySet(VirtualMachine.Id, out string availabilitySetJSON)) {
                    // A failed availability set lookup is only logged; on success, an empty string
                    // writes no availabilitySet key.
                    AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting availability Sets for VM id [{0}], Error [{1}]", VirtualMachine.Id, LastErrorString);
                } else if (!String.IsNullOrEmpty(availabilitySetJSON)) {
                    jo["availabilitySet"] = JObject.Parse(availabilitySetJSON);
                }

                // Proximity Placement Group
                if (!VirtualMachineOps.GetVmProximityPlacementGroup(VirtualMachine.Id, out string proximityPlacementGroupJSON)) {
                    // Handled the same way as the availability set: the failure is logged and the
                    // build goes on.
                    AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting proximity placement group for VM ID [{0}], Error [{1}]", VirtualMachine.Id, LastErrorString);
                } else if (!String.IsNullOrEmpty(proximityPlacementGroupJSON)) {
                    jo["proximityPlacementGroup"] = JObject.Parse(proximityPlacementGroupJSON);
                }

                // A failed power schedule lookup is neither logged nor fatal; the schedule key
                // appears only when non-empty JSON comes back.
                if (VirtualMachineOps.GetVirtualMachinePowerSchedule(resourceGroup, vmName, out string powerScheduleJSON)) {
                    if (!String.IsNullOrEmpty(powerScheduleJSON)) {
                        jo["schedule"] = JObject.Parse(powerScheduleJSON);
                    }
                }
                #endregion

                #region Collect Network details - Just temporary before we switch to ARM
                // The virtual network is located from the first recorded subnet id only, so
                // subnets belonging to other networks never match the filter below. With no subnet
                // ids at all, the build fails.
                if (EnableAdditonalNetworkConfig) {
                    if (networkIds.Count == 0) {
                        return false;
                    }
                    string virtualNetworkName = networkIds.First().GetVnetNameFromId();
                    string vnetResourceGroup = networkIds.First().GetResourceGroupFromResourceId();
                    VirtualNetwork vnet = null;
                    if (!VirtualNetworkRESTOps.GetVirtualNetwork(vnetResourceGroup, virtualNetworkName, false, out vnet)) {
                        AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting virtual network [{0}] from resource group [{1}].  Error [{2}]", virtualNetworkName, vnetResourceGroup, LastErrorString);
                        return false;
                    }

                    // Stored on the builder before filtering, so the later assignment to Subnets
                    // changes this same object.
                    VirtualNetwork = vnet;

                    List<Subnet> subnets = new List<Subnet>();
                    // Filter the virtual network configuration to only relevant subnet and associated NSG
                    if (null != vnet) {
                        // Keeps only the subnets referenced by a NIC and fetches any subnet
                        // security group not already collected from the NICs; a failed fetch
                        // aborts the build.
                        foreach (var subnet in vnet.Properties.Subnets) {
                            if (networkIds.Contains(subnet.Id)) {
                                subnets.Add(subnet);
                                if (!string.IsNullOrEmpty(subnet.Properties.NetworkSecurityGroup?.Id)) {
                                    if (!nsgs.ContainsKey(subnet.Properties.NetworkSecurityGroup?.Id)) {
                                        if (NetworkSecurityGroupRESTOps.GetNetworkSecurityGroup(subnet.Properties.NetworkSecurityGroup.Id, false, out var nsg)) {
                                            AzureLogger.Debug(nameof(BuildVMConfigJSON), "Found NSG for Subnet [{0}] from resource group [{1}].", subnet.Name, resourceGroup);
                                            nsgs[nsg.Id] = nsg;
                                        } else {
                                            AzureLogger.Error(nameof(BuildVMConfigJSON), "Error getting NSG for Subnet [{0}] from resource group [{1}].  Error [{2}]",
                                                subnet.Name, resourceGroup, LastErrorString);
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Replaces the subnet list on the stored network, so both the snapshot and the
                    // VirtualNetwork property expose only the VM's subnets.
                    VirtualNetwork.Properties.Subnets = subnets;

                    // Fill the varibals in the VM Configuration JSON
                    jo["virtualNetwork"] = JObject.Parse(VirtualNetwork.ToJSON());
                    // The security groups gathered from the NICs are written only here, so without
                    // the extra network option the snapshot has no networkSecurityGroups section.
                    jo["networkSecurityGroups"] = JArray.FromObject(nsgs.Values, jsonSerializer);
                }
                #endregion

                // Serialized compactly in one pass; the cached copy and the out value are set
                // together.
                _vmConfigJSON = vmConfigJSON = JsonConvert.SerializeObject(jo, jsonSettings);
                AzureLogger.DebugDetailed(nameof(BuildVMConfigJSON), "VMConfiguration JSON [{0}]", vmConfigJSON);
            } catch (Exception e) {
                AzureLogger.Error(nameof(BuildVMConfigJSON), "Exception - [{0}]", e.ToString());
                return false;
            }

            // An empty result counts as failure even when no step reported an error.
            return !string.IsNullOrEmpty(vmConfigJSON);
        }
        /// <summary>
        /// Only raises TimeToQuit and logs that the signal arrived.
        /// </summary>
        public void SignalTimeToQuit(bool cancelOperations) {
            string strLogPrefix = this.GetType().Name + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name;
            AzureLogger.Debug(strLogPrefix, "Received time to quit signal");
            TimeToQuit = true;
        }
        #endregion
    }
}
