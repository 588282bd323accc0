namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// What are the requirements for the position of the given string?
    /// 
    /// </summary>
    public enum PositionRequirement
    {
        /// <summary>
        /// Position doesn't matter
        /// </summary>
        None,
        /// <summary>
        /// The string is required to be at the start of the given text
        /// </summary>
        Start,
        /// <summary>
        /// The string is required to be at the end of the given text, after whitespace is trimmed
        /// </summary>
        End,
        /// <summary>
        /// The string is required to immediately follow a delimiting string, after whitespace is trimmed.            
        /// </summary>
        AfterDelimiter
    }
}
