namespace VPNClient;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// Knows the core processes: those registered by SingBoxManager and every process named
/// sing-box, whoever started it.
/// </summary>
internal static class CoreProcessCleaner
{
    private const string CoreProcessName = "sing-box";
    private static readonly List<Process> _owned = new List<Process>();

    public static void RegisterOwnedProcess(Process process)
    {
        if (process == null) return;
        lock (_owned) _owned.Add(process);
    }

    /// <summary>Kills every core process, waits for each to exit and returns how many were killed.</summary>
    public static int KillAll(string reason)
    {
        var killedIds = new HashSet<int>();
        List<Process> owned;
        lock (_owned)
        {
            owned = _owned.ToList();
            _owned.Clear();
        }
        foreach (Process p in owned.Concat(Process.GetProcessesByName(CoreProcessName)))
        {
            try
            {
                if (p.HasExited || killedIds.Contains(p.Id)) continue;
                p.Kill();
                p.WaitForExit(3000);
                killedIds.Add(p.Id);
                AppLog.Info("CORE", $"killed core process {p.Id} ({reason})");
            }
            catch { }
        }
        return killedIds.Count;
    }

    public static bool IsAnyRunning()
    {
        lock (_owned)
        {
            if (_owned.Any(IsAlive)) return true;
        }
        return Process.GetProcessesByName(CoreProcessName).Any(IsAlive);
    }

    private static bool IsAlive(Process p)
    {
        try { return !p.HasExited; } catch { return false; }
    }
}
