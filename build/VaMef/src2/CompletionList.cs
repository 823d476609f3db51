using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;
using Microsoft.VisualStudio.Language.Intellisense;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace DradaVia.VisualAssist
{
    // The IDE's completion items in display order as the core sees them (IVaCompletionList): the core names items
    // by text, and its index must point at the same item in the IDE's list.
    internal class CompletionList<T> : IVaCompletionList
    {
        private readonly IList<T> _items;
        private readonly Func<T, string> _getText;
        private VaCompletionMap<T> _map;

        public CompletionList(IList<T> items, Func<T, string> getText)
        {
            _items = items ?? new List<T>();
            _getText = getText;
        }

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public object GetItem(int index) => index >= 0 && index < _items.Count ? (object)_items[index] : null;

        // Index of the item shown as text, or of the item whose simplified text matches (the map's add order).
        public int FindItem(string text)
        {
            if (_map == null)
            {
                var map = new VaCompletionMap<T>(_items.Count);
                foreach (T item in _items)
                    map.Add(item, _getText(item) ?? "");
                _map = map;
            }
            return text != null && _map.TryGetValue(text, out _, out int index) ? index : -1;
        }

        // The core's index when it names the item the core means (or when its text is not to be checked), else the
        // index of the item with the core's text; -1 when there is none.
        public int ValidateItemIndex(CompletionInfoExchangeEventArgs args, bool ignoreText)
        {
            int index = args.Index;
            if (index >= 0 && index < _items.Count && (ignoreText || string.IsNullOrEmpty(args.Text) || _getText(_items[index]) == args.Text))
                return index;
            return FindItem(args.Text);
        }

        public void DoCleanup()
        {
            _map = null;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    internal static partial class VaCompletionUtils
    {
        public static void Log(string message) => MsgWriteLine(message);

        public static void LogDebug(string message) => Debug.WriteLine(message);

        public static void DebugMsg(string message) => Debug.WriteLine(message);

        public static void DebugWriteMessage(string message) => Debug.WriteLine(message);

        // The IDE's (filtered) completions of the set, for the core.
        public static CompletionList<Completion> DoFilterCompletion(CompletionSet completionSet, ICompletionSession session)
        {
            return new CompletionList<Completion>(completionSet.Completions, c => c.DisplayText);
        }
    }
}
