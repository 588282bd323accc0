namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// This is the minimal interface to encapsulate application of an actual service host.
    /// It will be implemented by IChildhost
    /// </summary>
    public interface IHostController
    {
        /// <summary>
        /// Abstracts the running host so shared code can stop it and manage its XML-RPC listener.
        /// </summary>
        HostType Type { get; }
        string Owner { get; }

        VersionInfo Version { get; }
        void Stop();
        /// <summary>
        /// Called by XmlRpcDispatcherJobSubmitter to get local path from UNC path
        /// </summary>
        string GetLocalPathFromUNC(string uncPath);

        void StartXmlRpcListener(int port);
        void StopXmlRpcListener();
        int XmlRpcListenerPort();

        string Indentifier();
    }
}
