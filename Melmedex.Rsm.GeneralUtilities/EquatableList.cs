using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// Equatable list to enable list comparison
    /// </summary>
    /// <typeparam name="T">type of the element stored in the list</typeparam>   
    public class EquatableList<T> : List<T>, IEquatable<EquatableList<T>> where T : IEquatable<T>
    {
        /// <summary>
        /// Determines whether the list holds an element equal to the given one, using the elements' Equals method
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public bool Contains(T element)
        {
            // Compares through T.Equals rather than the default comparer, so a null element in the
            // list throws here.
            return this.Any(t => t.Equals(element));
        }


        /// <summary>
        /// Perfom the equality comparison
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(EquatableList<T> other)
        {
            if (other == null) return false;

            // Lists of different length are unequal before any element is compared.
            if (Count != other.Count) return false;

            // Elements are matched against a copy of the other list, so neither list is reordered
            // and T need not be comparable.
            var remaining = new List<T>(other);
            return this.All(t => remaining.Remove(t));
        }
    }
}
