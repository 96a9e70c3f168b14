namespace Rendario.Mail
{
  /// <summary>
  /// How a call ended.
  /// </summary>
  public enum OperationResult
  {
    Success,
    Unavailable,
    Exception,
    ConfigurationError
  }
}
