using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// Base string class for strings that weren't meant to be used as general purpose strings.
    /// </summary>
    public class ConvertibleString : AbstractPacketDataHandler<ConvertibleString>, IEnumerable, IEqualityComparer, IEquatable<ConvertibleString>
    {
        /// <summary>
        /// The backing string is null only when it is built from null through the string
        /// constructor. The implicit conversion maps null to null instead of wrapping it.
        /// </summary>
        private string _string;

        /// <summary>
        /// Method to construct an empty string.
        /// </summary>
        public ConvertibleString()
        {
            _string = String.Empty;
        }

        /// <summary>
        /// Method to construct from a value.
        /// </summary>
        /// <param name="value"></param>
        public ConvertibleString(string value)
        {
            _string = value;
        }


        /// <summary>
        /// Implicit conversion to a string.
        /// </summary>
        /// <param name="value">The conversion values.</param>
        /// <returns>Converted value</returns>
        public static implicit operator string(ConvertibleString value)
        {
            // This throws NullReferenceException if value is null.
            return value._string;
        }

        /// <summary>
        /// Implicit conversion from a string.
        /// </summary>
        /// <param name="value">the value to convert.</param>
        /// <returns>Converted value</returns>
        public static implicit operator ConvertibleString(string value)
        {
            return value == null ? null : new ConvertibleString(value);
        }

        /// <summary>
        /// Breaks up a string  into substrings that are based on the characters in an array.
        /// </summary>
        /// <param name="delimiterStrings">A string array that delimits the substrings in this string, an empty array that contains no delimiters, or null.</param>
        /// <param name="options">One of the enumeration values that specifies whether to trim substrings and include empty substrings.</param>
        /// <returns></returns>
        public string[] Split(string[] delimiterStrings, StringSplitOptions options)
        {
            return _string.Split(delimiterStrings, options);
        }

        /// <summary>
        /// Returns the string.
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return _string;
        }

        /// <summary>
        /// Gets the Enumerator.
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            return _string.GetEnumerator();
        }

        /// <summary>
        /// Delimiter to know when complete.
        /// </summary>
        public override byte[] PacketDataFinisher
        {
            // A new array is returned on each access, so callers cannot change the marker.
            get { return Encoding.UTF8.GetBytes("<<EndOfStringData>>"); }
        }
        
        /// <summary>
        /// Writes the object to a Xml stream.
        /// </summary>
        /// <param name="writer">Xml Text writer to write out contents to.</param>
        /// <param name="writeDisklessData">If true, writes all data in an object to the stream (can be large).</param>
        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteElementString("string", _string);
        }

        /// <summary>
        /// Reads an object from an xml node.
        /// </summary>
        /// <param name="node">Node to read object from.</param>
        /// <returns>Instantiated object</returns>
        public override ConvertibleString ReadFromXml(XmlNode node)
        {
            var stringNode = node.SelectSingleNode("string");
            // This throws if the node has no "string" child element.
            _string =  stringNode.InnerText;
            return this;
        }

        /// <summary>
        /// Checks if this object and the other object are equal.
        /// </summary>
        /// <param name="other">The object to check equality with.</param>
        /// <returns>True/False</returns>
        public bool Equals(ConvertibleString other)
        {
            // The comparison is ordinal and case-sensitive. It throws if this instance wraps null.
            return other != null ? _string.Equals(other.ToString()) : false;
        }

        /// <summary>
        /// Uses the GetHashCode of the basis string.
        /// </summary>
        /// <returns>Integer based hash of the overall object</returns>
        public override int GetHashCode()
        {
            // A null backing string hashes to 0 to match GetHashCode(object), though Equals on
            // such an instance throws.
            return _string == null ? 0 : _string.GetHashCode();
        }

        /// <summary>
        /// Checks for equality using the string value.
        /// </summary>
        /// <param name="x">The convertible string to test on the left hand side.</param>
        /// <param name="y">The convertible string to test on the right hand side.</param>
        /// <returns>True if these strings are the same, false otherwise.</returns>
        public bool Equals(object x, object y)
        {
            // This compares by ToString, so any two objects with the same text are equal. It
            // throws if either argument is null.
            return x.ToString() == y.ToString();
        }

        /// <summary>
        /// Uses the GetHashCode of the underlying string basis.
        /// </summary>
        /// <param name="obj">The convertible string to get a hashcode for.</param>
        /// <returns>Integer identifying hashcode of the underlying string.</returns>
        public int GetHashCode(object obj)
        {
            return obj.GetHashCode();
        }
    }
}
