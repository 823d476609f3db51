/*
 * Two extension helpers. One is a dictionary lookup that adds a default-constructed value on a
 * miss. The other removes the items of a BulkObservableCollection that match a predicate and
 * returns how many it removed.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;

namespace TelvoVan.VaCodeInspections
{
    static class Extensions
    {
        // after http://msdn.microsoft.com/en-us/library/bb383977.aspx
        public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            TValue value;
            // On a miss the new TValue is both stored under the key and returned, so later calls
            // for that key get the same instance.
            if (!dictionary.TryGetValue(key, out value))
                dictionary.Add(key, value = new TValue());
            return value;
        }

        // after http://msdn.microsoft.com/en-us/library/bb347471.aspx
        public static int RemoveAll<T>(this BulkObservableCollection<T> _this, Predicate<T> match)
        {
            if (_this == null)
                throw new ArgumentNullException("this");
            else if (match == null)
                throw new ArgumentNullException("match");

            var result = 0;
            // All removals happen inside one bulk operation, and the loop runs backwards so
            // RemoveAt never shifts an index still to be visited. For example, with 5 items and
            // indices 1 and 3 matching, removing 3 first leaves index 1 in place; the result is 2.
            _this.BeginBulkOperation();
            for (var i = _this.Count - 1; i >= 0; i--)
                if (match(_this[i]))
                {
                    _this.RemoveAt(i);
                    result++;
                }
            _this.EndBulkOperation();
            return result;
        }
    }
}
