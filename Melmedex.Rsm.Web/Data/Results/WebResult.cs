using System;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.Data.Results.Generic;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Encapsulates results from a Web Portal Service call for XmlRpc marshalling.
    /// This is a mutable result data class
    /// </summary>
    [Serializable]
    public class WebResult : AbstractSerializableData, IWebResult
    {
        #region construction
        /// <summary>
        /// Creates a new instance with members needed to create an exception
        /// </summary>
        /// <param name="outcome">The outcome of the call provided by the service.</param>
        /// <param name="failureMessage">The failure message returned by the service.</param>
        /// <param name="stackTrace">StackTrace and additional information, if the ServiceCallOutcome is <code>Exception</code></param>
        /// <remarks>If the outcome is a failure then the failureMessage member can not be null.
        /// </remarks>
        /// <exception cref="ArgumentException">Thrown when the outcome and failure message and/or stack trace do not maintain consistency.</exception>
        public WebResult(ServiceCallOutcome outcome, string failureMessage, string stackTrace)
        {
            // Success forbids a failure message and a stack trace, Failure requires a message, and
            // Exception requires a stack trace. Any other outcome, such as Cancelled or
            // SecurityException, is not checked.
            if (outcome == ServiceCallOutcome.Success)
            {
                if (!string.IsNullOrEmpty(failureMessage))
                {
                    throw new ArgumentException("failureMessage should not be used when the outcome was successful");
                }
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    throw new ArgumentException("stackTrace should not be used when the outcome was successful.  Should the outcome have been an Exception?");
                }
            }
            else if (outcome == ServiceCallOutcome.Failure)
            {
                if (string.IsNullOrEmpty(failureMessage))
                {
                    // The exception type is ArgumentNullException, even for an empty string.
                    throw new ArgumentNullException("failureMessage");
                }
            }
            else if (outcome == ServiceCallOutcome.Exception)
            {
                if (string.IsNullOrEmpty(stackTrace))
                {
                    throw new ArgumentNullException("stackTrace");
                }
            }
            // The values are assigned only after validation passes, so a rejected combination
            // never produces an instance.
            Outcome = outcome;
            FailureMessage = failureMessage;
            StackTrace = stackTrace;
        }

        /// <summary>
        /// Creates a new instance with members needed to create an exception deriving the Stack trace and addition information from the
        /// specified <see cref="Exception"/>.  If the <see cref="Exception"/> is null it is ignored.
        /// </summary>
        /// <param name="outcome">The outcome of the call provided by the service.</param>
        /// <param name="failureMessage">The failure message returned by the service.</param>
        /// <param name="exception">The information from this parameter is used to populate the stack trace.</param>
        public WebResult(ServiceCallOutcome outcome, string failureMessage, Exception exception)
            : this(outcome, failureMessage, exception == null ? null : exception.ToFullStackTrace())
        {
        }

        /// <summary>
        /// Creates a new instance with members needed to create a failure, i.e. foreseeable problem such as bad user input.
        /// </summary>
        /// <param name="outcome">The outcome -- must be a <code>ServiceCallOutcome.Failure</code></param>
        /// <param name="failureMessage">The failure message.</param>
        public WebResult(ServiceCallOutcome outcome, string failureMessage)
            : this(outcome, failureMessage, (string)null)
        {
        }

        /// <summary>
        /// Useful when Exception is a failure, cancel or other with no exception to provide.
        /// </summary>
        /// <param name="outcome">The outcome -- should not be a successful outcome.</param>
        /// <param name="exception">Serves as the failure message, and as its useful to note expcetion source and stack trace the exception is used for additional information.</param>
        public WebResult(ServiceCallOutcome outcome, Exception exception)
            : this(outcome, exception.MessagesToString(), exception)
        { }

        /// <summary>
        /// Satisfies serialization, but otherwise useless to callers.
        /// </summary>
        public WebResult()
        {           
        }

        /// <summary>
        /// Creates a "Success" instance
        /// </summary>
        public WebResult(ServiceCallOutcome outcome)
            : this(outcome, (string)null, (string)null)
        { }

        /// <summary>
        /// Creates a "Success" instance
        /// </summary>
        public static WebResult Create()
        {
            return new WebResult(ServiceCallOutcome.Success);
        }

        /// <summary>
        /// Returns a Failure WebResult
        /// </summary>
        public static WebResult CreateException(string failureMessage, Exception ex)
        {
            // A SecurityException maps to SecurityException, and every other exception maps to
            // Exception.
            return new WebResult(ServiceCallOutcomeException(ex), failureMessage, ex);
        }

        /// <summary>
        /// Returns a Failure WebResult
        /// </summary>
        public static WebResult CreateException(Exception ex)
        {
            // The failure message is built from the exception's messages, and the stack trace from
            // the exception itself.
            return new WebResult(ServiceCallOutcomeException(ex), ex);
        }

        public static WebResult CreateFailure(string failureMessage)
        {
            return new WebResult(ServiceCallOutcome.Failure, failureMessage);
        }

        public static WebResult CreateCancelled()
        {
            return new WebResult(ServiceCallOutcome.Cancelled);
        }
        /// <summary>
        /// Creates a Success instance with the provided data
        /// </summary>
        /// <typeparam name="TData">The desired type of the data.</typeparam>
        /// <param name="data">The data to wrap in the result</param>
        /// <returns></returns>
        public static WebResult<TData> Create<TData>(TData data)
        {
            return new WebResult<TData>(ServiceCallOutcome.Success, data);
        }

        /// <summary>
        /// Creates a Failure instance with the provided data derived from an exception
        /// </summary>
        /// <typeparam name="TData">The desired type of the data.</typeparam>
        /// <returns></returns>
        public static WebResult<TData> CreateException<TData>(string failureMessage, Exception ex)
        {
            return new WebResult<TData>(ServiceCallOutcomeException(ex), failureMessage, ex, default(TData));
        }

        /// <summary>
        /// Creates a Failure instance with the provided data.
        /// </summary>
        /// <typeparam name="TData">The desired type of the data.</typeparam>
        /// <returns></returns>
        public static WebResult<TData> CreateException<TData>(Exception ex)
        {
            return new WebResult<TData>(ServiceCallOutcomeException(ex), ex, default(TData));
        }

        public static WebResult<TData> CreateFailure<TData>(string failureMessage)
        {
            return new WebResult<TData>(ServiceCallOutcome.Failure, failureMessage, default(TData));
        }

        public static WebResult<TData> CreateCancelled<TData>()
        {
            return new WebResult<TData>(ServiceCallOutcome.Cancelled, default(TData));
        }

        /// <summary>
        /// Only System.Security.SecurityException is treated specially; its subclasses match as
        /// well because the check uses "is".
        /// </summary>
        private static ServiceCallOutcome ServiceCallOutcomeException(Exception ex)
        {
            return ex is System.Security.SecurityException ? ServiceCallOutcome.SecurityException : ServiceCallOutcome.Exception;
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the outcome.
        /// </summary>
        /// <value>The outcome.</value>
        public ServiceCallOutcome Outcome { get; set; }

        /// <summary>
        /// Gets or sets the failure message.
        /// </summary>
        /// <value>The failure message.</value>
        public string FailureMessage { get; set; }

        /// <summary>
        /// Gets or sets the stack trace.
        /// </summary>
        /// <value>The stack trace.</value>
        public string StackTrace { get; set; }
        #endregion
    }
}
