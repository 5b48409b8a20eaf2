using System;
using System.Collections.Generic;
using Xunit;

namespace AzureSDKWrapper.Tests
{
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

            var bad = standIn.RunAs("wrong-secret", "GetStorageAccessToken");
            Assert.False((bool)bad["connected"]);
            Assert.Contains("Failed to get access token", (string)bad["lastError"]);
        }

        [Fact]
        public void WithoutAppIdTheManagedIdentityGivesTheTokens()
        {
            var options = new Dictionary<string, string> { { "subscription", StandIn.Subscription + "\\" + StandIn.Tenant } };
            var output = ExampleHost.Program.Run(options, "GetAccessTokenForResource", new[] { "\"" + StandIn.Tenant + "\"", "\"\"", "\"\"", ((int)EAzureEndpointType.KeyVault).ToString() });
            Assert.True((bool)output["connected"]);
            Assert.True((bool)output["result"]);
            Assert.False(string.IsNullOrEmpty((string)output["out"]["strAccessToken"]));
            Assert.True((long)output["out"]["expiresOn"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }
}
