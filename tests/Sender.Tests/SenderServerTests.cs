/*
 * Tests of the mail sender service, run against a real SMTP server process, covering direct
 * sending, the queue for asynchronous sending (which holds one job on disk), pickup of a job left
 * on disk by a new service, settings errors, and retrying after a refused connection. Each test
 * builds its settings through TestServer.MailSettings, which wipes the shared job file and
 * attachment folder. Running in parallel would let one test wipe or take over another test's job,
 * so parallel runs are disabled for the whole assembly.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Mail.Tests
{
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Xunit;

  public class SenderServerTests
  {
    /// <summary>
    /// The tests treat the existence of this file as the sign that a job is waiting on disk.
    /// </summary>
    private static readonly string CurrentMailFileName = SenderConfigurator.GetCurrentMailFileName();
    private static readonly byte[] Data = Encoding.UTF8.GetBytes("attached text");

    [Fact]
    public void SendMailDeliversToRecipientsAndDefaultsOnceAndLogsTheMail()
    {
      using (var smtp = TestServer.StartSmtp())
      {
        var settings = TestServer.MailSettings(smtp.Port);
        settings.DefaultRecipients = new[] { "boss@example.com", "B@example.com" };
        var mailLog = new StringWriter();
        ISenderContract service = new SenderContractService(settings, null, new MailTextLogger(mailLog));

        var result = service.SendMail(new[] { "a@example.com", "b@example.com" }, "Report", MessageBodyFormat.Html, "<b>Hi</b>",
          new[] { new Attachment("report.txt", Data) });

        Assert.True(result.Succeeded, result.ErrorMessage);
        // The aiosmtpd Mailbox handler stores each message in a maildir, so it appears under
        // "new". The handler also adds an X-RcptTo header that lists the envelope recipients
        // joined by ", ".
        var mail = smtp.WaitForFiles("new", 1).Single();
        Assert.Contains("X-RcptTo: a@example.com, b@example.com, boss@example.com\n", mail);
        Assert.Contains("text/html", mail);
        Assert.Contains("<b>Hi</b>", mail);
        Assert.Contains("report.txt", mail);
        // The 13 bytes of Data encode to a 20-character base64 string, short enough to stay on one
        // line of the MIME part.
        Assert.Contains(System.Convert.ToBase64String(Data), mail);
        // The mail log line is expected to hold the sender, the joined recipients and the subject,
        // separated by tabs.
        Assert.Contains("\tservice@example.com\ta@example.com, b@example.com, boss@example.com\tReport", mailLog.ToString());
      }
    }

    [Fact]
    public void SendMailAsyncKeepsTheJobUntilTheWorkerHasSentIt()
    {
      using (var smtp = TestServer.StartSmtp())
      {
        var service = new SenderContractService(TestServer.MailSettings(smtp.Port), null, null);
        ISenderContract contract = service;

        Assert.True(contract.SendMailAsync(new[] { "a@example.com" }, "Queued", MessageBodyFormat.Text, "body",
          new[] { new Attachment("data.bin", Data) }).Succeeded);
        // MailSettings emptied this folder, so the one file found here is the job's copy of the
        // attachment. It keeps the ".bin" extension.
        var copy = Directory.GetFiles(SenderConfigurator.GetAttachmentFilesFolder()).Single();
        Assert.EndsWith(".bin", copy);
        Assert.Equal(Data, File.ReadAllBytes(copy));
        Assert.True(File.Exists(CurrentMailFileName));
        // While a job is pending the service reports not ready, and a second queued send is
        // refused with "Unavailable" rather than waiting.
        Assert.False(contract.IsReady());
        Assert.Equal("Unavailable", contract.SendMailAsync(new[] { "a@example.com" }, "Second", MessageBodyFormat.Text, "body", null).ResultString);

        // The worker starts only here, so until now the job stays on disk untouched.
        service.Start();

        Assert.Contains("Subject: Queued", smtp.WaitForFiles("new", 1).Single());
        // The worker clears the job after sending on its own thread, so the test polls instead of
        // checking once.
        TestServer.WaitUntil(contract.IsReady);
        Assert.False(File.Exists(CurrentMailFileName));
        Assert.False(File.Exists(copy));
        service.Stop(5000);
      }
    }

    [Fact]
    public void OfEnqueuesMadeAtOnceOnlyOneIsQueued()
    {
      // Many rounds make a lost race likely to show. Port 25 is never contacted because Start is
      // not called.
      for (int round = 0; round < 200; round++)
      {
        ISenderContract service = new SenderContractService(TestServer.MailSettings(25), null, null);
        // The barrier releases all four tasks at once, so their SendMailAsync calls overlap.
        var start = new Barrier(4);
        var queued = Enumerable.Range(0, 4).Select(i => Task.Run(() =>
        {
          start.SignalAndWait();
          return service.SendMailAsync(new[] { "a@example.com" }, "S" + i, MessageBodyFormat.Text, "body",
            new[] { new Attachment("data.bin", Data) }).Succeeded;
        })).ToArray();

        Assert.Equal(1, queued.Count(task => task.Result));
        // Only the winning call leaves an attachment copy; the refused calls must leave no file
        // behind.
        Assert.Single(Directory.GetFiles(SenderConfigurator.GetAttachmentFilesFolder()));
      }
    }

    [Fact]
    public void AJobLeftOnDiskIsSentByTheNextServerAndAnUnreadableOneIsDiscarded()
    {
      using (var smtp = TestServer.StartSmtp())
      {
        var settings = TestServer.MailSettings(smtp.Port);
        ISenderContract first = new SenderContractService(settings, null, null);
        // The first service is never started, so its job stays on disk for the next service.
        Assert.True(first.SendMailAsync(new[] { "a@example.com" }, "Left", MessageBodyFormat.Text, "body", null).Succeeded);

        var second = new SenderContractService(settings, null, null);
        second.Start();

        Assert.Contains("Subject: Left", smtp.WaitForFiles("new", 1).Single());
        TestServer.WaitUntil(() => !File.Exists(CurrentMailFileName));
        second.Stop(5000);

        // Garbage in the job file makes the third service's constructor discard it. The file is
        // already gone when the constructor returns, but the log line may come later, hence
        // WaitFor.
        File.WriteAllText(CurrentMailFileName, "not a job");
        var logger = new TestLogger();
        ISenderContract third = new SenderContractService(settings, logger, null);
        Assert.False(File.Exists(CurrentMailFileName));
        Assert.True(third.IsReady());
        logger.WaitFor("Reason: could not read a mail message.");
      }
    }

    [Fact]
    public void BadSettingsThrowAndAMissingFolderIsAConfigurationError()
    {
      var settings = TestServer.MailSettings(25);
      settings.EncodedServerAddress = "not base64!";
      Assert.Throws<SenderServerException>(() => new SenderContractService(settings, null, null));

      settings = TestServer.MailSettings(25);
      // The test expects a server type value the service does not support to make the constructor
      // throw.
      settings.ServerType = (MailServerType)7;
      Assert.Throws<SenderServerException>(() => new SenderContractService(settings, null, null));

      ISenderContract service = new SenderContractService(TestServer.MailSettings(25), null, null);
      // The folder vanishes after construction, so both send calls must report ConfigurationError
      // instead of throwing. The next test's MailSettings recreates the folder.
      Directory.Delete(SenderConfigurator.GetAttachmentFilesFolder());
      Assert.Equal("ConfigurationError", service.SendMail(new[] { "a@example.com" }, "S", MessageBodyFormat.Text, "body", null).ResultString);
      Assert.Equal("ConfigurationError", service.SendMailAsync(new[] { "a@example.com" }, "S", MessageBodyFormat.Text, "body", null).ResultString);
    }

    [Fact]
    public void AQueuedJobWithoutRecipientsIsDiscarded()
    {
      var logger = new TestLogger();
      var service = new SenderContractService(TestServer.MailSettings(25), logger, null);
      // A job with null recipients is still accepted into the queue. The worker later drops it and
      // logs the reason.
      Assert.True(((ISenderContract)service).SendMailAsync(null, "Nobody", MessageBodyFormat.Text, "body", null).Succeeded);

      service.Start();

      logger.WaitFor("Reason: no recipients specified.");
      Assert.False(File.Exists(CurrentMailFileName));
      service.Stop(5000);
    }

    [Fact]
    public void ARefusedConnectionIsRetriedUntilAStopThatLeavesTheJobOnDisk()
    {
      var logger = new TestLogger();
      // FreePort returns a port with no listener, so every connection attempt is refused.
      var service = new SenderContractService(TestServer.MailSettings(TestServer.FreePort()), logger, null);
      ISenderContract contract = service;

      var result = contract.SendMail(new[] { "a@example.com" }, "Refused", MessageBodyFormat.Text, "body", null);
      // A refused direct send is reported through the result, whose exception carries the
      // Connection category.
      Assert.Equal(SendMailErrorCategory.Connection, Assert.IsType<SendMailException>(result.Exception).Category);

      Assert.True(contract.SendMailAsync(new[] { "a@example.com" }, "Refused", MessageBodyFormat.Text, "body", null).Succeeded);
      service.Start();
      logger.WaitFor("Retrying in 10 seconds...");
      var watch = Stopwatch.StartNew();
      service.Stop(5000);

      // Stop must cut short the 10-second retry wait, so it has to return well under 4 seconds.
      Assert.True(watch.ElapsedMilliseconds < 4000);
      Assert.True(File.Exists(CurrentMailFileName));
      // The job left pending keeps the service not ready, while a direct send still fails on the
      // refused connection.
      Assert.Equal("Exception", contract.SendMail(new[] { "a@example.com" }, "S", MessageBodyFormat.Text, "body", null).ResultString);
      Assert.False(contract.IsReady());
    }
  }
}
