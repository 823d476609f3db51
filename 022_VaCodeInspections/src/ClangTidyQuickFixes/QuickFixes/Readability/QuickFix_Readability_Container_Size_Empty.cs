/*
 * Registers the readability-container-size-empty check as a dimmed hint. It rewrites the message
 * based on what follows the phrase "instead of ". Post-processing widens the range to the modified
 * span, then narrows it to the size call when a regex finds one.
 */
using System;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("readability-container-size-empty", "Check emptiness with empty() instead of size()",
    DefaultSet = HardcodedSets.VADefault, Level = QuickFixLevel.HintDimmed, Category = QuickFixCategory.BestPractices)]
  class QuickFix_Readability_Container_Size_Empty : DefaultQuickFix
  {
    public QuickFix_Readability_Container_Size_Empty(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    // changes text of notification message
    protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
    {
      string searchFor = "instead of ";
      string message = "Check emptiness with empty()";
      int pos = list.IndexOf(searchFor);
      if (pos != -1)
      {
        // Only the first "instead of " counts, and the rest of the message must match a case
        // exactly. For example, "... instead of 'size'" becomes "Check emptiness with empty()
        // instead of size()", and any other tail gives the plain message.
        switch (list.Substring(pos + searchFor.Length))
        {
          case "\'size\'": list = message + " instead of size()"; break;
          case "comparing to an empty object": list = message + " instead of comparison to empty object"; break;
          default: list = message; break;
        }
      }
      else
        list = message;


      context = "Convert to empty()";
    }

    /// <summary>
    /// Matches only the word size that comes after '.' or '-&gt;' and is followed by an empty
    /// argument list, with spaces or tabs allowed between these parts. In "v.size()" the match is
    /// the four letters at offset 2. The regex is static and lazy, so it is built once and shared
    /// by all instances.
    /// </summary>
    protected static readonly Lazy<Regex> match_size = new Lazy<Regex>(() => new Regex(@"(?<=(\.|->)[ \t]*)size(?=[ \t]*\([ \t]*\))",
      RegexOptions.Compiled | RegexOptions.ExplicitCapture));
    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

      IRange range = QuickFixHelpers.MatchRegex(this, qfs, match_size.Value);
      // When the regex does not match, the range stays as ExpandToModifiedSpan left it.
      if (range != null)
      {
        set_range(range);
      }

      return base.PostprocessClangTidyData(qfs);
    }
  }
}
