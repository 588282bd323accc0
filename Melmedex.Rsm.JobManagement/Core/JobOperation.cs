/*
 * Records one operation on a job as its type, its payload string and the async result that owns
 * it. Equality and hashing use only the type and the payload, so operations from different async
 * results still count as equal.
 */
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal class JobOperation : System.Tuple<OperationType, string, ICancellableAsyncResult>, System.IEquatable<JobOperation>
    {
        internal JobOperation(OperationType type, string payload, ICancellableAsyncResult ar) : base(type, payload, ar) { }

        public bool Equals(JobOperation other)
        {
            return (other.Item1 == Item1) && (other.Item2 == Item2);
        }

        public override bool Equals(object obj)
        {
            JobOperation other = obj as JobOperation;
            return other != null && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash combines the type and payload hashes; a null payload adds 0, which matches
            // the equality test.
            return (Item1.GetHashCode() * 397) ^ (Item2 != null ? Item2.GetHashCode() : 0);
        }
    }
}
