namespace Melmedex.Rsm.Utilities.Remoting
{
    /// <summary>
    /// Utility object is used to test is object is 'alive'
    /// </summary>
    public interface IValidatableObject
    {
        /// <summary>
        /// Method which tests if a remote object is alive
        /// </summary>
        /// <param name="number">number to use in the validation process</param>
        /// <returns>number passed in must be returned back</returns>
        int ValidateByReturningNumber(int number);
    }
}
