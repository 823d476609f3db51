using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections {
    static class Extensions {
        /// <summary>
        /// Gets a value for the specified key from a dictionary; if the value is not present,
        /// automatically creates the value.
        /// </summary>
        /// <param name="dictionary">A dictionary of keys and values.</param>
        /// <param name="key">The key being looked up.</param>
        /// <returns>The value associated with <paramref name="key"/> if present, otherwise result of invoking the default constructor for type <typeparamref name="TValue"/>.</returns>
        /// <remarks>
        /// <para>When this method returns, the dictionary is guaranteed to contain an entry for <paramref name="key"/> whose value is equal to the return value of this method. If the dictionary did not contain an item for the specified key, a new entry with the default value is added and returned.</para>
        /// </remarks>
        public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new() {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            TValue value;
            bool contained = dictionary.TryGetValue(key, out value);
            if (!contained)
                dictionary.Add(key, value = new TValue());

            return value;
        }

        /// <summary>
        /// Removes all items that match the predicate within a single bulk operation.
        /// </summary>
        /// <returns>Returns the number of items removed from the collection.</returns>
        public static int RemoveAll<T>(this Microsoft.VisualStudio.Language.Intellisense.BulkObservableCollection<T> _this, Predicate<T> match) {
            if (_this == null) {
                throw new ArgumentNullException("this");
            }
            if (match == null) {
                throw new ArgumentNullException("match");
            }

            Int32 removed = 0;

            _this.BeginBulkOperation();
            for (Int32 i = _this.Count - 1; i >= 0; i--) {
                if (match(_this[i])) {
                    _this.RemoveAt(i);
                    removed++;
                }
            }
            _this.EndBulkOperation();

            return removed;
        }
    }
}
