using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Class for parsing pairs of Expert Properties that are sent to SEC - both modifiers and key value pairs.
    /// </summary>
    public static class ExpertPropertiesParser 
    {
        /// <summary>
        /// Separates entries in the expert properties string; a comma inside a value therefore
        /// splits it into two entries.
        /// </summary>
        private const string PairDelimiter = ",";
        private const string InputKeyValueDelimiter = "=";
        private const string ModifierKeyValueDelimiter = " ";

        /// <summary>
        /// Returns whether a key/value pair with this name is found in in the expertProperties string.
        /// </summary>
        /// <param name="expertProperties">The expert properties string.</param>
        /// <param name="inputName">Name of the input.</param>
        /// <returns></returns>
        public static bool IsInputDefined(string expertProperties, string inputName)
        {
            // Parsing runs the illegal-character check on every entry, so a quote or bracket
            // anywhere throws even when looking up an unrelated input.
            var pairs = ExtractInputs(expertProperties);
            return CheckIfKeyIsInPairsList(inputName, pairs);
        }

        /// <summary>
        /// Determines whether a modifier pair is found in the expertProperties string.
        /// </summary>
        /// <param name="expertProperties">The expert properties string.</param>
        /// <param name="modifierName">Name of the modifier.</param>
        /// <returns></returns>
        public static bool IsModifierDefined(string expertProperties, string modifierName) 
        {
            var pairs = ExtractModifiers(expertProperties);
            return CheckIfKeyIsInPairsList(modifierName, pairs);
        }

        /// <summary>
        /// Extracts the value of a modifier in the given expertProperties string.
        /// </summary>
        /// <param name="expertProperties">The expert properties.</param>
        /// <param name="modifierName">Name of the modifier.</param>
        public static string GetModifierValue(string expertProperties, string modifierName)
        {
            var pairs = ExtractModifiers(expertProperties);
            // Throws InvalidOperationException when no modifier has this name; call
            // IsModifierDefined first to avoid it.
            var pair = GetItemFromPairsList(modifierName, pairs);
            return pair.Value;
        }

        /// <summary>
        /// Gets the input value.
        /// </summary>
        /// <param name="expertProperties">The expert properties.</param>
        /// <param name="inputName">Name of the input.</param>
        public static string GetInputValue(string expertProperties, string inputName)
        {
            var pairs = ExtractInputs(expertProperties);
            var pair = GetItemFromPairsList(inputName, pairs);
            return pair.Value;
        }

        /// <summary>
        /// Extracts the modifiers found in the given expertProperties
        /// </summary>
        /// <param name="expertProperties">The expert properties string.</param>
        /// <returns></returns>
        public static IDictionary<string, string> ExtractModifiers(string expertProperties) 
        {
            // Modifiers are the entries without an '=', so an entry like "flag" or "flag value" is
            // never also read as an input.
            var pairs = GetKeyValuePairFromMessage(new Func<string, bool>(ModsWanted), new Func<string, IEnumerable<string>>(GetModPair), expertProperties);
            return CreateDictionaryFromKeyValuePairCollection(pairs);
        }


        /// <summary>
        /// Extracts the input data found in the given expertProperties
        /// </summary>
        /// <param name="expertProperties">The expert properties string.</param>
        /// <returns></returns>
        public static IDictionary<string, string> ExtractInputs(string expertProperties) 
        {
            var pairs = GetKeyValuePairFromMessage(new Func<string, bool>(InputsWanted), new Func<string, IEnumerable<string>>(GetInputPair), expertProperties);
            return CreateDictionaryFromKeyValuePairCollection(pairs);
        }

        /// <summary>
        /// A bare modifier such as "Verbose" becomes ["Verbose", "True"]; "Level 3" becomes
        /// ["Level", "3"], split at the first space after outer spaces are trimmed.
        /// </summary>
        internal static string[] GetModPair(string pair) 
        {
            pair = pair.TrimStart(' ').TrimEnd(' ');
            
            // if there is a modifier with no value, set to "True"
            if (pair.IndexOf(ModifierKeyValueDelimiter, StringComparison.Ordinal) == -1) 
            {
                return new String[] {pair, "True"};
            }

            return GetPairGeneric(pair, ModifierKeyValueDelimiter);
        }

        /// <summary>
        /// Only entries containing '=' reach here, so the delimiter is always found; "a = b" yields
        /// keys and values that keep their inner spaces, e.g. "a " and " b".
        /// </summary>
        internal static string[] GetInputPair(string pair) 
        {
            return GetPairGeneric(pair, InputKeyValueDelimiter);
        }

        /// <summary>
        /// Matching is exact and case-sensitive on the key, including any spaces left around it.
        /// </summary>
        private static KeyValuePair<string,string> GetItemFromPairsList(string name, IEnumerable<KeyValuePair<string, string>> pairs) 
        {
            foreach (var pair in pairs)
            {
                if (pair.Key == name)
                {
                    return pair;
                }
            }
            throw new InvalidOperationException("Expert Property not found : " + name);
        }       

        private static bool CheckIfKeyIsInPairsList(string name, IEnumerable<KeyValuePair<string, string>> pairs) 
        {
            foreach (var pair in pairs)
            {
                if (pair.Key == name)
                    return true;
            }
            return false;
        }


        private static void CheckForIllegalCharacters(IEnumerable<string> pairs) 
        {
            foreach (var pair in pairs)
            {
                // Quotes are rejected here, so the quote-to-double-quote replacement in the writer
                // never sees expert properties parsed by this class.
                if (pair.IndexOfAny(new[] { '\'', '\"', '[', '{', '(', ']', '}', ')'}) != -1)
                {

                    if (pair.IndexOf("\'", StringComparison.Ordinal) != -1 || pair.IndexOf("\"", StringComparison.Ordinal) != -1)
                    {
                        throw new InvalidOperationException("Single or double quotes are currently not supported.");
                    }
                    
                    if (pair.IndexOf("{", StringComparison.Ordinal) != -1 || pair.IndexOf("}", StringComparison.Ordinal) != -1)
                    {
                        throw new InvalidOperationException("Python Dictionaries are currently not supported.");
                    }

                    if (pair.IndexOf("[", StringComparison.Ordinal) != -1 || pair.IndexOf("]", StringComparison.Ordinal) != -1)
                    {
                        throw new InvalidOperationException("Python Lists are currently not supported.");
                    }

                    if (pair.IndexOf("(", StringComparison.Ordinal) != -1 || pair.IndexOf(")", StringComparison.Ordinal) != -1)
                    {
                        throw new InvalidOperationException("Python tuples are currently not supported.");
                    }
                }

                // don't match entries like key1 = key2 = vale 
                if (pair.IndexOf(InputKeyValueDelimiter, StringComparison.Ordinal) != -1 &&
                    pair.IndexOf(InputKeyValueDelimiter, StringComparison.Ordinal) != pair.LastIndexOf(InputKeyValueDelimiter, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Multiple key/value assignments in one key/value pair - e.g., key1=key2=val.");
                }
            }
        }

        private static string[] GetPairGeneric(string pair, string delimiter) 
        {
            pair = pair.TrimStart(' ').TrimEnd(' ');
            
            // split key and value
            var index = pair.IndexOf(delimiter, StringComparison.Ordinal);
            // Everything after the first delimiter is the value, so "Mode fast run" gives key
            // "Mode" and value "fast run".
            return new [] { pair.Substring(0, index), pair.Substring(index + 1) }; 
        }

        private static bool ModsWanted(string pair) 
        {
            return !InputsWanted(pair);
        }

        private static bool InputsWanted(string pair) 
        {
            return pair.IndexOf(InputKeyValueDelimiter, StringComparison.Ordinal) != -1;
        }

        /// <summary>
        /// Both delegates are called through DynamicInvoke, so a delegate with the wrong signature
        /// fails only at run time.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetKeyValuePairFromMessage(Delegate wantedPair, 
            Delegate parser, string expertProperties) 
        {
            var pairs = new List<KeyValuePair<string, string>>();

            // Null or empty input gives an empty list, so lookups report the key as absent instead
            // of throwing.
            if (string.IsNullOrEmpty(expertProperties))
            {
                return pairs;
            }

            // list of e.g., "key=value", or "modifier mod_value"
            var expertPropertyPairs = expertProperties.Split(PairDelimiter.ToCharArray());
            CheckForIllegalCharacters(expertPropertyPairs);

            foreach(var str in expertPropertyPairs) 
            {
                if ((bool)wantedPair.DynamicInvoke(str)) 
                {
                    // wanted pair we search either means whether we want input or modifier pair
                    var pair = (string[])parser.DynamicInvoke(str); // parse "key = value" into ["key", "value"], parse "modifier mod_value" into ["modifier", "mod_value"]

                    // parser returns null from the parsing if the input is customized as well. In that case
                    // we don't need to process it
                    if (pair != null)
                    {
                        pairs.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
                    }
                }
            }

            return pairs;
        }

        private static Dictionary<string, string> CreateDictionaryFromKeyValuePairCollection( IEnumerable<KeyValuePair<string, string>> keyPairCollection)
        {
            var dict = new Dictionary<string, string>();

            foreach (var pair in keyPairCollection)
            {
                // Dictionary.Add throws ArgumentException when the same key appears twice, e.g.
                // "a=1,a=2" or two bare modifiers with the same name.
                dict.Add(pair.Key ,pair.Value);
            }

            return dict;
        }
    }
}
