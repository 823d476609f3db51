/*
 * Represents one regex match of a link pattern on an editor line: it keeps the spans of the whole
 * match and of optional keyword and value groups as offsets into the line text, and a pattern
 * index that selects the regex, renderer, group indexes and options from parallel arrays in
 * SourceLinkManager. RefreshContext builds and caches a MarkerContext with the line number, texts
 * and file, project and solution paths, then expands the pattern's URL or executable and arguments
 * from that context. The context is also given EvalMarkerSubstitutionTarget as a callback for
 * values computed on demand, such as the hover event and the marker, caret and viewport bounds.
 * Bounds come back as left, top, right, bottom, either relative to the viewport or converted to
 * screen coordinates.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Utilities;
using Match = System.Text.RegularExpressions.Match;

namespace DradaVia.SourceLinks
{
	internal class LinkMarker
	{
		/// <summary>
		/// Each span is a (start, length) pair in line-text coordinates; keyword and value stay
		/// null when their group is unused or did not match.
		/// </summary>
		private Tuple<int,int> _markerSpan;
		private Tuple<int,int> _keywordSpan;
		private Tuple<int,int> _valueSpan;
		private MarkerContext _markerContext;
		private DocumentContext _lineInfo;
		private EventArgs _eventArgs;
		/// <summary>
		/// Index into SourceLinkManager's pattern arrays; out of range means the marker is inactive
		/// and every lookup returns null.
		/// </summary>
		private int _patternIdx = -1;
		
		//******************************************************************************
		public LinkMarker(DocumentContext lineInfo, Match match, int offset, int idx)
		//******************************************************************************     
		{
			_lineInfo = lineInfo;
			_patternIdx = idx;
			
			// offset moves match positions from the searched text into line coordinates; for
			// example a match at index 4 in text that begins at column 10 gives a marker column of
			// 14.
			_markerSpan = Tuple.Create(match.Index + offset, match.Length);
			
			Tuple<int,int> captures = GroupIndices();
			if (captures != null) 
			{
				// A negative group index means the pattern defines no such group.
				if (captures.Item1 >= 0)
				{
					Group grp = match.Groups[captures.Item1];
					// Optional groups that did not take part in the match are skipped, leaving
					// that span null.
					if (grp != null && grp.Success)
						_keywordSpan = Tuple.Create(grp.Index + offset, grp.Length);
				}
			
				if (captures.Item2 >= 0)
				{
					Group grp = match.Groups[captures.Item2];
					if (grp != null && grp.Success)
						_valueSpan = Tuple.Create(grp.Index + offset, grp.Length);
				}
			}// if not null
		}
		
		//******************************************************************************
		internal MarkerContext RefreshContext()
		//******************************************************************************     
		{
			{
				ThreadHelper.ThrowIfNotOnUIThread("Context");
				// An inactive marker has no pattern or span to describe, so no context is built.
				if (!IsActive) return null;
				
				//--- target update check
				if (_markerContext != null)
				{
					// The cached context is returned unchanged only while all three paths still
					// match; otherwise the paths and the link target are recomputed below, but
					// line, column and captured texts keep their first values.
					if (_markerContext.FileName == _lineInfo.GetBufferFileName() &&
						 _markerContext.ProjectName == _lineInfo.GetProjectFileName() &&
						 _markerContext.SolutionName == _lineInfo.GetSolutionFileName())
					{
						return _markerContext;
					}// if targert is same as lineinfo
				}
				else {
					Func<string,object,object> evalSubstitution = EvalMarkerSubstitutionTarget;
					// Binds a non-public MarkerContext instance constructor that takes the
					// substitution callback.
					_markerContext = Activator.CreateInstance(
						typeof(MarkerContext), 
						System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
						null,
						new object[] {evalSubstitution},
						null)
						as MarkerContext;
					
					try {
						if (_lineInfo.CurrentLine != null)
						{
							ITextSnapshotLine txtLine = _lineInfo.CurrentLine.Start.GetContainingLine();
							if (txtLine != null) 
							{
								_markerContext.Line = txtLine.LineNumber + 1;
								_markerContext.LineText = txtLine.GetText();
								_markerContext.Column = this.Column + 1;
								
								// The spans were recorded against this same line text, so the
								// substrings line up.
								_markerContext.MarkerText = GetMarkerText(_markerContext.LineText);
								_markerContext.KeywordText = GetKeywordText(_markerContext.LineText);
								_markerContext.ValueText = GetValueText(_markerContext.LineText);
							
							}// if
						}// if
					} 
					catch (Exception e)
					{ 
						SourceLinkUtil.LogException(e, true);
					}
				}// if new target
				
				// Runs both for a new context and for a cached one whose paths changed.
				try {
					_markerContext.FileName    = _lineInfo.GetBufferFileName();
					_markerContext.ProjectName = _lineInfo.GetProjectFileName();
					_markerContext.SolutionName = _lineInfo.GetSolutionFileName();
				} 
				catch (Exception e) { SourceLinkUtil.LogException(e, true); }
				
				//-- Generate the live urlExe string or live exe and args
				try {
					// Reset first so that a missing option or an empty UrlExe leaves no target
					// from an earlier refresh.
					_markerContext.Url  = null;
					_markerContext.Exe = null;
					_markerContext.ExeArgs = null;
				
					HwLinkOptions options = this.GetOptions();
					if (options != null) 
					{
						Func<string,string> expand = MarkerSubstitutionFactory(_markerContext);
						string urlExe = options.UrlExe;
						if (!String.IsNullOrEmpty(urlExe))
						{
							// KEYWORD and VALUE are expanded first, for both behaviours.
							urlExe = SourceLinkUtil.ExpandMacros(urlExe, new Func<string,string>[] { expand });
							if (options.Behavior == HwLinkOptions.LinkBehavior.ShellExecute)
							{
								Func<string,string> evalMarkerInfo = ExeSubstitutionFactory(_markerContext);
								// For ShellExecute the already expanded string is expanded again
								// with FILE, SOLUTION and PROJECT path keys to give the
								// executable.
								_markerContext.Exe = SourceLinkUtil.ExpandMacros(urlExe, new Func<string,string>[] { evalMarkerInfo });
								
								_markerContext.ExeArgs = options.Args;
								if (!String.IsNullOrEmpty(_markerContext.ExeArgs))
								{
									// Arguments go through the same two passes, keyword/value
									// first and then the path keys.
									_markerContext.ExeArgs = SourceLinkUtil.ExpandMacros(_markerContext.ExeArgs, new Func<string,string>[] { expand });
									_markerContext.ExeArgs = SourceLinkUtil.ExpandMacros(_markerContext.ExeArgs, new Func<string,string>[] { evalMarkerInfo });
								}
							}
							else 
							{
								// Any other behaviour uses the string as a URL, with only KEYWORD
								// and VALUE expanded.
								_markerContext.Url = urlExe;
							}
						}// if
					}//if options
				}// try
				catch (Exception e) { SourceLinkUtil.LogException(e, true); }
				return _markerContext;
			}
		}//Context

		
		//******************************************************************************
		internal UIElement CreateAdornment(double maxWidth, double maxHeight)
		//******************************************************************************     
		{
			// The renderer is this pattern's entry in SourceLinkManager.LinkPlugins, shared with
			// every marker of the same pattern index, so the Box style set here stays on it.
			SourceLinkMarker style = GetRenderer();
			if (style != null)
			{
				style.SetStyle(SourceLinkMarker.MarkerStyle.Box);
				return style.CreateVisual(new Size(maxWidth,maxHeight));
			}
			return null;
		}
		
		//******************************************************************************
		public int LinkIndex()
		//******************************************************************************     
		{ return _patternIdx; }
		
		//******************************************************************************
		public Regex Pattern()
		//******************************************************************************     
		{ return _patternIdx >= 0 && _patternIdx < SourceLinkManager.LinkRegexes.Length ? SourceLinkManager.LinkRegexes[_patternIdx] : null; }
		
		//******************************************************************************
		public SourceLinkMarker GetRenderer()
		//******************************************************************************     
		{ return _patternIdx >= 0 && _patternIdx < SourceLinkManager.LinkPlugins.Length ? SourceLinkManager.LinkPlugins[_patternIdx] : null; }
		
		//******************************************************************************
		public Tuple<int,int> GroupIndices()
		//******************************************************************************     
		{ return _patternIdx >= 0 && _patternIdx < SourceLinkManager.LinkGroupIndexes.Length ? SourceLinkManager.LinkGroupIndexes[_patternIdx] : null; }
		
		//******************************************************************************
		public HwLinkOptions GetOptions()
		//******************************************************************************  
		{ return SourceLinkManager.Options?.GetLinkAt(_patternIdx, true); }

		//******************************************************************************
		public IPlugin Plugin()
		//******************************************************************************  
		{ return GetOptions()?.Plugin; }

		//******************************************************************************
		/// <summary>
		/// <param name="lineText">DocumentContext line text</param>
		/// </summary>
		public string GetMarkerText(string lineText) 
		//******************************************************************************     
		{
			// Returns an empty string when there is no span or no text; a span beyond the end of
			// lineText makes Substring throw.
			if (_markerSpan == null || String.IsNullOrEmpty(lineText)) return String.Empty;
			return lineText.Substring(_markerSpan.Item1, _markerSpan.Item2);
		}
		
		//******************************************************************************
		/// <summary>
		/// <param name="lineText">DocumentContext line text</param>
		/// </summary>
		public string GetKeywordText(string lineText) 
		//******************************************************************************     
		{
			// Empty when the pattern has no keyword group, the group did not match, or the text is
			// empty.
			if (_keywordSpan == null || String.IsNullOrEmpty(lineText)) return String.Empty;
			return lineText.Substring(_keywordSpan.Item1, _keywordSpan.Item2);
		}

		//******************************************************************************
		/// <summary>
		/// <param name="lineText">DocumentContext line text</param>
		/// </summary>
		public string GetValueText(string lineText) 
		//******************************************************************************     
		{
			// Empty when the pattern has no value group, the group did not match, or the text is
			// empty.
			if (_valueSpan == null || String.IsNullOrEmpty(lineText)) return String.Empty;
			return lineText.Substring(_valueSpan.Item1, _valueSpan.Item2);
		}
		
		//******************************************************************************
		/// <summary>
		/// <param name="snapshot">DocumentContext snapshot</param>
		/// </summary>
		public SnapshotSpan? GetMarkerSpan(ITextSnapshot snapshot) 
		//******************************************************************************     
		{
			// Needs a live, valid view line to map into the given snapshot.
			if (_lineInfo == null || _lineInfo.CurrentLine == null || !_lineInfo.CurrentLine.IsValid) return null;
			IMappingSpan exSpan = _lineInfo.CurrentLine.ExtentAsMappingSpan;
			if (exSpan == null) return null;
			NormalizedSnapshotSpanCollection spans = exSpan.GetSpans(snapshot);
			if (spans == null || spans.Count == 0) return null;
			// The line extent is mapped into the snapshot and the column is added to the start of
			// its first span; for example a line starting at 120 with column 6 and length 4 gives
			// the span 126–130.
			int lineOffset0 = spans[0].Start.Position;
			if ((lineOffset0 + this.Column) >= 0 && 
				(lineOffset0 + this.Column + this.Length) <= snapshot.Length)
			{
				int lineOffset = lineOffset0 + this.Column;
				if (lineOffset + this.Length <= snapshot.Length)
				{
					return new SnapshotSpan(snapshot, lineOffset, this.Length);
				}// if
			}//if
			// Null when the marker would start before the snapshot or run past its end.
			return null;
		}//GetSnapshotSpan()
		
		//******************************************************************************
		public bool IsActive
		//******************************************************************************     
		{ get { return _patternIdx >= 0 && _patternIdx < SourceLinkManager.LinkRegexes.Length && _markerSpan != null; } }
		
		//******************************************************************************
		public int Column
		//******************************************************************************     
		{ get { return _markerSpan == null ? -1 : _markerSpan.Item1; } }
		
		//******************************************************************************
		public int Length
		//******************************************************************************     
		{ get { return _markerSpan == null ? 0 : _markerSpan.Item2; } }
		
		//******************************************************************************
		private object EvalMarkerSubstitutionTarget(string name, object target)
		//******************************************************************************     
		{
			// Callback given to MarkerContext; the target argument is not used, and any unknown
			// name returns null.
			switch(name)
			{
				// When no hover event has been stored, an empty EventArgs is returned instead of
				// null.
				case "EVENT_ARGS":     return HoverEventArgs ?? EventArgs.Empty;
				case "IS_MOUSE_EVENT": return HoverEventArgs is MouseEventArgs || HoverEventArgs is MouseHoverEventArgs;
				case "MARKER_BOUNDS":
				case "MARKER_BOUNDS_SCREEN":
					// The _SCREEN variants return the same rectangle converted to screen
					// coordinates.
					return EvalMarkerBounds(name == "MARKER_BOUNDS_SCREEN");
				case "CARET_BOUNDS":
				case "CARET_BOUNDS_SCREEN":
					return EvalCaretBounds(name == "CARET_BOUNDS_SCREEN");
				case "VIEWPORT_BOUNDS":
				case "VIEWPORT_BOUNDS_SCREEN":
					return EvalViewportBounds(name == "VIEWPORT_BOUNDS_SCREEN");
				default:
					return null;
			}// switch
		}

		//******************************************************************************
		private static Func<string,string> MarkerSubstitutionFactory(MarkerContext thisContext)
		//******************************************************************************     
		{
			// KEYWORD and VALUE are read from the context each time the function is called; any
			// other key returns null so that macro is not replaced here.
			return key => {
				switch(key)
				{
					case "KEYWORD": return thisContext.KeywordText;
					case "VALUE": return thisContext.ValueText;
					default: return null;
				}// switch
			};
		}//MarkerSubstitutionFactory()
		
		//******************************************************************************
		private static Func<string,string> ExeSubstitutionFactory(MarkerContext thisContext)
		//******************************************************************************
		{
			// Each path helper is created on the first key with its prefix and reused for later
			// keys from the same factory call.
			SourceLinkUtil.LazyPathParts fileInfo = null;
			SourceLinkUtil.LazyPathParts solutionInfo = null;
			SourceLinkUtil.LazyPathParts projectInfo = null;
			return key => {
				// Any key starting with FILE, SOLUTION or PROJECT creates that prefix's helper
				// even when the full key is unknown and returns null.
				if (key.StartsWith("FILE"))
				{
					// The lambda reads FileName from the context when the helper asks for it, not
					// when the factory is built.
					if (fileInfo == null) fileInfo = new SourceLinkUtil.LazyPathParts(() => { return thisContext.FileName; });
					switch(key)
					{
						case "FILEPATH": return fileInfo.GetPath(null);
						case "FILEDIR":  return fileInfo.GetDirectory(null);
						case "FILENAME": return fileInfo.GetFileName(null);
						case "FILEEXT":  return fileInfo.GetExtension(null);
						default: return null;
					}
				}
				else if (key.StartsWith("SOLUTION"))
				{
					if (solutionInfo == null) solutionInfo = new SourceLinkUtil.LazyPathParts(() => { return thisContext.SolutionName; });
					switch(key)
					{
						case "SOLUTIONPATH": return solutionInfo.GetPath(null);
						case "SOLUTIONDIR":  return solutionInfo.GetDirectory(null);
						case "SOLUTIONNAME": return solutionInfo.GetFileName(null);
						case "SOLUTIONEXT":  return solutionInfo.GetExtension(null);
						default: return null;
					}
				}
				else if (key.StartsWith("PROJECT"))
				{
					if (projectInfo == null) projectInfo = new SourceLinkUtil.LazyPathParts(() => { return thisContext.ProjectName; });
					switch(key)
					{
						case "PROJECTPATH": return projectInfo.GetPath(null);
						case "PROJECTDIR":  return projectInfo.GetDirectory(null);
						case "PROJECTNAME": return projectInfo.GetFileName(null);
						case "PROJECTEXT":  return projectInfo.GetExtension(null);
					}
				}
				
				return null;
			};
			
		}//ExeSubstitutionFactory()
		
		//******************************************************************************
		private double[] EvalMarkerBounds(bool convertWindowCoords)
		//******************************************************************************     
		{
			// Returns null for an inactive marker, a collected line, an unmappable marker span or
			// a missing view.
			if (!IsActive) return null;
			
			try {
				var line = _lineInfo?.CurrentLine;
				if (line == null) return null;
				
				SnapshotSpan? markerSpan = GetMarkerSpan(line.Snapshot);
				if (!markerSpan.HasValue) return null;
				
				// Only the first text bounds rectangle of the marker span is used.
				Collection<TextBounds> tb = line.GetNormalizedTextBounds(markerSpan.Value);
				IWpfTextView view = _lineInfo?.View;
				if (view != null && tb != null && tb.Count > 0)
				{
					TextBounds txtBounds = tb[0];
					// Converted to viewport-relative values; for example text left 250 with
					// ViewportLeft 200 gives 50.
					double left   = txtBounds.Left   - view.ViewportLeft;
					double top    = txtBounds.Top    - view.ViewportTop;
					double right  = txtBounds.Right  - view.ViewportLeft;
					double bottom = txtBounds.Bottom - view.ViewportTop;
					if (convertWindowCoords) ConvertToScreenCoordinates(view, ref left, ref top, ref right, ref bottom);
					return new double[] {left,top,right,bottom};
				}// if textbounds
			}
			catch (Exception e) {
				SourceLinkUtil.LogException(e, true);
			}
			return null;
		}//EvalMarkerBounds()
		
		//******************************************************************************
		private double[] EvalViewportBounds(bool convertScreenCoords)
		//******************************************************************************     
		{
			if (!IsActive) return null;
			
			try {
				var view = _lineInfo?.View;
				if (view != null) 
				{
					// Returned as the viewport edges themselves, without subtracting the viewport
					// origin as the marker and caret bounds do.
					double left   = view.ViewportLeft;
					double top    = view.ViewportTop;
					double right  = view.ViewportRight;
					double bottom = view.ViewportBottom;
					if (convertScreenCoords) ConvertToScreenCoordinates(view, ref left, ref top, ref right, ref bottom);
					return new double[] {left,top,right,bottom};
				}// if view
			}
			catch (Exception e) {
				SourceLinkUtil.LogException(e, true);
			}
			return null;
		}//EvalViewportBounds()
		
		//******************************************************************************
		private double[] EvalCaretBounds(bool convertWindowCoords)
		//******************************************************************************     
		{
			if (!IsActive) return null;
			
			try {
				var line = _lineInfo?.CurrentLine;
				if (line == null) return null;
				
				// The marker span is only checked here, so caret bounds are null whenever the
				// marker cannot be located in the snapshot.
				SnapshotSpan? markerSpan = GetMarkerSpan(line.Snapshot);
				if (!markerSpan.HasValue) return null;
				
				var view = _lineInfo?.View;
				if (view == null || view.Caret == null) return null;
				
				ITextCaret caret = view.Caret;
				
				// Caret edges are made viewport-relative in the same way as marker bounds.
				double left   = caret.Left   - view.ViewportLeft;
				double top    = caret.Top    - view.ViewportTop;
				double right  = caret.Right  - view.ViewportLeft;
				double bottom = caret.Bottom - view.ViewportTop;
				if (convertWindowCoords) ConvertToScreenCoordinates(view, ref left, ref top, ref right, ref bottom);
				return new double[] {left,top,right,bottom};
			}
			catch (Exception e) {
				SourceLinkUtil.LogException(e, true);
			}
			return null;
		}//EvalCaretBounds()

		//******************************************************************************
		private static void ConvertToScreenCoordinates(IWpfTextView view, ref double left, ref double top, ref double right, ref double bottom)
		//******************************************************************************     
		{
			try {
				if (view?.VisualElement != null)
				{
					// Both corners are converted before any output is assigned, so if either
					// conversion throws, all four values keep their incoming coordinates.
					Point topLeft = view.VisualElement.PointToScreen(new Point(left,top));
					Point bottomRight = view.VisualElement.PointToScreen(new Point(right,bottom));
					left   = topLeft.X;
					top    = topLeft.Y;
					right  = bottomRight.X;
					bottom = bottomRight.Y;
				}
			}
			catch (Exception e) {
				SourceLinkUtil.LogException(e, true);
			}
		}//ConvertToScreenCoordinates
		
		//******************************************************************************
		internal EventArgs HoverEventArgs
		//******************************************************************************     
		{
			get { return _eventArgs; }
			set { _eventArgs = value; }
		}
	}// LinkMarker
}
