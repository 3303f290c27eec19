using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace VPNClient
{
    #region Tunnel state and network monitoring (design references)
    // ConnectionMode — how the connection runs.
    public enum ConnectionMode
    {
        None,        // not connected
        Tun,         // system TUN — the whole system's traffic
        SystemProxy, // system HTTP/SOCKS proxy — only browsers/apps that support it
        TunLess      // no TUN — WebSocket over 443 when the network blocks UDP/VPN
    }

    // TunnelState — everything the GUI can display.
    public enum TunnelState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting,
        WaitingForNetwork,
        NetworkUnavailable,
        KillSwitchActive,
        ConnectionFailed
    }

    // LogLevel — severity of a log entry.
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    // NetworkLinkKind — what kind of network the PC is connected to.
    // PhoneHotspot covers the "VPN not allowed from a mobile network" situation.
    public enum NetworkLinkKind
    {
        None,
        WiFi,
        Ethernet,
        PhoneHotspot,
        UsbTethering,
        BluetoothTethering,
        Cellular,
        Unknown
    }

    // KillSwitchState — where the kill switch is in its life.
    public enum KillSwitchState
    {
        Off,       // protection off: kill switch disabled, or not connected
        Armed,     // connected — the firewall blocks leaks, the state is persisted
        Triggered, // the tunnel died; the traffic stays blocked, recovery is in progress
        Recovered  // the channel came back, server/link checks are running
    }

    // MachineKind — the kind of machine, so the GUI can explain why VPN
    // features misbehave there instead of showing internal diagnostics.
    public enum MachineKind
    {
        Physical,
        VMware,
        VirtualBox,
        HyperV,
        Kvm,
        Parallels,
        Cloud
    }

    // ServerFailureKind — why a server could not be used.
    internal enum ServerFailureKind
    {
        None,
        BadCredentials,
        Dead,
        Expired,
        Other
    }
    #endregion
    #region Core & Network Managers
    public class WireGuardManager
    {
        public class WireGuardConfig
        {
            public string Name { get; set; } = "wg0";
            public string PrivateKey { get; set; }
            public string Address { get; set; }
            public string DNS { get; set; }
            public string PublicKey { get; set; }
            public string Endpoint { get; set; }
            public string AllowedIPs { get; set; } = "0.0.0.0/0, ::/0";
            public string PresharedKey { get; set; }
            public string MTU { get; set; } = "1280";
            /// <summary>The SERVER's own config — used as-is (with only the MTU and the
            /// keepalive forced). Synthesizing a different config here is what broke
            /// connections before: fields we reconstruct (AllowedIPs, Keepalive, PSK,
            /// multiple peers) plus an expired subscription produced a "successful"
            /// connection that carried nothing at all.</summary>
            public string RawConfig { get; set; }

            public string GenerateConf()
            {
                if (!string.IsNullOrEmpty(RawConfig))
                    return OptimizeRawConfig(RawConfig);

                string conf = "[Interface]\nPrivateKey = " + PrivateKey
                    + "\nAddress = " + Address
                    + "\nDNS = " + DNS
                    + "\nMTU = " + MTU
                    + "\n\n[Peer]\nPublicKey = " + PublicKey
                    + "\nEndpoint = " + Endpoint
                    + "\nAllowedIPs = " + AllowedIPs
                    + "\nPersistentKeepalive = 25\n";
                if (!string.IsNullOrEmpty(PresharedKey))
                    conf += $"PresharedKey = {PresharedKey}\n";

                return conf;
            }

            private string OptimizeRawConfig(string raw)
            {
                try
                {
                    var lines = raw.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
                    bool mtuFound = false;
                    bool keepAliveFound = false;
                    int interfaceIdx = -1;
                    int peerIdx = -1;

                    for (int i = 0; i < lines.Count; i++)
                    {
                        string trimmed = lines[i].Trim();
                        if (trimmed.StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase)) interfaceIdx = i;
                        if (trimmed.StartsWith("[Peer]", StringComparison.OrdinalIgnoreCase)) peerIdx = i;
                        if (trimmed.StartsWith("MTU", StringComparison.OrdinalIgnoreCase)) {
                            lines[i] = "MTU = 1280"; // Force MTU 1280
                            mtuFound = true;
                        }
                        if (trimmed.StartsWith("PersistentKeepalive", StringComparison.OrdinalIgnoreCase)) {
                            lines[i] = "PersistentKeepalive = 25";
                            keepAliveFound = true;
                        }
                    }

                    if (!mtuFound && interfaceIdx != -1) { lines.Insert(interfaceIdx + 1, "MTU = 1280"); if (peerIdx > interfaceIdx) peerIdx++; }
                    if (!keepAliveFound && peerIdx != -1) lines.Insert(peerIdx + 1, "PersistentKeepalive = 25");

                    return string.Join("\n", lines);
                }
                catch { return raw; }
            }
        }

        private bool _isConnected = false;
        private const string WG_DIR = "wireguard";

        public bool IsConnected => _isConnected;

        public event EventHandler<bool> OnConnectionStatusChanged;

        public bool IsWireGuardInstalled()
        {
            string wgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
            return File.Exists(wgPath);
        }

        public bool InstallWireGuard()
        {
            try
            {
                string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard-installer.msi");
                if (!File.Exists(installerPath))
                {
                    MessageBox.Show("Đang tải xuống bộ cài đặt WireGuard...", "Tải xuống", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try {
                        using (var client = new WebClient()) {
                            client.DownloadFile("https://download.wireguard.com/windows-client/wireguard-amd64-0.5.3.msi", installerPath);
                        }
                    } catch (Exception ex) {
                        MessageBox.Show("Lỗi tải xuống: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                MessageBox.Show("Hệ thống sẽ tự động cài đặt WireGuard. Vui lòng cấp quyền (Yes) nếu được hỏi.", "Cài đặt WireGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var psi = new ProcessStartInfo();
                psi.FileName = "msiexec.exe";
                psi.Arguments = $"/i \"{installerPath}\" /quiet /norestart";
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi)?.WaitForExit();

                string defaultWgPath = @"C:\Program Files\WireGuard\wireguard.exe";
                if (File.Exists(defaultWgPath))
                {
                    string targetWgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                    try { File.Copy(defaultWgPath, targetWgPath, true); } catch { }
                    return File.Exists(targetWgPath);
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi cài đặt WireGuard: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private bool IsTunnelServiceRunning(string interfaceName)
        {
            try {
                using (var p = Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c sc query WireGuardTunnel$" + interfaceName, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })) {
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(2000);
                return output.Contains("RUNNING"); }
            } catch { return false; }
        }

        private bool DoesTunnelServiceExist(string interfaceName)
        {
            try {
                using (var p = Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c sc query WireGuardTunnel$" + interfaceName, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })) {
                string output = p.StandardOutput.ReadToEnd(); string error = p.StandardError.ReadToEnd(); p.WaitForExit(2000);
                if (error.Contains("1060") || output.Contains("1060")) return false;
                return output.Contains("STATE"); }
            } catch { return false; }
        }

        // When true, app exit / a settings reload does NOT tear the tunnel down — the VPN
        // should outlive the GUI. Set once from Settings.PreserveConnectionOnExit.
        public static bool PreserveConnectionOnExit { get; set; } = true;

        public void Disconnect(string interfaceName = "wg0", bool force = false)
        {
            // Graceful path: keep the connection alive through app close / reload.
            // OnExit and SelectSmartServer pass force=true to genuinely disconnect.
            if (PreserveConnectionOnExit && !force)
                return;

            try {
                if (!DoesTunnelServiceExist(interfaceName))
                    return;

                string wgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                if (File.Exists(wgPath))
                {
                    var psi = new ProcessStartInfo {
                        FileName = wgPath,
                        Arguments = "/uninstalltunnelservice " + interfaceName,
                        WorkingDirectory = Path.GetDirectoryName(wgPath),
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var p = Process.Start(psi)) p?.WaitForExit(3000);
                }
            } catch {
            } finally {
                _isConnected = false;
                if (force)
                    OnConnectionStatusChanged?.Invoke(this, false);
            }
        }

        /// <summary>Why the last Connect failed — surfaced in the GUI status line,
        /// because `_isConnected=false` alone gave no clue and looked like a random crash.</summary>
        public string LastError { get; private set; }

        /// <summary>Endpoint host:port from the server config, for diagnostics and logging.</summary>
        private static string ReadEndpoint(WireGuardConfig config)
        {
            try
            {
                foreach (var line in (config.GenerateConf() ?? "").Split('\n'))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        var idx = trimmed.IndexOf('=');
                        if (idx > 0) return trimmed.Substring(idx + 1).Trim();
                    }
                }
            }
            catch { }
            return "?";
        }

        /// <summary>Waits for a completed WireGuard handshake.
        /// Returns the elapsed ms, or -1 when none arrived in time.
        ///
        /// A started Windows service alone proves nothing: a dead peer, a wrong key
        /// or a firewalled endpoint all read as "connected, but nothing reaches the
        /// internet". Every few polls a small UDP probe is sent so that the client
        /// starts the handshake; the peer must answer it.</summary>
        private long WaitForHandshake(string interfaceName, int timeoutMs)
        {
            string wgExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wg.exe");
            if (!File.Exists(wgExe))
            {
                AppLog.Warning("WG", "wg.exe is missing — the handshake cannot be verified");
                return 0; // trust the service state when there is no wg.exe to ask
            }

            var sw = Stopwatch.StartNew();
            int probe = 0;
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // The client proposes the first handshake; the peer must answer.
                if (probe++ % 5 == 0)
                {
                    try { using (var u = new UdpClient()) { var b = new byte[1]; u.Send(b, b.Length, "1.1.1.1", 53); } }
                    catch { }
                }
                if (ReadLatestHandshake(wgExe, interfaceName) > 0)
                    return sw.ElapsedMilliseconds;
                Thread.Sleep(200);
            }
            return -1;
        }

        private static long ReadLatestHandshake(string wgExe, string interfaceName)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo
                {
                    FileName = wgExe,
                    Arguments = "show " + interfaceName + " latest-handshakes",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                using (p)
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(2000);
                    long latest = 0;
                    foreach (var line in output.Split('\n'))
                    {
                        var fields = line.Trim().Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length >= 2 && long.TryParse(fields[fields.Length - 1], out long v) && v > latest)
                            latest = v;
                    }
                    return latest;
                }
            }
            catch { return -1; }
        }

        public bool Connect(WireGuardConfig config)
        {
            LastError = null;
            try
            {
                string wgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                string wintunPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wintun.dll");
                string sharedWintunPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "singbox", "wintun.dll");
                if (!File.Exists(wintunPath) && File.Exists(sharedWintunPath)) { try { File.Copy(sharedWintunPath, wintunPath, true); } catch { } }

                if (!File.Exists(wgPath))
                {
                    if (File.Exists(@"C:\Program Files\WireGuard\wireguard.exe")) { try { File.Copy(@"C:\Program Files\WireGuard\wireguard.exe", wgPath, true); } catch { } }
                    if (!File.Exists(wgPath))
                    {
                        var res = MessageBox.Show("Chưa cài đặt WireGuard (thiếu wireguard.exe).\n\nBạn có muốn hệ thống tự động tải và cài đặt WireGuard ngay bây giờ không?", "Cài đặt WireGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res == DialogResult.Yes) { if (!InstallWireGuard()) { MessageBox.Show("Cài đặt WireGuard thất bại. Vui lòng cài đặt thủ công.", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; } }
                        else return false;
                    }
                }

                Disconnect(config.Name, true);

                string confPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, config.Name + ".conf");
                File.WriteAllText(confPath, config.GenerateConf());

                var psi = new ProcessStartInfo();
                psi.FileName = wgPath;
                psi.Arguments = $"/installtunnelservice \"{confPath}\"";
                psi.WorkingDirectory = Path.GetDirectoryName(wgPath);
                psi.UseShellExecute = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.Verb = "runas";

                using (var p = Process.Start(psi)) p?.WaitForExit(5000);

                // Step 1: did the Windows service actually start? (this alone is a weak signal)
                bool serviceRunning = false;
                for (int i = 0; i < 5; i++)
                {
                    if (IsTunnelServiceRunning(config.Name)) { serviceRunning = true; break; }
                    Thread.Sleep(500);
                }
                if (!serviceRunning)
                {
                    LastError = "Dịch vụ WireGuard không khởi động được.";
                    AppLog.Warning("WG", "the tunnel service did not start");
                    Disconnect(config.Name, true);
                    return false;
                }

                // Step 2: did the peer actually ANSWER? A service that started
                // says nothing about whether the endpoint is alive, the key is right or
                // the firewall lets it through. A server WireGuard config carries
                // PersistentKeepalive = 25, so a reachable peer shows a handshake within
                // seconds of the first packet — nothing else does. Without this, a dead
                // server read as "Connected" with zero traffic, which is exactly the
                // symptom users kept reporting ("kết nối được nhưng không vào được mạng").
                string endpoint = ReadEndpoint(config);
                long handshakeMs = WaitForHandshake(config.Name, 6000);
                if (handshakeMs < 0)
                {
                    LastError = "Máy chủ WireGuard " + endpoint + " không phản hồi (không bắt tay được).\n"
                              + "Máy chủ có thể đang tắt, cấu hình đã thay đổi, hoặc mạng đang chặn UDP.\n"
                              + "Hãy thử máy chủ WireGuard khác hoặc dùng VLESS.";
                    AppLog.Warning("WG", "no handshake with " + endpoint + " within 6 s — the tunnel is removed");
                    Disconnect(config.Name, true);
                    return false;
                }
                AppLog.Info("WG", "connected to " + endpoint + " (handshake after " + handshakeMs + " ms)");

                _isConnected = true;
                OnConnectionStatusChanged?.Invoke(this, true);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Lỗi kết nối WireGuard: " + ex.Message;
                AppLog.Error("WG", "connect failed: " + ex.Message);
                _isConnected = false;
                Disconnect(config.Name, true);
                OnConnectionStatusChanged?.Invoke(this, false);
                return false;
            }
        }
    }
    #endregion
}
