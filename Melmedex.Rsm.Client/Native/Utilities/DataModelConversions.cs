/*
 * Converts client-side job definitions, file handling and log state into the job-management
 * service's types, and turns that service's ids, statuses, storage results, log state and queues
 * back into client types. The conversions are extension methods that chain: the full job
 * definition conversion calls the file-handling conversion, which in turn converts each input and
 * output file entry. So one call builds the whole nested job-management definition. Apart from the
 * data itself, the only outside dependency is the IJobSubmitClient used to look up the queue.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Native.Data.Runtime;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.JobManagement;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

using ClientCreateStorageResult = Melmedex.Rsm.Client.Storage.Data.CreateStorageResult;
using ClientTransferStorageResult = Melmedex.Rsm.Client.Storage.Data.TransferStorageResult;
using ClientReleaseStorageResult = Melmedex.Rsm.Client.Storage.Data.ReleaseStorageResult;
using ConfiguredQueue = Melmedex.Rsm.Client.Core.Data.ConfiguredQueue;
using Queue = Melmedex.Rsm.ManagementUtilities.Queue;
using ClientStorageId = Melmedex.Rsm.Client.Storage.Data.StorageId;

namespace Melmedex.Rsm.Client.Native.Utilities
{
    internal static class DataModelConversions
    {
        /// <summary>
        /// The queue is not copied as a name. It is looked up through submitClient using the
        /// destination's configured queue, so the result holds whatever that client returns for it.
        /// </summary>
        internal static JobDefinition ToJobManagementForm(this FullJobDefinition fullJobDefinition, IJobSubmitClient submitClient)
        {
            var jobDefinition = new JobDefinition
            {
                DisplayName = fullJobDefinition.Data.DisplayName,
                JobType = fullJobDefinition.Data.JobType,
                Template = fullJobDefinition.Data.TemplateFileName,
                ClientDirectory = fullJobDefinition.Data.ClientDirectory,
                Queue = submitClient.GetQueue(fullJobDefinition.Destination.ConfiguredQueue),
                CommandsXmlFileName = fullJobDefinition.CommandsXmlFileName,
                JobName = fullJobDefinition.Data.JobName,
                FileHandlingDefinition = fullJobDefinition.FileHandling.ToJobManagementForm()
            };

            // Environment variables are applied through a method call after the object initializer
            // has run, not as an initializer property.
            jobDefinition.AddOrUpdateEnvironmentVariables(fullJobDefinition.EnvironmentVariables);
            return jobDefinition;
        }

        internal static Melmedex.Rsm.Utilities.FileHandlingDefinition ToJobManagementForm(
            this JobFileHandlingDefinition fileHandlingDefinition)
        {
            // Only the automatic input and output flags go into the constructor; explicit file
            // entries are added afterwards.
            var fileHandling = new Melmedex.Rsm.Utilities.FileHandlingDefinition(
                fileHandlingDefinition.AutomaticInputs, fileHandlingDefinition.AutomaticOutputs);

            // Inputs are added before outputs, each in list order. With two inputs and one output,
            // the definition receives three search definitions: two uploads, then one download.
            foreach (var definition in fileHandlingDefinition.InputFiles.Select(
                d => d.ToJobManagementFormAsInput()))
            {
                fileHandling.AddSearchDefinition(definition);
            }

            foreach (var definition in fileHandlingDefinition.OutputFiles.Select(
                d => d.ToJobManagementFormAsOutput()))
            {
                fileHandling.AddSearchDefinition(definition);
            }

            return fileHandling;
        }

        /// <summary>
        /// A file listed as a job input is always turned into an upload search definition.
        /// </summary>
        internal static FileSearchDefinition ToJobManagementFormAsInput(this JobFileDefinition fileDefinition)
        {
            return fileDefinition.ToJobManagementForm(FileTransferDirection.Upload);
        }

        /// <summary>
        /// A file listed as a job output is always turned into a download search definition.
        /// </summary>
        internal static FileSearchDefinition ToJobManagementFormAsOutput(this JobFileDefinition fileDefinition)
        {
            return fileDefinition.ToJobManagementForm(FileTransferDirection.Download);
        }

        internal static FileSearchDefinition ToJobManagementForm(
            this JobFileDefinition fileDefinition, FileTransferDirection direction)
        {
            // The search pattern and tag are passed through unchanged; only the direction is
            // supplied by the caller.
            return new FileSearchDefinition(fileDefinition.SearchPattern, direction, fileDefinition.Tag);
        }

        internal static LogState ToJobManagementForm(
            this Core.Data.Runtime.Advanced.GetLogResultState logResult)
        {
            // The three values map in the same order as the reverse conversion from LogState back
            // to GetLogResultState.
            return new LogState(logResult.LastWriteTime, logResult.LastSize, logResult.LastPosition);
        }

        internal static NativeJobId ToClientForm(this Id jobId)
        {
            return new NativeJobId(jobId);
        }

        internal static NativeJobStatus ToClientForm(this IStatusResult statusResult)
        {
            return new NativeJobStatus(statusResult);
        }

        internal static ICreateStorageResult ToClientForm(this IStorageCreationResult jmStorageCreationResult)
        {
            // Only the storage id is carried over, wrapped in the client StorageId type.
            return new ClientCreateStorageResult(new ClientStorageId(jmStorageCreationResult.StorageId));
        }

        internal static ITransferStorageResult ToClientForm(this IStorageTransferResult jmStorageTransferResult)
        {
            return new ClientTransferStorageResult(
                jmStorageTransferResult.Success, jmStorageTransferResult.FilesTransferred);
        }

        internal static IReleaseStorageResult ToClientForm(this IStorageReleaseResult jmStorageReleaseResult)
        {
            return new ClientReleaseStorageResult(jmStorageReleaseResult.Success);
        }

        internal static ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>> ToClientForm(
            this ReadOnlyCollection<Tuple<Id, IStatusResult>> jmResults)
        {
            // Each tuple is converted element by element and keeps its position. ToList runs the
            // conversion immediately, so any failure surfaces here rather than when the caller
            // enumerates. An empty input gives an empty read-only collection.
            var clientResults = jmResults.Select(
                jmResult => new Tuple<IPersistableId, IJobStatus>(jmResult.Item1.ToClientForm(), jmResult.Item2.ToClientForm()
                    )).ToList();

            return clientResults.AsReadOnly();
        }

        internal static Core.Data.Runtime.Advanced.GetLogResultState ToClientForm(this LogState logState)
        {
            // The job-management Size and Position fill the client's last-size and last-position
            // slots, mirroring the opposite conversion.
            return new Core.Data.Runtime.Advanced.GetLogResultState(
                logState.LastWriteTime, logState.Size, logState.Position);
        }

        internal static ConfiguredQueue ToClientForm(this Queue queue)
        {
            // The cluster type is passed as its ToString text, so the client form holds a string
            // rather than the job-management type.
            return new ConfiguredQueue(
                queue.Name, queue.Enabled, queue.ClusterConfigurationName, queue.ClusterQueueName, queue.ClusterType.ToString());
        }
    }
}
