namespace Rendario.Mail
{
  /// <summary>
  /// Sends one mail; a failure throws a SendMailException.
  /// </summary>
  public interface ISender
  {
    void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments);
  }
}
