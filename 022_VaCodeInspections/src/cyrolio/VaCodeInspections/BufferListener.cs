using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using TelvoVan.VaCodeInspections.IPC;
using DradaVia.VisualAssist;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.Interop;
using TelvoVan.VaCodeInspections.Controls;

namespace TelvoVan.VaCodeInspections
{
	/// <summary>
	/// One of these persists for each buffer (not view).
	/// So if you have two windows open for the same file,
	/// there will be 2 views, but 1 BufferListener.
	/// </summary>
	public class BufferListener 
		: IVsSolutionEvents
		, IVsUpdateSolutionEvents3
		, IVsHierarchyEvents
		, IDisposable
	{
		private static int listener_ids = 0;
		private readonly int listener_id = Interlocked.Increment(ref listener_ids);

		public static volatile bool UsePwForEditorLink = false;
		public static volatile bool StopParsing_global = false;
		internal static readonly List<BufferListener> sAllBufferListeners = new List<BufferListener>();

        internal static class ParserStats
        {
            public static int max_in_parallel { get { return 1; } }
            public static readonly System.Collections.Generic.HashSet<string> currently_parsing = new System.Collections.Generic.HashSet<string>();
            public static readonly System.Threading.AutoResetEvent currently_parsing_changed_event = new System.Threading.AutoResetEvent(false);

            public class QueuedParseEntry
            {
                public CancellationCookie cancellation_cookie;
                public string filename;
                public int id;
            }
            public static readonly System.Collections.Generic.LinkedList<QueuedParseEntry> queued_parses = new System.Collections.Generic.LinkedList<QueuedParseEntry>();

            public static readonly object @lock = queued_parses;
            public static readonly int max_queued = 4;
            public static readonly int recheck_period_ms = 250;
#pragma warning disable IDE1006 // Naming Styles
            public static readonly int timer_interval_ms = 500;
            public static readonly double timer_penalty_queue_full = 1.0;
            public static readonly double timer_penalty_max_parses = 1.0;
#pragma warning restore IDE1006 // Naming Styles
        }

        internal bool server_restarted = false;

        private bool? autodetectutf8 = null;
        public static readonly bool autodetectutf8_default = true;

		/// <summary>
		/// Queue of background tasks for this buffer.
		/// </summary>
		internal TaskQueue _taskQueue = new TaskQueue();

		/// <summary>
		/// List of nonclosed editors currently using this buffer listener.
		/// </summary>
		internal readonly List<ViewListener> _views = new List<ViewListener>();

		/// <summary>
		/// Hierarchy property holding the active context project of a shared item.
		/// </summary>
		private const int VSHPROPID_SharedItemContextHierarchy = -2143;

		/// <summary>
		/// Inspects the active project to get build settings.
		/// </summary>
		private static IPC.IProjectItemInspector _projectItemInspector;

		/// <summary>
		/// Currently active listener, keys off window activation.
		/// We need this because we can't control the BufferHandler's activation state directly.
		/// </summary>
		private static BufferListener _activeListener = null;

		/// <summary>
		/// Solution closing flag, to disable rebuild of the file parser's compilation data.
		/// </summary>
		private bool _slnClosed = false;

		/// <summary>
		/// true if our initialization is complete, otherwise false.
		/// </summary>
		private bool _initialized = false;

		/// <summary>
		/// true if we've checked to see if our package is availble to ask for IVsTextBuffer.
		/// </summary>
		private bool _checkedPkgBufferAdapter = false;

		/// <summary>
		/// true if we should try to keep the shared file parser alive, otherwise false.
		/// </summary>
		private bool _enabled = false;

		/// <summary>
		/// The file parser we use to scan the file.
		/// Only this BufferListener object will use this instance.
		/// It has an affinity to a running instance of IFileParserServer.
		/// </summary>
		private IFileParser2 _fileParser;

		/// <summary>
		/// Timer which triggers when some user interaction / background work is done.
		/// We keep track of/cancel work on this thread.
		/// </summary>
		private System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Timer which detects when servers are restarted.
        /// </summary>
        private System.Windows.Forms.Timer _serverRestartedTimer;

		private ITextBuffer _textBuffer;

		private ITextDocument _textDoc;

		private int _refCount = 0;

		private CancellationCookie _parseTaskCancellationCookie;

		/// <summary>
		/// Latest results from our parser, if any have completed.
		/// </summary>
		private IParseResults _latestResults;

		/// <summary>
		/// Cached list of fix triggerwords against their source positions
		/// </summary>
		private List<KeyValuePair<Span, IQuickFix>> _latestTriggerSpanMap;

		private uint _slnEventsCookie;

		private uint _updateSlnEventsCookie;

		private IVsHierarchy _sharedItemsHierarchy;

		private uint _sharedItemsHierarchyEventsCookie;

		private EnvDTE.Project _activeDteProject;

		private EnvDTE.ProjectItem _dteProjectItem;


		/// <summary>
		/// ATTACH
		/// </summary>
		/// <param name="textBuffer"></param>
		/// <returns></returns>
		public static BufferListener AcquireFor(ITextBuffer textBuffer)
		{
			// Never allowed to create one of these on a background thread?
			// If you can violate this
			// https://docs.microsoft.com/en-us/visualstudio/extensibility/internals/documentinfo-interface
			// will throw "The calling thread cannot access this object because a different thread owns it."
			
			if (VaCodeInspectionsPackage.EditorAdaptersFactoryService == null)
                return null;
			
			if (textBuffer == null)
				return null;
			
			if (!textBuffer.ContentType.IsOfType("C/C++"))
				return null;

			// textView.Properties is intended to be global across all consumers.
			// Ours is a singleton... so lock the target globally... done deal!
			BufferListener bufListener;
			lock (textBuffer)
			{
				bufListener = textBuffer.Properties.GetOrCreateSingletonProperty(() =>
				{
					var bufferListener = new BufferListener();

					if (!bufferListener.Init(textBuffer))
						return null;
					
					return bufferListener;
				});
			}

			bufListener?.AddRef();
			return bufListener;
		}

		/**
		 * VS Solution events
		 */
		#region IVsSolutionEvents Members

#pragma warning disable CS8765 // Nullability of types of parameter doesn't match overridden member (possibly because of nullability attributes).

		public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
		{
			// pHierarchy is the project being opened
			return VSConstants.S_OK;
		}

		public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
		{
			return VSConstants.S_OK;
		}

		public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
		{
			// Okay to unload project at any time
			return VSConstants.S_OK;
		}

		public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
		{
			return VSConstants.S_OK;
		}

		public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
		{
			// okay to close at any time
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Weird place to handle this for us, but we should probably just shut down everything here.
		/// </summary>
		/// <param name="pUnkReserved"></param>
		/// <returns></returns>
		public int OnBeforeCloseSolution(object pUnkReserved)
		{
			// final chance to stop everything

			QueueDisposeTask(_fileParser);
			_fileParser = null;
			_slnClosed = true;

			return VSConstants.S_OK;
		}

		public int OnAfterCloseSolution(object pUnkReserved)
		{
			// no op
			return VSConstants.S_OK;
		}

		/// <summary>
		/// For example, "Debug" and "x64".
		/// </summary>
		public int OnBeforeActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
		{
			// no op
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Re-init our file parser to pick up changes in project configuration properties (e.g. include directories).
		/// </summary>
		public int OnAfterActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
		{
			if (RebuildFileParser())
                Kick();
			return VSConstants.S_OK;
		}
		#endregion

		#region IVsHierarchyEvents Members

		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			return VSConstants.S_OK;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		public int OnItemDeleted(uint itemid)
		{
			return VSConstants.S_OK;
		}
		
		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (itemid == VSConstants.VSITEMID_ROOT && propid == VSHPROPID_SharedItemContextHierarchy && _sharedItemsHierarchy != null)
			{
				// grab the most current value
				object valueObj;
				_sharedItemsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, VSHPROPID_SharedItemContextHierarchy, out valueObj);

				if (valueObj is IVsHierarchy)
				{
					// change the vsactiveproject to match the inactive project
					object vsHierarchy;
					((IVsHierarchy)valueObj).GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out vsHierarchy);

					if (vsHierarchy is EnvDTE.Project && _activeDteProject != (EnvDTE.Project)vsHierarchy)
					{
						_activeDteProject = (EnvDTE.Project)vsHierarchy;
						if (RebuildFileParser())
                            Kick();
					}
				}
			}

			return VSConstants.S_OK;
		}

