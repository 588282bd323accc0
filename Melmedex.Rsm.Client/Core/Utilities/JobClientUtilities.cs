/*
 * Static helpers used by the job client: they raise upload and download completion events on
 * background tasks, poll a completion check against a timeout and break handles, write the
 * commands XML file a job runs from, and turn job status and log messages into display text, log
 * results and saved reports. Every WaitForCompletion overload funnels into the one taking a handle
 * array and a poll-interval picker, filling in an identity interval, a one-element handle array or
 * a never-signaled event. The WriteCommandsXmlFile overloads likewise funnel into the
 * working-directory version, which picks one of two XML layouts by command count.
 */
namespace Melmedex.Rsm.Client.Core.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    using Melmedex.Rsm.Client.CommandsXml;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
    using Melmedex.Rsm.Client.Core.Data.Submission;
    using Melmedex.Rsm.Client.Core.Events;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Helper collection of static functions
    /// </summary>
    internal static class JobClientUtilities
    {
        /// <summary>
        /// Hands the listener call to TaskUtilities.StartTask and returns that Task, so the caller
        /// can wait on it or ignore it; a fresh empty event-args object is made for each call.
        /// </summary>
        internal static Task FireUploadCompleteInTheBackground(IClientJobEventsListener jobEventsListener)
        {
            return TaskUtilities.StartTask(() => jobEventsListener.JobFilesUploadComplete(new JobFilesUploadCompleteEventArgs()));
        }

        /// <summary>
        /// Same as the upload case, but forwards the caller's event args unchanged.
        /// </summary>
        internal static Task FireDownloadCompleteInTheBackground(IClientJobEventsListener jobEventsListener, JobFilesDownloadCompleteEventArgs eventArgs)
        {
            return TaskUtilities.StartTask(() => jobEventsListener.JobFilesDownloadComplete(eventArgs));
        }

        /// <summary>
        /// Extension-method form of FireDownloadCompleteInTheBackground with the same body, so it
        /// can be called as listener.FireJobFilesDownloadCompleteInTheBackground(args).
        /// </summary>
        internal static Task FireJobFilesDownloadCompleteInTheBackground(this IClientJobEventsListener jobEventsListener, JobFilesDownloadCompleteEventArgs eventArgs)
        {
            return TaskUtilities.StartTask(() => jobEventsListener.JobFilesDownloadComplete(eventArgs));
        }

        /// <summary>
        /// Waits until the break check passes, a break handle gets signaled or the wait times out
        /// </summary>
        /// <param name="breakIndex">The Index in <paramref name="breakHandles"/> that was signled to break, or "-1" if <paramref name="shouldBreakCheck"/> returned true.</param>
        internal static bool WaitForCompletion<TResult, TResultFactoryTag>(int millisecondsPollFrequncy, int millisecondsTimeout, WaitHandle[] breakHandles, Func<int, int> pickPollFrequency, Func<Tuple<bool, bool, TResultFactoryTag>> shouldBreakCheck, Func<TResultFactoryTag, TResult> resultFactory, out TResult result, out int breakIndex)
        {
            // Start time for the overall timeout; elapsed time is measured against this wall-clock
            // reading on every pass of the loop.
            var now = DateTime.Now;

            while (true)
            {
                // The check returns (shouldBreak, isComplete, tag): whether to stop polling,
                // whether stopping means success, and a value handed to resultFactory to build the
                // result. It runs before the timeout test, so a check that passes on a late pass
                // still succeeds.
                var check = shouldBreakCheck();
                var shouldBreak = check.Item1;
                var isComplete = check.Item2;
                var factoryTag = check.Item3;
                if (shouldBreak)
                {
                    if (isComplete)
                    {
                        // Only a completed break builds a result; breakIndex -1 tells the caller
                        // that no handle caused the stop.
                        result = resultFactory(factoryTag);
                        breakIndex = -1;
                        return true;
                    }
                    else
                    {
                        // A break that is not complete returns false with a default result, which
                        // looks the same to the caller as a timeout.
                        result = default(TResult);
                        breakIndex = -1;
                        return false;
                    }

                }

                // -1 means no overall limit. Example: timeout 1000 and poll 300 give checks near
                // 0, 300, 600, 900 and 1200 ms; at 1200 the check runs first, then elapsed 1200 >
                // 1000 ends the loop, so the wait can run up to one poll interval past the
                // timeout.
                if (millisecondsTimeout != -1)
                {
                    var totalTime = (int)(DateTime.Now - now).TotalMilliseconds;
                    if (totalTime > millisecondsTimeout)
                    {
                        result = default(TResult);
                        breakIndex = -1;
                        return false;
                    }
                }

                // Sleeps for one poll interval unless a break handle is signaled first;
                // pickPollFrequency may change the interval, and the identity lambda passed by the
                // other overloads keeps it as given.
                var waitResult = WaitHandle.WaitAny(breakHandles, pickPollFrequency(millisecondsPollFrequncy));
                // A timed-out WaitAny only means nothing was signaled during this interval, so the
                // loop checks again.
                if (waitResult == WaitHandle.WaitTimeout)
                {
                    continue;
                }

                // Any other value is the index of the signaled handle, reported through breakIndex
                // with a false return.
                result = default(TResult);
                breakIndex = waitResult;
                return false;
            }
        }

        /// <summary>
        /// Wraps the single handle in a one-element array and drops the break index, which can only
        /// be -1 or 0 here.
        /// </summary>
        internal static bool WaitForCompletion<TResult, TResultFactoryTag>(int millisecondsPollFrequncy, int millisecondsTimeout, WaitHandle breakHandle, Func<int, int> pickPollFrequency, Func<Tuple<bool, bool, TResultFactoryTag>> shouldBreakCheck, Func<TResultFactoryTag, TResult> resultFactory, out TResult result)
        {
            int breakIndex;
            var breakHandles = new[] { breakHandle };
            return WaitForCompletion(millisecondsPollFrequncy, millisecondsTimeout, breakHandles, pickPollFrequency, shouldBreakCheck, resultFactory, out result, out breakIndex);
        }

        /// <summary>
        /// Uses the given poll interval unchanged on every pass.
        /// </summary>
        internal static bool WaitForCompletion<TResult, TResultFactoryTag>(int millisecondsPollFrequncy, int millisecondsTimeout, WaitHandle breakHandle, Func<Tuple<bool, bool, TResultFactoryTag>> isComplete, Func<TResultFactoryTag, TResult> resultFactory, out TResult result)
        {
            return WaitForCompletion(millisecondsPollFrequncy, millisecondsTimeout, breakHandle, interval => interval, isComplete, resultFactory, out result);
        }

        internal static bool WaitForCompletion<TResult, TResultFactoryTag>(int millisecondsPollFrequncy, int millisecondsTimeout, WaitHandle[] breakHandles, Func<Tuple<bool, bool, TResultFactoryTag>> isComplete, Func<TResultFactoryTag, TResult> resultFactory, out TResult result, out int breakIndex)
        {
            return WaitForCompletion(millisecondsPollFrequncy, millisecondsTimeout, breakHandles, interval => interval, isComplete, resultFactory, out result, out breakIndex);
        }

        /// <summary>
        /// Adapts a plain bool check: its value becomes shouldBreak while isComplete is fixed to
        /// true, so the first time the check returns true the factory builds the result and the
        /// call returns true; the tag is null and unused.
        /// </summary>
        internal static bool WaitForCompletion<TResult>(int millisecondsPollFrequncy, int millisecondsTimeout, WaitHandle breakHandle, Func<bool> isComplete, Func<TResult> resultFactory, out TResult result)
        {
            return WaitForCompletion(millisecondsPollFrequncy, millisecondsTimeout, breakHandle, (frequency) => frequency, () => new Tuple<bool, bool, object>(isComplete(), true, null), tag => resultFactory(), out result);
        }

        internal static bool WaitForCompletion<TResult>(int millisecondsPollFrequncy, int millisecondsTimeout, Func<bool> isComplete, Func<TResult> resultFactory, out TResult result)
        {
            // The event is never set, so only the check or the timeout can end the wait, and the
            // using block disposes it once the wait returns. With millisecondsTimeout -1 and a
            // check that never passes, the call does not return.
            using (var breakHandle = new ManualResetEvent(false))
            {
                return WaitForCompletion(
                    millisecondsPollFrequncy,
                    millisecondsTimeout,
                    breakHandle,
                    frequency => frequency,
                    () => new Tuple<bool, bool, object>(isComplete(), true, null),
                    tag => resultFactory(),
                    out result);
            }
        }

        internal static string WriteCommandsXmlFile(JobDataDefinition data, JobResourceDefinition resources, CommandDefinition command)
        {
            // Starts with an empty environment-variable dictionary.
            return WriteCommandsXmlFile(data, resources, command, new Dictionary<String, String>());
        }

        internal static string WriteCommandsXmlFile(JobDataDefinition data, JobResourceDefinition resources, CommandDefinition command, Dictionary<String, String> environmentVariables)
        {
            // Wraps the single command and its environment in a collection, so the rest follows
            // the collection path.
            return WriteCommandsXmlFile(data, resources, new CommandCollectionDefinition(command, environmentVariables));
        }

        internal static string WriteCommandsXmlFile(string workingDirectory, JobResourceDefinition resources, CommandDefinition command, Dictionary<String, String> environmentVariables)
        {
            return WriteCommandsXmlFile(workingDirectory, resources, new CommandCollectionDefinition(command, environmentVariables));
        }

        internal static string WriteCommandsXmlFile(JobDataDefinition data, JobResourceDefinition resources, CommandCollectionDefinition commands)
        {
            // Writes into the job's client directory.
            return WriteCommandsXmlFile(data.ClientDirectory, resources,  commands);
        }

        internal static string WriteCommandsXmlFile(string workingDirectory, JobResourceDefinition resources, CommandCollectionDefinition commands)
        {
            // If there are multiple commands we need to bounce this through the client data model
            //  The client data model is where multiple commands are supported
            if (commands.CommandCollection.Count > 1)
            {
                return WriteCommandsXmlFileUsingClientDataModel(workingDirectory, resources, commands);
            }

            // Single commands can use the simple infrastructure addin data model
            return WriteCommandsXmlFileUsingInfrastructureAddinDataModel(workingDirectory, resources, commands);
        }

        internal static string WriteCommandsXmlFileUsingInfrastructureAddinDataModel(string workingDirectory, JobResourceDefinition resources, CommandCollectionDefinition commands)
        {
            // Only the first command in the collection is read. Both platform entries are always
            // added, tagged winx64 and linx64, even when one application string is empty.
            var appList = new List<Application>();
            appList.Add(new Application(commands.CommandCollection[0].WindowsApplication, new[] { "winx64" }));
            appList.Add(new Application(commands.CommandCollection[0].LinuxApplication, new[] { "linx64" }));

            var argList = new List<Argument>();
            // Arguments, unlike applications, are left out for a platform whose string is null or
            // empty.
            if (!string.IsNullOrEmpty(commands.CommandCollection[0].WindowsArguments))
            {
                argList.Add(new Argument(commands.CommandCollection[0].WindowsArguments, new[] { "winx64" }));
            }

            if (!string.IsNullOrEmpty(commands.CommandCollection[0].LinuxArguments))
            {
                argList.Add(new Argument(commands.CommandCollection[0].LinuxArguments, new[] { "linx64" }));
            }

            // Lazily projects each dictionary key into a name/value environment entry.
            var env =
                commands.EnvironmentVariables.Keys.Select(key => new EnvironmentVariable(key, commands.EnvironmentVariables[key]));

            // Zero or negative cores become an empty string, and negative memory is clamped to 0;
            // for example Cores 4 gives "4" and Memory -1 gives 0. Output redirection is always
            // off on this path.
            var commandsXmlFile = new CommandsXmlFile(
                commands.CommandCollection[0].Name,
                (commands.Wait ? SynchronousExecution.WaitForCompletion : SynchronousExecution.DoNotWaitForCompletion),
                (resources.Cores > 0) ? resources.Cores.ToString(CultureInfo.InvariantCulture) : String.Empty,
                resources.DistributedModeRequested,
                resources.ExclusiveNodeReservation,
                resources.Memory < 0 ? 0 : resources.Memory,
                resources.LocalScratchOnWindowsAllowed,
                Redirect.NoRedirect,
                appList,
                argList,
                env);

            // Returns the string SaveToDirectory gives back for the file written under the
            // generated name.
            return commandsXmlFile.SaveToDirectory(workingDirectory, commands.GeneratedCommandsXmlFileName);
        }

        internal static string WriteCommandsXmlFileUsingClientDataModel(string workingDirectory, JobResourceDefinition resources, CommandCollectionDefinition commands)
        {
            // An empty directory is rejected with ArgumentNullException, the same as a null one.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                throw new ArgumentNullException("workingDirectory");
            }

            if (commands == null)
            {
                throw new ArgumentNullException("commands");
            }

            if (resources == null)
            {
                throw new ArgumentNullException("resources");
            }

            // The full path is both the write target and the return value.
            var fullFileName = Path.Combine(workingDirectory, commands.GeneratedCommandsXmlFileName);
            if (File.Exists(fullFileName))
            {
                // Its a fatal error if the command file exists already.
                throw new InvalidOperationException("A commands xml file already exists");
            }

            // XmlTextWriter creates the file with UTF-8 encoding, and the using block closes it on
            // both success and exception.
            using (var xmlWriter = new XmlTextWriter(fullFileName, Encoding.UTF8))
            {
                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                xmlWriter.Indentation = 2;
                xmlWriter.IndentChar = ' ';

                xmlWriter.WriteStartDocument();

                xmlWriter.WriteStartElement("jobCommands");
                {
                    // Write Attributes
                    xmlWriter.WriteAttributeString("version", "2");
                    // The wait attribute is written as True/False, while the resource elements
                    // below use lowercase true/false.
                    xmlWriter.WriteAttributeString("wait", commands.Wait ? "True" : "False");

                    // Job resource elements
                    xmlWriter.WriteElementString("nodeExclusive", resources.ExclusiveNodeReservation ? "true" : "false");
                    // Negative memory is written as 0, matching the clamp in the single-command
                    // path; invariant culture keeps the number independent of the machine's
                    // locale.
                    xmlWriter.WriteElementString("memoryPerCore", resources.Memory < 0 ? "0" : resources.Memory.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteElementString("distributed", resources.DistributedModeRequested ? "true" : "false");
                    xmlWriter.WriteElementString("localScratchWindowsEnabled", resources.LocalScratchOnWindowsAllowed ? "true" : "false");

                    // Write commands
                    foreach (var command in commands.CommandCollection)
                    {
                        // Each command becomes its own command element, in collection order.
                        WriteCommandDefinition(xmlWriter, command);
                    }

                    // Closes jobCommands, which must happen before WriteEndDocument.
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndDocument();
            }

            return fullFileName;
        }

        /// <summary>
        /// Writes one command element named after the command. It holds an application element with
        /// both platform app entries and an arguments element with only the non-empty platform
        /// args; the two trailing WriteEndElement calls close arguments and then command.
        /// </summary>
        private static void WriteCommandDefinition(XmlTextWriter writer, CommandDefinition command)
        {
            writer.WriteStartElement("command");
            writer.WriteAttributeString("name", command.Name);

            // Write the application XML
            writer.WriteStartElement("application");
            WriteApp(writer, "winx64", command.WindowsApplication);
            WriteApp(writer, "linx64", command.LinuxApplication);
            writer.WriteEndElement();

            // Write the arguments
            writer.WriteStartElement("arguments");
            if (!string.IsNullOrEmpty(command.WindowsArguments))
            {
                WriteArg(writer, "winx64", command.WindowsArguments);
            }

            if (!string.IsNullOrEmpty(command.LinuxArguments))
            {
                WriteArg(writer, "linx64", command.LinuxArguments);
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes an app element carrying a platform attribute, with the value as text; WriteValue
        /// escapes the text for XML.
        /// </summary>
        private static void WriteApp(XmlTextWriter writer, string platform, string value)
        {
            writer.WriteStartElement("app");
            writer.WriteAttributeString("platform", platform);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Same shape as WriteApp, but with an arg element.
        /// </summary>
        private static void WriteArg(XmlTextWriter writer, string platform, string value)
        {
            writer.WriteStartElement("arg");
            writer.WriteAttributeString("platform", platform);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The checks are ordered, so a status flagged both successful and failed reads as
        /// Finished, and a status with none of the three flags reads as Unknown.
        /// </summary>
        internal static string JobStatusToDisplayString(IJobStatus jobStatus)
        {
            if (jobStatus.Successful)
            {
                return Message.Format("Finished");
            }

            if (jobStatus.Failed)
            {
                return Message.Format("Failed");
            }

            if (jobStatus.Aborted)
            {
                return Message.Format("Cancelled");
            }

            return Message.Format("Unknown");
        }

        internal static GetLogResult ToGetLogResult(this IEnumerable<ILogMessage> messages, GetLogResultState newState)
        {
            // Wraps each message in the client's LogMessage type and pairs the read-only list with
            // the new state.
            return new GetLogResult(messages.Select(m => new Data.Runtime.Advanced.LogMessage(m)).ToList().AsReadOnly(), newState);
        }

        internal static void SaveJobReport(string outputFilePath, JobReportType reportType, bool includeDebug, bool includeTimestamp, bool includeLineNumber, IEnumerable<ILogMessage> messages, string jobName, string queue, string clusterConfiguration, string owner, DateTime submitTime, IJobStatus jobStatus)
        {
            // These report options control which message details appear; the data below supplies
            // the header fields.
            var jobReport = new JobReport
            {
                Type = reportType,
                ShowTimestamp = includeTimestamp,
                ShowDebug = includeDebug,
                ShowLineNumber = includeLineNumber,
            };

            // Status is the display string from JobStatusToDisplayString, and the cluster
            // configuration fills the server name field.
            var jobReportData = new JobReportData
            {
                JobName = jobName,
                Status = JobStatusToDisplayString(jobStatus),
                QueueName = queue,
                ServerName = clusterConfiguration,
                OwnerIdentity = owner,
                Submitted = submitTime,
            };

            // The report's SaveReportToFile writes the messages and header to the given path.
            jobReport.SaveReportToFile(outputFilePath, messages, jobReportData);
        }
    }
}
