namespace Rendario.Mail
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Channels;

  public static class SenderBinding
  {
    /// <summary>
    /// Makes the binding and address of the service's endpoint; null for an unknown transport.
    /// </summary>
    public static Binding Create(ServerSettings settings, out string uri)
    {
      switch (settings.Transport)
      {
        case ServerTransport.NamedPipe:
          uri = String.Format("net.pipe://localhost/{0}", settings.Name);
          return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);

        case ServerTransport.Tcp:
          uri = String.Format("net.tcp://localhost:{0}/{1}", settings.Port, settings.Name);
          return new NetTcpBinding(SecurityMode.None);

        default:
          uri = null;
          return null;
      }
    }
  }
}
