/*
 * Tests UpdateChecker against a loopback HTTP server. CheckAsync reads a JSON manifest and returns
 * a result only for a newer version that is not skipped, or one that is mandatory.
 * DownloadInstallerAsync downloads the installer, reports progress from 0 to 100 and verifies its
 * SHA-256. The skipped version is stored by SkipVersion and outlives a call, so the test clears it
 * before checking and again in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace VPNClient.Tests
{
    [Collection("machine")]
    public class UpdateCheckerTests
    {
        private static string Sha256(byte[] data)
        {
            // Gives upper-case hex without dashes; the good download case passes it in lower case.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        private static UpdateCheckResult Check(object manifest)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest));
            // Each check starts its own server on a free port, and that server returns the same
            // manifest bytes for any path.
            using (var server = new LocalHttpServer(c => json))
            {
                return UpdateChecker.CheckAsync(server.Url("manifest.json")).GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void OffersOnlyANewerVersionThatIsNotSkipped()
        {
            UpdateChecker.SkipVersion("");
            try
            {
                // 99.1.0 is above the running version, so it is offered with its notes and
                // installer URL.
                UpdateCheckResult newer = Check(new { version = "99.1.0", url = "http://127.0.0.1/setup.exe", sha256 = "ab", notes = "New", mandatory = false });
                Assert.Equal("99.1.0", newer.LatestVersion);
                Assert.Equal("New", newer.ReleaseNotes);
                Assert.Equal("http://127.0.0.1/setup.exe", newer.InstallerUrl);

                // 1.0.0 equals the running version shown in the dialog tests, so an equal version
                // counts as not newer, and 0.9 is older.
                Assert.Null(Check(new { version = "1.0.0", url = "http://127.0.0.1/setup.exe" }));
                Assert.Null(Check(new { version = "0.9" }));

                UpdateChecker.SkipVersion("99.1.0");
                Assert.Null(Check(new { version = "99.1.0", mandatory = false }));
                // A mandatory update is never skipped.
                Assert.True(Check(new { version = "99.1.0", mandatory = true }).Mandatory);
            }
            finally
            {
                UpdateChecker.SkipVersion("");
            }
        }

        [Fact]
        public void DownloadsWithProgressAndVerifiesTheChecksum()
        {
            // A fixed seed keeps the installer bytes the same on every run.
            byte[] installer = new byte[300000];
            new Random(1).NextBytes(installer);
            using (var server = new LocalHttpServer(c => installer))
            {
                var seen = new List<int>();
                var good = new UpdateCheckResult { InstallerUrl = server.Url("good-setup.exe"), Sha256 = Sha256(installer).ToLowerInvariant() };
                // Progress is collected under a lock because reports may arrive on another thread;
                // they must start at 0 and end at 100.
                string path = UpdateChecker.DownloadInstallerAsync(good, p => { lock (seen) seen.Add(p); }, CancellationToken.None).GetAwaiter().GetResult();
                Assert.Equal(installer, File.ReadAllBytes(path));
                Assert.Equal(0, seen[0]);
                Assert.Equal(100, seen[seen.Count - 1]);
                File.Delete(path);

                var bad = new UpdateCheckResult { InstallerUrl = server.Url("bad-setup.exe"), Sha256 = Sha256(new byte[1]) };
                Assert.Throws<InvalidDataException>(() => UpdateChecker.DownloadInstallerAsync(bad, null, CancellationToken.None).GetAwaiter().GetResult());
                // A mismatch throws InvalidDataException and leaves no file under the URL's name
                // in the temp folder.
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "bad-setup.exe")));

                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // With a token that is already cancelled, the download ends in an
                // OperationCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => UpdateChecker.DownloadInstallerAsync(good, null, cancelled.Token).GetAwaiter().GetResult());
            }
        }
    }
}
