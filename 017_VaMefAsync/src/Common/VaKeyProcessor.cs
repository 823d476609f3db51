using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// This class provides the key processor which is instantiated by the key processor provider.
	/// </summary>
	[ContentType("code")]
    [TextViewRole("PRIMARYDOCUMENT")]
    [TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
    [Export(typeof(IKeyProcessorProvider))]
    [Name("VaKeyProcessor")]
    [Order]
    internal sealed class VaKeyProcessorProvider : IKeyProcessorProvider
	{
#pragma warning disable 649 // Disable warning that field is never assigned to.
        [Import]
        internal IViewTagAggregatorFactoryService tagAggregatorFactory;
#pragma warning restore 649 // Restore warning.

		#region IKeyProcessorProvider
		public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            if (wpfTextView == null || tagAggregatorFactory == null)
                return null;

			var ptagAggregator = tagAggregatorFactory.CreateTagAggregator<VaErrorTag>(wpfTextView);
            if (ptagAggregator == null)
                return null;

			return new VaKeyProcessor(wpfTextView, ptagAggregator);
		}
		#endregion	// IKeyProcessorProvider
	}


	/// <summary>
	/// This class watches for a keystroke that should be used to display spelling suggestions.
	/// </summary>
	internal sealed class VaKeyProcessor : KeyProcessor
    {
		private IWpfTextView _TextView;
		private ITagAggregator<VaErrorTag> _TagAggregator;
		private bool _ShouldSuppressKeyUp;

		/// <summary>
		/// Initializes a new instance of the <see cref="VaKeyProcessor"/> class.
		/// </summary>
		/// <param name="wpfTextView">The text view.</param>
		/// <param name="ptagAggregator">The spelling error aggregator.</param>
		public VaKeyProcessor(IWpfTextView wpfTextView, ITagAggregator<VaErrorTag> ptagAggregator)
        {
			_TextView = wpfTextView;
			_TagAggregator = ptagAggregator;
			_TextView.Closed += OnTextViewClosed;
		}

		/// <summary>
		/// Returns the span of the error tag being overlapped by the caret.
		/// </summary>
		/// <returns>The IMappingTagSpan at the caret position.</returns>
		private IMappingTagSpan<VaErrorTag> GetTagSpanAtCaretPosition()
		{
			if (_TextView == null || _TextView.InLayout || _TextView.IsClosed || _TextView.TextViewLines == null || !_TextView.TextViewLines.IsValid || _TextView.VisualElement == null || !_TextView.VisualElement.IsVisible)
				return null;

			if (_TagAggregator == null)
				return null;

			var currentSnap = _TextView.Caret.Position.BufferPosition;
			var viewLine = _TextView.GetTextViewLineContainingBufferPosition(currentSnap);
			if (viewLine == null)
				return null;

			foreach (IMappingTagSpan<VaErrorTag> tag in _TagAggregator.GetTags(viewLine.ExtentAsMappingSpan))
			{
				if (tag.Tag is VaSpellingErrorTag)
				{
					var spans = tag.Span.GetSpans(_TextView.TextSnapshot);

					// GetSpans can return two intervals for the spell checking error tags, even though they were intialized  with just one interval. One is empty.
					if (spans.Count > 0)	// Check contains first, not hit testing, b/c the caret might be directly at the very left edge of a word.
					{
						if (spans[0].Contains(currentSnap))
							return tag;
					}
				}
			}

			return null;
		}

		#region KeyProcessor
		public override void PreviewKeyDown(KeyEventArgs args)
		{
			if (IsTriggerKey(args))
			{
				if (GetTagSpanAtCaretPosition() != null)
				{
					args.Handled = true;
					_ShouldSuppressKeyUp = true;
					return;
				}
			}

			base.PreviewKeyDown(args);
		}

		public override void PreviewKeyUp(KeyEventArgs args)
		{
			if (IsTriggerKey(args))
			{
				if (_ShouldSuppressKeyUp)
				{
					args.Handled = true;
					_ShouldSuppressKeyUp = false;

					var currentTagSpan = GetTagSpanAtCaretPosition();
					if (currentTagSpan != null)
					{
						// VS2017's managed interfaces don't seem to provide a way to disable the automatic spelling
						// suggestions, so pop up a new one when requested.
						// The ApplicationContextMenu provides good behavior when the point can't be discovered
						// (e.g. opening by keyboard trigger key rather than right clicking).
						ITextCaret caret = _TextView.Caret;
						if (caret != null)
						{
							var menu = new SpellingContextMenu((currentTagSpan.Tag as VaSpellingErrorTag).MisspelledText, currentTagSpan);
							menu.Placement = PlacementMode.RelativePoint;
							menu.HorizontalOffset = caret.Left - _TextView.ViewportLeft;
							menu.VerticalOffset = caret.Bottom - _TextView.ViewportTop;
							menu.PlacementTarget = _TextView.VisualElement;
							menu.IsOpen = true;
						}
					}

					return;
				}
			}

			base.PreviewKeyUp(args);
		}

		/// <summary>
		/// Returns true if the parameters specify keys that should open the spelling suggestion popup.
		/// </summary>
		private bool IsTriggerKey(KeyEventArgs e)
		{
			return e.Key == Key.Apps;
		}

		#endregion	// KeyProcessor

		#region IDisposable Support
		/// <summary>
		/// When the <see cref="IWpfTextView"/> closes, detach from events and clear state.
		/// This is especially important because we also own the lifetime of the error tagger.
		/// </summary>
		private void OnTextViewClosed(object sender, EventArgs e)
		{
			// Clean up the text view
			if (_TextView != null)
			{
				_TextView.Closed -= OnTextViewClosed;
				_TextView = null;
			}

			// Clean up resources allocated by the tagger
			if (_TagAggregator != null)
			{
				_TagAggregator.Dispose();
				_TagAggregator = null;
			}
		}
		#endregion
	}
}
