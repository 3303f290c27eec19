namespace VPNClient;

using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;

/// <summary>What the driver check found before a connect.</summary>
public class DriverCheckResult
{
    public bool CanUseTun { get; set; }
    public bool IsVirtualMachine { get; set; }
    public bool NeedsElevation { get; set; }
}

/// <summary>
/// Knows the machine and the drivers that the TUN mode needs: Wintun beside the core,
/// administrator rights, and the kind of machine.
/// </summary>
internal static class DriverManager
{
    /// <summary>
    /// Reads the computer system's manufacturer and model through WMI and maps them onto a
    /// MachineKind. Throws when WMI cannot be asked; the caller catches.
    /// </summary>
    public static MachineKind DetectMachineKind(out string manufacturer, out string model)
    {
        manufacturer = null;
        model = null;
        using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
        {
            foreach (ManagementBaseObject system in searcher.Get())
            {
                manufacturer = system["Manufacturer"] as string;
                model = system["Model"] as string;
                break;
            }
        }

        string text = ((manufacturer ?? "") + " " + (model ?? "")).ToLowerInvariant();
        if (text.Contains("vmware")) return MachineKind.VMware;
        if (text.Contains("virtualbox") || text.Contains("innotek")) return MachineKind.VirtualBox;
        // Hyper-V reports Microsoft Corporation / Virtual Machine.
        if (text.Contains("microsoft") && text.Contains("virtual")) return MachineKind.HyperV;
        if (text.Contains("kvm") || text.Contains("qemu")) return MachineKind.Kvm;
        if (text.Contains("parallels")) return MachineKind.Parallels;
        if (text.Contains("amazon") || text.Contains("google") || text.Contains("xen")
            || text.Contains("alibaba") || text.Contains("digitalocean")) return MachineKind.Cloud;
        return MachineKind.Physical;
    }

    /// <summary>The words for the log.</summary>
    public static string DescribeMachineKind(MachineKind kind)
    {
        switch (kind)
        {
            case MachineKind.VMware: return "a VMware virtual machine";
            case MachineKind.VirtualBox: return "a VirtualBox virtual machine";
            case MachineKind.HyperV: return "a Hyper-V virtual machine";
            case MachineKind.Kvm: return "a KVM/QEMU virtual machine";
            case MachineKind.Parallels: return "a Parallels virtual machine";
            case MachineKind.Cloud: return "a cloud virtual machine";
            default: return "a physical machine";
        }
    }

    /// <summary>Logs and returns what the TUN mode can count on. Never throws.</summary>
    public static DriverCheckResult RunAllChecks(Action<string> log)
    {
        var result = new DriverCheckResult();
        try
        {
            string coreDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "singbox");
            bool wintun = File.Exists(Path.Combine(coreDirectory, "wintun.dll"));
            bool admin = IsAdministrator();
            try
            {
                result.IsVirtualMachine = DetectMachineKind(out _, out _) != MachineKind.Physical;
            }
            catch
            {
                result.IsVirtualMachine = false;
            }
            result.NeedsElevation = !admin;
            result.CanUseTun = wintun && admin;
            log?.Invoke($"[DRIVER] Wintun beside the core: {(wintun ? "yes" : "no")}");
            log?.Invoke($"[DRIVER] Administrator rights: {(admin ? "yes" : "no")}");
            log?.Invoke($"[DRIVER] Virtual machine: {(result.IsVirtualMachine ? "yes" : "no")}");
        }
        catch (Exception ex)
        {
            try { log?.Invoke("[DRIVER] The driver check failed: " + ex.Message); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Removes an adapter of ours that was left over and is not Up while no core runs. Never
    /// throws.
    /// </summary>
    public static void RemoveStaleAdapter(Action<string> log)
    {
        try
        {
            if (CoreProcessCleaner.IsAnyRunning()) return;
            NetworkInterface stale = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => TunnelAdapter.IsOwn(n.Name) && n.OperationalStatus != OperationalStatus.Up);
            if (stale == null) return;

            log?.Invoke($"[DRIVER] Removing the leftover adapter '{stale.Name}' ({stale.OperationalStatus})");
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"interface delete interface name=\"{stale.Name}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                p?.WaitForExit(5000);
            }
        }
        catch (Exception ex)
        {
            try { log?.Invoke("[DRIVER] The leftover adapter could not be removed: " + ex.Message); } catch { }
        }
    }

    internal static bool IsAdministrator()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
