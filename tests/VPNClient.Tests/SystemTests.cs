/*
 * Tests WireGuard config text generation, the system proxy settings and TCP latency measurement.
 * WireGuardConfig.GenerateConf either rewrites raw config text or assembles it from fields.
 * ProxyManager changes the real system proxy, so those tests run in the machine collection, and
 * PhysicalLatency.MeasureTcp is checked against a loopback listener, a closed port and an
 * unresolvable host.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using WireGuardConfig = VPNClient.WireGuardManager.WireGuardConfig;

namespace VPNClient.Tests
{
    public class WireGuardConfigTests
    {
        [Fact]
        public void RawConfigIsKeptWithMtuAndKeepaliveForced()
        {
            // From raw text, CRLF becomes LF, MTU 1420 is overwritten with 1280, and
            // PersistentKeepalive = 25 is inserted as the first [Peer] line.
            string conf = new WireGuardConfig
            {
                RawConfig = "[Interface]\r\nPrivateKey = a\r\nMTU = 1420\r\n\r\n[Peer]\r\nPublicKey = b\r\nEndpoint = 127.0.0.1:51820"
            }.GenerateConf();
            Assert.Equal("[Interface]\nPrivateKey = a\nMTU = 1280\n\n[Peer]\nPersistentKeepalive = 25\nPublicKey = b\nEndpoint = 127.0.0.1:51820", conf);

            // A missing MTU is added right after [Interface], and an existing keepalive of 10 is
            // replaced by 25.
            string added = new WireGuardConfig { RawConfig = "[Interface]\nPrivateKey = a\n[Peer]\nPersistentKeepalive = 10" }.GenerateConf();
            Assert.Equal("[Interface]\nMTU = 1280\nPrivateKey = a\n[Peer]\nPersistentKeepalive = 25", added);
        }

        [Fact]
        public void BuildsAConfigFromFields()
        {
            string conf = new WireGuardConfig
            {
                PrivateKey = "priv", Address = "10.8.0.2/32", DNS = "1.1.1.1", PublicKey = "pub",
                Endpoint = "127.0.0.1:51820", PresharedKey = "psk"
            }.GenerateConf();
            // When built from fields, AllowedIPs routes all IPv4 and IPv6 traffic, PresharedKey
            // comes last, and the text ends with a newline, unlike the raw form.
            Assert.Equal("[Interface]\nPrivateKey = priv\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\nMTU = 1280\n\n[Peer]\nPublicKey = pub\n"
                + "Endpoint = 127.0.0.1:51820\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\nPresharedKey = psk\n", conf);
        }
    }

    [Collection("machine")]
    public class SystemStateTests
    {
        [Fact]
        public void SystemProxyIsSetAndCleared()
        {
            Assert.True(ProxyManager.EnableProxy("127.0.0.1:10809"));
            ProxyStatus status = ProxyManager.GetProxyStatus();
            Assert.True(status.IsEnabled);
            Assert.Equal("127.0.0.1:10809", ProxyManager.GetCurrentProxyServer());
            // The <local> entry in the bypass list keeps local addresses off the proxy.
            Assert.Contains("<local>", status.ProxyOverride);

            Assert.True(ProxyManager.DisableProxy());
            Assert.False(ProxyManager.IsProxyEnabled());
            // DisableProxy only switches the proxy off and leaves the server address set;
            // ForceClearProxy also removes the address.
            Assert.Equal("127.0.0.1:10809", ProxyManager.GetCurrentProxyServer());

            Assert.True(ProxyManager.EnableProxy("127.0.0.1:1"));
            Assert.True(ProxyManager.ForceClearProxy());
            Assert.False(ProxyManager.IsProxyEnabled());
            Assert.Null(ProxyManager.GetCurrentProxyServer());
        }
    }

    public class LatencyTests
    {
        [Fact]
        public void MeasuresAnOpenPortAndFailsAClosedOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.InRange(PhysicalLatency.MeasureTcp("127.0.0.1", open, 3000), 0, 3000);
                // A host name such as localhost is resolved before measuring.
                Assert.InRange(PhysicalLatency.MeasureTcp("localhost", open, 3000), 0, 3000);
            }
            finally
            {
                listener.Stop();
            }
            // FreePort stops its probe listener, so nothing listens on that port and the result is
            // -1, the same as for an unresolvable .invalid host.
            Assert.Equal(-1, PhysicalLatency.MeasureTcp("127.0.0.1", LocalHttpServer.FreePort(), 3000));
            Assert.Equal(-1, PhysicalLatency.MeasureTcp("no-such-host.invalid", 443, 3000));
        }
    }
}
