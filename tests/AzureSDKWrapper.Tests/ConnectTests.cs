/*
 * Checks connection and token fetching through the jobs. With the fixture's secret, the storage
 * token job connects. With a wrong secret it reports the failure in its output. With no app id, a
 * managed identity supplies a KeyVault token. A service principal gets tokens for Management and
 * KeyVault, and a wrong secret yields false. Each test reads the JSON fields "connected",
 * "result", "out" and "lastError".
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one fixture instance and do not run in parallel
    /// with each other.
    /// </summary>
    [Collection("StandIn")]
    public class ConnectTests
    {
        readonly StandIn standIn;
        public ConnectTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void ConnectWithGoodSecretSucceedsAndWithWrongSecretFails()
        {
            var good = standIn.Run("GetStorageAccessToken");
            Assert.True((bool)good["connected"]);
            Assert.False(string.IsNullOrEmpty((string)good["out"]["strStorageAccessToken"]));

            // RunAs runs the same job with another secret; a bad secret shows up as connected
            // false and an error text, not as an exception.
            var bad = standIn.RunAs("wrong-secret", "GetStorageAccessToken");
            Assert.False((bool)bad["connected"]);
            Assert.Contains("Failed to get access token", (string)bad["lastError"]);
        }

        [Fact]
        public void WithoutAppIdTheManagedIdentityGivesTheTokens()
        {
            // Only the subscription and tenant are given, joined by a backslash, so no app id or
            // secret reaches the host.
            var options = new Dictionary<string, string> { { "subscription", StandIn.Subscription + "\\" + StandIn.Tenant } };
            // The arguments go to the host as strings: the tenant quoted, the app id and secret as
            // empty quoted strings, and the endpoint type as its integer value.
            var output = ExampleHost.Program.Run(options, "GetAccessTokenForResource", new[] { "\"" + StandIn.Tenant + "\"", "\"\"", "\"\"", ((int)EAzureEndpointType.KeyVault).ToString() });
            Assert.True((bool)output["connected"]);
            Assert.True((bool)output["result"]);
            Assert.False(string.IsNullOrEmpty((string)output["out"]["strAccessToken"]));
            // expiresOn is in Unix seconds, so a live token must expire after the current second.
            Assert.True((long)output["out"]["expiresOn"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        [Fact]
        public void TheServicePrincipalGivesTokensForManagementAndKeyVaultAndAWrongSecretGivesFalse()
        {
            // The wrong secret first: ADAL's shared cache would give it the token fetched with the right one.
            var outputs = standIn.RunAll(new object[] { "GetAccessTokenForResource", StandIn.Tenant, StandIn.AppId, "wrong-secret", (int)EAzureEndpointType.Management },
                new object[] { "GetAccessTokenForResource", StandIn.Tenant, StandIn.AppId, StandIn.Secret, (int)EAzureEndpointType.Management },
                new object[] { "GetAccessTokenForResource", StandIn.Tenant, StandIn.AppId, StandIn.Secret, (int)EAzureEndpointType.KeyVault });
            // Output 0 is the wrong-secret call: result false and no token.
            Assert.False((bool)outputs[0]["result"]);
            Assert.True(string.IsNullOrEmpty((string)outputs[0]["out"]["strAccessToken"]));
            // GetRange(1, 2) takes the Management and the KeyVault outputs.
            foreach (var good in outputs.GetRange(1, 2))
            {
                // lastError is passed as the assertion message, so a failure shows the job's own
                // reason.
                Assert.True((bool)good["result"], (string)good["lastError"]);
                Assert.False(string.IsNullOrEmpty((string)good["out"]["strAccessToken"]));
                Assert.True((long)good["out"]["expiresOn"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }
    }
}