		public int OnInvalidateItems(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return VSConstants.S_OK;
		}
		#endregion
#pragma warning restore CS8765

		internal static void DisposeAll()
		{
			try
			{
				lock (sAllBufferListeners)
				{
					foreach (var list in sAllBufferListeners.ToArray())
                        list?.Dispose();
					sAllBufferListeners.Clear();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex);
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				if (--_refCount > 0)
					return;
			}

			lock (sAllBufferListeners)
                sAllBufferListeners.Remove(this);

            System.Diagnostics.Trace.WriteLine(string.Format("VA: BufferListener disposed for {0} (remaining={1}).",
                (NormalizeFilePath(_textDoc?.FilePath ?? _fileParser?.filePath ?? "?")),
                (sAllBufferListeners.Count())));

            if (_activeListener == this)
				_activeListener = null;
            
			Settings.SettingsChanged -= OnSettingsChanged;
			DebuggerEvents.ModeChanged -= OnSettingsChanged;

			var pi = _projectItemInspector;
			
			Enabled = false;
			
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Dispose();
				_timer = null;
			}

            if (_serverRestartedTimer != null)
            {
                _serverRestartedTimer.Stop();
                _serverRestartedTimer.Dispose();
                _serverRestartedTimer = null;
            }

			if (_slnEventsCookie != 0)
			{
				(Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution)?.UnadviseSolutionEvents(_slnEventsCookie);
				_slnEventsCookie = 0;
			}

			if (_updateSlnEventsCookie != 0)
			{
				(Package.GetGlobalService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager3)?.UnadviseUpdateSolutionEvents3(_updateSlnEventsCookie);
				_updateSlnEventsCookie = 0;
			}

			if(_sharedItemsHierarchy != null)
			{
				_sharedItemsHierarchy.UnadviseHierarchyEvents(_sharedItemsHierarchyEventsCookie);
				_sharedItemsHierarchy = null;
				_sharedItemsHierarchyEventsCookie = 0;
			}

			if (_textBuffer != null)
			{
				_textBuffer.Changed -= OnTextBufferChanged_NotifyPW;
				_textBuffer.Properties.RemoveProperty(typeof(BufferListener));
				_textBuffer = null;
            }

			if (_textDoc != null)
			{
				_textDoc.FileActionOccurred -= OnFileActionAccured;
                CancelMyPendingParses();
                _textDoc = null;
			}

			if (_parseTaskCancellationCookie != null)
			{
				_parseTaskCancellationCookie.Cancel();
				_parseTaskCancellationCookie = null;
			}

			if(_fileParser != null)
			{
				QueueDisposeTask(_fileParser);
				_fileParser = null;
			}

