namespace Rendario.Mail
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Xml.Serialization;

  /// <summary>
  /// A queued mail as it is kept on disk, with its attachments as copied files.
  /// </summary>
  public class MailJob
  {
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(MailJob));

    public DateTime CreationDateTimeUtc { get; set; }

    public string[] Recipients { get; set; }

    public string Subject { get; set; }

    public bool IsHtmlBody { get; set; }

    public string Body { get; set; }

    public List<Attachment> Attachments { get; set; } = new List<Attachment>();

    public void WriteJobToFile(string fileName)
    {
      using (var stream = File.Create(fileName))
      {
        Serializer.Serialize(stream, this);
      }
    }

    /// <summary>
    /// Reads a job back; a file that does not parse throws.
    /// </summary>
    public static MailJob ReadJobFromFile(string fileName)
    {
      using (var stream = File.OpenRead(fileName))
      {
        return (MailJob)Serializer.Deserialize(stream);
      }
    }

    /// <summary>
    /// An attachment's name and the file that holds its content.
    /// </summary>
    public class Attachment
    {
      public Attachment()
      {
      }

      public Attachment(string name, string fileName)
      {
        Name = name;
        FileName = fileName;
      }

      public string Name { get; set; }

      public string FileName { get; set; }
    }
  }
}
