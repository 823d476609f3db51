/*
 * A single process-wide service connects native code to managed editor extensions. Native callers
 * invoke the Fire, Create, Invalidate, Find and Raise methods, which wrap their arguments in
 * event-args objects and run the managed handlers subscribed to the matching events, all
 * synchronously on the caller's thread. The service also keeps a map from text views to mini-help
 * container window handles, a registry of named method invokers held through weak references,
 * logging and AST flags, and a classifier that tells whether a window handle belongs to a managed
 * popup. The static constructor creates the single instance, Get and TryGet hand it out (calling
 * Init each time), and Shutdown disposes it, after which Get returns null. Two small wrapper
 * classes hold native menu-item pointers, and the collection wrapper frees its pointer through
 * ReleaseResources when disposed.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DradaVia.VisualAssist.Interop
{
    public partial class VaManagedService : IDisposable
    {
        /// <summary>
        /// The sole instance, set by the static constructor and cleared by Shutdown; every static
        /// accessor reads it.
        /// </summary>
        private static VaManagedService _instance;
        /// <summary>
        /// A static counter shared by both CreateMarker overloads; it starts at zero, so the first
        /// marker gets id 0 and the next gets 1, and Shutdown does not reset it.
        /// </summary>
        private static int _nextMarkerId;

        /// <summary>
        /// The Windows code page identifier for UTF-8, which the two-argument MarshalString passes
        /// on.
        /// </summary>
        private const int CP_UTF8 = 65001;

        // We introduce a fair amount of indirection here, because getting COM in and out
        // of C# is easier than C++/CLI.
        private ManualResetEvent _servicesInitialized = new ManualResetEvent(false);
        private VaSettings mSettings;
        /// <summary>
        /// Raw native interface pointers that start as null; the garbage collector does not track
        /// what they point to.
        /// </summary>
        unsafe private VaInteropService* mInteropSvc = null;
        unsafe private IVaService* mVaSvc = null;
        unsafe private IUnknown* mQueuedVaManagedComInterop = null;
        /// <summary>
        /// Invoker registry keyed by name. Values are weak references, so registering an invoker
        /// does not keep it alive, and UseInvoker prunes entries whose target has been collected.
        /// Access is guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<string, WeakReference> mInvokers;
        private readonly object mLock = new object();
        ushort mPlaceHolderClsAtom = 0;
        /// <summary>
        /// Maps text views to mini-help container window handles; SetMiniHelpContainer writes it
        /// and GetMiniHelpContainer reads it.
        /// </summary>
        MiniHelpMap mMap;
        private int mQueuedAggregateFocusTextView_id = 0;
        /// <summary>
        /// Logging and AST flags, changed through SetLoggingEnabled and SetAstEnabled.
        /// </summary>
        private bool mLoggingEnabled = false;
        private bool mAstEnabled = false;

        /// <summary>
        /// Returns null once Shutdown has cleared the instance. Otherwise it runs Init on every
        /// call before returning the instance, so each caller that goes through Get or TryGet
        /// triggers Init again.
        /// </summary>
        public static VaManagedService Get()
        {
            if (null == _instance)
            {
                return _instance;
            }
            _instance.Init();

            return _instance;
        }

        /// <summary>
        /// Off the UI thread, this waits up to initTimeOut milliseconds for _servicesInitialized to
        /// be signalled and gives null and false if the wait times out. On the UI thread, where
        /// ThreadHelper.CheckAccess is true, it never waits and goes straight to Get. For example,
        /// a background caller passing 500 that is not signalled within 500 ms gets false.
        /// </summary>
        public static bool TryGet(out VaManagedService value, int initTimeOut)
        {
            if (!ThreadHelper.CheckAccess() &&
                false == _instance._servicesInitialized.WaitOne(initTimeOut))
            {
                value = null;
            }
            else
            {
                value = Get();
            }

            return (null != value);
        }

        /// <summary>
        /// The non-waiting form succeeds whenever the instance exists, whether or not
        /// _servicesInitialized has been signalled.
        /// </summary>
        public static bool TryGet(out VaManagedService value)
        {
            value = Get();

            return (null != value);
        }

        /// <summary>
        /// Disposes the instance and forgets it. Later Get calls return null because the static
        /// constructor runs only once and nothing else creates an instance.
        /// </summary>
        public static void Shutdown()
        {
            _instance?.Dispose();
            _instance = null;
        }

        public VaSettings Settings
        {
            get
            {
                return mSettings;
            }
        }

        /// <summary>
        /// A zero hwnd removes the view's entry. A non-zero hwnd is stored only if the view has no
        /// entry yet, so the first container registered for a view is kept until it is cleared with
        /// IntPtr.Zero. For example, registering A then B leaves A, while registering A, then zero,
        /// then B leaves B.
        /// </summary>
        public void SetMiniHelpContainer(IVsTextView pIVsTextView, IntPtr hwnd)
        {
            IntPtr existingValue = IntPtr.Zero;

            if (IntPtr.Zero == hwnd)
            {
                mMap.Remove(pIVsTextView);
            }
            else if (!mMap.TryGetValue(pIVsTextView, out existingValue))
            {
                mMap[pIVsTextView] = hwnd;
            }

            // Keeps this instance reachable up to this point of the method; most public methods of
            // the class end with the same call.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Hands back the hwnd that SetMiniHelpContainer stored for the view, with value starting
        /// as IntPtr.Zero.
        /// </summary>
        public IntPtr GetMiniHelpContainer(IVsTextView pIVsTextView)
        {
            IntPtr value = IntPtr.Zero;

            mMap.TryGetValue(pIVsTextView, out value);

            GC.KeepAlive(this);

            return value;
        }

        #region Event CompletionInfoExchange

        #region Private data

        /// <summary>
        /// Backing delegate for CompletionInfoExchange; FireCompletionInfoExchange tests it for
        /// null to learn whether anyone listens.
        /// </summary>
        private EventHandler<CompletionInfoExchangeEventArgs> mCompletionInfoExchange;

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor is private, so only the static constructor creates an instance; it
        /// builds the settings, the mini-help map and the invoker registry, and leaves the native
        /// pointers null.
        /// </summary>
        private VaManagedService()
        {
            mSettings = new VaSettings();

            mMap = new MiniHelpMap();

            mInvokers = new Dictionary<string, WeakReference>();
        }

        /// <summary>
        /// Runs once, before the type is first used, so _instance is non-null from then until
        /// Shutdown.
        /// </summary>
        static VaManagedService()
        {
            _instance = new VaManagedService();
        }

        #endregion

        #region Event implementation

        /// <summary>
        /// Delegate.Combine and Delegate.Remove build new multicast delegates rather than changing
        /// the old one, so a raise already in progress keeps the handler list it read.
        /// </summary>
        public event EventHandler<CompletionInfoExchangeEventArgs> CompletionInfoExchange
        {
            add
            {
                mCompletionInfoExchange = (EventHandler<CompletionInfoExchangeEventArgs>)(Delegate.Combine(mCompletionInfoExchange, value));
                GC.KeepAlive(this);
            }
            remove
            {
                mCompletionInfoExchange = (EventHandler<CompletionInfoExchangeEventArgs>)(Delegate.Remove(mCompletionInfoExchange, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The field is copied to a local before the null test, so a concurrent unsubscribe cannot
        /// null it between the test and the call. Handlers run synchronously, and their exceptions
        /// reach the caller.
        /// </summary>
        public void raise_CompletionInfoExchange(object sender, CompletionInfoExchangeEventArgs e)
        {
            EventHandler<CompletionInfoExchangeEventArgs> handler;

            handler = mCompletionInfoExchange;

            if (handler != null)
            {
                handler(sender, e);
            }

            GC.KeepAlive(this);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// Returns false when nobody subscribes. Otherwise it raises the event synchronously and
        /// reads the outcome from the shared args object after all handlers ran. For a request
        /// (IsRequest), result is filled through TryGetResult and that call's success is returned.
        /// For a notification, result is left untouched and the method returns the negation of
        /// Failed.
        /// </summary>
        public bool FireCompletionInfoExchange(IVsTextView pIVsTextView, int indexRef, CompletionExchange state, string text, ref object result)
        {
            if (mCompletionInfoExchange != null)
            {
                CompletionInfoExchangeEventArgs completionInfoExchangeEventArgs;

                completionInfoExchangeEventArgs = new CompletionInfoExchangeEventArgs(pIVsTextView, indexRef, state, text);

                raise_CompletionInfoExchange(this, completionInfoExchangeEventArgs);

                if (completionInfoExchangeEventArgs.IsRequest)
                {
                    bool success = completionInfoExchangeEventArgs.TryGetResult<Object>(out result);
                    GC.KeepAlive(this);
                    return success;
                }
                else
                {
                    bool success = !completionInfoExchangeEventArgs.Failed;
                    GC.KeepAlive(this);
                    return success;
                }
            }
            GC.KeepAlive(this);
            return false; // event not handled by anyone
        }

        #endregion

        #endregion

        #region Event OnSessionDismissed

        #region Private data

        /// <summary>
        /// Backing delegate for OnSessionDismissed, which FireOnSessionDismissed raises with
        /// EventArgs.Empty.
        /// </summary>
        private EventHandler<EventArgs> mOnSessionDismissed;

        #endregion

        #region Event implementation

        /// <summary>
        /// Synchronized accessors lock on this instance, so concurrent subscribe and unsubscribe
        /// calls are serialized. The remaining events below use the same pattern.
        /// </summary>
        public event EventHandler<EventArgs> OnSessionDismissed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mOnSessionDismissed = (EventHandler<EventArgs>)(Delegate.Combine(mOnSessionDismissed, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mOnSessionDismissed = (EventHandler<EventArgs>)(Delegate.Remove(mOnSessionDismissed, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Takes a local copy before the null test, for the same reason as
        /// raise_CompletionInfoExchange.
        /// </summary>
        protected void raise_OnSessionDismissed(object value0, EventArgs value1)
        {
            EventHandler<EventArgs> handler = mOnSessionDismissed;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// Unlike the marker and find helpers, this does not catch handler exceptions, so they
        /// propagate to the native caller.
        /// </summary>
        public void FireOnSessionDismissed()
        {
            EventArgs e = EventArgs.Empty;

            EventHandler<EventArgs> handler = mOnSessionDismissed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #endregion

        #region Event OnReclassify

        #region Private data

        /// <summary>
        /// Backing delegate for OnReclassify, raised only by FireReclassify.
        /// </summary>
        private EventHandler<ReclassifyEventArgs> mOnReclassify;

        #endregion

        #region Event implementation

        public event EventHandler<ReclassifyEventArgs> OnReclassify
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mOnReclassify = (EventHandler<ReclassifyEventArgs>)(Delegate.Combine(mOnReclassify, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mOnReclassify = (EventHandler<ReclassifyEventArgs>)(Delegate.Remove(mOnReclassify, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_OnReclassify(object value0, ReclassifyEventArgs value1)
        {
            EventHandler<ReclassifyEventArgs> handler = mOnReclassify;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// Wraps the buffer in ReclassifyEventArgs and raises OnReclassify synchronously; with no
        /// subscribers, the args are built and then dropped.
        /// </summary>
        public void FireReclassify(IVsTextBuffer pIVsTextBuffer)
        {
            ReclassifyEventArgs e = new ReclassifyEventArgs(pIVsTextBuffer);

            EventHandler<ReclassifyEventArgs> handler = mOnReclassify;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #endregion

        #region Event MarkerAdded

        #region Private data

        /// <summary>
        /// Backing delegate for MarkerAdded, raised only through the two CreateMarker overloads.
        /// </summary>
        private EventHandler<MarkerAddedEventArgs> mMarkerAdded;

        #endregion

        #region Event implementation

        public event EventHandler<MarkerAddedEventArgs> MarkerAdded
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mMarkerAdded = (EventHandler<MarkerAddedEventArgs>)(Delegate.Combine(mMarkerAdded, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mMarkerAdded = (EventHandler<MarkerAddedEventArgs>)(Delegate.Remove(mMarkerAdded, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_MarkerAdded(object value0, MarkerAddedEventArgs value1)
        {
            EventHandler<MarkerAddedEventArgs> handler = mMarkerAdded;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #endregion

        #region Event MarkerRemoved

        #region Private data

        /// <summary>
        /// Backing delegate for MarkerRemoved, raised by InvalidateMarker and InvalidateMarkers.
        /// </summary>
        private EventHandler<MarkerRemovedEventArgs> mMarkerRemoved;

        #endregion

        #region Event implementation

        public event EventHandler<MarkerRemovedEventArgs> MarkerRemoved
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mMarkerRemoved = (EventHandler<MarkerRemovedEventArgs>)(Delegate.Combine(mMarkerRemoved, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mMarkerRemoved = (EventHandler<MarkerRemovedEventArgs>)(Delegate.Remove(mMarkerRemoved, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_MarkerRemoved(object value0, MarkerRemovedEventArgs value1)
        {
            EventHandler<MarkerRemovedEventArgs> handler = mMarkerRemoved;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// The line-based form takes the next id from the static counter, then announces the marker
        /// with its line, its offset into that line and its length. The id is returned even if a
        /// handler throws, because the exception is logged and swallowed. For example, with the
        /// counter at 5 this returns 5 and leaves the counter at 6.
        /// </summary>
        public int CreateMarker(int line, int offsetIntoLine, int length, int type, IVsTextView textView)
        {
            int result = _nextMarkerId;

            _nextMarkerId = _nextMarkerId + 1;

            try
            {
                raise_MarkerAdded(this, new MarkerAddedEventArgs(textView, type, result, offsetIntoLine, length, line));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::CreateMarker: " + ex.Message);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The position-based form shares the same id counter, but its args are built without a
        /// line, so handlers get an absolute position in place of a line and offset.
        /// </summary>
        public int CreateMarker(int pos, int length, int type, IVsTextView textView)
        {
            int result = _nextMarkerId;

            _nextMarkerId = _nextMarkerId + 1;

            try
            {
                raise_MarkerAdded(this, new MarkerAddedEventArgs(textView, type, result, pos, length));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::CreateMarker: " + ex.Message);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// As in the other marker helpers, handler exceptions are written to the log and not
        /// rethrown, so the native caller never sees them.
        /// </summary>
        public void InvalidateMarker(IVsTextView pIVsTextView, int id)
        {
            try
            {
                // Set type, start, and end to -1 to indicate we're removing/invalidating only a single marker, by it's id.
                raise_MarkerRemoved(this, new MarkerRemovedEventArgs(pIVsTextView, -1, id, -1, -1));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::InvalidateMarker: " + ex.Message);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The range counterpart of InvalidateMarker: handlers get the type and the lineStart to
        /// lineEnd bounds and no single id.
        /// </summary>
        public void InvalidateMarkers(IVsTextView textView, int type, int lineStart, int lineEnd)
        {
            try
            {
                // Set id to -1 to indicate we're removing/invalidating a range of markers for the given type.
                raise_MarkerRemoved(this, new MarkerRemovedEventArgs(textView, type, -1, lineStart, lineEnd));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::InvalidateMarkers: " + ex.Message);
            }
            GC.KeepAlive(this);
        }

        #endregion

        #endregion

        #region Event FindStateUpdted

        #region Private data

        /// <summary>
        /// Backing delegate for FindStateUpdated, raised by FindTextAndCreateMarkers.
        /// </summary>
        private EventHandler<FindStateUpdatedEventArgs> mFindStateUpdated;

        #endregion

        #region Event implementation

        public event EventHandler<FindStateUpdatedEventArgs> FindStateUpdated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mFindStateUpdated = (EventHandler<FindStateUpdatedEventArgs>)(Delegate.Combine(mFindStateUpdated, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mFindStateUpdated = (EventHandler<FindStateUpdatedEventArgs>)(Delegate.Remove(mFindStateUpdated, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_FindStateUpdated(object value0, FindStateUpdatedEventArgs value1)
        {
            EventHandler<FindStateUpdatedEventArgs> handler = mFindStateUpdated;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #endregion

        #region Event FindStateCleared

        #region Private data

        /// <summary>
        /// Backing delegate for FindStateCleared, raised by ClearFindState.
        /// </summary>
        private EventHandler<FindStateClearedEventArgs> mFindStateCleared;

        #endregion

        #region Event implementation

        public event EventHandler<FindStateClearedEventArgs> FindStateCleared
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mFindStateCleared = (EventHandler<FindStateClearedEventArgs>)(Delegate.Combine(mFindStateCleared, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mFindStateCleared = (EventHandler<FindStateClearedEventArgs>)(Delegate.Remove(mFindStateCleared, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_FindStateCleared(object value0, FindStateClearedEventArgs value1)
        {
            EventHandler<FindStateClearedEventArgs> handler = mFindStateCleared;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// Passes the search text and its wholeWord, matchCase and regExp options, given as ints,
        /// to FindStateUpdated subscribers; building any markers is left to them. Handler
        /// exceptions are logged and swallowed.
        /// </summary>
        public void FindTextAndCreateMarkers(IVsTextView pIVsTextView, string text, int wholeWord, int matchCase, int regExp)
        {
            try
            {
                raise_FindStateUpdated(this, new FindStateUpdatedEventArgs(pIVsTextView, text, wholeWord, matchCase, regExp));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::FindTextAndCreateMarkers: " + ex.Message);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Tells FindStateCleared subscribers to drop the find state for this view; failures are
        /// logged and not rethrown.
        /// </summary>
        public void ClearFindState(IVsTextView pIVsTextView)
        {
            try
            {
                raise_FindStateCleared(this, new FindStateClearedEventArgs(pIVsTextView));
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: caught exception in VaManagedService::ClearFindState: " + ex.Message);
            }
            GC.KeepAlive(this);
        }

        #endregion

        #endregion

        #region Event IsAstEnabledChanged

        #region Private data

        /// <summary>
        /// Backing delegate for IsAstEnabledChanged; only SetAstEnabled raises it, and only when
        /// the flag actually changes.
        /// </summary>
        private EventHandler mIsAstEnabledChanged;

        #endregion

        #region Event implementation

        public event System.EventHandler IsAstEnabledChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mIsAstEnabledChanged = (EventHandler)(Delegate.Combine(mIsAstEnabledChanged, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mIsAstEnabledChanged = (EventHandler)(Delegate.Remove(mIsAstEnabledChanged, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_IsAstEnabledChanged(object value0, EventArgs value1)
        {
            EventHandler handler = mIsAstEnabledChanged;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #endregion

        #region Client hookup helpers

        /// <summary>
        /// A plain setter that raises no event, unlike SetAstEnabled.
        /// </summary>
        unsafe public void SetLoggingEnabled(bool enable)
        {
            mLoggingEnabled = enable;
        }

        /// <summary>
        /// Raises IsAstEnabledChanged only on a real transition, so setting true twice raises it
        /// once. The args carry no value, so handlers read the new state through IsAstEnabled.
        /// </summary>
        unsafe public void SetAstEnabled(bool enable)
        {
            if (mAstEnabled != enable)
            {
                mAstEnabled = enable;

                EventHandler handler = mIsAstEnabledChanged;

                EventArgs e = new EventArgs();
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Returns the flag last set by SetLoggingEnabled, which starts false.
        /// </summary>
        unsafe public bool IsLoggingEnabledW()
        {
            return mLoggingEnabled;
        }

        unsafe public bool IsAstEnabled()
        {
            return mAstEnabled;
        }

        #endregion

        #region Event QuickActionSuggested

        #region Private data

        /// <summary>
        /// Backing delegate for QuickActionSuggested, raised by RaiseQuickActionSuggested.
        /// </summary>
        private EventHandler<QuickActionEventArgs> mQuickActionSuggested;

        #endregion

        #region Event implementation

        public event EventHandler<QuickActionEventArgs> QuickActionSuggested
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mQuickActionSuggested = (EventHandler<QuickActionEventArgs>)(Delegate.Combine(mQuickActionSuggested, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mQuickActionSuggested = (EventHandler<QuickActionEventArgs>)(Delegate.Remove(mQuickActionSuggested, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_QuickActionSuggested(object value0, QuickActionEventArgs value1)
        {
            EventHandler<QuickActionEventArgs> handler = mQuickActionSuggested;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// Announces a quick-action suggestion at position pos; handler exceptions propagate to the
        /// caller.
        /// </summary>
        public void RaiseQuickActionSuggested(int pos)
        {

            QuickActionEventArgs e = new QuickActionEventArgs(pos);

            EventHandler<QuickActionEventArgs> handler = mQuickActionSuggested;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #endregion

        #region Event TestStartingEnding

        #region Private data

        /// <summary>
        /// Backing delegate for TestStartingEnding, raised by RaiseTestStartingEnding.
        /// </summary>
        private EventHandler<TestEventArgs> mTestStartingEnding;

        #endregion

        #region Event implementation

        public event EventHandler<TestEventArgs> TestStartingEnding
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                mTestStartingEnding = (EventHandler<TestEventArgs>)(Delegate.Combine(mTestStartingEnding, value));
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                mTestStartingEnding = (EventHandler<TestEventArgs>)(Delegate.Remove(mTestStartingEnding, value));
                GC.KeepAlive(this);
            }
        }

        protected void raise_TestStartingEnding(object value0, TestEventArgs value1)
        {
            EventHandler<TestEventArgs> handler = mTestStartingEnding;
            if (handler != null)
                handler(value0, value1);
        }
        #endregion
        #region Client hookup helpers

        /// <summary>
        /// One event covers both the start and the end of a test, which handlers tell apart by
        /// ending; name and automated are passed through unchanged.
        /// </summary>
        public void RaiseTestStartingEnding(string name, bool ending, bool automated)
        {
            TestEventArgs e = new TestEventArgs(name, ending, automated);

            EventHandler<TestEventArgs> handler = mTestStartingEnding;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// A null invoker unregisters the name. Otherwise the name is bound to a new weak
        /// reference, replacing any earlier entry, so the registering code must itself keep the
        /// invoker alive for the name to stay usable.
        /// </summary>
        public void RegisterInvoker(string invokerName, IMethodInvoker invoker)
        {
            lock (mInvokers)
            {
                if (invoker != null)
                {
                    mInvokers[invokerName] = new WeakReference(invoker);
                }
                else
                {
                    mInvokers.Remove(invokerName);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same as RegisterInvoker with a null invoker.
        /// </summary>
        public void UnregisterInvoker(string invokerName)
        {
            RegisterInvoker(invokerName, null);
        }

        /// <summary>
        /// Returns false for an empty or null name, an unknown name, or an invoker that has been
        /// collected; a collected invoker is also unregistered on the spot. It returns true only
        /// after Invoke ran, with Invoke's return value stored in result. Invoke runs while the
        /// registry lock is held, so other threads registering or using invokers wait until it
        /// returns.
        /// </summary>
        public bool UseInvoker(string invoker, string method, object[] args, ref object result)
        {
            if (string.IsNullOrEmpty(invoker))
            {
                GC.KeepAlive(this);
                return false;
            }

            lock (mInvokers)
            {
                WeakReference reference = null;

                if (!mInvokers.TryGetValue(invoker, out reference))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (reference == null)
                {
                    return false;
                }

                if (!reference.IsAlive)
                {
                    // Calling RegisterInvoker while already holding the lock works because a C#
                    // lock is reentrant on the same thread; the call removes the dead entry.
                    RegisterInvoker(invoker, null);

                    return false;
                }

                // Target can still be null if the invoker is collected after the IsAlive test,
                // which the next check handles.
                IMethodInvoker invokerObject = (IMethodInvoker)reference.Target;

                if (invokerObject == null)
                {
                    return false;
                }

                result = invokerObject.Invoke(method, args);

                GC.KeepAlive(this);

            }
            return true;
        }

        /// <summary>
        /// UTF-8 shorthand for the three-argument MarshalString.
        /// </summary>
        unsafe public static bool MarshalString(string src, std.r* dst)
        {
            return MarshalString(src, dst, CP_UTF8);
        }

        /// <summary>
        /// Calls DelayFileOpenLineAndChar with 0 and 1 as the line and character, null and false
        /// for the last two arguments, and returns its result.
        /// </summary>
        public bool DelayFileOpen(string file)
        {
            return DelayFileOpenLineAndChar(file, 0, 1, null, false);
        }

        /// <summary>
        /// Classifies a window handle: 0 for a zero handle or one owned by neither WPF nor
        /// WinForms, 1 for a WPF root whose parent is a Popup, 2 for a popup-like WinForms control,
        /// and -1 for a managed window that matches none of these. WPF is checked first, so a
        /// handle known to both frameworks gets the WPF answer.
        /// </summary>
        public int IsWindowManagedPopup(IntPtr wnd)
        {
            // For WPF
            if (IntPtr.Zero == wnd)
            {
                GC.KeepAlive(this);
                return 0;// success
            }

            // HwndSource.FromHwnd() seems to work for tooltips, but not for the completion window list when
            // it activates above because it was previously showing above.

            HwndSource hwndSource = HwndSource.FromHwnd(wnd);

            // A null hwndSource means WPF does not own the handle, and control falls through to
            // the WinForms test.
            if (null != hwndSource && null != hwndSource.RootVisual)
            {
                FrameworkElement elem = hwndSource.RootVisual as FrameworkElement;

                if (null != elem)
                {
                    if (null != elem.Parent && ((elem.Parent as Popup) != null))
                    {
                        GC.KeepAlive(this);
                        return 1;
                    }
                }

                // Any other WPF-owned window counts as managed but not a popup.
                return -1;
            }

            // For WinForms
            System.Windows.Forms.Control ctrl = System.Windows.Forms.Control.FromHandle(wnd);

            if (null != ctrl)
            {
                // Any ToolStripDropDown, such as a menu or drop-down list, counts as a popup.
                if (null != ctrl as System.Windows.Forms.ToolStripDropDown)
                {
                    GC.KeepAlive(this);
                    return 2;
                }
                else
                {
                    // Falls back on the type name: a name containing popup, tooltip or dropdown in
                    // any letter case counts. For example, a control of type MyToolTipForm returns
                    // 2.
                    string typeName = ctrl.GetType().Name;

                    if (null != typeName)
                    {
                        if (typeName.IndexOf("popup", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            typeName.IndexOf("tooltip", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            typeName.IndexOf("dropdown", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            GC.KeepAlive(this);
                            return 2;
                        }
                    }
                }

                // The "autocomplete list" window (what pops up when you type) doesn't have a distinct class name.
                // Instead we can test pText.
                // Is there a better way to detect this? Not sure... If either of these are wrong, then Visual Assist
                // will retarget windows onto the debugger console (when hovering over the editor) which is not fun.

                if ((ctrl.Text.Equals("ListForm") || ctrl.Text.Equals("LookupWindow"))) // VS's Window class name is LookupWindow
                {
                    GC.KeepAlive(this);
                    return 2;
                }

                // A WinForms control that matched none of the tests.
                return -1;
            }

            // The handle belongs to no WPF or WinForms window.
            return 0;
        }

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path does work; with disposing false, nothing is released.
        /// </summary>
        unsafe protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }



        /// <summary>
        /// Shutdown reaches this method; GC.SuppressFinalize stops the finalizer from running for
        /// this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion
    }

    /// <summary>
    /// Stores the native menu-item pointer it is given and has no other members.
    /// </summary>
    public class RefactoringMenuItem
    {
        unsafe private IVaMenuItem* _vaMenuItem;

        unsafe public RefactoringMenuItem(IVaMenuItem* vaMenuItem)
        {
            _vaMenuItem = vaMenuItem;
        }
    }

    public partial class RefactoringMenuItemCollection : IDisposable
    {
        /// <summary>
        /// Native collection pointer, freed through ReleaseResources when the wrapper is disposed.
        /// </summary>
        unsafe private IVaMenuItemCollection* _vaMenuItems;

        unsafe public RefactoringMenuItemCollection(IVaMenuItemCollection* vaMenuItems)
        {
            _vaMenuItems = vaMenuItems;
        }

        #region IDisposable Members

        /// <summary>
        /// As in VaManagedService, only a call with disposing true releases anything.
        /// </summary>
        unsafe protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// Follows the same dispose pattern as VaManagedService.Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion
    }
}
