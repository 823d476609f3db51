/*
 * A 1x1 control that, once taken out of its visual parent, removes the input binding it was given
 * from the window it was given.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VASnippetEditor
{
    class ParentBindingHandler : UserControl
    {
        private Window m_window;
        private InputBinding m_input_binding;

        public ParentBindingHandler(Window window, InputBinding input_binding)
        {
            m_window = window;
            m_input_binding = input_binding;
            this.Width = 1;
            this.Height = 1;
        }

        public void RemoveKeyBinding()
        {
            m_window.InputBindings.Remove(m_input_binding);
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            // A null oldParent means the control was just attached, so the binding is kept and
            // only detachment removes it.
            if (oldParent != null)
                RemoveKeyBinding();
            base.OnVisualParentChanged(oldParent);
        }
    }
}
