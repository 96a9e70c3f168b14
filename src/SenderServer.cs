/*
 * Runs a single-slot mail queue on a background worker thread and also offers a synchronous send.
 * EnqueueMail copies attachments into the attachment folder, writes the job to the current-mail
 * file and wakes the thread. SenderThreadStart builds the message, sends it through the
 * factory-made ISender, and retries or discards by error category; once the message is sent it
 * deletes the job file and the copies. A job file still on disk when the constructor runs is
 * reloaded and sent. A one-permit semaphore gates the public send calls, while currentMailJobGuard
 * protects the job fields shared with the thread.
 */
namespace Rendario.Mail
{
  using System;
  using System.Collections.Generic;
  using System.Threading;
  using System.IO;
  using System.Net.Mail;

  public class SenderServer : WorkerThread
  {
    /// <summary>
    /// Suffixes for error log entries: the first follows configuration check failures, the second
    /// unexpected send or enqueue failures, the third an unexpected exit of the worker thread.
    /// </summary>
    private const string ConfigurationErrorEventLogMessage = "Please, reinstall the Sender Service.";
    private const string UnexpectedSendErrorEventLogMessage = "Unable to send mail. You may need to restart the Sender Service to continue operation.";
    private const string UnexpectedCriticalErrorEventLogMessage = "Please, restart the Sender Service to continue operation.";

    private const int DefaultWaitSeconds = 60;

    private readonly string mailSettingsFrom;
    private readonly MailServerSettings mailServerSettings;
    private readonly Credentials credentials;
    private readonly List<Recipient> defaultRecipients;
    private readonly ISender sender;
    private readonly ILogger logger;
    private readonly IMailLogger mailLogger;
    /// <summary>
    /// Path of the single persisted job; whether this file exists is what the constructor checks to
    /// resume sending.
    /// </summary>
    private readonly string currentMailFileName;

    /// <summary>
    /// The semaphore has one permit and is always taken with WaitOne(0). A caller that finds it
    /// held gets Unavailable instead of blocking, so at most one SendMail or EnqueueMail runs at a
    /// time. The worker thread never takes it.
    /// </summary>
    private readonly Semaphore sendingMailSemaphore = new Semaphore(1, 1);
    /// <summary>
    /// The pending job, or null when the slot is free; accessed under currentMailJobGuard except
    /// while the constructor loads it.
    /// </summary>
    private MailJob currentMailJob;
    private readonly object currentMailJobGuard = new object();
    /// <summary>
    /// Attachment data for the pending job: the caller's array after EnqueueMail, or data read back
    /// from the copied files after a reload.
    /// </summary>
    private Attachment[] currentAttachments = null;
    /// <summary>
    /// Records whether this class started the worker, so repeated Start, Stop and StopAsync calls
    /// do nothing and WaitStopped returns true at once.
    /// </summary>
    private bool started = false;

    public SenderServer(
      SenderMailSettings mailSettings,
      ILogger inLogger, IMailLogger inMailLogger, ISenderFactory senderFactory,
      bool start)
    {
      Checker.CheckNotNull(mailSettings, "mailSettings");
      Checker.CheckNotNull(senderFactory, "senderFactory");

      mailSettingsFrom = mailSettings.From;
      // Any failure while building the server settings, including decoding the address, is
      // rethrown as SenderServerException with the original as the inner exception.
      try
      {
        mailServerSettings = new MailServerSettings()
        {
          Address = CryptoString.Decode(mailSettings.EncodedServerAddress),
          Port = mailSettings.ServerPort,
          EnableSsl = mailSettings.EnableSsl,
          AuthenticationRequired = mailSettings.AuthenticationRequired,
          TimeoutSeconds = mailSettings.TimeoutSeconds
        };
      }
      catch (Exception e)
      {
        throw new SenderServerException("The mail server settings are invalid.", e);
      }

      credentials = new Credentials(mailSettings.Username, mailSettings.EncodedPassword, mailSettings.Domain);
      defaultRecipients = Recipient.CreateList(mailSettings.DefaultRecipients);

      // Falls back to SilentLogger so Logger is never null; mailLogger may stay null, and LogMail
      // checks for that.
      logger = inLogger != null ? inLogger : new SilentLogger();
      mailLogger = inMailLogger;
      sender = senderFactory.CreateSender(mailSettings);

      currentMailFileName = SenderConfigurator.GetCurrentMailFileName();

      // Registers the thread body before Start is called, here or later.
      PrepareToStart(SenderThreadStart);

      // Loads a job file still on disk before Start, so the worker finds it when it runs. The
      // fields are set without the guard because the worker has not been started yet.
      ReadCurrentMailJobAndStartSending();

      if (start)
      {
        Start();
      }
    }

