/*
 * Keeps link-marker adornments in the editor view in step with the visible lines. Layout changes,
 * outlining collapse or expand, and format-map changes all go to RequestRefresh. It merges with
 * any queued pass, then either draws at once or queues ActuallyApplyAdornmentChanges at a priority
 * set by how long the last pass took. Each pass walks the visible lines, clears lines inside
 * collapsed regions, and gets each remaining line's context from the link cache. It then draws one
 * canvas per line with one element per link. _addedTags, locked on itself, tracks which line tags
 * hold adornments, so tags not drawn again are removed at the end of a pass.
 */
namespace DradaVia.SourceLinks
{
	using Microsoft.VisualStudio.Language.Intellisense;
	using Microsoft.VisualStudio.Text;
	using Microsoft.VisualStudio.Text.Classification;
	using Microsoft.VisualStudio.Text.Editor;
	using Microsoft.VisualStudio.Text.Formatting;
	using Microsoft.VisualStudio.Text.Outlining;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Interop;
	using System.Windows.Media;
	using System.Windows.Threading;

	/// <summary>
	/// Draws the source link markers of the visible lines in the editor window
	/// </summary>
	internal class SourceLinkAdornments
	{
		/// <summary>
		/// Fallback source for both brushes when the format map entry has neither a brush nor a
		/// color property.
		/// </summary>
		private readonly SourceLinkMarkerFormat _editorFormatDefinition;
		private readonly IWpfTextView _view;
		private readonly IAdornmentLayer _adornmentLayer;
		private IEditorFormatMap _editorFormatMap;
		private IOutliningManager _outliningManager;

		private ViewLinkCache _linkCache;
		/// <summary>
		/// Tags of lines whose canvas is on the layer or was kept from an earlier pass. It is read
		/// and written only under its own lock, and the adornment-removed callback in
		/// DrawBrushOnView also writes it.
		/// </summary>
		private HashSet<object> _addedTags = new HashSet<object>();
		/// <summary>
		/// The queued or running call of ActuallyApplyAdornmentChanges. Together with
		/// _applyChangesParams it lets a newer request abort it and inherit its flags.
		/// </summary>
		private DispatcherOperation _applyChangesOperation;
		private Tuple<bool, bool> _applyChangesParams;
		/// <summary>
		/// Times each drawing pass. It is also the lock object that guards _drawingPriority.
		/// </summary>
		private Stopwatch _watch;
		private Brush _linkUnderlineBrush;
		private Brush _backgroundBrush;
		/// <summary>
		/// Null means the next refresh draws at once on the UI thread. A value means the draw is
		/// queued at that priority. It starts at Normal and is reset after each pass by
		/// SetDrawingPriority.
		/// </summary>
		private DispatcherPriority? _drawingPriority;

		internal SourceLinkAdornments(IWpfTextView view, ViewLinkCache linkCache,
			IEditorFormatMap editorFormatMap, IOutliningManager outliningManager)
		{
			_view = view;
			_editorFormatMap = editorFormatMap;
			_linkCache = linkCache;

			_editorFormatDefinition = new SourceLinkMarkerFormat();
			_watch = new Stopwatch();
			SetPriority(DispatcherPriority.Normal);
			
			_outliningManager = outliningManager;
			if (_outliningManager != null)
			{
				_outliningManager.RegionsCollapsed += OnRegionsCollapsed;
				_outliningManager.RegionsExpanded += OnRegionsExpanded;
			}
			_editorFormatMap.FormatMappingChanged += UpdateBrushsFromFormatMap;
			// Null event args take the e == null branch, so the brushes are loaded once before the
			// first draw.
			UpdateBrushsFromFormatMap(null, null);
			_view.Closed += OnViewClosed;
			_view.LayoutChanged += OnLayoutChanged;

			//grab a reference to the adornment layer that the link markers are drawn in
			this._adornmentLayer = view.GetAdornmentLayer("VA_SourceLinks_Ardornment");
		}

		/// <summary>
		/// Expansion forces a rebuild through windowChange, so lines coming out of a region get
		/// fresh canvases.
		/// </summary>
		void OnRegionsExpanded(object sender, RegionsExpandedEventArgs e)
		{
			this.RequestRefresh(false, true);
		}

