using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Native;
using Melmedex.Rsm.Client.Portal;
using Melmedex.Rsm.Web.Portal;
using System;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// This is for Advanced Windows use only as a replacement for the REST/XmlRpc/Native convention prior to
    /// V16.2 before EKM functionality.
    /// </summary>
    public static class SubmissionFactoryAdvanced
    {
        /// <summary>
        /// This creates a new submission factory for client for an EKM enabled portal
        /// server. This is likely the preferred factory for standard native applications
        /// now using the RSM client.
        /// </summary>
        /// <param name="requirements">
        /// These are the client (portal) requirements for factory built submission clients.
        /// </param>
        /// <returns>Submission factory that builds portal submission clients.</returns>
        public static ISubmissionFactory CreateEkm(PortalClientRequirements requirements)
        {
            // Null is rejected here, so the factory constructor never receives null from this
            // path.
            if (requirements == null)
            {
                throw new ArgumentNullException("requirements");
            }
            // No factory kind is passed. Compare CreateXmlRpc, which passes PortalFactory.XmlRpc
            // to the same constructor.
            return new PortalSubmissionFactory(requirements);
        }

        /// <summary>
        /// This creates a new submission factory for client for an EKM portal
        /// server. This is likely the preferred factory for standard native applications
        /// now using the RSM client.
        /// </summary>
        /// <param name="existingConnectionName">
        /// Name of the existing RSM portal client connection in RSM preferences. This is
        /// used for the native application to use the same credential and URL.
        /// </param>
        /// <returns>Submission factory that builds portal submission clients.</returns>
        public static ISubmissionFactory CreateEkm(string existingConnectionName)
        {
            // A null or unknown name is not checked here. Only the requirements object itself is
            // null-checked, one call down.
            return CreateEkm(RequirementsAdvanced.CreateEkm(existingConnectionName));
        }

        /// <summary>
        /// This creates a new submission factory for an EKM enabled portal server.
        /// This is likely the preferred factory for standard native applications now
        /// using the RSM client.
        /// </summary>
        /// <param name="url">
        /// Connection URL. This protocol can be HTTP(s) or EKM(s) and if an EKM(s) during
        /// start-up the portal protocol is checked before continuing.
        /// </param>
        /// <param name="userName">
        /// Connection credential user name. If it is not specified (for example, when passed as null) an error results.
        /// </param>
        /// <param name="password">
        /// Connection credential password.
        /// </param>
        /// <param name="workspace">
        /// Name of the remote requirements. This remote requirement must exist for acceptance.
        /// </param>
        /// <param name="connectionName">
        /// Connection name.
        /// </param>
        /// <returns>Submission factory that builds portal submission clients.</returns>
        public static ISubmissionFactory CreateEkm(string url, string userName,
            string password, string workspace, string connectionName)
        {
            // Parsing happens first, so a bad url throws before any requirements or factory exist.
            return CreateEkm(new Uri(url), userName, password, workspace, connectionName);
        }

        /// <summary>
        /// This creates a new submission factory for an EKM enabled portal server. This is
        /// likely the preferred factory for standard native applications now using the RSM client.
        /// </summary>
        /// <param name="uri">
        /// Connection URL. This protocol can be HTTP(s) or EKM(s) and if an EKM(s) during start-up
        /// the portal protocol is checked before continuing.
        /// </param>
        /// <param name="userName">
        /// Connection credential user name. If it is not specified (for example, when passed as null)
        /// an error results.
        /// </param>
        /// <param name="password">
        /// Connection credential password.
        /// </param>
        /// <param name="workspace">
        /// Name of the remote requirements. This remote requirement must exist for acceptance.
        /// </param>
        /// <param name="connectionName">
        /// Connection name.
        /// </param>
        /// <returns>Submission factory that builds portal submission clients.</returns>
        public static ISubmissionFactory CreateEkm(Uri uri, string userName,
            string password, string workspace, string connectionName)
        {
            // The requirements are built and then checked for null. The Create method never
            // returns null, so that check cannot fail on this path.
            return CreateEkm(RequirementsAdvanced.CreateEkm(uri, userName, password, workspace, connectionName));
        }

        /// <summary>
        /// This creates a new submission factory for a portal server. This is likely the
        /// preferred factory for standard native applications now using the RSM client.
        /// </summary>
        /// <param name="requirements">
        /// These are the client (portal) requirements for factory built submission clients.
        /// </param>
        /// <returns>Submission factory that builds portal submission clients.</returns>
        public static ISubmissionFactory CreateXmlRpc(PortalClientRequirements requirements)
        {
            if (requirements == null)
            {
                throw new ArgumentNullException("requirements");
            }
            // The XmlRpc kind selects how the portal factory builds clients. Every XmlRpc overload
            // ends here, including the in-process and localhost ones.
            return new PortalSubmissionFactory(requirements, PortalFactory.XmlRpc);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="url">
        /// Connection URL. The protocol is HTTP(s).
        /// </param>
        /// <returns>Submission factory that builds clients pointing to an XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(String url)
        {
            // The user name and password are null. A malformed url throws from the Uri
            // constructor.
            return CreateXmlRpc(new Uri(url), null, null);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="url">
        /// Connection URL. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <returns>Submission factory that builds clients pointing to an XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(String url, string userName)
        {
            // Only the user name is forwarded. The password is null.
            return CreateXmlRpc(new Uri(url), userName, null);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="url">
        /// Connection URL. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <param name="password">
        /// Connection credential password.
        /// </param>
        /// <returns>Submission factory that builds clients pointing to an XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(String url, string userName, string password)
        {
            // The string url is parsed once here, then it follows the same path as the Uri
            // overloads.
            return CreateXmlRpc(new Uri(url), userName, password);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="uri">
        /// Client connection URI. The protocol is HTTP(s).
        /// </param>
        /// <returns>Submission factory that builds clients pointing to the XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(Uri uri)
        {
            // The null credentials are forwarded. A null uri throws inside the XmlRpc requirements
            // constructor.
            return CreateXmlRpc(uri, null, null);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="uri">
        /// Client connection URI. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <returns>Submission factory that builds clients pointing to the XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(Uri uri, string userName)
        {
            // The password is null.
            return CreateXmlRpc(uri, userName, null);
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="uri">
        /// Client connection URI. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <param name="password">
        /// Connection credential password.
        /// </param>
        /// <returns>Submission factory that builds clients pointing to the XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpc(Uri uri, string userName, string password)
        {
            // The requirements are built by RequirementsAdvanced, so connection name equals
            // uri.OriginalString and workspace is null.
            return CreateXmlRpc(RequirementsAdvanced.CreateXmlRpc(uri, userName, password));
        }

        /// <summary>
        /// This is for backwards compatibility with MELMEDEX Mechanical 15.0 when XmlRpc operated on a single
        /// port. It is no longer necessary to use this method with the current architecture where the
        /// virtual server is assumed.
        /// </summary>
        /// <returns>
        /// Submission factory that creates an in-process XmlRpc client.
        /// </returns>
        public static ISubmissionFactory CreateXmlRpcInProcess()
        {
            // This reuses the marker-named requirements, so the factory receives a connection name
            // rather than a URI.
            return CreateXmlRpc(RequirementsAdvanced.CreateXmlRpcInProcess());
        }

        /// <summary>
        /// This creates a submission factory for clients that connect directly to an RSM XmlRpc server that is on the 
        /// local machine and configured to the default. No credential is used because of login compatibility.
        /// </summary>
        /// <returns>Submission factory that builds clients pointing to an XmlRpc server.</returns>
        public static ISubmissionFactory CreateXmlRpcLocalhostDefault()
        {
            // The current identity and default localhost URI are resolved when this is called, not
            // when the factory later builds clients.
            return CreateXmlRpc(RequirementsAdvanced.CreateXmlRpcLocalhostDefault());
        }

        /// <summary>
        /// This creates a submission factory for a native RSM client which no longer exists in the new
        /// architecture.
        /// </summary>
        /// <returns>Native submission factory.</returns>
        public static ISubmissionFactory CreateNative()
        {
            // This takes no requirements, unlike the portal factories.
            return new NativeSubmissionFactory();
        }
    }
}
