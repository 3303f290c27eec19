namespace VPNClient;

using System;

/// <summary>
/// The client's own TUN adapter: the interface_name that GenerateCoreConfigCore gives the tun
/// inbound.
/// </summary>
internal static class TunnelAdapter
{
    public const string Name = "VPN Viet Nam";

    /// <summary>Compares an adapter name with ours, ignoring case; null is never ours.</summary>
    public static bool IsOwn(string adapterName)
    {
        return adapterName != null && string.Equals(adapterName, Name, StringComparison.OrdinalIgnoreCase);
    }
}
