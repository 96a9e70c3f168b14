namespace Rendario.Mail
{
  using System;
  using System.IO;
  using System.ServiceModel;
  using System.Xml.Serialization;

  /// <summary>
  /// Starts the service from a settings file, the one given or SenderSettings.xml beside the
  /// program, and runs it until a line is read from the standard input.
  /// </summary>
  public static class Program
  {
    private const int StopTimeoutMilliseconds = 30000;

    public static void Main(string[] args)
    {
      SenderSettings settings;
      string settingsFileName = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SenderSettings.xml");
      using (var reader = File.OpenText(settingsFileName))
      {
        settings = (SenderSettings)new XmlSerializer(typeof(SenderSettings)).Deserialize(reader);
      }

      var mailLogger = new MailTextLogger(File.AppendText(Path.Combine(SenderConfigurator.GetStorageFolder(), "MailLog.txt")));
      var service = new SenderContractService(settings.MailSettings, new TextLogger(Console.Out), mailLogger);
      var host = new ServiceHost(service);
      host.ConfigureEndpoint<SenderContractService>(settings);
      host.Open();
      service.Start();

      Console.WriteLine("Listening at {0}. Press Enter to stop.", host.Description.Endpoints[0].Address);
      Console.ReadLine();

      host.Close();
      service.Stop(StopTimeoutMilliseconds);
      mailLogger.Close();
    }
  }
}
