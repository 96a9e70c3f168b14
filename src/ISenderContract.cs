namespace Rendario.Mail
{
  using System.ServiceModel;

  /// <summary>
  /// What clients call: send a mail now, queue one for the worker thread, or ask whether the
  /// service is free.
  /// </summary>
  [ServiceContract]
  public interface ISenderContract
  {
    [OperationContract]
    SendResult SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments);

    [OperationContract]
    bool IsReady();

    [OperationContract]
    SendResult SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments);
  }
}
