/*
 * Wraps individual clang-tidy checks as quick-fix classes. Attributes on each class name the
 * check, its texts and its user-configurable options, and the class passes the sketch and snapshot
 * straight to DefaultQuickFix. A class may override ChangeMessageText to reword the finding and
 * action texts. It may override PostprocessClangTidyData to adjust spans before calling the base,
 * or to turn the base's true result into false. The loop-convert check also supplies its own
 * action type, which rewrites each replacement string just before it is applied.
 */
using System;
using System.Text.RegularExpressions;

namespace TelvoVan.VaCodeInspections
{
    // Every yes/no setting on this check defaults to "No", which is index 1 with value "0".
    [YesNoCheckConfiguration("CommentIntegerLiterals", "Add argument comments in the format /*ParameterName=*/ before the integer literal argument", false)]
    [YesNoCheckConfiguration("CommentFloatLiterals", "Add argument comments in the format /*ParameterName=*/ before the float/double literal argument", false)]
    [YesNoCheckConfiguration("CommentNullPtrs", "Add argument comments in the format /*ParameterName=*/ before the nullptr literal argument", false)]
    [YesNoCheckConfiguration("IgnoreSingleArgument", "Ignore functions with a single argument", false)]
    [YesNoCheckConfiguration("CommentBoolLiterals", "Add argument comments in the format /*ParameterName=*/ before the boolean literal argument", false)]
    [YesNoCheckConfiguration("StrictMode", "Acknowledge leading and trailing underscores and case when comparing names", false)]
    [YesNoCheckConfiguration("CommentStringLiterals", "Add argument comments in the format /*ParameterName=*/ before the string literal argument", false)]
    [YesNoCheckConfiguration("CommentCharacterLiterals", "Add argument comments in the format /*ParameterName=*/ before the character literal argument", false)]
    [YesNoCheckConfiguration("CommentUserDefinedLiterals", "Add argument comments in the format /*ParameterName=*/ before the user defined literal argument", false)]
    [Check("bugprone-argument-comment", "Checks that argument comments match parameter names", QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Bugprone_Argument_Comment : DefaultQuickFix
    {
        #region Public members
        // Both arguments are forwarded unchanged; none of these classes keeps state of its own.
        public QuickFix_Bugprone_Argument_Comment(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        // If either string is null, both are left untouched. The first character of each is
        // upper-cased before the prefix tests, so a message starting with "argument" matches
        // "Argument".
        protected override void ChangeMessageText(ref string list, ref string context, IPC.QuickFixSketch qfs)
        {
            if (list == null) { return; }
            if (context == null) { return; }

            string msg = char.ToUpper(list[0]) + list.Substring(1);
            string ctx = char.ToUpper(context[0]) + context.Substring(1);

            // Example: a context of "argument name 'a' in comment does not match parameter name
            // 'b'" becomes "Change comment to match parameter name 'b'", keeping everything from
            // the first "match" onward.
            if (msg.StartsWith("Argument name"))
            {
                ctx = "Change comment to " + ctx.Substring(ctx.IndexOf("match"));
            }
            else if (msg.StartsWith("Argument comment"))
            {
                // This branch rewords "argument" to "parameter" in both cases. Example: context
                // "insert argument comment for 'count'" is capitalized and then becomes "Add
                // parameter comment for 'count'".
                msg = msg.Replace("Argument", "Parameter");
                msg = msg.Replace("argument", "parameter");
                ctx = "Add parameter comment " + ctx.Substring(ctx.IndexOf("for"));
                ctx = ctx.Replace("argument", "parameter");
            }

            // A message that matches neither prefix still leaves with its first letter
            // capitalized.
            list = msg;
            context = ctx;
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            // The flag is local to this call, so each post-processing pass starts fresh.
            bool isClosingParenthesisFound = false;
            // The predicate accepts characters until it has accepted the first ')' or ','. That
            // character is included, and every later call returns false. Example: fed 'x', ',',
            // 'y' it answers true, true, false.
            Func<char, bool> should_we_expand_more = (char c) =>
            {
                if (isClosingParenthesisFound) { return false; }
                if (c == ')' || c == ',') { isClosingParenthesisFound = true; }
                return true;
            };

            QuickFixHelpers.ExpandBefore(this, qfs, should_we_expand_more);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Messages("Find potentially unintended bool pointer instead of bool in if statement", "Change if condition to use bool value instead of pointer to bool")]
    [Check("bugprone-bool-pointer-implicit-conversion", "Find potentially unintended bool pointer instead of bool in if statement", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Bugprone_Bool_Pointer_Implicit_Conversion : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_Bool_Pointer_Implicit_Conversion(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// This returns the base result unchanged, with no span adjustment for this check.
        /// </summary>
        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("bugprone-inaccurate-erase", "Find incompletely erasing use of the erase() method", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Find incompletely erasing use of the erase() method", "Fix incompletely erasing use of the erase() method")]
    class QuickFix_Bugprone_Inaccurate_Erase : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_Inaccurate_Erase(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            // The span is adjusted first; the base call then produces the returned result.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("bugprone-string-constructor", "Find suspicious string constructors", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Find suspicious string constructors", "Fix suspicious string constructor")]
    class QuickFix_Bugprone_String_Constructor : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_String_Constructor(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            bool isClosingParenthesisFound = false;
            // This is the same closure pattern as in the argument-comment check, but only ')'
            // stops it, so commas are accepted. Example: fed 'a', ',', ')', 'b' it answers true,
            // true, true, false.
            Func<char, bool> should_we_expand_more = (char c) =>
            {
                if (isClosingParenthesisFound) { return false; }
                if (c == ')') { isClosingParenthesisFound = true; }
                return true;
            };

            // Unlike the argument-comment check, this uses ExpandUntil rather than ExpandBefore
            // with its predicate.
            QuickFixHelpers.ExpandUntil(this, qfs, should_we_expand_more);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("bugprone-string-integer-assignment", "Find suspicious assignments of integers to strings", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Find suspicious assignments of integers to strings", "Fix suspicious assignment of an integer to a string")]
    class QuickFix_Bugprone_String_Integer_Assignment : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_String_Integer_Assignment(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Messages("Find potentially unintended semicolon", "Fix potentially unintended semicolon")]
    [Check("bugprone-suspicious-semicolon", "Find potentially unintended semicolon", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Bugprone_Suspicious_Semicolon : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_Suspicious_Semicolon(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    /// <summary>
    /// Both settings default to "Yes", which is index 0 with value "1".
    /// </summary>
    [YesNoCheckConfiguration("WarnOnImplicitComparison", "Warn on implicit comparison", true)]
    [YesNoCheckConfiguration("WarnOnLogicalNotComparison", "Warn on logical not comparison", true)]
    [Check("bugprone-suspicious-string-compare", "Find bug-prone usage of string comparison functions", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Find bug-prone usage of string comparison functions", "Fix bug-prone usage of string comparison function")]
    class QuickFix_Bugprone_Suspicious_String_Compare : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_Suspicious_String_Compare(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("bugprone-swapped-arguments", "Find potentially swapped arguments by looking at implicit conversions", QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Bugprone_Swapped_Arguments : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Bugprone_Swapped_Arguments(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Only a null list stops the rewrite. Otherwise the context is always replaced by a fixed
        /// text, even when the message does not start with "Argument".
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, IPC.QuickFixSketch qfs)
        {
            if (list == null) { return; }

            string msg = char.ToUpper(list[0]) + list.Substring(1);

            if (msg.StartsWith("Argument"))
            {
                // Only the text before the first comma is kept. Example: "argument with implicit
                // conversion from 'int' to 'double', followed by ..." becomes "Potentially swapped
                // arguments: Argument with implicit conversion from 'int' to 'double'".
                msg = "Potentially swapped arguments: " + msg.Substring(0, msg.IndexOf(","));
            }

            list = msg;
            context = "Fix potentially swapped arguments";
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    /// <summary>
    /// UseAssignment defaults to "No", and the check is tagged with minimum version 2015.
    /// </summary>
    [YesNoCheckConfiguration("UseAssignment", "Provide fix-its for literal initializers ( int i = 0; ) used instead of curly braces ( int i{}; )", false)]
    [Check("cppcoreguidelines-pro-type-member-init", "Find manually-defined constructor definitions that do not initialize all fields", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Manually defined constructor does not initialize all fields", "Initialize all fields left in an undefined state by manually-defined constructor")]
    [MinimumVSVersion(2015)]
    class QuickFix_CppCoreGuidelines_Pro_Type_Member_Init : DefaultQuickFix
    {
        #region Public members
        public QuickFix_CppCoreGuidelines_Pro_Type_Member_Init(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    /// <summary>
    /// IgnoreHeaders is a free-text setting whose initial value is empty. DeduplicateFindings
    /// defaults to "Yes" and MissingIncludes to "No".
    /// </summary>
    [TextCheckConfiguration("IgnoreHeaders", "Semicolon-separated list of regexes to disable insertion/removal of header files that match this regex as a suffix", "")]
    [YesNoCheckConfiguration("DeduplicateFindings", "Deduplicate findings for the same symbol", true)]
    [YesNoCheckConfiguration("MissingIncludes", "Check missing includes", false)]
    [Check("misc-include-cleaner", "Check for unused and missing includes", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Misc_Include_Cleaner : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Misc_Include_Cleaner(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Here the prefix tests run on the original, uncapitalized text, and only the "included"
        /// branch capitalizes the message.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, IPC.QuickFixSketch qfs)
        {
            if (list == null) { return; }
            if (context == null) { return; }

            string msg = list;
            string ctx = context;

            if (msg.StartsWith("included"))
            {
                msg = char.ToUpper(list[0]) + list.Substring(1);
                // Example: context "included header foo.h is not used directly" becomes "Remove
                // included header foo.h", cut at the first " is".
                ctx = "Remove " + context.Substring(0, context.IndexOf(" is"));
            }
            else if (msg.StartsWith("no"))
            {
                // Findings starting with "no" keep their wording; both texts only gain a "Warning:
                // " prefix.
                msg = "Warning: " + list;
                ctx = "Warning: " + context;
            }

            list = msg;
            context = ctx;
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            // The first TryGetValue always overwrites this "0" seed. If both keys are missing the
            // value ends up null, which the later test treats the same as "0".
            string missing_includes = "0";

            // NOTE: Remove "no header providing ... is directly included" finding if "MissingIncludes" CT option is disabled

            if (!qfs.parent.data.checker_options.TryGetValue("misc-include-cleaner.VA.MissingIncludes", out missing_includes))
            {
                // The plain clang-tidy key is read only when the VA-prefixed key is absent, so the
                // VA setting wins when both exist.
                qfs.parent.data.checker_options.TryGetValue("misc-include-cleaner.MissingIncludes", out missing_includes);
            }

            // The base runs first. The filter below can only turn a true result into false, never
            // the reverse.
            bool result = base.PostprocessClangTidyData(qfs);

            if (result == true)
            {
                // Any value other than blank or "0", such as "1", keeps every finding.
                if (string.IsNullOrWhiteSpace(missing_includes) || missing_includes == "0")
                {
                    // Only the first action's message is examined. The result becomes false only
                    // when that message both starts with "no header providing" and ends with "is
                    // directly included".
                    if (qfs?.Actions != null
                    && qfs?.Actions.Count > 0
                    && qfs?.Actions[0].Message.StartsWith("no header providing") == true
                    && qfs?.Actions[0].Message.EndsWith("is directly included") == true)
                    {
                        result = false;
                    }
                }
            }

            return result;
        }
        #endregion
    }

    [Messages("Optimize call to std::string::find() to use single character literal", "Use single character literal")]
    [Check("performance-faster-string-find", "Optimize call to std::string::find() to use single character literal", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Performance_Faster_String_Find : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Performance_Faster_String_Find(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("performance-inefficient-algorithm", "Standard algorithm can be replaced by container's more efficient implementation", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Standard algorithm can be replaced by container's more efficient implementation", "Replace with container algorithm implementation")]
    class QuickFix_Performance_Inefficient_Algorithm : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Performance_Inefficient_Algorithm(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion
    }

    [Check("modernize-deprecated-headers", "Include of deprecated header file can be replaced or removed", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    class QuickFix_Modernize_Deprecated_Headers : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Modernize_Deprecated_Headers(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, IPC.QuickFixSketch qfs)
        {
            // The message is split on single quotes, so quoted header names land at odd indexes.
            // Example: "inclusion of deprecated C++ header 'stdlib.h'; consider using 'cstdlib'
            // instead" splits into five parts, with "stdlib.h" at 1 and "cstdlib" at 3.
            if (list.IndexOf("consider using") != -1)
            {
                var q = list.Split('\'');
                if (q.Length == 5)
                {
                    string old_h = q[1];
                    string new_h = q[3];
                    list = "Inclusion of deprecated header file '" + old_h + "' can be replaced with '" + new_h + "'";
                    context = "Replace with '" + new_h + "'";
                    return;
                }
            }
            else if (list.IndexOf("consider removing") != -1)
            {
                var q = list.Split('\'');
                // A removal message quotes one name and so splits into three parts. Any other part
                // count, or a message with neither phrase, leaves both strings as they arrived.
                if (q.Length == 3)
                {
                    string old_h = q[1];
                    list = "Remove deprecated header file '" + old_h + "'";
                    context = "Remove header '" + old_h + "'";
                    return;
                }
            }
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            // The span is first grown to the whole identifier and then by the ".h" pattern below,
            // both before the base call.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            QuickFixHelpers.ExpandToRegex(this, qfs, match_h_extension.Value);
            return base.PostprocessClangTidyData(qfs);
        }
        #endregion

        #region Internal static members
        /// <summary>
        /// Matches ".h" immediately followed by '&gt;' or '"'. The regex is built and compiled
        /// once, on first use, and shared by all instances.
        /// </summary>
        internal static readonly System.Lazy<Regex> match_h_extension = new System.Lazy<Regex>(
            () =>
            new Regex(@"\.h[>""]", RegexOptions.ExplicitCapture | RegexOptions.Compiled)
        );
        #endregion
    }

    /// <summary>
    /// MinConfidence is a three-choice setting built from the separate option attributes by
    /// matching name, with "reasonable" as the default. VA.PreferType is a yes/no setting
    /// defaulting to "Yes", and the check carries minimum version 2012.
    /// </summary>
    [CheckConfiguration("MinConfidence", "Set minimum required confidence level")]
    [CheckOption("MinConfidence", "Risky: expression is more complex than just a reference", "risky")]
    [DefaultCheckOption("MinConfidence", "Reasonable: loop calls .end() or .size() after each iteration", "reasonable")]
    [CheckOption("MinConfidence", "Safe: loop not considered risky or reasonable", "safe")]
    [YesNoCheckConfiguration("VA.PreferType", "Prefer type (instead of auto) if iterator has alias var", @default: true)]
    [Check("modernize-loop-convert", "For loop can be converted to range-based loop", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("For loop can be converted to range-based loop", "Convert to range-based loop")]
    [MinimumVSVersion(2012)]
    class QuickFix_Modernize_Loop_Convert : DefaultQuickFix
    {
        #region Public members
        public QuickFix_Modernize_Loop_Convert(IPC.QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs)
        {
            // This applies only when there is exactly one action with at least two replacements;
            // the second replacement is the one examined.
            if (Actions.Count == 1 && Actions[0].Replacements.Count >= 2)
            {
                Replacement r = Actions[0].Replacements[1];

                // An empty replacement text means the range is being deleted.
                if (r.Text == "")
                {
                    // Any exception in this block is swallowed and the replacement is left as it
                    // was; the base call below still runs. One example is a search range that
                    // would start before the beginning of the buffer.
                    try
                    {
                        // String.LastIndexOf(';', start, count) scans backward from r.start over
                        // r.length characters. Example: r.start 40 and r.length 10 search indexes
                        // 31 to 40. A ';' at 35 makes the regex test indexes 35 to 49, a length of
                        // 40 + 10 - 35 = 15.
                        int semi = qfs.TextBuffer.LastIndexOf(';', r.start, r.length);
                        // ExpandEndingSpaces runs either when no semicolon was found, or when the
                        // text from that semicolon to the end of the replaced range is the
                        // semicolon followed only by whitespace.
                        if (semi == -1 || (semi != -1 && match_var_declaration.Value.Match(qfs.TextBuffer, semi, (r.start + r.length - semi)).Success))
                        {
                            QuickFixHelpers.ExpandEndingSpaces(r, qfs);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return base.PostprocessClangTidyData(qfs);
        }

        /// <summary>
        /// This check's actions use the nested type below, so each replacement they apply passes
        /// through its rewrite hook.
        /// </summary>
        protected override IQuickFixAction CreateQuickFixAction(IPC.QuickFixActionSketch qfas, QuickFixCT qf)
        {
            return new QuickFixAction_Modernize_Loop_Convert_Default(qfas, qf);
        }
        #endregion

        #region Private static members
        static readonly System.Lazy<Regex> match_var_declaration = new System.Lazy<Regex>(
            () =>
            new Regex(@";[ \t\n\r]+$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)
        );
        #endregion

        #region QuickFixAction_Modernize_Loop_Convert_Default class
        class QuickFixAction_Modernize_Loop_Convert_Default : QuickFixActionCT
        {
            #region Public members
            public QuickFixAction_Modernize_Loop_Convert_Default(IPC.QuickFixActionSketch qfas, QuickFixCT qf)
                : base(qfas, qf)
            {

            }

            /// <summary>
            /// The rewrite works on a local copy and is written back only if non-blank. On any
            /// exception the original replacement is kept, and the base hook is always called with
            /// whatever replacement results.
            /// </summary>
            protected override bool OnBeforeApplyReplacement(IApplyFixesState state, Replacement r, ref string replacement)
            {
                try
                {
                    // Deletes every '(' whose next non-whitespace character is ':'; other text
                    // passes through unchanged.
                    string text = match_brace_regex.Value.Replace(replacement, "");

                    // The pattern needs the text to start with '(' and a value_type of
                    // std::_Simple_types or _List/_Tree_simple_types, optionally reached through a
                    // list, vector or tree iterator. It captures the element type, an optional
                    // "_const", any '&' and the remainder.
                    Match m = match_primitive_type_container_value_type.Value.Match(text);
                    if (m?.Success == true)
                    {
                        string type = m.Groups["type"].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(type))
                        {
                            bool is_const = m.Groups["const"].Success;
                            bool is_ref = m.Groups["ref"].Success;

                            // Example:
                            // "(std::_Vector_const_iterator<std::_Vector_val<std::_Simple_types<int>>>::value_type
                            // & x : v)" gives type "int", with const and ref both matched, and
                            // becomes "(const int & x : v)".
                            text = "(" + type;
                            // const is kept only together with a reference. A const iterator with
                            // no '&' gives a plain "(int" followed by the rest.
                            if (is_const && is_ref)
                            {
                                text = "(const " + type;
                            }
                            if (is_ref)
                            {
                                text += m.Groups["ref"].Value;
                            }

                            text += m.Groups["rest"].Value;
                        }
                    }

                    // Each pair replaces every occurrence of its first string with its second, in
                    // list order, so spelled-out basic_string types collapse to std::string or
                    // std::wstring.
                    foreach (var v in string_replacements)
                    {
                        text = text.Replace(v.Item1, v.Item2);
                    }

                    // A blank result, such as one from an empty replacement, leaves the incoming
                    // replacement untouched.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        replacement = text;
                    }
                }
                catch
                {
                }
                return base.OnBeforeApplyReplacement(state, r, ref replacement);
            }
            #endregion

            #region Private static members
            private static readonly System.Lazy<Regex> match_brace_regex = new System.Lazy<Regex>(
                () =>
                new Regex(@"\((?=\s*:)", RegexOptions.Compiled)
            );

            private static readonly System.Lazy<Regex> match_space_regex = new System.Lazy<Regex>(
                () =>
                new Regex(@"(?<=\(\s*auto\s*&)\s*", RegexOptions.Compiled)
            );

            private static readonly System.Lazy<Regex> match_primitive_type_container_value_type = new System.Lazy<Regex>(
                () =>
                new Regex(@"^\(\s*(std::_(List|Vector|Tree)(?<const>_const)?_iterator<std::_(List|Vector|Tree)_val<)?std::(_List|_Tree)?_[Ss]imple_types<(?<type>[^>]+)>\s*(>\s*>)?::value_type(?<ref>\s*&)?(?<rest>.*)", RegexOptions.ExplicitCapture | RegexOptions.Compiled)
            );

            /// <summary>
            /// Each pair is (full spelling, short name). Both the allocator-qualified forms and the
            /// single-argument forms are covered, for char and for wchar_t.
            /// </summary>
            private static readonly System.Collections.Generic.List<Tuple<string, string>> string_replacements = new System.Collections.Generic.List<Tuple<string, string>>()
            {
                new Tuple<string, string>(
                    "std::basic_string<char, std::char_traits<char>, std::allocator<char>>",
                    "std::string"
                ),
                new Tuple<string, string>(
                    "std::basic_string<wchar_t, std::char_traits<wchar_t>, std::allocator<wchar_t>>",
                    "std::wstring"
                ),
                new Tuple<string, string>(
                    "std::basic_string<char>",
                    "std::string"
                ),
                new Tuple<string, string>(
                    "std::basic_string<wchar_t>",
                    "std::wstring"
                )
            };
            #endregion
        }
        #endregion
    }
}
