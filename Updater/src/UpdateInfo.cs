using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TORMETRO.Updater
{
  /// <summary>
  /// One update as the update server describes it.
  /// </summary>
  public sealed class UpdateInfo
  {
    public String version{get;set;}
    /// <summary>
    /// Where the installer is downloaded from.
    /// </summary>
    public String url{get;set;}
    public String sha256{get;set;}
    /// <summary>
    /// Passed to the installer; {installDir} stands for the install folder.
    /// </summary>
    public String[] installerArguments{get;set;}=new String[0];

    /// <summary>
    /// Missing parts count as 0, so "1.2" and "1.2.0" compare equal.
    /// </summary>
    public static Version VersionNumber(String value)
    {
      Version parsed=Version.Parse(value);
      return new Version(parsed.Major,parsed.Minor,Math.Max(parsed.Build,0),Math.Max(parsed.Revision,0));
    }

    public void Validate()
    {
      if(!Uri.TryCreate(url,UriKind.Absolute,out Uri address)||
        address.Scheme!=Uri.UriSchemeHttp&&address.Scheme!=Uri.UriSchemeHttps)
        throw new InvalidDataException("The update has no valid download address.");
      if(sha256==null||!Regex.IsMatch(sha256,"^[0-9a-fA-F]{64}$"))
        throw new InvalidDataException("The update has no valid SHA-256.");
      VersionNumber(version);
    }
  }
}
