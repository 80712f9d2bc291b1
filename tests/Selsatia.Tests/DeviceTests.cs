using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LanGateway;
using Selsatia.LanGateway;
using Xunit;

namespace Selsatia.Tests
{
    /// <summary>
    /// One device stand-in on 127.0.0.1 for all tests that talk to it, so port 5194 is bound once.
    /// </summary>
    public class DeviceFixture
    {
        public DeviceFixture()
        {
            // Port 0 lets the OS pick a free TCP port. The device's discovery reply carries the
            // port actually bound, so clients learn it through the search.
            new Device(IPAddress.Loopback, 0).Start();
            // Points discovery at loopback, the address the device is bound to.
            GatewayManager.SearchAddress = IPAddress.Loopback;
            GatewayManager.Start();
        }
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }

    [Collection("Device")]
    public class DeviceTests
    {
        /// <summary>
        /// Searches anew until the device answers in the given mode.
        /// </summary>
        static GatewayInfo Find(string mode)
        {
            GatewayManager.Clear();
            GatewayManager.BeginSearch();
            GatewayInfo info = GatewayManager.Get(Device.SerialNumber);
            // Gives up after 100 tries, about 5 seconds. It then returns the last info, which may
            // be invalid or in another mode, and the caller's assertions fail.
            for (int i = 0; i < 100 && !(info.IsValid && info.Mode == mode); i++)
            {
                Thread.Sleep(50);
                info = GatewayManager.Get(Device.SerialNumber);
            }
            return info;
        }

        static GatewayProxy Connect()
        {
            GatewayProxy proxy = new GatewayProxy();
            // The assertion stops the test at a failed connection instead of letting later calls
            // run on an unconnected proxy.
            Assert.True(proxy.ConnectTo(Find("Application")));
            return proxy;
        }

        [Fact]
        public void DiscoveryFindsTheDevice()
        {
            bool seen = false;
            // seen only ever goes from false to true, so one event that shows the device among
            // Gateways is enough, whatever later events see.
            EventHandler handler = delegate { seen = seen || Array.Exists(GatewayManager.Gateways, g => g.SerialNumber == Device.SerialNumber); };
            GatewayManager.NewGatewayEvent += handler;
            GatewayInfo info;
            try
            {
                info = Find("Application");
            }
            finally
            {
                // Removed in finally so the handler never runs during later tests in the
                // collection.
                GatewayManager.NewGatewayEvent -= handler;
            }

            Assert.True(seen);
            // Find cleared the list first, and only the one device answers on loopback, so exactly
            // one gateway is known.
            Assert.Equal(1, GatewayManager.Count);
            Assert.Same(info, GatewayManager.Gateways[0]);
            Assert.Same(info, GatewayManager.Get(IPAddress.Loopback));
            // An unknown serial gives the shared GatewayInfo.Invalid instance, not null.
            Assert.Same(GatewayInfo.Invalid, GatewayManager.Get("unknown"));
            GatewayManager.Clear();
            Assert.Equal(0, GatewayManager.Count);
        }

        [Fact]
        public void StopReturnsWhileAHandlerReadsTheGateways()
        {
            ManualResetEvent entered = new ManualResetEvent(false);
            // The handler signals entry, then stays busy for 200 ms and reads Count, so Stop below
            // is called while the handler is still running.
            EventHandler handler = delegate { entered.Set(); Thread.Sleep(200); Assert.True(GatewayManager.Count >= 0); };
            GatewayManager.Clear();
            GatewayManager.NewGatewayEvent += handler;
            try
            {
                GatewayManager.BeginSearch();
                Assert.True(entered.WaitOne(5000));
                // Stop runs on a separate task with a 5-second limit, so a Stop that blocks on the
                // busy handler fails the test instead of hanging it.
                Assert.True(Task.Run(() => GatewayManager.Stop()).Wait(5000));
            }
            finally
            {
                GatewayManager.NewGatewayEvent -= handler;
                // Restarts the search so the fixture's running state is restored for the tests
                // that follow.
                GatewayManager.Start();
            }
        }

        [Fact]
        public void NetworkSettingsAreReadBack()
        {
            GatewayProxy proxy = Connect();
            IPAddress[] values = { IPAddress.Parse("192.0.2.10"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("192.0.2.1"),
                IPAddress.Parse("192.0.2.2"), IPAddress.Parse("192.0.2.3") };

            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetUseDHCP(false));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetIPAddress(values[0]));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetSubnetMask(values[1]));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetDefaultGateway(values[2]));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetDNSServer(values[3]));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetAltDNSServer(values[4]));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetHostname("gw-test"));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetNTPServer("ntp.test"));

            Assert.False(proxy.GetUseDHCP());
            // The five addresses are compared as one array, in the order they were set.
            Assert.Equal(values, new IPAddress[] { proxy.GetIPAddress(), proxy.GetSubnetMask(), proxy.GetDefaultGateway(),
                proxy.GetDNSServer(), proxy.GetAltDNSServer() });
            Assert.Equal("gw-test", proxy.GetHostname());
            Assert.Equal("ntp.test", proxy.GetNTPServer());
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.CloseConnection());
        }

        [Fact]
        public void DisplaySettingsAreReadBack()
        {
            GatewayProxy proxy = Connect();

            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetId(0, "GEE2900001"));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetTimezone(1, "1234abcd"));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.SetUTCOffset(1, -210));
            Assert.Equal(GatewayStatus.ERROR_INV_DISPLAY, proxy.SetId(2, "GEE2900001"));

            Assert.Equal("GEE2900001", proxy.GetId(0));
            Assert.Equal("1234abcd", proxy.GetTimezone(1));
            Assert.Equal(-210, proxy.GetUTCOffset(1));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.WeatherDataState());
            // Reading id 0 again after WeatherDataState checks that the other command left the
            // stored id and the connection intact.
            Assert.Equal("GEE2900001", proxy.GetId(0));
        }

        [Fact]
        public void RebootChangesTheModeFoundAgain()
        {
            GatewayProxy proxy = Connect();
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.RebootInUpdateMode());
            GatewayInfo info = Find("Update");
            Assert.Equal("Update", info.Mode);

            // The same proxy reconnects to the gateway found in Update mode. Reboot then returns
            // the device to Application, the mode the other tests expect.
            Assert.True(proxy.ConnectTo(info));
            Assert.Equal(GatewayStatus.STATUS_OK, proxy.Reboot());
            Assert.Equal("Application", Find("Application").Mode);
        }

        [Fact]
        public void ConnectToInvalidFailsAndASecondConnectSucceeds()
        {
            GatewayProxy proxy = Connect();

            // Connecting to GatewayInfo.Invalid returns false rather than throwing.
            Assert.False(new GatewayProxy().ConnectTo(GatewayInfo.Invalid));
            // A second ConnectTo on an already connected proxy succeeds; the GetId call below
            // checks that the new connection answers.
            Assert.True(proxy.ConnectTo(Find("Application")));
            Assert.True(proxy.IsConnected);
            Assert.Equal(GatewayDefaults.LocationId.Length, proxy.GetId(1).Length);
        }
    }
}
