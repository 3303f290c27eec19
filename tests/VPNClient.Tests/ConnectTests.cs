/*
 * Runs end-to-end connect tests against a real v2ray VLESS server listening on loopback. The
 * fixture writes a v2ray config to a temp file, starts v2ray, polls until its port accepts TCP,
 * and points the ConnectivityCheckUrl setting at a local echo server. Each manager test builds a
 * fresh manager through Managers.New, connects, checks mode, proxy, saved state or error text, and
 * must finish disconnected. The last two tests start the program itself under mono, after
 * temporarily rewriting its config file so it uses the same server and check URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using VPNClient.Properties;
using VlessConfig = VPNClient.SingBoxManager.VlessConfig;

namespace VPNClient.Tests
{
    /// <summary>
    /// Debian's v2ray as the VLESS server on loopback, and an IP echo that the connectivity check
    /// reaches by a name that only v2ray resolves.
    /// </summary>
    public sealed class VlessServerFixture : IDisposable
    {
        /// <summary>
        /// The only client id in the v2ray inbound; Link puts it in every generated link, so every
        /// profile authenticates and only the port decides success.
        /// </summary>
        public const string Uuid = "5f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0";
        private readonly Process _v2ray;
        /// <summary>
        /// GetTempFileName creates an empty file; the constructor fills it with the JSON config and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _configFile = Path.GetTempFileName();
        public readonly LocalHttpServer Echo;
        /// <summary>
        /// A public field so that Interlocked.Increment can take it by ref from the listener
        /// thread; tests compare it before and after a connect.
        /// </summary>
        public int EchoHits;

        public VlessServerFixture()
        {
            Echo = new LocalHttpServer(c =>
            {
                if (c.Request.Url.Host == "ipcheck.vpn.test") Interlocked.Increment(ref EchoHits);
                return Encoding.ASCII.GetBytes(c.Request.RemoteEndPoint.Address.ToString());
            });
            Port = LocalHttpServer.FreePort();
            File.WriteAllText(_configFile, new JObject
            {
                ["dns"] = new JObject { ["hosts"] = new JObject { ["ipcheck.vpn.test"] = "127.0.0.1" } },
                ["inbounds"] = new JArray(new JObject
                {
                    ["listen"] = "127.0.0.1", ["port"] = Port, ["protocol"] = "vless",
                    ["settings"] = new JObject { ["clients"] = new JArray(new JObject { ["id"] = Uuid }), ["decryption"] = "none" }
                }),
                ["outbounds"] = new JArray(new JObject { ["protocol"] = "freedom", ["settings"] = new JObject { ["domainStrategy"] = "UseIP" } })
            }.ToString());
            // Standard output is redirected and drained by the empty handler, which keeps the
            // child from blocking on a full pipe.
            _v2ray = Process.Start(new ProcessStartInfo("v2ray", $"-config {_configFile}") { UseShellExecute = false, RedirectStandardOutput = true });
            _v2ray.OutputDataReceived += (s, e) => { };
            _v2ray.BeginOutputReadLine();
            // Up to 50 rounds of a 200 ms probe plus a 100 ms sleep, about 15 s at most; a
            // negative result counts as not yet listening, and the loop ends quietly if the port
            // never opens.
            for (int i = 0; i < 50 && PhysicalLatency.MeasureTcp("127.0.0.1", Port, 200) < 0; i++) Thread.Sleep(100);
            // Changes the setting only in this test process; RunStart rewrites the child program's
            // config file separately.
            Settings.Default["ConnectivityCheckUrl"] = CheckUrl;
        }

        public int Port { get; }

        public string CheckUrl => $"http://ipcheck.vpn.test:{Echo.Port}/";

        /// <summary>
        /// A port from FreePort gives a link to a closed port; the name becomes the fragment, which
        /// the tests later read as the config name.
        /// </summary>
        public string Link(string name, int? port = null) => $"vless://{Uuid}@127.0.0.1:{port ?? Port}?type=tcp#{name}";

        public void Dispose()
        {
            // Kill or WaitForExit can throw when v2ray has already exited; the catch lets Echo and
            // the temp file still be cleaned up.
            try { _v2ray.Kill(); _v2ray.WaitForExit(3000); } catch { }
            Echo.Dispose();
            File.Delete(_configFile);
        }
    }

    [Collection("machine")]
    public class ConnectTests : IClassFixture<VlessServerFixture>
    {
        private readonly VlessServerFixture _server;

        public ConnectTests(VlessServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Holds the wintun.dll that one test replaces and the config.json the running core was
        /// started with.
        /// </summary>
        private static string CoreDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "singbox");

        /// <summary>
        /// Three separate leftovers: the system proxy flag, the saved state file and any running
        /// core process.
        /// </summary>
        private static void AssertDisconnected()
        {
            Assert.False(ProxyManager.IsProxyEnabled());
            Assert.Null(StateManager.LoadState());
            Assert.False(CoreProcessCleaner.IsAnyRunning());
        }

        [Fact]
        public void ConnectsInProxyModeThroughTheServerThenDisconnects()
        {
            var manager = Managers.New();
            // Snapshot taken before connecting; a larger count afterwards shows that the connect's
            // check went through v2ray.
            int hits = _server.EchoHits;
            // The last argument is true only in the TUN test; LastCoreError is the failure
            // message.
            Assert.True(manager.Connect(VlessConfig.FromVlessUrl(_server.Link("Local")), true, false), manager.LastCoreError);

            Assert.Equal(ConnectionMode.SystemProxy, manager.ActiveMode);
            Assert.False(manager.UsedTunFallback);
            Assert.Equal(SingBoxManager.HttpProxyAddress, ProxyManager.GetProxyStatus().ProxyServer);
            Assert.True(ProxyManager.IsProxyEnabled());
            Assert.Equal("Local", StateManager.LoadState().ConfigName);
            Assert.True(_server.EchoHits > hits);

            manager.Disconnect();
            Assert.False(manager.IsConnected());
            AssertDisconnected();
        }

        [Fact]
        public void TunWithABlankWintunFallsBackToProxyMode()
        {
            string wintun = Path.Combine(CoreDirectory, "wintun.dll");
            // A zero-byte driver file makes the adapter fail to come up, so the manager must fall
            // back to proxy mode; the finally block deletes it.
            File.WriteAllBytes(wintun, new byte[0]);
            var manager = Managers.New();
            int drops = 0;
            // Counts tunnel drop events, which must stay at zero.
            manager.OnTunnelDropped += (s, e) => drops++;
            try
            {
                Assert.True(manager.Connect(VlessConfig.FromVlessUrl(_server.Link("Local")), true, true), manager.LastCoreError);
                // The TUN cores that exit during the startup check are no drop of the connection.
                Assert.Equal(0, drops);
                Assert.True(manager.UsedTunFallback);
                Assert.Equal(ConnectionMode.SystemProxy, manager.ActiveMode);
                Assert.False(manager.IsTunModeActive());
                Assert.Contains(manager.LastTunDiagnostics, d => !d.Passed && d.Name == "the VPN adapter");
                Assert.Contains(manager.LastTunDiagnostics, d => d.Passed && d.Name == "the Wintun driver");
                Assert.Contains("was not created", manager.LastTunFailureReason);
            }
            finally
            {
                File.Delete(wintun);
                manager.Disconnect();
            }
            AssertDisconnected();
        }

        [Fact]
        public void AConnectOverARunningSessionGivesTheCoreTheServersAddress()
        {
            var manager = Managers.New();
            VlessConfig config = VlessConfig.FromVlessUrl(_server.Link("Local").Replace("@127.0.0.1:", "@localhost:"));
            Assert.True(manager.Connect(config, true, false), manager.LastCoreError);
            Assert.True(manager.Connect(config, true, false), manager.LastCoreError);
            JObject running = JObject.Parse(File.ReadAllText(Path.Combine(CoreDirectory, "config.json")));
            Assert.Equal("127.0.0.1", (string)running["outbounds"][0]["server"]);
            manager.Disconnect();
            AssertDisconnected();
        }

        [Fact]
        public void ARefusingServerFailsWithTheUnreachableHint()
        {
            var manager = Managers.New();
            // FreePort returns a port it has just released, so nothing listens there and the
            // connect is refused.
            Assert.False(manager.Connect(VlessConfig.FromVlessUrl(_server.Link("Dead", LocalHttpServer.FreePort())), true, false));

            Assert.Contains("connection refused", manager.LastServerError);
            Assert.Equal(Resources.ResourceManager.GetString("errorUnreachable"),
                ConnectionFailureHints.Build(manager.LastServerError ?? manager.LastCoreError, Resources.ResourceManager.GetString));
            // A refusal must be classified as a failure that later starts skip.
            Assert.True(ServerHealthTracker.ShouldSkip(ServerHealthTracker.Classify(manager.LastServerError)));
            AssertDisconnected();
        }

        [Fact]
        public void AnotherExitIpFails()
        {
            var manager = Managers.New();
            VlessConfig config = VlessConfig.FromVlessUrl(_server.Link("Local"));
            // The echo answers with a loopback address, so this expected exit IP can never match.
            config.ExpectedExitIp = "203.0.113.7";
            Assert.False(manager.Connect(config, true, false));
            Assert.Contains("expected 203.0.113.7", manager.LastCoreError);
            AssertDisconnected();
        }

        [Fact]
        public void ASecondManagerReattachesToAPreservedCoreAndResetsIt()
        {
            var first = Managers.New();
            // Keeps the core running past this manager so the second one has something to attach
            // to.
            first.PreserveConnectionOnExit = true;
            Assert.True(first.Connect(VlessConfig.FromVlessUrl(_server.Link("Kept")), true, false), first.LastCoreError);

            var second = Managers.New();
            Assert.True(second.TryAttachExistingCore());
            Assert.True(second.IsConnected());
            JObject running = JObject.Parse(File.ReadAllText(Path.Combine(CoreDirectory, "config.json")));
            // inbounds[1] is the HTTP inbound; the attached manager must report the port the
            // running core uses.
            Assert.Equal($"127.0.0.1:{running["inbounds"][1]["listen_port"]}", SingBoxManager.HttpProxyAddress);
            Assert.Equal("Kept", StateManager.LoadState().ConfigName);

            // Resetting must stop the preserved core, clear the proxy and state and turn
            // preservation off.
            second.ResetBackgroundServices();
            Assert.False(second.PreserveConnectionOnExit);
            AssertDisconnected();
        }

        /// <summary>The program's config file with one setting's value replaced.</summary>
        internal static string WithSetting(string config, string name, string value) =>
            Regex.Replace(config, "(\"" + name + "\"[^>]*>\\s*)<value\\s*/>|(\"" + name + "\"[^>]*>\\s*)<value>[^<]*</value>", m => m.Groups[1].Value + m.Groups[2].Value + "<value>" + value + "</value>");

        /// <summary>
        /// Runs the start as the program's own process against this server, presses Enter once it
        /// is connected, and gives the exit code and what it printed.
        /// </summary>
        private int RunStart(string arguments, out string text)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string configFile = Path.Combine(dir, "VPNClient.exe.config");
            string original = File.ReadAllText(configFile);
            // WithSetting matches the quoted name, then either an empty <value /> (group 1) or a
            // filled <value>…</value> (group 2), and rebuilds it with the new value; here the
            // update manifest URL becomes an empty value.
            File.WriteAllText(configFile, WithSetting(WithSetting(original, "ConnectivityCheckUrl", _server.CheckUrl), "UpdateManifestUrl", ""));
            try
            {
                var start = new ProcessStartInfo("mono", "VPNClient.exe " + arguments)
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (Process process = Process.Start(start))
                {
                    var output = new StringBuilder();
                    // Output events arrive on another thread, hence the lock; the final null Data
                    // only appends an empty line.
                    process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    process.BeginOutputReadLine();
                    // Waits up to 300 × 100 ms, 30 s, for the prompt or for an early exit.
                    for (int i = 0; i < 300 && !process.HasExited && !output.ToString().Contains("Press Enter"); i++) Thread.Sleep(100);
                    if (!process.HasExited)
                    {
                        // While the program waits at its prompt, a core must be running; the
                        // output so far is the failure message.
                        Assert.True(CoreProcessCleaner.IsAnyRunning(), output.ToString());
                        process.StandardInput.WriteLine();
                    }
                    Assert.True(process.WaitForExit(30000));
                    // The parameterless WaitForExit also waits for redirected output events to
                    // finish, so text is complete.
                    process.WaitForExit();
                    text = output.ToString();
                    return process.ExitCode;
                }
            }
            finally
            {
                // Restores the original config even when an assertion above throws.
                File.WriteAllText(configFile, original);
            }
        }

        [Fact]
        public void TheStartPicksTheLiveProfileAndEnterDisconnects()
        {
            // The dead profile comes first, so exit code 0 shows that the start moved on to the
            // live one.
            Assert.Equal(0, RunStart($"\"{_server.Link("Dead", LocalHttpServer.FreePort())}\" \"{_server.Link("Live")}\" --game", out string text));
            Assert.Contains("Dead: ping unreachable", text);
            Assert.Contains("Connected to Live (SystemProxy)", text);
            Assert.DoesNotContain("Failed: Dead", text);
            Assert.Contains("Game Mode: ON", text);
            AssertDisconnected();
        }

        [Fact]
        public void TheStartSkipsAServerThatJustFailedAndExitsWithOne()
        {
            // Both profiles share one closed port, so the second is skipped after the first fails
            // and the program exits with 1.
            int closed = LocalHttpServer.FreePort();
            Assert.Equal(1, RunStart($"\"{_server.Link("First", closed)}\" \"{_server.Link("Second", closed)}\"", out string text));
            Assert.Contains("Failed: First", text);
            Assert.Contains("Hint: " + Resources.ResourceManager.GetString("errorUnreachable"), text);
            Assert.Contains("Second: skipped, it failed a moment ago", text);
            Assert.DoesNotContain("Failed: Second", text);
            Assert.Contains("No connection could be made.", text);
            AssertDisconnected();
        }
    }
}
