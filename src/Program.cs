/*
 * Runs the console client from start to finish: an optional update offer that can end the run,
 * then one SingBoxManager wired to the console, then either the --debug and --reset jobs or a
 * connection. Arguments are sorted into VLESS configs and WireGuard files. VLESS servers are tried
 * in order of ping, and WireGuard is tried only if all of them fail; a run with no profiles
 * re-attaches to a running core instead. The process then waits for Enter and disconnects unless
 * the preserve setting is on.
 */
namespace VPNClient;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VPNClient.Properties;

/// <summary>
/// The start: offers an update, then connects to the best of the profiles given on the command
/// line, or re-attaches to a connection that an earlier run left running.
/// </summary>
internal static class Program
{
    private const string Usage =
        "Usage:\n" +
        "  VPNClient.exe [--tun] [--game] PROFILE...   connect to the best of the profiles\n" +
        "  VPNClient.exe --debug                       print the core's debug report\n" +
        "  VPNClient.exe --reset                       stop every core, clear the proxy and the saved state\n" +
        "  VPNClient.exe                               re-attach to a connection that an earlier run left running\n" +
        "A PROFILE is a vless:// share link or the path of a WireGuard .conf file.";

    /// <summary>
    /// Set when the start begins its own disconnect at the end, so the exit handler of
    /// SingBoxManager does not do it twice.
    /// </summary>
    public static bool ExitCleanupStarted { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Skipped entirely when the manifest URL setting is blank; a true result means the
        // installer was launched, so the run ends before any connection work.
        if (!string.IsNullOrWhiteSpace(Settings.Default.UpdateManifestUrl) && OfferUpdate())
        {
            Console.WriteLine("The installer was started; the program exits.");
            return 0;
        }

        // The same setting goes to the manager instance and to WireGuardManager's static property,
        // so both kinds of tunnel behave alike at exit.
        bool preserve = Settings.Default.PreserveConnectionOnExit;
        var manager = new SingBoxManager { PreserveConnectionOnExit = preserve };
        WireGuardManager.PreserveConnectionOnExit = preserve;
        manager.OnLog += (s, line) => Console.WriteLine(line);
        manager.OnConnectionStatusChanged += (s, up) => Console.WriteLine(up ? "Status: connected" : "Status: disconnected");
        manager.OnTunnelDropped += (s, e) => Console.WriteLine("The tunnel dropped.");

        // Both jobs are checked before profile parsing and end the run with 0, whatever other
        // arguments are present.
        if (args.Contains("--debug"))
        {
            Console.WriteLine(manager.GetDebugInfo());
            return 0;
        }
        if (args.Contains("--reset"))
        {
            manager.ResetBackgroundServices();
            return 0;
        }

        bool tun = args.Contains("--tun");
        bool game = args.Contains("--game");
        string[] profiles = args.Where(a => a != "--tun" && a != "--game").ToArray();
        var vless = new List<SingBoxManager.VlessConfig>();
        var wireGuard = new List<string>();
        foreach (string profile in profiles)
        {
            if (profile.StartsWith("vless://"))
            {
                try
                {
                    SingBoxManager.VlessConfig config = SingBoxManager.VlessConfig.FromVlessUrl(profile);
                    config.GameMode = game;
                    vless.Add(config);
                }
                catch (ArgumentException ex)
                {
                    // Only an ArgumentException from parsing drops the profile here; the loop then
                    // goes on with the next one.
                    Console.WriteLine("Left out " + profile + ": " + ex.Message);
                }
            }
            else if (profile.EndsWith(".conf", StringComparison.OrdinalIgnoreCase) && File.Exists(profile))
            {
                // The .conf ending is matched without regard to case, and the file must already
                // exist when the arguments are read.
                wireGuard.Add(profile);
            }
            else
            {
                Console.WriteLine("Left out " + profile + ": neither a vless:// link nor a WireGuard .conf file");
            }
        }

        var wgManager = new WireGuardManager();
        string wgName = null;
        bool connected = false;
        // A run with only --tun or --game also takes this path, since those flags are not
        // profiles.
        if (profiles.Length == 0)
        {
            if (!manager.TryAttachExistingCore())
            {
                Console.WriteLine(Usage);
                return 1;
            }
            Console.WriteLine("Attached to the running connection: " + (StateManager.LoadState()?.ConfigName ?? "unknown profile"));
            connected = true;
        }
        else
        {
            connected = ConnectVless(manager, vless, tun);
            // WireGuard is only a fallback: it is tried when no VLESS server connected, which
            // includes the case where every argument was a .conf file.
            if (!connected) wgName = ConnectWireGuard(wgManager, wireGuard);
            connected |= wgName != null;
        }

        if (!connected)
        {
            Console.WriteLine("No connection could be made.");
            return 1;
        }

        Console.WriteLine("Press Enter to disconnect.");
        Console.ReadLine();
        ExitCleanupStarted = true;
        if (!preserve)
        {
            // wgName is set only on the WireGuard path, so an attached or VLESS connection is
            // ended through the manager.
            if (wgName != null) wgManager.Disconnect(wgName, force: true);
            else manager.Disconnect();
        }
        return 0;
    }

