/*
 * Value type carrying the outcome of a launch (success and cancel flags plus process id and port),
 * with equality defined over all four fields, so two results are equal only when every field
 * matches.
 */
using System;

namespace Melmedex.Rsm.UPUtilities
{
    [Serializable]
    public struct LaunchResult
    {
        public bool Success { get; set; }
        public bool CancelledBeforeLaunch { get; set; }
        public int Pid { get; set; }
        public int Port { get; set; }

        #region "Equals and Operator Overloads"

        public static bool operator ==(LaunchResult leftIn, LaunchResult rightIn)
        {
            return leftIn.Equals(rightIn);
        }

        public static bool operator !=(LaunchResult leftIn, LaunchResult rightIn)
        {
            return !leftIn.Equals(rightIn);
        }

        public override bool Equals(object obj)
        {
            // A boxed LaunchResult is unboxed and compared field by field; null or any other type
            // yields false.
            return ((obj is LaunchResult) && Equals((LaunchResult)obj));
        }

        public bool Equals(LaunchResult other)
        {
            return (Success.Equals(other.Success) && CancelledBeforeLaunch.Equals(other.CancelledBeforeLaunch) && this.Pid == other.Pid && this.Port == other.Port);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = 0;
                // Each field is folded in by multiplying the running value by 397 and XORing.
                // Unchecked lets the product wrap instead of throwing. Example: Success true (hash
                // 1), Cancelled false (hash 0), Pid 5 and Port 0 go 1, 397, 157612, 62571964.
                result = (result * 397) ^ Success.GetHashCode();
                result = (result * 397) ^ CancelledBeforeLaunch.GetHashCode();
                result = (result * 397) ^ Pid;
                result = (result * 397) ^ Port;

                return result;
            }
        }

        #endregion 
    }
}
