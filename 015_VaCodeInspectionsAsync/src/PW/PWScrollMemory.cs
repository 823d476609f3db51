using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Shared scroll-position memory for pages: remembers a
    /// <see cref="ScrollViewer"/>'s offsets when the page unloads and restores
    /// them once the page has loaded again.
    /// </summary>
    internal static class PWScrollMemory
    {
        /// <summary>
        /// Wires the remember/restore handlers for <paramref name="page"/>; the
        /// first <see cref="ScrollViewer"/> found at or below
        /// <paramref name="scrollHost"/> is the one used.
        /// </summary>
        public static void Remember(FrameworkElement page, DependencyObject scrollHost)
        {
            double vertical = 0, horizontal = 0;
            page.Unloaded += (s, e) =>
            {
                ScrollViewer viewer = FindScrollViewer(scrollHost);
                if (viewer == null)
                    return;
                vertical = viewer.VerticalOffset;
                horizontal = viewer.HorizontalOffset;
            };
            page.Loaded += (s, e) =>
            {
                page.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    ScrollViewer viewer = FindScrollViewer(scrollHost);
                    if (viewer == null)
                        return;
                    viewer.ScrollToVerticalOffset(vertical);
                    viewer.ScrollToHorizontalOffset(horizontal);
                }), DispatcherPriority.Loaded);
            };
        }

        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            var viewer = root as ScrollViewer;
            if (viewer != null)
                return viewer;
            if (root == null)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer child = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (child != null)
                    return child;
            }
            return null;
        }
    }
}