    /// <summary>
    /// Overload that always starts the worker.
    /// </summary>
    public SenderServer(
      SenderMailSettings inSettings,
      ILogger inLogger, IMailLogger inMailLogger, ISenderFactory inSenderFactory)
      : this(inSettings, inLogger, inMailLogger, inSenderFactory, true)
    {
    }

    public void Start()
    {
      if (!started)
      {
        // ResetStop comes before base.Start, so a stop signal set by an earlier Stop or StopAsync
        // is cleared before the thread runs again.
        ResetStop();

        base.Start();
        
        started = true;
      }
    }

    public void Stop(int millisecondsTimeout)
    {
      if (started)
      {
        // Signals the worker and waits up to millisecondsTimeout. If the worker has not exited, it
        // is aborted while currentMailJobGuard is held, so the abort cannot land while the worker
        // is inside a guarded block such as DeleteCurrentMailJob.
        SetStop();

        if (!Join(millisecondsTimeout))
        {
          lock (currentMailJobGuard)
          {
            Abort();
          }
        }

        started = false;
      }
    }

    public void StopAsync()
    {
      // Only signals; started stays true until WaitStopped sees the thread exit.
      if (started)
      {
        SetStop();
      }
    }

    public bool WaitStopped(int millisecondsTimeout)
    {
      if (!started)
      {
        return true;
      }

      // On timeout this returns false and leaves started set, so the caller can wait again.
      if (Join(millisecondsTimeout))
      {
        started = false;

        return true;
      }

      return false;
    }

    public ILogger Logger
    {
      get { return logger; }
    }

    public IMailLogger MailLogger
    {
      get { return mailLogger; }
    }

    public bool IsReady()
    {
      // Ready means the gate is free right now and no job is pending; a busy gate reports not
      // ready rather than waiting.
      if (sendingMailSemaphore.WaitOne(0))
      {
        var ready = !IsCurrentMailJobExists();
        sendingMailSemaphore.Release();

        return ready;
      }

      return false;
    }

