namespace VPNClient;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>The physical network: which adapters are virtual, and where the default gateway is.</summary>
internal static class NetworkHelper
{
    /// <summary>
    /// The IPv4 default gateway of the first Up physical adapter, and that adapter's index.
    /// </summary>
    public static bool TryGetActiveGateway(out string address, out int interfaceIndex)
    {
        address = null;
        interfaceIndex = 0;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || IsVirtualAdapter(nic)) continue;
            IPInterfaceProperties props = nic.GetIPProperties();
            foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
            {
                if (g.Address.AddressFamily != AddressFamily.InterNetwork || g.Address.Equals(IPAddress.Any)) continue;
                address = g.Address.ToString();
                interfaceIndex = props.GetIPv4Properties()?.Index ?? 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Our own tunnel, loopback and tunnel adapters, and adapters whose description names a
    /// virtual driver (matched case-insensitively; a null description counts as empty).
    /// </summary>
    public static bool IsVirtualAdapter(NetworkInterface nic)
    {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) return true;
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return true;
        if (TunnelAdapter.IsOwn(nic.Name)) return true;
        var desc = (nic.Description ?? "").ToLowerInvariant();
        return desc.Contains("wintun") || desc.Contains("wireguard")
            || desc.Contains("tap-windows") || desc.Contains("vmware")
            || desc.Contains("virtualbox") || desc.Contains("hyper-v");
    }
}
