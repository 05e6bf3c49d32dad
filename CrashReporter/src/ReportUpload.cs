using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TORMETRO.CrashReporter;

/// <summary>
/// Posts one crash report, as JSON, to the report server.
/// </summary>
public static class ReportUpload
{
    public static async Task SendAsync(ReporterOptions options, CrashResult crash,
        IProgress<int> progress, CancellationToken token)
    {
        // What ReportForm's text promises: the crash, the log and basic system information.
        byte[] report = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
            new Dictionary<string, object?>
            {
                ["game"] = options.GameName,
                ["threadId"] = crash.ThreadId,
                ["error"] = crash.ErrorText,
                ["log"] = File.Exists(options.LogFile) ? File.ReadAllText(options.LogFile) : null,
                ["system"] = new Dictionary<string, object>
                {
                    ["os"] = Environment.OSVersion.VersionString,
                    ["is64Bit"] = Environment.Is64BitOperatingSystem,
                    ["processors"] = Environment.ProcessorCount,
                    ["clr"] = Environment.Version.ToString(),
                },
            }));
        progress.Report(0);
        using WebClient client = new();
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        client.UploadProgressChanged += (_, e) =>
            progress.Report((int)(e.BytesSent * 100 / Math.Max(e.TotalBytesToSend, 1)));
        // Cancelling aborts the request, so the await below throws.
        using (token.Register(client.CancelAsync))
        {
            // WebClient throws for a refused connection and for any status that is not success.
            await client.UploadDataTaskAsync(options.ServerUrl, "POST", report);
        }
        progress.Report(100);
    }
}
