namespace Rendario.Mail
{
  using System.Net;

  /// <summary>
  /// The logon to the mail server; the password stays encoded until a sender asks for it.
  /// </summary>
  public class Credentials
  {
    private readonly string username;
    private readonly string encodedPassword;
    private readonly string domain;

    public Credentials(string username, string encodedPassword, string domain)
    {
      this.username = username;
      this.encodedPassword = encodedPassword;
      this.domain = domain;
    }

    public NetworkCredential GetNetworkCredential()
    {
      return new NetworkCredential(username, CryptoString.Decode(encodedPassword), domain);
    }
  }
}
