namespace Rendario.Mail
{
  using System;

  /// <summary>
  /// A mail ready to send: the sender, the recipients, the subject and the body.
  /// </summary>
  public class MailMessage
  {
    public MailMessage(string from, Recipient[] to, string subject, MessageBodyFormat bodyFormat, string body)
    {
      From = from;
      Recipients = to;
      Subject = subject;
      BodyFormat = bodyFormat;
      Body = body;
    }

    public string From { get; private set; }

    public Recipient[] Recipients { get; private set; }

    /// <summary>
    /// The recipients' addresses as one line of text.
    /// </summary>
    public string To
    {
      get { return String.Join(", ", Array.ConvertAll(Recipients, recipient => recipient.Address)); }
    }

    public string Subject { get; private set; }

    public MessageBodyFormat BodyFormat { get; private set; }

    public string Body { get; private set; }
  }
}
