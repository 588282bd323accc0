namespace Melmedex.Rsm.Utilities
{
    using System;

    /// <summary>
    /// RSM specific error handling that we can root back to Xml files used by RSM.
    /// </summary>
    public class InvalidXmlFileFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the InvalidXmlFileFormatException class.
        /// Not overriden, as the InnerException is unneeded anywhere at this time
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="innerException">The exception causing this one</param>
        public InvalidXmlFileFormatException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the InvalidXmlFileFormatException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        public InvalidXmlFileFormatException(string message)
            : base(message)
        {
        }
    }
}
