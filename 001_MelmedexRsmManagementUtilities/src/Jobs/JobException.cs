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
                // A missing "jobId" entry makes GetValue throw SerializationException.
                JobId = Id.CreateFromPersistedId(info.GetValue("jobId", typeof(string)) as string);
            }
        }
        public Id JobId { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            if (info != null)
            {
                // Throws NullReferenceException when JobId is null, as it is for the constructors
                // that take no Id.
                info.AddValue("jobId", JobId.ToString());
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
        /// Carries the Id through to the base so it survives serialization along with the message.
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
