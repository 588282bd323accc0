namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal static class ClientApplicationSettingsConstants
    {
        /// <summary>
        /// These are key names to look up in client settings, not the values themselves.
        /// </summary>
        internal const string DefaultPortalModeUseEkm = "DefaultPortalModeUseEkm";
        internal static string AllowBackgroundSubmission = "AllowBackgroundSubmission";
        internal static string FireSubmissionCompleteAfterClusterSubmission = "FireSubmissionCompleteAfterClusterSubmission";

        // specifies the behavior of the RSM Client when operating in XML-RPC mode
        // the client will:
        // 1, › always use the in-process client. this is the default behavior
        // 2, › always use the external (out of process) client, but monitor the external client handle and release it if the parent process exits
        // 3, › use the external client unless it is determined that the process is being debugged
        internal const string WhenXmlRpcAlwaysUseInProc =  "WhenXmlRpcAlwaysUseInProc";

        // specifies the behavior of the RSM client when operating in native mode
        // the client will:
        // 1, › always use native mode. this is the default behavior
        // 2, › use XML-RPC if the client process is being debugged
        internal const string WhenNativeUseXmlRpcInProc = "WhenNativeUseXmlRpcInProc";

        // specifies whether the client should restart the underlying portal connection object when connecting or reconnecting to a portal
        // NOTE: this should only be set to false for debugging purposes
        // CAUTION: changing this setting to false may result in undesired behavior
        internal const string PortalCloseExistingConnectionOnOpen = "PortalCloseExistingConnectionOnOpen";
        /// <summary>
        /// Settings keys given as a name only; their meaning depends on the code that reads them.
        /// </summary>
        internal const string PortalGetStatusTimeout = "PortalGetStatusTimeout";
        
        // enables unmanaged call tracing via the ClientLibDebugMessageAdapter
	    // values: 0 - disables, 1 - enables
        // no production recommended values
        internal const string EnableUnmanagedCallTracing = "EnableUnmanagedCallTracing";

        // specifies 'hack' contingencies for development builds where structures created against the SEC SDK are used
        internal const string SecConversionMode = "SecConversionMode";
        /// <summary>
        /// Read through TryGet with 0 as the default, so a missing key turns the delay off.
        /// </summary>
        internal const string ArtificialSubmissionDelayInSeconds = "ArtificialSubmissionDelayInSeconds";

        internal const string NewArchDefaultWaitForCompletionStatusPollFrequencyInMilliseconds = "NewArch.DefaultWaitForCompletionStatusPollFrequencyInMilliseconds";
        internal const string NewArchDefaultWaitForRunningStatusPollFrequencyInMilliseconds = "NewArch.DefaultWaitForRunningStatusPollFrequencyInMilliseconds";
        internal const string NewArchDefaultMonitorPollFrequencyInMilliseconds = "NewArch.DefaultMonitorPollFrequencyInMilliseconds";

    }
}
