/*
 * Resolves and caches the brush and optional style used to draw a quick fix, keyed by its display
 * attributes. The brush colour comes from the editor format map entry named by the level's
 * configuration, and the squiggle style is built from that brush. Clear empties the cache, so the
 * next call reads the format map again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;

namespace TelvoVan.VaCodeInspections.Adornments {
    internal class QuickFixAdornmentGraphicsCache {
        private readonly IEditorFormatMap _editorFormatMap;
        private readonly Dictionary<QuickFixDisplayAttributes, Tuple<Brush, Style>> _cache = new Dictionary<QuickFixDisplayAttributes, Tuple<Brush, Style>>();

        public QuickFixAdornmentGraphicsCache(IEditorFormatMap editorFormatMap) {
            _editorFormatMap = editorFormatMap;
        }

        public void Clear() {
            _cache.Clear();
        }

        public void GetBrushAndStyle(
            QuickFixDisplayAttributes displayAttributes,
            out Brush brush,
            out Style style) {
            Tuple<Brush, Style> got;
            if (!_cache.TryGetValue(displayAttributes, out got)) {
                brush = null;
                string formatString = QuickFixExtensions.GetConfiguration(displayAttributes.Level).FormatString;
                ResourceDictionary properties = _editorFormatMap.GetProperties(formatString);
                // ForegroundColor wins over Foreground; if neither yields a brush, Tomato is used.
                if (properties.Contains("ForegroundColor"))
                    brush = new SolidColorBrush((Color)properties["ForegroundColor"]);
                else if (properties.Contains("Foreground"))
                    brush = properties["Foreground"] as Brush;
                if (brush == null)
                    brush = Brushes.Tomato;
                // A frozen brush is read-only and can be shared by every adornment that uses this
                // cache entry.
                if (brush.CanFreeze)
                    brush.Freeze();
                style = null;
                // Underline styles keep a null style; None, Dimmed and other values throw, and
                // nothing is cached for them.
                switch (displayAttributes.VisualStyle) {
                case QuickFixVisualStyle.Squiggle:
                    style = QuickFixAdornmentRenderer.GetSquiggleStyle(brush);
                    break;
                case QuickFixVisualStyle.None:
                case QuickFixVisualStyle.Dimmed:
                default:
                throw new NotSupportedException();
                case QuickFixVisualStyle.Underline:
                case QuickFixVisualStyle.ShortUnderline:
                break;
                }
                got = Tuple.Create(brush, style);
                _cache[displayAttributes] = got;
            }
            brush = got.Item1;
            style = got.Item2;
        }
    }
}
