namespace VPNClient;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VPNClient.Properties;

/// <summary>A newer version, as the update manifest describes it.</summary>
public class UpdateCheckResult
{
    [JsonProperty("version")]
    public string LatestVersion { get; set; }

    [JsonProperty("notes")]
    public string ReleaseNotes { get; set; }

    [JsonProperty("mandatory")]
    public bool Mandatory { get; set; }

    [JsonProperty("url")]
    public string InstallerUrl { get; set; }

    [JsonProperty("sha256")]
    public string Sha256 { get; set; }
}

/// <summary>
/// Reads the update manifest, remembers a skipped version, downloads and verifies the
/// installer and starts it.
/// </summary>
internal static class UpdateChecker
{
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Reads the manifest at <paramref name="manifestUrl"/>. Gives a result only for a version
    /// newer than the running one that the user has not skipped; a mandatory one is never
    /// skipped.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(string manifestUrl)
    {
        string json = await _http.GetStringAsync(manifestUrl).ConfigureAwait(false);
        UpdateCheckResult result = JsonConvert.DeserializeObject<UpdateCheckResult>(json);
        if (result == null || !Version.TryParse(result.LatestVersion, out Version latest)) return null;
        if (latest <= typeof(UpdateChecker).Assembly.GetName().Version) return null;
        if (!result.Mandatory && string.Equals(Settings.Default.SkippedVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase)) return null;
        return result;
    }

    public static void SkipVersion(string version)
    {
        Settings.Default.SkippedVersion = version;
        Settings.Default.Save();
    }

    /// <summary>
    /// Downloads the installer to the temp folder, reporting 0-100 as it goes, then checks its
    /// SHA-256; a mismatch deletes the file and throws.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(UpdateCheckResult result, Action<int> percent, CancellationToken token)
    {
        string fileName = Path.GetFileName(new Uri(result.InstallerUrl).LocalPath);
        if (string.IsNullOrEmpty(fileName)) fileName = "VPNClientSetup.exe";
        string path = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            using (HttpResponseMessage response = await _http.GetAsync(result.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int lastPercent = -1;
                    percent?.Invoke(0);
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        done += read;
                        int p = total > 0 ? (int)(done * 99 / total.Value) : 0;
                        if (p != lastPercent) { lastPercent = p; percent?.Invoke(p); }
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            // 100 means the download is complete; verification follows.
            percent?.Invoke(100);

            string actual;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            }
            if (!string.Equals(actual, (result.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("the installer's SHA-256 does not match the manifest");
            }
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>Starts the installer; throws when it cannot be started.</summary>
    public static void LaunchInstaller(string path)
    {
        if (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) == null)
        {
            throw new InvalidOperationException("the installer could not be started: " + path);
        }
    }
}
