using System;
using System.Globalization;
using System.Windows;
using Microsoft.Win32;

namespace VaWPFTheming
{
    /// <summary>Saves and restores the position, size and maximized state of a window.</summary>
    public abstract class WindowPlacement
    {
        public abstract bool LoadPlacement(Window wnd);
        public abstract bool SavePlacement(Window wnd);

        public static string GetWindowPlacementString(Window wnd)
        {
            var b = wnd.WindowState == WindowState.Normal ? new Rect(wnd.Left, wnd.Top, wnd.ActualWidth, wnd.ActualHeight) : wnd.RestoreBounds;
            return PlacementText.Format(b.Left, b.Top, b.Width, b.Height, wnd.WindowState == WindowState.Maximized);
        }

        /// <summary>Applies a placement from GetWindowPlacementString; false if it is unreadable or off every screen.</summary>
        public static bool ApplyWindowPlacementString(Window wnd, string placement)
        {
            if (!PlacementText.TryParse(placement, out double left, out double top, out double width, out double height, out bool maximized))
                return false;
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(left, top, width, height)))
                return false;
            wnd.WindowStartupLocation = WindowStartupLocation.Manual;
            wnd.Left = left;
            wnd.Top = top;
            if (wnd.SizeToContent == SizeToContent.Manual && wnd.ResizeMode != ResizeMode.NoResize)
            {
                wnd.Width = width;
                wnd.Height = height;
            }
            if (maximized)
                wnd.WindowState = WindowState.Maximized;
            return true;
        }
    }

    /// <summary>A window placement kept in the VA registry key under a name.</summary>
    public class VAWindowPlacement : WindowPlacement
    {
        readonly PlacementText.Store store;

        /// <param name="perIdeVersion">Keep it under the key of the running IDE version (VANet&lt;version&gt;).</param>
        public VAWindowPlacement(string name, bool perIdeVersion = true)
        {
            var key = @"Software\TelvoVan\Visual Assist X" + (perIdeVersion ? @"\VANet" + ThemeContext.IDEVersion : "") + @"\WindowPlacement";
            store = new PlacementText.Store(key, name);
        }

        public override bool LoadPlacement(Window wnd)
        {
            var placement = store.Read();
            if (string.IsNullOrEmpty(placement))
            {
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return false;
            }
            return ApplyWindowPlacementString(wnd, placement);
        }

        public override bool SavePlacement(Window wnd)
        {
            return store.Write(GetWindowPlacementString(wnd));
        }
    }

    /// <summary>The text form of a placement, "left,top,width,height,maximized", and its registry value (no WPF types).</summary>
    public static class PlacementText
    {
        public static string Format(double left, double top, double width, double height, bool maximized)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", left, top, width, height, maximized ? 1 : 0);
        }

        public static bool TryParse(string text, out double left, out double top, out double width, out double height, out bool maximized)
        {
            left = top = width = height = 0;
            maximized = false;
            var parts = text?.Split(',');
            if (parts == null || parts.Length != 5)
                return false;
            var v = new double[5];
            for (int i = 0; i < 5; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            if (v[2] <= 0 || v[3] <= 0)
                return false;
            left = v[0]; top = v[1]; width = v[2]; height = v[3];
            maximized = v[4] != 0;
            return true;
        }

        /// <summary>A named value under an HKCU key.</summary>
        public class Store
        {
            readonly string key, name;

            public Store(string key, string name)
            {
                this.key = key;
                this.name = name;
            }

            public string Read()
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(key))
                        return k?.GetValue(name) as string;
                }
                catch
                {
                    return null;
                }
            }

            public bool Write(string placement)
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(key))
                        k.SetValue(name, placement, RegistryValueKind.String);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
