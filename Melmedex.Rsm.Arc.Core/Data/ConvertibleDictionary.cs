/*
 * Specializes the ConvertibleString dictionary for plain strings. It converts to and from
 * Dictionary<string, string> by wrapping each key and value, and unwraps them again with ToString.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class ConvertibleDictionary : ConvertibleDictionary<ConvertibleString, ConvertibleString>
    {
        public ConvertibleDictionary()
        {
        }

        /// <summary>
        /// A null argument throws ArgumentNullException from LINQ's ToDictionary.
        /// </summary>
        public ConvertibleDictionary(IDictionary<string, string> baseDictionary)
            :base(baseDictionary.ToDictionary(x => new ConvertibleString(x.Key), x => new ConvertibleString(x.Value)))
        {
            
        }

        public Dictionary<string, string> ToDictionary()
        {
            return DictionaryData.ToDictionary(x => x.Key.ToString(), x => x.Value.ToString());
        }
    }
}
