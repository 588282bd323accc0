/*
 * Adapts the shared job properties view to the job monitor window: each override answers from
 * MonitorMainWindow.Instance, taking the dispatcher from the tree's selected node and the job
 * state filter from the window's filter index. Progress pane visibility lives in
 * SingleInstance.MonitorSettings, and log message highlighting is read once from the application
 * settings in the constructor.
 */
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.UI.Core.JobMonitor
{
  internal class JobPropertiesControl : JobPropertiesView
  {
    #region Constructor

    public JobPropertiesControl()
    {
      LogMessageHighlighting = DetermineMessageHighlighting();
    }

    #endregion Constructor

    #region Methods

    #region Virtual methods from JobPropertiesView that get overriden here

    internal override void NotifySelectionChanged()
    {
      MonitorMainWindow.Instance.EnableOrDisableRemoveButtons();
    }

    /// <summary>
    /// Rows can be added only for a non-null item while a tree node carrying a TreeNodeTag is
    /// selected.
    /// </summary>
    internal override bool CanAddRow(JobViewItemTag itemTag)
    {
      return itemTag != null && (MonitorMainWindow.Instance.Tree.GetSelectedNodeTag() != null);
    }

    internal override DispatcherInformation GetSelectedNodeTagDispatcherInformation()
    {
      var nodeTag = MonitorMainWindow.Instance.Tree.GetSelectedNodeTag();
      return nodeTag == null ? null : nodeTag.DispatcherInformation;
    }

    /// <summary>
    /// Maps filter indices 0 to 5 in order onto All, Completed, Running, Queued, Failed and
    /// Cancelled; any other index falls back to all jobs.
    /// </summary>
    internal override JobStateFilter GetJobStateFilter()
    {
      switch (MonitorMainWindow.Instance.FilterIndex)
      {
        case 0: return JobStateFilter.AllJobs;
        case 1: return JobStateFilter.CompletedJobs;
        case 2: return JobStateFilter.RunningJobs;
        case 3: return JobStateFilter.QueuedJobs;
        case 4: return JobStateFilter.FailedJobs;
        case 5: return JobStateFilter.CancelledJobs;
        default: return JobStateFilter.AllJobs;
      }
    }

    internal override DispatcherStatus ViewingStatus(DispatcherInformation dispInfo)
    { 
      return dispInfo.Status;
    }

    #endregion Virtual methods from JobPropertiesView that get overriden here

    #endregion Methods

    #region Properties

    /// <summary>
    /// Reads and writes go straight to the monitor settings rather than a field, so every reader
    /// sees the same value.
    /// </summary>
    protected internal override bool ShowProgressPane
    {
        get { return SingleInstance.MonitorSettings.ShowProgressPane; }
        set { SingleInstance.MonitorSettings.ShowProgressPane = value; }
    }

    #endregion Properties

    #region Static Methods

    /// <summary>
    /// Looks the setting up by key, passing true alongside it to TryGet.
    /// </summary>
    private static bool DetermineMessageHighlighting()
    {
      return AppSettingsConfiguration.RsmUiSettings.TryGet("LogView.MessageHighlighting", true);
    }

    #endregion Static Methods
  }
}
