/*
 * Shows a labelled drop-down of cluster scheduler types and writes the chosen type back to a
 * cluster configuration proxy. Names for all ten cluster indexes are built first, and the combo
 * box shows a subset: the none, custom and XML-RPC entries may be left out, and the list may stop
 * early, depending on application configuration and the proxy's current index. The three skip
 * fields record which entries were left out. They convert between combo box position and cluster
 * index in both directions: construction subtracts them to select the current type, and
 * SelectedClusterTypeIndex adds them back. When the user picks a different entry, the handler
 * stores the converted index in the proxy and then calls the optional callback.
 */
using System;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using static Melmedex.UI.Toolkit.Drawing.Graphics;

namespace Melmedex.Rsm.UI.Core.Panels
{
    internal class ClusterTypePanel : TableLayoutPanel
    {
        /// <summary>
        /// Positions in the full type list; entries can only be dropped at these positions, which
        /// is why the index conversions compare against them.
        /// </summary>
        private const int CustomClusterIndex = 7;
        private const int XmlRpcClusterIndex = 8;
        private const int PortalClusterIndex = 9;

        private readonly ClusterConfigurationProxy _clusterConfigurationProxy;
        private readonly Action _callback;
        private readonly string[] _clusterTypes = new string[10];

        /// <summary>
        /// Each skip field is 0 or 1, and is 1 when its entry is absent from the combo box.
        /// </summary>
        private int _skipNoneClusterIndex;
        private int _skipCustomClusterIndex;
        private int _skipXmlRpcClusterIndex;
        private readonly string _noneClusterText;

        // The TableLayout row heights, and panel width are based on these values
        private int _rowHeight = 28;

        private Label _clusterTypeLabel;
        private ComboBox _clusterTypeComboBox;
        
        private int _selectedClusterTypeIndex;

        #region Public

        public ClusterTypePanel(ClusterConfigurationProxy clusterConfigurationProxy) : this(clusterConfigurationProxy, null)
        {
        }

        public ClusterTypePanel(ClusterConfigurationProxy clusterConfigurationProxy, Action callback) : this(clusterConfigurationProxy, callback, "")
        {
        }

        public ClusterTypePanel(ClusterConfigurationProxy clusterConfigurationProxy, Action callback, string noneClusterText , int minLabelWidth = 0)
        {
            _noneClusterText = noneClusterText;
            _clusterConfigurationProxy = clusterConfigurationProxy;
            _callback = callback;
            InitializeComponent(minLabelWidth);
        }

        public int SelectedClusterTypeIndex
        {
            get
            {
                // Example: with none, custom and XML-RPC all hidden, combo position 6 becomes 7,
                // then 8 at the custom check, then 9 at the XML-RPC check.
                var index = _selectedClusterTypeIndex + _skipNoneClusterIndex;
                index = index < CustomClusterIndex ? index : index + _skipCustomClusterIndex;
                index = index < XmlRpcClusterIndex ? index : index + _skipXmlRpcClusterIndex;
                return index;
            }
        }

        // The panel's height and width to use
        public Size PanelSize { get; private set; }

        // The label width used to layout the two panels
        public int LabelWidth { get; private set; }

        #endregion Public

        #region Initialization

        /// <summary>
        /// The label column is the larger of minLabelWidth and the measured label text, and
        /// LabelWidth reports that value.
        /// </summary>
        private void InitializeComponent(int minLabelWidth)
        {
            var label = Message.Format("Cluster type");
            var tooltip = Message.Format("Selects the type of job scheduling system used to manage your cluster.");
            _clusterTypeLabel = new Label(label) {Alignment = Alignment.Center, ToolTipText=tooltip};
            
            var labelSize = _clusterTypeLabel.Text.TextSize(_clusterTypeLabel.Font);

            if (minLabelWidth < labelSize.Width)
                minLabelWidth = (int)labelSize.Width;
            LabelWidth = minLabelWidth;

            if (_rowHeight < labelSize.Height)
                _rowHeight = (int)labelSize.Height;

            for (var index = 0; index < 10; index++)
                _clusterTypes[index] = ClusterTypes.LongDisplayName(index);

            if (!string.IsNullOrEmpty(_noneClusterText))
                _clusterTypes[0] = _noneClusterText;
            else if (_noneClusterText == null) // empty = show none, null = don't show none-cluster-type
                _skipNoneClusterIndex = 1;

            var clusterTypeComboWidth = CreateClusterTypeComboBox();

            Columns.Add(TableLayoutSizeType.Absolute, minLabelWidth);
            Columns.Add(TableLayoutSizeType.Absolute, clusterTypeComboWidth);
            Columns.Add(TableLayoutSizeType.Relative, 100);

            // Repeated use of Relative 50 provides 
            // vertical spacing between rows
            Rows.Add(TableLayoutSizeType.Relative, 50);
            Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
            Rows.Add(TableLayoutSizeType.Relative, 50);

            Controls.Add(_clusterTypeLabel, 1, 0);
            Controls.Add(_clusterTypeComboBox, 1, 1);

            PanelSize = new Size(minLabelWidth + clusterTypeComboWidth + 16, _rowHeight + 4);
        }

