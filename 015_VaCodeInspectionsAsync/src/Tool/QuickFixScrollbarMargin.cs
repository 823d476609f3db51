using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;
using TelvoVan.VaCodeInspections.Controls;

namespace TelvoVan.VaCodeInspections
{
    internal sealed class QuickFixScrollbarMargin : IWpfTextViewMargin
    {
        private readonly QuickFixScrollbarMarginElement _marginElement;
        private bool _isDisposed; // To detect redundant calls

        /// <summary>
        /// Creates a <see cref="QuickFixScrollbarMargin"/> for a given <see cref="QuickFixScrollbarMarginElement"/>.
        /// </summary>
        public static QuickFixScrollbarMargin Create(QuickFixScrollbarMarginElement marginElement)
        {
            if (marginElement == null)
                throw new ArgumentNullException(nameof(marginElement));

            return new QuickFixScrollbarMargin(marginElement);
        }

        /// <summary>
        /// Gets the <see cref="FrameworkElement"/> that implements the visual representation of the margin.
        /// </summary>
        public System.Windows.FrameworkElement VisualElement
        {
            get
            {
                ThrowIfDisposed();
                return _marginElement;
            }
        }

        /// <summary>
        /// Gets the size of the margin.
        /// </summary>
        /// <remarks>
        /// For a horizontal margin this is the height of the margin,
        /// since the width will be determined by the <see cref="ITextView"/>.
        /// For a vertical margin this is the width of the margin,
        /// since the height will be determined by the <see cref="ITextView"/>.
        /// </remarks>
        public double MarginSize
        {
            get
            {
                ThrowIfDisposed();
                return _marginElement.ActualWidth;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the margin is enabled.
        /// </summary>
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
            return string.Compare(marginName, nameof(QuickFixScrollbarMargin), StringComparison.OrdinalIgnoreCase) == 0 ? this : null;
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _marginElement.Dispose();
                _isDisposed = true;
            }
        }
        private QuickFixScrollbarMargin(QuickFixScrollbarMarginElement marginElement)
        {
            _marginElement = marginElement;
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(QuickFixScrollbarMargin));
        }
    }
}
