namespace Rendario.Mail
{
  using System;

  /// <summary>
  /// The service cannot be built or run as set up.
  /// </summary>
  public class SenderServerException : Exception
  {
    public SenderServerException(string message)
      : base(message)
    {
    }

    public SenderServerException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
