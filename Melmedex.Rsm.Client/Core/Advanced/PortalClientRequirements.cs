using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>Requirements for a client connection to the RSM or EKM Portal service.</summary>
    public class PortalClientRequirements : IClientRequirements
    {
        /// <summary>
        /// Used by the internal factories; the result is marked limited until a caller fills in the
        /// client capabilities.
        /// </summary>
        internal PortalClientRequirements()
        {
            IsLimited = true;
        }

        /// <summary>Create client configuration for connection to an RSM or EKM Portal service.</summary>
        /// <param name="uri">Url to the RSM or EKM Portal service.</param>
        /// <param name="userName">User name to use for the connection.</param>
        /// <param name="password">Secure password to use for the connection.</param>
        /// <param name="workspace">Name of the MELMEDEX Construct workspace to use.</param>
        /// <param name="connectionName">
        ///     Name to save connection setup under if you want to create an
        ///     IClientRequirements object to test connections later.
        /// </param>
        public PortalClientRequirements(Uri uri, string userName, SecureStringWrapper password, string workspace,
            string connectionName)
            : this(uri, userName, (string)null, workspace, connectionName)
        {
            SecurePassword = password;
            if (!SecurePassword.IsReadOnly)
                SecurePassword.MakeReadOnly();
        }

        /// <summary>Create client configuration for connection to an RSM or EKM Portal service.</summary>
        /// <param name="uri">Url to the RSM or EKM Portal service.</param>
        /// <param name="userName">User name to use for the connection.</param>
        /// <param name="password">Password to use for the connection.</param>
        /// <param name="workspace">Name of the MELMEDEX Construct workspace to use.</param>
        /// <param name="connectionName">
        ///     Name to save connection setup under if you want to create an
        ///     IClientRequirements object to test connections later.
        /// </param>
        public PortalClientRequirements(Uri uri, string userName, string password, string workspace,
            string connectionName)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            // This check runs after the null check; an absolute Uri normally has a non-empty
            // AbsoluteUri.
            if (string.IsNullOrEmpty(uri.AbsoluteUri))
                throw new InvalidOperationException("url to the portal cannot be null or empty");

            // An empty name throws ArgumentNullException as well, not ArgumentException.
            if (string.IsNullOrEmpty(connectionName))
                throw new ArgumentNullException("connectionName");

            Uri = uri;
            UserName = userName;
            Password = password;
            Workspace = workspace;
            ConnectionName = connectionName;
        }

        /// <summary>Create client configuration from existing connection settings.</summary>
        /// <param name="existingConnectionName">Name to retrieve connection setup settings for.</param>
        public PortalClientRequirements(string existingConnectionName)
        {
            // Name-only requirements leave Uri and the credentials null;
            // IsExistingConnectionNameOnly tells consumers to look the settings up by name.
            if (string.IsNullOrEmpty(existingConnectionName))
                throw new ArgumentNullException("existingConnectionName");

            ConnectionName = existingConnectionName;
            IsExistingConnectionNameOnly = true;
        }

        internal Uri Uri { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }
        internal SecureStringWrapper SecurePassword { get; private set; }
        internal string Workspace { get; private set; }
        internal string ConnectionName { get; private set; }
        internal bool IsExistingConnectionNameOnly { get; private set; }
        // User must modify IClientRequirements to have all desired client capabilities.
        internal bool IsLimited { get; private set; }
    }

    /// <summary>
    /// Adds nothing to the base class; it exists so that EKM requirements have their own type.
    /// </summary>
    internal class EkmClientRequirements : PortalClientRequirements
    {
        internal EkmClientRequirements()
        {
        }

        internal EkmClientRequirements(Uri uri, string userName, string password, string workspace, string connectionName)
            : base(uri, userName, password, workspace, connectionName)
        {
        }

        internal EkmClientRequirements(string existingConnectionName) : base(existingConnectionName)
        {
        }
    }
}
