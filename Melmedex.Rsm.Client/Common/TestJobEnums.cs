using System;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// An action performed on a test job.
    /// </summary>
    public enum TestJobAction
    {
        /// <summary>
        /// These values are stored as numbers, so they must not be renumbered; Abort comes after
        /// Interrupt, which is the gentler action.
        /// </summary>
        None = 0,
        Inquire = 1,
        Interrupt = 2,
        Abort = 3
    }

    /// <summary>
    /// When the test job action is performed.
    /// </summary>
    public enum TestJobActionTiming
    {
        /// <summary>
        /// Timings are listed in job lifecycle order, and None pairs with TestJobAction.None.
        /// </summary>
        None = 0,
        DuringSubmit = 1,
        AfterSubmit = 2,
        AfterPending = 3,
        AfterRunning = 4
    }

    /// <summary>
    /// When the test job files are cleaned up.
    /// </summary>
    public enum TestJobCleanupOption
    {
        Always = 0,
        AfterSuccess = 1,
        Never = 2
    }

    /// <summary>
    /// Options for the files created for a test job.
    /// </summary>
    [Flags]
    public enum TestJobFileCreationFlags
    {
        /// <summary>
        /// The values are powers of two so they can be combined as flags; a new flag needs the next
        /// free bit, which is 32.
        /// </summary>
        None = 0,
        UseSubdirectory = 1,
        HasCapitalization = 2,
        HasSpaces = 4,
        HasSpecialCharacters = 8,
        IsBinary = 16
    }

    /// <summary>
    /// How the files of a test job are filtered.
    /// </summary>
    public enum TestJobFileFiltering
    {
        /// <summary>
        /// Automatic is zero, so it is the default for an unset field.
        /// </summary>
        Automatic = 0,
        GlobMatch = 1,
        Explicit = 2
    }

    /// <summary>
    /// The size of the files created for a test job.
    /// </summary>
    public enum TestJobFileSize
    {
        Small = 0,
        Medium = 1,
        Large = 2
    }
}