    /// <summary>Tries the servers fastest first, unreachable ones last, skipping one that just failed.</summary>
    private static bool ConnectVless(SingBoxManager manager, List<SingBoxManager.VlessConfig> configs, bool tun)
    {
        foreach (SingBoxManager.VlessConfig config in configs)
        {
            // Pings run one after another with a 3000 ms limit each; a negative result means
            // unreachable.
            config.MeasuredPingMs = PhysicalLatency.MeasureTcp(config.Server, config.Port, 3000);
            Console.WriteLine($"{config.GetDisplayName()}: ping " + (config.MeasuredPingMs < 0 ? "unreachable" : config.MeasuredPingMs + " ms"));
        }

        // Unreachable servers sort as long.MaxValue, so pings of 80, -1 and 40 give the order 40,
        // 80, unreachable; OrderBy keeps the given order for equal pings.
        foreach (SingBoxManager.VlessConfig config in configs.OrderBy(c => c.MeasuredPingMs < 0 ? long.MaxValue : c.MeasuredPingMs))
        {
            if (ServerHealthTracker.IsSkipped(config.Server, config.Port))
            {
                Console.WriteLine($"{config.GetDisplayName()}: skipped, it failed a moment ago");
                continue;
            }
            if (manager.Connect(config, true, tun))
            {
                ServerHealthTracker.ClearFailed(config.Server, config.Port);
                Console.WriteLine($"Connected to {config.GetDisplayName()} ({manager.ActiveMode})");
                if (manager.UsedTunFallback && manager.LastTunFailureReason != null) Console.WriteLine(manager.LastTunFailureReason);
                return true;
            }

            // The server's error is preferred to the core's; reason can still be null, and then no
            // Reason line is printed.
            string reason = manager.LastServerError ?? manager.LastCoreError;
            Console.WriteLine($"Failed: {config.GetDisplayName()}");
            string hint = ConnectionFailureHints.Build(reason, Resources.ResourceManager.GetString);
            if (hint.Length > 0) Console.WriteLine("Hint: " + hint);
            if (!string.IsNullOrEmpty(reason)) Console.WriteLine("Reason: " + reason);
            if (manager.LastTunFailureReason != null) Console.WriteLine(manager.LastTunFailureReason);
            // A server is marked only when its classified failure calls for skipping; IsSkipped
            // then reports it on later tries.
            if (ServerHealthTracker.ShouldSkip(ServerHealthTracker.Classify(reason))) ServerHealthTracker.MarkFailed(config.Server, config.Port);
        }
        return false;
    }

    /// <summary>Tries the WireGuard profiles in the order given; gives the connected tunnel's name.</summary>
    private static string ConnectWireGuard(WireGuardManager wgManager, List<string> paths)
    {
        foreach (string path in paths)
        {
            var config = new WireGuardManager.WireGuardConfig { RawConfig = File.ReadAllText(path) };
            if (wgManager.Connect(config))
            {
                Console.WriteLine($"Connected to the WireGuard profile {path} (tunnel {config.Name})");
                // Name is read only after Connect succeeds, and it is the name the final forced
                // disconnect uses.
                return config.Name;
            }
            Console.WriteLine($"Failed: {path}: {wgManager.LastError}");
        }
        return null;
    }

    /// <summary>Shows the update dialog for a newer version; true when the installer was started.</summary>
    private static bool OfferUpdate()
    {
        UpdateCheckResult update;
        try
        {
            // The async check is waited on synchronously; any failure is logged and the run goes
            // on as if there were no update.
            update = UpdateChecker.CheckAsync(Settings.Default.UpdateManifestUrl).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("The update check failed: " + ex.Message);
            return false;
        }
        if (update == null) return false;

        // ToString(3) gives major.minor.build, for example 1.4.2 for version 1.4.2.0.
        string current = typeof(Program).Assembly.GetName().Version.ToString(3);
        Console.WriteLine($"Version {update.LatestVersion} is available (this is {current}).");
        // Windows Forms is set up only for the dialog, so the console jobs need no display.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var dialog = new UpdateDialog(update) { VersionLineText = $"Version {update.LatestVersion} is available; you have version {current}." })
        {
            return dialog.ShowDialog() == DialogResult.OK;
        }
    }
}
