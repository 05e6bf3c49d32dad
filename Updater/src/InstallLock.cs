using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TORMETRO.Updater
{
  /// <summary>
  /// One update session at a time per install folder: the state folder's lock file, held open with no
  /// sharing.
  /// </summary>
  public sealed class InstallLock:IDisposable
  {
    [DllImport("kernel32.dll",EntryPoint="SetHandleInformation",SetLastError=true)]
    private static extern Boolean SetHandleInformation(SafeFileHandle handle,UInt32 mask,UInt32 flags);

    private readonly FileStream _file;
    public SafeFileHandle Handle=>_file.SafeFileHandle;

    private InstallLock(FileStream file){_file=file;}

    /// <summary>
    /// One form for every spelling of the same folder: full, without a trailing separator, and
    /// upper case, because Windows paths ignore case.
    /// </summary>
    public static String CanonicalFolder(String folder)=>
      Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)
        .ToUpperInvariant();

    /// <summary>
    /// Null while another session holds the lock. The handle is inheritable, so StartHelper can pass
    /// it to the helper.
    /// </summary>
    public static InstallLock TryAcquire(String stateFolder)
    {
      Directory.CreateDirectory(stateFolder);
      try
      {
        return new InstallLock(new FileStream(Path.Combine(stateFolder,"lock"),FileMode.OpenOrCreate,
          FileAccess.ReadWrite,FileShare.None|FileShare.Inheritable));
      }
      catch(IOException){return null;}
    }

    /// <summary>
    /// Keeps processes started from now on, such as the game, from holding the lock.
    /// </summary>
    public void StopInheritance()
    {
      // Mono has no kernel32, and the children it starts inherit no handles of this kind anyway.
      if(Environment.OSVersion.Platform!=PlatformID.Win32NT) return;
      // Mask and flag 1 are HANDLE_FLAG_INHERIT.
      if(!SetHandleInformation(Handle,1,0)) throw new Win32Exception();
    }

    /// <summary>
    /// The helper's side: takes over the handle that the launcher passed down. Inheritance stops at
    /// once, because the helper starts the game while it holds the lock.
    /// </summary>
    public static InstallLock Inherited(Int64 handle)
    {
      InstallLock inherited=new InstallLock(new FileStream(new SafeFileHandle(new IntPtr(handle),true),
        FileAccess.ReadWrite));
      inherited.StopInheritance();
      return inherited;
    }

    public void Dispose()=>_file.Dispose();
  }
}
