using System.Collections.Generic;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Writes entries of the solver execution controller input file.
    /// </summary>
    public interface ISecInputWriter
    {
        /// <summary>
        /// Each form writes one entry, holding a single value, a list of values or a list of key
        /// and value pairs.
        /// </summary>
        void WriteEntry(string entryType, string name, string value);
        void WriteEntry(string entryType, string name, IEnumerable<string> valueList);
        void WriteEntry(string entryType, string name, IEnumerable<KeyValuePair<string, string>> keyValuePairList);
        /// <summary>
        /// WriteInputData and WriteModifier take no entry type from the caller.
        /// </summary>
        void WriteInputData(string name, string value);
        void WriteInputData(string name, IEnumerable<string> valueList);
        void WriteInputData(string name, IEnumerable<KeyValuePair<string, string>> keyValuePairList);
        void WriteModifier(string name, string value);
    }
}
