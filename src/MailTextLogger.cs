/*
 * Writes one tab-separated line per message: local time in invariant format, sender, recipients
 * and subject, flushing after each line. The first failure while writing sets faulted. From then
 * on Log silently does nothing, so a logging error never reaches the caller.
 */
namespace Rendario.Mail
{
  using System;
  using System.Globalization;
  using System.IO;

  public class MailTextLogger : IMailLogger
  {
    private bool faulted = false;

    public MailTextLogger(TextWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException("writer");
      }

      Writer = writer;
    }

    public TextWriter Writer { get; private set; }

    public void Close()
    {
      Writer.Close();
    }

    public void Log(MailMessage message)
    {
      if (faulted)
      {
        return;
      }

      try
      {
        Writer.WriteLine("{0}\t{1}\t{2}\t{3}",
          DateTime.Now.ToString(CultureInfo.InvariantCulture),
          message.From, message.To, message.Subject);

        Writer.Flush();
      }
      catch
      {
        faulted = true;
      }
    }
  }
}
