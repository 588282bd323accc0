using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UPUtilities
{
    public interface IProxyLauncher
    {
        #region Version

        Version LauncherVersion { get; }

        #endregion

        // old security method - deprecated since 17.2
        void SecurityHandshake(out byte[] serverKey);
        void SetPassword(byte[] keyData, byte[] encryptedData);

        // new security method - replace with secure connections in 18.2
        void SetPassword(SecureStringWrapper password);

        /// <summary>
        /// This launches a process that runs as rsmadmin (a the logon user).  if the -xmlrpc argument is passed as part of the args, the additional 
        /// process logs will be parsed for an xmlrpc port number, and the function's output will contain the xmlrpcport (in that integer)
        /// </summary>
        /// <param name="xmlRpcPort">Do not parse logs.  Simply launch the proxy host (The process)</param>
        /// <returns> The UserProxy port, the UserProxy PID, and the xmlrpc port (-1 if not applicable)</returns>
        DataSet<String, int, int, bool> LaunchProxyProcess(int xmlRpcPort);

        // deprecated function (since 17.2) - use SecurityHandshake preceding all other calls instead
        bool ValidateCredentials();

        bool ShutdownProxy();
    }

    /// <summary>
    /// Interface to verify the correct UserProxy is running - introduced with RSM 18.2 (UserProxyV2 Update)
    /// It used to be possible to verify by checking the port number written in the PMF file, but this is not enough 
    /// if the proxyHost died and the port was not available when the next proxyHost instantiated
    /// </summary>
    public interface IProxyVerifier
    {
        /// <summary>
        /// Compares against the identifier the helper reports, because a port alone can belong to a
        /// helper that replaced a dead one.
        /// </summary>
        bool Verify(string identifier);
    }

    public interface IUserProxy
    {
        /// <summary>
        /// Read over remoting, so it throws when the helper process has gone; the launcher uses
        /// that as its liveness check.
        /// </summary>
        int ProcessId { get; }
    }
}
