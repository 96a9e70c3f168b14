namespace Rendario.Mail
{
  /// <summary>
  /// The whole settings file: where the service listens and how it sends mail.
  /// </summary>
  public class SenderSettings
  {
    public ServerSettings ServerSettings { get; set; }

    public SenderMailSettings MailSettings { get; set; }
  }
}
