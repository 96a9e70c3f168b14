/*
 * Helpers for the sender tests. TestServer starts a python3 server on a free loopback port,
 * writing what it receives into a fresh temp folder, and blocks until the port accepts
 * connections. Dispose kills the process and deletes the folder. Static helpers reset the sender's
 * on-disk storage, build settings, pick free ports and poll conditions for up to 20 seconds.
 * TestLogger collects log lines so tests can wait for one.
 */
namespace Rendario.Mail.Tests
{
  using System;
  using System.Collections.Concurrent;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;

  /// <summary>
  /// A server process of the tests on a free loopback port, writing what it receives to a folder.
  /// </summary>
  public sealed class TestServer : IDisposable
  {
    private readonly Process process;

    private TestServer(string arguments)
    {
      Port = FreePort();
      Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      // {0} in the argument template becomes the port and {1} the output folder. python3 is
      // started directly, without a shell.
      process = Process.Start(new ProcessStartInfo("/usr/bin/python3", String.Format(arguments, Port, Folder)) { UseShellExecute = false });

      // A SocketException means the server is not listening yet; polling continues until a connect
      // succeeds or WaitUntil times out.
      WaitUntil(() =>
      {
        try
        {
          using (new TcpClient("127.0.0.1", Port)) return true;
        }
        catch (SocketException)
        {
          return false;
        }
      });
    }

    public int Port { get; private set; }

    public string Folder { get; private set; }

    public static TestServer StartSmtp()
    {
      // -n skips aiosmtpd's setuid, -l sets the listen address, and -c selects the Mailbox
      // handler, which writes a maildir at the folder.
      return new TestServer("-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox {1}");
    }

    public static TestServer StartExchange(string credentials)
    {
      // The stub script is found relative to the test output directory, five folders up.
      string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/exchange-server.py");
      return new TestServer(stub + " --port {0} --out {1} " + credentials);
    }

    /// <summary>
    /// Mail settings for a server at localhost:port, with nothing in the storage.
    /// </summary>
    public static SenderMailSettings MailSettings(int port)
    {
      // Creates the attachment folder, then deletes the job file and every attachment copy, so
      // each test starts with an empty queue.
      Directory.CreateDirectory(SenderConfigurator.GetAttachmentFilesFolder());
      File.Delete(SenderConfigurator.GetCurrentMailFileName());
      Array.ForEach(Directory.GetFiles(SenderConfigurator.GetAttachmentFilesFolder()), File.Delete);

      return new SenderMailSettings
      {
        From = "service@example.com",
        EncodedServerAddress = Convert.ToBase64String(Encoding.UTF8.GetBytes("localhost")),
        ServerPort = port,
        TimeoutSeconds = 10
      };
    }

    public static int FreePort()
    {
      // Port 0 lets the system choose a free port, which is read back and released.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static void WaitUntil(Func<bool> condition)
    {
      // Checks the condition first and then every 100 ms, throwing TimeoutException once more than
      // 20 seconds have passed.
      for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
      {
        if (watch.Elapsed.TotalSeconds > 20)
        {
          throw new TimeoutException();
        }
      }
    }

    /// <summary>
    /// Waits for count files in the subfolder and returns their text.
    /// </summary>
    public string[] WaitForFiles(string subfolder, int count)
    {
      string folder = Path.Combine(Folder, subfolder);
      WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length >= count);
      Thread.Sleep(200);
      // Returns the file texts oldest first by last write time.
      return Directory.GetFiles(folder).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText).ToArray();
    }

    public void Dispose()
    {
      // Waiting for exit ensures the process has ended before its folder is deleted.
      process.Kill();
      process.WaitForExit();
      if (Directory.Exists(Folder))
      {
        Directory.Delete(Folder, true);
      }
    }
  }

  /// <summary>
  /// Keeps the log lines of the service for the tests to look for.
  /// </summary>
  public class TestLogger : ILogger
  {
    public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

    public void Log(LogCategory category, string format, params object[] args)
    {
      // Formats only when arguments are given, so a message containing braces and no arguments is
      // not passed to String.Format, which could throw.
      Lines.Enqueue(args.Length == 0 ? format : String.Format(format, args));
    }

    public void LogError(LogCategory category, string message)
    {
      Lines.Enqueue(message);
    }

    public void WaitFor(string text)
    {
      // Lines may be added from the service's threads; this polls until any line contains the
      // text, or times out after 20 seconds.
      TestServer.WaitUntil(() => Lines.Any(line => line.Contains(text)));
    }
  }
}
