// PWLogControl: the Log tab of the Quick Fix window, in no file of the tree (only its row model PWLogEntry, 015 PW/PWLogEntry.cs).
// Pages the PW server's log (GetLogs) by level and text, polled in the background like PWStatsControl.
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWLogControl : UserControl, IPWStatusBarContent
    {
        private const int PageSize = 500;
        private readonly DispatcherTimer _pollTimer;
        private volatile bool _pollInProgress;
        private bool _shutdown;
        private int _pageIndex;
        private int _lastTotal = -1;

        public PWLogControl()
        {
            InitializeComponent();
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += (s, e) => Poll();
            _pollTimer.Start();
        }

        public void Clear()
        {
            logListView.ItemsSource = null;
            _pageIndex = 0;
            _lastTotal = -1;
            txtLogStatus.Text = "";
        }

        public void OnClose()
        {
            _shutdown = true;
            _pollTimer.Stop();
        }

        public FrameworkElement DetachStatusBarContent()
        {
            return PWStatusBar.DetachContent(statusBarHost, txtLogStatus);
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            _pageIndex = 0;
            _lastTotal = -1;
            Poll();
        }

        private void BtnLogPrev_Click(object sender, RoutedEventArgs e) { if (_pageIndex > 0) { _pageIndex--; _lastTotal = -1; Poll(); } }

        private void BtnLogNext_Click(object sender, RoutedEventArgs e) { _pageIndex++; _lastTotal = -1; Poll(); }

        private void Poll()
        {
            if (_shutdown || !IsLoaded || !IsVisible || !IsEnabled || _pollInProgress)
                return;
            _pollInProgress = true;
            int page = _pageIndex;
            string level = (cmbLogLevel.SelectedItem as ComboBoxItem)?.Content as string;
            string filter = txtLogFilter.Text;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                GetLogs.ReturnValue ret = null;
                string error = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        ret = PWServer_client.GetLogs(page, PageSize, level, string.IsNullOrEmpty(filter) ? null : filter);
                }
                catch (Exception ex) { error = ex.Message; }
                finally { _pollInProgress = false; }
                if (_shutdown)
                    return;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Show(ret, error, page)));
            });
        }

        private void Show(GetLogs.ReturnValue ret, string error, int page)
        {
            if (_shutdown || page != _pageIndex)
                return;
            if (ret == null || !ret.ok)
            {
                txtLogStatus.Text = error ?? ret?.error ?? "Server not running";
                return;
            }
            if (ret.TotalCount == _lastTotal)
                return;
            _lastTotal = ret.TotalCount;
            int first = page * PageSize;
            logListView.ItemsSource = (ret.Entries ?? new System.Collections.Generic.List<GetLogs.LogEntryDto>()).Select((r, i) => new PWLogEntry
            {
                Number = first + i + 1, Id = r.Id, Time = new DateTime(r.TimeTicks), Severity = r.Level, Component = r.Component, Message = r.Message
            }).ToList();
            int pages = Math.Max(1, (ret.TotalCount + PageSize - 1) / PageSize);
            txtLogStatus.Text = string.Format("{0} log row(s) - page {1} of {2}", ret.TotalCount, page + 1, pages);
            btnLogNext.IsEnabled = page + 1 < pages;
            btnLogPrev.IsEnabled = page > 0;
        }
    }
}
