/*
 * Runs classic-mode jobs through the example host's Program.Run and asserts on the JSON object
 * each job returns. The tests read the return value under "result", out-parameters under "out",
 * the connection outcome under "connected", and failures in "lastError" or
 * "out.outWrapperErrorCode". RunWith is the one path into the host: it fixes the classic options
 * and serialises every argument to compact JSON text. The other helpers build on Run: Deploy and
 * VM make and read VMs, Vhds seeds page blobs directly through the StandIn fixture, and Ranges
 * flattens page-range output into "start-end" strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// Jobs through CAzureServiceWrapper (the example host's --classic) on the classic store seeded
    /// from stubs/ClassicSDK/seed.example.json. Each test puts a management certificate into the
    /// current user's store and takes it out again; tests that change the store use their own VMs.
    /// Blob jobs reach the seed's storage account backupsa (account-key path) on the blob stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class ClassicTests : IDisposable
    {
        /// <summary>
        /// Sent as the "app" option of every run, next to the certificate thumbprint sent as
        /// "secret".
        /// </summary>
        const string Subscription = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Base64 of a DER certificate that the field initialiser decodes and the constructor
        /// installs; Run sends its thumbprint, so the host finds this certificate in the current
        /// user's store.
        /// </summary>
        const string CertificateDer = "MIIBtzCCASCgAwIBAgIQfam4jnp2iUKNJsf3R64y6jANBgkqhkiG9w0BAQ0FADAaMRgwFgYDVQQDEw9jbGFzc2ljLXN0YW5kaW4wHhcNMjYxMjE4MTEzNTMzWhcNMzkxMjMxMTg1OTU5WjAaMRgwFgYDVQQDEw9jbGFzc2ljLXN0YW5kaW4wgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAO0m+5MNu3ODMryZqPPvjBriw63ju0B4ZTLVlQuxr4D94yZXJHBYczkLVHh+qKN1o5LhHFmakm7AguVdY7/RY2CTz627a/YA42ahsfwIhSJUAgFCDYMc00JXxK9oLbuprJHFLz9j6KC4QGnMZrhOs8brRmrtfGsnGhx9RP2jMvN7AgMBAAEwDQYJKoZIhvcNAQENBQADgYEAWwZMvaKOamgmwYFiRrSvc3kLgyZIdr3XaXMMi8jSKJxpeAn0rZR7OThgb4Ku35flRyHvK1f+gIJcXR6/3vylh/f7G77uKbWzmLMGR8520XeA5YNtPrcHFo60WtM6aJsJrEFr9f/pal/OQ/pPGqhWdJbmXuKrolqP/zQenz7XhFM=";
        /// <summary>
        /// Expected strID values of the seeded VMs: the VM name, '#', and a suffix. GetVMInfoByGUID
        /// matches only the whole string, and start, shutdown, snapshot count and delete jobs are
        /// passed these ids.
        /// </summary>
        const string Web01 = "web01#0f6c1c2a3d6e4b0b9d0c1a2b3c4d5e6f";
        const string App01 = "app01#7a8b9c0d1e2f4a5b8c6d7e8f9a0b1c2d";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test adds and later removes this
        /// same certificate object.
        /// </summary>
        readonly X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(CertificateDer));
        /// <summary>
        /// Read in a field initialiser, which runs before the constructor overwrites the variable,
        /// so Dispose can restore it; if it was unset, setting it back to null removes it again.
        /// </summary>
        readonly string oldSeed = Environment.GetEnvironmentVariable("AZURE_CLASSIC_STANDIN_SEED");
        /// <summary>
        /// Injected by xUnit for the StandIn collection; Vhds uses it to reach blob containers
        /// without going through the wrapper.
        /// </summary>
        readonly StandIn standIn;

        public ClassicTests(StandIn standIn)
        {
            this.standIn = standIn;
            // Environment variables are process-wide; tests in one xUnit collection run one at a
            // time, so no other test in this collection sees a different seed in between.
            Environment.SetEnvironmentVariable("AZURE_CLASSIC_STANDIN_SEED", Path.Combine(StandIn.RepoRoot, "stubs", "ClassicSDK", "seed.example.json"));
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
        }

        /// <summary>
        /// Runs after each test, even a failing one, so the certificate does not stay in the user's
        /// store.
        /// </summary>
        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            Environment.SetEnvironmentVariable("AZURE_CLASSIC_STANDIN_SEED", oldSeed);
        }

        JObject RunWith(string thumbprint, string job, params object[] args)
        {
            // Each run starts the host afresh with these options, so nothing carries over between
            // jobs except what the classic store and blob containers hold.
            var options = new Dictionary<string, string> { { "classic", "true" }, { "app", Subscription }, { "secret", thumbprint } };
            // Turns each argument into compact JSON text: "web01" becomes "\"web01\"" with quotes,
            // 0xFFFF becomes "65535", false becomes "false", a JObject becomes one-line JSON, and
            // a byte array becomes a quoted Base64 string.
            string[] jobArgs = Array.ConvertAll(args, a => JToken.FromObject(a).ToString(Newtonsoft.Json.Formatting.None));
            return ExampleHost.Program.Run(options, job, jobArgs);
        }

        /// <summary>
        /// Every test job except the bad-thumbprint case goes through here with the installed
        /// certificate.
        /// </summary>
        JObject Run(string job, params object[] args) => RunWith(certificate.Thumbprint, job, args);

        /// <summary>
        /// Passes 0xFFFF, which sets all of the low 16 bits, as the info flags and returns only
        /// "result"; the cast throws if "result" is not a JSON object.
        /// </summary>
        JObject VM(string service, string name) => (JObject)Run("GetVMInfoByName", service, name, 0xFFFF, 0)["result"];

        /// <summary>Deploys a VM of the given name into a cloud service of that name from a registered OS disk.</summary>
        JObject Deploy(string name, string osDisk)
        {
            // Asserting here makes a failed deploy fail the test at once instead of at a later
            // read. The VM is read back with its name as both service and VM name.
            Assert.True((bool)Run("DeployVMFromOSDisk", new JObject { ["strName"] = name, ["strGuestOSName"] = "Linux" }, osDisk, false, false)["result"]);
            return VM(name, name);
        }

        /// <summary>
        /// Reads strName from each element; an element without strName gives null.
        /// </summary>
        static string[] Names(JToken list) => list.Select(v => (string)v["strName"]).ToArray();

        /// <summary>backupsa/vhds with the seeded VMs' VHDs and the given blobs: 1 MB page blobs written with 7s at 4096-5119 when made.</summary>
        CloudBlobContainer Vhds(params string[] blobs)
        {
            // This container reference bypasses the wrapper, so the tests can create blobs and
            // later check the wrapper's effect on them.
            var vhds = standIn.BlobContainer("backupsa", "vhds");
            // The seeded VMs' VHDs are always appended, so they exist whichever test runs first.
            // The Exists check skips blobs already there, so repeated calls keep earlier content
            // and snapshots.
            foreach (string name in blobs.Concat(new[] { "websvc-web01-os", "websvc-web01-data1", "linuxsvc-app01-os" }))
            {
                var blob = vhds.GetPageBlobReference(name + ".vhd");
                if (blob.Exists()) continue;
                // 1 << 20 is 1,048,576 bytes, which GetBlobSizeInBytes later reports for a
                // snapshot.
                blob.Create(1 << 20);
                // Writes 1024 bytes of 7 at offset 4096. Both values are multiples of the 512-byte
                // page, and the write covers bytes 4096 to 5119, which is the single range
                // "4096-5119" that the tests expect.
                blob.WritePages(new MemoryStream(Enumerable.Repeat((byte)7, 1024).ToArray()), 4096);
            }
            return vhds;
        }

        /// <summary>
        /// Appends ".vhd" to each name and gives the location as "backupsa\vhds", account and
        /// container split by one backslash.
        /// </summary>
        static JArray Disks(params string[] blobs) => new JArray(blobs.Select(b => new JObject { ["strName"] = b + ".vhd", ["strStorageAccount"] = "backupsa\\vhds" }));

        /// <summary>
        /// All disk-snapshot calls here pass the same remaining arguments; callers read only
        /// out.snapshotDiskList and out.snapshotSetGUID.
        /// </summary>
        JObject SnapshotDisks(params string[] blobs) => Run("CreateDiskSnapshots", Disks(blobs), "", "", "", "", 1, 1, "", "", new JArray());

        /// <summary>
        /// The end is inclusive: a 1024-byte write at 4096 shows as "4096-5119".
        /// </summary>
        static string[] Ranges(JObject output) => output["out"]["blobPageRanges"].Select(r => r["start"] + "-" + r["end"]).ToArray();

        /// <summary>
        /// Lists the ranges of a blob in backupsa/vhds by name, with "" and 0 for the remaining
        /// arguments.
        /// </summary>
        string[] Ranges(string blob) => Ranges(Run("GetBlobPageRanges", "backupsa", "vhds", blob + ".vhd", "", 0));

        [Fact]
        public void ConnectFindsTheCertificateByThumbprintAndFailsForAnUnknownOne()
        {
            // The first job shows both that the connection works and that sizes are formatted from
            // the role size list.
            var output = Run("GetSize", "Small");
            Assert.True((bool)output["connected"]);
            // 1.75 GB is 1792 MB / 1024, the memory that the VM info test reads for web01.
            Assert.Equal("Small [1 core(s) : 1.75 GB : 2 Data Disk(s)]", (string)output["result"]);

            // The thumbprint has the usual 40 hex digits but matches no installed certificate, so
            // connected is false and lastError names it.
            var bad = RunWith(new string('0', 40), "GetSize", "Small");
            Assert.False((bool)bad["connected"]);
            Assert.Contains("Certificate with thumbprint [0000000000000000000000000000000000000000]", (string)bad["lastError"]);
        }

        [Fact]
        public void VMInfoByNameComesFromRoleInstanceDisksAndSize()
        {
            // The assertions below check the mapping from role instance, disks and size into the
            // VM info object.
            var output = Run("GetVMInfoByName", "websvc", "web01", 0xFFFF, 0);
            Assert.Equal(Web01, (string)output["result"]["strID"]);
            Assert.Equal("websvc.cloudapp.net:8001", (string)output["result"]["strRDPAddress"]);
            // The disk sizes are compared in list order, first 127 GB and then 64 GB.
            Assert.Equal(new long[] { 127, 64 }, output["result"]["diskList"].Select(d => (long)d["diskSizeInGB"]));
            Assert.Equal(1792, (int)output["result"]["memorySizeInMB"]);
            Assert.Equal("backup-vnet", (string)output["result"]["networkCards"][0]["networkName"]);

            // With flags 0, an unknown VM name in a known service gives wrapper error code 8 under
            // "out".
            Assert.Equal(8, (int)Run("GetVMInfoByName", "websvc", "nosuch", 0, 0)["out"]["outWrapperErrorCode"]);
        }

        [Fact]
        public void VMInfoByGUIDFindsTheDeploymentByItsPrivateIdAndRejectsOthers()
        {
            // The lookup gets only the id, so the hosted service and SSH address must come from
            // the deployment that holds it.
            var output = Run("GetVMInfoByGUID", App01, "", 0, 0);
            Assert.Equal("linuxsvc", (string)output["result"]["strHostedService"]);
            Assert.Equal("linuxsvc.cloudapp.net:22", (string)output["result"]["strSSHAddress"]);

            // A wrong suffix and a bare name both give code 8, so only the whole id matches.
            Assert.Equal(8, (int)Run("GetVMInfoByGUID", "app01#ffff", "", 0, 0)["out"]["outWrapperErrorCode"]);
            Assert.Equal(8, (int)Run("GetVMInfoByGUID", "app01", "", 0, 0)["out"]["outWrapperErrorCode"]);
        }

        [Fact]
        public void HostListTakesLocationFromAffinityGroupAndNetworkFromDeployment()
        {
            // ToDictionary throws on two hosts with the same strName, so this also checks that
            // cloud service names are unique.
            var hosts = Run("GetHostInfoList", 7, 0)["out"]["hostInfoList"].ToDictionary(h => (string)h["strName"]);
            Assert.Equal("East US", (string)hosts["linuxsvc"]["strLocation"]);
            Assert.Equal(new[] { "app01" }, Names(hosts["linuxsvc"]["vmInfoList"]));
            Assert.Equal("backup-vnet", (string)hosts["websvc"]["nwList"].Single()["strNetworkName"]);
            // linuxsvc's deployment names no virtual network, so its network list is empty rather
            // than missing.
            Assert.Empty(hosts["linuxsvc"]["nwList"]);
            Assert.Equal("backupsa", (string)hosts["websvc"]["storageAccountList"].Single()["strName"]);
        }

        [Fact]
        public void VMListsFilterByRegionAndStorageAccount()
        {
            // xUnit's Subset(superset, actual) asserts the second set lies inside the first: web01
            // and app01 must be listed, and VMs deployed by other tests may be listed too.
            Assert.Subset(new HashSet<string>(Names(Run("GetVMInfoListForRegion", "East US", 0, 0)["result"])), new HashSet<string> { "web01", "app01" });
            Assert.Empty(Run("GetVMInfoListForRegion", "West US", 0, 0)["result"]);
            Assert.Subset(new HashSet<string>(Names(Run("GetVMInfoListForStorageAccount", "backupsa", 0, 0)["result"])), new HashSet<string> { "web01", "app01" });
            // An unknown account gives an empty list, not a failure.
            Assert.Empty(Run("GetVMInfoListForStorageAccount", "nosa", 0, 0)["result"]);
        }

        [Fact]
        public void SizesCountTheOSDiskAndAnUnknownSizeIsEmpty()
        {
            // The location argument "any" still yields both seeded sizes.
            var sizes = Run("GetAvailableVMSizesInLocation", "any")["result"];
            Assert.Equal(new[] { "Small", "Medium" }, sizes.Select(s => (string)s["Id"]));
            // numOfDisks counts data disks plus the OS disk: Small allows 2 data disks, which
            // gives 3.
            Assert.Equal(new[] { 3, 5 }, sizes.Select(s => (int)s["numOfDisks"]));
            Assert.Equal(2, (int)Run("GetVMSizeInfoForSize", "Medium", "East US")["result"]["numOfCpu"]);
            // An unknown size still gives a result object, with an empty Id, not an error.
            Assert.Equal("", (string)Run("GetVMSizeInfoForSize", "Huge", "East US")["result"]["Id"]);
        }

        [Fact]
        public void DeployFromOSDiskCreatesCloudServiceAndRunningVM()
        {
            // restored-os-1 is a registered OS disk; deploying from it creates a cloud service
            // named after the VM.
            var deployed = Run("DeployVMFromOSDisk", new JObject { ["strName"] = "cdep01", ["strGuestOSName"] = "Linux" }, "restored-os-1", false, false);
            Assert.True((bool)deployed["result"]);
            var vm = VM("cdep01", "cdep01");
            // The strID in out.vm must equal the id of the VM read back afterwards.
            Assert.Equal((string)vm["strID"], (string)deployed["out"]["vm"]["strID"]);
            // 1 is the value of EPOWERSTATE_POWERED_ON in EPowerStateLib.
            Assert.Equal(1, (int)vm["poweredState"]);
            Assert.Equal("cdep01", (string)vm["strHostedService"]);
            Assert.Equal("restored-os-1", (string)vm["diskList"].Single()["strDiskLabel"]);

            // An unregistered disk name makes the deploy return false.
            Assert.False((bool)Run("DeployVMFromOSDisk", new JObject { ["strName"] = "cdep02" }, "no-such-disk", false, false)["result"]);
        }

        [Fact]
        public void DeployRefusesANameTheCloudServiceHolds()
        {
            // web01's deployment is named websvc, not web01, so the service itself must refuse the second web01.
            var vm = new JObject { ["strName"] = "web01", ["strHostedService"] = "websvc", ["strStorageAccount"] = "backupsa" };
            // Every check in the wrapper passes for this request, so only the cloud service's own
            // refusal makes the job return false.
            Assert.False((bool)Run("DeployVM", vm, "ubuntu-14_04-lts", false)["result"]);
            // Assert.Single with a predicate requires exactly one web01 in the list, so the
            // refused deploy added no second one.
            Assert.Single(Names(Run("GetVMInfoListForRegion", "East US", 0, 0)["result"]), name => name == "web01");
        }

        [Fact]
        public void UpdateAttachesANewDataDiskAndDeleteDisksDetachesIt()
        {
            // The test uses its own VM and OS disk, so changing the disk list does not touch the
            // seeded VMs.
            var vm = Deploy("cupd01", "restored-os-3");
            ((JArray)vm["diskList"]).Add(new JObject { ["strStorageAccount"] = "backupsa", ["diskSizeInGB"] = 8, ["nUnitNumber"] = 1 });
            // The new entry has no strName or strDiskLabel, and UpdateVM attaches it as a new 8 GB
            // data disk.
            Assert.True((bool)Run("UpdateVM", vm)["result"]);
            var disks = VM("cupd01", "cupd01")["diskList"];
            // Single throws unless exactly one non-OS disk exists after the update.
            var dataDisk = disks.Single(d => !(bool)d["isOSDisk"]);
            Assert.Equal(8, (int)dataDisk["diskSizeInGB"]);

            // The disk is passed as it was read back, so it carries the label that the wrapper
            // gave it.
            Assert.True((bool)Run("DeleteDisksFromVM", vm, new JArray(dataDisk))["result"]);
            Assert.Single(VM("cupd01", "cupd01")["diskList"]);
            // The detached disk is deleted too, so no VM can be deployed from it.
            Assert.False((bool)Run("DeployVMFromOSDisk", new JObject { ["strName"] = "cupd02", ["strGuestOSName"] = "Linux" }, (string)dataDisk["strDiskLabel"], false, false)["result"]);
        }

        [Fact]
        public void StartAndShutdownChangeThePowerStateOfTheVMWithThatId()
        {
            // StartVM takes service, name and id; ShutdownVM takes name and id.
            Assert.True((bool)Run("StartVM", "linuxsvc", "app01", App01)["result"]);
            Assert.Equal(1, (int)VM("linuxsvc", "app01")["poweredState"]);
            Assert.True((bool)Run("ShutdownVM", "app01", App01, true)["result"]);
            Assert.Equal(0, (int)VM("linuxsvc", "app01")["poweredState"]);

            // Right service and name but a wrong id make the start fail.
            Assert.False((bool)Run("StartVM", "linuxsvc", "app01", "app01#ffff")["result"]);
        }

        [Fact]
        public void DeleteRemovesTheVM()
        {
            var vm = Deploy("cdel01", "restored-os-2");
            Assert.True((bool)Run("DeleteVM", "cdel01", (string)vm["strID"], "cdel01", false, false)["result"]);
            // After the delete the name lookup gives code 8, and a second delete of the same VM
            // returns false.
            Assert.Equal(8, (int)Run("GetVMInfoByName", "cdel01", "cdel01", 0, 0)["out"]["outWrapperErrorCode"]);
            Assert.False((bool)Run("DeleteVM", "cdel01", (string)vm["strID"], "cdel01", false, false)["result"]);
        }

        [Fact]
        public void StorageListsContainersAndBlobsThroughTheAccountKeys()
        {
            // The blob name holds a slash, and the jobs get "vhds/cdir" as the container path with
            // "x.vhd" as the blob name.
            var inFolder = Vhds().GetPageBlobReference("cdir/x.vhd");
            // 512 bytes is one page, the smallest page blob with content.
            inFolder.Create(512);
            Assert.True((bool)Run("DoesBlobExist", "", "backupsa", "vhds/cdir", "x.vhd")["result"]);
            Assert.True((bool)Run("DeletePageBlob", "", "backupsa", "vhds/cdir", "x.vhd")["result"]);
            // Checked directly on the blob, so the wrapper's delete must reach the blob store
            // itself.
            Assert.False(inFolder.Exists());
            Assert.Contains("vhds", Run("GetStorageAccountContainers", "", "backupsa")["result"].Select(c => (string)c["name"]));
            Assert.Subset(new HashSet<string>(Run("GetBlobsOnStorageAccount", "", "backupsa", "vhds", "")["result"].Select(b => (string)b["name"])),
                new HashSet<string> { "websvc-web01-os.vhd", "websvc-web01-data1.vhd", "linuxsvc-app01-os.vhd" });
            Assert.True((bool)Run("DoesBlobExist", "", "backupsa", "vhds", "linuxsvc-app01-os.vhd")["result"]);
            Assert.False((bool)Run("DoesBlobExist", "", "backupsa", "vhds", "nosuch.vhd")["result"]);
            Assert.True((bool)Run("DoesContainerExist", "", "backupsa", "vhds")["result"]);

            // An unknown account gives a null result and an error message, not an empty list.
            var bad = Run("GetStorageAccountContainers", "", "nosa");
            Assert.Equal(JTokenType.Null, bad["result"].Type);
            Assert.Contains("'nosa' does not exist", (string)bad["lastError"]);
        }

        [Fact]
        public void VMSnapshotSetTagsEachVhdAndIsFoundCountedAndDeletedById()
        {
            // The full URL that GetSnapshotURI takes to name web01's OS disk.
            const string osVhd = "https://backupsa.blob.core.windows.net/vhds/websvc-web01-os.vhd";
            // Makes sure both of web01's VHDs exist before snapshotting.
            Vhds();
            var output = Run("CreateVMSnapshot", "web01", "", "websvc", false, "", "", 1, new JArray());
            string id = (string)output["out"]["snapshotId"];
            var links = output["out"]["snapshotDiskList"].Select(d => (string)d["strMediaLink"]).ToArray();
            // Two links, one for the OS VHD and one for the data1 VHD.
            Assert.Equal(2, links.Length);
            // The set id and the OS disk URL lead back to the first link, so the OS disk is listed
            // first.
            Assert.Equal(links[0], (string)Run("GetSnapshotURI", osVhd, id, false)["out"]["strSnapshotURI"]);
            // Each blob snapshot carries the set id in its metadata, and that is how a set is
            // found among the blob's snapshots.
            Assert.Equal(links[0], (string)Run("GetBlobSnapshots", "backupsa", "vhds", "websvc-web01-os.vhd")["result"].Single(b => (string)b["metadata"]["__GX_BACKUP__"] == id)["uri"]);
            Assert.Equal(1, (int)Run("GetVMSnapshotCount", Web01, "web01")["out"]["snapshotCount"]);

            Assert.True((bool)Run("DeleteVMSnapshot", "web01", Web01, id, "", false)["result"]);
            // The delete removes the whole set, so the count falls back to 0.
            Assert.Equal(0, (int)Run("GetVMSnapshotCount", Web01, "web01")["out"]["snapshotCount"]);
            Assert.Contains("no snapshots with SnapshotID " + id, (string)Run("GetSnapshotURI", osVhd, id, false)["lastError"]);

            // The same create, delete and lookup steps with the boolean argument set to true in
            // each call.
            string snapId = (string)Run("CreateVMSnapshot", "web01", "", "websvc", true, "", "", 1, new JArray())["out"]["snapshotId"];
            Assert.True((bool)Run("DeleteVMSnapshot", "web01", Web01, snapId, "", true)["result"]);
            Assert.Contains("no snapshots with SnapshotID " + snapId, (string)Run("GetSnapshotURI", osVhd, snapId, true)["lastError"]);

            // Expiry keeps a set the caller names and deletes the other expired one.
            string[] sets = Enumerable.Range(0, 2).Select(i => (string)Run("CreateVMSnapshot", "web01", "", "websvc", false, "", "", 1, new JArray())["out"]["snapshotId"]).ToArray();
            // The second set is deleted and the named first set is kept, so its URI is still found
            // and the other's is not.
            Assert.True((bool)Run("DeleteExpiredSnapshots", "websvc", "web01", 0, new JArray(sets[0]))["result"]);
            Assert.Equal(new[] { true, false }, sets.Select(set => (bool)Run("GetSnapshotURI", osVhd, set, false)["result"]));
            // Removes the kept set, so the seeded VM has no snapshots left from this test.
            Assert.True((bool)Run("DeleteVMSnapshot", "web01", Web01, sets[0], "", false)["result"]);
            // Snapshotting an unknown VM returns false.
            Assert.False((bool)Run("CreateVMSnapshot", "nosuch", "", "websvc", false, "", "", 1, new JArray())["result"]);
        }

        [Fact]
        public void PageRangesReadsWritesAndSnapshotDiffsOfAVhd()
        {
            Vhds("cpage01");
            // A new blob has only the range that Vhds wrote.
            Assert.Equal(new[] { "4096-5119" }, Ranges("cpage01"));
            // The assertion holds only if 8 counts 512-byte pages: 8 × 512 = 4096, where the 7s
            // start. The buffer comes back Base64-encoded in out.buffer.
            var page = Run("DownloadBlobPageToBuffer", "backupsa", "vhds", "cpage01.vhd", 8, 512, new byte[0]);
            Assert.Equal(Enumerable.Repeat((byte)7, 512), Convert.FromBase64String((string)page["out"]["buffer"]));

            // The first snapshot holds only the 7s.
            string first = (string)SnapshotDisks("cpage01")["out"]["snapshotDiskList"][0]["strMediaLink"];
            // Writes 512 bytes of 3 at offset 0, one page, between the two snapshots.
            Assert.True((bool)Run("UploadBlobPageFromBuffer", "backupsa", "vhds", "cpage01.vhd", 0, Enumerable.Repeat((byte)3, 512).ToArray(), false)["result"]);
            string second = (string)SnapshotDisks("cpage01")["out"]["snapshotDiskList"][0]["strMediaLink"];
            // The diff from first to second holds only the page written in between.
            Assert.Equal(new[] { "0-511" }, Ranges(Run("GetBlobPageRangesDiff", second, first, 0)));
            // The second snapshot holds both the new page and the original range.
            Assert.Equal(new[] { "0-511", "4096-5119" }, Ranges(Run("GetBlobPageRangesForBlobURI", second, 0, false)));
            Assert.Equal(1 << 20, (long)Run("GetBlobSizeInBytes", second, 0)["out"]["blobSizeInBytes"]);

            // A missing blob makes the range job return false.
            Assert.False((bool)Run("GetBlobPageRanges", "backupsa", "vhds", "nosuch.vhd", "", 0)["result"]);

            // A disk that names only its account is in the account's vhds container.
            var accountOnly = new JArray(new JObject { ["strName"] = "cpage01.vhd", ["strStorageAccount"] = "backupsa" });
            // One snapshot is made, so the wrapper found the blob in vhds without being given the
            // container.
            Assert.Single(Run("CreateDiskSnapshots", accountOnly, "", "", "", "", 1, 1, "", "", new JArray())["out"]["snapshotDiskList"]);
        }

        [Fact]
        public void DiskSnapshotSetRevertsAndCopiesByIdAndIsDeleted()
        {
            var vhds = Vhds("crev01", "crev02");
            var snapshots = SnapshotDisks("crev01", "crev02");
            string id = (string)snapshots["out"]["snapshotSetGUID"];
            Assert.Equal(2, snapshots["out"]["snapshotDiskList"].Count());
            // Wipes the whole 1 MB blob, so only the revert can bring back the 4096-5119 range.
            vhds.GetPageBlobReference("crev01.vhd").ClearPages(0, 1 << 20);
            Assert.True((bool)Run("RevertBlobSnapshots", new JArray(new JObject { ["strName"] = "crev01.vhd", ["strStorageAccount"] = "backupsa", ["strContainer"] = "vhds" }), id)["result"]);
            Assert.Equal(new[] { "4096-5119" }, Ranges("crev01"));

            // The target blob already exists at 512 bytes; the copy replaces it with the
            // snapshot's content and ranges.
            vhds.GetPageBlobReference("ccopy01.vhd").Create(512);
            const string source = "https://backupsa.blob.core.windows.net/vhds/crev02.vhd";
            Assert.True((bool)Run("CreateDiskFromSnapshot", source, "backupsa", "vhds", "ccopy01.vhd", id, false, false)["result"]);
            Assert.Equal(new[] { "4096-5119" }, Ranges("ccopy01"));
            // An unknown set id makes the copy return false.
            Assert.False((bool)Run("CreateDiskFromSnapshot", source, "backupsa", "vhds", "ccopy01.vhd", "no-such-set", false, false)["result"]);

            Assert.True((bool)Run("DeleteDiskSnapshots", id, Disks("crev01", "crev02"), "", false)["result"]);
            // Deleting the set leaves crev02 with no snapshots.
            Assert.Equal(0, (int)Run("GetBlobSnapshotCount", "backupsa", "vhds", "crev02.vhd", false)["result"]);
            Assert.True((bool)Run("DeletePageBlob", "", "backupsa", "vhds", "ccopy01.vhd")["result"]);
            Assert.False((bool)Run("DoesBlobExist", "", "backupsa", "vhds", "ccopy01.vhd")["result"]);
        }

        [Fact]
        public void RestoreRegistersTheVhdAsOSDiskAndDeploysWithTheSavedConfiguration()
        {
            Vhds("crst01-os");
            // The saved configuration of app01 comes back as one JSON string, which Restore passes
            // unchanged.
            string configuration = (string)Run("GetVMConfigurationForVM", "linuxsvc", "app01")["out"]["vmConfigurationJson"];
            // A local function that sends a new VM named after its service in backupsa and East US
            // with no data disks; only the name and OS disk blob change between calls.
            JObject Restore(string name, string osDisk) => Run("RestoreVM", new JObject { ["strName"] = name, ["strHostedService"] = name, ["strStorageAccount"] = "backupsa", ["strGuestOSName"] = "Linux", ["strLocation"] = "East US", ["diskList"] = new JArray() },
                osDisk, configuration, false, false, false, false, "", "", false, false, false);
            Assert.True((bool)Restore("crst01", "crst01-os.vhd")["result"]);
            var vm = VM("crst01", "crst01");
            // Size Medium comes from app01's saved configuration, and the SSH address takes the
            // new service's name.
            Assert.Equal("Medium", (string)vm["strSize"]);
            Assert.Equal("crst01.cloudapp.net:22", (string)vm["strSSHAddress"]);
            // The disk's media link is built from the account, the vhds container and the blob
            // name.
            Assert.Equal("https://backupsa.blob.core.windows.net/vhds/crst01-os.vhd", (string)vm["diskList"].Single()["strMediaLink"]);

            // A missing OS blob fails with this exact message.
            Assert.Equal("Could not find blob [nosuch-os.vhd] on storage account[backupsa] container [vhds]", (string)Restore("crst02", "nosuch-os.vhd")["lastError"]);
        }
    }
}
