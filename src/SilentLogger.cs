/*
 * Implements ILogger with two methods that ignore their arguments and write nothing.
 */
namespace Rendario.Mail
{
  /// <summary>
  /// Drops everything.
  /// </summary>
  public class SilentLogger : ILogger
  {
    public void Log(LogCategory category, string format, params object[] args)
    {
    }

    public void LogError(LogCategory category, string message)
    {
    }
  }
}
