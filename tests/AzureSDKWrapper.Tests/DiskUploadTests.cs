/*
 * Disk creation and the write path (J32-J33): managed disks created empty or for direct upload and
 * written through their write SAS, and page and block blobs written on storage account
 * demostorage01 by account key. Known bytes are written, read back through the jobs and compared.
 * Disks are made in rg-demo under names ending in 16b and deleted again; blobs go to containers
 * named up16b*.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// The class belongs to the StandIn xUnit collection, so its constructor receives the shared
    /// StandIn instance and its tests do not run in parallel with other classes of that collection.
    /// </summary>
    [Collection("StandIn")]
    public class DiskUploadTests
    {
        const string Rg = "rg-demo", Account = "demostorage01";
        const long MiB = 1048576, GiB = 1024 * MiB;
        readonly StandIn standIn;
        public DiskUploadTests(StandIn standIn) { this.standIn = standIn; }

        bool Ok(string job, params object[] args) => (bool)standIn.Run(job, args)["result"];
        /// <summary>
        /// Byte i is (i * seed + 1) mod 256, so different seeds give different patterns and a read
        /// from a wrong offset fails the comparison; for seed 3, byte 100 is 301 mod 256 = 45.
        /// </summary>
        static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed + 1)).ToArray();
        /// <summary>
        /// The disk's ARM resource id in Rg; tests compare it with the id a job returns, and
        /// DiskState uses it as the request path.
        /// </summary>
        static string DiskPath(string name) => "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg + "/providers/Microsoft.Compute/disks/" + name;

        /// <summary>The disk's diskState as the stand-in's store holds it; null when there is no such disk.</summary>
        string DiskState(string name)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Bearer test";
                // The id loses its leading slash to join BaseUrl. A 404 is caught by the filter
                // below and gives null, so a deleted disk can be asserted; any other error
                // propagates and fails the test.
                try { return (string)JObject.Parse(web.DownloadString(standIn.BaseUrl + DiskPath(name).TrimStart('/') + "?api-version=2022-07-02"))["properties"]["diskState"]; }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { return null; }
            }
        }

        byte[] ReadPage(string job, params object[] args)
        {
            // An empty byte array is appended as the last argument, the buffer the read job fills;
            // the bytes come back under out.buffer, not in the array passed.
            var output = standIn.Run(job, args.Concat(new object[] { new byte[0] }).ToArray());
            Assert.True((bool)output["result"], (string)output["lastError"]);
            return output["out"]["buffer"].ToObject<byte[]>();
        }

        [Fact]
        public void DirectUploadDiskIsWrittenThroughItsWriteSasAndClosed()
        {
            const string disk = "disk-up16b";
            // Every call asks for the same direct-upload disk in eastus of 8 MiB plus 512 bytes
            // (8389120 bytes), so the two calls below differ only in the group.
            JObject CreateUploadDisk(string rg, string name) => standIn.Run("CreateDirectUploadManagedDisk", rg, name, "eastus", 8 * MiB + 512, false, "Standard_D2s_v3", "bios", "", "", "", "Upload", "Standard_LRS", true, "", "", "");
            var created = CreateUploadDisk(Rg, disk);
            Assert.True((bool)created["result"], (string)created["lastError"]);
            string sas = (string)created["out"]["sasToken"];
            Assert.Equal(DiskPath(disk), (string)created["out"]["strManagedDiskID"], ignoreCase: true);
            // Right after creation the disk is already ActiveUpload, unlike an Upload disk from
            // CreateManagedDisk, which stays ReadyToUpload.
            Assert.Equal("ActiveUpload", DiskState(disk));

            byte[] first = Bytes(1024, 3), second = Bytes(4096, 7);
            Assert.True(Ok("UploadBlobPageFromBufferForOffsetForURI", sas, 0L, first));
            Assert.True(Ok("UploadBlobPageFromBufferForOffsetForURI", sas, 4 * MiB, second));
            Assert.Equal(first, ReadPage("DownloadBlobPageToBufferForURI", sas, 0L, 1024L));
            // The read offset is in 512-byte sectors, not bytes: (4 * MiB) >> 9 is 8192, the
            // sector where the write at byte offset 4 MiB landed. At offset 0 both units agree.
            Assert.Equal(second, ReadPage("DownloadBlobPageToBufferForURI", sas, (4 * MiB) >> 9, 4096L));

            // Closing takes the disk's name, group and SAS together, and afterwards the disk reads
            // Unattached.
            Assert.True(Ok("ClosePageBlobForURI", disk, Rg, sas));
            Assert.Equal("Unattached", DiskState(disk));
            Assert.True(Ok("CleanupManagedDisk", Rg, disk));
            Assert.Null(DiskState(disk));
            Assert.True(Ok("CleanupManagedDisk", Rg, disk)); // a disk already gone counts as cleaned up

            // With a group that does not exist the job fails, leaves sasToken empty and passes the
            // ResourceGroupNotFound code on in lastError.
            var noGroup = CreateUploadDisk("rg-none16b", disk);
            Assert.False((bool)noGroup["result"]);
            Assert.Equal("", (string)noGroup["out"]["sasToken"]);
            Assert.Contains("ResourceGroupNotFound", (string)noGroup["lastError"]);
        }

        [Fact]
        public void ManagedDisksAreCreatedEmptyOrForUploadUnderUniqueNames()
        {
            object[] Create(string option, bool inPlace) => new object[] { "CreateManagedDisk", Rg, "disk-new16b", "eastus", 4 * GiB, false, "Standard_D2s_v3", "bios", "", "", "", option, "Standard_LRS", inPlace, "", "" };
            // RunAll takes whole call arrays, and its outputs are read by index in the order the
            // calls are given.
            var outputs = standIn.RunAll(Create("Empty", true), Create("Upload", false), Create("Copy", false));
            Assert.True((bool)outputs[0]["result"], (string)outputs[0]["lastError"]);
            Assert.Equal("disk-new16b", (string)outputs[0]["out"]["createdDiskName"]);
            // Without in-place, and with disk-new16b already made by the first call, the second
            // disk gets a different name, so its cleanup must use the name read here.
            string second = (string)outputs[1]["out"]["createdDiskName"];
            Assert.True((bool)outputs[1]["result"], (string)outputs[1]["lastError"]);
            Assert.NotEqual("disk-new16b", second);
            // The Empty disk is Unattached and the Upload disk ReadyToUpload, so CreateManagedDisk
            // opens no write access for an upload.
            Assert.Equal(new[] { "Unattached", "ReadyToUpload" }, new[] { DiskState("disk-new16b"), DiskState(second) });
            Assert.False((bool)outputs[2]["result"]);

            Assert.True(Ok("CleanupManagedDisk", Rg, "disk-new16b"));
            Assert.True(Ok("CleanupManagedDisk", Rg, second));
            Assert.Null(DiskState(second));
        }

        [Fact]
        public void PageBlobsAreWrittenResizedFootedAndDeleted()
        {
            string file = Path.GetTempFileName();
            try
            {
                byte[] page = Bytes(2048, 5), atOffset = Bytes(512, 11);
                Assert.True(Ok("CreatePageBlob", Rg, Account, "up16b", "pages.vhd", 8 * MiB));
                Assert.False(Ok("CreatePageBlob", Rg, "nosuchaccount", "up16b", "pages.vhd", 8 * MiB));
                Assert.True(Ok("UploadBlobPageFromBuffer", Account, "up16b", "pages.vhd", 1L, page, false)); // pages of 4 MiB
                // This job's offset is in bytes, so atOffset lands at byte 512, as the Skip(512)
                // check below confirms.
                Assert.True(Ok("UploadBlobPageFromBufferForOffset", Account, "up16b", "pages.vhd", 512L, atOffset));
                Assert.True(Ok("DownloadPageBlobFromStorageAccount", Rg, Account, "up16b", "pages.vhd", file));
                byte[] whole = File.ReadAllBytes(file);
                // The file holds the whole 8 MiB blob, unwritten pages included, so byte positions
                // in the file equal blob offsets.
                Assert.Equal(8 * MiB, whole.Length);
                Assert.Equal(atOffset, whole.Skip(512).Take(512));
                // The page written with offset 1 is found at byte 4 MiB, the start of the second 4
                // MiB page; Skip takes an int, hence the cast.
                Assert.Equal(page, whole.Skip((int)(4 * MiB)).Take(2048));

                Assert.True(Ok("UploadPageBlobToStorageAccount", Rg, Account, "up16b-copy", "copy.vhd", file));
                // Sector (4 * MiB) >> 9 = 8192 of the copy holds page, so the upload carried data
                // past the first 4 MiB.
                Assert.Equal(page, ReadPage("DownloadBlobPageToBuffer", Account, "up16b-copy", "copy.vhd", (4 * MiB) >> 9, 2048L));

                // GiB + 512 bytes leaves one 512-byte sector after the first GiB for the footer.
                Assert.True(Ok("ResizePageBlob", Rg, Account, "up16b", "pages.vhd", GiB + 512));
                Assert.True(Ok("UploadVhdFooter", Account, "up16b", "pages.vhd", 1L));
                // Sector GiB >> 9 = 2097152 holds the last 512 bytes of the resized blob, and its
                // first 8 bytes must be the VHD footer cookie conectix.
                Assert.Equal("conectix", Encoding.ASCII.GetString(ReadPage("DownloadBlobPageToBuffer", Account, "up16b", "pages.vhd", GiB >> 9, 512L), 0, 8));
                // Sector 1 is byte 512, so atOffset still being there shows that neither the
                // resize nor the footer write cleared earlier data.
                Assert.Equal(atOffset, ReadPage("DownloadBlobPageToBuffer", Account, "up16b", "pages.vhd", 1L, 512L));

                Assert.True(Ok("DeletePageBlob", Rg, Account, "up16b", "pages.vhd"));
                var gone = standIn.Run("UploadVhdFooter", Account, "up16b", "pages.vhd", 1L);
                Assert.False((bool)gone["result"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BlockBlobsAreWrittenFromFilesAndBuffers()
        {
            string file = Path.GetTempFileName(), back = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Bytes(70000, 13));
                Assert.True(Ok("UploadBlockBlobToStorageAccount", Rg, Account, "up16b-block", "restore.bin", file));
                Assert.True(Ok("DownloadBlockBlobFromStorageAccount", Rg, Account, "up16b-block", "restore.bin", back));
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));

                const string config = "{\"vm\":\"vm-app16b\"}";
                // UTF-16 gives two bytes per character, so the leading "xx" fills bytes 0-3 and
                // config's 18 characters take bytes 4-39.
                byte[] buffer = Encoding.Unicode.GetBytes("xx" + config + "yy");
                // Offset 4 and length 36 (config.Length * 2) upload only config's bytes, leaving
                // out "xx" and "yy".
                Assert.True(Ok("UploadBlockBlobFromBuffer", Account, "up16b-block", "vm.cfg", buffer, 4, config.Length * 2));
                var text = standIn.Run("DownloadBlockBlobToString", Account, "up16b-block", "vm.cfg");
                Assert.Equal(config, (string)text["out"]["buffer"]);

                // A blob that was never written makes the job fail, with the 404 status in
                // lastError.
                var missing = standIn.Run("DownloadBlockBlobToString", Account, "up16b-block", "none.cfg");
                Assert.False((bool)missing["result"]);
                Assert.Contains("404", (string)missing["lastError"]);
            }
            finally
            {
                File.Delete(file);
                File.Delete(back);
            }
        }
    }
}
