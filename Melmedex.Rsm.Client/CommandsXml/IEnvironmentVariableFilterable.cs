using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// An object which can be filtered by environment variables.
    /// </summary>
    public interface IEnvironmentVariableFilterable
    {
        /// <summary>
        /// The environment variable name and value pairs used as filters.
        /// </summary>
        IEnumerable<KeyValuePair<String, String>> EnvironmentVariableFilters { get; }
    }
}
