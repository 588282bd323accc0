/*
 * Default per-job hooks. Commands and arguments pass through unchanged, exit code 0 counts as
 * success, and the pre/post hooks report success without doing anything. The one hook that does
 * real work is PreCancel. For a graceful request it drops an interrupt file into the working
 * directory so the solver can stop on its own, and it returns Ignored. JobBasedClusterOperations
 * then follows with an interrupt rather than a full cancel. Subclasses change behavior by
 * overriding the virtual members, including the interrupt file's name and contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    public class GenericBehaviors : IBehaviors
    {
        public GenericBehaviors(IClusterOperationsLogger logger, string workingDirectory, ClusterType cluster, IEnumerable<string> inputFiles)
        {
            Logger = logger;
            WorkingDirectory = workingDirectory;
            Cluster = cluster;
            // The input sequence is copied once here, so later changes to the caller's sequence
            // are not seen. A null sequence throws from ToList.
            InputFiles = inputFiles.ToList().AsReadOnly();
        }

        public IClusterOperationsLogger Logger { get; private set; }
        public string WorkingDirectory { get; private set; }
        public ClusterType Cluster { get; private set; }
        public ReadOnlyCollection<string> InputFiles { get; private set; }

        public virtual bool AllowClusterLocalScratch
        {
            get { return true; }
        }

        /// <summary>
        /// Overridable name and contents of the file PreCancel writes. By default it is an empty
        /// file named by SecInterruptFileName.
        /// </summary>
        virtual protected string InterruptFileName
        {
            get { return RsmClusterConstantsAndFiles.SecInterruptFileName; } 
        }

        virtual protected string InterruptFileData
        {
            get { return string.Empty; }
        }

        public virtual bool IsDistributedAllowed()
        {
            return true;
        }
        public virtual string Command(string currentCommand)
        {
            return currentCommand;
        }

        public virtual string CommandArguments(string currentArguments)
        {
            return currentArguments;
        }

        /// <summary>
        /// Only exit code 0 passes. JobBasedClusterOperations.Status hands this method to
        /// StatusOperation as its validator.
        /// </summary>
        public virtual bool ExitCodeValidation(int exitCode)
        {
            return exitCode == 0;
        }

        public virtual CancelResult PostCancel()
        {
            return CancelResult.Handled;
        }

        public virtual void PostInquire()
        {
        }

        public virtual bool PostRun()
        {
            return true;
        }

        /// <summary>
        /// The graceful path (immediate false) writes the interrupt file if it is not already there
        /// and returns Ignored. The immediate path only logs and returns Handled.
        /// </summary>
        public virtual CancelResult PreCancel(bool immediate)
        {
            if (!immediate) // Force the solver to exit gracefully:
            {
                try
                {
                    // Checking first stops a repeated request from rewriting an existing file. The
                    // request is still logged either way.
                    if (!FileExists(Logger, WorkingDirectory, InterruptFileName))
                    {
                        Logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Creating interrupt file {0}.", InterruptFileName));

                        var interruptionWriter = new StreamWriter(Path.Combine(WorkingDirectory, InterruptFileName));
                        interruptionWriter.Write(InterruptFileData);
                        interruptionWriter.Close();
                    }

                    Logger.AddMessage(LogMessageType.Important, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("An interrupt has been requested, The solver will attempt to stop gracefully as soon as possible."));
                }
                catch (Exception ex)
                {
                    // File-system and permission failures are logged and swallowed, so the method
                    // still returns Ignored even though no file was written. Any other exception
                    // propagates.
                    if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
                    {
                        Logger.AddMessage(Melmedex.Rsm.Utilities.Locale.Message.Format("Interrupt: Couldn't write interrupt information. Reason: {0}", Diagnostics.FullExceptionTrace(ex)));
                    }
                    else
                    {
                        throw;
                    }
                }
                return CancelResult.Ignored;
            }
            Logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Cancel has been called."));
            return CancelResult.Handled;
        }

        public virtual CancelResult PreCancel() // Backwards compatible default is false.
        {
            return PreCancel(false);
        }

        public virtual void PreInquire()
        {
        }

        public virtual bool PreRun()
        {
            return true;
        }

        /// <summary>
        /// Reports whether relativePath exists under workingDirectory and logs the answer at debug
        /// level. It uses the logger passed in, not the Logger property.
        /// </summary>
        public bool FileExists(IClusterOperationsLogger logger, string workingDirectory, string relativePath)
        {
            // For example, 'clusterjob.*' returns false here even when clusterjob.sh exists.
            if (relativePath.IndexOf('*') >= 0)
            {
                // String contains wild-cards. Consider it to not exist. (But no error logged, and no log message)
                return false;
            }

            var result = File.Exists(Path.Combine(workingDirectory, relativePath));
            logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("{0} {1}",
                                                                                                                                       relativePath,
                                                                                                                                       (result ? "exists" : "doesn't exist")));

            return result;
        }
    }
}
