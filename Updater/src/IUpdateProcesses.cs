/*
 * Operations for launching the game, handing off to a helper, running an installer and warning the
 * user.
 */
using System;

namespace TORMETRO.Updater
{
  public interface IUpdateProcesses
  {
    void StartGame(String folder,String[] arguments);
    void StartHelper(String helper,Handoff handoff);
    Int32 Install(String installer,String arguments,String folder,Action<Int32,Int64> started);
    void ShowStatus(String gameName,String text);
  }
}
