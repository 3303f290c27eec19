/*
 * Runs the app's whole start path, Program.Main, with the update manifest URL pointing at a
 * loopback server, and drives the UpdateDialog that it shows. The constructor compiles a tiny
 * executable that writes a marker file and serves it as the installer with its real SHA-256. The
 * manifest is built on each request from the current _sha256 and _mandatory, so a test can change
 * them before RunStart. Every start is queued to one long-lived STA thread, while the test thread
 * finds the dialog and clicks through Invoke; Main's exit code and the marker file show the
 * outcome.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Xunit;
using VPNClient.Properties;

namespace VPNClient.Tests
{
    /// <summary>The update offer as the start shows it, under Xvfb, against a manifest and installer on loopback.</summary>
    [Collection("machine")]
    public class UpdateDialogTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps one run from seeing another run's marker.
        /// </summary>
        private readonly string _marker = Path.Combine(Path.GetTempPath(), "vpnclient-installer-ran-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _installer;
        /// <summary>
        /// Not readonly, so a test can swap in a wrong hash before the manifest is served.
        /// </summary>
        private string _sha256;
        private bool _mandatory;
        private readonly LocalHttpServer _server;

        public UpdateDialogTests()
        {
            // Any small program that shows it ran: this one leaves a marker file.
            string exe = Path.Combine(Path.GetTempPath(), "vpnclient-test-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            // The only effect of this program is the marker file, which proves that the installer
            // was actually started.
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + _marker + "\", \"ran\"); } }");
            Assert.False(built.Errors.HasErrors);
            _installer = File.ReadAllBytes(exe);
            File.Delete(exe);
            using (var sha = SHA256.Create()) _sha256 = BitConverter.ToString(sha.ComputeHash(_installer)).Replace("-", "");

            // The handler reads _sha256, _mandatory and _server when a request comes in, not when
            // it is built, so later changes reach the manifest. Any path not ending in .json gets
            // the installer bytes.
            _server = new LocalHttpServer(c => c.Request.Url.AbsolutePath.EndsWith(".json")
                ? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    version = "98.0.0", url = _server.Url("VPNClientSetup.exe"), sha256 = _sha256, notes = "Notes", mandatory = _mandatory
                }))
                : _installer);
            // Clears any skipped version so that 98.0.0 is offered.
            UpdateChecker.SkipVersion("");
        }

        public void Dispose()
        {
            // Clears the manifest URL so that later starts in the process do not check this
            // server.
            Settings.Default["UpdateManifestUrl"] = "";
            UpdateChecker.SkipVersion("");
            _server.Dispose();
            File.Delete(_marker);
        }

        /// <summary>
        /// Mono's Windows Forms posts await continuations to the first thread that ran a form, so
        /// every start in this process runs on one thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // A background thread drains the queue for the life of the process, running queued
            // starts one after another.
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // STA is the apartment Windows Forms expects for its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs the start with the manifest set, hands its dialog to <paramref name="drive"/>, and gives the exit code.</summary>
        private int RunStart(Action<UpdateDialog> drive)
        {
            Settings.Default["UpdateManifestUrl"] = _server.Url("manifest.json");
            int exitCode = -1;
            var done = new ManualResetEventSlim();
            // Main runs on the UI thread and blocks it until the start ends, while this thread
            // waits for the dialog.
            UiThread.Add(() => { exitCode = Program.Main(new string[0]); done.Set(); });

            // The dialog builds its content on Load, after its handle is made, and Mono may run an
            // Invoke while it does: wait for Skip, the last button that it adds.
            UpdateDialog dialog = null;
            // Polls at 100 ms intervals up to 300 times, which is about 30 seconds.
            for (int i = 0; i < 300 && dialog == null; i++)
            {
                Thread.Sleep(100);
                // OpenForms can change while it is enumerated and throw InvalidOperationException;
                // the poll simply tries again.
                try { dialog = Application.OpenForms.OfType<UpdateDialog>().FirstOrDefault(d => d.IsHandleCreated && Button(d, "Skip this version") != null); }
                catch (InvalidOperationException) { }
            }
            Assert.NotNull(dialog);
            drive(dialog);
            // After drive returns, the start must finish within 60 seconds.
            Assert.True(done.Wait(60000));
            return exitCode;
        }

        /// <summary>
        /// Reads control state on the dialog's own thread through Invoke.
        /// </summary>
        private static T OnUi<T>(Control control, Func<T> read) => (T)control.Invoke(read);

        private static DarkButton Button(UpdateDialog dialog, string text) =>
            OnUi(dialog, () => dialog.Controls.OfType<DarkButton>().FirstOrDefault(b => b.Text == text));

        private static void Click(UpdateDialog dialog, string text)
        {
            DarkButton button = Button(dialog, text);
            dialog.Invoke(new Action(button.PerformClick));
        }

        /// <summary>
        /// The last label on the dialog holds the status text.
        /// </summary>
        private static string Status(UpdateDialog dialog) =>
            OnUi(dialog, () => dialog.Controls.OfType<Label>().Last().Text);

        [Fact]
        public void UpdateNowDownloadsVerifiesAndStartsTheInstaller()
        {
            bool started = false;
            int exitCode = RunStart(dialog =>
            {
                // Controls[1] is the version line, comparing 98.0.0 with the running 1.0.0.
                Assert.Equal("Version 98.0.0 is available; you have version 1.0.0.", OnUi(dialog, () => dialog.Controls[1].Text));
                Click(dialog, "Update now");
                // Waits up to about 30 seconds for the installer to write its marker.
                for (int i = 0; i < 300 && !File.Exists(_marker); i++) Thread.Sleep(100);
                started = dialog.InstallerStarted;
            });

            // Starting the installer ends the start with exit code 0, while Skip and Later give 1
            // in the other tests.
            Assert.Equal(0, exitCode);
            Assert.True(started);
            Assert.Equal("ran", File.ReadAllText(_marker));
        }

        [Fact]
        public void SkipIsRememberedAndTheNextCheckFindsNothing()
        {
            Assert.Equal(1, RunStart(dialog => Click(dialog, "Skip this version")));
            // The skip is stored, so a fresh check of the same manifest after the start finds
            // nothing.
            Assert.Null(UpdateChecker.CheckAsync(_server.Url("manifest.json")).GetAwaiter().GetResult());
        }

        [Fact]
        public void AMandatoryUpdateHasNoSkipAndAChecksumMismatchIsShown()
        {
            _mandatory = true;
            // The wrong hash makes the downloaded installer fail its SHA-256 check.
            _sha256 = new string('0', 64);
            Assert.Equal(1, RunStart(dialog =>
            {
                // The Skip button still exists, since RunStart waits for it, but it is hidden for
                // a mandatory update.
                Assert.False(OnUi(dialog, () => Button(dialog, "Skip this version").Visible));
                Assert.Contains(OnUi(dialog, () => dialog.Controls.OfType<Label>().Select(l => l.Text).ToList()), t => t == "This update is required.");

                Click(dialog, "Update now");
                for (int i = 0; i < 300 && !Status(dialog).StartsWith("The update could not be installed:"); i++) Thread.Sleep(100);
                Assert.Contains("SHA-256", Status(dialog));
                // After the failure, both buttons are enabled again so the user can retry.
                Assert.True(OnUi(dialog, () => Button(dialog, "Update now").Enabled && Button(dialog, "Skip this version").Enabled));
                Assert.False(dialog.InstallerStarted);
                // Later closes the dialog: Main returns 1, and the marker must never appear.
                Click(dialog, "Later");
            }));
            Assert.False(File.Exists(_marker));
        }
    }
}
