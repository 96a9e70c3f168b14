namespace Rendario.Mail
{
  using System;
  using System.Text;

  public static class CryptoString
  {
    /// <summary>
    /// Decodes a Base64-encoded UTF-8 value; a malformed value throws.
    /// </summary>
    public static string Decode(string value)
    {
      return Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
  }
}
