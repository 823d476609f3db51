using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The toolbar button's filter set picker: 10 sets, a bullet marking the current one and its
    /// optional name beside the number. Left press loads that set, right press renames it; the
    /// rename turns the row into a small TextBox, Enter or focus leaving it saves, Esc drops the
    /// edit. A number is selected with the mouse over it or the digit key 1-9, 0 being 10.
    ///
    /// It holds no names itself, <see cref="SetState"/> installs the names every time the active
    /// filter set changes, so the host stays their single owner and writer.
    /// </summary>
    internal sealed class PWFilterSetPicker : UserControl
    {
        public const int SetCount = 10;
        // Whether a rename was in progress when the current left press inside the popup began:
        // such a click only commits the rename.
        private bool _renameActiveAtPress;
        private readonly ToggleButton _button;
        private readonly TextBlock _buttonLabel = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly Popup _popup;
        private readonly Border _popupBorder;
        private readonly StackPanel _rowPanel;
        private readonly List<Row> _rows = new List<Row>();
        private readonly TextBlock _measure;
        private readonly string[] _names = new string[SetCount + 1];   // index 1..10 used
        private Row _renaming;
        // When the popup last closed: a press on the toggle that itself closed the popup must not
        // reopen it right away.
        private int _thisClosedTicks = Environment.TickCount - 250 - 1;

        public PWFilterSetPicker()
        {
            PWFacetFilter.MergeTheme(this);

            for (int n = 1; n <= SetCount; n++)
                _names[n] = "";

            _rowPanel = new StackPanel();
            for (int n = 1; n <= SetCount; n++)
                _rowPanel.Children.Add(BuildRow(n).Host);

            _measure = new TextBlock();

            StackPanel _popupContent = new StackPanel { Margin = new Thickness(4) };
            _popupContent.Children.Add(_rowPanel);
            _popupBorder = new Border
            {
                Child = _popupContent,
                BorderThickness = new Thickness(1),
                MinWidth = 80,
                ToolTip = "Left-click a set, or press its number, to load it.\n" +
                          "Right-click a set to rename it.",
                Focusable = true,
                FocusVisualStyle = null,
            };
            _popupBorder.SetResourceReference(Border.BackgroundProperty, "VsDDPopupBackground");
            _popupBorder.SetResourceReference(Border.BorderBrushProperty, "VsDDPopupBorder");
            _popupBorder.PreviewKeyDown += OnPopupKeyDown;
            // Captured at press, read by the row's LeftButtonUp.
            _popupBorder.PreviewMouseLeftButtonDown += (s, e) =>
                _renameActiveAtPress = _renaming != null;
            PWFacetFilter.MergeTheme(_popupBorder);

            _popup = new Popup
            {
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = _popupBorder,
            };
            _popup.Closed += (s, e) =>
            {
                CommitRename();   // a click outside keeps the edit, does not lose it
                _thisClosedTicks = Environment.TickCount;
                _button.IsChecked = false;
                PWFacetFilter.NoteDismissed();
            };
            _popup.Opened += (s, e) => _popupBorder.Focus();   // StaysOpen=false wants its own content to hold focus

            _button = new ToggleButton
            {
                Margin = new Thickness(0, 0, 4, 0),
                MinWidth = 34,
                MaxWidth = 110,
                Content = _buttonLabel,
                ToolTip = "Filter sets: the ticked checkers, projects and files, the level,\n" +
                          "the text filter and the grouping. Every change goes into the current\n" +
                          "set; pick another to load it. Right-click a set in the list to rename it.",
            };
            _button.SetResourceReference(StyleProperty, "PWComboToggleButton");
            _button.Checked += (s, e) =>
            {
                // The press that just closed the popup does not open it again.
                if (Environment.TickCount - _thisClosedTicks <= 250)
                {
                    _button.IsChecked = false;   // the button that closed it stays closed
                    return;
                }
                _popup.PlacementTarget = _button;
                _popup.IsOpen = true;
            };
            _button.Unchecked += (s, e) => _popup.IsOpen = false;
            // Digits and Esc reach the picker while its popup is open.
            PreviewKeyDown += (s, e) => { if (_popup.IsOpen) OnPopupKeyDown(s, e); };

            UpdateRows();
            Content = _button;
        }

        private Row BuildRow(int index)
        {
            var row = new Row { Index = index };
            row.Bullet = new TextBlock
            {
                Text = "●",
                FontSize = 9,
                Width = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Number = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            row.Name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            row.Edit = new TextBox
            {
                Visibility = Visibility.Collapsed,
                MinWidth = 60,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Edit.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    CommitRename();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelRename();
                    e.Handled = true;
                }
            };
            // With no rename in progress (LostFocus runs on close as well) this is a no-op.
            row.Edit.LostFocus += (s, e) => CommitRename();
            // The edit grows with its content.
            row.Edit.TextChanged += (s, e) => SizeRenameBox(row);

            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(row.Bullet);
            stack.Children.Add(row.Number);
            stack.Children.Add(row.Name);
            stack.Children.Add(row.Edit);
            row.Host = new Border
            {
                Child = stack,
                Padding = new Thickness(4, 3, 8, 3),
                Background = Brushes.Transparent,
            };
            row.Host.MouseEnter += (s, e) =>
                row.Host.SetResourceReference(Border.BackgroundProperty,
                    "ListViewItemBackgroundHover");
            row.Host.MouseLeave += (s, e) =>
                row.Host.Background = Brushes.Transparent;
            row.Host.MouseLeftButtonUp += (s, e) =>
            {
                if (IsRenamingIn(row) && row.Edit.IsMouseOver)
                    return;   // the edit's own click
                if (_renameActiveAtPress)
                {
                    // A press that began during a rename only commits it.
                    CommitRename();
                    e.Handled = true;
                    return;
                }
                Select(row.Index);
                e.Handled = true;
            };
            row.Host.MouseRightButtonUp += (s, e) =>
            {
                if (!IsRenamingIn(row))
                {
                    BeginRename(row);
                    e.Handled = true;
                }
            };
            _rows.Add(row);
            return row;
        }

        /// <summary>
        /// The name of a set, or "" when it has none.
        /// </summary>
        public string GetName(int set)
        {
            if (set < 1 || set > SetCount)
                return "";
            return _names[set];
        }

        /// <summary>
        /// Installs the active set and all names. Called by the host whenever the active set or
        /// one of the names changes: the picker decides nothing.
        /// </summary>
        public void SetState(int current, IEnumerable<string> names)
        {
            CurrentSet = Clamp(current);
            int i = 1;
            foreach (var name in (names ?? Enumerable.Empty<string>()).Take(SetCount))
                _names[i++] = name ?? "";
            while (i <= SetCount)
                _names[i++] = "";
            UpdateRows();
        }

        /// <summary>
        /// Returns to the factory state: set 1 active and no names, any rename dropped.
        /// </summary>
        public void Reset()
        {
            CancelRename();
            CurrentSet = 1;
            for (int i = 1; i <= SetCount; i++)
                _names[i] = "";
            UpdateRows();
        }

        public int CurrentSet { get; private set; } = 1;

        public event EventHandler SetSelected;
        public event EventHandler<int> SetRenamed;

        private static int Clamp(int set)
        {
            return set >= 1 && set <= SetCount ? set : 1;
        }

        private void Select(int set)
        {
            CommitRename();
            set = Clamp(set);
            _popup.IsOpen = false;                 // the click meant the set, not the popup, and a keyboard pick has to close it too
            if (set == CurrentSet)
                return;                            // same set, nothing to load
            CurrentSet = set;
            UpdateRows();                          // early feedback, the host's reaction follows
            SetSelected?.Invoke(this, EventArgs.Empty);
        }

        private void BeginRename(Row row)
        {
            CommitRename();
            _renaming = row;
            row.Name.Visibility = Visibility.Collapsed;
            row.Edit.Visibility = Visibility.Visible;
            row.Edit.Text = _names[row.Index];
            SizeRenameBox(row);
            row.Edit.SelectAll();
            row.Edit.Focus();
        }

        private void CommitRename()
        {
            var row = _renaming;
            if (row == null)
                return;
            _renaming = null;
            var name = (row.Edit.Text ?? "").Trim();
            EndRename(row);
            if (name == _names[row.Index])
                return;
            _names[row.Index] = name;
            UpdateRows();
            SetRenamed?.Invoke(this, row.Index);
        }

        private void CancelRename()
        {
            var row = _renaming;
            if (row == null)
                return;
            _renaming = null;
            EndRename(row);
        }

        private void EndRename(Row row)
        {
            bool hadFocus = row.Edit.IsKeyboardFocusWithin;
            row.Edit.Visibility = Visibility.Collapsed;
            row.Name.Visibility = Visibility.Visible;
            // Focus inside a popup that closes on focus loss would close it: hand it back first.
            if (hadFocus)
                _popupBorder.Focus();
        }

        private bool IsRenamingIn(Row row) => ReferenceEquals(_renaming, row);

        private void SizeRenameBox(Row row)
        {
            _measure.FontFamily = row.Edit.FontFamily;
            _measure.FontSize = row.Edit.FontSize;
            _measure.FontStyle = row.Edit.FontStyle;
            _measure.FontWeight = row.Edit.FontWeight;
            _measure.Text = row.Edit.Text ?? "";
            _measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            row.Edit.Width = Math.Max(row.Edit.MinWidth, _measure.DesiredSize.Width + 12);
        }

        private void OnPopupKeyDown(object sender, KeyEventArgs e)
        {
            if (_renaming != null)
                return;                       // the TextBox's event
            if (e.Key == Key.Escape)
            {
                _popup.IsOpen = false;
                e.Handled = true;
                return;
            }
            int digit = DigitOf(e.Key);
            if (digit < 0)
                return;
            Select(digit == 0 ? SetCount : digit);
            e.Handled = true;
        }

        private static int DigitOf(Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
                return key - Key.D0;
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return key - Key.NumPad0;
            return -1;
        }

        private void UpdateRows()
        {
            foreach (var row in _rows)
            {
                row.Bullet.Visibility = row.Index == CurrentSet ? Visibility.Visible : Visibility.Hidden;
                row.Number.Inlines.Clear();
                var digits = row.Index.ToString(CultureInfo.InvariantCulture);
                if (digits.Length > 1)
                    row.Number.Inlines.Add(new Run(digits.Substring(0, digits.Length - 1)));
                row.Number.Inlines.Add(new Run(digits.Substring(digits.Length - 1)) { TextDecorations = TextDecorations.Underline });
                row.Name.Text = _names[row.Index].Length > 0 ? " - " + _names[row.Index] : "";
            }
            _buttonLabel.Text = ButtonLabel(CurrentSet);
        }

        private string ButtonLabel(int set)
        {
            var number = set.ToString(CultureInfo.InvariantCulture);
            return _names[set].Length > 0 ? number + " - " + _names[set] : number;
        }

        private sealed class Row
        {
            public int Index;
            public Border Host;
            public TextBlock Bullet;
            public TextBlock Number;
            public TextBlock Name;
            public TextBox Edit;
        }
    }
}