		/// <summary>
		/// Only removes adornments of lines inside the newly collapsed regions and requests no
		/// redraw. It is skipped while the view is in layout or its lines are invalid, because the
		/// line lookup needs a valid layout.
		/// </summary>
		void OnRegionsCollapsed(object sender, RegionsCollapsedEventArgs e)
		{
			if (_view != null && !_view.InLayout && _view.TextSnapshot != null && _view.TextViewLines != null &&
				 _view.TextViewLines.IsValid)
			{
				foreach (ICollapsed outlineRegion in e.CollapsedRegions)
				{
					SnapshotSpan collapsedSpan = ((ICollapsible)outlineRegion).Extent.GetSpan(_view.TextSnapshot);
					foreach (ITextViewLine line in _view.TextViewLines.GetTextViewLinesIntersectingSpan(collapsedSpan))
					{
						RemoveAdornmentsForTag(line.IdentityTag);
					}
				}
			}
		}

		private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			// While the feature is disabled, every layout change wipes all markers instead of
			// drawing them.
			if (!SourceLinkManager.IsEnabled())
			{
				ClearAdornments();
				return;
			}

			RequestRefresh(false, false);
		}

		internal Brush GetForeground()
		{
			return _linkUnderlineBrush;
		}

		private void SetForeground(Brush value)
		{
			_linkUnderlineBrush = value;
		}

		internal Brush GetBackground()
		{
			return _backgroundBrush;
		}

		private void SetBackground(Brush value)
		{
			_backgroundBrush = value;
		}

		/// <summary>
		/// For each brush the order is: a brush in the format map, then a color in the map, then
		/// the format definition's brush, then its color. For example, an entry holding only
		/// BackgroundColor yields a new SolidColorBrush of that color. If the map returns no
		/// properties, both brushes end up null.
		/// </summary>
		private void UpdateBrushsFromFormatMap(object sender, FormatItemsEventArgs e)
		{
			try
			{
				if (e == null || e.ChangedItems.Contains("MarkerFormatDefinition/VASourceLinks"))
				{
					Brush foreground = null;
					Brush background = null;
					ResourceDictionary properties = _editorFormatMap.GetProperties("MarkerFormatDefinition/VASourceLinks");
					if (properties != null)
					{
						if (properties.Contains("Background"))
						{
							background = (Brush)properties["Background"];
						}
						else if (properties.Contains("BackgroundColor"))
						{
							Color? backgroundColor = (Color?)properties["BackgroundColor"];
							if (backgroundColor.HasValue)
								background = new SolidColorBrush(backgroundColor.Value);
						}
						else if (_editorFormatDefinition.BackgroundBrush != null)
						{
							background = _editorFormatDefinition.BackgroundBrush;
						}
						else if (_editorFormatDefinition.BackgroundColor.HasValue)
						{
							background = new SolidColorBrush(_editorFormatDefinition.BackgroundColor.Value);
						}

						if (properties.Contains("Foreground"))
						{
							foreground = (Brush)properties["Foreground"];
						}
						else if (properties.Contains("ForegroundColor"))
						{
							Color? foregroundColor = (Color?)properties["ForegroundColor"];
							if (foregroundColor.HasValue)
								foreground = new SolidColorBrush(foregroundColor.Value);
						}
						else if (_editorFormatDefinition.ForegroundBrush != null)
						{
							foreground = _editorFormatDefinition.ForegroundBrush;
						}
						else if (_editorFormatDefinition.ForegroundColor.HasValue)
						{
							foreground = new SolidColorBrush(_editorFormatDefinition.ForegroundColor.Value);
						}
					}
					// Frozen brushes are immutable in WPF, so the same instance can be shared by
					// every marker and element built later.
					if (background != null && background.CanFreeze)
						background.Freeze();
					if (foreground != null && foreground.CanFreeze)
						foreground.Freeze();

					SetBackground(background);
					SetForeground(foreground);
					// Pushes the new brushes into every registered renderer. It then redraws with
					// windowChange set, which makes DrawBrushOnView remove and rebuild each line's
					// existing canvas.
					foreach (SourceLinkMarker marker in SourceLinkManager.LinkPlugins)
					{
						marker.SetFill(GetBackground());
						marker.SetStroke(GetForeground());
					}
					RequestRefresh(false, true);
				}
			}
			catch (Exception ex)
			{
				SourceLinkUtil.LogException(ex, true);
			}
		}

