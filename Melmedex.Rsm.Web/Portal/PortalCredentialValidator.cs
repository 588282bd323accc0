/*
 * Checks a user's credentials for a named cluster configuration by opening a portal connection
 * through the Ekm portal factory. It first tries to reuse a connection already registered under
 * the configuration's name, and opens a new one with the supplied user name and password only when
 * no such connection exists or reopening it throws. The result is true only when the token
 * returned by whichever open ran holds a connection that reports itself open.
 */
using System;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.Web.Portal
{
    public class PortalCredentialValidator : ICredentialValidator
    {
        public bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName, string machineIdentifier)
        {
            // A missing configuration is an argument error and throws, unlike missing credentials
            // further down, which only return false.
            ConfigurationManager clusConfigMgr = new ConfigurationManager();
            ClusterConfiguration clusterConfiguration;
            if (!clusConfigMgr.TryGetConfiguration(clusterConfigName, out clusterConfiguration))
                throw new ArgumentException(SystemMessage.Format("Cluster configuration {0} not found.", clusterConfigName));
            
            // Stays empty when the configuration has no "Workspace" setting; the value is only
            // used when a new connection is opened.
            string activeWorkspace = string.Empty;
            if (clusterConfiguration.NativeSettings.ContainsKey("Workspace"))
            {
                activeWorkspace = clusterConfiguration.NativeSettings["Workspace"];
            }

            bool validCreds = false;
            IPortalFactory portal = PortalFactory.Ekm;
            bool hasConnection = false;
            bool notCachedConnection = true;
            // The match is an exact, case-sensitive comparison of each registered connection name
            // with the configuration name.
            foreach (var name in portal.GetConnectionNames())
            {
                if (name == clusterConfigName)
                {
                    LogService.Info("connection Name : {0} found!",name);
                    hasConnection = true;
                    notCachedConnection = false;
                    break;
                }
            }

            // The same flag is passed to both the reopen and the new-open calls.
            bool closeExisting = AppSettingsConfiguration.ClientSettings.Get<bool>("PortalCloseExistingConnectionOnOpen");

            Data.ConnectionToken conToken = null;
            if (hasConnection)     //Try to open the existing connection
            {
                LogService.Info("Trying to open existing connection.");
                try
                {
                    conToken = portal.OpenExistingConnection(clusterConfigName, closeExisting);
                }
                catch (Exception exConn)
                {
                    // A throw here switches to opening a new connection. If the reopen returns
                    // without throwing but the connection is not open, no new connection is tried
                    // and the method returns false.
                    LogService.Warn("Open existing connection could not open the connection named: {0} because of {1}", clusterConfigName, Diagnostics.FullExceptionTrace(exConn));
                    notCachedConnection = true;
                }

                if (conToken != null && conToken.Connection != null && conToken.Connection.IsOpen)
                {
                    LogService.Info("Successfully opened existing connection.");                   
                    validCreds = true;
                }
            }

            if (notCachedConnection)
            {
                LogService.Info("Trying to open new connection.");
                // Credentials are checked only on the new-connection path, so reusing a registered
                // connection needs neither user name nor password.
                if (password == null || string.IsNullOrWhiteSpace(userName))
                {
                    LogService.Warn("Opening a new connection requires credentials.");
                    return false;
                }
               
                if (!password.IsReadOnly)
                    throw new InvalidOperationException("SecureString must be set as read-only before use.");

                // Starts empty, so it stays empty unless the callback runs; the callback copies
                // the characters it is handed into this array.
                char[] decryptedPassword = new char[0];
                password.PerformActionWithPassword(chars => GiveMeThePassword(chars, out decryptedPassword));

                // new Uri throws if the machine identifier is null or not an absolute URI.
                conToken = portal.OpenConnection(new Uri(machineIdentifier), userName, new string(decryptedPassword), activeWorkspace, clusterConfigName, closeExisting);
                
                if (conToken != null && conToken.Connection != null && conToken.Connection.IsOpen)
                {
                    LogService.Info("Successfully opened connection.");                 
                    validCreds = true;
                }
            }

            LogService.Info("Opened " + (hasConnection?"existing":"new")+" connection.");
            if (conToken != null && conToken.Connection != null)
            {
                foreach (var info in new string[] { conToken.Connection.Name, conToken.Connection.UserName, conToken.Connection.ActiveWorkspace, conToken.Connection.Uri.ToString() })
                {
                    LogService.Info("Connection Info : {0}", info??"null");
                }
            }
            else
                LogService.Warn("Connection info not available, token or connection was null.");

            return validCreds;

        }

        /// <summary>
        /// Buffer.BlockCopy counts bytes, not elements, hence Length * sizeof(char); 8 characters
        /// copy 16 bytes into an 8-character array. The return value is always true.
        /// </summary>
        private static bool GiveMeThePassword(char[] password, out char[] decryptedPassword)
        {
            decryptedPassword = new char[password.Length];
            Buffer.BlockCopy(password, 0, decryptedPassword, 0, password.Length * sizeof(char));
            return true;
        }
    }
}
