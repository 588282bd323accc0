namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// Definition of a function used to parse some type
    /// </summary>
    /// <param name="input">The string to be parsed</param>
    /// <param name="value">Output: the parsed value</param>
    /// <returns>True if there is a valid conversion; false otherwise.  If false, there will be no output parameter</returns>
    public delegate bool ParsingFunction(string input, out object value);
}
