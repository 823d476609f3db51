/*
 * Adapts the modernize-use-override clang-tidy check, with an option for handling 'virtual'.
 * Message rewriting pulls the quoted keywords out of clang-tidy's text and records a lone
 * redundant 'virtual' in qfs.userdata. Post-processing drops or inserts a 'virtual' edit according
 * to the option, and after the base call it reads that flag to decide whether to remove the fix.
 */
using System;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-override", "Overriding function without 'override' specifier", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[CheckConfiguration("VA.VirtualHandling", "'virtual' keyword should be")]
	[CheckOption("VA.VirtualHandling", "Left unchanged", "keep")]
	[CheckOption("VA.VirtualHandling", "Inserted if missing", "insert")]
	[DefaultCheckOption("VA.VirtualHandling", "Removed if present", "remove")]
	[YesNoCheckConfiguration("IgnoreDestructors", "Ignore destructors", false)]
	[YesNoCheckConfiguration("IgnoreTemplateInstantiations", "Ignore template instantiations", false)]
	[YesNoCheckConfiguration("AllowOverrideAndFinal", "Allow override and final", false)]
	[TextCheckConfiguration("OverrideSpelling", "Override macro name", "")]
	[MinimumVSVersion(2012)]
	class QuickFix_Modernize_Use_Override : DefaultQuickFix {

		public QuickFix_Modernize_Use_Override(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs) {
			if(list.IndexOf("redundant", StringComparison.InvariantCultureIgnoreCase) != -1) {
				// The underscores keep the outer pieces non-empty, so quoted words sit at odd
				// indexes. For example, "a 'x' b 'y' c" splits into five parts with x at index 1;
				// seven or more parts name two words.
				string[] parts = ("_" + list + "_").Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
				if(parts.Length >= 7) {
					list = "Remove redundant '" + parts[1] + "' and '" + parts[3] + "'";
					context = "Remove '" + parts[1] + "' and '" + parts[3] + "'";
				} else if(parts.Length >= 5) {
					list = "Remove redundant '" + parts[1] + "'";
					context = "Remove '" + parts[1] + "'";
					// A lone redundant 'virtual' is flagged so that post-processing can remove the
					// fix when virtual is kept or inserted.
					if(parts[1] == "virtual") {
						qfs.userdata = true;
					}
				}
			} else {
				list = "Override function without 'override' specifier";
				context = "Add 'override'";
			}
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			string virtual_handling;
			// The VA-prefixed option is read first and the plain one second; when neither is
			// present, the null value falls into the 'remove' branch.
			if(!qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VA.VirtualHandling", out virtual_handling)) {
				qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VirtualHandling", out virtual_handling);
			}
			bool virtual_removed = false;
			bool virtual_applied = false;
			switch(virtual_handling ?? "") {
			default:
			case "remove":
			break;
			// For keep or insert, a leading empty-text replacement over the word 'virtual' deletes
			// the keyword, so that replacement is dropped.
			case "keep":
			case "insert":
			virtual_applied = true;
			if(this.Actions.Count == 1 && this.Actions[0].Replacements.Count >= 1) {
				Replacement rp = this.Actions[0].Replacements[0];
				if(rp.Text == "" && QuickFixHelpers.GetText(rp, qfs).Trim() == "virtual") {
					this.Actions[0].Replacements.RemoveAt(0);
					virtual_removed = true;
				}
			}
			break;
			}
			if((virtual_handling ?? "") == "insert" && !virtual_removed && !QuickFixHelpers.GetText(this, qfs).StartsWith("virtual", StringComparison.CurrentCultureIgnoreCase)) {
				// From the trigger position the span widens back to the line start, and its
				// leading spaces and tabs are trimmed, so 'virtual ' is inserted at the first
				// non-blank character.
				var span = new Range(qfs.pendingTriggerSpan.start, 1);
				QuickFixHelpers.ExpandBeginningUntil(span, qfs, ch => ch != '\n' && ch != '\r', null);
				QuickFixHelpers.TrimStart(span, qfs, " \t");
				this.Actions[0].Replacements.Insert(0, new Replacement(new ReplacementSketch {
					Text = "virtual ",
					pendingSpan = new TrackingSpanData(span.start, 0, 0),
				}, this.Actions[0]
				));
			}
			bool result = base.PostprocessClangTidyData(qfs);
			// When virtual is kept or inserted and the message step flagged a lone virtual
			// removal, the fix is removed instead of returned.
			if(result && virtual_applied) {
				bool remove_virtual;
				if(qfs.userdata is bool && (remove_virtual = (bool)qfs.userdata)) {
					return RemoveFix(qfs, "remove_virtual");
				}
			}
			return result;
		}
	}
}
