namespace VPNClient;

using System;
using System.IO;

/// <summary>
/// The application's own log: one line a call, appended to the same vpnclient.log in the base
/// directory that SingBoxManager writes. File errors are ignored.
/// </summary>
internal static class AppLog
{
    private static readonly object _lock = new object();

    public static void Info(string tag, string message) => Write(LogLevel.Info, tag, message);

    public static void Warning(string tag, string message) => Write(LogLevel.Warning, tag, message);

    public static void Error(string tag, string message) => Write(LogLevel.Error, tag, message);

    private static void Write(LogLevel level, string tag, string message)
    {
        try
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] [{tag}] {message}";
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log"), line + Environment.NewLine);
            }
        }
        catch { }
    }
}
