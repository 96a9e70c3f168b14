namespace Rendario.Mail
{
  /// <summary>
  /// What a log line tells of: a failed method, its details, the context of a send, or news.
  /// </summary>
  public enum LogCategory
  {
    Method,
    Detail,
    Context,
    Info
  }
}
