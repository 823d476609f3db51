using System;
using System.Windows.Controls;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;


namespace DradaVia.VisualAssist
{
	/// <summary>
	/// Provide visual decorations that highlight the current line of the editor.
	/// </summary>
	internal sealed class CurrentLineHighlighter
	{
		static bool CaretHidden = true;
		static int InstanceCount = 0;

		private IWpfTextView EditorView;
		private IAdornmentLayer _edgeAdornmentLayer;
		private IAdornmentLayer _fillAdornmentLayer;
		private Border _edgeBorder;
		private Border _fillBorder;
		private IEditorFormatMap _editorFormatMap;
		private int _nCurrentLineVisualStyle;
		private int _nCurrentLineBorderStyle;
		private int _nInstanceHandle;
		private string DocPath;

		/// <summary>
		/// Initialize a new instance of the <see cref="CurrentLineHighlighter"/> class.
		/// </summary>
		/// <param name="editorView">The text view displaying the source code.</param>
		/// <param name="editorFormatMapService">The repository of editor formats.</param>
		/// <param name="strDocPath">The path of the file being displayed.</param>
		internal CurrentLineHighlighter(IWpfTextView editorView, IEditorFormatMapService editorFormatMapService, string strDocPath)
		{
			EditorView = editorView;

			// Identify this object.
			_nInstanceHandle = ++InstanceCount;
			DocPath = strDocPath;

			// The caret visibility flag is global, so use cached value in case the UI is already showing this line as active.
			if (EditorView.Caret.IsHidden == CaretHidden)
			{
				CaretHidden = !EditorView.Caret.IsHidden;
				VaManagedService.Get().OnCaretVisible(_nInstanceHandle, CaretHidden);
			}

			// Get references to the relevant adornment layers.
			_edgeAdornmentLayer = EditorView.GetAdornmentLayer("vax_layer_current_line_edge");
			_fillAdornmentLayer = EditorView.GetAdornmentLayer("vax_layer_current_line_fill");

			// Monitor changes because the editor format may determine the color of the line.
			_editorFormatMap = editorFormatMapService.GetEditorFormatMap(EditorView);
			_editorFormatMap.FormatMappingChanged += OnEditorDisplayFormatChanged;

			// Create the visual element that will surround the shape.
			SetUpBorders();

			// Create the visual adornments.
			_edgeAdornmentLayer.AddAdornment(AdornmentPositioningBehavior.ViewportRelative, null, null, _edgeBorder, null);
			_fillAdornmentLayer.AddAdornment(AdornmentPositioningBehavior.ViewportRelative, null, null, _fillBorder, null);

			// Get notified when our settings change to minimize font/color lookups.
			VaManagedService.Get().Settings.OnSettingsChanged += OnVaSettingsChanged;

			// Cleanup when the editor window is closed.
			EditorView.Closed += OnEditorViewClosed;

			// Monitor events so we can update the adornment as the underlying source code is edited and scrolled.
			EditorView.ViewportHeightChanged += OnViewportPropertiesChanged;
			EditorView.ViewportLeftChanged += OnViewportPropertiesChanged;
			EditorView.ViewportWidthChanged += OnViewportPropertiesChanged;
			EditorView.LayoutChanged += OnEditorViewLayoutChanged;

			EditorView.GotAggregateFocus += OnEditorViewGainedAggregateFocus;
			EditorView.LostAggregateFocus += OnEditorViewLostAggregateFocus;
			EditorView.VisualElement.GotKeyboardFocus += OnEditorViewVisualElementGainedKeyboardFocus;
			EditorView.VisualElement.LostKeyboardFocus += OnEditorViewVisualElementLostKeyboardFocus;

			EditorView.Caret.PositionChanged += OnCaretPositionChanged;
		}

		/// <summary>
		/// Detach from the editor view and release all resources.
		/// </summary>
		private void DisconnectEvents()
		{
			EditorView.Closed -= OnEditorViewClosed;

			EditorView.ViewportHeightChanged -= OnViewportPropertiesChanged;
			EditorView.ViewportLeftChanged -= OnViewportPropertiesChanged;
			EditorView.ViewportWidthChanged -= OnViewportPropertiesChanged;
			EditorView.LayoutChanged -= OnEditorViewLayoutChanged;

			EditorView.GotAggregateFocus -= OnEditorViewGainedAggregateFocus;
			EditorView.LostAggregateFocus -= OnEditorViewLostAggregateFocus;
			EditorView.VisualElement.GotKeyboardFocus -= OnEditorViewVisualElementGainedKeyboardFocus;
			EditorView.VisualElement.LostKeyboardFocus -= OnEditorViewVisualElementLostKeyboardFocus;

			EditorView.Caret.PositionChanged -= OnCaretPositionChanged;

			EditorView = null;

			ReleaseDrawingReferences();
			UnsubscribeEvents();
		}

