/*
 * Coordinates one updater run for an install folder: it derives per-folder temp and state folders,
 * tries to take the install lock, checks for an update, stages the download and hands off to a
 * copied helper whose Finish installs and restarts the game. A pending-install record in
 * StateFolder marks an install that has begun and not succeeded, so later runs require repair.
 * Without the lock, CheckAsync and StageAsync report that an update is in progress, while
 * StartGame and CleanOldFiles do nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TORMETRO.Updater
{
  public sealed class UpdateSession:IDisposable
  {
    private readonly String _folder;
    private readonly String _updater;
    private readonly String[] _arguments;
    private readonly IUpdateProcesses _processes;
    public String TempRoot{get;}
    public GameInfo Game{get;}
    public String StateFolder{get;}
    public InstallLock Lock{get;}
    /// <summary>
    /// True whenever a pending record exists, whether or not its installer is still running.
    /// </summary>
    public Boolean RepairRequired=>PendingInstall.Read(StateFolder)!=null;

    public UpdateSession(String folder,String updater,String[] arguments,
      IUpdateProcesses processes,String temp=null)
    {
      _folder=Path.GetFullPath(folder);_updater=updater;_arguments=arguments;_processes=processes;
      using(SHA256 hash=SHA256.Create())
      {
        // The key is the SHA-256 of the canonical folder as 64 uppercase hex digits, giving each
        // install its own temp and state folders.
        String key=BitConverter.ToString(hash.ComputeHash(
          Encoding.UTF8.GetBytes(InstallLock.CanonicalFolder(_folder)))).Replace("-","");
        TempRoot=Path.Combine(temp??Path.GetTempPath(),"TORMETRO-updater",key);
        StateFolder=Path.Combine(temp??Environment.GetFolderPath(
          Environment.SpecialFolder.LocalApplicationData),"TORMETRO-updater-state",key);
      }
      // Null when another run holds the lock.
      Lock=InstallLock.TryAcquire(StateFolder);
      PendingInstall pending=Lock==null?null:PendingInstall.Read(StateFolder);
      Game=new GameInfo {gameName=pending?.GameName??Path.GetFileName(_folder),version="0.0"};
      // Game info is loaded only when no recorded installer is still running; with a pending
      // record a load failure keeps the fallback name so repair can go on, and without one the
      // lock is released before rethrowing.
      if(Lock!=null&&pending?.IsRunning()!=true)
        try{Game=GameInfo.Load(folder);}catch(Exception)when(pending!=null){}
        catch(Exception){Lock.Dispose();throw;}
    }

    public void Dispose()=>Lock?.Dispose();

    /// <summary>
    /// Does nothing without the lock or while a repair is pending.
    /// </summary>
    public void StartGame()
    {
      if(Lock==null||RepairRequired) return;
      Lock.StopInheritance();_processes.StartGame(_folder,_arguments);
    }

    public void ShowDownloadFailure()=>
      _processes.ShowStatus(Game.gameName,"Cannot download the update.");

    /// <summary>
    /// Warns and returns null when another run or a recorded installer is active. A record whose
    /// version the installed game already meets or exceeds is cleared; a remaining record supplies
    /// the update when the network check finds none, and when no update results the game is started
    /// and null is returned.
    /// </summary>
    public async Task<UpdateInfo> CheckAsync()
    {
      if(Lock==null)
      {
        _processes.ShowStatus(Game.gameName,"An update is in progress.");
        return null;
      }
      PendingInstall pending=PendingInstall.Read(StateFolder);
      if(pending!=null&&pending.IsRunning())
      {
        _processes.ShowStatus(Game.gameName,"An update is in progress.");
        return null;
      }
      if(pending!=null&&UpdateInfo.VersionNumber(Game.version)
        >=UpdateInfo.VersionNumber(pending.Update.version))
        PendingInstall.Clear(StateFolder);
      UpdateInfo update=await UpdateNetwork.CheckAsync(Game).ConfigureAwait(false);
      if(RepairRequired) update=update ?? pending.Update;
      if(update==null) StartGame();
      return update;
    }

    /// <summary>
    /// Deletes earlier staging folders under TempRoot, skipping reparse points and any folder whose
    /// active file is still leased, because the exclusive open then fails. A folder without an
    /// active file is also left, since the open throws FileNotFoundException, an IOException.
    /// </summary>
    public void CleanOldFiles()
    {
      if(Lock==null) return;
      PendingInstall pending=PendingInstall.Read(StateFolder);
      if(pending!=null&&pending.IsRunning()) return;
      if(!Directory.Exists(TempRoot)) return;
      foreach(String folder in Directory.GetDirectories(TempRoot))
        try
        {
          if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0) continue;
          using(new FileStream(Path.Combine(folder,"active"),FileMode.Open,
            FileAccess.ReadWrite,FileShare.None))
          {
            // Files are deleted while the active file is held exclusively, so no new lease can
            // open it midway; active itself goes after the stream closes.
            foreach(String file in Directory.GetFiles(folder))
              if(Path.GetFileName(file)!="active") File.Delete(file);
          }
          File.Delete(Path.Combine(folder,"active"));
          // The delete is not recursive, so a folder that still has subfolders throws an
          // IOException and is left in place.
          Directory.Delete(folder);
        }
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }

    /// <summary>
    /// Downloads the installer into a new GUID-named staging folder, leases the folder throughout,
    /// verifies the hash, copies the updater beside it and starts that copy with a Handoff.
    /// </summary>
    public async Task StageAsync(UpdateInfo update,IProgress<Int32> progress,
      CancellationToken token)
    {
      if(Lock==null) throw new IOException("An update is in progress.");
      update.Validate();
      String folder=Path.Combine(TempRoot,Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      using(Lease(folder))
      {
        String installer=Path.Combine(folder,"installer.exe");
        await UpdateNetwork.DownloadAsync(update,installer,progress,token).ConfigureAwait(false);
        // The verification is held until StartHelper returns, which happens only after the helper
        // has opened its own verification and set the ready event.
        using(InstallerVerification.Open(installer,update.sha256))
        using(Process parent=Process.GetCurrentProcess())
        {
          String helper=Path.Combine(folder,"updater.exe");
          // This is the last cancellation check; once StartHelper runs, the staging can no longer
          // be cancelled.
          File.Copy(_updater,helper);token.ThrowIfCancellationRequested();
          // Parent id and start ticks let the helper check that it waits on this exact process,
          // and the ready event gets a new name on each handoff.
          _processes.StartHelper(helper,new Handoff
          { InstallDirectory=_folder,Installer=installer,Sha256=update.sha256,Update=update,
            StateFolder=StateFolder,LockHandle=Lock.Handle.DangerousGetHandle().ToInt64(),
            InstallerArguments=update.installerArguments,GameArguments=_arguments,
            GameName=Game.gameName,ParentId=parent.Id,ParentStart=parent.StartTime.ToUniversalTime().Ticks,
            ReadyEvent="Local\\TORMETRO-update-"+Guid.NewGuid().ToString("N")
          });
        }
      }
    }

    /// <summary>
    /// Opens or creates active with read and write sharing, so leases can coexist while
    /// CleanOldFiles' exclusive open fails during any of them.
    /// </summary>
    private static FileStream Lease(String folder)=>new FileStream(
      Path.Combine(folder,"active"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite);

    /// <summary>
    /// Runs in the helper; returns 1 when anything fails before the ready event is set, and 0
    /// otherwise.
    /// </summary>
    public static Int32 Finish(Handoff handoff,String updater,IUpdateProcesses processes)
    {
      PendingInstall pending;
      Boolean handshake=false,started=false;
      // Read before the install starts, to tell whether a repair was already pending.
      PendingInstall previous=PendingInstall.Read(handoff.StateFolder);
      try
      {
        using(InstallLock.Inherited(handoff.LockHandle))
        using(Process parent=Process.GetProcessById(handoff.ParentId))
        using(Lease(Path.GetDirectoryName(updater)))
        using(InstallerVerification.Open(handoff.Installer,handoff.Sha256))
        using(EventWaitHandle ready=EventWaitHandle.OpenExisting(handoff.ReadyEvent))
        {
          // A different start time means the id now belongs to another process, so the helper
          // exits with 1 without signaling.
          if(parent.StartTime.ToUniversalTime().Ticks!=handoff.ParentStart) return 1;
          IntPtr access=parent.Handle;ready.Set();handshake=true;
          // Waits up to 30 seconds for the parent to exit; a timeout reaches the catch, which
          // warns because the handshake is done.
          if(!parent.WaitForExit(30000)) throw new TimeoutException();
          if(!InstallFiles.Available(handoff.InstallDirectory))
            processes.ShowStatus(handoff.GameName,
              "Close the game and its crash report window, then try the update again.");
          else
          {
            // Written before the installer starts, so a failure between here and the callback
            // still leaves a repair record.
            pending=new PendingInstall{Update=handoff.Update,GameName=handoff.GameName,Starting=true};
            pending.Write(handoff.StateFolder);
            Int32 result=processes.Install(handoff.Installer,
              UpdateProcesses.InstallerArguments(handoff.InstallerArguments,handoff.InstallDirectory),
              handoff.InstallDirectory,(pid,marker)=>
              {
                started=true;
                // Once the installer runs, the record holds its id and start ticks, which
                // CheckAsync and CleanOldFiles test through IsRunning.
                pending.ProcessId=pid;pending.ProcessStart=marker;pending.Starting=false;
                pending.Write(handoff.StateFolder);
              });
            // Exit codes 0, 3010 and 1641 count as success; otherwise the installed version
            // reaching the target does, e.g. exit 1 with version 2.1 installed for update 2.1.
            Boolean installed=result==0||result==3010||result==1641||
              UpdateInfo.VersionNumber(GameInfo.Load(handoff.InstallDirectory).version)
              >=UpdateInfo.VersionNumber(handoff.Update.version);
            // On failure the record is dropped only if the installer never started and no repair
            // was pending before; otherwise it stays with no process id, so later runs require
            // repair.
            if(installed) PendingInstall.Clear(handoff.StateFolder);
            else if(!started&&previous==null)PendingInstall.Clear(handoff.StateFolder);
            else{pending.ProcessId=0;pending.Starting=false;pending.Write(handoff.StateFolder);}
            if(!installed&&result!=1223)
              processes.ShowStatus(handoff.GameName,
                "Cannot install the update. Run the updater again to repair the game.");
          }
          // The game restarts only when no pending record remains.
          if(PendingInstall.Read(handoff.StateFolder)==null)
            processes.StartGame(handoff.InstallDirectory,handoff.GameArguments);
        }
      }
      catch(Exception)
      {
        // Before the handshake StartHelper sees the helper exit and throws in the parent, so the
        // helper just returns 1.
        if(!handshake) return 1;
        processes.ShowStatus(handoff.GameName,
          "Cannot complete the update. Run the updater again to repair the game.");
      }
      return 0;
    }
  }
}
