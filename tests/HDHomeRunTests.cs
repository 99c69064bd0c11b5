using System;
using NorveRix;
using TalneNia.Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HDHomeRun discovery (through Debian's hdhomerun_config) against stubs/HDHomeRunDevice, with
    /// /Settings/HDHomeRun/DiscoverAddress pointed at it; TunerRecorderTests records from it.
    /// </summary>
    public class HDHomeRunTests : IDisposable
    {
        private readonly StandIn device = new StandIn("HDHomeRunDevice", "1234ABC2", "5.1:Test One", "7:Test Two");

        public HDHomeRunTests()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "127.0.0.1:" + device.Port);
        }

        public void Dispose()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "");
            device.Dispose();
        }

        [Fact]
        public void DiscoveryByIdFindsThatDeviceOnly()
        {
            Assert.Equal("1234ABC2", Assert.Single(HDHomeRun.Discover("1234ABC2")).deviceID);
            Assert.Empty(HDHomeRun.Discover("10A0B0C0"));
        }
    }
}
