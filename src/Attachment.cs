namespace Rendario.Mail
{
  using System.Runtime.Serialization;

  /// <summary>
  /// A file attached to a mail: its name and content.
  /// </summary>
  [DataContract]
  public class Attachment
  {
    public Attachment(string name, byte[] data)
    {
      Name = name;
      Data = data;
    }

    [DataMember]
    public string Name { get; private set; }

    [DataMember]
    public byte[] Data { get; private set; }
  }
}
