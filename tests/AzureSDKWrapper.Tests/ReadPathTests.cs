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
    /// <summary>
    /// The seeded disk, snapshots and blobs are held in static fields, so every test instance in
    /// this class reads the same ones.
    /// </summary>
    [Collection("StandIn")]
    public class ReadPathTests
    {
        const string Rg = "rg-demo", Account = "demostorage01", Container = "rp-vhds", Vhd = "rp.vhd";
        /// <summary>
        /// Account key of demostorage01, used only to build the storage client in Seed.
        /// </summary>
        const string Key = "RGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTE=";
        /// <summary>
        /// The managed disk that Seed writes; its snapshots rp-snap1 and rp-snap2 are what the
        /// managed tests read.
        /// </summary>
        static readonly string DiskId = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg + "/providers/Microsoft.Compute/disks/rp-disk";
        // Written before snapshot 1: A at 0, B at 8192; then C at 0 and at 4096 before snapshot 2.
        static readonly byte[] A = Bytes(512, 1), B = Bytes(1024, 2), C = Bytes(512, 3);
        /// <summary>
        /// xUnit builds a new instance for each test, so the constructor runs once per test. The
        /// lock and the null check make Seed run once, and if Seed throws before vhdSnapshot1 is
        /// set, the next constructor runs it again.
        /// </summary>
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

        /// <summary>
        /// Byte i is (i * 7 + seed) mod 256, so A, B and C differ from their first byte on: 1, 2
        /// and 3.
        /// </summary>
        static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>The out values of a job that must have succeeded.</summary>
        static JToken Out(JObject output)
        {
            Assert.True((bool)output["result"], (string)output["lastError"]);
            return output["out"];
        }

        /// <summary>
        /// Page ranges are joined as start-end with inclusive ends: 512 bytes at 0 give 0-511, and
        /// B's 1024 bytes at 8192 give 8192-9215.
        /// </summary>
        static string Ranges(JObject output) => string.Join(",", Out(output)["blobPageRanges"].Select(r => (long)r["start"] + "-" + (long)r["end"]));

        /// <summary>
        /// Takes the text after the first '=' of a snapshot-qualified URI, the snapshot query
        /// value, and unescapes it; the URI must hold no earlier '='.
        /// </summary>
        static string SnapshotTime(string uri) => Uri.UnescapeDataString(uri.Split('=')[1]);

        void Seed()
        {
            var disk = NewDisk(DiskId);
            disk.WritePages(new MemoryStream(A), 0);
            disk.WritePages(new MemoryStream(B), 8192);
            Snapshot("rp-snap1");
            disk.WritePages(new MemoryStream(C), 0);
            disk.WritePages(new MemoryStream(C), 4096);
            Snapshot("rp-snap2");
            // Ends the write SAS that NewDisk opened, once both snapshots exist.
            Arm(HttpMethod.Post, DiskId + "/endGetAccess", "{}");

            var port = new Uri(standIn.BlobUrl).Port;
            // The account-key client reaches the blob endpoint's port, with the account name as
            // the first label of the host.
            var client = new CloudBlobClient(new Uri("https://" + Account + ".blob.localhost:" + port), new StorageCredentials(Account, Key));
            var container = client.GetContainerReference(Container);
            container.CreateIfNotExists();
            var vhd = container.GetPageBlobReference(Vhd);
            vhdUrl = vhd.Uri.ToString();
            // The 1 MiB page blob gets the same writes and snapshots as the managed disk, so both
            // give the same ranges.
            vhd.Create(1 << 20);
            vhd.WritePages(new MemoryStream(A), 0);
            vhd.WritePages(new MemoryStream(B), 8192);
            vhdSnapshot1 = vhd.Snapshot().SnapshotQualifiedUri.ToString();
            vhd.WritePages(new MemoryStream(C), 0);
            vhd.WritePages(new MemoryStream(C), 4096);
            vhdSnapshot2 = vhd.Snapshot().SnapshotQualifiedUri.ToString();
            // A 12-byte block blob in the same container, listed and sized in
            // ContainersBlobsAndSnapshotsAreListed.
            container.GetBlockBlobReference("rp-notes.txt").UploadText("twelve bytes");
        }

        /// <summary>An empty 1 GiB managed disk, open for writing through its SAS.</summary>
        CloudPageBlob NewDisk(string id)
        {
            Arm(HttpMethod.Put, id, "{\"location\":\"eastus\",\"properties\":{\"diskSizeGB\":1,\"creationData\":{\"createOption\":\"Empty\"}}}");
            return new CloudPageBlob(new Uri(Sas(id, "Write")));
        }

        /// <summary>
        /// Every snapshot copies DiskId, whatever name it is given.
        /// </summary>
        void Snapshot(string name) => Arm(HttpMethod.Put, SnapshotId(name), "{\"location\":\"eastus\",\"properties\":{\"creationData\":{\"createOption\":\"Copy\",\"sourceResourceId\":\"" + DiskId + "\"}}}");

        static string SnapshotId(string name) => "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg + "/providers/Microsoft.Compute/snapshots/" + name;

        /// <summary>A SAS URL of a disk or snapshot, asked of the stand-in as the service is asked.</summary>
        string Sas(string id, string access)
        {
            // beginGetAccess answers with a Location header; a GET of that URL returns a body
            // whose accessSAS field is the SAS.
            var accepted = Arm(HttpMethod.Post, id + "/beginGetAccess", "{\"access\":\"" + access + "\",\"durationInSeconds\":3600}");
            return (string)JObject.Parse(Arm(HttpMethod.Get, accepted.Headers.Location.ToString(), null).Content.ReadAsStringAsync().Result)["accessSAS"];
        }

        HttpResponseMessage Arm(HttpMethod method, string path, string body)
        {
            using (var http = new HttpClient())
            {
                // Absolute URLs such as that Location are used unchanged; other paths are appended
                // to BaseUrl with api-version added.
                var request = new HttpRequestMessage(method, path.StartsWith("http") ? path : standIn.BaseUrl.TrimEnd('/') + path + "?api-version=2022-07-02");
                request.Headers.Add("Authorization", "Bearer test");
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = http.SendAsync(request).Result;
                // The body is buffered before the client is disposed, so callers can still read it
                // after return.
                response.Content.LoadIntoBufferAsync().Wait();
                Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + response.StatusCode);
                return response;
            }
        }

        [Fact]
        public void ManagedSnapshotPageRangesAndChanges()
        {
            string sas1 = Sas(SnapshotId("rp-snap1"), "Read"), sas2 = Sas(SnapshotId("rp-snap2"), "Read");
            // Snapshot 2 holds all three writes: C at 0, C at 4096 and B at 8192.
            Assert.Equal("0-511,4096-4607,8192-9215", Ranges(standIn.Run("GetPageRangesForManagedSnapshot", sas2, Rg, "rp-disk", 0)));
            // With 4096 and true, the range at 0 is left out while those from 4096 on remain.
            Assert.Equal("4096-4607,8192-9215", Ranges(standIn.Run("GetBlobPageRangesForBlobURI", sas2, 4096, true)));
            Assert.Equal("0-511,8192-9215", Ranges(standIn.Run("GetManagedDiskPageRanges", Rg, "rp-snap1", 0)));
            // From snapshot 1 to snapshot 2 only the two C writes changed; B at 8192 did not and
            // is absent. The check is made by SAS URI here and by resource id below.
            Assert.Equal("0-511,4096-4607", Ranges(standIn.Run("GetBlobPageRangesDiffForManagedDiskURIs", sas2, sas1, 0)));
            Assert.Equal("0-511,4096-4607", Ranges(standIn.Run("GetBlobPageRangesDiffForManagedDisks", SnapshotId("rp-snap2"), SnapshotId("rp-snap1"), 0)));

            Assert.False((bool)standIn.Run("GetManagedDiskPageRanges", Rg, "rp-no-such-snap", 0)["result"]);
        }

        [Fact]
        public void UnmanagedBlobPageRangesAndChanges()
        {
            // Passing snapshot 1's time reads the blob as it was then, without C.
            Assert.Equal("0-511,8192-9215", Ranges(standIn.Run("GetBlobPageRanges", Account, Container, Vhd, SnapshotTime(vhdSnapshot1), 0)));
            // The base blob's current ranges equal those of snapshot 2.
            Assert.Equal("0-511,4096-4607,8192-9215", Ranges(standIn.Run("GetBlobPageRangesForBlobURI", vhdUrl, 0, false)));
            Assert.Equal("0-511,4096-4607", Ranges(standIn.Run("GetBlobPageRangesDiff", vhdSnapshot2, vhdSnapshot1, 0)));

            Assert.False((bool)standIn.Run("GetBlobPageRanges", Account, Container, "rp-missing.vhd", "", 0)["result"]);
        }

        [Fact]
        public void PageReadsGiveBackTheWrittenBytes()
        {
            string sas = Sas(SnapshotId("rp-snap2"), "Read");
            // The offset is in 512-byte sectors: 16 is byte 8192, where B lies.
            Assert.Equal(B, (byte[])Out(standIn.Run("DownloadBlobPageToBufferForURI", sas, 16, 1024, new byte[0]))["buffer"]);
            // Sector 8 is byte 4096 of the live blob, the second C write.
            Assert.Equal(C, (byte[])Out(standIn.Run("DownloadBlobPageToBuffer", Account, Container, Vhd, 8, 512, new byte[0]))["buffer"]);
            // At snapshot 1, sector 0 still holds A, before C replaced it.
            Assert.Equal(A, (byte[])Out(standIn.Run("DownloadBlobPageToBuffer", Account, Container, Vhd, SnapshotTime(vhdSnapshot1), 0, 512, new byte[0]))["buffer"]);

            string file = Path.GetTempFileName();
            Out(standIn.Run("DownloadBlobPageToFile", Rg, Account, Container, Vhd, 0, file)); // a page of the file download is 4 MiB: the whole blob
            byte[] written = File.ReadAllBytes(file);
            Assert.Equal(1 << 20, written.Length);
            Assert.Equal(B, written.Skip(8192).Take(1024));
            // This overload takes a byte offset and length and writes just those 1024 bytes,
            // replacing the file's earlier content.
            Out(standIn.Run("DownloadBlobPageToFile", Account, Container, Vhd, 8192, 1024, file));
            Assert.Equal(B, File.ReadAllBytes(file));
            Out(standIn.Run("DownloadManagedDiskPageToFile", Rg, "rp-snap1", 0, file));
            Assert.Equal(A, File.ReadAllBytes(file).Take(512));
            File.Delete(file);

            // The snapshot of a 1 GB disk gives 1 GiB; the page blob gives the 1 MiB it was
            // created with.
            Assert.Equal(1L << 30, (long)Out(standIn.Run("GetBlobSizeInBytes", sas, 0))["blobSizeInBytes"]);
            Assert.Equal(1L << 20, (long)Out(standIn.Run("GetBlobSizeInBytes", vhdUrl, 0))["blobSizeInBytes"]);
        }

        /// <summary>Reads of more than two 4 MiB segments, not a whole number of them, on a SAS not read before and on a blob snapshot.</summary>
        [Fact]
        public void LargePageReadsGiveBackTheWrittenBytes()
        {
            // 8 MiB plus 1024 bytes: two full 4 MiB segments and a 1024-byte rest.
            byte[] data = Bytes((8 << 20) + 1024, 4);
            void Write(CloudPageBlob blob)
            {
                // Each WritePages call carries at most 4 MiB; the last call carries the 1024-byte
                // rest.
                for (int at = 0; at < data.Length; at += 4 << 20)
                    blob.WritePages(new MemoryStream(data, at, Math.Min(4 << 20, data.Length - at)), at);
            }
            string diskId = DiskId + "-large";
            Write(NewDisk(diskId));
            // The write SAS is ended before a read SAS is asked for.
            Arm(HttpMethod.Post, diskId + "/endGetAccess", "{}");
            Assert.Equal(data, (byte[])Out(standIn.Run("DownloadBlobPageToBufferForURI", Sas(diskId, "Read"), 0, data.Length, new byte[0]))["buffer"]);

            var vhd = standIn.BlobContainer(Account, "rp-large").GetPageBlobReference(Vhd);
            // The blob is created at data's exact length, 8389632 bytes or 16386 sectors of 512.
            vhd.Create(data.Length);
            Write(vhd);
            string snapshot = SnapshotTime(vhd.Snapshot().SnapshotQualifiedUri.ToString());
            Assert.Equal(data, (byte[])Out(standIn.Run("DownloadBlobPageToBuffer", Account, "rp-large", Vhd, snapshot, 0, data.Length, new byte[0]))["buffer"]);
        }

        [Fact]
        public void ContainersBlobsAndSnapshotsAreListed()
        {
            Assert.Contains(Container, standIn.Run("GetStorageAccountContainers", Rg, Account)["result"].Select(c => (string)c["name"]));
            var blobs = standIn.Run("GetBlobsOnStorageAccount", Rg, Account, Container, "")["result"];
            // Names are sorted ordinally, so the listing order does not matter; rp.vhd reports the
            // full 1 MiB it was created with.
            Assert.Equal("rp-notes.txt:12,rp.vhd:1048576", string.Join(",", blobs.Select(b => (string)b["name"] + ":" + (long)b["size"]).OrderBy(n => n, StringComparer.Ordinal)));
            var snapshots = standIn.Run("GetBlobSnapshots", Account, Container, Vhd)["result"];
            Assert.Equal(new[] { vhdSnapshot1, vhdSnapshot2 }, snapshots.Select(b => (string)b["uri"]).OrderBy(u => u));
            // Snapshots can also be listed from an object holding only the base blob's uri.
            Assert.Equal(2, standIn.Run("GetBlobSnapshots", new { uri = vhdUrl })["result"].Count());

            Assert.Equal(vhdUrl, (string)Out(standIn.Run("GetBlobInfo", Account, Container, Vhd, new { }))["blobRef"]["strMediaLink"]);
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
