using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TORMETRO.Updater
{
  /// <summary>
  /// Talks to the update server.
  /// </summary>
  public static class UpdateNetwork
  {
    /// <summary>
    /// Returns the server's update when it is newer than the game, else null. A server that cannot
    /// be reached or answers nonsense offers nothing, so the game still starts.
    /// </summary>
    public static async Task<UpdateInfo> CheckAsync(GameInfo game)
    {
      try
      {
        using(WebClient client=new WebClient())
        {
          UpdateInfo update=new JavaScriptSerializer().Deserialize<UpdateInfo>(
            await client.DownloadStringTaskAsync(game.updateUrl).ConfigureAwait(false));
          return UpdateInfo.VersionNumber(update.version)>UpdateInfo.VersionNumber(game.version)?update:null;
        }
      }
      catch(Exception){return null;}
    }

    public static async Task DownloadAsync(UpdateInfo update,String path,IProgress<Int32> progress,
      CancellationToken token)
    {
      using(WebClient client=new WebClient())
      using(token.Register(client.CancelAsync))
      {
        client.DownloadProgressChanged+=(sender,e)=>progress.Report(e.ProgressPercentage);
        await client.DownloadFileTaskAsync(update.url,path).ConfigureAwait(false);
      }
    }
  }
}
