/*
 * Switches the current user's system proxy by writing the Internet Settings values under HKCU,
 * then calling NotifyWinInet so running WinINet clients reload them. Each change method reports
 * success by reading ProxyEnable back through GetProxyStatus rather than trusting the write, and
 * turns any exception into false.
 */
namespace VPNClient;

using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>What the system proxy settings of the current user say now.</summary>
public class ProxyStatus
{
    public bool IsEnabled { get; set; }
    public string ProxyServer { get; set; }
    public string ProxyOverride { get; set; }
}

/// <summary>
/// The Windows system proxy for the current user: ProxyEnable, ProxyServer and ProxyOverride
/// under Internet Settings, after which WinINet is told of the change.
/// </summary>
internal static class ProxyManager
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    // Local addresses never go through the tunnel's proxy.
    private const string LocalBypass = "localhost;127.*;10.*;172.16.*;192.168.*;<local>";

    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    public static bool EnableProxy(string address)
    {
        try
        {
            // CreateSubKey opens the key for writing and creates it if it is missing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
            {
                key.SetValue("ProxyServer", address, RegistryValueKind.String);
                key.SetValue("ProxyOverride", LocalBypass, RegistryValueKind.String);
                // ProxyEnable is written last, after the server and bypass values it turns on.
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            }
            NotifyWinInet();
            // True only if the value read back is exactly 1.
            return IsProxyEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Turns the proxy off and leaves the server value in place.</summary>
    public static bool DisableProxy()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            NotifyWinInet();
            return !IsProxyEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Turns the proxy off and removes the server and bypass values as well.</summary>
    public static bool ForceClearProxy()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                // The false argument means a missing value is not an error, so clearing twice
                // still succeeds.
                key.DeleteValue("ProxyServer", false);
                key.DeleteValue("ProxyOverride", false);
            }
            NotifyWinInet();
            return !IsProxyEnabled();
        }
        catch
        {
            return false;
        }
    }

    public static bool IsProxyEnabled()
    {
        return GetProxyStatus().IsEnabled;
    }

    public static string GetCurrentProxyServer()
    {
        return GetProxyStatus().ProxyServer;
    }

    public static ProxyStatus GetProxyStatus()
    {
        var status = new ProxyStatus();
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey))
            {
                // A missing key yields a disabled status with a null server and bypass.
                if (key == null) return status;
                // A missing ProxyEnable counts as 0 and any value but 1 counts as disabled; a
                // value that does not convert lands in the catch, leaving the status disabled with
                // null strings.
                status.IsEnabled = Convert.ToInt32(key.GetValue("ProxyEnable", 0)) == 1;
                status.ProxyServer = key.GetValue("ProxyServer") as string;
                status.ProxyOverride = key.GetValue("ProxyOverride") as string;
            }
        }
        catch { }
        return status;
    }

    private static void NotifyWinInet()
    {
        try
        {
            // A zero handle applies the options globally: settings-changed goes first, then
            // refresh, so WinINet rereads the registry. A failure here is ignored and the registry
            // values stay written.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        catch { }
    }
}
