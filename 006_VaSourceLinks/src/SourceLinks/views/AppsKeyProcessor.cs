/*
 * Handles the keyboard context-menu (Apps) key in a text view. When the caret is inside a link
 * tag, key down is swallowed, and on key up the tag's plugin runs instead of the normal handling.
 * A static field tracks the processor of the view that currently has aggregate focus; it is set
 * when focus is gained, cleared when focus is lost or the view closes, and read through
 * GetActiveProcessor. GetCaretTags narrows the link tags on the caret's line to those whose first
 * span contains the caret.
 */
using EnvDTE;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using System.Windows.Input;
using VaSourceLinksPluginApi;

namespace DradaVia.SourceLinks
{
    internal class AppsKeyProcessor : KeyProcessor
    {
        #region Fields
        /// <summary>
        /// Processor of the focused view, shared by every instance.
        /// </summary>
        static AppsKeyProcessor instance = null;

        IWpfTextView view;
        ITagAggregator<LinkTag> _ltagAggregator;
        /// <summary>
        /// Set on key down only when the caret was on a link, so key up runs a plugin only for a
        /// press that started on a link.
        /// </summary>
        bool letGoTag = false;
        #endregion
        #region Constructor
        public AppsKeyProcessor(IWpfTextView view, ITagAggregator<LinkTag> ltagAggregator)
        {
            this.view = view;
            this._ltagAggregator = ltagAggregator;

            view.Closed += OnViewClosed;
            view.GotAggregateFocus += OnViewGotFocus;
            view.LostAggregateFocus += OnViewLostFocus;

            // Covers a view that already has focus when this processor is created.
            if (view.HasAggregateFocus)
                instance = this;
        }

        private void OnViewClosed(object sender, EventArgs e)
        {
            if (instance == this)
                instance = null;

            if (view != null)
            {
                view.GotAggregateFocus -= OnViewGotFocus;
                view.LostAggregateFocus -= OnViewLostFocus;
                view.Closed -= OnViewClosed;
                view = null;
            }

            if (_ltagAggregator != null)
            {
                // The processor disposes the aggregator it was given once the view closes.
                _ltagAggregator.Dispose();
                _ltagAggregator = null;
            }
        }
        #endregion
        #region Overrides
        public override void PreviewKeyDown(KeyEventArgs args)
        {
            if (SourceLinkManager.IsEnabled() && IsAppsKey(args))
            {
                // Any non-null tag under the caret is enough to claim the key.
                foreach (IMappingTagSpan<LinkTag> tagMapping in GetCaretTags())
				    if (tagMapping != null)
				    {
				        args.Handled = true;
				        letGoTag = true;
				        return;
				    }	
            } 
            
            base.PreviewKeyDown (args);
        }

        public override void PreviewKeyUp(KeyEventArgs args)
        {
            if (SourceLinkManager.IsEnabled() && IsAppsKey(args) && letGoTag)
            {
                letGoTag = false;

                foreach (IMappingTagSpan<LinkTag> tagMapping in GetCaretTags())
				    if (tagMapping != null)
				    {
				        LinkTag ltag = tagMapping.Tag;
                        // The key event is handed to the tag before the plugin runs and reset to
                        // null right after it.
                        ltag.ProcessKey(args);
				        ltag.RunPlugin();
				        ltag.ProcessKey(null);
				        args.Handled = true;
				        return;
				    }	
            }

            base.PreviewKeyUp(args);
        }

        private bool IsAppsKey(KeyEventArgs args)
        {
            return args.Key == Key.Apps;
        }
        #endregion
        #region Public implementation
        internal static AppsKeyProcessor GetActiveProcessor()
        {
            return instance;
        }
        #endregion
        #region Private implementation

        private void OnViewLostFocus(object sender, System.EventArgs e)
        {
            if (instance == this)
                instance = null;
        }

        private void OnViewGotFocus(object sender, System.EventArgs e)
        {
            // this is the current instance
            instance = this;
        }

        internal IEnumerable<IMappingTagSpan<LinkTag>> GetCaretTags()
        {
            if (SourceLinkManager.IsEnabled())
            {
                // Tags are looked up only for an open, visible view whose lines are valid and
                // which is not in layout.
                if (view != null && !view.InLayout && !view.IsClosed && view.TextViewLines != null && view.TextViewLines.IsValid && view.VisualElement.IsVisible)
                {
                    if (_ltagAggregator != null)
                    {
                        IMappingSpan currentLineMappingSpan = null;
                        // Finding the caret's line can throw; the exception is swallowed and no
                        // tags are yielded.
                        try { currentLineMappingSpan = view.Caret.ContainingTextViewLine.ExtentAsMappingSpan; }
                        catch { }

                        if (currentLineMappingSpan != null)
                            foreach (IMappingTagSpan<LinkTag> tagMapping in _ltagAggregator.GetTags(currentLineMappingSpan))
                            {
                                NormalizedSnapshotSpanCollection ssc = tagMapping.Span.GetSpans(view.TextSnapshot);
                                if (ssc.Count > 0)
                                {
                                    // Only the first span of each tag is checked against the
                                    // caret.
                                    SnapshotSpan spn = ssc[0];
                                    CaretPosition cp = view.Caret.Position;
                                    // SnapshotSpan.Contains excludes the end position, so a caret
                                    // placed just after a link does not count.
                                    if (spn.Contains(cp.BufferPosition))
                                    {
                                        yield return tagMapping;
                                    }
                                }
                            }
                    }
                }
            }
        }
        #endregion
    }
}
