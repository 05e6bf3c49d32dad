using System;
using System.IO;
using System.Web.Script.Serialization;

namespace TORMETRO.Updater
{
  /// <summary>
  /// The game's info file, game.json in the install folder.
  /// </summary>
  public sealed class GameInfo
  {
    public String gameName{get;set;}
    public String version{get;set;}
    /// <summary>
    /// Where the update server describes the latest update.
    /// </summary>
    public String updateUrl{get;set;}

    public static GameInfo Load(String folder)=>new JavaScriptSerializer().Deserialize<GameInfo>(
      File.ReadAllText(Path.Combine(folder,"game.json")));
  }
}
