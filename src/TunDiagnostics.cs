namespace VPNClient;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

/// <summary>One check of why the TUN mode failed.</summary>
public class TunDiagnostic
{
    public string Name { get; set; }
    public bool Passed { get; set; }
    public string Detail { get; set; }
}

/// <summary>
/// Checks why the TUN mode failed: the core and wintun.dll in the core directory, administrator
/// rights and the client's own adapter, and puts what failed into plain words.
/// </summary>
internal static class TunDiagnostics
{
    public static List<TunDiagnostic> RunAll(string coreDirectory, Action<string> log)
    {
        string dir = coreDirectory ?? "";
        var results = new List<TunDiagnostic>
        {
            FileCheck("the sing-box core", Path.Combine(dir, "sing-box.exe")),
            FileCheck("the Wintun driver", Path.Combine(dir, "wintun.dll")),
            Check("administrator rights", DriverManager.IsAdministrator, "the program runs as administrator", "the program does not run as administrator"),
            Check("the VPN adapter", () => NetworkInterface.GetAllNetworkInterfaces().Any(n => TunnelAdapter.IsOwn(n.Name)),
                $"the adapter '{TunnelAdapter.Name}' exists", $"the adapter '{TunnelAdapter.Name}' was not created")
        };
        foreach (TunDiagnostic d in results)
        {
            log?.Invoke($"[DIAG] {(d.Passed ? "OK  " : "FAIL")} {d.Name}: {d.Detail}");
        }
        return results;
    }

    public static string BuildUserMessage(List<TunDiagnostic> diagnostics, bool usedFallback)
    {
        var failed = (diagnostics ?? new List<TunDiagnostic>()).Where(d => !d.Passed).ToList();
        string message = failed.Count == 0
            ? "The TUN mode failed, although every check passed."
            : "The TUN mode failed: " + string.Join("; ", failed.Select(d => d.Detail)) + ".";
        if (usedFallback)
        {
            message += "\nThe connection went on in system-proxy mode.";
        }
        return message;
    }

    private static TunDiagnostic FileCheck(string name, string path)
    {
        return Check(name, () => File.Exists(path), path + " is present", path + " is missing");
    }

    private static TunDiagnostic Check(string name, Func<bool> test, string passed, string failed)
    {
        bool ok;
        try { ok = test(); } catch { ok = false; }
        return new TunDiagnostic { Name = name, Passed = ok, Detail = ok ? passed : failed };
    }
}
