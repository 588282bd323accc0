using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.UI.Toolkit;
using System;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.Utilities;
using Locale = Melmedex.Rsm.Utilities.Locale;
using ClientApi = Melmedex.Rsm.Client.Core;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// This helper class offers methods used to prompt for credentials and/or validate them for RSM queues.
    /// <para/>Classes in other RSM assemblies should contact the below methods rather than implementing this kind of functionality themselves.
    /// <para/>Prompting for the password is only done when credentials must really be prompted. The password is cached as long as credentials are valid.
    /// </summary>
    /// <remarks>
    /// <para>Users of this API <b>MUST</b> first call <see cref="IsReady"/> in order to verify this API is safe to use.
    /// </para>
    /// </remarks>
    public static class CredentialsHelper
    {
        /// <summary>
        /// The window argument is passed through to any handler bound to this delegate; the
        /// delegate carries no other state.
        /// </summary>
        private delegate string CredentialsDelegate(JobDestinationDefinition destination, Window window);

        private static Window _parentWindow = null;
        private static string _resusltUserName;

        #region API methods

        /// <summary>
        /// Determines whether this API is ready to be used.
        /// </summary>
        /// <returns><c>true</c> if ready, else <c>false</c></returns>
        public static bool IsReady()
        {
            // Every other member dereferences AsyncConfigurationGetter.Instance without a null
            // check, so this must hold before any of them is called.
            return AsyncConfigurationGetter.Instance != null;
        }

        /// <summary>
        /// Asynchronously refreshes the RSM caches state of the RSM Queues and corresponding Cluster Configurations.
        /// <para/>Call this method when there may have been some changes in the RSM Cluster Settings losing RSM Queues and Cluster Configurations
        /// that are saved on disk without using RSM APIs method calls like <see cref="IConfigurationServices.Save"/>.
        /// </summary>
        public static void Refresh()
        {
            // Returns without waiting; lookups made right after this call may still see the
            // previous queue and configuration state.
            AsyncConfigurationGetter.Instance.SynchronizeConfigurationManager();
        }

        /// <summary>
        /// Verifies whether submitting jobs to the specified destination would be allowed by the cluster.
        /// </summary>
        /// <param name="destination">The target destination whose credentials must be validated</param>
        /// <param name="userReadableEnconteredError">Out. The user readable error message if validation fails.
        /// Set to <c>null</c> when validation succeeds, no matter the validation result.</param>
        /// <param name="exceptionDetails">Out. The technical details if validation fails with an exception.
        /// Set to <c>null</c> when validation does not fail with an exception, no matter the validation result.</param>
        /// <returns><c>true</c> if credentials are considered OK, <c>false</c> otherwise.</returns>
        public static bool ValidateCredentials(JobDestinationDefinition destination, out string userReadableEnconteredError, out string exceptionDetails)
        {
            // A null name covers every lookup failure: null destination, no queue, unknown queue,
            // or a configuration that is not referenced or not defined.
            string configurationName = TryExtractClusterConfigurationName(destination, out userReadableEnconteredError);
            // Validation is skipped rather than failed here, so the caller gets true together with
            // the lookup error message.
            if (configurationName == null)
            {
                exceptionDetails = null;
                return true;
            }

            return ValidateCredentials(configurationName, out userReadableEnconteredError, out exceptionDetails);
        }

        /// <summary>
        /// Verifies whether submitting jobs to the specified destination would be allowed by the cluster.
        /// </summary>
        /// <param name="destination">The target destination whose credentials must be validated</param>
        /// <param name="userReadableEnconteredError">Out. The user readable error message if validation fails.
        /// Set to <c>null</c> when validation succeeds, no matter the validation result.</param>
        /// <returns><c>true</c> if credentials are considered OK, <c>false</c> otherwise.</returns>
        public static bool ValidateCredentials(JobDestinationDefinition destination, out string userReadableEnconteredError)
        {
            string exceptionDetails;
            return ValidateCredentials(destination, out userReadableEnconteredError, out exceptionDetails);
        }

        /// <summary>
        /// Verifies whether submitting jobs to the specified destination would be allowed by the cluster.
        /// <para/>No exception is thrown.
        /// </summary>
        /// <param name="destination">The target destination whose credentials must be validated</param>
        /// <returns><c>true</c> if credentials are considered OK, <c>false</c> otherwise.</returns>
        public static bool ValidateCredentials(JobDestinationDefinition destination)
        {
            string userReadableEnconteredError;
            return ValidateCredentials(destination, out userReadableEnconteredError);
        }

        /// <summary>
        /// Verifies whether submitting jobs to the specified cluster configuration would be allowed by the cluster.
        /// </summary>
        /// <param name="clusterConfiguration">The id of a valid and defined cluster configuration.</param>
        /// <param name="userReadableEnconteredError">Out. The user readable error message is not OK. Set to <c>null</c> when OK</param>
        /// <returns><c>true</c> if credentials are considered OK, else <c>false</c>.</returns>
        /// <remarks>No exception is thrown by this method</remarks>
        public static bool ValidateCredentials(string clusterConfiguration, out string userReadableEnconteredError)
        {
            string exceptionDetails;
            return ValidateCredentials(clusterConfiguration, out userReadableEnconteredError, out exceptionDetails);
        }
        
        /// <summary>
        /// Verifies whether submitting jobs to the specified cluster configuration would be allowed by the cluster.
        /// </summary>
        /// <param name="clusterConfiguration">The id of a valid and defined cluster configuration.</param>
        /// <param name="userReadableEnconteredError">Out. The user readable error message. Set to <c>null</c> when OK.</param>
        /// <param name="exceptionDetails">Out. The technical details if validation fails with an exception.
        /// Set to <c>null</c> when validation does not fail with an exception, no matter the validation result.</param>
        /// <returns><c>true</c> if credentials are considered valid, else <c>false</c>.</returns>
        /// <remarks>No exception is thrown by this method</remarks>
        public static bool ValidateCredentials(string clusterConfiguration, out string userReadableEnconteredError, out string exceptionDetails)
        {
            // Cleared first so every return path below leaves it null unless an exception is
            // caught.
            exceptionDetails = null;
            if (string.IsNullOrWhiteSpace(clusterConfiguration))
            {
                // A blank name counts as "not verified" rather than "invalid", so submission is
                // not blocked; the message still goes back to the caller.
                userReadableEnconteredError = Locale.Message.Format("Credentials not verified because Cluster Configuration could not be determined.");
                // Callers that only look at the boolean cannot tell this case from a successful
                // check.
                return true;
            }

            userReadableEnconteredError = null;
            try
            {
                // The result of the "as" cast is not checked; if the created service lacks the
                // advanced interface, the call below throws NullReferenceException and lands in
                // the general catch, which returns true.
                var cfgSrv = ClientApi.ConfigurationServices.CreateAuto(ClientApi.Advanced.RequirementsAdvanced.CreateNative()) as ClientApi.Advanced.IConfigurationServicesAdvanced;
                return cfgSrv.ValidateCredentialsWithClusterConfiguration(clusterConfiguration, true, false);
            }
            catch (System.Security.SecurityException ex)
            {
                userReadableEnconteredError = Locale.SystemMessage.Format("{0}: {1}", ex.GetType(), ex.Message);
                exceptionDetails = Diagnostics.FullExceptionTrace(ex);
                return false;
            }
            catch (System.Security.Authentication.InvalidCredentialException ex)
            {
                userReadableEnconteredError = Locale.SystemMessage.Format("{0}: {1}", ex.GetType(), ex.Message);
                exceptionDetails = Diagnostics.FullExceptionTrace(ex);
                return false;
            }
            catch (Exception ex)
            {
                userReadableEnconteredError = Locale.SystemMessage.Format("{0}: {1}", ex.GetType(), ex.Message);
                exceptionDetails = Diagnostics.FullExceptionTrace(ex);

                // Return OK because there was an issue to validate credentials, not a credentials related issue
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Should be used for the UI mode.
        /// Without this parent window, creating <see cref="System.Threading.Timer"/> inside the <see cref="CredentialsHelper.ValidateCredentials"/> causes crash.
        /// </summary>
        public static void SetParent(Window parent)
        {
            // Only the first non-null parent is kept; later calls cannot replace it, even after
            // that window has closed.
            if (_parentWindow == null)
            {
                _parentWindow = parent;
            }
        }

        /// <summary>
        /// Prompts for credentials as long credentials are not created yet or outdated.
        /// </summary>
        /// <param name="destination">A descriptive name of the destination, used in the window title, like the name of the cluster, the name of the target queue, etc.</param>
        /// <param name="parent">The parent window</param>
        /// <returns>The user name under which caller job will be launched with the new credentials.
        /// Or <c>null</c> if credentials are still valid or if the prompt was cancelled by the user</returns>
        public static string PromptForCredentials(string destination, Window parent = null)
        {
            // Falls back to the window stored by SetParent, which may still be null; the dialog
            // and message box then show without an owner.
            if (parent == null)
            {
                parent = _parentWindow;
            }

            // Administrator accounts never see the dialog; null is returned, the same value as a
            // cancelled prompt.
            if (IsSpecialAdminAccount(parent))
            {
                return null;
            }

            using (var form = new CredentialsDialog(destination))
            {
                form.ProgressEnabled = true;
                // A null result therefore means cancelled, administrator account, or nothing new
                // to prompt for; callers cannot tell these apart.
                return form.ShowDialog(parent) == DialogResult.OK ? form.UserName : null;
            }
        }

        /// <summary>
        /// To invoke PromptForCredentials within a remote UI context
        /// </summary>
        public static string PromptForCredentials(JobDestinationDefinition destination, Window parent = null)
        {
            if (parent == null)
            {
                parent = _parentWindow;
            }

            if (IsSpecialAdminAccount(parent))
            {
                return null;
            }

            using (var form = new CredentialsDialog(destination))
            {
                form.ProgressEnabled = true;
                if (form.ShowDialog(parent) == DialogResult.OK)
                {
                    return form.UserName;
                }

                return null;
            }
        }

        /// <summary>
        /// to support unit testing
        /// </summary>
        internal static string PromptForCredentials(Guid accountId, string userName = null, Window parent = null)
        {
            if (parent == null)
            {
                parent = _parentWindow;
            }

            if (IsSpecialAdminAccount(parent))
            {
                return null;
            }

            using (var form = new CredentialsDialog(accountId, userName))
            {
                form.ProgressEnabled = true;
                return form.ShowDialog(parent) == DialogResult.OK ? form.UserName : null;
            }
        }

        /// <summary>
        /// Returns null and a user-readable reason on each failure; on success the error is null.
        /// </summary>
        internal static string TryExtractClusterConfigurationName(JobDestinationDefinition destination, out string userReadableEnconteredError)
        {
            if (destination == null)
            {
                userReadableEnconteredError = Locale.Message.Format("Invalid parameter \"destination\". It cannot be null.");
                return null;
            }

            // Read without a null check; IsReady must have returned true before this is called.
            var getter = AsyncConfigurationGetter.Instance;
            var queueName = destination.ConfiguredQueue;
            // Only null is rejected here; an empty queue name goes on to the
            // HasConfiguredQueueName check.
            if (queueName == null)
            {
                userReadableEnconteredError = Locale.Message.Format("Invalid parameter \"destination\". It contains no data.");
                return null;
            }

            if (!getter.HasConfiguredQueueName(queueName))
            {
                userReadableEnconteredError = Locale.Message.Format("RSM Queue '{0}' seems no longer defined.", queueName);
                return null;
            }

            var clusterConfigurationName = getter.GetClusterConfigurationName(queueName);
            if (clusterConfigurationName == null)
            {
                userReadableEnconteredError = Locale.Message.Format("RSM Queue '{0}' does not reference any Cluster Configuration.", queueName);
                return null;
            }

            // The queue may still point to a configuration that was deleted since; this existence
            // check stops that name from being passed to validation.
            if (getter.HasClusterConfigurationName(clusterConfigurationName))
            {
                // Note we may be in a context where config clusterCfg was supposed to exist, and now considered as deleted.

                userReadableEnconteredError = null;
                return clusterConfigurationName;
            }

            userReadableEnconteredError = Locale.Message.Format("RSM Queue '{0}' references Cluster Configuration '{1}' that seems no longer defined.", queueName, clusterConfigurationName);
            return null;
        }

        /// <summary>
        /// Unlike the Try variant, this does not check that the queue or configuration is still
        /// defined, and it passes a null queue name on to the getter.
        /// </summary>
        internal static string ExtractClusterConfigurationName(JobDestinationDefinition destination)
        {
            if (destination == null)
            {
                return null;
            }

            var queueName = destination.ConfiguredQueue;
            var getter = AsyncConfigurationGetter.Instance;
            return getter.GetClusterConfigurationName(queueName);
        }

        internal static bool IsSpecialAdminAccount(Window parent)
        {
            // Returns before any UI is touched, so non-administrator callers never get a message
            // box.
            if (!IdentityHelper.IsCurrentIdentitySpecialAdminAccount)
            {
                return false;
            }

            var message = Locale.Message.Format("System Admin accounts are not allowed to cache their passwords");
            var caption = Locale.Message.Format("Credentials Warning");
            // The warning is modal and is shown on every prompt attempt by such an account.
            MessageBox.Show(parent, message, caption, MessageBoxType.Warning, MessageBoxButtons.OK);
            return true;
        }
    }
}
