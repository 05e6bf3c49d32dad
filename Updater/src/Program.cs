/*
 * Entry point of the updater, which runs in one of two roles. Given exactly "--finish" and a
 * Base64 argument, it decodes that argument's UTF-8 JSON into a Handoff and returns
 * UpdateSession.Finish's result. Otherwise it cleans old files, checks for an update and shows
 * UpdateForm only when an update is offered. Any exception is shown through ShowStatus and gives
 * exit code 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TORMETRO.Updater
{
  /// <summary>
  /// Updater.exe [game arguments] is the game's launcher; Updater.exe --finish &lt;handoff&gt; is the
  /// temporary helper that StartHelper starts.
  /// </summary>
  internal static class Program
  {
    [STAThread]
    private static Int32 Main(String[] args)
    {
      String updater=Assembly.GetEntryAssembly().Location,folder=Path.GetDirectoryName(updater);
      UpdateProcesses processes=new UpdateProcesses();
      UpdateSession session=null;
      try
      {
        if(args.Length==2&&args[0]=="--finish")
          return UpdateSession.Finish(new JavaScriptSerializer().Deserialize<Handoff>(
            Encoding.UTF8.GetString(Convert.FromBase64String(args[1]))),updater,processes);
        Application.EnableVisualStyles();
        using(session=new UpdateSession(folder,updater,args,processes))
        {
          session.CleanOldFiles();
          UpdateInfo update=session.CheckAsync().GetAwaiter().GetResult();
          if(update!=null) Application.Run(new UpdateForm(session,update,updater));
        }
        return 0;
      }
      catch(Exception error)
      {
        // If the session was never constructed, the folder's own name serves as the game name.
        processes.ShowStatus(session?.Game.gameName??Path.GetFileName(folder),error.Message);
        return 1;
      }
    }
  }
}
