/*
 * Formats each log call as one tab-separated line holding the local time in the invariant culture,
 * the category name and the text, and writes it to the given TextWriter.
 */
namespace Rendario.Mail
{
  using System;
  using System.Globalization;
  using System.IO;

  /// <summary>
  /// Writes one line per log call: the time, the category and the text.
  /// </summary>
  public class TextLogger : ILogger
  {
    private readonly TextWriter writer;

    public TextLogger(TextWriter writer)
    {
      this.writer = writer;
    }

    public void Log(LogCategory category, string format, params object[] args)
    {
      // With no args the text is written as it is, so braces in a plain message cannot make
      // String.Format throw.
      Write(category, args.Length == 0 ? format : String.Format(format, args));
    }

    public void LogError(LogCategory category, string message)
    {
      Write(category, "Error: " + message);
    }

    private void Write(LogCategory category, string text)
    {
      writer.WriteLine("{0}\t{1}\t{2}", DateTime.Now.ToString(CultureInfo.InvariantCulture), category, text);
    }
  }
}
