using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement.EKM
{
    /// <summary>
    /// Container type for EKM storage requirements.
    /// </summary>
    internal class EkmStorageRequirements : IStorageRequirements
    {
        /// <summary>
        /// Denotes a disposable connection.
        /// </summary>
        internal EkmStorageRequirements()
        {
            // The parameterless form sets only this flag; Uri and ConnectionName stay null.
            IsLimited = true;
        }

        /// <summary>
        /// Delegates with a null plain password, then stores the secure one and makes it read-only
        /// so it cannot be changed afterwards.
        /// </summary>
        public EkmStorageRequirements(Uri uri, string userName, SecureStringWrapper password, string workspace, string connectionName) : this(uri, userName, (string)null, workspace, connectionName)
        {
            this.SecurePassword = password;
            if (!this.SecurePassword.IsReadOnly)
            {
                this.SecurePassword.MakeReadOnly();
            }
        }

        public EkmStorageRequirements(Uri uri, string userName, string password, string workspace, string connectionName)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // An empty absolute URI is rejected even when the Uri object exists.
            if (string.IsNullOrEmpty(uri.AbsoluteUri))
            {
                throw new InvalidOperationException("url to the portal cannot be null or empty");
            }

            // A connection name is required even when a URI is given, because connections are
            // opened by name.
            if (string.IsNullOrEmpty(connectionName))
            {
                throw new ArgumentNullException("connectionName");
            }

            Uri = uri;
            UserName = userName;
            Password = password;
            Workspace = workspace;
            ConnectionName = connectionName;
        }

        /// <summary>
        /// <para>Creates a new EKM connection using only an identifier for a pre-existing connection to the same Portal that will later be used to get a job space.</para>
        /// </summary>
        /// <param name="existingConnectionName">
        /// A string that, for a pre-existing connection, associates for example the specific user name and URI if available, and that can be used to get a job space for file transfer.
        /// A pre-existing connection is one that was already used earlier in the process to create some project quotas by making a CreateStorage call that employed the same connection name.
        /// </param>
        public EkmStorageRequirements(string existingConnectionName)
        {
            // This form sets only the name and the flag; Uri, user, password and workspace stay
            // null.
            if (string.IsNullOrEmpty(existingConnectionName))
            {
                throw new ArgumentNullException("existingConnectionName");
            }

            ConnectionName = existingConnectionName;
            IsExistingConnectionNameOnly = true;
        }

        /// <summary>
        /// URI for the portal.
        /// </summary>
        internal Uri Uri { get; private set; }

        /// <summary>
        /// User name for the Portal. Optional, default to current user.
        /// </summary>
        internal string UserName { get; private set; }
        
        /// <summary>
        /// Password for the Portal. Optional, default to current user token.
        /// </summary>
        internal string Password { get; private set; }

        /// <summary>
        /// Secure password for the Portal. Optional, default to current user token.
        /// </summary>
        internal SecureStringWrapper SecurePassword { get; private set; }
        
        /// <summary>
        /// Workspace in the Portal.
        /// </summary>
        internal string Workspace { get; private set; }

        /// <summary>
        /// <para>The name to use when opening a connection to the Portal.</para>
        /// <para>
        /// If IsExistingConnectionNameOnly is false, CreateSotrage will simply use this name, because it wasn't given a pre-existing one.
        /// In that case, use that connection name for other operations as well in order to get/create a job space or other things.
        /// </para>
        /// <para>
        /// If IsExistingConnectionNameOnly is true, CreateStorage will assume there is an existing connection to the Portal and that the name extracted here was one that was already used in such connection, to execute some job or command using it.
        /// In this case, use the same connection name for getting/creating job spaces. 
        /// </para>
        /// </summary>
        internal string ConnectionName { get; private set; }

        /// <summary>
        /// <para>
        /// Flag that determines if connection name can be used directly for CreateStorage, or if it should be considered as a name that should have a pre-existing connection to the Portal (IsExistingConnectionNameOnly=true), in which case the connection to the Portal is already created and can be re-used for getting a job space.
        /// If this flag is false, then CreateSotrage will simply use the given connection name because it wasn't given a pre-existing one. In this case, use that connection name for other operations as well in order to get/create a job space or other things.
        /// If this flag is true, then CreateStorage will assume there is an existing connection to the Portal and that the name extracted here was one that was already used in such connection, to execute some job or command using it. In this case, use the same connection name for getting/creating job spaces.
        /// </para>
        /// </summary>
        internal bool IsExistingConnectionNameOnly { get; private set; }

        /// <summary>
        /// Denotes a disposable connection.
        /// </summary>
        internal bool IsLimited { get; private set; }
    }
}
