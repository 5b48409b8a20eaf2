/*
 * Snapshot lookup, delete and expiry (J26-J28): managed snapshot sets and VHD blob snapshots are
 * found by disk, set id and VM, counted and deleted; restore points are found by VM and source
 * disk and deleted; expired snapshots of a VM and expired VHD blobs are removed, kept ones stay.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// Joins the "StandIn" collection, so xUnit never runs these tests in parallel with the other
    /// classes that share the fixture. Vm-app01 is used by several of them, so most counts below
    /// are read as a baseline first and compared after, not asserted as fixed numbers.
    /// </summary>
    [Collection("StandIn")]
    public class SnapshotLookupTests
    {
        /// <summary>
        /// Data0 is the full ARM id of vm-app01's first data disk, built on SnapshotTests.Rg, which
        /// ends in "Microsoft.Compute/".
        /// </summary>
        const string Rg = SnapshotTests.Rg, Data0 = Rg + "disks/vm-app01_data0";
        readonly StandIn standIn;
        public SnapshotLookupTests(StandIn standIn) { this.standIn = standIn; }

        /// <summary>
        /// Runs a job, fails the test with the job name and lastError when result is the boolean
        /// false, and returns the "out" payload.
        /// </summary>
        JToken Out(string job, params object[] args)
        {
            var o = standIn.Run(job, args);
            // Some jobs put data rather than a flag in result, so only a boolean result is
            // checked; any other type passes.
            Assert.True(o["result"].Type != JTokenType.Boolean || (bool)o["result"], job + ": " + o["lastError"]);
            return o["out"];
        }

        /// <summary>
        /// Reads the first child token of "out" and casts it to int, so it relies on the count
        /// being the first property there.
        /// </summary>
        int Count(string job, params object[] args) => (int)Out(job, args).First;

        string VmId(string name) => SnapshotTests.VmId(standIn, name);

        [Fact]
        public void ManagedSnapshotSetIsFoundByDiskAndSetAndDeletedByVM()
        {
            // Baselines are taken before creating anything, because other tests in the collection
            // may have left snapshots of vm-app01 or data0 behind.
            string vmId = VmId("vm-app01");
            int vmCount = Count("GetVMSnapshotCount", vmId, "vm-app01"), diskCount = Count("GetManagedDiskSnapshotCount", Data0, false);
            var set = standIn.Run("CreateVMSnapshot", "vm-app01", "", "rg-demo", false, "rg-demo", "", 15, null);
            // The expected name is the disk name, "_scsi_0_", the 15 given above, "_GXMD_" and the
            // first six characters of the set id. For example, a set id starting "a1b2c3" gives
            // .../snapshots/vm-app01_data0_scsi_0_15_GXMD_a1b2c3.
            string setId = (string)set["out"]["snapshotSetId"], snapshot = Rg + "snapshots/vm-app01_data0_scsi_0_15_GXMD_" + setId.Substring(0, 6);

            // This job returns its matches in result rather than a flag, so Run is used instead of
            // Out. Single() also asserts that the set holds exactly one snapshot of data0.
            var found = standIn.Run("GetManagedDiskSnapshots", new JObject { ["strName"] = "vm-app01_data0", ["isManagedDisk"] = true, ["strManagedDiskID"] = Data0 }, setId, false, "rg-demo", true)["result"];
            Assert.Equal(snapshot, (string)found.Single()["strManagedDiskID"]);
            Assert.Equal(Data0, (string)found.Single()["strSourceDiskId"]);
            var info = Out("GetManagedDiskSnapshotInfo", snapshot)["snapshotInfo"];
            Assert.Equal(Data0, (string)info["sourceResourceId"]);
            Assert.Equal(64, (int)info["diskSizeGB"]);
            // Lookup by disk and set id, lookup by disk and the set's metadata string, and lookup
            // of the source disk from the snapshot must all agree on the same snapshot.
            Assert.Equal(snapshot, (string)Out("GetManagedDiskSnapshotInfoForSnapshotGUID", Data0, setId, false, "rg-demo")["snapshotInfo"]["resourceId"]);
            Assert.Equal(snapshot, (string)Out("GetDiskSnapshotWithGUID", Data0, (string)set["out"]["strSnapshotMetadata"])["snapshotInfo"]["strManagedDiskID"]);
            Assert.Equal(Data0, (string)Out("GetSourceDiskForSnapshot", snapshot)["strSourceDiskID"]);
            Assert.Equal(vmCount + 1, Count("GetVMSnapshotCount", vmId, "vm-app01"));
            Assert.Equal(diskCount + 1, Count("GetManagedDiskSnapshotCount", Data0, false));

            // Deleting by VM and set id must bring the VM count back to its baseline and leave the
            // snapshot itself returning 404 from ARM.
            Out("DeleteVMSnapshot", "vm-app01", vmId, setId, "", false);
            Assert.Equal(vmCount, Count("GetVMSnapshotCount", vmId, "vm-app01"));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, standIn.Arm("GET", snapshot));
        }

        [Fact]
        public void SnapBackupSetIsFoundByGuidAndCleanedUpAndCanonicalSetIsDeletedWhole()
        {
            string vmId = VmId("vm-app01");
            int snapCount = Count("GetManagedDiskSnapshotCount", Data0, true);
            // With the fourth argument true, the snapshot carries the 16 given here and a "_SNAP_"
            // marker in its name. It is counted only when GetManagedDiskSnapshotCount is asked
            // with true.
            var set = standIn.Run("CreateVMSnapshot", "vm-app01", "", "rg-demo", true, "rg-demo", "", 16, null);
            string setId = (string)set["out"]["snapshotSetId"];
            // GetDiskSnapshotWithGUID is given the bare set id here, while the first test passes
            // the set's metadata string; both forms must find the snapshot.
            Assert.EndsWith("_16_PELVEVEL_GXMD_SNAP_" + setId.Substring(0, 6), (string)Out("GetDiskSnapshotWithGUID", Data0, setId)["snapshotInfo"]["strManagedDiskID"]);
            Assert.Equal(snapCount + 1, Count("GetManagedDiskSnapshotCount", Data0, true));
            Out("CleanupVMSnapshot", "vm-app01", vmId, setId, true);
            Assert.Equal(snapCount, Count("GetManagedDiskSnapshotCount", Data0, true));

            int count = Count("GetManagedDiskSnapshotCount", Data0, false);
            set = standIn.Run("CreateVMSnapshot", "vm-app01", "", "rg-demo", false, "rg-demo", "", 17, null);
            Assert.Equal(count + 1, Count("GetManagedDiskSnapshotCount", Data0, false));
            // _DeleteDiskSnapshot takes only the metadata string returned by CreateVMSnapshot and
            // must remove the set's snapshot of data0.
            Out("_DeleteDiskSnapshot", (string)set["out"]["strSnapshotMetadata"]);
            Assert.Equal(count, Count("GetManagedDiskSnapshotCount", Data0, false));
        }

        [Fact]
        public void BlobSnapshotsAreFoundByMetadataCountedAndDeleted()
        {
            // Seeds vm-vhd15 with VHD page blobs, so its snapshot sets are blob snapshots rather
            // than managed snapshots.
            SnapshotTests.SeedUnmanagedVM(standIn, "vm-vhd15");
            string vmId = VmId("vm-vhd15"), os = "https://demostorage01.blob.core.windows.net/vhds/vm-vhd15_os.vhd";
            // GetBlobSnapshotCount returns the number directly in result, so it is read with
            // Value<int> instead of through Count.
            int count = standIn.Run("GetBlobSnapshotCount", "demostorage01", "vhds", "vm-vhd15_os.vhd", false)["result"].Value<int>();
            // ToList forces both CreateVMSnapshot calls to run here, because Select is lazy and
            // would otherwise run them on each enumeration.
            var sets = new[] { 1, 2 }.Select(i => standIn.Run("CreateVMSnapshot", "vm-vhd15", "", "rg-demo", false, "rg-demo", "", 15, null)["out"]).ToList();
            string osSnapshot = (string)sets[0]["snapshotDiskList"].Single(d => (bool)d["isOSDisk"])["strMediaLink"];
            Assert.Equal(osSnapshot, (string)Out("GetSnapshotURI", os, (string)sets[0]["snapshotSetId"], false)["strSnapshotURI"]);
            Assert.Equal(count + 2, standIn.Run("GetBlobSnapshotCount", "demostorage01", "vhds", "vm-vhd15_os.vhd", false)["result"].Value<int>());
            var vm = standIn.Run("GetVMInfoByName", "rg-demo", "vm-vhd15", 0xFFFF, 0)["result"];
            // Fixed counts of 2 hold because vm-vhd15 is seeded only in this test.
            Assert.Equal(2, Count("GetUnmanagedVMSnapshotCount", vm));
            Assert.Equal(2, Count("GetVMSnapshotCount", vmId, "vm-vhd15"));

            // Three delete paths are used: one blob snapshot by URI, the second set by id and
            // metadata, and cleanup of the first set after its OS snapshot is already gone. The VM
            // count must still reach 0.
            Out("DeleteBlobSnapshot", "rg-demo", osSnapshot);
            Out("DeleteVMSnapshot", "vm-vhd15", vmId, (string)sets[1]["snapshotSetId"], (string)sets[1]["strSnapshotMetadata"], false);
            Out("CleanupVMSnapshot", "vm-vhd15", vmId, (string)sets[0]["snapshotSetId"], false);
            Assert.Equal(0, Count("GetVMSnapshotCount", vmId, "vm-vhd15"));
        }

        [Fact]
        public void RestorePointIsFoundByVMAndSourceDiskAndOldEmptyCollectionsAreRemoved()
        {
            int count = Count("GetVMRestorePointCount", "rg-demo", "vm-app01", false);
            // The empty disk list excludes nothing, so data0 is among the disk restore points
            // looked up below.
            var o = standIn.Run("CreateVMRestorePoint", new string[0], "eastus", "rg-demo", "rg-demo", "vm-app01", 15, 15, false, false, null)["out"];
            string rp = (string)o["restorePointId"], drp = (string)o["snapshotDiskList"].Single(d => (string)d["strName"] == "vm-app01_data0")["strManagedDiskID"];
            Assert.Equal(count + 1, Count("GetVMRestorePointCount", "rg-demo", "vm-app01", false));
            // The collection holding the new restore point must be listed under the fixture's app
            // id.
            Assert.Contains("GX_BACKUP_RPC_vm-app01_eastus_F", Out("GetVMRestorePointCollectionByAppId", "rg-demo", "vm-app01", StandIn.AppId)["collectionInfoList"].Select(c => (string)c["name"]));
            Assert.Equal(drp, (string)Out("GetAssociatedDiskRestorePoint", rp, drp)["diskRestorePointId"]);
            var info = Out("GetDiskRestorePointInfoBySourceId", rp, Data0)["diskRestorePointInfo"];
            Assert.Equal(drp, (string)info["resourceId"]);
            Assert.Equal(Data0, (string)info["sourceResourceId"]);
            Out("DeleteRestorePoint", rp);
            Assert.Equal(count, Count("GetVMRestorePointCount", "rg-demo", "vm-app01", false));

            // An empty collection last updated two days ago goes; the one just used stays.
            var source = new { id = Rg + "virtualMachines/vm-app01" };
            // Seeds an empty collection whose CV-LastUpdated tag is two days old, written in the
            // round-trip "o" format.
            standIn.Arm("PUT", Rg + "restorePointCollections/GX_BACKUP_RPC_old15", new { location = "eastus", tags = new JObject { ["CV-LastUpdated"] = System.DateTime.UtcNow.AddDays(-2).ToString("o") }, properties = new { source } });
            Out("CleanupEmptyRestorePointsCollections", 24, true);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, standIn.Arm("GET", Rg + "restorePointCollections/GX_BACKUP_RPC_old15"));
            Assert.Equal(System.Net.HttpStatusCode.OK, standIn.Arm("GET", Rg + "restorePointCollections/GX_BACKUP_RPC_vm-app01_eastus_F"));
        }

        [Fact]
        public void ExpiredSnapshotsOfAVMAndExpiredVhdBlobsAreDeletedButSkippedAndLeasedOnesStay()
        {
            // Vm-exp15 has only inline disk definitions, and its data disk is later counted under
            // disks/vm-exp15_data0.
            standIn.Arm("PUT", Rg + "virtualMachines/vm-exp15", JObject.Parse("{'location':'eastus','properties':{'storageProfile':{'osDisk':{'name':'vm-exp15_os','osType':'Linux','createOption':'FromImage'}," +
                "'dataDisks':[{'lun':0,'name':'vm-exp15_data0','createOption':'Empty','diskSizeGB':8}]}}}"));
            // The sets get 16 and 17, so the second set's snapshot name carries "_17_", as checked
            // below.
            var sets = new[] { 1, 2 }.Select(i => standIn.Run("CreateVMSnapshot", "vm-exp15", "", "rg-demo", false, "rg-demo", "", 15 + i, null)["out"]).ToList();
            var points = new[] { 1, 2 }.Select(i => (string)Out("CreateVMRestorePoint", new string[0], "eastus", "rg-demo", "rg-demo", "vm-exp15", 15 + i, 15 + i, false, false, null)["restorePointId"]).ToList();
            Assert.Equal(2, Count("GetManagedDiskSnapshotCount", Rg + "disks/vm-exp15_data0", false));
            // The list names what to keep: the second set's metadata and the second restore point.
            // The first snapshot and the first restore point must go, while the kept ones still
            // return OK.
            Out("DeleteExpiredSnapshots", "rg-demo", "vm-exp15", 0, new[] { (string)sets[1]["strSnapshotMetadata"], points[1] });
            Assert.Equal(1, Count("GetManagedDiskSnapshotCount", Rg + "disks/vm-exp15_data0", false));
            Assert.Equal(System.Net.HttpStatusCode.OK, standIn.Arm("GET", Rg + "snapshots/vm-exp15_data0_scsi_0_17_GXMD_" + ((string)sets[1]["snapshotSetId"]).Substring(0, 6)));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, standIn.Arm("GET", points[0]));
            Assert.Equal(System.Net.HttpStatusCode.OK, standIn.Arm("GET", points[1]));

            var vhds = standIn.BlobContainer("demostorage01", "vhds");
            foreach (string name in new[] { "exp15-old.vhd", "exp15-leased.vhd" })
                vhds.GetPageBlobReference(name).Create(512);
            // A leased blob must survive DeleteExpiredDisks even though it is older than the
            // expiry time.
            vhds.GetPageBlobReference("exp15-leased.vhd").AcquireLease(null, null);
            // The old blob gets a snapshot, and neither the blob nor its snapshot may appear in
            // the listing afterwards.
            vhds.GetPageBlobReference("exp15-old.vhd").Snapshot();
            // The sleeps of over a second on each side place expiry strictly between the older
            // blobs' last-modified times and the new blob's, since blob Last-Modified times have
            // one-second resolution.
            System.Threading.Thread.Sleep(1100);
            var expiry = System.DateTime.UtcNow;
            System.Threading.Thread.Sleep(1100);
            vhds.GetPageBlobReference("exp15-new.vhd").Create(512);
            Out("DeleteExpiredDisks", "eastus", expiry);
            // Listing with Snapshots detail would also show snapshots, so the expected pair proves
            // that exp15-old's snapshot is gone too.
            Assert.Equal(new[] { "exp15-leased.vhd", "exp15-new.vhd" }, vhds.ListBlobs("exp15", true, Microsoft.WindowsAzure.Storage.Blob.BlobListingDetails.Snapshots).Cast<Microsoft.WindowsAzure.Storage.Blob.CloudBlob>().Select(b => b.Name));
        }

        [Fact]
        public void LookupsAndDeletesOfMissingItemsFail()
        {
            // Each lookup or delete names something that does not exist, such as an unknown
            // snapshot, a random set GUID, a random VM id, or an empty VM name with no keep list,
            // and each must return result false.
            var o = standIn.Run("GetManagedDiskSnapshotInfo", Rg + "snapshots/none15");
            Assert.False((bool)o["result"]);
            Assert.False((bool)standIn.Run("GetSourceDiskForSnapshot", Rg + "snapshots/none15")["result"]);
            Assert.False((bool)standIn.Run("GetManagedDiskSnapshotInfoForSnapshotGUID", Data0, System.Guid.NewGuid().ToString(), false, "rg-demo")["result"]);
            Assert.False((bool)standIn.Run("GetVMSnapshotCount", System.Guid.NewGuid().ToString(), "vm-none")["result"]);
            Assert.False((bool)standIn.Run("DeleteExpiredSnapshots", "rg-demo", "", 0, null)["result"]);
        }
    }
}
