#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.PythonUtils;
#endregion

namespace Melmedex.Rsm.JobManagement.Core
{
    internal class NoClusterHandler : IClusterHandler
    {
        public NoClusterHandler()
        {
        }


        /// <summary>
        /// Read once when the type is first used, defaulting to false, so a change to the setting
        /// takes effect only in a new process.
        /// </summary>
        private static bool ShouldWaitForCancel = AppSettingsConfiguration.JobManagementSettings.TryGet("NoClusterHandlerWaitForCancel", false);

        public SubmitResult Submit(JobDefinition jobDefinition, System.Threading.WaitHandle cancelHandle)
        {
            Console.WriteLine(Message.Format("{0} NEW JOB {1}", "=============", "============="));
            // Job ids count up from 100001 within the process and are shared by all instances,
            // because the counter is static.
            CurrentJobId++;
            string submittedJobId = CurrentJobId.ToString(CultureInfo.InvariantCulture);
            AddMessage(Message.Format("Job submitted: <{0}>", submittedJobId));
            SubmitResult result = new SubmitResult(null) { Success = true, JobId = new Id(submittedJobId.Trim()) };
            // Every message gathered by this instance since it was created is copied, because the
            // collection is never cleared between calls.
            result.AddMessages(_msgs);

            // Copy input files to machine local storage for a JobManagement client transfer scenario:
            if (jobDefinition.ClusterConfiguration.FileTransferOption ==
                FileTransferOption.External)
            {
                // The input patterns are reported back as already transferred only for the
                // client-transfer option; other options report none.
                result.AddTransferredFiles(jobDefinition.FileHandlingDefinition.SearchPatternsForNormalInputFiles);
            }

            // Save a reference to the submitted job definition, for access at a later stage:
            result.JobDefinition = jobDefinition;

            // Create the default output files in the runtime staging directory.
            
            string workingDirectory = !string.IsNullOrEmpty(jobDefinition.RuntimeAlternateStagingDirectory)
                ? jobDefinition.RuntimeAlternateStagingDirectory
                : jobDefinition.RuntimeStagingDirectory;
            workingDirectory = PathHelper.ExpandEnvironmentVariables(workingDirectory, true);
            Console.WriteLine(Message.Format("Creating output files in {0}", workingDirectory));

            // A failure to create the placeholder files is only written to the console; the submit
            // still reports success with the new id.
            try
            {
                CreateOutputFiles(jobDefinition, workingDirectory);
                Console.WriteLine(Message.Format("Created output files"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception creating output files");
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }

            return result;
        }

        public StatusResult Status(Id jobId, JobDefinition jobDefinition, System.Threading.WaitHandle cancelHandle)
        {
            StatusResult result = new StatusResult();
            result.JobStatus = JobStatus.Unknown;
            // Loops until a defined status is drawn or the cancel handle is already signalled, so
            // a caller can receive Undefined only when the client cancelled on a draw that mapped
            // to no status.
            while (result.JobStatus == JobStatus.Unknown)
            {
                char statusKey;
                // A new generator is created on every pass, so draws made in quick succession can
                // share a time-based seed and repeat the same status.
                Random random = new Random();                           //Assigning random values
                // Draws from 1 to 19, so 1, 2 and 3 each give Done, Failed or Canceled at one in
                // nineteen, 4 to 9 give Queued at six in nineteen, and 10 to 19 give Running at
                // ten in nineteen.
                int i = random.Next(1, 20);
                switch (i)
                {
                    case 1:
                        statusKey = 'D';                     //Done
                        break;
                    case 2:
                        statusKey = 'F';                     //Failed
                        break;
                    case 3:
                        statusKey = 'C';                     //Canceled
                        break;
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                        statusKey = 'Q';                     //Queued
                        break;
                    case 20:
                        System.Threading.Thread.Sleep(3000); //Used for cancel
                        statusKey = 'x';                     //No operation
                        break;
                    default:
                        statusKey = 'R';                     //Running
                        break;
                }
                switch (statusKey)
                {
                    case 'Q':
                    case 'q':
                        result.JobStatus = JobStatus.Queued;
                        break;
                    case 'R':
                    case 'r':
                        result.JobStatus = JobStatus.Running;
                        break;
                    case 'D':
                    case 'd':
                        result.JobStatus = JobStatus.Finished;
                        break;
                    case 'F':
                    case 'f':
                        result.JobStatus = JobStatus.Failed;
                        break;
                    case 'C':
                    case 'c':
                        result.JobStatus = JobStatus.Aborted;
                        break;
                    case 'N':
                    case 'n':
                        result.JobStatus = JobStatus.New;
                        break;
                    default:
                        Console.WriteLine(Message.Format("Incorrect key {0}", statusKey));
                        break;
                }

                // Check for a cancel command...
                if (cancelHandle.WaitOne(0))
                {
                    Console.WriteLine(Message.Format("Client cancelled"));
                    break;
                }
            }

            string jobstatus = Message.Format("Job <{0}> status: {1}", jobId.InternalId, result.JobStatus);
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            result.AddMessages(_msgs);
            return result;
        }

        public TerminateResult Abort(Id jobId, JobDefinition jobDefinition, System.Threading.WaitHandle cancelHandle)
        {
            TerminateResult result = new TerminateResult { Aborted = true, Success = true };
            string jobstatus = Message.Format("Job <{0}> aborted", jobId.InternalId);
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            result.AddMessages(_msgs);
            return result;
        }


        public TerminateResult Interrupt(Id jobId, JobDefinition jobDefinition, System.Threading.WaitHandle cancelHandle)
        {
            TerminateResult result = new TerminateResult { Aborted = false, Success = true };
            string jobstatus = Message.Format("Job <{0}> interrupted", jobId.InternalId);
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            result.AddMessages(_msgs);
            return result;
        }


        public InquireResult Inquire(Id jobId, JobDefinition jobDefinition,
            System.Threading.WaitHandle cancelHandle, IEnumerable<string> fileSpecs)
        {
            List<string> files = new List<string>();

            // Copy output files back from machine local storage for a JobManagement client transfer scenario:
            if (jobDefinition.ClusterConfiguration.FileTransferOption ==
                FileTransferOption.External)
            {
                // Every requested spec is passed back as available only for the client-transfer
                // option; otherwise the result lists no files.
                files.AddRange(fileSpecs);
            }

            InquireResult result = new InquireResult(files, null);

            // Return a string indicating the results of the inquire operation.

            string jobstatus = string.Format(CultureInfo.InvariantCulture,
                Message.Format("Job <{0}> inquire", jobId.InternalId));
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            // Log the output files that are ready to be harvested by the client:
            foreach (string file in files)
            {
                AddMessage(Message.Format("   inquire file: {0}", file));
            }
            
            // Simulate lenghty completion
            if (WaitedForCancel(cancelHandle))
                result.Cancelled = true;

            result.AddMessages(_msgs);

            return result;
        }

        /// <summary>
        /// Returns false at once when the setting is off; otherwise blocks with no timeout until
        /// the cancel handle is signalled, so Inquire and Finalize then finish only through a
        /// cancel.
        /// </summary>
        private static bool WaitedForCancel(System.Threading.WaitHandle cancelHandle)
        {
            if (!ShouldWaitForCancel)
            {
                return false;
            }
            cancelHandle.WaitOne();
            return true;
        }

        public FinalizeResult Finalize(Id jobId, JobDefinition jobDefinition,
            System.Threading.WaitHandle cancelHandle, IEnumerable<string> fileSpecs)
        {
            List<string> files = new List<string>();
            // Copy output files back from machine local storage for a JobManagement client transfer scenario:
            if (jobDefinition.ClusterConfiguration.FileTransferOption ==
                FileTransferOption.External)
            {
                // Same rule as Inquire: the specs are echoed back only for the client-transfer
                // option.
                files.AddRange(fileSpecs.ToList());
            }

            FinalizeResult result = new FinalizeResult(files, null);

            // Return a string indicating the results of the finalize operation.

            string jobstatus = Message.Format("Job <{0}> finalize", jobId.InternalId);
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            // Log the output files that are ready to be harvested by the client:
            foreach (string file in files)
            {
                AddMessage(Message.Format("   output file: {0}", file));
            }

            // Simulate lenghty completion
            if (WaitedForCancel(cancelHandle))
                result.Cancelled = true;
            else
                result.Success = true;

            result.AddMessages(_msgs);

            return result;
        }

        public OperationResult Release(Id jobId, JobDefinition jobDefinition, System.Threading.WaitHandle cancelHandle, bool hardRelease)
        {
            string jobstatus = Message.Format("Job <{0}> released", jobId.InternalId);
            Console.WriteLine(jobstatus);
            AddMessage(jobstatus);

            OperationResult result = new OperationResult { Success = true };
            result.AddMessages(_msgs);
            return result;
        }

        public ClusterOperationResult RunClusterOperation(ClusterDefinition clusterConfiguration,
            IDictionary<string, string> environment, System.Threading.WaitHandle cancelHandle, string operationName)
        {
            // Check to see if the cluster type supports the requested queue operation.
            // ex. If the operation is getAllStatus and the cluster type is ARC, the cluster type doesn't support the requested operation
            // we need to return blank hash table that is in the output test variable
            PythonContainer outputScheduler = new PythonContainer();
            // Only getAllStatus and getAllQueues add an empty dictionary or list; any other
            // operation name returns the string form of an empty container.
            if (operationName == "getAllStatus")
            {
                outputScheduler.Add(new PythonDictionary());
            }
            // if the operation is getQueues then we need to return an empty list
            else if (operationName == "getAllQueues")
            {
                outputScheduler.Add(new PythonList());
            }

            ClusterOperationResult result = new ClusterOperationResult(new List<string> { outputScheduler.ToString() }.AsReadOnly()) { Success = true };
            result.AddMessages(_msgs);
            return result;
        }

        private readonly MessageCollection _msgs = new MessageCollection();
 
        private void AddMessage(string format, params object[] args)
        {
            // The caller's format is given the prefix before formatting, so braces in a job id or
            // file name passed as the format itself would be read as placeholders.
            _msgs.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0,
                string.Format(CultureInfo.InvariantCulture, "CLUSTER: " + format, args)));
        }

