using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// VM configuration capture and key backup (J15, J16): a VM of its own resource group, with an
    /// availability set, proximity placement group, public IP, NSG, shutdown schedule and an ADE
    /// encrypted OS disk whose keys live in the stand-in's vault (https on the stand-in's port).
    /// The group is made before each test and deleted after it.
    /// </summary>
    [Collection("StandIn")]
    public class VMConfigurationTests : IDisposable
    {
        /// <summary>
        /// Used both inside ARM paths and as the resource group argument of the jobs.
        /// </summary>
        const string Rg = "rg-vmcfg";
        readonly StandIn standIn;
        /// <summary>
        /// The full ARM id of the group; Put and Ref build every resource path on top of it.
        /// </summary>
        readonly string group = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg;
        readonly string vault;

        /// <summary>
        /// xUnit makes a new instance for each test, so the whole set of resources is PUT again
        /// before every test.
        /// </summary>
        public VMConfigurationTests(StandIn standIn)
        {
            this.standIn = standIn;
            vault = standIn.BaseUrl.Replace("http://", "https://").TrimEnd('/');
            // The group is PUT first, because every later Put addresses a path under it.
            standIn.Arm("PUT", group, new { location = "eastus" });
            // The network backup test expects exactly this single rule, "allow-ssh".
            Put("Microsoft.Network/networkSecurityGroups/nsg-cfg", new { properties = new { securityRules = new[] { new { name = "allow-ssh", properties = new { protocol = "Tcp", access = "Allow", direction = "Inbound", priority = 100, sourceAddressPrefix = "*", sourcePortRange = "*", destinationAddressPrefix = "*", destinationPortRange = "22" } } } } });
            // The first test finds this address again by going through the NIC's IP configuration.
            Put("Microsoft.Network/publicIPAddresses/pip-cfg", new { properties = new { publicIPAllocationMethod = "Static", ipAddress = "20.30.40.50" } });
            Put("Microsoft.Compute/availabilitySets/avset-cfg", new { sku = new { name = "Aligned" }, properties = new { platformFaultDomainCount = 2, platformUpdateDomainCount = 5 } });
            Put("Microsoft.Compute/proximityPlacementGroups/ppg-cfg", new { properties = new { proximityPlacementGroupType = "Standard" } });
            // The subnet belongs to the seeded vnet-demo in rg-demo, not to this group; that
            // network shows up in the configuration only when network backup is switched on.
            Put("Microsoft.Network/networkInterfaces/nic-cfg", new { properties = new { networkSecurityGroup = Ref("Microsoft.Network/networkSecurityGroups/nsg-cfg"), ipConfigurations = new[] { new { name = "ipconfig1", properties = new { privateIPAllocationMethod = "Dynamic", primary = true, subnet = new { id = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.Network/virtualNetworks/vnet-demo/subnets/default" }, publicIPAddress = Ref("Microsoft.Network/publicIPAddresses/pip-cfg") } } } } });
            // Only the OS disk gets a key encryption key. The data disk stays unencrypted, so the
            // key backups hold the OS disk alone.
            Disk("vm-cfg_OsDisk", "disk-kek");
            Disk("vm-cfg_data0", null);
            Vm("vm-cfg", null);
            // The schedule is named after the VM and targets the VM's id; the first test checks
            // its time, "1900".
            Put("Microsoft.DevTestLab/schedules/shutdown-computevm-vm-cfg", new { properties = new { status = "Enabled", taskType = "ComputeVmShutdownTask", dailyRecurrence = new { time = "1900" }, timeZoneId = "UTC", targetResourceId = group + "/providers/Microsoft.Compute/virtualMachines/vm-cfg" } });
        }

        /// <summary>
        /// Runs after every test. It also covers what a test adds to the group itself, such as
        /// vm-cvm or the data disk re-PUT with another key.
        /// </summary>
        public void Dispose()
        {
            standIn.Arm("DELETE", group);
        }

        void Put(string resource, object body)
        {
            // NullValueHandling.Ignore drops null members instead of sending JSON nulls. Examples
            // are the data disk's osType, the encryption of a disk with no KEK, and the
            // availability set and placement group of a confidential VM.
            JObject o = JObject.FromObject(body, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            // Every resource gets location eastus, so the anonymous bodies don't repeat it.
            o["location"] = "eastus";
            standIn.Arm("PUT", group + "/providers/" + resource, o);
        }

        /// <summary>
        /// Returns an ARM reference object {id} for a resource of this group.
        /// </summary>
        object Ref(string resource) { return new { id = group + "/providers/" + resource }; }

        /// <summary>A 30 GB disk; with a KEK name, ADE encrypted with the vault's disk-dek secret and that key.</summary>
        void Disk(string name, string kek)
        {
            object vaultRef = new { id = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.KeyVault/vaults/kv-demo01" };
            // With kek "disk-kek" this gives one setting: the secret vault/secrets/disk-dek/1 and
            // the key vault/keys/disk-kek/1.
            object encryption = kek == null ? null : new { enabled = true, encryptionSettings = new[] { new { diskEncryptionKey = new { secretUrl = vault + "/secrets/disk-dek/1", sourceVault = vaultRef }, keyEncryptionKey = new { keyUrl = vault + "/keys/" + kek + "/1", sourceVault = vaultRef } } } };
            // Only a name ending in "OsDisk" gets osType Linux. "vm-cfg_data0" gets null, which
            // Put drops.
            Put("Microsoft.Compute/disks/" + name, new { sku = new { name = "Premium_LRS" }, properties = new { diskSizeGB = 30, osType = name.EndsWith("OsDisk") ? "Linux" : null, creationData = new { createOption = "Empty" }, encryptionSettingsCollection = encryption } });
        }

        /// <summary>
        /// With a null security profile the VM uses the availability set, the placement group, both
        /// attached disks and the NIC. With a profile it gets a FromImage OS disk only and refers
        /// to none of the group's other resources.
        /// </summary>
        void Vm(string name, object securityProfile)
        {
            Put("Microsoft.Compute/virtualMachines/" + name, new
            {
                properties = new
                {
                    hardwareProfile = new { vmSize = "Standard_D2s_v3" },
                    availabilitySet = securityProfile == null ? Ref("Microsoft.Compute/availabilitySets/avset-cfg") : null,
                    proximityPlacementGroup = securityProfile == null ? Ref("Microsoft.Compute/proximityPlacementGroups/ppg-cfg") : null,
                    securityProfile,
                    storageProfile = securityProfile == null
                        ? (object)new { osDisk = new { osType = "Linux", name = "vm-cfg_OsDisk", createOption = "Attach", managedDisk = Ref("Microsoft.Compute/disks/vm-cfg_OsDisk") }, dataDisks = new[] { new { lun = 0, name = "vm-cfg_data0", createOption = "Attach", managedDisk = Ref("Microsoft.Compute/disks/vm-cfg_data0") } } }
                        : new { osDisk = new { osType = "Linux", createOption = "FromImage" } },
                    networkProfile = new { networkInterfaces = securityProfile == null ? new[] { Ref("Microsoft.Network/networkInterfaces/nic-cfg") } : new object[0] }
                }
            });
        }

        /// <summary>
        /// Backups come as base64url text. The code maps '-' and '_' back to '+' and '/', pads with
        /// '=' to a multiple of four, decodes UTF-8 JSON and reads its "name". For example, length
        /// 10 gets (4 - 2) % 4 = 2 pad characters, and length 12 gets none.
        /// </summary>
        static string BackupName(string backup)
        {
            string b64 = backup.Replace('-', '+').Replace('_', '/');
            return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))))["name"];
        }

        [Fact]
        public void ConfigurationHoldsTheVMAndWhatItUses()
        {
            var output = standIn.Run("GetVMConfigurationForVM", Rg, "vm-cfg");
            Assert.True((bool)output["result"]);
            // The configuration is JSON text inside the JSON output, so it is parsed a second
            // time.
            var config = JObject.Parse((string)output["out"]["vmConfigurationJson"]);
            Assert.Equal("vm-cfg", (string)config["virtualMachine"]["name"]);
            // The OS disk comes first, then the data disk, and the first entry is marked as the OS
            // disk.
            Assert.Equal(new[] { "vm-cfg_OsDisk", "vm-cfg_data0" }, config["diskDetails"].Select(d => (string)d["managedDisk"]["name"]));
            Assert.True((bool)config["diskDetails"][0]["isOsDisk"]);
            Assert.Equal("20.30.40.50", (string)config["networkInterfaces"][0]["properties"]["ipConfigurations"][0]["properties"]["publicIPAddress"]["properties"]["ipAddress"]);
            Assert.Equal("avset-cfg", (string)config["availabilitySet"]["name"]);
            Assert.Equal("ppg-cfg", (string)config["proximityPlacementGroup"]["name"]);
            Assert.Equal("1900", (string)config["schedule"]["properties"]["dailyRecurrence"]["time"]);
            // Without bAzureBackupNetworkConfig the configuration has no virtual network; compare
            // the last test.
            Assert.Null(config["virtualNetwork"]);
        }

        [Fact]
        public void ConfigAndKeyBackupsHoldTheEncryptedDisksKeys()
        {
            var output = standIn.Run("GetVMConfigAndKeyBackups", Rg, "vm-cfg", "", "", "");
            Assert.True((bool)output["result"]);
            Assert.Equal("vm-cfg", (string)JObject.Parse((string)output["out"]["vmConfigJson"])["virtualMachine"]["name"]);
            var dek = JObject.Parse((string)output["out"]["diskEncrKeyBkp"]);
            var kek = JObject.Parse((string)output["out"]["keyEncrKeyBkp"]);
            // The DEK backup is keyed by disk name, and only the encrypted OS disk appears in it.
            Assert.Equal(new[] { "vm-cfg_OsDisk" }, dek.Properties().Select(p => p.Name));
            Assert.Equal("disk-dek", BackupName((string)dek["vm-cfg_OsDisk"]));
            Assert.Equal("disk-kek", BackupName((string)kek["vm-cfg_OsDisk"]));
        }

        [Fact]
        public void KeyAndSecretAreBackedUpFromTheVault()
        {
            foreach (string item in new[] { "keys/disk-kek", "secrets/disk-dek" })
            {
                var output = standIn.Run("BackupKeyOrSecretRestAPI", vault + "/" + item + "/1", "");
                Assert.True((bool)output["result"]);
                // "keys/disk-kek" splits to "disk-kek", the name the backup must carry.
                Assert.Equal(item.Split('/')[1], BackupName((string)output["out"]["keyBackup"]));
            }
            var missing = standIn.Run("BackupKeyOrSecretRestAPI", vault + "/keys/no-such-key/1", "");
            // A key the vault doesn't have fails the job and leaves the backup an empty string.
            Assert.False((bool)missing["result"]);
            Assert.Equal("", (string)missing["out"]["keyBackup"]);
        }

        [Fact]
        public void MissingVMGivesNoConfiguration()
        {
            var output = standIn.Run("GetVMConfigurationForVM", Rg, "vm-none");
            Assert.False((bool)output["result"]);
            // The configuration output is null here, not an empty string.
            Assert.Null((string)output["out"]["vmConfigurationJson"]);
        }

        [Fact]
        public void ConfidentialVMIsRejected()
        {
            // Added to the group, so Dispose removes it along with everything else.
            Vm("vm-cvm", new { securityType = "ConfidentialVM" });
            var output = standIn.Run("GetVMConfigurationForVM", Rg, "vm-cvm");
            Assert.False((bool)output["result"]);
            Assert.Equal("Azure Confidential VMs are not supported", (string)output["lastError"]);
            Assert.Equal((int)WrapperErrorCode.ERR_UNSUPPORTED_VM_CONFIG, (int)output["lastErrorCode"]);
        }

        [Fact]
        public void MissingKeyEncryptionKeyFailsTheKeyBackup()
        {
            // The data disk is re-PUT with a KEK the vault lacks, while the OS disk keeps its
            // valid disk-kek.
            Disk("vm-cfg_data0", "no-such-kek");
            var output = standIn.Run("GetVMConfigAndKeyBackups", Rg, "vm-cfg", "", "", "");
            Assert.False((bool)output["result"]);
            // The DEK backup is expected to be empty as a whole, not to hold the OS disk's keys.
            Assert.Equal("", (string)output["out"]["diskEncrKeyBkp"]);
            Assert.Equal("Encryption Key not found in KeyVault", (string)output["lastError"]);
            Assert.Equal((int)WrapperErrorCode.ERR_ENCRYPTION_KEY_NOT_FOUND, (int)output["lastErrorCode"]);
        }

        [Fact]
        public void NetworkBackupSettingAddsTheVMsSubnetAndSecurityGroups()
        {
            // SetSetting writes this value under the wrapper's HKCU registry key, which is read
            // when the job runs.
            StandIn.SetSetting("bAzureBackupNetworkConfig", "1");
            try
            {
                var config = JObject.Parse((string)standIn.Run("GetVMConfigurationForVM", Rg, "vm-cfg")["out"]["vmConfigurationJson"]);
                Assert.Equal("vnet-demo", (string)config["virtualNetwork"]["name"]);
                Assert.Equal(new[] { "default" }, config["virtualNetwork"]["properties"]["subnets"].Select(s => (string)s["name"]));
                // Single() also checks that exactly one security group is collected.
                Assert.Equal("allow-ssh", (string)config["networkSecurityGroups"].Single()["properties"]["securityRules"][0]["name"]);
            }
            finally
            {
                // A null value deletes the registry value, so later tests see the default again.
                StandIn.SetSetting("bAzureBackupNetworkConfig", null);
            }
        }
    }
}
