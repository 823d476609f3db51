using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.PW
{
    // ---------------------------------------------------------------- Browse tree model

    /// <summary>
    /// Observable collection of BrowseNodes with batched bulk-replace support.
    /// </summary>
    internal sealed class BrowseNodeCollection : ObservableCollection<BrowseNode>
    {
        /// <summary>
        /// Replaces all items via Clear + Items.Add(each), then
        /// fires ONE Reset notification instead of one per added item.
        /// </summary>
        internal void ReplaceAll(List<BrowseNode> items)
        {
            Items.Clear();
            foreach (BrowseNode item in items)
                Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }

    internal sealed class BrowseNode
    {
        public string Kind { get; set; }
        public string Display { get; set; }
        public int Id { get; set; }
        public int? ProjectId { get; set; }
        public List<string> Keys { get; set; }
        public List<string> Vals { get; set; }
        public bool Loaded { get; set; }
        public override string ToString() { return Display; }
        public BrowseNodeCollection Children { get; } = new BrowseNodeCollection();

        // Client-side search cache:
        public string SearchText { get; private set; }
        public List<BrowseNode> AllChildren { get; set; }

        /// <summary>
        /// Build concatenated lowercase search corpus.
        /// Covers display + all detail key/value pairs.
        /// </summary>
        public void BuildSearchText()
        {
            var sb = new StringBuilder();
            if (Display != null) sb.Append(Display).Append('\n');
            if (Keys != null && Vals != null)
            {
                for (int i = 0; i < Keys.Count && i < Vals.Count; i++)
                {
                    if (Keys[i] != null) sb.Append(Keys[i]).Append('\n');
                    if (Vals[i] != null) sb.Append(Vals[i]).Append('\n');
                }
            }
            SearchText = sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Look up a detail value by key name (case-insensitive, first match).
        /// Returns null if key not found.
        /// </summary>
        public string ValueOf(string key)
        {
            if (Keys == null || Vals == null) return null;
            return ValueOf(Keys, Vals, key);
        }

        /// <summary>Static overload for callers holding raw key/val arrays.</summary>
        private static string ValueOf(List<string> keys, List<string> vals, string key)
        {
            for (int i = 0; i < keys.Count && i < vals.Count; i++)
            {
                if (String.Equals(keys[i], key, StringComparison.OrdinalIgnoreCase))
                    return vals[i];
            }
            return null;
        }
    }

    internal sealed class HistoryEntry
    {
        public string Kind;
        public int Id;
        public int ProjectId;
        public string HashId;
        public string Display;
        public bool SameAs(HistoryEntry o)
        {
            return o != null && Kind == o.Kind && Id == o.Id && ProjectId == o.ProjectId
                && String.Equals(HashId, o.HashId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
