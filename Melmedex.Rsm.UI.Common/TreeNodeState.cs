/*
 * Combinable tree node flags; Disabled equals None, zero, so only Enabled and Local set bits.
 */
using System;

namespace Melmedex.Rsm.UI.Common
{
    [Flags]
    internal enum TreeNodeState
    {
        None = 0,
        Disabled = None,
        Enabled = 1 << 0,
        Local = 1 << 1
    }
}
