/*
 * Exposes the per-file options of its page as bindable properties and serves as its own
 * DataContext. Each getter reads through the page reference and falls back to a fixed default when
 * there is no page: true for underline, scrollbar, reparse and on-battery; false for debugging and
 * headers; null for the set list and selection. Each setter writes only when the value differs and
 * then raises PropertyChanged, so bindings refresh; with no page, setters do nothing. The owner
 * calls OnCheckerSetsReloaded after replacing the checker sets.
 */
namespace TelvoVan.VaCodeInspections.Options.Controls {
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using VAOpsWinNet;
    using VAOpsWPF;
    using Microsoft.VisualStudio.Shell.Interop;
    using System.ComponentModel;

    /// <summary>
    /// Interaction logic for PerFileConfigurationControl.xaml
    /// </summary>
    internal partial class PerFileConfigurationControl : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// Holds page.Identity rather than the page itself; optionsPage reads its Target on every
        /// access and yields null when there is no target or it is not a PerFileConfigurationPage.
        /// </summary>
        readonly WeakRef<VaOpsPageBase> _optionsPage;

        PerFileConfigurationPage optionsPage => _optionsPage?.Target as PerFileConfigurationPage;

        public PerFileConfigurationControl(PerFileConfigurationPage page) {
            _optionsPage = page.Identity;
            // Set before InitializeComponent, so bindings created while the markup loads resolve
            // against this control's properties from the start.
            DataContext = this;
            InitializeComponent();
            // Help topics can only be attached once the page signals it is initialized, so they
            // are wired in that handler rather than here.
            page.PageInitialized += OnPageInitialized;

            // Only the checkbox is hidden; EnableIssuesInHeaders still reads and writes the page.
            if (!Settings.EnableIssuesInHeadersFeature)
                _chkEnableIssuesInHeaders.Visibility = Visibility.Collapsed;
        }

        internal void SetEditSetButtonVisible(bool visible) {
            _btnEditSet.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnPageInitialized(object sender, EventArgs e) {
            // Only a VaOpsPage sender gets help links; any other sender leaves the controls
            // without them.
            var page = sender as VaOpsPage;
            if (page != null) {
                page.SetHelpForControl(_chkUnderlines, "Underlines.html");
                page.SetHelpForControl(_chkScrollbar, "Scrollbar.html");
                page.SetHelpForControl(_chkAutoReparse, "AutoReparse.html");
                page.SetHelpForControl(_chkAutoReparseOnBattery, "AutoReparseOnBattery.html");
                page.SetHelpForControl(_chkEnableDebug, "EnableWhileDebugging.html");
                page.SetHelpForControl(_chkEnableIssuesInHeaders, "EnableIssuesInHeaders.html");
                page.SetHelpForControl(_cmbCheckerSet, "ConfigurationSet.html");
            }
        }

        public ObservableCollection<string> CheckerSetItems {
            get {
                return optionsPage?.CheckerSetItems;
            }
        }

        public string SelectedCheckerSetName {
            get {
                return optionsPage?.SelectedCheckerSetName;
            }
            set {
                // A local copy means the check and the write go through one Target lookup instead
                // of two.
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.SelectedCheckerSetName != value) {
                    _optionsPage.SelectedCheckerSetName = value;
                    OnPropertyChanged("SelectedCheckerSetName");
                }
            }
        }

        /// <summary>
        /// Both names are raised because the list is replaced and the selected name may no longer
        /// match it; bindings then re-read both through the page.
        /// </summary>
        internal void OnCheckerSetsReloaded() {
            OnPropertyChanged("CheckerSetItems");
            OnPropertyChanged("SelectedCheckerSetName");
        }

        private void OnClickEditSet(object sender, RoutedEventArgs e) {
            // Passes the current selection, which is null when the page is gone.
            CheckerConfigurationPage.EditCheckerSet(SelectedCheckerSetName);
        }

        public bool UnderlineCodeIssues {
            get {
                return optionsPage?.UnderlineCodeIssues ?? true;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.UnderlineCodeIssues != value) {
                    _optionsPage.UnderlineCodeIssues = value;
                    OnPropertyChanged("UnderlineCodeIssues");
                }
            }
        }

        public bool ShowScrollbarMargin {
            get {
                return optionsPage?.ShowScrollbarMargin ?? true;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.ShowScrollbarMargin != value) {
                    _optionsPage.ShowScrollbarMargin = value;
                    OnPropertyChanged("ShowScrollbarMargin");
                }
            }
        }

        public bool AutoReparse {
            get {
                return optionsPage?.AutoReparse ?? true;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.AutoReparse != value) {
                    _optionsPage.AutoReparse = value;
                    OnPropertyChanged("AutoReparse");
                    // EnableAutoReparseOnBattery is derived from AutoReparse, so it is notified
                    // too; otherwise anything bound to it would keep the old enabled state.
                    OnPropertyChanged("EnableAutoReparseOnBattery");
                }
            }
        }

        public bool AutoReparseOnBattery {
            get {
                return optionsPage?.AutoReparseOnBattery ?? true;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.AutoReparseOnBattery != value) {
                    _optionsPage.AutoReparseOnBattery = value;
                    OnPropertyChanged("AutoReparseOnBattery");
                }
            }
        }

        public bool EnableAutoReparseOnBattery {
            // For example, AutoReparse true on a machine with no battery gives false. Battery
            // presence is read on each get, and nothing raises a change when it changes.
            get { return AutoReparse && SystemPower.IsBatteryPresent; }
        }

        public bool EnableWhileDebugging {
            get {
                return optionsPage?.EnableWhileDebugging ?? false;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.EnableWhileDebugging != value) {
                    _optionsPage.EnableWhileDebugging = value;
                    OnPropertyChanged("EnableWhileDebugging");
                }
            }
        }

        public bool EnableIssuesInHeaders {
            get {
                return optionsPage?.EnableIssuesInHeaders ?? false;
            }
            set {
                PerFileConfigurationPage _optionsPage = optionsPage;
                if (_optionsPage != null && _optionsPage.EnableIssuesInHeaders != value) {
                    _optionsPage.EnableIssuesInHeaders = value;
                    OnPropertyChanged("EnableIssuesInHeaders");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName) {
            // With no subscribers the null-conditional makes this a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
