/*
 * Button subclass that adds a bool Underline dependency property, true by default, for templates
 * to read. The static constructor registers it and calls ThemeContext.EnsureAssemblyLoaded before
 * any LinkButton is used.
 */
using System.Windows.Controls;
using System.Windows;

namespace VaWPFTheming {
    public class LinkButton : Button {
        public static DependencyProperty UnderlineProperty;

        static LinkButton() {
            UnderlineProperty = DependencyProperty.RegisterAttached("Underline", typeof(bool),
                typeof(LinkButton), new UIPropertyMetadata(true));
            ThemeContext.EnsureAssemblyLoaded();
        }
        public bool Underline {
            get { return (bool)GetValue(UnderlineProperty); }
            set { SetValue(UnderlineProperty, value); }
        }
    }
}
