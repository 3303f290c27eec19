namespace VPNClient;

using System;

/// <summary>
/// Produces a short, plain-language hint for a failed connection so the user is
/// not left staring at a wall of sing-box stderr. Built on the
/// SingBoxManager.ClassifyCoreError classifier.
/// </summary>
internal static class ConnectionFailureHints
{
    /// <summary>
    /// <paramref name="translate"/> looks up a localised string by key
    /// (e.g. "errorIpv6Broken"). Returns an empty string when there is no
    /// specific cause worth calling out - the caller then shows the generic
    /// message on its own.
    /// </summary>
    public static string Build(string coreError, Func<string, string> translate)
    {
        // Without a translator no hint can be produced.
        if (translate == null) return string.Empty;

        string key;
        if (string.IsNullOrWhiteSpace(coreError))
        {
            // A blank core error still gets a hint of its own. An unrecognised error gets none.
            key = "errorNoDetail";
        }
        else
        {
            switch (SingBoxManager.ClassifyCoreError(coreError))
            {
                case SingBoxManager.CoreFailureKind.Ipv6:
                    key = "errorIpv6Broken";
                    break;
                case SingBoxManager.CoreFailureKind.Unreachable:
                    key = "errorUnreachable";
                    break;
                case SingBoxManager.CoreFailureKind.Rejected:
                    key = "errorRejected";
                    break;
                case SingBoxManager.CoreFailureKind.InvalidConfig:
                    key = "errorInvalidConfig";
                    break;
                case SingBoxManager.CoreFailureKind.LocalBlocked:
                    key = "errorLocalBlocked";
                    break;
                // Unlisted kinds return empty, and the caller shows only the generic message.
                default:
                    return string.Empty;
            }
        }

        string text = translate(key);
        // A missing translation (null or empty) also yields no hint rather than a raw key.
        return string.IsNullOrEmpty(text) ? string.Empty : text;
    }
}
