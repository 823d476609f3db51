/*
 * Attached behavior that gives themed WPF menu items one font and height per containing
 * StackPanel. Setting MenuItemFix on a MenuItem hooks its Loaded event to ApplyFix and its
 * Unloaded event to remove those hooks. On the first item it sees for a panel, ApplyFix builds a
 * hidden template MenuItem with the IDE font, measures it and stores it on the panel through the
 * private TempateItem property. Later items copy font family, size and height from that cached
 * template. It also trims the icon background margin by 2 on the first and last items of the
 * panel.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;

namespace VaWPFTheming
{
    public static class MenuItemBehavior
    {
        /// <summary>
        /// Defaults to false; any change of value on an element runs OnMenuItemFixChanged.
        /// </summary>
        public static readonly DependencyProperty MenuItemFix = DependencyProperty.RegisterAttached(
            "MenuItemFix",
            typeof(bool),
            typeof(MenuItemBehavior),
            new UIPropertyMetadata(false, OnMenuItemFixChanged));
        public static bool GetMenuItemFix(DependencyObject obj)
        {
            return (bool)obj.GetValue(MenuItemFix);
        }
        public static void SetMenuItemFix(DependencyObject obj, bool fix)
        {
            obj.SetValue(MenuItemFix, fix);
        }

         /// <summary>
         /// Private per-panel cache of the measured template item, so the font lookup and
         /// measurement run once per StackPanel rather than once per item.
         /// </summary>
         private static readonly DependencyProperty TempateItem = DependencyProperty.RegisterAttached("TempateItem", typeof(System.Windows.Controls.MenuItem), typeof(MenuItemBehavior));

        private static System.Windows.Controls.MenuItem GetTemplateItem(DependencyObject obj)
        {
            return (MenuItem)obj.GetValue(TempateItem);
        }
        private static void SetTemplateItem(DependencyObject obj, System.Windows.Controls.MenuItem nfo)
        {
            obj.SetValue(TempateItem, nfo);
        }
        
        
        /// <summary>
        /// Elements other than MenuItem are ignored.
        /// </summary>
        static void OnMenuItemFixChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var menuItem = sender as System.Windows.Controls.MenuItem;
            if (menuItem != null)
            {
                // Loaded does not fire again for an item that is already loaded, so the fix is
                // applied at once in that case.
                if (menuItem.IsLoaded)
                    ApplyFix(menuItem,null);
                menuItem.Loaded += new RoutedEventHandler(ApplyFix);
                menuItem.Unloaded += new RoutedEventHandler(Item_Unloaded);
            }
        }

        static void ApplyFix(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as System.Windows.Controls.MenuItem;
            if (menuItem == null)
            {
                return;
            }
            var panel = WindowHelp.GetParentOfType<StackPanel>(menuItem, int.MaxValue);
            if (panel != null)
            {
                var template = GetTemplateItem(panel);
                if (template == null)
                {
                    template = new MenuItem();
                    template.Header = "TEXT";
                    // TryFindResource returns null when the key is missing, which leaves the
                    // template with its default style.
                    template.Style = (Style)menuItem.TryFindResource("EditorContextMenuItem");
                    string name = "";
                    int height = 0;
                    // The name and height start as "" and 0 and are used only when the call
                    // succeeds; otherwise the template keeps its default font.
                    if (IDEProperties.GetEnvironmentFontInfo(ref name, ref height))
                    {
                        var source = PresentationSource.FromVisual(panel);
                        // From IDE version 16 the size is fixed at 12 and the environment height
                        // is not used.
                        if (ThemeContext.IDEVersion >= 16)
                        {
                            template.FontSize = 12;
                        }
                        else if (source != null)
                        {
                            // M22 scales device pixels to device-independent units vertically. At
                            // 144 DPI it is about 0.667, so an 18 pixel height becomes a FontSize
                            // of 12.
                            var m = source.CompositionTarget.TransformFromDevice;
                            template.FontSize = height * m.M22;
                        }
                        else
                        {
                            template.FontSize = height;
                        }
                        template.FontFamily = new FontFamily(name);
                    }

                    // Measuring against infinite space yields the natural height of one item with
                    // this font and style; 22 is used when the measure is not valid.
                    template.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    if (template.IsMeasureValid)
                        template.Height = template.DesiredSize.Height;
                    else
                    {
                        template.Height = 22;
                    }
                    SetTemplateItem(panel,template);
                }
                if (template != null)
                {
                    menuItem.FontFamily = template.FontFamily;
                    menuItem.FontSize = template.FontSize;
                    menuItem.Height = template.Height;
                }
                // Only the first and last children get the margin change; a panel holding a single
                // item takes just the first-item branch.
                var index = panel.Children.IndexOf(menuItem);

                if (index == 0)
                {
                    var b = menuItem.Template.FindName("IconBackground", menuItem) as System.Windows.Controls.Border;
                    if (b != null)
                    {
                        var m = b.Margin;
                        b.Margin = new Thickness(m.Left, m.Top - 2, m.Right, m.Bottom);
                    }
                }
                else if (index == panel.Children.Count - 1)
                {
                    var b = menuItem.Template.FindName("IconBackground", menuItem) as System.Windows.Controls.Border;
                    if (b != null)
                    {
                        var m = b.Margin;
                        b.Margin = new Thickness(m.Left, m.Top, m.Right, m.Bottom -2);
                    }
                }
            }
        }

        /// <summary>
        /// Removes both handlers; delegates built from the same static method compare equal, so
        /// these removals match the ones added on change.
        /// </summary>
        static void Item_Unloaded(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.MenuItem).Loaded -= new RoutedEventHandler(ApplyFix);
            (sender as System.Windows.Controls.MenuItem).Unloaded -= new RoutedEventHandler(Item_Unloaded);
        }

    }
}
