namespace Melmedex.Rsm.Utilities
{
    using System;

    /// <summary>
    /// RSM specific error handling that we can root back to Job Configuration files
    /// </summary>
    public class InvalidJobConfigurationFileException : Exception
    {
        /// <summary>
        /// Constructor.
        /// Not overriden, as the InnerException is unneeded anywhere at this time
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="innerException">The exception causing this one</param>
        public InvalidJobConfigurationFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The exception message</param>
        public InvalidJobConfigurationFileException(string message)
            : base(message)
        {
        }
    }
}
