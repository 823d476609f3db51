/*
 * Draws a half-transparent watermark over a TextBox, or the text box inside a ComboBox, shown only
 * while the text is empty and the box has keyboard focus or ShowWithoutFocus is set. Text and
 * focus events from that box call update_visibility, which sets the adorner's Visibility. Cleanup
 * removes those handlers, which otherwise keep the adorner referenced by the text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    class WatermarkAdorner : Adorner
    {
        readonly ContentPresenter contentPresenter;
        TextBox adorTextBox;
        bool showWOFocus;

        /// <summary>
        /// The adorned element must be a Control, because the margin code reads it through that
        /// cast. A ComboBox without an inner TextBox gets no handlers and leaves adorTextBox null,
        /// so update_visibility then does nothing.
        /// </summary>
        internal WatermarkAdorner( UIElement adornedElement, object watermark )
            : base( adornedElement )
        {
            // Not hit-testable, so clicks reach the control beneath.
            IsHitTestVisible = false;
            if( adornedElement is TextBox ) {
                TextBox tb = ( adornedElement as TextBox );
                tb.TextChanged += elm_TextChanged;
                tb.GotKeyboardFocus += elm_GotKeyboardFocus;
                tb.LostKeyboardFocus += elm_LostKeyboardFocus;
                adorTextBox = tb;
            }else if( adornedElement is ComboBox) {
                var tb = WindowHelp.GetChildOfType<TextBox>( adornedElement as ComboBox );
                if( tb != null ) {
                    tb.TextChanged += elm_TextChanged;
                    tb.GotKeyboardFocus += elm_GotKeyboardFocus;
                    tb.LostKeyboardFocus += elm_LostKeyboardFocus;
                }
                adorTextBox = tb;
            }
            contentPresenter = new ContentPresenter();
            contentPresenter.Content = watermark;
            contentPresenter.Opacity = 0.5;
            // Margin plus padding lines the watermark up with where the text starts.
            contentPresenter.Margin = new Thickness( Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0d, 0d );
            if( Control is ItemsControl && !( Control is ComboBox ) ) {
                contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            // Visibility starts out following the control's IsVisible.
            Binding binding = new Binding( "IsVisible" );
            binding.Source = adornedElement;
            binding.Converter = new BooleanToVisibilityConverter();
            SetBinding( VisibilityProperty, binding );
            if( adornedElement is TextBox || adornedElement is ComboBox )
                update_visibility();
        }

        internal void Cleanup()
        {
            if (adorTextBox != null)
            {
                adorTextBox.GotKeyboardFocus -= elm_GotKeyboardFocus;
                adorTextBox.LostKeyboardFocus -= elm_LostKeyboardFocus;
                adorTextBox.TextChanged -= elm_TextChanged;
                adorTextBox = null;
            }
        }

        /// <summary>
        /// Empty text with no focus and ShowWithoutFocus false gives Hidden; Hidden, unlike
        /// Collapsed, keeps the adorner's layout size.
        /// </summary>
        internal void update_visibility()
        {
            if( adorTextBox != null ) {
                bool focused = adorTextBox.IsKeyboardFocused || showWOFocus;
                Visibility = string.IsNullOrEmpty( adorTextBox.Text ) & focused ? Visibility.Visible : Visibility.Hidden;
                InvalidateVisual();
            }
        }

        public bool ShowWithoutFocus
        {
            get => showWOFocus;
            set {
                showWOFocus = value;
                update_visibility();
            }
        }
        void elm_LostKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
        {
            update_visibility();
        }

        void elm_GotKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
        {
            update_visibility();
        }

        void cb_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            update_visibility();
        }

        void elm_TextChanged( object sender, TextChangedEventArgs e )
        {
            update_visibility();
        }

        /// <summary>
        /// Exactly one child, the presenter, which GetVisualChild returns for any index.
        /// </summary>
        protected override int VisualChildrenCount { get { return 1; } }

        Control Control => (Control)AdornedElement;

        protected override Visual GetVisualChild( int index )
        {
            return contentPresenter;
        }

        /// <summary>
        /// Measures against the control's rendered size and claims that size, so the watermark
        /// covers the control; arrange then gives the presenter the whole final rectangle.
        /// </summary>
        protected override Size MeasureOverride( Size constraint )
        {
            contentPresenter.Measure( Control.RenderSize );
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride( Size finalSize )
        {
            contentPresenter.Arrange( new Rect( finalSize ) );
            return finalSize;
        }
    }
}
