using System;
using System.Runtime;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>Represents the dest/source in a file transfer, consolidating
    /// the type, location, and other info into a single object.</summary>
    [Serializable]
    public class TransferTarget
    {
        /// <summary>Constructor.</summary>
        /// <param name="type">Type of transfer target (FtpOrLocal, SMB, or SCP)</param>
        public TransferTarget(StorageArchitecture type)
        {
            // All constructors chain here, so TransferType is always set and cannot change
            // afterwards. When only this constructor is used, Machine and Account stay null and
            // Port stays 0.
            TransferType = type;
        }

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="type">Type of transfer target (FtpOrLocal, SMB, or SCP)</param>
        /// <param name="machine">Machine target is on.</param>
        /// <param name="port">Port to use, if FTP or SCP transfer.</param>
        public TransferTarget(StorageArchitecture type, string machine, int port)
           : this(type)
        {
            // Machine and Port have internal setters, so code in this assembly can still change
            // them after construction.
            Machine = machine;
            Port = port;
        }

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="type">Type of transfer target (FtpOrLocal, SMB, or SCP)</param>
        /// <param name="account">Account to use to log onto the machine the target is on.</param>
        /// <param name="machine">Machine target is on.</param>
        /// <param name="port">Port to use, if FTP or SCP transfer.</param>
        public TransferTarget(StorageArchitecture type, string account, string machine, int port)
           : this(type, machine, port)
        {
            // Machine and Port are already set by the chained constructor before Account is
            // assigned.
            Account = account;
        }

        /// <summary>The type of transfer target (FtpOrLocal, SMB, or SCP).</summary>
        public StorageArchitecture TransferType { get; private set; }

        /// <summary>Account for the machine containing the target.</summary>
        public string Account { get; internal set; }

        /// <summary>Machine name for the machine containing the target.</summary>
        public string Machine { get; internal set; }

        /// <summary>Socket port to use, if an FTP or SCP transfer.</summary>
        public int Port { get; internal set; }
    }
}
