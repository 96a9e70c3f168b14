namespace Rendario.Mail
{
  /// <summary>
  /// Where the service listens: the transport, the TCP port and the endpoint name.
  /// </summary>
  public class ServerSettings
  {
    public ServerTransport Transport { get; set; }

    public int Port { get; set; }

    public string Name { get; set; }
  }
}
