namespace Rendario.Mail
{
  using System;
  using System.IO;

  /// <summary>
  /// The fixed places of the storage: a Storage folder beside the program, its Attachments folder
  /// and the current mail job file.
  /// </summary>
  public static class SenderConfigurator
  {
    public static string GetStorageFolder()
    {
      return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage");
    }

    public static string GetAttachmentFilesFolder()
    {
      return Path.Combine(GetStorageFolder(), "Attachments");
    }

    public static string GetCurrentMailFileName()
    {
      return Path.Combine(GetStorageFolder(), "CurrentMail.xml");
    }
  }
}
