namespace Rendario.Mail
{
  /// <summary>
  /// Why a send failed.
  /// </summary>
  public enum SendMailErrorCategory
  {
    Connection,
    Authentication,
    FailedRecipient,
    Unknown
  }
}
