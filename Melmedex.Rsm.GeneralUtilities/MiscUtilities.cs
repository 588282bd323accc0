using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.GeneralUtilities
{
    public static class MiscUtilities
    {
        /// <summary>
        /// Return all elements as comma separated string
        /// </summary>
        /// <typeparam name="T">Type parameter</typeparam>
        /// <param name="list">List to compose string from</param>
        /// <returns>Returns list of elements comma separated with "[" and "]" brackets on the start and at the end e.g.: [string1,string2,...,stringN]</returns>
        public static string EnumerableToString<T>(IEnumerable<T> list)
        {
            // Null and empty input both give "[-]".
            if (list == null || !list.Any())
                return "[-]";

            string result = null;
            foreach (var element in list)
            {
                // Null elements are skipped, so a sequence of only nulls also gives "[-]".
                if (element != null)
                {
                    // An element whose ToString is empty leaves result empty, so the next element
                    // opens with "[" again.
                    result += string.Format("{0}{1}", string.IsNullOrEmpty(result) ? "[" : ",", element);
                }
            }
            if (string.IsNullOrEmpty(result))
                result += "[-";
            result += "]";
            return result;
        }
    }
}
