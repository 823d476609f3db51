/*
 * Defines the filters that decide which snippets the snippet editor lists and how it shows them.
 * Each subclass of SnippetFilter answers AppliesTo for a snippet, gives a MatchingWeight, orders
 * rows with Compare and supplies a primary and a secondary display string. The category filters
 * test the kind flags of a Snippet. SF_Searching compiles a user pattern into a Regex over chosen
 * snippet fields, and SF_Query parses an expression that reads snippet fields through the
 * ISymbolProvider callbacks. Both of these must first be set up with SetFilter or SetExpression,
 * or AppliesTo returns false; they record errors in LastError. Versioned keeps a value together
 * with the version number it was stored under.
 */
using VaWPFTheming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
namespace VASnippetEditor
{
    /// <summary>
    /// Category filter for snippets flagged WithSelected; snippets created from it carry the
    /// WithSelected type mask.
    /// </summary>
    internal class SF_WithSelected : SnippetFilter
    {
        internal override string Name { get { return "Surround With"; } }
        internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
        {
            return new Snippet(parent, lng, Snippet.TypeMask.WithSelected);
        }
        /// <summary>
        /// Orders rows by comparing SnippetFilter.Prepare of each snippet's GetTitleString(true)
        /// with CompareStrings, not by the numbered string shown as the primary text.
        /// </summary>
        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.GetTitleString(true));
            string right_str = SnippetFilter.Prepare(right.GetTitleString(true));
            return CompareStrings(left_str, right_str);
        }
        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }
        /// <summary>
        /// Gives 0 to snippets the filter rejects and 3 to the rest. That equals SF_WithClipboard,
        /// is below SF_WithTitleOnly's 4, and is below the 5 of the Required, Smart Suggestions and
        /// Refactoring filters.
        /// </summary>
        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 3;
        }
        /// <summary>
        /// Refactoring and suggestion snippets are rejected before the flag test, so one that also
        /// carries WithSelected stays out of this list. The ignore_new argument is not consulted.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            if( snippet.IsRefactoring || snippet.IsSuggestionsForType )
                return false;
            return snippet.IsWithSelected;
        }
    };

    /// <summary>
    /// Same shape as SF_WithSelected, but keyed to the WithClipboard flag and type mask.
    /// </summary>
    internal class SF_WithClipboard : SnippetFilter
    {
        internal override string Name { get { return "With $clipboard$"; } }
        internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
        {
            return new Snippet(parent, lng, Snippet.TypeMask.WithClipboard);
        }
        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.GetTitleString(true));
            string right_str = SnippetFilter.Prepare(right.GetTitleString(true));
            return CompareStrings(left_str, right_str);
        }
        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }
        /// <summary>
        /// Weight 3 for accepted snippets, 0 otherwise.
        /// </summary>
        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 3;
        }
        /// <summary>
        /// As in SF_WithSelected, refactoring and suggestion snippets are excluded even when their
        /// WithClipboard flag is set.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            if( snippet.IsRefactoring || snippet.IsSuggestionsForType )
                return false;
            return snippet.IsWithClipboard;
        }
    };

    /// <summary>
    /// Lists snippets that have only a title. Rows are sorted and labelled by the raw Title instead
    /// of the numbered title string, and the secondary column is null.
    /// </summary>
    internal class SF_WithTitleOnly : SnippetFilter
    {
        internal override string Name { get { return "With Title Only"; } }
        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.Title);
            string right_str = SnippetFilter.Prepare(right.Title);
            return CompareStrings(left_str, right_str);
        }
        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.Title;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return null;
        }
        /// <summary>
        /// Weight 4 for accepted snippets, one above the Surround With and clipboard filters.
        /// </summary>
        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 4;
        }
        /// <summary>
        /// Any one of the five flags disqualifies a snippet. For example, a snippet with both a
        /// title and a shortcut fails here, and IsWithTitle is only consulted once all five are
        /// false.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            if( snippet.IsWithShortcut 
                || snippet.IsWithSelected 
                || snippet.IsWithClipboard 
                || snippet.IsRefactoring 
                || snippet.IsSuggestionsForType 
              )
                return false;
            return snippet.IsWithTitle;
        }
    };

    /// <summary>
    /// Read-only category. CreateNewSnippet returns null and EnableNew and EnableDragDrop are
    /// false, so no snippet is added to it from this list.
    /// </summary>
    internal class SF_Required : SnippetFilter
    {
        internal override string Name { get { return "Required"; } }
        internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
        {
            return null;
        }
        internal override bool EnableNew { get { return false; } }
        internal override bool EnableDragDrop { get { return false; } }
        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.GetTitleString(true));
            string right_str = SnippetFilter.Prepare(right.GetTitleString(true));
            return CompareStrings(left_str, right_str);
        }
        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }
        /// <summary>
        /// Weight 5, the highest value used by the filters here, shared with Smart Suggestions and
        /// Refactoring.
        /// </summary>
        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 5;
        }

        /// <summary>
        /// Refactoring and suggestion snippets are rejected even when marked required.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            if( snippet.IsRefactoring || snippet.IsSuggestionsForType )
                return false;
            return snippet.IsRequired;
        }
    };

    /// <summary>
    /// Creates snippets with the SuggestionsForType mask. Drag and drop is disabled here, but
    /// EnableNew is not overridden.
    /// </summary>
    internal class SF_SuggestionsForType : SnippetFilter
    {
        internal override string Name { get { return "Smart Suggestions"; } }
        internal override bool EnableDragDrop { get { return false; } }
        internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
        {
            return new Snippet(parent, lng, Snippet.TypeMask.SuggestionsForType);
        }

        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.GetTitleString(true));
            string right_str = SnippetFilter.Prepare(right.GetTitleString(true));
            return CompareStrings(left_str, right_str);
        }

        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }

        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 5;
        }

        /// <summary>
        /// The flag alone decides here. Every category filter in this document except
        /// SF_Refactoring rejects snippets with this flag.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            return snippet.IsSuggestionsForType;
        }
    };

    /// <summary>
    /// Read-only category like SF_Required: no new snippets and no drag and drop.
    /// </summary>
    internal class SF_Refactoring : SnippetFilter
    {
        internal override string Name { get { return "Refactoring"; } }
        internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
        {
            return null;
        }
        internal override bool EnableDragDrop { get { return false; } }
        internal override bool EnableNew { get { return false; } }
        public override int Compare(Snippet left, Snippet right)
        {
            string left_str = SnippetFilter.Prepare(left.GetTitleString(true));
            string right_str = SnippetFilter.Prepare(right.GetTitleString(true));
            return CompareStrings(left_str, right_str);
        }

        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }

        internal override int MatchingWeight(Snippet snippet)
        {
            if( false == AppliesTo(snippet) )
                return 0;
            return 5;
        }

        /// <summary>
        /// Only the refactoring flag is tested. A snippet that is also flagged for suggestions is
        /// accepted here too.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            return snippet.IsRefactoring;
        }
    };

    /// <summary>
    /// Free-text search filter. SetFilter builds one Regex from the user's text and options and
    /// maps the chosen field name to a set of Targets. AppliesTo then accepts a snippet when any
    /// targeted field matches. GetMatch, GetNextMatch and GetValidMatches give the match positions
    /// per field.
    /// </summary>
    internal class SF_Searching : SnippetFilter
    {
        /// <summary>
        /// Null until SetFilter succeeds with a non-empty expression; every search path returns no
        /// match while it is null.
        /// </summary>
        private System.Text.RegularExpressions.Regex m_regex;
        /// <summary>
        /// Fields of the snippet that are searched; empty until a regex has been built.
        /// </summary>
        private Target[] m_targets = new Target[0];
        /// <summary>
        /// Message of the last caught exception. Each search call resets it, so it reflects only
        /// the most recent call.
        /// </summary>
        private string m_last_error;
        /// <summary>
        /// Expression and target of the last successful SetFilter. They stay null after a failed
        /// one, so a failed pattern is never reported as Equal.
        /// </summary>
        private string m_expr;
        private string m_target;
        private bool m_whole_word;
        private bool m_use_regex;
        private bool m_match_case;
        private bool m_is_preset;

        internal string CurrentExpr { get { return m_expr; } }

        public bool  IsPreset { get { return m_is_preset; } set { m_is_preset = value; } }

        /// <summary>
        /// One value per searchable snippet field; GetValidMatches and AppliesTo map each value to
        /// the field text they read.
        /// </summary>
        internal enum Target
        {
            Code,
            Description,
            Shortcut,
            SpecialShortcut,
            Title,
        };

        /// <summary>
        /// Equal tells the caller that the settings did not change and the existing regex was kept.
        /// </summary>
        internal enum SetFilterResult
        {
            OK,
            Error,
            Equal,
        };
        /// <summary>
        /// Rebuilds the search from the given settings. is_preset is stored even when the call
        /// returns Equal. An empty or null expression succeeds but leaves no regex, so
        /// IsValidToApply is false and nothing matches. A pattern that fails to compile sets out_ex
        /// and returns Error; the case, regex and whole-word options keep their new values anyway.
        /// </summary>
        internal SetFilterResult SetFilter(string target, string expr, bool match_case, bool use_regex, bool whole_word, bool is_preset, out Exception out_ex)
        {
            out_ex = null;
            m_is_preset = is_preset;
            // Returns Equal only if target, expression and all three match options equal the
            // previous call's, which skips recompiling the pattern.
            if( m_target == target 
                && m_expr == expr 
                && m_match_case == match_case 
                && m_use_regex == use_regex 
                && m_whole_word == whole_word 
              )
                return SetFilterResult.Equal;

            // Clears the old pattern before building, so a failed build leaves the filter with no
            // regex rather than the previous one.
            m_regex = null;
            m_targets = new Target[0];
            m_whole_word = whole_word;
            m_use_regex = use_regex;
            m_match_case = match_case;
            m_expr = null;
            m_target = null;

            try
            {
                if( false == String.IsNullOrEmpty(expr) )
                {
                    // Multiline lets ^ and $ match at each line of snippet code. ExplicitCapture
                    // makes plain parentheses non-capturing. Case is ignored unless match_case is
                    // set.
                    var opts = System.Text.RegularExpressions.RegexOptions.Multiline 
                                 | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
                                 | System.Text.RegularExpressions.RegexOptions.Compiled;
                    if( false == match_case )
                        opts |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
                    // Without use_regex the text is escaped and matched literally. For example,
                    // "a.b" matches only "a.b", not "axb".
                    m_regex = new System.Text.RegularExpressions.Regex(use_regex ? expr : System.Text.RegularExpressions.Regex.Escape(expr), opts);
                }
                else
                {
                    // Empty expression: records the settings and reports OK with no regex.
                    m_expr = expr;
                    m_target = target;
                    return SetFilterResult.OK;
                }
            }
            catch( Exception ex ) { out_ex = ex; }

            // Maps the target name to fields. "Shortcut" searches both the shortcut and the
            // special shortcut. Any other name, including null, searches all five fields.
            if( null != m_regex )
            {
                switch( target )
                {
                case "Code":
                    m_targets = new Target[] { Target.Code };
                    break;
                case "Description":
                    m_targets = new Target[] { Target.Description };
                    break;
                case "Shortcut":
                    m_targets = new Target[] { Target.Shortcut, Target.SpecialShortcut };
                    break;
                case "Title":
                    m_targets = new Target[] { Target.Title };
                    break;
                default:
                    m_targets = new Target[] { Target.Code, Target.Description, Target.Shortcut, Target.SpecialShortcut, Target.Title };
                    break;
                }
            }

            // The settings are committed only when the regex compiled; otherwise m_expr and
            // m_target stay null.
            if( null == out_ex && null != m_regex && null != m_targets )
            {
                m_expr = expr;
                m_target = target;
                return SetFilterResult.OK;
            }
            else
                return SetFilterResult.Error;
        }

        /// <summary>
        /// After SetFilter("Shortcut", ...) succeeds, this is true for Shortcut and for
        /// SpecialShortcut and false for the other targets.
        /// </summary>
        internal bool IsTargetInUse(Target target)
        {
            if( null == m_targets || 0 == m_targets.Length )
                return false;
            return (Array.IndexOf(m_targets, target) >= 0);
        }

        /// <summary>
        /// True only after SetFilter has compiled a non-empty pattern.
        /// </summary>
        internal override bool  IsValidToApply { get { return (null != m_regex && null != m_targets); } }

        internal override string Name { get { return "Search..."; } }
        /// <summary>
        /// Orders by reference equality first, puts null before any snippet, then defers to
        /// SnippetComparers.ForSave.
        /// </summary>
        public override int Compare(Snippet left, Snippet right)
        {
            if( left == right )
                return 0;
            if( null == right )
                return 1;
            if( null == left )
                return -1;
            return SnippetComparers.ForSave.Compare(left, right);
        }

        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }

        /// <summary>
        /// Matches a single word character; used to test the characters at and beside a match's
        /// edges.
        /// </summary>
        static System.Text.RegularExpressions.Regex m_word_regex = new System.Text.RegularExpressions.Regex(@"\w", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Checks the edges of a match for word boundaries. A word-character edge counts only if
        /// the neighbouring character outside the match is also a word character. For example,
        /// "bar" in "foobar" fails because 'o' precedes 'b', while "bar" in "a bar c" passes. A
        /// match like "+" in "a+b" passes because neither edge is a word character. Empty matches
        /// always fail.
        /// </summary>
        internal static bool IsWholeWordMatch(string i_str, System.Text.RegularExpressions.Match m)
        {
            if( m.Length > 0 )
            {
                var before_index = m.Index - 1;
                var after_index = m.Index + m.Length;
                var first = m.Value.Substring(0, 1);
                bool is_word = first == null ? false : m_word_regex.IsMatch(first);
                var last = m.Value.Substring(m.Length - 1, 1);
                bool is_word2 = last == null ? false : m_word_regex.IsMatch(last);
                if( is_word )
                {
                    // A match at the start or end of the string has no neighbour, so that edge
                    // counts as a boundary.
                    var prev = before_index >= 0 && before_index < i_str.Length ? i_str.Substring(before_index, 1) : null;
                    is_word = prev == null ? false : m_word_regex.IsMatch(prev);
                }
                if( is_word2 )
                {
                    var next_ch = after_index >= 0 && after_index < i_str.Length ? i_str.Substring(after_index, 1) : null;
                    is_word2 = next_ch == null ? false : m_word_regex.IsMatch(next_ch);
                }
                return (false == is_word && false == is_word2);
            }
            return false;
        }
        /// <summary>
        /// Runs func on a thread-pool task and waits up to timeout. If the wait runs out, it aborts
        /// the worker thread and returns default(T), which is null for Match; otherwise it returns
        /// the task's result.
        /// </summary>
        static T ExecTimeout<T>(Func<T> func, TimeSpan timeout)
        {
            System.Threading.Thread thr = null;
            bool is_timeout = false;
            // Records the thread the task runs on so the wait loop can abort it.
            Func<T> f2 = () => { thr = System.Threading.Thread.CurrentThread; return func(); };
            using( var task = System.Threading.Tasks.Task<T>.Factory.StartNew(f2, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.None, System.Threading.Tasks.TaskScheduler.Default) )
            {
                try
                {
                    // After the first timeout the thread is aborted and thr is cleared, so a
                    // second timeout leaves the loop through the null check instead of aborting
                    // again.
                    while( false == task.Wait(timeout) )
                    {
                        if( null == thr )
                            break;
                        thr.Abort();
                        thr = null;
                        is_timeout = true;
                    }
                }
                catch( AggregateException ex )
                {
                    // The abort surfaces as a ThreadAbortException inside the AggregateException
                    // and is absorbed. Any other inner exception is rethrown to the caller.
                    ex.Handle((e) =>
                    {
                        if( e is System.Threading.ThreadAbortException )
                            return true;
                        return false;
                    });
                }
                return is_timeout ? default(T) : task.Result;
            }
        }
        /// <summary>
        /// Runs the first regex match on i_str with the one-second limit; a timeout yields null.
        /// </summary>
        System.Text.RegularExpressions.Match GetMatchTimeout(string i_str, int start_index)
        {
            return ExecTimeout<System.Text.RegularExpressions.Match>(() => { return m_regex.Match(i_str, 0); }, TimeSpan.FromSeconds(1));
        }
        /// <summary>
        /// Advances from an existing match with the same one-second limit.
        /// </summary>
        System.Text.RegularExpressions.Match GetNextMatchTimeout(System.Text.RegularExpressions.Match match)
        {
            return ExecTimeout<System.Text.RegularExpressions.Match>(() => { return match.NextMatch(); }, TimeSpan.FromSeconds(1));

        }

        /// <summary>
        /// Returns the match after start_match, or null when there is none, the search timed out or
        /// an exception was caught into m_last_error.
        /// </summary>
        internal System.Text.RegularExpressions.Match GetNextMatch(string i_str, System.Text.RegularExpressions.Match start_match)
        {
            m_last_error = null;
            if( null == i_str )
                return null;

            try
            {
                if( null != m_regex )
                {
                    if( false == m_whole_word )
                    {
                        var match = GetNextMatchTimeout(start_match);
                        if( null != match && match.Success )
                        {
                            return match;
                        }
                    }
                    else 
                    {
                        // With whole_word set, it keeps advancing until a match passes
                        // IsWholeWordMatch; a null or failed match ends the search.
                        for( var match = GetNextMatchTimeout(start_match); null != match && match.Success; match = GetNextMatchTimeout(match) )
                        {
                            if( IsWholeWordMatch(i_str, match) )
                            {
                                return match;
                            }
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                m_last_error = ex.Message;
            }
            return null;
        }
        /// <summary>
        /// Finds the first match in i_str under the current settings. Returns null for null input,
        /// no match, timeout or a caught exception, whose message goes to m_last_error.
        /// </summary>
        internal System.Text.RegularExpressions.Match GetMatch(string i_str, int start_index)
        {
            m_last_error = null;
            if( null == i_str )
                return null;

            try
            {
                if( null != m_regex )
                {
                    if( false == m_whole_word )
                    {
                        var match = GetMatchTimeout(i_str, start_index);
                        if( match.Success )
                        {
                            return match;
                        }
                    }
                    else 
                    {
                        // Walks successive matches, each step under its own one-second limit, and
                        // returns the first one that is a whole word.
                        for( var match = GetMatchTimeout(i_str, start_index); null != match && match.Success; match = GetNextMatchTimeout(match) )
                        {
                            if( IsWholeWordMatch(i_str,match) )
                            {
                                return match;
                            }
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                m_last_error = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Collects every match per targeted field so matches can be located in each field. These
        /// Matches calls run without the timeout used by GetMatch. If a field is null, Matches
        /// throws; the exception is caught and the fields gathered before it are returned.
        /// </summary>
        internal Dictionary<Target, System.Text.RegularExpressions.Match[]> GetValidMatches(Snippet snippet)
        {
            var rv = new Dictionary<Target, System.Text.RegularExpressions.Match[]>();
            m_last_error = null;
            if( null == snippet )
                return rv;

            try
            {
                if( null != m_targets && null != m_regex )
                {
                    string tmp = null;
                    foreach( var tt in m_targets )
                    {
                        switch( tt )
                        {
                        case Target.Code:
                            tmp = snippet.Code;
                            break;
                        case Target.Description:
                            tmp = snippet.Description;
                            break;
                        case Target.Shortcut:
                            tmp = snippet.Shortcut;
                            break;
                        case Target.SpecialShortcut:
                            tmp = snippet.SpecialShortcut;
                            break;
                        case Target.Title:
                            tmp = snippet.Title;
                            break;
                        default:
                            continue;
                        }

                        // Without whole-word mode every match is kept; CopyTo is skipped when
                        // there are none, leaving an empty array for that field.
                        if( false == m_whole_word )
                        {
                            var matches = m_regex.Matches(tmp);
                            var arr = new System.Text.RegularExpressions.Match[matches.Count];
                            if( matches.Count > 0 )
                                matches.CopyTo(arr, 0);
                            rv[tt] = arr;
                        }
                        else 
                        {
                            var res = new List<System.Text.RegularExpressions.Match>();
                            var matches = m_regex.Matches(tmp);
                            foreach( System.Text.RegularExpressions.Match m in matches )
                            {
                                // Collection for this field stops at the first empty match, so
                                // later matches in the same field are not gathered.
                                if( m.Length == 0 )
                                    break;
                                // Applies the same edge test as IsWholeWordMatch, repeated here
                                // for each match.
                                var before_index = m.Index - 1;
                                var after_index = m.Index + m.Length;
                                var first = m.Value.Substring(0, 1);
                                bool is_word = first == null ? false : m_word_regex.IsMatch(first);
                                var last = m.Value.Substring(m.Length - 1, 1);
                                bool is_word2 = last == null ? false : m_word_regex.IsMatch(last);
                                if( is_word )
                                {
                                    var prev = before_index >= 0 && before_index < tmp.Length ? tmp.Substring(before_index, 1) : null;
                                    is_word = prev == null ? false : m_word_regex.IsMatch(prev);
                                }
                                if( is_word2 )
                                {
                                    var next_ch = after_index >= 0 && after_index < tmp.Length ? tmp.Substring(after_index, 1) : null;
                                    is_word2 = next_ch == null ? false : m_word_regex.IsMatch(next_ch);
                                }
                                if( false == is_word && false == is_word2 )
                                {
                                    res.Add(m);
                                }
                            }
                            rv[tt] = res.ToArray();
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                m_last_error = ex.Message;
            }
            return rv;
        }

        /// <summary>
        /// Accepts the snippet as soon as one targeted field has a match. The fields are tried in
        /// m_targets order. Because this goes through GetMatch, whole-word mode and the one-second
        /// limit both apply.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            if( null == snippet )
                return false;

            m_last_error = null;
            try
            {
                if( null != m_targets && null != m_regex )
                {
                    string tmp = null;
                    foreach( var tt in m_targets )
                    {
                        switch( tt )
                        {
                        case Target.Code:
                            tmp = snippet.Code;
                            break;
                        case Target.Description:
                            tmp = snippet.Description;
                            break;
                        case Target.Shortcut:
                            tmp = snippet.Shortcut;
                            break;
                        case Target.SpecialShortcut:
                            tmp = snippet.SpecialShortcut;
                            break;
                        case Target.Title:
                            tmp = snippet.Title;
                            break;
                        default:
                            continue;
                        }
                        // A null field yields a null match from GetMatch and the next field is
                        // tried.
                        var m = GetMatch(tmp, 0);
                        if( null != m && m.Success )
                            return true;
                    }
                }
            }
            catch( Exception ex )
            {
                m_last_error = ex.Message;
            }
            return false;
        }
        internal override void ClearLastError()
        {
            m_last_error = null;
        }

        internal override string  LastError { get { return m_last_error; } }
    };

    /// <summary>
    /// Filter driven by a parsed query expression. The filter also acts as the expression's symbol
    /// provider, so names in the query resolve against the snippet being tested during AppliesTo.
    /// </summary>
    internal class SF_Query : SnippetFilter, ExprParser.ISymbolProvider
    {
        private ExprParser.Expression m_exp;
        private Snippet m_snipp;
        private string m_last_error;

        internal string CurrentExpr { get; private set; }

        /// <summary>
        /// Parses expr, sending parser messages into a string buffer. Any text in the buffer or a
        /// thrown exception counts as failure: error_msg is set and the expression is dropped, so
        /// AppliesTo returns false. CurrentExpr changes only on success.
        /// </summary>
        internal bool SetExpression(string expr, out string error_msg)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                using( System.IO.TextWriter writer = new System.IO.StringWriter(sb) )
                {
                    m_exp = new ExprParser.Expression(expr, writer);
                    writer.Flush();
                    // Parser diagnostics are written rather than thrown, so a non-empty buffer is
                    // the failure signal.
                    if( sb.Length != 0 )
                    {
                        error_msg = sb.ToString();
                        m_exp = null;
                        return false;
                    }
                    CurrentExpr = expr;
                }
            }
            catch( Exception ex )
            {
                error_msg = ex.Message;
                m_exp = null;
                return false;
            }
            finally
            {
                // Detaches the error writer so the stored expression does not keep the
                // StringWriter that the using block disposes.
                if( null != m_exp )
                    m_exp.ErrOut = null;
            }
            error_msg = null;
            return true;
        }

        #region SymbolProvider

        /// <summary>
        /// Resolves a query name for the snippet under test, ignoring case. Outside AppliesTo
        /// m_snipp is null and every lookup fails.
        /// </summary>
        public bool GetVariable(string name, out object obj)
        {
            if( null != m_snipp )
            {
                switch( name.ToLower() )
                {
                // "any", "none" and "each" give an array over Title, Shortcut, Description and
                // Code, in that order, tagged with the matching ArrayMembers mode.
                case "any":
                    obj = new ExprParser.Expression.ArrayType(ExprParser.Expression.ArrayMembers.any,
                                                              m_snipp.Title,
                                                              m_snipp.Shortcut,
                                                              m_snipp.Description,
                                                              m_snipp.Code);
                    return true;
                case "none":
                    obj = new ExprParser.Expression.ArrayType(ExprParser.Expression.ArrayMembers.none,
                                                              m_snipp.Title,
                                                              m_snipp.Shortcut,
                                                              m_snipp.Description,
                                                              m_snipp.Code);
                    return true;
                case "each":
                    obj = new ExprParser.Expression.ArrayType(ExprParser.Expression.ArrayMembers.each,
                                                              m_snipp.Title,
                                                              m_snipp.Shortcut,
                                                              m_snipp.Description,
                                                              m_snipp.Code);
                    return true;
                // "computedtitle" gives the numbered title string shown in the list.
                case "computedtitle":
                    obj = m_snipp.TitleStringNumbered;
                    return true;
                default:
                    // Other names are looked up by reflection among non-public instance properties
                    // only, matched case-insensitively. For example, "title" finds a non-public
                    // Title property, while a public property of that name is not found.
                    var pi = m_snipp.GetType().GetProperty(name,
                                System.Reflection.BindingFlags.NonPublic
                                         | System.Reflection.BindingFlags.IgnoreCase
                                         | System.Reflection.BindingFlags.Instance);
                    if( pi != null )
                    {
                        obj = pi.GetValue(m_snipp, null);
                        return true;
                    }
                    break;
                }

            }
            obj = null;
            return false;
        }
        /// <summary>
        /// Declares no functions, so every function call in a query fails to resolve.
        /// </summary>
        public bool GetFunction(string name, List<object> args, out Func<List<object>, object> fnc)
        {
            fnc = null;
            return false;
        }
        #endregion

        internal override string Name { get { return "Query"; } }

        /// <summary>
        /// Same ordering as SF_Searching: reference equality, nulls first, then
        /// SnippetComparers.ForSave.
        /// </summary>
        public override int Compare(Snippet left, Snippet right)
        {
            if( left == right )
                return 0;
            if( null == right )
                return 1;
            if( null == left )
                return -1;
            return SnippetComparers.ForSave.Compare(left, right);
        }

        internal override string GetPrimaryString(Snippet snippet)
        {
            return snippet.TitleStringNumbered;
        }
        internal override string GetSecondaryString(Snippet snippet)
        {
            return snippet.ShortcutStr;
        }

        /// <summary>
        /// Attaches this filter as symbol provider and a fresh error writer, evaluates and casts
        /// the result to bool. Both are detached in finally even when evaluation throws; exceptions
        /// are not caught here.
        /// </summary>
        private bool Evaluate()
        {
            try 
            {
                m_exp.SymbolProvider = this;
                var sb_err = new System.Text.StringBuilder();
                using( System.IO.TextWriter writer_err = new System.IO.StringWriter(sb_err) )
                {
                    m_exp.ErrOut = writer_err;
                    var rv = m_exp.Evaluate();
                    // Runtime messages are stored in m_last_error, but the evaluated value is
                    // still returned.
                    if( sb_err.Length > 0 )
                        m_last_error = sb_err.ToString();
                    return ExprParser.Expression.CastToBool(rv);
                }
            }
            finally
            {
                m_exp.ErrOut = null;
                m_exp.SymbolProvider = null;
            }

        }
        /// <summary>
        /// Accepts a snippet when the parsed expression evaluates to true for it; without a parsed
        /// expression every snippet is rejected.
        /// </summary>
        internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
        {
            m_last_error = null;
            if( null == m_exp )
                return false;

            try
            {
                // m_snipp is set only for the duration of Evaluate and cleared in finally, so
                // symbol lookups never see a stale snippet.
                m_snipp = snippet;
                return Evaluate();
            }
            finally
            {
                m_snipp = null;
            }
        }
        internal override void ClearLastError()
        {
            m_last_error = null;
        }
        internal override string LastError { get { return m_last_error; } }
    };

    /// <summary>
    /// Holds one value stamped with a version number; a reader gets the value back only by asking
    /// for that exact version.
    /// </summary>
    class Versioned<TObj>
    {
        public uint Version { get; private set; }
        TObj m_value;

        public void Reset()
        {
            // Resets to version 0 with the default value, so TryGetValue(0) then succeeds and
            // yields that default.
            Version = 0;
            m_value = default(TObj);
        }
        public void SetValue(uint version, TObj val)
        {
            Version = version;
            m_value = val;
        }
        /// <summary>
        /// Succeeds only on an exact version match. After SetValue(7, x), TryGetValue(7) yields x,
        /// while TryGetValue(8) returns false with the default value.
        /// </summary>
        public bool TryGetValue(uint version, out TObj val)
        {
            if( version == Version )
            {
                val = m_value;
                return true;
            }
            val = default(TObj);
            return false;
        }
    }
}
