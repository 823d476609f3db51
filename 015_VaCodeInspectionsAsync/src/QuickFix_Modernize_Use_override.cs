/*
 * Adapts modernize-use-override findings and applies a 'virtual' policy read from the checker
 * options. ChangeMessageText rewrites redundant-specifier messages from their quoted words and
 * marks a lone redundant 'virtual' through qfs.userdata. PostprocessClangTidyData may drop a
 * leading 'virtual' deletion or insert 'virtual ', then runs the base. In remove mode it discards
 * a fix that carries that mark, so the mark only counts if ChangeMessageText ran on the sketch
 * first.
 */
using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2012)]
    [DefaultCheckOption("VA.VirtualHandling", "Removed if present", "remove")]
    [TextCheckConfiguration("OverrideSpelling", "Override macro name", "")]
    [Check("modernize-use-override", "Overriding function without 'override' specifier",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [YesNoCheckConfiguration("AllowOverrideAndFinal", "Allow override and final", false)]
    [CheckOption("VA.VirtualHandling", "Left unchanged", "keep")]
    [CheckOption("VA.VirtualHandling", "Inserted if missing", "insert")]
    [CheckConfiguration("VA.VirtualHandling", "'virtual' keyword should be")]
    [YesNoCheckConfiguration("IgnoreDestructors", "Ignore destructors", false)]
    [YesNoCheckConfiguration("IgnoreTemplateInstantiations", "Ignore template instantiations", false)]
    internal class QuickFix_Modernize_Use_Override : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Override(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if(list.IndexOf("redundant", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                // The '_' padding keeps the text before the first quote at index 0 even when the
                // message begins with a quote, so odd indices hold quoted words. Example:
                // ''virtual' is redundant since the function is already declared 'override''
                // splits into 5 parts and gives 'Remove redundant 'virtual''.
                string[] quotecomponents = ("_" + list + "_").Split(new char[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
                // Seven or more parts mean at least three quoted words, as in ''virtual' and
                // 'override' are redundant since the function is already declared 'final''; the
                // first two are named.
                if(quotecomponents.Length >= 7)
                {
                    list = "Remove redundant '" + quotecomponents[1] + "' and '" + quotecomponents[3] + "'";
                    context = "Remove '" + quotecomponents[1] + "' and '" + quotecomponents[3] + "'";
                }
                else if(quotecomponents.Length >= 5)
                {
                    list = "Remove redundant '" + quotecomponents[1] + "'";
                    context = "Remove '" + quotecomponents[1] + "'";
                    if (quotecomponents[1] == "virtual")
                    {
                        // Only this single-word case sets the mark that is checked after the base
                        // call in remove mode.
                        qfs.userdata = true; // mark with virtual
                    }
                }
            }
            else
            {
                list = "Override function without 'override' specifier";
                context = "Add 'override'";
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "qfs")]
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // The VA-prefixed key wins, and the plain key is read only as a fallback. If both are
            // missing, the value stays null and behaves like 'keep'.
            if (!qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VA.VirtualHandling", out string virtual_handling))
            {
                qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VirtualHandling", out virtual_handling);
            }

            // delete a "virtual" keyword at the start
            bool virtual_keyword_explicitly_removed = false;
            bool is_remove = false;
            switch (virtual_handling ?? "")
            {
                default:
                case "keep":
                    break;
                case "remove":
                    is_remove = true;
                    // Only a single action is examined; a first replacement with empty text whose
                    // covered text trims to 'virtual' is taken out of that action's list.
                    if (this.Actions.Count == 1 && this.Actions[0].Replacements.Count >= 1)
                    {
                        Replacement first_replacement = this.Actions[0].Replacements[0];
                        if (first_replacement.Text == "" &&
                            QuickFixHelpers.GetText(first_replacement, qfs).Trim() == "virtual")
                        {
                            this.Actions[0].Replacements.RemoveAt(0);
                            virtual_keyword_explicitly_removed = true;
                        }
                    }
                    break;
                case "insert":
                    break;
            }

            // insert a "virtual" keyword at the start
            if ((virtual_handling ?? "") == "insert" && !virtual_keyword_explicitly_removed)
            {
                // Skipped when the fix text already starts with 'virtual', compared ignoring case.
                if (!QuickFixHelpers.GetText(this, qfs).StartsWith("virtual", StringComparison.CurrentCultureIgnoreCase))
                {
                    // A one-character range at the trigger start is grown backward under a
                    // predicate that rejects '\n' and '\r', then trimmed of leading spaces and
                    // tabs. The zero-length 'virtual ' insertion is placed at that range's start.
                    Range virtual_insertion_range = new Range(qfs.pendingTriggerSpan.start, 1);
                    QuickFixHelpers.ExpandBeginningUntil(virtual_insertion_range, qfs, (c) => { return c != '\n' && c != '\r'; });
                    QuickFixHelpers.TrimStart(virtual_insertion_range, qfs, " \t");
                    this.Actions[0].Replacements.Insert(0, new Replacement(new ReplacementSketch()
                    {
                        Text = "virtual ",
                        pendingSpan = new TrackingSpanData(virtual_insertion_range.start, 0, 0)
                    }, this.Actions[0]));
                }
            }
           
            bool rc = base.PostprocessClangTidyData(qfs);
            // Only a successful base run in remove mode checks the mark; a marked fix is then
            // removed with reason 'remove_virtual'.
            if(rc && is_remove)
            {
                object udata = qfs.userdata;
                if (udata is bool && ((bool)udata) == true)
                {
                    return RemoveFix(qfs, "remove_virtual");
                }
            }
            return rc;
        }
    }
} // namespace TelvoVan.VaCodeInspections
