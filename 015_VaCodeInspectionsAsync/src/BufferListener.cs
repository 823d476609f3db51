/*
 * Attaches one reference-counted listener to each C/C++ editor buffer and turns edits, settings
 * changes and solution events into debounced background parses whose results are published through
 * ResultsUpdated. AcquireFor creates or reuses the listener stored in the buffer's property bag,
 * Init wires buffer, document and settings events, and FinalizeInit later resolves the DTE
 * project, item and shared-items hierarchy that GetCompilationOptions needs. While enabled, edits
 * restart a one-shot timer through Kick, and its tick, acted on only by the static active
 * listener, rebuilds the file parser if needed and calls QueueParseTask. Parse work runs on
 * _taskQueue off the UI thread and is throttled by the static ParserStats queue, which every
 * listener shares under one lock. Finished results replace _latestResults, rebuild the sorted
 * trigger-span map used to invalidate edited fixes, and refresh cached results in related open
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using TelvoVan.VaCodeInspections.Controls;
using TelvoVan.VaCodeInspections.IPC;
using DradaVia.VisualAssist.Interop;

using Task = System.Threading.Tasks.Task;
using Timer = System.Windows.Forms.Timer;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The class implements the solution, update-solution and hierarchy event interfaces so that
    /// FinalizeInit can advise this instance directly as the sink; the returned cookies are kept in
    /// fields so that Dispose can unadvise each one.
    /// </summary>
    public class BufferListener : IVsSolutionEvents, IVsUpdateSolutionEvents3, IVsHierarchyEvents, IDisposable
    {
        /// <summary>
        /// Registry of every constructed listener. It also serves as its own lock, so any code that
        /// enumerates or changes it must hold that lock, as FindInstance, DisposeAll, ReparseAll
        /// and UpdateWithResultsFromCache do.
        /// </summary>
        internal static readonly List<BufferListener> sAllBufferListeners = new List<BufferListener>();
        /// <summary>
        /// Each instance takes the next value of the static counter atomically, so ids are unique
        /// even when listeners are built concurrently; the id tags ParserStats queue entries so
        /// that CancelMyPendingParses removes only this listener's entries.
        /// </summary>
        private readonly int listener_id = Interlocked.Increment(ref listener_ids);

        private static int listener_ids = 0;

        internal static class ParserStats
        {
            public class QueuedParseEntry
            {
                /// <summary>
                /// Set to the cookie of the parse task this entry stands for; cancelling it makes
                /// that task quit before or after parsing.
                /// </summary>
                public CancellationCookie cancellation_cookie;
                public string filename;
                public int id;
            }

            /// <summary>
            /// A parse task may start only while currently_parsing.Count is below this value, so
            /// with 1 at most one file is parsed at a time across all listeners.
            /// </summary>
            static public int max_in_parallel
            {
                get
                {
                    return 1;
                }
            }

            /// <summary>
            /// Holds normalized filenames, so HashSet.Add fails when a parse of the same file
            /// already holds the slot, and the waiting task keeps polling.
            /// </summary>
            static public readonly HashSet<string> currently_parsing = new HashSet<string>();

            /// <summary>
            /// Set after a parse releases its slot; being an AutoResetEvent, each Set wakes at most
            /// one waiting task, and the others still re-check every recheck_period_ms.
            /// </summary>
            static public readonly AutoResetEvent currently_parsing_changed_event = new AutoResetEvent(false);

            static public readonly LinkedList<QueuedParseEntry> queued_parses = new LinkedList<QueuedParseEntry>();

            static public readonly object @lock = queued_parses;

            /// <summary>
            /// CancelSurplusParses keeps max_queued - 1 live entries before a new one is appended,
            /// so the queue holds at most 4 entries right after QueueParseTask adds one.
            /// </summary>
            static public readonly int max_queued = 4;

            static public readonly int recheck_period_ms = 250;

            /// <summary>
            /// Base debounce delay for Kick. Each penalty below multiplies it when its condition
            /// holds; with both at 1.0 the result stays 500 ms, e.g. 500 * 1.0 * 1.0 = 500.
            /// </summary>
            static public readonly int timer_interval_ms = 500;
            static public readonly double timer_penalty_queue_full = 1.0;
            static public readonly double timer_penalty_max_parses = 1.0;
        }

        /// <summary>
        /// Raised on every buffer change from any listener, whether or not inspections are enabled,
        /// because OnTextBufferChanged_NotifyPW is attached in Init rather than through Enabled.
        /// </summary>
        internal static event Action AnyBufferContentChanged;

        /// <summary>
        /// When true, parsing may fetch results from the PW server and a parse can run for a
        /// document even without a local file parser; it is read from both UI and worker threads,
        /// hence volatile.
        /// </summary>
        public static volatile bool UsePwForEditorLink = false;

        public static readonly bool autodetectutf8_default = true;

        /// <summary>
        /// Polled every 50 ms by OnServerRestartTick, which clears it and rebuilds the file parser
        /// once.
        /// </summary>
        internal bool server_restarted;

        /// <summary>
        /// While true, Kick stops the timer and does not restart it, so no new parses are scheduled
        /// for any listener.
        /// </summary>
        public static volatile bool StopParsing_global = false;


        /// <summary>
        /// Runs parser enabling, disposal, parsing and invalidation off the UI thread; each queued
        /// action asserts it is not on the UI thread. Dispose sets it to null last, and
        /// CancelMyPendingParses and CancelSurplusParses return early once it is null.
        /// </summary>
        internal TaskQueue _taskQueue = new TaskQueue();

        /// <summary>
        /// Views attached to this buffer; FindInstance skips listeners with none, and
        /// GetAutoDetectUtf8Setting reads the editor option from the first view.
        /// </summary>
        internal readonly List<ViewListener> _views = new List<ViewListener>();

        /// <summary>
        /// Cached result of GetAutoDetectUtf8Setting; null means not yet read, and AddView resets
        /// it when the first view arrives.
        /// </summary>
        private bool? autodetectutf8;

        private const int VSHPROPID_SharedItemContextHierarchy = -2143;

        /// <summary>
        /// Loaded once by LoadInspector and shared by all listeners; it computes compilation
        /// options and raises SomethingChanged, which Enabled subscribes to.
        /// </summary>
        private static IProjectItemInspector _projectItemInspector;

        /// <summary>
        /// The only listener whose timer ticks lead to parsing; Activate switches it, queueing
        /// deactivation of the previous one.
        /// </summary>
        private static BufferListener _activeListener;

        /// <summary>
        /// Compares the document's raw path with filename case-insensitively without normalizing
        /// either, so the caller must pass a path in the same form as ITextDocument.FilePath. With
        /// only_with_view true, listeners with no attached view are skipped; null is returned when
        /// nothing matches.
        /// </summary>
        public static BufferListener FindInstance(string filename, bool only_with_view = true)
        {
            lock (sAllBufferListeners)
            {
                foreach (var listener in sAllBufferListeners)
                {
                    if (only_with_view && listener._views.Count == 0)
                        continue;
                    var p = listener._textDoc?.FilePath;
                    if (p != null && string.Compare(p, filename, true) == 0)
                        return listener;
                }
            }
            return null;
        }

        private bool _slnClosed;
        private bool _initialized;
        private bool _checkedPkgBufferAdapter;
        private bool _enabled;
        private IFileParser2 _fileParser;
        private Timer _timer;
        private Timer _serverRestartedTimer;
        private ITextBuffer _textBuffer;
        private ITextDocument _textDoc;
        private int _refCount;
        private CancellationCookie _parseTaskCancellationCookie;
        private IParseResults _latestResults;
        private List<KeyValuePair<Span, IQuickFix>> _latestTriggerSpanMap;
        private uint _slnEventsCookie;
        private uint _updateSlnEventsCookie;
        private IVsHierarchy _sharedItemsHierarchy;
        private uint _sharedItemsHierarchyEventsCookie;
        private Project _activeDteProject;
        private ProjectItem _dteProjectItem;


        /// <summary>
        /// Registration happens in the constructor, so a listener whose Init later fails is still
        /// present in sAllBufferListeners.
        /// </summary>
        private BufferListener()
        {
            lock (sAllBufferListeners)
            {
                sAllBufferListeners.Add(this);
            }
        }

        /// <summary>
        /// Returns null for a null buffer, a non-C/C++ content type, or a failed Init. Every
        /// non-null return adds a reference, so each successful call must be paired with one
        /// Dispose call.
        /// </summary>
        public static BufferListener AcquireFor(ITextBuffer textBuffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (textBuffer == null)
            {
                return null;
            }

            if (!textBuffer.ContentType.IsOfType("C/C++"))
            {
                return null;
            }

            BufferListener listener;
            // Locking the buffer makes the check-and-create atomic, so two callers cannot build
            // two listeners for the same buffer.
            lock (textBuffer)
            {
                listener = textBuffer.Properties.GetOrCreateSingletonProperty(() =>
                {
                    var newListener = new BufferListener();
                    if (!newListener.Init(textBuffer))
                        // Returning null here keeps it out of the textBuffer's property map
                        return null;
                    return newListener;
                });
            }

            listener?.AddRef();
            return listener;
        }

        private void AddRef()
        {
            // The count is changed under the instance lock because Dispose decrements it under the
            // same lock.
            lock (this)
                _refCount++;
        }

        /// <summary>
        /// Disposes a snapshot of the registry because Dispose removes entries from the list being
        /// walked; the nested lock in Dispose is the same monitor and re-enters. A listener with
        /// more than one reference only has its count lowered by Dispose, but Clear still removes
        /// it from the registry. Any exception is logged rather than rethrown.
        /// </summary>
        internal static void DisposeAll()
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                lock (sAllBufferListeners)
                {
                    foreach (var listener in sAllBufferListeners.ToArray())
                    {
                        listener?.Dispose();
                    }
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
            // Only the call that brings the count to zero or below tears anything down; earlier
            // calls return after decrementing.
            lock (this)
            {
                if (--_refCount > 0)
                    return;
            }

            ThreadHelper.ThrowIfNotOnUIThread();

            lock (sAllBufferListeners)
            {
                sAllBufferListeners.Remove(this);
            }

            // The file name prefers the document path, then the parser path, and falls back to "?"
            // for the trace line.
            Trace.WriteLine(string.Format("VA: BufferListener disposed for {0} (remaining={1}).",
                NormalizeFilePath(_textDoc?.FilePath ?? _fileParser?.filePath ?? "?"), sAllBufferListeners.Count));

            if (_activeListener == this)
                _activeListener = null;

            Settings.SettingsChanged -= OnSettingsChanged;
            DebuggerEvents.ModeChanged -= OnSettingsChanged;

            // Setting Enabled to false detaches the edit, timer and project-settings handlers and
            // queues a deactivation task on _taskQueue, so it must run before _taskQueue is
            // cleared.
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
                var solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
                solution?.UnadviseSolutionEvents(_slnEventsCookie);
                _slnEventsCookie = 0;
            }

            if (_updateSlnEventsCookie != 0)
            {
                var vsSolutionBuildManager3 = Package.GetGlobalService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager3;
                vsSolutionBuildManager3?.UnadviseUpdateSolutionEvents3(_updateSlnEventsCookie);
                _updateSlnEventsCookie = 0;
            }

            if (_sharedItemsHierarchy != null)
            {
                _sharedItemsHierarchy.UnadviseHierarchyEvents(_sharedItemsHierarchyEventsCookie);
                _sharedItemsHierarchy = null;
                _sharedItemsHierarchyEventsCookie = 0;
            }

            if (_textBuffer != null)
            {
                _textBuffer.Changed -= OnTextBufferChanged_NotifyPW;
                // Removing the property lets a later AcquireFor on the same buffer create a fresh
                // listener instead of returning this disposed one.
                _textBuffer.Properties.RemoveProperty(typeof(BufferListener));
                _textBuffer = null;
            }

            if (_textDoc != null)
            {
                _textDoc.FileActionOccurred -= OnFileActionAccured;
                // Cancels and dequeues this listener's queued parses while _taskQueue is still
                // set, since CancelMyPendingParses does nothing once it is null.
                CancelMyPendingParses();
                _textDoc = null;
            }

            if (_parseTaskCancellationCookie != null)
            {
                _parseTaskCancellationCookie.Cancel();
                _parseTaskCancellationCookie = null;
            }

            if (_fileParser != null)
            {
                // Disposal of the parser is queued on _taskQueue, so it happens off the UI thread
                // after earlier queued work.
                QueueDisposeTask(_fileParser);
                _fileParser = null;
            }

            // Cleared last because the steps above still queue work on it.
            _taskQueue = null;
        }

        /// <summary>
        /// Lazily finishes setup that may not be possible when Init runs. It returns true once
        /// _initialized is set, and false while the package, adapter service or project lookup is
        /// not ready, so RebuildFileParser retries on the next call.
        /// </summary>
        private bool FinalizeInit()
        {
            if (_initialized)
                return true;

            // The buffer adapter check runs once; Init already set _checkedPkgBufferAdapter when
            // the adapter service was available at that time.
            if (!_checkedPkgBufferAdapter)
            {
                if (VaCodeInspectionsPackage.Instance == null
                    || VaCodeInspectionsPackage.EditorAdaptersFactoryService == null
                    || _textBuffer == null)
                    return false;
                if (VaCodeInspectionsPackage.EditorAdaptersFactoryService.GetBufferAdapter(_textBuffer) == null)
                {
                    // With no buffer adapter the listener detaches itself from the buffer and
                    // document and stops both timers, so later calls return false at the
                    // null-buffer check above.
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

            VaCodeInspectionsPackage inst = VaCodeInspectionsPackage.Instance;
            if (inst == null)
                return false;
            // Run blocks the caller until the async body finishes on the main thread, so
            // _initialized is final when it is read at the return below.
            inst.JoinableTaskFactory.Run(async () =>
            {
                await inst.JoinableTaskFactory.SwitchToMainThreadAsync();

                IVsHierarchy sharedItemsHierarchy;
                if (!GetProjectAndProjectItem(_textDoc, out var project, out var dteProjectItem, out sharedItemsHierarchy))
                {
                    Logger.Log("[Init] GetProjectAndProjectItem false");
                    return;
                }

                if (VaCodeInspectionsPackage.VsSolutionService == null)
                {
                    Logger.Log("[Init] VsSolutionService null");
                    return;
                }

                // hook up to solution events
                var solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
                solution?.AdviseSolutionEvents(this, out _slnEventsCookie);

                // hook up to update solution events
                var vsSolutionBuildManager2 = Package.GetGlobalService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager3;
                vsSolutionBuildManager2?.AdviseUpdateSolutionEvents3(this, out _updateSlnEventsCookie);

                // hook up to shared project change events
                if (sharedItemsHierarchy != null)
                {
                    _sharedItemsHierarchy = sharedItemsHierarchy;
                    _sharedItemsHierarchy.AdviseHierarchyEvents(this, out _sharedItemsHierarchyEventsCookie);
                }

                _activeDteProject = project;
                _dteProjectItem = dteProjectItem;

                // Only reached when a project was found and the solution service exists; earlier
                // returns leave _initialized false so the whole block runs again next time.
                _initialized = true;
            });

            return _initialized;
        }

        /// <summary>
        /// Resolves a document to its DTE project item, project and, only for a shared-items
        /// context, that project's hierarchy. It returns false if the document, DTE, DTE document,
        /// project or hierarchy is missing, and true otherwise, including when an exception in the
        /// hierarchy step was logged.
        /// </summary>
        public static bool GetProjectAndProjectItem(ITextDocument textDoc, out Project dteProject, out ProjectItem dteProjectItem, out IVsHierarchy vsHierarchy)
        {
            dteProject = null;
            dteProjectItem = null;
            vsHierarchy = null;

            if (textDoc == null)
            {
                Logger.Log("[Init] textDoc null");
                return false;
            }

            var dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
            if (dte == null)
            {
                Logger.Log("[Init] dte null");
                return false;
            }
            Document dteDocument = null;

            try
            {
                // Matches the DTE document by full path case-insensitively. If enumerating
                // documents throws, the fallback asks the solution for the project item by path,
                // and both exceptions are logged only when that also fails.
                dteDocument = dte.Documents
                    .OfType<Document>()
                    .FirstOrDefault(doc =>
                    {
                        ThreadHelper.ThrowIfNotOnUIThread();
                        return string.Equals(textDoc.FilePath, doc.FullName, StringComparison.OrdinalIgnoreCase);
                    });
            }
            catch (Exception ex)
            {
                try
                {
                    dteDocument = dte?.Solution?.FindProjectItem(textDoc.FilePath)?.Document;
                }
                catch (Exception inner)
                {
                    Logger.Log(inner);
                    Logger.Log(ex);
                }
            }
            if (dteDocument == null)
            {
                Logger.Log($"[Init] dteDocument == null");
                return false;
            }

            dteProject = null;
            dteProjectItem = dteDocument.ProjectItem;

            // A document not belonging to a project item falls back to the first project whose
            // Kind is VC_FILTER.
            if (dteProjectItem == null)
            {
                Logger.Log("[Init] dteProjectItem null");
                dteProject = GetFirstVcproj(dteDocument.DTE);
            }
            else
                dteProject = dteProjectItem.ContainingProject;

            if (dteProject == null)
            {
                Logger.Log("[Init] dteProject null");
                return false;
            }

            try
            {
                VaCodeInspectionsPackage.VsSolutionService?.GetProjectOfUniqueName(dteProject.UniqueName, out vsHierarchy);
                if (vsHierarchy == null)
                {
                    Logger.Log("[Init] vsHierarchy null");
                    return false;
                }
                // If the project exposes a shared-items context hierarchy, that context's
                // automation project replaces dteProject, and vsHierarchy is kept for FinalizeInit
                // to advise hierarchy events on.
                vsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, VSHPROPID_SharedItemContextHierarchy, out var sharedItemsHierarchyObj);
                if (sharedItemsHierarchyObj is IVsHierarchy sharedItemsHierarchy)
                {
                    sharedItemsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var projObj);
                    if (projObj is Project proj)
                    {
                        dteProject = proj;
                    }
                }
                else
                {
                    // Without a shared-items context, vsHierarchy is returned as null, so
                    // FinalizeInit advises no hierarchy events.
                    vsHierarchy = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return true;
        }

        /// <summary>
        /// Returns false, leaving the buffer without a listener, if the inspector cannot be loaded,
        /// the buffer or its ITextDocument is missing, or the adapter service exists but has no
        /// adapter for this buffer. Handlers are attached only after all checks pass.
        /// </summary>
        private bool Init(ITextBuffer textBuffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!LoadInspector())
            {
                Logger.Log($"[Init] LI failed");
                return false;
            }

            if (textBuffer == null)
            {
                Logger.Log($"[Init] textBuffer null");
                return false;
            }

            textBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument textDoc);
            if (textDoc == null)
            {
                Logger.Log($"[Init] textDoc null");
                return false;
            }

            // When the adapter service is not yet available the check is left for FinalizeInit,
            // which repeats it while _checkedPkgBufferAdapter is still false.
            if (VaCodeInspectionsPackage.EditorAdaptersFactoryService != null)
            {
                if (VaCodeInspectionsPackage.EditorAdaptersFactoryService.GetBufferAdapter(textBuffer) == null)
                {
                    Logger.Log("[Init] vsTextBuffer null");
                    return false;
                }
                _checkedPkgBufferAdapter = true;
            }

            _textBuffer = textBuffer;
            _textBuffer.Changed += OnTextBufferChanged_NotifyPW;

            _textDoc = textDoc;
            _textDoc.FileActionOccurred += OnFileActionAccured;

            // The Tick handler for this timer is attached and detached only by the Enabled setter,
            // so ticks are ignored while disabled.
            _timer = new Timer();

            // Polls the server_restarted flag every 50 ms for as long as the listener lives;
            // Dispose stops and disposes it.
            _serverRestartedTimer = new Timer();
            _serverRestartedTimer.Tick += OnServerRestartTick;
            _serverRestartedTimer.Interval = 50; // ms
            _serverRestartedTimer.Enabled = true;

            Settings.SettingsChanged += OnSettingsChanged;
            DebuggerEvents.ModeChanged += OnSettingsChanged;
            // Calling the handler directly computes Enabled once from the current settings, which
            // subscribes the edit and timer handlers when enabled.
            OnSettingsChanged(null, EventArgs.Empty);

            if (_enabled && _activeListener != this)
                Kick();

            return true;
        }

        /// <summary>
        /// Handlers are attached or detached only when the value actually changes, so setting the
        /// same value twice never subscribes twice. The trailing block runs on every set: when
        /// enabled and active it restarts the timer, and when disabled it stops the timer and
        /// queues a deactivation that also clears results.
        /// </summary>
        private bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread();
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
        /// Makes listener the active one, or with null deactivates the current one without clearing
        /// its results. Either way the previously active listener, possibly null, is returned.
        /// </summary>
        public static BufferListener Activate(BufferListener listener)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var prev_active_listener = _activeListener;

            if (listener == null)
            {
                _activeListener?.QueueDeactivationTask(false);
                _activeListener = null;
                return prev_active_listener;
            }
            listener.Activate();
            return prev_active_listener;
        }

        /// <summary>
        /// Order matters: the previous listener's parser is disabled first, then this one becomes
        /// active and its parser enable is queued. Kick runs only when another listener was active
        /// before, so re-activating the current listener does not restart its timer.
        /// </summary>
        private void Activate()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var prev_active_listener = _activeListener;

            if (prev_active_listener != null && prev_active_listener != this)
                prev_active_listener.QueueDeactivationTask(false);

            _activeListener = this;

            QueueActivationTask();

            if (prev_active_listener != this)
                Kick();
        }

        /// <summary>
        /// Activate(_activeListener) with the same listener re-queues the parser enable but skips
        /// Kick, because the previous and new listener are equal, so Kick is called explicitly
        /// here.
        /// </summary>
        public static void Reactivate()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (null != _activeListener)
            {
                Activate(_activeListener);
                _activeListener?.Kick();
            }
        }

        // Force a reparse/recompilation. NOTE: This is no longer called when Settings change.
        // Users need to do it manually or rely on the file getting reparsed on editor action.
        public void Reparse()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Kick(true);
        }

        public static void ReparseActive()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _activeListener?.Reparse();
        }

        /// <summary>
        /// The static is read once into a local so a concurrent change cannot swap the listener
        /// between the null checks; any exception while reading the path yields null.
        /// </summary>
        public static string ActiveFilePath
        {
            get
            {
                var bl = _activeListener;
                try
                {
                    return bl?._textDoc?.FilePath;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Kicks from a copy of the registry taken under the lock, so Kick runs without holding it;
        /// an exception from one listener is swallowed so the rest are still kicked.
        /// </summary>
        public static void ReparseAll()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            List<BufferListener> listeners;
            lock (sAllBufferListeners)
            {
                listeners = new List<BufferListener>(sAllBufferListeners);
            }

            foreach (var listener in listeners)
            {
                try
                {
                    listener.Kick(true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Matches the EventHandler shape so it can be wired as a command handler; it ignores both
        /// arguments.
        /// </summary>
        public static void ReparseCommand(object sender, EventArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            ReparseActive();
        }

        public IParseResults Results
        {
            get { return _latestResults; }
        }

        /// <summary>
        /// makes expensive calls. be careful when updating _inspections anywhere:
        /// - dispatch for UI thread
        /// - don't dispatch for a timer-thread unless absolutely necessary
        /// </summary>
        public event EventHandler<ParseResultsEventArgs> ResultsUpdated;

        /// <summary>
        /// Debounces parsing: every call stops and restarts the one-shot timer, so a burst of edits
        /// produces a single tick one interval after the last. Unless forced, it does nothing when
        /// AutoReparse is off, and on battery power without AutoReparseOnBattery it also stops a
        /// running timer.
        /// </summary>
        private void Kick(bool force = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!force)
            {
                if (!Settings.AutoReparse)
                {
                    return;
                }

                if (!Settings.AutoReparseOnBattery && SystemPower.OnBattery)
                {
                    if (_timer.Enabled)
                    {
                        _timer.Stop();
                        _timer.Enabled = false;
                    }
                    return;
                }
            }

            // Stopped before the StopParsing_global check, so a pending tick is cancelled even
            // when no new one is scheduled.
            if (_timer.Enabled)
                _timer.Stop();

            if (StopParsing_global)
                return;

            int timer_adjusted_interval_ms;
            lock (ParserStats.@lock)
            {
                // The interval is stretched when the shared queue is full or the parallel limit is
                // reached; e.g. with 4 queued entries and one parse running, 500 * 1.0 * 1.0
                // rounds to 500 ms.
                var interval = (double)ParserStats.timer_interval_ms;
                if (ParserStats.queued_parses.Count >= ParserStats.max_queued)
                {
                    interval *= ParserStats.timer_penalty_queue_full;
                }
                if (ParserStats.currently_parsing.Count >= ParserStats.max_in_parallel)
                {
                    interval *= ParserStats.timer_penalty_max_parses;
                }
                timer_adjusted_interval_ms = (int)Math.Round(interval);
            }
            // The interval is assigned only when different, leaving the timer untouched otherwise.
            if (timer_adjusted_interval_ms != _timer.Interval)
                _timer.Interval = timer_adjusted_interval_ms;

            _timer.Enabled = true;
            _timer.Start();
        }

        /// <summary>
        /// Passing null re-publishes the current _latestResults; subscribers run on the calling
        /// thread, which may be a _taskQueue worker.
        /// </summary>
        public void NotifyResultsModified(IParseResults results = null)
        {
            if (results == null)
                results = _latestResults;
            ResultsUpdated?.Invoke(this, new ParseResultsEventArgs(results));
        }

        /// <summary>
        /// Disables the parser off the UI thread and, when clearResults is true, replaces the
        /// results with an empty set after that. Without a parser there is nothing to disable, so
        /// the clearing happens immediately on the UI thread.
        /// </summary>
        private void QueueDeactivationTask(bool clearResults)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var fileParser = _fileParser;
            if (fileParser == null)
            {
                Logger.Log($"[QDT] fileParser null");
                if (clearResults)
                {
                    ClearResults();
                }
                return;
            }

            _taskQueue.QueueTask(() =>
            {
                ThreadHelper.ThrowIfOnUIThread();
                fileParser.Enable(false);
                if (clearResults)
                {
                    ClearResults();
                }
            }, "BufferListener.Deactivate", TaskContinuationOptions.None);
        }

        /// <summary>
        /// An empty ParseResultsCT is published rather than null, so subscribers receive a result
        /// with no fixes.
        /// </summary>
        private void ClearResults()
        {
            var results = new ParseResultsCT();
            _latestResults = results;
            NotifyResultsModified(results);
        }

        /// <summary>
        /// Queues Enable(true) on the current parser; with no parser nothing is queued, and the
        /// parser that RebuildFileParser later creates is not enabled by this call.
        /// </summary>
        private void QueueActivationTask()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var fileParser = _fileParser;
            if (fileParser == null)
            {
                Logger.Log($"[QAT] fileParser null");
                return;
            }

            var path = fileParser.filePath;
            _taskQueue.QueueTask(() =>
            {
                ThreadHelper.ThrowIfOnUIThread();
                fileParser.Enable(true);
            }, "BufferListener.Activate", TaskContinuationOptions.None);
        }

        /// <summary>
        /// Loads the inspector only once per process: the DTE version string is parsed, its major
        /// number picks the assembly, and the first type implementing IProjectItemInspector is
        /// instantiated. For example "17.0" gives major 17 and the 17.0 assembly; a major number
        /// without a case, such as 13, logs and fails.
        /// </summary>
        private bool LoadInspector()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_projectItemInspector == null)
            {
                Logger.Log($"[LI] loading");
                var dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
                if (dte == null)
                {
                    Logger.Log($"[LI] dte null");
                    return false;
                }

                if (!Version.TryParse(dte.Version, out var ver))
                {
                    Logger.Log($"[LI] bad dte version");
                    return false;
                }

                string assemblyName;
                switch (ver.Major)
                {
                    case 18:
                        assemblyName = "VaCodeInspections.VisualStudio.18.0";
                        break;
                    case 17:
                        assemblyName = "VaCodeInspections.VisualStudio.17.0";
                        break;
                    case 16:
                        assemblyName = "VaCodeInspections.VisualStudio.16.0";
                        break;
                    case 15:
                        assemblyName = "VaCodeInspections.VisualStudio.15.0";
                        break;
                    case 14:
                        assemblyName = "VaCodeInspections.VisualStudio.14.0";
                        break;
                    case 12:
                        assemblyName = "VaCodeInspections.VisualStudio.12.0";
                        break;
                    case 11:
                        assemblyName = "VaCodeInspections.VisualStudio.11.0";
                        break;
                    case 10:
                        assemblyName = "VaCodeInspections.VisualStudio.10.0";
                        break;
                    default:
                        Logger.Log($"[LI] unsupported dte version {ver.Major}");
                        return false;
                }

                var inspectorTypeAssembly = Assembly.Load(assemblyName);

                if (inspectorTypeAssembly == null)
                {
                    Logger.Log($"[LI] assembly null");
                    return false;
                }

                var inspectorType = inspectorTypeAssembly.GetTypes().FirstOrDefault(
                    t => t.GetInterfaces().Any(i => i == typeof(IProjectItemInspector)));
                if (null == inspectorType)
                {
                    Logger.Log($"[LI] inspectorType null");
                    return false;
                }

                _projectItemInspector = Activator.CreateInstance(inspectorType) as IProjectItemInspector;
            }

            return _projectItemInspector != null;
        }

        /// <summary>
        /// Replaces the file parser with one built from fresh compilation options. It returns false
        /// without building when inspections are off, the solution has closed, FinalizeInit fails,
        /// options are unavailable or the document is gone; this listener's queued parses are
        /// cancelled in every case past the inspections check.
        /// </summary>
        private bool RebuildFileParser()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!Settings.EnableCodeInspections) return false;
            CancelMyPendingParses();
            if (_slnClosed)
            {
                Logger.Log($"[RFP] Solution closed");
                return false;
            }

            if (!FinalizeInit())
            {
                Logger.Log($"[RFP] FinalizeInit fail");
                return false;
            }

            var compilationOptions = GetCompilationOptions();
            if (compilationOptions == null)
            {
                Logger.Log($"[RFP] compilationOptions null");
                return false;
            }

            // The old parser is disposed through _taskQueue before the new one is created, and
            // _fileParser is null between the two steps.
            QueueDisposeTask(_fileParser);
            _fileParser = null;
            if (_textDoc == null)
                return false;
            _fileParser = FileParser_client.Create(_textDoc.FilePath, compilationOptions);

            return _fileParser != null;
        }

        public CompilationOptions GetCompilationOptions()
        {
            return GetCompilationOptions(_activeDteProject, _dteProjectItem);
        }

        /// <summary>
        /// Resolves the project for an arbitrary document first; the hierarchy out value is
        /// discarded.
        /// </summary>
        public static CompilationOptions GetCompilationOptions(ITextDocument textDoc, bool allowRelativePathSystemIncludes)
        {
            if (!GetProjectAndProjectItem(textDoc, out var project, out var dteProjectItem,
                out var _))
                return null;
            return GetCompilationOptions(project, dteProjectItem, allowRelativePathSystemIncludes);
        }

        /// <summary>
        /// Builds options from the project's active configuration and, when that yields nothing,
        /// from the inspector's defaults, then overlays user settings. Any exception is logged and
        /// gives null.
        /// </summary>
        protected static CompilationOptions GetCompilationOptions(Project _activeDteProject, ProjectItem _dteProjectItem, bool allowRelativePathSystemIncludes = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            string activeConfigurationName = string.Empty;
            CompilationOptions compilationOptions = null;

            try
            {
                var activeDteProject = _activeDteProject;
                if (activeDteProject == null)
                {
                    Logger.Log($"[GCO] activeDteProject null");
                    return null;
                }
                var configurationManager = activeDteProject.ConfigurationManager;
                if (configurationManager == null)
                {
                    Logger.Log($"[GCO] configurationManager null");
                }
                else
                {
                    var activeConfiguration = configurationManager.ActiveConfiguration;
                    if (activeConfiguration == null)
                    {
                        Logger.Log($"[GCO] activeConfiguration null");
                    }
                    else
                    {
                        if (_dteProjectItem == null)
                        {
                            Logger.Log($"[GCO] dteProjectItem null");
                        }

                        // The key has the form "Configuration|Platform", e.g. "Debug|x64".
                        activeConfigurationName = $"{activeConfiguration.ConfigurationName}|{activeConfiguration.PlatformName}";
                        compilationOptions = _projectItemInspector.GetCompilationOptions(
                            activeDteProject.Object,
                            _dteProjectItem?.Object, activeConfigurationName, allowRelativePathSystemIncludes);
                    }
                }

                if (compilationOptions == null)
                {
                    Logger.Log($"[GCO] compilationOptions null, using defaults");
                    // DTE FileNames is indexed from 1, so index 1 is the item's first file; an
                    // item with no files passes an empty name.
                    var fileName = (_dteProjectItem?.FileCount ?? 0) > 0 ? _dteProjectItem.FileNames[1] : string.Empty;
                    compilationOptions = _projectItemInspector.GetDefaultCompilationOptions(fileName, activeDteProject.FullName);
                    if (compilationOptions != null)
                        compilationOptions.DefaultOptions = true;
                }

                if (compilationOptions == null)
                {
                    Logger.Log($"[GCO] compilationOptions null");
                    return null;
                }

                var additionalFlags = Settings.AdditionalCompileFlags;
                if (!string.IsNullOrWhiteSpace(additionalFlags))
                {
                    // Extra flags are joined with ';', e.g. "/W4" plus "-DX" becomes "/W4;-DX".
                    compilationOptions.Flags = compilationOptions.Flags + ";" + additionalFlags;
                }

                // These settings are assigned after the inspector returns, so they override
                // whatever the inspector set.
                compilationOptions.EnableProfiling = Settings.EnableProfiling;
                compilationOptions.SuppressErrors = Settings.SuppressErrors;
                compilationOptions.EnableWarnings = QuickFixCatalog.EnableWarnings;
                compilationOptions.ExtensionlessFileIsHeader = VaManagedService.Get().Settings.GetBoolSetting("ExtensionlessFileIsHeader", false);
                compilationOptions.ExtHeader = VaManagedService.Get().Settings.GetStringSetting("ExtHeader");

                LogConfigurationOptions(activeConfigurationName, compilationOptions);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return null;
            }

            return compilationOptions;
        }

        /// <summary>
        /// Writes nothing unless the logger is active; a CppStd of 99 is printed as "latest".
        /// </summary>
        private static void LogConfigurationOptions(string activeConfigurationName, CompilationOptions compilationOptions)
        {
            if (!Logger.IsActive())
                return;

            Logger.Log("[GCO] File options:");
            Logger.Log("- Active Configuration: " + activeConfigurationName);
            Logger.Log("- Sys Includes: " + compilationOptions.SystemIncludeDirs);
            Logger.Log("- User Includes: " + compilationOptions.UserIncludeDirs);
            Logger.Log("- Force Includes: " + compilationOptions.ForcedIncludes);
            Logger.Log("- Defines: " + compilationOptions.Defines);
            Logger.Log("- Compile as C: " + compilationOptions.CompileAsC.ToString());
            Logger.Log("- C++ Std: " + (compilationOptions.CppStd != 99 ? compilationOptions.CppStd.ToString() : "latest"));
            Logger.Log("- Is 64bit: " + compilationOptions.Is64Bit.ToString());
            Logger.Log("- Flags: " + compilationOptions.Flags);
            Logger.Log("- force UTF8: " + compilationOptions.UTF8IfNoBom.ToString());
        }

        /// <summary>
        /// DTE collections are indexed from 1, hence Item(i + 1); returns the first project whose
        /// Kind equals VC_FILTER, or null.
        /// </summary>
        private static Project GetFirstVcproj(DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var projects = dte.Solution.Projects;
            if (projects.Count > 0)
            {
                for (var i = 0; i < projects.Count; i++)
                {
                    var project = projects.Item(i + 1);
                    if (project.Kind == VC_FILTER)
                    {
                        return project;
                    }
                }
            }
            return null;
        }

        private const string VC_FILTER = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";

        /// <summary>
        /// Cancels and removes every queued entry with this listener's id. A cancelled task that is
        /// already running notices its cookie and stops. The lock is re-entrant, so calling this
        /// while QueueParseTask holds it is allowed.
        /// </summary>
        private void CancelMyPendingParses()
        {
            if (_taskQueue == null)
                return;
            lock (ParserStats.@lock)
            {
                RemoveIf(ParserStats.queued_parses, qpe =>
                {
                    if (qpe.id != listener_id)
                        return false;
                    qpe.cancellation_cookie.Cancel();
                    return true;
                }, false);
            }
        }

        /// <summary>
        /// Walks the shared queue from newest to oldest, dropping already-cancelled entries and
        /// keeping the newest max_queued - 1 live ones; older live entries are cancelled and
        /// removed. For example, five live entries keep the newest three and cancel the two oldest,
        /// leaving room for the entry QueueParseTask adds next.
        /// </summary>
        private void CancelSurplusParses()
        {
            if (_taskQueue == null)
                return;
            lock (ParserStats.@lock)
            {
                int count = 0;
                RemoveIf(ParserStats.queued_parses, qpe =>
                {
                    if (qpe.cancellation_cookie.IsCancellationRequested)
                        return true;
                    if (count >= ParserStats.max_queued - 1)
                    {
                        qpe.cancellation_cookie.Cancel();
                        return true;
                    }
                    ++count;
                    return false;
                }, true);
            }
        }

        /// <summary>
        /// The next node is saved before the predicate runs, so removing the current node does not
        /// break the walk; reverse starts from the last node.
        /// </summary>
        public static void RemoveIf<T>(LinkedList<T> list, Predicate<T> predicate, bool reverse = false)
        {
            {
                var node = reverse ? list.Last : list.First;
                while (node != null)
                {
                    LinkedListNode<T> next = reverse ? node.Previous : node.Next;
                    if (predicate(node.Value))
                    {
                        list.Remove(node);
                    }

                    node = next;
                }
            }
        }

        /// <summary>
        /// Lowercases the Uri's local path so equal files compare equal as keys, e.g.
        /// "C:\Src\A.cpp" becomes "c:\src\a.cpp". A string Uri cannot parse, such as a relative
        /// path, is returned unchanged, and null or empty input comes back as given.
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
        /// Schedules one parse of the current snapshot. The previous parse of this listener is
        /// cancelled, the request joins the shared queue, and the task waits for a free slot,
        /// parses, publishes results and finally leaves the queue. Without a parser path, and
        /// without a document path usable through the PW link, nothing is queued.
        /// </summary>
        private void QueueParseTask()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_parseTaskCancellationCookie != null)
            {
                _parseTaskCancellationCookie.Cancel();
                _parseTaskCancellationCookie = null;
            }

            // The snapshot is captured on the UI thread so the parse and the span map built
            // afterwards refer to the same text version.
            var curSnapshot = _textBuffer.CurrentSnapshot;

            var fileParser = _fileParser;
            var parsePath = fileParser?.filePath ?? (UsePwForEditorLink ? _textDoc?.FilePath : null);
            if (string.IsNullOrEmpty(parsePath))
                return;

            var cancellationCookie = new CancellationCookie();
            _parseTaskCancellationCookie = cancellationCookie;

            var queued_parses_record = new ParserStats.QueuedParseEntry{cancellation_cookie = cancellationCookie, filename=NormalizeFilePath(parsePath), id = listener_id};

            // Pending entries of this listener are removed and surplus entries trimmed before the
            // new record is appended, so the queue stays within max_queued.
            lock (ParserStats.@lock)
            {
                CancelMyPendingParses();
                CancelSurplusParses();
                ParserStats.queued_parses.AddLast(queued_parses_record);
            }

            _taskQueue.QueueTask(() =>
            {
                ThreadHelper.ThrowIfOnUIThread();
                try
                {
                    var res = (IParseResults)null;
                    try
                    {
                        // Waits for a parse slot: under the lock it quits if cancelled, otherwise
                        // claims the slot by adding the filename; failing that, it sleeps until a
                        // slot is released or 250 ms pass, then checks again.
                        while (true)
                        {
                            lock (ParserStats.@lock)
                            {
                                if (cancellationCookie.IsCancellationRequested)
                                {
                                    Logger.Log($"Parse Task canceled pre-parse");
                                    return;
                                }
                                if (ParserStats.currently_parsing.Count < ParserStats.max_in_parallel)
                                {
                                    if (ParserStats.currently_parsing.Add(queued_parses_record.filename))
                                        break;
                                }
                            }
                            ParserStats.currently_parsing_changed_event.WaitOne(ParserStats.recheck_period_ms);
                        }

                        string parsingFailedMessage = null;

                        try
                        {
                            QuickFixListControl.UpdateParsingStatusBar("Parsing " + parsePath + "...", true);

                            // With the PW link on and the server initialized and running, results
                            // are fetched for the normalized path; a fetch exception leaves res
                            // null, so the local parser is used below.
                            if (UsePwForEditorLink)
                            {
                                if (!VaPWClangPkg.IsPWServerInitialized)
                                {
                                    Logger.Log("[EditorLink] on, but the PW server is not initialized for this solution; using a live parse.");
                                }
                                else if (!PWServer_client.IsServerRunning())
                                {
                                    Logger.Log("[EditorLink] on, but the PW server is not running; using a live parse.");
                                }
                                else
                                {
                                    GetFilePath(out var parseFilepath);
                                    try
                                    {
                                        res = PwParseResults.Fetch(parseFilepath, curSnapshot);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log(ex);
                                        res = null;
                                    }
                                }
                            }
                            // the other case, the file is getting an analysis... so file parser is not allowed to exist during that time!
                            if ((res == null) && (fileParser == null))
                            {
                                res = new ParseResultsCT() { info = new ParseResultsInfo { success = SuccessType.Success } };
                            }
                            else if (res == null)
                            {
                                res = ParseResultsCT.Parse(fileParser, curSnapshot, out parsingFailedMessage);
                                // A broken parser is cleared only if the field still holds that
                                // same parser, so a parser rebuilt meanwhile is not discarded; the
                                // next timer tick then rebuilds it.
                                if (fileParser.broken)
                                    Interlocked.CompareExchange(ref _fileParser, null, fileParser);
                            }
                        }
                        finally
                        {
                            // Picks the status bar text: cleared when cancelled, an encoding or
                            // generic failure note when parsing failed without a message, a
                            // skipped note when there is a message, and cleared on success. A
                            // failed parse with no result gets an empty one so the code after it
                            // still publishes something.
                            SuccessType success = res?.info?.success ?? SuccessType.Failure;
                            if (cancellationCookie.IsCancellationRequested)
                            {
                                QuickFixListControl.UpdateParsingStatusBar(null);
                            }
                            else if (success.has_failed() && string.IsNullOrWhiteSpace(parsingFailedMessage))
                            {
                                if (success == SuccessType.ProbablyANSINotUTF8_Error)
                                {
                                    QuickFixListControl.UpdateParsingStatusBar("Encoding ambiguity: utf8 forced in project settings for a file in ANSI encoding...", true);
                                }
                                else if (success == SuccessType.PreprocessorOnly_Error)
                                {
                                    QuickFixListControl.UpdateParsingStatusBar(null);
                                }
                                else
                                {
                                    QuickFixListControl.UpdateParsingStatusBar(QuickFixListControl.ParsingFailedString, true);
                                }
                                if (res == null)
                                {
                                    res = new ParseResultsCT() { info = new ParseResultsInfo { } };
                                }
                            }
                            else if (!string.IsNullOrEmpty(parsingFailedMessage))
                            {
                                QuickFixListControl.UpdateParsingStatusBar(QuickFixListControl.ParsingSkippedString, true);
                            }
                            else
                            {
                                QuickFixListControl.UpdateParsingStatusBar(null);
                            }
                        }
                    }
                    finally
                    {
                        // Releases the slot and wakes one waiting task whether the parse
                        // succeeded, failed or was cancelled.
                        lock (ParserStats.@lock)
                        {
                            ParserStats.currently_parsing.Remove(queued_parses_record.filename);
                            ParserStats.currently_parsing_changed_event.Set();
                        }
                    }

                    // A parse cancelled while running releases its slot but publishes nothing, so
                    // results from stale text never replace newer ones.
                    if (cancellationCookie.IsCancellationRequested)
                    {
                        Logger.Log("Parse Task canceled post-parse");
                        return;
                    }

                    _latestResults = res;

                    UpdateSpanMap(curSnapshot);

                    if (res == null)
                        return;

                    // res is non-null here and was just stored, so the second argument is false
                    // and other listeners load cached results instead of clearing them.
                    UpdateWithResultsFromCache(false, _latestResults == null);

                    NotifyResultsModified(res);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                }
                finally
                {
                    // Runs on every exit path, including cancellation and exceptions, so the entry
                    // never stays in the shared queue.
                    lock (ParserStats.@lock)
                    {
                        ParserStats.queued_parses.Remove(queued_parses_record);
                    }
                }
            }, "Parse", TaskContinuationOptions.LongRunning);
        }

        /// <summary>
        /// Refreshes listeners whose normalized path is in the cached set of files related to this
        /// one: each gets results from the cache, or null when clear_results is true, and a rebuilt
        /// span map. With just_me true only this listener is considered; otherwise every other
        /// registered listener is, under the registry lock. Errors for a single listener are
        /// swallowed.
        /// </summary>
        internal void UpdateWithResultsFromCache(bool just_me, bool clear_results)
        {
            HashSet<string> related;
            Action<BufferListener> qwerty = null;
            if (GetFilePath(out var parsePath) && ParseResultsCT.GetAllRelatedFilenamesFromCache(parsePath, out related, true))
            {
                qwerty = (BufferListener bl) =>
                {
                    if (bl.GetFilePath(out var p))
                    {
                        if (related.Contains(p))
                        {
                            try
                            {
                                var s = bl.GetTextSnapshot();
                                bl._latestResults = clear_results ? null : ParseResultsCT.FromCache(s, p);
                                bl.UpdateSpanMap(s);
                            }
                            catch
                            {
                            }
                        }
                    }
                };
            }
            if (qwerty != null)
            {
                if (just_me)
                    qwerty(this);
                else
                {
                    lock (sAllBufferListeners)
                    {
                        foreach (var bl in sAllBufferListeners)
                        {
                            if (bl == this)
                                continue;
                            qwerty(bl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each fix's tracking span into the given snapshot and sorts by start, because
        /// InvalidateFixesWithEditedTriggerSpans walks the map in start order. Nothing changes when
        /// there are no results or no snapshot.
        /// </summary>
        private void UpdateSpanMap(ITextSnapshot curSnapshot)
        {
            if (_latestResults != null && curSnapshot != null)
            {
                var newMap = _latestResults.CurrentFileFixes
                    .Select(fix => new KeyValuePair<Span, IQuickFix>(fix.TriggerSpan.GetSpan(curSnapshot).Span, fix))
                    .ToList();
                newMap.Sort((x, y) => x.Key.Start - y.Key.Start);
                _latestTriggerSpanMap = newMap;
            }
        }

        /// <summary>
        /// Publishes the current results from a _taskQueue worker, after work queued earlier,
        /// rather than on the UI thread.
        /// </summary>
        private void QueueInvalidationTask()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            _taskQueue.QueueTask(() =>
            {
                ThreadHelper.ThrowIfOnUIThread();
                NotifyResultsModified(null);
            }, "Invalidate", TaskContinuationOptions.None);
        }

        /// <summary>
        /// Does nothing for null. Otherwise this listener's queued parses are cancelled before
        /// disposal is queued, so no queued parse is left waiting to use the parser being disposed.
        /// </summary>
        private void QueueDisposeTask(IDisposable fileParser)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (fileParser == null)
                return;

            CancelMyPendingParses();

            _taskQueue.QueueTask(() =>
            {
                ThreadHelper.ThrowIfOnUIThread();
                fileParser.Dispose();
            }, "fileParser.Dispose()", TaskContinuationOptions.None);
        }

        /// <summary>
        /// Consumes the restart flag once. A rebuild happens only when a parser already exists, and
        /// the timer is restarted only if the rebuild succeeds.
        /// </summary>
        private void OnServerRestartTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!server_restarted)
                return;
            server_restarted = false;
            if (_fileParser != null)
            {
                if (RebuildFileParser())
                    Kick();
            }
        }

        private void OnProjectSettingsChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // The parser is rebuilt before Kick so the next parse uses the changed project
            // settings.
            if (RebuildFileParser())
                Kick();
        }

        private void OnSettingsChanged(object sender, EventArgs eventArgs)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Enabled requires all four conditions; the PW link can stand in for code inspections
            // being turned on.
            Enabled = Settings.VaEnabled &&
                      Settings.VaLicensed &&
                      (Settings.EnableCodeInspections || UsePwForEditorLink) &&
                      DebuggerEvents.EnableTool;

            // Don't reparse due to a settings change.

            if (!Enabled)
            {
                if (_parseTaskCancellationCookie != null)
                {
                    _parseTaskCancellationCookie.Cancel();
                    _parseTaskCancellationCookie = null;
                }

                QuickFixListControl.UpdateParsingStatusBar(null);
            }

            // force rebuild the file parser so for example changing active cfg actually works
            QueueDisposeTask(_fileParser);
            _fileParser = null;
        }

        internal static event EventHandler DocumentRenamed;

        /// <summary>
        /// Order matters: fixes touched by the edit are invalidated against the span map first,
        /// then line numbers follow the new snapshot, and Kick schedules a reparse.
        /// </summary>
        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            InvalidateFixesWithEditedTriggerSpans(e);
            UpdateLineNumbers();
            Kick();
        }

        private void OnTextBufferChanged_NotifyPW(object sender, TextContentChangedEventArgs e)
        {
            // Exceptions from subscribers are swallowed so they cannot disturb the editor's change
            // notification.
            try
            {
                AnyBufferContentChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// This is done periodically to avoid the scenario of having an old jump-to-definition location when code has changed above it.
        /// The line number is shown in the quick fix for a jump to definition.
        /// </summary>
        private void UpdateLineNumbers()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Both checks return early when there are no fixes or no current snapshot to map into.
            var _this = _latestResults?.CurrentFileFixes;
            if (_this == null)
            {
                return;
            }
            var curSnapshot = _textBuffer?.CurrentSnapshot;
            if (curSnapshot == null)
            {
                return;
            }
            bool needsNotification = false;
            foreach (var fix in _this)
            {
                // Each trigger start is mapped into the current snapshot to get its line; a fix
                // without a tracking span keeps its old line.
                var newLineNo = fix.TriggerSpan?.GetStartPoint(curSnapshot).GetContainingLine()?.LineNumber;
                if (newLineNo.HasValue && newLineNo.Value != fix.TriggerLine)
                {
                    fix.TriggerLine = newLineNo.Value;
                    needsNotification = true;
                }
            }
            if (needsNotification)
            {
                NotifyResultsModified(null);
            }
        }

        /// <summary>
        /// Marks as invalid every fix whose trigger span touches an edited range, raising one
        /// notification if any fix changed. Edits are expressed in the snapshot the results were
        /// built from, translating them when the buffer has moved past it. A trigger span ending
        /// exactly at an edit's start still counts, e.g. span [10,15) with an edit at 15 is
        /// invalidated.
        /// </summary>
        private void InvalidateFixesWithEditedTriggerSpans(TextContentChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_latestResults != null && _latestResults.Snapshot != null)
            {
                bool needsNotification = false;
                try
                {
                    var changedSpans = (e.Before == _latestResults.Snapshot)
                        ? e.Changes.Select(change => change.OldSpan) // OK, change occurred relative to the current snapshot
                        : e.Changes.Select(change => e.Before.CreateTrackingSpan(change.OldSpan, SpanTrackingMode.EdgeInclusive).GetSpan(_latestResults.Snapshot)).Select(span => (Span)span);
                    // range_start carries over from one change to the next, so the sorted map is
                    // swept once while changes are taken in the order given. For spans [10,20) and
                    // [30,40) and an edit at [15,16), the first is invalidated and the loop stops
                    // at the second because 30 >= 16.
                    var range_start = 0;
                    foreach (var cs in changedSpans)
                    {
                        for (; range_start < _latestTriggerSpanMap.Count; ++range_start)
                        {
                            var p = _latestTriggerSpanMap[range_start];
                            var s = p.Key;
                            var e2 = s.End;
                            if (e2 < cs.Start)
                            {
                                continue;
                            }
                            if (s.Start >= cs.End)
                            {
                                break;
                            }
                            var fix = p.Value;
                            if (fix.Valid)
                            {
                                fix.Valid = false;
                                needsNotification = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                }
                // The notification is queued on _taskQueue so subscribers are not called on the UI
                // thread during the edit.
                if (needsNotification)
                    QueueInvalidationTask();
            }
        }

        /// <summary>
        /// The timer is one-shot: each tick stops it, and only Kick starts it again. Only the
        /// active, enabled listener parses; a missing parser is rebuilt here when inspections are
        /// on, and without one parsing proceeds only through the PW link.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _timer.Stop();
            _timer.Enabled = false;
            if (!_enabled)
                return;
            if (_activeListener != this)
                return;
            if (_fileParser == null)
            {
                if (Settings.EnableCodeInspections)
                    RebuildFileParser();
            }
            if (_fileParser == null && !UsePwForEditorLink)
                return;
            QueueParseTask();
        }

        /// <summary>
        /// Reacts only to renames: with the PW link on the file is reparsed under its new name,
        /// then DocumentRenamed is raised and any subscriber exception is logged.
        /// </summary>
        private void OnFileActionAccured(object sender, TextDocumentFileActionEventArgs e)
        {
            if (e == null)
                return;
            if (!e.FileActionType.HasFlag(FileActionTypes.DocumentRenamed))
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

        /// <summary>
        /// Returns the cached value when present; otherwise it reads the setting on the main
        /// thread, blocking the caller until done. From major version 16 it reads the editor option
        /// of the first view, earlier versions use the DTE text editor property, and any failure
        /// keeps the default true. The result is cached.
        /// </summary>
        internal bool GetAutoDetectUtf8Setting()
        {
            if (autodetectutf8.HasValue)
                return autodetectutf8.Value;

            return ThreadHelper.JoinableTaskFactory.Run(async () =>
            {

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                var result = autodetectutf8_default;
                try
                {
                    if (VaCodeInspectionsPackage.VsVersion >= 16)
                    {
                        result = _views?.ElementAtOrDefault(0)?._textView?.Options?.GetOptionValue(new EditorOptionKey<bool>("AutoDetectUtf8")) ?? result;
                    }
                    else
                    {
                        result = ((Package.GetGlobalService(typeof(SDTE)) as DTE)
                            ?.Properties["TextEditor", "General"]
                            ?.Item("DetectUTF8WithoutSignature")
                            ?.Value as bool?) ?? result;
                    }
                }
                catch
                { }

                autodetectutf8 = result;

                return result;
            });

        }

        internal void AddView(ViewListener view)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // The cache is reset only for the first view because the newer path reads the option
            // from _views[0], which was unavailable before.
            _views.Add(view);
            if (_views.Count == 1)
            {
                autodetectutf8 = null;
                GetAutoDetectUtf8Setting();
            }
        }

        /// <summary>
        /// Conditional makes calls to this method compile only in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void PrintDebug(string action, string name)
        {
            lock (ParserStats.@lock)
            {
            }
        }

        public bool GetText(out string text)
        {
            // Returns false when there is no buffer or snapshot to read.
            text = _textBuffer?.CurrentSnapshot?.GetText();
            return text != null;
        }

        /// <summary>
        /// Hashes the given text in this buffer's encoding (BOM included) and returns the lowercase hex SHA256.
        /// </summary>
        public string GetExpectedDiskSha(string text)
        {
            try
            {
                var enc = _textDoc?.Encoding;
                if (enc == null || text == null)
                    return null;

                // The preamble is prepended so the hash matches a file saved in this encoding,
                // e.g. a UTF-8 signature adds its three bytes before the body. Two hex characters
                // per byte give 64 characters for the 32-byte hash; a missing encoding or text, or
                // any exception, yields null.
                var preamble = enc.GetPreamble();
                if (preamble == null) preamble = new byte[0];
                var body = enc.GetBytes(text);
                byte[] combined;
                if (preamble.Length == 0)
                {
                    combined = body;
                }
                else
                {
                    combined = new byte[preamble.Length + body.Length];
                    Buffer.BlockCopy(preamble, 0, combined, 0, preamble.Length);
                    Buffer.BlockCopy(body, 0, combined, preamble.Length, body.Length);
                }

                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(combined);
                    var hex = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                    {
                        hex.Append(b.ToString("x2"));
                    }
                    return hex.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the parser's path over the document's and normalizes it, so paths match the
        /// normalized keys used by ParserStats and the results cache; returns false for a null or
        /// empty path.
        /// </summary>
        public bool GetFilePath(out string filepath)
        {
            filepath = _fileParser?.filePath ?? _textDoc?.FilePath;
            var _ = !string.IsNullOrEmpty(filepath);
            if (_)
            {
                var _this = filepath;
                // make sure it can be an identifier and enforce a bit of consistency
                filepath = NormalizeFilePath(_this);
            }
            return _;
        }

        /// <summary>
        /// Null means there is no document.
        /// </summary>
        public bool? IsFileModified()
        {
            return _textDoc?.IsDirty;
        }

        /// <summary>
        /// Null when the listener has no buffer, e.g. after Dispose or a failed adapter check.
        /// </summary>
        public ITextSnapshot GetTextSnapshot()
        {
            return _textBuffer?.CurrentSnapshot;
        }

        #region IVsSolutionEvents
        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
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
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution) => VSConstants.S_OK;

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => VSConstants.S_OK;

        /// <summary>
        /// _slnClosed is never reset by this class, so after this RebuildFileParser refuses for
        /// this listener and only a new listener can parse again.
        /// </summary>
        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // cut internal ref loop
            QueueDisposeTask(_fileParser);
            _fileParser = null;

            _slnClosed = true;
            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved) => VSConstants.S_OK;
        #endregion 

        #region IVsUpdateSolutionEvents3

        public int OnBeforeActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A configuration switch rebuilds the parser with options for the new configuration and
        /// schedules a parse when that succeeds.
        /// </summary>
        public int OnAfterActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (RebuildFileParser())
                Kick();
            return VSConstants.S_OK;
        }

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
        #endregion

        #region IVsHierarchyEvents methods

        /// <summary>
        /// Reacts only to the shared-item context property at the root of the shared-items
        /// hierarchy: the new context's project becomes the active project, and the parser is
        /// rebuilt and a parse scheduled only when that project differs from the current one.
        /// </summary>
        public int OnPropertyChanged(uint itemid, int propid, uint flags)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (itemid == VSConstants.VSITEMID_ROOT && propid == VSHPROPID_SharedItemContextHierarchy && _sharedItemsHierarchy != null)
            {
                _sharedItemsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, VSHPROPID_SharedItemContextHierarchy, out object val);
                if (val is IVsHierarchy sharedItemsHierarchy)
                {
                    sharedItemsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object projObj);
                    if (projObj is Project proj && _activeDteProject != proj)
                    {
                        // setting new active project to where shared project context changed
                        _activeDteProject = proj;
                        if (RebuildFileParser())
                            Kick();
                    }
                }
            }
            return VSConstants.S_OK;
        }

        // Raised when either single item or all items are invalidated. When itemid is VSITEMID_ROOT, all items are invalidated.
        // You may need to requery to update state or other information about this item in the UI.
        public int OnInvalidateItems(uint itemidParent)
        {
            return VSConstants.S_OK;
        }

        // Raised when hierarchy item's glyph changes. You may need to requery the icon and update the UI.
        public int OnInvalidateIcon(IntPtr hicon)
        {
            return VSConstants.S_OK;
        }
        #endregion
    }
}
