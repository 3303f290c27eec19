namespace VPNClient;

using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Prepares the tunnel adapter for routing: a low interface metric, and whether the tunnel
/// gateway 10.0.0.1 lies in the adapter's own IPv4 subnet (then it is an on-link next hop).
/// </summary>
internal static class TunInterfaceTuner
{
    private static readonly IPAddress TunnelGateway = IPAddress.Parse("10.0.0.1");

    public class TuneResult
    {
        public string Summary { get; set; }
        public bool NextHopReachable { get; set; }
    }

    public static TuneResult Tune(string adapterName, Action<string> log)
    {
        var result = new TuneResult();
        bool metricSet = false;
        try
        {
            using (Process p = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"interface ipv4 set interface \"{adapterName}\" metric=1",
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                metricSet = p != null && p.WaitForExit(8000) && p.ExitCode == 0;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("   ⚠️ The interface metric could not be set: " + ex.Message);
        }

        try
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Name, adapterName, StringComparison.OrdinalIgnoreCase));
            if (nic != null)
            {
                result.NextHopReachable = nic.GetIPProperties().UnicastAddresses.Any(u =>
                    u.Address.AddressFamily == AddressFamily.InterNetwork
                    && u.IPv4Mask != null
                    && SameSubnet(u.Address, TunnelGateway, u.IPv4Mask));
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("   ⚠️ The adapter's subnet could not be read: " + ex.Message);
        }

        result.Summary = (metricSet ? "metric 1" : "metric unchanged")
            + ", gateway " + TunnelGateway + (result.NextHopReachable ? " on-link" : " not in the adapter's subnet");
        return result;
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes(), m = mask.GetAddressBytes();
        for (int i = 0; i < 4; i++)
        {
            if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        }
        return true;
    }
}
