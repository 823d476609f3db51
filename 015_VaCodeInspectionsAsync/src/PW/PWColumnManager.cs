/*
 * Tracks which of a ListView's GridView columns are shown, how wide they are and in what order,
 * and stores this through an IPWConfigStore. A column counts as hidden when its width is 0. The
 * width it had before hiding is kept in _hiddenWidth, so showing it again restores that width.
 * LoadConfig applies the saved state and SaveConfig writes it back. The header context menu
 * toggles columns or resets them, and saves after each change. Required columns are forced visible
 * on load, and their menu entries are disabled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Generic column visibility/width/order manager for a PW queue ListView.
    /// </summary>
    internal sealed class PWColumnManager
    {
        private readonly IList<PWColumnDef> _defs;
        private readonly IPWConfigStore _config;
        private readonly ListView _listView;
        /// <summary>
        /// Last known nonzero width for each column name, keyed by ordinal comparison. It restores
        /// a column when shown again and is the width saved while the column is hidden.
        /// </summary>
        private readonly Dictionary<string, double> _hiddenWidth = new Dictionary<string, double>(StringComparer.Ordinal);

        public PWColumnManager(IList<PWColumnDef> defs, IPWConfigStore config, ListView listView)
        {
            if (defs == null) throw new ArgumentNullException("defs");
            if (config == null) throw new ArgumentNullException("config");
            if (listView == null) throw new ArgumentNullException("listView");
            _defs = defs;
            _config = config;
            _listView = listView;
        }

        public void LoadConfig()
        {
            foreach (PWColumnDef def in _defs)
            {
                // A saved width of -1 means nothing is stored. Only values strictly between 0 and
                // 10000 are kept, so a stored 0 or 25000 falls back to DefaultWidth.
                double savedWidth = _config.GetInt("ColWidth_" + def.Name, -1);
                if (savedWidth > 0 && savedWidth < 10000)
                    _hiddenWidth[def.Name] = savedWidth;
                // Required columns never default to hidden. Optional columns default to a
                // visibility flag of 0 only when HiddenByDefault is set.
                bool hiddenByDefault = !def.Required && def.HiddenByDefault;
                bool visible = _config.GetInt("ColVisible_" + def.Name, hiddenByDefault ? 0 : 1) != 0;
                if (def.Required)
                    visible = true;
                if (visible)
                {
                    def.Column.Width = _hiddenWidth.ContainsKey(def.Name) ? _hiddenWidth[def.Name] : def.DefaultWidth;
                }
                else
                {
                    // An accepted saved width is kept so the column reopens at that size.
                    // DefaultWidth is only a fallback.
                    if (!_hiddenWidth.ContainsKey(def.Name))
                        _hiddenWidth[def.Name] = def.DefaultWidth;
                    def.Column.Width = 0;
                }
            }
        }

        public void SaveConfig()
        {
            foreach (PWColumnDef def in _defs)
            {
                bool visible = IsVisible(def);
                _config.SetInt("ColVisible_" + def.Name, visible ? 1 : 0);
                // Hidden columns store their remembered width rather than 0, so a later LoadConfig
                // can restore it. The width is truncated to an int, e.g. 120.7 is stored as 120.
                double width = visible ? def.Column.Width : (_hiddenWidth.ContainsKey(def.Name) ? _hiddenWidth[def.Name] : def.DefaultWidth);
                _config.SetInt("ColWidth_" + def.Name, (int)width);
            }
        }

        public void ResetToDefaults()
        {
            // Clearing the remembered widths means columns hidden after the reset remember their
            // new width, and ones shown again use DefaultWidth.
            _hiddenWidth.Clear();
            foreach (PWColumnDef def in _defs)
                def.Column.Width = def.DefaultWidth;
            var gv = _listView.View as GridView;
            if (gv != null)
            {
                // Positions are settled in ascending order, each def moving to its own index in
                // _defs. For example, a column at index 2 that belongs at 0 is moved there, which
                // shifts the others right. Columns missing from the GridView (IndexOf returns -1)
                // are skipped.
                for (int i = 0; i < _defs.Count; i++)
                {
                    int current = gv.Columns.IndexOf(_defs[i].Column);
                    if (current != i && current >= 0)
                        gv.Columns.Move(current, i);
                }
            }
        }

        /// <summary>
        /// Only right-clicks that land inside a column header get this menu. Anywhere else the
        /// event is marked handled, so no context menu opens.
        /// </summary>
        public void OnHeaderContextMenuOpening(ListView listView, ContextMenuEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            if (dep == null)
            {
                e.Handled = true;
                return;
            }
            DependencyObject header = dep;
            // Walks up the visual tree from the clicked element until a header is found or the
            // root is passed.
            while (header != null && !(header is GridViewColumnHeader))
                header = VisualTreeHelper.GetParent(header);
            if (header == null)
            {
                e.Handled = true;
                return;
            }
            var menu = new ContextMenu
            {
                PlacementTarget = listView,
                Placement = PlacementMode.MousePoint,
                Style = listView.TryFindResource(typeof(ContextMenu)) as Style
            };
            var columnsMenu = new MenuItem { Header = "Columns" };
            foreach (PWColumnDef def in _defs)
            {
                bool visible = IsVisible(def);
                var item = new MenuItem
                {
                    Header = def.Header,
                    IsCheckable = !def.Required,
                    IsChecked = visible,
                    IsEnabled = !def.Required,
                    Tag = def
                };
                if (def.Required)
                {
                    item.IsChecked = true;
                    item.IsEnabled = false;
                }
                item.Click += ColumnMenuItem_Click;
                columnsMenu.Items.Add(item);
            }
            menu.Items.Add(columnsMenu);
            menu.Items.Add(new Separator());
            var resetItem = new MenuItem { Header = "Reset Columns" };
            // Saves straight after resetting so the default widths are also persisted.
            resetItem.Click += (s, args) => { ResetToDefaults(); SaveConfig(); };
            menu.Items.Add(resetItem);
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            var def = (PWColumnDef)item.Tag;
            // The toggle is decided by the column's current width, not by the menu item's checked
            // state.
            if (IsVisible(def))
                HideColumn(def);
            else
                ShowColumn(def);
            SaveConfig();
        }

        private static bool IsVisible(PWColumnDef def)
        {
            return def.Column.Width > 0;
        }

        private void ShowColumn(PWColumnDef def)
        {
            double target = _hiddenWidth.ContainsKey(def.Name) ? _hiddenWidth[def.Name] : def.DefaultWidth;
            // A remembered width of 10 or less is treated as too narrow, e.g. 8, and DefaultWidth
            // is used instead.
            def.Column.Width = target > 10 ? target : def.DefaultWidth;
        }

        private void HideColumn(PWColumnDef def)
        {
            // Only a nonzero width is recorded, so hiding an already hidden column does not
            // overwrite the remembered width with 0.
            if (def.Column.Width > 0)
                _hiddenWidth[def.Name] = def.Column.Width;
            def.Column.Width = 0;
        }
    }
}
