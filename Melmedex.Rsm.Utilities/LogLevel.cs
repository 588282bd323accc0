namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Logger level. This enumeration is shared by other Client/Server applications (Monitor,TM,link,scriptengine)
    /// Enum members must not be changed because they store the current logging level in the Registry.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Order and names must stay fixed, since stored logging levels depend on them.
        /// </summary>
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL,
        PERFORMANCE,

        // Mixed-case names used by callers; each is the same level as its upper-case name.
        Trace = DEBUG,
        Debug = DEBUG,
        Info = INFO,
        Warning = WARN,
        Warn = WARN,
        Error = ERROR
    }
}
