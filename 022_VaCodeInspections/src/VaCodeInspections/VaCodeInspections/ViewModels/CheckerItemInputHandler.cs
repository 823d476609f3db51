using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TelvoVan.VaCodeInspections.Options.Controls;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.ViewModels {

    /// <summary>Handles input events for an item in a checker list.</summary>
    public static class CheckerItemInputHandler {

        /// <summary>Registers this class to a dependency object (should be the list box).</summary>
        public static readonly DependencyProperty HandleEvents =
            DependencyProperty.RegisterAttached(
                "HandleEvents",
                typeof(bool),
                typeof(CheckerItemInputHandler),
                new UIPropertyMetadata(false, new PropertyChangedCallback(OnHandleEventsChanged))
            );

        /// <summary>Gets the <see cref="HandleEvents"/> property of an object.</summary>
        /// <param name="obj">The object under inspection.</param>
        /// <returns>The result.</returns>
        public static bool GetHandleEvents(DependencyObject obj) { //getter
            return (bool)obj.GetValue(HandleEvents);
        }

        /// <summary>Sets the <see cref="HandleEvents"/> property of an object.</summary>
        /// <param name="obj">The object under inspection.</param>
        /// <param name="fix">The new value.</param>
        public static void SetHandleEvents(DependencyObject obj, bool fix) { //setter
            obj.SetValue(HandleEvents, fix);
        }

        /// <summary>Handler for when <see cref="HandleEvents"/> changes.</summary>
        private static void OnHandleEventsChanged(object A_0, DependencyPropertyChangedEventArgs A_1) {
            ListBoxItem item = A_0 as ListBoxItem;
            if (item != null) {
                //not our cup of tea
                if ((item.DataContext as Checker)?.IsSeparator == true) return;
                //
                if ((bool)A_1.NewValue) { //bind it
                    if (item.IsLoaded) DoLoaded(item, null);
                    item.Loaded += DoLoaded;
                    item.Unloaded += DoUnloaded;
                }
                else { //unbind
                    DoUnloaded(item, null);
                }
            }
        }

        /// <summary>Handler for input and providing keyboard input for an item.</summary>
        private static void OnPreviewKeyDown(object A_0, KeyEventArgs A_1) {
            Key key = A_1.Key == Key.System ? A_1.SystemKey : A_1.Key;
            //Tab navigation
            if (key == Key.Tab) { //if keyboard focus is within the container but not at the container, focus it now
                ListBoxItem sender = A_0 as ListBoxItem;
                if (!sender.IsKeyboardFocused && sender.IsKeyboardFocusWithin) {
                    UIElement focused = Keyboard.FocusedElement as UIElement;
                    if (focused != null) {
                        //try to get item's parent list box
                        CheckerListBox lb = focused.GetParentOfType<CheckerListBox>();
                        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                        if (lb != null) {
                            if ((lb.MultiTabStop && !shift) || (lb.KeepTabsSame && shift)) {
                                sender.Focus();
                                A_1.Handled = true;
                            }
                        }
                    }
                }
            }
            //select all (control+A)
            if (key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                ListBoxItem item = A_0 as ListBoxItem;
                //on the explicitly selected item, clear the selection if all items are selected
                if (item != null && item.IsSelected) {
                    ListBox lb = item.GetParentOfType<ListBox>();
                    if (lb != null) {
                        if (lb.SelectedItems.Count == lb.Items.Count) { //special behavior - clear selection if all of them are selected
                            lb.SelectedItems.Clear();
                            A_1.Handled = true;
                        }
                    }
                }
                return;
            }
            //toggle check (spacebar)
            if (key == Key.Space && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                ListBoxItem item = A_0 as ListBoxItem;
                //no single item should be selected
                if (item != null && !item.IsSelected) {
                    ListBox lb = item.GetParentOfType<ListBox>();
                    if (lb != null && lb.SelectedItems.Count != 0)
                        lb.SelectedItems.Clear();
                }
                Checker i = item?.DataContext as Checker;
                if (i != null) {
                    i.Enabled = !i.Enabled;
                    A_1.Handled = true;
                }
                return;
            }
            //toggle state (alt + shift + up/down arrow)
            if (key == Key.Down || key == Key.Up) {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
                    ListBoxItem item = A_0 as ListBoxItem;
                    //no single item should be selected
                    if (item != null && !item.IsSelected) {
                        ListBox lb = item.GetParentOfType<ListBox>();
                        if (lb != null && lb.SelectedItems.Count != 0)
                            lb.SelectedItems.Clear();
                    }
                    StateButton boolButton = (A_0 as ListBoxItem).GetChildOfType<StateButton>();
                    EnumStateButton enumButton = (A_0 as ListBoxItem).GetChildOfType<EnumStateButton>();
                    if (boolButton != null && enumButton?.Content != null) {
                        boolButton.IsChecked = !boolButton.IsChecked;
                    }
                    A_1.Handled = true;
                    return;
                }
            }
            //change value (alt + up/down arrow)
            if (key == Key.Down || key == Key.Up) {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) {
                    ListBoxItem item = A_0 as ListBoxItem;
                    //no single item should be selected
                    if (item != null && !item.IsSelected) {
                        ListBox lb = item.GetParentOfType<ListBox>();
                        if (lb != null && lb.SelectedItems.Count != 0)
                            lb.SelectedItems.Clear();
                    }
                    FrameworkElement focused = Keyboard.FocusedElement as FrameworkElement;
                    if (focused != null) {
                        ComboBox combobox = null;
                        if (focused is ListBoxItem) combobox = focused.GetChildOfType<CheckerComboBox>();
                        while (combobox == null && focused != null) { //set combo box and stop when it's found
                            focused = VisualTreeHelper.GetParent(focused) as FrameworkElement ?? focused.Parent as FrameworkElement;
                            combobox = focused as ComboBox;
                        }
                        if (combobox != null) {
                            if (!combobox.IsDropDownOpen) {
                                combobox.Focusable = true;
                                combobox.Focus();
                            }
                            combobox.IsDropDownOpen = !combobox.IsDropDownOpen; //fake toggle behavior
                            A_1.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>Hooks up input events for an item in a checker list.</summary>
        private static void DoLoaded(object A_0, RoutedEventArgs A_1) {
            ListBoxItem item = A_0 as ListBoxItem;
            if (item != null) {
                //not our cup of tea
                if ((item.DataContext as Checker)?.IsSeparator == true) return;
                //
                item.PreviewKeyDown += OnPreviewKeyDown;
                item.MouseDoubleClick += OnMouseDoubleClick;
                item.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            }
        }

        /// <summary>Input handler for mouse clicks when the item is selected.</summary>
        private static void OnPreviewMouseLeftButtonDown(object A_0, MouseButtonEventArgs A_1) {
            ListBoxItem item = A_0 as ListBoxItem;
            if (item == null) return;
            //not our cup of tea
            if ((item.DataContext as Checker)?.IsSeparator == true) return;
            if (!item.IsSelected || !item.IsKeyboardFocusWithin) { //do not make items selected if some of their behavior selectors are clicked
                ListBox lb = item.GetParentOfType<ListBox>(); //container of all items
                if (item.IsSelected) {
                    //a few janky selectors
                    object separatorSelect = (Mouse.DirectlyOver as DependencyObject)?.GetParentOfType<CheckerComboBox>();
                    if (separatorSelect == null) {
                        separatorSelect = (Mouse.DirectlyOver as DependencyObject)?.GetParentOfType<CheckBox>();
                    }
                    if (separatorSelect != null) return;
                }
                if (lb != null && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { //clear selection
                    SelectionMode oldmode = lb.SelectionMode;
                    lb.SelectedItems.Clear();
                    //special behavior - single select
                    lb.SelectionMode = SelectionMode.Single;
                    item.IsSelected = true;
                    lb.SelectionMode = oldmode;
                    //end
                    item.Focus();
                    if (lb != null && !lb.IsKeyboardFocusWithin) { //an extra hack since clicking just doesn't do it for some reason, even with these changes...
                        lb.Focus();
                    }
                }
            }
        }

        /// <summary>Input handler for double clicks over an item.</summary>
        private static void OnMouseDoubleClick(object A_0, MouseButtonEventArgs A_1) {
            ListBoxItem item = A_0 as ListBoxItem;
            if (item == null) return;
            //not our cup of tea
            if ((item.DataContext as Checker)?.IsSeparator == true) return;
            DependencyObject directlyOver = Mouse.DirectlyOver as DependencyObject;
            if (directlyOver != null) {
                if (directlyOver is ToggleButton || directlyOver.GetParentOfType<ToggleButton>() != null) return;
                //change value
                DependencyObject originalOver = A_1.OriginalSource as DependencyObject;
                Grid grid = originalOver.GetParentOfType<Grid>();
                //find coordinates of the item
                int mrow = -1, mcol = -1;
                foreach (UIElement e in grid.Children) {
                    if (e.IsParentOf(originalOver)) {
                        mrow = Grid.GetRow(e);
                        mcol = Grid.GetColumn(e);
                        break;
                    }
                }
                if (mrow >= 0 && mcol >= 0) {
                    //find next present combobox
                    foreach (UIElement e in grid.Children) {
                        if (Grid.GetRow(e) == mrow && Grid.GetColumn(e) != mcol) { //other columns of the same row
                            ComboBox cb = e as ComboBox;
                            if (cb == null) cb = e.GetChildOfType<ComboBox>();
                            if (cb != null && !(cb is CheckerComboBox)) {
                                cb.SelectedIndex = (cb.SelectedIndex + 1) % cb.Items.Count;
                                return;
                            }
                        }
                    }
                }
            }
            //find an attached check box
            CheckBox button = item.GetChildOfType<CheckBox>();
            if (button != null) button.IsChecked = !button.IsChecked;
        }

        /// <summary>Unhooks input events for an item in a checker list.</summary>
        private static void DoUnloaded(object A_0, RoutedEventArgs A_1) {
            ListBoxItem item = A_0 as ListBoxItem;
            if (item != null) {
                //not our cup of tea
                if ((item.DataContext as Checker)?.IsSeparator == true) return;
                //unhook
                item.PreviewKeyDown -= OnPreviewKeyDown;
                item.MouseDoubleClick -= OnMouseDoubleClick;
                item.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                if (A_1 == null) { //explicit unbind, not a transient unload
                    item.Loaded -= DoLoaded;
                    item.Unloaded -= DoUnloaded;
                }
            }
        }
    }
}
