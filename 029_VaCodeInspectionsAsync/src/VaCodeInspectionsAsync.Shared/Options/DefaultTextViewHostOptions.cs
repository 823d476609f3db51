/*
 * Defines typed editor option keys for three overview margin settings: showing scroll bar
 * annotations, showing errors, and the error margin width. Each key wraps its name string, so
 * reading or setting an option through these keys uses that exact name.
 */
namespace TelvoVan.VaCodeInspections
{
    using Microsoft.VisualStudio.Text.Editor;

    internal static class DefaultTextViewHostOptions
    {
        private const string ShowScrollBarAnnotationsOptionName = "OverviewMargin/ShowScrollBarAnnotationsOption";
        public static readonly EditorOptionKey<bool> ShowScrollBarAnnotationsOptionId = new EditorOptionKey<bool>(ShowScrollBarAnnotationsOptionName);

        private const string ShowErrorsOptionName = "OverviewMargin/ShowErrors";
        public static readonly EditorOptionKey<bool> ShowErrorsOptionId = new EditorOptionKey<bool>(ShowErrorsOptionName);

        private const string ErrorMarginWidthOptionName = "OverviewMargin/ErrorMarginWidth";
        /// <summary>
        /// Unlike the two boolean switches above, the width option carries a double.
        /// </summary>
        public static readonly EditorOptionKey<double> ErrorMarginWidthOptionId = new EditorOptionKey<double>(ErrorMarginWidthOptionName);
    }
}
