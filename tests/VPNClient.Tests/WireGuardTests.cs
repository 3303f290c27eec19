/*
 * Tests WireGuardManager on the file system. Connect writes wg0.conf under the app's base
 * directory with MTU and keepalive set, and a file appears for the installed wg0 service.
 * Disconnect removes that file. OnConnectionStatusChanged reports each change, and the tests sit
 * in the "machine" collection, so they run one at a time against the shared service path.
 */
using System;
using System.IO;
using Xunit;
using WireGuardConfig = VPNClient.WireGuardManager.WireGuardConfig;

namespace VPNClient.Tests
{
    /// <summary>WireGuard through the stand-ins for wireguard.exe and the service manager (cmd.exe /c sc query).</summary>
    [Collection("machine")]
    public class WireGuardTests
    {
        /// <summary>
        /// The service exists exactly while this file does; when TMPDIR is unset the folder sits
        /// under /tmp.
        /// </summary>
        private static readonly string Service = Path.Combine(
            Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp", "vpnclient-services", "WireGuardTunnel$wg0");

        [Fact]
        public void ConnectInstallsTheServerConfigAndDisconnectRemovesIt()
        {
            var manager = new WireGuardManager();
            bool? reported = null;
            // The handler keeps only the latest state, and reported stays null until the event
            // fires, so the asserts below fail if it never fires.
            manager.OnConnectionStatusChanged += (s, up) => reported = up;
            string raw = "[Interface]\nPrivateKey = a\nAddress = 10.8.0.2/32\n\n[Peer]\nPublicKey = b\nEndpoint = 127.0.0.1:51820\nPersistentKeepalive = 5\n";

            // LastError is passed as the failure message so that a refused connect shows its
            // reason.
            Assert.True(manager.Connect(new WireGuardConfig { RawConfig = raw }), manager.LastError);
            Assert.True(manager.IsConnected);
            Assert.True(reported);
            Assert.True(File.Exists(Service));
            string written = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard", "wg0.conf"));
            Assert.Contains("[Interface]\nMTU = 1280\nPrivateKey = a", written);
            // The link's keepalive of 5 is replaced by 25, and MTU 1280 becomes the first line of
            // [Interface].
            Assert.Contains("PersistentKeepalive = 25", written);

            manager.Disconnect("wg0", force: true);
            Assert.False(manager.IsConnected);
            Assert.False(reported);
            Assert.False(File.Exists(Service));
        }

        [Fact]
        public void AConfigWithoutMtuOrKeepaliveGetsEachInItsSection()
        {
            string raw = "[Interface]\nPrivateKey = a\nAddress = 10.8.0.2/32\n\n[Peer]\nPublicKey = b\nEndpoint = 127.0.0.1:51820\n";
            string conf = new WireGuardConfig { RawConfig = raw }.GenerateConf();
            Assert.StartsWith("[Interface]\nMTU = 1280\nPrivateKey = a", conf);
            // A missing keepalive is inserted directly after the [Peer] header, ahead of the
            // existing keys.
            Assert.Contains("\n[Peer]\nPersistentKeepalive = 25\nPublicKey = b", conf);
        }

        [Fact]
        public void AConfigWithoutInterfaceIsRefused()
        {
            var manager = new WireGuardManager();
            // With no [Interface] section, Connect must return false, set LastError and leave no
            // service file behind.
            Assert.False(manager.Connect(new WireGuardConfig { RawConfig = "[Peer]\nPublicKey = b\nEndpoint = 127.0.0.1:51820\n" }));
            Assert.False(string.IsNullOrEmpty(manager.LastError));
            Assert.False(manager.IsConnected);
            Assert.False(File.Exists(Service));
        }
    }
}
