/*
 * Wraps an OleMenuCommand as a dynamic-item command: the caller's predicate decides which command
 * IDs belong to it, and the last matched ID gives a zero-based item index.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections
{
    internal class DynamicItemMenuCommand : OleMenuCommand
    {
        private Predicate<int> _matches;

        public DynamicItemMenuCommand(CommandID rootId, Predicate<int> matches, EventHandler invokeHandler, EventHandler beforeQueryStatusHandler)
            : base(invokeHandler, null, beforeQueryStatusHandler, rootId)
        {
            if (matches == null)
                throw new ArgumentNullException("matches");

            _matches = matches;
        }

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

        public int Index
        {
            get
            {
                if (MatchedCommandId == 0)
                    return 0;

                // Offset from the root ID: with root 260 and a match on 262, Index is 2. A zero
                // MatchedCommandId also yields 0, which stands for the root item.
                return MatchedCommandId - CommandID.ID;
            }
        }
    }
}