		/// <summary>
		/// Returns a transparent canvas covering the line's text, placed in layer coordinates. It
		/// returns null unless the line's extent maps to exactly one bounds rectangle.
		/// </summary>
		internal Canvas CreateContainer(DocumentContext context)
		{
			if (context == null || context.CurrentLine == null || _adornmentLayer == null)
				return null;

			ITextViewLine viewLine = context.CurrentLine;

			var containingTextViewLineBounds = viewLine.GetNormalizedTextBounds(viewLine.Extent);
			if (containingTextViewLineBounds != null && containingTextViewLineBounds.Count == 1)
			{
				var bounds = containingTextViewLineBounds[0];
				var linkCanvas = new Canvas()
				{
					HorizontalAlignment = HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top,
					Width = bounds.Width,
					Height = bounds.Height,
					Background = null,
					SnapsToDevicePixels = true
				};

				Canvas.SetLeft(linkCanvas, bounds.Left);
				Canvas.SetTop(linkCanvas, bounds.Top);

				return linkCanvas;
			}
			return null;
		}

		/// <summary>
		/// The element is one pixel wider than the marked text and starts one pixel to its left, in
		/// canvas coordinates. For example, with the canvas at Left 40 and the span bounds at Left
		/// 100, Width 30, the element goes to Left 59 with width 31. Returns true only when an
		/// element was added.
		/// </summary>
		internal bool TryPlaceMarker(Canvas linkCanvas, DocumentContext context, LinkMarker style)
		{
			if (linkCanvas == null || context == null || context.CurrentLine == null || style == null)
				return false;

			// The renderer receives the current brushes on every placement, so a format change
			// reaches markers created later.
			SourceLinkMarker tagColapseStyle = style.GetRenderer();
			if (tagColapseStyle != null)
			{
				tagColapseStyle.SetFill(GetBackground());
				tagColapseStyle.SetStroke(GetForeground());
			}
			else
			{
				return false;
			}
			var viewLine = context.CurrentLine;

			System.Nullable<SnapshotSpan> ss = style.GetMarkerSpan(viewLine.Snapshot);
			if (!ss.HasValue)
				return false;

			var containingTextViewLineBounds = viewLine.GetNormalizedTextBounds(ss.Value);
			// A span whose text maps to more than one rectangle gets no marker.
			if (containingTextViewLineBounds != null && containingTextViewLineBounds.Count == 1)
			{
				var bounds = containingTextViewLineBounds[0];
				var markerElement =
					style.CreateAdornment(bounds.Width + 1, viewLine.TextHeight - 1);

				if (markerElement != null)
				{
					Canvas.SetLeft(markerElement, bounds.Left - Canvas.GetLeft(linkCanvas) - 1);
					Canvas.SetTop(markerElement, viewLine.TextTop - Canvas.GetTop(linkCanvas));
					linkCanvas.Children.Add(markerElement);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Used when the view closes. A queued pass is cancelled, and a running one is waited on so
		/// it ends before the adornments are cleared.
		/// </summary>
		private void AbortLastUpdate()
		{
			try
			{
				if (_applyChangesOperation != null)
				{
					if (_applyChangesOperation.Status == DispatcherOperationStatus.Pending)
						_applyChangesOperation.Abort();
					else if (_applyChangesOperation.Status == DispatcherOperationStatus.Executing)
						_applyChangesOperation.Wait();
				}
			}
			catch
			{
			}
			finally
			{
				_applyChangesOperation = null;
				_applyChangesParams = null;
			}
		}

		internal DispatcherPriority? GetPriority()
		{
			return _drawingPriority;
		}

		private void SetPriority(DispatcherPriority? value)
		{
			_drawingPriority = value;
		}

		/// <summary>
		/// Keeps at most one queued pass. A still-pending pass is aborted and its flags are ORed
		/// into this request, so a forced redraw is not lost. For example, pending (true, false)
		/// plus a new (false, true) queues (true, true). A running pass is waited on first.
		/// </summary>
		internal void RequestRefresh(bool forceDrawing, bool windowChange)
		{
			if (_view == null || _view.InLayout || _view.TextViewLines == null || !_view.TextViewLines.IsValid || _view.VisualElement == null || _view.VisualElement.Dispatcher == null)
				return;

			if (_applyChangesOperation != null)
			{
				try
				{
					if (_applyChangesOperation.Status == DispatcherOperationStatus.Pending)
					{
						_applyChangesOperation.Abort();
						// use newest values
						if (_applyChangesParams != null)
						{
							forceDrawing = _applyChangesParams.Item1 || forceDrawing; //newest may disagree; but need to upgrade to most recent value
							windowChange = _applyChangesParams.Item2 || windowChange; //^^
						}
					}
					else if (_applyChangesOperation.Status == DispatcherOperationStatus.Executing)
						_applyChangesOperation.Wait();
				}
				catch
				{
				}
				finally
				{
					_applyChangesOperation = null;
					_applyChangesParams = null;
				}
			}

			DispatcherPriority? newPriority;
			lock (_watch)
			{
				newPriority = GetPriority();
			}

			// Drawing at once is allowed only on the dispatcher's own thread. From any other
			// thread a null priority becomes Send, so the work still runs on the UI thread.
			if (!newPriority.HasValue && _view.VisualElement.Dispatcher.Thread != Thread.CurrentThread)
			{
				newPriority = DispatcherPriority.Send;
			}
			if (!newPriority.HasValue)
			{
				ActuallyApplyAdornmentChanges(forceDrawing, windowChange);
			}
			else
			{
				// Kept so the next request can merge these flags if this call is still pending.
				_applyChangesParams = new Tuple<bool, bool>(forceDrawing, windowChange);
				_applyChangesOperation = _view.VisualElement.Dispatcher.BeginInvoke(
					 new Action<bool, bool>(ActuallyApplyAdornmentChanges), newPriority.Value,
					 forceDrawing, windowChange);
			}
		}

		/// <summary>
		/// One full drawing pass over the visible lines. The time it takes sets the priority of the
		/// next pass.
		/// </summary>
		private void ActuallyApplyAdornmentChanges(bool forceDrawing, bool windowChange)
		{
			if (!SourceLinkManager.IsEnabled())
			{
				return;
			}

			if (_view == null || _view.InLayout || _outliningManager == null)
				return;

			IWpfTextViewLineCollection viewLinesCollection = _view.TextViewLines;
			if (viewLinesCollection == null ||
				!viewLinesCollection.IsValid ||
				viewLinesCollection.Count == 0)
				return;
			bool hadException = false;
			try
			{
				lock (_watch)
				{
					_watch.Restart();
				}
				// Collapsed regions are gathered once for the span from the first visible line's
				// start to the last one's end, then each line is tested against the list.
				SnapshotSpan visibleSpan = new SnapshotSpan(
					viewLinesCollection[0].Start,
					viewLinesCollection[viewLinesCollection.Count - 1].End);
				List<SnapshotSpan> collapsedRegions = new List<SnapshotSpan>();
				foreach (ICollapsed outlineRegion in _outliningManager.GetCollapsedRegions(visibleSpan))
				{
					collapsedRegions.Add(((ICollapsible)outlineRegion).Extent.GetSpan(_view.TextSnapshot));
				}

				lock (_addedTags)
				{
					// The set is rebuilt during the pass, because DrawBrushOnView adds each tag it
					// draws or keeps. Tags present before the pass but not re-added, such as lines
					// with no cache entry, have their canvases removed below.
					HashSet<object> beforeAdded = new HashSet<object>(_addedTags);
					_addedTags.Clear();
					bool overlapsWithCollapsedRegion = false;
					foreach (ITextViewLine viewLine in viewLinesCollection)
					{
						overlapsWithCollapsedRegion = false;
						foreach (SnapshotSpan collapsedRegion in collapsedRegions)
						{
							if (collapsedRegion.IntersectsWith(viewLine.Extent))
							{
								RemoveAdornmentsForTag(viewLine.IdentityTag);
								overlapsWithCollapsedRegion = true;
								break;
							}
						}
						if (!overlapsWithCollapsedRegion)
						{
							DocumentContext textBrush;
							if (!_linkCache.TryGetEntry(
							viewLine, forceDrawing, out textBrush))
								continue;

							// A context from another snapshot or without links loses its canvas
							// and is not redrawn.
							if (!ValidateTextBrush(textBrush))
							{
								RemoveAdornmentsForTag(viewLine.IdentityTag);
								continue;
							}
							else
								DrawBrushOnView(textBrush, forceDrawing || windowChange);

						}
					}
					beforeAdded.ExceptWith(_addedTags);
					foreach (object tag in beforeAdded)
						RemoveAdornmentsForTag(tag);
					// The cache is trimmed after every pass, even one that drew nothing.
					_linkCache.TrimCache(50);
				}
			}
			catch (Exception e)
			{
				hadException = true;
				SourceLinkUtil.LogException(e, true);
			}
			finally
			{
				lock (_watch)
				{
					_watch.Stop();
					// Runs even after an exception, so a failing pass pushes later passes down to
					// idle priority.
					SetDrawingPriority(hadException);
				}
			}
		}

		/// <summary>
		/// Thresholds: an error gives ApplicationIdle, 100 ms or more gives Background, 20 to 99 ms
		/// gives Normal, and under 20 ms gives null, which draws at once. For example, a 35 ms pass
		/// queues the next one at Normal.
		/// </summary>
		private void SetDrawingPriority(bool hadError)
		{
			if (hadError)
				SetPriority(DispatcherPriority.ApplicationIdle);
			else if (_watch.ElapsedMilliseconds >= 100)
				SetPriority(DispatcherPriority.Background);
			else if (_watch.ElapsedMilliseconds >= 20)
				SetPriority(DispatcherPriority.Normal);
			else
				SetPriority(null);
		}

		/// <summary>
		/// Emptying _addedTags means the next pass treats no line as drawn.
		/// </summary>
		internal void ClearAdornments()
		{
			if (_adornmentLayer != null)
			{
				_adornmentLayer.RemoveAllAdornments();
			}
			lock (_addedTags)
			{
				_addedTags.Clear();
			}
		}

		/// <summary>
		/// Removal fires the callback set up in DrawBrushOnView, which clears the context's IsStale
		/// flag and drops its tag.
		/// </summary>
		internal void RemoveAdornmentsForTag(object tag)
		{
			if (_adornmentLayer != null)
			{
				_adornmentLayer.RemoveAdornmentsByTag(tag);
			}
		}

		/// <summary>
		/// A context is usable only if its line is still valid and belongs to the view's current
		/// snapshot.
		/// </summary>
		private bool ValidateTextBrush(DocumentContext brush)
		{
			return brush != null && brush.Links != null &&
				brush.CurrentLine != null && brush.CurrentLine.IsValid &&
				_view != null && brush.CurrentLine.Snapshot == _view.TextSnapshot;
		}

		/// <summary>
		/// IsStale marks a context whose canvas is already on the layer. Without force, such a
		/// context just records its tag so the end-of-pass cleanup keeps it. With force, the old
		/// canvas is removed and rebuilt. A canvas with no markers is neither added nor recorded.
		/// </summary>
		private void DrawBrushOnView(DocumentContext context, bool forceDrawing)
		{
			#region initial checks
			if (_view == null || _adornmentLayer == null)
				return;
			
			if (context == null ||
				context.Links == null ||
				context.CurrentLine == null)
				return;
			#endregion

			if (forceDrawing)
				RemoveAdornmentsForTag(context.Tag);
			else
			{
				lock (_addedTags)
				{
					if (context.IsStale)
					{
						_addedTags.Add(context.Tag);
						return;
					}
				}
			}
			Canvas linkCanvas = CreateContainer(context);
			if (linkCanvas == null)
				return;

			foreach (LinkMarker marker in context.Links)
			{
				TryPlaceMarker(linkCanvas, context, marker);
			}
			if (linkCanvas.Children.Count <= 0)
				return;

			// Marked before adding so a later pass sees the line as drawn.
			lock (_addedTags)
			{
				context.IsStale = true;
				_addedTags.Add(context.Tag);
			}
			// add to the view
			AdornmentRemovedCallback removedCallback =
				 delegate(object tag, UIElement element)
				 {
					 // Reacts only when this exact canvas is removed for this tag. Removing an
					 // older canvas of the same line therefore cannot reset the state of a newer
					 // one.
					 if (Object.Equals(tag, context.Tag) && Object.Equals(element, linkCanvas))
					 {
						 lock (_addedTags)
						 {
							 context.IsStale = false;
							 _addedTags.Remove(context.Tag);
						 }
					 }
				 };


			// Placed relative to the text of the line's extent, keyed by the line's tag so
			// RemoveAdornmentsForTag can find it.
			_adornmentLayer.AddAdornment(
				AdornmentPositioningBehavior.TextRelative, context.CurrentLine.Extent, context.Tag, linkCanvas, removedCallback);
		}

		private void OnViewClosed(object sender, EventArgs e)
		{
			// The pending pass is stopped first, so no queued draw runs after the layer is cleared
			// and the handlers are detached.
			this.AbortLastUpdate();
			this.ClearAdornments();
			_view.Closed -= this.OnViewClosed;
			_view.LayoutChanged -= this.OnLayoutChanged;
			if (_editorFormatMap != null)
			{
				_editorFormatMap.FormatMappingChanged -= this.UpdateBrushsFromFormatMap;
				_editorFormatMap = null;
			}
			if (_outliningManager != null)
			{
				_outliningManager.RegionsCollapsed -= this.OnRegionsCollapsed;
				_outliningManager.RegionsExpanded -= this.OnRegionsExpanded;
				// The outlining manager is disposed here, along with its event handlers.
				_outliningManager.Dispose();
				_outliningManager = null;
			}
		}
	}
}
