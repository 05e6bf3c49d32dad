using System;
using System.IO;
using System.Security.Cryptography;

namespace TORMETRO.Updater
{
  public static class InstallerVerification
  {
    /// <summary>
    /// Returns the installer held open for reading only, so it cannot be changed between this check
    /// and its start. Throws when its SHA-256 is not sha256.
    /// </summary>
    public static IDisposable Open(String path,String sha256)
    {
      FileStream file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
      try
      {
        using(SHA256 hash=SHA256.Create())
          if(!String.Equals(BitConverter.ToString(hash.ComputeHash(file)).Replace("-",""),sha256,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installer does not match its SHA-256.");
        return file;
      }
      catch(Exception){file.Dispose();throw;}
    }
  }
}
