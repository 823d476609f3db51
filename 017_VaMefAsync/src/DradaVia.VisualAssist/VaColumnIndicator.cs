/*
 * Draws a dotted vertical line in the editor at a configured character column. The format
 * definition exposes a user-customizable foreground colour. The factory creates one indicator per
 * primary-document text view, placed on the adornment layer it declares. Each indicator redraws on
 * layout changes, recolours on format-map changes, and shows, hides or moves on settings changes.
 * When the view closes, the line is removed and the subscriptions to the view, format map and
 * shared settings are released.
 */
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Column Indicator")]
    [Order(After = Priority.High)]
    [UserVisible(true)]
    internal sealed class VaColumnIndicatorFormat : EditorFormatDefinition
    {
        /// <summary>
        /// Black is the default colour, and RefreshEditorFormatMappings falls back to black too.
        /// Only the foreground is offered for customization.
        /// </summary>
        internal VaColumnIndicatorFormat()
        {
            DisplayName = "VA Column Indicator";
            ForegroundColor = Colors.Black;
            ForegroundCustomizable = true;
            BackgroundCustomizable = false;
        }
    }

    [Export(typeof(IWpfTextViewCreationListener))]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [ContentType("text")]
    internal sealed class VaColumnIndicatorFactory : IWpfTextViewCreationListener
    {
        #region Private Declarations
        /// <summary>
        /// Declares the adornment layer, ordered beneath the text, which each indicator fetches by
        /// this name.
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("vax_layer_column_indicator")]
        [Order(Before = PredefinedAdornmentLayers.Text)]
        [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
        internal AdornmentLayerDefinition ColumnIndicatorLayer = null;

        [Import]
        private IEditorFormatMapService _editorFormatMapService = null;
        #endregion
        
        // Called after the text view is created.
        public void TextViewCreated(IWpfTextView textView)
        {
            if (textView == null)
                return;
            // Without the imported format map service, no indicator is created for the view.
            if (_editorFormatMapService == null)
                return;
            
            // The instance is not kept here. The handlers it registers on the view, format map and
            // settings reference it.
            new VaColumnIndicator(textView, _editorFormatMapService);
        }
    }

    internal sealed class VaColumnIndicator
    {
        #region Private Declarations
        private IWpfTextView _wpfTextView;
        private IAdornmentLayer _layerColumnIndicator;
        private Line _columnIndicator;

        private IEditorFormatMap _editorFormatMap;
        /// <summary>
        /// Column count taken from settings. Zero puts the line at the left edge of the text.
        /// </summary>
        private int _columnIndicatorNumber = 0;
        #endregion

        // The constructor attaches to an existing IWpfTextView.
        internal VaColumnIndicator(IWpfTextView wpfTextView, IEditorFormatMapService editorFormatMapService)
        {
            _wpfTextView = wpfTextView;
            _layerColumnIndicator = wpfTextView.GetAdornmentLayer("vax_layer_column_indicator");

            _editorFormatMap = editorFormatMapService.GetEditorFormatMap(wpfTextView);
            _editorFormatMap.FormatMappingChanged += FormatMappingChanged;

            // The dash pattern of 1 then 4, in multiples of the 1.0 stroke thickness, draws one
            // unit and skips four, giving a dotted line.
            _columnIndicator = new Line
            {
                SnapsToDevicePixels = true,
                StrokeThickness = 1.0,
                StrokeDashArray = new DoubleCollection(2)
            };
            _columnIndicator.StrokeDashArray.Add(1.0);
            _columnIndicator.StrokeDashArray.Add(4.0);
            RefreshEditorFormatMappings();
            RefreshColumnIndicator();

            // Calling the handler directly with the current settings applies visibility and column
            // at once instead of waiting for the first change event.
            CurrentCloseEditorDlgSettings_OnSettingsChanged(VaManagedService.Get().Settings, null);
            // With OwnerControlled positioning, the editor does not reposition the line. Its
            // coordinates come only from RefreshColumnIndicator.
            _layerColumnIndicator.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _columnIndicator, null);
            VaManagedService.Get().Settings.OnSettingsChanged += CurrentCloseEditorDlgSettings_OnSettingsChanged;

            _wpfTextView.LayoutChanged += OnLayoutChanged;
            _wpfTextView.Closed += OnClosed;
        }

        /// <summary>
        /// Undoes every subscription made in the constructor, removes the line from the layer and
        /// drops references, so the view, format map and shared settings no longer hold this
        /// indicator.
        /// </summary>
        private void ReleaseReferences()
        {
            _wpfTextView.Closed -= OnClosed;
            _wpfTextView.LayoutChanged -= OnLayoutChanged;
            _wpfTextView = null;

            _editorFormatMap.FormatMappingChanged -= FormatMappingChanged;
            _editorFormatMap = null;
            
            _layerColumnIndicator.RemoveAdornment(_columnIndicator);
            _layerColumnIndicator = null;
            _columnIndicator = null;

            VaManagedService.Get().Settings.OnSettingsChanged -= CurrentCloseEditorDlgSettings_OnSettingsChanged;
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            ReleaseReferences();
        }

        private void FormatMappingChanged(object sender, FormatItemsEventArgs e)
        {
            RefreshEditorFormatMappings();
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            RefreshColumnIndicator();
        }

        private void CurrentCloseEditorDlgSettings_OnSettingsChanged(object sender, System.EventArgs e)
        {
            if (sender is VaSettings va)
            {
                // Shown only when VA as a whole and the column indicator are both enabled.
                _columnIndicator.Visibility = (va.VaEnabled && va.EnableColumnIndicator) ? Visibility.Visible : Visibility.Collapsed;
                _columnIndicatorNumber = va.ColumnIndicatorColumn;
                RefreshColumnIndicator();
            }
            else
            {
                // A sender that is not VaSettings hides the line and resets the column without
                // redrawing.
                _columnIndicator.Visibility = Visibility.Collapsed;
                _columnIndicatorNumber = 0;
            }
        }

        private void RefreshEditorFormatMappings()
        {
            var foreg = Colors.Black;
            // Reads the user's colour for the name registered by VaColumnIndicatorFormat. Missing
            // properties, or a missing foreground entry, leave black.
            var properties = _editorFormatMap.GetProperties("VA Column Indicator");
            if (properties != null)
            {
                if (properties.Contains(EditorFormatDefinition.ForegroundColorId))
                {
                    foreg = (Color)properties[EditorFormatDefinition.ForegroundColorId];
                }
            }
            _columnIndicator.Stroke = new SolidColorBrush(foreg);
        }

        private void RefreshColumnIndicator()
        {
            // Without a formatted line source, as before the view has formatted lines, the line
            // collapses to a zero-length point at the origin.
            if (_wpfTextView?.FormattedLineSource != null)
            {
                ITextViewLine textViewLine = null;
                try
                {
                    textViewLine = _wpfTextView.Caret.ContainingTextViewLine; //This can throw if the caret is in weird places, like when find/replace UI has focus
                }
                catch
                {
                }

                // If the caret line cannot be read, the line keeps its previous position.
                if (textViewLine == null)
                    return;

                // X is the column count times the width of one character column, offset by the
                // caret line's left edge so it follows horizontal scrolling. For example, column
                // 80 with 7-pixel columns and a Left of -14 gives X = 546. The line runs from the
                // viewport top to its bottom.
                _columnIndicator.X1 = (_columnIndicatorNumber * _wpfTextView.FormattedLineSource.ColumnWidth) + textViewLine.Left;
                _columnIndicator.Y1 = _wpfTextView.ViewportTop;
                _columnIndicator.X2 = _columnIndicator.X1;
                _columnIndicator.Y2 = _wpfTextView.ViewportTop + _wpfTextView.ViewportHeight;
            }
            else
            {
                _columnIndicator.X1 = 0;
                _columnIndicator.Y1 = 0;
                _columnIndicator.X2 = 0;
                _columnIndicator.Y2 = 0;
            }
        }
    }
}
