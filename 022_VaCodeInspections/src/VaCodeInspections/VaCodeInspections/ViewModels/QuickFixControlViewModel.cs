/*
 * Backs the quick-fix list tool window: it follows the active editor view and that view's buffer
 * listener, turns their parse results into a filtered list of QuickFixViewModel rows and tracks
 * which row lies under the caret. Setting IsVisible to true runs Init, which binds to
 * ViewListener.ActiveTextView and runs again on each ActiveViewChanged; setting it to false
 * unsubscribes and Uninit releases the listener and caret tracking. Results pass through
 * QueueUpdateFiltered, which applies the current-file and checker-scope filters, to QueueUpdate,
 * which rebuilds QuickFixList on the dispatcher and restores the previous selection. Dispatcher
 * actions and SyncCaretPosition lock this instance while they touch the list. Static helpers walk
 * selected rows, including grouped ones, to decide which commands apply.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;

namespace TelvoVan.VaCodeInspections.ViewModels
{
    internal class QuickFixControlViewModel : INotifyPropertyChanged 
    {
        /// <summary>
        /// The row whose trigger span contains the caret, as found by SyncCaretPosition.
        /// </summary>
        private QuickFixViewModel _itemUnderCaret;
        private bool _trackCaret;
        private bool _showCurrentFileOnly;
        
        /// <summary>
        /// Acquired in Init for the active view's buffer and disposed in Uninit.
        /// </summary>
        private BufferListener _listener;

        private IWpfTextView _textView;
        private bool _isVisible;
        private readonly Dispatcher _dispatcher;
        private CaretListener _caretListener;

        /// <summary>
        /// Checker names the list is restricted to; an empty set means no restriction.
        /// </summary>
        private readonly HashSet<string> _scopeToCheckerList = new HashSet<string>();
        /// <summary>
        /// Assigned from outside; the CanEnable properties and ScopeToCheckerList read its
        /// selection and items, so it must be set before they are used.
        /// </summary>
        internal Controls.SortableListView listViewControl;

        public QuickFixControlViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
             // Created once and then cleared and refilled in place, so bindings keep pointing at
             // the same collection.
             QuickFixList = new BulkObservableCollection<QuickFixViewModel>();
        }

        public BulkObservableCollection<QuickFixViewModel> QuickFixList { get; }

        public QuickFixViewModel ItemUnderCaret
        {
            get
            {
                return _itemUnderCaret;
            }
            private set
            {
                _itemUnderCaret = value;
                OnPropertyChanged("ItemUnderCaret");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                // The guard ensures Init and the subscription happen once per change to true, so
                // the handler is never added twice.
                if (value == _isVisible)
                    return;

                _isVisible = value;

                if (value)
                {
                    Init();
                    ViewListener.ActiveViewChanged += OnActiveViewChanged;
                }
                else
                {
                    ViewListener.ActiveViewChanged -= OnActiveViewChanged;
                    Uninit();
                }
            }
        }

        public bool TrackCaret
        {
            get
            {
                return _trackCaret;
            }
            set
            {
                if (_trackCaret != value)
                {
                    _trackCaret = value;

                    // With no current view, starting does nothing; Init starts tracking later if
                    // TrackCaret is still true.
                    if (value)
                        StartCaretTracking();
                    else
                        StopCaretTracking();
                }
            }
        }

        void StartCaretTracking()
        {
            // Stopping first ensures a second start never leaves an older CaretListener
            // subscribed.
            StopCaretTracking();
            if (_textView != null)
            {
                _caretListener = new CaretListener(_textView);
                _caretListener.PositionChangedFiltered += OnCaretPositionChanged;
            }
        }

        void StopCaretTracking()
        {
            if (_caretListener != null)
            {
                _caretListener.PositionChangedFiltered -= OnCaretPositionChanged;
                _caretListener.Dispose();
                _caretListener = null;
            }
        }

        public bool ShowCurrentFileOnly
        {
            set
            {
                if (_showCurrentFileOnly != value)
                {
                    _showCurrentFileOnly = value;
                    // Filters the listener's latest results again; with no listener the results
                    // are null and the list is cleared.
                    QueueUpdateFiltered(_listener?.Results);
                }
            }
            get
            {
                return _showCurrentFileOnly;
            }
        }

        /// <summary>
        /// Returns true if any of the selected items are scopeable.  If there are
        /// no selected items then the menu item is disabled.
        /// </summary>
        public bool QuickFixScopeToCheckerCanEnable
        {
            get
            {
                // If there are scope to checkers coming from elsewhere then only let the user turn
                // off the currently enabled ones.
                if (_scopeToCheckerList.Count > 0)
                    return true;

                // With nothing selected there are no checkers to scope to.
                if (listViewControl.SelectedItems.Count == 0)
                    return false;

                // If the selected rows already cover every checker in the list, scoping would hide
                // nothing. Example: rows from checkers A and B with both selected gives 2 == 2, so
                // false. Only rows with exactly one action are counted.
                if (GetCheckersFromItems(listViewControl.SelectedItems).Count == GetCheckersFromItems(listViewControl.Items).Count)
                    return false;
                return true;
            }
        }

        public string[] QuickFixScopeToCheckerList
        {
            set
            {
                // If there currently is none enabled and the new values are set or
                // if there is currently some enabled and the new values are not null and do not
                // sequence equal to what is enabled then we need to update the UI.
                if ((value == null && _scopeToCheckerList.Count > 0) ||
                    (value != null && !_scopeToCheckerList.SequenceEqual(value)))
                {
                    // A value with the same names in a different order fails SequenceEqual and
                    // just filters again. Example: the set {A} with null clears the set and shows
                    // all fixes.
                    _scopeToCheckerList.Clear();

                    if (value != null)
                    {
                        foreach (var v in value)
                            _scopeToCheckerList.Add(v);
                    }
                    QueueUpdateFiltered(_listener?.Results);
                }
            }

            get
            {
                // Returns a copy, so callers cannot change the scope set.
                return _scopeToCheckerList.ToArray();
            }
        }

        /// <summary>
        /// Returns true if any of the selected items can be fixed.
        /// </summary>
        public bool QuickFixApplySelectedCanEnable
        {
            get
            {
                return GetActionableItemsWithFixes(listViewControl.SelectedItems).Any();
            }
        }

        /// <summary>
        /// Returns true if any of the items can be fixed.  If there are
        /// no items then the menu item is disabled.
        /// </summary>
        public bool QuickFixApplyAllCanEnable
        {
            get
            {
                return GetActionableItemsWithFixes(listViewControl.Items).Any();
            }
        }

        /// <summary>
        /// Disabling clears the scope; enabling restricts it to the checkers of selected rows that
        /// have exactly one action.
        /// </summary>
        public void ScopeToCheckerList(bool enable)
        {
            if (!enable)
            {
                QuickFixScopeToCheckerList = null;
                return;
            }

            QuickFixScopeToCheckerList = GetCheckersFromItems(listViewControl.SelectedItems).ToArray()  ;
        }

        private void OnActiveViewChanged(object sender, EventArgs e)
        {
            // Init begins with Uninit, so the previous view's listener is released before the new
            // one is acquired.
            Init();
        }

        void Init()
        {
            Uninit();
            IWpfTextView textView = ViewListener.ActiveTextView;
            // With no active view, the buffer argument passed here is null.
            BufferListener listener = BufferListener.AcquireFor(textView?.TextBuffer);

            if (textView != null && listener != null)
            {
                _textView = textView;
                _listener = listener;

                if (TrackCaret)
                    StartCaretTracking();

                EditorFormatMapCache.Instance.CacheInvalidated += OnColorsChanged;

                // Fills a listener that has no results yet from the cache before the first
                // filtered update.
                if (_listener != null && _listener.Results == null)
                    _listener.UpdateWithResultsFromCache(true, false);
                QueueUpdateFiltered(_listener?.Results);

                _listener.ResultsUpdated += OnBufferListenerResultsUpdated;
            }
            else
            {
                // With no usable view or listener, queuing null clears the list.
                QueueUpdate(null);
            }
        }

        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            SyncCaretPosition();
        }

        void OnColorsChanged(object sender, EventArgs e)
        {
            Action act = () =>
            {
                // Locking this object keeps the loop from running while another dispatcher action
                // rebuilds or trims QuickFixList.
                lock (this)
                {
                    foreach (var item in QuickFixList)
                    {
                        item.UpdateColor();
                    }
                }
            };
            RunOnUIThread(act);
        }

        void Uninit()
        {
            StopCaretTracking();

            if (_listener != null)
            {
                _listener.ResultsUpdated -= OnBufferListenerResultsUpdated;
                // Pairs with AcquireFor in Init: each Init that succeeds acquires one listener and
                // the next Uninit disposes it.
                _listener.Dispose();
                _listener = null;
            }

            if (_textView != null)
            {
                _textView = null;
            }
            // Removing a handler that was never added has no effect, so this also holds when Init
            // took the else branch.
            EditorFormatMapCache.Instance.CacheInvalidated -= OnColorsChanged;
        }

        void OnBufferListenerResultsUpdated(object sender, ParseResultsEventArgs e)
        {
            var listener = sender as BufferListener;
            if (listener == null)
                return;

            // Ignores results from any listener other than the current one, for example a listener
            // raising after the active view changed.
            if (listener != _listener)
                return;
            QueueUpdateFiltered(e?.Results);
        }

        private void QueueUpdateFiltered(IParseResults results)
        {
            // Copies the chosen list so RemoveAll never alters the listener's own list. Example:
            // scope {A} and fixes from checkers A, B, A leaves two fixes queued.
            List<IQuickFix> items = ShowCurrentFileOnly ? results?.CurrentFileFixes : results?.AllFixes;
            if (items != null)
            {
                items = new List<IQuickFix>(items);
                if (_scopeToCheckerList.Count > 0)
                {
                    items.RemoveAll(qf => !_scopeToCheckerList.Contains(qf.CheckName));
                }
            }

            // When results is null, both the items and the info are null and the list is cleared.
            QueueUpdate(items, results?.info);
        }

        void QueueUpdate(IList<IQuickFix> items, IPC.ParseResultsInfo info)
        {
            QueueUpdate(items);
            DebugTabsUpdate(info?.debug_params, info?.debug_yaml, info?.debug_stdout, info?.debug_stderr);
        }

        public void DebugTabsUpdate(string @params, string yaml, string stdout, string stderr)
        {
            // The history is read on the calling thread; the text boxes are filled later on the
            // dispatcher.
            var history = ParseResultsInfo2.GetDebugHistory();
            RunOnUIThread(() =>
            {
                var control = QuickFixListToolWindow.GetToolWindow()?._quickFixListControl;
                if (control != null)
                {
                    // lt leaves a box's old text in place when the new text is null.
                    lt(control.textBoxParams, @params);
                    lt(control.textBoxYaml, yaml);
                    lt(control.textBoxStdout, stdout);
                    lt(control.textBoxStderr, stderr);
                    if (history != null)
                    {
                        control.textBoxHistory.Text = history;
                    }
                    
                    control.UpdateUI();
                }
            });
        }

        /// <summary>
        /// Rebuilds the rows on the dispatcher: it records the selected row's selection hash,
        /// clears the list, adds only valid fixes and reselects the first new row with the same
        /// hash.
        /// </summary>
        void QueueUpdate(IList<IQuickFix> items)
        {
            Action act = () =>
            {
                lock (this)
                {
                    BulkObservableCollection<QuickFixViewModel> lst = QuickFixList;
                    var control = QuickFixListToolWindow.GetToolWindow()?._quickFixListControl?.quickFixListView;

                    // The selection hash combines checker, file and line, so a row rebuilt for the
                    // same finding after a reparse is selected again.
                    int? prev = (control?.SelectedItem as QuickFixViewModel)?.GetHashCodeForSelection();
                    QuickFixViewModel selItem = null;

                    try
                    {
                        // Holds back change notifications until EndBulkOperation instead of
                        // raising one for each added row.
                        lst.BeginBulkOperation();
                        lst.Clear();

                        if (items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item.Valid)
                                {
                                    QuickFixViewModel nQuickFixViewModel = new QuickFixViewModel(item);
                                    lst.Add(nQuickFixViewModel);
                                    if (prev.HasValue && selItem == null && nQuickFixViewModel.GetHashCodeForSelection() == prev.Value)
                                    {
                                        selItem = nQuickFixViewModel;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The finally block ends the bulk operation and refreshes the view even if
                        // building a row throws.
                        lst.EndBulkOperation();
                        // Passes true because this action already runs on the dispatcher.
                        RefreshList(true);
                        if (selItem != null && control != null)
                            control.SelectedItem = selItem;
                        QuickFixListToolWindow.GetToolWindow()?.UpdateUI();
                    }
                }

                SyncCaretPosition();
            };

            RunOnUIThread(act);
            RunOnUIThread(SyncCaretPosition);
        }

        public void QueueUpdateInvalidFixes()
        {
            Action act = () =>
            {
                lock (this)
                {
                    var lst = QuickFixList;
                    try
                    {
                        lst.BeginBulkOperation();
                        // Removes rows whose fix has been marked invalid, as ApplyFixes and
                        // DisableChecker do; a row with a null fix stays, since null == false is
                        // false.
                        lst.RemoveAll(f => f?.Fix?.Valid == false);
                    }
                    finally
                    {
                        lst.EndBulkOperation();
                    }
                }
            };
            RunOnUIThread(act);
        }

        internal void RunOnUIThread(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the queued updates run in the
            // order they were posted.
            _dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// The default of false queues the refresh; QueueUpdate passes true because it already runs
        /// on the dispatcher.
        /// </summary>
        public void RefreshList(bool im_on_main_thread = false)
        {
            var lst = QuickFixList;
            Action act = () =>
            {
                ICollectionView it = CollectionViewSource.GetDefaultView(lst);
                it?.Refresh();
            };

            if (im_on_main_thread)
            {
                act.Invoke();
            }
            else
            {
                RunOnUIThread(act);
            }
        }

        /// <summary>
        /// Takes the first row in list order whose span contains the caret and stops there. If no
        /// span contains the caret, ItemUnderCaret keeps its old value; it is cleared only for a
        /// row with no span or one that throws.
        /// </summary>
        void SyncCaretPosition()
        {
            var textView = _textView;
            if (textView == null || textView.IsClosed)
                return;

            lock (this)
            {
                foreach (var item in QuickFixList)
                {
                    try
                    {
                        if (item.Fix.TriggerSpan == null)
                        {
                            if (ItemUnderCaret == item)
                                ItemUnderCaret = null;

                            continue;
                        }
                        // Maps the trigger span onto the view's current snapshot, so edits made
                        // since the parse move it. A span from another buffer throws here, and
                        // that row is logged and skipped.
                        var span = item.Fix.TriggerSpan.GetSpan(textView.TextSnapshot);
                        if (span.Contains(textView.Caret.Position.BufferPosition))
                        {
                            ItemUnderCaret = item;
                            return;
                        } 
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("ERROR: exception in SyncCaretPosition");
                        Logger.Log(ex);
                        if (ItemUnderCaret == item)
                            ItemUnderCaret = null;
                    }
                }
            }
        }

        public void Goto(QuickFixViewModel quickFixViewModel)
        {
            if (quickFixViewModel == null)
                return;

            // The callback passes the navigator's flag on to the caret listener's Enabled, when
            // caret tracking is on.
            QuickFixNavigator.Goto(quickFixViewModel.Fix, _textView, _listener, (en) =>
            {
                if (_caretListener != null)
                {
                    _caretListener.Enabled = en;
                }
            });
        }

        /// <summary>
        /// True only when the selected rows share exactly one checker name. Example: A, A gives
        /// true; A, B returns false at the second name; an empty selection gives false.
        /// </summary>
        public bool CanDisableChecker(IList selectedItems)
        {
            var checkersToDisable = new HashSet<string>();
            foreach (var i in selectedItems.OfType<QuickFixViewModel>())
            {
                checkersToDisable.Add(i.CheckName);                
                if (checkersToDisable.Count > 1)
                {
                    return false; 
                }
            }

            if (checkersToDisable.Count == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses only the first selected row's checker: it turns off that checker's configuration,
        /// marks its fixes invalid, removes their rows and notifies the listener. Any exception is
        /// logged.
        /// </summary>
        internal void DisableChecker(IList selectedItems)
        {            
            try
            {
                
                var selItem = selectedItems.OfType<QuickFixViewModel>().FirstOrDefault();
                if (selItem == null)
                    return;

                var counfig = QuickFixCatalog.GetCheckerConfiguration(selItem.CheckName);
                if (counfig != null)
                    counfig.Enabled = false;

                lock (this)
                {
                                 
                    foreach (var qf in QuickFixList)
                    {
                        // Marking the shared IQuickFix objects invalid means a later rebuild from
                        // the same results skips them, because QueueUpdate adds only valid fixes.
                        if (qf.CheckName == selItem.CheckName)
                            qf.Fix.Valid = false;
                    }

                    QuickFixList.RemoveAll( q=> q.CheckName == selItem.CheckName);

                }
                _listener.NotifyResultsModified(null);
            } 
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
                  
        }

        /// <summary>
        /// Yields each row with exactly one action once. Groups recurse with the same filter set,
        /// so a row reached through two groups is returned only once; set membership uses
        /// QuickFixViewModel equality, which compares the fix guid.
        /// </summary>
        static IEnumerable<QuickFixViewModel> GetActionableItemsPrivate(IList selectedItems, HashSet<QuickFixViewModel> filter = null)
        {
            if (filter == null)
                filter = new HashSet<QuickFixViewModel>();

            foreach (var item in selectedItems)
            {
                if (item is QuickFixViewModel qvm)
                {
                    if (qvm.Fix.Actions.Count != 1 || (filter != null && filter.Contains(qvm)))
                        continue;

                    filter?.Add(qvm);
                    yield return qvm;
                }

                if (item is CollectionViewGroup)
                {
                    CollectionViewGroup grp = item as CollectionViewGroup;
                    foreach (var qm in GetActionableItemsPrivate(grp.Items, filter))
                    {
                        yield return qm;
                    };
                }
            }
        }

        /// <summary>
        /// Returns the actionable items.  This recurses for group items.
        /// </summary>
        static public IEnumerable<QuickFixViewModel> GetActionableItems(IList selectedItems)
        {
            var lst = GetActionableItemsPrivate(selectedItems);            
            return lst;
        }

        static public IEnumerable<IGrouping<string, QuickFixViewModel>> GetActionableItemsGrouped(IList selectedItems)
        {
            // Lowercasing the path puts rows for the same file under one group even when the
            // letter case differs.
            var actionable = from item in GetActionableItems(selectedItems)
                             group item by item.FullFilename.ToLower() into groups
                             select groups;

            return actionable;
        }

        static public IEnumerable<QuickFixViewModel> GetActionableItemsWithFixes(IList selectedItems)
        {
            // Keeps only rows whose fix reports that it can be fixed.
            return GetActionableItemsPrivate(selectedItems).Where(qfvm=>qfvm.CanFix);
        }

        static public HashSet<string> GetCheckersFromItems(IList items)
        {
            var checkers = new HashSet<string>();

            // Example: single-action rows from checkers A, B, A give {A, B}; rows with zero or
            // several actions add nothing.
            var actionable = GetActionableItems(items);
            foreach (var item in actionable)
            {
                checkers.Add(item.CheckName);
            }

            return checkers;
        }


        public void ApplyFixes(IList selectedItems)
        {
            QuickFixNavigator.ApplyFixes(selectedItems, _textView, _listener);
            // Queues removal of rows that applying the fixes marked invalid.
            QueueUpdateInvalidFixes();
        }

        public bool CanApplyFixes(IList selectedItems)
        {
            return GetActionableItemsWithFixes(selectedItems).Any();
        }

        public void Reparse()
        {
            _listener?.Reparse();
        }

            /// <summary>
            /// Replaces the box's document with one paragraph holding the text; a null text leaves
            /// the old document in place.
            /// </summary>
            internal static void lt(System.Windows.Controls.RichTextBox rtb, string text) {
                  if (text != null)
                        rtb.Document = new FlowDocument(new Paragraph(new Run(text)));
            }
      }
}
