/*
 * Adjusts modernize-loop-convert fixes before and while they are applied. PostprocessClangTidyData
 * extends a deleting replacement over trailing whitespace in one case, and CreateQuickFixAction
 * substitutes a nested action. That action rewrites each replacement's text: it strips a
 * parenthesis, collapses iterator value types of containers of simple types to the element type,
 * and shortens spelled-out string types.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;
using static TelvoVan.VaCodeInspections.QuickFixHelpers;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// MinConfidence offers safe, reasonable (the default) and risky; VA.PreferType defaults to on,
    /// and 2012 is the minimum Visual Studio version.
    /// </summary>
    [CheckConfigurationAttribute("MinConfidence", "Set minimum required confidence level")]
    [CheckOptionAttribute("MinConfidence", "Safe: loop not considered risky or reasonable", "safe")]
    [DefaultCheckOptionAttribute("MinConfidence", "Reasonable: loop calls .end() or .size() after each iteration", "reasonable")]
    [CheckOptionAttribute("MinConfidence", "Risky: expression is more complex than just a reference", "risky")]
    [MessagesAttribute("For loop can be converted to range-based loop", "Convert to range-based loop")]
    [CheckAttribute("modernize-loop-convert", "For loop can be converted to range-based loop",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    [MinimumVSVersionAttribute(2012)]
    [YesNoCheckConfigurationAttribute("VA.PreferType", "Prefer type (instead of auto) if iterator has alias var", true)]
    class QuickFix_Modernize_Loop_Convert : DefaultQuickFix
    {
        /// <summary>
        /// A semicolon followed by one or more spaces, tabs or line breaks up to the end of the
        /// examined text.
        /// </summary>
        private static readonly Lazy<Regex> match_var_declaration = new Lazy<Regex>(() => new Regex(@";[ \t\n\r]+$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)); // Declaration can be at end of line followed by whitespace, tabs or newlines

        public QuickFix_Modernize_Loop_Convert(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Only a single action with at least two replacements is handled; the second
            // replacement is the one adjusted.
            if (Actions.Count == 1 && Actions[0].Replacements.Count >= 2)
            {
                Replacement r = Actions[0].Replacements[1];
                // An empty text means this replacement deletes its range.
                if (r.Text == "")
                {
                    try
                    {
                        // A return of -1 means no semicolon was found, which by itself allows the
                        // expansion below.
                        int lastsemicolon = qfs.TextBuffer.LastIndexOf(';', r.start, r.length);

                        // Only if loop removal or there is not another preceding semicolon
                        if (lastsemicolon == -1 || (lastsemicolon != -1 && match_var_declaration.Value.Match(qfs.TextBuffer, lastsemicolon, r.start + r.length - lastsemicolon).Success))
                            QuickFixHelpers.ExpandEndingSpaces(r, qfs); // remedy for position misplace after clang-format formatting
                    }
                    catch { }
                }
            }

            return base.PostprocessClangTidyData(qfs);
        }

        /// <summary>
        /// Returns the nested action, so its OnBeforeApplyReplacement hook runs when each
        /// replacement is applied.
        /// </summary>
        protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
        {
            return new QuickFixAction_Modernize_Loop_Convert_Default(qfas, qf);
        }


        /// <summary>
        /// Rewrites replacement text just before it is applied; it keeps no state beyond its static
        /// patterns.
        /// </summary>
        class QuickFixAction_Modernize_Loop_Convert_Default : QuickFixActionCT
        {
            private static readonly Lazy<Regex> match_brace_regex = new Lazy<Regex>(() => new Regex(@"\((?=\s*:)", RegexOptions.Compiled));         // this regex matches first opening paranthesis in the replacement text ( it must be followed by the `:` operator.
            private static readonly Lazy<Regex> match_space_regex = new Lazy<Regex>(() => new Regex(@"(?<=\(\s*auto\s*&)\s*", RegexOptions.Compiled));
            /// <summary>
            /// Captures the element type from an iterator value_type of a simple-types container,
            /// plus whether the iterator is const, an optional trailing '&amp;', and the rest of
            /// the text.
            /// </summary>
            private static readonly Lazy<Regex> match_primitive_type_container_value_type = new Lazy<Regex>(() => new Regex(@"^\(\s*(std::_(List|Vector|Tree)(?<const>_const)?_iterator<std::_(List|Vector|Tree)_val<)?std::(_List|_Tree)?_[Ss]imple_types<(?<type>[^>]+)>\s*(>\s*>)?::value_type(?<ref>\s*&)?(?<rest>.*)", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
            /// <summary>
            /// Spelled-out char and wchar_t string types mapped to their std::string and
            /// std::wstring names, applied in list order.
            /// </summary>
            private static readonly List<Tuple<string, string>> string_replacements = new List<Tuple<string, string>>()
        {
          Tuple.Create("std::basic_string<char, std::char_traits<char>, std::allocator<char>>", "std::string"),
          Tuple.Create("std::basic_string<wchar_t, std::char_traits<wchar_t>, std::allocator<wchar_t>>", "std::wstring"),
          Tuple.Create("std::basic_string<char>", "std::string"),
          Tuple.Create("std::basic_string<wchar_t>", "std::wstring"),
        };

            public QuickFixAction_Modernize_Loop_Convert_Default(QuickFixActionSketch qfas, QuickFixCT qf) : base(qfas, qf) { }

            /// <summary>
            /// Works on a copy and writes it back only if it is non-blank; on any exception the
            /// original replacement text is passed to the base.
            /// </summary>
            protected override bool OnBeforeApplyReplacement(IApplyFixesState state, Global.Replacement r, ref string replacement)
            {
                try
                {

                    string new_replacement = match_brace_regex.Value.Replace(replacement, ""); // Remove first parantheses 

                    // Add `const type&` iteration statement if range for container of primitive types
                    Match m = match_primitive_type_container_value_type.Value.Match(new_replacement);
                    // E.g.
                    // "(std::_Vector_const_iterator<std::_Vector_val<std::_Simple_types<int>>>::value_type
                    // & x : v)" yields type "int", const and ref " &", and becomes "(const int & x
                    // : v)".
                    if (m?.Success == true)
                    {
                        string type = m.Groups["type"].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(type))
                        {
                            bool const_value = m.Groups["const"].Success;
                            bool reference = m.Groups["ref"].Success;

                            new_replacement = "(" + type; // Added by clang-tidy
                            // "const " is only added when the iterator is const and a reference is
                            // present; a const match without '&' yields just "(int" plus the rest.
                            if (const_value && reference)
                                new_replacement = "(const " + type;      // Added by us
                            if (reference)
                                new_replacement += m.Groups["ref"].Value; // Added by clang-tidy
                            new_replacement += m.Groups["rest"].Value; // Added by clang-tidy
                        }
                    }

                    // Replace container full type with typedef in range for type iteration statement 
                    foreach (Tuple<string, string> typedef in string_replacements)
                    {
                        // Replace swaps every occurrence, including ones nested in template
                        // arguments.
                        new_replacement = new_replacement.Replace(typedef.Item1, typedef.Item2);
                    }

                    // Never replaces the text with an empty or whitespace-only string.
                    if (!string.IsNullOrWhiteSpace(new_replacement))
                        replacement = new_replacement;
                }
                catch { }

                return base.OnBeforeApplyReplacement(state, r, ref replacement);
            }
        }
    };
}
