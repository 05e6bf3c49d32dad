using System.IO;
using System.Web.Script.Serialization;

namespace TORMETRO.CrashReporter;

/// <summary>
/// Settings read from reporter.json beside the program.
/// </summary>
public sealed class ReporterOptions
{
    public string GameName { get; set; } = "";
    public string? IconPath { get; set; }
    public string? PrivacyPolicyUrl { get; set; }
    /// <summary>
    /// The report server's address; each report is posted to it.
    /// </summary>
    public string ServerUrl { get; set; } = "";
    /// <summary>
    /// The game's log file, relative to the settings' folder unless absolute.
    /// </summary>
    public string LogFile { get; set; } = "";

    public static ReporterOptions Load(string folder)
    {
        ReporterOptions options = new JavaScriptSerializer().Deserialize<ReporterOptions>(
            File.ReadAllText(Path.Combine(folder, "reporter.json")));
        options.LogFile = Path.Combine(folder, options.LogFile);
        return options;
    }
}
