/*
 * Checks the VM discovery jobs against the seeded rg-demo group and against rg-disc10.
 * AddDiscoveryGroup adds rg-disc10 with an unmanaged VM whose OS disk lies in discstore10. xUnit
 * makes a new instance for each test and disposes it afterwards, so Dispose deletes rg-disc10
 * after every test, including those that never added it. The Names helper turns returned lists
 * into sorted arrays, so the assertions do not depend on the order in which the jobs return items.
 */
using System.Collections.Generic;
using RalroNix;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// VM discovery jobs: a VM by name or GUID, hosts (resource groups), a region, and VM lists by
    /// region, storage account and tag. Some tests add resource group rg-disc10 (westus2) with a
    /// network, a security group, a storage account and an unmanaged VM; Dispose removes it.
    /// </summary>
    [Collection("StandIn")]
    public class DiscoveryTests : IDisposable
    {
        const string Group = "subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-disc10";
        readonly StandIn standIn;
        /// <summary>
        /// These host flags ask for each group's VMs, networks and storage accounts.
        /// </summary>
        const ulong HostFlags = (ulong)(VMInfoRequestProperty.VM_INFO_HOST_VMINFOLIST | VMInfoRequestProperty.VM_INFO_HOST_NWINFOLIST | VMInfoRequestProperty.VM_INFO_HOST_STORAGEACCOUNT);

        public DiscoveryTests(StandIn standIn) { this.standIn = standIn; }

        public void Dispose() { standIn.Arm("DELETE", Group); }

        void AddDiscoveryGroup()
        {
            // The test expects Created, so the group must be new. A group left over from an
            // earlier test would fail here.
            Assert.Equal(System.Net.HttpStatusCode.Created, standIn.Arm("PUT", Group, "{location:'westus2'}"));
            standIn.Arm("PUT", Group + "/providers/Microsoft.Network/virtualNetworks/vnet-disc10",
                "{location:'westus2',properties:{addressSpace:{addressPrefixes:['10.10.0.0/16']},subnets:[{name:'default',properties:{addressPrefix:'10.10.0.0/24'}}]}}");
            standIn.Arm("PUT", Group + "/providers/Microsoft.Network/networkSecurityGroups/nsg-disc10", "{location:'westus2'}");
            standIn.Arm("PUT", Group + "/providers/Microsoft.Storage/storageAccounts/discstore10",
                "{location:'westus2',kind:'StorageV2',sku:{name:'Standard_LRS'}}");
            // The VM's OS disk is a VHD blob in discstore10, which ties the VM to that storage
            // account and makes it unmanaged. Its only tag is dept.
            standIn.Arm("PUT", Group + "/providers/Microsoft.Compute/virtualMachines/vm-disc10",
                "{location:'westus2',tags:{dept:'disc10'},properties:{hardwareProfile:{vmSize:'Standard_D2s_v3'},storageProfile:{osDisk:{osType:'Linux',name:'vm-disc10-os',createOption:'Attach',vhd:{uri:'https://discstore10.blob.core.windows.net/vhds/vm-disc10-os.vhd'}}}}}");
        }

        /// <summary>
        /// Sorting makes the comparison ignore the returned order. Network lists are read by
        /// strNetworkName instead of strName.
        /// </summary>
        static string[] Names(JToken list, string field = "strName")
        {
            return list.Select(item => (string)item[field]).OrderBy(name => name).ToArray();
        }

        static JToken Host(JObject output, string name)
        {
            // Single throws if the group is missing or listed twice.
            return output["out"]["hostInfoList"].Single(host => (string)host["strName"] == name);
        }

        [Fact]
        public void SeededVMIsFoundByName()
        {
            // The arguments are the group, the VM name, the property flags and 0.
            var output = standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", 0xFFFF, 0);
            var vm = output["result"];
            Assert.Equal(0, (int)output["out"]["outWrapperErrorCode"]);
            Assert.Equal(new object[] { "vm-app01", "rg-demo", "Standard_D2s_v3", "eastus", 0, 8192, "10.0.0.5" },
                new object[] { (string)vm["strName"], (string)vm["strHostedService"], (string)vm["strSize"], (string)vm["strLocation"], (int)vm["poweredState"], (int)vm["memorySizeInMB"], (string)vm["strIPAddress"] });
            Assert.Equal(new[] { "vm-app01_data0", "vm-app01_data1", "vm-app01_OsDisk" }, Names(vm["diskList"]));
            // The used size sums the three disks: 30 GB OS plus 64 and 128 GB data, 222 GB in all.
            Assert.Equal(30 + 64 + 128, (int)vm["usedDiskSizeInGB"]);
            Assert.True(vm["diskList"].All(disk => (bool)disk["isManagedDisk"]));
            Assert.Equal("nic-app01", (string)vm["networkCards"].Single()["interfaceName"]);
            Assert.Equal("prod", (string)vm["tagList"].Single(tag => (string)tag["strTagName"] == "env")["strTagValue"]);
            Assert.Equal("admin@demotenant.onmicrosoft.com", (string)vm["owners"].Single()["name"]);

            // An owning group without mail, as security groups are, is named by its display name.
            string vmId = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.Compute/virtualMachines/vm-app01";
            string assignment = vmId + "/providers/Microsoft.Authorization/roleAssignments/6d5c4b3a-2f1e-4d0c-9b8a-7f6e5d4c3b2a";
            // This assigns a role on the VM's scope to a principal of type Group, which the owners
            // lookup then reports with group set true.
            standIn.Arm("PUT", assignment, new { properties = new { roleDefinitionId = "/subscriptions/" + StandIn.Subscription + "/providers/Microsoft.Authorization/roleDefinitions/8e3af657-a8ff-443c-a75c-2fe8c4bcb635",
                principalId = "1b2c3d4e-5f6a-4b7c-8d9e-0f1a2b3c4d5e", principalType = "Group", scope = vmId } });
            try
            {
                var owners = standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", 0xFFFF, 0)["result"]["owners"];
                Assert.Contains(owners, owner => (string)owner["name"] == "VM Operators" && (bool)owner["group"]);
            }
            finally
            {
                // The assignment is deleted in finally, so the VM's owners return to the seeded
                // state.
                standIn.Arm("DELETE", assignment);
            }
        }

        [Fact]
        public void MissingVMOrGroupGivesResourceNotFound()
        {
            // Two cases: a missing VM in an existing group, and an existing VM in a missing group.
            foreach (var place in new[] { new[] { "rg-demo", "vm-nope" }, new[] { "rg-nope", "vm-app01" } })
            {
                var output = standIn.Run("GetVMInfoByName", place[0], place[1], 0xFFFF, 0);
                Assert.Equal((int)WrapperErrorCode.ERR_RESOURCE_NOT_FOUND, (int)output["out"]["outWrapperErrorCode"]);
                // The result is still an object, with an empty name; a missing GUID instead gives
                // a null result.
                Assert.True(string.IsNullOrEmpty((string)output["result"]["strName"]));
                Assert.Contains("NotFound", (string)output["lastError"]);
            }
        }

        [Fact]
        public void VMWithoutGroupIsSearchedInEveryGroup()
        {
            // An empty group name makes the job search every group for the VM.
            var output = standIn.Run("GetVMInfoByName", "", "vm-app01", 0, 0);
            Assert.Equal("rg-demo", (string)output["result"]["strHostedService"]);
        }

        [Fact]
        public void PropertyFlagsChooseWhatIsFilled()
        {
            // Flags of 0 leave the lists empty and the memory at 0, yet numOfDisks is still 3.
            var none = standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", 0, 0)["result"];
            Assert.Empty(none["diskList"]);
            Assert.Empty(none["networkCards"]);
            Assert.Empty(none["owners"]);
            Assert.Equal(0, (int)none["memorySizeInMB"]);
            Assert.Equal(3, (int)none["numOfDisks"]);

            // Every bit set fills disks and size but skips the owners lookup.
            var all = standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", ulong.MaxValue, 0)["result"];
            Assert.Equal(3, all["diskList"].Count());
            Assert.Equal(8192, (int)all["memorySizeInMB"]);
            Assert.Empty(all["owners"]);
        }

        [Fact]
        public void VMIsFoundByGUID()
        {
            // The GUID is the strID returned by a lookup by name.
            string guid = (string)standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", 0, 0)["result"]["strID"];
            // The GUID lookup takes EVMDiscoveryFlags, not VMInfoRequestProperty bits, and an
            // empty second argument.
            var output = standIn.Run("GetVMInfoByGUID", guid, "", (ulong)(EVMDiscoveryFlags.NETWORK_INFO | EVMDiscoveryFlags.IP_ADDRESSES | EVMDiscoveryFlags.DISK_INFO), 0);
            Assert.Equal(0, (int)output["out"]["outWrapperErrorCode"]);
            Assert.Equal(new[] { "vm-app01", "rg-demo" }, new[] { (string)output["result"]["strName"], (string)output["result"]["strHostedService"] });
            Assert.Equal(3, output["result"]["diskList"].Count());

            var missing = standIn.Run("GetVMInfoByGUID", Guid.NewGuid().ToString(), "", (ulong)EVMDiscoveryFlags.DISK_INFO, 0);
            Assert.Equal(JTokenType.Null, missing["result"].Type);
            Assert.Equal((int)WrapperErrorCode.ERR_RESOURCE_NOT_FOUND, (int)missing["out"]["outWrapperErrorCode"]);
        }

        [Fact]
        public void HostListGivesEachGroupWithItsResources()
        {
            AddDiscoveryGroup();
            // The host list covers every group, so both rg-demo and rg-disc10 appear in it.
            var output = standIn.Run("GetHostInfoList", HostFlags, 0);
            Assert.True((bool)output["result"]);
            var demo = Host(output, "rg-demo");
            // Other tests add their own VMs to rg-demo; the seeded ones are there, rg-disc10's are not.
            Assert.Subset(new HashSet<string>(Names(demo["vmInfoList"])), new HashSet<string> { "vm-app01", "vm-proxy01" });
            Assert.DoesNotContain("vm-disc10", Names(demo["vmInfoList"]));
            Assert.Equal(new[] { "demostorage01" }, Names(demo["storageAccountList"]));
            Assert.Equal(new[] { "vnet-demo" }, Names(demo["nwList"], "strNetworkName"));
            // rg-demo holds no security group, so its nsgList is empty.
            Assert.Empty(demo["nsgList"]);
            var disc = Host(output, "rg-disc10");
            Assert.Equal(new[] { "vm-disc10" }, Names(disc["vmInfoList"]));
            Assert.Equal(new[] { "discstore10" }, Names(disc["storageAccountList"]));
            Assert.Equal(new[] { "nsg-disc10" }, Names(disc["nsgList"]));
        }

        [Fact]
        public void HostInfoForOneGroup()
        {
            AddDiscoveryGroup();
            var host = standIn.Run("GetHostInfoForHost", "rg-disc10", HostFlags, 0)["result"];
            Assert.Equal("westus2", (string)host["strLocation"]);
            Assert.Equal(new[] { "vm-disc10" }, Names(host["vmInfoList"]));
            Assert.Equal(new[] { "discstore10" }, Names(host["storageAccountList"]));
            Assert.Equal(new[] { "vnet-disc10" }, Names(host["nwList"], "strNetworkName"));
            Assert.Equal(new[] { "nsg-disc10" }, Names(host["nsgList"]));
        }

        [Fact]
        public void RegionInfoHoldsOnlyTheRegionsResources()
        {
            AddDiscoveryGroup();
            var dc = standIn.Run("GetDCInfoForDC", "westus2", (ulong)(VMInfoRequestProperty.VM_INFO_DC_NWINFOLIST | VMInfoRequestProperty.VM_INFO_DC_STORAGEACCOUNT), 0)["result"];
            Assert.Equal(new[] { "vnet-disc10" }, Names(dc["nwList"], "strNetworkName"));
            // Subnets are named by strName; the one subnet put in AddDiscoveryGroup is default.
            Assert.Equal(new[] { "default" }, Names(dc["nwList"].Single()["subnets"]));
            Assert.Equal(new[] { "nsg-disc10" }, Names(dc["nsgList"]));
            Assert.Equal(new[] { "discstore10" }, Names(dc["storageAccountList"]));
        }

        [Fact]
        public void VMListForRegionHoldsOnlyTheRegionsVMs()
        {
            AddDiscoveryGroup();
            var vms = standIn.Run("GetVMInfoListForRegion", "eastus", (ulong)(EVMDiscoveryFlags.NETWORK_INFO | EVMDiscoveryFlags.IP_ADDRESSES), 0)["result"];
            // Only the seeded VMs are kept, because other tests add VMs to rg-demo in eastus.
            var seeded = vms.Where(vm => ((string)vm["strName"]).StartsWith("vm-app01") || ((string)vm["strName"]).StartsWith("vm-proxy01"));
            Assert.Equal(new[] { "10.0.0.4", "10.0.0.5" }, Names(new JArray(seeded), "strIPAddress"));
            Assert.DoesNotContain("vm-disc10", Names(vms));
        }

        [Fact]
        public void VMListForStorageAccountHoldsVMsWithTheirOSDiskThere()
        {
            AddDiscoveryGroup();
            var vms = standIn.Run("GetVMInfoListForStorageAccount", "discstore10", 0, 0)["result"];
            Assert.Equal(new[] { "vm-disc10" }, Names(vms));
            // The OS disk is a VHD blob, not a managed disk, so bManagedVM is false.
            Assert.False((bool)vms[0]["bManagedVM"]);
            // The managed-disk VMs of rg-demo are on no storage account.
            Assert.DoesNotContain("vm-app01", Names(standIn.Run("GetVMInfoListForStorageAccount", "demostorage01", 0, 0)["result"]));
        }

        [Fact]
        public void VMListForTagMatchesNameAndValue()
        {
            Assert.Equal(new[] { "vm-app01" }, Names(standIn.Run("GetVMInfoListForTag", "env", "prod", 0, 0)["result"]));
            Assert.Empty(standIn.Run("GetVMInfoListForTag", "env", "test", 0, 0)["result"]);
            // With an empty value, the tag name role alone picks vm-proxy01.
            Assert.Equal(new[] { "vm-proxy01" }, Names(standIn.Run("GetVMInfoListForTag", "role", "", 0, 0)["result"]));

            // From the Resource Graph cache the name and the value must match on one tag as well.
            var cached = standIn.RunAll(new object[] { "ToggleResourceGraphCaching", true }, new object[] { "GetVMInfoListForTag", "env", "prod", 0, 0 },
                new object[] { "GetVMInfoListForTag", "env", "web", 0, 0 }, new object[] { "ToggleResourceGraphCaching", false });
            Assert.Equal(new[] { "vm-app01" }, Names(cached[1]["result"]));
            Assert.Empty(cached[2]["result"]);
        }
    }
}
