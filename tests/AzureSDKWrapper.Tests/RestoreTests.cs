/*
 * Restore and disk creation (J29-J31, J34-J36): a VM of its own group (rg-rst16) with a managed OS
 * and data disk, a NIC with a public IP, an availability set and tags; its configuration JSON from
 * GetVMConfigurationForVM, its snapshots and restore point from the snapshot jobs, staging blobs in
 * demostorage01/vhds, and VMs, disks and blobs rebuilt from them. The group is made before each
 * test and deleted after it; the blobs have names no other test uses.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the constructor
    /// builds rg-rst16 and its VM before every test and Dispose deletes the group after.
    /// </summary>
    [Collection("StandIn")]
    public class RestoreTests : IDisposable
    {
        const string Rg = "rg-rst16";
        readonly StandIn standIn;
        /// <summary>
        /// ARM id of the group; Id appends a provider path to it.
        /// </summary>
        readonly string group = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg;

        public RestoreTests(StandIn standIn)
        {
            this.standIn = standIn;
            // Resources are made after the group and before those that refer to them by id: the
            // public IP before the NIC, and the availability set, NIC and disks before the VM.
            standIn.Arm("PUT", group, new { location = "eastus" });
            Put("Microsoft.Network/publicIPAddresses/pip-rst", "{'properties':{'publicIPAllocationMethod':'Static','ipAddress':'20.30.40.16'}}");
            Put("Microsoft.Compute/availabilitySets/avset-rst", "{'sku':{'name':'Aligned'},'properties':{'platformFaultDomainCount':2,'platformUpdateDomainCount':5}}");
            // The NIC's subnet is vnet-demo's default subnet in rg-demo, outside this group.
            Put("Microsoft.Network/networkInterfaces/nic-rst", "{'properties':{'ipConfigurations':[{'name':'ipconfig1','properties':{'privateIPAllocationMethod':'Dynamic','primary':true,'subnet':{'id':'/subscriptions/" + StandIn.Subscription +
                "/resourceGroups/rg-demo/providers/Microsoft.Network/virtualNetworks/vnet-demo/subnets/default'},'publicIPAddress':{'id':'" + Id("Microsoft.Network/publicIPAddresses/pip-rst") + "'}}}]}}");
            // Both disks are 1 GB and empty; only the OS disk carries osType Linux.
            foreach (string disk in new[] { "vm-rst_OsDisk", "vm-rst_data0" })
                Put("Microsoft.Compute/disks/" + disk, "{'sku':{'name':'Standard_LRS'},'properties':{'diskSizeGB':1,'creationData':{'createOption':'Empty'}" + (disk.EndsWith("OsDisk") ? ",'osType':'Linux'" : "") + "}}");
            // The VM attaches the OS disk and the data disk at LUN 0, joins avset-rst and carries
            // the tag app=rst16.
            Put("Microsoft.Compute/virtualMachines/vm-rst", "{'tags':{'app':'rst16'},'properties':{'hardwareProfile':{'vmSize':'Standard_D2s_v3'},'availabilitySet':{'id':'" + Id("Microsoft.Compute/availabilitySets/avset-rst") + "'}," +
                "'storageProfile':{'osDisk':{'osType':'Linux','name':'vm-rst_OsDisk','createOption':'Attach','managedDisk':{'id':'" + Id("Microsoft.Compute/disks/vm-rst_OsDisk") + "'}}," +
                "'dataDisks':[{'lun':0,'name':'vm-rst_data0','createOption':'Attach','managedDisk':{'id':'" + Id("Microsoft.Compute/disks/vm-rst_data0") + "'}}]}," +
                "'networkProfile':{'networkInterfaces':[{'id':'" + Id("Microsoft.Network/networkInterfaces/nic-rst") + "'}]}}}");
        }

        public void Dispose()
        {
            standIn.Arm("DELETE", group);
        }

        string Id(string resource) { return group + "/providers/" + resource; }

        void Put(string resource, string json)
        {
            // JObject.Parse accepts the single-quoted JSON used throughout, and every resource
            // gets location eastus here.
            JObject o = JObject.Parse(json);
            o["location"] = "eastus";
            standIn.Arm("PUT", Id(resource), o);
        }

        JObject Ok(string job, params object[] args)
        {
            var o = standIn.Run(job, args);
            // The whole output JSON is the failure message, so a failed job shows its error and
            // its out values.
            Assert.True((bool)o["result"], o.ToString());
            return o;
        }

        /// <summary>The VM's configuration, and a staging page blob vhds/{disk}.vhd in demostorage01 for each of its disks, as a backup leaves them.</summary>
        string Backup()
        {
            Ok("CreateStorageContainer", "rg-demo", "demostorage01", "vhds");
            foreach (string disk in new[] { "vm-rst_OsDisk", "vm-rst_data0" })
                Ok("CreatePageBlob", "rg-demo", "demostorage01", "vhds", disk + ".vhd", 1L << 20);
            // The configuration comes back as a JSON string and is passed unchanged to the restore
            // and deploy jobs.
            return (string)Ok("GetVMConfigurationForVM", Rg, "vm-rst")["out"]["vmConfigurationJson"];
        }

        /// <summary>
        /// Each staged disk names its blob (disk name plus .vhd), its source disk,
        /// demostorage01/vhds and 1 GB; isOSDisk is set when the name ends in OsDisk.
        /// </summary>
        static JObject StagedVM(string name)
        {
            return JObject.FromObject(new
            {
                strName = name, strHostedService = Rg, bManagedVM = true,
                diskList = new[] { "vm-rst_OsDisk", "vm-rst_data0" }.Select(d => new { strName = d + ".vhd", strSourceDiskName = d, strStorageAccount = "demostorage01", strContainer = "vhds", isOSDisk = d.EndsWith("OsDisk"), diskSizeInGB = 1 })
            });
        }

        HttpStatusCode Get(string resource) { return standIn.Arm("GET", Id(resource)); }

        [Fact]
        public void RestoreOutOfPlaceBuildsANewVMAndCleanupRemovesItsDisks()
        {
            string config = Backup();
            byte[] bytes = Enumerable.Range(0, 512).Select(i => (byte)(i * 3 + 7)).ToArray(), read = new byte[512];
            // 512 known bytes are written at byte 4096 of the data disk's staging blob, to be read
            // back through the restored disk.
            standIn.BlobContainer("demostorage01", "vhds").GetPageBlobReference("vm-rst_data0.vhd").WritePages(new System.IO.MemoryStream(bytes), 4096);
            var vm = (JObject)Ok("RestoreVM", StagedVM("vm-rst-new"), "vm-rst_OsDisk.vhd", config, true, false, true, true, "", "", true, false, true)["out"]["vm"];
            Assert.Equal(Id("Microsoft.Compute/virtualMachines/vm-rst-new"), (string)vm["resourceId"]);
            // The new VM keeps the source VM's availability set and size from the configuration.
            Assert.Equal(Id("Microsoft.Compute/availabilitySets/avset-rst"), (string)vm["strAvailabilitySetId"]);
            Assert.Equal("Standard_D2s_v3", (string)vm["strSize"]);
            var disks = vm["diskList"].Select(d => (string)d["strManagedDiskID"]).ToList();
            Assert.Equal(2, disks.Count);
            // Every restored disk id must already resolve.
            Assert.All(disks, d => Assert.Equal(HttpStatusCode.OK, standIn.Arm("GET", d)));
            standIn.Arm("POST", (string)vm["resourceId"] + "/deallocate"); // a read SAS needs the disks off a running VM
            // disks[1], second in diskList, is read through a read SAS: 512 bytes from its byte
            // 4096.
            new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri((string)Ok("GetSASTokenURIById", disks[1])["out"]["strSASTokenURI"])).DownloadRangeToByteArray(read, 0, 4096, 512);
            Assert.Equal(bytes, read); // the restored data disk holds its staging blob's bytes
            // A NIC is made under the new VM's name.
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Network/networkInterfaces/vm-rst-new"));
            // After the restore, the data disk's staging blob no longer exists.
            Assert.False((bool)standIn.Run("DoesBlobExist", "rg-demo", "demostorage01", "vhds", "vm-rst_data0.vhd")["result"]);

            Ok("CleanupRestoreVM", vm, vm["diskList"], true, false);
            Assert.All(disks, d => Assert.Equal(HttpStatusCode.NotFound, standIn.Arm("GET", d)));
        }

        [Fact]
        public void RestoreInPlaceKeepsTheNamesAndAMissingDiskFailsIt()
        {
            string config = Backup();
            // The source VM is deleted first so the in-place restore can reuse its name.
            standIn.Arm("DELETE", Id("Microsoft.Compute/virtualMachines/vm-rst"));
            var vm = (JObject)Ok("RestoreVM", StagedVM("vm-rst"), "vm-rst_OsDisk.vhd", config, false, true, true, true, "", "", false, false, true)["out"]["vm"];
            // The in-place restore uses the original disk ids, OS disk first, and the original
            // NIC.
            Assert.Equal(new[] { Id("Microsoft.Compute/disks/vm-rst_OsDisk"), Id("Microsoft.Compute/disks/vm-rst_data0") }, vm["diskList"].Select(d => (string)d["strManagedDiskID"]));
            Assert.Equal(Id("Microsoft.Network/networkInterfaces/nic-rst"), (string)vm["networkCards"][0]["id"]);

            var staged = StagedVM("vm-rst-bad");
            // The second staged disk names a source disk that vm-rst does not have; the restore
            // fails and leaves no VM named vm-rst-bad.
            staged["diskList"][1]["strSourceDiskName"] = "vm-rst_other";
            var o = standIn.Run("RestoreVM", staged, "vm-rst_OsDisk.vhd", config, false, false, true, true, "", "", false, false, true);
            Assert.False((bool)o["result"]);
            Assert.Equal(HttpStatusCode.NotFound, Get("Microsoft.Compute/virtualMachines/vm-rst-bad"));

            // An unmanaged restore onto a VM that exists fails, and the OS disk's staging blob goes with it.
            staged = StagedVM("vm-rst");
            staged["strStorageAccount"] = "demostorage01";
            o = standIn.Run("RestoreVM", staged, "vm-rst_OsDisk.vhd", config, false, false, false, true, "", "", false, false, true);
            Assert.Equal("VM already exists", (string)o["lastError"]);
            Assert.False((bool)standIn.Run("DoesBlobExist", "rg-demo", "demostorage01", "vhds", "vm-rst_OsDisk.vhd")["result"]);
        }

        [Fact]
        public void ManagedDiskFromSnapshotAndFromRestorePoint()
        {
            string config = Backup();
            string os = Id("Microsoft.Compute/disks/vm-rst_OsDisk");
            var snap = Ok("CreateVMSnapshot", "vm-rst", "", Rg, false, Rg, "", 16, null);
            // The OS disk is rebuilt from the set id that CreateVMSnapshot returned, as a disk
            // named after the new VM with a suffix after _OsDisk_ that the test does not fix.
            var o = Ok("CreateManagedDiskFromSnapshot", os, "eastus", (string)snap["out"]["snapshotSetId"], "vm-rst-fromsnap", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            Assert.StartsWith(Id("Microsoft.Compute/disks/vm-rst-fromsnap_OsDisk_"), (string)o["out"]["strManagedDiskID"]);

            var rp = Ok("CreateVMRestorePoint", new string[0], "eastus", Rg, Rg, "vm-rst", 16, 17, false, false, null);
            // A restore point id is accepted where the snapshot set id went.
            o = Ok("CreateManagedDiskFromSnapshot", os, "eastus", (string)rp["out"]["restorePointId"], "vm-rst-fromrp", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            Assert.StartsWith(Id("Microsoft.Compute/disks/vm-rst-fromrp_OsDisk_"), (string)o["out"]["strManagedDiskID"]);

            o = standIn.Run("CreateManagedDiskFromSnapshot", os, "eastus", "no-such-set", "vm-rst-none", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            // An unknown set id fails with an error naming the disk in brackets.
            Assert.StartsWith("No snapshots for disk [vm-rst_OsDisk]", (string)o["lastError"]);
        }

        [Fact]
        public void DeferredDeploymentStoresTheRequestAndDeploysItLater()
        {
            string config = Backup();
            var staged = StagedVM("vm-rst-later");
            staged["strStorageAccount"] = "demostorage01";
            // A fresh random password, so the log check below cannot match text an earlier run
            // left behind.
            string password = "rst16-" + Guid.NewGuid();
            staged["strGuestUserPassword"] = password;
            // The request is stored as Rst16-Later.json, and the later reads use rst16-later.json,
            // so the case of the name does not matter to them.
            Ok("DelayVMDeployment", staged, "vm-rst_OsDisk.vhd", config, false, false, true, "", "", "Rst16-Later.json");
            string logDir = Environment.GetEnvironmentVariable("AZURESDKWRAPPER_LOG_DIR");
            // The log lies in AZURESDKWRAPPER_LOG_DIR, or in the temp directory when that variable
            // is unset or empty.
            string log = System.IO.Path.Combine(string.IsNullOrEmpty(logDir) ? System.IO.Path.GetTempPath() : logDir, "AzureSDKWrapperExample.log");
            Assert.DoesNotContain(password, System.IO.File.ReadAllText(log));
            Assert.Equal("vm-rst-later", (string)Ok("BuildVMInfoFromConfig", "demostorage01", "vhds", "rst16-later.json", new JObject())["out"]["vm"]["strName"]);
            var request = Ok("BuildRestoreParamsFromConfig", "demostorage01", "vhds", "rst16-later.json", new JObject())["out"]["vmConfig"];
            // The stored request keeps the configuration string unchanged as
            // sourceVMConfiguration.
            Assert.Equal(config, (string)request["sourceVMConfiguration"]);
            Assert.False((bool)standIn.Run("DownloadVMConfig", "demostorage01", "vhds", "rst16-none.json", new JObject())["result"]);
            // The request goes back as compact JSON text; the created disk ids are kept for the
            // cleanup checks.
            var disks = Ok("DeployVMFromConfig", request.ToString(Newtonsoft.Json.Formatting.None), new JObject(), false)["out"]["vm"]["diskList"].Select(d => (string)d["strManagedDiskID"]).ToList();
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Compute/virtualMachines/vm-rst-later"));
            // A configuration from this subscription is not a cross-subscription restore.
            Assert.False((bool)standIn.Run("IsCrossSubscriptionRestore", config)["result"]);

            // Staging cleanup: the disks made from a blob, the blobs behind a VM's disks, one blob by its link.
            Ok("DeleteDisksOriginatingFromBlob", Rg, "demostorage01", "vhds", "vm-rst_data0.vhd");
            // Deleting the disks made from vm-rst_data0.vhd leaves the first deployed disk in
            // place and removes the second.
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.NotFound }, disks.Select(d => standIn.Arm("GET", d)).ToArray());
            Ok("CleanupStagingResources", "vm-rst-later", Rg);
            Assert.False((bool)standIn.Run("DoesBlobExist", "rg-demo", "demostorage01", "vhds", "vm-rst_OsDisk.vhd")["result"]);
            // The blob URL is BlobUrl with the account name swapped in; this job's result is not
            // checked, only the blob's absence below.
            standIn.Run("CleanupStagingBlobs", standIn.BlobUrl.Replace(StandIn.ManagedBlobAccount, "demostorage01") + "/vhds/vm-rst_data0.vhd");
            Assert.False((bool)standIn.Run("DoesBlobExist", "rg-demo", "demostorage01", "vhds", "vm-rst_data0.vhd")["result"]);
            // A VM that does not exist sets ERR_RESOURCE_NOT_FOUND as the last error code.
            Assert.Equal((int)WrapperErrorCode.ERR_RESOURCE_NOT_FOUND, (int)standIn.Run("CleanupStagingResources", "vm-rst-none", Rg)["lastErrorCode"]);
        }

        [Fact]
        public void ClonedStagingResourcesDeployAsAClone()
        {
            string config = Backup();
            var staged = StagedVM("vm-rst-src");
            staged["strStorageAccount"] = "demostorage01";
            Ok("DelayVMDeployment", staged, "vm-rst_OsDisk.vhd", config, false, false, true, "", "", "rst16-src.json");
            // The clone is written as Rst16-Clone.json with the VM name vm-rst-clone, then read
            // back as rst16-clone.json.
            Ok("CloneStagingResources", "demostorage01", "vhds", "rst16-src.json", "Rst16-Clone.json", new { strName = "vm-rst-clone" });
            var request = Ok("BuildRestoreParamsFromConfig", "demostorage01", "vhds", "rst16-clone.json", new JObject())["out"]["vmConfig"];
            // Each cloned disk's blob name gets -clone before .vhd.
            Assert.Equal(new[] { "vm-rst_OsDisk-clone.vhd", "vm-rst_data0-clone.vhd" }, request["virtualMachine"]["diskList"].Select(d => (string)d["strName"]));
            Assert.Equal("vm-rst-clone", (string)Ok("CloneVMFromConfig", request.ToString(Newtonsoft.Json.Formatting.None), new { strName = "vm-rst-clone" })["out"]["vmInfo"]["strName"]);
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Compute/virtualMachines/vm-rst-clone"));
        }

        [Fact]
        public void BlobSnapshotsMakeDisksBlobsAndRevertTheirBase()
        {
            // Base URL of demostorage01's vhds container, made from BlobUrl by replacing the
            // ManagedBlobAccount name.
            string blobs = standIn.BlobUrl.Replace(StandIn.ManagedBlobAccount, "demostorage01") + "/vhds/";
            Ok("CreateStorageContainer", "rg-demo", "demostorage01", "vhds");
            foreach (string disk in new[] { "vm-vhd16_os", "vm-vhd16_data0" })
                Ok("CreatePageBlob", "rg-demo", "demostorage01", "vhds", disk + ".vhd", 1L << 20);
            // vm-vhd16 is an unmanaged VM whose disks point at the two page blobs by URL.
            Put("Microsoft.Compute/virtualMachines/vm-vhd16", "{'properties':{'hardwareProfile':{'vmSize':'Standard_D2s_v3'},'storageProfile':{'osDisk':{'name':'vm-vhd16_os','osType':'Linux','createOption':'Attach','vhd':{'uri':'" + blobs + "vm-vhd16_os.vhd'}}," +
                "'dataDisks':[{'lun':0,'name':'vm-vhd16_data0','createOption':'Attach','vhd':{'uri':'" + blobs + "vm-vhd16_data0.vhd'}}]}}}");
            string set = (string)Ok("CreateVMSnapshot", "vm-vhd16", "", Rg, false, Rg, "", 16, null)["out"]["snapshotSetId"];

            // The OS blob's snapshot in the set is copied to a new blob, whose URL is returned.
            var o = Ok("CreateDiskFromSnapshot", blobs + "vm-vhd16_os.vhd", "demostorage01", "vhds", "vm-vhd16_os-copy.vhd", set, false, false);
            Assert.Equal(blobs + "vm-vhd16_os-copy.vhd", (string)o["out"]["destinationUri"]);
            // A managed disk is made from the data blob's snapshot and named vm-vhd16-md_ followed
            // by a suffix.
            o = Ok("CreateManagedDiskFromSnapshot", blobs + "vm-vhd16_data0.vhd", "eastus", set, "vm-vhd16-md", Rg, "eastus", "Standard_D2s_v3", "", "", false, false, false, false, "", "", "");
            Assert.StartsWith(Id("Microsoft.Compute/disks/vm-vhd16-md_"), (string)o["out"]["strManagedDiskID"]);
            Ok("RevertBlobSnapshots", new[] { "vm-vhd16_os.vhd", "vm-vhd16_data0.vhd" }.Select(b => new { strName = b, strStorageAccount = "demostorage01", strContainer = "vhds" }), set);
            o = standIn.Run("RevertBlobSnapshots", new[] { new { strName = "vm-vhd16_os.vhd", strStorageAccount = "demostorage01", strContainer = "vhds" } }, "no-such-set");
            // A set that holds no snapshot of the blob fails with an error naming the blob.
            Assert.Equal("Snapshot is missing for blob [vm-vhd16_os.vhd]", (string)o["lastError"]);

            // A backup blob is copied only into a premium account; for a standard one the source link comes back.
            o = standIn.Run("CreateBackupBlobFromSnapshot", blobs + "vm-vhd16_os.vhd", "demostorage01", "vhds", "vm-vhd16_bk.vhd");
            Assert.False((bool)o["result"]);
            // On failure the destination is the source blob's own URL.
            Assert.Equal(blobs + "vm-vhd16_os.vhd", (string)o["out"]["destinationUri"]);
            string account = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.Storage/storageAccounts/demostorage01";
            // demostorage01 is made premium for the block below; the finally block puts
            // Standard_LRS back even when an assert fails, since other tests use the account.
            standIn.Arm("PATCH", account, new { sku = new { name = "Premium_LRS", tier = "Premium" } });
            try
            {
                o = Ok("CreateBackupBlobFromSnapshot", blobs + "vm-vhd16_os.vhd", "demostorage01", "vhds", "vm-vhd16_bk.vhd");
                Assert.Equal(blobs + "vm-vhd16_bk.vhd", (string)o["out"]["destinationUri"]);
                // A repeat replaces a backup blob that holds the snapshot of the run before.
                Ok("CreateBackupBlobFromSnapshot", blobs + "vm-vhd16_os.vhd", "demostorage01", "vhds", "vm-vhd16_GX_BACKUP.vhd");
                // A snapshot of the backup blob is taken between the two runs, so the second run
                // meets a blob that has a snapshot.
                standIn.BlobContainer("demostorage01", "vhds").GetPageBlobReference("vm-vhd16_GX_BACKUP.vhd").Snapshot();
                Ok("CreateBackupBlobFromSnapshot", blobs + "vm-vhd16_os.vhd", "demostorage01", "vhds", "vm-vhd16_GX_BACKUP.vhd");
            }
            finally
            {
                standIn.Arm("PATCH", account, new { sku = new { name = "Standard_LRS", tier = "Standard" } });
            }
        }

        [Fact]
        public void DeployFromDisksAndConvertOfAMissingDisk()
        {
            foreach (string disk in new[] { "vm-rst-dep_OsDisk", "vm-rst-os_OsDisk" })
                Put("Microsoft.Compute/disks/" + disk, "{'sku':{'name':'Standard_LRS'},'properties':{'diskSizeGB':1,'osType':'Linux','creationData':{'createOption':'Empty'}}}");
            // Vm describes a managed VM with only an OS disk, given by its disk id, and one
            // primary NIC on vnet-demo's default subnet.
            object Vm(string name) => new
            {
                strName = name, strHostedService = Rg, strLocation = "eastus", strSize = "Standard_D2s_v3", strGuestOSName = "Linux", bManagedVM = true,
                diskList = new[] { new { strName = name + "_OsDisk", isOSDisk = true, isManagedDisk = true, strManagedDiskID = Id("Microsoft.Compute/disks/" + name + "_OsDisk") } },
                networkCards = new[] { new { subnet = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/rg-demo/providers/Microsoft.Network/virtualNetworks/vnet-demo/subnets/default", isPrimary = true } }
            };
            // An image id the marketplace does not have fails with this message.
            Assert.Equal("Template is invalid or not available", (string)standIn.Run("DeployVM", Vm("vm-rst-dep"), "no-such-image", false)["lastError"]);
            // The image id is publisher:offer:SKU:version, as in the marketplace template ids.
            Ok("DeployVM", Vm("vm-rst-dep"), "Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:22.04.202401100", false);
            // Deploys from an existing OS disk, named by the second argument.
            Ok("DeployVMFromOSDisk", Vm("vm-rst-os"), "vm-rst-os_OsDisk", false, true);
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Compute/virtualMachines/vm-rst-dep"));
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Compute/virtualMachines/vm-rst-os"));

            // A disk that doesn't exist has no read SAS to copy from.
            var o = standIn.Run("ConvertManagedDiskToStagingBlob", Rg, "demostorage01", "vhds", "vm-rst-none.vhd", new { strName = "vm-rst-none" });
            Assert.StartsWith("Failed to fetch a Valid SAS Token.", (string)o["lastError"]);
        }

        [Fact]
        public void ConvertManagedDiskCopiesItsBytesIntoAStagingBlobAndDeletesIt()
        {
            byte[] bytes = Enumerable.Range(0, 1024).Select(i => (byte)(i * 5 + 1)).ToArray(), read = new byte[1024];
            // A direct-upload disk of 1 MiB plus 512 bytes; its SAS is the only handle used to
            // write it.
            string sas = (string)Ok("CreateDirectUploadManagedDisk", Rg, "vm-rst-conv", "eastus", (1L << 20) + 512, false, "Standard_D2s_v3", "bios", "", "", "", "Upload", "Standard_LRS", true, "", "", "")["out"]["sasToken"];
            Ok("UploadBlobPageFromBufferForOffsetForURI", sas, 4096L, bytes);
            Ok("ClosePageBlobForURI", "vm-rst-conv", Rg, sas);
            // GetPageBlobReference makes no request, so the reference can be taken before the blob
            // exists.
            var blob = standIn.BlobContainer("demostorage01", "vhds").GetPageBlobReference("vm-rst-conv.vhd");
            Ok("ConvertManagedDiskToStagingBlob", Rg, "demostorage01", "vhds", "vm-rst-conv.vhd", new { strName = "vm-rst-conv" });
            // The 1024 bytes written at byte 4096 of the disk are read from the same offset of the
            // staging blob.
            blob.DownloadRangeToByteArray(read, 0, 4096, 1024);
            Assert.Equal(bytes, read);
            // The conversion deletes the managed disk.
            Assert.Equal(HttpStatusCode.NotFound, Get("Microsoft.Compute/disks/vm-rst-conv"));
        }
    }
}