    public SendResult EnqueueMail(
      string[] recipients, string subject,
      MessageBodyFormat bodyFormat, string body,
      Attachment[] attachments)
    {
      // Configuration is checked before the gate is taken, so a missing folder is reported as
      // ConfigurationError even while another call is running.
      SendResult result = CheckConfiguration();
      if (!result.Succeeded)
      {
        Logger.LogError(LogCategory.Method, result.ErrorMessage + ' ' + ConfigurationErrorEventLogMessage);

        return result;
      }

      List<string> copiedAttachmentFiles = null;

      if (!sendingMailSemaphore.WaitOne(0))
      {
        return new SendResult(OperationResult.Unavailable);
      }

      // Set when a specific error has already been logged, so the general catch below does not add
      // a second, generic error entry.
      bool failed = false;

      try
      {
        // Only one pending job is allowed; a second enqueue is refused until the current one is sent
        // or discarded. Checked inside the gate, so two enqueues cannot both find no job.
        if (IsCurrentMailJobExists())
        {
          return new SendResult(OperationResult.Unavailable);
        }

        // This local job shadows the field. The field is assigned only after the job file is
        // written, so a failed copy or write leaves the slot empty.
        var currentMailJob = new MailJob();
        currentMailJob.CreationDateTimeUtc = DateTime.UtcNow;
        currentMailJob.Recipients = recipients;
        currentMailJob.Subject = subject;
        currentMailJob.IsHtmlBody = (bodyFormat == MessageBodyFormat.Html);
        currentMailJob.Body = body;

        // Each attachment is copied to a temporary file in the attachment folder and recorded in
        // the job by name and path, so the job can be rebuilt from disk after a restart.
        if (attachments != null && attachments.Length > 0)
        {
          copiedAttachmentFiles = new List<string>(attachments.Length);
          string attachmentFilesFolder = SenderConfigurator.GetAttachmentFilesFolder();

          foreach (var attachment in attachments)
          {
            string copiedAttachmentFileName;
            try
            {
              copiedAttachmentFileName = FileUtilities.CopyToTemporaryFile(
                attachment.Name, attachment.Data, attachmentFilesFolder);
            }
            catch (Exception e)
            {
              Logger.LogError(LogCategory.Method, "Could not copy an attachment file to a temporary file.");
              Logger.Log(LogCategory.Detail, e.Message);

              failed = true;
              throw;
            }

            copiedAttachmentFiles.Add(copiedAttachmentFileName);
            currentMailJob.Attachments.Add(
              new MailJob.Attachment(
                attachment.Name, copiedAttachmentFileName));
          }
        }

        try
        {
          currentMailJob.WriteJobToFile(currentMailFileName);
        }
        catch (Exception e)
        {
          Logger.LogError(LogCategory.Method, "Could not save a mail message.");
          Logger.Log(LogCategory.Detail, e.Message);

          failed = true;
          throw;
        }

        // Publishes the job under the guard the worker reads it with. The caller's in-memory
        // attachment array is kept, so the first send needs no file reads.
        lock (currentMailJobGuard)
        {
          this.currentMailJob = currentMailJob;
          this.currentAttachments = attachments;
        }

        StartSendingCurrentMailJob();
        return new SendResult(OperationResult.Success);
      }
      catch (Exception e)
      {
        // Deletes the attachment copies made so far and turns the exception into an Exception
        // result; nothing is thrown to the caller.
        if (copiedAttachmentFiles != null)
        {
          FileUtilities.SafeDeleteFiles(copiedAttachmentFiles);
        }

        if (!failed)
        {
          Logger.LogError(LogCategory.Method, UnexpectedSendErrorEventLogMessage);
          Logger.Log(LogCategory.Detail, "Unexpected {0}.EnqueueMail exception. {1}", GetType().Name, e.Message);
        }

        return new SendResult(OperationResult.Exception,
          new SenderServerException("Could not enqueue a mail message.", e));
      }
      finally
      {
        // The gate is released on every path once taken, including the early Unavailable return.
        sendingMailSemaphore.Release();
      }
    }

    public SendResult SendMail(
      string[] recipients, string subject,
      MessageBodyFormat bodyFormat, string body,
      Attachment[] attachments)
    {
      SendResult result = CheckConfiguration();
      if (!result.Succeeded)
      {
        Logger.LogError(LogCategory.Method, result.ErrorMessage + ' ' + ConfigurationErrorEventLogMessage);

        return result;
      }

      if (!sendingMailSemaphore.WaitOne(0))
      {
        return new SendResult(OperationResult.Unavailable);
      }

      try
      {
        // Sends on the caller's thread while holding the gate, so an enqueue in the meantime gets
        // Unavailable. No job file is written and a failure is not retried.
        return SendMail(
          CreateMailMessage(recipients, subject, bodyFormat, body),
          attachments);
      }
      catch (Exception e)
      {
        Logger.LogError(LogCategory.Method, UnexpectedSendErrorEventLogMessage);
        Logger.Log(LogCategory.Detail, "Unexpected {0}.SendMail exception. {1}", GetType().Name, e.Message);

        return new SendResult(OperationResult.Exception,
          new SenderServerException("Could not send a mail message.", e));
      }
      finally
      {
        sendingMailSemaphore.Release();
      }
    }

    private bool IsCurrentMailJobExists()
    {
      lock (currentMailJobGuard)
      {
        return currentMailJob != null;
      }
    }

    private SendResult CheckConfiguration()
    {
      if (!Directory.Exists(SenderConfigurator.GetStorageFolder()))
      {
        return new SendResult(OperationResult.ConfigurationError, "The storage folder does not exist.");
      }
      if (!Directory.Exists(SenderConfigurator.GetAttachmentFilesFolder()))
      {
        return new SendResult(OperationResult.ConfigurationError, "The attachments folder does not exist.");
      }

      return SendResult.Success();
    }

