/*
 * Keeps an in-memory table of recently failed servers and decides which failures should cause a
 * server to be skipped. Classify turns a core error message into a ServerFailureKind, and
 * ShouldSkip says whether that kind warrants skipping. MarkFailed records the current UTC time
 * under a key built from host and port, and IsSkipped treats that entry as live for ten minutes.
 * All the methods share the static _failed dictionary, and the same BuildKey normalisation applies
 * to every lookup.
 */
namespace VPNClient;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Per-server failure cache so the health check can skip servers that just
/// failed with bad credentials, "EOF" or a dead connection for 10 minutes.
///
/// Lives in memory only; closing the app resets it.
/// </summary>
internal static class ServerHealthTracker
{
    private static readonly TimeSpan SkipDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maps a BuildKey string to the UTC time of the last MarkFailed call. The comparer makes host
    /// names match regardless of case, so "Host.net:443" and "host.net:443" share one entry.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _failed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in order and the first match wins, so a message mentioning both reality
    /// verification and EOF is classified as BadCredentials, not Expired.
    /// </summary>
    public static ServerFailureKind Classify(string coreError)
    {
        if (string.IsNullOrWhiteSpace(coreError)) return ServerFailureKind.None;
        if (coreError.IndexOf("reality verification failed", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("reality verification", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The server did not accept the credentials; a retry will not succeed.
            return ServerFailureKind.BadCredentials;
        }
        // Whole-token match, so "unexpected EOF" counts but "EOFError" does not.
        if (ContainsToken(coreError, "EOF"))
        {
            return ServerFailureKind.Expired;
        }
        // Any substring "timeout" is enough, so messages such as "handshake timeout" also land in
        // Dead.
        if (coreError.IndexOf("i/o timeout", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("no route to host", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("connection reset", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0
            || coreError.IndexOf("network is unreachable", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return ServerFailureKind.Dead;
        }
        // Non-empty messages that match none of the patterns fall through to Other, which
        // ShouldSkip does not skip.
        return ServerFailureKind.Other;
    }

    /// <summary>
    /// None and Other are the only kinds that leave a server eligible.
    /// </summary>
    public static bool ShouldSkip(ServerFailureKind kind)
    {
        return kind == ServerFailureKind.BadCredentials
               || kind == ServerFailureKind.Dead
               || kind == ServerFailureKind.Expired;
    }

    // Case-insensitive match where the token is not part of a longer run of
    // letters or digits.
    private static bool ContainsToken(string message, string token)
    {
        // Example: for "read: EOF" with token "EOF", idx is 6, the left neighbour is a space and
        // the match ends the string, so the method returns true.
        int idx = message.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            bool leftOk = idx == 0 || !IsTokenChar(message[idx - 1]);
            int after = idx + token.Length;
            bool rightOk = after >= message.Length || !IsTokenChar(message[after]);
            if (leftOk && rightOk)
            {
                return true;
            }
            // Resuming at idx + 1 means a rejected match does not hide a later valid one in the
            // same message.
            idx = message.IndexOf(token, idx + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static bool IsTokenChar(char c)
    {
        return char.IsLetterOrDigit(c);
    }

    public static string BuildKey(string server, int port)
    {
        // An empty key makes MarkFailed, ClearFailed and IsSkipped do nothing.
        if (string.IsNullOrWhiteSpace(server)) return string.Empty;
        // Example: (" vpn.host ", 443) gives "vpn.host:443". The invariant culture keeps the port
        // digits stable across locales.
        return server.Trim() + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    public static void MarkFailed(string server, int port)
    {
        string key = BuildKey(server, port);
        if (string.IsNullOrEmpty(key)) return;
        // Marking an already-failed server again restarts its ten-minute window.
        _failed[key] = DateTime.UtcNow;
    }

    public static void ClearFailed(string server, int port)
    {
        string key = BuildKey(server, port);
        if (string.IsNullOrEmpty(key)) return;
        _failed.Remove(key);
    }

    public static bool IsSkipped(string server, int port)
    {
        string key = BuildKey(server, port);
        if (string.IsNullOrEmpty(key)) return false;
        DateTime markedAt;
        if (!_failed.TryGetValue(key, out markedAt)) return false;
        // Expiry is lazy: stale entries are removed only when queried here. The strict ">" means a
        // server is still skipped at exactly ten minutes.
        if (DateTime.UtcNow - markedAt > SkipDuration)
        {
            _failed.Remove(key);
            return false;
        }
        return true;
    }

    public static void ClearAll()
    {
        _failed.Clear();
    }
}
