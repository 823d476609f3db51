/*
 * Declares the cppcoreguidelines-pro-type-member-init check with its messages, one yes/no setting
 * and a minimum Visual Studio version. Post-processing is delegated unchanged to DefaultQuickFix.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Reported at Warning level, higher than the sibling checks; UseAssignment is off by default,
    /// and 2015 is the minimum Visual Studio version.
    /// </summary>
    [MessagesAttribute("Manually defined constructor does not initialize all fields", "Initialize all fields left in an undefined state by manually-defined constructor")]
    [CheckAttribute("cppcoreguidelines-pro-type-member-init", "Find manually-defined constructor definitions that do not initialize all fields",
        level: QuickFixLevel.Warning, QuickFixCategory.BestPractices)]
    [YesNoCheckConfigurationAttribute("UseAssignment", "Provide fix-its for literal initializers ( int i = 0; ) used instead of curly braces ( int i{}; )", false)]
    [MinimumVSVersionAttribute(2015)]
    class QuickFix_CppCoreGuidelines_Pro_Type_Member_Init : DefaultQuickFix
    {
        public QuickFix_CppCoreGuidelines_Pro_Type_Member_Init(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Adds no span adjustment before the base post-processing.
        /// </summary>
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
