using System;
using System.Windows.Forms;

namespace TORMETRO.CrashReporter;

/// <summary>
/// CrashReporter.exe &lt;crash block file&gt;: the game starts it after a crash.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ReporterOptions options = ReporterOptions.Load(AppDomain.CurrentDomain.BaseDirectory);
        CrashResult crash = CrashResult.Read(args[0]);
        Application.EnableVisualStyles();
        Application.Run(new ReportForm(options, crash));
    }
}
