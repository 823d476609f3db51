/*
 * Tracks where the mouse is relative to a descendant element and exposes the result as three
 * attached flags for triggers. Setting Type on a Control hooks mouse handlers. On each move, the
 * first descendant of that type is found and the Good, Exact and Wrong flags are recomputed, and
 * leaving the control clears them. CancelLeftClickOnWrong also swallows left-button presses and
 * releases while Wrong is set. Unloading removes every handler, and the next Loaded re-attaches
 * them from the current property values.
 */
namespace VaWPFTheming{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    public static class MessageListExpanderMouseOverBehavior{

    public static readonly DependencyProperty IsMouseOverGood
            = DependencyProperty.RegisterAttached("IsMouseOverGood",
            typeof(bool), typeof(MessageListExpanderMouseOverBehavior)
            , new UIPropertyMetadata(false));
        // IsMouseOverWrong attached property
        public static readonly DependencyProperty IsMouseOverWrong
            = DependencyProperty.RegisterAttached("IsMouseOverWrong",
            typeof(bool), typeof(MessageListExpanderMouseOverBehavior)
            , new UIPropertyMetadata(false));

        // IsMouseOverExact attached property
        public static readonly DependencyProperty IsMouseOverExact
            = DependencyProperty.RegisterAttached("IsMouseOverExact",
            typeof(bool), typeof(MessageListExpanderMouseOverBehavior)
            , new UIPropertyMetadata(false));

        public static DependencyProperty Type
            = DependencyProperty.RegisterAttached("Type",
            typeof(System.Type), typeof(MessageListExpanderMouseOverBehavior)
            , new UIPropertyMetadata(null,
                 new PropertyChangedCallback(TypeChanged)));


        static MessageListExpanderMouseOverBehavior() {
            ThemeContext.EnsureAssemblyLoaded();
        }

        public static bool GetIsMouseOverGood(DependencyObject obj){
            return (bool)obj.GetValue(IsMouseOverGood);
        }
        public static void SetIsMouseOverGood(DependencyObject obj, bool value){
            obj.SetValue(IsMouseOverGood, value);
        }

        public static bool GetIsMouseOverWrong(DependencyObject obj){
            return (bool)obj.GetValue(IsMouseOverWrong);
        }
        public static void SetIsMouseOverWrong(DependencyObject obj, bool value){
            obj.SetValue(IsMouseOverWrong, value);
        }

        public static bool GetIsMouseOverExact(DependencyObject obj){
            return (bool)obj.GetValue(IsMouseOverExact);
        }
        public static void SetIsMouseOverExact(DependencyObject obj, bool value){
            obj.SetValue(IsMouseOverExact, value);
        }

        public static System.Type GetType(DependencyObject obj){
            return (System.Type)obj.GetValue(Type);
        }
        public static void SetType(DependencyObject obj, System.Type value){
            obj.SetValue(Type, value);
        }

        /// <summary>
        /// Handlers are attached whenever Type changes on a Control, and changes on other
        /// DependencyObjects are ignored.
        /// </summary>
        static void TypeChanged(Object sender,DependencyPropertyChangedEventArgs e) {

            if(sender is Control c)
			{
                    AttachMouseOver(c);
            }
        }

        static void AttachMouseOver(Control c) {
            c.MouseMove += control_MouseMove;
            c.MouseLeave += control_MouseLeave;
            c.Unloaded += control_Unloaded;
        }
        // CancelLeftClickOnWrong attached property
        public static DependencyProperty CancelLeftClickOnWrong
            = DependencyProperty.RegisterAttached("CancelLeftClickOnWrong",
            typeof(bool), typeof(MessageListExpanderMouseOverBehavior)
             , new UIPropertyMetadata(false,
               new PropertyChangedCallback(CancelLeftClickOnWrongChanged)));



        public static bool GetCancelLeftClickOnWrong(DependencyObject obj) {
            return (bool)obj.GetValue(CancelLeftClickOnWrong);
        }
        public static void SetCancelLeftClickOnWrong(DependencyObject obj, bool value) {
            obj.SetValue(CancelLeftClickOnWrong, value);
        }

