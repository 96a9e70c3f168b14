namespace Rendario.Mail
{
  /// <summary>
  /// The decoded mail server settings that a sender connects with.
  /// </summary>
  public class MailServerSettings
  {
    public string Address { get; set; }

    public int Port { get; set; }

    public bool EnableSsl { get; set; }

    public bool AuthenticationRequired { get; set; }

    public int TimeoutSeconds { get; set; }
  }
}
