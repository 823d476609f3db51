/*
 * Builds a brush and an optional WPF style for each distinct set of quick-fix display attributes
 * and keeps them for reuse. The colour comes from the editor format map entry named by the level's
 * configuration, falling back to a fixed colour. The squiggle style comes from
 * QuickFixAdornmentRenderer.GetSquiggleStyle. Clear drops every entry, so later lookups rebuild
 * from the current format map.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Classification;
using System.Windows;
using System.Windows.Media;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal class QuickFixAdornmentGraphicsCache
    {
        #region Private Fields

        /// <summary>
        /// Lookups use the equality of QuickFixDisplayAttributes, so attributes that compare equal
        /// share one brush and style.
        /// </summary>
        private readonly Dictionary<QuickFixDisplayAttributes, Tuple<Brush, Style>> _cache =
            new Dictionary<QuickFixDisplayAttributes, Tuple<Brush, Style>>();

        private readonly IEditorFormatMap _editorFormatMap;

        #endregion

        #region Constructor

        public QuickFixAdornmentGraphicsCache(IEditorFormatMap editorFormatMap)
        {
            _editorFormatMap = editorFormatMap;
        }

        #endregion

        #region Public methods

        public void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// On a hit, both values come straight from the cache; on a miss, the pair is built,
        /// stored, then read back through the same final assignments.
        /// </summary>
        public void GetBrushAndStyle(QuickFixDisplayAttributes displayAttributes, out Brush brush, out Style style)
        {
            Tuple<Brush, Style> cacheEntry;
            if (!_cache.TryGetValue(displayAttributes, out cacheEntry))
            {
                brush = null; // reset the object to be used.
                string formatString = displayAttributes.Level.GetConfiguration().FormatString;
                ResourceDictionary resourceDictionary = _editorFormatMap.GetProperties(formatString);

                // ForegroundColor is checked before Foreground, so an explicit colour wins over a
                // brush; a Foreground value that is not a Brush leaves brush null.
                if (resourceDictionary.Contains("ForegroundColor"))
                    brush = new SolidColorBrush((Color) resourceDictionary["ForegroundColor"]);
                else if (resourceDictionary.Contains("Foreground"))
                    brush = resourceDictionary["Foreground"] as Brush;

                // With neither key usable, Tomato is used, so callers never get a null brush.
                if (brush == null)
                    brush = Brushes.Tomato;

                // A frozen brush is read-only and can be shared by every adornment drawn from this
                // entry.
                if (brush.CanFreeze)
                    brush.Freeze();

                style = null;
                switch (displayAttributes.VisualStyle)
                {
                    case QuickFixVisualStyle.Squiggle:
                        style = QuickFixAdornmentRenderer.GetSquiggleStyle(brush);
                        break;

                    // Underlines are drawn as plain lines with the brush alone, so their cached
                    // style stays null.
                    case QuickFixVisualStyle.Underline:
                    case QuickFixVisualStyle.ShortUnderline:
                        break;

                    // These styles throw before anything is cached, so each such request throws
                    // again.
                    case QuickFixVisualStyle.None:
                    case QuickFixVisualStyle.Dimmed:
                    default:
                        throw new NotSupportedException();
                }

                cacheEntry = Tuple.Create(brush, style);
                _cache[displayAttributes] = cacheEntry;
            }
            brush = cacheEntry.Item1;
            style = cacheEntry.Item2;
        }

        #endregion
    }
}
