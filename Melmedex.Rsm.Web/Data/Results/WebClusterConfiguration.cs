using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Encapsulates the properties of a job container, i.e. cluster, that can be used in Web services.
    /// This is a mutable result data class
    /// </summary>
    [Serializable]
    public class WebClusterConfiguration : AbstractSerializableData
    {
        #region construction

        /// <summary>
        /// Create an instance, setting the name -- name is required for a new cluster. 
        /// Other required values are set to some kind of appropriate defaults.
        /// </summary>
        /// <param name="name">The name of the cluster configuration.</param>
        public WebClusterConfiguration(string name)
        {
            Name = name;
        }

        #pragma warning disable 0628 // IsProtected

        /// <summary>
        /// This parameter-less default constructor is needed for Xml Serialization
        /// </summary>
        public WebClusterConfiguration()
        {
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the submit host.
        /// </summary>
        /// <value>The submit host.</value>
        public string SubmitHost { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [credentials required].
        /// </summary>
        /// <value><c>true</c> if [credentials required]; otherwise, <c>false</c>.</value>
        public bool CredentialsRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is linux.
        /// </summary>
        /// <value><c>true</c> if this instance is linux; otherwise, <c>false</c>.</value>
        public bool IsLinux { get; set; }

        /// <summary>
        /// Gets or sets the type of the cluster.
        /// </summary>
        /// <value>The type of the cluster.</value>
        public string ClusterType { get; set; }

        /// <summary>
        /// Gets or sets the file transfer option.
        /// </summary>
        /// <value>The file transfer option.</value>
        public string FileTransferOption { get; set; }

        /// <summary>
        /// Gets or sets the staging directory.
        /// </summary>
        /// <value>The staging directory.</value>
        /// <remarks>Different meaning depending on <see cref="FileTransferOption"/>.  Represents either network or local staging directory.</remarks>
        public string StagingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the local scratch directory.
        /// </summary>
        /// <value>The local scratch directory.</value>
        public string LocalScratchDirectory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use SSH for linux MPI].
        /// </summary>
        /// <value><c>true</c> if [use SSH for linux MPI]; otherwise, <c>false</c>.</value>
        public bool UseSshForLinuxMpi { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [delete staging directory].
        /// </summary>
        /// <value><c>true</c> if [delete staging directory]; otherwise, <c>false</c>.</value>
        public bool DeleteStagingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the native submit options.
        /// </summary>
        /// <value>The native submit options.</value>
        public string NativeSubmitOptions { get; set; }

        /// <summary>
        /// Gets or sets the native settings.
        /// </summary>
        /// <value>The native settings.</value>
        public IEnumerable<string> NativeSettings { get; set; }

        /// <summary>
        /// Gets or sets the directory mappings.
        /// </summary>
        /// <value>The directory mappings.</value>
        public IEnumerable<string> DirectoryMappings { get; set; }
        #endregion

        #region static methods
        /// <summary>
        /// Create a WebClusterConfiguration instance based on the specified <param name="config"></param>
        /// </summary>
        /// <param name="config">The cluster configuration to convert.</param>
        /// <returns>A WebClusterConfiguration or null</returns>
        internal static WebClusterConfiguration JobManagementToWeb(ClusterConfiguration config)
        {
            // Credentials are required whenever the submit host is not the local machine, and this
            // value is derived here rather than read from the config.
            var requiresCredentials = !NetworkUtilities.IsLocalMachine(config.SubmitHost);
            // The enums are turned into their names with ToString, and WebToJobManagement parses
            // them back with Enum.Parse, so renaming an enum member breaks data that has already
            // been stored.
            return new WebClusterConfiguration(config.Name)
            {
                SubmitHost = config.SubmitHost,
                CredentialsRequired = requiresCredentials,
                IsLinux = config.IsLinux,
                ClusterType = config.ClusterType.ToString(),
                FileTransferOption = config.FileTransferOption.ToString(),
                StagingDirectory = config.FileTransferOption==Melmedex.Rsm.ManagementUtilities.FileTransferOption.NativeOS
                ? config.NetworkStagingDirectory : config.StagingDirectory,
                LocalScratchDirectory = config.LocalScratchDirectory,
                UseSshForLinuxMpi = config.UseSshForLinuxMpi,
                DeleteStagingDirectory = config.DeleteStagingDirectory,
                NativeSubmitOptions = config.NativeSubmitOptions,
                DirectoryMappings = config.DirectoryMappings.ToList(),
                NativeSettings = config.NativeSettings.Select(nativeSetting =>
                        string.Format(CultureInfo.InvariantCulture, "{0}={1}", nativeSetting.Key, nativeSetting.Value)).ToList()
            };
        }

        /// <summary>
        /// Create a JobManagement ClusterConfiguration based on the specified <param name="webCc"></param>
        /// </summary>
        /// <param name="webCc">The web cluster configuration.</param>
        /// <param name="config">The cluster configuration to merge the settings from web cluster configuration.</param>
        /// <returns>A ClusterConfiguration or null</returns>
        internal static ClusterConfiguration WebToJobManagement(WebClusterConfiguration webCc, ClusterConfiguration config)
        {
            // If config is null, a new ClusterConfiguration is built from the web name; otherwise
            // the existing one is changed in place and returned.
            var jmClusterConfig = config ?? new ClusterConfiguration(webCc.Name);
            jmClusterConfig.SubmitHost = webCc.SubmitHost;
            jmClusterConfig.IsLinux = webCc.IsLinux;
            // Enum.Parse is case-sensitive here and throws if ClusterType is null or is not a
            // member name.
            jmClusterConfig.ClusterType = (Melmedex.Rsm.Utilities.ClusterType)Enum.Parse(typeof(Melmedex.Rsm.Utilities.ClusterType), webCc.ClusterType);
            jmClusterConfig.FileTransferOption = (Melmedex.Rsm.ManagementUtilities.FileTransferOption)Enum.Parse(typeof(Melmedex.Rsm.ManagementUtilities.FileTransferOption), webCc.FileTransferOption);
            // The single web StagingDirectory fills a different field depending on the transfer
            // option, which mirrors the selection in JobManagementToWeb.
            if (jmClusterConfig.FileTransferOption == Melmedex.Rsm.ManagementUtilities.FileTransferOption.NativeOS)
            {
                jmClusterConfig.NetworkStagingDirectory = webCc.StagingDirectory;
            }
            else if (jmClusterConfig.FileTransferOption == Melmedex.Rsm.ManagementUtilities.FileTransferOption.NativeRsm ||
                     jmClusterConfig.FileTransferOption == Melmedex.Rsm.ManagementUtilities.FileTransferOption.External)
            {
                jmClusterConfig.StagingDirectory = webCc.StagingDirectory;
            }
            else
            {
                // For any other transfer option, both staging fields are cleared so that an old
                // path cannot stay behind.
                jmClusterConfig.StagingDirectory = jmClusterConfig.NetworkStagingDirectory = null;
            }
            jmClusterConfig.LocalScratchDirectory = webCc.LocalScratchDirectory;
            jmClusterConfig.UseSshForLinuxMpi = webCc.UseSshForLinuxMpi;
            jmClusterConfig.DeleteStagingDirectory = webCc.DeleteStagingDirectory;
            jmClusterConfig.NativeSubmitOptions = webCc.NativeSubmitOptions;
            // The mappings are cleared first, like the native settings below, so the web list
            // replaces them completely.
            jmClusterConfig.ClearDirectoryMappings();
            foreach (var mapping in webCc.DirectoryMappings)
            {
                jmClusterConfig.AddDirectoryMapping(mapping);
            }

            // The native settings are cleared first, so the web list replaces them completely
            // instead of being merged.
            jmClusterConfig.ClearNativeSettings();
            foreach (var nativeSetting in webCc.NativeSettings)
            {
                // "a=b" splits at the first '=' into a key and a value, so "a=b=c" keeps "b=c" as
                // the value; a setting without '=' throws here, and an empty key or value ("=b",
                // "a=") is rejected by AddOrUpdateNativeSetting.
                var words = nativeSetting.Split(new[] { '=' }, 2);
                if (words.Length != 2)
                {
                    throw new ArgumentException(SystemMessage.Format("Bad format for NativeSetting: {0}", nativeSetting));
                }
                jmClusterConfig.AddOrUpdateNativeSetting(words[0], words[1]);
            }
            // Validation runs after every field is set, so a config passed in may already have
            // been changed even if validation then fails.
            ClusterConfiguration.Validate(jmClusterConfig, false);
            return jmClusterConfig;
        }
        #endregion
    }
}
