using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections
{
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Editor;
  using VaCodeInspections.IPC;

  /// <summary>
  /// A set of changes to implement a quick action
  /// </summary>
  internal class QuickFixActionCT : IQuickFixAction
  {
    /// <summary>Replacements to be made by the Replacement action</summary>
    public virtual List<Replacement> Replacements { get; private set; } = new List<Replacement>();
    /// <summary>Replacements to be made by the features like include/remove action</summary>
    public virtual List<Replacement> Replacements_new { get; set; } = new List<Replacement>();

    public QuickFixActionCT(QuickFixActionSketch qfas, QuickFixCT fix)
    {
      Fix     = fix;
      Message = qfas.Message;

      foreach (ReplacementSketch sketch_r in qfas.Replacements)
        Replacements.Add(new Replacement(sketch_r, this));

      foreach (ReplacementSketch sketch_r in qfas.Replacements_new)
        Replacements_new.Add(new Replacement(sketch_r, this));

      // token at this level is purely diagnostic - which action was executed?
      Replacements_new__token = qfas.Replacements_new__token;
    }
    public bool PostprocessClangTidyData(QuickFixActionSketch qfas)
    {
      bool  validity = true;

      return validity;
    }

    /// <remarks>
    ///     <para>
    ///         As a part of the implementation of <code>Apply()</code> OnBeforeApplyReplacements() can be overridden. In the override of
    ///         the function you have the ability to manipulate the replacements; you can even create new ones (<seealso cref="List{T}.Add"/>).
    ///     </para>
    /// </remarks>
    ///
    /// <param name="state">The state of the editor at the time of application</param>
    /// <param name="replacements">
    ///   Pass a modified <seealso cref="List{T}"/> with the <see cref="Replacement"/> you want to be made.
    /// </param>
    protected virtual void      OnBeforeApplyReplacements(IApplyFixesState state, ref List<Replacement> replacements) {}
    /// <summary>
    ///   This function is invoked by <see cref="Apply(IApplyFixesState)"/> on every <see cref="Replacement"/> being made.
    /// </summary>
    /// <param name="state">
    ///   The state of the Editor at the time of invokation
    /// </param>
    /// <param name="r">
    ///   The replacement being made
    /// </param>
    /// <param name="replacement">
    ///   The text that will replace the text in <code>r</code>
    /// </param>
    /// <returns>
    ///   The return value decides if the change will be carried out.
    /// </returns>
    /// <remarks>
    ///   <para>
    ///     Return false from this if the replacement needs a more complex treatment.
    ///   </para>
    /// </remarks>
    protected virtual bool      OnBeforeApplyReplacement(IApplyFixesState state, Replacement r, ref string replacement)
    {
      return true;
    }
    protected virtual void      OnAfterApplyReplacement(IApplyFixesState state, Replacement r) {}
    protected virtual void      OnAfterApplyReplacements(IApplyFixesState state, List<Replacement> replacements) {}

    public class ApplyFixesState : IApplyFixesState, IDisposable
    {
      public ApplyFixesState(ITextView textview, ITextBuffer textbuffer)
      {
        this.textview   = textview;
        this.buffer     = textbuffer;

        edit            = buffer.CreateEdit();
      }

      public void Cancel()
      {
        if (edit != null)
        {
          edit.Dispose();
          edit = null;
        }
        buffer = null;
      }

      // We expect this to be called from a using statement
      public void Dispose()
      {
        if (edit != null)
          try
          {
            // Make the replacements
            ITextSnapshot   new_snapshot  = edit.Apply();

            // Try to position the cursor if necessary
            try
            {
              if (applied_fixes_counter == 1 && position_cursor != null)
                position_cursor(new_snapshot);
            }
            catch (Exception) { /* It's not so bad if we couldn't set the cursor */ }

            // Notify the buffer result listeners that something major happened
            using (BufferListener bufferListener  = BufferListener.AcquireFor(buffer))
              bufferListener?.NotifyResultsModified(null);

            // Handle any include files that applying fixes require
            if (this.includes.Count > 0)
            {
              var vsp = DradaVia.VisualAssist.Interop.VaManagedService.Get();

              foreach (string file in this.includes)
                vsp.AddInclude(file);
            }
          }
          catch (Exception) {}

        Cancel();
      }

      public virtual ITextView textview        { get; set; }
      public virtual ITextBuffer buffer        { get; set; }
      public virtual ITextEdit edit            { get; set; }

      public virtual int    applied_fixes_counter { get; set; }
      public virtual Action<ITextSnapshot> position_cursor { get; set; }

      public virtual List<string>               includes { get; private set; } = new List<string>();
      public virtual Dictionary<string, object> vars     { get; private set; } = new Dictionary<string, object>();
    };


    /// <exception cref="ReadOnlyRegionException">
    ///   The buffer is read only, or edits are being made to the buffer outside of a read-only region.
    /// </exception>
    public void Apply(ITextView textview)
    {
      using (var state = new ApplyFixesState(textview, Fix.TriggerSpan.TextBuffer))
        Apply((IApplyFixesState) state);
    }

    /// <summary>
    ///     Carry out the quick fix on the ITextBuffer <code>buffer</code>.
    /// </summary>
    /// <exception cref="ReadOnlyRegionException">
    ///   The buffer is read only, or edits are being made to the buffer outside of a read-only region.
    /// </exception>
    public void Apply(IApplyFixesState state)
    {
      QuickFixCT fix = (QuickFixCT) Fix;

      // Carry out the Fix
      if (fix.TriggerSpan == null)
        return;

      // Perform the Replacements with a caret position following the first replacement
      int? start_index = null;
      int inserted_at_beginning_of_file = 0;

      List<Replacement> replacements = this.Replacements;

      this.OnBeforeApplyReplacements(state, ref replacements); // Maybe a large change to replacements is in order - might involve adding more replacements

      // Apply all the replacements
      foreach (Replacement replacement in replacements)
      {
        if (replacement.Span == null)
          break;

        string text = replacement.Text;

        if (this.OnBeforeApplyReplacement(state, replacement, ref text) == false)
          continue;

        SnapshotSpan              s           = replacement.Span.GetSpan(state.edit.Snapshot);

        if ((int) s.Start > 0 || s.Length > 0)
          start_index = Math.Min((int) s.Start, start_index ?? int.MaxValue);
        else
          inserted_at_beginning_of_file += text.Length;

        // Perform an edit according to the replacement
        state.edit.Replace(s.Span, text);

        this.OnAfterApplyReplacement(state, replacement);
      }

      fix.Valid = false; // This fix cannot be applied any more - a new scan is needed.

      // Prepare to position the cursor
      state.applied_fixes_counter += 1;

      // This is used as a continuation of the editat hadn for applying Replacements
      this.OnAfterApplyReplacements(state, replacements);

      // Finally we need to position the cursor - we do so on the editor's thread
      state.position_cursor = ts =>
      {
        if (fix.CursorAction == CursorActions.to_the_left)
          if (start_index != null)
             state?.textview?.Caret?.MoveTo(new SnapshotPoint(ts, (int)start_index + inserted_at_beginning_of_file));
      };
    }

    /// <summary>
    ///   Are the two actions related?
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         If two actions of the same type are found on the same line, where
    ///         <code>OnActionDiscoveredAgain(IQuickFixAction action)</code> has
    ///         <code>WantToMerge()</code> return true upon discovering a subsequent <code>Replacement</code>, that
    ///         <code>Replacement</code> will be added to the old <code>IQuickFixAction</code> instead of creating a new one.
    ///     </para>
    /// </remarks>
    public virtual bool WantToMerge(IQuickFixAction with, IApplyFixesState state) { return false; }

    //
    // IQuickFixAction implementation
    //
    public virtual IQuickFix Fix { get; private set; }
    public virtual string    Message { get; set; }

    // Clang-tidy changes
    public virtual int Replacements_new__token { get; protected set; }

  }
}
