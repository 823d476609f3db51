/*
 * Wraps a scrollbar margin element as an editor text view margin answering to the name
 * QuickFixScrollbarMargin. Create checks the element and builds the wrapper, and the editor then
 * reads visual, size and enabled state through the properties. Each property throws once the
 * wrapper is disposed, and Dispose releases the element once.
 */
using System;
using System.Windows;
using TelvoVan.VaCodeInspections.Controls;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections
{
    internal sealed class QuickFixScrollbarMargin : IWpfTextViewMargin
    {
        private readonly QuickFixScrollbarMarginElement _marginElement;
        private bool _isDisposed;

        /// <summary>
        /// The only way to construct; it rejects a null element so the properties never dereference
        /// null.
        /// </summary>
        public static QuickFixScrollbarMargin Create(QuickFixScrollbarMarginElement marginElement)
        {
            if (marginElement == null)
                throw new ArgumentNullException("marginElement");
            return new QuickFixScrollbarMargin(marginElement);
        }

        public FrameworkElement VisualElement
        {
            get
            {
                ThrowIfDisposed();
                return this._marginElement;
            }
        }
        public double MarginSize
        {
            get
            {
                ThrowIfDisposed();
                // Reports the element's rendered width, which is 0 before layout.
                return this._marginElement.ActualWidth;
            }
        }
        public bool Enabled
        {
            get
            {
                ThrowIfDisposed();
                return this._marginElement.Enabled;
            }
        }
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Matches case-insensitively, so "quickfixscrollbarmargin" also returns this; any
            // other name, including null, gives null.
            if (string.Compare(marginName, "QuickFixScrollbarMargin", StringComparison.OrdinalIgnoreCase) != 0)
                return null;
            else
                return this;
        }
        public void Dispose()
        {
            // Repeated calls are no-ops, so the element is disposed at most once.
            if (this._isDisposed)
                return;

            this._marginElement.Dispose();
            this._isDisposed = true;
        }
        private QuickFixScrollbarMargin(QuickFixScrollbarMarginElement marginElement)
        {
            this._marginElement = marginElement;
        }
        private void ThrowIfDisposed()
        {
            if (this._isDisposed)
                throw new ObjectDisposedException("QuickFixScrollbarMargin");
        }
    }
}
