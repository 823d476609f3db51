/*
 * Shifts a WPF element's left margin by an attached Level multiplied by an indent width, which is
 * measured once as how far a checkbox's text sits from the checkbox's own left edge. When Level
 * changes, the old level's offset is subtracted and the new one added. The element is then watched
 * so that any later Margin assignment gets the current offset added on top. A shared set of
 * elements whose Margin is being written right now stops the watcher from re-adding the offset
 * during this class's own writes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VAOpsWinNet
{
    public static class Indent
    {
        /// <summary>
        /// Elements whose Margin this class is writing right now; ApplyIndent returns early for any
        /// element in this set.
        /// </summary>
        private static readonly HashSet<FrameworkElement> IgnoredElements = new();
        private static readonly System.ComponentModel.DependencyPropertyDescriptor MarginPropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor
                                                                                                              .FromProperty(FrameworkElement.MarginProperty, typeof(FrameworkElement));
        /// <summary>
        /// Computed once, when the type initializes, before any Level value is applied.
        /// </summary>
        private static readonly double BaseIndent = GetBaseIndent();

        private static double GetBaseIndent()
        {
            var tempGrid = new Grid();
            var tempCheckBox = new CheckBox { Content = "ABC", Width = double.NaN, Height = double.NaN };
            tempGrid.Children.Add(tempCheckBox);
            // Measuring with unlimited space and arranging at the desired size lays out the
            // checkbox template, so the content TextBlock's X offset from the box origin can be
            // read; 20 is used when no TextBlock is found.
            tempCheckBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tempCheckBox.Arrange(new Rect(0, 0, tempCheckBox.DesiredSize.Width, tempCheckBox.DesiredSize.Height));
            tempCheckBox.UpdateLayout();
            var textBlock = Utils.FindVisualChild<TextBlock>(tempCheckBox);
            return textBlock?.TransformToAncestor(tempCheckBox).Transform(new Point(0,0)).X ?? 20;
        }

        // Indent level property
        public static readonly DependencyProperty LevelProperty = DependencyProperty.RegisterAttached(
            "Level", typeof(double), typeof(Indent),
            new PropertyMetadata(0.0, OnIndentChanged)
        );

        // Getter and Setter for the Indent property
        public static double GetLevel(DependencyObject obj)
        {
            return (double)obj.GetValue(LevelProperty);
        }

        public static void SetLevel(DependencyObject obj, double value)
        {
            obj.SetValue(LevelProperty, value);
        }

        private static void OnIndentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                // For example, with BaseIndent 20 and Level going from 1 to 2, a Margin.Left of 25
                // (5 of its own plus 20) drops to 5 here, and ApplyIndent then adds 40, ending at
                // 45.
                var oldIndent = (double)e.OldValue * BaseIndent;
                // Marked so the Margin write below cannot make the watcher add the new indent
                // before ApplyIndent does.
                IgnoredElements.Add(element);
                try
                {
                    element.Margin = new Thickness(element.Margin.Left - oldIndent, element.Margin.Top, element.Margin.Right, element.Margin.Bottom);
                }
                finally
                {
                    IgnoredElements.Remove(element);
                }

                ApplyIndent(element);

                // watch for the Margin property to be changed on the fly
                MarginPropertyDescriptor.RemoveValueChanged(element, OnMarginChanged);
                MarginPropertyDescriptor.AddValueChanged(element, OnMarginChanged);
                element.Unloaded -= OnElementUnloaded;
                element.Unloaded += OnElementUnloaded;
            }
        }

        private static void OnElementUnloaded(object s, RoutedEventArgs ee)
        {
            // Stops watching Margin once the element leaves the tree.
            MarginPropertyDescriptor.RemoveValueChanged(s, OnMarginChanged);
        }
        
        /// <summary>
        /// Runs after Margin changes made outside this class and adds the current indent to the new
        /// value. For example, setting Margin.Left to 10 with Level 1 and BaseIndent 20 gives 30.
        /// </summary>
        private static void OnMarginChanged(object sender, EventArgs args)
        {
            if (sender is FrameworkElement element)
            {
                ApplyIndent(element);
            }
        }
        
        private static void ApplyIndent(FrameworkElement element)
        {
            if (IgnoredElements.Contains(element))
                return;

            try
            {
                // The indent is added to whatever Left the element has now, so any earlier level's
                // share must already have been removed.
                var indentValue = GetLevel(element) * BaseIndent;

                IgnoredElements.Add(element); // prevent infinite recursion
                element.Margin = new Thickness(
                    indentValue + element.Margin.Left,
                    element.Margin.Top,
                    element.Margin.Right,
                    element.Margin.Bottom
                );

            }
            finally
            {
                // Removing in finally means an exception from the Margin setter cannot leave the
                // element ignored for good.
                IgnoredElements.Remove(element);
            }
        }
    }

}
