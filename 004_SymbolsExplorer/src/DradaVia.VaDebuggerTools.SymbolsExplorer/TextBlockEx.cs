/*
 * Attached property for TextBlock that takes an Inline or a plain string and replaces the block's
 * inlines with it. This lets a binding supply formatted runs, which TextBlock.Text cannot hold.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    /// <summary>
    /// String or Inline
    /// </summary>
    public static class TextBlockEx
    {
        public static readonly DependencyProperty FormattedTextProperty =
            DependencyProperty.RegisterAttached(
                "FormattedText",
                typeof(Inline),
                typeof(TextBlockEx),
                new PropertyMetadata(null, OnFormattedTextChanged));

        public static Inline GetFormattedText(DependencyObject obj)
        {
            return (Inline)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, Inline value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }

        private static void OnFormattedTextChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a TextBlock the value is stored but has no visible effect.
            if (!(d is TextBlock tb))
                return;

            Inline inline = null;
            if (e.NewValue is Inline)
                inline = (Inline)e.NewValue;
            else if (e.NewValue is String)
                inline = new Run((String)e.NewValue);

            // Existing inlines are cleared first in every case, so null or an unsupported type
            // leaves the block empty.
            tb.Inlines.Clear();
            if (inline != null)
                tb.Inlines.Add(inline);
        }
    }
}
