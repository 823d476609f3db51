/*
 * Adds two collection helpers: get-or-add for dictionaries, and predicate-based removal on a bulk
 * observable collection with its change notifications batched.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;

namespace TelvoVan.VaCodeInspections
{
    internal static class Extensions
    {
        /// <summary>
        /// Similar to <see cref="IDictionary{TKey,TValue}.this[TKey]"/>,
        /// except that creates and adds it if not present.
        /// </summary>
        public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));
            // On a miss, the new value is stored and returned by the same assignment expression;
            // e.g. with an empty dictionary and key 3, a new TValue is stored under 3 and the next
            // call returns that same object.
            return dictionary.TryGetValue(key, out var result) ? result : dictionary[key] = new TValue();
        }

        public static int RemoveAll<T>(this BulkObservableCollection<T> @this, Predicate<T> match)
        {
            if (@this == null)
                throw new ArgumentNullException(nameof(@this));
            if (match == null)
                throw new ArgumentNullException(nameof(match));
            int removed = 0;
            // Bulk mode groups the removals into one notification batch instead of one per item.
            @this.BeginBulkOperation();
            // Walks backward so removing index i doesn't shift items still to be checked; e.g. in
            // [a,b,c], removing b at 1 leaves a at 0 for the next step.
            for (int i = @this.Count - 1; i >= 0; --i)
            {
                if (match(@this[i]))
                {
                    @this.RemoveAt(i);
                    removed++;
                }
            }
            @this.EndBulkOperation();
            // Number of items removed, which is 0 for an empty collection.
            return removed;
        }
    }
}
