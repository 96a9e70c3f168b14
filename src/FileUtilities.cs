namespace Rendario.Mail
{
  using System;
  using System.Collections.Generic;
  using System.IO;

  public static class FileUtilities
  {
    /// <summary>
    /// Writes data to a new file of a unique name in folder, keeping the extension of name.
    /// </summary>
    public static string CopyToTemporaryFile(string name, byte[] data, string folder)
    {
      string fileName = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(name));
      File.WriteAllBytes(fileName, data);

      return fileName;
    }

    public static void SafeDeleteFile(string fileName)
    {
      try
      {
        File.Delete(fileName);
      }
      catch
      {
        // A file that cannot be deleted is left behind.
      }
    }

    public static void SafeDeleteFiles(IEnumerable<string> fileNames)
    {
      foreach (var fileName in fileNames)
      {
        SafeDeleteFile(fileName);
      }
    }
  }
}
