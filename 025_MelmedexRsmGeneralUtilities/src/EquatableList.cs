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

            // Lists of different length are unequal before any sorting is done.
            if (Count != other.Count) return false;

            this.Sort();
            // Both lists are sorted in place, so comparing reorders the caller's list and the
            // other list, and T must be comparable or Sort throws.
            other.Sort();
            return this.SequenceEqual(other);
        }
    }
}