        #region Service Status management

        private static int CurrentJobId = 100000;

        #endregion


        #region Request processing

        /// <summary>
        /// Create an output file in the output directory for testing purposes
        /// </summary>
        /// <param name="directory">The directory path</param>
        /// <param name="filename">The output file name containing no wildcards</param>
        private static void CreateOutputFile(string directory, string filename)
        {
            string pathname = Path.Combine(directory, filename);
            Console.WriteLine(Message.Format("Creating output file {0}", pathname));
            // FileMode.Create overwrites a file left over from an earlier job with the same name.
            using (FileStream file = new FileStream(pathname, FileMode.Create, FileAccess.Write))
            {
                StreamWriter writer = new StreamWriter(file);
                writer.WriteLine("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                writer.Close();
            }
        }

        /// <summary>
        /// Create the output files to satisfy the needs of the test solver runner (needed for a Submit operation)
        /// </summary>
        /// <param name="jobDefinition">The <see cref="JobDefinition"/> of the job to be run.</param>
        /// <param name="workingDirectory">The runtime working directory.</param>
        private static void CreateOutputFiles(JobDefinition jobDefinition, string workingDirectory)
        {
            ReadOnlyCollection<string> outFiles = jobDefinition.FileHandlingDefinition.SearchPatternsForNormalOutputFiles;
            foreach (string file in outFiles)
            {
                // This code only supports single filenames, not filename with wildcards!
                if (file.IndexOfAny(new[] { '/', '\\', '*', '?' }) == -1)
                {
                    CreateOutputFile(workingDirectory, file);
                }
            }

            outFiles = jobDefinition.FileHandlingDefinition.SearchPatternsForFailureOutputFiles;
            foreach (string file in outFiles)
            {
                // This code only supports single filenames, not filename with wildcards!
                if (file.IndexOfAny(new[] { '/', '\\', '*', '?' }) == -1)
                {
                    CreateOutputFile(workingDirectory, file);
                }
            }


            outFiles = jobDefinition.FileHandlingDefinition.SearchPatternsForCancelOutputFiles;
            foreach (string file in outFiles)
            {
                // This code only supports single filenames, not filename with wildcards!
                if (file.IndexOfAny(new[] { '/', '\\', '*', '?' }) == -1)
                {
                    CreateOutputFile(workingDirectory, file);
                }
            }

            // Create mid-test output files:
            outFiles = jobDefinition.FileHandlingDefinition.GetSearchPatterns(jobDefinition.FileHandlingDefinition.InquireTags, FileTransferDirection.Download);
            foreach (string file in outFiles)
            {
                // This code only supports single filenames, not filename with wildcards!
                if (file.IndexOfAny(new[] { '/', '\\', '*', '?' }) == -1)
                {
                    CreateOutputFile(workingDirectory, file);
                }
            }
        }

        #endregion
    }
}
