using System;
using System.ComponentModel;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Result of logging credentials. Result contains an error only when <see cref="Valid"/> is <c>false</c>,
    /// <see cref="ErrorText"/> contains user readable error message and <see cref="DetailsText"/> contains error resulting from a
    /// technical exception.
    /// </summary>
    public class CredentialsValidationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the result is OK or not.
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        /// Gets or sets a value containing the user readable error in case of negative result.
        /// </summary>
        public string ErrorText { get; set; }
        
        /// <summary>
        /// Gets or sets a valid containing the technical details in case of negative result caused by technical exception.
        /// </summary>
        public string DetailsText { get; set; }
    }

    /// <summary>
    /// This class is dedicated for validating credentials asynchronously.
    /// </summary>
    public class CredentialsValidator
    {
        /// <summary>
        /// Signalled by the worker thread once Validate has returned; the polling loop waits on it.
        /// </summary>
        private readonly ManualResetEvent _manualReset = new ManualResetEvent(false);

        /// <summary>
        /// Starts as true so a cancel, an abort or an unexpected failure is reported as valid, not
        /// as rejected credentials.
        /// </summary>
        private bool _valid = true;
        private string _errorText;
        private string _detailsText;
        /// <summary>
        /// Written by the caller's thread and read by the polling loop without synchronization;
        /// only a change from false to true matters.
        /// </summary>
        private bool _cancel;

        /// <summary>
        /// Cancels the running validation. The reported result will then be positive.
        /// </summary>
        public void Cancel()
        {
            _cancel = true;
        }

        /// <summary>
        /// Asynchronously validates the credentials of the given cluster configuration, reporting progress while it runs
        /// and the final <see cref="CredentialsValidationResult"/> as user state of the last progress report.
        /// </summary>
        /// <param name="progressChangedCallback">Receives the progress reports and the final result.</param>
        /// <param name="destination">The cluster configuration whose credentials are validated.</param>
        public void ValidateAsyncWithProgress(ProgressChangedEventHandler progressChangedCallback, string destination)
        {
            // Resetting the fields and the event lets one instance be reused, but only after the
            // previous run has finished, because all runs share these fields.
            _valid = true;
            _errorText = null;
            _detailsText = null;
            _cancel = false;
            _manualReset.Reset();

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            
            worker.ProgressChanged += progressChangedCallback;
            // DoWork only waits and polls; the validation itself runs on a separate thread so that
            // it can be aborted.
            worker.DoWork += (sender, eventArg) => ValidateAsync(worker, destination);
            worker.RunWorkerCompleted += (sender, eventArg) =>
            {
                // The catch in ValidateAsync handles most errors; this covers anything that still
                // reaches the worker. The result remains valid.
                if (eventArg.Error != null)
                {
                    _valid = true;
                    _errorText = Locale.Message.Format("Credentials validation failed: {0}", eventArg.Error.Message);
                    _detailsText = Diagnostics.FullExceptionTrace(eventArg.Error);
                }
                var result = new CredentialsValidationResult {Valid = _valid, ErrorText = _errorText, DetailsText = _detailsText};
                // The final result comes through the progress callback with percentage 100 and a
                // null sender. Callers tell it apart by a CredentialsValidationResult user state,
                // since polling reports carry null.
                progressChangedCallback(null, new ProgressChangedEventArgs(100, result));
                worker.Dispose();
            };

            worker.RunWorkerAsync();
        }

        private void ValidateAsync(System.ComponentModel.BackgroundWorker progressWorker, string destination)
        {
            try
            {
                var lengthyOperationThread = new Thread(() =>
                {
                    Validate(destination);
                    _manualReset.Set();
                });
                lengthyOperationThread.Start();

                // Progress is reported every 2 seconds, and cancellation is checked at the same
                // rate, so a cancel can take up to about 2 seconds to take effect.
                var interval = TimeSpan.FromSeconds(2);
                while (!_manualReset.WaitOne(interval))
                {
                    if (_cancel)
                    {
                        // Thread.Abort is the only way to stop a blocked validation call; Validate
                        // catches the abort and resets it so the thread ends quietly.
                        lengthyOperationThread.Abort();
                        // A cancel is reported as valid with an "aborted" message, as documented
                        // on Cancel.
                        _valid = true;
                        _errorText = Locale.Message.Format("Credentials validation aborted");
                        _detailsText = null;
                        break;
                    }

                    // Percentage 0 and null state mark a keep-alive tick, not a result.
                    progressWorker.ReportProgress(0, null);
                }
            }
            catch (Exception ex)
            {
                _valid = true;
                _errorText = Locale.Message.Format("Credentials validation failed: {0}", ex.Message);
                _detailsText = Diagnostics.FullExceptionTrace(ex);
            }
        }

        private void Validate(string destination)
        {
            try
            {
                // The two nested catches both see the abort. The inner one logs it.
                // ThreadAbortException is raised again at the end of that catch, so the outer one
                // also runs and calls ResetAbort to stop it.
                try
                {
                    string errorText;
                    string diagnosticText;
                    _valid = CredentialsHelper.ValidateCredentials(destination, out errorText, out diagnosticText);
                    _errorText = errorText;
                    _detailsText = diagnosticText;
                }
                catch (ThreadAbortException)
                {
                    Console.WriteLine(@"CredentialsHelper.ValidateCredentials aborted.");
                }
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine(@"--- ThreadAbortException reraised");
                Thread.ResetAbort();
            }
        }
    }
}
