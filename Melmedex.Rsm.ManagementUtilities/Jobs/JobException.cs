/*
 * Defines the exceptions for failed job operations, optionally tied to the Id of the job
 * concerned. JobOperationException carries that Id across serialization by storing its string form
 * under the key "jobId" and rebuilding it in the protected constructor through
 * Id.CreateFromPersistedId. JobNotFoundException adds no state of its own and relies on that base
 * handling.
 */
using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    [Serializable]
    public class JobOperationException : Exception
    {
        public JobOperationException() { }
        public JobOperationException(string message) : base(message) { }
        public JobOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public JobOperationException(Id jobId, string message, Exception innerException)
            :
            base(message, innerException)
        {
            JobId = jobId;
        }

        protected JobOperationException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {
            if (info != null)
            {
                // A stored null, which comes from an exception built without an Id, is read back
                // as null instead of being passed to CreateFromPersistedId.
                string persistedId = info.GetValue("jobId", typeof(string)) as string;
                JobId = persistedId == null ? null : Id.CreateFromPersistedId(persistedId);
            }
        }
        public Id JobId { get; private set; }

        /// <summary>
        /// Base data is written first, and the job Id is added alongside it under "jobId", the key
        /// the deserializing constructor reads.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            if (info != null)
            {
                // JobId is null for the constructors that take no Id; a null entry is stored then.
                info.AddValue("jobId", JobId == null ? null : JobId.ToString());
            }
        }
    }

    [Serializable]
    public class JobNotFoundException : JobOperationException
    {
        public JobNotFoundException() { }

        public JobNotFoundException(string message) : base(message) { }

        public JobNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Passes the Id up so that JobId is set and serialized by the base class.
        /// </summary>
        public JobNotFoundException(Id jobId, string message, Exception innerException)
            : base(jobId, message, innerException)
        {
        }

        // Constructor needed for serialization 
        // when exception propagates from a remoting server to the client.
        protected JobNotFoundException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {
        }
    }
}