        /// <summary>
        /// Setting true hooks both preview left-button events. Any other value unhooks them but
        /// leaves the mouse-over handlers in place.
        /// </summary>
        static void CancelLeftClickOnWrongChanged(Object sender, DependencyPropertyChangedEventArgs e) {
            if(sender is Control c) {
                if(true.Equals(e.NewValue)) {
                    AttachCancelClick(c);
                } else {
                    c.PreviewMouseLeftButtonDown -= control_PreviewMouseLeftButton;
                    c.PreviewMouseLeftButtonUp -= control_PreviewMouseLeftButton;
                }

            }
        }

        static void AttachCancelClick(Control c) {
            c.PreviewMouseLeftButtonDown += control_PreviewMouseLeftButton;
            c.PreviewMouseLeftButtonUp += control_PreviewMouseLeftButton;
            c.Unloaded += control_Unloaded;
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this works whichever properties
        /// were set. Loaded is removed before it is added, so repeated unloads leave a single
        /// Loaded handler.
        /// </summary>
        static void control_Unloaded(object s,RoutedEventArgs ae) {
            var c = s as Control;
            if(c != null) {
                c.MouseMove -= control_MouseMove;
                c.MouseLeave -= control_MouseLeave;
                c.PreviewMouseLeftButtonDown -= control_PreviewMouseLeftButton;
                c.PreviewMouseLeftButtonUp -= control_PreviewMouseLeftButton;
                c.Unloaded -= control_Unloaded;
                c.Loaded -= control_Loaded;
                c.Loaded += control_Loaded;
            }
        }

        /// <summary>
        /// Detaches itself after one run and re-attaches only the handler groups whose properties
        /// are still set. A Type or CancelLeftClickOnWrong change made while the control was
        /// unloaded therefore takes effect here.
        /// </summary>
        static void control_Loaded(object s, RoutedEventArgs ae) {
            var c = s as Control;
            if(c != null) {
                c.Loaded -= control_Loaded;
                if(c.GetValue(Type) != null) AttachMouseOver(c);
                if(true.Equals(c.GetValue(CancelLeftClickOnWrong))) AttachCancelClick(c);
            }
        }

        static void control_MouseLeave(object s, MouseEventArgs ea){
            var c = s as Control;
            if(c != null) {
                // Clearing every flag on leave keeps triggers from holding the state of the last
                // move.
                c.SetValue(IsMouseOverExact, false);
                c.SetValue(IsMouseOverGood, false);
                c.SetValue(IsMouseOverWrong, false);
            }
        }

        /// <summary>
        /// Shared by press and release. Marking the tunneling event handled while Wrong is set
        /// keeps the press or release from being handled normally by the control and its children.
        /// </summary>
        static void control_PreviewMouseLeftButton(object s, MouseEventArgs ea) {
            var c = s as Control;
            if(c != null) {
                ea.Handled = (bool)c.GetValue(IsMouseOverWrong);
            }
        }

        static void control_MouseMove(object s, MouseEventArgs ea) {
            var c = s as Control;
            if(c != null) {
                var type = (c.GetValue(MessageListExpanderMouseOverBehavior.Type) as System.Type);
                // Positions are relative to the descendant's top-left corner. Example: X = -4
                // gives Good only, and X = 20 with the pointer over the descendant gives Exact. X
                // = 20 outside it, such as below it or to its right, gives Wrong.
                if(type != null && WindowHelp.GetChildOfType(c, type) is IInputElement t) {
                    var p = Mouse.GetPosition(t);
                    c.SetValue(IsMouseOverGood, p.X < 0);
                    c.SetValue(IsMouseOverExact, t.IsMouseOver);
                    c.SetValue(IsMouseOverWrong, p.X >= 0 && !t.IsMouseOver);
                } else {
                    // Without a Type or a matching descendant, every position counts as Good.
                    c.SetValue(IsMouseOverExact ,false);
                    c.SetValue(IsMouseOverGood, true);
                    c.SetValue(IsMouseOverWrong, false);
                }
            }
        }


    }
}
