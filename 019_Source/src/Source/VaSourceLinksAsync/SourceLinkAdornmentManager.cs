/*
 * Draws link markers as adornments on an editor text view. Each visible line gets one Canvas,
 * which holds a visual for every marker on that line. Layout, outlining and format changes call
 * RequestRefresh, which either runs UpdateAdornmentsAsync directly or queues it on the view's
 * dispatcher, folding in any queued update that has not started. Each update is timed, and
 * ChangeAsyncFrequency uses the time to pick how the next one is scheduled. Line data comes from
 * the LinkTagger, and FActiveSpanners tracks which tags have live adornments so that tags not seen
 * in a pass are removed afterwards. Closing the view cancels queued work, clears adornments and
 * unhooks every event.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Utilities;

#endregion

namespace DradaVia.SourceLinks
{
    internal class SourceLinkAdornmentManager
    {
        private readonly SourceLinkMarkerFormat FDefn;
        private IWpfTextView FView;
        private IAdornmentLayer FLayer;
        private IEditorFormatMap FFormatMap;
        private IOutliningManager FOutliningMgr;
        private LinkTagger FLinkTagger;
        /// <summary>
        /// Tags of lines whose adornments were built or kept in the current pass. It is also the
        /// lock object that guards every change to LineContext.IsStale.
        /// </summary>
        private HashSet<object> FActiveSpanners = new HashSet<object>();
        /// <summary>
        /// The queued dispatcher update, if any. FAsyncUpdateArgs keeps the flags it was queued
        /// with, so a newer request can abort it and OR those flags into its own.
        /// </summary>
        private DispatcherOperation FAsyncUpdateOp;
        private Tuple<bool, bool> FAsyncUpdateArgs;
        /// <summary>
        /// Times each update pass. The same object is also the lock that guards reads and writes of
        /// FAsyncUpdateFrequency.
        /// </summary>
        private System.Diagnostics.Stopwatch FAsyncUpdateTime = new System.Diagnostics.Stopwatch();
        private Brush FHintUnderlineBrush;
        private Brush FHintTextBrush;
        /// <summary>
        /// Dispatcher priority for the next refresh; null means run synchronously when the caller
        /// is already on the dispatcher thread.
        /// </summary>
        private DispatcherPriority? FAsyncUpdateFrequency;

        internal SourceLinkAdornmentManager(IWpfTextView AView, LinkTagger ALinkTagger, IEditorFormatMap AFormatMap, IOutliningManager AOutliningMgr)
        {
            FView = AView;
            FFormatMap = AFormatMap;
            FLinkTagger = ALinkTagger;
            // Supplies fallback brushes and colors when the format map defines none for the marker
            // format.
            FDefn = new SourceLinkMarkerFormat();
            // Start with asynchronous updates at normal priority.
            SetRefreshPriority(DispatcherPriority.Normal);
            FOutliningMgr = AOutliningMgr;
            if (FOutliningMgr != null)
            {
                FOutliningMgr.RegionsCollapsed += FOutliningMgr_RegionsCollapsed;
                FOutliningMgr.RegionsExpanded += FOutliningMgr_RegionsExpanded;
            }

            FFormatMap.FormatMappingChanged += FormatMap_FormatMappingChanged;
            // Called once with null arguments so the brushes are loaded before the first layout; a
            // null e always passes the name filter.
            FormatMap_FormatMappingChanged(null, null);

            FView.Closed += OnClosed;
            FView.LayoutChanged += FView_LayoutChanged;
            FLayer = FView.GetAdornmentLayer("VA_SourceLinks_Ardornment");
        }

        #region Editor events

        private void FOutliningMgr_RegionsExpanded(object sender, RegionsExpandedEventArgs e)
        {
            // Updating adornments on the Dispatcher seems to work better than synchronously.
            RequestRefresh(false, true);
        }

        /// <summary>
        /// Works synchronously and only removes adornments. It skips the work when the view is in
        /// layout or its line collection is invalid, because the intersecting-lines lookup needs a
        /// valid collection.
        /// </summary>
        private void FOutliningMgr_RegionsCollapsed(object sender, RegionsCollapsedEventArgs e)
        {
            if (FView != null &&
                !FView.InLayout &&
                FView.TextSnapshot != null &&
                FView.TextViewLines != null &&
                FView.TextViewLines.IsValid
            )
            {
                // Remove adornments from collapsed lines.
                foreach (ICollapsed collapsed in e.CollapsedRegions)
                {
                    SnapshotSpan span = collapsed.Extent.GetSpan(FView.TextSnapshot);
                    foreach (ITextViewLine line in FView.TextViewLines.GetTextViewLinesIntersectingSpan(span))
                    {
                        RemoveAdornmentsByTag(line.IdentityTag);
                    }
                }
            }
        }

        /// <summary>
        /// Passes false for both flags, so lines whose adornments are still marked stale keep them
        /// instead of being rebuilt on every layout.
        /// </summary>
        private void FView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (!OptionsManager.IsEnabled())
            {
                ClearAdornments();
            }
            else
            {
                // Attempt to synchronously update on layout changed.
                RequestRefresh(false, false);
            }
        }

        internal Brush GetForegroundBrush()
        {
            return FHintTextBrush;
        }

        private void SetForegroundBrush(Brush value)
        {
            FHintTextBrush = value;
        }

        internal Brush GetBackgroundBrush()
        {
            return FHintUnderlineBrush;
        }

        private void SetBackgroundBrush(Brush value)
        {
            FHintUnderlineBrush = value;
        }

        /// <summary>
        /// Each brush is resolved in this order: a brush in the format map, then a color in the
        /// map, then the definition's brush, then its color. If the map has the color key but its
        /// value is null, the brush stays null and no later fallback is tried.
        /// </summary>
        private void FormatMap_FormatMappingChanged(object AObject, FormatItemsEventArgs e)
        {
            try
            {
                // Note: e is expected to be always null or to contain the marker format name because the FormatMap
                //   is a dedicated instance just for the source links.
                if (e == null || e.ChangedItems.Contains("MarkerFormatDefinition/VASourceLinks"))
                {
                    Brush fgBrush = null;
                    Brush bgBrush = null;
                    // When no properties are returned, both brushes stay null and the null brushes
                    // are still pushed to the styles below.
                    System.Windows.ResourceDictionary theProperties = FFormatMap.GetProperties("MarkerFormatDefinition/VASourceLinks");
                    if (theProperties != null)
                    {
                        if (theProperties.Contains(EditorFormatDefinition.BackgroundBrushId))
                        {
                            bgBrush = (Brush)theProperties[EditorFormatDefinition.BackgroundBrushId];
                        }
                        else if (theProperties.Contains(EditorFormatDefinition.BackgroundColorId))
                        {
                            Color? c = (Color?)theProperties[EditorFormatDefinition.BackgroundColorId];
                            if (c.HasValue)
                            {
                                bgBrush = new SolidColorBrush(c.Value);
                            }
                        }
                        else if (FDefn.BackgroundBrush != null)
                        {
                            bgBrush = FDefn.BackgroundBrush;
                        }
                        else if (FDefn.BackgroundColor.HasValue)
                        {
                            bgBrush = new SolidColorBrush(FDefn.BackgroundColor.Value);
                        }

                        if (theProperties.Contains(EditorFormatDefinition.ForegroundBrushId))
                        {
                            fgBrush = (Brush)theProperties[EditorFormatDefinition.ForegroundBrushId];
                        }
                        else if (theProperties.Contains(EditorFormatDefinition.ForegroundColorId))
                        {
                            Color? c = (Color?)theProperties[EditorFormatDefinition.ForegroundColorId];
                            if (c.HasValue)
                            {
                                fgBrush = new SolidColorBrush(c.Value);
                            }
                        }
                        else if (FDefn.ForegroundBrush != null)
                        {
                            fgBrush = FDefn.ForegroundBrush;
                        }
                        else if (FDefn.ForegroundColor.HasValue)
                        {
                            fgBrush = new SolidColorBrush(FDefn.ForegroundColor.Value);
                        }
                    }

                    // Frozen so that one instance can be shared by every marker style and visual.
                    if (bgBrush != null && bgBrush.CanFreeze) bgBrush.Freeze();
                    if (fgBrush != null && fgBrush.CanFreeze) fgBrush.Freeze();

                    SetBackgroundBrush(bgBrush);
                    SetForegroundBrush(fgBrush);
                    // Because SetStrokeBrush compares by reference, each new stroke brush also
                    // discards every style's cached zigzag pattern.
                    foreach (LinkMarkerStyle AType in OptionsManager.MarkerStyles)
                    {
                        AType.SetFillBrush(GetBackgroundBrush());
                        AType.SetStrokeBrush(GetForegroundBrush());
                    }

                    // AReRender is true so that adornments already on screen are rebuilt with the
                    // new brushes.
                    RequestRefresh(false, true);
                }
            }
            catch (Exception AException)
            {
                // Exceptions are logged here and not rethrown, so a bad format entry does not
                // escape into the editor's event source.
                LinkUtilities.LogException(AException, true);
            }
        }

        #endregion

        /// <summary>
        /// Returns a transparent canvas placed at the line's text bounds, or null when the layer is
        /// missing or the line's text does not map to exactly one bounds rectangle. With a null
        /// container, UpdateAdornment adds nothing for that line.
        /// </summary>
        internal Canvas CreateLineCanvas(LineContext spanner)
        {
            if (spanner == null || spanner.Line == null || FLayer == null) return null;
            ITextViewLine line = spanner.Line;
            Collection<TextBounds> tb = line.GetNormalizedTextBounds(line.Extent);
            if (tb != null && tb.Count == 1)
            {
                TextBounds first = tb[0];
                Canvas lineContainer = new Canvas
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = first.Width,
                    Height = first.Height,
                    Background = null,
                    SnapsToDevicePixels = true
                };
                Canvas.SetLeft(lineContainer, first.Left);
                Canvas.SetTop(lineContainer, first.Top);
                return lineContainer;
            }
            return null;
        }

        /// <summary>
        /// Adds the visual for one marker to the line's canvas. It returns false when the marker
        /// has no style, its span does not map onto the line's snapshot, its text is not a single
        /// bounds rectangle, or no visual is produced.
        /// </summary>
        internal bool TryAddAdornment(Canvas lineContainer, LineContext spanner, MarkerLink span)
        {
            if (lineContainer == null || spanner == null || spanner.Line == null || span == null)
                return false;
            LinkMarkerStyle tag = span.Renderer;
            if (tag != null)
            {
                // The current format brushes are copied into the style before each visual is
                // created, so a style shared with other views still draws with this view's colors.
                tag.SetFillBrush(GetBackgroundBrush());
                tag.SetStrokeBrush(GetForegroundBrush());
            }
            else return false;

            ITextViewLine line = spanner.Line;
            SnapshotSpan? lineSnapshot = span.GetSnapshotSpan(line.Snapshot);
            if (!lineSnapshot.HasValue) return false;
            Collection<TextBounds> tb = line.GetNormalizedTextBounds(lineSnapshot.Value);
            if (tb != null && tb.Count == 1)
            {
                TextBounds first = tb[0];
                UIElement se = span.CreateVisual(first.Width + 1, line.TextHeight - 1);
                if (se != null)
                {
                    // Positions are made relative to the container and start 1 pixel left of the
                    // text. For example, with the container at Left 40 and the marker text at 100,
                    // the visual's Left becomes 59, and its width of text width + 1 covers the
                    // extra pixel.
                    Canvas.SetLeft(se, first.Left - Canvas.GetLeft(lineContainer) - 1);
                    Canvas.SetTop(se, line.TextTop - Canvas.GetTop(lineContainer));
                    lineContainer.Children.Add(se);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attempts to cancel any pending async update.
        /// </summary>
        private void CancelAsyncUpdateAdornments()
        {
            try
            {
                // If we're trying to abort during an update, we won't be able to
                //  so we need to wait until it finishes.
                if (FAsyncUpdateOp != null)
                {
                    if (FAsyncUpdateOp.Status == DispatcherOperationStatus.Pending)
                    {
                        FAsyncUpdateOp.Abort();
                    }
                    else if (FAsyncUpdateOp.Status == DispatcherOperationStatus.Executing)
                    {
                        // A running update cannot be aborted, so this blocks until it has
                        // finished.
                        FAsyncUpdateOp.Wait();
                    }
                }
            }
            catch { }
            finally
            {
                // The fields are cleared even when Abort or Wait throws, because the catch block
                // above swallows the exception.
                FAsyncUpdateOp = null;
                FAsyncUpdateArgs = null;
            }
        }

        internal DispatcherPriority? GetRefreshPriority()
        {
            return FAsyncUpdateFrequency;
        }

        private void SetRefreshPriority(DispatcherPriority? value)
        {
            FAsyncUpdateFrequency = value;
        }

        /// <summary>
        /// Updates adornments synchronously when updates are fast and the caller is on the dispatcher thread,
        /// otherwise schedules the update on the dispatcher.
        /// <param name="AForceImmediateUpdate">Forces an immediate update. Hints will be redrawn in any case if needed</param>
        /// <param name="AReRender">Force rerendering of hints. Hints will be updated in any case if needed</param>
        /// </summary>
        internal void RequestRefresh(bool AForceImmediateUpdate, bool AReRender)
        {
            // Refreshes are dropped while the view is in layout, its lines are invalid, or it has
            // no dispatcher to schedule on.
            if (FView == null || FView.InLayout || FView.TextViewLines == null || !FView.TextViewLines.IsValid ||
                FView.VisualElement == null || FView.VisualElement.Dispatcher == null) return;

            if (FAsyncUpdateOp != null)
            {
                // Stop any pending update.
                try
                {
                    if (FAsyncUpdateOp.Status == DispatcherOperationStatus.Pending)
                    {
                        FAsyncUpdateOp.Abort();
                        // Combine this update with the aborted update.
                        if (FAsyncUpdateArgs != null)
                        {
                            // Flags are merged with OR, so a pending (true, false) followed by a
                            // new (false, true) becomes a single update with (true, true).
                            AForceImmediateUpdate = FAsyncUpdateArgs.Item1 || AForceImmediateUpdate;
                            AReRender = FAsyncUpdateArgs.Item2 || AReRender;
                        }
                    }
                    else if (FAsyncUpdateOp.Status == DispatcherOperationStatus.Executing)
                    {
                        FAsyncUpdateOp.Wait();
                    }
                }
                catch { }
                finally
                {
                    FAsyncUpdateOp = null;
                    FAsyncUpdateArgs = null;
                }
            }

            DispatcherPriority? priority;
            // The priority is read under the same lock that ChangeAsyncFrequency holds while
            // writing it.
            lock (FAsyncUpdateTime)
            {
                priority = GetRefreshPriority();
            }
            // Off the dispatcher thread the update has to be marshalled.
            if (!priority.HasValue && FView.VisualElement.Dispatcher.Thread != Thread.CurrentThread)
            {
                priority = DispatcherPriority.Send;
            }
            if (!priority.HasValue)
            {
                UpdateAdornmentsAsync(AForceImmediateUpdate, AReRender);
            }
            else
            {
                // The arguments are stored with the operation so that a later request can merge
                // them if this one is still pending.
                FAsyncUpdateArgs = Tuple.Create(AForceImmediateUpdate, AReRender);
                FAsyncUpdateOp = FView.VisualElement.Dispatcher.BeginInvoke(
                    new Action<bool, bool>(UpdateAdornmentsAsync),
                    priority.Value, AForceImmediateUpdate, AReRender
                );
            }
        }

        /// <summary>
        /// Rebuilds the adornments for every visible line. It is called directly or through the
        /// dispatcher, depending on the priority chosen by the previous run.
        /// </summary>
        private void UpdateAdornmentsAsync(bool AForceImmediateUpdate, bool AReRender)
        {
            if (!OptionsManager.IsEnabled()) return;

            if (FView == null || FView.InLayout || FOutliningMgr == null) return;
            IWpfTextViewLineCollection lines = FView.TextViewLines;
            if (lines == null || !lines.IsValid || lines.Count == 0) return;
            bool exception = false;
            try
            {
                // Track iteration time using a stopwatch.
                lock (FAsyncUpdateTime)
                {
                    FAsyncUpdateTime.Restart();
                }

                // Hide any adornments within collapsed outline regions.
                SnapshotSpan visibleSpan = new SnapshotSpan(lines[0].Start, lines[lines.Count - 1].End);
                List<SnapshotSpan> collapsedRegions = new List<SnapshotSpan>();
                foreach (ICollapsed collapsedRegion in FOutliningMgr.GetCollapsedRegions(visibleSpan))
                {
                    collapsedRegions.Add(collapsedRegion.Extent.GetSpan(FView.TextSnapshot));
                }


                // Update the adornments for each line.
                // Note: Because tags are not updated/removed yet, we need to remove unused ones later.
                // Note: Since we are locking active spanner list while updating, we need to be quick where possible.
                lock (FActiveSpanners)
                {
                    // Takes a copy of the previous tags and empties the set. Lines that stay
                    // adorned add their tag back in UpdateAdornment, so whatever is left in the
                    // copy after ExceptWith belongs to lines that vanished or lost their markers,
                    // and those tags are removed.
                    HashSet<object> removedSpans = new HashSet<object>(FActiveSpanners);
                    FActiveSpanners.Clear();
                    bool spanInRegion = false;
                    foreach (ITextViewLine line in lines)
                    {
                        spanInRegion = false;
                        foreach (SnapshotSpan collapsedRegion in collapsedRegions)
                        {
                            if (collapsedRegion.IntersectsWith(line.Extent))
                            {
                                RemoveAdornmentsByTag(line.IdentityTag);
                                spanInRegion = true;
                                break;
                            }
                        }
                        LineContext spanner;
                        // Collapsed lines are not looked up, and AForceImmediateUpdate is passed
                        // on to the tagger's lookup unchanged.
                        if (!spanInRegion && FLinkTagger.TryGetLineInfo(line, AForceImmediateUpdate, out spanner))
                        {
                            if (!SpannerValid(spanner))
                            {
                                RemoveAdornmentsByTag(line.IdentityTag);
                            }
                            else
                            {
                                // A line is rebuilt from scratch when either flag is set;
                                // otherwise an adornment that is still current is kept.
                                UpdateAdornment(spanner, AForceImmediateUpdate || AReRender);
                            }
                        }
                    }
                    removedSpans.ExceptWith(FActiveSpanners);
                    foreach (object spanTag in removedSpans)
                    {
                        RemoveAdornmentsByTag(spanTag);
                    }
                    // The tagger's cache is trimmed once per full pass, while the set of active
                    // tags is still locked.
                    FLinkTagger.TrimCache(50);
                } 
            }
            catch (Exception AE)
            {
                exception = true;
                LinkUtilities.LogException(AE, true);
            }
            finally
            {
                // This runs in finally, so the priority is adjusted even after a failed pass.
                lock (FAsyncUpdateTime)
                {
                    FAsyncUpdateTime.Stop();
                    // Update async frequency based on performance.
                    ChangeAsyncFrequency(exception);
                }
            }
        }

        /// <summary>
        /// Must be called with FAsyncUpdateTime stopped and locked. An error always wins and moves
        /// updates to ApplicationIdle; otherwise 150 ms gives Background, 50 ms gives Normal, and
        /// 10 ms gives null, so the next request on the dispatcher thread runs synchronously.
        /// </summary>
        private void ChangeAsyncFrequency(bool AError)
        {
            if (AError)
            {
                SetRefreshPriority(DispatcherPriority.ApplicationIdle);
            }
            else if (FAsyncUpdateTime.ElapsedMilliseconds >= 100)
            {
                SetRefreshPriority(DispatcherPriority.Background);
            }
            else if (FAsyncUpdateTime.ElapsedMilliseconds >= 20)
            {
                SetRefreshPriority(DispatcherPriority.Normal);
            }
            else
            {
                SetRefreshPriority(null);
            }
        }

        /// <summary>
        /// Removes every adornment on the layer and forgets all active tags, so the next pass has
        /// nothing left to reconcile.
        /// </summary>
        internal void ClearAdornments()
        {
            if (FLayer != null)
            {
                FLayer.RemoveAllAdornments();
            }
            lock (FActiveSpanners)
            {
                FActiveSpanners.Clear();
            }
        }

        internal void RemoveAdornmentsByTag(object ATag)
        {
            if (FLayer != null)
            {
                FLayer.RemoveAdornmentsByTag(ATag);
            }
        }

        /// <summary>
        /// A spanner is usable only if it has markers and a valid line on the view's current
        /// snapshot; otherwise the caller removes that line's adornments.
        /// </summary>
        private bool SpannerValid(LineContext spanner)
        {
            return
                spanner != null &&
                spanner.Markers != null &&
                spanner.Line != null &&
                spanner.Line.IsValid &&
                FView != null &&
                spanner.Line.Snapshot == FView.TextSnapshot;
        }

        /// <summary>
        /// IsStale is true while an adornment built for this spanner is on the layer. A pass
        /// without re-rendering keeps it and only marks the tag active again. A re-render first
        /// removes the old adornment and then always builds a new one.
        /// </summary>
        private void UpdateAdornment(LineContext ASpanner, bool AReRender)
        {
            if (FView == null || FLayer == null || ASpanner == null || ASpanner.Markers == null || ASpanner.Line == null)
                return;
            if (AReRender)
            {
                RemoveAdornmentsByTag(ASpanner.Tag);
            }
            else
            {
                lock (FActiveSpanners)
                {
                    if (ASpanner.IsStale)
                    {
                        FActiveSpanners.Add(ASpanner.Tag);
                        return;
                    }
                }
            }
            Canvas lineContainer = CreateLineCanvas(ASpanner);
            if (lineContainer != null)
            {
                foreach (MarkerLink ASpan in ASpanner.Markers)
                {
                    TryAddAdornment(lineContainer, ASpanner, ASpan);
                }
            }
            // An empty canvas is never added, so a line with no drawable markers has no adornment,
            // its tag stays inactive, and it is tried again on the next pass.
            if (lineContainer != null && lineContainer.Children.Count > 0)
            {
                lock (FActiveSpanners)
                {
                    ASpanner.IsStale = true;
                    FActiveSpanners.Add(ASpanner.Tag);
                }
                // The callback checks both the tag and the exact canvas, so removing an older
                // container for the same tag cannot reset the state of the newer one.
                AdornmentRemovedCallback Callback = new AdornmentRemovedCallback(
                    delegate(object ATag, UIElement AAdornment)
                    {
                        if (Object.Equals(ATag, ASpanner.Tag) && Object.Equals(AAdornment, lineContainer))
                        {
                            lock (FActiveSpanners)
                            {
                                ASpanner.IsStale = false;
                                FActiveSpanners.Remove(ASpanner.Tag);
                            }
                        }
                    }
                );
                // The adornment is tied to the line's extent with text-relative positioning, so
                // the layer keeps it aligned with the text as the view scrolls.
                FLayer.AddAdornment(
                    AdornmentPositioningBehavior.TextRelative,
                    ASpanner.Line.Extent,
                    ASpanner.Tag,
                    lineContainer,
                    Callback);
            }
        }

        #region Closing

        /// <summary>
        /// Queued work is cancelled before the adornments are cleared, so no update can redraw
        /// after the clear. The outlining manager is disposed here, and the fields are set to null
        /// so that later handlers return early.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            // Cancel any pending async update.
            CancelAsyncUpdateAdornments();
            // Remove any adornments in the editor.
            ClearAdornments();

            // Unregister events.
            FView.Closed -= OnClosed;
            FView.LayoutChanged -= FView_LayoutChanged;
            if (FFormatMap != null)
            {
                FFormatMap.FormatMappingChanged -= FormatMap_FormatMappingChanged;
                FFormatMap = null;
            }

            if (FOutliningMgr != null)
            {
                FOutliningMgr.RegionsCollapsed -= FOutliningMgr_RegionsCollapsed;
                FOutliningMgr.RegionsExpanded -= FOutliningMgr_RegionsExpanded;
                FOutliningMgr.Dispose();
                FOutliningMgr = null;
            }
        }

        #endregion
    }
}
