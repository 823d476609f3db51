/*
 * Declares, for MEF export, the editor formats used to colour quick fix marks and a classification
 * that dims text. Each EditorFormatDefinition subclass pairs a public name constant with a
 * foreground colour and a display name, and none lets the user customize the background. A
 * classification type and a matching ClassificationFormatDefinition tie the dim name to reduced
 * opacity, ordered after high priority formats.
 */
using System.ComponentModel.Composition;

namespace TelvoVan.VaCodeInspections
{
    using System.Windows.Media;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Utilities;

    static class QuickFixTypes
    {
        /// <summary>
        /// The constant is public, so other code and the Name attribute share one string; renaming
        /// it changes the format's exported identity.
        /// </summary>
        public const string QuickFixUnevaluatedFormatName = "quickfix_format_unevaluated";
        [Name(QuickFixUnevaluatedFormatName)]
        [UserVisible(false)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixUnevaluatedFormat : EditorFormatDefinition
        {
            public QuickFixUnevaluatedFormat()
            {
                // A transparent foreground means this format adds no visible colour.
                // UserVisible(false) keeps it out of the Fonts and Colors list.
                ForegroundColor = Colors.Transparent;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Unevaluated";
            }
        }

        public const string QuickFixHintDimmedFormatName = "quickfix_format_hint_dimmed";
        [Name(QuickFixHintDimmedFormatName)]
        [UserVisible(true)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixHintDimmedFormat : EditorFormatDefinition
        {
            public QuickFixHintDimmedFormat()
            {
                // The visible formats are numbered by display name from Level 1 (error, Tomato)
                // down to Level 5 (this one, LightGray). Because UserVisible is true, the user can
                // change these colours.
                ForegroundColor = Colors.LightGray;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 5";
            }
        }

        public const string QuickFixHintUnderlinedFormatName = "quickfix_format_hint_underlined";
        [Name(QuickFixHintUnderlinedFormatName)]
        [UserVisible(true)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixHintUnderlinedFormat : EditorFormatDefinition
        {
            public QuickFixHintUnderlinedFormat()
            {
                // This is Level 4, between the Level 3 suggestion format and the Level 5 dimmed
                // hint.
                ForegroundColor = Colors.PaleGreen;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 4";
            }
        }

        public const string QuickFixSuggestionFormatName = "quickfix_format_suggestion";
        [Name(QuickFixSuggestionFormatName)]
        [UserVisible(true)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixSuggestionFormat : EditorFormatDefinition
        {
            public QuickFixSuggestionFormat()
            {
                ForegroundColor = Colors.DeepSkyBlue;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 3";
            }
        }

        public const string QuickFixWarningFormatName = "quickfix_format_warning";
        [Name(QuickFixWarningFormatName)]
        [UserVisible(true)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixWarningFormat : EditorFormatDefinition
        {
            public QuickFixWarningFormat()
            {
                // This is Level 2, ranking only behind the Level 1 error format.
                ForegroundColor = Colors.Yellow;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 2";
            }
        }

        public const string QuickFixErrorFormatName = "quickfix_format_error";
        [Name(QuickFixErrorFormatName)]
        [UserVisible(true)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixErrorFormat : EditorFormatDefinition
        {
            public QuickFixErrorFormat()
            {
                ForegroundColor = Colors.Tomato;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 1";
            }
        }

        public const string QuickFixCustomFormatName = "quickfix_format_custom";
        [Name(QuickFixCustomFormatName)]
        [UserVisible(false)]
        [Export(typeof(EditorFormatDefinition))]
        internal class QuickFixCustomFormat : EditorFormatDefinition
        {
            public QuickFixCustomFormat()
            {
                // It carries the Level 6 display name, yet unlike Levels 1 to 5 it is hidden from
                // the user by UserVisible(false).
                ForegroundColor = Colors.SlateBlue;
                BackgroundCustomizable = false;
                DisplayName = "VA Quick Fix Level 6";
            }
        }

        public const string QuickFixDimTypeName = "quickfix_dim_type";

        /// <summary>
        /// Only the attributes matter: they register the classification type under
        /// QuickFixDimTypeName. The field itself is not assigned here.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(QuickFixDimTypeName)]
        internal static ClassificationTypeDefinition DimType;

        public const string QuickFixDimFormatName = "quickfix_dim_format";
        /// <summary>
        /// The ClassificationType attribute links this format to the type above by name, so text
        /// classified as QuickFixDimTypeName gets this appearance.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixDimFormatName)]
        [ClassificationType(ClassificationTypeNames = QuickFixDimTypeName)]
        [UserVisible(false)]
        [Order(After = Priority.High)]
        internal sealed class DimFormat : ClassificationFormatDefinition
        {
            internal DimFormat()
            {
                // With 0.40 opacity, both text and background of the dim classification draw at 40
                // % strength.
                ForegroundOpacity = 0.40;
                BackgroundOpacity = 0.40;
            }
        }
    }
}
