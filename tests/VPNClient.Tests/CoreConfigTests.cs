/*
 * Checks the sing-box JSON that SingBoxManager builds from a parsed vless URL by reading fields
 * out of the generated text with JObject. Most tests go through Generate, which parses the URL,
 * sets Game Mode and asks the manager for a proxy-mode or TUN-mode config. TUN output appears only
 * while ForceTunForTest is set, so tests that set it reset it in a finally block before any later
 * call. The assertions cover the inbounds, the proxy outbound's transport, TLS, REALITY and
 * multiplex settings, DNS, routing, and an ad-block rule set that depends on a file beside the
 * test binaries.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using VlessConfig = VPNClient.SingBoxManager.VlessConfig;

namespace VPNClient.Tests
{
    /// <summary>
    /// Runs in the machine collection, so these tests never run alongside others that start cores
    /// or change the system proxy or saved state.
    /// </summary>
    [Collection("machine")]
    public class CoreConfigTests
    {
        /// <summary>
        /// Built through Managers.New, which waits for the manager's startup cleanup so that
        /// cleanup cannot undo state partway through a test.
        /// </summary>
        private readonly SingBoxManager _manager = Managers.New();

        /// <summary>
        /// Game Mode is set on the parsed config before generation, and tun only asks for TUN; the
        /// last lines of the TUN test show that the request alone still gives proxy mode.
        /// </summary>
        private JObject Generate(string url, bool tun = false, bool game = false)
        {
            VlessConfig config = VlessConfig.FromVlessUrl(url);
            config.GameMode = game;
            return JObject.Parse(_manager.GenerateCoreConfigForTest(config, tun));
        }

        /// <summary>
        /// The proxy outbound is expected to come first in outbounds, ahead of direct and block, as
        /// the tag order in the first test asserts.
        /// </summary>
        private static JObject Outbound(JObject root) => (JObject)root["outbounds"][0];

        [Fact]
        public void ProxyModeHasLocalInboundsAndAPlainVlessOutbound()
        {
            JObject root = Generate("vless://id@127.0.0.1:9?flow=xtls-rprx-vision");

            // Proxy mode exposes a SOCKS inbound followed by an HTTP inbound, in that order, and
            // the SOCKS one has udp_fragment on.
            Assert.Equal(new[] { "socks", "http" }, root["inbounds"].Select(i => (string)i["type"]));
            Assert.True((bool)root["inbounds"][0]["udp_fragment"]);
            JObject vless = Outbound(root);
            Assert.Equal("vless", (string)vless["type"]);
            Assert.Equal(9, (int)vless["server_port"]);
            // A flow without TLS or REALITY is dropped; plain TCP has no transport, TLS or multiplex.
            Assert.Null(vless["flow"]);
            Assert.Null(vless["transport"]);
            Assert.Null(vless["tls"]);
            Assert.Null(vless["multiplex"]);
            Assert.Equal(new[] { "proxy", "direct", "block" }, root["outbounds"].Select(o => (string)o["tag"]));
            // Proxy mode has no DNS rules; the static-hosts rule appears only with TUN. Traffic
            // that matches no rule goes to proxy.
            Assert.Null(root["dns"]["rules"]);
            Assert.Equal("proxy", (string)root["route"]["final"]);
        }

        [Fact]
        public void TunModeAddsTheAdapterFakeIpAndMulticastRule()
        {
            // Forces the TUN branch whatever the machine offers; the finally block turns it off so
            // the proxy-mode check after the block sees it cleared.
            _manager.ForceTunForTest = true;
            try
            {
                JObject root = Generate("vless://id@127.0.0.1:9", tun: true);
                JObject tun = (JObject)root["inbounds"][0];
                Assert.Equal("tun", (string)tun["type"]);
                Assert.Equal(TunnelAdapter.Name, (string)tun["interface_name"]);
                // 1400 is the normal TUN MTU; Game Mode raises it to 1500 in the next test.
                Assert.Equal(1400, (int)tun["mtu"]);
                Assert.Equal("fakeip-pool", (string)root["dns"]["servers"][0]["tag"]);
                Assert.Equal("static-hosts", (string)root["dns"]["rules"][0]["server"]);
                Assert.Contains("224.0.0.0/4", root["route"]["rules"][2]["ip_cidr"].Select(v => (string)v));
            }
            finally
            {
                _manager.ForceTunForTest = false;
            }

            // Without Wintun, TUN is not forced and the config stays in proxy mode.
            Assert.Equal("socks", (string)Generate("vless://id@127.0.0.1:9", tun: true)["inbounds"][0]["type"]);
        }

        [Fact]
        public void GameModeTunesForLatency()
        {
            _manager.ForceTunForTest = true;
            try
            {
                // Uses a ws transport, which gets multiplex outside Game Mode (see EachTransport);
                // here multiplex must be gone and TCP keepalive set to 25s.
                JObject root = Generate("vless://id@h:443?type=ws", tun: true, game: true);
                Assert.Equal(1500, (int)root["inbounds"][0]["mtu"]);
                // With TUN first, inbounds[1] is the next local inbound, and Game Mode turns its
                // udp_fragment off.
                Assert.False((bool)root["inbounds"][1]["udp_fragment"]);
                Assert.Null(Outbound(root)["multiplex"]);
                Assert.Equal("25s", (string)Outbound(root)["tcp_keep_alive"]);
            }
            finally
            {
                _manager.ForceTunForTest = false;
            }
        }

        /// <summary>
        /// websocket is an alias for ws, xhttp and h2 both become the http transport, and raw and
        /// kcp get neither a transport nor multiplex.
        /// </summary>
        [Theory]
        [InlineData("ws", "ws", true)]
        [InlineData("websocket", "ws", true)]
        [InlineData("httpupgrade", "httpupgrade", true)]
        [InlineData("grpc", "grpc", true)]
        [InlineData("xhttp", "http", true)]
        [InlineData("h2", "http", true)]
        [InlineData("raw", null, false)]
        [InlineData("kcp", null, false)]
        public void EachTransport(string type, string transport, bool multiplex)
        {
            // The same URL serves every row: sni also becomes the ws Host header, and serviceName
            // becomes the gRPC service_name.
            JObject vless = Outbound(Generate($"vless://id@h:443?type={type}&sni=cdn.example&serviceName=s"));
            // The ?[ keeps rows without a transport comparing null with null instead of throwing.
            Assert.Equal(transport, (string)vless["transport"]?["type"]);
            Assert.Equal(multiplex, vless["multiplex"] != null);
            if (transport == "ws") Assert.Equal("cdn.example", (string)vless["transport"]["headers"]["Host"]);
            if (transport == "grpc") Assert.Equal("s", (string)vless["transport"]["service_name"]);
        }

        [Fact]
        public void RealityAndTlsSecurity()
        {
            // The sid is wrapped in encoded spaces and the flow is upper case: the expected
            // short_id is trimmed to 0a1B and the flow is lowercased.
            JObject reality = Outbound(Generate("vless://id@h:443?security=reality&pbk=KEY&sid=%200a1B%20&flow=XTLS-RPRX-VISION"));
            Assert.Equal("xtls-rprx-vision", (string)reality["flow"]);
            // With no sni, server_name falls back to the URL host, and the uTLS fingerprint
            // defaults to chrome. The next check has no security parameter, yet a pbk alone still
            // yields a reality block.
            Assert.Equal("h", (string)reality["tls"]["server_name"]);
            Assert.Equal("KEY", (string)reality["tls"]["reality"]["public_key"]);
            Assert.Equal("0a1B", (string)reality["tls"]["reality"]["short_id"]);
            Assert.Equal("chrome", (string)reality["tls"]["utls"]["fingerprint"]);

            // An odd-length or non-hex short id is dropped.
            Assert.Equal("", (string)Outbound(Generate("vless://id@h:443?pbk=K&sid=abc"))["tls"]["reality"]["short_id"]);

            // With TLS security, an unknown flow is dropped, alpn is split on commas with spaces
            // trimmed ("h2, http/1.1" gives two entries), and fp sets the fingerprint.
            JObject tls = Outbound(Generate("vless://id@h:443?security=tls&sni=s.example&alpn=h2,%20http/1.1&fp=safari&flow=other"));
            Assert.Null(tls["flow"]);
            Assert.Null(tls["tls"]["reality"]);
            Assert.Equal("s.example", (string)tls["tls"]["server_name"]);
            Assert.Equal(new[] { "h2", "http/1.1" }, tls["tls"]["alpn"].Select(v => (string)v));
            Assert.Equal("safari", (string)tls["tls"]["utls"]["fingerprint"]);
        }

        [Fact]
        public void WithoutFlowVariantKeepsReality()
        {
            VlessConfig config = VlessConfig.FromVlessUrl("vless://id@h:443?security=reality&pbk=K&flow=xtls-rprx-vision");
            // The without-flow variant removes the vision flow that REALITY would otherwise keep,
            // while reality stays enabled.
            JObject vless = (JObject)JObject.Parse(_manager.GenerateCoreConfigWithoutFlowForTest(config, false))["outbounds"][0];
            Assert.Null(vless["flow"]);
            Assert.True((bool)vless["tls"]["reality"]["enabled"]);
        }

        [Fact]
        public void AdBlockRuleSetOnlyWhenItsFileIsPresent()
        {
            // The rule set file is looked up in a singbox folder under the test binaries' base
            // directory.
            string coreDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "singbox");
            string ruleSet = Path.Combine(coreDir, "geosite-category-ads-all.srs");
            Assert.Null(Generate("vless://id@h:443")["route"]["rule_set"]);

            Directory.CreateDirectory(coreDir);
            // An empty file is enough, because only its presence is checked; the emitted path is
            // the full path of this file.
            File.WriteAllText(ruleSet, "");
            try
            {
                JObject root = Generate("vless://id@h:443");
                Assert.Equal(ruleSet, (string)root["route"]["rule_set"][0]["path"]);
                Assert.Contains(root["route"]["rules"], r => (string)r["rule_set"]?[0] == "geosite-category-ads-all" && (string)r["outbound"] == "block");
                // Game Mode and the safe config leave ad blocking out.
                Assert.Null(Generate("vless://id@h:443", game: true)["route"]["rule_set"]);
                VlessConfig config = VlessConfig.FromVlessUrl("vless://id@h:443");
                Assert.Null(JObject.Parse(_manager.GenerateCoreConfigSafe(config, false))["route"]["rule_set"]);
            }
            finally
            {
                // Deleting the file keeps the configs of later tests free of the ad-block rule.
                File.Delete(ruleSet);
            }
        }
    }
}
