using System;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// These strings are sent from servers back to clients
    /// to determine the result of the command.
    /// </summary>
    public static class CommunicationStrings
    {
        #region Operation Status

        /// <summary>
        /// This string is returned internally by our communication channel (TcpChannel)
        /// when we send a command to a server, but the server returns nothing.
        /// </summary>
        public const string NoMessageReturned = "no_response";

        /// <summary>
        /// This string indicates that RSM was able to execute the command.
        /// </summary>
        public const string Success = "success";

        /// <summary>
        /// This string indicates that RSM was NOT able to execute the command.
        /// </summary>
        public const string RemoteOperationFailed = "remote_operation_failed";

        #endregion

        #region Failure Reasons

        /// <summary>
        /// The password provided to RSM was incorrect.
        /// </summary>
        public const string DecryptionFailed = "failed_to_decrypt_data";

        /// <summary>
        /// The job does not exist. (Message if, e.g., clean-up was performed before contacting remote host)
        /// </summary>
        public const string JobNotFound = "requested_operation_missing_job";

        /// <summary>
        /// The requested operation was is invalid because the actual job was cancelled.
        /// </summary>
        public const string JobCancelled = "requested_operation_on_cancelled_job";

        /// <summary>
        /// The requested operation was is invalid because the job is already completed.
        /// </summary>
        public const string JobEnded = "requested_operation_on_completed_job";

        /// <summary>
        /// The requested queue already exists.
        /// </summary>
        public const string QueueAlreadyExists = "queue_already_exists";

        /// <summary>
        /// The requested queue does not exist.
        /// </summary>
        public const string QueueNotFound = "invalid_queue_name";

        /// <summary>
        /// The user is not authorized to use the requested queue
        /// </summary>
        public const string QueueNotAuthorized = "user_not_authorized_for_queue";

        /// <summary>
        /// The requested queue has been disabled by its administrator.
        /// </summary>
        public const string QueueDisabled = "queue_disabled";

        /// <summary>
        /// Requested operation already performed 
        /// </summary>
        public const string OperationAlreadyPerformed = "operation_already_completed";

        /// <summary>
        /// This delimiter is used when passing multiple strings in client-server communication.
        /// </summary>
        public const string UniqueStringDelimiter = "/\\/\\/";

        /// <summary>
        /// Separates multiple values in a reply, unlike UniqueStringDelimiter, which is used for
        /// values passed in client-server messages generally.
        /// </summary>
        internal const string UniqueReturnStringDelimiter = "/\\?/?\\/";

        public const string PasswordProvidedForWrongPlatform = "improper_password_platform";

        public const string HostNotEnoughResources = "host_too_busy";

        #endregion

        /// <summary>
        /// Null, empty or whitespace replies count as failures. Matching is by substring, so a
        /// failure code anywhere in a longer message matches. QueueAlreadyExists,
        /// OperationAlreadyPerformed, PasswordProvidedForWrongPlatform, HostNotEnoughResources and
        /// NoMessageReturned are not counted.
        /// </summary>
        public static bool IsFailureString(string returnedMessage)
        {
            return string.IsNullOrWhiteSpace(returnedMessage)
                   || returnedMessage.Contains(RemoteOperationFailed)
                   || returnedMessage.Contains(DecryptionFailed)
                   || returnedMessage.Contains(JobNotFound)
                   || returnedMessage.Contains(JobCancelled)
                   || returnedMessage.Contains(JobEnded)
                   || returnedMessage.Contains(QueueNotFound)
                   || returnedMessage.Contains(QueueNotAuthorized)
                   || returnedMessage.Contains(QueueDisabled);
        }
    }
}
