/*
 * Connects each editable code text view to the editor's inline suggestion machinery, which it
 * reaches only through reflection on type and member names. When a view is created and inline
 * completion is supported, GhostTextListener resolves a suggestion service that all views share.
 * Then, on the main thread, it creates one SuggestionServiceAdapter per view, which finds the
 * broker and session types, subscribes to four proposal events and, when all four attach, builds a
 * ProposalMonitor. The monitor forwards adapter events to OnProposalChanged and answers
 * CompletionInfoExchange notifications and requests from the managed service by dismissing,
 * changing or describing the current proposal. When a view closes, its handlers are detached and
 * its per-view properties are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;

using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.LanlaRia
{
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("code")]
    internal sealed partial class GhostTextListener : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Public and non-public flags let every reflective lookup below find members whatever
        /// their accessibility.
        /// </summary>
        const BindingFlags ALL_INSTANCE = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags ALL_STATIC = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // required for MEF
#pragma warning disable 649 // Field 'xxx' is never assigned to and will always have its default value null
        [Import]
        internal JoinableTaskContext TaskContext;

        /// <summary>
        /// ProposalMonitor reads this through the listener stored in the view's properties, to get
        /// one command handler service per view.
        /// </summary>
        [Import]
        internal IEditorCommandHandlerServiceFactory CommandHandlerFactory;

        /// <summary>
        /// Handed to each SuggestionServiceAdapter, which uses it only to dismiss signature help
        /// sessions for its view.
        /// </summary>
        [Import]
        internal ISignatureHelpBroker SignatureHelpBroker;
#pragma warning restore 649

        /// <summary>
        /// One helper shared by every view, so its compiled-getter cache is reused across views,
        /// keyed by runtime type and name.
        /// </summary>
        static readonly ReflectionHelper s_reflectionHelper = new ReflectionHelper();
        /// <summary>
        /// Filled by TryResolveSuggestionService and then shared by all views; nothing here clears
        /// it, so later views reuse whatever the first successful lookup found.
        /// </summary>
        static object s_suggestionService = null;

        /// <summary>
        /// Maps a DismissReason onto an editor enum whose numbering may differ from ours. A member
        /// named like the reason, or the same name with a "Dismissed" prefix, wins over a member
        /// with the same integer value: for ForRefinement, a member DismissedForRefinement is
        /// chosen even if another member equals 8. If neither matches, the integer is converted
        /// directly. Returns false only when no value could be produced.
        /// </summary>
        static bool TryResolveDismissReason(Type enumType, DismissReason dismissReason, out object arg)
        {
            arg = null;
            var name = dismissReason.ToString();
            var dismissedName = "Dismissed" + dismissReason.ToString();

            try
            {
                object byName = null;
                object byValue = null;

                // Unboxing to int works only for enums whose underlying type is int; for other
                // enums the cast throws, the catch keeps arg null, and the direct conversion below
                // is tried.
                foreach (object value in Enum.GetValues(enumType))
                {
                    var valueName = value.ToString();
                    if (valueName == name || valueName == dismissedName)
                        byName = value;
                    else if ((int)value == (int)dismissReason)
                        byValue = value;
                }

                // A name match takes precedence; when several members match, the last one
                // enumerated is kept.
                arg = byName ?? byValue;
            }
            catch { }

            if (arg == null)
            {
                try
                {
                    // Enum.ToObject accepts values the enum does not define, so this succeeds for
                    // any enum type; it throws only for a type that is not an enum, and the catch
                    // absorbs that.
                    arg = Enum.ToObject(enumType, (int)dismissReason);
                }
                catch { }
            }
            return arg != null;
        }

        /// <summary>
        /// Looks for the editor's suggestion service once for all views. It first asks for an
        /// export of SuggestionServiceBase taken from the loaded Microsoft.VisualStudio.Language
        /// assembly. Failing that, it reads the Factory member of the broker stored in this view's
        /// properties under a key type named SuggestionBroker. After a success, later calls only
        /// check the cached field.
        /// </summary>
        bool TryResolveSuggestionService(IWpfTextView view)
        {
            if (s_suggestionService == null)
            {
                // Only assemblies that are already loaded are searched; if the language assembly
                // is not loaded yet, contractType is null and the export lookup is skipped.
                var contractType = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Microsoft.VisualStudio.Language")
                    ?.GetType("Microsoft.VisualStudio.Language.Suggestions.SuggestionServiceBase");

                VaCompletionUtils.Log($"#VCS contract type: {contractType?.Name ?? "<null>"}");

                if (contractType != null && VaExportProvider.TryGetService(contractType, out object service))
                    s_suggestionService = service;

                if (s_suggestionService == null)
                {
                    // FirstOrDefault on the property list returns a default pair with a null Value
                    // when no key matches, and the next check handles that.
                    var broker = ((IPropertyOwner)view).Properties.PropertyList.FirstOrDefault(p => p.Key is Type t && t.Name == "SuggestionBroker");
                    if (broker.Value != null && s_reflectionHelper.TryGetMember(broker.Value, "Factory", out object factory))
                    {
                        VaCompletionUtils.Log("#VCS SuggestionService from broker!");
                        s_suggestionService = factory;
                    }
                }
            }

            // A failure is not cached, so the next view tries again and logs this again if it also
            // fails.
            if (s_suggestionService == null)
            {
                VaCompletionUtils.Log("#VCS ERROR, Failed to resolve SuggestionService!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the editor for each new editable code view. Stores this listener in the view's
        /// properties, where ProposalMonitor later finds CommandHandlerFactory, then schedules the
        /// rest of the setup so it runs after this method returns.
        /// </summary>
        public void TextViewCreated(IWpfTextView view)
        {
            VaCompletionUtils.Log("#VCS GhostTextListener.TextViewCreated");
            VaCompletionUtils.Log($"#VCS {nameof(GhostTextListener)}.{nameof(TaskContext)} resolved {TaskContext != null}");
            VaCompletionUtils.Log($"#VCS {nameof(GhostTextListener)}.{nameof(SignatureHelpBroker)} resolved {SignatureHelpBroker != null}");

            // When inline completion is unsupported, nothing is registered, so this view never
            // gets an adapter or a monitor.
            if (!VaUtils.IsInlineCompletionSupported(true))
                return;

            VaPropUtils.SetProperty<GhostTextListener>(view, this);

            // Failures in the asynchronous setup are filed under the given name instead of
            // surfacing here.
            ThreadHelper.JoinableTaskFactory.RunAsync(StartAsync).FileAndForget("VA ProposalMonitor initialization");

            async Task StartAsync()
            {
                // Moving to the thread pool first means everything after this await runs after
                // TextViewCreated has returned; the code then returns to the main thread, where
                // the view and editor services are used.
                await TaskScheduler.Default;

                await Task.Yield();
                await TaskContext.Factory.SwitchToMainThreadAsync();

                VaManagedService.Get(); // require active managed service to have value resolved
                // The view can close while the setup waits, and a closed view gets no adapter.
                // GetOrCreate keeps a single adapter per view.
                if (!view.IsClosed && TryResolveSuggestionService(view))
                    SuggestionServiceAdapter.GetOrCreate(view, TaskContext, s_suggestionService, SignatureHelpBroker);
            }
        }

        /// <summary>
        /// Reasons passed to the editor's dismiss methods; TryResolveDismissReason matches them to
        /// the editor's enum by name first and by these integer values second.
        /// </summary>
        internal enum DismissReason
        {
            BySession = 4,
            ForRefinement = 8,
            AfterCompletionChange = 131073,
        }

        /// <summary>
        /// One kind per proposal event the adapter subscribes to, carried in
        /// SuggestionChangedEventArgs.Reason.
        /// </summary>
        internal enum SuggestionEventKind
        {
            Displayed,
            Rejected,
            Accepted,
            Dismissed,
        }

        /// <summary>
        /// Per-view wrapper that calls methods of the inline completion provider stored in the
        /// view's properties under a key type named InlineCompletionsInstance. The key type and the
        /// resolved MethodInfos are static and shared by all views; only the provider instance is
        /// per view, and it is looked up again before every call.
        /// </summary>
        internal class SuggestionServiceProxy
        {
            static Type m_inlineCompletionProviderType;
            /// <summary>
            /// Provider methods cached by method name alone, which works because every entry comes
            /// from the one provider type; the dictionary is also the lock for all lookups.
            /// </summary>
            static Dictionary<string, MethodInfo> m_dismissAsync1EnumArg = new Dictionary<string, MethodInfo>();

            readonly PropertyCollection m_properties;
            object m_instance;

            /// <summary>
            /// Resolves the provider for this view and returns its method of the given name,
            /// caching found methods. A missing method is not cached and is looked up again next
            /// time. Returns false when the view has no provider or the method does not exist.
            /// </summary>
            bool TryGetMethod(out MethodInfo method, string name, BindingFlags flags = ALL_INSTANCE)
            {
                lock (m_dismissAsync1EnumArg)
                {
                    if (TryGetInlineCompletionProvider())
                    {
                        if (!m_dismissAsync1EnumArg.TryGetValue(name, out method))
                        {
                            method = m_inlineCompletionProviderType.GetMethod(name, flags);

                            if (method != null)
                                m_dismissAsync1EnumArg[name] = method;
                        }
                        return method != null;
                    }
                }
                method = null;
                return false;
            }

            /// <summary>
            /// With check set, only reports whether the provider has the method; otherwise invokes
            /// it with no arguments. An exception from the invoked method reaches the caller
            /// wrapped by reflection.
            /// </summary>
            bool ExecuteChangeSuggestionCommand(bool check)
            {
                if (TryGetMethod(out var method, nameof(ExecuteChangeSuggestionCommand)))
                {
                    if (check)
                        return true;

                    method.Invoke(m_instance, null);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Calls the provider's one-parameter DismissAsync, with dismissReason mapped onto the
            /// parameter's enum type. With check set, it returns true as soon as such a method
            /// exists, without mapping. Returns false for any other parameter count, an unmappable
            /// reason, or a result that is not a Task.
            /// </summary>
            bool DismissAsync(bool check, out Task t, DismissReason dismissReason = DismissReason.BySession)
            {
                t = null;
                if (TryGetMethod(out var method, nameof(DismissAsync)))
                {
                    var p = method.GetParameters();

                    if (p.Length == 1)
                    {
                        if (check)
                            return true;

                        if (TryResolveDismissReason(p[0].ParameterType, dismissReason, out var flags))
                        {
                            t = method.Invoke(m_instance, new object[] { flags }) as Task;
                            return t != null;
                        }
                    }
                }
                return false;
            }

            public bool ExecuteChangeSuggestion() => ExecuteChangeSuggestionCommand(false);
            
            public bool CanChangeSuggestion => ExecuteChangeSuggestionCommand(true);

            /// <summary>
            /// Only checks that a one-parameter DismissAsync exists; the out task is discarded.
            /// </summary>
            public bool CanDismiss => DismissAsync(true, out var t);

            /// <summary>
            /// Blocks the calling thread through the joinable task factory until the dismissal
            /// finishes or timeoutMs elapses, whichever comes first. The timeout does not cancel
            /// the dismissal, which may still finish later. A timeout of zero or less waits without
            /// limit.
            /// </summary>
            public void Dismiss(DismissReason dismissReason = DismissReason.BySession, int timeoutMs = 200)
                => ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    if (timeoutMs > 0)
                        await Task.WhenAny(DismissSessionAsync(dismissReason), Task.Delay(timeoutMs)).ConfigureAwait(false);
                    else
                        await DismissSessionAsync(dismissReason).ConfigureAwait(false);
                });

            /// <summary>
            /// Returns a completed task when the provider, the method or the reason mapping is
            /// unavailable, so callers can always await the result.
            /// </summary>
            public Task DismissSessionAsync(DismissReason dismissReason = DismissReason.BySession)
            {
                if (DismissAsync(false, out var t, dismissReason))
                    return t;

                return Task.CompletedTask;
            }

            public SuggestionServiceProxy(ITextView view)
            {
                m_properties = view.Properties;
            }

            /// <summary>
            /// Once a scan has found the key type, each call just reads this view's property by
            /// that key. Until then, the property list is scanned by key type name; a scan that
            /// finds nothing leaves the type null, so the next call scans again.
            /// </summary>
            bool TryGetInlineCompletionProvider()
            {
                if (m_inlineCompletionProviderType != null)
                    return m_properties.TryGetProperty(m_inlineCompletionProviderType, out m_instance) && m_instance != null;

                // With no match, FirstOrDefault yields a default tuple of two nulls.
                var items = m_properties.PropertyList.Where(p => p.Key is Type t && t.Name == "InlineCompletionsInstance")
                    .Select((p) => (key_type: p.Key as Type, value: p.Value)).FirstOrDefault();

                m_inlineCompletionProviderType = items.Item1;
                m_instance = items.value;

                return m_instance != null;
            }
        }

        /// <summary>
        /// Reads members of editor objects by name through compiled getters cached per runtime type
        /// and key, and builds argument factories for generic command execution.
        /// </summary>
        internal class ReflectionHelper
        {
            static readonly ReflectionHelper s_instance = new ReflectionHelper();

            internal static ReflectionHelper GetInstance() => s_instance;

            static T InvokeExecute<T>(ITextView view, ITextBuffer textBuffer)
                => (T)Activator.CreateInstance(typeof(T), view, textBuffer);

            /// <summary>
            /// Invokes the command service's generic Execute with argType as its type argument. It
            /// passes a compiled factory that builds the argument object from the view and buffer,
            /// and passes action as the next handler. Returns true whenever Execute ran without
            /// throwing, whether or not any handler acted. Returns false when argType lacks an
            /// (ITextView, ITextBuffer) constructor or any reflective step throws.
            /// </summary>
            internal bool TryExecuteCommand(IEditorCommandHandlerService _this, ITextView view, ITextBuffer textBuffer, Type argType, Action action)
            {
                try
                {
                    var exec = _this.GetType().GetMethod("Execute").MakeGenericMethod(argType);

                    var ps_view = Expression.Parameter(typeof(ITextView), "v");
                    var ps_textBuffer = Expression.Parameter(typeof(ITextBuffer), "b");

                    var ctor = argType.GetConstructor(new Type[] { typeof(ITextView), typeof(ITextBuffer) });
                    if (ctor == null)
                        return false;

                    var @new = Expression.New(ctor, ps_view, ps_textBuffer);
                    // Execute expects a strongly typed Func<ITextView, ITextBuffer, T>, so this
                    // delegate type is built for argType at run time; a lambda returning object
                    // would not match the parameter.
                    var func = Expression.Lambda(typeof(Func<,,>).MakeGenericType(typeof(ITextView), typeof(ITextBuffer), argType), @new, ps_view, ps_textBuffer).Compile();

                    exec.Invoke(_this, new object[] { func, action });

                    return true;
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Returns the first member, in the order of names, that FindMember resolves, or null
            /// if none does.
            /// </summary>
            internal MemberInfo FindFirstMember(Type type, string[] names, bool instance)
            {
                foreach (var name in names)
                {
                    var member = FindMember(type, name, instance);
                    if (member != null)
                        return member;
                }
                return null;
            }

            /// <summary>
            /// Prefers a property over a field of the same name; instance chooses between instance
            /// and static binding flags. A null type yields null.
            /// </summary>
            internal MemberInfo FindMember(Type type, string name, bool instance)
            {
                if (type != null)
                {
                    var property = type.GetProperty(name, instance ? ALL_INSTANCE : ALL_STATIC);
                    if (property != null)
                        return property;

                    var field = type.GetField(name, instance ? ALL_INSTANCE : ALL_STATIC);
                    if (field != null)
                        return field;
                }
                return null;
            }

            /// <summary>
            /// Compiles a getter that takes the target as object, casts it to the member's
            /// declaring type and boxes the value to object. If building the expression fails, it
            /// falls back to a delegate over PropertyInfo or FieldInfo GetValue that reads the same
            /// member.
            /// </summary>
            Func<object, object> ResolveMemberDelegate(MemberInfo member)
            {
                try
                {
                    var ps_instance = Expression.Parameter(typeof(object), "instance");
                    var instanceCast = Expression.Convert(ps_instance, member.DeclaringType);
                    var memberAccess = member.MemberType == MemberTypes.Property
                        ? Expression.Property(instanceCast, (PropertyInfo)member) as MemberExpression
                        : Expression.Field(instanceCast, (FieldInfo)member);

                    return Expression.Lambda<Func<object, object>>(Expression.Convert(memberAccess, typeof(object)), ps_instance).Compile();
                }
                catch { }

                if (member.MemberType == MemberTypes.Property)
                    if (member as PropertyInfo is PropertyInfo property) return (object instance) => property.GetValue(instance);

                if (member as FieldInfo is FieldInfo field) return (object instance) => field.GetValue(instance);

                return null;
            }

            /// <summary>
            /// Keyed by runtime type and a name chosen by the caller; the name need not be a real
            /// member, as with "0_view" below.
            /// </summary>
            readonly Dictionary<(Type, string), Func<object, object>> m_miCache = new Dictionary<(Type, string), Func<object, object>>();

            /// <summary>
            /// Returns the cached getter for (type, name), or builds one from the member the
            /// resolver picks and caches it. Failed resolutions are not cached, so the resolver
            /// runs again on every call for that pair. A null type returns false.
            /// </summary>
            internal bool TryGetGetter(Type type, string name, out Func<object, object> current, Func<Type, MemberInfo> resolver)
            {
                if (type != null)
                {
                    if (m_miCache.TryGetValue((type, name), out current))
                        return true;

                    var member = resolver(type);
                    if (member != null)
                    {
                        current = ResolveMemberDelegate(member);
                        if (current != null)
                        {
                            m_miCache[(type, name)] = current;
                            return true;
                        }
                    }
                    return false;
                }
                current = null;
                return false;
            }

            /// <summary>
            /// Member names tried first when looking for a text view on an event argument object.
            /// </summary>
            readonly string[] m_viewytpePreferredProps = new string[] { "View", "TextView" };

            /// <summary>
            /// Finds the text view an object belongs to: first through a View or TextView member,
            /// then through the first instance field whose type is assignable to ITextView.
            /// </summary>
            internal bool TryGetTextView(object targetObject, out ITextView view)
            {
                if (targetObject != null)
                {
                    if (TryGetFirstMatch(targetObject, out view, m_viewytpePreferredProps))
                        return true;

                    // "0_view" cannot be a C# member name, since identifiers cannot start with a
                    // digit, so this by-type field lookup gets its own cache entry per type
                    // without clashing with a lookup by name.
                    if (TryGetGetter(targetObject.GetType(), "0_view", out var valueOfMember, t => t.GetFields(ALL_INSTANCE).Where(f => typeof(ITextView).IsAssignableFrom(f.FieldType)).FirstOrDefault()))
                        return VaUtils.TryConvert(valueOfMember(targetObject), out view);
                }
                view = null;
                return false;
            }

            /// <summary>
            /// Tries the names in order and stops at the first member that exists and converts to
            /// T; value stays default when none does.
            /// </summary>
            internal bool TryGetFirstMatch<T>(object targetObject, out T value, params string[] names)
            {
                value = default;

                if (names != null && names.Length > 0)
                    foreach (var name in names)
                        if (TryGetMember(targetObject, name, out value))
                            return true;

                return false;
            }

            /// <summary>
            /// Reads an instance member by name through the cached getter and converts it with
            /// VaUtils.TryConvert. Exceptions from the getter are swallowed and reported as false,
            /// with value left at default.
            /// </summary>
            internal bool TryGetMember<T>(object targetObject, string name, out T value)
            {
                try
                {
                    if (targetObject != null && !string.IsNullOrEmpty(name))
                        if (TryGetGetter(targetObject.GetType(), name, out var valueOfMember, (t) => FindMember(t, name, true)))
                            return VaUtils.TryConvert(valueOfMember(targetObject), out value);
                }
                catch { }
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Carries the proposal before and after one proposal event, together with the event kind.
        /// </summary>
        internal class SuggestionChangedEventArgs : EventArgs
        {
            private object m_oldValue;
            private object m_newValue;
            private SuggestionEventKind m_reason;

            /// <summary>
            /// Compares references, since both values are typed object; two distinct proposal
            /// objects count as changed even if they are equal by value.
            /// </summary>
            public bool IsChanged => OldValue != NewValue;

            public object OldValue
            {
                get => m_oldValue;
                set => m_oldValue = value;
            }
            public object NewValue
            {
                get => m_newValue;
                set => m_newValue = value;
            }
            public SuggestionEventKind Reason
            {
                get => m_reason;
                set => m_reason = value;
            }
        }

        /// <summary>
        /// One per view, created through GetOrCreate. Finds the broker and session types next to
        /// the suggestion service type, and subscribes to the service's proposal events,
        /// republishing them for this view as SuggestionChanged. Dismisses proposals through
        /// whichever dismiss method the service or the session offers.
        /// </summary>
        internal class SuggestionServiceAdapter
        {
            bool m_initialized;
            readonly ITextView m_textView;
            readonly object m_proposalService;
            readonly Type m_proposalServiceType;
            /// <summary>
            /// Broker object for this view, filled by GetBroker and returned by it from then on;
            /// CanAttach requires it.
            /// </summary>
            object m_suggestionSessionBase;

            Type m_brokerType;
            Type m_sessionType;

            /// <summary>
            /// Built by the first DismissProposal call that finds a dismiss method, and reused by
            /// every later call.
            /// </summary>
            Func<DismissReason, Task> DismissProposalHandler;
            /// <summary>
            /// An int flag read and written with Volatile, because dismissal handlers reset it
            /// after awaits that may resume off the main thread.
            /// </summary>
            int m_isDismissing;
            ProposalMonitor m_proposalMonitor;
            /// <summary>
            /// Original proposal from the last Displayed event; every other event kind clears it.
            /// </summary>
            object m_originalProposal;
            readonly JoinableTaskContext m_jtc;
            /// <summary>
            /// Every event subscription made on the service, kept so DetachFromProposalServices can
            /// remove exactly those.
            /// </summary>
            readonly List<(EventInfo ei, Delegate eh)> m_attachedHandlers;

            readonly ISignatureHelpBroker m_signatureHelpBroker;

            public event EventHandler<SuggestionChangedEventArgs> SuggestionChanged;

            /// <summary>
            /// An exception during setup is logged; if it happens before ProposalServicesAvailable
            /// runs, no events are subscribed and no monitor is created.
            /// </summary>
            public SuggestionServiceAdapter(ITextView textView, JoinableTaskContext jtc, object intellisenseSession, ISignatureHelpBroker signatureHelpBroker)
            {
                try
                {
                    m_attachedHandlers = new List<(EventInfo, Delegate)>();

                    m_textView = textView;
                    m_proposalService = intellisenseSession;
                    m_jtc = jtc;

                    // A null service makes GetType throw, and the outer catch logs it.
                    m_proposalServiceType = m_proposalService.GetType();
                    m_signatureHelpBroker = signatureHelpBroker;

                    try
                    {
                        // The sibling types are derived from the service's full name: for
                        // N.FooService, the broker is N.FooBroker and the session is N.FooSession,
                        // both looked up in the service's assembly.
                        var name = m_proposalServiceType.FullName;
                        if (name.EndsWith("Service"))
                        {
                            name = name.Substring(0, name.Length - "Service".Length);
                            m_brokerType = m_proposalServiceType.Assembly.GetType($"{name}Broker");
                            m_sessionType = m_proposalServiceType.Assembly.GetType($"{name}Session");
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    // If the name did not end in Service, or no such type exists, fall back to
                    // SuggestionBroker and SuggestionSession in the service's namespace.
                    if (m_brokerType == null)
                        m_brokerType = m_proposalServiceType.Assembly.GetType($"{m_proposalServiceType.Namespace}.SuggestionBroker");

                    if (m_sessionType == null)
                        m_sessionType = m_proposalServiceType.Assembly.GetType($"{m_proposalServiceType.Namespace}.SuggestionSession");

                    // Called for its side effect of filling m_suggestionSessionBase, which
                    // CanAttach checks next.
                    GetBroker();

                    // The monitor is created only once every event subscription has succeeded.
                    if (ProposalServicesAvailable())
                    {
                        m_proposalMonitor = new ProposalMonitor(this);

                        VaCompletionUtils.Log("#VCS ProposalService attached");
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName(".ctor")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
            }

            /// <summary>
            /// Subscribes once to the view's Closed event and to the four proposal events. Success
            /// needs all four handlers recorded; with fewer, everything attached so far is removed
            /// again and false is returned, so the adapter is either fully subscribed or not
            /// subscribed at all.
            /// </summary>
            private bool ProposalServicesAvailable()
            {
                if (CanAttach && !m_initialized)
                {
                    m_textView.Closed += EventHandlerManager_Closed;

                    AttachServiceHandler("ProposalDisplayed", this, nameof(OnProposalDisplayed));
                    AttachServiceHandler("ProposalRejected", this, nameof(OnProposalRejected));
                    AttachServiceHandler("SuggestionAccepted", this, nameof(OnSuggestionAccepted));
                    AttachServiceHandler("SuggestionDismissed", this, nameof(OnSuggestionDismissed));

                    m_initialized = m_attachedHandlers.Count >= 4;
                }

                if (!m_initialized)
                    DetachFromProposalServices();

                return m_initialized;
            }

            void DetachFromProposalServices()
            {
                m_initialized = false;
                m_textView.Closed -= EventHandlerManager_Closed;

                if (m_attachedHandlers?.Count > 0)
                {
                    foreach (var (ei, eh) in m_attachedHandlers)
                        ei.RemoveEventHandler(m_proposalService, eh);

                    m_attachedHandlers.Clear();
                }
            }

            void EventHandlerManager_Closed(object sender, EventArgs e) => DetachFromProposalServices();

            /// <summary>
            /// View, task context, service, broker and session type must all be present before
            /// subscribing.
            /// </summary>
            public bool CanAttach => m_textView != null && m_jtc != null && m_proposalService != null && m_suggestionSessionBase != null && m_sessionType != null;

            public bool IsDismissing
            {
                get => Volatile.Read(ref m_isDismissing) != 0;
                set => Volatile.Write(ref m_isDismissing, value ? 1 : 0);
            }

            public ITextView TextView => m_textView;

            /// <summary>
            /// Closes only the signature help sessions of this view; does nothing when no broker
            /// was imported.
            /// </summary>
            public void DismissAllSessions2()
            {
                m_signatureHelpBroker?.DismissAllSessions(m_textView);
            }

            /// <summary>
            /// Reads the broker's Session member. When a session exists, its runtime type replaces
            /// m_sessionType, so a later DismissProposal looks for DismissAndClose on the actual
            /// session type. Returns null when there is no broker, no Session member, or an error.
            /// </summary>
            public object GetSession()
            {
                try
                {
                    var suggestionSessionBase = GetBroker();
                    if (suggestionSessionBase == null)
                        return null;

                    if (suggestionSessionBase != null && s_reflectionHelper.TryGetMember(suggestionSessionBase, "Session", out object session))
                    {
                        if (session != null)
                        {
                            var runtimeSessionType = session.GetType();
                            if (m_sessionType != runtimeSessionType)
                                m_sessionType = runtimeSessionType;
                        }
                        return session;
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("GetSession")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
                return null;
            }

            /// <summary>
            /// Returns the cached broker. Otherwise it looks in the view's properties under
            /// m_brokerType, then calls a static one-parameter Get on the broker type with the
            /// view. A null result is not cached, so later calls try again.
            /// </summary>
            public object GetBroker()
            {
                try
                {
                    if (m_proposalService == null || m_textView == null)
                        return null;

                    if (m_suggestionSessionBase != null)
                        return m_suggestionSessionBase;

                    // TryGetProperty writes its out value straight into the field and leaves null
                    // there on a miss, so the static Get below is still reached.
                    if (((IPropertyOwner)m_textView).Properties.TryGetProperty(m_brokerType, out m_suggestionSessionBase))
                        return m_suggestionSessionBase;

                    if (m_suggestionSessionBase == null && m_brokerType != null)
                    {
                        try
                        {
                            var brokerGet = m_brokerType.GetMethod("Get", ALL_STATIC);
                            if (brokerGet != null)
                            {
                                var brokerGetArgs = brokerGet.GetParameters();
                                if (brokerGetArgs?.Length == 1)
                                {
                                    m_suggestionSessionBase = brokerGet.Invoke(null, new object[] { m_textView });
                                }
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("GetBroker")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
                return m_suggestionSessionBase;
            }

            /// <summary>
            /// Binds the named handler method to the service event of that name; the delegate is
            /// created on this adapter, and all callers pass this as target. Because the handlers
            /// take (object, object), they bind to event delegates whose parameters are reference
            /// types. A missing event or method is skipped, and an error is only logged, so neither
            /// adds to m_attachedHandlers.
            /// </summary>
            private void AttachServiceHandler(string eventName, object target, string handlerName)
            {
                try
                {
                    var ei = m_proposalService.GetType().GetEvent(eventName, ALL_INSTANCE);
                    if (ei == null)
                        return;

                    var eventHandlerType = ei.EventHandlerType;
                    var eventHandlerMethod = target.GetType().GetMethod(handlerName, ALL_INSTANCE);

                    if (eventHandlerMethod != null)
                    {
                        var eh = Delegate.CreateDelegate(eventHandlerType, this, eventHandlerMethod);

                        ei.AddEventHandler(m_proposalService, eh);

                        m_attachedHandlers.Add((ei, eh));
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("AttachServiceHandler")} Exception: {ex.Message}");
                }
            }

            /// <summary>
            /// Dismisses the displayed proposal unless a dismissal is already running. The first
            /// call picks a strategy: the service's DismissProposalAsync(ITextView, enum,
            /// CancellationToken) if present, otherwise the session's DismissAndClose(enum). The
            /// chosen handler is stored and run on the main thread. When neither method exists,
            /// nothing happens and the next call searches again.
            /// </summary>
            public async Task DismissProposal(DismissReason dismissReason)
            {
                try
                {
                    if (IsDismissing)
                        return;

                    VaCompletionUtils.Log("#VCS Dismissing Proposal");

                    if (DismissProposalHandler != null)
                    {
                        await m_jtc.Factory.SwitchToMainThreadAsync();
                        await DismissProposalHandler(dismissReason).ConfigureAwait(false);
                        return;
                    }

                    // Matched by shape rather than exact types, so any enum in the middle
                    // parameter is accepted and converted by TryResolveDismissReason.
                    var method = m_proposalService.GetType().GetMethods(ALL_INSTANCE).FirstOrDefault(m => string.Equals(m.Name, "DismissProposalAsync", StringComparison.Ordinal) && m.GetParameters() is var p
                        && p.Length == 3 && typeof(ITextView).IsAssignableFrom(p[0].ParameterType) && p[2].ParameterType == typeof(CancellationToken) && p[1].ParameterType.IsEnum);

                    if (method == null)
                    {
                        var dismissMethod = m_sessionType.GetMethods(ALL_INSTANCE).FirstOrDefault(m => string.Equals(m.Name, "DismissAndClose", StringComparison.Ordinal) && m.GetParameters() is var p
                            && p.Length == 1 && p[0].ParameterType.IsEnum);

                        if (dismissMethod != null)
                        {
                            var paramType = dismissMethod.GetParameters()[0].ParameterType;
                            DismissProposalHandler = async _ =>
                            {
                                try
                                {
                                    var session = GetSession();
                                    if (session == null)
                                        return;

                                    // Skips the call when the session has an _isActive or IsActive
                                    // flag that is false; a session with neither member is
                                    // dismissed anyway.
                                    if (s_reflectionHelper.TryGetFirstMatch(session, out bool isActive, "_isActive", "IsActive") && !isActive)
                                        return;

                                    if (!TryResolveDismissReason(paramType, dismissReason, out var arg))
                                        return;

                                    // Set just before the call, so DismissCurrentProposal and
                                    // DismissProposalDeferred ignore requests raised while the
                                    // session closes; the finally clears it on every path.
                                    IsDismissing = true;
                                    dismissMethod.Invoke(session, new object[] { arg });
                                    // IsDismissing stays set across this yield and is cleared only
                                    // when the continuation resumes.
                                    await Task.Yield();
                                }
                                finally
                                {
                                    IsDismissing = false;
                                }
                            };

                            await m_jtc.Factory.SwitchToMainThreadAsync();
                            await DismissProposalHandler(dismissReason).ConfigureAwait(false);
                            return;
                        }
                    }

                    if (method != null)
                    {
                        var paramType = method.GetParameters()[1].ParameterType;
                        DismissProposalHandler = async _ =>
                        {
                            try
                            {
                                // Set before the reason is mapped; an unmapped reason or a result
                                // that is not a Task still clears it in the finally.
                                IsDismissing = true;

                                if (!TryResolveDismissReason(paramType, dismissReason, out var arg))
                                    return;

                                var task = method.Invoke(m_proposalService, new object[] { m_textView, arg, CancellationToken.None }) as Task;
                                if (task == null)
                                    return;

                                // Waits at most 200 ms for the service's dismissal; a slower task
                                // keeps running, and IsDismissing is cleared regardless.
                                await Task.WhenAny(task, Task.Delay(200)).ConfigureAwait(false);
                            }
                            finally
                            {
                                IsDismissing = false;
                            }
                        };

                        await m_jtc.Factory.SwitchToMainThreadAsync();
                        await DismissProposalHandler(dismissReason).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("DismissProposalAsync")} Exception: {ex.Message}");
                }
            }

            /// <summary>
            /// Each event passes its argument object rather than the sender, so OnSuggestionChanged
            /// looks for the text view on the event arguments.
            /// </summary>
            private void OnProposalDisplayed(object sender, object e) => OnSuggestionChanged(e, SuggestionEventKind.Displayed);
            private void OnProposalRejected(object sender, object e) => OnSuggestionChanged(e, SuggestionEventKind.Rejected);
            private void OnSuggestionAccepted(object sender, object e) => OnSuggestionChanged(e, SuggestionEventKind.Accepted);
            private void OnSuggestionDismissed(object sender, object e) => OnSuggestionChanged(e, SuggestionEventKind.Dismissed);

            /// <summary>
            /// Ignores events for other views and events whose arguments expose no text view. On
            /// Displayed, it stores the argument's OriginalProposal; on other kinds, it clears it.
            /// Then it raises SuggestionChanged with the previous and new values.
            /// </summary>
            void OnSuggestionChanged(object s, SuggestionEventKind change)
            {
                try
                {
                    if (s_reflectionHelper.TryGetTextView(s, out var textView) && textView == m_textView)
                    {
                        var original = m_originalProposal;

                        if (change == SuggestionEventKind.Displayed)
                        {
                            // If the argument has no OriginalProposal member, TryGetMember leaves
                            // null, so a Displayed event can also report null as the new value.
                            _ = s_reflectionHelper.TryGetMember(s, "OriginalProposal", out m_originalProposal);
                        }
                        else
                        {
                            m_originalProposal = null;
                        }

                        SuggestionChanged?.Invoke(this, new SuggestionChangedEventArgs { NewValue = m_originalProposal, OldValue = original, Reason = change });
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("OnSuggestionChanged")} Exception: {ex.Message}");
                }
            }

            /// <summary>
            /// The singleton property is keyed by the adapter type, so repeated calls for one view
            /// return the first adapter and ignore the later arguments.
            /// </summary>
            public static SuggestionServiceAdapter GetOrCreate(ITextView view, JoinableTaskContext jtc, object intellisenseSession, ISignatureHelpBroker signatureHelpBroker)
                => ((IPropertyOwner)view).Properties.GetOrCreateSingletonProperty(() => new SuggestionServiceAdapter(view, jtc, intellisenseSession, signatureHelpBroker));
        }

        internal partial class ProposalMonitor
        {
            readonly ITextView m_textView;
            /// <summary>
            /// The adapter that created this monitor; source of proposal events and of the dismiss
            /// operations.
            /// </summary>
            readonly SuggestionServiceAdapter m_proposalCommands;
            /// <summary>
            /// Current proposal; every dismiss path in this class returns early while it is null.
            /// </summary>
            object m_proposalObject;
            /// <summary>
            /// Last exchange notification and the proposal a dismissal was already scheduled for.
            /// </summary>
            CompletionExchangeState m_exchangeState;

            readonly SuggestionServiceProxy m_inlineCompletionProvider;

            // multiple selection
            readonly IMultiSelectionBroker m_multiSelectionBroker;

            // command handler service
            readonly IEditorCommandHandlerService m_editorCommandHandlerService;
            /// <summary>
            /// Both argument types are looked up by name, and both must exist before a command
            /// handler service is created.
            /// </summary>
            readonly Type m_deleteNextSuggestionCommandArgs;
            readonly Type m_deletePreviousSuggestionCommandArgs;
            /// <summary>
            /// Passed as the next command handler, so nothing runs after the command's own
            /// handlers.
            /// </summary>
            static readonly Action s_noop = () => { };

            /// <summary>
            /// Called from the adapter's constructor once its events are attached. Gathers the
            /// per-view helpers, subscribes OnProposalChanged to the adapter and registers itself
            /// in the view's properties. It listens to CompletionInfoExchange only when the managed
            /// service is available; otherwise it never receives requests.
            /// </summary>
            public ProposalMonitor(SuggestionServiceAdapter proposalCommands)
            {
                m_textView = proposalCommands.TextView;
                m_proposalCommands = proposalCommands;

                m_inlineCompletionProvider = new SuggestionServiceProxy(m_textView);
                m_multiSelectionBroker = m_textView.GetMultiSelectionBroker();

                m_proposalCommands.SuggestionChanged += OnProposalChanged;

                // The suggestion command argument types are looked up by name in the assembly and
                // namespace of CopyCommandArgs; either may be null when the editor lacks them.
                m_deleteNextSuggestionCommandArgs = typeof(Microsoft.VisualStudio.Text.Editor.Commanding.Commands.CopyCommandArgs).Assembly.GetType($"{typeof(Microsoft.VisualStudio.Text.Editor.Commanding.Commands.CopyCommandArgs).Namespace}.NextSuggestionCommandArgs");
                m_deletePreviousSuggestionCommandArgs = typeof(Microsoft.VisualStudio.Text.Editor.Commanding.Commands.CopyCommandArgs).Assembly.GetType($"{typeof(Microsoft.VisualStudio.Text.Editor.Commanding.Commands.CopyCommandArgs).Namespace}.PreviousSuggestionCommandArgs");

                // The command factory comes from the GhostTextListener stored on the view in
                // TextViewCreated.
                if (m_deleteNextSuggestionCommandArgs != null && m_deletePreviousSuggestionCommandArgs != null && VaPropUtils.TryGetProperty<GhostTextListener>(m_textView, out var listener) && listener.CommandHandlerFactory != null)
                    m_editorCommandHandlerService = listener.CommandHandlerFactory.GetService(m_textView);

                VaPropUtils.SetProperty<ProposalMonitor>(m_textView, this);
                m_textView.Closed += TextView_Closed;

                if (VaManagedService.TryGet(out var managedService))
                {
                    managedService.CompletionInfoExchange += ProposalMonitor_CompletionInfoExchange;
                }
                VaCompletionUtils.Log("#VCS ProposalMonitor initialized");
            }

            /// <summary>
            /// When the command service exists, both types were found, so this yields the
            /// previous-suggestion argument type for change requests.
            /// </summary>
            Type DismissReasonType => m_deletePreviousSuggestionCommandArgs ?? m_deleteNextSuggestionCommandArgs;

            /// <summary>
            /// Fills proposalListBase, only while it is still null, with the value of the first
            /// view property whose key is a type with the given name; returns whether a value is
            /// present.
            /// </summary>
            bool TryGetProposalCollectionBase(string deduced, ref object proposalListBase)
            {
                if (proposalListBase == null)
                    proposalListBase = ((IPropertyOwner)m_textView).Properties.PropertyList.Where(p => p.Key is Type t && t.Name == deduced).FirstOrDefault().Value;

                return proposalListBase != null;
            }

            /// <summary>
            /// Handles messages from the managed service for this view only. Notifications record
            /// the latest state and may schedule a dismissal. Requests not yet handled are answered
            /// by dismissing the proposal, switching to another suggestion, or closing signature
            /// help, and are then marked Handled. An exception is reported back through
            /// SetException.
            /// </summary>
            void ProposalMonitor_CompletionInfoExchange(object sender, CompletionInfoExchangeEventArgs e)
            {
                try
                {
                    if (!e.IsForTextView(m_textView))
                        return;

                    VaCompletionUtils.Log($@"#VCS {nameof(ProposalMonitor)} OnCompletionInfoExchange: {e.Exchange}");

                    if (e.IsNotification)
                    {
                        m_exchangeState.Args = e;

                        // Dismisses at most once per proposal: after a hard selection with a
                        // negative index, the proposal is remembered, so repeated notifications
                        // for the same proposal do not queue another dismissal.
                        if (m_proposalObject != null && e.IsHardSelected && e.Index < 0 && m_exchangeState.Proposal != m_proposalObject)
                        {
                            m_exchangeState.Proposal = m_proposalObject;
                            DismissProposalDeferred(DismissReason.AfterCompletionChange, true);
                        }
                    }
                    else if (e.IsRequest && !e.Handled)
                    {
                        if (e.IsProposalDismissRequest)
                        {
                            e.Handled = true;
                            // A nonzero index is dismissed later on a separate task; index 0 is
                            // dismissed synchronously before the request returns.
                            if (e.Index != 0)
                            {
                                DismissProposalDeferred(DismissReason.AfterCompletionChange, true);
                            }
                            else
                            {
                                DismissCurrentProposal(DismissReason.AfterCompletionChange);
                            }
                        }
                        else if (e.IsProposalChangeRequest)
                        {
                            e.Handled = true;
                            // Starts as failed, so the request reports failure unless a strategy
                            // below succeeds; each strategy runs only if the earlier ones failed.
                            e.Failed = true;

                            try
                            {
                                if (m_editorCommandHandlerService != null && DismissReasonType != null)
                                {
                                    // First strategy: run the suggestion command through the
                                    // command handler service; this counts as success whenever
                                    // Execute ran without throwing.
                                    e.Failed = !s_reflectionHelper.TryExecuteCommand(m_editorCommandHandlerService, m_textView, m_textView.TextBuffer, DismissReasonType, s_noop);
                                }
                                if (e.Failed && m_inlineCompletionProvider.CanChangeSuggestion)
                                {
                                    // Second strategy: ask the inline completion provider to
                                    // change the suggestion itself.
                                    e.Failed = !m_inlineCompletionProvider.ExecuteChangeSuggestion();
                                }
                                if (e.Failed && m_multiSelectionBroker != null)
                                {
                                    var primarySelection = m_multiSelectionBroker.PrimarySelection;
                                    // Last strategy: replace the primary selection with an empty
                                    // selection at its end; a selection from 10 to 15 becomes a
                                    // caret at 15.
                                    e.Failed = !m_multiSelectionBroker.TrySetAsPrimarySelection(new Selection(primarySelection.Extent.End, PositionAffinity.Successor));
                                }
                            }
                            catch (Exception ex)
                            {
                                VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("OnCompletionInfoExchange")} Exception: {ex.Message}");
                                VaUtils.LogException(ex);
                            }

                            // If no strategy succeeded, the proposal is dismissed instead.
                            if (e.Failed && m_proposalObject != null)
                            {
                                DismissCurrentProposal(DismissReason.AfterCompletionChange);
                            }
                        }
                        else if (e.IsSignatureHelpDismissRequest)
                        {
                            m_proposalCommands.DismissAllSessions2();
                            e.Handled = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    e.SetException(ex);

                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("OnCompletionInfoExchange")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
            }

            /// <summary>
            /// Returns the monitor registered for the view; false for a null view or a view without
            /// one.
            /// </summary>
            public static bool TryGetMonitor(ITextView view, out ProposalMonitor proposalMonitor)
            {
                if (view is null)
                {
                    proposalMonitor = null;
                    return false;
                }
                return ((IPropertyOwner)view).Properties.TryGetProperty(typeof(ProposalMonitor), out proposalMonitor);
            }

            public object GetCurrentProposal() => m_proposalObject;

            public bool HasProposal => GetCurrentProposal() != null;

            /// <summary>
            /// Reads the proposal's CompletionState: selected item text, underlying completion
            /// item, soft-selection flag and applicable span, each left at its default when the
            /// member is missing. If only the name is known, the item is looked up by that name in
            /// the active completion list, with the index checked against the list size. Returns
            /// all defaults when the proposal or its state is null.
            /// </summary>
            public (string text, object completion, bool isSoftSelection, SnapshotSpan applicableToSpan) GetCompletionState(object proposal)
            {
                if (proposal != null && s_reflectionHelper.TryGetMember(proposal, "CompletionState", out object completionState))
                {
                    if (completionState != null)
                    {
                        s_reflectionHelper.TryGetMember(completionState, "SelectedItem", out string selectedItemName);
                        s_reflectionHelper.TryGetMember(completionState, "UnderlyingCompletionItem", out object selectedItemBase);
                        s_reflectionHelper.TryGetMember(completionState, "IsSoftSelection", out bool isSoftSelection);
                        s_reflectionHelper.TryGetMember(completionState, "ApplicableToSpan", out SnapshotSpan applicableToSpan);
                        if (selectedItemName != null && selectedItemBase == null && CompletionManagedService.TryGetInstance(out var completionService))
                        {
                            var completionList = completionService.GetActiveCompletionList();
                            if (completionList != null)
                            {
                                var selectedItemIndex = completionList.FindItem(selectedItemName);
                                if (selectedItemIndex >= 0 && selectedItemIndex < completionList.Count)
                                    selectedItemBase = completionList.GetItem(selectedItemIndex);
                            }
                        }
                        return (selectedItemName, selectedItemBase, isSoftSelection, applicableToSpan);
                    }
                }
                return (null, null, false, default);
            }

            /// <summary>
            /// Builds the text the proposal would insert: optionally the selected item's text
            /// first, then each edit's ReplacementText, or the edit's ToString when it has none.
            /// For selected item Foo with edits ( and ), the result is Foo(). Returns null when the
            /// proposal has no Edits member or reading fails.
            /// </summary>
            public string GetProposalText(object proposal, bool includeSoftSelectedText = true)
            {
                try
                {
                    if (proposal != null && s_reflectionHelper.TryGetMember(proposal, "Edits", out IEnumerable edits))
                    {
                        var result = new StringBuilder();

                        if (includeSoftSelectedText)
                        {
                            var (softSelectedTextTask, _, _, _) = GetCompletionState(proposal);
                            if (!string.IsNullOrEmpty(softSelectedTextTask))
                                result.Append(softSelectedTextTask);
                        }

                        foreach (var edit in edits)
                        {
                            if (!s_reflectionHelper.TryGetMember(edit, "ReplacementText", out string replacementText))
                                replacementText = edit.ToString();

                            result.Append(replacementText);
                        }
                        return result.ToString();
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("GetProposalText")} Exception: {ex.Message}");
                }
                return null;
            }

            /// <summary>
            /// Collects the replacement text (without the selected item), the completion state and
            /// the proposal's Flags, which default to 0 when absent. A null proposal still returns
            /// true, with every field at its default or null; false comes only from an exception.
            /// </summary>
            public bool TryGetProposalInfo(object proposal, out VaProposalInfo vaProposalInfo)
            {
                try
                {
                    s_reflectionHelper.TryGetMember(proposal, "Flags", out int proposalFlags);

                    var proposalSoftSelectionTask = GetCompletionState(proposal);

                    vaProposalInfo = new VaProposalInfo()
                    {
                        replacementText = GetProposalText(proposal, false),
                        selectedItem = proposalSoftSelectionTask.text,
                        completion = proposalSoftSelectionTask.completion,
                        isSoftSelection = proposalSoftSelectionTask.isSoftSelection,
                        flags = proposalFlags,
                    };
                    return true;
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("GetProposalInfo")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
                vaProposalInfo = null;
                return false;
            }

            /// <summary>
            /// Describes the current proposal; false when there is none.
            /// </summary>
            public bool TryGetDisplayedProposalInfo(out VaProposalInfo vaProposalInfo)
            {
                try
                {
                    var proposal = GetCurrentProposal();
                    if (proposal != null)
                        return TryGetProposalInfo(proposal, out vaProposalInfo);
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("GetDisplayedProposalInfo")} Exception: {ex.Message}");
                    VaUtils.LogException(ex);
                }
                vaProposalInfo = null;
                return false;
            }

            /// <summary>
            /// Dismisses synchronously, blocking the caller through the joinable task factory until
            /// DismissProposal completes. Does nothing while a dismissal is running or when no
            /// proposal exists.
            /// </summary>
            internal void DismissCurrentProposal(DismissReason dismissReason = DismissReason.AfterCompletionChange)
            {
                if (m_proposalCommands.IsDismissing || m_proposalObject == null)
                    return;

                ThreadHelper.JoinableTaskFactory.Run(async () => await m_proposalCommands.DismissProposal(dismissReason));
            }

            /// <summary>
            /// Starts the dismissal as a separate joinable task and returns at once. The
            /// IsDismissing and proposal checks happen now, not when the task runs. With
            /// shouldYield, the dismissal waits until the current call has returned.
            /// </summary>
            internal void DismissProposalDeferred(DismissReason dismissReason = DismissReason.AfterCompletionChange, bool shouldYield = true)
            {
                if (m_proposalCommands.IsDismissing || m_proposalObject == null)
                    return;

                Microsoft.VisualStudio.Shell.TaskExtensions.FireAndForget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    if (shouldYield)
                        await Task.Yield();
                    await m_proposalCommands.DismissProposal(dismissReason);
                }), true);
            }

            /// <summary>
            /// Undoes the constructor's subscriptions and removes the property keyed by this
            /// monitor's type from the view.
            /// </summary>
            void TextView_Closed(object sender, EventArgs e)
            {
                m_textView.Closed -= TextView_Closed;
                m_proposalCommands.SuggestionChanged -= OnProposalChanged;

                if (VaManagedService.TryGet(out var managedService))
                {
                    managedService.CompletionInfoExchange -= ProposalMonitor_CompletionInfoExchange;
                }
                VaPropUtils.RemoveProperty(m_textView, GetType());
            }

            /// <summary>
            /// Holds the last exchange notification and the proposal a dismissal was already
            /// scheduled for.
            /// </summary>
            private struct CompletionExchangeState
            {
                public CompletionInfoExchangeEventArgs Args;
                public object Proposal;
            }
        }
    }
}
