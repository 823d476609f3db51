/*
 * Declares three boolean attached properties that XAML styles can read on any UIElement to switch
 * hover and focus effects. The border and background mouse-over flags default to true, and focus
 * highlighting defaults to false. Each property only stores a value behind static Get/Set
 * accessors. Nothing here reacts to a change, so any visible effect depends on templates or
 * triggers that bind to these values.
 */
namespace VaWPFTheming {
    using System.Windows;

    public class AttachedProperties {
        public static readonly DependencyProperty ChangeBorderOnMouseOverProperty =
            DependencyProperty.RegisterAttached("ChangeBorderOnMouseOver", typeof(bool), typeof(AttachedProperties),
            new PropertyMetadata(true));

        public static void SetChangeBorderOnMouseOver(UIElement element, bool value) {
            element.SetValue(ChangeBorderOnMouseOverProperty, value);
        }

        public static bool GetChangeBorderOnMouseOver(UIElement element) {
            return (bool)element.GetValue(ChangeBorderOnMouseOverProperty);
        }

        public static readonly DependencyProperty ChangeBackgroundOnMouseOverProperty =
            DependencyProperty.RegisterAttached("ChangeBackgroundOnMouseOver", typeof(bool), typeof(AttachedProperties),
            new PropertyMetadata(true));

        public static void SetChangeBackgroundOnMouseOver(UIElement element, bool value) {
            element.SetValue(ChangeBackgroundOnMouseOverProperty, value);
        }

        public static bool GetChangeBackgroundOnMouseOver(UIElement element) {
            return (bool)element.GetValue(ChangeBackgroundOnMouseOverProperty);
        }


        /// <summary>
        /// Unlike the two mouse-over flags, this one is opt-in: an element gets focus highlighting
        /// only when it is set to true.
        /// </summary>
        public static readonly DependencyProperty HighlightOnFocusProperty =
            DependencyProperty.RegisterAttached("HighlightOnFocus", typeof(bool), typeof(AttachedProperties),
            new PropertyMetadata(false));


        public static void SetHighlightOnFocus(UIElement element, bool value) {
            element.SetValue(HighlightOnFocusProperty, value);
        }

        public static bool GetHighlightOnFocus(UIElement element) {
            return (bool)element.GetValue(HighlightOnFocusProperty);
        }
    }
}
