using System;
using System.IO;

namespace TORMETRO.Updater
{
  public static class InstallFiles
  {
    /// <summary>
    /// False while a program in the install folder runs: a running program cannot be opened for
    /// writing.
    /// </summary>
    public static Boolean Available(String folder)
    {
      foreach(String program in Directory.GetFiles(folder,"*.exe",SearchOption.AllDirectories))
        try{using(new FileStream(program,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
        catch(IOException){return false;}
      return true;
    }
  }
}
