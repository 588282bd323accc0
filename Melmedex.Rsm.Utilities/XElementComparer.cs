namespace Melmedex.Rsm.Utilities
{
    using System.Collections.Generic;
    using System.Xml.Linq;

    /// <summary>
    /// A comparer used to match Xml elements.
    /// </summary>
    internal class XElementComparer : IEqualityComparer<XElement>
    {
        /// <summary>
        /// Check to see if two XElements are equal.
        /// They are considered to be equal when they have same value and name.
        /// </summary>
        /// <param name="x">The fisrt XElement.</param>
        /// <param name="y">The second XElement</param>
        /// <returns>Returns true if two XElements are equal. Otherwise return false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            if (object.ReferenceEquals(x, null) || object.ReferenceEquals(y, null))
            {
                return false;
            }

            // Value is the concatenated text of all descendants, so elements with the same name
            // and text but different attributes or structure compare as equal.
            return x.Name == y.Name && x.Value == y.Value;
        }

        /// <summary>
        /// Generate a hashcode of a XEelemnt.
        /// </summary>
        /// <param name="elem">The XEement to compute the hash code.</param>
        /// <returns>Returns the hash code of the XEelemnt.</returns>
        public int GetHashCode(XElement elem)
        {
            // Check to see if elem is null.
            if (object.ReferenceEquals(elem, null))
            {
                return 0;
            }

            //
            // Get hash code for the Name fields if it is not null
            // Otherwise use 0 for the Name hash.
            //
            int hashXElementName = elem.Name == null ? 0 : elem.Name.GetHashCode();

            // Get hash code for the Value field.
            int hashXElementValue = elem.Value.GetHashCode();

            // Calculate and return the hash code for the object.
            return hashXElementName ^ hashXElementValue;
        }
    }
}
