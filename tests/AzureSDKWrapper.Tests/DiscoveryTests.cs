using Xunit;

namespace AzureSDKWrapper.Tests
{
    [Collection("StandIn")]
    public class DiscoveryTests
    {
        readonly StandIn standIn;
        public DiscoveryTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void SeededVMIsFoundByName()
        {
            var output = standIn.Run("GetVMInfoByName", "rg-demo", "vm-app01", 0xFFFF, 0);
            Assert.True((bool)output["connected"]);
            Assert.Equal("vm-app01", (string)output["result"]["strName"]);
            Assert.Equal(0, (int)output["out"]["outWrapperErrorCode"]);
        }
    }
}
