/*
 * Builds a 40×40 white ring with thicker top and left edges above a "Loading" label. Each update
 * turns the ring 15 degrees, and every tenth update cycles the label through zero to three
 * trailing dots. The 50 ms period is reported through GetUpdatePeriod, and CreateContent must run
 * before updates have any effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VAOpsWinNet;

internal class SpinnerLoadingAnimation : ILoadingPopupAnimation
{
    private Border _spinner;
    private TextBlock _text;
    private double _rotation = 0;
    private int _frame = 0;
    private int _dotsCount = 0;

    public int GetUpdatePeriod()
    {
        return 50; // 50ms для плавной анимации
    }

    public FrameworkElement CreateContent()
    {
        var stackPanel = new StackPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        _spinner = new Border()
        {
            Width = 40,
            Height = 40,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(4, 4, 1, 1),
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 0, 10)
        };

        _text = new TextBlock()
        {
            Text = "Loading...",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        stackPanel.Children.Add(_spinner);
        stackPanel.Children.Add(_text);

        return stackPanel;
    }

    public void UpdateContent()
    {
        if (_spinner != null)
        {
            // Анимируем вращение
            _rotation += 15;
            // 15° steps give 24 updates per full turn, and the angle then wraps back to 0.
            if (_rotation >= 360) _rotation = 0;

            // (20, 20) is the centre of the 40×40 border, so it spins in place rather than
            // swinging around a corner.
            var rotateTransform = new RotateTransform(_rotation, 20, 20);
            _spinner.RenderTransform = rotateTransform;
        }

        // Анимируем точки в тексте
        if (_text != null && _frame % 10 == 0)
        {
            _dotsCount = (_dotsCount + 1) % 4;
            string dots = new string('.', _dotsCount);
            _text.Text = "Loading" + dots;
        }

        _frame++;
    }

    /// <summary>
    /// Once _spinner is null, UpdateContent skips the rotation step.
    /// </summary>
    public void Close()
    {
        // Cleanup resources for spinner animation
        _spinner = null;
    }
}
