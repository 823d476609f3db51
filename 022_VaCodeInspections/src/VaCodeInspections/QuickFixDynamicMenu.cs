/*
 * Adds a dynamic context-menu command whose items are the actions of the quick fix under the
 * caret. Visual Studio queries the root item, then asks DynamicItemMatch about the command IDs
 * that follow it. IsValid accepts IDs from the root up to the number of actions, and Index turns a
 * matched ID into an action offset. A status query at index 0 chooses the fix and acquires a
 * buffer listener, which later items and OnInvoked reuse. Invoking applies the chosen action,
 * notifies the listener and releases it.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Editor;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Editor;
using EnvDTE;

namespace TelvoVan.VaCodeInspections
{
    class DynamicItemMenuCommand : OleMenuCommand
    {
        /// <summary>
        /// Decides whether a command ID belongs to this dynamic list. It is supplied by the owner
        /// and may read the owner's state.
        /// </summary>
        private Predicate<int> _matches;

        /// <summary>
        /// Gets the zero based index from the matched command.
        /// </summary>
        public int Index
        {
            get
            {
                // Zero means no dynamic item is matched, so the query or invoke is for the root
                // item, which maps to the first action.
                if (MatchedCommandId == 0)
                    return 0;
                // For example, with root ID 260 and matched ID 262, the index is 2.
                return MatchedCommandId - this.CommandID.ID;
            }
        }

        public DynamicItemMenuCommand(CommandID rootId, Predicate<int> matches, EventHandler invokeHandler, EventHandler beforeQueryStatusHandler)
            : base(invokeHandler, null, beforeQueryStatusHandler, rootId)
        {
            if (matches == null)
                throw new ArgumentNullException("matches");
            _matches = matches;
        }

        /// <summary>
        /// Stores the matched ID so that Index is correct in the status or invoke callback that
        /// follows. A failed match resets it to 0.
        /// </summary>
        public override bool DynamicItemMatch(int cmdId)
        {
            if (_matches(cmdId))
            {
                MatchedCommandId = cmdId;
                return true;
            }
            MatchedCommandId = 0;
            return false;
        }
    }


    /// <summary>
    /// Represents a list of commands which are created on demand
    /// </summary>
    internal sealed class QuickFixDynamicMenu
    {
        /// <summary>
        /// This is the root command ID and also the ID of the first item. IsValid counts action
        /// offsets from this same number.
        /// </summary>
        private const int QuickFixMenuTextItem = 260;

        /// <summary>
        /// Instance of this class
        /// </summary>
        public static QuickFixDynamicMenu Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">The owner of this command</param>
        public static void Initialize(Microsoft.VisualStudio.Shell.Package package)
        {
            // Repeated calls keep the first instance, so the command is registered once.
            if (Instance == null)
                Instance = new QuickFixDynamicMenu(package);
        }

        public static void Shutdown()
        {
            Instance?.Cleanup();
        }

        private readonly Microsoft.VisualStudio.Shell.Package _package;
        /// <summary>
        /// The fix chosen at the last index-0 query. It is shared by the later item queries and by
        /// OnInvoked.
        /// </summary>
        private IQuickFix _quickFix;
        /// <summary>
        /// Held from the index-0 query until an invoke, the next index-0 query or Shutdown.
        /// </summary>
        private BufferListener _listener;

        private QuickFixDynamicMenu(Microsoft.VisualStudio.Shell.Package package)
        {
            if (package == null)
                throw new ArgumentNullException("package");

            _package = package;

            // When the command service is unavailable, no command is added and the menu never
            // appears.
            OleMenuCommandService commandService = ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService != null)
            {
                var dynamicItemMenuCommand = new DynamicItemMenuCommand(
                        new CommandID(PkgGuids.guidQuickFixDynamicMenuCmdSet, QuickFixMenuTextItem),
                        IsValid,
                        OnInvoked,
                        OnQueryStatus);
                commandService.AddCommand(dynamicItemMenuCommand);
            }
        }

        private void Cleanup()
        {
            _listener?.Dispose();
        }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private System.IServiceProvider ServiceProvider
        {
            get
            {
                return this._package;
            }
        }

        private void OnInvoked(object sender, EventArgs args)
        {
            if (_quickFix == null)
                return;

            var index = ((DynamicItemMenuCommand)sender).Index;
            // The index is checked against the current action count before use.
            if (index < 0 || index >= _quickFix.Actions.Count)
                return;
            var textView = ViewListener.ActiveTextView;
            if (textView == null)
                return;

            // After the action is applied, the results are marked modified and the listener is
            // released, so the next menu opening acquires a fresh one.
            _quickFix.Actions[index].Apply(textView);
            _quickFix = null;
            _listener.NotifyResultsModified(null);
            _listener.Dispose();
            _listener = null;
        }

        private void OnQueryStatus(object sender, EventArgs args)
        {
            DynamicItemMenuCommand command = null;
            try
            {
                command = (DynamicItemMenuCommand)sender;
                command.Enabled = true;
                command.Visible = true;

                var index = command.Index;

                // Only the first item refreshes the choice. The first valid fix with actions whose
                // trigger span contains the caret wins.
                if (index == 0)
                {
                    _quickFix = null;
                    _listener?.Dispose();
                    _listener = null;

                    var textView = ViewListener.ActiveTextView;
                    if (textView != null)
                    {
                        _listener = BufferListener.AcquireFor(textView.TextBuffer);
                        var results = _listener?.Results;
                        if (results != null)
                        {
                            foreach (var fix in results.CurrentFileFixes)
                            {
                                if (fix.Valid && fix.Actions.Count > 0)
                                {
                                    var span = fix.TriggerSpan.GetSpan(textView.TextSnapshot);
                                    if (span.Contains(textView.Caret.Position.BufferPosition))
                                    {
                                        _quickFix = fix;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // With no fix under the caret, the item is hidden and disabled.
                if (_quickFix == null)
                {
                    command.Enabled = false;
                    command.Visible = false;
                    return;
                }

                command.Text = _quickFix.Actions[index].Message;
                // Clearing the match makes a status query that skips DynamicItemMatch read index
                // 0, which refreshes the choice.
                command.MatchedCommandId = 0;
            }
            catch
            {
                // Any failure while building the item hides it instead of letting the exception
                // escape.
                if (command != null)
                {
                    command.Enabled = false;
                    command.Visible = false;
                }
            }
        }

        private bool IsValid(int commandID)
        {
            if (_quickFix == null)
                return false;
            var count = _quickFix.Actions.Count;
            // With three actions, IDs 260, 261 and 262 are accepted and 263 is rejected. With no
            // fix chosen, every ID is rejected.
            return commandID >= QuickFixMenuTextItem && commandID - QuickFixMenuTextItem < count;
        }
    }
}
