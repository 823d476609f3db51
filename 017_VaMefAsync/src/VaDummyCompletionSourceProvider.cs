/*
 * Supplies Visual Studio code editors with a completion source that adds a set holding one empty
 * item to each session it augments. The exported provider keeps a single Source per text buffer,
 * and that Source remembers the session it last augmented. When that session is dismissed, the
 * Source undoes the VaPropUtils registration and unsubscribes.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace DradaVia.VisualAssist.LanlaRia {
  [Export(typeof(ICompletionSourceProvider)), ContentType("code")]
  [Name("VA Completion Dummy Provider")]
  [TextViewRole(Microsoft.VisualStudio.Text.Editor.PredefinedTextViewRoles.Editable)]
  [Order(After = "Highest Priority")]
  public sealed class VaDummyCompletionSourceProvider : ICompletionSourceProvider {
    /// <summary>
    /// An empty completion item added to completion sessions
    /// </summary>
    public static Completion DummyItem = new Completion("");

    public ICompletionSource TryCreateCompletionSource (ITextBuffer textBuffer) {
      // The Source is cached in the buffer's property bag, so every session on one buffer shares
      // one instance and its session_ field.
      return textBuffer.Properties.GetOrCreateSingletonProperty<Source>(() => new Source());
    }

    private sealed class Source : ICompletionSource, IDisposable {
      public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
      {
        // When this check fails, the session gets no set and no Dismissed handler.
        if (!VaUtils.IsIntegratedShellActive(true))
          return;

        session_ = session;
        session_.Dismissed += OpenSessionDismissed;

        ITrackingSpan trackingSpan = null;

        var potentialTriggerPoint = session.GetTriggerPoint(session.TextView.TextSnapshot);

        if ( potentialTriggerPoint.HasValue ) {
          // The span has zero length at the trigger point; EdgeInclusive lets it grow as text is
          // typed at its edges.
          trackingSpan = session.TextView.TextSnapshot.CreateTrackingSpan(potentialTriggerPoint.Value, 0, SpanTrackingMode.EdgeInclusive);
          completionSets.Add(new CompletionSet("VaEmptySource", "VaEmptySource", trackingSpan, new[] {DummyItem}, null));
          VaPropUtils.AddItemToCollapse(session, DummyItem);
        }
      }

      void OpenSessionDismissed (object sender, EventArgs e) {
        Dispose();
      }

      /// <summary>
      /// The null check makes repeated calls harmless, since the first call clears session_.
      /// </summary>
      public void Dispose() {
        if ( session_ != null ) {
          VaPropUtils.RemoveItemToCollapse(session_);
          session_.Dismissed -= OpenSessionDismissed;
          session_ = null;
        }
      }

      private ICompletionSession session_;
    }
  }
}
