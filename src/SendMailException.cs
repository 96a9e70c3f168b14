namespace Rendario.Mail
{
  using System;

  /// <summary>
  /// A sender could not send a mail; the category decides whether and when it is tried again.
  /// </summary>
  public class SendMailException : Exception
  {
    public SendMailException(SendMailErrorCategory category, Exception innerException)
      : base(innerException.Message, innerException)
    {
      Category = category;
    }

    public SendMailErrorCategory Category { get; private set; }

    public string CategoryString
    {
      get
      {
        switch (Category)
        {
          case SendMailErrorCategory.Connection:
            return "could not connect to the mail server";

          case SendMailErrorCategory.Authentication:
            return "the mail server refused the logon";

          case SendMailErrorCategory.FailedRecipient:
            return "the mail server refused a recipient";

          default:
            return "unknown send error";
        }
      }
    }
  }
}
