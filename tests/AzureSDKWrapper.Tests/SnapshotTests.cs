/*
 * Snapshots, restore points and SAS (J17-J20): snapshot sets of a VM's managed disks (snapshots
 * with read SAS) and of an unmanaged VM's VHD blobs (blob snapshots with metadata), snapshots of a
 * given disk list, a VM restore point with disk restore point SAS, and read SAS by name and by id.
 */
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// Shares the StandIn fixture with SnapshotLookupTests, which also reuses Rg, VmId and
    /// SeedUnmanagedVM from here.
    /// </summary>
    [Collection("StandIn")]
    public class SnapshotTests
    {
        /// <summary>
        /// Prefix of every Compute resource id in rg-demo; ids are formed as Rg + "disks/…", Rg +
        /// "snapshots/…" and so on.
        /// </summary>
        internal const string Rg = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.Compute/";
        readonly StandIn standIn;
        public SnapshotTests(StandIn standIn) { this.standIn = standIn; }

        /// <summary>
        /// Unlike Out in SnapshotLookupTests, this demands a boolean result and throws on any other
        /// type.
        /// </summary>
        void Ok(string job, params object[] args) { var o = standIn.Run(job, args); Assert.True((bool)o["result"], job + ": " + o["lastError"]); }

        /// <summary>The GUID of a VM of rg-demo, as discovery gives it.</summary>
        internal static string VmId(StandIn standIn, string name) => (string)standIn.Run("GetVMInfoByName", "rg-demo", name, 0xFFFF, 0)["result"]["strID"];

        /// <summary>Seeds a VM whose OS and data disk are VHD page blobs in demostorage01/vhds.</summary>
        internal static void SeedUnmanagedVM(StandIn standIn, string name)
        {
            // Each disk attaches an existing VHD by URI in demostorage01/vhds.
            JObject Disk(string disk) => new JObject { ["name"] = disk, ["createOption"] = "Attach", ["vhd"] = new JObject { ["uri"] = "https://demostorage01.blob.core.windows.net/vhds/" + disk + ".vhd" } };
            foreach (string disk in new[] { name + "_os", name + "_data0" })
                standIn.BlobContainer("demostorage01", "vhds").GetPageBlobReference(disk + ".vhd").Create(1 << 20);
            var os = Disk(name + "_os"); os["osType"] = "Linux";
            var data = Disk(name + "_data0"); data["lun"] = 0;
            standIn.Arm("PUT", Rg + "virtualMachines/" + name, new JObject
            {
                ["location"] = "eastus",
                ["properties"] = new JObject { ["hardwareProfile"] = new JObject { ["vmSize"] = "Standard_D2s_v3" }, ["storageProfile"] = new JObject { ["osDisk"] = os, ["dataDisks"] = new JArray(data) } }
            });
        }

        [Fact]
        public void ManagedVMSnapshotSetSkipsFilteredDiskAndHandsOutSAS()
        {
            var tags = new[] { new JObject { ["strTagName"] = "Owner", ["strTagValue"] = "qa" } };
            // The disk id passed here is vm-app01_data1, which leaves that disk out of the set:
            // only the OS disk and data0 come back.
            var o = standIn.Run("CreateVMSnapshot", "vm-app01", "", "rg-demo", false, "rg-demo", Rg + "disks/vm-app01_data1", 7, tags);
            string setId = (string)o["out"]["snapshotSetId"];
            // OrderBy uses the culture-aware default comparer, which places "vm-app01_data0"
            // before "vm-app01_OsDisk". An ordinal sort would reverse them, since 'O' sorts before
            // 'd'.
            var disks = o["out"]["snapshotDiskList"].OrderBy(d => (string)d["strDiskLabel"]).ToList();
            Assert.True((bool)o["result"], (string)o["lastError"]);
            Assert.Equal(new[] { "vm-app01_data0", "vm-app01_OsDisk" }, disks.Select(d => (string)d["strDiskLabel"]));
            Assert.All(disks, d => Assert.EndsWith("_7_GXMD_" + setId.Substring(0, 6), (string)d["strManagedDiskID"]));
            Assert.All(disks, d => Assert.StartsWith(standIn.BlobUrl + "/snapshots/", (string)d["strMediaLink"]));
            Assert.Contains(setId, (string)o["out"]["strSnapshotMetadata"]);

            string id = (string)disks[0]["strManagedDiskID"], name = id.Split('/').Last();
            // A new SAS for the same snapshot: same blob, its own times.
            Assert.Equal(((string)disks[0]["strMediaLink"]).Split('?')[0], ((string)standIn.Run("GetSASTokenURIById", id)["out"]["strSASTokenURI"]).Split('?')[0]);
            Ok("RevokeSASTokenById", id);
            // Lookup by name puts the SAS on a blob named "rg-demo-" plus the lowercased snapshot
            // name in the snapshots container.
            Assert.StartsWith(standIn.BlobUrl + "/snapshots/rg-demo-" + name.ToLowerInvariant() + "?", (string)standIn.Run("GetSASTokenURI", "rg-demo", name)["out"]["strSASTokenURI"]);
            Ok("RevokeSASToken", "rg-demo", name);
            Ok("DeleteVMSnapshot", "vm-app01", "", setId, (string)o["out"]["strSnapshotMetadata"], false);
        }

        [Fact]
        public void VMGivenByIdHasItsTagsCopiedToTheSnapshots()
        {
            string vmId = VmId(standIn, "vm-app01");
            // The finally block resets the setting to null, so tests that run later do not copy
            // tags.
            StandIn.SetSetting("bAzureCopyVMTagsToSnapshot", "1");
            try
            {
                // The VM is given only by its GUID, with its name and source group left empty.
                var o = standIn.Run("CreateVMSnapshot", "", vmId, "", false, "rg-demo", "", 8, null);
                Assert.True((bool)o["result"], (string)o["lastError"]);
                string snapshot = (string)o["out"]["snapshotDiskList"][0]["strManagedDiskID"];
                // The env=prod tag must come from vm-app01 itself, because no tags were passed.
                Assert.Equal("prod", (string)standIn.ArmGet(snapshot)["tags"]["env"]);
                Ok("DeleteVMSnapshot", "vm-app01", vmId, (string)o["out"]["snapshotSetId"], (string)o["out"]["strSnapshotMetadata"], false);
            }
            finally
            {
                StandIn.SetSetting("bAzureCopyVMTagsToSnapshot", null);
            }
        }

        [Fact]
        public void UnmanagedVMSnapshotSetIsBlobSnapshotsTaggedWithTheSetId()
        {
            SeedUnmanagedVM(standIn, "vm-vhd13");
            var o = standIn.Run("CreateVMSnapshot", "vm-vhd13", "", "rg-demo", false, "rg-demo", "", 7, null);
            string setId = (string)o["out"]["snapshotSetId"];
            Assert.True((bool)o["result"], (string)o["lastError"]);
            Assert.Equal(2, o["out"]["snapshotDiskList"].Count());
            // Flat listing with the "vm-vhd13" prefix returns both base blobs and snapshots, so
            // IsSnapshot keeps only the snapshots.
            var snapshots = standIn.BlobContainer("demostorage01", "vhds").ListBlobs("vm-vhd13", true, BlobListingDetails.Snapshots | BlobListingDetails.Metadata)
                .Cast<CloudBlob>().Where(b => b.IsSnapshot).ToList();
            Assert.Equal(new[] { "vm-vhd13_data0.vhd", "vm-vhd13_os.vhd" }, snapshots.Select(b => b.Name).OrderBy(n => n));
            // Every snapshot carries the set id under the __GX_BACKUP__ metadata key.
            Assert.All(snapshots, b => Assert.Equal(setId, b.Metadata["__GX_BACKUP__"]));
            var metadata = JObject.Parse((string)o["out"]["strSnapshotMetadata"]);
            // Both lists are sorted first, so only the set of URIs matters, not its order.
            Assert.Equal(snapshots.Select(b => b.SnapshotQualifiedUri.ToString()).OrderBy(u => u), metadata["listBlobSnapshotURIs"].Select(u => (string)u).OrderBy(u => u));
        }

        [Fact]
        public void DiskListSnapshotsAndRestorePointCoverTheGivenDisks()
        {
            // Select with an index gives the two disks the GUIDs guid-0 and guid-1.
            var input = new[] { "vm-app01_data0", "vm-app01_data1" }.Select((n, i) => new JObject { ["strName"] = n, ["isManagedDisk"] = true, ["strManagedDiskID"] = Rg + "disks/" + n, ["strGuid"] = "guid-" + i });
            var o = standIn.Run("CreateDiskSnapshots", input, "rg-demo", "rg-demo", "eastus", "vm-app01", 3, 8, "nightly", "test set", null);
            Assert.True((bool)o["result"], (string)o["lastError"]);
            Assert.Equal(new[] { "guid-0", "guid-1" }, o["out"]["snapshotDiskList"].Select(d => (string)d["strGuid"]));
            // Here snapshotSetId is a JSON string holding setGUID and one association per disk, so
            // 2 disks give 2 associations.
            var set = JObject.Parse((string)o["out"]["snapshotSetId"]);
            Assert.Equal((string)o["out"]["snapshotSetGUID"], (string)set["setGUID"]);
            Assert.Equal(2, set["associations"].Count());
            Ok("DeleteDiskSnapshots", (string)o["out"]["snapshotSetId"], o["out"]["snapshotDiskList"], "rg-demo", false);

            // Excluding data1 leaves the OS disk and data0. The 3 and 9 appear in the ids as "_3"
            // in the collection name and "_9" in the restore point name.
            o = standIn.Run("CreateVMRestorePoint", new[] { Rg + "disks/vm-app01_data1" }, "eastus", "rg-demo", "rg-demo", "vm-app01", 3, 9, false, false, null);
            string rp = (string)o["out"]["restorePointId"];
            Assert.True((bool)o["result"], (string)o["lastError"]);
            Assert.Equal(Rg + "restorePointCollections/GX_BACKUP_RPC_vm-app01_eastus_3/restorePoints/GX_BACKUP_RPT_9", rp);
            Assert.Equal(new[] { "vm-app01_OsDisk", "vm-app01_data0" }, o["out"]["snapshotDiskList"].Select(d => (string)d["strName"]));
            Assert.All(o["out"]["snapshotDiskList"], d => Assert.StartsWith(rp + "/diskRestorePoints/", (string)d["strManagedDiskID"]));
            Assert.All(o["out"]["snapshotDiskList"], d => Assert.StartsWith(standIn.BlobUrl + "/diskrestorepoints/", (string)d["strMediaLink"]));
            Ok("DeleteRestorePoint", rp);
        }

        [Fact]
        public void FailedSnapshotSetLeavesNothingAndRevokeByIdNeedsASnapshotId()
        {
            // An unknown VM must fail with an empty disk list.
            var o = standIn.Run("CreateVMSnapshot", "vm-none", "", "rg-demo", false, "rg-demo", "", 7, null);
            Assert.False((bool)o["result"]);
            Assert.Empty(o["out"]["snapshotDiskList"]);

            // vm-rb13's data disk is gone: its snapshot fails, and the OS disk's snapshot made beside it is removed.
            standIn.Arm("PUT", Rg + "disks/vm-rb13_os", new { location = "eastus", properties = new { diskSizeGB = 4, creationData = new { createOption = "Empty" } } });
            standIn.Arm("PUT", Rg + "virtualMachines/vm-rb13", JObject.Parse("{'location':'eastus','properties':{'storageProfile':{'osDisk':{'name':'vm-rb13_os','osType':'Linux','createOption':'Attach','diskSizeGB':4,'managedDisk':{'id':'" + Rg + "disks/vm-rb13_os'}}," +
                "'dataDisks':[{'lun':0,'name':'vm-rb13_gone','createOption':'Attach','diskSizeGB':4,'managedDisk':{'id':'" + Rg + "disks/vm-rb13_gone'}}]}}}"));
            o = standIn.Run("CreateVMSnapshot", "vm-rb13", "", "rg-demo", false, "rg-demo", "", 7, null);
            Assert.False((bool)o["result"]);
            Assert.Empty(o["out"]["snapshotDiskList"]);
            // The OS disk's name uses "_ide_0_" rather than "_scsi_0_"; a 404 shows that the OS
            // snapshot made alongside the failed one was removed.
            Assert.Equal(System.Net.HttpStatusCode.NotFound, standIn.Arm("GET", Rg + "snapshots/vm-rb13_os_ide_0_7_GXMD_" + ((string)o["out"]["snapshotSetId"]).Substring(0, 6)));

            o = standIn.Run("CreateVMRestorePoint", new string[0], "eastus", "rg-demo", "rg-demo", "vm-none", 3, 9, false, false, null);
            Assert.False((bool)o["result"]);

            // A disk id rather than a snapshot id must be refused with the ARM error text asserted
            // below.
            o = standIn.Run("RevokeSASTokenById", Rg + "disks/vm-app01_data0");
            Assert.False((bool)o["result"]);
            Assert.Contains("Unrecognized or malformed resource ID", (string)o["lastError"]);
        }
    }
}
