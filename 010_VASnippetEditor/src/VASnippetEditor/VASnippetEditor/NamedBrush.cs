/*
 * Pairs a WPF brush with a display name and builds a tooltip from it.
 */
using System.Windows.Media;

namespace VASnippetEditor
{
    class NamedBrush
    {
        public Brush Brush { get; set; }
        public string Name { get; set; }

        public string ToolTip
        {
            get
            {
                var solid = Brush as SolidColorBrush;
                // Solid brushes show their colour channels, with alpha left out when it is fully
                // opaque, for example "R: 255 G: 0 B: 0". Any other brush type falls back to Name.
                if (solid != null)
                {
                    if (solid.Color.A != 255)
                        return ("A: " + solid.Color.A +
                                " R: " + solid.Color.R +
                                " G: " + solid.Color.G +
                                " B: " + solid.Color.B);
                    else
                        return ("R: " + solid.Color.R +
                                " G: " + solid.Color.G +
                                " B: " + solid.Color.B);
                }
                return Name;
            }
        }
    }
}
