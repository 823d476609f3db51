/*
 * Fills a dynamic context menu with the actions of the quick fix under the caret. When the shell
 * queries the root item (Index 0), OnQueryStatus finds that fix through a fresh BufferListener and
 * keeps both. IsValid then claims one extra ID per further action, each item is labelled with its
 * action's message, and OnInvoked applies the chosen action and signals the listener. Every
 * handler requires the UI thread.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections
{
    internal sealed class QuickFixDynamicMenu
    {
        /// <summary>
        /// Root ID; menu item n appears under ID 260 + n, which both IsValid and Index depend on.
        /// </summary>
        private const int cmdQuickFixDynamicMenuIDFirst = 260;

        private readonly Package _package;

        /// <summary>
        /// Fix found at the last root query, shared by every item until the next root query or an
        /// invoke.
        /// </summary>
        private IQuickFix _quickFix;

        private BufferListener _listener;

        private QuickFixDynamicMenu(Package package)
        {
            if (package == null)
                throw new ArgumentNullException("package");

            _package = package;

            OleMenuCommandService mService = ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mService != null)
            {
                DynamicItemMenuCommand dynamic = new DynamicItemMenuCommand(
                    new CommandID(PkgGuids.guidQuickFixDynamicMenuCmdSet, cmdQuickFixDynamicMenuIDFirst),
                    IsValid, OnInvoked, OnQueryStatus
                );

                mService.AddCommand(dynamic);
            }
        }

        public static QuickFixDynamicMenu Instance { get; private set; }

        public static void Initialize(Package package)
        {
            // Later calls keep the first instance, so the command is registered only once.
            if (Instance == null)
            {
                Instance = new QuickFixDynamicMenu(package);
            }
        }

        public static void Shutdown()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Shutdown));
            Instance?.Cleanup();
        }

        private void Cleanup()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Cleanup));
            _listener?.Dispose();
        }

        private IServiceProvider ServiceProvider
        {
            get
            {
                return _package;
            }
        }

        private void OnInvoked(object sender, EventArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnInvoked));

            if (_quickFix == null)
                return;

            DynamicItemMenuCommand menuCommand = (DynamicItemMenuCommand)sender;

            int index = menuCommand.Index;

            if (index < 0 || index >= _quickFix.Actions.Count)
                return;

            IWpfTextView textView = ViewListener.ActiveTextView;
            if (textView == null)
                return;

            _quickFix.Actions[index].Apply(textView);
            // The fix is dropped and the listener is told its results changed, then released, so
            // the next menu opening re-acquires and re-scans.
            _quickFix = null;

            _listener.NotifyResultsModified(null);
            _listener.Dispose();
            _listener = null;
        }

        private void OnQueryStatus(object sender, EventArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnQueryStatus));

            DynamicItemMenuCommand menuCommand = null;

            try
            {
                menuCommand = (DynamicItemMenuCommand)sender;

                menuCommand.Enabled = true;
                menuCommand.Visible = true;

                int index = menuCommand.Index;

                // Index 0 means the menu is being rebuilt, so the old fix and listener are
                // discarded and the fix at the caret is looked up again.
                if (index == 0)
                {
                    _quickFix = null;

                    _listener?.Dispose();
                    _listener = null;

                    IWpfTextView textView = ViewListener.ActiveTextView;
                    if (textView != null)
                    {
                        _listener = BufferListener.AcquireFor(textView.TextBuffer);
                        IParseResults results = _listener?.Results;

                        if (results != null)
                        {
                            foreach (IQuickFix quickFix in results.CurrentFileFixes)
                            {
                                // Only the first valid fix that has actions and whose trigger span
                                // contains the caret is taken.
                                if (!quickFix.Valid || quickFix.Actions.Count == 0)
                                    continue;

                                var span = quickFix.TriggerSpan.GetSpan(textView.TextSnapshot);

                                if (span.Contains(textView.Caret.Position.BufferPosition))
                                {
                                    _quickFix = quickFix;
                                    break;
                                }
                            }
                        }
                    }
                }

                // With no fix at the caret the item is hidden, and IsValid then matches no further
                // IDs.
                if (_quickFix == null)
                {
                    menuCommand.Enabled = false;
                    menuCommand.Visible = false;
                    return;
                }

                menuCommand.Text = _quickFix.Actions[index].Message;
                // Reset after labelling, so a query that reaches here without a new match reads
                // Index 0.
                menuCommand.MatchedCommandId = 0;
            }
            catch
            {
                // Any failure, such as an index past the action list, hides the item.
                if (menuCommand != null)
                {
                    menuCommand.Enabled = false;
                    menuCommand.Visible = false;
                }
            }
        }

        private bool IsValid(int commandId)
        {
            if (_quickFix == null)
                return false;

            int cnt = _quickFix.Actions.Count;

            // Example: with 3 actions, IDs 260, 261 and 262 match and 263 does not.
            return ((commandId >= cmdQuickFixDynamicMenuIDFirst) && (commandId - cmdQuickFixDynamicMenuIDFirst < cnt));
        }
    }
}
