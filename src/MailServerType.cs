namespace Rendario.Mail
{
  /// <summary>
  /// How mail is sent: over SMTP or through Exchange Web Services.
  /// </summary>
  public enum MailServerType
  {
    Smtp,
    Exchange
  }
}
