using System;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Flags that may be combined, where None means neither flag is set.
    /// </summary>
    [Flags]
    internal enum TreeNodeState
    {
        None = 0,
        Enabled = 1 << 0,
        Reserved = 1 << 1
    }
}
