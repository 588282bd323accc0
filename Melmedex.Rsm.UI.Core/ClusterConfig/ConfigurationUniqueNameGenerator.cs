/*
 * Produces names for cluster configurations and configured queues that do not collide with names
 * already known to the shared AsyncConfigurationGetter, and optionally with one configuration
 * proxy being edited. Every public path funnels into DetermineUniqueName, which takes a base name
 * and a name-exists predicate (CheckConfigurationNameExists or CheckQueueNameExists) and appends a
 * rising " (n)" suffix until the predicate reports the name free. Base names for new or duplicated
 * items come from localized strings cached in static fields on first use. The static helpers build
 * a throwaway generator without a proxy and dispose it after one lookup.
 */
using System;
using System.Linq;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
  internal class ConfigurationUniqueNameGenerator : IDisposable
  {
    private AsyncConfigurationGetter _configGetter;
	private ClusterConfigurationProxy _configProxy;

    // Keep a cached copy of these locale strings since the GetLocalized...() methods call Message.Format() every time they are invoked
    private static string _configurationNewName = null;
    private static string _queueNewName = null;
    private static string _duplicateSuffix = null;

    #region Public Static Methods

	/// <summary>
	/// Because no proxy is passed, the name is checked against the getter's configuration names
	/// alone; the result is the name itself when free, otherwise its first free " (n)" variant.
	/// </summary>
	public static string GetUniqueReplacementConfigurationName(string nameToCheckForUniqueness)
	{
      using (var generator = new ConfigurationUniqueNameGenerator())
      {
        return generator.DetermineConfigurationUniqueName(nameToCheckForUniqueness);
      }
	}

    /// <summary>
    /// Queue counterpart of the method above; a caller can test uniqueness by comparing the result
    /// with its argument, since an unchanged return means no clash.
    /// </summary>
    public static string GetUniqueReplacementQueueName(string nameToCheckForUniqueness)
    {
      using (var generator = new ConfigurationUniqueNameGenerator())
      {
        return generator.DetermineQueueUniqueName(nameToCheckForUniqueness);
      }
    }

    #endregion Public Static Methods

    /// <summary>
    /// <param name="configProxy">This param should only be specified if you are editing an existing ClusterConfiguration
    /// or queue AND you want to ensure the name you are checking doesn't conflict with the existing configuration or queue.
    /// That is, when editing an existing configuration or queue, supply it's ClusterConfigurationProxy.</param>
    /// </summary>
    public ConfigurationUniqueNameGenerator(ClusterConfigurationProxy configProxy = null)
    {
      // Every generator uses the same getter instance, so answers reflect whatever names it
      // currently knows.
      _configGetter = AsyncConfigurationGetter.Instance;
      _configProxy = configProxy;
    }

    #region Public Instance Methods

    public string DetermineConfigurationUniqueNewName()
	{
      return DetermineConfigurationUniqueName(GetConfigurationNewName());
    }

	/// <summary>
	/// Builds "&lt;name&gt;&lt;copy suffix&gt;" from the original, reusing rather than stacking an
	/// existing copy suffix, then makes that name unique.
	/// </summary>
	public string DetermineConfigurationUniqueDuplicateName(string origName)
	{
      return DetermineConfigurationUniqueName(DetermineOriginalWithDuplicateSuffixName(origName));
    }

    public string DetermineQueueUniqueNewName()
    {
      return DetermineQueueUniqueName(GetQueueNewName());
    }

    public string DetermineQueueUniqueDuplicateName(string origName)
    {
      return DetermineQueueUniqueName(DetermineOriginalWithDuplicateSuffixName(origName));
    }

    public string DetermineConfigurationUniqueName(string startName)
    {
      return DetermineUniqueName(startName, CheckConfigurationNameExists);
    }

    public string DetermineQueueUniqueName(string startName)
    {
      return DetermineUniqueName(startName, CheckQueueNameExists);
    }

    #endregion Public Instance Methods

    #region Private Instance Methods

    /// <summary>
    /// A name counts as taken if the getter knows it, or, when a proxy was supplied, if it equals
    /// the proxy's display name exactly; the comparison is ordinal, so a case difference makes a
    /// different name.
    /// </summary>
    private bool CheckConfigurationNameExists(string name)
    {
      if (_configGetter.HasClusterConfigurationName(name))
      {
        return true;
      }

      if (_configProxy == null)
      {
        return false;
      }

      return _configProxy.DisplayName.Equals(name, StringComparison.Ordinal);
    }

    private bool CheckQueueNameExists(string name)
    {
      if (_configGetter.HasConfiguredQueueName(name))
      {
        return true;
      }

      if (_configProxy == null)
      {
        return false;
      }

      // Compares against each queue the proxy returns, ordinally and case-sensitively; any match
      // marks the name as taken.
      var configuredQueues = _configProxy.GetQueues(true);
      return configuredQueues.Any(configuredQueue => configuredQueue.ConfigurationQueue.Name.Equals(name, StringComparison.Ordinal));
    }

    #endregion Private Instance Methods

    #region Private Static Methods

    /// <summary>
    /// The bare start name is tried first, then suffix numbers from 1 upward. Example: with "RSM
    /// Queue" and "RSM Queue (1)" taken, the checks go "RSM Queue" (taken), "RSM Queue (1)"
    /// (taken), "RSM Queue (2)" (free), and "RSM Queue (2)" is returned.
    /// </summary>
    private static string DetermineUniqueName(string startName, Func<string, bool> checkIfNameExists)
    {
      int i = 0;
      var suffixString = "";
      while (checkIfNameExists(startName + suffixString))
      {
        suffixString = String.Format(" ({0})", ++i);
      }
      return startName + suffixString;
    }

    /// <summary>
    /// Cuts the name at the last occurrence of the localized copy suffix and re-appends it, so
    /// copies of copies do not pile up suffixes. With the suffix " - Copy": "Foo" gives "Foo -
    /// Copy", and "Foo - Copy (2)" is cut to "Foo" and also gives "Foo - Copy". Anything after the
    /// last suffix is dropped.
    /// </summary>
    private static string DetermineOriginalWithDuplicateSuffixName(string origName)
    {
      int suffixIndex = origName.LastIndexOf(GetDuplicateSuffix(), StringComparison.Ordinal);
      string strippedOrigName = suffixIndex < 0 ? origName : origName.Substring(0, suffixIndex);

      return strippedOrigName + GetDuplicateSuffix();
    }

    #region Cached Message.Format() results

    /// <summary>
    /// The ?? assignment fills the static cache on the first call and returns the cached text on
    /// later calls.
    /// </summary>
    private static string GetConfigurationNewName()
    {
      return _configurationNewName ?? (_configurationNewName = UiHelper.FixLocalizedString(Message.Format("New Cluster Configuration")));
    }

    private static string GetQueueNewName()
    {
      var numericalSuffixLocalizedMessages = new[]
      {
        // Don't really need these messages, just so they are extracted
        Message.Format("New Configured Queue"),
        Message.Format("New RSM Queue")
      };
      
      return _queueNewName ?? (_queueNewName = UiHelper.FixLocalizedString(Message.Format("RSM Queue")));
    }

    #endregion Cached Message.Format() results

    #region Cached Localized Short Duplicate Suffix Methods

    private static string GetDuplicateSuffix()
    {
      return _duplicateSuffix ?? (_duplicateSuffix = UiHelper.FixLocalizedString(Message.Format(" - Copy")));
    }

    #endregion Cached Localized Short Duplicate Suffix Methods

    #endregion Private Static Methods

    #region IDisposable Methods

    /// <summary>
    /// Only drops the getter and proxy references; any lookup on this instance afterwards fails
    /// with a NullReferenceException on the cleared getter.
    /// </summary>
    public void Dispose()
    {
      _configGetter = null;
      _configProxy = null;
      GC.SuppressFinalize(this);
    }

    #endregion IDisposable Methods
  }
}
