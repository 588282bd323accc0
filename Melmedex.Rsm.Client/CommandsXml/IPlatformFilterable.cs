using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// An object which can be filtered by platform.
    /// </summary>
    public interface IPlatformFilterable
    {
        /// <summary>
        /// The platforms used as filters.
        /// </summary>
        IEnumerable<String> PlatformFilters { get; }

        /// <summary>
        /// The platform filters as a single string.
        /// </summary>
        String PlatformFiltersAsString { get; }
    }
}
