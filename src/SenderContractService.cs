/*
 * Exposes a SenderServer through the service contract, forwarding send, enqueue and readiness
 * calls and lifecycle control to it. The service runs as one instance that takes concurrent calls,
 * so every method copies senderServer into a local once and uses only that copy. After Stop, or
 * after a WaitStopped that succeeds, the field is null, and contract calls then return an
 * Exception result or not-ready.
 */
namespace Rendario.Mail
{
  using System;
  using System.ServiceModel;

  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = true)]
  public class SenderContractService : ISenderContract
  {
    private SenderServer senderServer;

    /// <summary>
    /// Builds the server without starting its worker; Start must be called before enqueued mail is
    /// sent.
    /// </summary>
    public SenderContractService(SenderMailSettings settings, ILogger logger, IMailLogger mailLogger)
    {
      senderServer = new SenderServer(settings, logger, mailLogger, new SenderFactory(), false);
    }

    /// <summary>
    /// Builds the server with the given factory and starts its worker at once.
    /// </summary>
    public SenderContractService(SenderMailSettings settings, ILogger logger, IMailLogger mailLogger, ISenderFactory factory)
    {
      senderServer = new SenderServer(settings, logger, mailLogger, factory, true);
    }

    public void Start()
    {
      var server = senderServer;
      if (server != null)
      {
        server.Start();
      }
    }

    public void Stop(int millisecondsTimeout)
    {
      var server = senderServer;
      if (server != null)
      {
        // The field is cleared before stopping, so calls that arrive during the stop already see
        // no server.
        senderServer = null;
        server.Stop(millisecondsTimeout);
      }
    }

    public void StopAsync()
    {
      var server = senderServer;
      if (server != null)
      {
        server.StopAsync();
      }
    }

    public bool WaitStopped(int millisecondsTimeout)
    {
      var server = senderServer;
      if (server == null)
      {
        return true;
      }

      var stopped = server.WaitStopped(millisecondsTimeout);
      
      if (stopped)
      {
        // The field is cleared only once the worker has exited; on timeout the server stays in
        // place for another wait.
        senderServer = null;
      }

      return stopped;
    }

    #region Interface members

    SendResult ISenderContract.SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
    {
      var server = senderServer;
      if (server != null)
      {
        return server.SendMail(recipients, subject, bodyFormat, body, attachments);
      }

      // Without a server the call reports an Exception result instead of throwing.
      return new SendResult(OperationResult.Exception);
    }

    bool ISenderContract.IsReady()
    {
      var server = senderServer;
      if (server != null)
      {
        return server.IsReady();
      }

      return false;
    }

    SendResult ISenderContract.SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
    {
      var server = senderServer;
      if (server != null)
      {
        return server.EnqueueMail(recipients, subject, bodyFormat, body, attachments);
      }

      return new SendResult(OperationResult.Exception);
    }

    #endregion
  }
}
