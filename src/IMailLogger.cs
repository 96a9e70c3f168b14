/*
 * Contract for recording a mail message; SenderServer calls it after each successful send.
 */
namespace Rendario.Mail
{
  public interface IMailLogger
  {
    void Log(MailMessage message);
  }
}
