using System;

namespace Melmedex.Rsm.Utilities.Remoting
{
    /// <summary>
    /// Base class for remote objects whose validation <br/>
    /// returns a number instead of throwing exceptions.
    /// </summary>
    public abstract class AbstractOptimizedRemotingObject : MarshalByRefObject, IOptimizedRemotingObject, IValidatableObject
    {
        /// <summary>
        /// Returns the given number unchanged.
        /// </summary>
        /// <param name="number">the number to return</param>
        public int ValidateByReturningNumber(int number)
        {
            // The return value is the validation result, so callers check a number instead of
            // catching exceptions across the remoting boundary.
            return number;
        }
    }
}
