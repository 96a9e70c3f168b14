/*
 * Callback signature carrying a send result with its message, server settings and attachments.
 */
namespace Rendario.Mail
{
  public delegate void MailSentEventHandler(SendResult result, MailMessage message, MailServerSettings server, Attachment[] attachments);
}
