/*
 * Holds three polling intervals in milliseconds, one each for wait-for-completion,
 * wait-for-running and monitoring. They are either supplied directly or, through CreateDefault,
 * read from the client application settings.
 */
namespace Melmedex.Rsm.Client.Core
{
  using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

  public class ClientPollingDefaults
  {
    /// <summary>
    /// Values are stored as given, with no range checks, so zero or negative intervals pass
    /// through.
    /// </summary>
    public ClientPollingDefaults(
      int interactionClientWaitForCompletionMillisecondsPollFrequency,
      int interactionClientWaitForRunningMillisecondsPollFrequency,
      int monitorMillisecondsPollFrequency)
    {
      this.InteractionClientWaitForCompletionMillisecondsPollFrequency =
        interactionClientWaitForCompletionMillisecondsPollFrequency;
      this.InteractionClientWaitForRunningMillisecondsPollFrequency =
        interactionClientWaitForRunningMillisecondsPollFrequency;
      this.MonitorMillisecondsPollFrequency = monitorMillisecondsPollFrequency;
    }

    /// <summary>
    /// Private setters mean the three intervals are fixed once the constructor has run.
    /// </summary>
    public int InteractionClientWaitForCompletionMillisecondsPollFrequency { get; private set; }

    public int InteractionClientWaitForRunningMillisecondsPollFrequency { get; private set; }

    public int MonitorMillisecondsPollFrequency { get; private set; }

    /// <summary>
    /// Each call reads all three setting keys again through ClientSettings.Get&lt;int&gt; and
    /// returns a new instance. Nothing is cached between calls.
    /// </summary>
    public static ClientPollingDefaults CreateDefault()
    {
      var interactionClientWaitForCompletionMillisecondsPollFrequency =
        AppSettingsConfiguration.ClientSettings.Get<int>("NewArch.DefaultWaitForCompletionStatusPollFrequencyInMilliseconds");
      var interactionClientWaitForRunningMillisecondsPollFrequency =
        AppSettingsConfiguration.ClientSettings.Get<int>("NewArch.DefaultWaitForRunningStatusPollFrequencyInMilliseconds");
      var monitorMillisecondsPollFrequency =
        AppSettingsConfiguration.ClientSettings.Get<int>("NewArch.DefaultMonitorPollFrequencyInMilliseconds");
      return new ClientPollingDefaults(interactionClientWaitForCompletionMillisecondsPollFrequency, interactionClientWaitForRunningMillisecondsPollFrequency, monitorMillisecondsPollFrequency);
    }
  }
}