    private void DiscardCurrentMailJob(string reason, Exception e)
    {
      DeleteCurrentMailJob();

      Logger.LogError(LogCategory.Method, "Mail message has been discarded. " + reason);
      if (e != null)
      {
        Logger.Log(LogCategory.Detail, e.Message);
      }
    }

    private void DeleteCurrentMailJob()
    {
      // Under the guard, this removes the job file, every attachment copy listed in the job and
      // both fields, which frees the slot for the next EnqueueMail.
      lock (currentMailJobGuard)
      {
        FileUtilities.SafeDeleteFile(currentMailFileName);
        currentAttachments = null;

        if (currentMailJob != null)
        {
          foreach (var attachment in currentMailJob.Attachments)
          {
            FileUtilities.SafeDeleteFile(attachment.FileName);
          }
          currentMailJob = null;
        }
      }
    }

    private void ReadCurrentMailJobAndStartSending()
    {
      try
      {
        // No job file means there is nothing to resume.
        if (!File.Exists(currentMailFileName))
        {
          return;
        }

        try
        {
          currentMailJob = MailJob.ReadJobFromFile(currentMailFileName);
        }
        catch (Exception e)
        {
          // A job or attachment that cannot be read is discarded rather than retried, so an
          // unreadable file does not keep the slot occupied.
          DiscardCurrentMailJob("Reason: could not read a mail message.", e);
          return;
        }

        try
        {
          currentAttachments = ReadAttachments(currentMailJob.Attachments);
        }
        catch (Exception e)
        {
          DiscardCurrentMailJob("Reason: could not read an attachment file.", e);
          return;
        }

        StartSendingCurrentMailJob();
      }
      catch (Exception e)
      {
        // Unexpected errors here are only logged; they do not make the constructor fail.
        Logger.LogError(LogCategory.Method, UnexpectedSendErrorEventLogMessage);
        Logger.Log(LogCategory.Detail, "Unexpected {0}.ReadCurrentMailJobAndStartSending exception. {1}", GetType().Name, e.Message);
      }
    }

    private void StartSendingCurrentMailJob()
    {
      WakeUp();
    }

    /// <summary>
    /// Returns null for a null or empty list. Otherwise it reads every copied file fully into
    /// memory, in list order, and throws on the first file that is missing or unreadable.
    /// </summary>
    private Attachment[] ReadAttachments(List<MailJob.Attachment> jobAttachments)
    {
      if (jobAttachments == null)
      {
        return null;
      }

      int count = jobAttachments.Count;
      if (count == 0)
      {
        return null;
      }

      var attachments = new Attachment[count];
      for (int i = 0; i < count; i++)
      {
        MailJob.Attachment attachmentJob = jobAttachments[i];
        byte[] attachmentData = File.ReadAllBytes(attachmentJob.FileName);

        attachments[i] = new Attachment(attachmentJob.Name, attachmentData);
      }
      return attachments;
    }

