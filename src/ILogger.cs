namespace Rendario.Mail
{
  /// <summary>
  /// Receives the service's log lines. A Log call without args passes its text as it is, so it is
  /// not formatted.
  /// </summary>
  public interface ILogger
  {
    void Log(LogCategory category, string format, params object[] args);

    void LogError(LogCategory category, string message);
  }
}
