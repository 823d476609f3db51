/*
 * Base class for a focusable item that wraps a target object. Derived classes supply the target,
 * file name, hover state and focus state, and call OnGotKeyboardFocus and OnLostKeyboardFocus to
 * raise GotFocus and LostFocus. Cleanup drops every subscriber.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using VAOpsWinNet;
using VAOpsWinNet.CodeInspections;
using VAOpsWinNet.SourceLinks;

namespace VAOpsWinNet
{
    # region HtmlHelpItem

    
    public abstract class HtmlHelpItem : IEquatable<HtmlHelpItem>
    {
        public abstract object Target { get; }
        public abstract string FileName { get; }
        public abstract bool IsMouseOver { get; }
		public abstract bool IsFocusVisible { get; }
		public abstract bool Focus();

        public event EventHandler GotFocus;
        public event EventHandler LostFocus;

        protected virtual void OnGotKeyboardFocus(object sender, EventArgs e)
        {
            GotFocus?.Invoke(this, e);
        }

        protected virtual void OnLostKeyboardFocus(object sender, EventArgs e)
        {
            LostFocus?.Invoke(this, e);
        }

        protected internal virtual void Cleanup()
        {
            GotFocus = null;
            LostFocus = null;
        }
		
        /// <summary>
        /// Items are equal when their Targets are equal, so two wrappers around one target match; a
        /// null other matches an item whose Target is null.
        /// </summary>
        public virtual bool Equals(HtmlHelpItem other)
		{
			return object.Equals(Target, other?.Target);
		}

    }

    #endregion
}
