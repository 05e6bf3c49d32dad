/*
 * Offers an available update in a dialog whose primary button stages it through UpdateSession with
 * a progress bar, and whose secondary button cancels a running download or closes. A close request
 * during a download cancels it and keeps the form open until Download ends and closes it itself.
 * Any other close starts the game unless staging has handed off to the helper.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using TORMETRO.Tools;

namespace TORMETRO.Updater
{
  public sealed class UpdateForm:ToolForm
  {
    private readonly UpdateSession _session;
    private readonly UpdateInfo _update;
    private CancellationTokenSource _download;
    private Boolean _handedOff,_busy;

    public UpdateForm(UpdateSession session,UpdateInfo update,String iconPath):
      base(session.Game.gameName,iconPath,
        $"An update for {session.Game.gameName} is available","","Update now","Later",null)
    {
      _session=session;_update=update;
      if(session.RepairRequired)
      {
        Body.Text="The update did not finish. Install the update to repair the game.";
        Secondary.Text="Close";
      }
      Primary.Click+=Download;
      Secondary.Click+=delegate{if(_busy)_download.Cancel();else Close();};
    }

    private async void Download(Object sender,EventArgs e)
    {
      _busy=true;
      Primary.Visible=false;
      Secondary.Text="Cancel";
      Progress.Visible=true;
      Body.Text="Downloading update...";
      using(CancellationTokenSource cancel=new CancellationTokenSource())
      {
        _download=cancel;
        try
        {
          await _session.StageAsync(_update,new Progress<Int32>(value=>{if(!IsDisposed)Progress.Value=value;}),cancel.Token);
          // Reached only after StageAsync returns, so OnFormClosing leaves starting the game to
          // the helper.
          _handedOff=true;
        }
        catch(Exception)
        {
          // A user cancellation closes quietly; other failures warn first, and the close then
          // tries to start the game.
          if(!cancel.IsCancellationRequested)_session.ShowDownloadFailure();
        }
        finally{_busy=false;_download=null;}
      }
      Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      if(_busy){_download.Cancel();e.Cancel=true;}
      else if(!_handedOff)_session.StartGame();
      base.OnFormClosing(e);
    }
  }
}
