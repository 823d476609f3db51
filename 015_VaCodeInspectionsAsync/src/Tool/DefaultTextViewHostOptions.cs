/*
 * Defines typed editor option keys for three overview-margin settings: whether scroll-bar
 * annotations are shown, whether errors are shown, and the error margin's width. Each public key
 * wraps one of the private option-name strings, so callers can read or set these options through
 * an editor options object by typed key instead of by raw string.
 */
using MEF = System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using TelvoVan.VaCodeInspections.Controls;

namespace TelvoVan.VaCodeInspections
{
    internal static class DefaultTextViewHostOptions
    {
        /// <summary>
        /// The option name is what identifies the option, so a key built from any other string
        /// refers to a different option.
        /// </summary>
        private const string ShowScrollBarAnnotationsOptionName = "OverviewMargin/ShowScrollBarAnnotationsOption";
        private const string ShowErrorsOptionName = "OverviewMargin/ShowErrors";
        private const string ErrorMarginWidthOptionName = "OverviewMargin/ErrorMarginWidth";

        public static readonly EditorOptionKey<bool> ShowScrollBarAnnotationsOptionId =
            new EditorOptionKey<bool>(ShowScrollBarAnnotationsOptionName);

        public static readonly EditorOptionKey<bool> ShowErrorsOptionId =
            new EditorOptionKey<bool>(ShowErrorsOptionName);

        public static readonly EditorOptionKey<double> ErrorMarginWidthOptionId =
            new EditorOptionKey<double>(ErrorMarginWidthOptionName);
    }
}
