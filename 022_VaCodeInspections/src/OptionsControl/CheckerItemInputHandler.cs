/*
 * Adds keyboard and mouse behaviour to ListBoxItem elements in a list of checkers, switched on
 * through an attached bool property. Setting the property to true subscribes the item's Loaded and
 * Unloaded events, which add and remove the key and mouse handlers as the item enters and leaves
 * the tree. Setting it to false removes all of them. The handlers keep each CheckerViewModel's
 * Selected flag in step with the ListBox selection, toggle a checker's Enabled state, open the
 * level combo box, and cycle value combo boxes. They work by walking the visual tree up and down
 * from the item that raised the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    public static class CheckerItemInputHandler
    {
        /// <summary>
        /// Defaults to false, so items get no extra handling unless the property is set to true on
        /// them, for example through a style setter.
        /// </summary>
        public static readonly DependencyProperty HandleEvents =
            DependencyProperty.RegisterAttached(
                "HandleEvents",
                typeof(bool),
                typeof(CheckerItemInputHandler),
                new UIPropertyMetadata(false, OnHandleEventsChanged));

        public static bool GetHandleEvents(DependencyObject obj)
        {
            return (bool)obj.GetValue(HandleEvents);
        }

        public static void SetHandleEvents(DependencyObject obj, bool fix)
        {
            obj.SetValue(HandleEvents, fix);
        }

        /// <summary>
        /// Only ListBoxItem targets react; the property has no effect on any other element. If the
        /// item is already loaded when the property turns true, its Loaded event will not fire
        /// until a later reload, so the handlers are attached at once.
        /// </summary>
        private static void OnHandleEventsChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            var item = sender as ListBoxItem;
            if (item != null)
            {
                if((bool)e.NewValue)
                {
                    if (item.IsLoaded)
                    {
                        Attach(item, null);
                    }

                    item.Loaded += Attach;
                    item.Unloaded += Detach;
                }
                else
                {
                    // A null event argument tells Detach to also drop the Loaded and Unloaded
                    // subscriptions made above.
                    Detach(item, null);
                }
            }
        }

        /// <summary>
        /// Returns every CheckerViewModel in the items source, whether or not a filter hides it. A
        /// null list or source gives an empty sequence, and items of other types are skipped.
        /// </summary>
        private static IEnumerable<CheckerViewModel> GetAllCheckersInCurrentView(ListBox lb)
        {
            var visuals = lb?.ItemsSource;
            return visuals?.OfType<CheckerViewModel>() ?? Enumerable.Empty<CheckerViewModel>();
        }

        /// <summary>
        /// Handles Tab, Ctrl+A, Space, Alt+Up/Down and Shift+Alt+Up/Down. Any key combination not
        /// matched falls through unhandled to the item's normal processing.
        /// </summary>
        private static void Item_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // Alt combinations below would not match without this step.
            if (key == Key.System) key = e.SystemKey;

            // we need to handle "jumping" out of ListBox with
            // tab key because we want to tab through option values
            // without intermediate visiting ListBoxItem control
            if (key == Key.Tab)
            {
                var item = sender as ListBoxItem;
                // Applies only while focus sits on a control inside the item, not on the item
                // itself.
                if (!item.IsKeyboardFocused
                    && item.IsKeyboardFocusWithin)
                {
                    var focused = Keyboard.FocusedElement as UIElement;
                    if (focused != null)
                    {
                        var cco = focused.GetParentOfType<CheckerOptionContentControl>();
                        var shift = Keyboard.Modifiers
                            .HasFlag(ModifierKeys.Shift);
                        if (cco != null)
                        {
                            // Tab from the last option control, or Shift+Tab from the first, moves
                            // focus back to the item and marks the key handled. Tabbing inside the
                            // options is left to WPF.
                            if ((cco.IsLast && !shift)
                                || (cco.IsFirst && shift))
                            {
                                item.Focus();
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
            // handle Ctlr-A
            if (key == Key.A && Keyboard
                .Modifiers.HasFlag(ModifierKeys.Control))
            {
                var item = sender as ListBoxItem;
                if (item != null)
                {
                    e.Handled = true;
                    var list = item.GetParentOfType<ListBox>();
                    if (list == null) return;

                    // The filter from the default collection view decides which checkers count as
                    // visible; with no view or no filter, every checker is visible.
                    var checkers = GetAllCheckersInCurrentView(list).ToList();
                    var view = list.ItemsSource != null
                        ? CollectionViewSource.GetDefaultView(list.ItemsSource)
                        : null;
                    var visible = checkers.Where(c => view?.Filter?.Invoke(c) ?? true).ToList();
                    var vc = visible.Count;
                    var sc = visible.Count(c => c.Selected);

                    // Toggles select-all over the visible checkers. With 5 visible and 3 selected,
                    // sc=3 < vc=5, so all 5 become selected. With all 5 selected, everything is
                    // cleared. With none visible, 0 < 0 is false, so the selection is cleared.
                    if (sc < vc)
                    {
                        list.SelectedItems.Clear();
                        // Hidden checkers are deselected too, so a selection never mixes hidden
                        // and visible items.
                        foreach (var cvm in checkers)
                            cvm.Selected = false;

                        foreach (var cvm in visible)
                        {
                            cvm.Selected = true;

                            // Containers exist only for realized items, so for virtualized rows
                            // only the view model flag and SelectedItems change.
                            var lbi = list.ItemContainerGenerator
                                .ContainerFromItem(cvm) as ListBoxItem;
                            if (lbi != null)
                                lbi.IsSelected = true;
                        }
                        foreach (var cvm in visible.Distinct())
                            list.SelectedItems.Add(cvm);
                    }
                    else
                    {
                        list.SelectedItems.Clear();
                        foreach (var cvm in checkers)
                            cvm.Selected = false;
                    }
                }
            }
            // handle space
            else if (key == Key.Space
                && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
                && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Space toggles the checker's Enabled state. Only an item that is not selected
                // clears the rest of the selection first, so Space on a selected item keeps a
                // multi-selection intact.
                var lbi = sender as ListBoxItem;

                // along the way, make sure we deselect any other checker
                // in the list not under the current item
                if (lbi != null && lbi.IsSelected == false)
                {
                    var lb = lbi.GetParentOfType<ListBox>();
                    if (lb != null && lb.SelectedItems.Count != 0)
                    {
                        lb.SelectedItems.Clear();
                        foreach (var cvm in GetAllCheckersInCurrentView(lb))
                            cvm.Selected = false;
                    }
                }

                var checker = lbi?.DataContext as CheckerViewModel;
                if (checker != null)
                {
                    // The key is marked handled only when the item's DataContext is a
                    // CheckerViewModel.
                    checker.Enabled = !checker.Enabled;
                    e.Handled = true;
                }
            }
            // handle alt-down/alt-up on value control:
            // emulate same behavior as with default comboboxes in attribute selector
            else if ((key == Key.Down || key == Key.Up) &&
                Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    // shift-alt-up/shift-alt-down to toggle checker checkbox
                    var lbi = sender as ListBoxItem;

                    // along the way, make sure we deselect any other checker
                    // in the list not under the current item
                    if (lbi != null && lbi.IsSelected == false)
                    {
                        var lb = lbi.GetParentOfType<ListBox>();
                        if (lb != null && lb.SelectedItems.Count != 0)
                        {
                            lb.SelectedItems.Clear();
                            foreach (var cvm in GetAllCheckersInCurrentView(lb))
                                cvm.Selected = false;
                        }
                    }

                    // The toggle button flips only when the content control holds content. The key
                    // is marked handled either way, so Shift+Alt+Up/Down never reaches other
                    // controls.
                    var cb = (sender as ListBoxItem).GetChildOfType<CheckerToggleButton>();
                    var ccc = (sender as ListBoxItem).GetChildOfType<CheckerContentControl>();
                    if (cb != null && ccc?.Content != null)
                    {
                        cb.IsChecked = !cb.IsChecked;
                    }
                    e.Handled = true;
                }
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                {
                    // alt-up/alt-down to toggle value editor dropdown
                    var lbi = sender as ListBoxItem;

                    // along the way, make sure we deselect any other checker
                    // in the list not under the current item
                    if (lbi != null && lbi.IsSelected == false)
                    {
                        var lb = lbi.GetParentOfType<ListBox>();
                        if (lb != null && lb.SelectedItems.Count != 0)
                        {
                            lb.SelectedItems.Clear();
                            foreach (var cvm in GetAllCheckersInCurrentView(lb))
                                cvm.Selected = false;
                        }
                    }

                    var fe = Keyboard.FocusedElement as FrameworkElement;
                    if (fe != null)
                    {
                        ComboBox cb = null;
                        // if active element is valid ListBoxItem,
                        // try to get ValueEditor element
                        if (fe is ListBoxItem)
                        {
                            // From a focused ListBoxItem, its CheckerLevelComboBox is searched
                            // first.
                            cb = fe.GetChildOfType<CheckerLevelComboBox>();
                        }
                        // Otherwise, or if no such child exists, this climbs from the focused
                        // element through visual parents, falling back to the logical Parent,
                        // until it reaches any ComboBox or runs out of ancestors.
                        while (cb == null && fe != null)
                        {
                            fe = VisualTreeHelper.GetParent(fe) as FrameworkElement
                                ?? fe.Parent as FrameworkElement;
                            cb = fe as ComboBox;
                        }
                        if (cb != null)
                        {
                            if (!cb.IsDropDownOpen)
                            {
                                // Focusable is set before focusing so the combo box can take focus
                                // even when its template turned that off.
                                cb.Focusable = true;
                                cb.Focus();
                            }
                            // Opening and closing both go through this toggle; the key is handled
                            // only when a combo box was found.
                            cb.IsDropDownOpen = !cb.IsDropDownOpen;
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        // attach event handlers
        private static void Attach(object sender, RoutedEventArgs e)
        {
            // Items of any other type are ignored.
            var item = sender as ListBoxItem;
            if (item != null)
            {
                item.PreviewKeyDown += Item_PreviewKeyDown;
                item.MouseDoubleClick += Item_MouseDoubleClick;
                item.PreviewMouseLeftButtonDown += Item_PreviewMouseLeftButtonDown;
            }
        }

        private static void Item_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListBoxItem;
            if (item == null) return;

            // Runs for a click on an unselected item, or on a selected item that does not hold
            // keyboard focus.
            if (!item.IsSelected || !item.IsKeyboardFocusWithin)
            {
                // deselect any other checker in the list not under the current item
                var lb = item.GetParentOfType<ListBox>();

                // if item is selected, and user click either on level selector or
                // enable checkbox, we should NOT simulate click on disabled item,
                // but let event pass further
                if (item.IsSelected)
                {
                    // Walks up from the element under the mouse; finding a level combo box or a
                    // check box ends the handler with nothing changed.
                    object tmp = (Mouse.DirectlyOver as DependencyObject).GetParentOfType<CheckerLevelComboBox>();
                    if (tmp == null)
                        tmp = (Mouse.DirectlyOver as DependencyObject).GetParentOfType<CheckBox>();
                    if (tmp != null)
                        return;
                }

                // With Shift or Ctrl held, nothing is done here and the ListBox applies its own
                // extended selection.
                if (lb != null
                    && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                    && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    var modeBckp = lb.SelectionMode;
                    lb.SelectedItems.Clear();
                    // we need to work around ListBoxItem SelectionMode property
                    // that is passed down from main ListBox control, as we ensured
                    // that currently active item here will be always selected, even
                    // if selected item already is in unselected state, so we
                    // set it to SelectionMode.Single temporarily
                    lb.SelectionMode = SelectionMode.Single;
                    item.IsSelected = true;
                    lb.SelectionMode = modeBckp;
                    // Clears Selected on every other view model, visible or not, then sets it on
                    // the clicked item's model, so exactly that model ends up selected.
                    foreach (var cvm in GetAllCheckersInCurrentView(lb))
                    {
                        if (cvm != item.DataContext)
                            cvm.Selected = false;
                    }
                    var checker = item.DataContext as CheckerViewModel;
                    if (checker != null)
                    {
                        checker.Selected = true;
                    }
                    item.Focus();
                    // ensure item keeps control immediately, so it looks like item
                    // "gains focus", but maintain focus at ListBox level
                    // (if we set Item focus during click, after mouse event completes
                    // Item lost focus)
                    if (lb != null && !lb.IsKeyboardFocusWithin)
                    {
                        lb.Focus();
                    }
                }
            }
        }

        // on doubleclick, either toggle checker enabled state, or change value level
        // for value that is under mouse cursor
        private static void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click on a toggle button, or on anything inside one, is left alone.
            // Otherwise it first tries to cycle a value combo box in the clicked grid row, and
            // only when none is found flips the item's first CheckBox.
            var lbi = sender as ListBoxItem;

            if (lbi == null) return;

            var dep = Mouse.DirectlyOver as DependencyObject;
            if (dep != null)
            {
                if (dep is System.Windows.Controls.Primitives.ToggleButton
                    || (dep.GetParentOfType<System.Windows.Controls.Primitives.ToggleButton>()) != null)
                {
                    return;
                }

                // try to select appropriate value under mouse control
                // in the same row
                var source = e.OriginalSource as DependencyObject;
                // Finds the grid cell that contains the clicked element and records its row and
                // column; row and column stay -1 when no child holds the source.
                var grid = source.GetParentOfType<Grid>();
                int row = -1;
                int column = -1;
                foreach (UIElement i in grid.Children)
                {
                    if (i.IsParentOf(source))
                    {
                        row = Grid.GetRow(i);
                        column = Grid.GetColumn(i);
                        break;
                    }
                }
                if (row >= 0 && column >= 0)
                {
                    foreach (UIElement i in grid.Children)
                    {
                        // Looks only at cells in the same row but another column, so the cell that
                        // was clicked is never the target.
                        if (Grid.GetRow(i) == row && Grid.GetColumn(i) != column)
                        {
                            var cbo = i as ComboBox;
                            if (cbo == null)
                                cbo = i.GetChildOfType<ComboBox>();
                            // modify only if it is ValueEditor, not Level editor
                            if (cbo != null && !(cbo is CheckerLevelComboBox))
                            {
                                // cycle forwards and ignore backwards.
                                cbo.SelectedIndex = (cbo.SelectedIndex + 1)
                                    % cbo.Items.Count;
                                return;
                            }
                        }
                    }
                }
            }

            var chk = lbi.GetChildOfType<CheckBox>();
            if (chk != null)
            {
                chk.IsChecked = !chk.IsChecked;
            }
        }

        // detach event handlers
        private static void Detach(object sender, RoutedEventArgs e)
        {
            var item = sender as ListBoxItem;
            if (item != null)
            {
                item.PreviewKeyDown -= Item_PreviewKeyDown;
                item.MouseDoubleClick -= Item_MouseDoubleClick;
                item.PreviewMouseLeftButtonDown -= Item_PreviewMouseLeftButtonDown;
                // The Unloaded event passes a real argument, so Loaded stays subscribed and the
                // handlers come back on the next load. Only a call from the property turning false
                // passes null and removes both subscriptions.
                if (e == null)
                {
                    item.Loaded -= Attach;
                    item.Unloaded -= Detach;
                }
            }
        }
    }
}
