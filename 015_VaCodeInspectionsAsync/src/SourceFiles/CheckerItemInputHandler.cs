/*
 * An attached boolean property turns on custom keyboard and mouse handling for a ListBoxItem of
 * checker rows, and a reflection helper temporarily silences a model's PropertyChanged event.
 * Setting the property to true subscribes to the item's Loaded and Unloaded events, which attach
 * and detach the item's key, click and double-click handlers. Every entry point returns early when
 * the item's DataContext is a CheckerParser separator, so separator rows never get these handlers.
 * NotifySuspender takes the model's PropertyChanged delegate out of its backing field on
 * construction and puts it back on Unsuspend or Dispose.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using VaWPFTheming;


namespace TelvoVan.VaCodeInspections.ViewModels
{
  /// <summary>
  /// Limits input to some control types (checkboxes)
  /// </summary>
  public static class CheckerItemInputHandler
  {
    #region Private Members

    /// <summary>
    /// Raised when an item is focused by the user. Place in Loaded event to handle all list items.
    /// </summary>
    private static void HandleGotFocus(object Sender, RoutedEventArgs e)
    {
      // Runs from Loaded, or directly with null event args from OnHandleEventsChanged when the
      // item is already loaded; HandleLostFocus removes the same three handlers.
      ListBoxItem lbi = Sender as ListBoxItem;
      if (lbi != null)
      {
        if ((lbi.DataContext as CheckerParser)?.IsSeparator == true)
          return;

        lbi.PreviewKeyDown += HandleKeyDown;
        lbi.MouseDoubleClick += lbi_MouseDoubleClick;
        lbi.PreviewMouseLeftButtonDown += OnItemPreviewMouseLeftButtonDown;
      }
    }

    static void OnItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ListBoxItem lbi = sender as ListBoxItem;
      if (lbi == null)
        return;

      if ((lbi.DataContext as CheckerParser)?.IsSeparator == true)
        return;

      // Nothing is done when the item is already selected and already holds keyboard focus, so a
      // click there keeps a multi-selection intact.
      if (!lbi.IsSelected || !lbi.IsKeyboardFocusWithin)
      {
        ListBox parent = WindowHelp.GetParentOfType<ListBox>(lbi);

        if (lbi.IsSelected)
        {
          // A click on a checkbox or AssemblyRefControl inside an already selected item returns
          // here, so that control gets the click without the selection being reset.
          if (Mouse.DirectlyOver is DependencyObject DO)
          {
            if (WindowHelp.GetParentOfType<TelvoVan.VaCodeInspections.Options.Controls.AssemblyRefControl>(DO) is object ||
                WindowHelp.GetParentOfType<CheckBox>(DO) is object)
            {
              return;
            }
          }
        }

        // Shift and Control clicks are left to the ListBox so range and additive selection still
        // work.
        if (parent is object
          && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) == false
          && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) == false)
        {
          // Switching to Single mode before setting IsSelected makes the click select only this
          // item; the saved mode is restored right after. The local named SelectionMode still
          // resolves SelectionMode.Single to the enum member.
          var SelectionMode = parent.SelectionMode;
          parent.SelectedItems.Clear();
          parent.SelectionMode = SelectionMode.Single;
          lbi.IsSelected = true;
          parent.SelectionMode = SelectionMode;
          lbi.Focus();
          if (parent is object)
            if(!parent.IsKeyboardFocusWithin)
              parent.Focus();
        }
      }
    }

    static void lbi_MouseDoubleClick(object Sender, MouseButtonEventArgs e)
    {
      ListBoxItem lbi = Sender as ListBoxItem;
      if (lbi == null)
        return;

      if ((lbi.DataContext as CheckerParser)?.IsSeparator == true)
        return;
      var directVis = Mouse.DirectlyOver as DependencyObject;
      if (directVis is not null)
      {
        // Double-clicks on a toggle button, or on anything inside one, are left to that control.
        if (directVis is System.Windows.Controls.Primitives.ToggleButton
          || WindowHelp.GetParentOfType<System.Windows.Controls.Primitives.ToggleButton>(directVis) is not null)
          return;


        //
        // Locate the type in the same grid column position as the source event column that
        //  will have multiple types to select from.
        //
        DependencyObject depObj = e.OriginalSource as DependencyObject;
        // ROW and COL stay -1 unless a child of the grid contains the clicked element.
        Grid parent = WindowHelp.GetParentOfType<Grid>(depObj);
        int ROW = -1;
        int COL = -1;

        foreach (UIElement elem in parent.Children)
        {
          if (WindowHelp.IsParentOf(elem, depObj))
          {
            ROW = Grid.GetRow(elem);
            COL = Grid.GetColumn(elem);
            break;
          }
        }

        if (ROW >= 0 && COL >= 0)
        {
          foreach (UIElement elem in parent.Children)
          {
            // The first ComboBox in another column of the same row, other than an
            // AssemblyRefControl, moves to its next entry and wraps around. With 3 items, index 2
            // becomes (2+1)%3 = 0; with no selection, -1 becomes 0.
            if (Grid.GetRow(elem) == ROW && Grid.GetColumn(elem) != COL)
            {
              ComboBox edit = elem as ComboBox;

              if (edit == null)
                edit = WindowHelp.GetChildOfType<ComboBox>(elem);

              if (edit is object and not Options.Controls.AssemblyRefControl)
              {
                edit.SelectedIndex = (edit.SelectedIndex + 1) % edit.Items.Count;
                return;
              }
            }
          }
        }
      }

      // Fallback when no ComboBox was cycled: the item's checkbox flips between true and false,
      // while an indeterminate (null) value stays null.
      CheckBox chk = WindowHelp.GetChildOfType<CheckBox>(lbi);
      if (chk != null)
      {
        chk.IsChecked = (chk.IsChecked == null) ? null : !chk.IsChecked;
      }


    }

    /// <summary>
    /// Raised when an item is unfocused by the user. Place in Unloaded event to handle all list items.
    /// </summary>
    private static void HandleLostFocus(object Sender, RoutedEventArgs e)
    {
      ListBoxItem lbi = Sender as ListBoxItem;
      if (lbi != null)
      {
        if ((lbi.DataContext as CheckerParser)?.IsSeparator == true)
          return;
        lbi.PreviewKeyDown -= HandleKeyDown;
        lbi.MouseDoubleClick -= lbi_MouseDoubleClick;
        lbi.PreviewMouseLeftButtonDown -= OnItemPreviewMouseLeftButtonDown;
      }
    }

    /// <summary>
    /// Raised when the user attempts to press a key within an item
    /// </summary>
    static void HandleKeyDown(object Sender, KeyEventArgs e)
    {
      // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this is what
      // lets the Alt+Up/Down branches match.
      Key key = e.Key == Key.System ? e.SystemKey : e.Key;

      if (key == Key.Tab)
      {
        ListBoxItem lbi = Sender as ListBoxItem;
        // Tab is only intercepted while focus sits on a control inside the item, not on the item
        // itself.
        if (!lbi.IsKeyboardFocused && lbi.IsKeyboardFocusWithin)
        {
          UIElement elem = Keyboard.FocusedElement as UIElement;
          if (elem != null)
          {
            // find the first parent that is our table
            Options.Controls.Table table = WindowHelp.GetParentOfType<Options.Controls.Table>(elem);
            bool goBack = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (table != null)
            {
              // The table decides whether the next tab stop in this direction should be skipped.
              // If so, focus goes back to the item and the event is marked handled so normal tab
              // navigation doesn't run.
              if ((table.ShouldSkipForward() && !goBack) || (table.ShouldSkipBackward() && goBack))
              {
                // skip that last tab go directly to the
                // next listbox element
                lbi.Focus();
                e.Handled = true;
                return;
              }
            }
          }
        }
      }
      else if (key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        ListBoxItem lbi = Sender as ListBoxItem;
        if (lbi != null && lbi.IsSelected)
        {
          var parent = WindowHelp.GetParentOfType<ListBox>(lbi);
          // Ctrl+A acts as a toggle: when every item is already selected it clears the selection.
          // Otherwise the event is not handled and the ListBox's own select-all runs.
          if (parent != null && parent.SelectedItems.Count == parent.Items.Count)
          {
            parent.SelectedItems.Clear();
            e.Handled = true;
            return;
          }
        }
      }
      else if (key == Key.Space &&
        Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) == false && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) == false)
      {
        ListBoxItem lbi = Sender as ListBoxItem;
        // Space on an unselected item first drops the existing selection, then flips the row's
        // Enabled flag. It is marked handled so the ListBox's own Space handling is skipped.
        if (lbi != null && !lbi.IsSelected)
        {
          var parent = WindowHelp.GetParentOfType<ListBox>(lbi);
          if (parent != null && parent.SelectedItems.Count > 0)
          {
            parent.SelectedItems.Clear();
          }
        }
        var data = lbi?.DataContext as CheckerParser;
        if (data != null)
        {
          data.Enabled = !data.Enabled;
          e.Handled = true;
          return;
        }
      }
      else if ((key == Key.Down || key == Key.Up) && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
      {
        ListBoxItem lbi = Sender as ListBoxItem;
        if (lbi != null && !lbi.IsSelected)
        {
          var parent = WindowHelp.GetParentOfType<ListBox>(lbi);
          if (parent != null && parent.SelectedItems.Count > 0)
          {
            parent.SelectedItems.Clear();
          }
        }

        Options.Controls.ValueCombo combo = WindowHelp.GetChildOfType<Options.Controls.ValueCombo>(Sender as ListBoxItem);
        Options.Controls.Editor edit = WindowHelp.GetChildOfType<Options.Controls.Editor>(Sender as ListBoxItem);

        // The ValueCombo is toggled only when an Editor with content is present, but the key is
        // consumed either way.
        if (combo != null && edit?.Content != null)
        {
          combo.IsChecked = (combo.IsChecked == null) ? null : !combo.IsChecked;
        }
        e.Handled = true;
        return;
      }
      else if ((key == Key.Down || key == Key.Up) && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
      {
        ListBoxItem lbi = Sender as ListBoxItem;
        if (lbi != null && !lbi.IsSelected)
        {
          var parent = WindowHelp.GetParentOfType<ListBox>(lbi);
          if (parent != null && parent.SelectedItems.Count > 0)
          {
            parent.SelectedItems.Clear();
          }
        }

        FrameworkElement elem = Keyboard.FocusedElement as FrameworkElement;
        if (elem != null)
        {
          // Focus on the item itself looks for an AssemblyRefControl inside it. Otherwise the loop
          // walks up, using the visual parent first and then the logical parent, until it finds a
          // ComboBox or runs out of FrameworkElement parents.
          ComboBox c = null;

          if (elem is ListBoxItem item)
          {
            c = WindowHelp.GetChildOfType<Options.Controls.AssemblyRefControl>(item);
          }

          while (c == null && elem != null)
          {
            elem = VisualTreeHelper.GetParent(elem) as FrameworkElement ?? elem.Parent as FrameworkElement;

            c = elem as ComboBox;
          }

          if (c != null)
          {
            // A closed ComboBox is made focusable and focused before its drop-down opens, so the
            // opened list takes the keyboard.
            if (c.IsDropDownOpen == false)
            {
              c.Focusable = true;
              c.Focus();
            }

            c.IsDropDownOpen = !c.IsDropDownOpen;
            e.Handled = true;
          }
        }
      }
    }
    #endregion

    #region Properties

    /// <summary>
    /// Defaults to false; all wiring happens in OnHandleEventsChanged.
    /// </summary>
    public static readonly DependencyProperty HandleEvents =
        DependencyProperty.RegisterAttached("HandleEvents", typeof(bool), typeof(CheckerItemInputHandler), new UIPropertyMetadata(false, OnHandleEventsChanged));
    public static bool GetHandleEvents(DependencyObject obj)
    {
      return (bool)obj.GetValue(HandleEvents);
    }
    public static void SetHandleEvents(DependencyObject obj, bool fix)
    {
      obj.SetValue(HandleEvents, fix);
    }
    private static void OnHandleEventsChanged(Object sender, DependencyPropertyChangedEventArgs e)
    {
      var lbi = sender as ListBoxItem;
      if (lbi != null)
      {
        if ((lbi.DataContext as CheckerParser)?.IsSeparator == true)
          return;

        // Loaded won't fire again for an item that is already loaded, so its handlers are attached
        // at once before subscribing for later loads. Turning the property off detaches
        // everything.
        if ((bool)e.NewValue == true)
        {
          if (lbi.IsLoaded == true)
            HandleGotFocus(lbi, null);

          lbi.Loaded += HandleGotFocus;
          lbi.Unloaded += HandleLostFocus;
        }
        else
        {
          HandleLostFocus(lbi, null);
          lbi.Loaded -= HandleGotFocus;
          lbi.Unloaded -= HandleLostFocus;
        }
      }
    }
    #endregion
  }


  #region Concept
  /// <summary>
  /// Used inside a using block: PropertyChanged subscribers are removed on construction and
  /// restored on Dispose.
  /// </summary>
  public class NotifySuspender : IDisposable
  {
    #region Private Members

    private readonly System.Reflection.EventInfo _Event;
    private readonly System.Reflection.FieldInfo _EventField;
    private readonly System.ComponentModel.PropertyChangedEventHandler _EventHandler;

    #endregion

    #region Properties

    public System.ComponentModel.INotifyPropertyChanged Model { get; private set; }
    public bool IsSuspended { get; private set; }

    #endregion

    #region Construction

    public NotifySuspender(System.ComponentModel.INotifyPropertyChanged model)
    {
      if (model == null)
        throw new System.ArgumentNullException("model");

      Model = model;
      IsSuspended = false;
      _Event = typeof(System.ComponentModel.INotifyPropertyChanged)
          .GetEvent("PropertyChanged");

      // The loop walks from the most derived type toward the base types, because a base class's
      // private fields are not returned when querying a derived type. It first tries a field named
      // PropertyChanged, where a field-like event keeps its delegate. Failing that, it takes the
      // first non-public instance field of handler type declared on that type.
      for (var t = model.GetType(); t != null && _EventField == null; t = t.BaseType)
      {
        _EventField = t.GetField("PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        // semi-workaround in case field name not mapping.
        if (_EventField == null)
        {
          foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
          {
            if (f.FieldType == typeof(System.ComponentModel.PropertyChangedEventHandler))
            {
              _EventField = f;
              break;
            }
          }
        }
      }

      // When no backing field is found, nothing changes, the model keeps raising events, and
      // IsSuspended stays false.
      if (_EventField != null)
      {
        // The saved delegate is null when nobody was subscribed. The field is still cleared and
        // IsSuspended set to true, but Unsuspend then has nothing to restore.
        _EventHandler = _EventField.GetValue(model) as System.ComponentModel.PropertyChangedEventHandler;
        _EventField.SetValue(model, null);
        IsSuspended = true;
      }
    }

    #endregion

    #region Methods

    public void ForceUpdate()
    {
      // Calls the saved subscribers directly, even while suspended. A null property name tells
      // INotifyPropertyChanged listeners that all properties changed; handlers added during
      // suspension are not called.
      if (_EventHandler != null)
        _EventHandler(Model, new System.ComponentModel.PropertyChangedEventArgs(null));
    }

    public void Unsuspend()
    {
      if (_EventField != null && _EventHandler != null)
      {
        if (IsSuspended)
        {
          // Delegate.Combine puts the saved subscribers first and then any added during
          // suspension, so neither group is lost. A null second argument just returns the saved
          // delegate.
          _EventField.SetValue(Model, System.Delegate.Combine(_EventHandler, _EventField.GetValue(Model) as System.ComponentModel.PropertyChangedEventHandler));
          // Clearing the flag makes any later Unsuspend or Dispose call do nothing.
          IsSuspended = false;
        }
      }
    }

    /// <summary>
    /// Performs an automatic unsuspend when the suspender
    /// goes out of scope with a using keyword.
    /// </summary>
    public void Dispose()
    {
      Unsuspend();
    }

    #endregion
  }
  #endregion
}
