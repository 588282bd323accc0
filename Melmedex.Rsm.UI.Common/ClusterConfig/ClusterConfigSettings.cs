/*
 * Holds the Cluster Configuration dialog's UI state: tree node expansion, test client directories,
 * the custom cluster switch and the splitter position. It is saved to and loaded from one settings
 * file through the UiSettings base, and the static constructor works out that file's path once.
 * CopyNonBaseSettingsTo moves these fields into another instance, and Clone makes a shallow copy.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// UI settings of the Cluster Configuration dialog box. Use <see cref="ClusterConfigSettings.Load"/> to load the settings
    /// or <see cref="ClusterConfigSettings.Clone"/> to get a copy of the current settings.
    /// </summary>
    [Serializable]
    public class ClusterConfigSettings : UiSettings, ICloneable
    {
        /// <summary>
        /// Turned into a full path only once, by the static constructor.
        /// </summary>
        private const string ClusterConfigSettingsFileName = "ClusterConfigSettings.xml";

        private bool _expandClustersNode;
        private bool _expandQueuesNode;

        /// <summary>
        /// These lists have no setters, so callers and CopyNonBaseSettingsTo change their contents
        /// in place.
        /// </summary>
        private readonly List<string> _expandedClusterNodes;
        private readonly List<string> _testClientDirectories;
        private int _maxNumberOfTestClientDirectories;
        private bool _enableCustomCluster;

        private float _verticalSplitterPercent;
        private static readonly string SettingsFilePath;

        #region Constructor

        /// <summary>
        /// Defaults for a new instance: both root nodes collapsed, up to 10 test client
        /// directories, custom cluster enabled and the splitter at 0.21.
        /// </summary>
        public ClusterConfigSettings()
        {
            _expandClustersNode = false;
            _expandQueuesNode = false;
            _expandedClusterNodes = new List<string>();
            _testClientDirectories = new List<string>();
            _maxNumberOfTestClientDirectories = 10;
            _enableCustomCluster = true;
            _verticalSplitterPercent = 0.21f;
        }

        /// <summary>
        /// Runs once before the type is first used, so every instance saves to and loads from the
        /// same path.
        /// </summary>
        static ClusterConfigSettings()
        {
            SettingsFilePath = DetermineSettingsFilePath(ClusterConfigSettingsFileName);
        }

        #endregion

        #region Serialization/Deserialization

        /// <summary>
        /// Saves this setup into the default location.
        /// </summary>
        public void Save()
        {
            // GetType() passes the runtime type, so a derived class is saved as its own type.
            Save(GetType(), SettingsFilePath);
        }

        /// <summary>
        /// Loads UI settings from the default location.
        /// </summary>
        public bool Load()
        {
            return Load(GetType(), SettingsFilePath);
        }

        /// <summary>
        /// A target that is not ClusterConfigSettings is ignored. List entries are appended to the
        /// target's lists, so entries it already holds remain.
        /// </summary>
        public override void CopyNonBaseSettingsTo(UiSettings uiSettings)
        {
            if (!(uiSettings is ClusterConfigSettings clusterSettings))
                return;
            clusterSettings.ExpandClustersNode = _expandClustersNode;
            clusterSettings.ExpandQueuesNode = _expandQueuesNode;
            clusterSettings.ExpandedClusterNodes.AddRange(_expandedClusterNodes);
            clusterSettings.TestClientDirectories.AddRange(_testClientDirectories);
            clusterSettings.MaxNumberOfTestClientDirectories = _maxNumberOfTestClientDirectories;
            clusterSettings.EnableCustomCluster = _enableCustomCluster;
            clusterSettings.VerticalSplitterPercent = _verticalSplitterPercent;
        }

        #endregion

        #region Properties

        public bool ExpandClustersNode
        {
            get
            {
                return _expandClustersNode;
            }
            set
            {
                _expandClustersNode = value;
            }
        }

        public bool ExpandQueuesNode
        {
            get
            {
                return _expandQueuesNode;
            }
            set
            {
                _expandQueuesNode = value;
            }
        }

        /// <summary>
        /// Names of the expanded cluster nodes
        /// </summary>
        public List<string> ExpandedClusterNodes
        {
            get
            {
                return _expandedClusterNodes;
            }
        }

        public List<string> TestClientDirectories
        {
            get
            {
                return _testClientDirectories;
            }
        }

        public int MaxNumberOfTestClientDirectories
        {
            get
            {
                return _maxNumberOfTestClientDirectories;
            }
            set
            {
                // Zero or negative values are ignored and the previous value stays; for example,
                // setting 0 on a new instance leaves 10.
                if (value > 0)
                    _maxNumberOfTestClientDirectories = value;
            }
        }

        public bool EnableCustomCluster
        {
            get
            {
                return _enableCustomCluster;
            }
            set
            {
                _enableCustomCluster = value;
            }
        }

        /// <summary>
        /// This is the position of the vertical splitter (separating
        /// the tree on the left from the items on the right) in the
        /// Cluster Configuration dialog box.
        /// </summary>
        public float VerticalSplitterPercent
        {
            get
            {
                return _verticalSplitterPercent;
            }
            set
            {
                _verticalSplitterPercent = value;
            }
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone copies the value fields, while both list fields of the copy refer to the
        /// same list instances as this object, so list changes show in both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        #endregion
    }
}
