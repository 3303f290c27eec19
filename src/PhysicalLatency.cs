namespace VPNClient;

using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Measures TCP connect time on the PHYSICAL adapter, even while a VPN tunnel
/// owns the routing table. The egress NIC is the first active non-virtual
/// adapter with a default gateway; the client's own tunnel adapters are skipped.
/// </summary>
internal static class PhysicalLatency
{
    // Winsock option IDs.
    private const int IP_UNICAST_IF = 31;
    /// <summary>
    /// Both options share the value 31; they are told apart only by the option level (IP or IPv6)
    /// passed with them.
    /// </summary>
    private const int IPV6_UNICAST_IF = 31;

    /// <summary>
    /// Returns the IfIndex of the best physical adapter for the given address
    /// family, or 0 if none has a default gateway. Ethernet is preferred over
    /// Wi-Fi, Wi-Fi over everything else.
    /// </summary>
    internal static int GetPhysicalInterfaceIndex(AddressFamily family)
    {
        try
        {
            // Ethernet sorts first, Wi-Fi second, all other types after; OrderBy is stable, so
            // adapters of the same type keep the system's enumeration order.
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .OrderBy(n =>
                    n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 :
                    n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2);

            foreach (var nic in candidates)
            {
                if (NetworkHelper.IsVirtualAdapter(nic)) continue;
                var props = nic.GetIPProperties();
                var gw = props.GatewayAddresses.FirstOrDefault(g =>
                    g.Address.AddressFamily == family
                    && !g.Address.Equals(IPAddress.Any)
                    && !g.Address.Equals(IPAddress.IPv6Any));
                if (gw == null) continue;
                if (family == AddressFamily.InterNetworkV6)
                {
                    var v6 = props.GetIPv6Properties();
                    if (v6 == null) continue;
                    return v6.Index;
                }
                var v4 = props.GetIPv4Properties();
                if (v4 == null) continue;
                return v4.Index;
            }
        }
        catch { }
        // Any failure while enumerating also yields 0, which BindToPhysical treats as "leave the
        // socket on normal routing".
        return 0;
    }

    /// <summary>
    /// TCP-connects to host:port via the physical adapter and returns the
    /// elapsed time in milliseconds, or -1 on any error / timeout.
    /// </summary>
    internal static long MeasureTcp(string host, int port, int timeoutMs)
    {
        IPAddress ip;
        if (!IPAddress.TryParse(host, out ip))
        {
            try
            {
                // The first IPv4 address is preferred; any other address is used only when there
                // is no IPv4 one, and that fallback performs a second lookup.
                ip = Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? Dns.GetHostAddresses(host).FirstOrDefault();
            }
            catch { return -1; }
        }
        if (ip == null) return -1;
        return MeasureTcp(ip, port, timeoutMs);
    }

    internal static long MeasureTcp(IPAddress address, int port, int timeoutMs)
    {
        Socket socket = null;
        try
        {
            socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            // The interface must be pinned before connecting. If pinning is skipped or fails, the
            // connect follows the routing table, which may be the tunnel.
            BindToPhysical(socket, address.AddressFamily);
            // The timer starts after socket setup and binding, so only the connect itself is
            // measured.
            var sw = Stopwatch.StartNew();
            var ar = socket.BeginConnect(new IPEndPoint(address, port), null, null);
            // On timeout the pending connect is abandoned; closing the socket in finally ends it.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                return -1;
            socket.EndConnect(ar);
            return sw.ElapsedMilliseconds;
        }
        catch { return -1; }
        finally
        {
            if (socket != null) try { socket.Close(); } catch { }
        }
    }

    /// <summary>
    /// Pin a Socket to the physical adapter via the IP_UNICAST_IF /
    /// IPV6_UNICAST_IF winsock options. IPv6 takes the interface index in
    /// host byte order, IPv4 in network byte order.
    /// </summary>
    internal static void BindToPhysical(Socket socket, AddressFamily family)
    {
        try
        {
            int idx = GetPhysicalInterfaceIndex(family);
            // 0 means no physical adapter was found.
            if (idx <= 0) return;
            if (family == AddressFamily.InterNetworkV6)
            {
                // IPv6 takes host order: index 12 is written as 0C 00 00 00 on a little-endian
                // machine.
                socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)IPV6_UNICAST_IF, BitConverter.GetBytes(idx));
            }
            else
            {
                // IPv4 takes network order: HostToNetworkOrder(12) makes GetBytes write 00 00 00
                // 0C.
                socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IP_UNICAST_IF, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(idx)));
            }
        }
        catch { }
    }

}
