/*
 * Parses Python-style literal text into .NET collections: dict text in braces or Set(name=value)
 * form into a string dictionary, and list or tuple text into a read-only list of strings. Both
 * entry points strip the outer delimiters, let ParseCollectionElements split the rest at top-level
 * commas while skipping quoted text and nested brackets, then turn each piece into a value. None
 * maps to null, and quoted pieces are optionally unquoted and unescaped by ParseStringLiteral. A
 * FormatException raised along the way, including from the lazy splitter, is rethrown wrapped with
 * the offending text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Melmedex.Rsm.Utilities.PythonUtils
{
    public static class PythonSyntaxHelper
    {
        /// <summary>
        /// Matches one quoted literal: optional u prefix, optional r captured as raw, then the same
        /// quote character at both ends around content that may span lines. The greedy content
        /// means 'a' + 'b' also matches, with content a' + 'b.
        /// </summary>
        private static readonly Regex _quotedStringPattern =
            new Regex(@"^[uU]?(?<raw>[rR]?)(?<quote>[""'])(?<string>.*)\k<quote>$",
                RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Same shape with a three-character delimiter that must repeat exactly at the end;
        /// MatchQuotedString tries it only after the single form matches.
        /// </summary>
        private static readonly Regex _tripleQuotedStringPattern =
            new Regex(@"^[uU]?(?<raw>[rR]?)(?<quote>[""']{3})(?<string>.*)\k<quote>$",
                RegexOptions.Singleline | RegexOptions.Compiled);

        public static IDictionary<string, string> ConvertStringToDictionary(string input)
        {
            return ConvertStringToDictionary(input, true);
        }

        public static bool CheckEndsWith(this string input, string value)
        {
            return input.EndsWith(value, System.StringComparison.OrdinalIgnoreCase);
        }
        public static bool CheckStartsWith(this string input, string value)
        {
            return input.StartsWith(value, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The brace form splits each pair at a colon, the Set( form at an equals sign. Example:
        /// {'a': 1, 'b': None} gives a mapped to "1" and b to null; Set(x='y') gives x mapped to
        /// "y".
        /// </summary>
        public static IDictionary<string, string> ConvertStringToDictionary(string input, bool parseStringLiteral)
        {
            var delimiter = ':';

            input = input.Trim();

            try
            {
                if (input.StartsWith("{"))
                {
                    if (!input.CheckEndsWith("}"))
                    {
                        throw new System.FormatException(
                            @"Dictionary must begin and end with braces { ... : ... }");
                    }

                    // Drops the outer braces; {} leaves an empty string and so yields an empty
                    // dictionary.
                    input = input.Substring(1, input.Length - 2);
                }
                else if (input.CheckStartsWith("Set("))
                {
                    if (!input.CheckEndsWith(@")"))
                        throw new System.FormatException();
                    // Removes the four-character Set( prefix and the closing parenthesis.
                    input = input.Substring(4, input.Length - 5);
                    delimiter = '=';
                }
                else
                {
                    throw new System.FormatException(
                        Locale.Message.Format(
                            "Trying to parse a Dictionary from Non Dictionary string: \n {0}",
                            input));
                }
                var returnDictionary = new Dictionary<string, string>();
                var tokens = ParseCollectionElements(input);

                foreach (var tok in tokens)
                {
                    // Keys come back already unquoted and unescaped, whatever parseStringLiteral
                    // says.
                    var pair = ParseKeyValuePair(tok, delimiter);

                    // A key of None, quoted or not, is skipped, since the key was unquoted before
                    // this test. A repeated key overwrites the earlier value.
                    if (pair.Key == GetNullString())
                    {
                        continue;
                    }

                    // Values are tested before unquoting, so only a bare None becomes null and
                    // 'None' stays text.
                    if (pair.Value == GetNullString())
                    {
                        returnDictionary[pair.Key] = null;
                    }
                    else if (parseStringLiteral)
                    {
                        returnDictionary[pair.Key] = ParseStringLiteral(pair.Value);
                    }
                    else
                    {
                        returnDictionary[pair.Key] = pair.Value;
                    }
                }

                return returnDictionary;
            }
            catch (System.FormatException ex)
            {
                // The message shows input as it stood when the error occurred: the trimmed text,
                // or the inner text once the outer delimiters were removed.
                throw new System.FormatException(
                    Locale.SystemMessage.Format("Invalid dictionary syntax: {0}", input), ex);
            }
        }

        public static ReadOnlyCollection<string> ConvertStringToList(string input)
        {
            return ConvertStringToList(input, true);
        }

        /// <summary>
        /// Square brackets and parentheses are accepted and handled the same way. Example: ['a',
        /// None, (1, 2)] gives "a", null and "(1, 2)"; nested collections stay as raw text.
        /// </summary>
        public static ReadOnlyCollection<string> ConvertStringToList(string input, bool parseStringLiteral)
        {
            input = input.Trim();

            try
            {
                if (input.CheckStartsWith("["))
                {
                    if (!input.CheckEndsWith("]"))
                    {
                        throw new System.FormatException(@"List must begin and end with brackets [ ... ]");
                    }

                    input = input.Substring(1, input.Length - 2);
                }
                else if (input.CheckStartsWith("("))
                {
                    if (!input.CheckEndsWith(")"))
                    {
                        throw new System.FormatException(@"Tuple must begin and end with parenthesis ( ... )");
                    }

                    input = input.Substring(1, input.Length - 2);
                }
                else
                {
                    throw new System.FormatException(
                        Locale.Message.Format("Trying to parse a List from Non List string: \n {0}",
                            input));
                }

                var returnList = new List<string>();

                // ParseCollectionElements is an iterator, so its bracket errors surface during the
                // foreach below, still inside this try and so wrapped like the rest.
                var tokens = ParseCollectionElements(input);

                foreach (var tok in tokens)
                {
                    // Only a bare None token becomes null; a quoted 'None' becomes the string
                    // None.
                    if (tok == GetNullString())
                    {
                        returnList.Add(null);
                    }
                    else
                    {
                        returnList.Add(parseStringLiteral ? ParseStringLiteral(tok) : tok);
                    }
                }

                return returnList.AsReadOnly();
            }
            catch (System.FormatException ex)
            {
                throw new System.FormatException(string.Format(@"Invalid list syntax: {0}", input), ex);
            }
        }

        public static string GetNullString()
        {
            return "None";
        }

        /// <summary>
        /// Tests only the single-quote pattern, which a triple-quoted literal also satisfies.
        /// </summary>
        public static bool IsQuotedString(string input)
        {
            return _quotedStringPattern.IsMatch(input);
        }

        /// <summary>
        /// Unquoted text such as numbers or names is returned unchanged. Example: 'a\tb' becomes a
        /// and b separated by a tab, while r'a\tb' keeps the backslash and t.
        /// </summary>
        private static string ParseStringLiteral(string input)
        {
            var match = MatchQuotedString(input);
            if (match.Success)
            {
                input = match.Result("${string}");

                // Raw strings are not unescaped.
                if (string.IsNullOrEmpty(match.Result("${raw}")))
                {
                    try
                    {
                        // Regex.Unescape turns sequences such as \n and \t into characters; an
                        // escape it rejects throws ArgumentException, rethrown as FormatException
                        // so the callers' handlers catch it.
                        input = Regex.Unescape(input);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new System.FormatException(ex.Message, ex);
                    }
                }
            }
            return input;
        }

        private static string TrimQuotes(string input)
        {
            var match = MatchQuotedString(input);
            if (!match.Success)
            {
                return input;
            }

            return match.Result("${string}");
        }

        private static Match MatchQuotedString(string input)
        {
            // Match both types of quoted string.  Triple-quoted string should have precedence over single-quoted.
            var match = _quotedStringPattern.Match(input);
            if (match.Success)
            {
                // Example: '''abc''' matches the single form with content ''abc'', so the triple
                // form is tried and yields abc; 'a' is too short for the triple form and keeps the
                // single match.
                var tripleQuotedMatch = _tripleQuotedStringPattern.Match(input);
                if (tripleQuotedMatch.Success)
                {
                    match = tripleQuotedMatch;
                }
            }
            return match;
        }

        /// <summary>
        /// Kinds of opening bracket kept on the nesting stack, so each closer must match the most
        /// recent opener.
        /// </summary>
        private enum TokenType
        {
            List,
            Dictionary,
            ParenPair
        }

        /// <summary>
        /// Splits text at commas outside quotes and outside any (), [] or {} nesting, yielding each
        /// trimmed piece lazily. Example: 'a, b', [1, 2], {'k': (3, 4)} yields three pieces. Empty
        /// pieces, as from a trailing comma, are dropped; a closer without its matching opener, or
        /// an opener still open at the end, throws FormatException.
        /// </summary>
        private static IEnumerable<string> ParseCollectionElements(string input)
        {
            var stack = new Stack<TokenType>();

            var myBuilder = new StringBuilder();
            string currentToken;

            var inString = false;
            var inEscape = false;
            // Quote character that opened the current string; the other quote character does not
            // end it.
            char stringQuote = ' ';

            foreach (var ch in input)
            {
                // Check if we're in a quoted string
                if (inString)
                {
                    // Quoted text is copied as is, quotes and backslashes included, so later
                    // unquoting sees the full literal.
                    myBuilder.Append(ch);

                    // Check if the quote has been escaped
                    if (ch == '\\')
                    {
                        // If we're already in an escape, then this backslash should become text.
                        // This is for the case where we see 'foo\\' (escaped backslash at end.)
                        inEscape = !inEscape;
                    }
                    else if (inEscape)
                    {
                        // Escape has just ended, so don't turn off inString
                        inEscape = false;
                    }
                    else if (ch == stringQuote)
                    {
                        inString = false;
                    }
                    continue;
                }
                // We're not in a string

                if (ch == ',')
                {
                    // Delimiter between elements
                    if (stack.Count == 0)
                    {
                        // Top level comma --> new token.
                        currentToken = myBuilder.ToString().Trim();
                        if (currentToken.Length > 0)
                        {
                            yield return currentToken;
                        }
                        myBuilder = new StringBuilder();
                        continue;
                    }
                    else
                    {
                        // Embedded comma, will be evaluated later
                        myBuilder.Append(ch);
                    }
                    continue;
                }

                myBuilder.Append(ch);
                // Opening quotes and brackets are appended before they change state, so each piece
                // keeps its original text.
                switch (ch)
                {
                    case '"':
                    case '\'':
                        inString = true;
                        stringQuote = ch;
                        break;
                    case '(':
                        stack.Push(TokenType.ParenPair);
                        break;
                    case ')':
                        if (stack.Count == 0 || stack.Pop() != TokenType.ParenPair)
                        {
                            throw new System.FormatException();
                        }
                        break;
                    case '[':
                        stack.Push(TokenType.List);
                        break;
                    case ']':
                        if (stack.Count == 0 || stack.Pop() != TokenType.List)
                        {
                            throw new System.FormatException();
                        }
                        break;
                    case '{':
                        stack.Push(TokenType.Dictionary);
                        break;
                    case '}':
                        if (stack.Count == 0 || stack.Pop() != TokenType.Dictionary)
                        {
                            throw new System.FormatException();
                        }
                        break;
                }
            }

            if (stack.Count > 0)
            {
                throw new System.FormatException();
            }

            currentToken = myBuilder.ToString().Trim();

            if (currentToken.Length > 0)
            {
                yield return currentToken;
            }
        }

        /// <summary>
        /// Splits one piece at the first delimiter outside quotes: the key is the text before it,
        /// unquoted by ParseStringLiteral, and the value is the trimmed rest. Example: for 'a:b': 1
        /// the quoted colon stays in the key, the outer colon is the sixth character, so maxIndex
        /// is 6 and Substring(6) trims to 1, giving a:b and 1. No delimiter, or one as the last
        /// character, throws FormatException.
        /// </summary>
        private static KeyValuePair<string, string> ParseKeyValuePair(string input, char delimiter)
        {
            var key = new StringBuilder();
            string value = null;

            var inString = false;
            var inEscape = false;
            var stringQuote = ' ';
            var maxIndex = 0;

            foreach (var ch in input)
            {
                // Counts characters consumed so far, the delimiter included, so
                // Substring(maxIndex) starts just after it.
                maxIndex++;

                if (inString)
                {
                    key.Append(ch);

                    // Check if the quote has been escaped
                    if (ch == '\\')
                    {
                        inEscape = !inEscape;
                    }
                    else if (inEscape)
                    {
                        // Escape has just ended, so don't turn off inString
                        inEscape = false;
                    }
                    else if (ch == stringQuote)
                    {
                        inString = false;
                    }
                    continue;
                }

                if (ch == delimiter)
                {
                    if (maxIndex >= input.Length)
                    {
                        break;
                    }

                    value = input.Substring(maxIndex).Trim();
                    break;
                }
                key.Append(ch);
                if (ch == '\'' || ch == '"')
                {
                    inString = true;
                    stringQuote = ch;
                }
            }
            if (value == null)
            {
                throw new System.FormatException(Locale.SystemMessage.Format("Bad key/value pair: {0}", input));
            }
            var keyStr = ParseStringLiteral(key.ToString().Trim());

            return new KeyValuePair<string, string>(keyStr, value);
        }
    }
}
