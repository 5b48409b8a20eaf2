/*
 * Runs the inventory jobs against the shared StandIn instance and checks the JSON each returns:
 * Result reads a job's result field, Values pulls one string field from every element of a list,
 * and Path builds the nested node that tells a Browse job which level of its tree to list, with
 * null asking for the top level. The tests only read what StandIn already holds, except the last,
 * which adds a k=v tag to disk-imported01.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>Inventory browsing, VM sizes, marketplace images, storage accounts, restore-target lists, the local VM and managed disks (J8-J14).</summary>
    [Collection("StandIn")]
    public class InventoryTests
    {
        readonly StandIn standIn;
        public InventoryTests(StandIn standIn) { this.standIn = standIn; }

        /// <summary>
        /// The shape of the result token depends on the job: a list, an object or a bool.
        /// </summary>
        JToken Result(string job, params object[] args) => standIn.Run(job, args)["result"];
        static string[] Values(JToken list, string field) => list.Select(t => (string)t[field]).ToArray();
        /// <summary>
        /// Each name becomes a node whose name and Id both equal it, nested as the single child of
        /// the node before; Path("root", "eastus") gives a root node whose only child is eastus.
        /// With no names it returns null, the node the top-level calls pass.
        /// </summary>
        static JObject Path(params string[] names)
        {
            JObject root = null, node = null;
            foreach (string name in names)
            {
                var child = new JObject { ["name"] = name, ["Id"] = name, ["children"] = new JArray() };
                if (node == null) root = child; else ((JArray)node["children"]).Add(child);
                node = child;
            }
            return root;
        }

        [Fact]
        public void BrowseWalksRegionsStorageAccountsTagsAndImages()
        {
            // A null node lists regions, whose Id holds the region name; one level down, the path
            // root then eastus lists that region's VMs by name.
            Assert.Contains("eastus", Values(Result("BrowseRegions", (object)null), "Id"));
            Assert.Contains("vm-app01", Values(Result("BrowseRegions", Path("root", "eastus")), "name"));
            // xUnit's Assert.Subset takes the superset first, so this checks that both named
            // accounts are among those listed, not the reverse.
            Assert.Subset(Values(Result("BrowseStorageAccounts", (object)null), "name").ToHashSet(), new[] { "demostorage01", "demostorage02" }.ToHashSet());

            JToken tags = Result("BrowseTags", (object)null);
            JToken env = tags.First(t => (string)t["name"] == "env");
            // Tag names form the first level and their values the second; a value node's Id is the
            // tag name, the character U+0012 and the value.
            Assert.Equal("env\u0012prod", (string)env["children"].First(c => (string)c["name"] == "prod")["Id"]);
            Assert.Contains("backup-proxy", Values(tags.First(t => (string)t["name"] == "role")["children"], "name"));
            // The path built here carries plain names as Ids, not the joined Id above, and still
            // selects only vm-app01.
            Assert.Equal(new[] { "vm-app01" }, Values(Result("BrowseTags", Path("root", "env", "prod")), "name"));

            // Image levels run region, then Public or Private, then publisher, then offer; an
            // offer's children have Ids of publisher, offer, SKU, version and OS type joined by
            // colons.
            Assert.Equal(new[] { "Public", "Private" }, Values(Result("BrowseImages", Path("eastus")), "name"));
            Assert.Equal(new[] { "Canonical", "MicrosoftWindowsServer" }, Values(Result("BrowseImages", Path("eastus", "Public")), "name"));
            JToken images = Result("BrowseImages", Path("eastus", "Public", "Canonical", "0001-com-ubuntu-server-jammy"));
            Assert.Equal(new[] { "Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:22.04.202401100:Linux", "Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:22.04.202402010:Linux" }, Values(images, "Id"));
        }

        [Fact]
        public void VMSizesComeFromTheLocationsResourceSkus()
        {
            Assert.Equal(new[] { "Standard_D2s_v3", "Standard_D4s_v3" }, Values(Result("GetAvailableVMSizesInLocation", "eastus"), "Id"));
            // Sizes for the host, asked for by resource group, give the same list as eastus.
            Assert.Equal(new[] { "Standard_D2s_v3", "Standard_D4s_v3" }, Values(Result("GetAvailableVMSizesInHost", "rg-demo"), "Id"));
            JToken size = Result("GetVMSizeInfoForSize", "Standard_D4s_v3", "eastus");
            Assert.Equal(new[] { 4, 16384, 9 }, new[] { (int)size["numOfCpu"], (int)size["memoryInMB"], (int)size["numOfDisks"] });
            var max = standIn.Run("GetMaxDataDiskAllowedForVMSize", "Standard_D2s_v3", "eastus");
            Assert.Equal(4, (int)max["out"]["maxDataDisks"]);
            // A size unknown in the location fails the job rather than giving zero.
            Assert.False((bool)standIn.Run("GetMaxDataDiskAllowedForVMSize", "Standard_X1", "eastus")["result"]);
            Assert.True((bool)Result("IsPremiumStorageCompatibleVMSize", "eastus", "Standard_D2s_v3"));
        }

        [Fact]
        public void MarketplaceImagesAreListedAsTemplatesAndFiltered()
        {
            JToken templates = Result("GetTemplateInfoList", 0, 0);
            // The images are gathered in parallel, so their order is not fixed.
            Assert.Equal(new[] { "Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:22.04.202401100", "Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:22.04.202402010", "MicrosoftWindowsServer:WindowsServer:2022-datacenter:20348.2227.240104" }, Values(templates, "strID").OrderBy(id => id, StringComparer.Ordinal));
            Assert.Equal("Windows", (string)templates.First(t => ((string)t["strID"]).StartsWith("MicrosoftWindowsServer"))["strGuestOSName"]);

            // The filter is "Publisher\SKU-pattern OS": the pattern (spaces dropped) must match the SKU's start, the word after the space the OS type.
            var found = standIn.Run("GetLocationFilteredImages", "eastus", "Canonical\\22_04-lts.*| Linux", "Linux", new JArray());
            Assert.Equal(2, found["out"]["images"].Count());
            // With no SKU matching, the job fails with "Could not find image" instead of returning
            // an empty list.
            var none = standIn.Run("GetLocationFilteredImages", "eastus", "Canonical\\20_04-lts Linux", "Linux", new JArray());
            Assert.False((bool)none["result"]);
            Assert.Contains("Could not find image", (string)none["lastError"]);
        }

        [Fact]
        public void StorageAccountsAreFoundByRegionGroupAndName()
        {
            Assert.Equal(new[] { "demostorage02" }, Values(Result("GetStorageAccountInfoListForRegion", "westus", 0, 0), "strName"));
            Assert.DoesNotContain("demostorage02", Values(Result("GetStorageAccountInfoList", "rg-demo", 0, 0, true), "strName")); // the group's location, eastus
            JToken info = Result("GetStorageAccountInfo", "demostorage02", 0, 0);
            Assert.Equal(new[] { "westus", "Premium_LRS", "https://demostorage02.blob.core.windows.net/" }, new[] { (string)info["strLocation"], (string)info["strAccountType"], (string)info["strBlobUrl"] });
            // An unknown account does not fail the job; it gives an info object with an empty
            // name.
            Assert.Equal("", (string)Result("GetStorageAccountInfo", "nostorage01", 0, 0)["strName"]);

            var table = standIn.Run("GetTableStorageAuthenticationInfo", "demostorage01");
            Assert.Equal("https://demostorage01.table.core.windows.net/", (string)table["out"]["tableStorageUrl"]);
            // Only the start of the access key is compared.
            Assert.StartsWith("RGVtb0tleTF", (string)table["out"]["accessKey"]);
            Assert.False((bool)Result("GetTableStorageAuthenticationInfo", "nostorage01"));
        }

        [Fact]
        public void RestoreTargetListsHoldTheRegionsResources()
        {
            // With both flags false every public IP of the region is listed; with both true,
            // pip-dynamic01 is left out.
            Assert.Subset(Values(Result("GetPublicIPInfoList", "eastus", false, false), "strName").ToHashSet(), new[] { "pip-static01", "pip-dynamic01" }.ToHashSet());
            Assert.DoesNotContain("pip-dynamic01", Values(Result("GetPublicIPInfoList", "eastus", true, true), "strName"));
            Assert.Subset(Values(Result("GetApplicationSecurityGroupInfoList", "eastus"), "name").ToHashSet(), new[] { "asg-web", "asg-db" }.ToHashSet());
            // westus has no application security groups, and the list comes back empty rather than
            // the call failing.
            Assert.Empty(Result("GetApplicationSecurityGroupInfoList", "westus"));
            Assert.Contains("ppg-demo01", Values(Result("GetProximityPlacementGroupInfoList", "eastus"), "name"));
            Assert.Equal("https://kv-demo01.vault.azure.net/", (string)Result("GetKeyVaultInfoList", "eastus").First(k => (string)k["name"] == "kv-demo01")["uri"]);
            Assert.Contains("avset-demo01", Values(Result("GetAvailabilitySetInfoList", "eastus"), "Name"));
            // Disk encryption sets come back under out; the result flag is not checked here.
            JToken des = standIn.Run("GetDiskEncryptionSets")["out"]["diskEncryptionSets"].First(d => (string)d["name"] == "des-demo01");
            Assert.EndsWith("/vaults/kv-demo01", (string)des["sourceVaultId"]);
            Assert.True((bool)Result("DoesResourceGroupExist", "rg-demo"));
            Assert.False((bool)Result("DoesResourceGroupExist", "rg-none"));
        }

        [Fact]
        public void LocalVMIsDescribedFromInstanceMetadata()
        {
            // strHostedService holds the VM's resource group.
            JToken vm = Result("GetLocalVMInfo", "", "", 0xFFFF, 0);
            Assert.Equal(new[] { "vm-proxy01", "rg-demo", "Standard_D4s_v3" }, new[] { (string)vm["strName"], (string)vm["strHostedService"], (string)vm["strSize"] });
            // Four CPUs match the Standard_D4s_v3 size info checked in
            // VMSizesComeFromTheLocationsResourceSkus.
            Assert.Equal(4, (int)vm["numOfCPUs"]);
        }

        [Fact]
        public void ManagedDisksGiveInfoSourceTagsAndCounts()
        {
            JToken disk = standIn.Run("GetManagedDisk", "rg-demo", "vm-app01_data0")["out"]["managedDiskInfo"];
            Assert.Equal(64, (int)disk["diskSizeInGB"]);
            Assert.Equal("Premium_LRS", (string)disk["strStorageAccountType"]);
            Assert.Contains("was not found", (string)standIn.Run("GetManagedDisk", "rg-demo", "nodisk01")["lastError"]);

            Assert.Equal("https://demostorage01.blob.core.windows.net/vhds/old01.vhd", (string)standIn.Run("GetSourceUriForManagedDisk", "rg-demo", "disk-imported01", "")["out"]["sourceUri"]);
            Assert.False((bool)Result("GetSourceUriForManagedDisk", "rg-demo", "vm-app01_data0", "")); // created empty, no source

            // The object selects a managed disk by strName; the same object is used both to read
            // and to set tags.
            var managed = new JObject { ["strName"] = "disk-imported01", ["isManagedDisk"] = true };
            JToken tags = standIn.Run("GetDiskTagInfo", "rg-demo", managed, new JArray())["out"]["tags"];
            // Tags come as name and Id pairs, in the order origin then owner.
            Assert.Equal(new[] { "origin=vhd-import", "owner=ops" }, tags.Select(t => t["name"] + "=" + t["Id"]).ToArray());
            Assert.True((bool)Result("SetDiskTagInfo", "rg-demo", managed, JArray.Parse("[{\"name\":\"k\",\"Id\":\"v\"}]")));
            // Only the presence of k=v is checked, so whether setting tags keeps origin and owner
            // is left open.
            Assert.Contains("k=v", standIn.Run("GetDiskTagInfo", "rg-demo", managed, new JArray())["out"]["tags"].Select(t => t["name"] + "=" + t["Id"]));
            Assert.False((bool)Result("GetDiskTagInfo", "rg-demo", new JObject { ["strName"] = "nodisk01", ["isManagedDisk"] = true }, new JArray()));

            Assert.Equal(2, (int)standIn.Run("GetVMDataDisksCount", "rg-demo", "vm-app01")["out"]["dataDisksCount"]);
            // An unknown VM fails the job rather than giving a count of zero.
            Assert.False((bool)Result("GetVMDataDisksCount", "rg-demo", "novm01"));
        }
    }
}
