/*
 * An attached property that makes a TextBlock's inline content bindable, since TextBlock.Inlines
 * itself cannot be bound. Each time the value changes, the callback clears the existing inlines
 * and adds the new sequence, so a null value leaves the block empty. Objects other than TextBlock
 * ignore it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DradaVia.VisualAssist
{
    public static class TextBlockExtensions
    {
        public static readonly DependencyProperty BindableInlinesProperty = DependencyProperty.RegisterAttached(
            "BindableInlines",
            typeof(IEnumerable<Inline>),
            typeof(TextBlockExtensions),
            new PropertyMetadata(null, ChangeInlinesCallback)
        );

        public static IEnumerable<Inline> GetBindableInlines(DependencyObject obj) { return (IEnumerable<Inline>)obj.GetValue(BindableInlinesProperty); }
        public static void SetBindableInlines(DependencyObject obj, IEnumerable<Inline> value) { obj.SetValue(BindableInlinesProperty, value); }

        private static void ChangeInlinesCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textblock)
            {
                if (textblock.Inlines.Count > 0) textblock.Inlines.Clear();
                if (e.NewValue is IEnumerable<Inline> inlines) textblock.Inlines.AddRange(inlines);
            }
        }
    }
}
