/*
 * Sends one mail with System.Net.Mail. SendMail fills an SmtpClient and a MailMessage from the
 * settings, the message and the attachments, sends, and disposes both. Exceptions are mapped to
 * SendMailException categories first by exception type. An SmtpException is then mapped by its
 * status code and by a search of its inner exceptions for socket or IO errors.
 */
namespace Rendario.Mail.SmtpSender
{
  using System;
  using System.IO;
  using System.Net.Sockets;
  using Smtp = System.Net.Mail;

  /// <summary>
  /// Sends mail over SMTP. Every failure becomes a SendMailException whose category drives the
  /// server's retry rules; an SmtpException stays its inner exception.
  /// </summary>
  public class SmtpSender : ISender
  {
    public void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments)
    {
      try
      {
        using (var client = new Smtp.SmtpClient(server.Address, server.Port))
        using (var mail = new Smtp.MailMessage())
        {
          client.EnableSsl = server.EnableSsl;
          // The settings hold seconds but SmtpClient.Timeout takes milliseconds, so 30 becomes
          // 30000.
          client.Timeout = server.TimeoutSeconds * 1000;
          if (server.AuthenticationRequired)
          {
            client.Credentials = credentials.GetNetworkCredential();
          }

          mail.From = new Smtp.MailAddress(message.From);
          foreach (var recipient in message.Recipients)
          {
            mail.To.Add(recipient.Address);
          }

          mail.Subject = message.Subject;
          mail.Body = message.Body;
          mail.IsBodyHtml = message.BodyFormat == MessageBodyFormat.Html;

          if (attachments != null)
          {
            foreach (var attachment in attachments)
            {
              // Each attachment reads from a memory stream over its bytes; the stream is released
              // when the mail is disposed at the end of the using block.
              mail.Attachments.Add(new Smtp.Attachment(new MemoryStream(attachment.Data), attachment.Name));
            }
          }

          client.Send(mail);
        }
      }
      catch (Smtp.SmtpFailedRecipientException e)
      {
        // SmtpFailedRecipientException derives from SmtpException, so it has to be caught first to
        // keep its own category.
        throw new SendMailException(SendMailErrorCategory.FailedRecipient, e);
      }
      catch (Smtp.SmtpException e)
      {
        throw new SendMailException(GetCategory(e), e);
      }
      catch (Exception e)
      {
        throw new SendMailException(SendMailErrorCategory.Unknown, e);
      }
    }

    private static SendMailErrorCategory GetCategory(Smtp.SmtpException e)
    {
      // The switch casts to int so that a reply code with no SmtpStatusCode name, such as 535, can
      // still be matched.
      switch ((int)e.StatusCode)
      {
        case (int)Smtp.SmtpStatusCode.ServiceNotAvailable:
          return SendMailErrorCategory.Connection;

        case (int)Smtp.SmtpStatusCode.ClientNotPermitted:
        case (int)Smtp.SmtpStatusCode.MustIssueStartTlsFirst:
        case 535:
          return SendMailErrorCategory.Authentication;
      }

      // When no status code matched, a SocketException or IOException anywhere in the inner chain,
      // such as a refused connection, counts as a connection failure; otherwise the category is
      // Unknown.
      for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
      {
        if (inner is SocketException || inner is IOException)
        {
          return SendMailErrorCategory.Connection;
        }
      }

      return SendMailErrorCategory.Unknown;
    }
  }
}
