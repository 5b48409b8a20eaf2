/*
 * Restore and disk creation (J29-J31, J34-J36): a VM of its own group (rg-rst16) with a managed OS
 * and data disk, a NIC with a public IP, an availability set and tags; its configuration JSON from
 * GetVMConfigurationForVM, its disks' snapshots from CreateVMSnapshot, staging blobs in
 * demostorage01/vhds, and VMs, disks and blobs rebuilt from them.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    [Collection("StandIn")]
    public class RestoreTests : IDisposable
    {
        const string Rg = "rg-rst16";
        readonly StandIn standIn;
        readonly string group = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/" + Rg;

        public RestoreTests(StandIn standIn)
        {
            this.standIn = standIn;
            standIn.Arm("PUT", group, new { location = "eastus" });
            Put("Microsoft.Network/publicIPAddresses/pip-rst", "{'properties':{'publicIPAllocationMethod':'Static','ipAddress':'20.30.40.16'}}");
            Put("Microsoft.Compute/availabilitySets/avset-rst", "{'sku':{'name':'Aligned'},'properties':{'platformFaultDomainCount':2,'platformUpdateDomainCount':5}}");
            Put("Microsoft.Network/networkInterfaces/nic-rst", "{'properties':{'ipConfigurations':[{'name':'ipconfig1','properties':{'privateIPAllocationMethod':'Dynamic','primary':true,'subnet':{'id':'/subscriptions/" + StandIn.Subscription +
                "/resourceGroups/rg-demo/providers/Microsoft.Network/virtualNetworks/vnet-demo/subnets/default'},'publicIPAddress':{'id':'" + Id("Microsoft.Network/publicIPAddresses/pip-rst") + "'}}}]}}");
            foreach (string disk in new[] { "vm-rst_OsDisk", "vm-rst_data0" })
                Put("Microsoft.Compute/disks/" + disk, "{'sku':{'name':'Standard_LRS'},'properties':{'diskSizeGB':1,'creationData':{'createOption':'Empty'}" + (disk.EndsWith("OsDisk") ? ",'osType':'Linux'" : "") + "}}");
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
            JObject o = JObject.Parse(json);
            o["location"] = "eastus";
            standIn.Arm("PUT", Id(resource), o);
        }

        JObject Ok(string job, params object[] args)
        {
            var o = standIn.Run(job, args);
            Assert.True((bool)o["result"], o.ToString());
            return o;
        }

        /// <summary>The VM's configuration, and a staging page blob vhds/{disk}.vhd in demostorage01 for each of its disks, as a backup leaves them.</summary>
        string Backup()
        {
            Ok("CreateStorageContainer", "rg-demo", "demostorage01", "vhds");
            foreach (string disk in new[] { "vm-rst_OsDisk", "vm-rst_data0" })
                Ok("CreatePageBlob", "rg-demo", "demostorage01", "vhds", disk + ".vhd", 1L << 20);
            return (string)Ok("GetVMConfigurationForVM", Rg, "vm-rst")["out"]["vmConfigurationJson"];
        }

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
            var vm = (JObject)Ok("RestoreVM", StagedVM("vm-rst-new"), "vm-rst_OsDisk.vhd", config, true, false, true, true, "", "", false, false, true)["out"]["vm"];
            System.IO.File.WriteAllText("/tmp/rst-A.json", vm.ToString());
            Assert.Equal(Id("Microsoft.Compute/virtualMachines/vm-rst-new"), (string)vm["resourceId"]);
            Assert.Equal(Id("Microsoft.Compute/availabilitySets/avset-rst"), (string)vm["strAvailabilitySetId"]);
            Assert.Equal("Standard_D2s_v3", (string)vm["strSize"]);
            var disks = vm["diskList"].Select(d => (string)d["strManagedDiskID"]).ToList();
            Assert.Equal(2, disks.Count);
            Assert.All(disks, d => Assert.Equal(HttpStatusCode.OK, standIn.Arm("GET", d)));
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Network/networkInterfaces/vm-rst-new"));

            Ok("CleanupRestoreVM", vm, vm["diskList"], true, false);
            Assert.All(disks, d => Assert.Equal(HttpStatusCode.NotFound, standIn.Arm("GET", d)));
        }

        [Fact]
        public void RestoreInPlaceKeepsTheNamesAndAMissingDiskFailsIt()
        {
            string config = Backup();
            standIn.Arm("DELETE", Id("Microsoft.Compute/virtualMachines/vm-rst"));
            var vm = (JObject)Ok("RestoreVM", StagedVM("vm-rst"), "vm-rst_OsDisk.vhd", config, false, true, true, true, "", "", false, false, true)["out"]["vm"];
            System.IO.File.WriteAllText("/tmp/rst-B.json", vm.ToString());
            Assert.Equal(new[] { Id("Microsoft.Compute/disks/vm-rst_OsDisk"), Id("Microsoft.Compute/disks/vm-rst_data0") }, vm["diskList"].Select(d => (string)d["strManagedDiskID"]));
            Assert.Equal(Id("Microsoft.Network/networkInterfaces/nic-rst"), (string)vm["networkCards"][0]["id"]);

            var staged = StagedVM("vm-rst-bad");
            staged["diskList"][1]["strSourceDiskName"] = "vm-rst_other";
            var o = standIn.Run("RestoreVM", staged, "vm-rst_OsDisk.vhd", config, false, false, true, true, "", "", false, false, true);
            System.IO.File.WriteAllText("/tmp/rst-B2.json", o.ToString());
            Assert.False((bool)o["result"]);
            Assert.Equal(HttpStatusCode.NotFound, Get("Microsoft.Compute/virtualMachines/vm-rst-bad"));
        }

        [Fact]
        public void ManagedDiskFromSnapshotAndFromRestorePoint()
        {
            string config = Backup();
            string os = Id("Microsoft.Compute/disks/vm-rst_OsDisk");
            var snap = Ok("CreateVMSnapshot", "vm-rst", "", Rg, false, Rg, "", 16, null);
            var o = Ok("CreateManagedDiskFromSnapshot", os, "eastus", (string)snap["out"]["snapshotSetId"], "vm-rst-fromsnap", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            System.IO.File.WriteAllText("/tmp/rst-C.json", o.ToString());
            Assert.Equal(Id("Microsoft.Compute/disks/vm-rst-fromsnap"), (string)o["out"]["strManagedDiskID"]);

            var rp = Ok("CreateVMRestorePoint", new string[0], "eastus", Rg, Rg, "vm-rst", 16, 17, false, false, null);
            o = Ok("CreateManagedDiskFromSnapshot", os, "eastus", (string)rp["out"]["restorePointId"], "vm-rst-fromrp", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            System.IO.File.WriteAllText("/tmp/rst-C2.json", o.ToString());
            Assert.Equal(Id("Microsoft.Compute/disks/vm-rst-fromrp"), (string)o["out"]["strManagedDiskID"]);

            o = standIn.Run("CreateManagedDiskFromSnapshot", os, "eastus", "no-such-set", "vm-rst-none", Rg, "eastus", "Standard_D2s_v3", "", config, false, true, true, false, "", "", "");
            Assert.False((bool)o["result"]);
            System.IO.File.WriteAllText("/tmp/rst-C3.json", o.ToString());
        }

        [Fact]
        public void DeferredDeploymentStoresTheRequestAndDeploysItLater()
        {
            string config = Backup();
            var staged = StagedVM("vm-rst-later");
            staged["strStorageAccount"] = "demostorage01";
            Ok("DelayVMDeployment", staged, "vm-rst_OsDisk.vhd", config, false, false, true, "", "", "Rst16-Later.json");
            var o = Ok("BuildVMInfoFromConfig", "demostorage01", "vhds", "rst16-later.json", new JObject());
            System.IO.File.WriteAllText("/tmp/rst-D.json", o.ToString());
            o = Ok("BuildRestoreParamsFromConfig", "demostorage01", "vhds", "rst16-later.json", new JObject());
            System.IO.File.WriteAllText("/tmp/rst-D2.json", o.ToString());
            var request = o["out"]["vmConfig"];
            o = Ok("DeployVMFromConfig", request.ToString(Newtonsoft.Json.Formatting.None), new JObject(), false);
            System.IO.File.WriteAllText("/tmp/rst-D3.json", o.ToString());
            Assert.Equal(HttpStatusCode.OK, Get("Microsoft.Compute/virtualMachines/vm-rst-later"));
            Assert.False((bool)standIn.Run("IsCrossSubscriptionRestore", config)["result"]);
        }
    }
}
