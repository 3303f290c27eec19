/*
 * Runs the sing-box core and turns it into either a TUN tunnel or a Windows system-proxy
 * connection. Connect lifts any Kill Switch block and calls ConnectCore, which clears the old
 * session, picks loopback ports, writes config.json from GenerateCoreConfigCore, starts the core
 * and then works through checks and fallbacks: a minimal-routing TUN retry, a REALITY restart with
 * the same configuration, and the proxy mode. RecordCoreError sorts the core's output into
 * LastCoreError and LastServerError, which steer those decisions. Disconnect, the Exited handler
 * and background route work share volatile flags and _routingGeneration, so work begun for an
 * older session stops once it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VPNClient
{
    /// <summary>
    /// Instance state describes one session at a time, while the local proxy ports are static, so
    /// every instance and every caller of HttpProxyAddress or SocksProxyAddress shares the pair
    /// chosen last.
    /// </summary>
    public class SingBoxManager
    {
        /// <summary>
        /// Fixed tunnel addressing: TunAdapterIp is the address the adapter must carry before
        /// routing counts as ready, TunGateway is the next hop of the split default routes, and the
        /// /24 and IPv6 forms go into the tun inbound's address list.
        /// </summary>
        private const string TunGateway = "10.0.0.1";
        private const string TunAdapterIp = "10.0.0.2";
        private const string TunClientAddress = "10.0.0.2/24";
        private const string TunClientAddressV6 = "fd00:10::2/64";

        /// <summary>
        /// Set by the constructor from FindCoreDirectory and FindCoreExecutable; corePath stays
        /// null when no sing-box.exe was found, which makes IsCoreInstalled false and every connect
        /// attempt stop early.
        /// </summary>
        private string corePath;
        private string coreDirectory;
        /// <summary>
        /// The core process this instance started or adopted. IsConnected only tests this object,
        /// it is replaced on every restart, and StopCoreProcess and Disconnect dispose it and set
        /// it to null.
        /// </summary>
        private Process coreProcess;
        /// <summary>
        /// Only ever set to "sing-box"; it appears in log lines, in GetCoreVersion's result and in
        /// the debug report.
        /// </summary>
        private string coreType;
        private bool tunModeActive;
        /// <summary>
        /// Read by the core's Exited handler on another thread: a deliberate restart, a requested
        /// Disconnect and the startup check inside ConnectCore each keep that handler from treating
        /// the exit as a dropped tunnel.
        /// </summary>
        private volatile bool _coreRestartInProgress;
        private volatile bool _disconnectRequested;
        private volatile bool _startupCheckInProgress;
        /// <summary>
        /// currentServerAddress is the server name from the last generated configuration and is
        /// used later to clean up routes; currentServerIp is its IPv4 resolution, written into the
        /// outbound so the core reaches the server without its own lookup.
        /// </summary>
        private string currentServerAddress;
        private string currentServerIp;
        /// <summary>
        /// Incremented by Disconnect and by the TUN acceptance fallback. Work that captured an
        /// older value, such as SetupTunRouting's task or the acceptance check in ConnectCore,
        /// compares it and stops or fails instead of touching the newer session.
        /// </summary>
        private volatile int _routingGeneration;
        /// <summary>
        /// Started by the constructor; ConnectCore and TryAttachExistingCore wait for it first, so
        /// the startup cleanup does not kill a core they have just started or adopted.
        /// </summary>
        private Task _startupCleanupTask;

        /// <summary>
        /// Default SOCKS port, replaced by SelectLocalPorts before each config is generated and by
        /// LoadPortsFromRunningConfig when an existing core is adopted.
        /// </summary>
        public static int SocksPort { get; private set; } = 10808;

        
        public static int HttpPort { get; private set; } = 10809;

        /// <summary>
        /// Loopback address strings handed to the system proxy and to the connectivity probes; they
        /// always reflect the current static port values.
        /// </summary>
        public static string HttpProxyAddress => $"127.0.0.1:{HttpPort}";
        public static string SocksProxyAddress => $"127.0.0.1:{SocksPort}";

        /// <summary>
        /// Tries four fixed SOCKS/HTTP pairs in order and keeps the first whose two ports are both
        /// free; for example, if another program listens on 10809 the first pair is skipped and
        /// 20808/20809 is tried. When no pair is free, each port is taken from an OS-assigned
        /// ephemeral port instead.
        /// </summary>
        private void SelectLocalPorts()
        {
            
            foreach (var (socksCandidate, httpCandidate) in new[]
            {
                (10808, 10809),
                (20808, 20809),
                (30808, 30809),
                (40808, 40809)
            })
            {
                // The SOCKS port is probed for TCP and UDP because the SOCKS inbound also carries
                // UDP; the HTTP port only needs TCP.
                if (IsLocalPortFree(socksCandidate, true) && IsLocalPortFree(httpCandidate, false))
                {
                    Log($"🔌 Local ports: SOCKS {socksCandidate}, HTTP {httpCandidate}");
                    SocksPort = socksCandidate;
                    HttpPort = httpCandidate;
                    return;
                }

                Log($"⚠️ Port {socksCandidate}/{httpCandidate} is used by another program — trying the next pair");
            }

            
            // Two separate calls, each binding port 0 and releasing it, so the two numbers come
            // from the OS independently of each other.
            SocksPort = GetEphemeralPort();
            HttpPort = GetEphemeralPort();
            Log($"🔌 Local ports (ephemeral): SOCKS {SocksPort}, HTTP {HttpPort}");
        }

        
        private static bool IsLocalPortFree(int port, bool alsoUdp)
        {
            try
            {
                
                var tcp = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
                tcp.Start();
                tcp.Stop();
                if (alsoUdp)
                {
                    using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
                    {
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        
        /// <summary>
        /// Reads the config.json that ConnectCore last wrote and adopts the listen_port of its
        /// socks and http inbounds, so the proxy addresses match an adopted core. Inbounds without
        /// a positive listen_port, such as the tun inbound, are skipped; a missing file keeps the
        /// current ports and a parse error is only logged.
        /// </summary>
        private void LoadPortsFromRunningConfig()
        {
            try
            {
                string configFile = Path.Combine(coreDirectory ?? "", "config.json");
                if (!File.Exists(configFile)) return;

                var root = JObject.Parse(File.ReadAllText(configFile));
                foreach (var inbound in root["inbounds"] ?? new JArray())
                {
                    string type = (string)inbound["type"];
                    int port = (int?)inbound["listen_port"] ?? 0;
                    if (port <= 0) continue;
                    if (type == "socks") SocksPort = port;
                    else if (type == "http") HttpPort = port;
                }
            }
            catch (Exception ex)
            {
                Log($"⚠️ Could not read the ports of the running core: {ex.Message}");
            }
        }

        // Polls for the tunnel interface, its IPv4 address and the default
        // route selecting it. Returns the interface index, or 0 when the
        // adapter never came up.
        private int WaitForTunReady(int timeoutMs)
        {
            // The address bytes are in network order; BitConverter reads them into a uint whose
            // memory layout is that same order, which is how GetBestInterface takes its
            // destination.
            uint probeAddress = BitConverter.ToUInt32(IPAddress.Parse("203.0.113.10").GetAddressBytes(), 0);
            var probe = Stopwatch.StartNew();
            int interfaceIndex = 0;
            string lastFailure = "adapter not created yet";
            while (probe.ElapsedMilliseconds < timeoutMs)
            {
                // A core that dies ends the wait at once instead of letting the full timeout run
                // out.
                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("❌ The core exited while the TUN was coming up");
                    return 0;
                }

                interfaceIndex = GetTunInterfaceIndex();
                if (interfaceIndex > 0)
                {
                    bool hasAddress = VerifyTunAdapterIp(TunAdapterIp);
                    if (!hasAddress)
                    {
                        lastFailure = $"adapter has no {TunAdapterIp} yet";
                    }
                    else
                    {
                        // GetBestInterface returns 0 on success, and best is compared with the
                        // adapter's IPv4 index. With the 8000 ms physical timeout this loop polls
                        // about 160 times at 50 ms intervals.
                        if (GetBestInterface(probeAddress, out uint best) == 0 && (int)best == interfaceIndex)
                        {
                            Log($"✅ TUN ready in {probe.ElapsedMilliseconds} ms (interface {interfaceIndex}, routes by sing-box)");
                            return interfaceIndex;
                        }
                        lastFailure = "default route does not select the TUN yet";
                    }
                }
                Thread.Sleep(50);
            }

            Log($"❌ The TUN was not ready after {timeoutMs} ms: {lastFailure}");
            return 0;
        }

        /// <summary>
        /// Windows route lookup that writes the index of the interface that would carry traffic to
        /// the given IPv4 destination.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
        private static extern uint GetBestInterface(uint destination, out uint index);

        
        /// <summary>
        /// Binding port 0 lets the OS choose a free port; the listener is stopped right after
        /// reading the number, so the core can bind it later.
        /// </summary>
        private static int GetEphemeralPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        
        
        
        /// <summary>
        /// When true, OnApplicationExit skips its cleanup and leaves the core and the proxy setting
        /// in place; ResetBackgroundServices sets it back to false.
        /// </summary>
        public bool PreserveConnectionOnExit { get; set; } = false;

        /// <summary>
        /// OnLog receives every timestamped line; OnConnectionStatusChanged fires true after a
        /// successful connect or attach and false after Disconnect and reset; OnTunnelDropped fires
        /// only when the current core exits outside a restart, Disconnect or startup check, right
        /// before Disconnect runs.
        /// </summary>
        public event EventHandler<string> OnLog;
        public event EventHandler<bool> OnConnectionStatusChanged;
        public event EventHandler OnTunnelDropped;

        
        /// <summary>
        /// Filled by RecordCoreError from core output: an ERROR or FATAL line replaces the value,
        /// any other error-like line only fills it while empty. ConnectCore clears it per attempt
        /// and writes its own "ERROR ..." text when an exception ends the attempt with it still
        /// empty.
        /// </summary>
        public string LastCoreError { get; set; } = null;

        
        /// <summary>
        /// The latest core line that IsServerSideError attributes to the server or the path to it,
        /// such as timeouts, refusals or REALITY rejections; Connect prefers it over LastCoreError
        /// when keeping the failure text.
        /// </summary>
        public string LastServerError { get; set; } = null;

        
        /// <summary>
        /// User-facing text built by DiagnoseTunFailure; LastTunDiagnostics holds the individual
        /// results it was built from. Both are reset at the start of each ConnectCore.
        /// </summary>
        public string LastTunFailureReason { get; private set; } = null;

        
        public List<TunDiagnostic> LastTunDiagnostics { get; private set; } = null;

        /// <summary>
        /// True when a TUN request ended in the proxy mode, either because Wintun or administrator
        /// rights were missing or because FallbackToProxyMode succeeded.
        /// </summary>
        public bool UsedTunFallback { get; private set; }

        public ConnectionMode ActiveMode { get; private set; }

        public bool IsVirtualMachine { get; private set; }

        public MachineKind MachineKind { get; private set; }

        /// <summary>
        /// 15 s on a virtual machine and 8 s on a physical one; used by WaitForTunReady in
        /// ConnectCore and in RetryWithSameConfig.
        /// </summary>
        private int TunRoutingTimeoutMs =>
            IsVirtualMachine ? 15000 : 8000;

        /// <summary>
        /// Fills MachineKind and IsVirtualMachine from DriverManager; every kind other than
        /// Physical counts as virtual. On an exception both fall back to the physical values, so
        /// the shorter TUN timeout applies.
        /// </summary>
        private void DetectMachineKind()
        {
            try
            {
                MachineKind kind = DriverManager.DetectMachineKind(out string manufacturer, out string model);
                MachineKind = kind;
                IsVirtualMachine = kind != MachineKind.Physical;
                Log("🖥️ The machine is " + DriverManager.DescribeMachineKind(kind) + " (" + (manufacturer ?? "?") + " / " + (model ?? "?") + ").");
            }
            catch (Exception ex)
            {
                Log("⚠️ The machine type could not be detected: " + ex.Message + ". Assuming a physical machine.");
                MachineKind = MachineKind.Physical;
                IsVirtualMachine = false;
            }
        }

        
        
        /// <summary>
        /// Lets tests feed a core output line through the same classification the process's stdout
        /// and stderr handlers use.
        /// </summary>
        public void RecordCoreOutputForTest(string line)
        {
            RecordCoreError(line);
        }

        private void RecordCoreError(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            try
            {
                // Strips ANSI colour sequences of the form ESC [ digits/semicolons m so the
                // severity marker sits at the very start of the line.
                string clean = System.Text.RegularExpressions.Regex.Replace(line, "\x1b\\[[0-9;]*m", "").Trim();
                if (clean.Length == 0) return;

                bool isError = LooksLikeErrorLine(clean);
                if (!isError) return;

                
                
                // A REALITY rejection sets a sticky flag, so IsRealityVerificationFailure still
                // sees it after a later line has replaced LastCoreError.
                if (IsRealityVerificationMessage(clean)) _realityVerificationFailed = true;

                if (IsServerSideError(clean))
                {
                    
                    LastServerError = clean;
                }

                
                // ERROR and FATAL lines always overwrite, so the newest hard error wins; weaker
                // matches only fill an empty value and never hide an earlier one.
                if (clean.Contains("FATAL") || clean.Contains("ERROR")) LastCoreError = clean;
                else if (string.IsNullOrEmpty(LastCoreError)) LastCoreError = clean;
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring tests for failures that point at the server or the path to
        /// it, with REALITY rejections counted as well. Since each match simply returns true, the
        /// order of the tests does not change the result.
        /// </summary>
        private static bool IsServerSideError(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;

            
            
            
            
            if (IsRealityVerificationMessage(message)) return true;

            if (message.IndexOf("i/o timeout", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("no route to host", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            
            
            
            
            // EOF only counts as a whole word: "unexpected EOF" matches, "GEOFENCE" (letter
            // before) and "EOFS" (letter after) do not, and after a rejected occurrence the loop
            // keeps scanning for later ones.
            for (
                int scan = message.IndexOf("EOF", StringComparison.OrdinalIgnoreCase);
                scan >= 0;
                scan = message.IndexOf("EOF", scan + 1, StringComparison.OrdinalIgnoreCase))
            {
                bool startsAtBoundary = scan == 0 || !char.IsLetterOrDigit(message[scan - 1]);
                int after = scan + 3;
                bool endsAtBoundary = after >= message.Length || !char.IsLetterOrDigit(message[after]);
                if (startsAtBoundary && endsAtBoundary) return true;
            }
            if (message.IndexOf("connection reset", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (message.IndexOf("network is unreachable", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a cleaned core line is worth recording. A leading INFO, WARN, DEBUG or
        /// TRACE marker wins over everything, so "WARN connection reset" is ignored despite
        /// containing "reset"; a leading ERROR or FATAL marker is enough on its own; otherwise
        /// keyword lists decide.
        /// </summary>
        private static bool LooksLikeErrorLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            
            
            bool hasInfoMarker = HasSeverityMarker(line, "INFO");
            bool hasWarningMarker = HasSeverityMarker(line, "WARN");
            bool hasDebugMarker = HasSeverityMarker(line, "DEBUG");
            bool hasTraceMarker = HasSeverityMarker(line, "TRACE");
            if (hasInfoMarker || hasWarningMarker || hasDebugMarker || hasTraceMarker)
            {
                return false;
            }
            bool hasErrorMarker = HasSeverityMarker(line, "ERROR");
            bool hasFatalMarker = HasSeverityMarker(line, "FATAL");
            if (hasErrorMarker || hasFatalMarker) return true;
            
            // Without a severity marker the keyword lists decide; these tests are case-sensitive,
            // so "Failed" or "Timeout" with capitals do not match here.
            if (line.Contains("error:") || line.Contains("failed") || line.Contains("refused") || line.Contains("timeout") || line.Contains("unreachable") || line.Contains("reset")) return true;
            
            if (line.Contains("outbound connection") || line.Contains("dial tcp") || line.Contains("dial udp") || line.Contains("connect: ") || line.Contains("i/o timeout") || line.Contains("connection reset") || line.Contains("connection refused")) return true;
            
            // For a line starting with a bracketed tag, only the text after the first ']' is
            // tested, and there the bare word "error" also counts.
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                
                string body = line;
                int close = body.IndexOf(']');
                if (close > 0) body = body.Substring(close + 1);
                if (body.Contains("error") || body.Contains("failed") || body.Contains("refused") || body.Contains("timeout") || body.Contains("unreachable") || body.Contains("reset"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive prefix test that also requires the marker to end at the line end or
        /// before '[', ':' or whitespace. "ERROR[0001] x" and "error: x" match; "INFORMATION" does
        /// not match INFO and "WARNING" does not match WARN.
        /// </summary>
        private static bool HasSeverityMarker(string line, string marker)
        {
            if (string.IsNullOrEmpty(line)) return false;
            if (!line.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) return false;
            
            if (line.Length > marker.Length)
            {
                char next = line[marker.Length];
                if (next != '[' && !char.IsWhiteSpace(next) && next != ':') return false;
            }
            return true;
        }

        
        /// <summary>
        /// True for a bracketed IPv6 endpoint such as "[fe80::1%12]:443", for the loopback,
        /// unique-local and link-local fragments below, and for the tcp6/udp6 dial wording.
        /// </summary>
        public static bool IsIpv6Error(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            
            
            if (Ipv6LiteralPattern.IsMatch(message)) return true;
            
            // "fd00:" also covers the tunnel's own IPv6 client address fd00:10::2.
            if (message.Contains("::1") || message.Contains("fd00:") || message.Contains("fe80:")) return true;
            if (message.Contains("dial tcp6") || message.Contains("dial udp6") || message.Contains("tcp6 ") || message.Contains("network tcp6")) return true;
            return false;
        }

        
        private static readonly System.Text.RegularExpressions.Regex Ipv6LiteralPattern =
            new System.Text.RegularExpressions.Regex(@"\[(?=[0-9A-Fa-f.]*:[0-9A-Fa-f.]*:)[0-9A-Fa-f:.]+(?:%[^\]\s]+)?\]:\d+",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        
        
        /// <summary>
        /// Detects the Windows socket access-denied error (WSAEACCES) in either its code or its
        /// message wording; Connect uses it to decide whether removing the client's own firewall
        /// rules and retrying is worthwhile.
        /// </summary>
        public static bool IsLocalBlockMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;

            
            
            return message.IndexOf("forbidden by its access permissions", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("WSAEACCES", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        
        
        /// <summary>
        /// Result of ClassifyCoreError; None covers both an empty message and one that matches no
        /// rule.
        /// </summary>
        public enum CoreFailureKind
        {
            None,
            
            
            Ipv6,
            
            
            Unreachable,
            
            
            Rejected,
            
            
            InvalidConfig,
            
            
            LocalBlocked
        }

        
        
        
        
        
        public static CoreFailureKind ClassifyCoreError(string message)
        {
            if (string.IsNullOrEmpty(message)) return CoreFailureKind.None;

            if (IsRealityVerificationMessage(message)) return CoreFailureKind.Rejected;

            
            
            if (IsLocalBlockMessage(message)) return CoreFailureKind.LocalBlocked;

            if (IsIpv6Error(message)) return CoreFailureKind.Ipv6;

            if (message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("no route to host", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("connection reset", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CoreFailureKind.Unreachable;
            }

            if (message.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("decode config", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("unknown field", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CoreFailureKind.InvalidConfig;
            }

            return CoreFailureKind.None;
        }

        /// <summary>
        /// Reset when SetupTunRouting starts its background work and set when that work finishes or
        /// stops, but only while its generation is still the current one.
        /// </summary>
        private readonly ManualResetEventSlim _tunRoutingDone = new ManualResetEventSlim(false);

        
        
        
        
        /// <summary>
        /// Starts the leftover cleanup in the background first, then locates the core. A null core
        /// directory returns early, so the ProcessExit handler is only registered when a directory
        /// was found or created. A missing executable leaves corePath null; later calls then fail
        /// through IsCoreInstalled instead of throwing here.
        /// </summary>
        public SingBoxManager()
        {
            Log("🧹 Scheduling the leftover process/proxy check...");
            _startupCleanupTask = Task.Run(() => CleanupOnStartup());
            


            coreDirectory = FindCoreDirectory();

            if (string.IsNullOrEmpty(coreDirectory))
            {
                Log("❌ Cannot find sing-box directory");
                return;
            }

            Log("✅ Core directory: " + coreDirectory);

            corePath = FindCoreExecutable(coreDirectory);

            if (string.IsNullOrEmpty(corePath))
            {
                Log("❌ Cannot find sing-box.exe");
                coreType = "sing-box";
            }
            else
            {
                Log("✅ Found: " + corePath);
            }

            AppDomain.CurrentDomain.ProcessExit += OnApplicationExit;
        }

        /// <summary>
        /// Blocks up to 5 s for the startup cleanup; after that the caller goes on even if it is
        /// still running, and exceptions from the task are ignored.
        /// </summary>
        private void WaitForStartupCleanup()
        {
            try
            {
                Task pending = _startupCleanupTask;
                if (pending != null && !pending.IsCompleted)
                {
                    pending.Wait(5000);
                }
            }
            catch
            {
                
            }
        }

        
        
        
        /// <summary>
        /// Runs once on a pool thread. A saved 'connected' state whose core (or a WireGuard
        /// process, see IsCoreProcessRunning) still runs is left alone; in every other case
        /// leftover cores are killed, a leftover system proxy is cleared and the saved state is
        /// erased.
        /// </summary>
        private void CleanupOnStartup()
        {
            try
            {
                
                
                
                ConnectionState startupState = StateManager.LoadState();
                if (startupState != null && startupState.IsConnected && IsCoreProcessRunning())
                {
                    Log("ℹ️ Existing connected state found → skip startup cleanup to preserve session");
                    return;
                }

                if (startupState != null && startupState.IsConnected)
                {
                    
                    
                    Log("⚠️ Saved state claims 'connected' but the core process is gone → cleaning up");
                    
                }

                
                Log("🔧 Killing leftover core processes...");
                KillAllCoreProcesses();

                
                if (ProxyManager.IsProxyEnabled())
                {
                    Log("⚠️ Found enabled proxy settings from previous session!");
                    string currentProxy = ProxyManager.GetCurrentProxyServer();
                    if (!string.IsNullOrEmpty(currentProxy))
                    {
                        Log("   Current proxy: " + currentProxy);
                    }

                    Log("🔧 Force clearing proxy settings...");
                    bool cleared = ProxyManager.ForceClearProxy();

                    if (cleared)
                    {
                        
                        // Gives the cleared setting half a second to take effect before it is
                        // checked again.
                        System.Threading.Thread.Sleep(500);
                        if (ProxyManager.IsProxyEnabled())
                        {
                            Log("⚠️ Proxy still enabled after force clear!");
                            Log("   You may need to disable it manually in Windows Settings");
                        }
                        else
                        {
                            Log("✅ Proxy successfully cleared");
                        }
                    }
                    else
                    {
                        Log("⚠️ Failed to clear proxy automatically");
                    }
                }
                else
                {
                    Log("✅ No leftover proxy settings found");
                }

                
                // Reached only when no live session was preserved, so a stale 'connected' record
                // does not survive into the next start.
                StateManager.ClearState();

                Log("✅ Startup cleanup completed");
            }
            catch (Exception ex)
            {
                Log("⚠️ Cleanup warning: " + ex.Message);
            }
        }

        /// <summary>
        /// ProcessExit handler. Program.ExitCleanupStarted means the shutdown path already ran, so
        /// nothing is repeated. Otherwise the session is torn down, leftover cores are killed and
        /// the proxy is cleared a final time in case an earlier step left it set.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            
            
            
            if (Program.ExitCleanupStarted) return;
            try
            {
                if (PreserveConnectionOnExit)
                {
                    Log("ℹ️ PreserveConnectionOnExit=true → skip cleanup on exit");
                    return;
                }

                Log("🔔 Application is closing - performing cleanup...");

                
                if (IsConnected())
                {
                    Log("🔧 Disconnecting VPN...");
                    Disconnect();
                }
                else if (ProxyManager.IsProxyEnabled())
                {
                    
                    Log("🔧 Disabling leftover proxy...");
                    ProxyManager.ForceClearProxy();
                }

                
                Log("🔧 Killing all core processes...");
                KillAllCoreProcesses();

                
                if (ProxyManager.IsProxyEnabled())
                {
                    Log("🔧 Final proxy cleanup...");
                    ProxyManager.ForceClearProxy();
                }

                Log("✅ Cleanup completed successfully");
            }
            catch (Exception ex)
            {
                Log("⚠️ Cleanup error: " + ex.Message);
            }
        }

        
        
        /// <summary>
        /// Picks the folder for the core's cache file: the core directory, else a per-user "VPN
        /// VIET NAM" folder under LocalApplicationData (created when missing), else the temp
        /// folder. Each candidate must pass a real write test, not just exist.
        /// </summary>
        private string GetWritableDataDirectory()
        {
            string primary = coreDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                if (Directory.Exists(primary) && IsDirectoryWritable(primary))
                {
                    return primary;
                }
            }
            catch
            {
                
            }

            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VPN VIET NAM");
            try
            {
                if (!Directory.Exists(fallback))
                {
                    Directory.CreateDirectory(fallback);
                }
                if (IsDirectoryWritable(fallback))
                {
                    return fallback;
                }
            }
            catch
            {
                
            }

            return Path.GetTempPath();
        }

        
        /// <summary>
        /// Creates a uniquely named one-byte file with DeleteOnClose, so a successful probe leaves
        /// nothing behind and parallel probes cannot collide; any exception means not writable.
        /// </summary>
        private static bool IsDirectoryWritable(string directory)
        {
            try
            {
                string probe = Path.Combine(directory, ".vpnclient-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    fs.WriteByte(0);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks four fixed locations, then "singbox" and "publish\singbox" under the base
        /// directory and its next three parents (up to eight more), returning the first that holds
        /// sing-box.exe. If none does, baseDir\singbox is created and returned anyway, so the
        /// directory exists while corePath stays null; null comes back only when that creation
        /// fails.
        /// </summary>
        private string FindCoreDirectory()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Log("🔍 Base directory: " + baseDir);

            string[] possiblePaths = new[]
            {
                Path.Combine(baseDir, "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPN VIET NAM", "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN VIET NAM", "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN VIET NAM", "singbox")
            };

            var extraCandidates = new System.Collections.Generic.List<string>();
            try
            {
                var di = new DirectoryInfo(baseDir);
                int depth = 0;
                while (depth < 4 && di != null)
                {
                    extraCandidates.Add(Path.Combine(di.FullName, "singbox"));
                    extraCandidates.Add(Path.Combine(di.FullName, "publish", "singbox"));
                    di = di.Parent;
                    depth++;
                }
            }
            catch { }
            possiblePaths = possiblePaths.Concat(extraCandidates).ToArray();

            Log($"🔍 Searching for sing-box directory in {possiblePaths.Length} locations:");

            foreach (string path in possiblePaths)
            {
                try
                {
                    string fullPath = Path.GetFullPath(path);
                    // Array.IndexOf reports the first equal entry, so baseDir\singbox, listed both
                    // as the first fixed and the first walked candidate, is logged with number 1
                    // both times.
                    Log($"   [{Array.IndexOf(possiblePaths, path) + 1}] {fullPath}");

                    if (Directory.Exists(fullPath))
                    {
                        string exePath = Path.Combine(fullPath, "sing-box.exe");
                        if (File.Exists(exePath))
                        {
                            FileInfo fileInfo = new FileInfo(exePath);
                            // Integer division: a file of 3.9 MB is logged as 3 MB.
                            Log($"   ✅ Found sing-box.exe ({fileInfo.Length / 1024 / 1024} MB)");

                            
                            // A file under 5 MB only produces a warning; the directory is still
                            // returned.
                            if (fileInfo.Length < 5 * 1024 * 1024)
                            {
                                Log($"   ⚠️ WARNING: sing-box.exe is too small ({fileInfo.Length / 1024 / 1024} MB)!");
                            }

                            return fullPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"   ❌ Error: {ex.Message}");
                }
            }

            
            Log("⚠️ sing-box.exe not found in any location!");
            string defaultPath = Path.Combine(baseDir, "singbox");
            try
            {
                if (!Directory.Exists(defaultPath))
                {
                    Directory.CreateDirectory(defaultPath);
                    Log("✅ Created directory: " + defaultPath);
                }
                return defaultPath;
            }
            catch (Exception ex)
            {
                Log("❌ Error creating directory: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Prefers sing-box.exe directly in the directory, else the first match of a recursive
        /// search; returns null for a missing directory or no match. coreType is set only when a
        /// file is returned.
        /// </summary>
        private string FindCoreExecutable(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return null;

            string singBoxPath = Path.Combine(directory, "sing-box.exe");
            if (File.Exists(singBoxPath))
            {
                coreType = "sing-box";
                try
                {
                    var fileInfo = new FileInfo(singBoxPath);
                    Log($"Found sing-box.exe - Size: {fileInfo.Length / 1024 / 1024} MB");
                }
                catch { }
                return singBoxPath;
            }

            try
            {
                string[] files = Directory.GetFiles(directory, "sing-box.exe", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    coreType = "sing-box";
                    Log($"Found sing-box.exe in subfolder: {file}");
                    return file;
                }
            }
            catch (Exception ex)
            {
                Log($"Error searching subfolders: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Requires both a located path and a file that still exists at the moment of the call.
        /// </summary>
        public bool IsCoreInstalled()
        {
            return !string.IsNullOrEmpty(corePath) && File.Exists(corePath);
        }

        
        /// <summary>
        /// Runs "sing-box version" synchronously and returns its first output line followed by the
        /// core type in parentheses. A failure to start or read returns a marker string instead of
        /// throwing.
        /// </summary>
        public string GetCoreVersion()
        {
            try
            {
                if (!IsCoreInstalled())
                {
                    return "Not installed";
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = corePath,
                    Arguments = "version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using (Process process = Process.Start(psi))
                {
                    // Reading stdout to the end before WaitForExit keeps a full output pipe from
                    // stalling the child process.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    string[] lines = output.Split('\n');
                    return lines.Length > 0 ? lines[0].Trim() + $" ({coreType})" : coreType + " (Unknown version)";
                }
            }
            catch (Exception ex)
            {
                Log("Error getting version: " + ex.Message);
                return coreType + " (Version check failed)";
            }
        }

        
        /// <summary>
        /// Searches, in order, the core directory, the base directory, three install locations and
        /// the "singbox" and "wireguard" folders of the base directory and its three parents; the
        /// first hit is logged and returns true. Every call repeats the search and its logging, and
        /// a single connect calls it several times.
        /// </summary>
        private bool IsWintunInstalled()
        {
            try
            {
                string[] expectedNames = new[] { "wintun.dll", "Wintun.dll" };

                
                if (!string.IsNullOrEmpty(coreDirectory))
                {
                    foreach (string n in expectedNames)
                    {
                        string tpath = Path.Combine(coreDirectory, n);
                        if (File.Exists(tpath))
                        {
                            var fi = new FileInfo(tpath);
                            Log($"✅ Wintun found: {tpath} ({fi.Length / 1024} KB)");
                            return true;
                        }
                    }
                }

                
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string n in expectedNames)
                {
                    string pathInBase = Path.Combine(baseDir, n);
                    if (File.Exists(pathInBase))
                    {
                        var fi = new FileInfo(pathInBase);
                        Log($"✅ Wintun found (baseDir): {pathInBase} ({fi.Length / 1024} KB)");
                        return true;
                    }
                }

                
                string[] installDirs = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPN VIET NAM", "singbox"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN VIET NAM", "singbox"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN VIET NAM", "singbox")
                };
                foreach (string dir in installDirs)
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    foreach (string n in expectedNames)
                    {
                        string fp = Path.Combine(dir, n);
                        if (File.Exists(fp))
                        {
                            var fi = new FileInfo(fp);
                            Log($"✅ Wintun found (install): {fp} ({fi.Length / 1024} KB)");
                            return true;
                        }
                    }
                }

                
                
                
                
                
                try
                {
                    DirectoryInfo scan = new DirectoryInfo(baseDir);
                    for (int depth = 0; depth < 4 && scan != null; depth++, scan = scan.Parent)
                    {
                        foreach (string folder in new[] { "singbox", "wireguard" })
                        {
                            string candidate = Path.Combine(scan.FullName, folder, "wintun.dll");
                            if (File.Exists(candidate))
                            {
                                var fi = new FileInfo(candidate);
                                Log($"✅ Wintun found (sibling): {candidate} ({fi.Length / 1024} KB)");
                                return true;
                            }
                        }
                    }
                }
                catch { }

                Log($"ℹ️ Wintun not found. Searched: {coreDirectory}, {baseDir}, install dirs, sibling dirs.");
                return false;
            }
            catch (Exception ex)
            {
                Log("❌ Error checking Wintun: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the current Windows token for the built-in Administrators role; an exception
        /// counts as not elevated.
        /// </summary>
        private bool IsRunningAsAdministrator()
        {
            try
            {
                System.Security.Principal.WindowsIdentity identity =
                    System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal =
                    new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        
        /// <summary>
        /// True only while TUN was chosen for the session and the tracked core is still running.
        /// </summary>
        public bool IsTunModeActive()
        {
            return tunModeActive && IsConnected();
        }

        /// <summary>
        /// Public entry point. A Kill Switch block is lifted first so the attempt can reach the
        /// network. ConnectCore runs once; only if it fails with a local socket-access block in
        /// LastCoreError or LastServerError are the client's own firewall rules and WireGuard
        /// tunnel removed and ConnectCore run a second time, always killing existing cores.
        /// </summary>
        public bool Connect(VlessConfig config, bool killExisting = true, bool forceTunMode = false)
        {
            
            
            
            
            try
            {
                if (KillSwitch.IsBlocking)
                {
                    Log("🛡️ The Kill Switch is blocking — it is lifted for this connection attempt");
                    KillSwitch.Recover();
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not lift the Kill Switch block: " + ex.Message);
            }

            if (ConnectCore(config, killExisting, forceTunMode))
            {
                return true;
            }

            
            
            
            
            
            // Captured before the retry clears both error fields, so the first failure's text can
            // be restored if the retry leaves none.
            string failureMessage = LastServerError ?? LastCoreError;
            if (!IsLocalBlockMessage(LastCoreError) && !IsLocalBlockMessage(LastServerError))
            {
                return false;
            }

            Log("🧱 The connection was blocked on this machine (socket access forbidden).");
            Log("   Removing the client's own firewall rules and WireGuard tunnel, then retrying once...");
            AppLog.Warning("CORE", "local block (WSAEACCES) — removing own firewall rules / WireGuard tunnel and retrying");

            RemoveOwnLocalBlocks();

            bool retried = ConnectCore(config, true, forceTunMode);
            if (!retried)
            {
                
                
                if (string.IsNullOrEmpty(LastCoreError))
                {
                    LastCoreError = failureMessage;
                }

                // Reaching this return means the retry failed for another reason, already
                // described by its own error fields; otherwise the block persisted and is reported
                // as coming from outside the client.
                if (!IsLocalBlockMessage(LastCoreError) && !IsLocalBlockMessage(LastServerError))
                {
                    
                    
                    
                    
                    return false;
                }

                
                Log("❌ Still blocked after removing the client's own rules — a firewall / security suite on this machine blocks sing-box.exe.");
                AppLog.Error("CORE", "still locally blocked after the cleanup — third-party firewall / security suite");
            }
            else
            {
                Log("✅ Connected after removing the local block.");
                AppLog.Info("CORE", "connected after removing the client's own local block");
            }

            return retried;
        }

        
        
        
        
        /// <summary>
        /// Removes only what this client owns: the Kill Switch rules, and the wg0 WireGuard tunnel
        /// service when its configuration points at the wireguard.exe bundled next to the app. Each
        /// part logs and swallows its own failure.
        /// </summary>
        private void RemoveOwnLocalBlocks()
        {
            try
            {
                KillSwitch.RemoveAllOwnedRules();
                Log("   ✓ own firewall rules removed");
            }
            catch (Exception ex)
            {
                Log("   ⚠️ removing the firewall rules failed: " + ex.Message);
            }

            
            
            try
            {
                string wgExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard", "wireguard.exe");
                // Without the bundled WireGuard executable there is no tunnel of this client to
                // remove.
                if (!File.Exists(wgExe))
                {
                    return;
                }

                // sc qc prints the service's configuration including its binary path; the path
                // test below keeps a wg0 service installed by another program untouched.
                ProcessStartInfo query = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = "qc \"WireGuardTunnel$wg0\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                string ownerOutput;
                using (Process scQuery = Process.Start(query))
                {
                    ownerOutput = scQuery.StandardOutput.ReadToEnd();
                    scQuery.WaitForExit(3000);
                }

                
                
                if (ownerOutput.IndexOf(wgExe, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                ProcessStartInfo uninstall = new ProcessStartInfo
                {
                    FileName = wgExe,
                    Arguments = "/uninstalltunnelservice wg0",
                    WorkingDirectory = Path.GetDirectoryName(wgExe),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process wgProcess = Process.Start(uninstall))
                {
                    wgProcess.WaitForExit(5000);
                }

                // A one-second pause after uninstalling, before the caller tries to connect again.
                Thread.Sleep(1000);
                Log("   ✓ own WireGuard tunnel service (wg0) removed");
            }
            catch (Exception ex)
            {
                Log("   ⚠️ removing the WireGuard tunnel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does one complete connect attempt. It resets the error state, tears down any old
        /// session, resolves the server, decides TUN or proxy mode, writes config.json and starts
        /// the core, then verifies the session end to end before saving state and raising
        /// OnConnectionStatusChanged. Every failure path calls Disconnect, so false leaves no
        /// proxy, routes or core behind; exceptions become LastCoreError text when it is empty.
        /// </summary>
        private bool ConnectCore(VlessConfig config, bool killExisting = true, bool forceTunMode = false)
        {
            
            var connectWatch = Stopwatch.StartNew();
            WaitForStartupCleanup();
            Log($"[TIMING] startup cleanup wait done: {connectWatch.ElapsedMilliseconds} ms");
            
            try
            {
                Log("=== START CONNECTION PROCESS ===");
                Log($"[TUN-DEBUG] forceTunMode param received: {forceTunMode}");

                
                // Each attempt starts with clean error and diagnostic fields, so classifications
                // only reflect this attempt's core output.
                LastCoreError = null;
                LastServerError = null;
                _realityVerificationFailed = false;
                UsedTunFallback = false;
                LastTunFailureReason = null;
                LastTunDiagnostics = null;

                
                
                
                
                
                
                // Only with killExisting true is the current session disconnected and every
                // leftover core killed.
                if (IsConnected() && killExisting)
                {
                    Log("⚠️ Already connected. Disconnecting old connection...");
                    Disconnect();
                }

                
                if (killExisting)
                {
                    Log("🔧 Killing all existing core processes...");
                    KillAllCoreProcesses();
                }

                // Resolved after the old session is gone: its Disconnect clears currentServerIp.
                Log($"🔍 Resolving IP for server: {config.Server}...");
                currentServerIp = ResolveDomainToIp(config.Server);
                Log($"[TIMING] DNS resolve done: {connectWatch.ElapsedMilliseconds} ms");
                Log($"✅ Server IP resolved: {currentServerIp}");

                
                if (!IsCoreInstalled())
                {
                    Log($"❌ {coreType}.exe not found at: {corePath}");
                    Disconnect();
                    return false;
                }

                Log($"✅ Using {coreType}: {corePath}");
                Log("✅ Core directory: " + coreDirectory);

                DetectMachineKind();
                // The driver results are only logged; the mode decision below rests on
                // IsWintunInstalled and IsRunningAsAdministrator.
                DriverCheckResult driverCheck = DriverManager.RunAllChecks(Log);
                Log(
                    "[DRIVER] The driver check finished: " +
                    $"TUN usable = {driverCheck.CanUseTun}, " +
                    $"virtual machine = {driverCheck.IsVirtualMachine}, " +
                    $"needs elevation = {driverCheck.NeedsElevation}");
                DriverManager.RemoveStaleAdapter(Log);

                
                // These probes feed the log only and repeat the searches the decision below makes
                // again.
                Log($"[TUN-DEBUG] coreDirectory contains wintun.dll: {File.Exists(Path.Combine(coreDirectory ?? "", "wintun.dll"))}");
                Log($"[TUN-DEBUG] IsWintunInstalled: {IsWintunInstalled()}");
                Log($"[TUN-DEBUG] IsRunningAsAdministrator: {IsRunningAsAdministrator()}");

                bool effectiveTunMode = false;
                bool fallbackUsed = false;

                // TUN needs both wintun.dll and administrator rights. A TUN request without them
                // continues in proxy mode and sets UsedTunFallback, which later also skips the
                // proxy acceptance probe.
                if (forceTunMode)
                {
                    if (IsWintunInstalled() && IsRunningAsAdministrator())
                    {
                        Log("✅ User requested TUN Mode + Wintun + Admin → ENABLING TUN");
                        effectiveTunMode = true;
                    }
                    else
                    {
                        if (!IsWintunInstalled()) Log("⚠️ User requested TUN Mode but wintun.dll not found!");
                        if (!IsRunningAsAdministrator()) Log("⚠️ User requested TUN Mode but not running as Admin!");
                        Log("   TUN Mode requires wintun.dll next to sing-box.exe AND Admin rights.");
                        Log("   Falling back to Proxy Mode");
                        effectiveTunMode = false;
                        
                        UsedTunFallback = true;
                    }
                }
                else
                {
                    Log("ℹ️ User did not request TUN Mode → using Proxy Mode");
                    if (IsWintunInstalled() && IsRunningAsAdministrator())
                    {
                        Log("   (TUN could be enabled via the checkbox if desired.)");
                    }
                    else
                    {
                        if (!IsWintunInstalled()) Log("   Reason: Wintun not found");
                        if (!IsRunningAsAdministrator()) Log("   Reason: Not running as Administrator");
                    }
                    effectiveTunMode = false;
                }

                if (effectiveTunMode && IsVirtualMachine)
                {
                    Log($"🖥️ This is a virtual machine — the TUN setup gets " +
                        $"{TunRoutingTimeoutMs / 1000} s instead of 8 s, because the " +
                        $"hypervisor has to create the virtual adapter first.");
                }

                // Set before the core starts; each failure path below clears it again.
                tunModeActive = effectiveTunMode;

                
                
                
                if (effectiveTunMode)
                {
                    // A leftover tunnel adapter from an earlier run is cycled before the new core
                    // creates its own.
                    RemoveStaleTunAdapter();
                    Log($"[TIMING] stale adapter cleanup done: {connectWatch.ElapsedMilliseconds} ms");
                }

                
                
                // Ports are chosen before the configuration is generated because the socks and
                // http inbounds embed them.
                SelectLocalPorts();

                Log("🔧 Generating config.json...");

                string configJson = GenerateCoreConfig(config, effectiveTunMode);
                string configPath = Path.Combine(coreDirectory, "config.json");

                try
                {
                    File.WriteAllText(configPath, configJson);
                    Log("✅ Config created: " + configPath);
                }
                catch (Exception ex)
                {
                    Log("❌ Cannot write config.json: " + ex.Message);
                    Disconnect();
                    return false;
                }

                if (!File.Exists(configPath))
                {
                    Log("❌ Config file not found after creation: " + configPath);
                    Disconnect();
                    return false;
                }

                long fileSize = new FileInfo(configPath).Length;
                Log($"✅ Config file verified: {fileSize} bytes");

                Log($"✅ Connecting to {config.Server}:{config.Port}...");
                Log($"🚀 Starting core process...");

                // Until the startup check below has passed, ConnectCore itself handles an exit of
                // the core (retry, fallback or Disconnect), so the Exited handler leaves it alone.
                _startupCheckInProgress = true;
                // StartCoreProcess clears _disconnectRequested, so from here an Exited event is
                // judged by the flags of this attempt.
                if (!StartCoreProcess(configPath))
                {
                    Log("❌ Failed to start core process");
                    tunModeActive = false;
                    DiagnoseTunFailure("the core process could not be started");
                    Disconnect();
                    return false;
                }

                Log("⏳ Checking that the core stays alive...");
                // Alive check: up to four 100 ms polls, so a core that survives about 400 ms
                // counts as started; the loop ends early once the core exits.
                for (int checkPoll = 0; checkPoll < 4 && coreProcess != null && !coreProcess.HasExited; checkPoll++)
                {
                    Thread.Sleep(100);
                }

                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("❌ Core process exited immediately");
                    if (coreProcess != null)
                    {
                        Log($"   Exit code: {coreProcess.ExitCode}");
                    }

                    // A TUN core that died at once gets one retry with GenerateCoreConfigSafe,
                    // which drops the ad-blocking rule set; that retry is judged after a fixed 2 s
                    // wait rather than the polls above.
                    if (effectiveTunMode)
                    {
                        
                        
                        
                        Log("⚠️ TUN Mode failed. Retrying with minimal routing (no geosite rules)...");

                        string minimalConfig = GenerateCoreConfigSafe(config, enableTunMode: true);
                        try
                        {
                            File.WriteAllText(configPath, minimalConfig);
                            Log($"   Regenerated config (TUN, no geosite): {minimalConfig.Length} chars");
                        }
                        catch (Exception writeEx)
                        {
                            Log("   ❌ Failed to rewrite config: " + writeEx.Message);
                        }

                        bool retrySucceeded = false;
                        if (StartCoreProcess(configPath))
                        {
                            Thread.Sleep(2000);
                            if (coreProcess != null && !coreProcess.HasExited)
                            {
                                Log("✅ Retry successful! TUN Mode ACTIVE (minimal routing)");
                                retrySucceeded = true;
                            }
                        }

                        if (!retrySucceeded)
                        {
                            Log("❌ Minimal-routing TUN retry failed as well.");
                            DiagnoseTunFailure("the core exited immediately with a TUN configuration");

                            
                            
                            // The proxy fallback needs only an installed core; FallbackToProxyMode
                            // restarts it without TUN and runs the proxy probe itself.
                            if (CanFallbackToProxy() && FallbackToProxyMode(config, configPath))
                            {
                                Log("✅ Continued in the system proxy mode.");
                                fallbackUsed = true;
                            }
                            else
                            {
                                Disconnect();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        tunModeActive = false;
                        DiagnoseTunFailure("the core exited immediately");
                        Disconnect();
                        return false;
                    }
                }

                // From here on the Exited handler treats a core exit as a dropped tunnel.
                _startupCheckInProgress = false;
                Log($"✅ {coreType} started successfully (PID: {coreProcess.Id})!");
                Log("✅ ════════════════════════════════════");

                if (tunModeActive && effectiveTunMode && !fallbackUsed)
                {
                    Log("✅ TUN Mode: ACTIVE (VPN thực - route TẤT CẢ traffic)");
                    Log("✅ Virtual Network: " + TunClientAddress);
                    Log("✅ Gateway: " + TunGateway);
                    Log("✅ ALL applications will use VPN (including games)");
                    ActiveMode = ConnectionMode.Tun;

                    
                    
                    
                    
                    // Waits for the adapter, its address and a TUN-selecting default route, all
                    // created by the core's auto_route; 0 means not ready in time or the core
                    // died.
                    int tunIndex = WaitForTunReady(TunRoutingTimeoutMs);
                    Log($"[TIMING] TUN ready: {connectWatch.ElapsedMilliseconds} ms (index={tunIndex})");
                    if (tunIndex > 0)
                    {
                        
                        // The connectivity nudges run in the background so the acceptance check
                        // below is not delayed by them.
                        Task.Run(() =>
                        {
                            try
                            {
                                RefreshNetworkConnectivityIndicator();
                                ForceImmediateConnectivityProbe();
                            }
                            catch
                            {
                            }
                        });
                    }

                    if (tunIndex <= 0)
                    {
                        Log("❌ TUN routing is not ready; refusing to report a proxy-only connection as a working tunnel");
                        DiagnoseTunFailure("the TUN adapter or its routes could not be created");

                        if (CanFallbackToProxy() && FallbackToProxyMode(config, configPath))
                        {
                            Log("✅ Continued in the system proxy mode.");
                            fallbackUsed = true;
                        }
                        else
                        {
                            Disconnect();
                            return false;
                        }
                    }

                    if (!fallbackUsed)
                    {
                        // Snapshot of the routing generation; if Disconnect or a fallback changes
                        // it while Validate runs, the session is rejected below even when Validate
                        // itself passed.
                        int acceptanceGeneration = _routingGeneration;
                        try
                        {
                            TunConnectivityProbe.Validate(TunAdapterIp, tunIndex, config.ExpectedExitIp, Log);
                        }
                        catch (Exception acceptanceEx)
                        {
                            // On an acceptance failure: a REALITY rejection restarts the core with
                            // the same configuration and validates once more; a server-side error
                            // or a local block is rethrown and ends the attempt without a proxy
                            // fallback; anything else changes the generation, removes the TUN
                            // routes and falls back to the proxy mode.
                            if (!IsRealityVerificationFailure())
                            {
                                if (!string.IsNullOrEmpty(LastServerError) || IsLocalBlockMessage(LastCoreError))
                                {
                                    throw;
                                }

                                Log("⚠️ The TUN acceptance check failed (" + acceptanceEx.Message + ") — switching to the system proxy mode");
                                DiagnoseTunFailure("the TUN acceptance check failed: " + acceptanceEx.Message);
                                // Changing the generation first stops any routing work still tied
                                // to the TUN session before its routes are removed.
                                _routingGeneration++;
                                CleanupTunRouting(currentServerAddress ?? config.Server);
                                if (CanFallbackToProxy() && FallbackToProxyMode(config, configPath))
                                {
                                    Log("✅ Continued in the system proxy mode.");
                                    fallbackUsed = true;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                Log("⚠️ REALITY handshake was rejected by the server.");
                                Log("   ↩ Restarting the core with the same configuration (the Vision flow is mandatory for REALITY)...");
                                if (!RetryWithSameConfig(config, configPath, effectiveTunMode))
                                {
                                    Log("❌ The retry with the same configuration failed as well.");
                                    throw acceptanceEx;
                                }

                                // After the restart the adapter may carry a new index, so
                                // validation uses the current one with a fresh generation
                                // snapshot.
                                int restartedIndex = GetTunInterfaceIndex();
                                if (restartedIndex <= 0)
                                {
                                    Log("❌ The TUN adapter did not come back after the fallback restart.");
                                    throw acceptanceEx;
                                }

                                tunIndex = restartedIndex;
                                acceptanceGeneration = _routingGeneration;
                                TunConnectivityProbe.Validate(TunAdapterIp, tunIndex, config.ExpectedExitIp, Log);
                            }
                        }

                        if (!fallbackUsed)
                        {
                            // Any Disconnect during acceptance changes the generation, and a dead
                            // core is caught here too; the throw lands in the outer catch, which
                            // disconnects.
                            if (acceptanceGeneration != _routingGeneration || coreProcess == null || coreProcess.HasExited)
                            {
                                throw new InvalidOperationException("TUN disconnected during network acceptance");
                            }
                            Log($"[TIMING] TUN accepted before connected notification: {connectWatch.ElapsedMilliseconds} ms");
                        }
                    }
                }

                // Reached for a session that was proxy-only from the start and after any fallback
                // from TUN.
                if (fallbackUsed || !(tunModeActive && effectiveTunMode))
                {
                    Log("✅ Proxy Mode: ACTIVE");
                    ActiveMode = ConnectionMode.SystemProxy;

                    Log("🔧 Enabling Windows system proxy...");
                    if (ProxyManager.EnableProxy(HttpProxyAddress))
                    {
                        var status = ProxyManager.GetProxyStatus();
                        Log("✅ Windows proxy enabled: " + status.ProxyServer);
                        Log("   Bypass: " + status.ProxyOverride);
                        Log("✅ Proxy will auto-disable on disconnect");
                    }
                    else
                    {
                        Log("⚠️ Could not enable Windows proxy automatically");
                        Log("   You may need to set it manually in Windows Settings");
                    }

                    Log("⚠️ Only apps supporting proxy will work");
                    Log("💡 To enable TUN Mode: Run as Admin + Install wintun.dll");

                    
                    
                    
                    
                    
                    
                    
                    // UsedTunFallback is true either after FallbackToProxyMode, which already ran
                    // ProxyConnectivityProbe, or when TUN was requested without Wintun or
                    // administrator rights; only a plain proxy request is validated here.
                    if (!UsedTunFallback)
                    {
                        try
                        {
                            ProxyConnectivityProbe.Validate(HttpProxyAddress, config.ExpectedExitIp, Log);
                        }
                        catch (Exception ex)
                        {
                            if (!IsRealityVerificationFailure())
                            {
                                throw;
                            }

                            Log("⚠️ REALITY handshake was rejected by the server.");
                            Log("   ↩ Restarting the core with the same configuration (the Vision flow is mandatory for REALITY)...");
                            if (!RetryWithSameConfig(config, configPath, effectiveTunMode))
                            {
                                Log("❌ The retry with the same configuration failed as well.");
                                throw ex;
                            }

                            ProxyConnectivityProbe.Validate(HttpProxyAddress, config.ExpectedExitIp, Log);
                        }
                    }
                }

                Log("✅ SOCKS5 Proxy: " + SocksProxyAddress);
                Log("✅ HTTP Proxy:   " + HttpProxyAddress);
                Log("✅ ════════════════════════════════════");

                // Persisted so CleanupOnStartup on the next start can tell a live session from a
                // stale one.
                ConnectionState state = new ConnectionState
                {
                    IsConnected = true,
                    ConfigName = config.GetDisplayName(),
                    ServerAddress = config.Server,
                    ServerPort = config.Port,
                    LastConnected = DateTime.Now,
                    VlessUrl = config.ToVlessUrl(),
                    UUID = config.UUID
                };
                StateManager.SaveState(state);

                
                
                
                // Raised only after every check passed, so listeners never see true for a session
                // that is about to be torn down.
                OnConnectionStatusChanged?.Invoke(this, true);
                Log("=== CONNECTION SUCCESSFUL ===");
                return true;
            }
            catch (Exception ex)
            {
                Log("❌ EXCEPTION in Connect(): " + ex.Message);
                Log("❌ Stack Trace: " + ex.StackTrace);
                
                
                
                
                
                // A failure without any core output still leaves text the UI can show and
                // ClassifyCoreError can read; an inner exception's message is appended in
                // parentheses.
                if (string.IsNullOrEmpty(LastCoreError))
                {
                    string reason = ex.InnerException != null ? ex.Message + " (" + ex.InnerException.Message + ")" : ex.Message;
                    LastCoreError = "ERROR " + reason;
                }
                tunModeActive = false;
                Disconnect();
                return false;
            }
        }

        
        /// <summary>
        /// Set from the output callbacks when a REALITY rejection line appears and reset at the
        /// start of each ConnectCore.
        /// </summary>
        private volatile bool _realityVerificationFailed;

        
        
        
        
        
        /// <summary>
        /// True when the sticky flag is set or the current LastCoreError itself reads like a
        /// REALITY rejection.
        /// </summary>
        private bool IsRealityVerificationFailure()
        {
            if (_realityVerificationFailed) return true;
            return IsRealityVerificationMessage(LastCoreError);
        }

        /// <summary>
        /// Case-insensitive match on four wordings of a REALITY rejection; null or empty text is
        /// never a match.
        /// </summary>
        private static bool IsRealityVerificationMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("reality verification failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("reality handshake failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("reality authentication failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("failed to verify reality", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        
        
        
        
        
        /// <summary>
        /// Restarts the core with a freshly generated, identical configuration after a REALITY
        /// rejection; _coreRestartInProgress covers the stop so the Exited handler can tell it was
        /// intended. Each failure restores the error fields saved before the restart, so the caller
        /// reports the first attempt's messages. True means the core survived the 400 ms check and,
        /// in TUN mode, routing came back.
        /// </summary>
        private bool RetryWithSameConfig(VlessConfig config, string configPath, bool enableTunMode)
        {
            try
            {
                _coreRestartInProgress = true;
                try
                {
                    StopCoreProcess();
                }
                finally
                {
                    _coreRestartInProgress = false;
                }

                
                
                
                string savedLastCoreError = LastCoreError;
                string savedLastServerError = LastServerError;

                string retryConfig = GenerateCoreConfig(config, enableTunMode);
                File.WriteAllText(configPath, retryConfig);
                Log($"   Regenerated the identical configuration for the retry: {retryConfig.Length} chars");

                if (!StartCoreProcess(configPath))
                {
                    Log("   ❌ The core did not start with the retry configuration.");
                    LastCoreError = savedLastCoreError;
                    LastServerError = savedLastServerError;
                    return false;
                }

                for (int i = 0; i < 4 && coreProcess != null && !coreProcess.HasExited; i++)
                {
                    Thread.Sleep(100);
                }

                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("   ❌ The core exited immediately with the retry configuration.");
                    LastCoreError = savedLastCoreError;
                    LastServerError = savedLastServerError;
                    return false;
                }

                if (tunModeActive && enableTunMode && WaitForTunReady(TunRoutingTimeoutMs) <= 0)
                {
                    Log("   ❌ The TUN routing was not restored for the retry attempt.");
                    LastCoreError = savedLastCoreError;
                    LastServerError = savedLastServerError;
                    return false;
                }

                Log("   ✅ The configuration is running again.");
                return true;
            }
            catch (Exception ex)
            {
                Log("   ❌ The retry attempt failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs TunDiagnostics over the core directory and keeps both the raw results and a user
        /// message; if the diagnostics throw, only a short message with the given reason is kept.
        /// Each line of a multi-line message gets its own [DIAG] prefix in the log.
        /// </summary>
        private void DiagnoseTunFailure(string reason)
        {
            Log("[DIAG] The TUN mode failed: " + reason);
            try
            {
                LastTunDiagnostics = TunDiagnostics.RunAll(coreDirectory, Log);
                LastTunFailureReason = TunDiagnostics.BuildUserMessage(LastTunDiagnostics, UsedTunFallback);
                Log("[DIAG] " + LastTunFailureReason.Replace("\n", "\n[DIAG] "));
            }
            catch (Exception ex)
            {
                Log("[DIAG] The diagnostics could not be run: " + ex.Message);
                LastTunFailureReason = "The TUN mode failed: " + reason;
            }
        }

        
        /// <summary>
        /// Only checks that the core executable is present.
        /// </summary>
        public bool CanFallbackToProxy()
        {
            return IsCoreInstalled();
        }

        
        
        
        
        /// <summary>
        /// Stops the TUN core, rewrites config.json without the tun inbound, starts the core and
        /// applies the same 400 ms alive check. Mode fields change only after the core survives,
        /// and ProxyConnectivityProbe must then pass; its exception is caught and returns false
        /// like every other failure.
        /// </summary>
        private bool FallbackToProxyMode(VlessConfig config, string configPath)
        {
            Log("🔄 Falling back to the system proxy mode so the connection still works...");
            try
            {
                
                _coreRestartInProgress = true;
                try
                {
                    StopCoreProcess();
                }
                finally
                {
                    _coreRestartInProgress = false;
                }

                string proxyConfig = GenerateCoreConfig(config, enableTunMode: false);
                File.WriteAllText(configPath, proxyConfig);
                Log($"   Regenerated config for the proxy mode: {proxyConfig.Length} chars");

                if (!StartCoreProcess(configPath))
                {
                    Log("   ❌ The core did not start in the proxy mode.");
                    return false;
                }

                
                for (int i = 0; i < 4 && coreProcess != null && !coreProcess.HasExited; i++)
                {
                    Thread.Sleep(100);
                }

                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("   ❌ The core exited immediately in the proxy mode.");
                    return false;
                }

                tunModeActive = false;
                UsedTunFallback = true;
                ActiveMode = ConnectionMode.SystemProxy;

                
                ProxyConnectivityProbe.Validate(HttpProxyAddress, config.ExpectedExitIp, Log);

                Log("   ✅ The proxy mode is working.");
                return true;
            }
            catch (Exception ex)
            {
                Log("   ❌ The fallback to the proxy mode failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Kills the current core, waits up to 3 s, and always disposes it and clears the field,
        /// even when the kill throws; a null field is a no-op.
        /// </summary>
        private void StopCoreProcess()
        {
            if (coreProcess == null) return;

            try
            {
                if (!coreProcess.HasExited)
                {
                    Log($"   Stopping the core process (PID: {coreProcess.Id})...");
                    coreProcess.Kill();
                    coreProcess.WaitForExit(3000);
                }
            }
            catch (Exception ex)
            {
                Log("   ⚠️ Error while stopping the core: " + ex.Message);
            }
            finally
            {
                try { coreProcess.Dispose(); } catch { }
                coreProcess = null;
            }
        }

        /// <summary>
        /// Creates, wires and starts a new core for the given config; the new object replaces
        /// coreProcess before it starts. Both output streams feed RecordCoreError and the log.
        /// Returns false when the executable or config is missing or the start fails, catching
        /// every exception.
        /// </summary>
        private bool StartCoreProcess(string configPath)
        {
            try
            {
                Log("🔧 Starting " + coreType + " process...");
                Log("   Executable: " + corePath);
                Log("   Config: " + configPath);
                Log("   Working Dir: " + coreDirectory);

                if (!File.Exists(corePath))
                {
                    Log("❌ Executable not found: " + corePath);
                    return false;
                }

                var fileInfo = new FileInfo(corePath);
                Log($"   Executable size: {fileInfo.Length / 1024 / 1024} MB");

                if (!File.Exists(configPath))
                {
                    Log("❌ Config not found: " + configPath);
                    return false;
                }

                var configInfo = new FileInfo(configPath);
                Log($"   Config size: {configInfo.Length} bytes");

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = corePath,
                    Arguments = $"run -c \"{configPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = coreDirectory
                };

                Log("   Command: \"" + startInfo.FileName + "\" " + startInfo.Arguments);

                coreProcess = new Process { StartInfo = startInfo };

                coreProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        RecordCoreError(e.Data);
                        Log("[" + coreType + " OUT] " + e.Data);
                    }
                };
                coreProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        RecordCoreError(e.Data);
                        Log("[" + coreType + " ERR] " + e.Data);
                    }
                };
                // Runs on a pool thread when a core exits. It checks, in order, a deliberate
                // restart, a requested Disconnect, the ConnectCore startup check and whether the
                // exited process is still the current one; only an exit that passes all four
                // raises OnTunnelDropped and disconnects.
                coreProcess.Exited += (s, e) =>
                {
                    
                    
                    
                    
                    int exitCode = -1;
                    try
                    {
                        // coreProcess may already point to a newer process or be null here; any
                        // failure reading the code leaves -1.
                        exitCode = coreProcess?.ExitCode ?? -1;
                    }
                    catch
                    {
                    }
                    Log("⚠️ " + coreType + " process exited unexpectedly (Exit code: " + exitCode + ")");

                    if (_coreRestartInProgress)
                    {
                        
                        Log("   (the core was stopped on purpose for the REALITY fallback)");
                        return;
                    }

                    if (_disconnectRequested)
                    {
                        
                        Log("   (the core was stopped by Disconnect — not a drop)");
                        return;
                    }

                    if (_startupCheckInProgress)
                    {
                        Log("   (the core exited during the startup check — handled by Connect)");
                        return;
                    }

                    // A core replaced by a restart can exit late; comparing the sender with the
                    // current object keeps it from tearing down the new session.
                    Process exitedProcess = s as Process;
                    if (exitedProcess != null && exitedProcess != coreProcess)
                    {
                        Log("   (a replaced core exited — ignored)");
                        return;
                    }

                    
                    
                    
                    try
                    {
                        OnTunnelDropped?.Invoke(this, EventArgs.Empty);
                    }
                    catch
                    {
                    }
                    Disconnect();
                };
                // EnableRaisingEvents must be on before Start for the Exited event to be raised.
                coreProcess.EnableRaisingEvents = true;

                Log("🚀 Launching process...");
                // Cleared here so the new core's exit is not mistaken for the previous Disconnect.
                _disconnectRequested = false;

                if (coreProcess.Start())
                {
                    // Registered so CoreProcessCleaner's kill and running checks include it; the
                    // asynchronous reads begin only after a successful start, which
                    // BeginOutputReadLine requires.
                    CoreProcessCleaner.RegisterOwnedProcess(coreProcess);
                    coreProcess.BeginOutputReadLine();
                    coreProcess.BeginErrorReadLine();

                    Log("✅ Process started successfully!");
                    Log($"   Process ID (PID): {coreProcess.Id}");
                    Log($"   Process name: {coreProcess.ProcessName}");

                    return true;
                }

                Log("❌ Process.Start() returned false");
                return false;
            }
            catch (System.ComponentModel.Win32Exception w32ex)
            {
                Log("❌ Win32Exception: " + w32ex.Message);
                Log($"   Error Code: {w32ex.NativeErrorCode}");
                return false;
            }
            catch (Exception ex)
            {
                Log("❌ Exception starting process: " + ex.Message);
                return false;
            }
        }

        
        /// <summary>
        /// Full configuration: the ad-blocking rule set when available and the flow from the link.
        /// </summary>
        public string GenerateCoreConfig(VlessConfig config, bool enableTunMode = false)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules: true, omitFlow: false);
        }

        
        
        
        
        /// <summary>
        /// Same as the full configuration without the ad-blocking rule set; ConnectCore uses it for
        /// its single TUN retry.
        /// </summary>
        public string GenerateCoreConfigSafe(VlessConfig config, bool enableTunMode = true)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules: false, omitFlow: false);
        }

        
        
        internal string GenerateCoreConfigWithoutFlowForTest(VlessConfig config, bool enableTunMode, bool useGeositeRules = true)
        {
            return GenerateCoreConfigWithoutFlow(config, enableTunMode, useGeositeRules);
        }

        
        
        
        
        
        
        /// <summary>
        /// Lets tests get a tun inbound without Wintun or administrator rights;
        /// GenerateCoreConfigCore checks it first.
        /// </summary>
        internal bool ForceTunForTest { get; set; }

        
        
        internal string GenerateCoreConfigForTest(VlessConfig config, bool enableTunMode, bool useGeositeRules = true)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules, omitFlow: false);
        }

        
        private string GenerateCoreConfigWithoutFlow(VlessConfig config, bool enableTunMode, bool useGeositeRules)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules, omitFlow: true);
        }

        /// <summary>
        /// Builds the sing-box JSON and records currentServerAddress for later route cleanup, using
        /// currentServerIp from the last resolution. enableTunMode only adds the tun inbound when
        /// Wintun and admin rights are present or the test switch is set, and tunEffective, not the
        /// parameter, gates every TUN-only piece below. useGeositeRules controls the ad-block rule
        /// set and omitFlow drops the Vision flow.
        /// </summary>
        private string GenerateCoreConfigCore(VlessConfig config, bool enableTunMode, bool useGeositeRules, bool omitFlow)
        {
            currentServerAddress = config.Server;

            
            bool gameMode = config != null && config.GameMode;

            Log($"🔧 Generating config for: {config.Server}:{config.Port}");
            Log($"   TUN Mode: {(enableTunMode ? "ENABLED ✅" : "DISABLED (Proxy Mode)")}");
            Log($"   Game Mode: {(gameMode ? "ON 🎮 (optimized for games)" : "OFF")}");

            
            
            
            string tunInterfaceName = TunnelAdapter.Name;

            
            JArray inbounds = new JArray();
            
            
            
            
            bool tunEffective = false;
            if (enableTunMode)
            {
                
                if (ForceTunForTest || (IsWintunInstalled() && IsRunningAsAdministrator()))
                {
                    Log("🔧 Adding REAL TUN inbound (type: tun) ...");
                    // auto_route lets the core install the default routes through the tunnel,
                    // which WaitForTunReady then only observes. The gateway's /24 is listed beside
                    // the client address, and the MTU is 1500 in Game Mode and 1400 otherwise.
                    inbounds.Add(new JObject
                    {
                        ["type"] = "tun",
                        ["tag"] = "tun-in",
                        ["interface_name"] = tunInterfaceName,
                        
                        
                        ["address"] = new JArray(TunClientAddress, TunGateway + "/24", TunClientAddressV6),
                        
                        
                        
                        
                        ["mtu"] = gameMode ? 1500 : 1400,
                        ["stack"] = "system",
                        ["strict_route"] = false,
                        
                        
                        
                        
                        ["auto_route"] = true
                    });
                    Log($"✅ TUN inbound added (interface={tunInterfaceName}, address={TunClientAddress} + {TunGateway}/24, stack=system, mtu={(gameMode ? 1500 : 1400)})");
                    tunEffective = true;
                }
            }

            
            
            
            
            // Both proxy inbounds listen on loopback only, on the ports chosen by
            // SelectLocalPorts; udp_fragment is switched off in Game Mode.
            inbounds.Add(new JObject
            {
                ["type"] = "socks",
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = SocksPort,
                
                
                
                
                
                
                
                ["udp_fragment"] = !gameMode
            });
            inbounds.Add(new JObject
            {
                ["type"] = "http",
                ["tag"] = "http-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = HttpPort
            });

            
            
            
            
            // server uses the pre-resolved IPv4 address when there is one, so the core reaches the
            // server without its own lookup; the IPv4-only domain_resolver covers a name left
            // unresolved, and connect_timeout bounds each dial to 15 s.
            JObject vlessOutbound = new JObject
            {
                ["type"] = "vless",
                ["tag"] = "proxy",
                
                
                
                ["server"] = currentServerIp ?? config.Server,
                ["server_port"] = config.Port,
                ["uuid"] = config.UUID,
                ["packet_encoding"] = "xudp",
                
                
                
                ["domain_resolver"] = new JObject
                {
                    ["server"] = "dns-resolver",
                    ["strategy"] = "ipv4_only"
                },
                
                
                
                
                
                
                ["connect_timeout"] = "15s"
            };

            
            
            
            
            
            
            
            // omitFlow drops the flow; the log line appears only when a flow would otherwise have
            // been sent.
            string effectiveFlow = omitFlow ? null : EffectiveFlow(config);
            if (!string.IsNullOrEmpty(effectiveFlow))
            {
                vlessOutbound["flow"] = effectiveFlow;
            }
            else if (omitFlow && !string.IsNullOrEmpty(EffectiveFlow(config)))
            {
                Log("   ↩ Omitting the XTLS Vision flow (REALITY authentication stays enabled)");
            }

            
            
            
            
            // Plain TCP returns null, and the outbound then carries no transport key.
            JObject transportObject = BuildTransport(config);
            if (transportObject != null)
            {
                vlessOutbound["transport"] = transportObject;
            }

            
            
            
            
            
            
            
            
            
            // Security "reality" or "tls" builds a tls object; any other value, including "none",
            // leaves the outbound without one. server_name falls back to the server name when the
            // link gives no SNI.
            bool securityReality = string.Equals(config.Security, "reality", StringComparison.OrdinalIgnoreCase);
            bool securityTls = string.Equals(config.Security, "tls", StringComparison.OrdinalIgnoreCase);
            if (securityReality || securityTls)
            {
                JObject tlsObject = new JObject
                {
                    ["enabled"] = true,
                    
                    
                    
                    
                    ["server_name"] = !string.IsNullOrEmpty(config.Sni) ? config.Sni : config.Server
                };
                if (securityReality)
                {
                    // A missing public key becomes an empty string, and a short id that is not
                    // even-length hex becomes empty as well.
                    JObject realityObject = new JObject
                    {
                        ["enabled"] = true,
                        
                        
                        ["public_key"] = config.PublicKey ?? string.Empty,
                        ["short_id"] = EffectiveShortId(config.ShortId)
                    };
                    // The REALITY client always sends a uTLS fingerprint, "chrome" when the link
                    // names none.
                    tlsObject["utls"] = new JObject
                    {
                        ["enabled"] = true,
                        
                        
                        ["fingerprint"] = !string.IsNullOrEmpty(config.Fingerprint) ? config.Fingerprint : "chrome"
                    };
                    tlsObject["reality"] = realityObject;
                }
                else
                {
                    
                    
                    // ALPN only applies to plain TLS: "h2, http/1.1" becomes ["h2","http/1.1"],
                    // and empty pieces are dropped so a stray comma adds nothing.
                    if (!string.IsNullOrWhiteSpace(config.Alpn))
                    {
                        JArray alpnArray = new JArray();
                        foreach (string alpnToken in config.Alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            alpnArray.Add(alpnToken.Trim());
                        }
                        if (alpnArray.Count > 0)
                        {
                            tlsObject["alpn"] = alpnArray;
                        }
                    }
                    // Plain TLS uses the same uTLS fingerprint rule as REALITY.
                    tlsObject["utls"] = new JObject
                    {
                        ["enabled"] = true,
                        ["fingerprint"] = !string.IsNullOrEmpty(config.Fingerprint) ? config.Fingerprint : "chrome"
                    };
                }
                vlessOutbound["tls"] = tlsObject;
            }

            
            
            
            
            
            
            
            
            
            
            
            // Multiplexing is added only for the ws, httpupgrade, http and grpc transports and
            // never in Game Mode, where a log line records that it is off.
            string effectiveNetwork = EffectiveNetwork(config);
            if (!gameMode && ShouldUseMultiplex(effectiveNetwork))
            {
                vlessOutbound["multiplex"] = new JObject
                {
                    ["enabled"] = true,
                    ["protocol"] = "h2mux",
                    ["max_connections"] = 4,
                    ["min_streams"] = 4,
                    ["max_streams"] = 0,
                    ["padding"] = false
                };
            }
            else if (gameMode)
            {
                Log("   ↩ Multiplexing is off (Game Mode)");
            }

            
            
            
            
            
            
            
            if (gameMode)
            {
                // Game Mode adds a 25 s TCP keep-alive on the proxy outbound.
                vlessOutbound["tcp_keep_alive"] = "25s";
                Log("   ↩ TCP keep-alive is on, interval = 25 s (Game Mode)");
            }

            
            
            
            
            
            
            
            // Three outbounds referenced by tag from the route rules: proxy, direct and block. The
            // direct outbound resolves names through the same IPv4-only resolver as the proxy.
            JArray outbounds = new JArray
            {
                vlessOutbound,
                new JObject
                {
                    ["type"] = "direct",
                    ["tag"] = "direct",
                    
                    
                    
                    ["domain_resolver"] = new JObject
                    {
                        ["server"] = "dns-resolver",
                        ["strategy"] = "ipv4_only"
                    }
                },
                new JObject
                {
                    ["type"] = "block",
                    ["tag"] = "block"
                }
            };

            
            // Two DNS-over-HTTPS servers reached through the proxy outbound plus the system
            // resolver under dns-local.
            JArray dnsServers = new JArray
            {
                
                
                
                
                
                
                new JObject
                {
                    ["type"] = "https",
                    ["tag"] = "dns-resolver",
                    ["server"] = "1.1.1.1",
                    ["server_port"] = 443,
                    ["path"] = "/dns-query",
                    ["detour"] = "proxy"
                },
                
                new JObject
                {
                    ["type"] = "https",
                    ["tag"] = "dns-resolver-2",
                    ["server"] = "8.8.8.8",
                    ["server_port"] = 443,
                    ["path"] = "/dns-query",
                    ["detour"] = "proxy"
                },
                
                
                
                new JObject
                {
                    ["type"] = "local",
                    ["tag"] = "dns-local"
                }
            };

            
            
            
            // Every answer is limited to IPv4, and any query no DNS rule picks goes to the first
            // DoH server.
            JObject dnsObject = new JObject
            {
                ["servers"] = dnsServers,
                ["strategy"] = "ipv4_only",
                
                
                
                
                ["final"] = "dns-resolver"
            };

            
            
            
            JArray dnsRules = new JArray();

            // TUN-only DNS pieces are inserted at the front, so after both inserts the order is
            // fakeip-pool, static-hosts, dns-resolver, dns-resolver-2, dns-local. The hosts server
            // answers the four NCSI names with a fixed address, and the rule routes only those
            // names to it.
            if (tunEffective)
            {
                
                
                
                
                
                dnsServers.Insert(0, new JObject
                {
                    ["type"] = "fakeip",
                    ["tag"] = "fakeip-pool",
                    ["inet4_range"] = "198.18.0.0/15",
                    ["inet6_range"] = "fc00::/18"
                });

                
                
                
                
                JObject ncsiHosts = new JObject
                {
                    ["dns.msftncsi.com"] = "131.107.255.255",
                    ["www.msftncsi.com"] = "131.107.255.255",
                    ["dns.msftconnecttest.com"] = "131.107.255.255",
                    ["www.msftconnecttest.com"] = "131.107.255.255"
                };
                dnsServers.Insert(1, new JObject
                {
                    ["type"] = "hosts",
                    ["tag"] = "static-hosts",
                    ["predefined"] = ncsiHosts
                });

                dnsRules.Add(new JObject
                {
                    ["domain"] = new JArray(
                        "dns.msftncsi.com",
                        "www.msftncsi.com",
                        "dns.msftconnecttest.com",
                        "www.msftconnecttest.com"),
                    ["action"] = "route",
                    ["server"] = "static-hosts"
                });
            }

            // The rules key is omitted entirely when no rule was added, as in proxy mode.
            if (dnsRules.Count > 0)
            {
                dnsObject["rules"] = dnsRules;
            }

            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            // Rules are matched top-down: sniff, DNS hijack, local ranges direct, the two DoH
            // addresses via proxy, listed game ports via proxy, the optional ad block, then
            // everything else via proxy. Because the local-range rule comes first, LAN traffic
            // goes direct even on a game port.
            JArray routeRules = new JArray();

            
            
            // The ad rule set must be a local .srs file in the core directory; its absence only
            // disables ad blocking.
            string ruleSetDir = coreDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
            string geositeAdsPath = Path.Combine(ruleSetDir, "geosite-category-ads-all.srs");
            bool adsRuleSetAvailable = false;
            try { adsRuleSetAvailable = File.Exists(geositeAdsPath); } catch { }

            routeRules.Add(new JObject
            {
                ["action"] = "sniff"
            });

            
            // Traffic sniffed as DNS is answered by the core's own DNS module instead of being
            // forwarded as plain traffic.
            routeRules.Add(new JObject
            {
                ["action"] = "hijack-dns",
                ["protocol"] = "dns"
            });

            
            
            // In TUN mode multicast and the limited broadcast address also go direct, since the
            // tunnel captures all traffic; proxy mode only lists the loopback, private and
            // link-local ranges.
            if (tunEffective)
            {
                
                routeRules.Add(new JObject
                {
                    ["ip_cidr"] = new JArray(
                        
                        
                        
                        
                        "127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16",
                        
                        
                        
                        
                        
                        
                        
                        "224.0.0.0/4", "255.255.255.255/32"),
                    ["outbound"] = "direct"
                });
            }
            else
            {
                
                routeRules.Add(new JObject
                {
                    ["ip_cidr"] = new JArray(
                        
                        
                        
                        
                        
                        "127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16"),
                    ["outbound"] = "direct"
                });
            }

            
            
            // Connections to the two DoH server addresses are matched explicitly and sent through
            // the proxy.
            routeRules.Add(new JObject
            {
                ["ip_cidr"] = new JArray("1.1.1.1/32", "8.8.8.8/32"),
                ["outbound"] = "proxy"
            });

            
            
            
            // Listed game ports for TCP and UDP; their outbound is proxy, the same as the
            // catch-all rule below.
            routeRules.Add(new JObject
            {
                ["port"] = new JArray(
                    2099, 3074, 3458, 3658, 3659, 7777, 7778, 11111, 11112,
                    20001, 20101, 40100, 80, 443),
                ["port_range"] = new JArray(
                    "3000:3010", "5000:5500", "5222:5223", "5222:5230", "6000:6020",
                    "6881:6889", "8393:8400", "20000:20100", "25565:25570",
                    "27000:27020", "27000:27031", "27015:27050", "27035:27036",
                    "30000:30050"),
                ["network"] = "tcp,udp",
                ["outbound"] = "proxy"
            });

            
            
            
            
            
            
            
            
            
            
            
            
            // This rule and its rule_set declaration below test the same three conditions, so the
            // rule never names a set that is not declared.
            if (useGeositeRules && adsRuleSetAvailable && !gameMode)
            {
                routeRules.Add(new JObject
                {
                    ["rule_set"] = new JArray("geosite-category-ads-all"),
                    ["outbound"] = "block"
                });
            }
            else if (gameMode)
            {
                Log("   ↩ Ad blocking is off (Game Mode)");
            }

            
            routeRules.Add(new JObject
            {
                ["network"] = "tcp,udp",
                ["outbound"] = "proxy"
            });

            
            
            
            
            
            // final sends anything unmatched to proxy, and auto_detect_interface makes the core
            // bind its own outbound connections to the physical interface so they do not loop back
            // into the tunnel.
            JObject routeObject = new JObject
            {
                ["rules"] = routeRules,
                ["final"] = "proxy",
                
                
                
                
                
                ["auto_detect_interface"] = true,
                
                
                
                
                ["default_domain_resolver"] = new JObject
                {
                    ["server"] = "dns-resolver",
                    ["strategy"] = "ipv4_only"
                }
            };

            
            
            
            
            if (useGeositeRules && adsRuleSetAvailable && !gameMode)
            {
                // Declared as a local binary rule set read from the core directory.
                routeObject["rule_set"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "local",
                        ["tag"] = "geosite-category-ads-all",
                        ["format"] = "binary",
                        ["path"] = geositeAdsPath
                    }
                };
            }
            else if (useGeositeRules && !gameMode)
            {
                Log("ℹ️ The ad-blocking rule set is missing (" + geositeAdsPath + ") — continuing without ad blocking");
            }

            // Log level warn keeps INFO lines out of the output, and the cache file goes to the
            // first writable data folder.
            var configRoot = new JObject
            {
                ["log"] = new JObject
                {
                    
                    ["level"] = "warn",
                    // Without the core's timestamp each line starts with its level, which
                    // LooksLikeErrorLine needs to leave out WARN and INFO lines.
                    ["timestamp"] = false
                },
                ["inbounds"] = inbounds,
                ["outbounds"] = outbounds,
                ["route"] = routeObject,
                ["dns"] = dnsObject,
                ["experimental"] = new JObject
                {
                    ["cache_file"] = new JObject
                    {
                        ["enabled"] = true,
                        
                        
                        ["path"] = Path.Combine(GetWritableDataDirectory(), "cache.db")
                    }
                }
            };

            string result = configRoot.ToString(Formatting.Indented);
            Log($"✅ Config generated ({result.Length} chars)");
            return result;
        }

        
        
        
        
        
        
        
        
        
        /// <summary>
        /// Normalises the link's transport name: "WebSocket" becomes "ws", "raw" or an empty value
        /// "tcp", and "xhttp", "splithttp", "h2", "http" and "quic" all map to "http". Unknown
        /// names fall back to "tcp", which builds no transport.
        /// </summary>
        private static string EffectiveNetwork(VlessConfig config)
        {
            string type = (config.Type ?? "tcp").Trim().ToLowerInvariant();
            switch (type)
            {
                case "tcp":
                case "raw":
                case "":
                    return "tcp";
                case "ws":
                case "websocket":
                    return "ws";
                case "httpupgrade":
                    return "httpupgrade";
                case "grpc":
                    return "grpc";
                
                
                
                
                
                
                
                
                
                
                case "splithttp":
                case "xhttp":
                    return "http";
                
                
                
                
                
                
                
                
                
                
                case "h2":
                case "http":
                case "quic":
                    return "http";
                default:
                    return "tcp";
            }
        }

        
        
        
        
        /// <summary>
        /// Turns the normalised network into a sing-box transport. ws, httpupgrade and http always
        /// use path "/" and take the host from the SNI, else from the server name; grpc only
        /// carries the service name, empty when none is given.
        /// </summary>
        private static JObject BuildTransport(VlessConfig config)
        {
            string effectiveNetwork = EffectiveNetwork(config);
            string hostValue = !string.IsNullOrEmpty(config.Sni) ? config.Sni : config.Server;
            switch (effectiveNetwork)
            {
                case "ws":
                    return new JObject
                    {
                        ["type"] = "ws",
                        ["path"] = "/",
                        ["headers"] = new JObject { ["Host"] = hostValue }
                    };
                case "httpupgrade":
                    return new JObject
                    {
                        ["type"] = "httpupgrade",
                        ["path"] = "/",
                        ["headers"] = new JObject { ["Host"] = hostValue }
                    };
                case "grpc":
                    string serviceNameValue = !string.IsNullOrEmpty(config.ServiceName) ? config.ServiceName : "";
                    return new JObject
                    {
                        ["type"] = "grpc",
                        ["service_name"] = serviceNameValue
                    };
                case "http":
                    return new JObject
                    {
                        ["type"] = "http",
                        ["host"] = new JArray(hostValue),
                        ["path"] = "/"
                    };
                default:
                    return null;
            }
        }

        
        
        
        
        /// <summary>
        /// Keeps the flow only with TLS or REALITY and only for the two Vision values, trimmed and
        /// lowercased: "XTLS-RPRX-Vision" with security "reality" gives "xtls-rprx-vision", while
        /// the same flow with security "none", or any other flow name, gives null.
        /// </summary>
        private static string EffectiveFlow(VlessConfig config)
        {
            
            
            
            
            if (string.IsNullOrEmpty(config.Flow)) return null;

            string security = (config.Security ?? "none").Trim().ToLowerInvariant();
            if (security != "tls" && security != "reality") return null;

            string flowValue = config.Flow.Trim().ToLowerInvariant();
            if (flowValue == "xtls-rprx-vision" || flowValue == "xtls-rprx-vision-udp443")
            {
                return flowValue;
            }
            return null;
        }

        
        
        
        
        /// <summary>
        /// Returns the trimmed short id only if it is an even number of hex digits: "0a1b" stays,
        /// while "abc" (odd length) and "zz" (not hex) become empty; null or whitespace gives
        /// empty.
        /// </summary>
        private static string EffectiveShortId(string shortId)
        {
            if (string.IsNullOrWhiteSpace(shortId)) return string.Empty;

            string value = shortId.Trim();
            if (value.Length == 0 || (value.Length % 2) != 0)
            {
                return string.Empty;
            }

            foreach (char ch in value)
            {
                bool isHex = (ch >= '0' && ch <= '9') ||
                             (ch >= 'a' && ch <= 'f') ||
                             (ch >= 'A' && ch <= 'F');
                if (!isHex)
                {
                    return string.Empty;
                }
            }

            return value;
        }

        
        
        /// <summary>
        /// True for the HTTP-based and gRPC transports; plain TCP never gets multiplexing.
        /// </summary>
        private static bool ShouldUseMultiplex(string network)
        {
            
            
            return network == "ws" || network == "httpupgrade" || network == "http" || network == "grpc";
        }

        /// <summary>
        /// Tears down the session and may be called with nothing connected. _disconnectRequested is
        /// set and the generation changed before anything is killed, so the Exited handler and
        /// background routing see the shutdown as intended. Cores are killed before and after the
        /// tracked process is stopped, TUN routes are removed, fields and saved state are cleared
        /// and OnConnectionStatusChanged(false) fires; an exception skips the rest and is only
        /// logged.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Log("=== DISCONNECTING ===");

                _disconnectRequested = true;
                _routingGeneration++;

                // The proxy is switched off first; when the normal path reports failure,
                // ForceClearProxy is tried.
                Log("🔧 Disabling Windows proxy...");
                if (!ProxyManager.DisableProxy())
                {
                    Log("⚠️ Normal disable failed, trying force clear...");
                    if (ProxyManager.ForceClearProxy())
                    {
                        Log("✅ Proxy force cleared");
                    }
                    else
                    {
                        Log("⚠️ Could not disable proxy automatically");
                    }
                }
                else
                {
                    Log("✅ Proxy disabled successfully");
                }

                KillAllCoreProcesses();

                if (coreProcess != null && !coreProcess.HasExited)
                {
                    Log($"Stopping {coreType} process (PID: {coreProcess.Id})...");
                    try
                    {
                        coreProcess.Kill();
                        coreProcess.WaitForExit(3000);
                    }
                    catch (Exception ex)
                    {
                        Log("⚠️ Error killing process: " + ex.Message);
                    }
                    finally
                    {
                        coreProcess.Dispose();
                        coreProcess = null;
                    }
                }
                // A core that KillAllCoreProcesses has already ended is released as well.
                coreProcess?.Dispose();
                coreProcess = null;

                KillAllCoreProcesses();

                
                
                Log("🔧 Cleaning up TUN routes (unconditional)...");
                // Runs for every session, TUN or proxy alike.
                CleanupTunRouting(currentServerAddress ?? "");

                tunModeActive = false;
                currentServerAddress = null;
                currentServerIp = null;
                ActiveMode = ConnectionMode.None;

                StateManager.ClearState();

                Log("✅ Disconnected successfully");
                OnConnectionStatusChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                Log("❌ Disconnect error: " + ex.Message);
            }
        }

        
        
        
        /// <summary>
        /// A heavier reset than Disconnect: it turns off PreserveConnectionOnExit and repeats the
        /// kill, proxy clear and state clear in separate try blocks, so each step runs even if an
        /// earlier one throws. OnConnectionStatusChanged(false) is raised at the end even when
        /// Disconnect already raised it.
        /// </summary>
        public void ResetBackgroundServices()
        {
            try
            {
                PreserveConnectionOnExit = false;
                Disconnect();
            }
            catch
            {
                
            }

            try
            {
                KillAllCoreProcesses();
            }
            catch
            {
                
            }

            try
            {
                ProxyManager.ForceClearProxy();
            }
            catch
            {
                
            }

            try
            {
                StateManager.ClearState();
            }
            catch
            {
                
            }

            tunModeActive = false;
            OnConnectionStatusChanged?.Invoke(this, false);
            Log("✅ Reset background services completed");
        }

        /// <summary>
        /// Only reflects the tracked process object; a core started elsewhere counts only after
        /// TryAttachExistingCore adopts it.
        /// </summary>
        public bool IsConnected()
        {
            return coreProcess != null && !coreProcess.HasExited;
        }

        
        
        /// <summary>
        /// Adopts the first running sing-box process once the startup cleanup has finished, loads
        /// its ports from config.json and reports connected.
        /// </summary>
        public bool TryAttachExistingCore()
        {
            WaitForStartupCleanup();
            try
            {
                string[] candidates = new[] { "sing-box" };
                foreach (string processName in candidates)
                {
                    Process[] running = Process.GetProcessesByName(processName);
                    if (running.Length > 0)
                    {
                        Process found = running[0];
                        if (!found.HasExited)
                        {
                            coreProcess = found;
                            coreType = processName;
                            LoadPortsFromRunningConfig();
                            Log($"ℹ️ Attached to existing {processName}.exe (PID: {found.Id})");
                            OnConnectionStatusChanged?.Invoke(this, true);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Cannot attach existing core: " + ex.Message);
            }
            return false;
        }

        
        
        /// <summary>
        /// Kills every core CoreProcessCleaner handles; the count is logged only when something was
        /// ended.
        /// </summary>
        private void KillAllCoreProcesses()
        {
            int removed = CoreProcessCleaner.KillAll("sing-box manager");
            if (removed > 0)
            {
                Log($"🧹 {removed} core process(es) terminated");
            }
        }

        
        
        
        /// <summary>
        /// True when CoreProcessCleaner sees a core or any process named wireguard runs; the
        /// process handles from the lookup are disposed either way.
        /// </summary>
        private static bool IsCoreProcessRunning()
        {
            if (CoreProcessCleaner.IsAnyRunning())
            {
                return true;
            }
            try
            {
                
                Process[] wireGuardProcesses = Process.GetProcessesByName("wireguard");
                try
                {
                    return wireGuardProcesses.Length > 0;
                }
                finally
                {
                    foreach (Process wireGuardProcess in wireGuardProcesses)
                    {
                        try { wireGuardProcess.Dispose(); } catch { }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        
        
        
        
        
        
        
        
        
        
        
        /// <summary>
        /// Looks for an adapter TunnelAdapter.IsOwn recognises and, if found, disables and
        /// re-enables it with netsh, pausing 500 ms after each step. A rescan by name then tells
        /// three outcomes apart: gone, Up (left alone as a live tunnel), or still present in
        /// another state. Failures are logged and never stop the connect.
        /// </summary>
        private void RemoveStaleTunAdapter()
        {
            try
            {
                
                NetworkInterface stale = null;
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (TunnelAdapter.IsOwn(iface.Name))
                    {
                        stale = iface;
                        break;
                    }
                }

                if (stale == null)
                {
                    Log("ℹ️ No stale tunnel adapter present — nothing to clean up");
                    return;
                }

                string adapterName = stale.Name ?? TunnelAdapter.Name;
                Log($"⚠️ Found leftover adapter '{adapterName}' (status: {stale.OperationalStatus}). Removing…");

                
                RunSystemCommand("netsh", $"interface set interface \"{adapterName}\" admin=disable", true);
                Thread.Sleep(500);
                RunSystemCommand("netsh", $"interface set interface \"{adapterName}\" admin=enable", true);
                Thread.Sleep(500);

                
                NetworkInterface after = null;
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(iface.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                    {
                        after = iface;
                        break;
                    }
                }

                if (after == null)
                {
                    Log("✅ Stale adapter removed");
                }
                else if (after.OperationalStatus == OperationalStatus.Up)
                {
                    Log("ℹ️ Adapter is now Up — looks like a live tunnel, leaving it alone");
                }
                else
                {
                    Log($"⚠️ Adapter still present but {after.OperationalStatus}. The core may need to reuse it");
                }
            }
            catch (Exception ex)
            {
                
                
                Log($"⚠️ Stale XrayTun cleanup failed (non-fatal): {ex.Message}");
            }
        }

        
        
        
        private string GetDefaultIPv4Gateway()
        {
            try
            {
                if (NetworkHelper.TryGetActiveGateway(out string address, out _))
                {
                    return address;
                }
            }
            catch { }

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || NetworkHelper.IsVirtualAdapter(nic))
                        continue;
                    foreach (GatewayIPAddressInformation g in nic.GetIPProperties().GatewayAddresses)
                    {
                        if (g.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        string addr = g.Address.ToString();
                        if (addr == "0.0.0.0") continue;
                        return addr;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns an IP literal unchanged (an IPv6 literal only logs a warning), else the first
        /// IPv4 address from DNS. With no IPv4 address, or when the lookup throws, the input name
        /// itself comes back.
        /// </summary>
        private string ResolveDomainToIp(string domain)
        {
            try
            {
                
                
                
                if (IPAddress.TryParse(domain, out IPAddress literal))
                {
                    if (literal.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        Log("⚠️ The server is configured as an IPv6 literal — an IPv4 address is required");
                    }
                    return domain;
                }

                
                
                
                
                IPAddress[] addresses = Dns.GetHostAddresses(domain);
                foreach (IPAddress addr in addresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return addr.ToString();
                    }
                }

                bool hadIpv6 = false;
                foreach (IPAddress addr in addresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetworkV6) { hadIpv6 = true; break; }
                }
                if (hadIpv6)
                {
                    Log("⚠️ The server name has no IPv4 address (only IPv6) — the connection may not be possible on this machine");
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ The DNS lookup of the server failed: " + ex.Message);
            }
            return domain;
        }

        
        
        
        
        
        
        private static int GetPhysicalEffectiveMetric()
        {
            try
            {
                var table = ReadIpForwardTable();
                if (table != null)
                {
                    foreach (var route in table)
                    {
                        if (route.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
                            && route.PrefixLength == 0
                            && route.NextHop != "0.0.0.0"
                            && !IsTunInterfaceIndex(route.InterfaceIndex))
                        {
                            return route.EffectiveMetric;
                        }
                    }
                }
            }
            catch { }
            
            return 25;
        }

        
        
        
        
        
        /// <summary>
        /// One below the physical default route's metric, never below 1: physical 35 gives 34,
        /// physical 1 gives 1.
        /// </summary>
        private static int ComputeSplitRouteMetric()
        {
            int physical = GetPhysicalEffectiveMetric();
            int metric = physical - 1;
            if (metric < 1) metric = 1;
            return metric;
        }

        /// <summary>
        /// Matches the index against the IPv4 index of each adapter TunnelAdapter.IsOwn recognises;
        /// index 0 is never a tunnel.
        /// </summary>
        private static bool IsTunInterfaceIndex(uint interfaceIndex)
        {
            if (interfaceIndex == 0) return false;
            try
            {
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface == null || !TunnelAdapter.IsOwn(iface.Name)) continue;
                    var props = iface.GetIPProperties();
                    var ipv4Props = props.GetIPv4Properties();
                    if (ipv4Props != null && ipv4Props.Index == (int)interfaceIndex) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// IPv4 index of the first own adapter, or 0 when none exists, it has no IPv4 properties,
        /// or enumeration throws.
        /// </summary>
        private static int GetTunInterfaceIndex()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null || !TunnelAdapter.IsOwn(nic.Name)) continue;
                    var ipv4Props = nic.GetIPProperties().GetIPv4Properties();
                    return ipv4Props != null ? ipv4Props.Index : 0;
                }
            }
            catch { }
            return 0;
        }

        private void RemoveOwnSplitRoutes(bool preserveNextHop = false)
        {
            
            
            
            int tunIndex = GetTunInterfaceIndex();
            if (tunIndex > 0)
            {
                RunSystemCommand("netsh",
                    $"interface ipv4 delete route 0.0.0.0/1 interface={tunIndex} store=active", ignoreError: true);
                RunSystemCommand("netsh",
                    $"interface ipv4 delete route 128.0.0.0/1 interface={tunIndex} store=active", ignoreError: true);
                
                RunSystemCommand("netsh",
                    $"interface ipv4 delete route 0.0.0.0/0 interface={tunIndex} store=active", ignoreError: true);
                if (!preserveNextHop)
                {
                    RunSystemCommand("netsh",
                        $"interface ipv4 delete route 10.0.0.0/24 interface={tunIndex} store=active", ignoreError: true);
                    RunSystemCommand("netsh",
                        $"interface ipv4 delete route {TunGateway}/32 interface={tunIndex} store=active", ignoreError: true);
                }
            }
            
            RunSystemCommand("route", $"delete 0.0.0.0 mask 128.0.0.0 {TunGateway}", ignoreError: true);
            RunSystemCommand("route", $"delete 128.0.0.0 mask 128.0.0.0 {TunGateway}", ignoreError: true);
            RunSystemCommand("route", $"delete 0.0.0.0 mask 0.0.0.0 {TunGateway}", ignoreError: true);
        }

        
        
        /// <summary>
        /// Removes the IPv6 split and default routes from the tunnel adapter by name; missing
        /// routes are ignored.
        /// </summary>
        private void RemoveTunIpv6Routes()
        {
            
            
            
            string[] v6Targets = new[] { "::/1", "8000::/1", "::/0" };
            foreach (string v6Target in v6Targets)
            {
                RunSystemCommand("netsh",
                    $"interface ipv6 delete route {v6Target} interface=\"{TunnelAdapter.Name}\"",
                    ignoreError: true);
            }
        }

        /// <summary>
        /// Starts a hidden process, waits up to 8 s and kills it after that. The exit code is not
        /// read; ignoreError only decides whether an exception from starting it is logged.
        /// </summary>
        private void RunSystemCommand(string fileName, string arguments, bool ignoreError = false)
        {
            try
            {
                Log("   > " + fileName + " " + arguments);
                
                
                
                using (Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    
                    if (process != null && !process.WaitForExit(8000))
                    {
                        Log("   ⚠️ '" + fileName + "' did not finish in 8 s — continuing");
                        try { process.Kill(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ignoreError)
                {
                    Log("   ❌ Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Installs the Windows routes for the tunnel on a background task that stops wherever the
        /// generation has moved on. Order: wait up to 4 s for the adapter, make sure it has its
        /// address and subnet routes, clear old routes in parallel, add the NCSI bypass routes and
        /// the server host route via the physical gateway, and only then the two /1 split routes
        /// and the IPv6 halves.
        /// </summary>
        private void SetupTunRouting(string serverIp)
        {
            
            
            
            
            int generation = _routingGeneration;

            
            
            
            // Reset before the task starts, so a waiter never sees the previous run's completion.
            _tunRoutingDone.Reset();

            Task.Run(() =>
            {
                try
                {
                Log("🔧 Waiting for the TUN adapter to come up...");
                bool interfaceReady = false;
                // 40 polls of 100 ms: up to 4 s for the address and an interface index to appear.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    if (generation != _routingGeneration) return;
                    if (VerifyTunAdapterIp(TunAdapterIp) && GetTunInterfaceIndex() > 0)
                    {
                        interfaceReady = true;
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (!interfaceReady)
                {
                    Log("⚠️ TUN adapter did not come up within 4s — configuring routes anyway");
                }

                if (generation != _routingGeneration)
                {
                    Log("⚠️ The tunnel was torn down while the adapter was initializing — route setup cancelled");
                    return;
                }

                string gateway = GetDefaultIPv4Gateway();
                Log("🔧 Configuring TUN routing...");
                Log("   Default Gateway: " + (string.IsNullOrEmpty(gateway) ? "<none - offline>" : gateway));
                Log("   VPN Server IP: " + serverIp);

                
                
                // netsh assigns the address only when the core has not set it yet.
                if (!VerifyTunAdapterIp(TunAdapterIp))
                {
                    Log("⚠️ The TUN adapter does not have " + TunAdapterIp + " yet — assigning it as fallback");
                    RunSystemCommand("netsh",
                        "interface ip set address name=\"" + TunnelAdapter.Name + "\" source=static addr=" + TunAdapterIp + " mask=255.255.255.0",
                        ignoreError: false);
                }
                else
                {
                    Log("✅ The TUN adapter has " + TunAdapterIp + " (assigned by the core)");
                }

                // TunInterfaceTuner reports whether the gateway is reachable as a next hop; if
                // not, the subnet and gateway host routes are added by hand.
                var tuned = TunInterfaceTuner.Tune(TunnelAdapter.Name, Log);
                Log("   ℹ️ TUN adapter prepared (" + tuned.Summary + ")");

                if (!tuned.NextHopReachable)
                {
                    Log("   🔧 Installing the tunnel subnet route explicitly");
                    RunSystemCommand("netsh",
                        $"interface ipv4 add route 10.0.0.0/24 interface=\"{TunnelAdapter.Name}\" store=active",
                        ignoreError: true);
                    RunSystemCommand("netsh",
                        $"interface ipv4 add route {TunGateway}/32 interface=\"{TunnelAdapter.Name}\" store=active",
                        ignoreError: true);
                }

                
                
                
                
                
                
                
                
                Log("ℹ️ Skipping DNS server push on the TUN adapter (prevents NCSI 'No internet' false negative)");

                if (generation != _routingGeneration)
                {
                    return;
                }

                
                
                
                
                // The four cleanups touch different routes and run in parallel; the server host
                // route is deleted both with the current gateway and without any gateway.
                Task.WaitAll(
                    Task.Run(() =>
                    {
                        RunSystemCommand("route", $"delete {serverIp} mask 255.255.255.255 {gateway}", ignoreError: true);
                        RunSystemCommand("route", $"delete {serverIp} mask 255.255.255.255", ignoreError: true);
                    }),
                    Task.Run(() => RemoveOwnSplitRoutes(preserveNextHop: true)),
                    Task.Run(() => RemoveNcsiBypassRoutes(null)),
                    Task.Run(() => RemoveTunIpv6Routes())
                );

                
                
                
                
                
                
                
                int tunIndex = GetTunInterfaceIndex();
                if (tunIndex <= 0)
                {
                    
                    
                    Log("⚠️ The TUN adapter has no interface index — the split routes are skipped");
                }
                // " if N" pins the route to the tunnel's index; without an index the suffix stays
                // empty.
                string ifArg = tunIndex > 0 ? $" if {tunIndex}" : "";
                int splitMetric = ComputeSplitRouteMetric();
                Log($"   Split route metric: {splitMetric} (physical effective metric: {GetPhysicalEffectiveMetric()})");

                var routeTasks = new System.Collections.Generic.List<Task>();

                
                
                
                
                
                // No gateway or no interface index throws; the catch logs it and the finally still
                // signals completion for the current generation.
                if (string.IsNullOrEmpty(gateway) || tunIndex <= 0)
                {
                    throw new InvalidOperationException("No usable physical gateway or TUN interface; refusing to install incomplete routing");
                }
                AddNcsiBypassRoutes(gateway);

                
                
                
                
                // A /32 to the server via the physical gateway at metric 1 must exist before the
                // split routes, so the tunnel's own connection to the server is not sent into the
                // tunnel.
                RunSystemCommand("route", $"add {serverIp} mask 255.255.255.255 {gateway} metric 1", ignoreError: false);

                if (generation != _routingGeneration)
                {
                    return;
                }

                
                
                
                
                
                
                routeTasks.Add(Task.Run(() =>
                    RunSystemCommand("route", $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {splitMetric}" + ifArg, ignoreError: false)));
                routeTasks.Add(Task.Run(() =>
                    RunSystemCommand("route", $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {splitMetric}" + ifArg, ignoreError: false)));

                
                
                
                
                // Any ::/0 on the tunnel is removed before the two IPv6 halves are added.
                RunSystemCommand("netsh",
                    "interface ipv6 delete route ::/0 interface=\"" + TunnelAdapter.Name + "\"",
                    ignoreError: true);
                routeTasks.Add(Task.Run(() =>
                    RunSystemCommand("netsh",
                        "interface ipv6 add route ::/1 interface=\"" + TunnelAdapter.Name + "\" metric=5 store=active",
                        ignoreError: true)));
                routeTasks.Add(Task.Run(() =>
                    RunSystemCommand("netsh",
                        "interface ipv6 add route 8000::/1 interface=\"" + TunnelAdapter.Name + "\" metric=5 store=active",
                        ignoreError: true)));

                Task.WaitAll(routeTasks.ToArray());

                Log("🔧 IPv6 routes ::/1 + 8000::/1 added through the TUN");

                // Verifies both split routes and fixes next hop and metric before completion is
                // signalled.
                EnsureSplitRoutesInstalled(generation);

                if (generation != _routingGeneration)
                {
                    return;
                }

                // Completion is signalled before the slower Windows refresh calls run.
                _tunRoutingDone.Set();
                Log("✅ TUN routing configured; refreshing Windows classification separately");
                if (generation == _routingGeneration)
                {
                    RefreshNetworkConnectivityIndicator();
                }
                ForceImmediateConnectivityProbe();
            }
            catch (Exception ex)
            {
                Log("❌ Error setting up TUN routes: " + ex.Message);
            }
            finally
            {
                // An outdated task must not signal completion for a newer session.
                if (generation == _routingGeneration)
                {
                    _tunRoutingDone.Set();
                }
            }
            });
        }

        private void EnsureSplitRoutesInstalled(int generation)
        {
            
            
            
            
            
            
            try
            {
                if (generation != _routingGeneration)
                {
                    return;
                }

                int tunIndex = GetTunInterfaceIndex();
                if (tunIndex <= 0)
                {
                    Log("⚠️ The TUN adapter has no interface index — the split routes cannot be verified");
                    return;
                }
                string ifArg = " if " + tunIndex;

                bool lowerPresent = IsSplitRoutePresent("0.0.0.0", 1, tunIndex);
                bool upperPresent = IsSplitRoutePresent("128.0.0.0", 1, tunIndex);
                if (!lowerPresent || !upperPresent)
                {
                    Log("⚠️ The split default routes are missing — reinstalling them");
                    RemoveOwnSplitRoutes(preserveNextHop: true);
                    RunSystemCommand("route",
                        $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {ComputeSplitRouteMetric()}" + ifArg,
                        ignoreError: false);
                    RunSystemCommand("route",
                        $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {ComputeSplitRouteMetric()}" + ifArg,
                        ignoreError: false);

                    lowerPresent = IsSplitRoutePresent("0.0.0.0", 1, tunIndex);
                    upperPresent = IsSplitRoutePresent("128.0.0.0", 1, tunIndex);
                }

                if (!lowerPresent || !upperPresent)
                {
                    Log("⚠️ The split default routes could not be restored — the traffic may bypass the tunnel");
                    return;
                }
                Log("✅ The split default routes are in place");

                EnsureTunnelNextHopReachable(tunIndex);
                EnsureTunnelRouteWins(tunIndex);
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not verify the split routes: " + ex.Message);
            }
        }

        
        
        
        
        
        
        private void EnsureTunnelNextHopReachable(int index)
        {
            try
            {
                var table = ReadIpForwardTable();
                bool subnetPresent = false;
                bool gwHostPresent = false;
                if (table != null)
                {
                    foreach (var route in table)
                    {
                        if ((int)route.InterfaceIndex != index) continue;
                        if (route.Destination.Equals("10.0.0.0", StringComparison.OrdinalIgnoreCase)
                            && route.PrefixLength == 24
                            && route.NextHop == "0.0.0.0")
                        {
                            subnetPresent = true;
                        }
                        if (route.Destination.Equals(TunGateway, StringComparison.OrdinalIgnoreCase)
                            && route.PrefixLength == 32)
                        {
                            gwHostPresent = true;
                        }
                    }
                }

                if (subnetPresent && gwHostPresent)
                {
                    Log("✅ The tunnel gateway is reachable as a next hop");
                    return;
                }

                if (!subnetPresent)
                {
                    RunSystemCommand("netsh",
                        $"interface ipv4 add route 10.0.0.0/24 interface=\"{TunnelAdapter.Name}\" store=active",
                        ignoreError: true);
                    Log("   🔧 Added the on-link route for the tunnel subnet (10.0.0.0/24)");
                }
                if (!gwHostPresent)
                {
                    RunSystemCommand("netsh",
                        $"interface ipv4 add route {TunGateway}/32 interface=\"{TunnelAdapter.Name}\" store=active",
                        ignoreError: true);
                    Log("   🔧 Added the host route for the tunnel gateway (" + TunGateway + "/32)");
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not make the tunnel gateway reachable: " + ex.Message);
            }
        }

        
        
        
        
        private void EnsureTunnelRouteWins(int index)
        {
            try
            {
                var table = ReadIpForwardTable();
                if (table == null) return;

                int tunnelMetric = int.MaxValue;
                int physicalMetric = int.MaxValue;
                foreach (var route in table)
                {
                    int effective = route.EffectiveMetric;
                    if ((int)route.InterfaceIndex == index
                        && route.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
                        && route.PrefixLength == 1)
                    {
                        if (effective < tunnelMetric) tunnelMetric = effective;
                    }
                    else if (route.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
                        && route.PrefixLength == 0
                        && route.NextHop != "0.0.0.0"
                        && !IsTunInterfaceIndex(route.InterfaceIndex)
                        && effective < physicalMetric)
                    {
                        physicalMetric = effective;
                    }
                }

                if (tunnelMetric == int.MaxValue)
                {
                    Log("⚠️ The tunnel's split route is not in the routing table");
                    return;
                }
                if (physicalMetric == int.MaxValue)
                {
                    Log("✅ The tunnel route is the only default route — it carries the traffic");
                    return;
                }

                if (tunnelMetric < physicalMetric)
                {
                    Log("✅ The tunnel route wins the metric comparison "
                        + $"(tunnel={tunnelMetric}, physical={physicalMetric})");
                    return;
                }

                int corrected = physicalMetric - 1;
                if (corrected < 1) corrected = 1;
                Log("⚠️ The physical route wins the metric comparison "
                    + $"(tunnel={tunnelMetric}, physical={physicalMetric}) — correcting it");

                RemoveOwnSplitRoutes(preserveNextHop: false);
                string ifArg = " if " + index;
                RunSystemCommand("route",
                    $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {corrected}" + ifArg,
                    ignoreError: false);
                RunSystemCommand("route",
                    $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {corrected}" + ifArg,
                    ignoreError: false);
                Log($"✅ The tunnel route was corrected to metric {corrected}");
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not verify the metric comparison: " + ex.Message);
            }
        }

        /// <summary>
        /// Exact match on interface index, destination, prefix length and the tunnel gateway as
        /// next hop; an unreadable table reports false.
        /// </summary>
        private bool IsSplitRoutePresent(string destination, int prefixLength, int interfaceIndex)
        {
            try
            {
                var table = ReadIpForwardTable();
                if (table == null) return false;
                foreach (var route in table)
                {
                    if (route.InterfaceIndex == interfaceIndex
                        && route.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase)
                        && route.PrefixLength == prefixLength
                        && route.NextHop.Equals(TunGateway, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// iphlpapi's IPv4 route table; bOrder true returns the rows sorted.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        
        
        /// <summary>
        /// Two-call pattern: the first call without a buffer must fail with
        /// ERROR_INSUFFICIENT_BUFFER and report the size, the second fills an unmanaged buffer. The
        /// buffer holds a DWORD row count followed by 56-byte MIB_IPFORWARDROW entries, read at
        /// fixed offsets for destination, mask, next hop, interface index and first metric. Returns
        /// null on failure, an empty list for zero rows, and always frees the buffer.
        /// </summary>
        private static List<ForwardRoute> ReadIpForwardTable()
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int size = 0;
                int probe = GetIpForwardTable(IntPtr.Zero, ref size, true);
                const int ERROR_INSUFFICIENT_BUFFER = 122;
                if (probe != ERROR_INSUFFICIENT_BUFFER || size <= 0) return null;

                buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                if (GetIpForwardTable(buffer, ref size, true) != 0) return null;

                int count = System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
                if (count <= 0) return new List<ForwardRoute>();

                IntPtr row = IntPtr.Add(buffer, 4);
                const int rowStride = 56;
                var routes = new List<ForwardRoute>();
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = IntPtr.Add(row, i * rowStride);
                    uint destination = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(p, 0));
                    uint mask = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(p, 4));
                    uint nextHop = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(p, 12));
                    uint ifIndex = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(p, 16));
                    uint metric = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(p, 36));
                    routes.Add(new ForwardRoute
                    {
                        Destination = FormatIp(destination),
                        NetMask = FormatIp(mask),
                        PrefixLength = PrefixLengthOf(mask),
                        NextHop = FormatIp(nextHop),
                        InterfaceIndex = ifIndex,
                        EffectiveMetric = (int)metric
                    });
                }
                return routes;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }
        }

        
        
        private static string FormatIp(uint raw)
        {
            try
            {
                byte[] b = new byte[]
                {
                    (byte)(raw & 0xFF), (byte)((raw >> 8) & 0xFF), (byte)((raw >> 16) & 0xFF), (byte)((raw >> 24) & 0xFF)
                };
                return new IPAddress(b).ToString();
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        
        
        private static int PrefixLengthOf(uint rawMask)
        {
            byte[] b = new byte[]
            {
                (byte)(rawMask & 0xFF), (byte)((rawMask >> 8) & 0xFF), (byte)((rawMask >> 16) & 0xFF), (byte)((rawMask >> 24) & 0xFF)
            };
            int count = 0;
            foreach (byte octet in b)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    if ((octet & (1 << bit)) == 0) return count;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// One decoded route-table row: addresses as dotted strings, and EffectiveMetric taken from
        /// the row's first metric.
        /// </summary>
        private struct ForwardRoute
        {
            public string Destination;
            public string NetMask;
            public int PrefixLength;
            public string NextHop;
            public uint InterfaceIndex;
            public int EffectiveMetric;
        }

        /// <summary>
        /// True when an own adapter has the exact string as one of its unicast addresses; an
        /// enumeration error is logged and reads as false.
        /// </summary>
        private bool VerifyTunAdapterIp(string expectedIp)
        {
            try
            {
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!TunnelAdapter.IsOwn(iface.Name)) continue;
                    foreach (UnicastIPAddressInformation unicast in iface.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address != null && unicast.Address.ToString() == expectedIp) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ VerifyTunAdapterIp failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Adds /32 routes at metric 1 via the physical gateway for each bypass target, pinned to
        /// the gateway's interface when it can be found, so those addresses stay off the split
        /// routes. Each route is deleted first, so a repeated setup can add it again. Without a
        /// gateway nothing is added.
        /// </summary>
        private void AddNcsiBypassRoutes(string gateway)
        {
            
            
            
            
            
            
            
            
            
            
            
            
            if (string.IsNullOrEmpty(gateway))
            {
                Log("⚠️ NCSI bypass skipped: no physical gateway detected");
                return;
            }

            var targets = GetNcsiBypassTargets();
            Log("🔧 Adding NCSI bypass routes (so Windows reports 'Internet access')...");

            
            
            
            
            int physicalIndex = GetPhysicalInterfaceIndexForGateway(gateway);
            string ifSuffix = physicalIndex > 0 ? $" if {physicalIndex}" : "";

            foreach (string ncsiHost in targets)
            {
                
                
                
                RunSystemCommand("route",
                    $"delete {ncsiHost} mask 255.255.255.255 {gateway}",
                    ignoreError: true);
                RunSystemCommand("route",
                    $"add {ncsiHost} mask 255.255.255.255 {gateway} metric 1{ifSuffix}",
                    ignoreError: false);
            }
            Log($"✅ NCSI bypass routes added ({targets.Count} target(s)" +
                (physicalIndex > 0 ? $", pinned to the physical interface {physicalIndex}" : "") + ")");
        }

        
        
        
        /// <summary>
        /// IPv4 index of the Up, non-tunnel adapter that lists this gateway; 0 when none matches,
        /// and the routes are then added without an interface.
        /// </summary>
        private static int GetPhysicalInterfaceIndexForGateway(string gateway)
        {
            if (string.IsNullOrEmpty(gateway)) return 0;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null) continue;
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (TunnelAdapter.IsOwn(nic.Name)) continue;
                    var props = nic.GetIPProperties();
                    var ipv4 = props.GetIPv4Properties();
                    if (ipv4 == null || ipv4.Index <= 0) continue;
                    foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
                    {
                        if (g == null || g.Address == null) continue;
                        if (g.Address.ToString() == gateway) return ipv4.Index;
                    }
                }
            }
            catch { }
            return 0;
        }

        
        
        
        
        private static List<string> GetPhysicalDnsServers()
        {
            var servers = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null) continue;
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (TunnelAdapter.IsOwn(nic.Name)) continue;
                    try
                    {
                        foreach (IPAddress dns in nic.GetIPProperties().DnsAddresses)
                        {
                            if (dns == null || dns.AddressFamily != AddressFamily.InterNetwork) continue;
                            string addr = dns.ToString();
                            if (string.IsNullOrEmpty(addr) || addr == "0.0.0.0") continue;
                            if (!servers.Contains(addr)) servers.Add(addr);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return servers;
        }

        /// <summary>
        /// Combines the three fixed addresses, those from GetNcsiBypassProbeAddresses and the
        /// physical DNS servers, in that order and de-duplicated. Each call runs fresh DNS queries,
        /// so the lists used for adding and removing routes can differ.
        /// </summary>
        private static List<string> GetNcsiBypassTargets()
        {
            
            
            
            
            
            
            
            
            var targets = new List<string>();
            
            
            
            
            
            string[] routeTargets = new[]
            {
                "131.107.255.255",
                "23.53.42.42",
                "64.112.222.137"
            };
            foreach (string addr in routeTargets)
            {
                if (!targets.Contains(addr)) targets.Add(addr);
            }
            
            foreach (string dynamicAddr in GetNcsiBypassProbeAddresses())
            {
                if (!targets.Contains(dynamicAddr)) targets.Add(dynamicAddr);
            }
            
            foreach (string dnsServer in GetPhysicalDnsServers())
            {
                if (!targets.Contains(dnsServer)) targets.Add(dnsServer);
            }
            return targets;
        }

        
        
        /// <summary>
        /// Starts with the fixed addresses and adds the A records of four probe host names, looked
        /// up in parallel directly against the physical DNS servers. Any failure returns what was
        /// collected so far.
        /// </summary>
        private static List<string> GetNcsiBypassProbeAddresses()
        {
            var results = new List<string>();
            try
            {
                
                
                
                
                results.Add("131.107.255.255");
                results.Add("23.53.42.42");

                
                
                
                
                results.Add("64.112.222.137");

                
                
                string[] probeHosts = new[]
                {
                    "www.msftconnecttest.com",
                    "dns.msftconnecttest.com",
                    "www.msftncsi.com",
                    "dns.msftncsi.com"
                };
                
                
                
                var tasks = new Task<string[]>[probeHosts.Length];
                for (int t = 0; t < probeHosts.Length; t++)
                {
                    string host = probeHosts[t];
                    tasks[t] = Task.Run(() => ResolveHostAddresses(host).ToArray());
                }
                Task.WaitAll(tasks);
                foreach (var task in tasks)
                {
                    if (task == null) continue;
                    foreach (string addr in task.Result)
                    {
                        if (string.IsNullOrEmpty(addr)) continue;
                        if (!results.Contains(addr)) results.Add(addr);
                    }
                }
            }
            catch { }
            return results;
        }

        
        
        /// <summary>
        /// Asks the physical DNS servers one by one and stops at the first that returns any
        /// address; each query waits at most 1.2 s, so three silent servers cost about 3.6 s for
        /// one host.
        /// </summary>
        private static IEnumerable<string> ResolveHostAddresses(string host)
        {
            var results = new List<string>();
            foreach (string dnsServer in GetPhysicalDnsServers())
            {
                foreach (string addr in QueryDnsA(host, dnsServer, 1200))
                {
                    if (!results.Contains(addr)) results.Add(addr);
                }
                if (results.Count > 0) break;
            }
            return results;
        }

        
        
        /// <summary>
        /// Sends one UDP query to port 53 of the given server and waits up to timeoutMs for the
        /// reply. The answer count is read big-endian from header bytes 6 and 7 and records are
        /// walked from offset 12; only type-1 records with four data bytes become addresses. A
        /// timeout or any other exception yields an empty list.
        /// </summary>
        private static IEnumerable<string> QueryDnsA(string host, string resolver, int timeoutMs)
        {
            var results = new List<string>();
            try
            {
                byte[] request = BuildDnsQuery(host);
                byte[] response;
                using (UdpClient udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = timeoutMs;
                    udp.Client.SendTimeout = timeoutMs;
                    udp.Send(request, request.Length, resolver, 53);
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                    response = udp.Receive(ref endpoint);
                }

                int answerCount = (response[6] << 8) | response[7];
                int offset = 12;
                for (int i = 0; i < answerCount; i++)
                {
                    offset = SkipDnsName(response, offset);
                    if (offset + 10 > response.Length) break;
                    int type = (response[offset] << 8) | response[offset + 1];
                    int rdlength = (response[offset + 8] << 8) | response[offset + 9];
                    offset += 10;
                    if (type == 1 && rdlength == 4 && offset + 4 <= response.Length)
                    {
                        string ip = new IPAddress(new byte[] { response[offset], response[offset + 1], response[offset + 2], response[offset + 3] }).ToString();
                        if (!results.Contains(ip)) results.Add(ip);
                    }
                    offset += rdlength;
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// A fixed 12-byte header followed by the name as length-prefixed labels, a zero byte, and
        /// the two-byte type and class fields. Empty labels from a trailing or doubled dot are
        /// skipped, and labels longer than 63 bytes are dropped.
        /// </summary>
        private static byte[] BuildDnsQuery(string host)
        {
            var bytes = new List<byte>();
            bytes.Add(0x4B); bytes.Add(0x33);
            bytes.Add(0x01); bytes.Add(0x00);
            bytes.Add(0x00); bytes.Add(0x01);
            bytes.Add(0x00); bytes.Add(0x00);
            bytes.Add(0x00); bytes.Add(0x00);
            bytes.Add(0x00); bytes.Add(0x00);

            foreach (string label in host.Split('.'))
            {
                if (label.Length == 0) continue;
                byte[] lb = System.Text.Encoding.ASCII.GetBytes(label);
                if (lb.Length > 63) continue;
                bytes.Add((byte)lb.Length);
                bytes.AddRange(lb);
            }
            bytes.Add(0x00);
            bytes.Add(0x00); bytes.Add(0x01);
            bytes.Add(0x00); bytes.Add(0x01);
            return bytes.ToArray();
        }

        /// <summary>
        /// Returns the offset just past a name: a zero byte ends it, a byte with both top bits set
        /// starts a two-byte compression pointer, anything else is a label length to skip.
        /// </summary>
        private static int SkipDnsName(byte[] data, int offset)
        {
            while (offset < data.Length)
            {
                byte b = data[offset];
                if (b == 0) return offset + 1;
                if ((b & 0xC0) == 0xC0) return offset + 2;
                offset += b + 1;
            }
            return offset;
        }

        /// <summary>
        /// Deletes each target's host route, first through the given gateway when one is passed,
        /// then by destination alone; the callers in this class pass null.
        /// </summary>
        private void RemoveNcsiBypassRoutes(string gateway)
        {
            var targets = GetNcsiBypassTargets();
            foreach (var ncsiHost in targets)
            {
                if (!string.IsNullOrEmpty(gateway))
                {
                    RunSystemCommand("route", $"delete {ncsiHost} mask 255.255.255.255 {gateway}", ignoreError: true);
                }
                RunSystemCommand("route", $"delete {ncsiHost}", ignoreError: true);
            }
        }

        /// <summary>
        /// Wraps the shell refresh in one more try so a failure only logs.
        /// </summary>
        private void RefreshNetworkConnectivityIndicator()
        {
            
            
            
            
            
            try
            {
                RefreshConnectivityViaShell();
            }
            catch (Exception ex)
            {
                Log($"   ⚠️ Could not refresh the connectivity indicator: {ex.Message}");
            }
        }

        
        
        /// <summary>
        /// Calls NotifyAddrChange and NotifyRouteChange with null handle and overlapped arguments
        /// on a pool thread; in that form each call waits for the next address or route change, so
        /// it must not block the caller. The adapter itself is not touched.
        /// </summary>
        private void RefreshConnectivityViaShell()
        {
            try
            {
                
                
                
                
                
                
                
                
                
                
                
                
                
                
                
                
                Task.Run(() =>
                {
                    try
                    {
                        
                        
                        
                        
                        NotifyAddrChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        NotifyRouteChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                });
                Log("   🔄 Connectivity indicator refreshed (adapter left untouched)");
            }
            catch (Exception ex)
            {
                Log($"   ⚠️ Could not refresh the connectivity indicator: {ex.Message}");
            }
        }

        
        
        
        /// <summary>
        /// Does nothing without a tunnel adapter. Otherwise three independent steps run on a pool
        /// thread, each in its own try so one failing does not skip the next: SetInterfaceIndex on
        /// the tunnel's index, the shell change notification and the blocking change waits.
        /// </summary>
        private void ForceImmediateConnectivityProbe()
        {
            try
            {
                
                int tunIndex = GetTunInterfaceIndex();
                if (tunIndex <= 0)
                {
                    return;
                }

                
                
                
                
                Task.Run(() =>
                {
                    try
                    {
                        SetInterfaceIndex((uint)tunIndex, (uint)tunIndex);
                    }
                    catch { }

                    
                    try
                    {
                        NotifyConnectionProfileChanged();
                    }
                    catch { }

                    
                    try
                    {

                        NotifyAddrChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        NotifyRouteChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                });
            }
            catch { }
        }

        

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int SetInterfaceIndex(uint ifIndex, uint newIfIndex);

        [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
        private static extern int SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        
        
        /// <summary>
        /// Raises a shell change notification with a fixed event id and no items.
        /// </summary>
        private static void NotifyConnectionProfileChanged()
        {
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int NotifyAddrChange(IntPtr handle, IntPtr callback, IntPtr context);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int NotifyRouteChange(IntPtr handle, IntPtr callback, IntPtr context);

        /// <summary>
        /// Removes every route the tunnel setup may have added: the server host route, the IPv4
        /// split and next-hop routes, the IPv6 routes and the NCSI bypass routes. The name is
        /// resolved again because callers pass a host name; exceptions are swallowed so Disconnect
        /// continues.
        /// </summary>
        private void CleanupTunRouting(string serverAddress)
        {
            try
            {
                string serverIp = ResolveDomainToIp(serverAddress);
                Log("🔧 Cleaning up TUN routes...");

                
                // An empty name resolves to this machine's own address, whose route must stay.
                if (!string.IsNullOrEmpty(serverAddress)) RunSystemCommand("route", $"delete {serverIp}", ignoreError: false);

                
                
                RemoveOwnSplitRoutes(preserveNextHop: false);
                
                RemoveTunIpv6Routes();

                
                RemoveNcsiBypassRoutes(null);

                Log("✅ TUN routing cleaned up.");
            }
            catch { }
        }

        /// <summary>
        /// Builds a multi-line report; it also runs the Wintun search and starts "sing-box
        /// version", so it writes log lines and waits for that process.
        /// </summary>
        public string GetDebugInfo()
        {
            StringBuilder debug = new StringBuilder();
            debug.AppendLine("=== SING-BOX DEBUG INFO ===");
            debug.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            debug.AppendLine("Core Type: " + (coreType ?? "null"));
            debug.AppendLine("Core Directory: " + (coreDirectory ?? "null"));
            debug.AppendLine("Core Path: " + (corePath ?? "null"));

            debug.AppendLine($"Directory Exists: {coreDirectory != null && Directory.Exists(coreDirectory)}");
            debug.AppendLine($"Executable Exists: {corePath != null && File.Exists(corePath)}");
            debug.AppendLine($"Wintun Installed: {IsWintunInstalled()}");
            debug.AppendLine($"Running as Admin: {IsRunningAsAdministrator()}");
            debug.AppendLine($"TUN Mode Active: {IsTunModeActive()}");

            debug.AppendLine("\n=== PROXY STATUS ===");
            var proxyStatus = ProxyManager.GetProxyStatus();
            debug.AppendLine($"Windows Proxy Enabled: {proxyStatus.IsEnabled}");
            if (proxyStatus.IsEnabled)
            {
                debug.AppendLine("Proxy Server: " + proxyStatus.ProxyServer);
                debug.AppendLine("Proxy Override: " + proxyStatus.ProxyOverride);
            }

            if (coreDirectory != null && Directory.Exists(coreDirectory))
            {
                debug.AppendLine("\n=== FILES IN CORE DIRECTORY ===");
                try
                {
                    foreach (string file in Directory.GetFiles(coreDirectory))
                    {
                        var fileInfo = new FileInfo(file);
                        debug.AppendLine($"   - {fileInfo.Name} ({fileInfo.Length / 1024 / 1024} MB)");
                    }
                }
                catch (Exception ex)
                {
                    debug.AppendLine("   Error listing files: " + ex.Message);
                }
            }

            debug.AppendLine("\n=== CONNECTION STATUS ===");
            debug.AppendLine($"Is Installed: {IsCoreInstalled()}");
            debug.AppendLine("Version: " + GetCoreVersion());
            debug.AppendLine($"Is Connected: {IsConnected()}");
            if (IsConnected() && coreProcess != null)
            {
                debug.AppendLine($"Process PID: {coreProcess.Id}");
                debug.AppendLine("Process Name: " + coreProcess.ProcessName);
            }
            debug.AppendLine("========================");
            return debug.ToString();
        }

        /// <summary>
        /// Prefixes the time, raises OnLog and appends the line to vpnclient.log in the base
        /// directory; a failed file write is ignored. It is called from several threads, including
        /// the core's output callbacks.
        /// </summary>
        private void Log(string message)
        {
            string log = $"[{DateTime.Now:HH:mm:ss}] {message}";
            OnLog?.Invoke(this, log);

            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log");
                File.AppendAllText(logFile, log + Environment.NewLine);
            }
            catch { }
        }

        public class VlessConfig
        {
            public string UUID { get; set; }
            public string Server { get; set; }
            public int Port { get; set; }
            
            public string Type { get; set; }
            public string Encryption { get; set; }
            public string Security { get; set; }
            public string Name { get; set; }
            
            public string Flow { get; set; }
            
            
            
            
            public string Sni { get; set; }
            public string PublicKey { get; set; }
            public string ShortId { get; set; }
            public string Fingerprint { get; set; }
            public string SpiderX { get; set; }
            
            
            
            
            
            
            
            
            public string Alpn { get; set; }
            
            
            
            
            public string ServiceName { get; set; }

            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            /// <summary>
            /// Passed to both connectivity probes as the exit address they should see.
            /// </summary>
            public string ExpectedExitIp { get; set; }

            
            
            
            
            
            
            
            
            /// <summary>
            /// Turns off multiplexing, UDP fragmentation and ad blocking, raises the TUN MTU to
            /// 1500 and adds a 25 s keep-alive in the generated configuration.
            /// </summary>
            public bool GameMode { get; set; }

            
            
            
            public double MeasuredLossPercent { get; set; } = 0;

            
            public long MeasuredPingMs { get; set; } = -1;

            
            
            
            
            public bool MeasuredUdpReachable { get; set; } = false;

            /// <summary>
            /// Always writes type, encryption and security, using tcp/none/none when unset, and
            /// each other non-empty field URI-escaped; the name goes into the fragment.
            /// FromVlessUrl compares keys lowercased, so "serviceName" reads back.
            /// </summary>
            public string ToVlessUrl()
            {
                var parameters = new List<string>
                {
                    $"type={Type ?? "tcp"}",
                    $"encryption={Encryption ?? "none"}",
                    $"security={Security ?? "none"}"
                };

                if (!string.IsNullOrEmpty(Flow))
                    parameters.Add("flow=" + Uri.EscapeDataString(Flow));

                if (!string.IsNullOrEmpty(PublicKey))
                    parameters.Add("pbk=" + Uri.EscapeDataString(PublicKey));

                if (!string.IsNullOrEmpty(Sni))
                    parameters.Add("sni=" + Uri.EscapeDataString(Sni));

                if (!string.IsNullOrEmpty(ShortId))
                    parameters.Add("sid=" + Uri.EscapeDataString(ShortId));

                if (!string.IsNullOrEmpty(Fingerprint))
                    parameters.Add("fp=" + Uri.EscapeDataString(Fingerprint));

                if (!string.IsNullOrEmpty(SpiderX))
                    parameters.Add("spx=" + Uri.EscapeDataString(SpiderX));

                if (!string.IsNullOrEmpty(Alpn))
                    parameters.Add("alpn=" + Uri.EscapeDataString(Alpn));

                if (!string.IsNullOrEmpty(ServiceName))
                    parameters.Add("serviceName=" + Uri.EscapeDataString(ServiceName));

                string url = $"vless://{UUID}@{Server}:{Port}?{string.Join("&", parameters)}";
                if (!string.IsNullOrEmpty(Name))
                    url += "#" + Uri.EscapeDataString(Name);

                return url;
            }

            public static VlessConfig FromVlessUrl(string vlessUrl)
            {
                try
                {
                    if (string.IsNullOrEmpty(vlessUrl) || !vlessUrl.StartsWith("vless://"))
                        throw new ArgumentException("Invalid VLESS URL format");

                    string content = vlessUrl.Substring(8);
                    string name = "";

                    int hashIndex = content.IndexOf('#');
                    if (hashIndex >= 0)
                    {
                        name = Uri.UnescapeDataString(content.Substring(hashIndex + 1));
                        content = content.Substring(0, hashIndex);
                    }

                    
                    int atIndex = content.IndexOf('@');
                    if (atIndex < 0)
                        throw new ArgumentException("Invalid VLESS URL: missing @");

                    string uuid = content.Substring(0, atIndex);
                    string rest = content.Substring(atIndex + 1);

                    int queryIndex = rest.IndexOf('?');
                    string serverPort;
                    string queryString = "";

                    if (queryIndex >= 0)
                    {
                        serverPort = rest.Substring(0, queryIndex);
                        queryString = rest.Substring(queryIndex + 1);
                    }
                    else
                    {
                        serverPort = rest;
                    }

                    int portIndex = serverPort.LastIndexOf(':');
                    if (portIndex < 0)
                        throw new ArgumentException("Invalid VLESS URL: missing port");

                    string server = serverPort.Substring(0, portIndex);
                    int port = int.Parse(serverPort.Substring(portIndex + 1));

                    VlessConfig config = new VlessConfig
                    {
                        UUID = uuid,
                        Server = server,
                        Port = port,
                        Name = name,
                        Type = "tcp",
                        Encryption = "none",
                        Security = "none",
                        
                        
                        
                        
                        Fingerprint = null
                    };

                    if (!string.IsNullOrEmpty(queryString))
                    {
                        foreach (string param in queryString.Split('&'))
                        {
                            // A pair is used only when it splits into exactly two parts on '='; a
                            // bare key or a value that itself contains '=' is skipped. Keys are
                            // compared lowercased and values are unescaped.
                            string[] kv = param.Split('=');
                            if (kv.Length != 2) continue;

                            string key = kv[0].ToLower();
                            string value = Uri.UnescapeDataString(kv[1]);

                            switch (key)
                            {
                                case "type":
                                    config.Type = value;
                                    break;
                                case "encryption":
                                    config.Encryption = value;
                                    break;
                                case "security":
                                    config.Security = value;
                                    break;
                                case "flow":
                                    config.Flow = value;
                                    break;
                                case "sni":
                                case "servername":
                                // sni, servername and host all set Sni, so whichever comes last in
                                // the query wins.
                                case "host":
                                    config.Sni = value;
                                    break;
                                case "pbk":
                                case "publickey":
                                    config.PublicKey = value;
                                    break;
                                case "sid":
                                case "shortid":
                                    config.ShortId = value;
                                    break;
                                case "fp":
                                case "fingerprint":
                                    config.Fingerprint = value;
                                    break;
                                case "spx":
                                case "spiderx":
                                    config.SpiderX = value;
                                    break;
                                case "alpn":
                                    config.Alpn = value;
                                    break;
                                case "servicename":
                                    config.ServiceName = value;
                                    break;
                            }
                        }
                    }

                    
                    
                    
                    // A public key with no security or "none" implies REALITY; an explicit
                    // security value is kept as given.
                    if ((string.IsNullOrEmpty(config.Security) || config.Security == "none")
                        && !string.IsNullOrEmpty(config.PublicKey))
                    {
                        config.Security = "reality";
                    }

                    
                    
                    
                    
                    
                    
                    
                    
                    
                    if (string.IsNullOrEmpty(config.Fingerprint)
                        && string.Equals(config.Security, "reality", StringComparison.OrdinalIgnoreCase))
                    {
                        config.Fingerprint = "chrome";
                    }

                    return config;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Error parsing VLESS URL: " + ex.Message);
                }
            }

            /// <summary>
            /// True when the link parses; the prefix checks only spare the exception for obvious
            /// non-links.
            /// </summary>
            public static bool IsValidVlessUrl(string url)
            {
                if (string.IsNullOrEmpty(url)) return false;
                if (!url.StartsWith("vless://")) return false;
                try
                {
                    VlessConfig.FromVlessUrl(url);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reports whether the current process runs as an administrator; no connection state is
            /// consulted.
            /// </summary>
            public bool IsTunModeActive()
            {
                try
                {
                    var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// The name, or "server:port" when no name is set.
            /// </summary>
            public string GetDisplayName()
            {
                if (string.IsNullOrEmpty(Name))
                    return $"{Server}:{Port}";
                return Name;
            }
        }
    }
}
