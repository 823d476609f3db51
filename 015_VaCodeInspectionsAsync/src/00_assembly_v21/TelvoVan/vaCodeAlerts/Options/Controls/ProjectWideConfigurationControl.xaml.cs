/*
 * Binds the project-wide page as DataContext and handles in code what the bindings do not. It
 * rebuilds the low-priority combo whenever the cores mode or explicit count changes, installs a
 * wrapping tooltip style on first load, restores the scroll position across instances of the
 * control, and drives the checker set edit button.
 */
namespace TelvoVan.VaCodeInspections.Options.Controls {
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using VAOpsWinNet;
    using Microsoft.VisualStudio.Shell.Interop;
    using TelvoVan.VaCodeInspections.PW;

    /// <summary>
    /// Interaction logic for ProjectWideOptionsControl.xaml
    /// </summary>
    internal partial class ProjectWideConfigurationControl : UserControl {
        readonly ProjectWideConfigurationPage _page;

        public ProjectWideConfigurationControl(ProjectWideConfigurationPage page) {
            this.InitializeComponent();
            _page = page;
            this.DataContext = page;
            RefreshLowPriItems();
            // The handler unsubscribes itself, so the style is built on the first Loaded only.
            this.Loaded += ApplyToolTipStyle;
            if (!Settings.ShowDebugTabs)
                _debugToolsSection.Visibility = Visibility.Collapsed;
        }

        void ApplyToolTipStyle(object sender, RoutedEventArgs e) {
            this.Loaded -= ApplyToolTipStyle;
            // Based on the ToolTip style already in scope, so inherited setters are kept while
            // custom placement, a wrapping text template and a 520 maximum width are added; keyed
            // by type in this.Resources, it covers tooltips inside this control.
            var tt = new Style(typeof(ToolTip), this.TryFindResource(typeof(ToolTip)) as Style);
            tt.Setters.Add(new Setter(System.Windows.Controls.ToolTip.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Custom));
            tt.Setters.Add(new Setter(PW.PWToolTipPlacement.BelowTargetAtMouseProperty, true));
            var dt = new DataTemplate();
            var textFactory = new FrameworkElementFactory(typeof(TextBlock));
            textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            textFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            dt.VisualTree = textFactory;
            tt.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, dt));
            tt.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 520.0));
            this.Resources[typeof(ToolTip)] = tt;
        }

        /// <summary>
        /// Static, so the offset outlives one control and the next instance restores it; the
        /// restored flag is per instance.
        /// </summary>
        static double _savedScrollOffset;
        bool _scrollRestored;

        void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            // Events before layout has a real extent or viewport are ignored, so a zero offset
            // during loading is never recorded.
            if (_scroll.ExtentHeight <= 0 || _scroll.ViewportHeight <= 0) return;
            if (!_scrollRestored) {
                _scrollRestored = true;
                // Returning after the restore leaves the save to the ScrollChanged that the jump
                // raises; when nothing was saved, the current offset is recorded.
                if (_savedScrollOffset > 0) {
                    _scroll.ScrollToVerticalOffset(_savedScrollOffset);
                    return;
                }
            }
            _savedScrollOffset = _scroll.VerticalOffset;
        }

        void RefreshLowPriItems() {
            // Empty or non-numeric text counts as zero explicit cores.
            int explicitCount = int.TryParse(_txtExplicitCores.Text, out int n) ? n : 0;
            int allowedCount = PWCoreCombo.ResolveAllowed(_cmbCores.SelectedIndex, explicitCount);
            // The selection is kept before ItemsSource is swapped, since replacing the items can
            // clear it; on the first call there is none (-1), so the page's LowPriModeIndex is
            // used.
            int savedIndex = _cmbLowPri.SelectedIndex;
            _cmbLowPri.ItemsSource = PWCoreCombo.BuildLowPriItems(allowedCount);
            _cmbLowPri.SelectedIndex = savedIndex >= 0 ? savedIndex : _page.LowPriModeIndex;
        }

        void CoresMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            RefreshLowPriItems();
        }

        void ExplicitCores_TextChanged(object sender, TextChangedEventArgs e) {
            RefreshLowPriItems();
        }

        internal void OnCheckerSetsReloaded() {
            // Reselects the page's set name in the reloaded list.
            _cmbCheckerSet.SelectedItem = _page.CheckerSetName;
        }

        internal void SetEditSetButtonVisible(bool visible) {
            _btnEditCheckerSet.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void EditCheckerSet_Click(object sender, RoutedEventArgs e) {
            CheckerConfigurationPage.EditCheckerSet(_page.CheckerSetName);
        }
    }
}
