/*
 * Declares typed editor option keys for overview margin settings: showing scrollbar annotations,
 * showing errors, and the error margin width. Values are read and written through the editor's
 * options using the key's bool or double type.
 */
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections
{
    internal static class DefaultTextViewHostOptions
    {
        private const string ShowScrollBarAnnotationsOptionName = "OverviewMargin/ShowScrollBarAnnotationsOption";
        private const string ShowErrorsOptionName = "OverviewMargin/ShowErrors";
        private const string ErrorMarginWidthOptionName = "OverviewMargin/ErrorMarginWidth";
        /// <summary>
        /// A key's name must match the registered option name for option lookups to find it.
        /// </summary>
        public static readonly EditorOptionKey<bool> ShowScrollBarAnnotationsOptionId
             = new EditorOptionKey<bool>("OverviewMargin/ShowScrollBarAnnotationsOption");

        public static readonly EditorOptionKey<bool> ShowErrorsOptionId
            = new EditorOptionKey<bool>("OverviewMargin/ShowErrors");

        public static readonly EditorOptionKey<double> ErrorMarginWidthOptionId
            = new EditorOptionKey<double>("OverviewMargin/ErrorMarginWidth");
    }
}
