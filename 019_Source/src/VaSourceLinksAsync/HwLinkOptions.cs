/*
 * Holds the settings of one source hyperlink rule (keywords or a regex, the URL or program and its
 * arguments, launch behavior, value type, scope and the plugin that may handle it) and moves them
 * to and from settings stores keyed by LinkSettings. LoadSettings reads most values through
 * SetSettingValue and the property setters. SaveSettings writes every value GetSettingValue
 * yields, and both finish by clearing the per-setting dirty bits that each setter raises on a real
 * change. The plugin is created lazily by the Plugin property, which also runs one-shot handlers
 * queued during loading to refresh a stale stored regex. A static, locked list of link ids keeps
 * generated ids unique, and static factories build the fixed-id built-in links that FindById and
 * FindByName search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
   /// <summary>
   /// Options for a single hyperlink.
   /// </summary>
   [System.Diagnostics.DebuggerDisplay("{Name}, {Id}")]
   public sealed class HwLinkOptions
   {
      /// <summary>
      /// Indicates how to execute the url.
      /// </summary>
      public enum LinkBehavior
      {
         /// <summary>
         /// Invalid / unset behavior.
         /// </summary>
         None = -1,
         /// <summary>
         /// Launch an external web browser.
         /// </summary>
         OpenInExtBrowser = 0,
         /// <summary>
         /// Launch VA's builtin browser.
         /// </summary>
         OpenInIntBrowser = 1,
         /// <summary>
         /// Shell execute the url / exe.
         /// </summary>
         ShellExecute = 2
      }

      /// <summary>
      /// Indicate the type of data represented by a hyperlink.
      /// </summary>
      public enum DataValueType
      {
         /// <summary>
         /// Use when the value is always a number or Guid (e.g. an issue number or UID).
         /// "String" values will be parsed for the number.
         /// </summary>
         Number,
         /// <summary>
         /// Use when some string values are to be extracted from the taraget hyperlink.
         /// </summary>
         String,
      }

      /// <summary>
      /// The scope of a link, i.e. how it is saved in settings xml: either in the users standard
      /// settings or in a solution's settings directory.
      /// </summary>
      public enum LinkScope
      {
         /// <summary>
         /// A link that belongs to private user settings (not shared within a solution).
         /// </summary>
         PrivateUser,
         /// <summary>
         /// A link that is stored in the solution's sourcelinks settings file.
         /// Note that sourcelinks settings file can be controlled by source control,
         /// and what is stored here is shared across all users.
         /// </summary>
         SolutionShared,
      }

      /// <summary>
      /// One bit per setting. Each property setter ORs in its own bit only when the value really
      /// changes, and IsDirty tests against AllFlags, so any single bit makes the link dirty.
      /// </summary>
      internal enum LinkDirtyFlags
      {
         None2 = 0,
         Enabled2 = 1 << 0,
         Scope2 = 1 << 1,
         Name2 = 1 << 2,
         PluginRegex2 = 1 << 3,
         Keywords2 = 1 << 4,
         KeywordSfx2 = 1 << 5,
         UrlExe2 = 1 << 6,
         Args2 = 1 << 7,
         Behavior2 = 1 << 8,
         ValueType2 = 1 << 9,
         PluginName2 = 1 << 10,
         AllChanges = 0xfffe,
         AllFlags = 0xffff
      }

      /// <summary>
      /// Cached regex produced by the plugin. It stays null when the setter rejects a value, or
      /// when loading finds the stored regex unusable.
      /// </summary>
      private string _PluginRegex;
      private LinkBehavior _Behaviour;
      private DataValueType _DataValueType;
      private LinkScope _Scope;
      private IPlugin _Plugin;
      private bool _Enabled = true;
      /// <summary>
      /// Starts with every bit set, so a link built by a constructor, factory or Clone reports
      /// IsDirty until it is loaded or saved.
      /// </summary>
      private LinkDirtyFlags _Dirty = LinkDirtyFlags.AllFlags;
      private string _Name = string.Empty;
      private string _Keywords = string.Empty;
      private string _KeywordSfx = string.Empty;
      private string _UrlExe = string.Empty;
      private string _Args = string.Empty;
      /// <summary>
      /// Default for a new link. The PluginName setter maps null to PluginName2.Empty, never back
      /// to this value.
      /// </summary>
      private PluginName2 _PluginName = PluginName2.BuiltInPrimary;
      /// <summary>
      /// Guid.Empty means no id yet. The Id getter replaces it with a fresh registered id on first
      /// read, so FindById and ReleasePlugin test this field directly to avoid triggering that.
      /// </summary>
      private Guid _Id = Guid.Empty;
      /// <summary>
      /// Stays -1 unless the public constructor or LoadSettings sets it, so factory-built and
      /// cloned links keep -1.
      /// </summary>
      private int _Priority = -1;

      /// <summary>
      /// Used by the object initializers in the factories, the sample list and Clone. Every field
      /// keeps its declared default until the initializer's setters run.
      /// </summary>
      private HwLinkOptions() { }
      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="id">Initial id for the new link options.</param>
      /// <param name="default_priority">Initial priority for the new link options.</param>
      public HwLinkOptions(Guid id, int default_priority)
      {
         // Assigning through the Id setter adds the id to the shared list, so CreateNewId will not
         // hand it out later.
         Id = id;
         Priority = default_priority;
      }

      internal HwLinkOptions(ISettingsSource<LinkSettings> file_links, LinkScope scope)
      {
         // Scope is set before loading because no LinkSettings case in SetSettingValue assigns it.
         // The Scope bit raised here is cleared when LoadSettings finishes, unless file_links is
         // null and LoadSettings returns early.
         Scope = scope;
         LoadSettings(file_links);
      }

      internal void LoadFromRegistryKey(string keyName)
      {
         string path = LinkUtilities.SourceLinksRegistryPath() + @"\" + keyName;
         SaveSettings(new RegistrySettingsStore(path), true);
      }

      internal void LoadFromSolution(LinkCollection connection)
      {
         SaveSettings(connection.CreateLinkFromOptions(this), true);
      }

      internal void ClearDirtyFlags()
      {
         _Dirty = LinkDirtyFlags.None2;
      }

      /// <summary>
      /// Writes one value per LinkSettings member, each taken from GetSettingValue, through a
      /// single writer that is disposed before the dirty bits are cleared. A null source returns
      /// without writing or clearing anything, so the link stays dirty.
      /// </summary>
      internal void SaveSettings(ISettingsSource<LinkSettings> file_links, bool clear_dirty = true)
      {
         if (file_links == null)
         {
            return;
         }

         using (var writer = file_links.CreateWriter())
         {
            foreach (LinkSettings e in Enum.GetValues(typeof(LinkSettings)))
            {
               // Values go in as objects, so null results are handed to the writer as null.
               // Examples are ValueType when Keywords parses as a regex, and PluginDateTime when
               // no plugin is loaded.
               writer.WriteValue<object>(e, GetSettingValue(e));
            }
         }
         if (clear_dirty)
         {
            ClearDirtyFlags();
         }
      }

      /// <summary>
      /// Decides whether this link may be written to the given store. The store must be non-null, a
      /// file store cannot take a solution-shared link, a registry store cannot take a private-user
      /// link, and read-only settings take neither. Example: a PrivateUser link and a writable file
      /// store pass every check and yield true.
      /// </summary>
      internal bool CanSaveTo(ISettingsSource<LinkSettings> file_links)
      {
         if (file_links == null)
         {
            return false;
         }

         // Cannot write solution links to a file settings store
         if (file_links is IFileSettings && Scope == LinkScope.SolutionShared)
         {
            return false;
         }

         // Cannot write private user links to the registry store
         if (file_links is RegistrySettingsStore && Scope == LinkScope.PrivateUser)
         {
            return false;
         }

         // Read-only settings cannot be written
         if (file_links is SettingsSources.ReadOnlySettings)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Collects one-shot handlers queued by LoadSettings. The Plugin getter detaches and runs
      /// them on the first successful plugin load.
      /// </summary>
      private event Action<IPlugin> PluginLoaded;

      /// <summary>
      /// Priority is taken first from the source. Id, PluginName and PluginRegex are read directly
      /// because each needs special handling. PluginId and PluginDateTime are skipped in their own
      /// turn since they are read alongside PluginName and PluginRegex, and every other member goes
      /// through SetSettingValue. A null source leaves the object and its dirty bits unchanged.
      /// </summary>
      internal void LoadSettings(ISettingsSource<LinkSettings> file_links)
      {
         if (file_links == null)
         {
            return;
         }

         Priority = file_links.Priority();

         using (ISettingsReader<LinkSettings> reader = file_links.CreateReader())
         {
            foreach(LinkSettings e in Enum.GetValues(typeof(LinkSettings)))
            {
               if(e == LinkSettings.Id)
               {
                  // An Id that is absent or unparseable is ignored. The object keeps whatever id
                  // it already has, or generates one on first read.
                  Guid? optionalGuid = LinkUtilities.ParseGuid(reader.ReadValue<string>(LinkSettings.Id, null));
                  if (optionalGuid != null)
                  {
                     Id = (Guid)optionalGuid;
                  }
                  continue;
               }

               switch(e)
               {
                  // Skipping these also keeps them away from SetSettingValue, where PluginId would
                  // replace the plugin chosen from the name.
                  case LinkSettings.PluginId: continue;
                  case LinkSettings.PluginDateTime: continue;
               }

               // Must handle PluginName and PluginId together
               if(e == LinkSettings.PluginName)
               {
                  string name = reader.ReadValue<string>(LinkSettings.PluginName, string.Empty);
                  string id = reader.ReadValue<string>(LinkSettings.PluginId, null);
                  // The id is passed as a nullable Guid, which is null when PluginId is missing or
                  // does not parse.
                  PluginName = PluginName2.CreateFromName(name, LinkUtilities.ParseGuid(id));
                  continue;
               }

               // Check if the PluginRegex needs to be recalculated (because the plugin has been updated since
               // the PluginRegex was stored)
               if (e == LinkSettings.PluginRegex)
               {
                  // A missing regex is simply skipped, leaving PluginRegex as it was; for a fresh
                  // link that is null.
                  string regex_stored = reader.ReadValue<string>(LinkSettings.PluginRegex, null);
                  if(regex_stored != null)
                  {
                     PluginTimestamp regex_creation_date = PluginTimestamp.Parse(reader.ReadValue<string>(LinkSettings.PluginDateTime, null));
                     // A stored regex is accepted only when the PluginDateTime saved beside it
                     // parses to a timestamp that IsValid accepts. Otherwise the stored text is
                     // dropped and PluginRegex keeps its current value.
                     if(regex_creation_date != null && regex_creation_date.IsValid())
                     {
                        PluginRegex = regex_stored;
                     }
                     else
                     {
                        // Link options need saving, so try to configure an event handler
                        bool OkToWrite = true;
                        // If possible determine if file is read-only
                        try
                        {
                           ISettingsSource<LinkSettings> sf_links = file_links;
                           // The deferred write is blocked when a file-backed source points to an
                           // existing read-only file, or when checking throws. Sources that are
                           // not file-backed are treated as writable.
                           if (sf_links is IFileSettings lcsf_links_file)
                           {
                              FileInfo finfo = new FileInfo(lcsf_links_file.FilePath());
                              if (finfo.Exists && finfo.IsReadOnly)
                              {
                                 OkToWrite = false;
                              }
                           }
                        }
                        catch (Exception)
                        {
                           OkToWrite = false;
                        }

                        if (OkToWrite)
                        {
                           // Queues a handler for the first successful plugin load. If that plugin
                           // declares PluginFlags.PluginRegex, the regex is regenerated through
                           // GetRegex and written back to this same source with the plugin's
                           // timestamp, so the next load finds a valid pair. The lambda captures
                           // file_links, keeping that source referenced until the handler runs,
                           // and any exception from the refresh is swallowed.
                           PluginLoaded += target_plugin =>
                           {
                              try
                              {
                                 if (target_plugin != null && target_plugin.Flags.HasFlag(PluginFlags.PluginRegex))
                                 {
                                    // GetRegex reads the Plugin property, which at this point
                                    // already holds target_plugin. No second load or handler run
                                    // happens.
                                    PluginRegex = GetRegex();
                                    string dateString = PluginTimestamp.GetPluginDate(target_plugin).ToString();
                                    using (ISettingsWriter<LinkSettings> writer = file_links.CreateWriter())
                                    {
                                       writer.WriteValue<string>(LinkSettings.PluginRegex, PluginRegex);
                                       writer.WriteValue<string>(LinkSettings.PluginDateTime, dateString);
                                    }
                                 }
                              }
                              catch
                              {
                                 // Must be a read-only file
                              }
                           };
                        }
                     }
                  }
                  continue;
               }

               // A missing value arrives as null and SetSettingValue converts it. Text settings
               // become empty strings, Enabled becomes false and Behavior becomes
               // OpenInExtBrowser.
               string stringValue = reader.ReadValue<string>(e, null);
               SetSettingValue(e, stringValue);
            }
         }

         // The setters above raise dirty bits while loading. Clearing them here makes a freshly
         // loaded link count as unchanged.
         _Dirty = LinkDirtyFlags.None2;
      }

      /// <summary>
      /// Returns the setting as text through FlatString, giving A_1 when the value is null, empty
      /// or equal to its type's default. Example: Enabled false, Behavior OpenInExtBrowser (numeric
      /// 0) and ValueType Number all come back as A_1.
      /// </summary>
      internal string GetSettingText(LinkSettings A_0, string A_1 = null)
      {
         return FlatString(GetSettingValue(A_0), true, A_1);
      }

      /// <summary>
      /// Maps each LinkSettings member to the current value as a boxed object, and unknown members
      /// give null. PluginName and PluginId are both derived from the same PluginName2.
      /// </summary>
      internal object GetSettingValue(LinkSettings A_0)
      {
         switch (A_0)
         {
            case LinkSettings.Enabled: return Enabled;
            case LinkSettings.PluginRegex: return PluginRegex;
            case LinkSettings.Keywords: return Keywords;
            case LinkSettings.KeywordSfx:
               // KeywordSfx and ValueType apply only when AstHost.TryParseAsRe returns null for
               // Keywords. When it returns a result, KeywordSfx reports an empty string and
               // ValueType reports null.
               return AstHost.TryParseAsRe(Keywords) == null ? KeywordSfx : string.Empty;
            case LinkSettings.ValueType:
               return AstHost.TryParseAsRe(Keywords) == null ? (object)ValueType : null;
            case LinkSettings.Name: return Name;
            case LinkSettings.UrlExe: return UrlExe;
            case LinkSettings.Args: return Args;
            case LinkSettings.Behavior: return Behavior;
            case LinkSettings.PluginName: return PluginName?.Text();
            // Reported only when a plugin is already cached and a regex is set. IsPluginLoaded is
            // checked first, so saving never forces a plugin load here.
            case LinkSettings.PluginDateTime: return IsPluginLoaded && PluginRegex != null ? PluginTimestamp.GetPluginDate(Plugin)?.ToString() : null;
            case LinkSettings.PluginId: return PluginName?.Id()?.ToString("D");
            // Reading Id generates and registers an id if none was set, so this never yields
            // Guid.Empty.
            case LinkSettings.Id: return Id;
            default: break;
         }
         return null;
      }

      // Keep track of all known link ids to avoid collisions.
      static List<Guid> _AllLinkIds = new List<Guid>();
      /// <summary>
      /// Draws random Guids until one is not yet in the shared list, then records it. All of this
      /// happens under the list's lock, so two threads cannot claim the same id. Contains is a
      /// linear scan, so the cost grows with the number of registered ids.
      /// </summary>
      internal static Guid CreateNewId()
      {
         Guid result = Guid.NewGuid();
         lock (_AllLinkIds)
         {
            while (_AllLinkIds.Contains(result))
            {
               result = Guid.NewGuid();
            }
            _AllLinkIds.Add(result);
         }
         return result;
      }

      internal static bool IsIdRegistered(Guid link_id)
      {
         lock (_AllLinkIds)
         {
            return _AllLinkIds.Contains(link_id);
         }
      }

      /// <summary>
      /// Unlike CreateNewId, this adds an id without requiring it to be free. Registering an id
      /// that is already listed does nothing.
      /// </summary>
      internal static void RegisterId(Guid link_id)
      {
         lock (_AllLinkIds)
         {
            if (!_AllLinkIds.Contains(link_id))
            {
               _AllLinkIds.Add(link_id);
            }
         }
      }

      /// <summary>
      /// Convert an XML object to boolean.
      /// Used when loading settings from an XML file.
      /// </summary>
      /// <returns>
      /// The converted XML object (or "false" if there was a problem parsing it).
      /// </returns>
      static bool FromXmlObject(object A_0)
      {
         try
         {
            bool xb;
            // Tries, in order: an actual bool; the first element of an array, as text; a string
            // parsed as a bool, or as an integer where non-zero is true; and finally
            // Convert.ToBoolean. Examples: "True" gives true, "0" gives false and "5" gives true.
            // Null reaches Convert.ToBoolean, which returns false.
            if (A_0 is bool)                  // handles any actual data type that is boolean
            {
               xb = (bool)A_0;
               return xb;
            }

            var xmlArray = A_0 as Array;
            if (xmlArray != null && xmlArray.Length > 0)
            {
               // An empty array skips this step. Convert.ToBoolean then receives the array itself,
               // which throws and ends in the logged false result.
               A_0 = xmlArray.GetValue(0).ToString();
            }

            var xmlString = A_0 as string;
            if (xmlString != null)
            {
               if (bool.TryParse(xmlString, out xb))
                  return xb;
               if (int.TryParse(xmlString, out int result))
                  return result != 0;
               //
               // Some other string
               //
            }

            return Convert.ToBoolean(A_0);
         }
         catch (Exception e)
         {
            // Strings such as "yes" make Convert.ToBoolean throw. They land here, are logged, and
            // the method returns false.
            LinkUtilities.LogException(e, true);
         }
         return false;
      }

      /// <summary>
      /// Convert an XML object to an automatic variable.
      /// Used when loading settings from an XML file.
      /// </summary>
      /// <returns>
      /// The converted XML object (or the default value of the enum if there was a problem parsing it).
      /// </returns>
      static T FromXmlObject<T>(object A_0) where T : struct
      {
         try
         {
            // Tries, in order: a value already of type T; then the first byte of a non-empty byte
            // array, read as text; then any other value's ToString, parsed as a member name or
            // number. Example: byte 2 becomes "2", which is ShellExecute for LinkBehavior. Numeric
            // text parses even when no member has that value.
            if (A_0 is T typeText1)
            {
               return typeText1;
            }

            if (A_0 is byte[] byteArray && byteArray.Length > 0 && Enum.TryParse(byteArray[0].ToString(), out T StructTTwo))
            {
              return StructTTwo;
            }

            if (Enum.TryParse(A_0 != null ? A_0.ToString() : null, out T BYt3))
            {
              return BYt3;
            }
         }
         catch (Exception e)
         {
            LinkUtilities.LogException(e, true);
         }
         // Null or unparseable input ends here. For LinkBehavior the default is OpenInExtBrowser,
         // not None.
         return default(T);
      }

      /// <summary>
      /// Applies one setting from a loosely typed value. It returns true when the key is handled
      /// and the value accepted, and false when the key has no case here or the value has an
      /// unusable type.
      /// </summary>
      internal bool SetSettingValue(LinkSettings A_0, object A_1)
      {
         switch (A_0)
         {
            case LinkSettings.Enabled: Enabled = FromXmlObject(A_1); return true;
            case LinkSettings.Name: Name = Convert.ToString(A_1); return true;
            case LinkSettings.Keywords: Keywords = Convert.ToString(A_1); return true;
            case LinkSettings.KeywordSfx: KeywordSfx = Convert.ToString(A_1); return true;
            case LinkSettings.UrlExe: UrlExe = Convert.ToString(A_1); return true;
            case LinkSettings.Args: Args = Convert.ToString(A_1); return true;
            // Behavior and ValueType both go through the generic converter, so unparseable input
            // silently becomes their zero member rather than failing.
            case LinkSettings.Behavior: Behavior = FromXmlObject<LinkBehavior>(A_1); return true;
            case LinkSettings.ValueType: ValueType = FromXmlObject<DataValueType>(A_1); return true;
            case LinkSettings.PluginName: // intentional fallthrough
            case LinkSettings.PluginId:
            {
                  // PluginName and PluginId are really the same thing, this is just convenience API to allow getting
                  // and setting the plugin using just one of the two (PluginName will find/set plugin based on id
                  // if the id is a Guid).

               PluginName2 pi = A_1 as PluginName2;
               if (pi != null)
               {
                  PluginName = pi;
               }
               else if (A_1 is Guid)
               {
                  Guid id = (Guid)A_1;
                  PluginName = PluginName2.FromGuid(id);
               }
               else if (A_1 is string)
               {
                  string s = A_1 as string;
                  // A string that parses as a Guid is treated as a plugin id; any other string is
                  // treated as a plugin name.
                  Guid? id = LinkUtilities.ParseGuid(s);
                  if (id != null)
                  {
                     PluginName = PluginName2.FromGuid((Guid)id);
                  }
                  else
                  {
                     PluginName = PluginName2.CreateFromName(s, null);
                  }
               }
               else if (A_1 is Tuple<string, Guid>)
               {
                  Tuple<string, Guid> t2 = A_1 as Tuple<string, Guid>;
                  PluginName = PluginName2.CreateFromName(t2.Item1, t2.Item2);
               }
               //
               // Some other type passed in
               //
               else
               {
                  // Null or any other type leaves the plugin unchanged and reports failure.
                  return false;
               }
               return true;
            }
            case LinkSettings.PluginRegex: PluginRegex = Convert.ToString(A_1); return true;
            // Accepts a Guid or Guid text. Anything else returns false and keeps the current id.
            case LinkSettings.Id:
               Guid id_new;
               if (A_1 is Guid)
               {
                  id_new = (Guid)A_1;
                  Id = id_new;
                  return true;
               }

               if (A_1 is string id_text && Guid.TryParse(id_text, out id_new))
               {
                  Id = id_new;
                  return true;
               }

               return false;

            // Accepted but ignored. The timestamp is derived from the loaded plugin in
            // GetSettingValue and is not stored on this object.
            case LinkSettings.PluginDateTime: return true;
         }

         return false;
      }

      internal int Priority
      {
         get
         {
            return _Priority;
         }
         private set 
         {
            _Priority = value;
         }
      }

      internal bool IsPluginSupported
      {
         get
         {
            return PluginName2.IsValid(PluginName);
         }
      }

      /// <summary>
      /// Checks the cache without loading anything, unlike the Plugin property.
      /// </summary>
      internal bool IsPluginLoaded
      {
         get { return _Plugin != null; }
      }

      /// <summary>
      /// Loads the plugin from PluginInstance using Id and PluginName and caches it; reading Id
      /// here may generate an id. A null result is not cached, so each later read tries again. On
      /// the first successful load the queued handlers are detached before they are invoked, so
      /// they run once and any Plugin read inside them returns the cache.
      /// </summary>
      internal IPlugin Plugin
      {
         get
         {
            AstHost.AssertIsMainThread();

            if (_Plugin != null)
            {
               return _Plugin;
            }

            _Plugin = PluginInstance.GetPlugin(Id, PluginName);
            if (PluginName != PluginName2.Empty)
            {
               AstHost.VerifyMainThread();
            }

            //
            // Successfully loaded the plugin for the first time
            //
            if (_Plugin != null)
            {
               Action<IPlugin> handlers = PluginLoaded;
               if (handlers != null)
               {
                  PluginLoaded = null;
                  handlers(_Plugin);
               }
            }

            return _Plugin;
         }
      }

      internal bool IsIdSpecified
      {
         get
         {
            return _Id != Guid.Empty;
         }
      }

      internal LinkScope Scope
      {
         get
         {
            return _Scope;
         }
         set
         {
            if(_Scope != value)
            {
               // Only a real change raises the Scope bit. The same compare-then-mark pattern is
               // used by every property setter below.
               _Scope = value;
               _SetDirtyFlag(LinkDirtyFlags.Scope2);
            }
         }
      }

      /// <summary>
      /// True only for a solution-shared link whose link file the solution settings can locate and
      /// which exists with the read-only attribute. Private links, missing paths and missing files
      /// all give false. GetEffectiveRegex relies on this to decide whether to cache a generated
      /// regex.
      /// </summary>
      internal bool ReadOnly
      {
         get
         {
            if (Scope == LinkScope.SolutionShared)
            {
               string path_to_settings = AstHost.SolutionExtension?.SolutionLinkSettings?.GetLinkFilePath(Id);
               if (path_to_settings != null)
               {
                  var fi = new FileInfo(path_to_settings);
                  return fi.Exists && fi.IsReadOnly;
               }
            }

            return false;
         }
      }

      /// <summary>
      /// Reading an unset id stores a newly generated, registered one, so even a read changes the
      /// object. The setter registers its value without a collision check, so fixed ids such as
      /// those of the built-in links repeat across instances.
      /// </summary>
      internal Guid Id
      {
         get
         {
            if (!IsIdSpecified)
            {
               _Id = CreateNewId();
            }
            return _Id;
         }
         private set
         {
            lock (_AllLinkIds)
            {
               if (!_AllLinkIds.Contains(value))
               {
                  _AllLinkIds.Add(value);
               }
            }
            _Id = value;
         }
      }

      private void _SetDirtyFlag(LinkDirtyFlags A_0)
      {
         if (!_Dirty.HasFlag(A_0))
         {
            _Dirty |= A_0;
         }
      }

      internal bool IsDirty
      {
         get
         {
            return IsMarked(LinkDirtyFlags.AllFlags);
         }
      }

      /// <summary>
      /// True when any of the given bits is set, so passing several bits asks whether any of them
      /// changed.
      /// </summary>
      internal bool IsMarked(LinkDirtyFlags A_0)
      {
         return (_Dirty & A_0) != 0;
      }

      internal bool Enabled
      {
         get
         {
            return _Enabled;
         }
         set
         {
            // Disabling also releases the plugin, so it is loaded again through Plugin on the next
            // use.
            if (_Enabled != value)
            {
               _Enabled = value;
               if(!_Enabled)
               {
                  ReleasePlugin();
               }
               _SetDirtyFlag(LinkDirtyFlags.Enabled2);
            }
         }
      }

      internal string Name
      {
         get
         {
            return _Name;
         }
         set
         {
            // string.Equals treats null and empty as different, so switching between them marks
            // the setting dirty.
            if(!string.Equals(_Name, value))
            {
               _Name = value;
               _SetDirtyFlag(LinkDirtyFlags.Name2);
            }
         }
      }

      internal string PluginRegex
      {
         get
         {
            return _PluginRegex;
         }
         set
         {
            if (!string.Equals(_PluginRegex, value))
            {
               // A value that AstHost.IsValidPluginRegex rejects is stored as null. The dirty bit
               // is still raised because the requested value differed from the old one.
               if (AstHost.IsValidPluginRegex(value, this))
               {
                  _PluginRegex = value;
               }
               else
               {
                  _PluginRegex = null;
               }
               _SetDirtyFlag(LinkDirtyFlags.PluginRegex2);
            }
         }
      }

      /// <summary>
      /// The Keywords for this url, which are either a regular expression or a keyword.
      /// The following regular expression groups are recognized:
      ///   (?&lt;Keyword&gt;...) -- The keyword used with UrlExe, i.e. $(KEYWORD)
      ///   (?&lt;Value&gt;...) -- The value used with UrlExe, i.e. $(Value)
      /// </summary>
      internal string Keywords
      {
         get
         {
            return _Keywords;
         }
         set
         {
            if (!string.Equals(_Keywords, value))
            {
               _Keywords = value;
               _SetDirtyFlag(LinkDirtyFlags.Keywords2);
            }
         }
      }

      /// <summary>
      /// If hyperlink Keywords is not a regular expression, then this is the Keyword suffix string
      /// that is used when creating a substring of the form "Keyword[KeywordSfx]Value".
      /// </summary>
      internal string KeywordSfx
      {
         get
         {
            return _KeywordSfx;
         }
         set
         {
            if (!string.Equals(_KeywordSfx, value))
            {
               _KeywordSfx = value;
               _SetDirtyFlag(LinkDirtyFlags.KeywordSfx2);
            }
         }
      }

      internal string UrlExe
      {
         get
         {
            return _UrlExe;
         }
         set
         {
            if (!string.Equals(_UrlExe, value))
            {
               _UrlExe = value;
               _SetDirtyFlag(LinkDirtyFlags.UrlExe2);
            }
         }
      }

      internal string Args
      {
         get
         {
            return _Args;
         }
         set
         {
            if (!string.Equals(_Args, value))
            {

               _Args = value;
               _SetDirtyFlag(LinkDirtyFlags.Args2);
            }
         }
      }

      internal LinkBehavior Behavior
      {
         get
         {
            return _Behaviour;
         }
         set
         {
            if (_Behaviour != value)
            {
               _Behaviour = value;
               _SetDirtyFlag(LinkDirtyFlags.Behavior2);
            }
         }
      }

      internal DataValueType ValueType
      {
         get
         {
            return _DataValueType;
         }
         set
         {
            if (_DataValueType != value)
            {
               _DataValueType = value;
               _SetDirtyFlag(LinkDirtyFlags.ValueType2);
            }
         }
      }

      /// <summary>
      /// Fills the {0} in error_message with the plugin name's text, or "unknown" when that is
      /// null. It passes the exception, factory, plugin and link id to PluginInstance, and reading
      /// Plugin here may load the plugin. Nothing is reported when no plugin name is set.
      /// </summary>
      internal void ReportPluginError(string error_message, Exception e)
      {
         PluginName2 plugin = PluginName;
         if (plugin != null)
         {
            PluginInstance.ReportException(string.Format(error_message, plugin.Text() ?? "unknown"), e, plugin.Factory(), Plugin, Id);
         }
      }

      /// <summary>
      /// The wrappers below share one pattern: read Plugin (loading it if needed), call into it,
      /// and turn any exception into a reported error plus a neutral result, here PluginFlags.None.
      /// </summary>
      internal PluginFlags GetPluginFlags()
      {
         if (Plugin != null)
         {
            try
            {
               return Plugin.Flags;
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.Flags";
               ReportPluginError(error_message, e);
            }
         }

         return PluginFlags.None;
      }

      /// <summary>
      /// Null means either no plugin or a plugin failure, and callers cannot tell the two apart.
      /// </summary>
      internal string GetTooltip(MarkerContext A_0)
      {
         if (Plugin != null)
         {
            try
            {
               return Plugin.GetTooltip(A_0);
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.GetTooltip";
               ReportPluginError(error_message, e);
            }
         }

         return null;
      }

      internal string GetUrl(MarkerContext A_0)
      {
         if (Plugin != null)
         {
            try
            {
               return Plugin.GetUrl(A_0);
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.GetUrl";
               ReportPluginError(error_message, e);
            }
         }

         return null;
      }

      /// <summary>
      /// Called by GetEffectiveRegex and by the deferred refresh queued in LoadSettings.
      /// </summary>
      internal string GetRegex()
      {
         if (Plugin != null)
         {
            try
            {
               return Plugin.GetRegex();
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.GetRegex";
               ReportPluginError(error_message, e);
            }
         }

         return null;
      }

      /// <summary>
      /// Exceptions are reported and swallowed, so callers get no signal that execution failed.
      /// </summary>
      internal void ExecutePlugin(MarkerContext A_0)
      {
         if (Plugin != null)
         {
            try
            {
               Plugin.Execute(A_0);
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.Execute";
               ReportPluginError(error_message, e);
            }
         }
      }

      internal void ContextExecutePlugin(MarkerContext A_0)
      {
         if (Plugin != null)
         {
            try
            {
               Plugin.ContextExecute(A_0);
            }
            catch (Exception e)
            {
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.ContextExecute";
               ReportPluginError(error_message, e);
            }
         }
      }

      /// <summary>
      /// Only solution-shared links have a per-link file. It is looked up by Id, and null comes
      /// back when there is no solution extension, no link settings or no path.
      /// </summary>
      internal string LinkSettingsFile
      {
         get
         {
            if (Scope == LinkScope.SolutionShared)
            {
               string path = AstHost.SolutionExtension?.SolutionLinkSettings?.GetLinkFilePath(Id);
               if (path != null)
               {
                  return path;
               }
            }
            return null;
         }
      }

      /// <summary>
      /// Builds the path of the plugin's own settings file, only for plugin types marked with
      /// GuidAttribute, in the form folder\&lt;link Id&gt;\&lt;plugin type Guid&gt;.xml. A link not
      /// in the solution scope uses the user workspace folder. A solution-shared link whose
      /// settings are a LinkCollection prefers the user plugin path when that exact file exists,
      /// and otherwise falls back to the shared path whether or not the file is there. Example:
      /// link id L in workspace W with plugin Guid G gives W\L\G.xml.
      /// </summary>
      internal string PluginSettingsFile
      {
         get
         {
            Type info = Plugin?.GetType();
            if (info != null && info.IsDefined(typeof(GuidAttribute), false))
            {
               if (Scope != LinkScope.SolutionShared)
               {
                  string targetPath = AstHost.GetUserWorkspaceFolder();
                  if (!string.IsNullOrEmpty(targetPath))
                  {
                     return Path.Combine(targetPath, string.Format("{0}", Id),
                        string.Format("{0}.xml", info.GUID.ToString("D")));
                  }
               }
               else if (AstHost.SolutionExtension?.SolutionLinkSettings is LinkCollection linkCollection)
               {
                  string path = linkCollection.UserPluginSettingsPath();
                  string specificProjectPath;
                  if (path != null && Directory.Exists(path))
                  {
                     string settingFile = Path.Combine(path, string.Format("{0}", Id),
                        string.Format("{0}.xml", info.GUID.ToString("D")));
                     if(File.Exists(settingFile))
                     {
                        return settingFile;
                     }
                  }
                  specificProjectPath = linkCollection.SharedPluginSettingsPath();

                  if (!string.IsNullOrEmpty(specificProjectPath))
                  {
                     return Path.Combine(specificProjectPath, string.Format("{0}", Id),
                        string.Format("{0}.xml", info.GUID.ToString("D")));
                  }
               }
            }
            return null;
         }
      }

      internal bool IsPluginSettingsFileReadOnly
      {
         get
         {
            // A missing path counts as writable; only an existing read-only file gives true.
            string path = PluginSettingsFile;

            if (string.IsNullOrEmpty(path))
            {
               return false;
            }

            FileInfo fi = new FileInfo(path);
            return (fi.Exists && fi.IsReadOnly);
         }
      }

      /// <summary>
      /// Returns true only when a plugin is available and Configure returns without throwing. The
      /// plugin name is handed to ConfigurePluginConnection for the duration of the call, and the
      /// finally block resets it to null even when Configure throws.
      /// </summary>
      internal bool ConfigurePlugin()
      {
         bool ok = false;
         if (Plugin != null)
         {
            ok = true;
            try
            {
               AstHost.ConfigurePluginConnection(PluginName);
               Plugin.Configure();
            }
            catch (Exception e)
            {
               ok = false;
               string error_message = "Plugin \"{0}\" threw an exception in IPlugin.Configure";
               ReportPluginError(error_message, e);
            }
            finally
            {
               AstHost.ConfigurePluginConnection(null);
            }
         }

         return ok;
      }

      internal PluginName2 PluginName
      {
         get
         {
            return _PluginName;
         }
         set
         {
            // Null and PluginName2.Empty are both stored as PluginName2.Empty, and a value that
            // Equals the current one is ignored. The finally block compares the field before and
            // after, so only an actual replacement releases the cached plugin and marks PluginName
            // dirty. The next Plugin read then loads the plugin for the new name.
            PluginName2 before = _PluginName;
            try
            {
               //
               // Do not expose PluginName2.Empty (avoid external code from setting this field).
               // External code should set the plugin info back to null instead.
               //
               if (value == null || value == PluginName2.Empty)
               {
                  if (_PluginName != PluginName2.Empty)
                  {
                     _PluginName = PluginName2.Empty;
                  }
               }
               else if (!value.Equals(_PluginName))
               {
                  _PluginName = value;
               }
            }
            finally
            {
               //
               // Check plugin name before and after so that this class can be externally programmed to
               // "reset" the plugin name without affecting the dirty field.
               //
               if(before != _PluginName)
               {
                  ReleasePlugin();
                  _SetDirtyFlag(LinkDirtyFlags.PluginName2);
               }
            }
         }
      }

      /// <summary>
      /// Splits Keywords on ';' and drops entries that are empty or only whitespace, without
      /// trimming the rest. Example: "case;bug" gives case and bug, "a;;b; " gives a and b, and "
      /// a" keeps its leading space.
      /// </summary>
      internal string[] GetKeywordList()
      {
         // Using ';' as a delimiter, return each keyword in the path
         if (string.IsNullOrEmpty(Keywords))
         {
            return new string[] { };
         }

         List<string> result = new List<string>();
         var keywords = Keywords.Split(new char[] { ';' });
         foreach (string s in keywords)
         {
            //
            // This allows using  ";" to separate entries.
            //
            if (!string.IsNullOrWhiteSpace(s))
            {
               result.Add(s);
            }
         }
         return result.ToArray();
      }

      /// <summary>
      /// Asks PluginInstance to drop the plugin held for this link id, when one has been assigned,
      /// and clears the cache so the next Plugin read loads it again. It reads _Id directly, so
      /// releasing never generates an id.
      /// </summary>
      internal void ReleasePlugin()
      {
         if (_Id != Guid.Empty)
         {
            PluginInstance.DeletePlugin(_Id);
         }
         _Plugin = null;
      }

      /// <summary>
      /// Looks for a built-in link matching this one, by id first and then by exact name. Each
      /// search builds a fresh default-link array.
      /// </summary>
      internal HwLinkOptions FindExistingLink()
      {
         return FindById() ?? FindByName();
      }

      internal HwLinkOptions FindById()
      {
         // Testing the field rather than Id keeps a link without an id from acquiring one just by
         // being searched for.
         if (_Id == Guid.Empty)
         {
            return null;
         }
         foreach (var entry in GetDefaultLinks(false))
         {
            if (entry.Id == Id)
            {
               return entry;
            }
         }
         return null;
      }

      internal HwLinkOptions FindByName()
      {
         foreach (var entry in GetDefaultLinks(false))
         {
            if (entry.Name == Name)
            {
               return entry;
            }
         }
         return null;
      }

      /// <summary>
      /// Picks the regex to match with, in priority order: a cached PluginRegex; then a regex
      /// generated by a plugin that declares PluginFlags.PluginRegex; then whatever TryParseAsRe
      /// yields for Keywords. A generated regex is cached in PluginRegex, which marks the link
      /// dirty, unless ReadOnly is true. In that case the regex is regenerated on every call.
      /// </summary>
      internal string GetEffectiveRegex()
      {
         if (PluginRegex != null)
         {
            return PluginRegex;
         }
         else if (Plugin != null && Plugin.Flags.HasFlag(PluginFlags.PluginRegex))
         {
            string generated_regex = GetRegex();
            if (!ReadOnly)
            {
               PluginRegex = generated_regex;
            }
            return generated_regex;
         }
         return AstHost.TryParseAsRe(Keywords);
      }

      /// <summary>
      /// Built-in links use fixed ids so a saved link and a freshly built default match in
      /// FindById. A_0 only sets Enabled, and the PluginName assignment runs before it.
      /// </summary>
      internal static HwLinkOptions CreateJiraLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("9023DBD4-7D2B-46AD-A3CA-6845FEFCCA80"),
            Name = "Jira issue navigation",
            Keywords = "jira",
            KeywordSfx = "-",
            UrlExe = string.Empty,
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.CreateFromName("Jira (DradaVia)", null),
            Enabled = A_0
         };
      }

      internal static HwLinkOptions CreateGitHubLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("C8CE05B1-8804-4ACC-8FB0-3F18D4CE8295"),
            Name = "GitHub issue navigation",
            Keywords = "issue",
            KeywordSfx = ":=",
            UrlExe = string.Empty,
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.CreateFromName("GitHub (DradaVia)", null),
            Enabled = A_0
         };
      }

      /// <summary>
      /// Keywords holds two ';'-separated keywords, which GetKeywordList returns as separate
      /// entries.
      /// </summary>
      internal static HwLinkOptions CreateFogBugzLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("5B70A0CF-2769-413F-9CAA-5AC950BE681D"),
            Name = "FogBugz case navigation",
            Keywords = "case;bug",
            KeywordSfx = ":=",
            UrlExe = string.Empty,
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.CreateFromName("FogBugz (DradaVia)", null),
            Enabled = A_0
         };
      }

      /// <summary>
      /// Uses the built-in primary plugin rather than a named one. Its UrlExe carries the $(Value)
      /// placeholder described on Keywords.
      /// </summary>
      internal static HwLinkOptions CreateForumsLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("D4D9B3FC-F549-43DD-9507-5C2BAB670BF0"),
            Name = "DradaVia forums",
            Keywords = "topic;TOPIC_ID",
            KeywordSfx = ":=",
            UrlExe = @"https://forums.example/forum/topic.asp?TOPIC_ID=$(Value)",
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.BuiltInPrimary,
            Enabled = A_0
         };
      }

      /// <summary>
      /// Keywords is empty, so GetKeywordList returns an empty array for this link.
      /// </summary>
      internal static HwLinkOptions CreateUrlLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("C562B204-02BA-4F77-82BF-F3000FB43841"),
            Name = "URL navigation",
            Keywords = string.Empty,
            KeywordSfx = string.Empty,
            UrlExe = string.Empty,
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.CreateFromName("URL (DradaVia)", null),
            Enabled = A_0
         };
      }

      internal static HwLinkOptions CreateFileViewerLink(bool A_0)
      {
         return new HwLinkOptions
         {
            Id = new Guid("4FDB1420-0A58-42AA-B87F-A4E9B7B1DFAF"),
            Name = "File Viewer",
            Keywords = string.Empty,
            KeywordSfx = string.Empty,
            UrlExe = string.Empty,
            Args = string.Empty,
            Behavior = LinkBehavior.OpenInExtBrowser,
            ValueType = DataValueType.Number,
            PluginName = PluginName2.CreateFromName("File Viewer (DradaVia)", null),
            Enabled = A_0
         };
      }

      /// <summary>
      /// Builds new instances on every call. The first four links are always disabled, and A_0
      /// enables only the last two. Since each starts with every dirty bit set, these defaults
      /// always report IsDirty.
      /// </summary>
      internal static HwLinkOptions[] GetDefaultLinks(bool A_0=false)
      {
         return new List<HwLinkOptions>
         {
            CreateForumsLink(false),
            CreateFogBugzLink(false),
            CreateGitHubLink(false),
            CreateJiraLink(false),
            CreateUrlLink(A_0),
            CreateFileViewerLink(A_0)
         }.ToArray();
      }
      /// <summary>
      /// Returns the plugin of the built-in link whose Name matches exactly, with case sensitivity,
      /// or null when none does.
      /// </summary>
      internal static PluginName2 GetPluginByLinkName(string linkName)
      {
         HwLinkOptions[] defaultLinks = HwLinkOptions.GetDefaultLinks();
         foreach (HwLinkOptions defaultLink in defaultLinks)
         {
            if(defaultLink.Name == linkName)
            {
               return defaultLink.PluginName;
            }
         }

         return null;
      }

      /// <summary>
      /// With strictCast, a boxed value type equal to a new instance of its type (false, 0,
      /// Guid.Empty or the zero enum member) counts as unset and yields defaultValue. Otherwise the
      /// value's text is returned, unless that text is null or empty.
      /// </summary>
      private static string FlatString(object input, bool strictCast = true, string defaultValue = null)
      {
         if (input == null)
            return defaultValue;

         if(strictCast)
         {
            Type itemType = input.GetType();
            if (itemType.IsValueType)
            {
               if (Nullable.GetUnderlyingType(itemType) != null)
               {
                  return defaultValue;
               }
               else
               {
                  object blankValue = Activator.CreateInstance(input.GetType());
                  if (input.Equals(blankValue))
                  {
                     return defaultValue;
                  }
               }
            }
         }

         string StringValue = input?.ToString();
         if (string.IsNullOrEmpty(StringValue))
         { 
            return defaultValue;
         }

         return StringValue;
      }

      /// <summary>
      /// Builds enabled example links: five of the built-ins plus three custom ones. The first
      /// custom link puts a regex in Keywords with named Keyword and Value groups feeding
      /// $(Keyword) and $(Value). The second uses a plain keyword with a two-character suffix and
      /// path placeholders. None of the custom links sets an Id, so each gets a generated one on
      /// first read.
      /// </summary>
      internal static HwLinkOptions[] CreateSampleLinks()
      {
         return new List<HwLinkOptions>
         {
            CreateForumsLink(true),
            CreateFogBugzLink(true),
            CreateGitHubLink(true),
            CreateUrlLink(true),
            CreateFileViewerLink(true),
            new HwLinkOptions{
               Name = "SourceLinks_AST1",
               Keywords = "re=" + @"SourceLinks_AST1[:=](?<Keyword>\S+?)[;,:](?<Value>\S+)",
               KeywordSfx = string.Empty,
               UrlExe = @"$(Keyword)",
               Args = @"$(Value)",
               Behavior = LinkBehavior.ShellExecute,
               ValueType = DataValueType.String,
               PluginName = PluginName2.Empty,
            },
            new HwLinkOptions {
               Name = "SourceLinks_AST2",
               Keywords = "SourceLinks_AST2",
               KeywordSfx = "=:",
               UrlExe = @"$(FileDir)\$(Keyword)\$(Value).exe",
               Args = "$(ProjectDir)\\$(Keyword)\\$(Value).txt",
               Behavior = LinkBehavior.ShellExecute,
               ValueType = DataValueType.String,
               PluginName = PluginName2.Empty,
            },
            new HwLinkOptions{
               Name = "SourceLinks AST 3 Jira",
               Keywords = "jtp",
               KeywordSfx = "-",
               UrlExe = string.Empty,
               Args = string.Empty,
               Behavior = LinkBehavior.OpenInExtBrowser,
               ValueType = DataValueType.Number,
               PluginName = PluginName2.CreateFromName("Jira (DradaVia)", null),
               Enabled = true,
            },
         }.ToArray();
      }

      /// <summary>
      /// Copies the editable settings into a new link with a newly generated id, so the copy never
      /// shares an id with the original. PluginRegex and Priority are not copied, so the clone
      /// starts with Priority -1, no cached regex and every dirty bit set.
      /// </summary>
      internal HwLinkOptions Clone()
      {
         var newLink = new HwLinkOptions
         {
            Id = CreateNewId(),
            Name = Name,
            Keywords = Keywords,
            KeywordSfx = KeywordSfx,
            UrlExe = UrlExe,
            Args = Args,
            Behavior = Behavior,
            ValueType = ValueType,
            PluginName = PluginName,
            Enabled = Enabled,
            Scope = Scope
         };

         return newLink;
      }
   }
}
