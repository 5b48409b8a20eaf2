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
        static string vhdSnapshot1, vhdSnapshot2;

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
    }
}