        // Grow the cluster type combo box as appropriate for the UI
        private int CreateClusterTypeComboBox()
        {
            _clusterTypeComboBox = new ComboBox { ToolTipText = _clusterTypeLabel.ToolTipText } ;
            var widestIndex = 0;
            var maxWidth = 0;
            
            if (_skipNoneClusterIndex == 0)
            {
                // Widths are compared by character count here; only the longest string found this
                // way is measured in pixels below.
                maxWidth = _clusterTypes[0].Length;
                _clusterTypeComboBox.AddItem(_clusterTypes[0]);
            }

            _selectedClusterTypeIndex = _clusterConfigurationProxy.ClusterIndex;

            // The custom entry stays listed while it is the current type, even when custom
            // clusters are disabled, so the selection below still has an entry to point to.
            if (!_clusterConfigurationProxy.EnableCustomCluster && _selectedClusterTypeIndex != CustomClusterIndex)
                _skipCustomClusterIndex = 1;

            var lastClusterIndex = CustomClusterIndex;
            
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                // Development mode lists every type up to the portal with nothing skipped.
                lastClusterIndex = PortalClusterIndex;
            }
            else
            {
                if (ApplicationConfiguration.EnableXmlRpcInProcConnection || _selectedClusterTypeIndex == XmlRpcClusterIndex)
                    lastClusterIndex = XmlRpcClusterIndex;

                if (ApplicationConfiguration.EnablePortalAsClusterFeature || _selectedClusterTypeIndex == PortalClusterIndex)
                {
                    // The portal entry follows XML-RPC, so when XML-RPC is not included it is
                    // skipped rather than ending the list before the portal.
                    if (lastClusterIndex != XmlRpcClusterIndex)
                        _skipXmlRpcClusterIndex = 1;
                    lastClusterIndex = PortalClusterIndex;
                }
            }
            
            for (var i = 1; i <= lastClusterIndex; i++)
            {
                if (i == CustomClusterIndex && _skipCustomClusterIndex != 0)
                    continue;
                if (i == XmlRpcClusterIndex && _skipXmlRpcClusterIndex != 0)
                    continue;

                _clusterTypeComboBox.AddItem(_clusterTypes[i]);
                var length = _clusterTypes[i].Length;
                if (maxWidth < length)
                {
                    maxWidth = length;
                    widestIndex = i;
                }
            }

            var itemSize = MeasureStringWithNonspecificGraphics(_clusterTypes[widestIndex], _clusterTypeComboBox.Font);
            // Padding of 16 is added here and again on return, 32 in total beyond the text width.
            var width = (int) itemSize.Width + 16;
            var height = (int) itemSize.Height + 8;

            if (_rowHeight < height)
                _rowHeight = height;

            // Converts the proxy's index to a combo position, the reverse of
            // SelectedClusterTypeIndex; index 9 with all three entries hidden gives 9 - 1 - 1 - 1
            // = 6. An index of 0 is used unchanged.
            if (_selectedClusterTypeIndex > 0)
            {
                if (_selectedClusterTypeIndex >= CustomClusterIndex)
                    _selectedClusterTypeIndex -= _skipCustomClusterIndex;
                if (_selectedClusterTypeIndex >= XmlRpcClusterIndex)
                    _selectedClusterTypeIndex -= _skipXmlRpcClusterIndex;
                _selectedClusterTypeIndex -= _skipNoneClusterIndex;
            }
            _clusterTypeComboBox.SelectedIndex = _selectedClusterTypeIndex;
            _clusterTypeComboBox.SelectionChanged += clusterTypeComboBox_SelectionChanged;
            return width + 16;
        }
 
        #endregion Initialization

        #region Event Handlers

        private void clusterTypeComboBox_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            var comboBox = sender as ComboBox;

            // Events that disagree with the combo's current selection, or repeat the stored
            // position, return early, so the proxy and callback are touched only on an actual
            // change.
            if (comboBox == null
                || comboBox.SelectedIndex != args.Index
                || _selectedClusterTypeIndex == args.Index)
                return;

            _selectedClusterTypeIndex = args.Index;

            // The property converts the new combo position back to a cluster index before it is
            // stored.
            _clusterConfigurationProxy.ClusterIndex = SelectedClusterTypeIndex;
            
            // call any enclosing refresh method
            if (_callback != null)
                _callback();
        }

        #endregion Event Handlers
    }
}
