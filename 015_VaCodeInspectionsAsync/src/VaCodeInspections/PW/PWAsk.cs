using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The "ask" primitive: one entry point, two surfaces. `PWAsk.Ask` publishes a
    /// banner on the tool window (with SetAttention to flash its tab) or a native
    /// information bar on the IDE's main window, depending on the question-surface
    /// setting; choosing any option takes both surfaces down. Only one question is
    /// current at a time: concurrent `Ask` calls queue, and an answered (or withdrawn)
    /// question shows the next one -- a newer ask must not overwrite an older one that
    /// is still waiting.
    /// </summary>
    internal static class PWAsk
    {
        private static readonly object _lock = new object();
        private static PWAskRequest _current;
        private static readonly Queue<PWAskRequest> _queue = new Queue<PWAskRequest>();
        [ThreadStatic] private static PWAskRequest _backstopping;

        public static Action<PWAskRequest> ShowBanner;
        public static Action<PWAskRequest> ShowInfoBar;
        public static Action<PWAskRequest> DismissBanner;
        public static Action<PWAskRequest> DismissInfoBar;
        public static Action<bool> SetAttention;
        public static Action ActivateToolWindow;

        /// <summary>
        /// Asks one thing: the options, plus an optional checkbox the answer depends on
        /// (PWAskCheckbox). Returns null only when there is nothing to ask with. If
        /// another question is already up, this one is shown when that one is answered.
        /// </summary>
        public static PWAskRequest Ask(string title, string message,
            IList<PWAskOption> options, PWAskCheckbox checkbox = null)
        {
            if (options == null || options.Count == 0)
                return null;

            var req = new PWAskRequest
            {
                Title = title,
                Message = message,
                Checkbox = checkbox,
            };
            var wrapped = new List<PWAskOption>(options.Count);
            foreach (var o in options)
            {
                var captured = o;
                wrapped.Add(new PWAskOption(captured.Label, () =>
                {
                    lock (_lock)
                    {
                        if (req.Answered)
                            return;
                        req.Answered = true;
                    }
                    // Take the surfaces down at once, and only then run the pick.
                    try { DismissBanner?.Invoke(req); } catch { }
                    try { DismissInfoBar?.Invoke(req); } catch { }

                    bool mustInstall = true;
                    try { mustInstall = captured.Run(); }
                    catch { }

                    if (!mustInstall)
                    {
                        // The pick did not go through: put the question back up so the
                        // user can try again.
                        lock (_lock)
                            req.Answered = false;
                        ShowSurfaces(req);
                        return;
                    }

                    ShowNext(req);
                }));
            }
            req.Options = wrapped;

            bool showNow;
            lock (_lock)
            {
                if (_current == null)
                {
                    _current = req;
                    showNow = true;
                }
                else
                {
                    _queue.Enqueue(req);
                    showNow = false;
                }
            }
            if (showNow)
                ShowSurfaces(req);
            return req;
        }

        /// <summary>
        /// Takes the surfaces down and moves on, for when the question was answered
        /// somewhere none of its surfaces can see. No-op if it was already answered.
        /// </summary>
        public static void Withdraw(PWAskRequest req)
        {
            if (req == null)
                return;
            bool wasCurrent;
            lock (_lock)
            {
                if (req.Answered)
                    return;
                req.Answered = true;
                wasCurrent = ReferenceEquals(_current, req);
                if (!wasCurrent)
                    RemoveQueued(req);
            }
            if (!wasCurrent)
                return;
            try { DismissBanner?.Invoke(req); } catch { }
            try { DismissInfoBar?.Invoke(req); } catch { }
            ShowNext(req);
        }

        /// <summary>
        /// Drops the current question and every queued one without answering them,
        /// takes the surfaces down and clears the attention flash.
        /// </summary>
        public static void WithdrawAll()
        {
            PWAskRequest cur;
            lock (_lock)
            {
                cur = _current;
                _current = null;
                if (cur != null)
                    cur.Answered = true;
                foreach (var q in _queue)
                    q.Answered = true;
                _queue.Clear();
            }
            if (cur != null)
            {
                try { DismissBanner?.Invoke(cur); } catch { }
                try { DismissInfoBar?.Invoke(cur); } catch { }
            }
            try { SetAttention?.Invoke(false); } catch { }
        }

        private static void RemoveQueued(PWAskRequest req)
        {
            var keep = _queue.Where(q => !ReferenceEquals(q, req)).ToList();
            if (keep.Count == _queue.Count)
                return;
            _queue.Clear();
            foreach (var q in keep)
                _queue.Enqueue(q);
        }

        /// <summary>The answered question's queue successor; clears the flash when the queue is empty.</summary>
        private static void ShowNext(PWAskRequest answered)
        {
            PWAskRequest next;
            lock (_lock)
            {
                if (!ReferenceEquals(_current, answered))
                    return;
                _current = _queue.Count > 0 ? _queue.Dequeue() : null;
                next = _current;
            }
            if (next != null)
                ShowSurfaces(next);
            else
            {
                try { SetAttention?.Invoke(false); } catch { }
            }
        }

        /// <summary>
        /// Puts a question on the configured surface: the tool window banner (surface 1)
        /// or the IDE's information bar, with the first option as the backstop when no
        /// bar could be shown.
        /// </summary>
        private static void ShowSurfaces(PWAskRequest req)
        {
            if (PWSettingsStore.Global.ShowToolWindowOnQuestion)
            {
                try { ActivateToolWindow?.Invoke(); } catch { }
            }
            if (PWSettingsStore.Global.QuestionSurface == 1)
            {
                try { SetAttention?.Invoke(true); } catch { }
                try { ShowBanner?.Invoke(req); } catch { }
            }
            else
            {
                var shellShown = false;
                try
                {
                    if (ShowInfoBar != null)
                    {
                        ShowInfoBar(req);
                        shellShown = true;
                    }
                }
                catch { }
                // If no surface put the question on screen, it must not sit unanswered.
                if (!shellShown && req.Options != null && req.Options.Count > 0
                      && req.Options[0].OnChosen != null)
                {
                    if (ReferenceEquals(_backstopping, req))
                    {
                        // The backstop already ran for this question and did not go through:
                        // leave it waiting on the banner instead.
                        try { SetAttention?.Invoke(true); } catch { }
                        try { ShowBanner?.Invoke(req); } catch { }
                        return;
                    }
                    var prev = _backstopping;
                    _backstopping = req;
                    try { req.Options[0].OnChosen(); }
                    finally { _backstopping = prev; }
                }
            }
        }

        /// <summary>
        /// Re-presents the still-unanswered question on the banner surface. No-op when
        /// nothing is waiting, the question is already answered, or the banner is not
        /// the configured surface.
        /// </summary>
        public static void ReshowCurrent()
        {
            PWAskRequest req;
            lock (_lock)
                req = _current;
            if (req == null || req.Answered)
                return;
            if (PWSettingsStore.Global.QuestionSurface != 1)
                return;
            try { SetAttention?.Invoke(true); } catch { }
            try { ShowBanner?.Invoke(req); } catch { }
        }

        /// <summary>
        /// The `question-surface` setting was just changed by the user: put the
        /// still-unanswered question back on the surface it now asks on, so the change
        /// does not strand a waiting question on a surface the user turned off.
        /// </summary>
        public static void ReRouteCurrent()
        {
            PWAskRequest req;
            lock (_lock)
                req = _current;
            if (req == null || req.Answered)
                return;
            try { DismissBanner?.Invoke(req); } catch { }
            try { DismissInfoBar?.Invoke(req); } catch { }
            try { SetAttention?.Invoke(false); } catch { }
            ShowSurfaces(req);
        }
    }
}
