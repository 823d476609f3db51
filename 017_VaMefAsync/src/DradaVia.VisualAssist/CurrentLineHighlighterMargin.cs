/*
 * Draws a thin outline around the caret's line in the text editor. An exported format definition
 * supplies the outline's customizable colors. A margin provider builds one margin per primary
 * view, and that margin's canvas holds a Border that follows the caret line. The margin
 * repositions the Border on viewport, layout, caret and zoom events, and dims it while the view
 * lacks focus. VA settings and the file's content type decide whether it shows at all. Dispose,
 * triggered by the view's Closed event, removes every subscription made in the constructor.
 */
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// Registered under the name "VA Current Line"; GetBorderColor looks the properties up by this
    /// same string, so renaming one without the other makes the margin fall back to gray.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Current Line")]
    [Order(After = Priority.High)]
    [UserVisible(true)]
    internal sealed class VaCurrentLineFormat : EditorFormatDefinition
    {
#pragma warning disable RS0030 // Do not used banned APIs
        internal VaCurrentLineFormat()
        {
        	DisplayName = "VA Current Line";
        	// The foreground is the color the margin reads for its top and bottom edges.
        	ForegroundColor = Color.FromRgb(192, 192, 192);
        	BackgroundColor = Color.FromRgb(235, 235, 235);
            ForegroundCustomizable = true;
            BackgroundCustomizable = true;
        }
#pragma warning restore
    }

    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
    internal sealed class CurrentLineHighlighterFactory : IWpfTextViewCreationListener
    {
        #region Private Declarations
        /// <summary>
        /// MEF reads only the attributes on these layer fields, so the null values are never used;
        /// the Order attributes place the edge layer above text markers and below the selection
        /// highlight, and the fill layer below "VsTextMarker".
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("vax_layer_current_line_edge")]
        [Order(After = PredefinedAdornmentLayers.TextMarker,  Before= "SelectionAndProvisionHighlight")]
        [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
        [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
        internal AdornmentLayerDefinition EdgeLayer = null;

        [Export(typeof(AdornmentLayerDefinition))]
        [Name("vax_layer_current_line_fill")]
        [Order(Before = "VsTextMarker")]
        [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
        [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
        internal AdornmentLayerDefinition FillLayer = null;

        /// <summary>
        /// Filled by MEF after construction; TextViewCreated returns early if either import is
        /// still null.
        /// </summary>
        [Import]
        private IEditorFormatMapService _editorFormatMapService = null;
        
        [Import]
        internal ITextDocumentFactoryService DocumentFactoryService = null;
        #endregion
        
        // Called after the text view is created.
        public void TextViewCreated(IWpfTextView textView)
        {
            if (DocumentFactoryService == null || _editorFormatMapService == null)
                return;
            
            if (textView == null || textView.TextDataModel == null || textView.TextDataModel.DocumentBuffer == null)
                return;

            // TryGetTextDocument leaves textDocument null for buffers with no backing document,
            // and such views get no highlighter.
            DocumentFactoryService.TryGetTextDocument(textView.TextDataModel.DocumentBuffer, out ITextDocument textDocument);
            if (textDocument != null)
            {
                // The factory keeps no reference to the object it creates here.
                new CurrentLineHighlighter(textView, _editorFormatMapService, textDocument.FilePath);
            }
        }
    }

    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("CurrentLineHighlighterMargin")]
    [Order(Before = PredefinedMarginNames.VerticalScrollBar)] // Ensure that the margin occurs to the left of the vertical scroll bar
    [MarginContainer(PredefinedMarginNames.Left)]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    internal sealed class CurrentLineHighlighterMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        private IEditorFormatMapService _editorFormatMapService = null;

        // Creates an instance of the Margin for a particular IWpfTextView.
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin)
        {
            // The container margin is passed in so the new margin can take its size for the
            // Border's starting width and for MarginSize.
            return new CurrentLineHighlighterMargin(textViewHost.TextView, containerMargin, _editorFormatMapService);
        }
    }

    internal sealed class CurrentLineHighlighterMargin : IWpfTextViewMargin
    {
        private const string CurrentLineHighlighterMarginName = "CurrentLineHighlighterMargin";
        /// <summary>
        /// Compared with the CurrentLineVisualStyle setting; the outline shows only when the
        /// setting equals exactly this value.
        /// </summary>
        private const uint EdgeAndFillLineStyle = 8704;
        private IWpfTextView _wpfTextView;
        private IWpfTextViewMargin _containerMargin;
        private Border _highlighter;
        private Canvas _canvas;
        private bool _isDisposed;
        private readonly IEditorFormatMap _editorFormatMap;
        /// <summary>
        /// Caches the last settings decision so UpdateHighlighterPosition never makes a Border
        /// visible that the settings have hidden.
        /// </summary>
        private bool _isEnabled;

        public CurrentLineHighlighterMargin(IWpfTextView wpfTextView, IWpfTextViewMargin containerMargin, IEditorFormatMapService editorFormatMapService)
        {
            _wpfTextView = wpfTextView;
            _containerMargin = containerMargin;
            _canvas = new Canvas();

            _editorFormatMap = editorFormatMapService.GetEditorFormatMap(wpfTextView);

            // A Border with no fill and only 1-pixel top and bottom edges; its width is widened to
            // cover the viewport on the first position update.
            _highlighter = new Border
            {
                Background = null,
                BorderBrush = new SolidColorBrush(GetBorderColor()),
                BorderThickness = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(1),
                Width = _containerMargin.MarginSize
            };
            _canvas.Children.Add(_highlighter);
            
            // Every handler subscribed here must be removed in Dispose.
            wpfTextView.ViewportHeightChanged += OnViewportChanged;
            wpfTextView.LayoutChanged += OnLayoutChanged;
            wpfTextView.Caret.PositionChanged += OnCaretPositionChanged;
            wpfTextView.ZoomLevelChanged += OnZoomLevelChanged;
            wpfTextView.Closed += OnClosed;
            wpfTextView.LostAggregateFocus += OnLostFocus;
            wpfTextView.GotAggregateFocus += OnGotFocus;

            // Without the service, settings are never read, so _isEnabled stays false and
            // positioning can never make the Border visible.
            var vaService = VaManagedService.Get();
            if (vaService != null)
            {
                vaService.Settings.OnSettingsChanged += ToolWindowSearchControl_OnSettingsChanged;
                // Called once right away so the starting visibility matches the current settings
                // instead of waiting for the first change.
                ToolWindowSearchControl_OnSettingsChanged(vaService.Settings, EventArgs.Empty);
            }
            else
            {
                _highlighter.Visibility = Visibility.Collapsed;
            }
        }

        private Color GetBorderColor()
        {
            // Get the current border color from the VA Current Line format settings
            if (_editorFormatMap != null)
            {
                // Reads the user's current choice for the format, so changes made in the fonts and
                // colors options take effect on the next focus change.
                var properties = _editorFormatMap.GetProperties("VA Current Line");
                if (properties != null && properties.Contains(EditorFormatDefinition.ForegroundColorId))
                {
                    return (Color)properties[EditorFormatDefinition.ForegroundColorId];
                }
            }
            // Used when there is no format map or the entry has no foreground color.
            return Color.FromRgb(128, 128, 128); // Default to gray if we can't get the VS color
        }

        private void OnViewportChanged(object sender, EventArgs e) => UpdateHighlighterPosition();
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e) => UpdateHighlighterPosition();
        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e) => UpdateHighlighterPosition();
        private void OnZoomLevelChanged(object sender, ZoomLevelChangedEventArgs e) => UpdateHighlighterPosition();

        /// <summary>
        /// Places the Border over the caret line in canvas coordinates; the event handlers above
        /// and the settings handler all call it.
        /// </summary>
        private void UpdateHighlighterPosition()
        {
            if (_wpfTextView != null && _wpfTextView.Caret != null)
            {
                ITextViewLine textViewLine = _wpfTextView.Caret.ContainingTextViewLine;
                // Lines that are only partly visible or hidden collapse the Border instead of
                // drawing it clipped.
                if (textViewLine.VisibilityState == VisibilityState.FullyVisible)
                {
                    // ZoomLevel is a percentage, so 125 gives a factor of 1.25.
                    double zoomFactor = (_wpfTextView.ZoomLevel / 100.0);

                    // Calculate the correct position relative to the margin
                    Point topLeftPoint = new Point(0, textViewLine.Top - _wpfTextView.ViewportTop);

                    // Transform the point from text view coordinates to canvas coordinates
                    Point position = _wpfTextView.VisualElement.TranslatePoint(topLeftPoint, _canvas);

                    // Ensure the highlight is fully visible by extending it slightly above and below
                    double verticalOffset = -1 * zoomFactor;
                    // Shifts up by one zoomed pixel; at 150% the Border starts 1.5 units above the
                    // line's translated top.
                    double top = position.Y + verticalOffset;
                    // Adds one pixel above and below before scaling; a 16-high line at 125% gives
                    // (16 + 2) × 1.25 = 22.5.
                    double adjustedHeight = (textViewLine.Height + 2) * zoomFactor;

                    double marginWidth = _containerMargin.MarginSize;
                    // The Border spans this margin plus the scaled viewport width, so it is drawn
                    // past the margin's own edge.
                    double adjustedWidth = (_wpfTextView.ViewportWidth * zoomFactor);

                    // Update highlighter properties and position
                    _highlighter.Height = adjustedHeight;
                    Canvas.SetTop(_highlighter, top);
                    Canvas.SetLeft(_highlighter, 0);
                    _highlighter.Width = marginWidth + adjustedWidth;
                    // Only makes the Border visible when settings allow; otherwise it keeps
                    // whatever visibility it already has.
                    if (_isEnabled)
                    {
                        _highlighter.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    _highlighter.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void OnClosed(object sender, EventArgs e) => Dispose();

        /// <summary>
        /// Averages each channel of a WPF color and a System.Drawing color; for example, 192 and
        /// 246 give 219. Each sum is at most 510, so halving it always fits in a byte, and the
        /// remainder is dropped.
        /// </summary>
        private Color Blend(Color c1, System.Drawing.Color c2)
        {
            var r = (byte)((c1.R + c2.R) / 2);
            var g = (byte)((c1.G + c2.G) / 2);
            var b = (byte)((c1.B + c2.B) / 2);
            return Color.FromRgb(r, g, b);
        }

        // Handles the TextView LostAggregateFocus event
        private void OnLostFocus(object sender, EventArgs e)
        {
            // Get the current border color from the settings
            Color borderColor = GetBorderColor();
            // Blending with the themed tool window background makes the unfocused outline fainter
            // than the focused one.
            System.Drawing.Color backgroundColor = Microsoft.VisualStudio.PlatformUI.VSColorTheme.GetThemedColor(Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundColorKey);
            Color blendedColor = Blend(borderColor,  backgroundColor);
            // Set the highlighter's border color to the blended color
            _highlighter.BorderBrush = new SolidColorBrush(blendedColor);
        }

        // Handles the TextView GotAggregateFocus event
        private void OnGotFocus(object sender, EventArgs e)
        {
            // Restore the original border color
            Color borderColor = GetBorderColor();
            // Reads the format map again, so any color change made while the view was unfocused is
            // picked up.
            _highlighter.BorderBrush = new SolidColorBrush(borderColor);
        }

        public FrameworkElement VisualElement => _canvas;

        public double MarginSize => _containerMargin.MarginSize;

        /// <summary>
        /// Stays true until Dispose runs.
        /// </summary>
        public bool Enabled => !_isDisposed;

        /// <summary>
        /// Answers only to its own name; lookups for any other margin return null.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName) => marginName == CurrentLineHighlighterMarginName ? this : null;

        /// <summary>
        /// Safe to call more than once, because the flag is set before the handlers are removed.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;

                // Unsubscribe from events
                _wpfTextView.ViewportHeightChanged -= OnViewportChanged;
                _wpfTextView.LayoutChanged -= OnLayoutChanged;
                _wpfTextView.Caret.PositionChanged -= OnCaretPositionChanged;
                _wpfTextView.ZoomLevelChanged -= OnZoomLevelChanged;
                _wpfTextView.Closed -= OnClosed;
                _wpfTextView.LostAggregateFocus -= OnLostFocus;
                _wpfTextView.GotAggregateFocus -= OnGotFocus;

                VaManagedService.Get().Settings.OnSettingsChanged -= ToolWindowSearchControl_OnSettingsChanged;

                // Nullify references
                _wpfTextView = null;
                // The references are cleared only after every handler has been removed.
                _canvas = null;
                _highlighter = null;
            }
        }

        // Handles settings changes
        private void ToolWindowSearchControl_OnSettingsChanged(object sender, EventArgs e)
        {
            // The settings object arrives as the sender, both from the event and from the
            // constructor's direct call.
            VaSettings vaSettings = sender as VaSettings;
            // Double negative: the flag is true when the service says files of this content type
            // should not be attached to.
            bool isNotFileBeAttach = !VaManagedService.Get().ShouldFileBeAttachedToForBasicServices(_wpfTextView.TextSnapshot.ContentType.TypeName);
            _highlighter.Visibility = vaSettings.VaEnabled
                && vaSettings.EnableHighlightCurrentLine
                && vaSettings.CurrentLineVisualStyle == EdgeAndFillLineStyle
                && !isNotFileBeAttach
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Remembers the settings result for UpdateHighlighterPosition, which otherwise only
            // toggles visibility by line state.
            _isEnabled = _highlighter.Visibility == Visibility.Visible;
            // Repositions right away so a Border that has just become visible lands on the caret
            // line.
            UpdateHighlighterPosition();
        }
    }
}
