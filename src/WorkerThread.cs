namespace Rendario.Mail
{
  using System.Threading;

  /// <summary>
  /// A background thread with a stop signal that stays set until reset and a wake-up signal that
  /// each wait consumes. Start makes a new thread each time, so it may run again after a stop.
  /// </summary>
  public class WorkerThread
  {
    private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
    private readonly AutoResetEvent wakeUpEvent = new AutoResetEvent(false);
    private ThreadStart threadStart;
    private Thread thread;

    protected void PrepareToStart(ThreadStart start)
    {
      threadStart = start;
    }

    protected void Start()
    {
      thread = new Thread(threadStart);
      thread.IsBackground = true;
      thread.Start();
    }

    protected void ResetStop()
    {
      stopEvent.Reset();
    }

    protected void SetStop()
    {
      stopEvent.Set();
    }

    protected bool Join(int millisecondsTimeout)
    {
      return thread.Join(millisecondsTimeout);
    }

    protected void Abort()
    {
      thread.Abort();
    }

    protected void WakeUp()
    {
      wakeUpEvent.Set();
    }

    /// <summary>
    /// Waits for either signal; a stop wins when both are set.
    /// </summary>
    protected Signaled WaitStopOrWakeUp()
    {
      return WaitHandle.WaitAny(new WaitHandle[] { stopEvent, wakeUpEvent }) == 0 ? Signaled.Stop : Signaled.WakeUp;
    }

    /// <summary>
    /// True when a stop came within the time.
    /// </summary>
    protected bool WaitStopped(int millisecondsTimeout)
    {
      return stopEvent.WaitOne(millisecondsTimeout);
    }

    protected void WaitStopped()
    {
      stopEvent.WaitOne();
    }
  }
}
