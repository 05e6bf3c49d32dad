/*
 * Runs the updater's external processes through Win32 calls: the game from a process that must not
 * be elevated, a helper copy that receives the install lock's handle through a process attribute
 * list, and the installer through the shell. Quote builds the command-line arguments these
 * launches use, and InstallerArguments applies it to installer arguments but passes a final /D=
 * folder argument through as-is. StartHelper blocks the caller for up to 15 seconds, and Install
 * blocks until the installer exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TORMETRO.Updater
{
  public sealed class UpdateProcesses:IUpdateProcesses
  {
    /// <summary>
    /// Managed layout of the block passed by reference to ShellExecuteEx; field order and the
    /// Unicode charset must match the native structure, and Size is taken from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct ShellInfo
    {
      public Int32 Size;
      public UInt32 Mask;
      public IntPtr Window;
      public String Verb;
      public String File;
      public String Parameters;
      public String Directory;
      public Int32 Show;
      public IntPtr Instance;
      public IntPtr IdList;
      public String Class;
      public IntPtr ClassKey;
      public UInt32 HotKey;
      public IntPtr Icon;
      /// <summary>
      /// Receives the launched installer's process handle; Install treats zero as a failure and
      /// closes any nonzero handle.
      /// </summary>
      public IntPtr Process;
    }

    [DllImport("shell32.dll",EntryPoint="ShellExecuteEx",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern Boolean ShellExecuteEx(ref ShellInfo info);
    [DllImport("kernel32.dll",EntryPoint="CloseHandle")]
    private static extern Boolean CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll",EntryPoint="WaitForSingleObject")]
    private static extern UInt32 WaitForSingleObject(IntPtr handle,UInt32 timeout);
    [DllImport("kernel32.dll",EntryPoint="GetExitCodeProcess")]
    private static extern Boolean GetExitCodeProcess(IntPtr process,out Int32 code);
    [DllImport("advapi32.dll",EntryPoint="OpenProcessToken",SetLastError=true)]
    private static extern Boolean OpenProcessToken(IntPtr process,UInt32 access,out SafeFileHandle token);
    [DllImport("advapi32.dll",EntryPoint="GetTokenInformation",SetLastError=true)]
    private static extern Boolean GetTokenInformation(SafeFileHandle token,Int32 kind,out Int32 value,Int32 size,out Int32 length);
    [DllImport("kernel32.dll",EntryPoint="InitializeProcThreadAttributeList",SetLastError=true)]
    private static extern Boolean InitializeProcThreadAttributeList(IntPtr list,Int32 count,Int32 flags,ref IntPtr size);
    [DllImport("kernel32.dll",EntryPoint="UpdateProcThreadAttribute",SetLastError=true)]
    private static extern Boolean UpdateProcThreadAttribute(IntPtr list,UInt32 flags,IntPtr kind,IntPtr value,
      IntPtr size,IntPtr previous,IntPtr returned);
    [DllImport("kernel32.dll",EntryPoint="DeleteProcThreadAttributeList")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll",EntryPoint="CreateProcess",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern Boolean CreateProcess(String file,StringBuilder command,IntPtr processSecurity,
      IntPtr threadSecurity,Boolean inherit,UInt32 flags,IntPtr environment,String directory,
      ref StartupEx startup,out ChildInfo child);
    [DllImport("kernel32.dll",EntryPoint="TerminateProcess")]
    private static extern Boolean TerminateProcess(IntPtr process,Int32 code);
    [DllImport("kernel32.dll",EntryPoint="WaitForMultipleObjects")]
    private static extern UInt32 WaitForMultipleObjects(Int32 count,IntPtr[] handles,Boolean all,
      UInt32 timeout);
    [DllImport("kernel32.dll",EntryPoint="GetProcessId")]
    private static extern UInt32 GetProcessId(IntPtr process);
    [DllImport("kernel32.dll",EntryPoint="GetProcessTimes")]
    private static extern Boolean GetProcessTimes(IntPtr process,out Int64 creation,out Int64 exit,
      out Int64 kernel,out Int64 user);

    /// <summary>
    /// Native startup block for CreateProcess; StartHelper sets only Size, so every other field
    /// stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
      public Int32 Size;
      public IntPtr Reserved;
      public IntPtr Desktop;
      public IntPtr Title;
      public Int32 X;
      public Int32 Y;
      public Int32 Width;
      public Int32 Height;
      public Int32 XChars;
      public Int32 YChars;
      public Int32 Fill;
      public Int32 Flags;
      public Int16 Show;
      public Int16 ReservedSize;
      public IntPtr ReservedData;
      public IntPtr Input;
      public IntPtr Output;
      public IntPtr Error;
    }

    /// <summary>
    /// Base startup block followed by a pointer to the attribute list; StartHelper sets the inner
    /// Size to the size of this whole struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupEx
    {
      public StartupInfo Startup;
      public IntPtr Attributes;
    }

    /// <summary>
    /// Filled by CreateProcess with the child's process and thread handles and ids; StartHelper
    /// closes both handles in its finally block.
    /// </summary>
    private struct ChildInfo
    {
      public IntPtr Process;
      public IntPtr Thread;
      public Int32 ProcessId;
      public Int32 ThreadId;
    }

    /// <summary>
    /// Opens the current process token and reads one Int32 of token information, returning true
    /// when it is nonzero; either failed call throws a Win32Exception carrying the last error.
    /// </summary>
    public static Boolean IsElevated()
    {
      using(Process current=Process.GetCurrentProcess())
      {
        if(!OpenProcessToken(current.Handle,8,out SafeFileHandle token)) throw new Win32Exception();
        using(token)
        {
          if(!GetTokenInformation(token,20,out Int32 elevation,4,out Int32 size))
            throw new Win32Exception();
          return elevation!=0;
        }
      }
    }

    /// <summary>
    /// Returns the value unchanged when it is nonempty and has no whitespace or quote; otherwise
    /// wraps it in quotes and escapes each quote with a backslash. Example: say "hi" becomes "say
    /// \"hi\"", and a b\ becomes "a b\\".
    /// </summary>
    public static String Quote(String value)
    {
      if(value.Length!=0&&!value.Any(Char.IsWhiteSpace)&&!value.Contains("\"")) return value;
      StringBuilder result=new StringBuilder("\"");
      Int32 slashes=0;
      foreach(Char current in value)
      {
        if(current=='\\') ++slashes;
        else
        {
          // A run of backslashes is doubled only when a quote follows it, so the run stays literal
          // and the quote's own escape is not mistaken for part of it.
          result.Append('\\',slashes*(current=='"'?2:1));
          slashes=0;
          if(current=='"') result.Append('\\');
          result.Append(current);
        }
      }
      // Trailing backslashes are doubled so the closing quote is not escaped; an empty value
      // yields just two quotes.
      return result.Append('\\',slashes*2).Append('"').ToString();
    }

    /// <summary>
    /// Replaces {installDir} with folder in each argument, quotes the result and joins all with
    /// spaces. An argument starting with /D= must be the last one and contain no quote, or
    /// ArgumentException is thrown; e.g. {"/S","/D={installDir}"} with C:\My Game gives /S /D=C:\My
    /// Game.
    /// </summary>
    public static String InstallerArguments(String[] arguments,String folder)
    {
      return String.Join(" ",arguments.Select((value,index)=>
      {
        value=value.Replace("{installDir}",folder);
        if(value.StartsWith("/D=",StringComparison.Ordinal))
        {
          if(index!=arguments.Length-1||value.Contains("\""))
            throw new ArgumentException("Invalid install folder argument.");
          return value;
        }
        return Quote(value);
      }));
    }

    /// <summary>
    /// Throws InvalidOperationException when the current process is elevated; otherwise starts
    /// core.exe in folder with each argument quoted and disposes the returned Process at once
    /// without waiting for it.
    /// </summary>
    public void StartGame(String folder,String[] arguments)
    {
      if(IsElevated()) throw new InvalidOperationException(
        "The game launcher must not run as administrator.");
      using(Process.Start(new ProcessStartInfo(Path.Combine(folder,"core.exe"),
        String.Join(" ",arguments.Select(Quote)))
      {WorkingDirectory=folder,UseShellExecute=false})){}
    }

    /// <summary>
    /// Starts the helper with --finish and the serialized handoff, putting the lock handle into its
    /// attribute list, then waits up to 15 seconds for the ready event or the helper's exit.
    /// </summary>
    public void StartHelper(String helper,Handoff handoff)
    {
      // Creates or opens the named manual-reset event unsignaled; Finish opens it by the same name
      // and sets it once it has checked the parent.
      using(EventWaitHandle ready=new EventWaitHandle(false,EventResetMode.ManualReset,
        handoff.ReadyEvent))
      {
        IntPtr size=IntPtr.Zero;
        // This call only reports the buffer size the list needs, so its result is ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref size);
        IntPtr list=Marshal.AllocHGlobal(size),handles=Marshal.AllocHGlobal(IntPtr.Size);
        // Tracks whether the list must be deleted before its memory is freed in the outer finally
        // block.
        Boolean initialized=false;
        try
        {
          initialized=InitializeProcThreadAttributeList(list,1,0,ref size);
          if(!initialized) throw new Win32Exception();
          // The attribute value is passed by pointer, so the handle is written to unmanaged memory
          // sized for exactly one handle.
          Marshal.WriteIntPtr(handles,new IntPtr(handoff.LockHandle));
          if(!UpdateProcThreadAttribute(list,0,new IntPtr(0x20002),handles,
            new IntPtr(IntPtr.Size),IntPtr.Zero,IntPtr.Zero)) throw new Win32Exception();
          StartupEx startup=new StartupEx
          {
            Startup=new StartupInfo {Size=Marshal.SizeOf(typeof(StartupEx))},
            Attributes=list
          };
          // The handoff travels as Base64 of UTF-8 JSON, which holds no spaces or quotes and so
          // needs no quoting.
          String serialized=Convert.ToBase64String(Encoding.UTF8.GetBytes(
            new JavaScriptSerializer().Serialize(handoff)));
          StringBuilder command=new StringBuilder(Quote(helper)+" --finish "+serialized);
          if(!CreateProcess(helper,command,IntPtr.Zero,IntPtr.Zero,true,0x08080000,
            IntPtr.Zero,Path.GetDirectoryName(helper),ref startup,out ChildInfo child))
            throw new Win32Exception();
          try
          {
            IntPtr[] wait={ready.SafeWaitHandle.DangerousGetHandle(),child.Process};
            // Result 0 means the ready event fired first; the helper exiting, a timeout or a
            // failed wait terminates it, waits up to 5 seconds for it to end and throws
            // IOException.
            if(WaitForMultipleObjects(2,wait,false,15000)!=0)
            {
              TerminateProcess(child.Process,1);
              WaitForSingleObject(child.Process,5000);
              throw new IOException("Cannot start the temporary updater.");
            }
          }
          finally{CloseHandle(child.Thread);CloseHandle(child.Process);}
        }
        finally
        {
          // The list is deleted only if it was initialized, while both unmanaged blocks are freed
          // either way.
          if(initialized) DeleteProcThreadAttributeList(list);
          Marshal.FreeHGlobal(list);Marshal.FreeHGlobal(handles);
        }
      }
    }

    /// <summary>
    /// Starts the installer through ShellExecuteEx in folder, passes its process id and creation
    /// time as UTC ticks to started, then waits without a timeout and returns its exit code.
    /// </summary>
    public Int32 Install(String installer,String arguments,String folder,
      Action<Int32,Int64> started)
    {
      ShellInfo info=new ShellInfo
      {
        Size=Marshal.SizeOf(typeof(ShellInfo)),Mask=0x540,File=installer,
        Parameters=arguments,Directory=folder,Show=1
      };
      if(!ShellExecuteEx(ref info))
      {
        Int32 error=Marshal.GetLastWin32Error();
        // Error 1223 is returned as if it were an exit code instead of thrown; Finish then shows
        // no failure message for it.
        if(error==1223) return 1223;
        throw new Win32Exception(error);
      }
      try
      {
        if(info.Process==IntPtr.Zero) throw new Win32Exception();
        Int64 creation,exit,kernel,user;
        if(!GetProcessTimes(info.Process,out creation,out exit,out kernel,out user)) throw new Win32Exception();
        // started runs before the wait, so Finish can record the installer's identity while it is
        // still running; the id is cast unchecked from UInt32.
        started(unchecked((Int32)GetProcessId(info.Process)),DateTime.FromFileTimeUtc(creation).Ticks);
        // Any wait result other than 0, or a failed exit-code read, throws a Win32Exception.
        if(WaitForSingleObject(info.Process,UInt32.MaxValue)!=0||
          !GetExitCodeProcess(info.Process,out Int32 code)) throw new Win32Exception();
        return code;
      }
      finally{if(info.Process!=IntPtr.Zero) CloseHandle(info.Process);}
    }

    /// <summary>
    /// Shows a modal warning box titled with the game name and returns only after the user
    /// dismisses it.
    /// </summary>
    public void ShowStatus(String gameName,String text)
    {
      MessageBox.Show(text,gameName,MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
  }
}
