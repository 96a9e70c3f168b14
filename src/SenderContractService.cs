namespace Rendario.Mail
{
  using System;
  using System.ServiceModel;

  /// <summary>
  /// A single instance serves every call concurrently, so the wrapped server must handle parallel
  /// SendMail, SendMailAsync and IsReady calls itself.
  /// </summary>
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = true)]
  public class SenderContractService : ISenderContract
  {
    private SenderServer senderServer;

    public SenderContractService(SenderMailSettings settings, ILogger logger, IMailLogger mailLogger)
    {
      // Built without starting the worker thread; Start must be called to begin sending.
      senderServer = new SenderServer(settings, logger, mailLogger, new SenderFactory(), false);
    }

    public SenderContractService(SenderMailSettings settings, ILogger logger, IMailLogger mailLogger, ISenderFactory factory)
    {
      // The factory overload starts the worker thread immediately.
      senderServer = new SenderServer(settings, logger, mailLogger, factory, true);
    }

    public void Start()
    {
      if (senderServer != null)
      {
        senderServer.Start();
      }
    }

    public void Stop(int millisecondsTimeout)
    {
      if (senderServer != null)
      {
        // The field is cleared before stopping, so calls that arrive during the stop see no server
        // and return Exception or false.
        var server = senderServer;
        senderServer = null;
        server.Stop(millisecondsTimeout);
      }
    }

    public void StopAsync()
    {
      if (senderServer != null)
      {
        senderServer.StopAsync();
      }
    }

    public bool WaitStopped(int millisecondsTimeout)
    {
      if (senderServer == null)
      {
        return true;
      }

      var stopped = senderServer.WaitStopped(millisecondsTimeout);
      
      if (stopped)
      {
        // Only a confirmed stop drops the server; on timeout it stays so the wait can be repeated.
        senderServer = null;
      }

      return stopped;
    }

    #region Interface members

    SendResult ISenderContract.SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
    {
      if (senderServer != null)
      {
        return senderServer.SendMail(recipients, subject, bodyFormat, body, attachments);
      }

      // Once stopped, every call fails with Exception rather than Unavailable.
      return new SendResult(OperationResult.Exception);
    }

    bool ISenderContract.IsReady()
    {
      if (senderServer != null)
      {
        return senderServer.IsReady();
      }

      return false;
    }

    SendResult ISenderContract.SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
    {
      if (senderServer != null)
      {
        return senderServer.EnqueueMail(recipients, subject, bodyFormat, body, attachments);
      }

      return new SendResult(OperationResult.Exception);
    }

    #endregion
  }
}
