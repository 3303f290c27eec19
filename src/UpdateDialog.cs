/*
 * Shows an update prompt and, on request, downloads and launches the installer described by an
 * UpdateCheckResult. The constructor sets up only the window; the controls are built in the Load
 * handler, so the text properties a caller assigns before showing the form are the ones displayed.
 * "Update now" runs RunUpdateAsync, which disables the buttons, reports download progress through
 * the UI thread, then launches the installer and closes with DialogResult.OK. "Later" closes with
 * Cancel, and "Skip" records the version through UpdateChecker and closes with Ignore. Closing
 * during a download cancels it through the shared CancellationTokenSource, which Dispose releases.
 */
namespace VPNClient;

using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Notifies the user about a new version and offers update now (download and
/// start the installer) / later / skip this version. Uses the same dark design
/// system as the rest of the client.
/// </summary>
internal sealed class UpdateDialog : Form
{
    /// <summary>
    /// Set only after LaunchInstaller returns. The FormClosing handler checks it so that closing
    /// after hand-off does not cancel anything.
    /// </summary>
    public bool InstallerStarted { get; private set; }

    // Localised strings, filled in by the caller.
    public string TitleText { get; set; } = "A new version is available";
    public string VersionLineText { get; set; } = "";
    public string NotesTitleText { get; set; } = "What is new";
    public string UpdateNowText { get; set; } = "Update now";
    public string LaterText { get; set; } = "Later";
    public string SkipText { get; set; } = "Skip this version";
    /// <summary>
    /// Passed to string.Format with the percent as its single argument, so it may use {0} but no
    /// higher placeholder index.
    /// </summary>
    public string DownloadingText { get; set; } = "Downloading... {0}%";
    public string VerifyingText { get; set; } = "Verifying the installer...";
    public string StartingText { get; set; } = "Starting the installer...";
    public string FailedText { get; set; } = "The update could not be installed:";
    public string MandatoryText { get; set; } = "This update is required.";

    private readonly UpdateCheckResult _result;
    /// <summary>
    /// Its token goes to DownloadInstallerAsync. It is cancelled by FormClosing and disposed in
    /// Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
    private Label lblStatus;
    private ProgressBar progress;
    private DarkButton btnUpdate;
    private DarkButton btnLater;
    private DarkButton btnSkip;
    /// <summary>
    /// True from SetBusy(true) until a failed download resets it. It blocks a second RunUpdateAsync
    /// and tells FormClosing whether a download is in flight.
    /// </summary>
    private bool _busy;

    public UpdateDialog(UpdateCheckResult result)
    {
        _result = result;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = DarkTheme.AppBg;
        ClientSize = new Size(500, 330);
        Font = new Font("Segoe UI", 9f);

        Load += (s, e) => BuildContent();
        FormClosing += (s, e) =>
        {
            // Closing mid-download cancels the in-flight download.
            if (_busy && !InstallerStarted)
            {
                // Cancel throws if the source has already been disposed; the catch keeps closing
                // from failing.
                try { _cancel.Cancel(); } catch { }
            }
        };
    }

    private void BuildContent()
    {
        Text = TitleText;
        int y = 20;
        Controls.Add(new Label
        {
            Text = TitleText,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Location = new Point(24, y),
            Size = new Size(452, 28)
        });
        // Example layout: title at y=20, version line at 54, then the optional mandatory notice at
        // 82.
        y += 34;
        Controls.Add(new Label
        {
            Text = VersionLineText,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = DarkTheme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(24, y),
            Size = new Size(452, 22)
        });
        y += 28;

        if (_result.Mandatory)
        {
            Controls.Add(new Label
            {
                Text = MandatoryText,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = DarkTheme.Warning,
                BackColor = Color.Transparent,
                Location = new Point(24, y),
                Size = new Size(452, 20)
            });
            y += 24;
        }

        Controls.Add(new Label
        {
            Text = NotesTitleText,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = DarkTheme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(24, y),
            Size = new Size(452, 18)
        });
        y += 22;
        // The notes box loses 24 px when the 24 px mandatory notice is shown. The progress row
        // therefore lands at y=234 either way: 20+34+28+24+22+96+10, or 20+34+28+22+120+10.
        int notesHeight = _result.Mandatory ? 96 : 120;
        Controls.Add(new TextBox
        {
            Text = string.IsNullOrWhiteSpace(_result.ReleaseNotes) ? "-" : _result.ReleaseNotes.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = DarkTheme.InputBg,
            ForeColor = DarkTheme.TextPrimary,
            TabStop = false,
            Location = new Point(24, y),
            Size = new Size(452, notesHeight)
        });
        y += notesHeight + 10;

        // Progress + status row - the progress bar is visible only while downloading.
        progress = new ProgressBar
        {
            Location = new Point(24, y),
            Size = new Size(452, 10),
            Minimum = 0,
            Maximum = 100,
            Visible = false
        };
        Controls.Add(progress);
        y += 14;
        lblStatus = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = DarkTheme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(24, y),
            Size = new Size(452, 34)
        };
        Controls.Add(lblStatus);

        // With the 330 px client height this gives 278: a 34 px button row with an 18 px bottom
        // margin.
        int buttonY = ClientSize.Height - 34 - 18;
        btnUpdate = MakeButton(UpdateNowText, primary: true, location: new Point(336, buttonY), width: 140);
        btnUpdate.Click += async (s, e) => await RunUpdateAsync();
        Controls.Add(btnUpdate);
        // Later stays enabled during a download. Clicking it closes the form, which cancels the
        // download through FormClosing.
        btnLater = MakeButton(LaterText, primary: false, location: new Point(232, buttonY), width: 96);
        btnLater.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(btnLater);
        btnSkip = MakeButton(SkipText, primary: false, location: new Point(24, buttonY), width: 170);
        // A mandatory update offers no way to skip its version.
        btnSkip.Visible = !_result.Mandatory;
        btnSkip.Click += (s, e) =>
        {
            UpdateChecker.SkipVersion(_result.LatestVersion);
            DialogResult = DialogResult.Ignore;
            Close();
        };
        Controls.Add(btnSkip);

        // No accept button; the update button starts with the focus.
        AcceptButton = null;
        ActiveControl = btnUpdate;
    }

    private static DarkButton MakeButton(string text, bool primary, Point location, int width)
    {
        return new DarkButton
        {
            Text = text,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = primary ? DarkTheme.TextOnAccent : DarkTheme.TextSecondary,
            FillColor = primary ? DarkTheme.Primary : DarkTheme.CardBgAlt,
            HoverFill = primary ? DarkTheme.PrimaryHover : DarkTheme.InputBg,
            PressFill = primary ? DarkTheme.PrimarySoft : DarkTheme.InnerBg,
            BorderColor = primary ? DarkTheme.Primary : DarkTheme.CardBorder,
            Size = new Size(width, 34),
            Location = location,
            Cursor = Cursors.Hand
        };
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        btnUpdate.Enabled = !busy;
        btnSkip.Enabled = !busy;
        progress.Visible = busy;
    }

    private async Task RunUpdateAsync()
    {
        // Guards against repeated clicks starting parallel downloads.
        if (_busy) return;
        SetBusy(true);
        lblStatus.ForeColor = DarkTheme.TextSecondary;
        lblStatus.Text = string.Format(DownloadingText, 0);
        progress.Value = 0;
        try
        {
            string path = await UpdateChecker.DownloadInstallerAsync(
                _result,
                (percent) =>
                {
                    if (IsDisposed) return;
                    try
                    {
                        // The progress callback may run off the UI thread, so control updates are
                        // marshalled with BeginInvoke. Errors from a form closed in the meantime
                        // are swallowed.
                        BeginInvoke(new Action(() =>
                        {
                            if (IsDisposed) return;
                            // ProgressBar.Value throws outside 0–100, hence the clamp. At 100 the
                            // label switches to the verifying text.
                            int p = Math.Max(0, Math.Min(100, percent));
                            progress.Value = p;
                            lblStatus.Text = p >= 100 ? VerifyingText : string.Format(DownloadingText, p);
                        }));
                    }
                    catch { }
                },
                _cancel.Token);

            // The form may have been closed and disposed while the download was awaited.
            if (IsDisposed) return;
            lblStatus.Text = StartingText;
            UpdateChecker.LaunchInstaller(path);
            // Set before Close so the FormClosing handler sees the installer as started and does
            // not cancel.
            InstallerStarted = true;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // closed mid-download - nothing to tell the user
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // Re-enables Update and Skip so the user can retry, and shows the exception message in
            // the danger colour.
            SetBusy(false);
            lblStatus.ForeColor = DarkTheme.Danger;
            lblStatus.Text = FailedText + " " + ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the token source together with the form.
        if (disposing) { try { _cancel.Dispose(); } catch { } }
        base.Dispose(disposing);
    }
}
