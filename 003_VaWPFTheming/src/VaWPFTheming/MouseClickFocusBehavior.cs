namespace VaWPFTheming {
    using System.Windows;
    using System.Windows.Input;
    /// <summary>
    /// If an element has its Focusable="True", the element will always get focus when clicked on, When the DoNotFocusOnClick attached property is set, the element will never receive focus when clicked on.
    /// The reason for setting Focusable to true when the element is clicked is to ensure that it looses its focus properly when i.e. navigating with keypad.
    /// </summary>
    public class MouseClickFocusBehavior {

        public static readonly DependencyProperty DoNotFocusOnClickProperty =
            DependencyProperty.RegisterAttached(
                "DoNotFocusOnClick", 
                typeof(bool), 
                typeof(MouseClickFocusBehavior), 
                new PropertyMetadata(
                    false,
                    DoNotFocusOnClickChanged
                )
            );

        public static void SetDoNotFocusOnClick(FrameworkElement element, bool value) {
            element.SetValue(DoNotFocusOnClickProperty, value);
        }

        public static bool GetDoNotFocusOnClick(FrameworkElement element) {
            return (bool)element.GetValue(DoNotFocusOnClickProperty);
        }

        private static void DoNotFocusOnClickChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            FrameworkElement fe = obj as FrameworkElement;
            if(fe != null) {
                if(true.Equals(args.NewValue)) {
                    if(fe.Focusable) {
                        AddHandlers(fe);
                    }
                } else {
                    RemoveHandlers(fe);
                }
            }
        }
        static void AddHandlers(FrameworkElement fe) {
            fe.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            fe.MouseLeave += OnMouseLeave;
            fe.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnHandledMouseLeftButtonDown), true);
            fe.Unloaded += OnUnloaded;
        }
        static void RemoveHandlers(FrameworkElement fe) {
            fe.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            fe.MouseLeave -= OnMouseLeave;
            fe.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnHandledMouseLeftButtonDown));
            fe.Unloaded -= OnUnloaded;
        }
        static void OnMouseLeave(object sender, MouseEventArgs e) {
            var fe = sender as FrameworkElement;
            if(!fe.Focusable) {
                fe.Focusable = true;
            }
        }
        /// <summary>
        /// When the MouseLeftButtonDown has been processed and not preventet by child controls.
        /// </summary>
        static void OnHandledMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            (sender as FrameworkElement).Focusable = true;
        }
        static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            (sender as FrameworkElement).Focusable = false;
        }
        static void OnUnloaded(object sender, RoutedEventArgs e) {
            (sender as FrameworkElement).PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            (sender as FrameworkElement).RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnHandledMouseLeftButtonDown));
            (sender as FrameworkElement).MouseLeave -= OnMouseLeave;
            (sender as FrameworkElement).Unloaded -= OnUnloaded;
            (sender as FrameworkElement).Loaded -= OnLoaded;
            (sender as FrameworkElement).Loaded += OnLoaded;
        }
        static void OnLoaded(object sender, RoutedEventArgs e) {
            var fe = sender as FrameworkElement;
            fe.Loaded -= OnLoaded;
            if(GetDoNotFocusOnClick(fe)) {
                RemoveHandlers(fe);
                AddHandlers(fe);
            }
        }

    } // MouseClickFocusBehavior
}// ns
