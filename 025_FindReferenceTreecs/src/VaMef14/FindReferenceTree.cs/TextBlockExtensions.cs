/*
 * Lets XAML bind a sequence of Inline runs to a TextBlock, whose own Inlines collection is not a
 * bindable property. Whenever the attached BindableInlines value changes, the TextBlock's current
 * inlines are replaced with the new sequence.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DradaVia.VisualAssist
{
    public static class TextBlockExtensions
    {
        public static readonly DependencyProperty BindableInlinesProperty =
            DependencyProperty.RegisterAttached("BindableInlines",
                typeof(IEnumerable<Inline>),
                typeof(TextBlockExtensions),
                new PropertyMetadata(null, OnBindableInlinesChanged));

        public static IEnumerable<Inline> GetBindableInlines(DependencyObject obj)
        {
            return (IEnumerable<Inline>)obj.GetValue(BindableInlinesProperty);
        }

        public static void SetBindableInlines(DependencyObject obj, IEnumerable<Inline> value)
        {
            obj.SetValue(BindableInlinesProperty, value);
        }

        private static void OnBindableInlinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBlock = d as TextBlock;
            if (textBlock != null)
            {
                // Clearing first keeps a second binding update from appending to the old runs;
                // values set on anything other than a TextBlock are ignored.
                if (textBlock.Inlines.Count > 0)
                    textBlock.Inlines.Clear();
                textBlock.Inlines.AddRange((IEnumerable<Inline>)e.NewValue);
            }
        }
    }
}
