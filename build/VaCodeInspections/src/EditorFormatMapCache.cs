using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Classification;

namespace TelvoVan.VaCodeInspections
{
  /// <summary>
  /// Brushes of the quick-fix formats (QuickFixTypes) from the editor's format map, kept until the user changes the colours.
  /// </summary>
  internal class EditorFormatMapCache
  {
    public static EditorFormatMapCache Instance { get; } = new EditorFormatMapCache();

    public event EventHandler CacheInvalidated;

    readonly Dictionary<string, Brush> brushes = new Dictionary<string, Brush>();
    IEditorFormatMap map;

    public Brush GetForegroundBrush(string format)
    {
      lock (brushes)
      {
        if (brushes.TryGetValue(format, out Brush brush))
          return brush;

        if (map == null)
        {
          var componentModel = Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel;
          map = componentModel?.GetService<IEditorFormatMapService>()?.GetEditorFormatMap("text");
          if (map != null)
            map.FormatMappingChanged += (s, e) => { lock (brushes) brushes.Clear(); CacheInvalidated?.Invoke(this, EventArgs.Empty); };
        }

        brush = map?.GetProperties(format)[EditorFormatDefinition.ForegroundBrushId] as Brush;
        if (brush != null)
          brushes[format] = brush;
        return brush;
      }
    }
  }
}
