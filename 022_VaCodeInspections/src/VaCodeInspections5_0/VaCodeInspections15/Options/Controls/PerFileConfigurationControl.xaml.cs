/*
 * Code-behind for the per-file options panel. It binds to itself and forwards each setting to its
 * owning options page, which it reaches only through a stored reference. When that page can't be
 * reached, getters fall back to fixed defaults and setters do nothing. Setters write only on a
 * real change and then raise PropertyChanged. The page's initialization event attaches help topics
 * to the controls, and OnCheckerSetsReloaded refreshes the set list and selection on request.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using VAOpsWinNet;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    /// <summary>
    /// Interaction logic for PerFileConfigurationControl.xaml
    /// </summary>
    internal partial class PerFileConfigurationControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The page is reached only through this reference; optionsPage is null when Target is null
        /// or is not a PerFileConfigurationPage, and every accessor below allows for that.
        /// </summary>
        private readonly WeakRef<VaOpsPageBase> _optionsPage;
        private PerFileConfigurationPage optionsPage => _optionsPage?.Target as PerFileConfigurationPage;

        public PerFileConfigurationControl(PerFileConfigurationPage page)
        {
            _optionsPage = page.Identity;
            // Set before InitializeComponent so the XAML's bindings find this control's properties
            // as their source.
            DataContext = this;

            InitializeComponent();

            // Help topics are attached later, when the page reports it is initialized, rather than
            // here.
            page.PageInitialized += OnPageInitialized;

            // The checkbox is collapsed, not removed, so its binding still exists but the user
            // can't reach it.
            if (!Settings.EnableIssuesInHeadersFeature)
            {
                _chkEnableIssuesInHeaders.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        internal void SetEditSetButtonVisible(bool visible)
        {
            _btnEditSet.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void OnPageInitialized(object sender, EventArgs e)
        {
            // Uses the sender rather than the stored page; any other sender type attaches no help.
            if (sender is VAOpsWPF.VaOpsPage page)
            {
                page.SetHelpForControl(_chkUnderlines, "Underlines.html");
                page.SetHelpForControl(_chkScrollbar, "Scrollbar.html");
                page.SetHelpForControl(_chkAutoReparse, "AutoReparse.html");
                page.SetHelpForControl(_chkAutoReparseOnBattery, "AutoReparseOnBattery.html");
                page.SetHelpForControl(_chkEnableDebug, "EnableWhileDebugging.html");
                page.SetHelpForControl(_chkEnableIssuesInHeaders, "EnableIssuesInHeaders.html");
                page.SetHelpForControl(_cmbCheckerSet, "ConfigurationSet.html");
            }
        }

        /// <summary>
        /// Returns null when the page is gone, which leaves the set list empty.
        /// </summary>
        public ObservableCollection<string> CheckerSetItems =>
            optionsPage?.CheckerSetItems;

        public string SelectedCheckerSetName
        {
            get => optionsPage?.SelectedCheckerSetName;
            set
            {
                var page = optionsPage;
                // Comparing before writing means a binding echoing the current value raises no
                // change notification; the other setters follow the same pattern.
                if (page != null && page.SelectedCheckerSetName != value)
                {
                    page.SelectedCheckerSetName = value;
                    OnPropertyChanged(nameof(SelectedCheckerSetName));
                }
            }
        }

        /// <summary>
        /// Raising both names makes bindings reread the list and the selection after the page's
        /// checker sets were replaced.
        /// </summary>
        internal void OnCheckerSetsReloaded()
        {
            OnPropertyChanged(nameof(CheckerSetItems));
            OnPropertyChanged(nameof(SelectedCheckerSetName));
        }

        private void OnClickEditSet(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes null as the set name when the page is gone.
            CheckerConfigurationPage.EditCheckerSet(SelectedCheckerSetName);
        }

        public bool UnderlineCodeIssues
        {
            // Defaults when the page is gone: underlines, scrollbar, auto-reparse and on-battery
            // read true; debugging and header issues read false.
            get => optionsPage?.UnderlineCodeIssues ?? true;
            set
            {
                var page = optionsPage;
                if (page != null && page.UnderlineCodeIssues != value)
                {
                    page.UnderlineCodeIssues = value;
                    OnPropertyChanged(nameof(UnderlineCodeIssues));
                }
            }
        }

        public bool ShowScrollbarMargin
        {
            get => optionsPage?.ShowScrollbarMargin ?? true;
            set
            {
                var page = optionsPage;
                if (page != null && page.ShowScrollbarMargin != value)
                {
                    page.ShowScrollbarMargin = value;
                    OnPropertyChanged(nameof(ShowScrollbarMargin));
                }
            }
        }

        public bool AutoReparse
        {
            get => optionsPage?.AutoReparse ?? true;
            set
            {
                var page = optionsPage;
                if (page != null && page.AutoReparse != value)
                {
                    page.AutoReparse = value;
                    OnPropertyChanged(nameof(AutoReparse));
                    // EnableAutoReparseOnBattery is derived from AutoReparse, so it is announced
                    // too and the battery option can enable or disable with it.
                    OnPropertyChanged(nameof(EnableAutoReparseOnBattery));
                }
            }
        }

        public bool AutoReparseOnBattery
        {
            get => optionsPage?.AutoReparseOnBattery ?? true;
            set
            {
                var page = optionsPage;
                if (page != null && page.AutoReparseOnBattery != value)
                {
                    page.AutoReparseOnBattery = value;
                    OnPropertyChanged(nameof(AutoReparseOnBattery));
                }
            }
        }

        /// <summary>
        /// For example, with AutoReparse true on a machine where no battery is present this is
        /// false; it is true only when both hold.
        /// </summary>
        public bool EnableAutoReparseOnBattery => AutoReparse && SystemPower.IsBatteryPresent;

        public bool EnableWhileDebugging
        {
            get => optionsPage?.EnableWhileDebugging ?? false;
            set
            {
                var page = optionsPage;
                if (page != null && page.EnableWhileDebugging != value)
                {
                    page.EnableWhileDebugging = value;
                    OnPropertyChanged(nameof(EnableWhileDebugging));
                }
            }
        }

        public bool EnableIssuesInHeaders
        {
            get => optionsPage?.EnableIssuesInHeaders ?? false;
            set
            {
                var page = optionsPage;
                if (page != null && page.EnableIssuesInHeaders != value)
                {
                    page.EnableIssuesInHeaders = value;
                    OnPropertyChanged(nameof(EnableIssuesInHeaders));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
