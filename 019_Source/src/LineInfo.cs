/*
 * Describes the editor line and view that a set of link markers belongs to, and works out the
 * solution, project and buffer file paths for that line through Visual Studio shell services. The
 * line, the view and the native text buffer are held only through weak references, so any of them
 * can read back as null once collected. The project is found by matching document windows against
 * this line's buffer, and is then cached in the buffer's property bag so later calls skip that
 * search. Each path lookup logs any exception and falls back to a SourceLinkUtil helper, and each
 * found path is turned into a relative display path when AST is enabled.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows;
using Microsoft.VisualStudio;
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
	internal class DocumentContext
	{
		/// <summary>
		/// Property-bag key under which a weak reference to the owning EnvDTE project is cached on
		/// the text buffer, shared by every context whose line sits on that buffer.
		/// </summary>
		private const string PROJECT_DATA_KEY = "VASourceLinks_Project";
		/// <summary>
		/// Cached native buffer for the current line; cleared whenever CurrentLine is replaced, so
		/// it is looked up again for the new line.
		/// </summary>
		private WeakReference  _weakTextLines;
		private WeakReference  _weakLine;
		private WeakReference  _weakView;
		
		private IEnumerable<LinkMarker> _markers;
		private bool _isStale;
		
		//******************************************************************************
		public DocumentContext(ITextViewLine line, ITextView view)
		//******************************************************************************     
		{
			_weakView = new WeakReference(view);
			CurrentLine = line;
			// A new context starts fresh; callers flip IsStale to mark the markers as needing a
			// rebuild.
			IsStale = false;
		}

		//******************************************************************************
		internal IEnumerable<LinkMarker> Links
		//******************************************************************************     
		{
			get { return _markers; }
			set { _markers = value; }
		}
	
		//******************************************************************************
		internal object Tag
		//******************************************************************************     
		{ get { return CurrentLine?.IdentityTag; } }
		
		//******************************************************************************
		internal IWpfTextView View
		//******************************************************************************     
		{ get { return _weakView != null && _weakView.IsAlive ? _weakView.Target as IWpfTextView : null; } }
		
		//******************************************************************************
		internal ITextViewLine CurrentLine
		//******************************************************************************     
		{
			get { return _weakLine == null || !_weakLine.IsAlive ? null : _weakLine.Target as ITextViewLine; }
			set
			{
				// A null line is wrapped too, so CurrentLine then reads back null.
				_weakLine = new WeakReference(value);
				// The cached buffer belonged to the previous line, so drop it.
				_weakTextLines = null;
			}
		}//Line

		//******************************************************************************
		private IVsTextBuffer TextLines
		//******************************************************************************     
		{
			get 
			{ 
				// Without a live line there is no snapshot to read the buffer property from.
				if (CurrentLine == null)  return null;
				if (_weakTextLines == null || !_weakTextLines.IsAlive)
				{
					IVsTextBuffer textLines;
					// The native IVsTextBuffer is stored in the editor buffer's property bag under
					// its own Type as the key.
					if (TryGetTextProperty(typeof(IVsTextBuffer), out textLines))
						_weakTextLines = new WeakReference(textLines);
				}// if Text buffer lost
				// Still null here if the property was missing or the referenced buffer has been
				// collected.
				if (_weakTextLines == null || !_weakTextLines.IsAlive) return null;
				return _weakTextLines.Target as IVsTextBuffer; 
			}// get
		}// TextLines

		//******************************************************************************
		public string GetSolutionFileName()
		//******************************************************************************     
		{
			try 
			{
				// Thrown off the UI thread, but the catch below logs it and the DTE-based fallback
				// path is used.
				ThreadHelper.ThrowIfNotOnUIThread("SolutionFileName");
				
				string filename  = null;
				string fullname  = null;
				string directory = null;
				var sol = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution2;
				// Of the three outputs only the full solution path is returned; a missing service
				// or a non-S_OK result falls through to the fallback.
				if (sol != null && (sol.GetSolutionInfo(out filename, out fullname, out directory) == VSConstants.S_OK))
				{
					if (SourceLinkManager.IsAstEnabled())
					{
						// The second argument is 1 here, 2 for the project path and 3 for the
						// buffer path.
						fullname = SourceLinkUtil.ToRelativeDisplayPath(fullname, 1);
					}
					return fullname;
				}
			} 
			catch (Exception e) { SourceLinkUtil.LogException(e, true); }
			
			if (SourceLinkManager.IsAstEnabled()) SourceLinkManager.WriteTestLog("SolutionFileName from DTE.ActiveDocument!", true);
			return SourceLinkUtil.SolutionPath(null);
		}//GetSolutionFileName

		/// <summary>
		/// Lazily yields every open document window frame, pulling one at a time until Next stops
		/// returning S_OK or fetches nothing; being an iterator, the thread check runs on the first
		/// MoveNext rather than at the call.
		/// </summary>
		private static IEnumerable<IVsWindowFrame> EnumerateDocumentWindowFrames()
		{
			ThreadHelper.ThrowIfNotOnUIThread("EnumerateDocumentWindowFrames");
			var uiShell = (Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell);
			IEnumWindowFrames frameEnum;
			if (uiShell != null && uiShell.GetDocumentWindowEnum(out frameEnum) == VSConstants.S_OK && frameEnum != null)
			{
				IVsWindowFrame[] docFrames = new IVsWindowFrame[1];
				uint fetched;
				while(frameEnum.Next(1, docFrames, out fetched) == VSConstants.S_OK && fetched == 1)
				{
					yield return docFrames[0];
				}// while
			}// if
		}
		
		/// <summary>
		/// Asks a window frame for its view as the COM interface T, using T's interface GUID, and
		/// wraps the returned pointer in a typed runtime wrapper; returns null on a null frame, a
		/// failed query, a wrong type or any exception.
		/// </summary>
		private static T QueryFrameViewInterface<T>(IVsWindowFrame frame) where T :class
		{
			try 
			{
				ThreadHelper.ThrowIfNotOnUIThread("QueryFrameViewInterface");
				if (frame == null) return null;
				
				var type = typeof(T);
				var guid = type.GUID;
				IntPtr ptr;
				if (frame.QueryViewInterface(ref guid, out ptr) == VSConstants.S_OK && ptr != IntPtr.Zero)
				{
					return Marshal.GetTypedObjectForIUnknown(ptr,type) as T;
				}// if
			}
			catch (Exception e) { SourceLinkUtil.LogException(e, true); }
			return null;
		}
		
		/// <summary>
		/// Reads property id from the hierarchy's root item and returns it as T, or null when the
		/// hierarchy is null, the call fails or the value is not a T.
		/// </summary>
		private static T GetHierarchyRootProperty<T>(IVsHierarchy hier, int id) where T :class
		{
			try 
			{
				ThreadHelper.ThrowIfNotOnUIThread("GetHierarchyRootProperty");
				if (hier == null) return null;
				object obj;
				if (hier.GetProperty(VSConstants.VSITEMID_ROOT, id, out obj) == VSConstants.S_OK)
				{
					return obj as T;
				}// if
			}
			catch (Exception e) { SourceLinkUtil.LogException(e, true); }
			return null;
		}
		
		private bool TryGetTextProperty<T>(object id, out T data)
		{
			var line = CurrentLine;
		
			// Every link from line to property bag is checked, because a stale line may have lost
			// its snapshot or buffer.
			if (line != null && 
				line.Snapshot != null &&
				line.Snapshot.TextBuffer != null &&
				line.Snapshot.TextBuffer.Properties != null 	)
			{
				return line.Snapshot.TextBuffer.Properties.TryGetProperty(id, out data);
			}
			
			data = default(T);
			return false;
		}
		
		private bool TrySetTextProperty<T>(object id, T data)
		{
			var line = CurrentLine;
			// Returns false without storing anything when any link in the chain is missing.
			if (line == null || 
				line.Snapshot == null ||
				line.Snapshot.TextBuffer == null ||
				line.Snapshot.TextBuffer.Properties == null 	) return false;
			line.Snapshot.TextBuffer.Properties[id] = data;
			return true;
		}
		
		//******************************************************************************
		public string GetProjectFileName()
		//******************************************************************************     
		{
			var line = CurrentLine;
			if (line == null) return null;
			try 
			{
				ThreadHelper.ThrowIfNotOnUIThread("ProjectFileName");
			
				WeakReference weakProj;
				// Fast path: reuse the project cached on this buffer by an earlier call, as long
				// as it has not been collected.
				if (TryGetTextProperty(PROJECT_DATA_KEY, out weakProj) && weakProj != null && weakProj.IsAlive)
				{
					var dteProj = weakProj.Target as EnvDTE.Project;
					if (dteProj != null)
					{
						string fileName = dteProj.FullName;
						if (SourceLinkManager.IsAstEnabled())
						{
							fileName = SourceLinkUtil.ToRelativeDisplayPath(fileName, 2);
						}
						return fileName;
					}
				}
				
				IVsTextBuffer textBuffer = TextLines;
				if (textBuffer == null) return null;
				// Slow path: find the document window whose code window shows this exact buffer,
				// comparing by object identity.
				foreach(var frame in EnumerateDocumentWindowFrames())
				{
					IVsCodeWindow codeWnd = QueryFrameViewInterface<IVsCodeWindow>(frame);
					IVsTextLines txtLines;
					if (codeWnd != null && 
						codeWnd.GetBuffer(out txtLines) == VSConstants.S_OK && 
						(object)txtLines == (object)textBuffer)
					{
						object docCookieObj = null;
						// A frame without a cookie ends the whole window search, so control
						// reaches the fallback below.
						if (frame.GetProperty((int) __VSFPROPID.VSFPROPID_DocCookie, out docCookieObj) != VSConstants.S_OK) { break; }
						// The cookie arrives boxed as int, so it must be unboxed to int before
						// converting to uint; a direct cast to uint would throw.
						uint docCookie = (uint)(int) docCookieObj;
						var enumDocs = new Microsoft.VisualStudio.Shell.RunningDocumentTable(ServiceProvider.GlobalProvider);
						// Scan the running document table for the entry with this cookie to reach
						// the hierarchy that owns the document.
						foreach (var doc in enumDocs)
						{
							if (doc.DocCookie == docCookie)
							{
								var dteProj = GetHierarchyRootProperty<EnvDTE.Project>(doc.Hierarchy, (int) __VSHPROPID.VSHPROPID_ExtObject);
								// Leaves only the table scan; the outer loop goes on with the next
								// window frame.
								if (dteProj == null) break;
								// Cache the project weakly so the next call takes the fast path
								// without keeping the project alive.
								TrySetTextProperty(PROJECT_DATA_KEY, new WeakReference(dteProj));
								string fileName = dteProj.FullName;
								if (SourceLinkManager.IsAstEnabled())
								{
									fileName = SourceLinkUtil.ToRelativeDisplayPath(fileName, 2);
								}
								return fileName;
							}// if
						}// foreach
					}// if
				}// foreach
			}
			catch (Exception e) { SourceLinkUtil.LogException(e, true); }
			
			if (SourceLinkManager.IsAstEnabled()) SourceLinkManager.WriteTestLog("ProjectFileName from DTE.ActiveDocument!", true);
			return SourceLinkUtil.ActiveProjectPath(null);
		}//GetProjectFileName
		
		//******************************************************************************
		public string GetBufferFileName()
		//******************************************************************************     
		{
			// Unlike the other lookups this check sits outside the try, so calling off the UI
			// thread throws to the caller.
			ThreadHelper.ThrowIfNotOnUIThread("BufferFileName");
			var line = CurrentLine;
			if (line == null) return null;
			try 
			{
				IVsTextBuffer textBuffer = TextLines;
				
				if (textBuffer != null) 
				{
					IPersistFileFormat pff = textBuffer as IPersistFileFormat;
					if (pff != null) {
						string ppzsFilename = null;
						uint iggected;
						// The second output is not used; only the current file name matters.
						if (pff.GetCurFile(out ppzsFilename, out iggected) == VSConstants.S_OK)
						{
							// Normalizes the reported name to an absolute path before any display
							// conversion.
							ppzsFilename = System.IO.Path.GetFullPath(ppzsFilename);

							if (SourceLinkManager.IsAstEnabled())
							{
								ppzsFilename = SourceLinkUtil.ToRelativeDisplayPath(ppzsFilename, 3);
							}
							return ppzsFilename;
						}// if (pff.GetCurFile(out ppzsFilename, out iggected) 
					}// if (pff != null)
				}//if (textBuffer != null)
			}
			catch (Exception e) { SourceLinkUtil.LogException(e, true); }

			if (SourceLinkManager.IsAstEnabled()) SourceLinkManager.WriteTestLog("BufferFileName from DTE.ActiveDocument!", true);
			return SourceLinkUtil.ActiveDocumentPath(null);
		}//GetBufferFileName
		
		//******************************************************************************
		public bool IsStale
		//******************************************************************************     
		{
			get { return _isStale; }
			set { _isStale = value; }
		}
	}// DocumentContext
}
