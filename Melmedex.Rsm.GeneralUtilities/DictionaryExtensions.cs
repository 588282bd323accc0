/*
 * Extension helpers for Dictionary: one adds an entry and rethrows a failed add with the key in
 * the message, the other removes a key only when it is present.
 */
using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.GeneralUtilities
{
    public static class DictionaryExtensions
    {
        public static void AddWithErrorMessages<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            try
            {
                dictionary.Add(key, value);
            }
            catch (ArgumentException e)
            {
                // The original exception stays as the inner exception. ArgumentNullException from
                // a null key is also caught here, since it derives from ArgumentException.
                throw new ArgumentException("Couldn't add the key '" + key + "' to the dictionary.", e);
            }
        }

        public static void RemoveIfKeyExists<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary.ContainsKey(key))
                dictionary.Remove(key);
        }

    }
}
