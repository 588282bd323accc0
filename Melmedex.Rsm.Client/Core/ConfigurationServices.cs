/*
 * Static entry point for creating IConfigurationServices instances in auto, portal, limited-portal
 * or RSM mode. Every method forwards to one shared ModePicker. The picker is built at type
 * initialisation with three creation delegates from ConfigurationServicesAdvanced, so callers
 * never handle the picker itself.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Common;
  using Melmedex.Rsm.Client.Core.Advanced;
  using Melmedex.Rsm.Client.Core.Data.Runtime;

  public static class ConfigurationServices
  {
    /// <summary>
    /// One picker instance serves all calls. It is created when the static field is initialised,
    /// before any factory method runs.
    /// </summary>
    private static ModePicker<IConfigurationServices> _picker = CreateDefaultPicker();

    public static IConfigurationServices CreateAuto(IClientRequirements requirements)
    {
      return _picker.CreateAuto(requirements);
    }

    public static IConfigurationServices CreateAuto(IPersistableId id)
    {
      return _picker.CreateAuto(id);
    }

    public static IConfigurationServices CreateAuto(string id)
    {
      return _picker.CreateAuto(id);
    }

    public static IConfigurationServices CreatePortal(string existingPortalConnectionName)
    {
      return _picker.CreatePortal(existingPortalConnectionName);
    }

    /// <summary>
    /// new Uri throws UriFormatException on a malformed url and ArgumentNullException on null,
    /// before the picker is reached.
    /// </summary>
    public static IConfigurationServices CreatePortal(string url, string userName, string password, string workspace,
      string connectionName)
    {
      return CreatePortal(new Uri(url), userName, password, workspace, connectionName);
    }

    public static IConfigurationServices CreatePortal(Uri uri, string userName, string password, string workspace,
      string connectionName)
    {
      return _picker.CreatePortal(uri, userName, password, workspace, connectionName);
    }

    public static IConfigurationServices CreatePortalLimited()
    {
      return _picker.CreatePortalLimited();
    }

    public static IConfigurationServices CreateRsm()
    {
      return _picker.CreateRsm();
    }

    /// <summary>
    /// Passes the native, Ekm and XmlRpc creation methods as delegates, so the picker can build
    /// whichever implementation it selects.
    /// </summary>
    private static ModePicker<IConfigurationServices> CreateDefaultPicker()
    {
      return new ModePicker<IConfigurationServices>(
        ConfigurationServicesAdvanced.CreateNative, ConfigurationServicesAdvanced.CreateEkm, ConfigurationServicesAdvanced.CreateXmlRpc);
    }
  }
}