		/// <summary>
		/// Release the drawing resources.
		/// </summary>
		private void ReleaseDrawingReferences()
		{
			_editorFormatMap.FormatMappingChanged -= OnEditorDisplayFormatChanged;
			_editorFormatMap = null;

			_edgeAdornmentLayer.RemoveAdornment(_edgeBorder);
			_edgeAdornmentLayer = null;
			_edgeBorder = null;

			_fillAdornmentLayer.RemoveAdornment(_fillBorder);
			_fillAdornmentLayer = null;
			_fillBorder = null;
		}

		/// <summary>
		/// Stop listening for changes to VA's settings.
		/// </summary>
		private void UnsubscribeEvents()
		{
			VaManagedService.Get().Settings.OnSettingsChanged -= OnVaSettingsChanged;
		}

		/// <summary>
		/// Update the visual style of the border resources.
		/// </summary>
		private void OnUpdateBorderColor()
		{
			ResourceDictionary properties = _editorFormatMap.GetProperties("VA Current Line");
			if (properties != null)
			{
				if (properties.Contains("ForegroundColor"))
				{
					var colorText = (Color)properties["ForegroundColor"];

					// Update the border.
					if(_nCurrentLineBorderStyle == 4)	// Standard
						_edgeBorder.BorderBrush = new SolidColorBrush(colorText);
					else if (_nCurrentLineBorderStyle == 0)	// None
						_edgeBorder.BorderBrush = null;
					else	// Custom
						_edgeBorder.BorderBrush = new SolidColorBrush(colorText);
				}

				// Update the backcolor.
				bool bShowBackground = _nCurrentLineVisualStyle == 2 && properties.Contains("BackgroundColor");
				if (bShowBackground)
				{
					var colorBackground = (Color)properties["BackgroundColor"];

					// To create the gradient, first get a 50% transparent colour.
					var colorShade = colorBackground;
					colorShade.A = 255 / 2;

					var gradientStops = new GradientStopCollection();
					gradientStops.Add(new GradientStop(colorBackground, 0));
					gradientStops.Add(new GradientStop(colorShade, 0.4));
					gradientStops.Add(new GradientStop(colorShade, 0.6));
					gradientStops.Add(new GradientStop(colorBackground, 1));

					_fillBorder.Background = new LinearGradientBrush(gradientStops, 90);
				}
				else
					_fillBorder.Background = null;
			}
		}

		/// <summary>
		/// Create the border objects.
		/// </summary>
		private void SetUpBorders()
		{
			_edgeBorder = new Border();
			_fillBorder = new Border();
			_edgeBorder.SnapsToDevicePixels = true;
			_fillBorder.SnapsToDevicePixels = true;
			_edgeBorder.CornerRadius = new CornerRadius(1);
			_fillBorder.CornerRadius = new CornerRadius(1);
			_edgeBorder.BorderThickness = new Thickness(1);
			_fillBorder.BorderThickness = new Thickness(1);
			OnVaSettingsChanged(VaManagedService.Get().Settings, null);
		}

		/// <summary>
		/// Update the position and size of the adornments to reflect the
		/// current line.
		/// </summary>
		private void UpdateAdornmentProperties()
		{
			ITextViewLine viewLine = null;
			try
			{
				// This can throw InvalidOperationException while a layout is being processed.
				viewLine = EditorView?.Caret.ContainingTextViewLine;
			}
			catch
			{
			}

			// If this is a line we care about.
			if (EditorView != null && EditorView.HasAggregateFocus && viewLine != null && viewLine.VisibilityState == VisibilityState.FullyVisible)
			{
				// Extend the adornment by the border size above and below the line.
				var borderSize = 1.0;
				var adornmentY = viewLine.Top - borderSize;
				var lineHeight = viewLine.Height + 2 * borderSize;
				var adornmentX = viewLine.Left;
				var lineWidth = Math.Max(viewLine.Right, EditorView.ViewportRight) - adornmentX;

				// Update the outer border.
				_edgeBorder.Height = lineHeight;
				_edgeBorder.Width = lineWidth;
				Canvas.SetLeft(_edgeBorder, adornmentX);
				Canvas.SetTop(_edgeBorder, adornmentY);

				// Update the fill.
				_fillBorder.Height = lineHeight;
				_fillBorder.Width = lineWidth;
				Canvas.SetLeft(_fillBorder, adornmentX);
				Canvas.SetTop(_fillBorder, adornmentY);
			}
			else
			{
				_edgeBorder.Height = 0.0;
				_edgeBorder.Width = 0.0;
				Canvas.SetLeft(_edgeBorder, 0.0);
				Canvas.SetTop(_edgeBorder, 0.0);

				_fillBorder.Height = 0.0;
				_fillBorder.Width = 0.0;
				Canvas.SetLeft(_fillBorder, 0.0);
				Canvas.SetTop(_fillBorder, 0.0);
			}
		}

