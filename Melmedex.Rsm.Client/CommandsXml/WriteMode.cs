namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Specifies how redirected output is written.
    /// </summary>
    public enum WriteMode
    {
        /// <summary>
        /// Output is not redirected.
        /// </summary>
        NoRedirect = 0,

        /// <summary>
        /// Output is appended to the target.
        /// </summary>
        Append = 1,

        /// <summary>
        /// Output overwrites the target.
        /// </summary>
        Overwrite = 2
    }
}
