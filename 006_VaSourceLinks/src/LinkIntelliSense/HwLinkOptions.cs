/*
 * Holds one source-link definition: its keywords, suffix, target URL or executable, arguments,
 * launch behavior, enable state, scope and an optional plugin that can supply tooltips, URLs, a
 * regex or its own execution. ReadSettings fills the fields from a settings provider and
 * WriteSettings pushes every LinkSettings value back out through GetSettingValue, while each
 * property setter records a bit in dirtyFlags that both calls clear. The plugin is created lazily
 * by the Plugin getter, which also fires the one-shot PluginLoaded handlers that ReadSettings
 * registers to refresh a stale plugin regex. A process-wide list of link ids makes new ids unique,
 * and static factories build the built-in default and test links with fixed or lazily generated
 * ids.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace DradaVia.SourceLinks
{
    [DebuggerDisplay("{Name}, {Id}")]
    public sealed class HwLinkOptions
    {
        /// <summary>
        /// Starts as All, so a newly built instance reports IsDirty until ReadSettings or
        /// WriteSettings (with the flag set) clears it; setters only ever add bits.
        /// </summary>
        DirtyFlags dirtyFlags = DirtyFlags.All;
        /// <summary>
        /// Used by the factory methods and Clone, whose object initializers set every field;
        /// Priority stays at its default of -1.
        /// </summary>
        private HwLinkOptions()
           
        {
            
        }

        /// <summary>
        /// Id goes through the private setter, which adds it to the shared id list so NewId will
        /// never hand it out again.
        /// </summary>
        public HwLinkOptions( Guid id, int default_priority)
            
        {
            Id = id;
            Priority = default_priority;
           
        }

        /// <summary>
        /// Scope is set before reading, which marks ScopeChanged, but ReadSettings ends with
        /// ClearDirty, so the instance starts clean unless the reader is null.
        /// </summary>
        internal HwLinkOptions(
            ISettingsProvider<LinkSettings> reader
            ,LinkScope scope)
        {
            Scope = scope;
            ReadSettings(reader);
        }

        /// <summary>
        /// Builds the registry subkey path under the source-links root and writes every current
        /// setting into that store, clearing the dirty flags afterwards.
        /// </summary>
        internal void LoadFromKey(string keyName)
        {
            string configKey = SourceLinkUtil.SourceLinksRegistryPath() +@"\" + keyName;

            WriteSettings(new SubkeySettingsStore(configKey), true);

        }

        

        /// <summary>
        /// Writes every current setting into the provider the solution settings return for this
        /// link, then clears the dirty flags.
        /// </summary>
        internal void ApplySolutionSettings( SolutionSettings settings)
        {
            WriteSettings(settings.GetSettingsProvider(this), true);
            
        }

        /// <summary>
        /// None2 is the zero value, so after this IsDirty and every IsDirtyFlagSet check return
        /// false.
        /// </summary>
        internal void ClearDirty()
        {
            dirtyFlags = DirtyFlags.None2;
        }

        /// <summary>
        /// OR-ing a bit that is already set changes nothing, so the HasFlag test only skips a
        /// redundant assignment.
        /// </summary>
        private void MarkFieldUsed(DirtyFlags field)
        {
            if (!dirtyFlags.HasFlag(field))
                dirtyFlags |= field;
        }

        /// <summary>
        /// Iterates every LinkSettings value, so a member added to that enum is written
        /// automatically as whatever GetSettingValue returns for it (null for unhandled ones).
        /// </summary>
        internal void WriteSettings(ISettingsProvider<LinkSettings> writer, bool acceptOrClearDirtyFlags = true)
        {
            if (writer == null)
                return;
            using (var writerClosure = writer.CreateWriter())
            {
                // Values go out as object, so enums, bools and Guids reach the writer unconverted;
                // string conversion is up to the writer.
                foreach (LinkSettings i in Enum.GetValues(typeof(LinkSettings)))
                {
                    writerClosure.Write<object>(i, GetSettingValue(i));
                }
            }

            // The writer is disposed before flags are cleared, so a throw from Write or Dispose
            // leaves the instance dirty.
            if (acceptOrClearDirtyFlags)
                ClearDirty();
        }

        /// <summary>
        /// Decides from the provider's runtime type and this link's scope whether the provider may
        /// take this link's settings; a null provider is never writable.
        /// </summary>
        internal bool IsWritable(ISettingsProvider<LinkSettings> write_reader)
        {
            if (write_reader == null)
                return false;
            // A solution-file source is refused for solution-shared links and allowed for private
            // ones.
            if (write_reader is SolutionFileSource) {
                if (Scope == LinkScope.SolutionShared) {
                    return false;
                }
            }
            // A registry subkey store is refused for private-user links and allowed for shared
            // ones.
            if (write_reader is SubkeySettingsStore) {
                if (Scope == LinkScope.PrivateUser) {
                    return false;
                }
            }
            // The extensions provider is refused whatever the scope; every other provider type is
            // accepted.
            if (write_reader is SourceLinkExtensions.SettingsProvider)
            {
                return false;
            }
            return true;
        }
       
        /// <summary>
        /// Priority comes from the provider's level, then each LinkSettings value is read; a few
        /// need special handling and the rest go through SetSettingValue as strings, so the type
        /// converters there decide their final values.
        /// </summary>
        internal void ReadSettings( ISettingsProvider<LinkSettings> reader)
        {

            if (reader == null)
                return;
            // Set before any field is read, so a throw while reading still leaves the new priority
            // in place.
            Priority = reader.GetLevel();
            

            using (var readerClosure = reader.CreateReader())
            {
                foreach (LinkSettings i in Enum.GetValues(typeof(LinkSettings)))
                {
                    // An Id that is missing or does not parse is skipped, leaving the current id
                    // (or the lazily generated one) untouched.
                    if (i == LinkSettings.Id)
                    {
                        var parsedId = SourceLinkUtil.ParseGuid(readerClosure.Read<string>(LinkSettings.Id, null));
                        if (parsedId != null)
                            Id = parsedId.Value;
                        
                        continue;
                    }
                    // PluginId and PluginDateTime are never read on their own; they are consumed
                    // together with PluginName and PluginRegex below.
                    if (i == LinkSettings.PluginId)
                        continue;
                    if (i == LinkSettings.PluginDateTime)
                        continue;

                    // The name defaults to empty and the id to null, so FromName always receives a
                    // name even if the provider stores only an id.
                    if (i == LinkSettings.PluginName)
                    {
                        var pluginNameOrId = readerClosure.Read<string>(LinkSettings.PluginName, string.Empty);
                        var idString = readerClosure.Read<string>(LinkSettings.PluginId, (string)null);
                        PluginName = PluginName2.FromName(pluginNameOrId,SourceLinkUtil.ParseGuid(idString));
                        continue;
                    }
                    // A stored regex is kept only when its stored assembly stamp is still current;
                    // otherwise PluginRegex is left as it was and a refresh is deferred until the
                    // plugin loads.
                    if (i == LinkSettings.PluginRegex)
                    {
                        var pluginRegex = readerClosure.Read<string>(LinkSettings.PluginRegex, (string)null);
                        if (pluginRegex != null)
                        {
                            // The stamp is the one saved alongside the regex; a missing or
                            // unparsable stamp counts as out of date.
                            var stamp = AssemblyStamp.Parse(readerClosure.Read<string>(LinkSettings.PluginDateTime, null));
                            if (stamp != null && stamp.IsUpToDate())
                            {
                                PluginRegex = pluginRegex;
                            }
                            else
                            {
                                // The deferred refresh writes back to this reader, so it is
                                // skipped when the reader is a solution file that exists and is
                                // read-only, or when that check throws.
                                bool load = true;

                                try
                                {
                                    // Only solution-file sources have a path to inspect; other
                                    // providers always get the deferred refresh.
                                    var name = (reader as SolutionFileSource);
                                    if (name != null)
                                    {
                                        var fileinfo = new FileInfo(name.GetFilePath());
                                        if (fileinfo.Exists && fileinfo.IsReadOnly)
                                        {
                                            load = false;
                                        }
                                    }
                                }
                                catch (Exception mm)
                                {
                                    load = false;
                                }
                                // The handler captures this reader; repeated reads add further
                                // handlers, all of which fire once on the next plugin load because
                                // the Plugin getter clears the event before invoking it.
                                if (load)
                                    PluginLoaded += plugin => OnPluginLoaded(plugin, reader);
                            }
                        }
                        continue;
                    }

                    // Every remaining setting is read as a string (null if absent) and converted
                    // by SetSettingValue, e.g. "0" for Enabled becomes false.
                    var val = readerClosure.Read<string>(i, (string)null);
                    SetSettingValue(i, val);
                }
            }
            // Reading counts as accepting the stored state, so setters triggered above do not
            // leave the instance dirty.
            ClearDirty();
        }

        /// <summary>
        /// Runs from the Plugin getter after first load; only plugins flagged OverrideRegex are
        /// asked for a regex, which is validated by the PluginRegex setter and saved with a fresh
        /// assembly stamp so the next ReadSettings can trust it.
        /// </summary>
        private void OnPluginLoaded(IPlugin plugin, ISettingsProvider<LinkSettings> reader)
        {
            
            try
            {
                // for dynamic plugins, check regex

                if (plugin != null && plugin.Flags.HasFlag(PluginFlags.OverrideRegex))
                {
                    // GetPluginRegex calls Plugin again, but plugin_instance is already set and
                    // PluginLoaded already cleared, so this does not recurse; an invalid pattern
                    // ends up stored as null.
                    PluginRegex = GetPluginRegex();
                    var now = AssemblyStamp.FromObject(plugin).ToString();
                    using (var writerClosure = reader.CreateWriter())
                    {
                        writerClosure.Write<string>(LinkSettings.PluginRegex, PluginRegex);
                        writerClosure.Write<string>(LinkSettings.PluginDateTime, now);
                    }
                }
            }
            catch (Exception ee)
            {
            }
        }

        /// <summary>
        /// One-shot notification: the Plugin getter detaches all handlers before invoking them, so
        /// each handler runs at most once.
        /// </summary>
        private event Action<IPlugin> PluginLoaded;

        /// <summary>
        /// Default-valued value types and empty strings come back as setIfNull, e.g. Enabled=false
        /// or Behavior=OpenInExtBrowser yield setIfNull rather than text.
        /// </summary>
        internal string GetSettingText(
            LinkSettings idx
            ,string setIfNull = null)
        {
            return GetStringFromObj(GetSettingValue(idx),true,setIfNull);
        }

        /// <summary>
        /// Maps each LinkSettings member to the value that is persisted; members not listed return
        /// null.
        /// </summary>
        internal object GetSettingValue(
            LinkSettings idx)
        {
            switch (idx)
            {
                case LinkSettings.Enabled:
                    return Enabled;
                case LinkSettings.PluginRegex:
                    return PluginRegex;
                case LinkSettings.Keywords:
                    return Keywords;
                case LinkSettings.KeywordSfx:
                    // When Keywords holds a regex pattern the suffix is meaningless, so an empty
                    // string is persisted instead of the stored suffix.
                    if (SourceLinkManager.ExtractRegexPattern(this.Keywords) == null) 
                         return KeywordSfx;
                    return string.Empty;
                case LinkSettings.ValueType:
                    // Likewise a regex-based link persists no value type.
                    if (SourceLinkManager.ExtractRegexPattern(this.Keywords) != null)
                        return null;
                    return ValueType;
                case LinkSettings.Name:
                    return Name;
                case LinkSettings.UrlExe:
                    return UrlExe;
                case LinkSettings.Args:
                    return Args;
                case LinkSettings.Behavior:
                    return Behavior;

                case LinkSettings.PluginName:
                    return PluginName?.Name;
                case LinkSettings.PluginDateTime:
                    // IsPluginLoaded is tested first so that writing settings never forces a
                    // plugin to load; the stamp is only saved when a regex exists to be validated
                    // by it.
                    if (IsPluginLoaded && this.PluginRegex != null)
                    {
                        return AssemblyStamp.FromObject(Plugin)?.ToString();
                    }
                    return null;
                case LinkSettings.PluginId:
                    var pn = PluginName;
                    if (pn == null)
                        return null;
                    var guid = pn.Guid;
                    if (!guid.HasValue)
                        return null;
                    // "D" gives the hyphenated 8-4-4-4-12 form without braces.
                    return guid.Value.ToString("D");

                case LinkSettings.Id:
                    // Goes through the Id getter, so a link with no id gets and registers a new
                    // one when written.
                    return Id;


            }
            return null;
        }

        /// <summary>
        /// Process-wide registry of ids handed out or assigned; guarded by locking the list itself,
        /// which the Id setter also does.
        /// </summary>
        static List<Guid> linkIds = new List<Guid>();
        /// <summary>
        /// Draws random Guids until one is not already registered, then registers it inside the
        /// same lock so two threads cannot receive the same id.
        /// </summary>
        internal static Guid NewId()
        {
            Guid i = Guid.NewGuid();
            lock (linkIds)
            {
                while (linkIds.Contains(i))
                {
                    i = Guid.NewGuid();
                }
                linkIds.Add(i);
            }
            return i;
        }

        internal static bool IsIdRegistered(Guid gg)
        {
            lock (linkIds)
            {
                return linkIds.Contains(gg);
            }
        }

        /// <summary>
        /// Idempotent: a Guid already present is not added twice.
        /// </summary>
        internal static void RegisterId(Guid gg)
        {
            lock (linkIds)
            {
                if (!linkIds.Contains(gg))
                    linkIds.Add(gg);
            }
        }

        /// <summary>
        /// Accepts a bool, a string ("true"/"False" or an integer where nonzero is true, so "0" is
        /// false and "2" true), or an array whose first element is treated as such a string;
        /// anything else goes to Convert.ToBoolean, and any exception is logged and yields false.
        /// </summary>
        static bool GetBoolFromObj(object obj)
        {

            try
            {
                if (obj is bool)
                {
                    return (bool)obj;
                }
                else
                {
                    var a = (obj as Array);
                    if (a != null && a.Length > 0)
                    {
                        // Only the first element is used, e.g. a one-element string array holding
                        // "1" gives true.
                        obj = a.GetValue(0).ToString();
                    }
                    var s2 = obj as string;
                    if (s2 != null)
                    {
                        bool i;
                        if (bool.TryParse(s2, out i))
                        {
                            return i;
                        }
                        int j;
                        if (int.TryParse(s2, out j))
                        {
                            return (j != 0);
                        }
                    }
                    return Convert.ToBoolean(obj);
                }
            }
            catch (Exception e)
            {
                SourceLinkUtil.LogException(e, true);
            }
            return false;
        }

        /// <summary>
        /// Accepts an instance of T, a byte array whose first byte is parsed as a number, or any
        /// object whose ToString parses as a name or number of T; failure returns default(T), which
        /// is OpenInExtBrowser for LinkBehavior and Number for DataValueType.
        /// </summary>
        static T GetEnumFromObj<T>(object obj) where T : struct
        {
            try
            {
                if (obj is T)
                {
                    return (T)obj;
                }
                else
                {
                    var bytes = obj as byte[];
                    T r;
                    // A byte of 2 becomes the string "2", which Enum.TryParse reads numerically,
                    // giving ShellExecute for LinkBehavior.
                    if (bytes != null && bytes.Length > 0 && Enum.TryParse(bytes[0].ToString(), out r))
                    {
                        return r;
                    }
                    else if (Enum.TryParse((obj != null ? obj.ToString() : null), out r))
                    {
                        return r;
                    }
                }
            }
            catch (Exception e)
            {
                SourceLinkUtil.LogException(e, true);
            }
            return default(T);
        }

        /// <summary>
        /// Converts a loosely typed value (usually a string from a settings store) into the
        /// matching property; returns true when the setting was recognised and accepted, false when
        /// it was unknown or the value could not be used.
        /// </summary>
        internal bool SetSettingValue(LinkSettings idx, object value)
        {
            switch (idx)
            {
                case LinkSettings.Enabled:
                    Enabled = GetBoolFromObj(value);
                    return true;
                case LinkSettings.Name:
                    // Convert.ToString turns null into an empty string, so absent text settings
                    // become "" rather than null.
                    Name = Convert.ToString(value);
                    return true;
                case LinkSettings.Keywords:
                    Keywords = Convert.ToString(value);
                    return true;
                case LinkSettings.KeywordSfx:
                    KeywordSfx = Convert.ToString(value);
                    return true;
                case LinkSettings.UrlExe:
                    UrlExe = Convert.ToString(value);
                    return true;
                case LinkSettings.Args:
                    Args = Convert.ToString(value);
                    return true;
                case LinkSettings.Behavior:
                    Behavior = GetEnumFromObj<LinkBehavior>(value);
                    return true;
                case LinkSettings.ValueType:
                    ValueType = GetEnumFromObj<DataValueType>(value);
                    return true;
                // Both plugin keys set the same PluginName, accepting a PluginName2, a Guid, a
                // string that is either a Guid or a name, or a (name, Guid) tuple; any other
                // value, including null, is rejected without changing the plugin.
                case LinkSettings.PluginName:
                case LinkSettings.PluginId:
                    var pn = (value as PluginName2);
                    if (pn != null)
                        PluginName = pn;
                    else if (value is Guid)
                    {
                        var idValue = (Guid)value;
                        PluginName = PluginName2.FromGuid(idValue);
                    }
                    else
                    {
                        var sv = (value as string);
                        if (sv != null)
                        {
                            // A string that parses as a Guid is treated as a plugin id rather than
                            // a name.
                            var guid_test = SourceLinkUtil.ParseGuid(sv);
                            if (guid_test.HasValue)
                            {
                                PluginName = PluginName2.FromGuid(guid_test.Value);
                            }
                            else
                            {
                                PluginName = PluginName2.FromName(sv, null);
                            }
                        }
                        else
                        {
                            var tup = (value as System.Tuple<string,Guid>);
                            if (tup != null)
                            {
                                PluginName = PluginName2.FromName(tup.Item1,tup.Item2);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                case LinkSettings.PluginRegex:
                    // Unlike other text settings, this passes through the PluginRegex setter's
                    // validation, so an invalid pattern is stored as null.
                    PluginRegex = System.Convert.ToString(value);
                    return true;
                // Only a Guid or a string that Guid.TryParse accepts is taken; anything else
                // returns false and the id is unchanged.
                case LinkSettings.Id:
                    Guid g;
                    if (value is Guid)
                    {
                        g = (Guid)value;
                    }
                    else
                    {
                        var s = value as string;
                        if (s != null && Guid.TryParse(s, out g))
                        {

                        }
                        else
                        {
                            return false;
                        }
                    }
                    Id = g;
                    return true;
                // The stamp is derived from the plugin when writing, so a supplied value is
                // accepted and discarded.
                case LinkSettings.PluginDateTime:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// -1 until a constructor or ReadSettings sets it from the provider's level; Clone does not
        /// copy it.
        /// </summary>
        internal int Priority
        {
            get;
            private set;
        } = -1;

        internal bool IsPluginSupported
        {
            get
            {
                return PluginName2.IsValid(PluginName);
            }
        }

        /// <summary>
        /// Cached plugin, filled by the Plugin getter and cleared by UnloadPlugin.
        /// </summary>
        IPlugin plugin_instance;

        /// <summary>
        /// Checks the cache only and never triggers a load, unlike Plugin.
        /// </summary>
        internal bool IsPluginLoaded
        {
            get {
                return plugin_instance != null;
            }
        }

        /// <summary>
        /// Loads on demand: a failed load (null) is not cached, so each access retries; the first
        /// successful load fires and detaches PluginLoaded before returning.
        /// </summary>
        internal IPlugin Plugin
        {
            get
            {
                // Called on every access, before the cache check.
                SourceLinkManager.InstallProxy();
                if (plugin_instance != null)
                {
                    return plugin_instance;
                }
                plugin_instance = PluginInstance.GetPlugin(Id, PluginName);
                if (!ReferenceEquals(PluginName, PluginName2.Unspecified))
                    SourceLinkManager.IsAstEnabled();
                if (plugin_instance != null)
                {
                    // The delegate is copied and the event cleared before invoking, so handlers
                    // that read Plugin again see the cached instance and do not run twice.
                    System.Action<IPlugin> do_invoke = PluginLoaded;
                    if (do_invoke != null)
                    {
                        PluginLoaded = null;
                        do_invoke(plugin_instance);
                    }
                }
                return plugin_instance;
            }
        }

        /// <summary>
        /// Reads the field directly so checking does not generate an id the way the Id getter
        /// would.
        /// </summary>
        internal bool IsIdSpecified
        {
            get
            {
                return id != Guid.Empty;
            }
        }

        LinkScope link_scope;
        internal LinkScope Scope
        {
            get { return link_scope; }
            set
            {
                if (link_scope != value) {
                    link_scope = value;
                    this.MarkFieldUsed(DirtyFlags.ScopeChanged);
                }
            }
        }

        Guid id = Guid.Empty;
        /// <summary>
        /// True only for solution-shared links whose settings file exists on disk and is marked
        /// read-only; private links are never read-only here.
        /// </summary>
        internal bool ReadOnly
        {
            get
            {
                if (Scope == LinkScope.SolutionShared) {
                    var filecomp = SourceLinkManager.Options?.SolutionLinkSettings?.GetFileNameById(Id);
                    if (filecomp != null) {
                        var fileinfo = new FileInfo(filecomp);
                        if (fileinfo.Exists && fileinfo.IsReadOnly)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reading the id has a side effect: a link without one is given a fresh unique id on first
        /// access, which is then stable.
        /// </summary>
        internal Guid Id
        {
            get
            {
                if (!IsIdSpecified)
                    id = NewId();
                return id;
            }
            private set {



                // Registers the assigned id even if another instance already uses it; the fixed
                // ids of the default links are registered this way each time they are built.
                lock (linkIds)
                {
                    if (!linkIds.Contains(value))
                        linkIds.Add(value);
                }
                id = value;
                
            }
        }

        /// <summary>
        /// Bit flags, one per editable field; AllExceptEnabled is 65534, every bit of All (65535)
        /// except EnabledChanged.
        /// </summary>
        internal enum DirtyFlags {
            None2 = 0,
            EnabledChanged = 1,
            ScopeChanged = 2,
            NameChanged = 4,
            PluginRegexChanged = 8,
            KeywordsChanged = 16,
            KeywordSfxChanged = 32,
            UrlExeChanged = 64,
            ArgsChanged = 128,
            BehaviorChanged = 256,
            ValueTypeChanged = 512,
            PluginNameChanged = 1024,
            AllExceptEnabled = 65534,
            All = 65535,
        }

        public enum DataValueType
        {
            Number = 0,
            String = 1,
        }

        public enum LinkBehavior
        {
            None = -1,
            OpenInExtBrowser = 0,
            OpenInIntBrowser = 1,
            ShellExecute = 2,
        }

        public enum LinkScope
        {
            PrivateUser = 0,
            SolutionShared = 1,
        }

        /// <summary>
        /// Any set bit counts, including ScopeChanged.
        /// </summary>
        internal bool IsDirty
        {
            get {
                return IsDirtyFlagSet(DirtyFlags.All);
            }
        }

        internal bool IsDirtyFlagSet(DirtyFlags idx)
        {
            
            return (dirtyFlags & idx) != 0;
        }

        bool enabled = true;
        /// <summary>
        /// Disabling a link also drops its loaded plugin; re-enabling does not reload it, the next
        /// Plugin access does.
        /// </summary>
        internal bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    if (enabled==false)
                    {
                        UnloadPlugin();
                    }
                    MarkFieldUsed(DirtyFlags.EnabledChanged);
                }
            }
        }
        string name = string.Empty;
        internal string Name
        {
            get { return name; }
            // string.Equals with nulls compares safely, so assigning null over "" still counts as
            // a change and marks the flag.
            set
            {
                if (!string.Equals(name,value))
                {
                    name = value;
                    MarkFieldUsed(DirtyFlags.NameChanged);
                }
            }
        }

        string PluginRegex_field = null;
        /// <summary>
        /// Holds either a pattern that SourceLinkManager accepted for this link or null;
        /// ResolveRegex treats null as "derive the regex another way".
        /// </summary>
        internal string PluginRegex
        {
            get
            {
                return PluginRegex_field;
            }
            set
            {
                if (!string.Equals(PluginRegex_field,value))
                {
                    // A rejected pattern is replaced by null but the change is still marked dirty,
                    // e.g. setting an invalid pattern over a valid one clears it.
                    var do_set = SourceLinkManager.IsValidRegexPattern(value,this);
                    if (do_set)
                    {
                        PluginRegex_field = value;
                    }
                    else
                    {
                        PluginRegex_field = null;
                    }
                    MarkFieldUsed(DirtyFlags.PluginRegexChanged);
                }
            }
        }

        string keywords = string.Empty;
        internal string Keywords
        {
            get { return keywords; }
            set
            {
                if (!string.Equals(keywords,value))
                {
                    keywords = value;
                    MarkFieldUsed(DirtyFlags.KeywordsChanged);
                }
            }
        }
        string keywordSfx_field = string.Empty;

        internal string KeywordSfx
        {
            get { return keywordSfx_field; }
            set
            {
                if (!string.Equals(keywordSfx_field,value))
                {
                    keywordSfx_field = value;
                    MarkFieldUsed(DirtyFlags.KeywordSfxChanged);
                }
            }
        }
        string urlExe_field = string.Empty;

        internal string UrlExe
        {
            get { return urlExe_field; }
            set
            {
                if (!string.Equals(urlExe_field,value))
                {
                    urlExe_field = value;
                    MarkFieldUsed(DirtyFlags.UrlExeChanged);
                }
            }
        }
        string args = string.Empty;
        internal string Args
        {
            get { return args; }
            set
            {
                if (!string.Equals(args,value))
                {
                    args = value;
                    MarkFieldUsed(DirtyFlags.ArgsChanged);
                }
            }
        }
        LinkBehavior linkBehavior = LinkBehavior.OpenInExtBrowser;
        internal LinkBehavior Behavior
        {
            get { return linkBehavior; }
            set
            {
                if (linkBehavior != value)
                {
                    linkBehavior = value;
                    MarkFieldUsed(DirtyFlags.BehaviorChanged);
                }
            }
        }

        DataValueType dataType = DataValueType.Number;
        internal DataValueType ValueType
        {
            get { return dataType; }
            set
            {
                if (dataType != value)
                {
                    dataType = value;
                    MarkFieldUsed(DirtyFlags.ValueTypeChanged);
                }
            }
        }

        /// <summary>
        /// Formats the message with the plugin's name ("unknown" when the name is null); reading
        /// Plugin here may attempt a load. Nothing is reported when the link has no plugin name at
        /// all.
        /// </summary>
        internal void ReportPluginError(string message_format, Exception e)
        {
            var name = PluginName;
            if (name != null)
                PluginInstance.ReportException(string.Format(message_format, name.Name ?? "unknown"), e, name.Factory, Plugin, Id);
        }

        /// <summary>
        /// Like the other plugin wrappers below, this loads the plugin through Plugin if needed,
        /// returns a neutral value when none is available, and reports rather than propagates
        /// exceptions thrown by the plugin.
        /// </summary>
        internal PluginFlags GetPluginFlags()
        {
            if (Plugin == null)
                return default(PluginFlags);
            try
            {
                return Plugin.Flags;
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.Flags";
                ReportPluginError(fmt, e);
            }
            return default(PluginFlags);
        }

        internal string GetPluginTooltip(MarkerContext context)
        {
            if (Plugin == null)
                return null;
            try
            {
                return Plugin.GetTooltip(context);
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.GetTooltip";
                ReportPluginError(fmt, e);
            }
            return null;
        }

        internal string GetPluginUrl(MarkerContext context)
        {
            if (Plugin == null)
                return null;
            try
            {
                return Plugin.GetUrl(context);
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.GetUrl";
                ReportPluginError(fmt, e);
            }
            return null;
        }

        internal string GetPluginRegex()
        {
            if (Plugin == null)
                return null;
            try
            {
                return Plugin.GetRegex();
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.GetRegex";
                ReportPluginError(fmt, e);
            }
            return null;
        }

        internal void ExecutePlugin(MarkerContext context)
        {
            if (Plugin == null)
                return;
            try
            {
                Plugin.Execute(context);
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.Execute";
                ReportPluginError(fmt, e);
            }
        }

        internal void ContextExecutePlugin(MarkerContext context)
        {
            if (Plugin == null)
                return;
            try
            {
                Plugin.ContextExecute(context);
            }
            catch (Exception e)
            {
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.ContextExecute";
                ReportPluginError(fmt, e);
            }
        }

        /// <summary>
        /// Only solution-shared links have a per-link settings file, looked up by id; private links
        /// return null.
        /// </summary>
        internal string LinkSettingsFile
        {
            get {
                if (Scope == LinkScope.SolutionShared)
                {
                    var filecomp = SourceLinkManager.Options?.SolutionLinkSettings?.GetFileNameById(Id);
                    if (filecomp != null)
                        return filecomp;
                }
                return null;
            }
        }
        /// <summary>
        /// Only plugins whose type carries a GuidAttribute get a settings file, laid out as
        /// &lt;base&gt;\&lt;link Id&gt;\&lt;plugin type Guid&gt;.xml; private links use the roaming
        /// data directory as base, shared links prefer an existing file under the primary directory
        /// and otherwise use the secondary one.
        /// </summary>
        internal string PluginSettingsFile
        {
            get {
                var type = Plugin?.GetType();
                if (type != null && type.IsDefined(typeof(GuidAttribute), false))
                {
                    if (Scope != LinkScope.SolutionShared)
                    {
                        string top = SourceLinkManager.GetRoamingDataDir();
                        if (!string.IsNullOrEmpty(top))
                            return Path.Combine(top, string.Format("{0}", Id), string.Format("{0}.xml", type.GUID));
                    }
                    else {
                        var comps = SourceLinkManager.Options?.SolutionLinkSettings;
                        if (comps!= null)
                        {
                            string c_writable = comps.PrimaryBaseDirectory();
                            if (c_writable != null && Directory.Exists(c_writable))
                            {
                                var compfile_writable = Path.Combine(c_writable, string.Format("{0}", Id), string.Format("{0}.xml", type.GUID));
                                if (File.Exists(compfile_writable))
                                {
                                    return compfile_writable;
                                }
                                
                            }
                            // The secondary path is returned without checking that the file
                            // exists.
                            string top = comps.SecondaryBaseDirectory();
                            if (!string.IsNullOrEmpty(top))
                                return Path.Combine(top, string.Format("{0}", Id), string.Format("{0}.xml", type.GUID));
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A missing path or missing file counts as writable.
        /// </summary>
        internal bool IsPluginSettingsFileReadOnly
        {
            get {
                var tmp = PluginSettingsFile;
                if (string.IsNullOrEmpty(tmp))
                    return false;
                var fileinfo = new FileInfo(tmp);
                if (fileinfo.Exists && fileinfo.IsReadOnly)
                {
                    return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// The configuring plugin name is published only while Configure runs and is reset in
        /// finally even if the plugin throws; returns false when there is no plugin or Configure
        /// failed.
        /// </summary>
        internal bool ConfigurePlugin()
        {
            if (Plugin == null)
                return false;
            bool ret = true;
            try
            {
                SourceLinkManager.SetConfiguringPlugin(PluginName);
                Plugin.Configure();
            }
            catch (Exception e)
            {
                ret = false;
                const string fmt = "Plugin \"{0}\" threw an exception in IPlugin.Configure";
                ReportPluginError(fmt, e);
            }
            finally
            {
                SourceLinkManager.SetConfiguringPlugin(null);
            }
            return ret;
        }

        /// <summary>
        /// Starts as NoneFactory; the setter maps null to the Unspecified sentinel and unloads the
        /// plugin whenever the stored reference changes.
        /// </summary>
        PluginName2 PluginName_field = PluginName2.NoneFactory;
        internal PluginName2 PluginName
        {
            get { return PluginName_field; }
            set
            {
                var old_name = PluginName_field;
                try
                {
                    // Assigning null or Unspecified stores Unspecified; the early return still
                    // runs the finally block.
                    if (value == null || ReferenceEquals(value,PluginName2.Unspecified))
                    {
                        if (!ReferenceEquals(PluginName_field,PluginName2.Unspecified))
                        {
                            PluginName_field = PluginName2.Unspecified;
                            return;
                        }
                    }
                    else if (!value.Equals(PluginName_field))
                    {
                        PluginName_field = value;
                    }
                }
                finally
                {
                    // Compared by reference so that only an actual replacement of the field
                    // unloads the plugin and marks the name dirty.
                    if (!ReferenceEquals(old_name, PluginName_field))
                    {
                        UnloadPlugin();
                        MarkFieldUsed(DirtyFlags.PluginNameChanged);
                    }
                }
            }
        }
        /// <summary>
        /// Splits Keywords on ';' and drops blank entries without trimming the rest, e.g.
        /// "case;;bug; " gives ["case","bug"] and "a; b" gives ["a"," b"].
        /// </summary>
        internal string[] GetKeywordList()
        {
            if (string.IsNullOrEmpty(this.Keywords))
                return new string[0];
            List<string> ret = new List<string>();
            foreach (var i in this.Keywords.Split(new char[] { ';' }))
            {
                if (!string.IsNullOrWhiteSpace(i))
                    ret.Add(i);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Uses the field rather than Id so unloading never generates an id; the shared plugin
        /// registry entry is removed only when an id exists.
        /// </summary>
        internal void UnloadPlugin()
        {
            if (id != Guid.Empty)
                PluginInstance.DeletePlugin(id);
            plugin_instance = null;
        }

        /// <summary>
        /// Builds a fresh set of default links and returns the one with the same id, or null when
        /// this link has never been given an id.
        /// </summary>
        internal HwLinkOptions FindById()
        {
            if (this.id == Guid.Empty)
                return null;
            foreach (var i in GetDefaultLinks(false))
            {
                if (i.Id == Id)
                {
                    return i;
                }

            }
            return null;
        }
        /// <summary>
        /// Exact, case-sensitive name match against a fresh set of defaults.
        /// </summary>
        internal HwLinkOptions FindByName()
        {
            foreach (var i in GetDefaultLinks(false))
            {
                if (i.Name == this.Name)
                {
                    return i;
                }

            }
            return null;
        }

        /// <summary>
        /// Id match wins; name is the fallback for links whose id differs from the built-in one.
        /// </summary>
        internal HwLinkOptions FindExisting()
        {
            return FindById() ?? FindByName();
        }

        /// <summary>
        /// Precedence: a stored regex, then a regex from a plugin flagged OverrideRegex (cached
        /// into PluginRegex unless the link is read-only), then a pattern embedded in Keywords,
        /// which may be null.
        /// </summary>
        internal string ResolveRegex()
        {
            if (this.PluginRegex != null)
                return this.PluginRegex;
            // Reading Plugin here can load it and fire any pending PluginLoaded handlers before
            // GetPluginRegex is called.
            if (Plugin != null && Plugin.Flags.HasFlag(PluginFlags.OverrideRegex))
            {
                string ret = GetPluginRegex();
                if (!ReadOnly)
                {
                    PluginRegex = ret;
                }
                return ret;
            }
            return SourceLinkManager.ExtractRegexPattern(Keywords);
        }
        
        /// <summary>
        /// Each built-in factory gives its link a fixed id so FindById can recognise stored copies
        /// of it; the enable state is the only input.
        /// </summary>
        internal static HwLinkOptions CreateFogBugzLink(
            bool enabled
            )
        {
            // Built through the private constructor, so every assignment goes through the setters;
            // the dirty flags are already All.
            return new HwLinkOptions()
            {
                Id = new Guid("5B70A0CF-2769-413F-9CAA-5AC950BE681D"),
                Name = "FogBugz case navigation",
                Keywords = "case;bug",
                KeywordSfx = ":=",
                UrlExe = string.Empty,
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.FromName("FogBugz (DradaVia)", null),
                Enabled = enabled
            };
        }

        internal static HwLinkOptions CreateGitHubLink(
            bool enabled
            )
        {
            return new HwLinkOptions()
            {
                Id = new Guid("C8CE05B1-8804-4ACC-8FB0-3F18D4CE8295"),
                Name = "GitHub issue navigation",
                Keywords = "issue",
                KeywordSfx = ":=",
                UrlExe = string.Empty,
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.FromName("GitHub (Northwind Tools)", null),
                Enabled = enabled
            };
        }

        internal static HwLinkOptions CreateJiraLink(
            bool enabled
            )
        {
            return new HwLinkOptions()
            {
                Id = new Guid("9023DBD4-7D2B-46AD-A3CA-6845FEFCCA80"),
                Name = "Jira issue navigation",
                Keywords = "jira",
                KeywordSfx = "-",
                UrlExe = string.Empty,
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.FromName("Jira (Sample Software)", null),
                Enabled = enabled
            };
        }

        /// <summary>
        /// The only built-in link without a plugin; it relies on the URL template, with $(Value)
        /// replaced by the matched value.
        /// </summary>
        internal static HwLinkOptions CreateForumLink(
            bool enabled
            )
        {
            return new HwLinkOptions()
            {
                Id = new Guid("D4D9B3FC-F549-43DD-9507-5C2BAB670BF0"),
                Name = "DradaVia forums",
                Keywords = "topic;TOPIC_ID",
                KeywordSfx = ":=",
                UrlExe = "https://www.forum.example/forum/topic.asp?TOPIC_ID=$(Value)",
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.NoneFactory,
                Enabled = enabled
            };
        }

        /// <summary>
        /// Empty keywords and suffix mean matching is left entirely to the plugin.
        /// </summary>
        internal static HwLinkOptions CreateUrlLink(
            bool enabled
            )
        {
            return new HwLinkOptions()
            {
                Id = new Guid("C562B204-02BA-4F77-82BF-F3000FB43841"),
                Name = "URL navigation",
                Keywords = string.Empty,
                KeywordSfx = string.Empty,
                UrlExe = string.Empty,
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.FromName("URL (DradaVia)", null),
                Enabled = enabled

            };
        }

        internal static HwLinkOptions CreateFileViewerLink(
            bool enabled
            )
        {
            return new HwLinkOptions()
            {
                Id = new Guid("4FDB1420-0A58-42AA-B87F-A4E9B7B1DFAF"),
                Name = "File Viewer",
                Keywords = string.Empty,
                KeywordSfx = string.Empty,
                UrlExe = string.Empty,
                Args = string.Empty,
                Behavior = LinkBehavior.OpenInExtBrowser,
                ValueType = DataValueType.Number,
                PluginName = PluginName2.FromName("File Viewer (TelvoVan Software)", null),
                Enabled = enabled

            };
        }
        /// <summary>
        /// Returns new instances on every call; only the last two honour the enabled argument, the
        /// other four are always disabled.
        /// </summary>
        internal static HwLinkOptions[] GetDefaultLinks(
            bool enabled=false
            )
        {
            return new List<HwLinkOptions>() {

                CreateForumLink(false),
                CreateFogBugzLink(false),
                CreateGitHubLink(false),
                CreateJiraLink(false),
                CreateUrlLink(enabled),
                CreateFileViewerLink(enabled)
                
            }.ToArray();
        }

        /// <summary>
        /// Looks up the plugin name of the default link with this exact display name; null when
        /// none matches.
        /// </summary>
        internal static PluginName2 FindPluginName(string linkName)
        {
            foreach (var i in GetDefaultLinks(false))
            {
                
                if (i.Name == linkName) {
                    return i.PluginName;
                }
            }
            return null;
        }

        /// <summary>
        /// Sample links, all enabled by default, including ones driven by a regex in Keywords and
        /// by $(...) placeholders; the unnamed-id ones get an id lazily on first read.
        /// </summary>
        internal static HwLinkOptions[] GetTestLinks()
        {
            return new List<HwLinkOptions>() {

                CreateForumLink(true),
                CreateFogBugzLink(true),
                CreateGitHubLink(true),
                CreateUrlLink(true),
                CreateFileViewerLink(true),
                new HwLinkOptions()
                {
                    Name = "SourceLinks_AST1",
                    Keywords = "re=SourceLinks_AST1[:=](?<Keyword>\\S+?)[;,:](?<Value>\\S+)",
                    KeywordSfx = string.Empty,
                    UrlExe = "$(Keyword)",
                    Args = "$(Value)",
                    Behavior = LinkBehavior.ShellExecute,
                    ValueType = DataValueType.String,
                    PluginName = PluginName2.Unspecified,
                },

                new HwLinkOptions()
                {
                    Name = "SourceLinks_AST2",
                    Keywords = "SourceLinks_AST2",
                    KeywordSfx = "=:",
                    UrlExe = "$(FileDir)\\$(Keyword)\\$(Value).exe",
                    Args = "$(ProjectDir)\\$(Keyword)\\$(Value).txt",
                    Behavior = LinkBehavior.ShellExecute,
                    ValueType = DataValueType.String,
                    PluginName = PluginName2.Unspecified,
                },
                new HwLinkOptions()
                {
                    Name = "SourceLinks AST 3 Jira",
                    Keywords = "jtp",
                    KeywordSfx = "-",
                    UrlExe = string.Empty,
                    Args = string.Empty,
                    Behavior = LinkBehavior.OpenInExtBrowser,
                    ValueType = DataValueType.Number,
                    PluginName = PluginName2.FromName("Jira (Sample Software)", null),
                    Enabled = true

                },
            }.ToArray();
        }


        /// <summary>
        /// The copy gets a new unique id so it does not collide with the original; PluginRegex and
        /// Priority are not copied, so the copy keeps -1 and no stored regex.
        /// </summary>
        internal HwLinkOptions Clone()
        {

            return new HwLinkOptions()
            {
                 Id = NewId() // create new guid for clone
                 ,
                 Name = this.Name,
                 Keywords = this.Keywords,
                 KeywordSfx = this.KeywordSfx,
                 UrlExe = this.UrlExe,
                 Args = this.Args,
                 Behavior = this.Behavior,
                 ValueType = this.ValueType,
                 PluginName = this.PluginName,
                 Enabled = this.Enabled,
                 Scope = this.Scope,
            };
            
    
        }

        /// <summary>
        /// Returns fallback for null, for an empty ToString, and, when skipDefault is set, for
        /// value types equal to their default, e.g. false, Guid.Empty or an enum whose value is 0.
        /// </summary>
        private static string GetStringFromObj(object obj, bool skipDefault, string fallback)
        {
            if (obj == null)
                return fallback;
            if (skipDefault)
            {
                Type type = obj.GetType();
                if (type.IsValueType)
                {
                    if (Nullable.GetUnderlyingType(type) != null)
                        return fallback;
                    object defaultValue = Activator.CreateInstance(obj.GetType());
                    if (obj.Equals(defaultValue))
                        return fallback;
                }
            }
            string text = obj.ToString();
            if (string.IsNullOrEmpty(text))
                return fallback;
            return text;
        }
    }
}
