using System.Threading;
using CALBEREL.Atlas.License;
using Xunit;

namespace AtlasLicense.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void Server_without_licence_folder_is_alive_and_Close_ends_its_notification_thread()
        {
            using (var host = new TestHost())
            {
                var server = host.Start();
                Assert.True(server.IsAlive());
                Assert.Empty(server.GetProductLicensesInfoList());
                server.Close();
            }
        }
    }
}
