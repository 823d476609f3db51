/*
 * Reads DPI values and DPI scale factors for a WPF Visual, either as one Vector or per axis.
 */
using System.Windows;
using System.Windows.Media;

namespace DradaVia.VisualAssist.MEF
{
    public interface IVaDpiHelper
    {
        Vector GetDpiScale(Visual visual);
        Vector GetDpi(Visual visual);
        double GetDpiX(Visual visual);
        double GetDpiY(Visual visual);
        double GetDpiScaleX(Visual visual);
        double GetDpiScaleY(Visual visual);
    }
}
