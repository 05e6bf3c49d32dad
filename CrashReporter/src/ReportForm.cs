/*
 * Shows a crash-report prompt using the base form's body text, two buttons and progress bar, and
 * uploads the report if the user agrees. Sending runs the upload on a background task with a
 * cancellation source held in _upload, and closing the form cancels it. Progress updates and the
 * result come back on the UI thread. A failed send replaces the body with an error and turns the
 * cancel button into a close button.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TORMETRO.Tools;

namespace TORMETRO.CrashReporter;

/// <summary>
/// Confirms sending a crash report.
/// </summary>
public sealed class ReportForm : ToolForm
{
    private readonly ReporterOptions _options;
    private readonly CrashResult _crash;
    /// <summary>
    /// Set only while an upload runs, so OnFormClosing can cancel it; null otherwise.
    /// </summary>
    private CancellationTokenSource? _upload;

    public ReportForm(ReporterOptions options, CrashResult crash)
        : base(options.GameName, options.IconPath,
            $"{options.GameName} stopped unexpectedly",
            "To help us fix the problem, you can send a crash report. The report contains " +
            "technical details of the crash, the game's log file and basic information about " +
            "your system." + (string.IsNullOrEmpty(options.PrivacyPolicyUrl) ? "" : " For how we " +
            "use this information, see our privacy policy."),
            "Send report",
            "Don't send",
            LimitError(crash.ErrorText))
    {
        _options = options;
        _crash = crash;
        if (!string.IsNullOrEmpty(options.PrivacyPolicyUrl))
        {
            // The link covers the last "privacy policy" in the body, which is the phrase appended
            // above only when a URL is set.
            Body.LinkArea = new LinkArea(
                Body.Text.LastIndexOf("privacy policy", StringComparison.Ordinal),
                "privacy policy".Length);
        }
        Body.LinkClicked += OpenPrivacyPolicy;

        Primary.Click += SendReport;
        Secondary.Click += (_, _) => Close();
    }

    /// <summary>
    /// Null stays null; if the limit were 100, a 250-character text would keep only its first 100
    /// characters.
    /// </summary>
    private static string? LimitError(string? text) =>
        text == null ? null : text.Substring(0, Math.Min(text.Length, (int)CrashLayout.ErrorLimit));

    private void OpenPrivacyPolicy(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // Only absolute http or https URLs are passed to the shell; anything else makes the click
        // do nothing.
        if (!Uri.TryCreate(_options.PrivacyPolicyUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Body.Text = "Cannot open the privacy policy.";
            // Clears the link so the error text cannot be clicked.
            Body.LinkArea = new LinkArea(0, 0);
        }
    }

    private async void SendReport(object? sender, EventArgs e)
    {
        Primary.Visible = false;
        Secondary.Text = "Cancel";
        Progress.Visible = true;
        // Cancel stays reachable with Enter and keeps focus once the send button is hidden.
        AcceptButton = Secondary;
        ActiveControl = Secondary;
        Body.LinkArea = new LinkArea(0, 0);
        Body.Text = "Sending report...";

        // The local copy lets finally dispose this exact source after _upload is reset.
        CancellationTokenSource upload = new();
        _upload = upload;
        try
        {
            // Built on the UI thread, so callbacks are posted there; the IsDisposed check drops
            // reports that arrive after closing.
            Progress<int> progress = new(value =>
            {
                if (!IsDisposed)
                {
                    Progress.Value = value;
                }
            });
            // Cancellation from closing the form surfaces as an exception and reaches the catch.
            await Task.Run(() => ReportUpload.SendAsync(_options, _crash, progress, upload.Token));
            if (!IsDisposed)
            {
                Close();
            }
        }
        catch (Exception)
        {
            // When the form is already closed, for example because the user cancelled, the failure
            // is ignored.
            if (IsDisposed)
            {
                return;
            }
            Body.Text = "Cannot send the report. Please try again later.";
            Progress.Visible = false;
            Secondary.Text = "Close";
            ActiveControl = Secondary;
        }
        finally
        {
            // Cleared before Dispose so a later close never cancels a disposed source.
            _upload = null;
            upload.Dispose();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _upload?.Cancel();
        base.OnFormClosing(e);
    }
}
