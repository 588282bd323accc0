using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// An object which can be filtered by keywords.
    /// </summary>
    public interface IKeywordFilterable
    {
        /// <summary>
        /// The keywords used as filters.
        /// </summary>
        IEnumerable<String> KeywordFilters { get; }

        /// <summary>
        /// The keyword filters as a single string.
        /// </summary>
        String KeywordFiltersAsString { get; }
    }
}