    private void SenderThreadStart()
    {
      try
      {
        // Each wake-up handles the current job until it is sent, discarded or the thread halts; a
        // stop signal ends the loop.
        while (WaitStopOrWakeUp() != Signaled.Stop)
        {
          try
          {
            MailMessage message;
            Attachment[] attachments;
            // Message and attachments are captured under the guard, and the send itself runs
            // outside it.
            lock (currentMailJobGuard)
            {
              message = CreateMailMessage(
                currentMailJob.Recipients, currentMailJob.Subject,
                currentMailJob.IsHtmlBody ? MessageBodyFormat.Html : MessageBodyFormat.Text,
                currentMailJob.Body);
              attachments = currentAttachments;
            }
            // CreateMailMessage returns null when neither the job nor the defaults supply a
            // recipient; such a job can never be sent, so it is dropped.
            if (message == null)
            {
              DiscardCurrentMailJob("Reason: no recipients specified.", null);
              continue;
            }

            // Send the message multiple times in case of temporary problems.
            SendMailErrorCategory lastErrorCategory = SendMailErrorCategory.Connection;
            // lastErrorCategory starts as Connection, so a first Connection failure simply
            // continues the count. The counts restart whenever the category differs from the
            // previous failure: Connection, Connection, Unknown gives counts 1, 2, then 1.
            uint failedAttemptsCount = 0;
            int connectionRetryListPosition = 0;

            for (bool keepTrying = true; keepTrying; )
            {
              if (failedAttemptsCount > 0)
              {
                Logger.Log(LogCategory.Context, "Send mail retry #{0}.", failedAttemptsCount);
              }

              SendResult result = SendMail(message, attachments);
              if (result.Succeeded)
              {
                // The message has been sent.
                DeleteCurrentMailJob();
                break;
              }

              // A failure that does not carry a SendMailException is treated as Unknown.
              SendMailErrorCategory errorCategory = SendMailErrorCategory.Unknown;
              if (result.Exception != null)
              {
                var sendException = result.Exception as SendMailException;
                if (sendException != null)
                {
                  errorCategory = sendException.Category;
                }
              }

              // Reset retry counter for a new error.
              if (errorCategory != lastErrorCategory)
              {
                failedAttemptsCount = 0;
                connectionRetryListPosition = 0;
              }

              failedAttemptsCount++;
              switch (errorCategory)
              {
                case SendMailErrorCategory.Connection:
                  // Connection waits grow along this list and then stay at its last entry.
                  // Failures 1 to 3 wait 10, 30 and 60 seconds, and the tenth and every later
                  // failure wait 3600. The job is never discarded for connection errors.
                  int[] connectionRetryList = new[] { 10, 30, 60, 120, 180, 240, 300, 600, 1800, 3600 };
                  int connectionRetryWaitSeconds = connectionRetryListPosition < connectionRetryList.Length ?
                    connectionRetryList[connectionRetryListPosition++] :
                    connectionRetryList[connectionRetryList.Length - 1];

                  LogRetrying(connectionRetryWaitSeconds);
                  // True means a stop arrived during the wait. The thread then ends and leaves the
                  // job file for the next start.
                  if (base.WaitStopped(connectionRetryWaitSeconds * 1000))
                  {
                    return;
                  }
                  break;

                case SendMailErrorCategory.Authentication:
                  // Authentication failures wait 60 seconds twice; the third one in a row halts
                  // the worker and keeps the job on disk.
                  if (failedAttemptsCount < 3)
                  {
                    const int GenericRetryWaitSeconds = 60;

                    // Wait and try to resend the message.
                    LogRetrying(GenericRetryWaitSeconds);
                    if (base.WaitStopped(GenericRetryWaitSeconds * 1000))
                    {
                      return;
                    }
                  }
                  else
                  {
                    Logger.Log(LogCategory.Info, "The Sender Service halted after {0} failed attempts.", failedAttemptsCount);

                    // Halt the Sender Service.
                    WaitStopped();
                    return;
                  }
                  break;

                case SendMailErrorCategory.Unknown:
                default:
                  // Unknown and other categories get one 60-second retry. A second failure in a
                  // row of the same category discards the job and ends the retry loop.
                  if (failedAttemptsCount > 1)
                  {
                    // Discard the message.
                    DiscardCurrentMailJob("Reason: " + FormatMailSendMailErrorCategory(errorCategory) + '.', null);
                    keepTrying = false;
                  }
                  else
                  {
                    const int GenericRetryWaitSeconds = 60;

                    // Wait and try to resend the message.
                    LogRetrying(GenericRetryWaitSeconds);
                    if (base.WaitStopped(GenericRetryWaitSeconds * 1000))
                    {
                      return;
                    }
                  }
                  break;
              }

              lastErrorCategory = errorCategory;
            }
          }
          catch (ThreadAbortException)
          {
            // Exit the while loop on abort.
            break;
          }
          catch (Exception e)
          {
            // Other exceptions are logged, and the loop waits for the next wake-up with the job
            // left in place.
            Logger.LogError(LogCategory.Method, UnexpectedSendErrorEventLogMessage);
            Logger.Log(LogCategory.Detail, "Unexpected {0}.SenderThreadStart exception. {1}", GetType().Name, e.Message);
          }

          GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
        }
      }
      catch (ThreadAbortException)
      {
        // Do nothing.
      }
      catch (Exception e)
      {
        // An exception that escapes the per-job handling ends the worker thread.
        Logger.LogError(LogCategory.Method, UnexpectedCriticalErrorEventLogMessage);
        Logger.Log(LogCategory.Detail, "Unexpected {0}.SenderThreadStart exception: exiting the thread. {1}", GetType().Name, e.Message);
      }
    }

