using System;using System.Collections.Generic;using System.Windows;using System.Windows.Input;namespace VAOpsWPF
{
    /// <summary>
    /// Class that handles key press of 'Escape', 'Enter' and 'F1' inside a wpf dialog, to emulate an actual dialog behavior.
    /// To attach this behavior to a wpf element call the static function AddHandler
    /// </summary>
    internal class DialogKeyHandler
    {
        #region Static methods
        /// <summary>Attach this handler to a WPF element</summary>
        public static bool AddHandler(DependencyObject elm)
        {
            // Add a pending key event handler to the dependency object 'elm'. 
            // We do not handle the key event at window level because that event occur too soon, before command would have had a chance of being
            // re-routed to the main window.
            // We actually test child elements of the window by calling 'ProcessDialogKey(KeyEventArgs e)' on the window, giving it first crack
            // at the key event so it can re-direct function keys as needed
            var uiElement = elm as UIElement;
            if (uiElement != null)
                uiElement.AddHandler(DialogKeyPendingEvent, Handler);
            else
            {
                var cElm = elm as FrameworkContentElement;
                if (cElm != null)
                    cElm.AddHandler(DialogKeyPendingEvent, Handler);
                else
                    return false;
            }

            return true;
        }
        /// <summary>Detach this handler from WPF element</summary>
        public static bool RemoveHandler(DependencyObject elm)
        {
            // Remove the pending key event handler
            var uiElement = elm as UIElement;
            if (uiElement != null)
                uiElement.RemoveHandler(DialogKeyPendingEvent, Handler);
            else
            {
                var cElm = elm as FrameworkContentElement;
                if (cElm != null)
                    cElm.RemoveHandler(DialogKeyPendingEvent, Handler);
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Handler of the 'DialogKeyPending' event
        /// Signal the key event to the parent page (if any) querying it may process this event, since
        /// we are likely to be in a modal dialog.
        /// </summary>
        private static void HandleDialogKey(object sender, DialogKeyEventArgs e)
        {
            if (e.Handled)
                return;

            var page = VaOpsPage.GetAttachedParentPage(sender);
            if (page == null)
                return;     // do not handle function keys if no page object was attached

            e.Handled = page.ProcessDialogKey(sender as DependencyObject, e.Key);
        }

        /// <summary>Returns true if the specific key should be processed by the dialog</summary>
        internal static bool WantProcessKey(Key key)
        {
            // Look for the currently focused element, if any, in order to check if the key being press should be processed by the dialog
            var fElement = Keyboard.FocusedElement;
            if (fElement != null)
            {
                // Emulate propagation up the visual tree to see if we get back the event
                // We may actually have an focus element but this key press should be process by the dialog nonetheless
                var eventArgs = new DialogKeyEventArgs(DialogKeyPendingEvent, key);
                fElement.RaiseEvent(eventArgs);
                return eventArgs.Handled;
            }
            return false;
        }

        #endregion

        // ReSharper disable InconsistentNaming
        /// <summary>A value that does not mean anything aside from identifying the key that has been pressed</summary>
        public static readonly RoutedEvent DialogKeyPendingEvent = EventManager.RegisterRoutedEvent("DialogKeyPending", RoutingStrategy.Bubble,
            typeof(EventHandler<DialogKeyEventArgs>), typeof(DialogKeyHandler));
        // ReSharper restore InconsistentNaming
        private static readonly EventHandler<DialogKeyEventArgs> Handler = HandleDialogKey;

        /// <summary>Arguments for routed event 'DialogKeyPendingEvent'</summary>
        internal class DialogKeyEventArgs : RoutedEventArgs
        {
            public Key Key { get; private set; }
            internal DialogKeyEventArgs(RoutedEvent evt, Key key) : base(evt) { Key = key; }
        }
    }
}
