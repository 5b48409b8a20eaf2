/*
 * VM lifecycle, disk and network jobs (J37-J44) and the job-cancel path. Each test works on VMs,
 * disks and networks it PUTs to the stand-in itself in resource group rg-l17, which is deleted
 * after each test, so the seeded data stays as it is for the other tests.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    [Collection("StandIn")]
    public class VMLifecycleTests : IDisposable
    {
        const string Rg = "rg-l17";
        readonly StandIn standIn;
        /// <summary>
        /// Runs before each test and PUTs the empty group rg-l17; the empty path makes Id return
        /// the group itself.
        /// </summary>
        public VMLifecycleTests(StandIn standIn)
        {
            this.standIn = standIn;
            Arm("PUT", "", new { location = "eastus" });
        }

        /// <summary>
        /// Deleting the group after each test removes whatever the test PUT into it.
        /// </summary>
        public void Dispose() => Arm("DELETE", "");

        /// <summary>
        /// An empty path gives the group's id. Otherwise "Microsoft.Compute/disks/d" becomes
        /// ".../resourceGroups/rg-l17/providers/Microsoft.Compute/disks/d". rg lets the seeded
        /// rg-demo be named instead.
        /// </summary>
        static string Id(string path, string rg = Rg) => "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + rg + (path == "" ? "" : "/providers/" + path);

        /// <summary>Sends one Resource Manager request to the stand-in; null when the resource is not there.</summary>
        JObject Arm(string method, string path, object body = null)
        {
            // Unlike StandIn.Arm, this returns the response body, and it maps 404 to null so tests
            // can assert that something was deleted.
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Bearer test";
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // BaseUrl's trailing slash is trimmed because Id starts with "/". A path that
                // already has a query, such as "?$expand=instanceView", gets "&api-version"
                // instead of "?".
                string url = standIn.BaseUrl.TrimEnd('/') + Id(path) + (path.Contains("?") ? "&" : "?") + "api-version=2022-08-01";
                try
                {
                    // GET downloads. Every other method sends a body, and a null body becomes
                    // "{}", as for the POST actions such as deallocate.
                    string text = method == "GET" ? web.DownloadString(url) : web.UploadString(url, method, JsonConvert.SerializeObject(body ?? new { }));
                    // An empty reply also gives null, so callers can't tell it apart from a 404;
                    // the POST callers ignore it.
                    return text.Length > 0 ? JObject.Parse(text) : null;
                }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
            }
        }

        /// <summary>PUTs a running VM with a managed OS disk, the given number of empty data disks and optional NIC; returns its vmId.</summary>
        string PutVM(string name, string osType = "Linux", int dataDisks = 0, string nic = null, object tags = null)
        {
            // The NIC is PUT before the VM that refers to it. Its subnet is the seeded default
            // subnet of vnet-demo in rg-demo.
            if (nic != null)
                Arm("PUT", "Microsoft.Network/networkInterfaces/" + nic, new { location = "eastus", properties = new { ipConfigurations = new[] { new { name = "ipconfig1", properties = new { subnet = new { id = Id("Microsoft.Network/virtualNetworks/vnet-demo/subnets/default", "rg-demo") } } } } } });
            var vm = Arm("PUT", "Microsoft.Compute/virtualMachines/" + name, new
            {
                location = "eastus",
                tags = tags ?? new { },
                properties = new
                {
                    hardwareProfile = new { vmSize = "Standard_D2s_v3" },
                    storageProfile = new { osDisk = new { osType, createOption = "FromImage" }, dataDisks = Enumerable.Range(0, dataDisks).Select(l => new { lun = l, createOption = "Empty", diskSizeGB = 4 }) },
                    networkProfile = new { networkInterfaces = nic == null ? new object[0] : new[] { new { id = Id("Microsoft.Network/networkInterfaces/" + nic) } } }
                }
            });
            return (string)vm["properties"]["vmId"];
        }

        /// <summary>
        /// Returns the disk's full resource id, which the jobs take as the managed disk id.
        /// </summary>
        string PutDisk(string name) => (string)Arm("PUT", "Microsoft.Compute/disks/" + name, new { location = "eastus", properties = new { diskSizeGB = 8, creationData = new { createOption = "Empty" } } })["id"];

        /// <summary>
        /// Takes the last instance view status as the power state, for example
        /// "PowerState/running".
        /// </summary>
        string Power(string vm) => (string)Arm("GET", "Microsoft.Compute/virtualMachines/" + vm + "?$expand=instanceView")["properties"]["instanceView"]["statuses"].Last["code"];

        /// <summary>
        /// The names are in the order of the VM's storage profile, which the disk tests compare
        /// against.
        /// </summary>
        string[] DataDisks(string vm) => Arm("GET", "Microsoft.Compute/virtualMachines/" + vm)["properties"]["storageProfile"]["dataDisks"].Select(d => (string)d["name"]).ToArray();

        /// <summary>
        /// The job's "result" is the wrapper's VM info object itself; tests edit it and pass it
        /// back to ReconfigureVM, UpdateVM and the disk jobs.
        /// </summary>
        JObject VMInfo(string vm) => (JObject)standIn.Run("GetVMInfoByName", Rg, vm, 0xFFFF, 0)["result"];

        [Fact]
        public void StartVMPowersOnByNameAndById()
        {
            string vmId = PutVM("vm-l17-start");
            Arm("POST", "Microsoft.Compute/virtualMachines/vm-l17-start/deallocate");
            // The first start finds the VM by group and name.
            Assert.True((bool)standIn.Run("StartVM", Rg, "vm-l17-start", "")["result"]);
            Assert.Equal("PowerState/running", Power("vm-l17-start"));

            Arm("POST", "Microsoft.Compute/virtualMachines/vm-l17-start/powerOff");
            // The second start passes only the vmId, with empty group and name, and is checked
            // through the wrapper's own VM info instead of ARM.
            Assert.True((bool)standIn.Run("StartVM", "", "", vmId)["result"]);
            Assert.Equal(1, (int)VMInfo("vm-l17-start")["poweredState"]);
        }

        [Fact]
        public void ShutdownVMPowersOffOrDeallocates()
        {
            string vmId = PutVM("vm-l17-stop");
            // false stops the VM, and a later true deallocates it.
            Assert.True((bool)standIn.Run("ShutdownVM", "vm-l17-stop", vmId, false)["result"]);
            Assert.Equal("PowerState/stopped", Power("vm-l17-stop"));
            Assert.True((bool)standIn.Run("ShutdownVM", "vm-l17-stop", vmId, true)["result"]);
            Assert.Equal("PowerState/deallocated", Power("vm-l17-stop"));
        }

        [Fact]
        public void DeleteVMRemovesDisksAndNICsOnlyWhenAsked()
        {
            PutVM("vm-l17-del1", dataDisks: 1, nic: "nic-l17-del1");
            // The disk names are read before the delete, while the VM can still be looked up.
            var disks1 = VMInfo("vm-l17-del1")["diskList"].Select(d => (string)d["strName"]).ToList();
            // The two trues make the delete also remove the NIC and the disks.
            Assert.True((bool)standIn.Run("DeleteVM", "vm-l17-del1", "", Rg, true, true)["result"]);
            Assert.Null(Arm("GET", "Microsoft.Compute/virtualMachines/vm-l17-del1"));
            Assert.Null(Arm("GET", "Microsoft.Network/networkInterfaces/nic-l17-del1"));
            Assert.All(disks1, d => Assert.Null(Arm("GET", "Microsoft.Compute/disks/" + d)));

            string vmId = PutVM("vm-l17-del2", dataDisks: 1, nic: "nic-l17-del2");
            var disks2 = VMInfo("vm-l17-del2")["diskList"].Select(d => (string)d["strName"]).ToList();
            // Deleting by id with both flags false leaves the NIC in place and the disks
            // Unattached.
            Assert.True((bool)standIn.Run("DeleteVM", "vm-l17-del2", vmId, "", false, false)["result"]);
            Assert.Null(Arm("GET", "Microsoft.Compute/virtualMachines/vm-l17-del2"));
            Assert.NotNull(Arm("GET", "Microsoft.Network/networkInterfaces/nic-l17-del2"));
            Assert.All(disks2, d => Assert.Equal("Unattached", (string)Arm("GET", "Microsoft.Compute/disks/" + d)["properties"]["diskState"]));
        }

        [Fact]
        public void ReconfigureVMResizesAndDropsDisksLeftOffTheList()
        {
            PutVM("vm-l17-recfg", dataDisks: 2);
            JObject vm = VMInfo("vm-l17-recfg");
            // The last disk is taken off the edited VM info; the job must detach it and delete it
            // too.
            string dropped = (string)vm["diskList"].Last["strName"];
            vm["strSize"] = "Standard_D4s_v3";
            vm["diskList"].Last.Remove();

            var output = standIn.Run("ReconfigureVM", vm);
            // lastError is given as the failure message, so a failed job shows why.
            Assert.True((bool)output["result"], (string)output["lastError"]);
            Assert.Equal("Standard_D4s_v3", (string)output["out"]["vmInfo"]["strSize"]);
            Assert.Equal(2, output["out"]["vmInfo"]["diskList"].Count());
            Assert.DoesNotContain(dropped, DataDisks("vm-l17-recfg"));
            Assert.Null(Arm("GET", "Microsoft.Compute/disks/" + dropped));
        }

        [Fact]
        public void AddUpdateAndDeleteDisksOfVM()
        {
            PutVM("vm-l17-disks", dataDisks: 1);
            string kept = DataDisks("vm-l17-disks")[0];
            // The new disks get LUNs 2 and 3 (2 + i) after the existing LUN 0, and the ids that
            // PutDisk returned.
            var add = new[] { "disk-l17-a", "disk-l17-b" }.Select((n, i) => new { strName = n, strDiskLabel = n, strManagedDiskID = PutDisk(n), strResourceGroup = Rg, nUnitNumber = 2 + i, isManagedDisk = true }).ToArray();

            var added = standIn.Run("AddDisksToVM", VMInfo("vm-l17-disks"), add);
            Assert.True((bool)added["result"], (string)added["lastError"]);
            Assert.Equal(new[] { kept, "disk-l17-a", "disk-l17-b" }, DataDisks("vm-l17-disks"));

            JObject vm = VMInfo("vm-l17-disks");
            // Leaving a disk out of the VM info given to UpdateVM detaches it and deletes the
            // disk, as the asserts below show.
            vm["diskList"].First(d => (string)d["strName"] == "disk-l17-a").Remove();
            Assert.True((bool)standIn.Run("UpdateVM", vm)["result"]);
            Assert.Equal(new[] { kept, "disk-l17-b" }, DataDisks("vm-l17-disks"));
            Assert.Null(Arm("GET", "Microsoft.Compute/disks/disk-l17-a"));

            Assert.True((bool)standIn.Run("DeleteDisksFromVM", VMInfo("vm-l17-disks"), new[] { new { strName = "disk-l17-b", strResourceGroup = Rg } })["result"]);
            Assert.Equal(new[] { kept }, DataDisks("vm-l17-disks"));
            Assert.Null(Arm("GET", "Microsoft.Compute/disks/disk-l17-b"));
        }

        [Fact]
        public void AttachAndDetachManagedDisk()
        {
            PutVM("vm-l17-attach", dataDisks: 1);
            string disk = PutDisk("disk-l17-attach");
            // The VM already holds LUN 0, so the attached disk is expected at LUN 1 with
            // createOption Attach.
            Assert.True((bool)standIn.Run("AttachDiskToVM", Rg, "vm-l17-attach", "eastus", "Standard_D2s_v3", disk)["result"]);
            var attached = Arm("GET", "Microsoft.Compute/virtualMachines/vm-l17-attach")["properties"]["storageProfile"]["dataDisks"].Last;
            Assert.Equal(new object[] { "disk-l17-attach", 1, "Attach" }, new object[] { (string)attached["name"], (int)attached["lun"], (string)attached["createOption"] });
            Assert.Equal("Attached", (string)Arm("GET", "Microsoft.Compute/disks/disk-l17-attach")["properties"]["diskState"]);

            // Detaching by disk id keeps the disk itself, which goes back to Unattached.
            Assert.True((bool)standIn.Run("DetachDiskFromVM", Rg, "vm-l17-attach", disk)["result"]);
            Assert.DoesNotContain("disk-l17-attach", DataDisks("vm-l17-attach"));
            Assert.Equal("Unattached", (string)Arm("GET", "Microsoft.Compute/disks/disk-l17-attach")["properties"]["diskState"]);
        }

        [Fact]
        public void RunScriptUsesTheCommandOfTheGuestOS()
        {
            // The stand-in refuses RunPowerShellScript on Linux and RunShellScript on Windows.
            PutVM("vm-l17-linux");
            string windowsId = PutVM("vm-l17-windows", "Windows");
            var linux = standIn.Run("RunScript", Rg, "vm-l17-linux", "", "echo hello", "");
            Assert.True((bool)linux["result"], (string)linux["lastError"]);
            // Quotes and a backslash in the script must reach the VM without breaking the command.
            var quoted = standIn.Run("RunScript", Rg, "vm-l17-linux", "", "echo \"C:\\temp\"", "");
            Assert.True((bool)quoted["result"], (string)quoted["lastError"]);
            // Addressed by vmId alone, with a parameter string of name and value pairs, one of
            // them quoted with a space inside.
            var windows = standIn.Run("RunScript", "", "vm-l17-windows", windowsId, "Write-Output $Name", "-Name \"a b\" -Count 3");
            Assert.True((bool)windows["result"], (string)windows["lastError"]);
        }

        [Fact]
        public void SetLastBackupTimeStampsATagThatDiscoveryHides()
        {
            PutVM("vm-l17-tag", tags: new { env = "test" });
            Assert.True((bool)standIn.Run("SetLastBackupTime", Rg, "vm-l17-tag")["result"]);
            var tags = (JObject)Arm("GET", "Microsoft.Compute/virtualMachines/vm-l17-tag")["tags"];
            Assert.Equal("test", (string)tags["env"]);
            // The tag is read in the form "MM/dd/yyyy, hh:mm:ss tt" with the invariant culture.
            var stamp = DateTime.ParseExact((string)tags["Last Backup"], "MM/dd/yyyy, hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
            // The stamp must fall within five minutes before and one minute after UTC now, so it
            // is written in UTC.
            Assert.InRange(stamp, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
            // The VM info lists only "env", so discovery hides the backup tag.
            Assert.Equal(new[] { "env" }, VMInfo("vm-l17-tag")["tagList"].Select(t => (string)t["strTagName"]));

            // The custom field name changes the tag's name. It is removed in the finally block so
            // that later tests use the default again.
            StandIn.SetSetting("LastBackupCustomFieldName", "Protected On");
            try
            {
                Assert.True((bool)standIn.Run("SetLastBackupTime", Rg, "vm-l17-tag")["result"]);
            }
            finally
            {
                StandIn.SetSetting("LastBackupCustomFieldName", null);
            }
            // The tag written under the custom name stays on the VM after the setting is removed.
            Assert.NotNull(Arm("GET", "Microsoft.Compute/virtualMachines/vm-l17-tag")["tags"]["Protected On"]);
        }

        [Fact]
        public void CreateAndDeleteVirtualNetwork()
        {
            // The address space of the network is expected to be the list of its subnets'
            // prefixes, in order.
            var network = new { strNetworkName = "vnet-l17", resourceGroup = Rg, subnets = new[] { new { strName = "front", addressSpace = "10.17.1.0/24" }, new { strName = "back", addressSpace = "10.17.2.0/24" } } };
            var created = standIn.Run("CreateVirtualNetwork", network);
            Assert.True((bool)created["result"], (string)created["lastError"]);
            // The description names no location; the result has eastus, which is the group's
            // location.
            Assert.Equal("eastus", (string)created["out"]["network"]["location"]);
            Assert.Equal(Id("Microsoft.Network/virtualNetworks/vnet-l17/subnets/back"), (string)created["out"]["network"]["subnets"][1]["id"]);
            var vnet = Arm("GET", "Microsoft.Network/virtualNetworks/vnet-l17");
            Assert.Equal(new[] { "10.17.1.0/24", "10.17.2.0/24" }, vnet["properties"]["addressSpace"]["addressPrefixes"].Select(p => (string)p));
            Assert.Equal(new[] { "front", "back" }, vnet["properties"]["subnets"].Select(s => (string)s["name"]));

            // Creating the same network again fails with a name clash instead of updating it.
            var again = standIn.Run("CreateVirtualNetwork", network);
            Assert.False((bool)again["result"]);
            Assert.Contains("same name [vnet-l17]", (string)again["lastError"]);

            Assert.True((bool)standIn.Run("DeleteVirtualNetwork", network)["result"]);
            Assert.Null(Arm("GET", "Microsoft.Network/virtualNetworks/vnet-l17"));
        }

        [Fact]
        public void MissingVMIsReportedByEachJob()
        {
            // A random GUID stands for a vmId that no VM has.
            string unknownId = Guid.NewGuid().ToString();
            var start = standIn.Run("StartVM", "", "", unknownId);
            Assert.Equal(new object[] { false, "VM was not found" }, new object[] { (bool)start["result"], (string)start["lastError"] });
            Assert.Equal("VM was not found", (string)standIn.Run("ShutdownVM", "vm-l17-none", unknownId, true)["lastError"]);
            // Looking up by group and name passes on ARM's ResourceNotFound in the message, while
            // looking up by id gives "VM was not found".
            Assert.Contains("ResourceNotFound", (string)standIn.Run("StartVM", Rg, "vm-l17-none", "")["lastError"]);
            // A VM that is not there counts as already deleted.
            Assert.True((bool)standIn.Run("DeleteVM", "vm-l17-none", "", Rg, true, true)["result"]);
            // The message names the VM, the empty vmId and the group.
            Assert.Equal("Could not find VM [vm-l17-none][] in resourceGroup [rg-l17]", (string)standIn.Run("RunScript", Rg, "vm-l17-none", "", "echo", "")["lastError"]);
            Assert.False((bool)standIn.Run("SetLastBackupTime", Rg, "vm-l17-none")["result"]);
            // The disk exists, so the failure comes from the missing VM.
            Assert.False((bool)standIn.Run("AttachDiskToVM", Rg, "vm-l17-none", "eastus", "Standard_D2s_v3", PutDisk("disk-l17-none"))["result"]);
        }

        [Fact]
        public void RunScriptRejectsOddParametersAndStoppedVM()
        {
            PutVM("vm-l17-runstop");
            // "-a 1 -b" leaves -b without a value, so the pairs don't match up.
            var odd = standIn.Run("RunScript", Rg, "vm-l17-runstop", "", "echo", "-a 1 -b");
            Assert.Equal(new object[] { false, "Failed to execute script in VM, some of the arguments passed are not in correct name and value pair." }, new object[] { (bool)odd["result"], (string)odd["lastError"] });

            // Once the VM is powered off, the script can't run and the job fails.
            Arm("POST", "Microsoft.Compute/virtualMachines/vm-l17-runstop/powerOff");
            var stopped = standIn.Run("RunScript", Rg, "vm-l17-runstop", "", "echo", "");
            Assert.Equal(new object[] { false, "Failed to run script on VM vm-l17-runstop using REST API" }, new object[] { (bool)stopped["result"], (string)stopped["lastError"] });
        }

        [Fact]
        public void AttachDiskNeedsASizeOfTheLocation()
        {
            PutVM("vm-l17-nosize");
            string disk = PutDisk("disk-l17-nosize");
            // An unknown size fails, and so does an empty location; neither attempt leaves a disk
            // on the VM.
            Assert.False((bool)standIn.Run("AttachDiskToVM", Rg, "vm-l17-nosize", "eastus", "Standard_Unknown", disk)["result"]);
            Assert.False((bool)standIn.Run("AttachDiskToVM", Rg, "vm-l17-nosize", "", "Standard_D2s_v3", disk)["result"]);
            Assert.Empty(DataDisks("vm-l17-nosize"));
        }

        [Fact]
        public void CancelledJobSignalsSoftStopThenHardCancel()
        {
            string vmId = PutVM("vm-l17-cancel");
            Arm("POST", "Microsoft.Compute/virtualMachines/vm-l17-cancel/powerOff");
            // Any value works, as long as SetVMInfoCallbackHandle and Cancel get the same one.
            const ulong handle = 0x17C0FFEE;
            // This test drives the wrapper directly instead of through the example host, so it can
            // check for cancellation between operations on one connection.
            using (var wrapper = new CAzureResourceWrapper())
            {
                standIn.BlobContainer("demostorage01", "vhds").GetPageBlobReference("l17-cancel.vhd").Create(512);
                string blob = standIn.BlobUrl.Replace(StandIn.ManagedBlobAccount, "demostorage01") + "/vhds/l17-cancel.vhd";
                byte[] buffer = new byte[0];
                // As the host does; the wrapper's own poll runs 10 s after the handle is set, so
                // the test calls the check itself.
                wrapper.Initialize("ExampleHost", "AzureSDKWrapperExample", 1);
                Assert.True(wrapper.SetVMInfoCallbackHandle(handle));
                Assert.True(wrapper.Connect(StandIn.Subscription + "\\" + StandIn.Tenant, StandIn.AppId, StandIn.Secret));
                // A first read succeeds before any cancel, so the later failed read comes from the
                // cancel.
                Assert.True(wrapper.DownloadBlobPageToBufferForURI(blob, 0, 512, ref buffer));
                // No cancel has been made yet, so the check returns false.
                Assert.False(wrapper.CheckAndSignalTimeToQuit());

                // Marks the handle as cancelled, which the next check picks up.
                CVVSWrapperLibManaged.CVVSVMInfoCallback.Cancel(handle);
                Assert.True(wrapper.CheckAndSignalTimeToQuit());   // soft stop sent, 240 s grace period starts
                Assert.False(wrapper.CheckAndSignalTimeToQuit());  // nothing more within the grace period
                // The soft stop lets operations run on.
                Assert.True(wrapper.StartVM(Rg, "vm-l17-cancel", ""));
                Assert.Equal("PowerState/running", Power("vm-l17-cancel"));

                // What the poll sends once the grace period has passed: operations are cancelled.
                wrapper.SignalTimeToQuit(true);
                // After the hard cancel the shutdown fails and the VM stays running.
                Assert.False(wrapper.ShutdownVM("vm-l17-cancel", vmId, false));
                Assert.Equal("PowerState/running", Power("vm-l17-cancel"));
                // A page read that fails once operations are cancelled gives up instead of retrying on.
                var read = System.Threading.Tasks.Task.Run(() => wrapper.DownloadBlobPageToBufferForURI(blob, 0, 512, ref buffer));
                Assert.True(read.Wait(TimeSpan.FromSeconds(60)) && !read.Result);
            }
        }
    }
}
