/*
 * Adds the ISenderContract endpoint to a ServiceHost, using the binding and address that
 * SenderBinding.Create derives from the server settings. Only named-pipe and TCP transports are
 * accepted. For either one, the message, buffer and XML array quotas are raised before the
 * endpoint is added, and any other transport throws SenderServerException.
 */
namespace Rendario.Mail
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.Xml;

  public static class ServiceHostExtensions
  {
    /// <summary>
    /// Array length quota for the XML reader, half of the message and buffer limits below.
    /// </summary>
    private const int MaxArrayLength = 134217728;
    private const long MaxReceivedMessageSize = 268435456L; // 256 MB.
    private const int MaxBufferSize = 268435456; // 256 MB.

    public static void ConfigureEndpoint<T>(this ServiceHost serviceHost, SenderSettings settings)
    {
      string serviceEndpointUri;
      Binding businessEndpointBinding = SenderBinding.Create(settings.ServerSettings, out serviceEndpointUri);
      
      // A null binding from SenderBinding.Create is reported as an unsupported transport.
      if (businessEndpointBinding == null)
      {
        throw new SenderServerException(String.Format("Unsupported transport \"{0}\" specified.", settings.ServerSettings.Transport));
      }

      // A transport that did yield a binding is still rejected here unless it is a named pipe or
      // TCP.
      switch (settings.ServerSettings.Transport)
      {
        case ServerTransport.NamedPipe:
          SetQuotas(businessEndpointBinding as NetNamedPipeBinding);
          break;

        case ServerTransport.Tcp:
          SetQuotas(businessEndpointBinding as NetTcpBinding);
          break;

        default:
          throw new SenderServerException(String.Format("Unsupported transport \"{0}\" specified.", settings.ServerSettings.Transport));
      }

      serviceHost.AddServiceEndpoint(typeof(ISenderContract), businessEndpointBinding, serviceEndpointUri);
    }

    private static void  SetXmlReaderQuotas(XmlDictionaryReaderQuotas quotas)
    {
      quotas.MaxArrayLength = MaxArrayLength;
    }

    private static void SetQuotas(NetNamedPipeBinding binding)
    {
      binding.MaxReceivedMessageSize = MaxReceivedMessageSize;
      binding.MaxBufferSize = MaxBufferSize;

      SetXmlReaderQuotas(binding.ReaderQuotas);
    }

    private static void SetQuotas(NetTcpBinding binding)
    {
      binding.MaxReceivedMessageSize = MaxReceivedMessageSize;
      binding.MaxBufferSize = MaxBufferSize;

      SetXmlReaderQuotas(binding.ReaderQuotas);
    }
  }
}
