/*
 * Keeps the process-wide list of plugin names, each a reference to a plugin factory that may not
 * be resolved yet and is known by GUID, factory object or display text. The static list starts
 * with the built-in entries and is filled by EnsureLoaded, which scans the plugin folders for .slp
 * assemblies and merges the loaded factories into names that callers registered earlier through
 * CreateFromName, FromGuid or FromFactory, so objects already held elsewhere become resolved in
 * place. Single names resolve lazily: reading Factory, Id, Text or IsUsable calls Resolve, which
 * may start loading or run a stored factory creator once. The load state moves from Idle to
 * Loading to Loaded, and Reset disposes owned factories and returns to Idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DradaVia.SourceLinks
{
    [DebuggerDisplay("{DebugString}")]
    internal class PluginName2 : IEquatable<PluginName2>, IComparable<PluginName2>
    {
        /// <summary>
        /// DisplayName shown for a name with blank text; CreateFromName maps this text to Empty.
        /// </summary>
        private const string NoneName = "None";

        /// <summary>
        /// Created lazily by Names and set back to null by Reset; its lock guards list access and
        /// load-state changes.
        /// </summary>
        private static List<PluginName2> names;
        private static LoadState loadState = LoadState.Idle;

        /// <summary>
        /// Marked resolved and not owned, so it never loads or disposes anything; IsUsable treats
        /// it as usable even though it has no factory.
        /// </summary>
        public static readonly PluginName2 Empty = new PluginName2(NameFlags.Resolved | NameFlags.NotOwned, string.Empty);
        /// <summary>
        /// The built-in factories are not owned, so RemoveWhere and Reset never dispose them.
        /// </summary>
        public static readonly PluginName2 BuiltInPrimary = new PluginName2(OptionsManager.PrimaryFactory, NameFlags.NotOwned);
        public static readonly PluginName2 BuiltInSecondary = new PluginName2(OptionsManager.SecondaryFactory, NameFlags.NotOwned);

        private string text;
        private Guid? id;
        /// <summary>
        /// Deferred factory constructor from a plugin assembly; Resolve runs it once and then
        /// clears it.
        /// </summary>
        private Func<IPluginFactory> factoryCreator;
        private IPluginFactory factory;
        private NameFlags flags;

        /// <summary>
        /// Rebuilt after Reset with Empty first and then the built-ins, so a fresh list starts with
        /// Empty at index 0. The secondary built-in is added only when debug plugins are included.
        /// </summary>
        private static List<PluginName2> Names
        {
            get
            {
                if (names == null)
                {
                    names = new List<PluginName2>();
                    names.Add(Empty);
                    names.Add(BuiltInPrimary);
                    if (LinkUtilities.IncludeDebugPlugins)
                        names.Add(BuiltInSecondary);
                }

                return names;
            }
        }

        /// <summary>
        /// Used for types found in plugin assemblies: the name is marked loaded but not resolved,
        /// so the factory is created on the first Resolve. A null creator leaves the name with no
        /// flags at all.
        /// </summary>
        private PluginName2(Func<IPluginFactory> factoryCreator, Guid? id, NameFlags flags = NameFlags.None)
        {
            if (factoryCreator == null)
                return;

            this.factoryCreator = factoryCreator;
            this.id = id;
            IsLoaded = true;
            this.flags |= flags;
        }

        /// <summary>
        /// Reads the factory's name and GUID at once, so the name is loaded and resolved on
        /// construction.
        /// </summary>
        private PluginName2(IPluginFactory factory, NameFlags flags = NameFlags.None)
        {
            if (factory == null)
                return;

            this.factory = factory;
            text = PluginInstance.GetFactoryName(this.factory, true);
            id = GetFactoryGuid(this.factory);
            IsLoaded = true;
            IsResolved = true;
            this.flags |= flags;
        }

        /// <summary>
        /// Lookup form used by CreateFromName: it holds only text and/or an id until Register or
        /// Resolve fills it. With neither text nor id, no flags are kept.
        /// </summary>
        private PluginName2(NameFlags flags, string text, Guid? id = null)
        {
            if (text == null && !id.HasValue)
                return;

            this.id = id;
            this.text = text;
            this.flags = flags;
        }

        /// <summary>
        /// Lookup form used by FromGuid, holding just the id.
        /// </summary>
        private PluginName2(NameFlags flags, Guid id)
        {
            this.id = id;
            this.flags = flags;
        }

        private bool IsBuiltIn
        {
            get
            {
                return ReferenceEquals(this, Empty) || ReferenceEquals(this, BuiltInPrimary) || ReferenceEquals(this, BuiltInSecondary);
            }
        }

        /// <summary>
        /// Fills in factory, text and id when first needed. A name with no factory or creator
        /// starts EnsureLoaded if loading has not begun, because loading may merge a factory into
        /// this very object; during loading it returns without marking itself resolved, so a later
        /// call tries again. Once a creator or factory is present, the name is marked resolved in
        /// finally even if the creator throws, so Resolve never runs a failing creator twice.
        /// Lookup-only names never resolve.
        /// </summary>
        private void Resolve()
        {
            if (IsResolved || IsLookupOnly)
                return;

            if (factory == null && factoryCreator == null)
            {
                LoadState state = loadState;
                if (state == LoadState.Idle)
                    EnsureLoaded();
                else if (state == LoadState.Loading)
                    return;
            }

            if (factoryCreator != null || factory != null)
            {
                try
                {
                    if (factory == null)
                    {
                        factory = factoryCreator?.Invoke();
                        factoryCreator = null;
                    }

                    if (factory != null)
                    {
                        text = PluginInstance.GetFactoryName(factory, true);
                        id = GetFactoryGuid(factory);
                        IsLoaded = true;
                    }
                }
                finally
                {
                    IsResolved = true;
                }
            }
        }

        /// <summary>
        /// Starts loading first, so the count includes installed plugins.
        /// </summary>
        internal static int Count
        {
            get
            {
                EnsureLoaded();
                lock (Names)
                {
                    return Names.Count;
                }
            }
        }

        private static LoadState State
        {
            get { return loadState; }
        }

        internal static bool IsReady
        {
            get { return State == LoadState.Loaded; }
        }

        /// <summary>
        /// Results go through SortValid; unusable names are dropped unless usableOnly is false. The
        /// filter reads IsUsable, which resolves each name and may create its factory.
        /// </summary>
        internal static PluginName2[] GetAll(bool usableOnly = true)
        {
            EnsureLoaded();
            lock (Names)
            {
                if (!usableOnly)
                    return SortValid(Names.ToArray());

                List<PluginName2> usable = new List<PluginName2>(Names.Count);
                foreach (PluginName2 name in Names)
                {
                    if (name.IsUsable)
                        usable.Add(name);
                }

                return SortValid(usable.ToArray());
            }
        }

        /// <summary>
        /// Adds a new entry even when an equal name is already listed; a given id overrides the
        /// GUID read from the factory.
        /// </summary>
        internal static void Add2(IPluginFactory factory, Guid? id)
        {
            EnsureLoaded();
            lock (Names)
            {
                PluginName2 name = new PluginName2(factory, NameFlags.None);
                if (id.HasValue)
                    name.Id = id.Value;

                Names.Add(name);
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries still to be checked. Owned
        /// factories are disposed, and only when dispose is true.
        /// </summary>
        internal static void RemoveWhere(Predicate<PluginName2> predicate, bool dispose = true)
        {
            if (predicate == null)
                return;

            EnsureLoaded();
            lock (Names)
            {
                for (int index = Names.Count - 1; index >= 0; index--)
                {
                    PluginName2 name = Names[index];
                    if (predicate(name))
                    {
                        if (dispose && name.IsOwned)
                            ((IDisposable)name.factory)?.Dispose();

                        Names.RemoveAt(index);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one name per type returned by the validated assemblies, each holding a deferred
        /// factory creator rather than a created factory. A type whose GUID was already taken
        /// earlier in this call is reported and skipped, so the first type keeps the GUID; types
        /// without a GUID are not checked. An exception in one assembly is logged and reported, and
        /// the remaining assemblies still load.
        /// </summary>
        internal static List<PluginName2> LoadFromAssemblies(string[] assemblyPaths, bool reportErrors = true)
        {
            List<PluginName2> result = new List<PluginName2>();
            try
            {
                Dictionary<Guid, string> factoryNames = new Dictionary<Guid, string>();
                foreach (var assembly in PluginValidator.ValidatePluginAssemblies(assemblyPaths, reportErrors))
                {
                    try
                    {
                        if (assembly != null && assembly.GetTypes() != null)
                        {
                            foreach (var type in assembly.GetTypes())
                            {
                                if (type == null)
                                    continue;

                                if (type.GetModuleVersionId().HasValue)
                                {
                                    string existingName;
                                    if (factoryNames.TryGetValue(type.GetModuleVersionId().Value, out existingName))
                                    {
                                        PluginValidator.ReportError("GUID used by plugin factory " + type.GetTypeName() + " is already used by " + existingName, assembly.GetPath(), null);
                                        continue;
                                    }

                                    factoryNames[type.GetModuleVersionId().Value] = type.GetTypeName();
                                }

                                result.Add(new PluginName2(new Func<IPluginFactory>(type.CreatePluginFactory), type.GetModuleVersionId(), NameFlags.None));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LinkUtilities.LogException(ex, true);
                        PluginValidator.ReportError("An exception occurred during initialization of plugin from assembly: \"" + assembly.GetPath() + "\"", assembly.GetPath(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }

            return result;
        }

        /// <summary>
        /// Searches depth-first through the Source Links folder and then through each entry of the
        /// semicolon-separated PluginPaths setting, trimmed and with environment variables
        /// expanded; directoryMatch returning true stops the whole search. An exception inside one
        /// directory is logged and that branch counts as no match.
        /// </summary>
        private static void SearchPluginDirectories(Func<string, bool> directoryMatch)
        {
            Func<string, bool> search = null;
            // Declared before it is assigned so the lambda can call itself for subdirectories.
            search = dir =>
            {
                try
                {
                    if (!Directory.Exists(dir))
                        return false;

                    if (directoryMatch(dir))
                        return true;

                    foreach (string subdirectory in Directory.GetDirectories(dir))
                    {
                        if (search(subdirectory))
                            return true;
                    }
                }
                catch (Exception ex)
                {
                    LinkUtilities.LogException(ex, true);
                }

                return false;
            };

            try
            {
                if (search(LinkUtilities.SourceLinksFolder))
                    return;

                string pluginPaths = LinkUtilities.PluginPaths;
                if (!string.IsNullOrWhiteSpace(pluginPaths))
                {
                    foreach (string entry in pluginPaths.Split(new char[] { ';' }))
                    {
                        string path = entry.Trim();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            path = Environment.ExpandEnvironmentVariables(path);
                            path = path.Trim();
                            if (!string.IsNullOrWhiteSpace(path) && search(path))
                                return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }
        }

        /// <summary>
        /// Appends the .slp extension when none is given, then returns the first file found whose
        /// name equals it ignoring case, or null.
        /// </summary>
        internal static string FindPluginFile(string pluginFileName)
        {
            if (!Path.HasExtension(pluginFileName))
                pluginFileName = pluginFileName + ".slp";

            string foundPath = null;
            SearchPluginDirectories(dir =>
            {
                foreach (string file in Directory.GetFiles(dir, pluginFileName))
                {
                    // A second check confirms the exact file name, ignoring case, beyond the
                    // GetFiles pattern match.
                    if (string.Compare(Path.GetFileName(file), pluginFileName, true) == 0)
                    {
                        foundPath = file;
                        return true;
                    }
                }

                return false;
            });

            return foundPath;
        }

        /// <summary>
        /// The match callback returns false, so the search visits every directory and collects all
        /// .slp files before loading them. On failure an empty list is returned.
        /// </summary>
        private static List<PluginName2> LoadInstalledPlugins()
        {
            List<string> files = new List<string>();
            try
            {
                SearchPluginDirectories(dir =>
                {
                    files.AddRange(Directory.GetFiles(dir, "*.slp"));
                    return false;
                });

                return LoadFromAssemblies(files.ToArray(), true);
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }

            return new List<PluginName2>();
        }

        /// <summary>
        /// Runs once per Reset cycle: the check without the lock skips locking once loading has
        /// started, and the check under the lock stops two threads from both loading. Names listed
        /// before loading that are not yet loaded become pending; each loaded name that equals a
        /// pending one is merged into it, and each pending name takes at most one. The rest are
        /// appended. Example: FromGuid(G) before loading, then a plugin type with GUID G loads; the
        /// existing object receives its factory creator instead of a second entry being added. The
        /// state becomes Loaded even if loading throws.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (loadState != LoadState.Idle)
                return;

            try
            {
                lock (Names)
                {
                    if (loadState != LoadState.Idle)
                        return;

                    loadState = LoadState.Loading;

                    // Empty is left out, so it never takes in a loaded plugin.
                    List<PluginName2> pending = new List<PluginName2>(Names.Count);
                    foreach (PluginName2 name in Names)
                    {
                        if (!ReferenceEquals(name, Empty) && !name.IsLoaded)
                            pending.Add(name);
                    }

                    foreach (PluginName2 loaded in LoadInstalledPlugins())
                    {
                        if (pending.Count == 0)
                        {
                            Names.Add(loaded);
                        }
                        else
                        {
                            bool merged = false;
                            for (int index = 0; index < pending.Count; index++)
                            {
                                PluginName2 candidate = pending[index];
                                if (candidate != null && candidate.Equals(loaded))
                                {
                                    candidate.Merge(loaded);
                                    pending.RemoveAt(index);
                                    merged = true;
                                    break;
                                }
                            }

                            if (!merged)
                                Names.Add(loaded);
                        }
                    }
                }
            }
            finally
            {
                lock (Names)
                {
                    loadState = LoadState.Loaded;
                }
            }
        }

        /// <summary>
        /// Only owned factories are disposed. Setting names to null makes the next access rebuild
        /// the list with the built-ins, and the Idle state lets EnsureLoaded scan the folders
        /// again.
        /// </summary>
        internal static void Reset()
        {
            lock (Names)
            {
                try
                {
                    foreach (PluginName2 name in Names)
                    {
                        if (name.IsOwned)
                            ((IDisposable)name.factory)?.Dispose();
                    }

                    Names.Clear();
                }
                finally
                {
                    loadState = LoadState.Idle;
                    names = null;
                }
            }
        }

        /// <summary>
        /// When an equal name is already listed, that entry is returned, so callers share one
        /// object per plugin. A loaded entry, or a usable one once loading has finished, is
        /// returned unchanged; otherwise the new name's details are merged into it first. An
        /// unmatched name is added and stops being lookup-only, so it can resolve later.
        /// </summary>
        private static PluginName2 Register(PluginName2 name)
        {
            lock (Names)
            {
                foreach (PluginName2 existing in Names)
                {
                    if (name.Equals(existing))
                    {
                        if (existing.IsLoaded)
                            return existing;

                        if (IsReady && existing.IsUsable)
                            return existing;

                        existing.Merge(name);
                        return existing;
                    }
                }

                name.IsLookupOnly = false;
                Names.Add(name);
                return name;
            }
        }

        /// <summary>
        /// Only an explicit GuidAttribute counts, because Type.GUID gives a generated value
        /// otherwise; types without the attribute yield null.
        /// </summary>
        internal static Guid? GetTypeGuid(Type type)
        {
            if (type != null && type.IsDefined(typeof(GuidAttribute), false))
                return type.GUID;

            return null;
        }

        internal static Guid? GetFactoryGuid(IPluginFactory factory)
        {
            return GetTypeGuid(factory?.GetType());
        }

        /// <summary>
        /// A loaded source replaces all of this name's data; a source that is not loaded only fills
        /// fields that are still null. Taking over a factory that the other name does not own makes
        /// this name not own it either, so that factory is not disposed through this name.
        /// </summary>
        private void Merge(PluginName2 other)
        {
            if (ReferenceEquals(other, this))
                return;

            if (other.IsLoaded)
            {
                factory = other.factory;
                id = other.id;
                factoryCreator = other.factoryCreator;
                text = other.text;
                IsLoaded = true;
            }
            else
            {
                factory = factory ?? other.factory;
                factoryCreator = factoryCreator ?? other.factoryCreator;
                id = id ?? other.id;
                text = text ?? other.text;
            }

            if (other.IsResolved)
                IsResolved = true;

            if (factory != null && factory == other.factory && !other.IsOwned)
                IsOwned = false;
        }

        /// <summary>
        /// The default of false clears the flag.
        /// </summary>
        private void SetFlag(NameFlags flag, bool set = false)
        {
            if (set)
            {
                flags |= flag;
                return;
            }

            flags &= ~flag;
        }

        internal bool IsLookupOnly
        {
            get { return flags.HasFlag(NameFlags.LookupOnly); }
            private set { SetFlag(NameFlags.LookupOnly, value); }
        }

        internal bool IsResolved
        {
            get { return flags.HasFlag(NameFlags.Resolved); }
            private set { SetFlag(NameFlags.Resolved, value); }
        }

        internal bool IsLoaded
        {
            get { return flags.HasFlag(NameFlags.Initialized); }
            private set { SetFlag(NameFlags.Initialized, value); }
        }

        /// <summary>
        /// Stored inverted as NotOwned, so a name built with no flags owns its factory.
        /// </summary>
        private bool IsOwned
        {
            get { return !flags.HasFlag(NameFlags.NotOwned); }
            set { SetFlag(NameFlags.NotOwned, !value); }
        }

        /// <summary>
        /// Without an id, "None" or blank text maps to Empty. Example: CreateFromName("None")
        /// returns Empty, while CreateFromName("None", g) registers a lookup name for g.
        /// </summary>
        internal static PluginName2 CreateFromName(string name, Guid? id = null)
        {
            if (!id.HasValue)
            {
                if (NoneName.Equals(name) || string.IsNullOrWhiteSpace(name))
                    return Empty;
            }

            return Register(new PluginName2(NameFlags.LookupOnly, name, id));
        }

        /// <summary>
        /// Uses Equals, so the match may be by id, factory or text, and comparing may resolve
        /// entries.
        /// </summary>
        internal static int IndexOf(PluginName2 name)
        {
            lock (Names)
            {
                int index = 0;
                foreach (PluginName2 item in Names)
                {
                    if (item.Equals(name))
                        return index;

                    index++;
                }
            }

            return -1;
        }

        internal static PluginName2 GetAt(int index)
        {
            lock (Names)
            {
                if (index >= 0 && index < Names.Count)
                    return Names[index];
            }

            return null;
        }

        internal static PluginName2 FromGuid(Guid id)
        {
            return Register(new PluginName2(NameFlags.LookupOnly, id));
        }

        /// <summary>
        /// A null factory maps to Empty.
        /// </summary>
        internal static PluginName2 FromFactory(IPluginFactory factory)
        {
            if (factory == null)
                return Empty;

            return Register(new PluginName2(factory, NameFlags.None));
        }

        internal static bool IsValid(PluginName2 name)
        {
            return name != null && name.IsUsable;
        }

        public IPluginFactory Factory
        {
            get
            {
                Resolve();
                return factory;
            }
        }

        public Guid? Id
        {
            get
            {
                Resolve();
                return id;
            }
            private set { id = value; }
        }

        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Text))
                    return NoneName;

                return Text;
            }
        }

        /// <summary>
        /// Until loading is complete it reads the raw fields, so the debugger view never starts
        /// Resolve or loading.
        /// </summary>
        private string DebugString
        {
            get
            {
                if (loadState != LoadState.Loaded)
                    return string.Format("({0}) {1}, F: {2}, ID: {3}", loadState, text == null ? "(null)" : text, factory == null ? "(null)" : "OK", id.HasValue ? id.Value.ToString() : "(null)");

                return string.Format("{0}, F: {1}, ID: {2}", DisplayName, Factory == null ? "(null)" : "OK", Id.HasValue ? Id.Value.ToString() : "(null)");
            }
        }

        /// <summary>
        /// Empty counts as usable; any other name needs both text and a factory after resolving.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                if (ReferenceEquals(Empty, this))
                    return true;

                Resolve();
                return !string.IsNullOrWhiteSpace(text) && factory != null;
            }
        }

        public string Text
        {
            get
            {
                Resolve();
                return text;
            }
        }

        /// <summary>
        /// Compares the first kind of data both sides hold: id, then factory reference, then text.
        /// Only when the raw fields give no answer and loading has begun does it read the resolving
        /// accessors; before that such pairs are unequal. Example: a name holding only text "A" and
        /// a name holding only a creator and GUID share no field, so after loading starts, Text
        /// runs the creator and the two texts are compared.
        /// </summary>
        public bool Equals(PluginName2 other)
        {
            if (ReferenceEquals(other, this))
                return true;

            if (other == null)
                return false;

            if (id.HasValue && other.id.HasValue)
                return id.Value.Equals(other.id.Value);

            if (factory != null && other.factory != null)
                return factory == other.factory;

            if (text != null && other.text != null)
                return string.Equals(text, other.text);

            if (loadState != LoadState.Idle)
            {
                if (Id.HasValue && other.Id.HasValue)
                    return Id.Value.Equals(other.Id.Value);

                if (Factory != null && other.Factory != null)
                    return Factory == other.Factory;

                return Text != null && string.Equals(Text, other.Text);
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PluginName2);
        }

        /// <summary>
        /// Hashes Id, else Text, else zero; both accessors resolve the name.
        /// </summary>
        public override int GetHashCode()
        {
            if (Id.HasValue)
                return Id.Value.GetHashCode();

            if (Text != null)
                return Text.GetHashCode();

            return 0;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Orders by Text, which resolves both names; a null other is compared as a null string.
        /// </summary>
        int IComparable<PluginName2>.CompareTo(PluginName2 other)
        {
            return string.Compare(Text, other?.Text);
        }

        /// <summary>
        /// Keeps the leading run of built-in names in place and sorts the array in place by Text
        /// from the first entry that is not built in. Example: [Empty, Primary, "b", "a"] becomes
        /// [Empty, Primary, "a", "b"].
        /// </summary>
        internal static PluginName2[] SortValid(PluginName2[] items)
        {
            for (int index = 0; index < items.Length; index++)
            {
                if (!items[index].IsBuiltIn)
                {
                    Array.Sort(items, index, items.Length - index);
                    break;
                }
            }

            return items;
        }

        internal enum LoadState
        {
            Idle = 0,
            Loading = 1,
            Loaded = 2,
        }

        /// <summary>
        /// Initialized backs IsLoaded, and NotOwned is the inverse of IsOwned.
        /// </summary>
        [Flags]
        private enum NameFlags
        {
            None = 0,
            LookupOnly = 1,
            Resolved = 2,
            Initialized = 4,
            NotOwned = 8,
            All = 255,
        }
    }
}
