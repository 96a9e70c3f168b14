namespace Rendario.Mail
{
  /// <summary>
  /// Which signal ended a worker thread's wait.
  /// </summary>
  public enum Signaled
  {
    Stop,
    WakeUp
  }
}
