namespace DradaVia.VaDebuggerTools
{
    // The tool windows' strings.
    internal static class StringResources
    {
        internal static string GetSymbolsWindowTitle() { return "VA Symbols Explorer"; }
        internal static string GetDebugTextWindowTitle() { return "VA Debug Text Analysis"; }
        internal static string GetSpotTheSymbolWindowTitle() { return "VA Spot The Symbol"; }
        internal static string GetCanNotCreateWindow() { return "Can not create tool window."; }
    }
}
