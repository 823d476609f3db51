/*
 * Draws twelve white dots evenly spaced on a ring inside a canvas, and on each update it sets
 * their opacities so that the brightest dot steps one place around the ring with a fading trail
 * behind it. CreateContent builds the dots and must run before UpdateContent does anything. Until
 * then, or after Close clears the list, UpdateContent returns at once. The 100 ms period is
 * reported through GetUpdatePeriod.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VAOpsWinNet;

public class CircleSpinnerAnimation : ILoadingPopupAnimation
{
    private Canvas _spinnerCanvas;
    private List<Ellipse> _circles;
    private int _currentCircle = 0;
    private const int CircleCount = 12;
    private const double SpinnerRadius = 20;
    private const double CircleSize = 8;

    public int GetUpdatePeriod()
    {
        return 100;
    }

    public FrameworkElement CreateContent()
    {
        _spinnerCanvas = new Canvas()
        {
            Width = SpinnerRadius * 2 + 16,
            Height = SpinnerRadius * 2 + 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 15)
        };

        _circles = new List<Ellipse>();

        // Create circular loading indicator
        for (int i = 0; i < CircleCount; i++)
        {
            var ellipse = new Ellipse()
            {
                Width = CircleSize,
                Height = CircleSize,
                Fill = Brushes.White,
                Opacity = 0
            };

            // Calculate position on circle
            double angle = (2 * Math.PI * i) / CircleCount;
            // The ring's centre sits at (24, 24) inside the 56-wide canvas. For example, i = 3
            // gives an angle of π/2, so x = 24 and y = 44; subtracting half the dot size then
            // places the dot's top-left corner at (20, 40).
            double x = SpinnerRadius * Math.Cos(angle) + SpinnerRadius + 4;
            double y = SpinnerRadius * Math.Sin(angle) + SpinnerRadius + 4;

            Canvas.SetLeft(ellipse, x - CircleSize / 2);
            Canvas.SetTop(ellipse, y - CircleSize / 2);

            _circles.Add(ellipse);
            _spinnerCanvas.Children.Add(ellipse);
        }

        return _spinnerCanvas;
    }

    public void UpdateContent()
    {
        if (_circles == null || _circles.Count == 0)
            return;

        // Dim factor for decreasing opacity
        double dimFactor = 1.3 / _circles.Count;

        // Brightest circle at the current position, fading trail behind it
        for (int i = 0; i < _circles.Count; i++)
        {
            // Adding CircleCount before the modulo keeps the index non-negative. For example, with
            // _currentCircle = 2 and i = 5, the index is (2 − 5 + 12) % 12 = 9.
            int circleIndex = (_currentCircle - i + CircleCount) % CircleCount;
            // dimFactor is 1.3 / 12 ≈ 0.108, so i = 0 gives 1.0 and i = 9 gives about 0.025. For i
            // = 10 and 11 the value goes negative and is clamped to 0, which leaves those two dots
            // hidden.
            double opacity = 1.0 - (i * dimFactor);
            _circles[circleIndex].Opacity = Math.Max(opacity, 0);
        }

        _currentCircle = (_currentCircle + 1) % CircleCount;
    }

    public void Close()
    {
        // Cleanup resources for circular animation
        _circles?.Clear();
        _circles = null;
        _spinnerCanvas = null;
    }
}
