/*
 * Contract for creating the ISender that matches the given sender mail settings.
 */
namespace Rendario.Mail
{
  public interface ISenderFactory
  {
    ISender CreateSender(SenderMailSettings settings);
  }
}
