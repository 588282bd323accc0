/*
 * Converts jobs between the client's persistable IDs and the serialized job ID format used by
 * unmanaged API callers, and formats job details and statuses as text. Serializer does the actual
 * reading and writing; these methods pull the persistable ID strings out of it, or build
 * UnmanagedJobId objects from the job information that InteractionFactory.CreateAuto() reports.
 * Every method that resumes, parses or looks up a job creates its own factory per call. Single-ID
 * and collection methods parallel each other but use different Serializer entry points.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using System.Xml;
using Melmedex.Rsm.Client.Core.Utilities;
using System.Text;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// Helper methods to support RSM unmanaged API client compatibility
    /// </summary>
    public static class UnmanagedCompatibilityUtilities
    {
        /// <summary>
        /// Resumes with no job callbacks registered, so the caller gets a plain interaction client
        /// for the one job in the serialized text.
        /// </summary>
        public static IInteractionClient CreateSingleInteractionClient(string serializedUnmanagedJobId)
        {
            var id = ExtractSinglePersistableId(serializedUnmanagedJobId);
            return InteractionFactory.CreateAuto().ResumeInteraction(id);
        }

        public static IPersistableId ParseSinglePersistableId(String serializedUnmanagedJobId)
        {
            var id = ExtractSinglePersistableId(serializedUnmanagedJobId);
            return InteractionFactory.CreateAuto().ParseId(id);
        }

        /// <summary>
        /// The new UnmanagedJobId always has a null data-store node. GetJobInformation must succeed
        /// for the job, and the job's architecture is passed to the serializer alongside the ID.
        /// </summary>
        public static String CreateSingleSerializedUnmanagedJobId(IPersistableId jobId)
        {
            var unmanagedJobId = CreateUnmanagedJobId(jobId, null);
            return Serializer.SerializeWithSummary(unmanagedJobId, jobId.GetArchitecture());
        }

        public static String ExtractSinglePersistableId(String serializedUnmanagedJobId)
        {
            var unmanagedJobId = Serializer.DeserializeUnmanagedJobId(serializedUnmanagedJobId);
            return unmanagedJobId.PersistableId;
        }

        /// <summary>
        /// One factory is shared across all IDs, and ToList resumes every job before returning,
        /// preserving the order in the serialized collection.
        /// </summary>
        public static ReadOnlyCollection<IInteractionClient> CreateInteractionClients(String serializedUnmanagedJobId)
        {
            var factory = InteractionFactory.CreateAuto();
            var persistableIds = ExtractPersistableIds(serializedUnmanagedJobId);
            // Select takes a Func<String, IInteractionClient>, so this method group binds to the
            // String overload of ResumeInteraction.
            return persistableIds.Select(factory.ResumeInteraction).ToList().AsReadOnly();
        }

        public static ReadOnlyCollection<IPersistableId> ParsePersistableIds(String serializedUnmanagedJobId)
        {
            var factory = InteractionFactory.CreateAuto();
            var persistableIds = ExtractPersistableIds(serializedUnmanagedJobId);
            return persistableIds.Select(factory.ParseId).ToList().AsReadOnly();
        }

        public static ReadOnlyCollection<String> ExtractPersistableIds(String serializedUnmanagedJobId)
        {
            var unmanagedJobIds = Serializer.DeserializeUnmanagedJobIdCollection(serializedUnmanagedJobId);
            return unmanagedJobIds.Select(id => id.PersistableId).ToList().AsReadOnly();
        }

        /// <summary>
        /// Unlike the single-ID form, no architecture is passed to the serializer here.
        /// </summary>
        public static String CreateSerializedUnmanagedJobId(ReadOnlyCollection<IPersistableId> jobIds)
        {
            // Select is lazy, so each job information lookup runs only when the serializer
            // enumerates the sequence.
            var unmanagedJobIds = jobIds.Select(id => CreateUnmanagedJobId(id, null));
            return Serializer.SerializeWithSummary(unmanagedJobIds);
        }

        /// <summary>
        /// ToList parses every string before any job information is queried, so a malformed ID
        /// fails the call up front.
        /// </summary>
        public static String CreateSerializedUnmanagedJobId(ReadOnlyCollection<String> persistedJobIds)
        {
            var factory = InteractionFactory.CreateAuto();
            var jobIds = persistedJobIds.Select(id => factory.ParseId(id)).ToList();
            return CreateSerializedUnmanagedJobId(jobIds.AsReadOnly());
        }

        /// <summary>
        /// The checks are first-match, so their order decides the label: a status that is both
        /// Aborted and terminal yields "Cancelled", and a status with Exists false yields
        /// "NotFound" whatever its other flags. A null status throws NullReferenceException on the
        /// first check.
        /// </summary>
        public static String JobStatusToString(IJobStatus status)
        {
            if (!status.Exists) return "NotFound";
            if (status.Pending) return "Waiting";
            if (status.Aborted) return "Cancelled";
            if (status.Successful) return "Finished";
            if (status.Failed) return "Failed";
            // A terminal status that matched none of the outcomes above is reported as "Finished",
            // not as waiting.
            if (status.IsTerminal) return "Finished";
            // Reached only for a status that is not terminal.
            if (status.IsActive) return "Running";
            return "Unknown state";
        }

        /// <summary>
        /// The job's cluster configuration becomes destination argument 1 and its queue argument 2.
        /// The UnmanagedJobId constructor throws if the cluster configuration or client directory
        /// comes back empty.
        /// </summary>
        internal static UnmanagedJobId CreateUnmanagedJobId(IPersistableId jobId, XmlNode dataStoreNode)
        {
            var jobInformation = InteractionFactory.CreateAuto().GetJobInformation(jobId);
            var unmanagedJobId = new UnmanagedJobId(jobId,
                jobInformation.ClusterConfiguration, jobInformation.Queue, jobInformation.ClientDirectory, dataStoreNode);
            return unmanagedJobId;
        }

        internal static String GeneratePrettyJobDetails(UnmanagedJobId unmanagedJobId, ClientArchitecture architecture)
        {
            return GeneratePrettyJobDetails(unmanagedJobId, architecture, true);
        }

        /// <summary>
        /// Example: Native with argument 1 "q1" and empty argument 2 gives "Queue: q1\nClient
        /// Directory: &lt;dir&gt;\n"; with argument 2 set, the labels become cluster configuration
        /// and queue.
        /// </summary>
        internal static String GeneratePrettyJobDetails(UnmanagedJobId unmanagedJobId, ClientArchitecture architecture, bool localize)
        {
            if (String.IsNullOrEmpty(unmanagedJobId.DestinationArgument1))
                throw new ArgumentException(SystemMessage.Format("unmanagedJobId.DestinationArgument1 cannot be null"));
            var sb = new StringBuilder();
            // Only the labels pass through loc; the job's values are appended as they are.
            Func<string, string> loc = m => localize ? Message.Format(m) : SystemMessage.Format(m);
            switch (architecture)
            {
                case ClientArchitecture.Native:
                    // For Native, an empty second argument means argument 1 holds the queue
                    // itself.
                    if(String.IsNullOrEmpty(unmanagedJobId.DestinationArgument2))
                    {
                        sb.Append(loc("Queue: "));
                        sb.Append(unmanagedJobId.DestinationArgument1);
                        sb.Append("\n");
                    }
                    else
                    {
                        sb.Append(loc("Cluster Configuration: "));
                        sb.Append(unmanagedJobId.DestinationArgument1);
                        sb.Append("\n");
                        sb.Append(loc("Queue: "));
                        sb.Append(unmanagedJobId.DestinationArgument2);
                        sb.Append("\n");
                    }
                    break;
                case ClientArchitecture.Portal:
                    // Portal layouts always need both arguments, connection then queue.
                    if (String.IsNullOrEmpty(unmanagedJobId.DestinationArgument2))
                        throw new ArgumentException(SystemMessage.Format("unmanagedJobId.DestinationArgument2 cannot be null"));
                    sb.Append(loc("Portal Connection: "));
                    sb.Append(unmanagedJobId.DestinationArgument1);
                    sb.Append("\n");
                    sb.Append(loc("Queue: "));
                    sb.Append(unmanagedJobId.DestinationArgument2);
                    sb.Append("\n");
                    break;
                // Architectures other than Native and Portal are rejected here, before any client
                // directory line is written.
                default:
                    throw new InvalidOperationException("Unknown architecture : " + architecture);
            }
            // Written last for every accepted architecture.
            sb.Append(loc("Client Directory: "));
            sb.Append(unmanagedJobId.ClientDirectory);
            sb.Append("\n");
            return sb.ToString();
        }

        internal static String GeneratePrettyJobDetailsForException(Exception ex)
        {
            var sb = new StringBuilder();
            sb.Append(Diagnostics.FullExceptionTrace(ex));
            // This shouldn't be localized.
            return sb.ToString();
        }
    }
}
