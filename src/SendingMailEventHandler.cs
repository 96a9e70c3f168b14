/*
 * Callback signature taking a message with its target server settings and attachments.
 */
namespace Rendario.Mail
{
  public delegate void SendingMailEventHandler(MailMessage message, MailServerSettings server, Attachment[] attachments);
}
