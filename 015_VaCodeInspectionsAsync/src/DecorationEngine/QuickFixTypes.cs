/*
 * Declares the editor formats and the dim classification type that the editor finds through MEF
 * exports, keyed by the string constants below. Each quick-fix format fixes one foreground color
 * for a severity level and locks the background. The dim format is applied to spans classified as
 * the dim type and fades their text and background. Formats marked user-visible can be recolored
 * by the user in the editor's font and color settings, while the hidden ones keep the colors set
 * here.
 */
using System;
using System.ComponentModel.Composition; //Export attribute
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections {
    static class QuickFixTypes {
        /// <summary>
        /// These constants are the Name metadata of the exports below, so code that looks up a
        /// format or classification by name must use the same string.
        /// </summary>
        public const String QuickFixUnevaluatedFormatName = "quickfix_format_unevaluated";
        public const String QuickFixHintDimmedFormatName = "quickfix_format_hint_dimmed";
        public const String QuickFixHintUnderlinedFormatName = "quickfix_format_hint_underlined";
        public const String QuickFixSuggestionFormatName = "quickfix_format_suggestion";
        public const String QuickFixWarningFormatName = "quickfix_format_warning";
        public const String QuickFixErrorFormatName = "quickfix_format_error";
        public const String QuickFixCustomFormatName = "quickfix_format_custom";
        public const String QuickFixDimTypeName = "quickfix_dim_type";
        public const String QuickFixDimFormatName = "quickfix_dim_format";

        /// <summary>
        /// Only the export's Name metadata matters to the editor, which is why the field itself can
        /// stay null.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(QuickFixDimTypeName)]
        internal static ClassificationTypeDefinition DimType = null;

        //Same priorities as superFastFind  (at least on VS2013?)
        // These have to be kept in sync with QuickFixes.cs:getColor

        // This one never shows on VS2013?
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixUnevaluatedFormatName)]
        [UserVisible(false)]
        internal class QuickFixUnevaluatedFormat : EditorFormatDefinition {
            public QuickFixUnevaluatedFormat() {
                // A transparent foreground means an unevaluated span draws with no visible marker
                // color until it gets a real level.
                this.ForegroundColor = Colors.Transparent;
                // With background customization turned off, users can change only the foreground
                // color of this format in the settings.
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Unevaluated";
            }
        }

        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixHintDimmedFormatName)]
        [UserVisible(true)]
        internal class QuickFixHintDimmedFormat : EditorFormatDefinition {
            public QuickFixHintDimmedFormat() {
                this.ForegroundColor = Colors.LightGray;
                this.BackgroundCustomizable = false;
                // Display names number the levels from 1 for errors through 5 for dimmed hints, so
                // the level number rises as severity falls.
                this.DisplayName = "VA Quick Fix Level 5";
            }
        }

        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixHintUnderlinedFormatName)]
        [UserVisible(true)]
        internal class QuickFixHintUnderlinedFormat : EditorFormatDefinition {
            public QuickFixHintUnderlinedFormat() {
                this.ForegroundColor = Colors.PaleGreen;
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Level 4";
            }
        }

        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixSuggestionFormatName)]
        [UserVisible(true)]
        internal class QuickFixSuggestionFormat : EditorFormatDefinition {
            public QuickFixSuggestionFormat() {
                this.ForegroundColor = Colors.DeepSkyBlue;
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Level 3";
            }
        }

        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixWarningFormatName)]
        [UserVisible(true)]
        internal class QuickFixWarningFormat : EditorFormatDefinition {
            public QuickFixWarningFormat() {
                this.ForegroundColor = Colors.Yellow;
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Level 2";
            }
        }

        /// <summary>
        /// Level 1 is the most severe level, and Tomato is the color used to show it.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixErrorFormatName)]
        [UserVisible(true)]
        internal class QuickFixErrorFormat : EditorFormatDefinition {
            public QuickFixErrorFormat() {
                this.ForegroundColor = Colors.Tomato;
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Level 1";
            }
        }

        // Isn't yet used for anything, never shows on VS2013?
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixCustomFormatName)]
        [UserVisible(false)]
        internal class QuickFixCustomFormat : EditorFormatDefinition {
            public QuickFixCustomFormat() {
                // Hidden from users like the unevaluated format, so this SlateBlue color cannot be
                // changed in the settings.
                this.ForegroundColor = Colors.SlateBlue;
                this.BackgroundCustomizable = false;
                this.DisplayName = "VA Quick Fix Level 6";
            }
        }

        /// <summary>
        /// Ordered after high priority so this format is layered above most others on the same
        /// span, letting its opacity take effect on text that other formats also color.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixDimFormatName)]
        [Order(After = Priority.High)]
        [ClassificationType(ClassificationTypeNames = QuickFixDimTypeName)]
        [UserVisible(false)]
        internal sealed class DimFormat : ClassificationFormatDefinition {
            internal DimFormat() {
                // An opacity of 0.4 draws both the text and its background at 40 percent strength,
                // leaving a dimmed span at less than half its normal contrast.
                this.ForegroundOpacity = 0.4;
                this.BackgroundOpacity = 0.4;
            }
        }
    }
}
