using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace VAOpsWinNet
{
    /// <summary>Win32 COLORREF (0x00BBGGRR) to WPF Color and back.</summary>
    public class COLORREF_To_Color_Converter : IValueConverter
    {
        public static Color COLORREFToColor(uint colorref)
        {
            return Color.FromRgb((byte)(colorref & 0xFF), (byte)((colorref >> 8) & 0xFF), (byte)((colorref >> 16) & 0xFF));
        }

        public static uint ColorToCOLORREF(Color color)
        {
            return color.R | ((uint)color.G << 8) | ((uint)color.B << 16);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return COLORREFToColor(System.Convert.ToUInt32(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Color c ? ColorToCOLORREF(c) : 0u;
        }
    }

    /// <summary>The color tables of the ColorPicker: the Windows color dialog's palette with its 16 custom colors, web and system colors.</summary>
    public static class ColorDefs
    {
        public const int CustomColorCount = 16;

        // the 48 basic colors of the Windows color dialog, row by row
        private static readonly uint[] _basic =
        {
            0xFF8080, 0xFFFF80, 0x80FF80, 0x00FF80, 0x80FFFF, 0x0080FF, 0xFF80C0, 0xFF80FF,
            0xFF0000, 0xFFFF00, 0x80FF00, 0x00FF40, 0x00FFFF, 0x0080C0, 0x8080C0, 0xFF00FF,
            0x804040, 0xFF8040, 0x00FF00, 0x008080, 0x004080, 0x8080FF, 0x800040, 0xFF0080,
            0x800000, 0xFF8000, 0x008000, 0x008040, 0x0000FF, 0x0000A0, 0x800080, 0x8000FF,
            0x400000, 0x804000, 0x004000, 0x004040, 0x000080, 0x000040, 0x400040, 0x400080,
            0x000000, 0x808000, 0x808040, 0x808080, 0x408080, 0xC0C0C0, 0x400040, 0xFFFFFF,
        };

        private static readonly Dictionary<Color, SolidColorBrush> _brushes = new Dictionary<Color, SolidColorBrush>();

        /// <summary>8 columns of 8 colors, column by column (index = column * 8 + row); rows 6 and 7 are the custom colors.</summary>
        public static Color[] Palette { get; } = CreatePalette();

        public static List<KeyValuePair<Color, string>> WebColors { get; } = typeof(Colors)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(p => new KeyValuePair<Color, string>((Color)p.GetValue(null), p.Name)).ToList();

        public static List<KeyValuePair<Color, string>> SystemColors { get; } = typeof(System.Windows.SystemColors)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(Color))
            .Select(p => new KeyValuePair<Color, string>((Color)p.GetValue(null), p.Name.Substring(0, p.Name.Length - "Color".Length))).ToList();

        private static Color[] CreatePalette()
        {
            var palette = new Color[64];
            for (int i = 0; i < 64; ++i)
            {
                int col = i / 8, row = i % 8;
                palette[i] = row < 6 ? Rgb(_basic[row * 8 + col]) : Colors.White;
            }
            return palette;
        }

        private static Color Rgb(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>Palette index of custom color n (two rows of eight, as in the Windows color dialog).</summary>
        public static int CustomColorIndex(int n) => (n % 8) * 8 + 6 + n / 8;

        public static void GetCustomColors(OptionsDataContext odc)
        {
            for (int n = 0; n < CustomColorCount; ++n)
            {
                if (odc.GetCustomColor(n, out uint colorRef))
                    Palette[CustomColorIndex(n)] = COLORREF_To_Color_Converter.COLORREFToColor(colorRef);
            }
        }

        public static void SetCustomColors(OptionsDataContext odc)
        {
            for (int n = 0; n < CustomColorCount; ++n)
                odc.SetCustomColor(n, COLORREF_To_Color_Converter.ColorToCOLORREF(Palette[CustomColorIndex(n)]));
        }

        public static string GetColorName(Color color)
        {
            foreach (var pair in WebColors.Concat(SystemColors))
            {
                if (pair.Key == color)
                    return pair.Value;
            }
            return $"{color.R}, {color.G}, {color.B}";
        }

        public static SolidColorBrush GetSolidColorBrush(Color color)
        {
            lock (_brushes)
            {
                if (!_brushes.TryGetValue(color, out var brush))
                {
                    brush = new SolidColorBrush(color);
                    brush.Freeze();
                    _brushes[color] = brush;
                }
                return brush;
            }
        }
    }

    internal static class ColorUtils
    {
        /// <summary>True when windows are painted dark (the VS theme, else the system window color).</summary>
        public static bool IsDarkWindowTheme
        {
            get { return VaWPFTheming.ThemeContext.IsDarkTheme || VaWPFTheming.ThemeContext.IsDark(System.Windows.SystemColors.WindowColor); }
        }
    }

    /// <summary>Editor of one custom color: red, green and blue sliders with a preview, OK and Cancel.</summary>
    public class ColorSelector : Border
    {
        private readonly Slider[] _sliders = new Slider[3];
        private readonly Border _preview = new Border { Height = 24, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6) };
        private bool _updating;

        public Button OkButton { get; } = new Button { Content = "OK", IsDefault = true, MinWidth = 60, Margin = new Thickness(0, 0, 6, 0) };
        public Button CancelButton { get; } = new Button { Content = "Cancel", IsCancel = true, MinWidth = 60 };

        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color),
            typeof(ColorSelector), new FrameworkPropertyMetadata(Colors.White, (d, e) => ((ColorSelector)d).OnColorChanged()));

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ColorSelector()
        {
            Background = System.Windows.SystemColors.ControlBrush;
            BorderBrush = System.Windows.SystemColors.ActiveBorderBrush;
            BorderThickness = new Thickness(1);
            Padding = new Thickness(8);
            var panel = new StackPanel { Width = 200 };
            panel.Children.Add(_preview);
            string[] names = { "Red", "Green", "Blue" };
            for (int i = 0; i < 3; ++i)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var label = new TextBlock { Text = names[i], Width = 40 };
                _sliders[i] = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
                _sliders[i].ValueChanged += (s, e) => OnSliderChanged();
                row.Children.Add(label);
                row.Children.Add(_sliders[i]);
                panel.Children.Add(row);
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(OkButton);
            buttons.Children.Add(CancelButton);
            panel.Children.Add(buttons);
            Child = panel;
            OnColorChanged();
        }

        private void OnSliderChanged()
        {
            if (!_updating)
                SelectedColor = Color.FromRgb((byte)_sliders[0].Value, (byte)_sliders[1].Value, (byte)_sliders[2].Value);
        }

        private void OnColorChanged()
        {
            var c = SelectedColor;
            _preview.Background = ColorDefs.GetSolidColorBrush(c);
            _updating = true;
            _sliders[0].Value = c.R;
            _sliders[1].Value = c.G;
            _sliders[2].Value = c.B;
            _updating = false;
        }
    }
}