    private MailMessage CreateMailMessage(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body)
    {
      // Joins the given recipients with the configured defaults via Recipient.AddNew. Returns null
      // when the combined list is empty, for example an empty recipients array with no defaults.
      List<Recipient> allRecipients = Recipient.CreateList(recipients);
      Recipient.AddNew(allRecipients, defaultRecipients);

      if (allRecipients.Count > 0)
      {
        return new MailMessage(mailSettingsFrom, allRecipients.ToArray(), subject, bodyFormat, body);
      }
      
      return null;
    }

    private void LogRetrying(int waitSeconds)
    {
      Logger.Log(LogCategory.Context, "Retrying in {0} seconds...", waitSeconds);
    }

    /// <summary>
    /// Only FailedRecipient has its own wording; every other category, including Unknown, reads
    /// "unknown send error".
    /// </summary>
    private string FormatMailSendMailErrorCategory(SendMailErrorCategory category)
    {
      switch (category)
      {
        case SendMailErrorCategory.FailedRecipient:
          return "the mail server rejected the message";
        
        default:
          return "unknown send error";
      }
    }

    /// <summary>
    /// Any exception from the sender becomes an Exception result, and the retry loop reads the
    /// error category from result.Exception. On success the message is also passed to the mail
    /// logger.
    /// </summary>
    private SendResult SendMail(MailMessage message, Attachment[] attachments)
    {
      Logger.Log(LogCategory.Context, "Sending message to \"{0}\".", message.To);

      SendResult result;
      try
      {
        sender.SendMail(message, mailServerSettings, credentials, attachments);

        result = SendResult.Success();
      }
      catch (Exception e)
      {
        result = new SendResult(OperationResult.Exception, e);
      }

      if (result.Succeeded)
      {
        LogMail(message);
        Logger.Log(LogCategory.Context, FormatMailSendResult(result));
      }
      else
      {
        Logger.LogError(LogCategory.Method, "Unable to send mail. Please, check the Sender Service settings. " + FormatMailSendResult(result));

        string details = GetMailSendResultDetails(result);
        if (details != "")
        {
          Logger.Log(LogCategory.Detail, details);
        }
      }

      return result;
    }

    private string FormatMailSendResult(SendResult result)
    {
      // The text starts as "Send result: …". For a SendMailException it is replaced by "Reason:
      // <category>.", followed by " SMTP status: <code>." when the inner exception is an
      // SmtpException.
      string message = String.Format("Send result: {0}.", result.ResultString);

      if (!result.Succeeded)
      {
        Exception e = result.Exception;
        if (e != null)
        {
          var se = e as SendMailException;
          if (se != null)
          {
            message = String.Format("Reason: {0}.", se.CategoryString);

            var smtpException = se.InnerException as SmtpException;
            if (smtpException != null)
            {
              message += String.Format(" SMTP status: {0}.", smtpException.StatusCode);
            }
          }
        }
      }

      return message;
    }

    private string GetMailSendResultDetails(SendResult result)
    {
      // Prefers the inner SMTP message over the SendMailException's own message. Any other
      // exception gives an empty string, which the caller does not log.
      Exception e = result.Exception;
      if (e != null)
      {
        var se = e as SendMailException;
        if (se != null)
        {
          var smtpException = se.InnerException as SmtpException;
          return smtpException == null ?
            se.Message :
            smtpException.Message;
        }
      }

      return "";
    }

    private void LogMail(MailMessage message)
    {
      if (mailLogger != null)
      {
        mailLogger.Log(message);
      }
    }
  }
}
