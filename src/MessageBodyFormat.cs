namespace Rendario.Mail
{
  /// <summary>
  /// Whether a mail body is plain text or HTML.
  /// </summary>
  public enum MessageBodyFormat
  {
    Text,
    Html
  }
}
