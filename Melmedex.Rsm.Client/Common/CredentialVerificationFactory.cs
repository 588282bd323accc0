/*
 * Chooses a credential validator for a cluster type. The listed scheduler-style clusters use a
 * custom validator named by the PasswordValidationImplementation client setting, or a default one
 * when that setting is blank, while Portal, XmlRpc and A365 each get their own validator.
 */
using System;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Web.Portal;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    ///     A factory to create a ICredentialValidator.
    /// </summary>
    public static class CredentialVerificationFactory
    {
        /// <summary>
        ///     Create an ICredentialValidator based on the specified cluster type and configuration.
        /// </summary>
        /// <param name="type">The cluster type</param>
        /// <returns>The best ICredentialValidator</returns>
        internal static ICredentialValidator CreateCredentialValidator(ClusterType type)
        {
            // The setting is read on every call, even for cluster types that ignore it.
            var classToUse = AppSettingsConfiguration.ClientSettings
                .Get<string>("PasswordValidationImplementation");

            switch (type)
            {
                case ClusterType.LSF:
                case ClusterType.PBS:
                case ClusterType.SGE:
                case ClusterType.TORQUE:
                case ClusterType.CUSTOM:
                case ClusterType.ARC:
                case ClusterType.Azure:
                case ClusterType.MSCC:
                {
                    // A null, empty or whitespace-only value selects the default validator; any
                    // other value is handed to CustomCredentialValidator as given.
                    if (string.IsNullOrWhiteSpace(classToUse))
                        return new DefaultCredentialValidator();
                    return new CustomCredentialValidator(classToUse);
                }

                case ClusterType.Portal:
                {
                    return new PortalCredentialValidator();
                }
                case ClusterType.XmlRpc:
                {
                    return new XmlRpcCredentialValidator();
                }
                case ClusterType.A365:
                {
                    return new A365CredentialValidator();
                }
            }

            // Reached for any cluster type not listed above.
            throw new ArgumentOutOfRangeException("type", type, null);
        }
    }
}
