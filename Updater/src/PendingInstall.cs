using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace TORMETRO.Updater
{
  /// <summary>
  /// The record of an install, pending.json in the state folder. It stays until the install is
  /// known to have finished, so a broken install can be repaired.
  /// </summary>
  public sealed class PendingInstall
  {
    public UpdateInfo Update{get;set;}
    public String GameName{get;set;}
    /// <summary>
    /// True from just before the installer starts until it reports its process.
    /// </summary>
    public Boolean Starting{get;set;}
    public Int32 ProcessId{get;set;}
    /// <summary>
    /// The installer's creation time in UTC ticks, as Install reports it.
    /// </summary>
    public Int64 ProcessStart{get;set;}

    private static String PathIn(String stateFolder)=>Path.Combine(stateFolder,"pending.json");

    public static PendingInstall Read(String stateFolder)=>File.Exists(PathIn(stateFolder))?
      new JavaScriptSerializer().Deserialize<PendingInstall>(File.ReadAllText(PathIn(stateFolder))):null;

    public static void Clear(String stateFolder)=>File.Delete(PathIn(stateFolder));

    public void Write(String stateFolder)=>
      File.WriteAllText(PathIn(stateFolder),new JavaScriptSerializer().Serialize(this));

    public Boolean IsRunning()
    {
      if(ProcessId==0) return false;
      try
      {
        // The start time tells the installer from a later process that reuses its id.
        using(Process process=Process.GetProcessById(ProcessId))
          return !process.HasExited&&process.StartTime.ToUniversalTime().Ticks==ProcessStart;
      }
      // No process has the id any more.
      catch(ArgumentException){return false;}
      // An elevated installer cannot be read by a launcher that is not elevated.
      catch(Win32Exception){return true;}
    }
  }
}
