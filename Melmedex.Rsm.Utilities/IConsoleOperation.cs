namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Console application operations (like --help) defined in this interface
    /// </summary>
    public interface IConsoleOperation
    {
        /// <summary>
        /// The returned int is used as the operation's result code.
        /// </summary>
        int Execute();
    }
}
