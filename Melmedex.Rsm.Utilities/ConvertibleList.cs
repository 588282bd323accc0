using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Melmedex.Rsm.Utilities
{
    public partial class ConvertibleList : Communication.AbstractPacketDataHandler<ConvertibleList>, IList<string>
    {
        public ConvertibleList()
        {
            ListData = new SynchronizedCollection<string>();
        }

        /// <summary>
        /// ListData is filled from baseList in its order.
        /// </summary>
        public ConvertibleList(IEnumerable<string> baseList)
        {
            ListData = new SynchronizedCollection<string>(baseList);
        }

        /// <summary>
        /// A null items array throws on enumeration.
        /// </summary>
        public ConvertibleList(params string[] items)
        {
            ListData = new SynchronizedCollection<string>();
            foreach(string item in items)
            {
                ListData.Add(item);
            }
        }

        /// <summary>
        /// Convert the given string representing a list of quoted arguments into a ConvertibleList
        /// </summary>
        /// <param name="quotedArgumentString">String representing a list of arguments separated by
        /// spaces where arguments with spaces are quoted, for example: arg1 "second arg" arg3</param>
        /// <returns>A ConvertibleList of strings where arguments separated by spaces are items in the list</returns>
        public static ConvertibleList CreateListOfArguments(string quotedArgumentString)
        {
            // Quotes of either kind group characters, including spaces, into one argument. The
            // closing quote always adds an item, even an empty one. Example: a "b c" '' gives a, b
            // c and an empty string.
            ConvertibleList result = new ConvertibleList();
            if (string.IsNullOrEmpty(quotedArgumentString))
                return result;

            StringBuilder currentArgument = new StringBuilder();
            bool inDoubleQuotes = false;
            bool inSingleQuotes = false;
            foreach (char character in quotedArgumentString)
            {
                // A double quote inside single quotes still toggles double-quote mode; the two
                // quote kinds are not nested.
                if (character == '"')
                {
                    if (inDoubleQuotes)
                    {
                        result.Add(currentArgument.ToString());
                        currentArgument = new StringBuilder();
                    }
                    // An opening quote does not flush text gathered before it, so x"y z" gives the
                    // single item xy z.
                    inDoubleQuotes = !inDoubleQuotes;
                }
                else if (character == '\'')
                {
                    if (inSingleQuotes)
                    {
                        result.Add(currentArgument.ToString());
                        currentArgument = new StringBuilder();
                    }
                    inSingleQuotes = !inSingleQuotes;
                }
                else if (character == ' ' && !inDoubleQuotes && !inSingleQuotes)
                {
                    // Runs of spaces produce no empty items.
                    if (currentArgument.Length != 0)
                        result.Add(currentArgument.ToString());
                    currentArgument = new StringBuilder();
                }
                else
                {
                    currentArgument.Append(character);
                }
            }
            // Text left after an unclosed quote is still added as the last item.
            if (currentArgument.Length > 0)
                result.Add(currentArgument.ToString());
            return result;
        }

        /// <summary>
        /// Convert the given string representing a list of quoted arguments into a ConvertibleList
        /// </summary>
        /// <param name="quotedArgumentString">String representing a list of arguments separated by
        /// spaces where arguments with spaces are quoted, for example: arg1 "second arg" arg3</param>
        /// <returns>A ConvertibleList of strings where arguments separated by spaces are items in the list</returns>
        public ConvertibleList(string quotedArgumentString)
        {
            // Takes over the collection built by the parser instead of copying it.
            ListData = CreateListOfArguments(quotedArgumentString).ListData;
        }

        public SynchronizedCollection<string> ListData { get; private set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            ConvertibleList other = obj as ConvertibleList;
            if (other == null)
                return false;
            return Equals(other);
        }

        /// <summary>
        /// SynchronizedCollection compares its items in order, so two lists with the same items
        /// are equal.
        /// </summary>
        protected bool Equals(ConvertibleList other)
        {
            return ListData.Equals(other.ListData);
        }

        public override int GetHashCode()
        {
            // This hash comes from the items in order, matching Equals.
            return ListData == null ? 0 : ((IList)ListData).GetHashCode();
        }

        /// <summary>
        /// Build a string of items in this list separated by the given separator
        /// where any items with spaces are quoted
        /// </summary>        
        /// <param name="quoteToUse">String to use for quoting strings containing spaces</param>
        /// <returns>A string of the items in this list with items separated by the given separator</returns>
        public string GetQuotedStringForArgumentsWithSpaces(string quoteToUse)
        {
            char[] charactersToQuote = { ' ' };
            return GetQuotedStringForArgumentsWithSpecialCharacters(charactersToQuote, quoteToUse);
        }

        /// <summary>
        /// Build a string of items in this list separated by the given separator
        /// where any items with spaces are quoted
        /// </summary>        
        /// <param name="specialChars">Any character at the beginning or end of an argument that should
        /// trigger the quoting of the argument</param>
        /// <param name="quoteToUse">String to use for quoting strings containing spaces</param>
        /// <returns>A string of the items in this list with items separated by the given separator</returns>
        public string GetQuotedStringForArgumentsWithSpecialCharacters(char[] specialChars, string quoteToUse)
        {
            // The last argument is an identity transform, so items are quoted without further
            // change.
            return GetQuotedStringForArgumentsWithSpecialCharacters(specialChars, quoteToUse, (s, b) => s);
        }

        /// <summary>
        /// Build a string of the items in this list separated by spaces, where any item containing
        /// one of the special characters is quoted
        /// </summary>
        /// <param name="specialChars">Characters that trigger the quoting of an argument</param>
        /// <param name="quoteToUse">String to use for quoting</param>
        /// <param name="escape">Applied to every item; its second argument tells whether the item is
        /// inside the quotes</param>
        public string GetQuotedStringForArgumentsWithSpecialCharacters(char[] specialChars, string quoteToUse, Func<string, bool, string> escape)
        {
            var result = new StringBuilder();
            foreach (var value in ListData)
            {
                if (value == null)
                    continue;
                if (result.Length > 0)
                    result.Append(' ');
                if (value.IndexOfAny(specialChars) >= 0)
                    result.Append(quoteToUse).Append(escape(value, true)).Append(quoteToUse);
                else
                    result.Append(escape(value, false));
            }
            return result.ToString();
        }

        public override string ToString()
        {
            return ToString("{0}");
        }

        /// <summary>
        /// Null or whitespace items are skipped, and items are joined by single spaces with no
        /// trailing space. Example: a, empty, b with "{0}" gives "a b".
        /// </summary>
        public string ToString(string formatToUse)
        {
            string result = string.Empty;
            foreach (var value in ListData)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result += string.Format(formatToUse, value) + " ";
            }
            return result.Length > 0 ? (result.Substring(0, result.Length - 1)) : string.Empty;
        }

        /// <summary>
        /// The implicit string conversion drops blank items too, so converting a list to a string
        /// and back does not always give the same items.
        /// </summary>
        public static implicit operator string(ConvertibleList value)
        {
            return value.ToString("{0}");
        }

        #region protected interface

        public override byte[] PacketDataFinisher
        {
            get
            {
                // A new byte array is built on every access.
                return Encoding.UTF8.GetBytes("<<EndOfConvertibleListData>>");
            }
        }

        public override void WriteToXml(XmlTextWriter writer)
        {
            foreach (var listItem in ListData)
            {
                // Items are written as listItem elements in list order; a null item throws here.
                writer.WriteElementString("listItem", listItem.ToString(CultureInfo.InvariantCulture));
            }
        }

        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            this.WriteToXml(writer);
        }

        public override ConvertibleList ReadFromXml(XmlNode node)
        {
            // Reading replaces the current items and returns this instance, not a new list.
            ListData.Clear();
            XmlNodeList xnl = node.SelectNodes("listItem");
            foreach (XmlNode xmlItem in xnl)
            {
                ListData.Add(xmlItem.InnerText);
            }
            return this;
        }

        #endregion

        #region List interface implementation

        public IEnumerator<string> GetEnumerator()
        {
            return ListData.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(string item)
        {
            ListData.Add(item);
        }

        public void Clear()
        {
            ListData.Clear();
        }

        public bool Contains(string item)
        {
            return ListData.Contains(item);
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            ListData.CopyTo(array, arrayIndex);
        }

        public bool Remove(string item)
        {
            return ListData.Remove(item);
        }

        public int Count => ListData.Count;
        public bool IsReadOnly => ((ICollection<string>)ListData).IsReadOnly;

        public int IndexOf(string item)
        {
            return ListData.IndexOf(item);
        }

        public void Insert(int index, string item)
        {
            ListData.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            ListData.RemoveAt(index);
        }

        public string this[int index]
        {
            get { return ListData[index];  }
            set { ListData[index] = value; }
        }

        #endregion
    }
}
