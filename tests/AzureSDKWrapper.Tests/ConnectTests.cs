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
    }
}
