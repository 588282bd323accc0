/*
 * Shows one top-level node per dispatcher, matched by exact dispatcher name, with a TreeNodeTag
 * holding that dispatcher's latest DispatcherInformation. Populating adds nodes for new names,
 * refreshes the tags of existing ones and selects the first node if nothing is selected yet.
 * Processing a selection makes the chosen dispatcher the one AsyncJobWatcher watches and asks
 * ParentForm to refresh, so ParentForm must be set before a selection is processed.
 */
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.UI.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Utilities;

namespace Melmedex.Rsm.UI.Core.JobMonitor
{
  internal class DispatcherTree : TreeView
  {
    #region Constructor

    public DispatcherTree()
    {
      IsMultiSelectable = false;
    }

    #endregion Constructor

    #region Properties

    internal MonitorMainWindow ParentForm { private get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// The refresh option escalates from OnTreeSelection to OnDispatcherChange only when exactly
    /// one tagged node is selected and its dispatcher name differs from the one being watched.
    /// </summary>
    private void ProcessSelectionChanged()
    {
      var refreshOption = RefreshFormOption.OnTreeSelection;
      if (SelectedNodes.Count() == 1)
      {
        var node = SelectedNodes[0];
        if (node != null)
        {
          var tag = node.Tag as TreeNodeTag;
          if (tag != null)
          {
            var oldDisp = AsyncJobWatcher.WatchingDispatcher;
            AsyncJobWatcher.WatchingDispatcher = tag.DispatcherInformation.DispatcherName;

            if (AsyncJobWatcher.WatchingDispatcher != oldDisp)
            {
              refreshOption = RefreshFormOption.OnDispatcherChange;
            }
          }
        }
      }

      // The change flag is raised and the form refreshed even when the watched dispatcher stayed
      // the same.
      JobViewHelper.SomethingChanged = true;
      ParentForm.RefreshForm(refreshOption);
    }

    /// <summary>
    /// This method only adds or updates nodes, so dispatchers missing from the list keep their
    /// existing nodes.
    /// </summary>
    internal void PopulateTreeFromDispatcherInfos(IList<DispatcherInformation> dis)
    {
      foreach (var di in dis)
      {
        PopulateTreeFromDispatcherInformation(di);
      }

      // If the user hasn't selected a node of their choice yet then default to the first node.
      if (SelectedNodes.Count() == 0 && Nodes.Any())
      {
        SelectNodes(new[] { Nodes[0] });
        ProcessSelectionChanged();
      }
    }

    private void PopulateTreeFromDispatcherInformation(DispatcherInformation dispatcherInfo)
    {
      var nodeText = dispatcherInfo.DispatcherName;
      // Matches the exact dispatcher name, so each dispatcher keeps its own node.
      var node = Nodes.FirstOrDefault(n => n.Text.Equals(nodeText, StringComparison.Ordinal));
      if (node == null)
      {
        // Name and Text are both the dispatcher name, which later lookups match ordinally.
        node = new TreeNode(this) { Name = nodeText, Text = nodeText, Tag = new TreeNodeTag(TreeNodeType.Dispatcher, nodeText, dispatcherInfo) };
        Nodes.Add(node);
      }
      else
      {
        (node.Tag as TreeNodeTag).DispatcherInformation = dispatcherInfo;
      }
    }
    internal List<DispatcherInformation> GetDispatcherInfos()
    {
      // Returns each tagged node's DispatcherInformation in node order, skipping nodes whose tag
      // is null.
      return Nodes.Select(node => (TreeNodeTag)node.Tag).Where(nodeTag => nodeTag != null).Select(nodeTag => nodeTag.DispatcherInformation).ToList();
    }

    /// <summary>
    /// An unknown name is ignored; a match is selected and then handled as a selection change.
    /// </summary>
    internal void SetSelectedNode(string nodeText)
    {
      // Exact ordinal match here, as used when populating.
      var node = Nodes.FirstOrDefault(n => n.Text.Equals(nodeText, StringComparison.Ordinal));
      if(node == null)
      {
        return;
      }
      SelectNodes(new[] { node });
      ProcessSelectionChanged();
    }

    internal TreeNode GetSelectedNode()
    {
      // Returns null unless exactly one node is selected.
      if (SelectedNodes.Count() == 0 || SelectedNodes.Count() > 1)
      {
        return null;
      }
      return SelectedNodes[0];
    }

    internal TreeNodeTag GetSelectedNodeTag()
    {
      var node = GetSelectedNode();
      if (node == null)
      {
        return null;
      }
      return node.Tag as TreeNodeTag;
    }

    #endregion Methods
  }
}
