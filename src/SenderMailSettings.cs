namespace Rendario.Mail
{
  /// <summary>
  /// The mail server, the logon and the sender's address; the server address and the password are
  /// kept Base64-encoded.
  /// </summary>
  public class SenderMailSettings
  {
    public string From { get; set; }

    public string EncodedServerAddress { get; set; }

    public int ServerPort { get; set; }

    public bool EnableSsl { get; set; }

    public bool AuthenticationRequired { get; set; }

    public int TimeoutSeconds { get; set; }

    public string Username { get; set; }

    public string EncodedPassword { get; set; }

    public string Domain { get; set; }

    public string[] DefaultRecipients { get; set; }

    public MailServerType ServerType { get; set; }
  }
}
