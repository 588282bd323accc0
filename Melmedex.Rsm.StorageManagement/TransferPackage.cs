/*
 * Describes one transfer request: direction, target, paths, file patterns and options. Machine and
 * Port live on Target, so assigning a new Target replaces them. The constructor turns Overwrite on
 * for downloads only and leaves the file and exclusion lists null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.StorageManagement
{
    [Serializable]
    public class TransferPackage
    {
        private List<string> _files;
        private List<string> _exclusions;

        public TransferPackage(TransferDirection direction, StorageArchitecture type = StorageArchitecture.Undefined)
        {
            Target = new TransferTarget(type);
            Direction = direction;
            Overwrite = direction == TransferDirection.Download;
            Context = null;
            CompressionThreshold = 0L;
            Machine = null;
            Port = 0;
            LocalPath = null;
            RemotePath = null;
            TrackUploadFiles = true;
            Volatile = false;
            _files = null;
            _exclusions = null;
        }

        #region Properties

        public TransferTarget Target { get; set; }

        public TransferDirection Direction { get; private set; }

        public StorageArchitecture TransferType
        {
            get { return Target.TransferType; }
        }

        public string Machine
        {
            get { return Target.Machine; }
            set { Target.Machine = value; }
        }

        public int Port
        {
            get { return Target.Port; }
            set { Target.Port = value; }
        }

        public string LocalPath { get; set; }

        /// <summary>
        /// The setter stores a ToList copy, so later changes to the caller's sequence are not seen.
        /// Assigning null throws ArgumentNullException, and the getter returns null until a value
        /// is set; Exclusions behaves the same way.
        /// </summary>
        public IEnumerable<string> Files
        {
            get { return _files; }
            set { _files = value.ToList(); }
        }

        public IEnumerable<string> Exclusions
        {
            get { return _exclusions; }
            set { _exclusions = value.ToList(); }
        }

        public string RemotePath { get; set; }

        public long CompressionThreshold { get; set; }

        public string Context { get; set; }

        public bool Overwrite { get; set; }

        public bool TrackUploadFiles { get; set; }

        public bool Volatile { get; set; }

        #endregion
    }
}
