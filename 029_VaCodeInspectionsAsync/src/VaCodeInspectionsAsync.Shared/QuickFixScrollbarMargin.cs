/*
 * Wraps a QuickFixScrollbarMarginElement as an editor margin. The static factory rejects null and
 * the private constructor stores the element, after which VisualElement, MarginSize and Enabled
 * read straight from it. Dispose disposes the element once and sets the flag, so from then on
 * those three properties throw ObjectDisposedException. GetTextViewMargin keeps answering after
 * disposal. It resolves a name against the provider's MarginName ignoring case.
 */
using System;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections
{
    using System.Windows;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text.Tagging;
    using TelvoVan.VaCodeInspections.Controls;

    /// <summary>
    /// Provides an <see cref="IWpfTextViewMargin"/> that hosts the quick fix marks shown next to the 
    /// vertical scroll bar of an <see cref="ITextView"/>.
    /// </summary>
    internal sealed class QuickFixScrollbarMargin : IWpfTextViewMargin
    {
        /// <summary>
        /// Owned by this margin: disposing the margin disposes the element.
        /// </summary>
        private readonly QuickFixScrollbarMarginElement _marginElement;
        private bool _isDisposed;

        /// <summary>
        /// Creates a <see cref="QuickFixScrollbarMargin"/> for a given margin element.
        /// </summary>
        /// <param name="marginElement">The element displayed by the margin.</param>
        /// <returns>A QuickFixScrollbarMargin object.</returns>
        public static QuickFixScrollbarMargin Create(QuickFixScrollbarMarginElement marginElement)
        {
            // Rejecting null here means every property below can dereference the element without a
            // check.
            if (marginElement == null)
                throw new ArgumentNullException("marginElement");

            return new QuickFixScrollbarMargin(marginElement);
        }

        public FrameworkElement VisualElement
        {
            get
            {
                ThrowIfDisposed();
                return _marginElement;
            }
        }

        public double MarginSize
        {
            get
            {
                ThrowIfDisposed();
                // The editor is given the element's rendered width, which in WPF stays 0 until the
                // element has been laid out.
                return _marginElement.ActualWidth;
            }
        }

        public bool Enabled
        {
            get
            {
                ThrowIfDisposed();
                return _marginElement.Enabled;
            }
        }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Only this margin's own name matches, in any casing: "QUICKFIXSCROLLBARMARGIN"
            // returns this, while any other name, including null, returns null.
            return (string.Compare(marginName, QuickFixScrollbarMarginProvider.MarginName, StringComparison.OrdinalIgnoreCase) == 0) ? this : null;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose call do nothing, so the element is disposed only
            // once.
            if(!_isDisposed)
            {
                _marginElement.Dispose();
                _isDisposed = true;
            }
        }

        private QuickFixScrollbarMargin(QuickFixScrollbarMarginElement marginElement)
        {
            _marginElement = marginElement;
        }

        /// <summary>
        /// Every public property calls this first, so any use after Dispose fails fast instead of
        /// reading a disposed element.
        /// </summary>
        void ThrowIfDisposed()
        {
            if(_isDisposed)
            {
                throw new ObjectDisposedException("QuickFixScrollbarMargin");
            }
        }
    }
}
