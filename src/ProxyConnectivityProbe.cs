namespace VPNClient;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using VPNClient.Properties;

/// <summary>
/// Proves that traffic really flows through the system proxy: an HTTP GET of the
/// connectivity-check URL (the setting ConnectivityCheckUrl) through the core's HTTP inbound.
/// The body is the exit IP.
/// </summary>
internal static class ProxyConnectivityProbe
{
    private const int TotalBudgetMs = 10000;
    private const int RequestTimeoutMs = 4000;

    public static void Validate(string proxyAddress, string expectedExitIp, Action<string> log)
    {
        Probe("proxy " + proxyAddress, request => request.Proxy = new WebProxy("http://" + proxyAddress), expectedExitIp, log);
    }

    /// <summary>
    /// Tries the check a few times within a bounded time while the core comes up. Throws
    /// InvalidOperationException when nothing answers, or when the exit IP differs from the
    /// expected one.
    /// </summary>
    internal static void Probe(string route, Action<HttpWebRequest> prepare, string expectedExitIp, Action<string> log)
    {
        string url = Settings.Default.ConnectivityCheckUrl;
        log?.Invoke($"🔎 Connectivity check via {route}: {url}");
        var budget = Stopwatch.StartNew();
        string lastError = "no answer";
        int attempt = 0;
        while (budget.ElapsedMilliseconds < TotalBudgetMs)
        {
            attempt++;
            string exitIp;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = RequestTimeoutMs;
                request.ReadWriteTimeout = RequestTimeoutMs;
                request.KeepAlive = false;
                prepare(request);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    exitIp = reader.ReadToEnd().Trim();
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                log?.Invoke($"   ⏳ Connectivity check attempt {attempt} failed: {ex.Message}");
                Thread.Sleep(500);
                continue;
            }
            if (!string.IsNullOrEmpty(expectedExitIp) && !string.Equals(exitIp, expectedExitIp.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"the exit IP is {exitIp}, expected {expectedExitIp}");
            }
            log?.Invoke($"✅ Connectivity check passed (attempt {attempt}, {budget.ElapsedMilliseconds} ms): exit IP {exitIp}");
            return;
        }
        throw new InvalidOperationException($"The connectivity check through the {route} got no answer: {lastError}");
    }
}

/// <summary>
/// The same check from a socket bound to the TUN adapter's address, so it leaves through the
/// tunnel.
/// </summary>
internal static class TunConnectivityProbe
{
    public static void Validate(string tunAddress, int tunIndex, string expectedExitIp, Action<string> log)
    {
        IPAddress local = IPAddress.Parse(tunAddress);
        ProxyConnectivityProbe.Probe($"TUN {tunAddress} (interface {tunIndex})", request =>
        {
            request.Proxy = null;
            request.ServicePoint.BindIPEndPointDelegate = (sp, remote, retry) => new IPEndPoint(local, 0);
        }, expectedExitIp, log);
    }
}
