/*
 * Handles sorting and layout for the symbols explorer: a column-header click reads the list's new
 * sort column and direction, saves them through Config and redisplays the symbols. The mixed-data
 * comparers read the shared sortAscending field that this handler refreshes, so a redisplay after
 * a click uses the new direction. Other members restore splitter proportions, apply deferred focus
 * to the selected unit row, and find a matching bracket in a string.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DradaVia.PdbSymbolServer;
using TelvoVan.VaCodeInspections.Controls;
using DradaVia.VaDebuggerTools.SpotTheSymbol.Controls;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer {
    public partial class ExploreControl : UserControl, Config.IConfig {
        private void explore_symbols_ColumnHeaderClicked(SortableListView control, GridViewColumn column, ListSortDirection sortDirection) {
            ToolUtilities.InvokeOnDispatcher(this, () => {
                // The sort is read before SaveConfig so that the saved configuration holds the new
                // column and direction.
                sortColumn = (symbols_sort_column)symbolsList.GetSort(out sortAscending);
                Config.SaveConfig(this, true);
                DisplaySymbols(explore_symbols_all, false);
            }, null);
        }
        private void fxInitializeSplittersDelegate() {
            try {
                // A zero or NaN part would give a zero or undefined ratio, so the rows keep their
                // existing heights in that case.
                if (splitter_p1 != 0 && !double.IsNaN(splitter_p1) && splitter_p2 != 0 && !double.IsNaN(splitter_p2)) {
                    // Set initial position of splitter
                    double pixelsPerStarAcross = splitter_p1 + splitter_p2;
                    // The two heights are relative star weights: p1=300 and p2=100 give 0.75* and
                    // 0.25*, a three-to-one split of the space.
                    unitsRow.Height = new GridLength(splitter_p1 / pixelsPerStarAcross, GridUnitType.Star);
                    symbolsRow.Height = new GridLength(splitter_p2 / pixelsPerStarAcross, GridUnitType.Star);
                }
            } catch(Exception) {
            }
        }
        private void OnModeChange_Delayed() {
            // ThrowIfNotOnUIThread throws unless the call is on the Visual Studio main thread.
            ThreadHelper.ThrowIfNotOnUIThread("OnModeChange");

            UpdateControls();
        }
        private void explore_units_PreviewKeyDown_Delayed() {
            // ContainerFromIndex returns null while the row has no generated container, so focus
            // is moved only when one exists.
            System.Windows.Controls.ListViewItem item = unitsList.ItemContainerGenerator.ContainerFromIndex(unitsList.SelectedIndex) as System.Windows.Controls.ListViewItem;
            if (item != null) {
                Keyboard.Focus(item);
            }
        }

        private void explore_units_filter_Delayed() {
            if (unitsList.SelectedIndex != -1) {
                ListViewItem lvi = this.unitsList.ItemContainerGenerator.ContainerFromIndex(this.unitsList.SelectedIndex) as ListViewItem;
                if (lvi != null) {
                    Keyboard.Focus(lvi);
                }
            }
        }

        /// <summary>
        /// Symbols that are not SizedUndecoratedSymbol count as length 0, so with x of length 16
        /// against an unsized y, x sorts after y when ascending.
        /// </summary>
        private int symbols_sort_by_mixeddata_size(Symbol x, Symbol y) {
            int ret = (int)((x as SizedUndecoratedSymbol != null ? (x as SizedUndecoratedSymbol).length : 0) - (y as SizedUndecoratedSymbol != null ? (y as SizedUndecoratedSymbol).length : 0));
            if (ret == 0) {
                // Ties fall back to absolute address, then to sort_name compared
                // case-insensitively with leading colons removed.
                ret = (int)(x.address.absolute_address - y.address.absolute_address);
                if (ret == 0) {
                    ret = string.Compare(x.sort_name.TrimStart(new char[] { ':' }), y.sort_name.TrimStart(new char[] { ':' }), true);
                }
            }

            // Negating the final result reverses every level of the tie-break chain at once.
            if (!sortAscending) ret = -ret;
            return ret;
        }
        private int symbols_sort_by_mixeddata_type(Symbol x, Symbol y) {
            // Compares the runtime type names, which groups symbols by their concrete class.
            int ret = string.Compare(x.GetType().ToString(), y.GetType().ToString(), true);
            if (ret == 0) {
                ret = (int)(x.address.absolute_address - y.address.absolute_address);
                if (ret == 0) {
                    ret = string.Compare(x.sort_name.TrimStart(new char[] { ':' }), y.sort_name.TrimStart(new char[] { ':' }), true);
                }
            }

            if (!sortAscending) ret = -ret;
            return ret;
        }
        private int symbols_sort_by_mixeddata_unit(Symbol x, Symbol y) {
            // unit_none is compared as an empty string, so symbols without a unit come first when
            // ascending.
            int ret = string.Compare(x.unitname == SymbolsServerConstants.unit_none ? "" : x.unitname, y.unitname == SymbolsServerConstants.unit_none ? "" : y.unitname, true);
            if (ret == 0) {
                ret = (int)(x.address.absolute_address - y.address.absolute_address);
                if (ret == 0) {
                    ret = string.Compare(x.sort_name.TrimStart(new char[] { ':' }), y.sort_name.TrimStart(new char[] { ':' }), true);
                }
            }
            if (!sortAscending) ret = -ret;
            return ret;
        }

        // Parses a symbol name into ret|name|params sections
        private static readonly Regex basic_name_split = new Regex(
@"^((public|protected|private|\[thunk\])[:])*\s*(?<ret>.*?)(?<name>(([:][:])?((`[0-9a-z_$~,\-@\"":{}() ]+')|[0-9a-z_$~\-@{}]|operator(\s)*([(][)]|(.*?))(?=((\s)*[(])|$)))+(?=((\s)*[(])|$))(?<params>.*)$",
RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Walks from pos1 toward pos2, excluding pos2, in steps of dir, which must reach pos2
        /// exactly; returns the index where the depth falls back to zero, or null. For "f(a(b))"
        /// from 1 to 7 with '(' and ')', the depth goes 1, 2, 1, 0 and the result is 6.
        /// </summary>
        private static int? find_closing(string h, int pos1, int pos2, int dir, char incr, char decr) {
            int current = 0;
            for (int i = pos1; i != pos2; i += dir) {
                if (h[i] == incr) {
                    current += 1;
                    continue;
                }
                if (h[i] == decr) {
                    if ((current -= 1) == 0) {
                        return i;
                    }
                    continue;
                }
            }
            return null;
        }
    }
}
