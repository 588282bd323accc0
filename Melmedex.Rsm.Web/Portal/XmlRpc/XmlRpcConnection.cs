/*
 * Describes an XmlRpc portal connection. It targets either a given URI and user or, through the
 * name-only constructor, an in-process connection under the current identity. It always reports
 * itself as open and holding credentials.
 */
using System;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Portal.XmlRpc
{
    internal class XmlRpcConnection : ConnectionBase
    {
        internal XmlRpcConnection(Uri uri, string user, string workspace, string connectionName)
        {
            Name = connectionName;
            Uri = uri;
            UserName = user;
            ActiveWorkspace = workspace;
            HasCredentials = true;
        }

        internal XmlRpcConnection(string connectionName)
        {
            Name = connectionName;
            Uri = new Uri("http://inprocess.example");
            UserName = IdentityHelper.CurrentIdentity;
            ActiveWorkspace = null;
            HasCredentials = true;
        }

        #region Overrides of ConnectionBase

        /// <summary>
        /// No connection state is tracked, so IsOpen is true from construction onward.
        /// </summary>
        protected override bool GetIsOpen()
        {
            return true;
        }

        #endregion
    }
}