		/// <summary>
		/// Clean up when the view closes.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnEditorViewClosed(object sender, EventArgs e)
		{
			DisconnectEvents();
		}

		/// <summary>
		/// Respond to the event when VA's settings are changed.
		/// </summary>
		/// <param name="sender">VA's settings object.</param>
		/// <param name="e">The event arguments.</param>
		private void OnVaSettingsChanged(object sender, System.EventArgs e)
		{
			var settings =  sender as VaSettings;

			// Now only allow the feature to be enabled on file types that allow for full IntelliSense.
			var shouldBasicServicesBeUsedForFile = !VaManagedService.Get().ShouldFileBeAttachedToForBasicServices(DocPath);

			// Do not force the removal of built-in highlight just because VA is unloaded.
			var visibility = settings.VaEnabled && settings.EnableHighlightCurrentLine
				&& (int)settings.CurrentLineVisualStyle != 0x2200 // 0x2200 was never a valid options, b/c it's not possible to enable with both VA's and the built-in highlight at the same time.
				&& !shouldBasicServicesBeUsedForFile ? Visibility.Visible : Visibility.Collapsed;
			_edgeBorder.Visibility = visibility;
			_fillBorder.Visibility = visibility;

			_nCurrentLineBorderStyle = visibility == Visibility.Visible ? settings.CurrentLineBorderStyle : 0;
			_nCurrentLineVisualStyle = visibility == Visibility.Visible ? settings.CurrentLineVisualStyle : 0;
			OnUpdateBorderColor();
		}

		/// <summary>
		/// Respond to the event where properties controlling the view port have changed.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnViewportPropertiesChanged(object sender, EventArgs e)
		{
			UpdateAdornmentProperties();
		}

		/// <summary>
		/// Respond to the event where the color settings are modified.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnEditorDisplayFormatChanged(object sender, FormatItemsEventArgs e)
		{
			OnUpdateBorderColor();
		}

		/// <summary>
		/// Respond to the event where the caret position has changed.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			UpdateAdornmentProperties();
		}

		/// <summary>
		/// Respond to the event where the layout of the view has changed.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnEditorViewLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			UpdateAdornmentProperties();

			// Report changes to the caret visibility.
			if(EditorView.Caret.IsHidden == CaretHidden)
			{
				CaretHidden = !EditorView.Caret.IsHidden;
				VaManagedService.Get().OnCaretVisible(_nInstanceHandle, CaretHidden);
			}
		}

		private void OnEditorViewGainedAggregateFocus(object sender, EventArgs e)
		{
			UpdateAdornmentProperties();

			VaManagedService.Get().OnSetAggregateFocus(_nInstanceHandle);
		}

		private void OnEditorViewLostAggregateFocus(object sender, EventArgs e)
		{
			VaManagedService.Get().OnKillAggregateFocus(_nInstanceHandle);

			UpdateAdornmentProperties();
		}

		/// <summary>
		/// To work with the "scroll bar margin" VA enhancements, it must be possible to favor the Quick Info descriptions being displayed
		/// in the other editor view, when it has keyboard focus. Fortunately this event still work when the Editor has aggregate focus.
		/// (When most events are reported, the Editor no longer has focus.)
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event arguments.</param>
		private void OnEditorViewVisualElementLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (EditorView.HasAggregateFocus)
			{
				VaManagedService.Get().OnKillAggregateFocus(_nInstanceHandle);
			}
		}

		private void OnEditorViewVisualElementGainedKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			VaManagedService.Get().OnSetAggregateFocus(_nInstanceHandle);
		}
	}
}
