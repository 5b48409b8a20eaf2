/*
 * Checks database server listing, server and firewall rule creation, and the Resource Graph cache
 * switch. The tests create ARM resources through the fixture and delete them in finally blocks.
 * Several jobs run in order within one RunAll, and a list job returns what the preceding refresh
 * stored. The cache tests put availability sets into rg-demo around the jobs. They compare a
 * repeated listing while caching is on with one taken after caching is off.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>Database server listing and creation (J45, J46) and the Resource Graph cache switch (J47).</summary>
    [Collection("StandIn")]
    public class DatabaseTests
    {
        readonly StandIn standIn;
        public DatabaseTests(StandIn standIn) { this.standIn = standIn; }

        /// <summary>
        /// Appending a group name to this prefix gives that group's ARM path.
        /// </summary>
        const string Sub = "/subscriptions/" + StandIn.Subscription + "/resourceGroups/";
        const string AvSets = Sub + "rg-demo/providers/Microsoft.Compute/availabilitySets/";

        /// <summary>
        /// The filter decides the engines. Enabled false lists every engine, and so does Enabled
        /// true with None. A named engine keeps only its servers. AuroraMySQL finds nothing and
        /// yields 0.
        /// </summary>
        static object[] Refresh(bool enabled, SDBEngineLib engine) =>
            new object[] { "RefreshDBInstanceInfoList", 0, 0, "env", "demo", new SDBInstanceFilterLib { Enabled = enabled, DBEngineType = engine } };
        static readonly object[] GetList = { "GetDBInstanceInfoList", 0, 0 };

        /// <summary>Puts one server of each kind the listing covers into resource group rg-db45; the caller deletes the group.</summary>
        void PutServers()
        {
            string rg = Sub + "rg-db45";
            // These two property shapes are reused across engines, so the listing must read the
            // single-server form for MariaDB, MySQL and PostgreSQL and the flexible form for MySQL
            // and PostgreSQL.
            var single = new { administratorLogin = "admin1", version = "10.3", sslEnforcement = "Enabled", storageProfile = new { backupRetentionDays = 7, geoRedundantBackup = "Disabled", storageMB = 5120 } };
            var flexible = new { administratorLogin = "admin2", version = "13", storage = new { storageSizeGB = 32 }, backup = new { backupRetentionDays = 14, geoRedundantBackup = "Enabled", earliestRestoreDate = "2026-12-01T00:00:00Z" } };
            // The group is put first, because the servers are created under it.
            standIn.Arm("PUT", rg, new { location = "eastus" });
            standIn.Arm("PUT", rg + "/providers/Microsoft.DBforMariaDB/servers/maria45", new { location = "eastus", properties = single });
            standIn.Arm("PUT", rg + "/providers/Microsoft.DBforMySQL/servers/mysql45", new { location = "eastus", properties = single });
            standIn.Arm("PUT", rg + "/providers/Microsoft.DBforMySQL/flexibleServers/mysqlflex45", new { location = "eastus", properties = flexible });
            standIn.Arm("PUT", rg + "/providers/Microsoft.DBforPostgreSQL/servers/pg45", new { location = "eastus", properties = single });
            standIn.Arm("PUT", rg + "/providers/Microsoft.DBforPostgreSQL/flexibleServers/pgflex45", new { location = "eastus", properties = flexible });
        }

        /// <summary>
        /// The listing spans the whole subscription, so only servers in rg-db45 are kept. Sorting
        /// by name fixes their indices: maria45 is 0 and pgflex45 is 4.
        /// </summary>
        static JObject[] Ours(JObject output) =>
            output["result"].Where(s => ((string)s["id"]).Contains("/resourceGroups/rg-db45/")).Cast<JObject>().OrderBy(s => (string)s["name"]).ToArray();

        [Fact]
        public void RefreshListsServersOfEveryEngine()
        {
            PutServers();
            try
            {
                // Output 0 is the refresh and output 1 the list that reads its result.
                var outputs = standIn.RunAll(Refresh(false, SDBEngineLib.None), GetList);
                Assert.Equal(1, (int)outputs[0]["result"]);
                var servers = Ours(outputs[1]);
                Assert.Equal(new[] { "maria45", "mysql45", "mysqlflex45", "pg45", "pgflex45" }, servers.Select(s => (string)s["name"]));
                // single servers: storageProfile in MB; flexible servers: storage in GB and backup
                Assert.Equal(5120, (int)servers[0]["storageMB"]);
                // The host name is built from the server name and the engine's domain.
                Assert.Equal("maria45.mariadb.database.azure.com", (string)servers[0]["fullyQualifiedDomainName"]);
                // The flexible server's storageSizeGB of 32 becomes 32 * 1024 = 32768 MB.
                Assert.Equal(32 * 1024, (int)servers[4]["storageMB"]);
                Assert.Equal(14, (int)servers[4]["backupRetentionDays"]);
                Assert.Equal("2026-12-01T00:00:00Z", (string)servers[4]["earliestRestoreDate"]);
            }
            finally
            {
                // Deleting in finally removes the group even when an assertion fails.
                standIn.Arm("DELETE", Sub + "rg-db45");
            }
        }

        [Fact]
        public void EngineFilterPicksTheEngineAndAnUnknownEngineFindsNothing()
        {
            PutServers();
            try
            {
                // Six outputs alternate: the refreshes are at 0, 2 and 4, and the lists that
                // follow them are at 1, 3 and 5.
                var outputs = standIn.RunAll(Refresh(true, SDBEngineLib.PostgreSQL), GetList, Refresh(true, SDBEngineLib.None), GetList,
                    Refresh(true, SDBEngineLib.AuroraMySQL), GetList);
                Assert.Equal(new[] { "pg45", "pgflex45" }, Ours(outputs[1]).Select(s => (string)s["name"]));
                Assert.Equal(5, Ours(outputs[3]).Length); // enabled, but no engine named: every engine
                // The AuroraMySQL refresh returns 0 with this message instead of a list.
                Assert.Equal(0, (int)outputs[4]["result"]);
                Assert.Equal("Unknown engine type. No Azure database instances were found.", (string)outputs[4]["lastError"]);
                Assert.Empty(outputs[5]["result"]); // the refresh replaced the earlier list
            }
            finally
            {
                standIn.Arm("DELETE", Sub + "rg-db45");
            }
        }

        [Fact]
        public void CreatesServersAndFirewallRule()
        {
            standIn.Arm("PUT", Sub + "rg-db46", new { location = "eastus" });
            try
            {
                // The expected SKU GP_Gen5_2 combines the GeneralPurpose tier as GP, the compute
                // class Gen5 and the 2 vCores.
                var pg = new SCreateDBServerReqLib { serverType = EAzureDBServerTypeLib.Postgres, serverName = "pg46", region = "eastus", resourceGroup = "rg-db46", adminUser = "dbadmin", adminPassword = "Pa55-word", computeClass = "Gen5", vCores = 2, skuTier = "GeneralPurpose", storageSize = 5120, dbVersion = "11" };
                // An MSSql server needs only name, region, group and admin credentials, and its
                // host ends in database.windows.net.
                var sql = new SCreateDBServerReqLib { serverType = EAzureDBServerTypeLib.MSSql, serverName = "sql46", region = "eastus", resourceGroup = "rg-db46", adminUser = "dbadmin", adminPassword = "Pa55-word" };
                var rule = new SCreateDBServerFirewallRuleReqLib { serverType = EAzureDBServerTypeLib.Postgres, serverName = "pg46", resourceGroup = "rg-db46", firewallRuleName = "office", startIpAddress = "10.1.0.1", endIpAddress = "10.1.0.9" };
                var outputs = standIn.RunAll(new object[] { "CreateDBServer", pg }, new object[] { "CreateDBServer", sql }, new object[] { "CreateDBServerFirewallRule", rule });
                Assert.Equal("pg46.postgres.database.azure.com", (string)outputs[0]["out"]["dbServerHost"]);
                Assert.Equal("GP_Gen5_2", (string)standIn.ArmGet(Sub + "rg-db46/providers/Microsoft.DBforPostgreSQL/servers/pg46")["sku"]["name"]);
                Assert.Equal("sql46.database.windows.net", (string)outputs[1]["out"]["dbServerHost"]);
                Assert.True((bool)outputs[2]["result"]);
                // A GET through Arm returns the HTTP status, so OK shows the rule now exists.
                Assert.Equal(System.Net.HttpStatusCode.OK, standIn.Arm("GET", Sub + "rg-db46/providers/Microsoft.DBforPostgreSQL/servers/pg46/firewallRules/office"));
            }
            finally
            {
                standIn.Arm("DELETE", Sub + "rg-db46");
            }
        }

        [Fact]
        public void CreateFailsOnUnsupportedTypeMissingGroupOrMissingServer()
        {
            // serverType is left at its default, which the error names Unknown.
            var unknown = new SCreateDBServerReqLib { serverName = "x46" };
            // rg-missing46 is never created, so creation fails inside Azure, not at the type
            // check.
            var noGroup = new SCreateDBServerReqLib { serverType = EAzureDBServerTypeLib.MSSql, serverName = "sqlx46", region = "eastus", resourceGroup = "rg-missing46", adminUser = "dbadmin", adminPassword = "Pa55-word" };
            // No server named nosuch46 is put into rg-demo, so the rule has nothing to attach to.
            var noServer = new SCreateDBServerFirewallRuleReqLib { serverType = EAzureDBServerTypeLib.Mysql, serverName = "nosuch46", resourceGroup = "rg-demo", firewallRuleName = "office" };
            var outputs = standIn.RunAll(new object[] { "CreateDBServer", unknown }, new object[] { "CreateDBServer", noGroup }, new object[] { "CreateDBServerFirewallRule", noServer });
            Assert.False((bool)outputs[0]["result"]);
            Assert.Equal("DBType Unknown not supported", (string)outputs[0]["lastError"]);
            Assert.False((bool)outputs[1]["result"]);
            Assert.StartsWith("Failed to create server", (string)outputs[1]["lastError"]);
            Assert.False((bool)outputs[2]["result"]);
        }

        /// <summary>Lists availability sets in westus2 after the switch, adds one, lists again, then with caching off: outputs 1, 2 and 4.</summary>
        JObject[] ListAround(string added, bool enable)
        {
            object[] list = { "GetAvailabilitySetInfoList", "westus2" };
            // The action puts a set between two listings and yields no output. The three listings
            // therefore land at 1, 2 and 4, with the toggles at 0 and 3.
            return standIn.RunAll(new object[] { "ToggleResourceGraphCaching", enable }, list,
                (Action)(() => standIn.Arm("PUT", AvSets + added, new { location = "westus2" })), list,
                new object[] { "ToggleResourceGraphCaching", false }, list).ToArray();
        }

        [Fact]
        public void RepeatedQueryIsAnsweredFromCacheWhileCachingIsOn()
        {
            // avset-47a exists before caching is switched on, so the first cached answer holds it
            // alone.
            standIn.Arm("PUT", AvSets + "avset-47a", new { location = "westus2" });
            try
            {
                var outputs = ListAround("avset-47b", true);
                Assert.Equal(new[] { "avset-47a" }, outputs[1]["result"].Select(a => (string)a["Name"]));
                // avset-47b was added before this listing, but the cached answer still holds only
                // avset-47a.
                Assert.Equal(new[] { "avset-47a" }, outputs[2]["result"].Select(a => (string)a["Name"]));
                // With caching off, the listing shows both sets. The names are sorted because the
                // order is not fixed.
                Assert.Equal(new[] { "avset-47a", "avset-47b" }, outputs[4]["result"].Select(a => (string)a["Name"]).OrderBy(n => n));
            }
            finally
            {
                standIn.Arm("DELETE", AvSets + "avset-47a");
                standIn.Arm("DELETE", AvSets + "avset-47b");
            }
        }

        [Fact]
        public void RegistrySettingOverridesTheCacheSwitch()
        {
            standIn.Arm("PUT", AvSets + "avset-47c", new { location = "westus2" });
            // A setting of 0 keeps caching off even though ListAround switches it on, so output 2
            // already sees the added set.
            StandIn.SetSetting("bEnableAzureResourceGraphCaching", "0");
            try
            {
                var outputs = ListAround("avset-47d", true);
                Assert.Equal(new[] { "avset-47c", "avset-47d" }, outputs[2]["result"].Select(a => (string)a["Name"]).OrderBy(n => n));
            }
            finally
            {
                // Null clears the setting, so later tests follow the switch again.
                StandIn.SetSetting("bEnableAzureResourceGraphCaching", null);
                standIn.Arm("DELETE", AvSets + "avset-47c");
                standIn.Arm("DELETE", AvSets + "avset-47d");
            }
        }
    }
}
