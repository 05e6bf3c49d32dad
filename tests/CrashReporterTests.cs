/*
 * Tests of the crash report dialog and of CrashResult. Start writes reporter.json, core.log and a
 * crash block into the test's folder, then builds and shows a ReportForm from ReporterOptions.Load
 * and CrashResult.Read. Block lays out a crash block at the CrashLayout offsets. Form tests run
 * through Helpers.OnFormsThread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TORMETRO.CrashReporter;
using TORMETRO.Stubs;
using Xunit;

namespace TORMETRO.Tests;

public sealed class CrashReporterTests
{
    /// <summary>
    /// Each instance has its own folder, so repeated Start calls overwrite the same three files.
    /// </summary>
    private readonly string _folder = Helpers.NewFolder();

    /// <summary>
    /// Writes reporter.json, a log and a crash block as the game leaves them, then joins them as
    /// Program does.
    /// </summary>
    private ReportForm Start(string serverUrl, string privacyPolicyUrl = "")
    {
        File.WriteAllText(Path.Combine(_folder, "reporter.json"), new JavaScriptSerializer().Serialize(new
        {
            GameName = "Game",
            PrivacyPolicyUrl = privacyPolicyUrl,
            ServerUrl = serverUrl,
            LogFile = "core.log",
        }));
        File.WriteAllText(Path.Combine(_folder, "core.log"), "log line");
        string block = Path.Combine(_folder, "crash.bin");
        File.WriteAllBytes(block, Block(7, "Access violation"));
        ReportForm form = new(ReporterOptions.Load(_folder), CrashResult.Read(block));
        form.Show();
        return form;
    }

    private static byte[] Block(int threadId, string text, int? length = null)
    {
        // The block is always CrashLayout.Size (4114) zero-filled bytes, so ExceptionPointers
        // stays 0.
        byte[] block = new byte[(int)CrashLayout.Size];
        BitConverter.GetBytes(threadId).CopyTo(block, (int)CrashLayout.ThreadId);
        // An explicit length can claim more characters than the text holds; the cap test claims
        // 5000.
        BitConverter.GetBytes(length ?? text.Length).CopyTo(block, (int)CrashLayout.ErrorLength);
        // Encoding.Unicode writes two bytes per character from offset 16, so 2048 characters fill
        // bytes 16 to 4111.
        Encoding.Unicode.GetBytes(text).CopyTo(block, (int)CrashLayout.ErrorText);
        return block;
    }

    [Fact]
    public void DialogShowsTheCrashAndLinksThePrivacyPolicyOnlyWhenSet() => Helpers.OnFormsThread(() =>
    {
        using ReportForm form = Start("http://127.0.0.1:1/", "https://example.com/privacy");
        Assert.Equal("Game", form.Text);
        Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "Game stopped unexpectedly");
        Assert.Contains(form.Controls.OfType<TextBox>(), box => box.Text == "Access violation");
        // The policy URL becomes exactly one link, spanning the words "privacy policy" in the
        // body.
        LinkLabel.Link link = Assert.Single(form.Body.Links.Cast<LinkLabel.Link>());
        Assert.Equal("privacy policy", form.Body.Text.Substring(link.Start, link.Length));

        using ReportForm plain = Start("http://127.0.0.1:1/");
        Assert.Empty(plain.Body.Links);
    });

    [Fact]
    public void SendStoresTheReportAndDontSendSendsNothing() => Helpers.OnFormsThread(() =>
    {
        string received = Path.Combine(_folder, "received");
        // Reports the stub server receives show up as files under received, which the asserts
        // inspect.
        int port = Helpers.FreePort();
        using var server = StubServer.Start(port, received);

        ReportForm declined = Start($"http://127.0.0.1:{port}/");
        // Don't send closes the form at once, and no file reaches the server.
        declined.Secondary.PerformClick();
        Assert.True(declined.IsDisposed);
        Assert.Empty(Directory.GetFiles(received));

        ReportForm form = Start($"http://127.0.0.1:{port}/");
        form.Primary.PerformClick();
        // Progress is visible while the send runs; the form disposes itself once the send
        // succeeds.
        Assert.True(form.Progress.Visible);
        Helpers.PumpUntil(() => form.IsDisposed);
        string report = File.ReadAllText(Assert.Single(Directory.GetFiles(received)));
        Assert.Contains("Access violation", report);
        Assert.Contains("log line", report);
        Assert.Contains("\"processors\":" + Environment.ProcessorCount, report);
    });

    [Fact]
    public void FailedSendSaysSoAndOffersClose() => Helpers.OnFormsThread(() =>
    {
        // A free port with no listener makes the send fail.
        ReportForm form = Start($"http://127.0.0.1:{Helpers.FreePort()}/");
        form.Primary.PerformClick();
        Helpers.PumpUntil(() => form.Secondary.Text == "Close");
        Assert.Equal("Cannot send the report. Please try again later.", form.Body.Text);
        Assert.False(form.Progress.Visible);
        form.Secondary.PerformClick();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void CrashResultCapsTheErrorAndReadsNoTextAsNull()
    {
        string path = Path.Combine(_folder, "block.bin");
        // 2048 characters with a claimed length of 5000: Read keeps only ErrorLimit characters, so
        // the result has 2048.
        File.WriteAllBytes(path, Block(42, new string('x', (int)CrashLayout.ErrorLimit), 5000));
        CrashResult capped = CrashResult.Read(path);
        Assert.Equal(42, capped.ThreadId);
        Assert.Equal((int)CrashLayout.ErrorLimit, capped.ErrorText!.Length);

        // A zero length reads back as null, not as an empty string.
        File.WriteAllBytes(path, Block(42, ""));
        Assert.Null(CrashResult.Read(path).ErrorText);
    }
}
