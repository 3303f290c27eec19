namespace VPNClient;

using System.Diagnostics;

/// <summary>
/// The client's own Windows Firewall rules, all under one fixed name, driven through
/// netsh advfirewall. Errors are the callers' to catch.
/// </summary>
internal static class KillSwitch
{
    private const string RuleName = "VPN Viet Nam Kill Switch";

    /// <summary>Whether the client's blocking rule is in place.</summary>
    public static bool IsBlocking
    {
        get
        {
            string output = Netsh($"advfirewall firewall show rule name=\"{RuleName}\"", out int exitCode);
            return exitCode == 0 && output.Contains(RuleName);
        }
    }

    /// <summary>Lifts the block.</summary>
    public static void Recover()
    {
        RemoveAllOwnedRules();
    }

    /// <summary>Deletes every rule of the client's: netsh deletes all rules of the name.</summary>
    public static void RemoveAllOwnedRules()
    {
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"", out _);
    }

    private static string Netsh(string arguments, out int exitCode)
    {
        using (Process p = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            exitCode = p.HasExited ? p.ExitCode : -1;
            return output;
        }
    }
}
