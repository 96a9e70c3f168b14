namespace Rendario.Mail
{
  /// <summary>
  /// The WCF transport that clients call the service through.
  /// </summary>
  public enum ServerTransport
  {
    NamedPipe,
    Tcp
  }
}
