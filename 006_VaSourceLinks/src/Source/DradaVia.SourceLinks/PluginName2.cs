/*
 * Maintains a static, lock-guarded list of plugin identities, matched by GUID, factory reference
 * or name and tied lazily to an IPluginFactory. Initialize searches the default folder and the
 * semicolon-separated user paths for .slp assemblies and merges their factories into names that
 * callers asked for earlier through FromName or FromGuid, so those placeholders become real
 * entries. Lookups go through LookForPluginName, which returns an existing equal entry or appends
 * the new one, so equal names share one object. Reading Factory, Guid, Name or HasFactoryOrName
 * runs EnsureLoaded, which may start Initialize or invoke a deferred factory creator. Flags record
 * whether an entry is keyed, resolved, loaded, and whether it owns its factory for disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace DradaVia.SourceLinks
{
  [DebuggerDisplay("{DebugString}")]
  internal class PluginName2 : IEquatable<PluginName2>, IComparable<PluginName2>
  {
    #region Static stuff

    /// <summary>
    /// FromName maps this text to Unspecified, and the Name setter stores it as an empty string.
    /// </summary>
    private const string mTextCodeNone = "None"; // Must be identity for None

    /// <summary>
    /// Read without a lock at the start of Initialize and EnsureLoaded; Initialize and Clear2 write
    /// it under the Names lock.
    /// </summary>
    private static LoadState mLoadState = LoadState.NotLoaded;

    /// <summary>
    /// All three reserved entries carry NotOwned, so RemoveWhere and Clear2 never dispose their
    /// factories.
    /// </summary>
    public static readonly PluginName2 Unspecified = new PluginName2(PluginNameFlags.Resolved | PluginNameFlags.NotOwned, string.Empty, null);
    public static readonly PluginName2 NoneFactory = new PluginName2(SourceLinkManager.DefaultFactory, PluginNameFlags.NotOwned);
    public static readonly PluginName2 DebugFactory = new PluginName2(SourceLinkManager.MarkerContextFactory, PluginNameFlags.NotOwned);

    /// <summary>
    /// Sorts in place from the first non-reserved entry to the end and leaves the entries before it
    /// in order. Example: [Unspecified, NoneFactory, B, A] becomes [Unspecified, NoneFactory, A,
    /// B].
    /// </summary>
    internal static PluginName2[] SortByName(PluginName2[] pluginsName)
    {
      for (int i = 0; i < pluginsName.Length; i++)
        if (!pluginsName[i].IsReserved)
        {
          Array.Sort<PluginName2>(pluginsName, i, pluginsName.Length - i);
          break;
        }

      return pluginsName;
    }

    private static List<PluginName2> mPluginNames = null;

    /// <summary>
    /// Builds the list with the reserved entries on first read; Clear2 sets the field to null, so
    /// the next read rebuilds it.
    /// </summary>
    private static List<PluginName2> Names
    {
      get
      {
        if (mPluginNames == null)
        {
          mPluginNames = new List<PluginName2>();
          mPluginNames.Add(Unspecified);
          mPluginNames.Add(NoneFactory);

          if (SourceLinkUtil.IncludeDebugPlugins)
            mPluginNames.Add(DebugFactory);
        }

        return mPluginNames;
      }
    }

    internal static int Count { get { Initialize(); lock (Names) return Names.Count; } }

    internal enum LoadState
    {
      NotLoaded,
      Loading,
      Loaded
    }

    [Flags]
    private enum PluginNameFlags
    {
      None = 0,
      Keyed = 1,
      Resolved = 2,
      Loaded = 4,
      NotOwned = 8,
      All = 255
    }

    private static LoadState State
    {
      get { return mLoadState; }
    }

    internal static bool IsLoaded { get { return State == LoadState.Loaded; } }
    /// <summary>
    /// UsedOnly keeps entries that have both a name and a factory, plus Unspecified, which always
    /// passes. Testing HasFactoryOrName can create factories through EnsureLoaded.
    /// </summary>
    internal static PluginName2[] GetAll(bool UsedOnly = true)
    {
      Initialize();

      lock (Names)
      {
        // Getting all names from list
        if (!UsedOnly)
          return SortByName(Names.ToArray());

        // Getting valid names only
        List<PluginName2> list = new List<PluginName2>(Names.Count);

        foreach (var item in Names)
          if (item.HasFactoryOrName)
            list.Add(item);

        return SortByName(list.ToArray());
      }
    }

    /// <summary>
    /// Appends with no check for an existing equal entry, so registering one factory twice gives
    /// two entries. A supplied id overrides the GUID taken from the factory's GuidAttribute. The
    /// entry is owned, so RemoveWhere and Clear2 may dispose its factory.
    /// </summary>
    internal static void Register(IPluginFactory factory, Guid? id)
    {
      Initialize();

      lock (Names)
      {
        PluginName2 name = new PluginName2(factory, PluginNameFlags.None);

        if (id.HasValue)
          name.Guid = id.Value;

        Names.Add(name);
      }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited. A factory is disposed
    /// only when dispose is true and the entry owns it.
    /// </summary>
    internal static void RemoveWhere(Predicate<PluginName2> predicate, bool dispose = true)
    {
      if (predicate == null)
        return;

      Initialize();

      lock (Names)
      {
        for (int i = Names.Count - 1; i >= 0; i--)
        {
          var item = Names[i];

          if (predicate(item))
          {
            if (dispose && item.IsOwned)
              item.mFactory?.Dispose();

            Names.RemoveAt(i);
          }
        }
      }
    }

    /// <summary>
    /// Each entry holds the type's CreatePluginFactory delegate rather than a factory, so no
    /// factory exists until EnsureLoaded invokes it. A type whose GUID was already seen in this
    /// call is reported and skipped; types without a GUID are never checked. An exception in one
    /// assembly is logged and reported, and the other assemblies are still processed.
    /// </summary>
    internal static List<PluginName2> LoadFromAssemblies(string[] assemblies, bool showErrors = true)
    {
      List<PluginName2> pluginNames = new List<PluginName2>();

      try
      {
        Dictionary<Guid, string> factoryIds = new Dictionary<Guid, string>();

        foreach (var ass in PluginValidator.LoadValidAssemblies(assemblies, showErrors))
          try
          {
            if (ass != null && ass.Types != null)
              foreach (var factory in ass.Types)
                if (factory != null)
                {
                  // Factory Id is unique, check it
                  if (factory.TypeGuid.HasValue)
                  {
                    string errorName;

                    if (factoryIds.TryGetValue(factory.TypeGuid.Value, out errorName))
                    {
                      PluginValidator.ReportError(@"GUID used by plugin factory " + factory.TypeName + " is already used by " + errorName, ass.AssemblyPath, null);
                      continue;
                    }

                    factoryIds[factory.TypeGuid.Value] = factory.TypeName;
                  }

                  // Instantiate
                  pluginNames.Add(new PluginName2(factory.CreatePluginFactory, factory.TypeGuid, PluginNameFlags.None));
                }
          }
          catch(Exception ex)
          {
            SourceLinkUtil.LogException(ex, true);
            PluginValidator.ReportError(@"An exception occurred during initialization of plugin from assembly: """ + ass.AssemblyPath + @"""", ass.AssemblyPath, ex);
          }
      }
      catch (Exception ex) { SourceLinkUtil.LogException(ex, true); }

      return pluginNames;
    }

    /// <summary>
    /// Depth-first walk that stops as soon as callback returns true. The default folder goes first;
    /// if that does not stop, each PluginPaths entry is trimmed, environment-expanded and walked in
    /// turn. An exception inside one directory is logged and ends only that subtree, treated as no
    /// match.
    /// </summary>
    private static void SearchAssemblies(Func<string, bool> callback)
    {
      Func<string, bool> visit = null;

      visit = delegate(string dir)
      {
        try
        {
          if (!System.IO.Directory.Exists(dir))
            return false;

          if (callback(dir))
            return true;

          foreach (var subdir in System.IO.Directory.GetDirectories(dir))
            if (visit(subdir))
              return true;
        }
        catch (Exception ex)
        {
          SourceLinkUtil.LogException(ex, true);
        }

        return false;
      };

        try
        {
          // Try the default folder
          if (visit(SourceLinkUtil.SourceLinksFolder))
            return;

          // Try user defined location.
          string assembliesPath = SourceLinkUtil.PluginPaths();

          if (!string.IsNullOrWhiteSpace(assembliesPath))
          {
            string[] directories = assembliesPath.Split(new char[] { ';' });

            foreach (var directory in directories)
            {
              string path = directory.Trim();

              if (string.IsNullOrWhiteSpace(path))
                continue;

              path = Environment.ExpandEnvironmentVariables(path);
              path = path.Trim();

              if (!string.IsNullOrWhiteSpace(path) && visit(path))
                return;
            }
          }
        }
        catch (Exception ex)
        {
          SourceLinkUtil.LogException(ex, true);
        }
    }

    /// <summary>
    /// Example: Foo becomes Foo.slp. Returns the first case-insensitive file name match in search
    /// order, or null.
    /// </summary>
    internal static string FindPluginFile(string pluginFileName)
    {
      // Original plugin file name.
      string fileName = pluginFileName;

      if (!System.IO.Path.HasExtension(fileName))
        fileName += ".slp";

      string foundPath = null;

      SearchAssemblies(delegate(string dir)
      {
        foreach (var file in System.IO.Directory.GetFiles(dir, fileName))
          if (string.Compare(System.IO.Path.GetFileName(file), fileName, true) == 0)
          {
            foundPath = file;
            return true;
          }

        return false;
      });

      return foundPath;
    }

    #region Private
    private static List<PluginName2> GetReservedPlugins()
    {
      List<string> files = new List<string>();

      try
      {
        // The callback returns false so every directory is visited and every .slp file collected.
        SearchAssemblies(delegate(string dir)
        {
          files.AddRange(System.IO.Directory.GetFiles(dir, @"*.slp"));

          // Not ready with callback, get all files.
          return false;
        });

        return LoadFromAssemblies(files.ToArray(), true);
      }
      catch (Exception ex)
      {
        SourceLinkUtil.LogException(ex, true);
      }

      return new List<PluginName2>();
    }

    /// <summary>
    /// The unlocked test skips the lock once loading has begun, and the locked test stops a second
    /// thread from repeating the load. Existing entries other than Unspecified without the Loaded
    /// flag are treated as placeholders. Each loaded entry equal to a placeholder is merged into it
    /// and removed from the pending list; unmatched loaded entries are appended.
    /// </summary>
    internal static void Initialize()
    {
      if (mLoadState != LoadState.NotLoaded)
        return;

      try
      {
        lock (Names)
        {
          if (mLoadState != LoadState.NotLoaded)
            return;

          mLoadState = LoadState.Loading;

          // Collect the names that were requested before the plugins were loaded.
          List<PluginName2> userNames = new List<PluginName2>(Names.Count);

          foreach (var pluginOld in Names)
            if (pluginOld != PluginName2.Unspecified && !pluginOld.IsLoadedFlag)
              userNames.Add(pluginOld);

          foreach (var pluginNew in GetReservedPlugins())
          {
            if (userNames.Count == 0)
              Names.Add(pluginNew);
            else
            {
              bool mergeDone = false;

              for (int i = 0; i < userNames.Count; i++)
              {
                var pluginOld = userNames[i];

                // Example: a placeholder from FromName("X") has only a name, and a loaded entry
                // has only a creator and GUID. No raw field pair is shared, so Equals falls back
                // to the getters, which invoke the creator; the pair matches if the factory's Name
                // is X.
                if (pluginOld != null && pluginOld.Equals(pluginNew))
                {
                  pluginOld.Merge(pluginNew);
                  userNames.RemoveAt(i);
                  mergeDone = true;
                  break;
                }
              }

              if (!mergeDone)
                Names.Add(pluginNew);
            }
          }
        }
      }
      finally
      {
        // Runs even when loading throws, so a failed load is not retried until Clear2 resets the
        // state.
        lock (Names)
          mLoadState = LoadState.Loaded;
      }
    }

    /// <summary>
    /// Disposes only owned factories, then resets to NotLoaded and drops the list, so the next
    /// access rebuilds the reserved entries and loads again.
    /// </summary>
    internal static void Clear2()
    {
        lock (Names)
        {
          try
          {
            // Dispose all owned factories
            foreach (var pluginName in Names)
              if (pluginName.IsOwned)
                pluginName.mFactory?.Dispose();

            Names.Clear();
          }
          finally
          {
            mLoadState = LoadState.NotLoaded;
            mPluginNames = null;
          }
        }
    }

    /// <summary>
    /// A found entry is returned as it is when it is loaded, or when loading is finished and it has
    /// a name and factory; otherwise it takes in other's data through Merge. With no match, other
    /// is appended with Keyed cleared, so EnsureLoaded can later resolve it.
    /// </summary>
    private static PluginName2 LookForPluginName(PluginName2 other)
    {
      lock (Names)
      {
        foreach (var plugin in Names)
          if (other.Equals(plugin))
          {
            if (plugin.IsLoadedFlag)
              return plugin;
            else if (IsLoaded && plugin.HasFactoryOrName)
              return plugin;
            else
            {
              plugin.Merge(other);
              return plugin;
            }
          }

        other.IsKeyed = false;

        Names.Add(other);

        return other;
      }
    }
    #endregion

    /// <summary>
    /// Only a GuidAttribute declared on the type itself counts; types without it give null.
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
    /// Without a GUID, None or blank text maps to Unspecified; with a GUID, even a null name makes
    /// a lookup entry.
    /// </summary>
    internal static PluginName2 FromName(string name, Guid? guid = null)
    {
      if (!guid.HasValue)
        if (mTextCodeNone.Equals(name) || string.IsNullOrWhiteSpace(name))
          return Unspecified;

      return LookForPluginName(new PluginName2(PluginNameFlags.Keyed, name, guid));
    }

    internal static int IndexOf(PluginName2 name)
    {
      lock (Names)
      {
        int index = 0;

        foreach (var item in Names)
        {
          if (item.Equals(name))
            return index;

          index++;
        }
      }

      return -1;
    }

    internal static PluginName2 At(int index)
    {
      lock (Names)
      {
        if (index >= 0 && index < Names.Count)
          return Names[index];
      }

      return null;
    }

    internal static PluginName2 FromGuid(Guid guid)
    {
      return LookForPluginName(new PluginName2(PluginNameFlags.Keyed, guid));
    }

    internal static PluginName2 FromFactory(IPluginFactory factory)
    {
      if (factory == null)
        return Unspecified;

      return LookForPluginName(new PluginName2(factory, PluginNameFlags.None));
    }

    internal static bool IsValid(PluginName2 name)
    {
      return name != null && name.HasFactoryOrName;
    }
    #endregion

    private string mName;
    private Guid? mGuid;
    private Func<IPluginFactory> mFactoryCreator;
    private IPluginFactory mFactory;
    private PluginNameFlags mFlags;

    private PluginName2(Func<IPluginFactory> factoryCreator, Guid? guid, PluginNameFlags flags = PluginNameFlags.None)
    {
      if (factoryCreator == null)
        return;

      mFactoryCreator = factoryCreator;
      mGuid = guid;
      this.IsLoadedFlag = true;
      mFlags |= flags;
    }

    /// <summary>
    /// Resolves at once: the name is read from the factory, with errors reported, and the GUID from
    /// its GuidAttribute. Flags are OR-ed in so the Loaded and Resolved bits stay set.
    /// </summary>
    private PluginName2(IPluginFactory factory, PluginNameFlags flags = PluginNameFlags.None)
    {
      if (factory == null)
        return;

      mFactory = factory;
      mName = PluginInstance.GetFactoryName(mFactory, true);
      mGuid = GetFactoryGuid(mFactory);
      this.IsLoadedFlag = true;
      this.IsResolved = true;
      mFlags |= flags;
    }

    /// <summary>
    /// Assigns mFlags outright, so only the given flags apply; a null name with no GUID leaves
    /// every field at its default.
    /// </summary>
    private PluginName2(PluginNameFlags flags, string name, Guid? guid = null)
    {
      if (name == null && !guid.HasValue)
        return;

      mGuid = guid;
      mName = name;
      mFlags = flags;
    }

    private PluginName2(PluginNameFlags flags, Guid guid)
    {
      mGuid = guid;
      mFlags = flags;
    }

    private bool IsReserved
    {
      get { return object.ReferenceEquals(this, Unspecified) || object.ReferenceEquals(this, NoneFactory) || object.ReferenceEquals(this, DebugFactory); }
    }

    /// <summary>
    /// Keyed or resolved entries return at once. An entry with neither factory nor creator may
    /// start Initialize, and while loading is in progress it returns unresolved. The creator runs
    /// once and is then dropped, after which name and GUID are read from the factory. Resolved is
    /// set even if the creator throws, so a failing creator is not called again.
    /// </summary>
    private void EnsureLoaded()
    {
      if (this.IsResolved || this.IsKeyed)
        return;

      if (mFactory == null && mFactoryCreator == null)
      {
        LoadState state = mLoadState;

        if (state == LoadState.NotLoaded)
          Initialize();
        else if (state == LoadState.Loading)
          return;
      }

      if (mFactoryCreator != null || mFactory != null)
      {
        try
        {
          if (mFactory == null)
          {
            mFactory = mFactoryCreator?.Invoke();
            mFactoryCreator = null;
          }

          if (mFactory != null)
          {
            mName = PluginInstance.GetFactoryName(mFactory, true);
            mGuid = GetFactoryGuid(mFactory);
            this.IsLoadedFlag = true;
          }
        }
        finally
        {
          this.IsResolved = true;
        }
      }
    }

    /// <summary>
    /// A loaded other replaces factory, creator, GUID and name outright; otherwise only fields that
    /// are still null are filled. Ownership is dropped when both hold the same factory and other
    /// does not own it, so RemoveWhere and Clear2 will not dispose it through this entry.
    /// </summary>
    private void Merge(PluginName2 other)
    {
      if (object.ReferenceEquals(other, this))
        return;

      if (other.IsLoadedFlag)
      {
        mFactory = other.mFactory;
        mGuid = other.mGuid;
        mFactoryCreator = other.mFactoryCreator;
        mName = other.mName;
        this.IsLoadedFlag = true;
      }
      else
      {
        mFactory = mFactory ?? other.mFactory;
        mFactoryCreator = mFactoryCreator ?? other.mFactoryCreator;
        mGuid = mGuid ?? other.mGuid;
        mName = mName ?? other.mName;
      }

      if (other.IsResolved)
        this.IsResolved = true;

      if (mFactory != null && mFactory == other.mFactory && !other.IsOwned)
        this.IsOwned = false;
    }

    /// <summary>
    /// set defaults to false, so a call with one argument clears the flag.
    /// </summary>
    private void SetFlag(PluginNameFlags flag, bool set = false)
    {
      if (set)
      {
        mFlags |= flag;
        return;
      }

      mFlags &= ~flag;
    }

    internal bool IsKeyed
    {
      get { return mFlags.HasFlag(PluginNameFlags.Keyed); }
      private set { SetFlag(PluginNameFlags.Keyed, value); }
    }

    internal bool IsResolved
    {
      get { return mFlags.HasFlag(PluginNameFlags.Resolved); }
      private set { SetFlag(PluginNameFlags.Resolved, value); }
    }

    internal bool IsLoadedFlag
    {
      get { return mFlags.HasFlag(PluginNameFlags.Loaded); }
      private set { SetFlag(PluginNameFlags.Loaded, value); }
    }

    /// <summary>
    /// Stored inverted as NotOwned, so an entry with no flags counts as owned.
    /// </summary>
    private bool IsOwned
    {
      get { return !mFlags.HasFlag(PluginNameFlags.NotOwned); }
      set { SetFlag(PluginNameFlags.NotOwned, !value); }
    }

    public IPluginFactory Factory
    {
      get
      {
        EnsureLoaded();
        return mFactory;
      }
      private set { mFactory = value; }
    }

    public Guid? Guid
    {
      get
      {
        EnsureLoaded();
        return mGuid;
      }
      private set { mGuid = value; }
    }

    public string DisplayName
    {
      get
      {
        if (string.IsNullOrWhiteSpace(this.Name))
          return mTextCodeNone;

        return this.Name;
      }
    }

    /// <summary>
    /// Before loading completes it reads raw fields only, so the debugger display does not start
    /// loading.
    /// </summary>
    private string DebugString
    {
      get
      {
        if (mLoadState != LoadState.Loaded)
          return string.Format("({0}) {1}, F: {2}, ID: {3}", mLoadState, mName == null ? "(null)" : mName, mFactory == null ? "(null)" : "OK", mGuid.HasValue ? mGuid.Value.ToString() : "(null)");

        return string.Format("{0}, F: {1}, ID: {2}", this.DisplayName, this.Factory == null ? "(null)" : "OK", this.Guid.HasValue ? this.Guid.Value.ToString() : "(null)");
      }
    }

    /// <summary>
    /// Unspecified counts as valid without a factory; any other entry needs a non-blank name and a
    /// factory, and the check may load it.
    /// </summary>
    public bool HasFactoryOrName
    {
      get
      {
        if (object.ReferenceEquals(Unspecified, this))
          return true;

        EnsureLoaded();
        return !string.IsNullOrWhiteSpace(mName) && mFactory != null;
      }
    }

    public string Name
    {
      get
      {
        EnsureLoaded();
        return mName;
      }
      private set { mName = mTextCodeNone.Equals(value) || string.IsNullOrWhiteSpace(value) ? string.Empty : value; }
    }

    /// <summary>
    /// Compares the first field pair set on both sides, in the order GUID, factory reference, name,
    /// without loading anything; two different GUIDs make entries unequal even if names match. Only
    /// when no pair is shared and loading has started do the loading getters decide. Name
    /// comparison is ordinal and case-sensitive.
    /// </summary>
    public bool Equals(PluginName2 other)
    {
      if (object.ReferenceEquals(other, this))
        return true;

      if (object.ReferenceEquals(other, null))
        return false;

      if (mGuid.HasValue && other.mGuid.HasValue)
        return mGuid.Value.Equals(other.mGuid.Value);

      if (mFactory != null && other.mFactory != null)
        return mFactory == other.mFactory;

      if (mName != null && other.mName != null)
        return string.Equals(mName, other.mName);

      if (mLoadState != LoadState.NotLoaded)
      {
        if (this.Guid.HasValue && other.Guid.HasValue)
          return this.Guid.Value.Equals(other.Guid.Value);

        if (this.Factory != null && other.Factory != null)
          return this.Factory == other.Factory;

        return this.Name != null && string.Equals(this.Name, other.Name);
      }

      return false;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as PluginName2);
    }

    /// <summary>
    /// Reading Guid and Name here may load the entry through EnsureLoaded.
    /// </summary>
    public override int GetHashCode()
    {
      if (this.Guid.HasValue)
        return this.Guid.Value.GetHashCode();

      if (this.Name != null)
        return this.Name.GetHashCode();

      return 0;
    }

    public override string ToString()
    {
      return this.DisplayName;
    }

    /// <summary>
    /// Compares names with culture-sensitive string.Compare; a null name sorts before any non-null
    /// one.
    /// </summary>
    int IComparable<PluginName2>.CompareTo(PluginName2 other)
    {
      return string.Compare(this.Name, other?.Name);
    }
  }
}
