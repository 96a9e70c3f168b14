/*
 * Runs ExchangeSender, through SenderContractService or directly, against an Exchange endpoint
 * that TestServer starts on a local port. The tests check the posted mail, the logon and the error
 * categories. The compared text is what WaitForFiles returns for each mail the server received.
 */
namespace Rendario.Mail.Tests
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Text;
  using Xunit;

  public class ExchangeSenderTests
  {
    private static SenderMailSettings Settings(int port)
    {
      var settings = TestServer.MailSettings(port);
      settings.ServerType = MailServerType.Exchange;
      return settings;
    }

    private static SendResult Send(SenderMailSettings settings)
    {
      // The call goes through ISenderContract, and the returned SendResult keeps the
      // SendMailException in Exception, which the tests check by category.
      ISenderContract service = new SenderContractService(settings, null, null);
      return service.SendMail(new[] { "a@example.com" }, "Logon", MessageBodyFormat.Text, "body", null);
    }

    [Fact]
    public void SendMailAndSendMailAsyncPostTheMailToExchange()
    {
      using (var exchange = TestServer.StartExchange(""))
      {
        var settings = Settings(exchange.Port);
        settings.DefaultRecipients = new[] { "boss@example.com" };
        var service = new SenderContractService(settings, null, null);
        ISenderContract contract = service;

        var result = contract.SendMail(new[] { "a@example.com", "b@example.com" }, "Report", MessageBodyFormat.Html, "<b>Hi</b>",
          new[] { new Attachment("report.txt", Encoding.UTF8.GetBytes("attached text")) });

        Assert.True(result.Succeeded, result.ErrorMessage);
        // The default recipient follows the two given ones, and the attachment line shows its name
        // and byte count: "attached text" is 13 UTF-8 bytes.
        Assert.Equal(
          "To: a@example.com, b@example.com, boss@example.com\nSubject: Report\nBodyType: HTML\nBody: <b>Hi</b>\nAttachment: report.txt 13\nattached text\n",
          exchange.WaitForFiles("", 1).Single());

        // The queued mail is sent only once Start runs the worker, so the second file is awaited
        // after Start.
        Assert.True(contract.SendMailAsync(new[] { "c@example.com" }, "Queued", MessageBodyFormat.Text, "body", null).Succeeded);
        service.Start();
        Assert.Contains("Subject: Queued\nBodyType: Text\n", exchange.WaitForFiles("", 2).Last());
        service.Stop(5000);
      }
    }

    [Fact]
    public void TheSettingsCredentialsLogOnAndAWrongPasswordIsAnAuthenticationError()
    {
      using (var exchange = TestServer.StartExchange("--user sender --password secret"))
      {
        var settings = Settings(exchange.Port);
        settings.AuthenticationRequired = true;
        settings.Username = "sender";
        // The password is stored Base64-encoded because Credentials decodes it with
        // CryptoString.Decode before the logon.
        settings.EncodedPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes("secret"));
        var result = Send(settings);
        Assert.True(result.Succeeded, result.ErrorMessage);

        settings.EncodedPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes("wrong"));
        result = Send(settings);
        // A refused logon surfaces as Authentication, through either a MessageSecurityException or
        // a WebException carrying HTTP 401.
        Assert.Equal(SendMailErrorCategory.Authentication, Assert.IsType<SendMailException>(result.Exception).Category);
      }
    }

    [Fact]
    public void AnErrorReplyAndAClosedPortGiveTheirCategories()
    {
      using (var exchange = TestServer.StartExchange(""))
      {
        var server = new MailServerSettings { Address = "localhost", Port = exchange.Port, TimeoutSeconds = 10 };
        // With no recipients the only path to FailedRecipient is an ErrorInvalidRecipients reply.
        // The credentials can be null because AuthenticationRequired is false, so
        // GetNetworkCredential is never called.
        var message = new MailMessage("service@example.com", new Recipient[0], "Nobody", MessageBodyFormat.Text, "body");
        var e = Assert.Throws<SendMailException>(() =>
          new ExchangeSender.ExchangeSender(new ExchangeBindingFactory()).SendMail(message, server, null, null));
        Assert.Equal(SendMailErrorCategory.FailedRecipient, e.Category);

        // After the server's folder is deleted, the reply code ErrorInternalServerError becomes
        // Unknown, and the code leads the error text.
        Directory.Delete(exchange.Folder, true);
        var unknown = Send(Settings(exchange.Port));
        Assert.Equal(SendMailErrorCategory.Unknown, Assert.IsType<SendMailException>(unknown.Exception).Category);
        Assert.Contains("ErrorInternalServerError", unknown.ErrorMessage);
      }

      // Nothing listens on a free port, and the only path to the Connection category is an
      // EndpointNotFoundException.
      var closed = Send(Settings(TestServer.FreePort()));
      Assert.Equal(SendMailErrorCategory.Connection, Assert.IsType<SendMailException>(closed.Exception).Category);
    }
  }
}
