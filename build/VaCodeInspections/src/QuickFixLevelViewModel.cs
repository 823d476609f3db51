namespace TelvoVan.VaCodeInspections.Options.Controls
{
    /// <summary>A level as the checker options offer it in their level lists.</summary>
    internal class QuickFixLevelViewModel
    {
        public QuickFixLevelViewModel(QuickFixLevel level)
        {
            Level = level;
        }

        public QuickFixLevel Level { get; }

        public string Name => Level.GetConfiguration()?.FriendlyName ?? Level.ToString();

        public System.Windows.Media.Brush Foreground => Level.GetForegroundBrush();

        public override string ToString() => Name;
    }
}