			_taskQueue = null;
		}

		public static BufferListener Activate(BufferListener listener)
		{
			var oldListener = _activeListener;
			if (listener != null)
				listener.Activate();
			else
			{
				_activeListener?.QueueDeactivationTask(false);
				_activeListener = null;
			}
			return oldListener;
		}

		private void Activate()
		{
			var oldListener = _activeListener;
			if (oldListener != null && oldListener != this)
				oldListener.QueueDeactivationTask(false);

			_activeListener = this;

			QueueActivationTask();

			// Kick it off here (but only if it's really getting re-activated) to avoid the poor initial UX of a non-stop spinning status bar icon.
			if(oldListener != this)
                Kick();
		}

		public static void Reactivate()
		{
			if (_activeListener != null)
			{
				Activate(_activeListener);
				_activeListener?.Kick();
			}
		}

		public void Reparse()
		{
            Kick(true);
		}
		public static void ReparseActive()
		{
			if (_activeListener != null)
				_activeListener.Reparse();
		}
		public static string ActiveFilePath
		{
			get
			{
				var al = _activeListener;
				try { return al?._textDoc?.FilePath; }
				catch { return null; }
			}
		}
		public static void ReparseAll()
		{
			List<BufferListener> bls;
			lock(sAllBufferListeners)
				bls = new List<BufferListener>(sAllBufferListeners);

			foreach(var bl in bls)
				try { bl.Kick(true); }
				catch { }
		}
		public static void ReparseCommand(object sender, EventArgs args)
		{
			ReparseActive();
		}

		/// <summary>
		/// Getter only for quickfixlist.cs to use...
		/// </summary>
		public IParseResults Results
		{
			get { return _latestResults; }
		}

		public event EventHandler<ParseResultsEventArgs> ResultsUpdated;

        private void Kick(bool force = false)
        {
            if(!force)
            {
                if (!Settings.AutoReparse)
                    return;

                if (!Settings.AutoReparseOnBattery && SystemPower.OnBattery) // avoida penalizing battery life
                {
                    if(_timer.Enabled)
                    {
                        _timer.Stop();
                        _timer.Enabled = false;
                    }
                        
                    return;
                }
            }

            if (_timer.Enabled)
                _timer.Stop();

            if (StopParsing_global)
                return;

            var timer_interval_ms = 500;

            // if queues are full then scale the timer period
            lock (ParserStats.@lock)
            {
                double timerPenalty = ParserStats.timer_interval_ms;
                if (ParserStats.queued_parses.Count >= ParserStats.max_queued)
                    timerPenalty *= ParserStats.timer_penalty_queue_full;

                if (ParserStats.currently_parsing.Count >= ParserStats.max_in_parallel)
                    timerPenalty *= ParserStats.timer_penalty_max_parses;

                timer_interval_ms = (int)Math.Round(timerPenalty);
            }

            if (timer_interval_ms != _timer.Interval)
                _timer.Interval = timer_interval_ms;

            _timer.Enabled = true;
			_timer.Start();
		}
		#region Internal Events
		/// <summary>
		/// Fired from any actual buffer, to get EditorLink support
		/// </summary>
		internal static event Action AnyBufferContentChanged;

		internal static event EventHandler DocumentRenamed;
		#endregion

		#region Private Methods

		/// <summary>
		/// Used to store changing down in ITextBuffer properties.
		/// </summary>
		private BufferListener()
		{
			lock (sAllBufferListeners)
                sAllBufferListeners.Add(this);
		}

		public static BufferListener FindInstance(string filename, bool only_with_view = true)
		{
			lock (sAllBufferListeners)
			{
				foreach (var bl in sAllBufferListeners)
				{
					if (only_with_view && bl._views.Count == 0) // usually because the file buffer was closed but then vs keeps the object around, so otherwise we get mem leaks/insano amounts of instances
						continue;

					var f1 = bl._textDoc?.FilePath;
					if (f1 != null && 0 == string.Compare(f1, filename, true))
						return bl;
				}
				return null;
			}
		}

		/// <summary>
		/// Used to return from AcquireFor.
		/// </summary>
		private void AddRef()
		{
			lock (this)
			{
				++_refCount;
			}
		}

		/// <summary>
		/// Completes initialization once the package, buffer adapter and project are available,
		/// and subscribes to solution and hierarchy events.
		/// </summary>
		/// <returns></returns>
		private bool FinalizeInit()
		{
			if (_initialized)
				return true;

			if (!_checkedPkgBufferAdapter)
			{
				if (VaCodeInspectionsPackage.Instance == null)
					return false;

				if (VaCodeInspectionsPackage.EditorAdaptersFactoryService == null)
					return false;

				if (_textBuffer == null)
				{
					return false;
				}

				var vsTextBuffer = VaCodeInspectionsPackage.EditorAdaptersFactoryService.GetBufferAdapter(_textBuffer);
				if (vsTextBuffer == null)
				{
					Logger.Log("[FinalizeInit] vsTextBuffer null");

					_textBuffer.Changed -= OnTextBufferChanged_NotifyPW;
					_textBuffer = null;
					_textDoc = null;

					_timer.Enabled = false;
					_timer.Stop();

                    _serverRestartedTimer.Enabled = false;
                    _serverRestartedTimer.Stop();
					
					return false;
				}

				_checkedPkgBufferAdapter = true;
			}

			EnvDTE.Project realActiveProject;
			EnvDTE.ProjectItem realDteProjectItem;
			IVsHierarchy realSharedItemHierarchy;
			if (!GetProjectAndProjectItem(_textDoc, out realActiveProject, out realDteProjectItem, out realSharedItemHierarchy))
			{
				Logger.Log("[Init] GetProjectAndProjectItem false");
				return false;
			}

			if (VaCodeInspectionsPackage.VsSolutionService == null)
			{
				Logger.Log("[Init] VsSolutionService null");
				return false;
			}

			(Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution)?.AdviseSolutionEvents(this, out _slnEventsCookie);
			(Package.GetGlobalService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager3)?.AdviseUpdateSolutionEvents3(this, out _updateSlnEventsCookie);
			if (realSharedItemHierarchy != null)
			{
				_sharedItemsHierarchy = realSharedItemHierarchy;
				_sharedItemsHierarchy.AdviseHierarchyEvents(this, out _sharedItemsHierarchyEventsCookie);
			}

			_activeDteProject = realActiveProject;
			_dteProjectItem = realDteProjectItem;

			_initialized = true;
			return _initialized;
		}

		/// <summary>
		/// Finds the project and project item that contain the document,
		/// and the shared items hierarchy if the project is a shared one.
		/// </summary>
		/// <param name="dteProject"></param>
		/// <param name="dteProjectItem"></param>
		/// <param name="vsHierarchy"></param>
		/// <param name="textDoc"></param>
		/// <returns></returns>
		public static bool GetProjectAndProjectItem(
			ITextDocument textDoc,
			out EnvDTE.Project dteProject,
			out EnvDTE.ProjectItem dteProjectItem,
			out IVsHierarchy vsHierarchy)
		{
			dteProject = null;
			dteProjectItem = null;
			vsHierarchy = null;

			if(textDoc == null)
			{
				Logger.Log("[Init] textDoc null");
				return false;
			}
			
			var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
			if (dte == null)
			{
				Logger.Log("[Init] dte null");
				return false;
			}
			
			EnvDTE.Document dteDocument = null;

			try
			{
				if(textDoc != null)
					dteDocument = dte.Documents.OfType<Document>().FirstOrDefault( doc => string.Equals( textDoc.FilePath, doc.FullName, StringComparison.OrdinalIgnoreCase ) );
			}
			catch(Exception ex)
			{
				// During idle moments, this can fail, so capture the last known goods
				
				try
				{
					dteDocument = dte?.Solution?.FindProjectItem(textDoc.FilePath)?.Document;
				}
                catch(Exception ex2)
                {
					Logger.Log(ex2);
					Logger.Log(ex);
                }
				
			}

			if (dteDocument == null)
			{
				Logger.Log("[Init] dteDocument == null");
				return false;
			}

			dteProject = null;
			dteProjectItem = dteDocument.ProjectItem;
			if (dteProjectItem == null)
			{
				Logger.Log("[Init] dteProjectItem null");

				// this is just an external file that has been edited w/ source code editor
				dteProject = GetFirstVcproj(dteDocument.DTE);
			}
			else
			{
				dteProject = dteProjectItem.ContainingProject;
			}

			if (dteProject == null)
			{
				Logger.Log("[Init] dteProject null");
				return false;
			}

			// ALSO CAPTURE the IVsHierarchy to listen for changes or if it is a shared project (we change the active project to match the inactive project then)
			try
			{
				VaCodeInspectionsPackage.VsSolutionService?.GetProjectOfUniqueName(dteProject.UniqueName, out vsHierarchy);
				if (vsHierarchy == null)
				{
					Logger.Log("[Init] vsHierarchy null");
					return false;
				}

				object valueObj;
				vsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, VSHPROPID_SharedItemContextHierarchy, out valueObj);
				var valueHierarchy = valueObj as IVsHierarchy;

				if (valueHierarchy != null)
				{
					object sharedItemProjObj;
					valueHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out sharedItemProjObj);

					if (sharedItemProjObj is Project)
						dteProject = (Project)sharedItemProjObj;
				}
				else
					vsHierarchy = null;
			}
			catch(Exception ex)
            {
				Logger.Log(ex);
            }

			return true;
		}

		/// <summary>
		/// Attaches to the text buffer and its document, creates the timers
		/// and subscribes to settings changes.
		/// </summary>
		/// <returns></returns>
		private bool Init(ITextBuffer textBuffer)
		{
			if (!LoadInspector())
			{
				Logger.Log("[Init] LI failed");
                return false;
			}

			if (VaCodeInspectionsPackage.EditorAdaptersFactoryService == null)
			{
				Logger.Log("[Init] EditorAdaptersFactoryService null");
				return false;
			}

			if (textBuffer == null)
			{
				Logger.Log("[Init] textBuffer null");
				return false;
			}

			// added here to ensure _textDoc != null
			ITextDocument textDoc;
			textBuffer.Properties.TryGetProperty(typeof(ITextDocument), out textDoc);
			if (textDoc == null)
			{
				Logger.Log("[Init] textDoc null");
				return false;
			}

			// dont bother attaching to editorlink buffers
			if (VaCodeInspectionsPackage.EditorAdaptersFactoryService != null)
			{
				var vsTextBuffer = VaCodeInspectionsPackage.EditorAdaptersFactoryService.GetBufferAdapter(textBuffer);
				if (vsTextBuffer == null)
                {
					Logger.Log("[Init] vsTextBuffer null");
					return false;
				}
				_checkedPkgBufferAdapter = true;
			}

			_textBuffer = textBuffer;
			_textBuffer.Changed += OnTextBufferChanged_NotifyPW; // coding

			_textDoc = textDoc;
			_textDoc.FileActionOccurred += OnFileActionAccured; // renames

			_timer = new System.Windows.Forms.Timer();

            _serverRestartedTimer = new System.Windows.Forms.Timer();
            _serverRestartedTimer.Tick += OnServerRestartTick;
            _serverRestartedTimer.Interval = 50; // ms
            _serverRestartedTimer.Enabled = true;

			Settings.SettingsChanged += OnSettingsChanged;
			DebuggerEvents.ModeChanged += OnSettingsChanged;
			OnSettingsChanged(null, EventArgs.Empty);

			// kick parser off *immediately*
			if (_enabled && _activeListener != this)
                Kick();

			return true;
		}

		private bool Enabled
		{
			get { return _enabled; }
			set
			{
				if (value != _enabled)
				{
					_enabled = value;
					if (_enabled)
					{
						if (_projectItemInspector != null)
							_projectItemInspector.SomethingChanged += OnProjectSettingsChanged;
						
						if (_textBuffer != null)
							_textBuffer.Changed += OnTextBufferChanged;
						
						if (_timer != null)
							_timer.Tick += OnTimerTick;
					}
					else
					{
						if (_projectItemInspector != null)
							_projectItemInspector.SomethingChanged -= OnProjectSettingsChanged;
						
						if (_textBuffer != null)
							_textBuffer.Changed -= OnTextBufferChanged;
						
						if (_timer != null)
							_timer.Tick -= OnTimerTick;
					}
				}
				
				if (_enabled)
				{
					if (_activeListener == this)
                        Kick();
				}
                else
                {
					if (_timer != null)
					{
                        _timer.Enabled = false;

						QueueDeactivationTask(true);
					}
				}
			}
		}

		/// <summary>
		/// Fire the results event, using the latest results if none are passed.
		/// </summary>
		public void NotifyResultsModified(IParseResults results = null)
		{
			if (results == null)
				results = _latestResults;

			var resultsUpdated = ResultsUpdated;
			if (resultsUpdated != null)
				resultsUpdated(this, new ParseResultsEventArgs(results));
		}

		/// <summary>
		/// Disable the file parser.
		/// </summary>
		private void QueueDeactivationTask(bool clearResults)
		{
			var fileParser = _fileParser; // threadsafe copy
			if (fileParser == null)
			{
				Logger.Log("[QDT] fileParser null");

				if (clearResults)
                    ClearResults();

				return;
			}

			_taskQueue.QueueTask(() => {
					fileParser.Enable(false);

					if (clearResults)
                        ClearResults();
				}
				, "BufferListener.Deactivate"
				);
		}

		private void ClearResults()
		{
			var result = new ParseResultsCT();
			_latestResults = result;
			NotifyResultsModified(result);
		}

		/// <summary>
		/// Enable the file parser.
		/// </summary>
		private void QueueActivationTask()
		{
			var fileParser = _fileParser; // threadsafe copy
			if (fileParser == null)
			{
				Logger.Log("[QAT] fileParser null");
				return;
			}

			var filename = fileParser.filePath;
			_taskQueue.QueueTask(() => { fileParser.Enable(true); }
				, "BufferListener.Activate");
		}

		private bool LoadInspector()
		{
			if (_projectItemInspector == null)
			{
				Logger.Log("[LI] loading");

				var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
				if (dte == null)
				{
					Logger.Log("[LI] dte null");
					return false;
				}

				Version version;
				if (!Version.TryParse(dte.Version, out version))
				{
					Logger.Log("[LI] bad dte version");
					return false;
				}

				string libName;
				switch (version.Major)
				{
					case 18:
						libName = "VaCodeInspections.VisualStudio.18.0";
						break;
					case 17:
						libName = "VaCodeInspections.VisualStudio.17.0";
						break;
					case 16:
						libName = "VaCodeInspections.VisualStudio.16.0";
						break;
					case 15:
						libName = "VaCodeInspections.VisualStudio.15.0";
						break;
					case 14:
						libName = "VaCodeInspections.VisualStudio.14.0";
						break;
					case 12:
						libName = "VaCodeInspections.VisualStudio.12.0";
						break;
					case 11:
						libName = "VaCodeInspections.VisualStudio.11.0";
						break;
					case 10:
						libName = "VaCodeInspections.VisualStudio.10.0";
						break;
					default:
						Logger.Log(string.Format("[LI] unsupported dte version {0}", version.Major));
						return false;
				}

				var assembly = System.Reflection.Assembly.Load(libName);
				if (assembly == null)
				{
					Logger.Log("[LI] assembly null");
					return false;
				}

				var inspectorType = assembly
									.GetTypes()
									.FirstOrDefault(t =>
										t.GetInterfaces().Any(i => i == typeof(IPC.IProjectItemInspector))
									);
				if (null == inspectorType)
				{
					Logger.Log("[LI] inspectorType null");
					return false;
				}

				_projectItemInspector = Activator.CreateInstance(inspectorType) as IPC.IProjectItemInspector;
			}

			return (null != _projectItemInspector);
		}

		/// <summary>
		/// Sets up the file parser in a proper task.
		/// The task will then see if it needs to be disposed.
		/// 
		/// This way if someone is queued up to use the current file parser,
		/// our task will not delete it out from under them.  The dispose task will
		/// wait its turn, and dispose only if we are finished with our work.
		/// </summary>
		private bool RebuildFileParser()
		{
			if (!Settings.EnableCodeInspections)
				return false;

			CancelMyPendingParses(); // new settings, restart the queue

			if (_slnClosed)
			{
				Logger.Log("[RFP] Solution closed");
				return false;
			}

			if (!FinalizeInit())
			{
				Logger.Log("[RFP] FinalizeInit fail");
				return false;
			}

			var compilationOptions = GetCompilationOptions();
			if (compilationOptions == null)
			{
				Logger.Log("[RFP] compilationOptions null");
				return false;
			}

			QueueDisposeTask(_fileParser);

			_fileParser = _textDoc != null ? IPC.FileParser_client.Create(_textDoc.FilePath, compilationOptions) : null;
			return (_fileParser != null);
		}

		public IPC.CompilationOptions GetCompilationOptions()
		{
			return GetCompilationOptions(_activeDteProject, _dteProjectItem, false);
		}

		public static IPC.CompilationOptions GetCompilationOptions(ITextDocument textDoc, bool allowRelativePathSystemIncludes)
		{
			EnvDTE.Project activeDteProject;
			EnvDTE.ProjectItem dteProjectItem;
			IVsHierarchy sharedItemHierarchy;
			if (!BufferListener.GetProjectAndProjectItem(textDoc, out activeDteProject, out dteProjectItem, out sharedItemHierarchy))
				return null;

			return GetCompilationOptions(activeDteProject, dteProjectItem, allowRelativePathSystemIncludes);
		}

		/// <summary>
		/// Get the compilation settings of the current project item (usually just one file).
		/// </summary>
		protected static IPC.CompilationOptions GetCompilationOptions(EnvDTE.Project _activeDteProject, EnvDTE.ProjectItem _dteProjectItem, bool allowRelativePathSystemIncludes = false)
		{
			var activeConfiguration = string.Empty;
			IPC.CompilationOptions compilationOptions = null;

			try
			{
				var activeDteProject = _activeDteProject;
				if (activeDteProject == null)
				{
					Logger.Log("[GCO] activeDteProject null");
					return null;
				}

				var configurationManager = activeDteProject.ConfigurationManager;
				if (configurationManager == null)
				{
					// remove edited shared project file with no other projects assigned -> trigger
					Logger.Log("[GCO] configurationManager null");
				}
				else
				{
					var activeConfigurationObj = configurationManager.ActiveConfiguration;
					if (activeConfigurationObj == null)
					{
						Logger.Log("[GCO] activeConfiguration null");
					}
					else
					{
						if (_dteProjectItem == null)
						{
							Logger.Log("[GCO] dteProjectItem null");
						}

						activeConfiguration = activeConfigurationObj.ConfigurationName + "|" + activeConfigurationObj.PlatformName;
						compilationOptions = _projectItemInspector.GetCompilationOptions(
							activeDteProject.Object, _dteProjectItem != null ? _dteProjectItem.Object : null, activeConfiguration, allowRelativePathSystemIncludes
						);
					}
				}

				// This can happen because the project item has no compilation settings.
				// Fall back to default options so files outside of a project still get parsed.
				if (compilationOptions == null)
				{
					Logger.Log("[GCO] compilationOptions null, using defaults");

					var firstFile = _dteProjectItem?.FileCount > 0 ? _dteProjectItem.get_FileNames(1) : string.Empty;
					compilationOptions = _projectItemInspector.GetDefaultCompilationOptions(firstFile, activeDteProject?.FullName);
					if (compilationOptions != null)
						compilationOptions.DefaultOptions = true;
				}

				if (compilationOptions == null)
				{
					Logger.Log("[GCO] compilationOptions null");
					return null;
				}

                var additionalFlags = Settings.AdditionalCompileFlags;
                if (!string.IsNullOrWhiteSpace(additionalFlags))
                    compilationOptions.Flags += (";" + additionalFlags);

                compilationOptions.EnableProfiling = Settings.EnableProfiling;
				compilationOptions.SuppressErrors = Settings.SuppressErrors;
                compilationOptions.EnableWarnings = QuickFixCatalog.EnableWarnings;

                compilationOptions.ExtensionlessFileIsHeader = DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.GetBoolSetting("ExtensionlessFileIsHeader", false);
                compilationOptions.ExtHeader = DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.GetStringSetting("ExtHeader");

				LogConfigurationOptions(activeConfiguration, compilationOptions);
			}
			catch (Exception ex)
			{
				Logger.Log(ex);
				return null;
			}
			return compilationOptions;
		}

		/// <summary>
		/// Debug logging helper.
		/// </summary>
		private static void LogConfigurationOptions(string activeConfigurationName, IPC.CompilationOptions compilationOptions)
		{
			if (Logger.IsActive())
			{
				Logger.Log("[GCO] File options:");
				Logger.Log("- Active Configuration: " + activeConfigurationName);
				Logger.Log("- Sys Includes: " + compilationOptions.SystemIncludeDirs);
				Logger.Log("- User Includes: " + compilationOptions.UserIncludeDirs);
                Logger.Log("- Force Includes: " + compilationOptions.ForcedIncludes);
                Logger.Log("- Defines: " + compilationOptions.Defines);
				Logger.Log("- Compile as C: " + compilationOptions.CompileAsC.ToString());
				Logger.Log("- C++ Std: " + (compilationOptions.CppStd != 99 ? (compilationOptions.CppStd.ToString()) : "latest"));
				Logger.Log("- Is 64bit: " + compilationOptions.Is64Bit.ToString());
                Logger.Log("- Flags: " + compilationOptions.Flags);
				Logger.Log("- force UTF8: " + compilationOptions.UTF8IfNoBom.ToString());
			}
		}

		/// <summary>
		/// This returns the first Visual C++ project found in the solution.
		/// </summary>
		private static Project GetFirstVcproj(EnvDTE.DTE dte)
		{
			var projects = dte.Solution.Projects;
			if (projects.Count > 0)
			{
				for (int i = 0; i < projects.Count; i++)
				{
					var proj = (Project)projects.Item(i + 1);
					if (proj.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
						return proj;
				}
			}
			return null;
		}

		private void CancelMyPendingParses()
		{
			if (_taskQueue == null) // no parses at all have ever been requested !
				return;

			lock(ParserStats.@lock)
			{
				RemoveIf(ParserStats.queued_parses, qpe =>
				{
					if (qpe.id != listener_id)
						return false;
					
					qpe.cancellation_cookie.Cancel();
					return true;
				});
			}
		}

		private void CancelSurplusParses()
		{
			if (_taskQueue == null) // no parses at all have ever been requested !
				return;

			lock (ParserStats.@lock)
			{
				int count = 0;

				RemoveIf(ParserStats.queued_parses, qpe =>
				{
					if (qpe.cancellation_cookie.IsCancellationRequested)
						return true;

					if (count >= ParserStats.max_queued - 1) // leave one slot just-in-case we can get more information to me asap
					{
						qpe.cancellation_cookie.Cancel();
						return true;
					}

					++count;
					return false;
				}, true);
			}
		}

		public static void RemoveIf<T>(LinkedList<T> list, Predicate<T> predicate, bool reverse = false)
		{
			LinkedListNode<T> node = reverse ? list.Last : list.First;
			while (node != null)
			{
				var next = reverse ? node.Previous : node.Next;

				if (predicate(node.Value))
					list.Remove(node);

				node = next;
			}
		}

		/// <summary>
		/// Returns the lower-case local path of a file, or the input if it is not a valid path.
		/// </summary>
		public static string NormalizeFilePath(string filepath)
		{
			if (string.IsNullOrEmpty(filepath))
				return filepath;

			try
			{
				return new Uri(filepath).LocalPath.ToLowerInvariant();
			}
			catch (Exception)
			{
				return filepath;
			}
		}

		/// <summary>
		/// Queues a background parse of the current buffer snapshot.
		/// </summary>
		private void QueueParseTask()
		{
			// Cancel any undone work
			if(_parseTaskCancellationCookie != null)
			{
				_parseTaskCancellationCookie.Cancel();
				_parseTaskCancellationCookie = null;
			}
			
			// Task to run, maybe
			var curSnapshot = _textBuffer.CurrentSnapshot;
			var fileParser = _fileParser;

			var parsePath = fileParser?.filePath ?? 
				(UsePwForEditorLink ? _textDoc?.FilePath : null)
				;

			if (string.IsNullOrEmpty(parsePath))
				return;
			
			var cancellationCookie = _parseTaskCancellationCookie = new CancellationCookie();
			var queued_parses_record = new ParserStats.QueuedParseEntry() { cancellation_cookie = cancellationCookie, filename = NormalizeFilePath(parsePath), id = listener_id };

			lock (ParserStats.@lock)
			{
				CancelMyPendingParses();    // cancel all queued/pending parses from the last time prior to our new requested result!
				CancelSurplusParses();      // cancel surplus queued parses to avoid retaining long queues.

				ParserStats.queued_parses.AddLast(queued_parses_record);
			}
			
			// Enqueue the work task
			_taskQueue.QueueTask(() =>
			{
				try
				{
					IParseResults results = null;
					try
					{
						for (; ; )
						{
							lock (ParserStats.@lock)
							{
								if (cancellationCookie.IsCancellationRequested) // we were obsoleted while we were queued
								{
									Logger.Log("Parse Task canceled pre-parse");
									return;
								}

								if (ParserStats.currently_parsing.Count < ParserStats.max_in_parallel
									&& ParserStats.currently_parsing.Add(queued_parses_record.filename)) // fails if the same file is already parsing, since this is a set
									break;
							}

							ParserStats.currently_parsing_changed_event.WaitOne(ParserStats.recheck_period_ms);
						}

						// we have clearance to proceed
						string ansi_was_utf8 = null;
						try
						{
							QuickFixListControl.UpdateParsingStatusBar("Parsing " + parsePath + "...", true);

							if (results == null && fileParser == null)
								results = new ParseResultsCT { info = new ParseResultsInfo { success = SuccessType.Success } };
							else if (results == null)
							{
								results = ParseResultsCT.Parse(fileParser, curSnapshot, out ansi_was_utf8);
								if (fileParser.broken)
									Interlocked.CompareExchange(ref _fileParser, null, fileParser);
							}
						}
						finally
						{
							var success = results?.info?.success ?? SuccessType.Failed;
							if (cancellationCookie.IsCancellationRequested)
								QuickFixListControl.UpdateParsingStatusBar(null, false);
							else
							{
								if (success.has_failed() && string.IsNullOrWhiteSpace(ansi_was_utf8))
								{
									if (success == SuccessType.Warning_UnconventionalCodepage)
										QuickFixListControl.UpdateParsingStatusBar("Encoding ambiguity: utf8 forced in project settings for a file in ANSI encoding...", true);
									else if (success == SuccessType.Disabled_by_late_attach)
										QuickFixListControl.UpdateParsingStatusBar(null, false);
									else
										QuickFixListControl.UpdateParsingStatusBar(QuickFixListControl.ParsingFailedString, true);

									if (results == null)
										results = new ParseResultsCT { info = new ParseResultsInfo() };
								}
								else if (!string.IsNullOrEmpty(ansi_was_utf8))
									QuickFixListControl.UpdateParsingStatusBar(QuickFixListControl.ParsingSkippedString, true);
								else
									QuickFixListControl.UpdateParsingStatusBar(null, false);
							}
						}
					}
					finally
					{
						lock (ParserStats.@lock)
						{
							ParserStats.currently_parsing.Remove(queued_parses_record.filename);
							ParserStats.currently_parsing_changed_event.Set();
						}
					}

					if (cancellationCookie.IsCancellationRequested)
					{
						Logger.Log("Parse Task canceled post-parse");
						return;
					}

					_latestResults = results;
					UpdateSpanMap(curSnapshot);

                    if(results == null)
                        return;

					UpdateWithResultsFromCache(false, _latestResults == null);
					NotifyResultsModified(results);
				}
				catch(Exception ex)
                {
					Logger.Log(ex);
                }
				finally
				{
					lock (ParserStats.@lock)
					{
						ParserStats.queued_parses.Remove(queued_parses_record);
					}
				}
			}
			, "Parse", TaskContinuationOptions.LongRunning);
		}

		internal void UpdateWithResultsFromCache(bool just_me, bool clear_results)
		{
			HashSet<string> related;
			Action<BufferListener> func = null;
			if (GetFilePath(out var filepath) && ParseResultsCT.GetAllRelatedFilenamesFromCache(filepath, out related, true))
			{
				func = (BufferListener bl) => {
					if (bl.GetFilePath(out var bl_filepath) && related.Contains(bl_filepath))
					{
						try // race condition possible where the bl was destroyed after result found
						{
							var snapshot = bl.GetTextSnapshot();
							bl._latestResults = clear_results ? null : ParseResultsCT.FromCache(snapshot, bl_filepath);
							bl.UpdateSpanMap(snapshot);
						}
						catch { }
					}
				};
			}
			if (func != null)
			{
				if (just_me)
					func(this);
				else
				{
					lock (sAllBufferListeners)
					{
						foreach (var bl in sAllBufferListeners)
						{
							if (bl != this) // otherwise double is sent on the _latestResults result
								func(bl);
						}
					}
				}
			}
		}

		private void UpdateSpanMap(ITextSnapshot curSnapshot)
		{
			if (_latestResults != null && curSnapshot != null)
			{
				// Recalculate the cached trigger spans for the
				// most recent results with respect to the most
				// recently parsed snapshot. Sort by start position.
				var triggerSpanMap = _latestResults.CurrentFileFixes
					.Select(fix => new KeyValuePair<Span, IQuickFix>(fix.TriggerSpan.GetSpan(curSnapshot).Span, fix))
					.ToList();
				triggerSpanMap.Sort((x, y) => x.Key.Start - y.Key.Start);
				_latestTriggerSpanMap = triggerSpanMap;
			}
		}

		private void QueueInvalidationTask()
		{
			_taskQueue.QueueTask(() => {
					NotifyResultsModified(null);
				}
				, "Invalidate");
		}

		/// <summary>
		/// Queue disposal, wait for turn!
		/// </summary>
		private void QueueDisposeTask(IDisposable fileParser)
		{
			if (fileParser == null)
				return;

			CancelMyPendingParses();

			_taskQueue.QueueTask(() => { fileParser.Dispose(); }
				, "fileParser.Dispose()");
		}
		#endregion

		#region Event Handlers

        /// <summary>
        /// Rebuilds the file parser after a server restart.
        /// Called on a timer which is resolved on the UI thread
        /// </summary>
        private void OnServerRestartTick(object sender, EventArgs e)
        {
            if(server_restarted)
            {
                server_restarted = false;
                if(_fileParser != null)
                {
                    if (RebuildFileParser())
                        Kick();
                }
            }
        }

		private void OnProjectSettingsChanged(object sender, EventArgs e)
		{
            if (RebuildFileParser())
                Kick();
        }

		/// <summary>
		/// Occurs in the UI thread.
		/// </summary>
		private void OnSettingsChanged(object sender, EventArgs eventArgs)
		{
			Enabled = Settings.VaEnabled
				&& Settings.VaLicensed
				&& (Settings.EnableCodeInspections || UsePwForEditorLink)
				&& DebuggerEvents.EnableTool;

			if (!Enabled)
			{
				if (_parseTaskCancellationCookie != null)
				{
					_parseTaskCancellationCookie.Cancel();
					_parseTaskCancellationCookie = null;
				}

                QuickFixListControl.UpdateParsingStatusBar(null, false);
            }

			QueueDisposeTask(_fileParser);
            _fileParser = null;

        }

		/// <summary>
		/// Invalidates edited fixes, updates line numbers and schedules a reparse.
		/// </summary>
		private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
		{
			InvalidateFixesWithEditedTriggerSpans(e);
			UpdateLineNumbers();

            Kick();
		}

		private void OnTextBufferChanged_NotifyPW(object sender, TextContentChangedEventArgs e)
		{
			try { AnyBufferContentChanged?.Invoke(); }
			catch { }
		}

		/// <summary>
		/// In case lines are inserted or deleted, we should keep our
		/// cached line numbers up to date so that the error list's
		/// goto still goes to the right place.
		/// </summary>
		private void UpdateLineNumbers()
		{
			var fixes = _latestResults?.CurrentFileFixes;
			if (fixes == null)
				return;

			var snapshot = _textBuffer?.CurrentSnapshot;
			if (snapshot == null)
				return;

			bool lineNumbersUpdated = false;
			foreach (var fix in fixes)
			{
				var newLine = fix.TriggerSpan?.GetStartPoint(snapshot).GetContainingLine()?.LineNumber;
				if (newLine != null && newLine != fix.TriggerLine)
				{
					fix.TriggerLine = (int)newLine;
					lineNumbersUpdated = true;
				}
			}

			if (lineNumbersUpdated)
				NotifyResultsModified();
		}

		/// <summary>
		/// Go through each of our mostly up to date results, looking
		/// for the trigger span which was edited.  Mark it as invalid.
		///
		/// Unless we mark these as invalid we'll wind up handing fixes
		/// to the suggestion handler which has results that are way wrong.
		/// </summary>
		private void InvalidateFixesWithEditedTriggerSpans(TextContentChangedEventArgs e)
		{
			if (_latestResults != null && _latestResults.Snapshot != null)
			{
				bool invalidationOccured = false;
				try
				{
					// Compute a sequence of spans against which results'
					// trigger spans will be checked for intersection.
					var oldSpans = e.Before == _latestResults.Snapshot
						? e.Changes.Select(change => change.OldSpan)
						: e.Changes.Select(change =>
							e.Before.CreateTrackingSpan(change.OldSpan, SpanTrackingMode.EdgeInclusive)
							.GetSpan(_latestResults.Snapshot))
						   .Select(span => (Span)span);

					// Walk with two pointers, both sorted by start positions.
					int i = 0;
					foreach (var span in oldSpans)
					{
						for (; i < _latestTriggerSpanMap.Count; ++i)
						{
							var triggerSpanMapEntry = _latestTriggerSpanMap[i];
							var triggerSpan = triggerSpanMapEntry.Key;
							if (triggerSpan.End < span.Start) continue;  // R to the left
							if (triggerSpan.Start >= span.End) break;    // L to the right
							if (triggerSpanMapEntry.Value.Valid)
							{
								triggerSpanMapEntry.Value.Valid = false;
								invalidationOccured = true;
							}
							// It is possible that multiple trigger spans
							// will intersect changes, so we need this loop.
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Log(ex);
				}
				if (invalidationOccured)
				{
					QueueInvalidationTask();
				}
			}
		}

		/// <summary>
		/// This timer exists just to not parse on every single character
		/// when the user is typing.  We shouldn't parse until after they
		/// go idle for some short amount of time.
		/// </summary>
		private void OnTimerTick(object sender, EventArgs e)
		{
			_timer.Stop();
			_timer.Enabled = false;

            if (!_enabled)
				return;

            if(_activeListener != this)
                return;

            if(_fileParser == null && Settings.EnableCodeInspections)
                RebuildFileParser(); // if the server was down/crashed/etc... fix it

            if (_fileParser == null && !UsePwForEditorLink)
                return;

            QueueParseTask();
        }

        private void OnFileActionAccured(object sender, TextDocumentFileActionEventArgs e)
		{
			if (e == null)
				return;
			
			if ((e.FileActionType & FileActionTypes.DocumentRenamed) == 0)
				return;

            if (UsePwForEditorLink)
                Reparse();

            try
            {
                DocumentRenamed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }
		#endregion

		internal bool GetAutoDetectUtf8Setting()
		{
			if (autodetectutf8 != null)
				return autodetectutf8.Value;

			var ret = autodetectutf8_default;

			try
			{
				var val = 
				VaCodeInspectionsPackage.VsVersion >= 16 ? _views?.ElementAtOrDefault(0)?._textView?.Options?.GetOptionValue<bool>(new EditorOptionKey<bool>("AutoDetectUtf8")) :
					// older versions read the setting through DTE
					((EnvDTE.DTE)Package.GetGlobalService(typeof(SDTE)))?.Properties["TextEditor", "General"]?.Item("DetectUTF8WithoutSignature")?.Value
					;

				ret = (val as bool?) ?? ret;
			}
			catch
			{
			}

			autodetectutf8 = ret;

			return ret;
		}

		internal void AddView(ViewListener view)
		{
			_views.Add(view);

			if(_views.Count == 1)
			{
				// possibly the view changed, the user might have switched windows manually
				// or goto adjacent documents etc....
				autodetectutf8 = null;
				GetAutoDetectUtf8Setting();
			}
		}

		#region Debug Stuff

		[Conditional("DEBUG")]
		private void PrintDebug(String action, String name)
		{
			lock (ParserStats.@lock)
			{
			}
		}
		#endregion

		/**
		 * Non-destructive access to parser content
		 * getting this info for a potentially huge file can lock up VS; don't overuse these methods, or cache the results somewhere
		 */
		#region IFileParser+ (IT)

		/// <summary>
		/// RETRIEVE CONTENTS OF THE ACTUAL IN-MEMORY EDITOR BUFFER (!!!).
		/// </summary>
		public bool GetText(out string text)
		{
			text = _textBuffer?.CurrentSnapshot?.GetText();
			return (text != null);
		}

		public string GetExpectedDiskSha(string text)
		{
			// sha256(BOM preamble bytes + encoded file content bytes)
			try
			{
				var enc = _textDoc?.Encoding;
				if (enc == null || text == null) return null;
				var pre = enc.GetPreamble() ?? new byte[0];
				var body = enc.GetBytes(text);
				byte[] data;
				if (pre.Length == 0)
				{
					data = body;
				}
				else
				{
					data = new byte[pre.Length + body.Length];
					System.Buffer.BlockCopy(pre, 0, data, 0, pre.Length);
					System.Buffer.BlockCopy(body, 0, data, pre.Length, body.Length);
				}
				using (var sha = SHA256.Create())
				{
					var hash = sha.ComputeHash(data);
					var sb = new StringBuilder(hash.Length * 2);
					foreach (var b in hash) sb.Append(b.ToString("x2"));
					return sb.ToString();
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// FILE[CONTEXT] PATH === Always normalized version of parser path.
		/// </summary>
		public bool GetFilePath(out string filepath)
		{
			filepath = _fileParser?.filePath ?? _textDoc?.FilePath;
			var success = !string.IsNullOrEmpty(filepath);
			if (success)
				filepath = NormalizeFilePath(filepath);

			return success;
		}

		/// <summary>
		/// SAVE STATUS OF BUFFER (!!!).
		/// </summary>
		public bool? IsFileModified()
		{
			return _textDoc?.IsDirty;
		}

        public ITextSnapshot GetTextSnapshot()
        {
            return _textBuffer?.CurrentSnapshot;
        }
		#endregion
	}
}
