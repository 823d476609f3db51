/*
 * Extends a WPF ListView with column sorting driven by attached properties on its GridView
 * columns. Sorting orders the default collection view of ItemsSource by the grouping properties,
 * then the column's semicolon-separated sort properties, then an "ordinal" property. It then marks
 * the sorted header with an arrow and raises SortChanged. Header clicks, once AllowUserDefinedSort
 * is called, flip the direction on the same column and start ascending on a new one. A plain left
 * click selects only the clicked item unless drag selection is allowed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.Controls
{
    internal class SortableListView : ListView
    {
        /// <summary>
        /// The last sorted column and its direction drive toggling on repeated header clicks,
        /// re-sorting when GroupingSort changes, and the result of GetSort.
        /// </summary>
        private GridViewColumn _lastColumnClicked;
        private ListSortDirection _lastDirection;
        private const char arrow_up = '▲';
        private const char arrow_down = '▼';
        /// <summary>
        /// Semicolon-separated property names that are always sorted first, ascending, ahead of the
        /// chosen column.
        /// </summary>
        private string _groupingSort = string.Empty;

        /// <summary>
        /// Exposes ListBox's protected SetSelectedItems so callers can select several items at
        /// once.
        /// </summary>
        public void SelectItems(IEnumerable items)
        {
            SetSelectedItems(items);
        }

        /// <summary>
        /// Header sorting is opt-in: the handler catches Click events that bubble up from the
        /// column header buttons.
        /// </summary>
        public void AllowUserDefinedSort()
        {
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
        }

        /// <summary>
        /// Sorts the specified column.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="ascending">if set to <c>true</c>, sorts ascending.</param>
        public void SetSort(int column, Boolean ascending = true)
        {
            // Any failure, such as a view that is not a GridView or an index out of range, is
            // swallowed.
            try
            {
                Sort((View as GridView).Columns[column], ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sorts the specified column.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="ascending">if set to <c>true</c>, sorts ascending.</param>
        public void SetSort(GridViewColumn column, Boolean ascending = true)
        {
            // Exceptions raised while sorting are swallowed rather than passed to the caller.
            try
            {
                Sort(column, ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets the index of the column that is sorted, and if it is sorted ascending.
        /// </summary>
        /// <param name="ascending">if set to <c>true</c> [ascending].</param>
        /// <returns></returns>
        public int GetSort(out Boolean ascending)
        {
            // Falls back to column 0 when no column has been sorted yet or the last one is no
            // longer in the view; the direction reads ascending before any sort, because that is
            // the enum's default value.
            ascending = _lastDirection == ListSortDirection.Ascending;
            var index = (View as GridView).Columns.IndexOf(_lastColumnClicked);
            if (index == -1)
                index = 0;
            return index;
        }

        /// <summary>
        /// Sort keys are added in priority order: each grouping property ascending, each property
        /// in sortBy in the requested direction, and finally "ordinal" in that direction as the
        /// tie-breaker. For example, GroupingSort "Group" and sortBy "Name;Line" descending give
        /// Group ascending, then Name, Line and ordinal descending. Nothing happens when no default
        /// view is returned.
        /// </summary>
        private void DoSort(string sortBy, ListSortDirection direction)
        {
            var dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource);

            if (dataView != null)
            {
                dataView.SortDescriptions.Clear();
                foreach (var s in GroupingSort.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    dataView.SortDescriptions.Add(new SortDescription(s, ListSortDirection.Ascending));
                }
                foreach (var s in sortBy.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    dataView.SortDescriptions.Add(new SortDescription(s, direction));
                }
                dataView.SortDescriptions.Add(new SortDescription("ordinal", direction));
                dataView.Refresh();
            }
        }

        /// <summary>
        /// Ignores clicks that are not on a header, on headers without a column, on columns whose
        /// Enabled attached value is false, and on the padding header.
        /// </summary>
        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked == null)
                return;
            if (headerClicked.Column == null)
                return;
            if (!GetEnabled(headerClicked.Column))
                return;
            if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;
                // A new column always starts ascending, and the same column flips direction on
                // each click.
                if (headerClicked.Column != _lastColumnClicked)
                    direction = ListSortDirection.Ascending;
                else
                {
                    if (_lastDirection == ListSortDirection.Ascending)
                        direction = ListSortDirection.Descending;
                    else
                        direction = ListSortDirection.Ascending;
                }

                Sort(headerClicked.Column, direction);
            }
        }

        /// <summary>
        /// Setting this re-applies the last sort so the new grouping keys take effect at once;
        /// before any sort, nothing is re-applied.
        /// </summary>
        public string GroupingSort
        {
            set
            {
                _groupingSort = value;
                if (_lastColumnClicked != null)
                    Sort(_lastColumnClicked, _lastDirection);
            }
            get
            {
                return _groupingSort;
            }
        }

        /// <summary>
        /// Strips trailing spaces and arrow characters from the header text, then appends one arrow
        /// when a direction is given, while null leaves the header bare. For example, "Name ▲" with
        /// ascending false becomes "Name ▼". The header is reassigned only when its text changes.
        /// </summary>
        static void ApplyColumnArrow(GridViewColumn column, bool? ascending)
        {
            string newValue = column.Header.ToString();
            string oldValue = newValue;
            newValue = newValue.TrimEnd(' ', arrow_up, arrow_down);
            if (ascending.HasValue)
            {
                newValue += " " + (ascending.Value ? arrow_up : arrow_down);
            }

            if (newValue != oldValue)
            {
                column.Header = newValue;
            }
        }

        /// <summary>
        /// Sorts the specified column.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="direction">The direction.</param>
        public void Sort(GridViewColumn column, ListSortDirection direction = ListSortDirection.Ascending)
        {
            // A column without a sort property name still gets an arrow and becomes the last
            // column, but the items are not reordered.
            var sortBy = GetSortPropertyName(column);
            if (!String.IsNullOrEmpty(sortBy))
                DoSort(sortBy, direction);
            // A default column sorted ascending shows no arrow.
            if (GetIsDefault(column) && direction == ListSortDirection.Ascending)
                ApplyColumnArrow(column, null);
            else
                ApplyColumnArrow(column, ascending: direction == ListSortDirection.Ascending);

            // Only the previously sorted column loses its arrow.
            if (_lastColumnClicked != null && _lastColumnClicked != column)
            {
                ApplyColumnArrow(_lastColumnClicked, null);
            }

            _lastColumnClicked = column;
            _lastDirection = direction;
            // Raised after the state is stored, so handlers that call GetSort see the new column
            // and direction.
            if (SortChanged != null)
                SortChanged(this, _lastColumnClicked, _lastDirection);
        }

        /// <summary>
        /// Sorts the first column whose header is a string exactly equal to header; the match
        /// includes any arrow suffix the header currently shows, and empty or unmatched names do
        /// nothing.
        /// </summary>
        public void Sort(string header, ListSortDirection direction = ListSortDirection.Ascending)
        {
            if (header == null || header == "")
            {
                return;
            }

            GridViewColumn gridViewColumn = null;
            foreach (GridViewColumn gridColumn in ((GridView)View).Columns)
            {
                if (gridColumn.Header is string && ((string)gridColumn.Header) == header)
                {
                    gridViewColumn = gridColumn;
                    break;
                }
            }
            if (gridViewColumn != null)
            {
                this.Sort(gridViewColumn, direction);
            }
        }

        public event SortChangedHandler SortChanged;

        public delegate void SortChangedHandler(SortableListView sender, GridViewColumn column, ListSortDirection direction);

        /// <summary>
        /// SortPropertyName holds a column's semicolon-separated item property names; when it is
        /// empty, Sort only updates the arrows.
        /// </summary>
        public static string GetSortPropertyName(GridViewColumn obj)
        {
            return (string)obj.GetValue(SortPropertyNameProperty);
        }

        // Using a DependencyProperty as the backing store!
        public static readonly DependencyProperty SortPropertyNameProperty =
            DependencyProperty.RegisterAttached("SortPropertyName", typeof(string), typeof(SortableListView));

        public static void SetSortPropertyName(GridViewColumn obj, string value)
        {
            obj.SetValue(SortPropertyNameProperty, value);
        }

        // Using a DependencyProperty as the backing store!
        public static readonly DependencyProperty IsDefaultProperty =
            DependencyProperty.RegisterAttached("IsDefault", typeof(bool), typeof(SortableListView), new PropertyMetadata(false));

        /// <summary>
        /// IsDefault, false unless set, marks the column whose ascending sort shows no arrow.
        /// </summary>
        public static bool GetIsDefault(GridViewColumn obj)
        {
            return (bool)obj.GetValue(IsDefaultProperty);
        }

        public static void SetIsDefault(GridViewColumn obj, bool value)
        {
            obj.SetValue(IsDefaultProperty, value);
        }
        // Using a DependencyProperty as the backing store!
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SortableListView), new PropertyMetadata(true));

        /// <summary>
        /// Enabled, true unless set, decides whether clicking the column's header sorts it.
        /// </summary>
        public static bool GetEnabled(GridViewColumn obj)
        {
            return (bool)obj.GetValue(EnabledProperty);
        }

        public static void SetEnabled(GridViewColumn obj, bool value)
        {
            obj.SetValue(EnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether dragging the mouse can select the column. Normally you need to hold down SHIFT to do this.
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow drag select]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowDragSelect { get; set; }

        /// <summary>
        /// A plain single left click on an item is handled here: the selection is cleared, only the
        /// clicked item is selected and it gets focus. Other buttons, modifier keys, double clicks,
        /// clicks off any item, or AllowDragSelect fall through to the normal handling.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            if (AllowDragSelect || e.ChangedButton != MouseButton.Left || Keyboard.Modifiers != ModifierKeys.None || e.ClickCount > 1)
            {
                base.OnPreviewMouseDown(e);
                return;
            }

            var itemAtPoint = WindowHelp.GetContainerAtPoint<ListViewItem>(this, e.GetPosition(this));
            if (itemAtPoint == null)
            {
                base.OnPreviewMouseDown(e);
                return;
            }

            // The original selection mode is restored right after the clicked item is selected in
            // Single mode.
            var originalMode = SelectionMode;
            SelectedItems.Clear();
            SelectionMode = SelectionMode.Single;
            itemAtPoint.IsSelected = true;
            SelectionMode = originalMode;
            itemAtPoint.Focus();

            // If focus did not land within the list, the list itself takes it so keyboard input
            // still reaches the control.
            if (!IsKeyboardFocusWithin)
            {
                Focus();
            }

            e.Handled = true; // the event would otherwise (re-)set the mouse position to the first element
        }



    }
}
