/*
 * Sends one mail to Exchange Web Services as a SOAP 1.1 CreateItem request with MessageDisposition
 * SendOnly. CreateItem builds the XML, and the request is posted over a channel whose binding
 * comes from ExchangeBindingFactory. SendMail builds a new channel factory for each call and
 * aborts it afterwards. Transport failures become SendMailException categories by exception type.
 * A reply whose first ResponseClass is Error becomes a category by its ResponseCode.
 */
namespace Rendario.Mail.ExchangeSender
{
  using System;
  using System.Linq;
  using System.Net;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.ServiceModel.Security;
  using System.Xml.Linq;

  /// <summary>
  /// Sends mail through Exchange Web Services with a CreateItem request that sends the message at
  /// once. Every failure becomes a SendMailException.
  /// </summary>
  public class ExchangeSender : ISender
  {
    private const string CreateItemAction = "http://schemas.microsoft.com/exchange/services/2006/messages/CreateItem";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly ExchangeBindingFactory bindingFactory;

    public ExchangeSender(ExchangeBindingFactory bindingFactory)
    {
      this.bindingFactory = bindingFactory;
    }

    /// <summary>
    /// Passes a whole SOAP message each way.
    /// </summary>
    [ServiceContract]
    public interface IExchangeService
    {
      /// <summary>
      /// An Action and ReplyAction of "*" let this single untyped operation carry the hand-built
      /// CreateItem message and return whatever reply comes back.
      /// </summary>
      [OperationContract(Action = "*", ReplyAction = "*")]
      Message Send(Message request);
    }

    public void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments)
    {
      XElement reply;
      try
      {
        var address = String.Format("{0}://{1}:{2}/EWS/Exchange.asmx", server.EnableSsl ? "https" : "http", server.Address, server.Port);
        var factory = new ChannelFactory<IExchangeService>(bindingFactory.CreateBinding(server), address);
        if (server.AuthenticationRequired)
        {
          var credential = credentials.GetNetworkCredential();
          factory.Credentials.UserName.UserName = String.IsNullOrEmpty(credential.Domain) ?
            credential.UserName : credential.Domain + "\\" + credential.UserName;
          factory.Credentials.UserName.Password = credential.Password;
        }

        try
        {
          var request = Message.CreateMessage(MessageVersion.Soap11, CreateItemAction, CreateItem(message, attachments).CreateReader());
          using (var response = factory.CreateChannel().Send(request))
          {
            // The body is read inside the using block because its reader belongs to the response
            // message that is disposed at the block's end.
            reply = (XElement)XNode.ReadFrom(response.GetReaderAtBodyContents());
          }
        }
        finally
        {
          // Abort in the finally block tears the factory down whether the send succeeded or threw,
          // without the graceful close that can itself throw on a faulted factory.
          factory.Abort();
        }
      }
      catch (EndpointNotFoundException e)
      {
        throw new SendMailException(SendMailErrorCategory.Connection, e);
      }
      catch (MessageSecurityException e)
      {
        throw new SendMailException(SendMailErrorCategory.Authentication, e);
      }
      catch (WebException e)
      {
        // Mono reports a refused logon as the HTTP 401 that it got.
        var response = e.Response as HttpWebResponse;
        // Only a WebException carrying an HTTP response with status 401 counts as Authentication;
        // any other status, or no response at all, is Unknown.
        throw new SendMailException(response != null && response.StatusCode == HttpStatusCode.Unauthorized ?
          SendMailErrorCategory.Authentication : SendMailErrorCategory.Unknown, e);
      }
      catch (Exception e)
      {
        // This catch comes last, so it only takes what the specific catches above did not match,
        // such as a malformed password or a failed read of the reply.
        throw new SendMailException(SendMailErrorCategory.Unknown, e);
      }

      // Picks the first descendant, in document order, that carries a ResponseClass attribute: the
      // response message for the single created item.
      var responseMessage = reply.Descendants().First(element => element.Attribute("ResponseClass") != null);
      if ((string)responseMessage.Attribute("ResponseClass") == "Error")
      {
        var responseCode = (string)responseMessage.Element(M + "ResponseCode");
        // ErrorInvalidRecipients maps to FailedRecipient and any other code to Unknown. The inner
        // message joins the code and MessageText, for example "ErrorInternalServerError: text".
        throw new SendMailException(
          responseCode == "ErrorInvalidRecipients" ? SendMailErrorCategory.FailedRecipient : SendMailErrorCategory.Unknown,
          new Exception(String.Format("{0}: {1}", responseCode, (string)responseMessage.Element(M + "MessageText"))));
      }
    }

    /// <summary>
    /// A null attachment array puts a null child in the tree, which XElement skips, so no
    /// Attachments element is written. Each attachment's bytes go in as Base64 Content. The
    /// children keep the order Subject, Body, Attachments, ToRecipients, which the EWS schema
    /// sequence fixes.
    /// </summary>
    private static XElement CreateItem(MailMessage message, Attachment[] attachments)
    {
      return new XElement(M + "CreateItem",
        new XAttribute("MessageDisposition", "SendOnly"),
        new XElement(M + "Items",
          new XElement(T + "Message",
            new XElement(T + "Subject", message.Subject),
            new XElement(T + "Body", new XAttribute("BodyType", message.BodyFormat == MessageBodyFormat.Html ? "HTML" : "Text"), message.Body),
            attachments == null ? null : new XElement(T + "Attachments",
              attachments.Select(attachment => new XElement(T + "FileAttachment",
                new XElement(T + "Name", attachment.Name),
                new XElement(T + "Content", Convert.ToBase64String(attachment.Data))))),
            new XElement(T + "ToRecipients",
              message.Recipients.Select(recipient => new XElement(T + "Mailbox",
                new XElement(T + "EmailAddress", recipient.Address)))))));
    }
  }
}
