/*
 * Carries a call's OperationResult and error text across the WCF contract in two private data
 * members. The Exception passed to the third constructor has no DataMember, so it stays on the
 * service side.
 */
namespace Rendario.Mail
{
  using System;
  using System.Runtime.Serialization;

  /// <summary>
  /// The outcome of a call and its error text; the exception itself stays in the service.
  /// </summary>
  [DataContract]
  public class SendResult
  {
    [DataMember]
    private OperationResult result;

    [DataMember]
    private string errorMessage;

    public SendResult(OperationResult result)
      : this(result, (string)null)
    {
    }

    public SendResult(OperationResult result, string errorMessage)
    {
      this.result = result;
      this.errorMessage = errorMessage;
    }

    /// <summary>
    /// Takes the error text from exception.Message, so a null exception throws before any field is
    /// set.
    /// </summary>
    public SendResult(OperationResult result, Exception exception)
      : this(result, exception.Message)
    {
      Exception = exception;
    }

    public static SendResult Success()
    {
      return new SendResult(OperationResult.Success);
    }

    public bool Succeeded
    {
      get { return result == OperationResult.Success; }
    }

    public string ErrorMessage
    {
      get { return errorMessage; }
    }

    public Exception Exception { get; private set; }

    public string ResultString
    {
      get { return result.ToString(); }
    }
  }
}
