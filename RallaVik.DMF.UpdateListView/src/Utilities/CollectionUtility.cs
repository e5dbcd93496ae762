using System;
using System.Collections.Generic;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    /// General utilities for collection manipulation.
    internal static class CollectionUtility
    {
        /// Copies a dictionary to another, using the same value (reference) in the destination dictionary.
        internal static void CopyDictionary<T, TU>(this IDictionary<T, TU> source, IDictionary<T, TU> destination)
        {
            // Values are shared, not copied, between the two dictionaries.
            CopyDictionary(source, destination, value => value);
        }

        /// Copies a dictionary to another, using a function to retrieve the value to place in the destination dictionary.
        internal static void CopyDictionary<T, TU>(this IDictionary<T, TU> source, IDictionary<T, TU> destination, Func<TU, TU> copyValueFunc)
        {
            foreach (var kvp in source)
            {
                // Keys already in the destination are kept; only missing keys are added, so
                // running it twice changes nothing.
                if (!destination.ContainsKey(kvp.Key))
                {
                    TU value = copyValueFunc(kvp.Value);
                    destination.Add(kvp.Key, value);
                }
            }
        }
    }
}
