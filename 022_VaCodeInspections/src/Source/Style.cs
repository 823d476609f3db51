/*
 * Registers, through MEF exports, the editor formats that color quick-fix markers by level, plus a
 * classification type and format that dim text. Each format class is found by the Name string held
 * in a matching constant. The foreground color each constructor sets is the marker color.
 * Background customization is switched off for all six level formats. The dim format pairs with
 * the classification type DimType through QuickFixDimTypeName and draws classified text at 40%
 * opacity.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;


using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

using DradaVia.VisualAssist.Interop;


namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Holds the format and classification names as constants, so code that looks up a format and
    /// the Name attributes below all use the same strings.
    /// </summary>
    internal static class QuickFixTypes
    {
        /// <summary>
        /// Any change to one of these strings also changes the export name in the matching Name
        /// attribute, so lookups by the old string stop finding the format.
        /// </summary>
        public const string QuickFixUnevaluatedFormatName = "quickfix_format_unevaluated";
        public const string QuickFixHintDimmedFormatName = "quickfix_format_hint_dimmed";
        public const string QuickFixHintUnderlinedFormatName = "quickfix_format_hint_underlined";
        public const string QuickFixSuggestionFormatName = "quickfix_format_suggestion";
        public const string QuickFixWarningFormatName = "quickfix_format_warning";
        public const string QuickFixErrorFormatName = "quickfix_format_error";
        public const string QuickFixCustomFormatName = "quickfix_format_custom";
        
        
        /// <summary>
        /// The Export and Name attributes are what register the classification type with the
        /// editor; the shown code never reads the field's value.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(QuickFixDimTypeName)]
        internal static ClassificationTypeDefinition DimType = null;    






        #region Editor Formats

        /// <summary>
        /// DimFormat refers to this name through its ClassificationType attribute, which ties the
        /// format to DimType.
        /// </summary>
        public const string QuickFixDimTypeName = "quickfix_dim_type";
        public const string QuickFixDimFormatName = "quickfix_dim_format";

        /// <summary>
        /// Hidden from the user and drawn in transparent foreground, so unevaluated results reach
        /// the format lookup but show no visible color.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixUnevaluatedFormatName)]
        [UserVisible(false)] //This should not be user customizable
        internal class QuickFixUnevaluatedFormat : EditorFormatDefinition
        {
            public QuickFixUnevaluatedFormat()
            {
                ForegroundColor = Colors.Transparent;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Unevaluated";
            }
        }



        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixHintDimmedFormatName)]
        [UserVisible(true)]
        internal class QuickFixHintDimmedFormat : EditorFormatDefinition
        {
            public QuickFixHintDimmedFormat()
            {
                // By display name the levels run from Level 1 (error, Tomato) through Level 2
                // (warning, Yellow), Level 3 (suggestion, DeepSkyBlue) and Level 4 (underlined
                // hint, PaleGreen) to Level 5 (this dimmed hint, LightGray).
                ForegroundColor = Colors.LightGray;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 5";
            }
        }



        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixHintUnderlinedFormatName)]
        [UserVisible(true)]
        internal class QuickFixHintUnderlinedFormat : EditorFormatDefinition
        {
            public QuickFixHintUnderlinedFormat()
            {
                ForegroundColor = Colors.PaleGreen;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 4";
            }
        }



        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixSuggestionFormatName)]
        [UserVisible(true)]
        internal class QuickFixSuggestionFormat : EditorFormatDefinition
        {
            public QuickFixSuggestionFormat()
            {
                ForegroundColor = Colors.DeepSkyBlue;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 3";
            }
        }



        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixWarningFormatName)]
        [UserVisible(true)]
        internal class QuickFixWarningFormat : EditorFormatDefinition
        {
            public QuickFixWarningFormat()
            {
                ForegroundColor = Colors.Yellow;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 2";
            }
        }



        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixErrorFormatName)]
        [UserVisible(true)]
        internal class QuickFixErrorFormat : EditorFormatDefinition
        {
            public QuickFixErrorFormat()
            {
                ForegroundColor = Colors.Tomato;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 1";
            }
        }



        /// <summary>
        /// Level 6 keeps its SlateBlue color but, like the unevaluated format, does not appear in
        /// the user's settings.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [Name(QuickFixCustomFormatName)]
        [UserVisible(false)] //Specifies whether the format has a user-exposed setting.
        internal class QuickFixCustomFormat : EditorFormatDefinition
        {
            public QuickFixCustomFormat()
            {
                ForegroundColor = Colors.SlateBlue;
                BackgroundCustomizable = false; //This should not be user customizable
                DisplayName = "VA Quick Fix Level 6";
            }
        }





        /// <summary>
        /// Order After Priority.High places this format above high-priority formats, so its opacity
        /// wins wherever both apply to the same text.
        /// </summary>
        [Export(typeof(EditorFormatDefinition))]
        [ClassificationType(ClassificationTypeNames = QuickFixDimTypeName)]
        [Name(QuickFixDimFormatName)]
        [Order(After = Priority.High)]
        [UserVisible(false)]              //Specifies whether the format has a user-exposed setting.
        internal sealed class DimFormat : ClassificationFormatDefinition
        {
            internal DimFormat()
            {
                // At 0.40 both foreground and background are drawn at 40% of their normal opacity,
                // which leaves them visible but faded.
                this.ForegroundOpacity  = 0.40; //40%
                this.BackgroundOpacity = 0.40; //40%
            }
        }


        #endregion





    }
}
