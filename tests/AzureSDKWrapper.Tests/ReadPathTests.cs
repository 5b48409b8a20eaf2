/*
 * Backup read path (J21-J25): allocated and changed page ranges, page reads and blob listing, on a
 * managed disk's snapshots (SAS URIs on the blob stand-in) and on an unmanaged page blob of
 * demostorage01 (account key). Known bytes are written once, before the first test; the jobs must
 * give them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    [Collection("StandIn")]
    public class ReadPathTests
    {
        const string Rg = "rg-demo", Account = "demostorage01", Container = "rp-vhds", Vhd = "rp.vhd";
        const string Key = "RGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTE=";
        static readonly string DiskId = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg + "/providers/Microsoft.Compute/disks/rp-disk";
        // Written before snapshot 1: A at 0, B at 8192; then C at 0 and at 4096 before snapshot 2.
        static readonly byte[] A = Bytes(512, 1), B = Bytes(1024, 2), C = Bytes(512, 3);
        static readonly object Gate = new object();
        static string vhdUrl, vhdSnapshot1, vhdSnapshot2;

        readonly StandIn standIn;

        public ReadPathTests(StandIn standIn)
        {
            this.standIn = standIn;
            lock (Gate)
            {
                if (vhdSnapshot1 == null)
                    Seed();
            }
        }

        static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        static string Ranges(JToken list) => string.Join(",", list.Select(r => (long)r["start"] + "-" + (long)r["end"]));

        void Seed()
        {
            Arm(HttpMethod.Put, DiskId, "{\"location\":\"eastus\",\"properties\":{\"diskSizeGB\":1,\"creationData\":{\"createOption\":\"Empty\"}}}");
            var disk = new CloudPageBlob(new Uri(Sas(DiskId, "Write")));
            disk.WritePages(new MemoryStream(A), 0);
            disk.WritePages(new MemoryStream(B), 8192);
            Snapshot("rp-snap1");
            disk.WritePages(new MemoryStream(C), 0);
            disk.WritePages(new MemoryStream(C), 4096);
            Snapshot("rp-snap2");
            Arm(HttpMethod.Post, DiskId + "/endGetAccess", "{}");

            var port = new Uri(standIn.BlobUrl).Port;
            var client = new CloudBlobClient(new Uri("https://" + Account + ".blob.localhost:" + port), new StorageCredentials(Account, Key));
            var container = client.GetContainerReference(Container);
            container.CreateIfNotExists();
            var vhd = container.GetPageBlobReference(Vhd);
            vhdUrl = vhd.Uri.ToString();
            vhd.Create(1 << 20);
            vhd.WritePages(new MemoryStream(A), 0);
            vhd.WritePages(new MemoryStream(B), 8192);
            vhdSnapshot1 = vhd.Snapshot().SnapshotQualifiedUri.ToString();
            vhd.WritePages(new MemoryStream(C), 0);
            vhd.WritePages(new MemoryStream(C), 4096);
            vhdSnapshot2 = vhd.Snapshot().SnapshotQualifiedUri.ToString();
            container.GetBlockBlobReference("rp-notes.txt").UploadText("twelve bytes");
        }

        void Snapshot(string name) => Arm(HttpMethod.Put, SnapshotId(name), "{\"location\":\"eastus\",\"properties\":{\"creationData\":{\"createOption\":\"Copy\",\"sourceResourceId\":\"" + DiskId + "\"}}}");

        static string SnapshotId(string name) => "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg + "/providers/Microsoft.Compute/snapshots/" + name;

        /// <summary>A SAS URL of a disk or snapshot, asked of the stand-in as the service is asked.</summary>
        string Sas(string id, string access)
        {
            var accepted = Arm(HttpMethod.Post, id + "/beginGetAccess", "{\"access\":\"" + access + "\",\"durationInSeconds\":3600}");
            return (string)JObject.Parse(Arm(HttpMethod.Get, accepted.Headers.Location.ToString(), null).Content.ReadAsStringAsync().Result)["accessSAS"];
        }

        HttpResponseMessage Arm(HttpMethod method, string path, string body)
        {
            using (var http = new HttpClient())
            {
                var request = new HttpRequestMessage(method, path.StartsWith("http") ? path : standIn.BaseUrl.TrimEnd('/') + path + "?api-version=2022-07-02");
                request.Headers.Add("Authorization", "Bearer test");
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = http.SendAsync(request).Result;
                response.Content.LoadIntoBufferAsync().Wait();
                Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + response.StatusCode);
                return response;
            }
        }

        [Fact]
        public void ManagedSnapshotPageRangesAndChanges()
        {
            var full = standIn.Run("GetPageRangesForManagedSnapshot", Sas(SnapshotId("rp-snap2"), "Read"), Rg, "rp-disk", 0);
            Assert.True((bool)full["result"], (string)full["lastError"]);
            Assert.Equal("0-511,4096-4607,8192-9215", Ranges(full["out"]["blobPageRanges"]));

            var changed = standIn.Run("GetBlobPageRangesDiffForManagedDiskURIs", Sas(SnapshotId("rp-snap2"), "Read"), Sas(SnapshotId("rp-snap1"), "Read"), 0);
            Assert.True((bool)changed["result"], (string)changed["lastError"]);
            Assert.Equal("0-511,4096-4607", Ranges(changed["out"]["blobPageRanges"]));

            var byId = standIn.Run("GetBlobPageRangesDiffForManagedDisks", SnapshotId("rp-snap2"), SnapshotId("rp-snap1"), 0);
            Assert.True((bool)byId["result"], (string)byId["lastError"]);
            Assert.Equal("0-511,4096-4607", Ranges(byId["out"]["blobPageRanges"]));
        }

        [Fact]
        public void ManagedSnapshotPageRangesByNameAndByURI()
        {
            var byName = standIn.Run("GetManagedDiskPageRanges", Rg, "rp-snap1", 0);
            Assert.True((bool)byName["result"], (string)byName["lastError"]);
            Assert.Equal("0-511,8192-9215", Ranges(byName["out"]["blobPageRanges"]));

            var byUri = standIn.Run("GetBlobPageRangesForBlobURI", Sas(SnapshotId("rp-snap2"), "Read"), 4096, true);
            Assert.True((bool)byUri["result"], (string)byUri["lastError"]);
            Assert.Equal("4096-4607,8192-9215", Ranges(byUri["out"]["blobPageRanges"]));

            var missing = standIn.Run("GetManagedDiskPageRanges", Rg, "rp-no-such-snap", 0);
            Assert.False((bool)missing["result"]);
        }

        [Fact]
        public void UnmanagedBlobPageRangesAndChanges()
        {
            string snapshot1 = vhdSnapshot1.Split('=')[1];
            var ranges = standIn.Run("GetBlobPageRanges", Account, Container, Vhd, Uri.UnescapeDataString(snapshot1), 0);
            Assert.True((bool)ranges["result"], (string)ranges["lastError"]);
            Assert.Equal("0-511,8192-9215", Ranges(ranges["out"]["blobPageRanges"]));

            var byUrl = standIn.Run("GetBlobPageRangesForBlobURI", vhdUrl, 0, false);
            Assert.True((bool)byUrl["result"], (string)byUrl["lastError"]);
            Assert.Equal("0-511,4096-4607,8192-9215", Ranges(byUrl["out"]["blobPageRanges"]));

            var changed = standIn.Run("GetBlobPageRangesDiff", vhdSnapshot2, vhdSnapshot1, 0);
            Assert.True((bool)changed["result"], (string)changed["lastError"]);
            Assert.Equal("0-511,4096-4607", Ranges(changed["out"]["blobPageRanges"]));

            var missing = standIn.Run("GetBlobPageRanges", Account, Container, "rp-missing.vhd", "", 0);
            Assert.False((bool)missing["result"]);
        }

        [Fact]
        public void PageReadsGiveBackTheWrittenBytes()
        {
            string sas = Sas(SnapshotId("rp-snap2"), "Read");
            var bySas = standIn.Run("DownloadBlobPageToBufferForURI", sas, 16, 1024, new byte[0]);
            Assert.True((bool)bySas["result"], (string)bySas["lastError"]);
            Assert.Equal(B, (byte[])bySas["out"]["buffer"]);

            var current = standIn.Run("DownloadBlobPageToBuffer", Account, Container, Vhd, 8, 512, new byte[0]);
            Assert.Equal(C, (byte[])current["out"]["buffer"]);
            var earlier = standIn.Run("DownloadBlobPageToBuffer", Account, Container, Vhd, Uri.UnescapeDataString(vhdSnapshot1.Split('=')[1]), 0, 512, new byte[0]);
            Assert.Equal(A, (byte[])earlier["out"]["buffer"]);

            string file = Path.GetTempFileName();
            var toFile = standIn.Run("DownloadBlobPageToFile", Rg, Account, Container, Vhd, 0, file);
            Assert.True((bool)toFile["result"], (string)toFile["lastError"]);
            byte[] written = File.ReadAllBytes(file);
            Assert.Equal(1 << 20, written.Length);
            Assert.Equal(B, written.Skip(8192).Take(1024));
            var range = standIn.Run("DownloadBlobPageToFile", Account, Container, Vhd, 8192, 1024, file);
            Assert.True((bool)range["result"], (string)range["lastError"]);
            Assert.Equal(B, File.ReadAllBytes(file));
            var managed = standIn.Run("DownloadManagedDiskPageToFile", Rg, "rp-snap1", 0, file);
            Assert.True((bool)managed["result"], (string)managed["lastError"]);
            Assert.Equal(A, File.ReadAllBytes(file).Take(512));
            File.Delete(file);

            Assert.Equal(1L << 30, (long)standIn.Run("GetBlobSizeInBytes", sas, 0)["out"]["blobSizeInBytes"]);
            Assert.Equal(1L << 20, (long)standIn.Run("GetBlobSizeInBytes", vhdUrl, 0)["out"]["blobSizeInBytes"]);
        }

        [Fact]
        public void ContainersBlobsAndSnapshotsAreListed()
        {
            var containers = standIn.Run("GetStorageAccountContainers", Rg, Account)["result"];
            Assert.Contains(Container, containers.Select(c => (string)c["name"]));

            var blobs = standIn.Run("GetBlobsOnStorageAccount", Rg, Account, Container, "")["result"];
            Assert.Equal("rp-notes.txt:12,rp.vhd:1048576", string.Join(",", blobs.Select(b => (string)b["name"] + ":" + (long)b["size"]).OrderBy(n => n, StringComparer.Ordinal)));

            var snapshots = standIn.Run("GetBlobSnapshots", Account, Container, Vhd)["result"];
            Assert.Equal(new[] { vhdSnapshot1, vhdSnapshot2 }, snapshots.Select(b => (string)b["uri"]).OrderBy(u => u));
            var byInfo = standIn.Run("GetBlobSnapshots", new { uri = vhdUrl })["result"];
            Assert.Equal(2, byInfo.Count());

            var info = standIn.Run("GetBlobInfo", Account, Container, Vhd, new { });
            Assert.True((bool)info["result"]);
            Assert.Equal(vhdUrl, (string)info["out"]["blobRef"]["strMediaLink"]);
            Assert.False((bool)standIn.Run("GetBlobInfo", Account, Container, "rp-missing.vhd", new { })["result"]);

            Assert.True((bool)standIn.Run("DoesBlobExist", Rg, Account, Container, Vhd)["result"]);
            Assert.False((bool)standIn.Run("DoesBlobExist", Rg, Account, Container, "rp-missing.vhd")["result"]);
            Assert.Equal(12L, (long)standIn.Run("GetBlockBlobSize", Account, Container, "rp-notes.txt")["result"]);
        }

        [Fact]
        public void ContainerIsCreatedOnce()
        {
            Assert.False((bool)standIn.Run("DoesContainerExist", Rg, Account, "rp-created")["result"]);
            Assert.True((bool)standIn.Run("CreateStorageContainer", Rg, Account, "rp-created")["result"]);
            Assert.True((bool)standIn.Run("DoesContainerExist", Rg, Account, "rp-created")["result"]);
        }
    }
}
