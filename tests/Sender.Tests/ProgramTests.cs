/*
 * Starts the built Sender.exe under mono with a temporary settings file and calls it over TCP. It
 * checks that the SMTP test server received both the direct and the queued mail, that both send
 * lines were logged, and that a line of input makes it exit with code 0. A second test checks the
 * named pipe quotas that ConfigureEndpoint sets and its refusal of an unknown transport.
 */
namespace Rendario.Mail.Tests
{
  using System;
  using System.Collections.Concurrent;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.ServiceModel;
  using System.Xml.Serialization;
  using Xunit;

  public class ProgramTests
  {
    [Fact]
    public void TheProgramServesCallsOverTcpUntilALineIsRead()
    {
      using (var smtp = TestServer.StartSmtp())
      {
        var settings = new SenderSettings
        {
          ServerSettings = new ServerSettings { Transport = ServerTransport.Tcp, Port = TestServer.FreePort(), Name = "Sender" },
          MailSettings = TestServer.MailSettings(smtp.Port)
        };
        string settingsFileName = Path.GetTempFileName();
        using (var writer = File.CreateText(settingsFileName))
        {
          new XmlSerializer(typeof(SenderSettings)).Serialize(writer, settings);
        }

        var output = new ConcurrentQueue<string>();
        var program = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sender.exe") + " " + settingsFileName)
        {
          UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        });
        // Output lines are gathered on a reader thread into a concurrent queue; the event passes
        // null Data at the end of the stream, hence the null checks.
        program.OutputDataReceived += (sender, e) => output.Enqueue(e.Data);
        program.BeginOutputReadLine();
        TestServer.WaitUntil(() => output.Any(line => line != null && line.StartsWith("Listening at")));

        string uri;
        var factory = new ChannelFactory<ISenderContract>(SenderBinding.Create(settings.ServerSettings, out uri), uri);
        var client = factory.CreateChannel();
        Assert.True(client.SendMail(new[] { "a@example.com" }, "Now", MessageBodyFormat.Text, "body", null).Succeeded);
        Assert.True(client.SendMailAsync(new[] { "b@example.com" }, "Queued", MessageBodyFormat.Text, "body", null).Succeeded);
        // Polls IsReady until it returns true before closing the channel and counting the
        // delivered mails.
        TestServer.WaitUntil(client.IsReady);
        factory.Close();

        // The SMTP server's new folder must hold two files, one for each mail.
        Assert.Equal(2, smtp.WaitForFiles("new", 2).Length);
        Assert.Contains(output, line => line != null && line.EndsWith("Sending message to \"a@example.com\"."));
        Assert.Contains(output, line => line != null && line.EndsWith("Sending message to \"b@example.com\"."));
        // The empty line ends Console.ReadLine in Main, which then closes the host, stops the
        // worker and closes the mail log before exiting.
        program.StandardInput.WriteLine();
        Assert.True(program.WaitForExit(20000));
        Assert.Equal(0, program.ExitCode);
        File.Delete(settingsFileName);
      }
    }

    [Fact]
    public void ConfigureEndpointRaisesTheNamedPipeQuotasAndRefusesAnUnknownTransport()
    {
      var service = new SenderContractService(TestServer.MailSettings(25), null, null);
      var settings = new SenderSettings { ServerSettings = new ServerSettings { Transport = ServerTransport.NamedPipe, Name = "SenderTest" } };
      using (var host = new ServiceHost(service))
      {
        host.ConfigureEndpoint<SenderContractService>(settings);
        host.Open();

        var binding = Assert.IsType<NetNamedPipeBinding>(host.Description.Endpoints.Single().Binding);
        // 268435456 is 256 MB and 134217728 is 128 MB, the limits the test expects
        // ConfigureEndpoint to set on the named pipe binding.
        Assert.Equal(268435456L, binding.MaxReceivedMessageSize);
        Assert.Equal(134217728, binding.ReaderQuotas.MaxArrayLength);
      }

      // Casting 5 gives a ServerTransport with no named member, for which SenderBinding.Create
      // returns null, and the test expects ConfigureEndpoint to throw SenderServerException.
      settings.ServerSettings.Transport = (ServerTransport)5;
      Assert.Throws<SenderServerException>(() => new ServiceHost(service).ConfigureEndpoint<SenderContractService>(settings));
    }
  }
}
