/*
 * Implements IRemoteOperations by delegating to .NET Remoting's Activator and to shared network,
 * ping and remoting helper classes, adding only URL formatting and error logging of its own.
 */
using System;
using System.Globalization;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    internal class DefaultRemoteOperations : IRemoteOperations
    {
        #region Implementation of IRemoteOperations

        public void ValidateRemoteObject<T>(object remoteObject, TimeSpan timeout)
        {
            AsyncFunc.Invoke<object>(RemotingUtilities.ValidateStandardRemoteObject<T>, remoteObject, timeout);
        }

        public T GetRemoteObject<T>(string url) where T : class
        {
            // Activator.GetObject returns a proxy for a server-activated object at the URL without
            // contacting the server; the "as" cast yields null if the proxy is not a T.
            return Activator.GetObject(typeof(T), url) as T;
        }

        public T ActiveRemoteObject<T>(string url, object[] args)
        {
            try
            {
                // Creates the object on the remote side through UrlAttribute. Failures are logged
                // with the URL and type, then rethrown with "throw;" so the original stack trace
                // is kept.
                return (T)Activator.CreateInstance(typeof(T), args, new object[] {new System.Runtime.Remoting.Activation.UrlAttribute(url)});
            }
            catch (Exception e)
            {
               LogService.Log(LogLevel.ERROR, string.Format(CultureInfo.InvariantCulture, "Exception activating remote {0}.{1}: {2}", url, typeof(T), e.Message));
               LogService.LogException(e);
               throw;
            }
        }

        public string ToTypeSpecificUrl<T>(string server, int port)
        {
            return RemotingUtilities.ToTypeUrl<T>(server, port);
        }

        public string ToUrl(string server, int port, string serviceName)
        {
            return string.Format(CultureInfo.InvariantCulture, "tcp://{0}:{1}/{2}", server, port, serviceName);
        }

        public bool IsLocalMachine(string server)
        {
            return NetworkUtilities.IsLocalMachine(server);
        }

        public bool IsLocalMachine(string server, out bool conclusive)
        {
            bool isLocal;

            // The returned value is meaningful only when conclusive comes back true.
            conclusive = NetworkUtilities.TryIsLocalMachine(server, out isLocal);

            return isLocal;
        }

        public bool PingMachine(string hostNameOrAddress, int timeout, int maxRetries)
        {
            return PingHelper.PingMachine(hostNameOrAddress, timeout, maxRetries);
        }

        public bool IsPortInUse(string hostNameOrIpAddress, int port, TimeSpan timeout)
        {
            return NetworkHelper.IsPortInUse(hostNameOrIpAddress, port);
        }

        #endregion
    }
}
