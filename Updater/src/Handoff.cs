using System;

namespace TORMETRO.Updater
{
  /// <summary>
  /// What the launcher hands to the temporary helper, as JSON on its command line.
  /// </summary>
  public sealed class Handoff
  {
    public String InstallDirectory{get;set;}
    public String Installer{get;set;}
    public String Sha256{get;set;}
    public UpdateInfo Update{get;set;}
    public String StateFolder{get;set;}
    /// <summary>
    /// The install lock's handle value, valid in the helper because it is inherited.
    /// </summary>
    public Int64 LockHandle{get;set;}
    public String[] InstallerArguments{get;set;}
    public String[] GameArguments{get;set;}
    public String GameName{get;set;}
    public Int32 ParentId{get;set;}
    /// <summary>
    /// The launcher's start time in UTC ticks, so a reused process id is not mistaken for it.
    /// </summary>
    public Int64 ParentStart{get;set;}
    public String ReadyEvent{get;set;}
  }
}
