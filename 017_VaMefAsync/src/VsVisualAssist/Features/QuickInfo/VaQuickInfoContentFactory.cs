/*
 * Turns a Quick Info content object into a WPF element for display. Imports are filled by
 * VaExportProvider at construction. GetViewableElement then asks the imported adornment factory to
 * build a UIElement, and when that element is itself a WPF text view it caps its width using the
 * host view's vertical DPI scale.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Windows;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.MEF;
using System.Runtime.CompilerServices;

namespace  DradaVia.VisualAssist
{
	internal sealed class VaQuickInfoContentFactory
	{
		[Import] internal IVaTextAdornmentElementFactory  TextAdornmentFactory = default;
		[Import] internal IVaDpiHelper DpiHelper = default;

		#region Constructor, Destructor, Initializer

		public VaQuickInfoContentFactory()
		{
			VaExportProvider.SatisfyImports( this );
		}

		#endregion // Constructor, Destructor, Initializer

		#region Public Methods

		public Boolean GetViewableElement( ITextView textView, Object adornmentObj, out UIElement adornmentElement )
		{
			adornmentElement = null;

			// Any exception is swallowed, so the result is true whenever an element was created,
			// even if formatting it afterwards failed.
			try
			{
				if (TextAdornmentFactory != null && DpiHelper != null && textView != null && (adornmentObj != null))
				{
					adornmentElement = TextAdornmentFactory.CreateViewElement<UIElement>( textView, adornmentObj );
					if (adornmentElement is IWpfTextView wpfTextView)
					{
						Double scaleY = DpiHelper.GetDpiScaleY( (textView as IWpfTextView)?.VisualElement );
						formatWpfTextView( wpfTextView, scaleY );
					}
				}
			}
			catch
			{ }

			return adornmentElement != null;
		}
		#endregion // Public Methods

		#region Private Methods

		static void formatWpfTextView( IWpfTextView textView, Double dpiScaleY )
		{
			const Double adjustmentPerClass = 400;

			if ((textView is not null) && (!textView.InLayout) && (!textView.IsClosed) && (textView.VisualElement is not null))
			{
				// The cap is 400 times the vertical scale, but never wider than the longest text
				// line. For example, at scale 1.5 the cap is 600 unless MaxTextRightCoordinate is
				// smaller.
				var maxDocWidthScaleAdjustement = Math.Min( dpiScaleY * adjustmentPerClass, textView.MaxTextRightCoordinate );
				textView.VisualElement.MaxWidth = maxDocWidthScaleAdjustement;
				// A NaN width lets WPF size the element to its content, limited by MaxWidth.
				textView.VisualElement.Width = double.NaN;
			}
		}

		#endregion // Private Methods
	}
}
