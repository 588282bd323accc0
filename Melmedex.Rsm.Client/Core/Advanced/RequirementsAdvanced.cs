using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web;
using Melmedex.Rsm.Web.Portal.XmlRpc;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// This is for advanced Windows Client; basically this is a replacement
    /// for the old NativeClient and the new PortalClient.
    /// </summary>
    public static class RequirementsAdvanced
    {
        /// <summary>
        /// This creates an RSM local client requirements. The original native client requirements has been
        /// removed.
        /// </summary>
        /// <returns>Local RSM client requirements that can be used by a submission factory.</returns>
        public static RsmClientRequirements CreateRsm()
        {
            // Each call returns a fresh instance, so callers can change the result without
            // affecting other requirements.
            return new RsmClientRequirements();
        }

        /// <summary>
        /// This creates RSM client requirements for a specified existing RSM portal client connection.
        /// </summary>
        /// <param name="existingConnectionName">
        /// An RSM connection name that is valid on the machine of the connection adapter service. This is
        /// provided for the AxisServer where it passes requirements over virtual pipes and not over SOAP.
        /// This is only used with Integration.
        /// </param>
        /// <returns>Portal client requirements.</returns>
        public static PortalClientRequirements CreatePortal(string existingConnectionName)
        {
            // The requirements carry only the connection name. Its URL and credentials come from
            // that named connection on the adapter service's machine, not from this process.
            return new PortalClientRequirements(existingConnectionName);
        }

        /// <summary>
        /// This creates an RSM client requirement that connects to a remote RSM portal server.
        /// </summary>
        /// <param name="url">
        /// Connection URL. This is used to determine the protocol. If the URL is null, empty, or set to HTTP(s),
        /// the result is a connection to a standard portal server. If the protocol type is EKM(s), the connection
        /// is to a portal server with extensions for capabilities.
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
        /// An arbitrary name given to the connection.
        /// </param>
        /// <returns></returns>
        public static PortalClientRequirements CreatePortal(string url, string userName,
            string password, string workspace, string connectionName)
        {
            // new Uri throws ArgumentNullException for a null url and UriFormatException for a
            // string it cannot parse. Either exception happens here, before any requirements
            // object is built.
            return CreatePortal(new Uri(url), userName, password, workspace, connectionName);
        }

        /// <summary>
        /// This creates RSM client requirements for an RSM portal server.
        /// </summary>
        /// <param name="uri">
        /// This mimics the URI described in the <see cref="CreatePortal(string,string,string,string,string)"/>
        /// method.
        /// </param>
        /// <param name="userName"><see cref="CreatePortal(string,string,string,string,string)"/></param>
        /// <param name="password"><see cref="CreatePortal(string,string,string,string,string)"/></param>
        /// <param name="workspace"><see cref="CreatePortal(string,string,string,string,string)"/></param>
        /// <param name="connectionName"><see cref="CreatePortal(string,string,string,string,string)"/></param>
        /// <returns>Portal client requirements.</returns>
        public static PortalClientRequirements CreatePortal(Uri uri, string userName,
            string password, string workspace, string connectionName)
        {
            // The type returned is the plain portal type. Use CreateEkm to get the EKM-capable
            // subtype.
            return new PortalClientRequirements(uri, userName, password, workspace, connectionName);
        }

        /// <summary>
        /// This creates a partial definition of portal client requirements. These will not create a valid 
        /// client unless the <code>PortalConnectionName</code> is set. Note the <code>FileTransferPort</code>
        /// is also needed for features relying on port, however the connection name can function for basic
        /// communication in some low-level capacities such as canceling a job, for example.
        /// </summary>
        /// <returns>Limited portal client requirements.</returns>
        public static PortalClientRequirements CreatePortalLimited()
        {
            // This starts with nothing set. The caller must set PortalConnectionName, and
            // FileTransferPort where needed, before a factory can build a working client.
            return new PortalClientRequirements();
        }

        /// <summary>
        /// <para>
        /// This creates a client requirements instance using an existing portal connection name only and 
        /// assumes the connection is to an EKM partner enabled portal. 
        /// </para>
        /// </summary>
        /// <param name="existingConnectionName">
        /// An RSM connection name that is valid on the machine of the connection adapter service. This is
        /// provided for the Axis Server where it passes requirements over virtual pipes and not over SOAP.
        /// This is only used with Integration.
        /// </param>
        /// <returns>EKM client requirements.</returns>
        public static PortalClientRequirements CreateEkm(string existingConnectionName)
        {
            // The declared return type is the portal base type, but the instance is the EKM
            // subtype. Callers that check the runtime type will see the difference.
            return new EkmClientRequirements(existingConnectionName);
        }

        /// <summary>
        /// This creates an RSM client requirement that connects to a remote RSM portal server that has, or can have,
        /// EKM extensions attached.
        /// </summary>
        /// <param name="url">
        /// Connection URL. This protocol can be HTTP(s) or EKM(s) and if an EKM(s) during start-up the portal
        /// protocol is checked before continuing.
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
        /// An arbitrary name given to the connection.
        /// </param>
        /// <returns></returns>
        public static PortalClientRequirements CreateEkm(string url, string userName,
            string password, string workspace, string connectionName)
        {
            // The string is parsed into a Uri here, so a null or malformed url fails with the Uri
            // constructor's exception.
            return CreateEkm(new Uri(url), userName, password, workspace, connectionName);
        }

        /// <summary>
        /// This creates RSM client requirements for an EKM portal server.
        /// </summary>
        /// <param name="uri">
        /// This mimics the URI described in the <see cref="CreateEkm(string,string,string,string,string)"/>
        /// method.
        /// </param>
        /// <param name="userName"><see cref="CreateEkm(string,string,string,string,string)"/></param>
        /// <param name="password"><see cref="CreateEkm(string,string,string,string,string)"/></param>
        /// <param name="workspace"><see cref="CreateEkm(string,string,string,string,string)"/></param>
        /// <param name="connectionName"><see cref="CreateEkm(string,string,string,string,string)"/></param>
        /// <returns>Portal client requirements that point to an EKM enabled portal server.</returns>
        public static PortalClientRequirements CreateEkm(Uri uri, string userName,
            string password, string workspace, string connectionName)
        {
            // This is the only overload in the EKM chain that builds an object. The string and
            // connection-name overloads all end here or at the one-argument constructor.
            return new EkmClientRequirements(uri, userName, password, workspace, connectionName);
        }

        /// <summary>
        /// This creates a partial definition of portal client requirements. These will not create a valid 
        /// client unless the <code>PortalConnectionName</code> is set for an EKM enabled portal server.
        /// </summary>
        /// <returns>
        /// Limited EKM portal client requirements which permit chaining modifications for client requirement
        /// definition. Minimally the connection name is required for a valid connection. The
        /// <code>FileTransferPort</code> is also needed for features relying on port, however the connection
        /// name can function for basic communication in some low-level capacities such as canceling a job,
        /// for example.
        /// </returns>
        public static PortalClientRequirements CreateEkmLimited()
        {
            // This is the EKM counterpart of CreatePortalLimited. The same PortalConnectionName
            // and FileTransferPort rules apply before use.
            return new EkmClientRequirements();
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="url">
        /// Connection URL. The protocol is HTTP(s).
        /// </param>
        /// <returns>Portal client requirement that points to an XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(string url)
        {
            // A null user name and password are passed on. With the Uri-based overloads, the only
            // credential that can be set is what the caller supplies.
            return CreateXmlRpc(new Uri(url), null, null);
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="url">
        /// Connection URL. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <returns>Portal client requirement that points to an XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(string url, string userName)
        {
            // The password stays null. Only the user name travels with the requirements.
            return CreateXmlRpc(new Uri(url), userName, null);
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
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
        /// <returns>Portal client requirement that points to an XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(string url, string userName, string password)
        {
            // All string-url overloads convert to Uri and forward to the Uri overload with the
            // same credentials, so behavior differs only in parsing.
            return CreateXmlRpc(new Uri(url), userName, password);
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="uri">
        /// Client connection URI. The protocol is HTTP(s).
        /// </param>
        /// <returns>Portal client requirement that points to the XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(Uri uri)
        {
            // This is the same as the string overload without the parse step. A null uri reaches
            // the XmlRpc constructor, which reads uri.OriginalString and so throws
            // NullReferenceException.
            return CreateXmlRpc(uri, null, null);
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
        /// This is for legacy uses such as the RSM API for MELMEDEX Workbench. No credential 
        /// is used because of login compatibility.
        /// </summary>
        /// <param name="uri">
        /// Client connection URI. The protocol is HTTP(s).
        /// </param>
        /// <param name="userName">
        /// Connection credential user name.
        /// </param>
        /// <returns>Portal client requirement that points to the XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(Uri uri, string userName)
        {
            // The password is null. Only the user name is forwarded.
            return CreateXmlRpc(uri, userName, null);
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server.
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
        /// <returns>Portal client requirement that points to the XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpc(Uri uri, string userName, string password)
        {
            return new XmlRpcClientRequirements(uri, userName, password);
        }

        /// <summary>
        /// This is for backwards compatibility with MELMEDEX Mechanical 15.0 when XmlRpc operated on a single
        /// port. It is no longer necessary to use this method with the current architecture where the
        /// virtual server is assumed.
        /// </summary>
        /// <returns>
        /// Portal client requirements that when used to create a submission factory create an in-process
        /// XmlRpc client.
        /// </returns>
        public static PortalClientRequirements CreateXmlRpcInProcess()
        {
            // The fixed string is passed as the existing connection name. It does not go through a
            // Uri, so no URL parsing happens.
            return new XmlRpcClientRequirements("XmlRpc_UseInProcessMode");
        }

        /// <summary>
        /// This creates a client requirement that connects directly to an RSM XmlRpc server that is on the 
        /// local machine and configured to the default. No credential is used because of login compatibility.
        /// </summary>
        /// <returns>Portal client requirement that points to an XmlRpc server.</returns>
        public static PortalClientRequirements CreateXmlRpcLocalhostDefault()
        {
            // The user name is the identity of the current process. No password is supplied.
            string identity = IdentityHelper.CurrentIdentity;
            // The host and port come from the helper's default, not from caller input.
            Uri uri = XmlRpcClientFacingHelpers.CreateDefaultLocalhostUri();
            return CreateXmlRpc(uri, identity, null);
        }

        /// <summary>
        /// This creates a partial definition of portal client requirements. These will not create a valid 
        /// client unless the <code>PortalConnectionName</code> is set. Note the <code>FileTransferPort</code>
        /// is also needed for features relying on port, however the connection name can function for basic
        /// communication in some low-level capacities such as canceling a job, for example.
        /// </summary>
        /// <returns>Limited XmlRpc portal client requirements.</returns>
        public static PortalClientRequirements CreateXmlRpcLimited()
        {
            // This starts with no URI and no credentials. A connection name must be set before a
            // factory can use it.
            return new XmlRpcClientRequirements();
        }

        /// <summary>
        /// This creates a client requirement for a native RSM client which no longer exists in the new
        /// architecture.
        /// </summary>
        /// <returns>Native client requirements.</returns>
        public static RsmClientRequirements CreateNative()
        {
            // The declared type is the base requirements type. The instance is internal, so
            // callers cannot type it as native.
            return new NativeClientRequirements();
        }
    }

    /// <summary>
    /// This supported the Native RSM client requirements in RSM prior to EKM/Portal functionality.
    /// </summary>
    internal class NativeClientRequirements : RsmClientRequirements
    {
        /// <summary>
        /// This adds nothing to the base class. Only its runtime type distinguishes it from
        /// CreateRsm's result.
        /// </summary>
        public NativeClientRequirements()
        {
        }
    }
}
