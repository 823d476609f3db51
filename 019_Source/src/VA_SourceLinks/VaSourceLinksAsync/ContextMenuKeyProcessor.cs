/*
 * Intercepts the Apps (context-menu) key in a text view and, when the caret sits inside a LinkTag
 * span, runs that tag's context action instead of letting the key through. Key down only claims
 * the key and sets a flag. Key up, seeing that flag, passes the key args to the first tag under
 * the caret, runs ExecuteContext, then clears the args again. A static field points at the
 * processor whose view last gained aggregate focus, so GetActive returns the focused view's
 * processor. Closing the view unhooks the events and disposes the tag aggregator.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Windows.Input;

namespace DradaVia.SourceLinks
{
    internal class ContextMenuKeyProcessor : KeyProcessor
    {
        private IWpfTextView view;
        private ITagAggregator<LinkTag> buttonTagAggregator;

        /// <summary>
        /// Set when a key down on a link was swallowed; key up acts only when it is set, so a key
        /// up without its matching key down passes through to base.
        /// </summary>
        private bool onAppKey;

        /// <summary>
        /// Shared by all processors; holds the one whose view last gained aggregate focus, or null
        /// after that view loses focus or closes.
        /// </summary>
        private static ContextMenuKeyProcessor instance;

        public ContextMenuKeyProcessor(IWpfTextView textView, ITagAggregator<LinkTag> bta)
        {
            this.view = textView;
            this.view.Closed += KeyDispose;
            this.view.GotAggregateFocus += OnGotAggregateFocus;
            this.view.LostAggregateFocus += OnLostAggregateFocus;
            this.buttonTagAggregator = bta;
            // A view that already has focus when this is created raises no GotAggregateFocus, so
            // the shared instance is claimed here.
            if (this.view.HasAggregateFocus)
                instance = this;
        }

        private void KeyDispose(object sender, EventArgs e)
        {
            // The shared pointer is cleared only if it still refers to this processor, so a
            // processor in another view that has since taken focus stays active.
            if (instance == this)
                instance = null;
            if (this.view != null)
            {
                this.view.GotAggregateFocus -= OnGotAggregateFocus;
                this.view.LostAggregateFocus -= OnLostAggregateFocus;
                this.view.Closed -= KeyDispose;
                this.view = null;
            }
            if (this.buttonTagAggregator != null)
            {
                this.buttonTagAggregator.Dispose();
                this.buttonTagAggregator = null;
            }
        }

        public override void PreviewKeyDown(System.Windows.Input.KeyEventArgs args)
        {
            if (AstHost.s() && _doOnKeyEvent(args))
            {
                foreach (var tagSpan in GetCaretTags())
                {
                    // Any non-null tag under the caret is enough to claim the key; the action
                    // itself waits for key up.
                    if (tagSpan != null)
                    {
                        args.Handled = true;
                        onAppKey = true;
                        return;
                    }
                }
            }
            base.PreviewKeyDown(args);
            return;
        }

        public override void PreviewKeyUp(System.Windows.Input.KeyEventArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread("PreviewKeyUp");

            if (AstHost.s() && _doOnKeyEvent(args) && onAppKey)
            {
                onAppKey = false;
                foreach (var tagSpan in GetCaretTags())
                {
                    if (tagSpan != null)
                    {
                        var obj = tagSpan.Tag;
                        obj.SendEvent(args);
                        obj.ExecuteContext();
                        // The args are cleared after the action so the link does not keep this key
                        // event past the call.
                        obj.SendEvent(null);

                        args.Handled = true;
                        return;
                    }
                }
            }
            base.PreviewKeyUp(args);
            return;
        }

        private bool _doOnKeyEvent(System.Windows.Input.KeyEventArgs keyEventArgs)
        {
            return keyEventArgs.Key == Key.Apps;
        }

        internal static ContextMenuKeyProcessor GetActive()
        {
            return instance;
        }

        private void OnLostAggregateFocus(object sender, EventArgs e)
        {
            if (instance == this)
                instance = null;
        }

        private void OnGotAggregateFocus(object sender, System.EventArgs e)
        {
            instance = this;
        }
        
        /// <summary>
        /// Lazy iterator: the view checks run when enumeration starts, and a view that is laying
        /// out, closed, hidden or without valid lines yields nothing.
        /// </summary>
        internal IEnumerable<IMappingTagSpan<LinkTag>> GetCaretTags()
        {
            if (AstHost.s() && view != null && !view.InLayout && !view.IsClosed && 
                view.TextViewLines != null && view.TextViewLines.IsValid && 
                view.VisualElement.IsVisible && buttonTagAggregator != null)
            {
                IMappingSpan eSpan = null;

                // Any exception from reading the caret's line is swallowed and leaves eSpan null,
                // which ends the sequence.
                try
                {
                    eSpan = view.Caret.ContainingTextViewLine.ExtentAsMappingSpan;
                }
                catch
                {
                }

                if (eSpan == null)
                    yield break;

                foreach (var tag in buttonTagAggregator.GetTags(eSpan))
                {
                    var spans = tag.Span.GetSpans(view.TextSnapshot);
                    if (spans.Count > 0)
                    {
                        // Only the first mapped span of each tag is tested. Contains is
                        // end-exclusive, so for a tag spanning 5 to 20 a caret at 10 matches and a
                        // caret at 20 does not.
                        var span = spans[0];
                        var caretSnapshotSpan = view.Caret.Position;
                        if (span.Contains(caretSnapshotSpan.BufferPosition))
                        {
                            yield return tag;
                        }
                    }
                }
            }
        }
    }
}
