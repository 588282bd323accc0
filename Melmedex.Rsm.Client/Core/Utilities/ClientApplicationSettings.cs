/*
 * Exposes two boolean client settings, keyed by names from ClientApplicationSettingsConstants.
 * Each property reads the client app settings again on every access rather than caching the value.
 */
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal static class ClientApplicationSettings
    {
        internal static bool AllowBackgroundSubmission
        {
            get
            {
                return AppSettingsConfiguration.ClientSettings.Get<bool>(ClientApplicationSettingsConstants.AllowBackgroundSubmission);
            }
        }

        internal static bool FireSubmissionCompleteAfterClusterSubmission
        {
            get
            {
                return AppSettingsConfiguration.ClientSettings.Get<bool>(ClientApplicationSettingsConstants.FireSubmissionCompleteAfterClusterSubmission);
            }
        }
    }
}
