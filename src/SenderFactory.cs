/*
 * Chooses the ISender implementation from settings.ServerType: an SMTP sender, or an Exchange
 * sender built with a new ExchangeBindingFactory. Checker rejects null settings, and any other
 * type throws SenderServerException.
 */
namespace Rendario.Mail
{
  using System;

  public class SenderFactory : ISenderFactory
  {
    public ISender CreateSender(SenderMailSettings settings)
    {
      Checker.CheckNotNull(settings, "settings");

      switch (settings.ServerType)
      {
        case MailServerType.Smtp:
          return new SmtpSender.SmtpSender();

        case MailServerType.Exchange:
          return new ExchangeSender.ExchangeSender(new ExchangeBindingFactory());

        default:
          throw new SenderServerException(String.Format(
            "Unsupported mail server type \"{0}\" specified.", settings.ServerType));
      }
    }
  }
}
