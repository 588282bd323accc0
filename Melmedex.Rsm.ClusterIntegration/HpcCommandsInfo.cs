using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// This class represents all the information associated with the HPC commands;
    /// plus any protocol if protocols are defined.
    /// </summary>
    public class HpcCommandsInfo : IDisposable
    {
        #region Constants

        // the tag for the HPC commands
        private const string HpcCommandsElement = "hpcCommands";

        // the tag for the protocol
        private const string ProtocolElement = "protocol";

        #endregion

        #region Private Fields

        // the job configuration
        private readonly Stream _jobConfigFile;

        // the keyword that identifies the cluster or null if not used.
        private readonly string _keyword;

        // an optional working directory to start in when reading config files.
        private readonly string _workingDirectory;

        // the complete stream representing the HPC commands file
        private Stream _hpcCommandsStream;

        // the complete stream representing the protocol file
        private Stream _protocolStream;

        // the files defined for the HPC commands
        private IList<string> _hpcCommandsFiles;

        // the files defined for the protocol
        private IList<string> _protocolFiles;

        // disposed handling
        private bool _disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor that causes Hpc Commands files to be read from the file path identified by keyword.
        /// </summary>
        /// <param name="keyword">
        /// The description of the cluster - this value is taken from the configuration file.
        /// </param>
        public HpcCommandsInfo(string keyword) : this(keyword, null, JobConfigurationUtilities.GetFileStream("jobConfiguration.xml"))
        {
        }

        /// <summary>
        /// Constructor that causes Hpc Commands files to be read from the relative to the working directory identified by keyword.
        /// </summary>
        /// <param name="keyword">The description of the cluster - this value is taken from the configuration file.</param>
        /// <param name="workingDirectory">The working directory to use as the base for HPC Commands files and protocols if processing a configuration file.</param>
        public HpcCommandsInfo(string keyword, string workingDirectory) : this(keyword, workingDirectory, JobConfigurationUtilities.GetFileStream("jobConfiguration.xml"))
        {
        }

        /// <summary>
        /// Constructor that causes Hpc Commands files to be read from the paths defined in the supplied job configuration file.
        /// </summary>
        /// <param name="keyword">The description of the cluster - this value is taken from the configuration file.</param>
        /// <param name="workingDirectory">The working directory to use as the base for HPC Commands files and protocols if processing a configuration file.</param>
        /// <param name="jobConfigFile">The stream that defines the job configuration containing Hpc Commands.</param>
        public HpcCommandsInfo(string keyword, string workingDirectory, Stream jobConfigFile)
        {
            // Keyword-based construction: the file lists and streams are resolved lazily from
            // jobConfigFile on first access, so configuration errors surface there and not here.
            if (jobConfigFile == null)
            {
                throw new ArgumentNullException("jobConfigFile");
            }

            // An empty keyword is rejected too, although the exception type reports it as null.
            if (string.IsNullOrEmpty(keyword))
            {
                throw new ArgumentNullException("keyword");
            }

            _jobConfigFile = jobConfigFile;
            _keyword = keyword;
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Constructor that causes Hpc Commands files to be supplied explicitly.
        /// </summary>
        /// <param name="hpcCommandsStream">The stream that represents the Hpc Commands.</param>
        /// <param name="protocolStream">The stream that represents the protocol file.</param>
        public HpcCommandsInfo(Stream hpcCommandsStream, Stream protocolStream)
        {
            // Explicit-stream construction: both file lists are set empty here, so IsProtocolUsed
            // is always false on this path. A supplied protocolStream is then never read, but it
            // is still disposed.
            if (hpcCommandsStream == null)
            {
                throw new ArgumentNullException("hpcCommandsStream");
            }

            _hpcCommandsStream = hpcCommandsStream;
            _protocolStream = protocolStream;
            _hpcCommandsFiles = new List<string>();
            _protocolFiles = new List<string>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns a stream representing the combination of all defined HPC command files.
        /// </summary>
        public Stream HpcCommandStream
        {
            get
            {
                if (_hpcCommandsStream == null)
                {
                    // Built and cached on first access; later reads return the same stream object,
                    // so its position is whatever the previous reader left.
                    _hpcCommandsStream = JobConfigurationUtilities.CreateStreamOfCombinedXmlFiles(_workingDirectory, HpcCommandsFiles, false, true);
                }

                return _hpcCommandsStream;
            }
        }

        /// <summary>
        /// Returns a stream representing the combination of all defined protocol files.
        /// </summary>
        public Stream ProtocolStream
        {
            get
            {
                // hide the underlying implementation
                if (!IsProtocolUsed)
                {
                    throw new InvalidOperationException("Protocol Stream called when Protocol is not used");
                }

                if (_protocolStream == null)
                {
                    _protocolStream = JobConfigurationUtilities.CreateStreamOfCombinedXmlFiles(_workingDirectory, ProtocolFiles, false, true);
                }

                return _protocolStream;
            }
        }

        /// <summary>
        /// Returns true if there are protocols declared.
        /// </summary>
        public bool IsProtocolUsed
        {
            get
            {
                // Resolving ProtocolFiles can read the job configuration file on first use;
                // protocol includes are looked up as not required, which is the false passed
                // there.
                return ProtocolFiles.Any();
            }
        }

        /// <summary>
        /// Returns a read only list containing the names of the Hpc Commands files.
        /// </summary>
        public ReadOnlyCollection<string> HpcCommandsFiles
        {
            get
            {
                if (_hpcCommandsFiles == null)
                {
                    // The final true marks HPC commands includes as required, unlike protocol
                    // includes. The result is cached, so the configuration is looked up only once.
                    _hpcCommandsFiles = JobConfigurationUtilities.FindAndReadIncludesFilesFromJobConfig(_jobConfigFile, _keyword, HpcCommandsElement, true);
                }

                // Returns a fresh read-only copy on each call, so callers cannot change the cached
                // list.
                return _hpcCommandsFiles.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Returns a read only list containing the names of the protocol files.
        /// </summary>
        public ReadOnlyCollection<string> ProtocolFiles
        {
            get
            {
                if (_protocolFiles == null)
                {
                    _protocolFiles = JobConfigurationUtilities.FindAndReadIncludesFilesFromJobConfig(_jobConfigFile, _keyword, ProtocolElement, false);
                }

                return _protocolFiles.ToList().AsReadOnly();
            }
        }

        #endregion
        
        #region IDisposable Members

        /// <summary>
        /// Dispose this object (from the <see cref="IDisposable"/> interface).
        /// </summary>
        /// <param name="disposing">Whether or not we are disposing (explicitly or implicitly).</param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only on an explicit Dispose; a finalizer call with disposing false
            // frees nothing. Streams that were never created stay null and are skipped.
            if (disposing && !_disposed)
            {
                if (_jobConfigFile != null)
                {
                    _jobConfigFile.Dispose();
                }

                if (_hpcCommandsStream != null)
                {
                    _hpcCommandsStream.Dispose();
                }

                if (_protocolStream != null)
                {
                    _protocolStream.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Called to dispose this instance of <see cref="HpcCommandsInfo"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
