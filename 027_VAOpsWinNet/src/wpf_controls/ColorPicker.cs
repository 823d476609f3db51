/*
 * A user control that sets the two-way-bindable SelectedColor in three ways: from a grid of
 * palette buttons built from ColorDefs.Palette, or from two list boxes holding web and system
 * colours. Each palette button's Tag packs its palette index and a custom flag into one int, which
 * later handlers unpack to find the palette slot. A click on a button or a pick from a list writes
 * SelectedColor and closes any open Popup that contains the control. Right-clicking a custom
 * button opens a ColorSelector in a second popup; confirming it writes the colour both to
 * SelectedColor and back into ColorDefs.Palette. The selection border on the palette is refreshed
 * when the control loads.
 */
using System;
using System.Windows.Threading;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VAOpsWinNet;

/// <summary>
/// Interaction logic for ColorPicker.xaml
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
public partial class ColorPicker : UserControl
{
    #region SelectionBrush Singletons

    /// <summary>
    /// Builds a 4×4 tile with a black square and white 2×2 squares in opposite corners, repeated at
    /// absolute units, which yields a two-pixel black and white checker. This checker serves as the
    /// border of the selected palette button on a dark theme. Lazy builds it once, on first Value,
    /// and the frozen brush is then shared by every instance.
    /// </summary>
    public static Lazy<Brush> SelectionBrushForDark = new(() =>
    {
        var topLeftTriangle = new RectangleGeometry(new Rect(0, 0, 4, 4));
        var bottomRightTriangle = new GeometryGroup();
        bottomRightTriangle.Children.Add(new RectangleGeometry(new Rect(0, 0, 2, 2)));
        bottomRightTriangle.Children.Add(new RectangleGeometry(new Rect(2, 2, 2, 2)));

        var result = new DrawingGroup();
        result.Children.Add(new GeometryDrawing(Brushes.Black, null, topLeftTriangle));
        result.Children.Add(new GeometryDrawing(Brushes.White, null, bottomRightTriangle));
        var b = new DrawingBrush(result)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 4, 4),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        if (b.CanFreeze) b.Freeze();
        return b;
    });

    /// <summary>
    /// Same checker as the dark variant with the two colours swapped; it is used when
    /// ColorUtils.IsDarkWindowTheme is false.
    /// </summary>
    public static Lazy<Brush> SelectionBrushForLight = new(() =>
    {
        var topLeftTriangle = new RectangleGeometry(new Rect(0, 0, 4, 4));
        var bottomRightTriangle = new GeometryGroup();
        bottomRightTriangle.Children.Add(new RectangleGeometry(new Rect(0, 0, 2, 2)));
        bottomRightTriangle.Children.Add(new RectangleGeometry(new Rect(2, 2, 2, 2)));

        var result = new DrawingGroup();
        result.Children.Add(new GeometryDrawing(Brushes.White, null, topLeftTriangle));
        result.Children.Add(new GeometryDrawing(Brushes.Black, null, bottomRightTriangle));
        var b = new DrawingBrush(result)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 4, 4),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        if (b.CanFreeze) b.Freeze();
        return b;
    });

    #endregion

    #region SelectedColor property

    /// <summary>
    /// Defaults to white, and BindsTwoWayByDefault lets a plain binding write the picked colour
    /// back to its source.
    /// </summary>
    [Obfuscation(Exclude = true, Feature = "renaming")]
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPicker),
        new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnSelectedColorChanged));

    ObservableCollection<ColorItem> webColors = new ObservableCollection<ColorItem>();
    ObservableCollection<ColorItem> systemColors = new ObservableCollection<ColorItem>();

    /// <summary>
    /// Bit 0x8000 marks a custom slot and the lower bits hold the index. For example, index 50 with
    /// custom true gives 50 | 0x8000 = 32818. An index of 0x8000 or more would overlap the flag.
    /// </summary>
    static object CreateTag(int index, bool custom)
    {
        return index | (custom ? 0x8000 : 0);
    }

    /// <summary>
    /// Reverses CreateTag: 32818 gives index 50 and custom true. It returns false, with zeroed
    /// outputs, when the tag is not an int, and callers then skip that button.
    /// </summary>
    static bool SplitTag(object? tag, out int index, out bool custom)
    {
        if (tag is int t)
        {
            index = t & ~0x8000;
            custom = (t & 0x8000) != 0;
            return true;
        }
        index = 0;
        custom = false;
        return false;
    }

    [Obfuscation(Exclude = true, Feature = "renaming")]
    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    #endregion

    #region Constructor

    public ColorPicker()
    {
        InitializeComponent();

        // Binding to the observable collections means the Add and Clear calls in the public
        // methods show up in the lists directly.
        WebColorsList.ItemsSource = webColors;
        SystemColorsList.ItemsSource = systemColors;

        // Add event handlers for the color list changed event
        WebColorsList.SelectionChanged += ColorsList_SelectionChanged;
        SystemColorsList.SelectionChanged += ColorsList_SelectionChanged;

        // Buttons are built here with a black border; the selection border is only applied once
        // Loaded runs UpdatePaletteButtons.
        InitializePaletteColors();
        InitializeWebColors();
        InitializeSystemColors();

        Loaded += ColorPicker_Loaded;
    }

    #endregion


    #region Event Handlers

    private void ColorPicker_Loaded(object sender, RoutedEventArgs e)
    {
        UpdatePaletteButtons();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Buttons are added row by row, but slot (r, c) takes palette entry c * 8 + r, so each column
    /// of the grid holds eight consecutive palette entries. For example, r = 0 and c = 1 gives
    /// index 8. Rows from index 6 onward are marked custom; with a 64-entry palette, rows would be
    /// 8 and the last two rows would be custom. Integer division drops any entries past the last
    /// full row.
    /// </summary>
    private void InitializePaletteColors()
    {
        const int cols = 8;
        PaletteGrid.Columns = cols;
        var rows = ColorDefs.Palette.Length / cols;
        for (int r = 0; r < rows; ++r)
        {
            for (int c = 0; c < cols; ++c)
            {
                var index = c * cols + r;
                var custom = r >= 6;
                AddPaletteColorButton(index, custom);
            }
        }
    }

    /// <summary>
    /// Repaints each palette button from the current ColorDefs.Palette, which a custom-colour edit
    /// may have changed, and marks at most one button as selected.
    /// </summary>
    void UpdatePaletteButtons()
    {
        bool hasSelection = false;

        void Update(Button btn, int index, bool custom)
        {
            var color = ColorDefs.Palette[index];
            // A new brush is created only when the colour differs, so buttons that are unchanged
            // keep their existing brush.
            if (btn.Background is SolidColorBrush scb)
            {
                if (scb.Color != color) btn.Background = ColorDefs.GetSolidColorBrush(color);
            }
            else
                btn.Background = ColorDefs.GetSolidColorBrush(color);

            if (custom)
                btn.ToolTip = $"[{ColorDefs.GetColorName(color)}]{Environment.NewLine}Right-click to define a custom color.";
            else
                btn.ToolTip = $"[{ColorDefs.GetColorName(color)}]";

            // hasSelection is shared by every call of Update, so only the first button whose
            // colour matches SelectedColor gets the checker border, and all others get none.
            if (color == SelectedColor && !hasSelection)
            {
                hasSelection = true;
                if (ColorUtils.IsDarkWindowTheme)
                    btn.BorderBrush = SelectionBrushForDark.Value;
                else
                    btn.BorderBrush = SelectionBrushForLight.Value;
            }
            else
            {
                btn.BorderBrush = null;
            }
        }

        // Pass 0 visits custom buttons and pass 1 the others, so when a colour appears in both
        // kinds, the custom button is the one that gets the selection border.
        for (int i = 0; i < 2; ++i)
        {
            foreach (var child in PaletteGrid.Children)
            {
                if (child is Button btn)
                {
                    if (SplitTag(btn.Tag, out int index, out bool custom))
                    {
                        if (i == 0 ? custom : !custom)
                        {
                            Update(btn, index, custom);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates one 30×30 palette button painted with its palette colour and tagged with the packed
    /// index and flag; only custom buttons get the right-click handler.
    /// </summary>
    void AddPaletteColorButton(int index, bool custom)
    {
        var color = ColorDefs.Palette[index];
        var brush = ColorDefs.GetSolidColorBrush(color);
        var button = new Button()
        {
            Background = brush,
            Width = 30,
            Height = 30,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(2),
            Tag = CreateTag(index, custom)
        };
        button.Click += ColorButton_Click;
        if (custom)
            button.MouseRightButtonDown += Button_MouseRightButtonDown;

        if (custom)
            button.ToolTip = $"[{ColorDefs.GetColorName(color)}]{Environment.NewLine}Right-click to define a custom color.";
        else
            button.ToolTip = $"[{ColorDefs.GetColorName(color)}]";

        PaletteGrid.Children.Add(button);
    }

    /// <summary>
    /// Works only when the button sits inside a Popup. That popup is closed and a new one holding a
    /// ColorSelector is opened below the same placement target.
    /// </summary>
    void Button_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button colorButton)
        {
            var popup = Utils.FindAncestor<Popup>(colorButton);
            if (popup != null)
            {
                var picker = new ColorSelector();
                picker.SelectedColor = (colorButton.Background as SolidColorBrush).Color;
                var target = popup.PlacementTarget;
                var point = target.PointToScreen(new Point(0, 0));
                var centerAx = point.X + (target.RenderSize.Width / 2);
                var childPoint = popup.Child.PointToScreen(new Point(0, 0));
                // Compares the centre of the old popup with the centre of the target, both in
                // screen coordinates. For example, a target at x 100 with width 40 has a centre of
                // 120; a child at x 90 with width 200 has a centre of 190, which is not left of
                // 120, so alignLeft is true.
                var alignLeft = !((childPoint.X + (popup.Child.RenderSize.Width / 2)) < centerAx);
                // Create a Popup to contain the ColorSelector control.
                Popup popupPicker = new Popup
                {
                    FocusVisualStyle = null,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    Child = picker,
                    PlacementTarget = target,
                    Placement = PlacementMode.Custom,
                    CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                    {
                        // When aligned left, the new popup's left edge matches the target's;
                        // otherwise its right edge matches the target's right edge. In both cases
                        // it sits directly below the target.
                        var x = alignLeft ? 0 : targetSize.Width - popupSize.Width;
                        var y = targetSize.Height;
                        var placement = new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Vertical);
                        return new CustomPopupPlacement[] { placement };
                    },
                };

                // Stays −1 unless the tag marks a custom slot, and then it holds the palette index
                // to overwrite on confirm.
                int customColor = -1;
                if (SplitTag(colorButton.Tag, out int index, out bool custom))
                {
                    if (custom)
                        customColor = index;
                }

                // OK and Cancel share this handler. A button whose IsCancel is false counts as a
                // confirm and writes the colour; either button then closes the popup that hosts
                // the picker.
                void handleClick(object b, RoutedEventArgs ea)
                {
                    if (b is Button button)
                    {
                        if (!button.IsCancel)
                        {
                            SelectedColor = picker.SelectedColor;
                            if (customColor >= 0)
                            {
                                // This changes the shared ColorDefs.Palette entry; the button
                                // shows the new colour the next time UpdatePaletteButtons repaints
                                // it.
                                ColorDefs.Palette[customColor] = SelectedColor;
                            }
                        }
                        var popup = Utils.FindAncestor<Popup>(button);
                        if (popup != null)
                        {
                            popup.IsOpen = false;
                        }
                    }
                }

                // Unhooks all three handlers and drops the captured references once the popup
                // closes, whether it closed through a button or through a click outside, because
                // StaysOpen is false.
                void popupClosed(object b, EventArgs ea)
                {
                    popupPicker.Closed -= popupClosed;
                    picker.OkButton.Click -= handleClick;
                    picker.CancelButton.Click -= handleClick;
                    picker = null;
                    popupPicker = null;
                }

                picker.OkButton.Click += handleClick;
                picker.CancelButton.Click += handleClick;
                popupPicker.Closed += popupClosed;

                // The original popup is closed before the picker popup is opened.
                popup.IsOpen = false;
                popupPicker.IsOpen = true;
            }
        }
    }

    private void InitializeWebColors()
    {
        // Each pair maps a colour (the key) to its name (the value), so the two are swapped to
        // match ColorItem's (name, color) order.
        foreach (var colorPair in ColorDefs.WebColors)
        {
            webColors.Add(new ColorItem(colorPair.Value, colorPair.Key));
        }
    }

    private void InitializeSystemColors()
    {
        foreach (var colorPair in ColorDefs.SystemColors)
        {
            systemColors.Add(new ColorItem(colorPair.Value, colorPair.Key));
        }
    }

    /// <summary>
    /// Reads the colour from the button's current background rather than from the palette, so it
    /// picks up whatever UpdatePaletteButtons last painted.
    /// </summary>
    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button colorButton)
        {
            if (colorButton.Background is SolidColorBrush brush)
            {
                SelectedColor = brush.Color;

                // Close popup after selection
                if (this.IsVisible && this.IsLoaded)
                {
                    var popup = Utils.FindAncestor<Popup>(this);
                    if (popup != null && popup.IsOpen)
                    {
                        popup.IsOpen = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resetting SelectedIndex to −1 lets the same entry be picked again. The reset raises this
    /// handler once more with a null SelectedItem, which the type test ignores.
    /// </summary>
    private void ColorsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && listBox.SelectedItem is ColorItem colorItem)
        {
            SelectedColor = colorItem.Color;

            // Close popup after selection
            if (this.IsVisible && this.IsLoaded)
            {
                var popup = Utils.FindAncestor<Popup>(this);
                if (popup != null && popup.IsOpen)
                {
                    popup.IsOpen = false;
                }
            }

            // Reset the selection for next time
            listBox.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// Maps the element under the mouse to its ListBoxItem and selects it. That selection raises
    /// SelectionChanged, so the colour is applied by ColorsList_SelectionChanged.
    /// </summary>
    private void ColorListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox listBox)
        {
            var element = e.OriginalSource as DependencyObject;
            if (element != null)
            {
                // Find the ListBoxItem that was clicked
                var listBoxItem = ItemsControl.ContainerFromElement(listBox, element) as ListBoxItem;
                if (listBoxItem != null)
                {
                    // Select the item
                    listBoxItem.IsSelected = true;
                }
            }
        }
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Add a color to the web colors list
    /// </summary>
    /// <param name="name">Color name</param>
    /// <param name="color">Color value</param>
    public void AddWebColor(string name, Color color)
    {
        webColors.Add(new ColorItem(name, color));
    }

    /// <summary>
    /// Add a color to the system colors list
    /// </summary>
    /// <param name="name">Color name</param>
    /// <param name="color">Color value</param>
    public void AddSystemColor(string name, Color color)
    {
        systemColors.Add(new ColorItem(name, color));
    }

    /// <summary>
    /// Clear the palette colors
    /// </summary>
    public void ClearPaletteColors()
    {
        // Removes only the buttons; ColorDefs.Palette is left unchanged, and UpdatePaletteButtons
        // then finds no buttons to update.
        PaletteGrid.Children.Clear();
    }

    /// <summary>
    /// Clear the web colors
    /// </summary>
    public void ClearWebColors()
    {
        webColors.Clear();
    }

    /// <summary>
    /// Clear the system colors
    /// </summary>
    public void ClearSystemColors()
    {
        systemColors.Clear();
    }

    #endregion
}

/// <summary>
/// Item representing a color with name
/// </summary>
public class ColorItem
{
    public string Name { get; set; }
    public SolidColorBrush Brush { get; set; }
    /// <summary>
    /// Derived from Brush, so assigning a new Brush also changes Color.
    /// </summary>
    public Color Color { get => Brush.Color; }

    public ColorItem(string name, Color color)
    {
        Name = name;
        Brush = new SolidColorBrush(color);
    }
}
