/*
 * Builds the basic HTTP binding for Exchange Web Services from the server settings: the security
 * mode follows the SSL and logon flags, and the size limits and timeouts come from a fixed
 * constant and the configured seconds.
 */
namespace Rendario.Mail
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Channels;

  /// <summary>
  /// Makes the HTTP binding that ExchangeSender talks to Exchange Web Services through.
  /// </summary>
  public class ExchangeBindingFactory
  {
    private const int MaxMessageSize = 268435456; // 256 MB, room for attachments.

    public Binding CreateBinding(MailServerSettings server)
    {
      // SSL picks Transport; without SSL a required logon picks TransportCredentialOnly, which
      // sends Basic credentials over plain HTTP; otherwise None.
      var binding = new BasicHttpBinding(
        server.EnableSsl ? BasicHttpSecurityMode.Transport :
        server.AuthenticationRequired ? BasicHttpSecurityMode.TransportCredentialOnly :
        BasicHttpSecurityMode.None);

      if (server.AuthenticationRequired)
      {
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
      }

      // In buffered mode WCF requires MaxBufferSize to equal MaxReceivedMessageSize, so both get
      // the same value.
      binding.MaxReceivedMessageSize = MaxMessageSize;
      binding.MaxBufferSize = MaxMessageSize;
      binding.OpenTimeout = binding.SendTimeout = binding.ReceiveTimeout = TimeSpan.FromSeconds(server.TimeoutSeconds);

      return binding;
    }
  }
}
