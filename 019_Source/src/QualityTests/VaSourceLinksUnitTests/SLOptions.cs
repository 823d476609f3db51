/*
 * Holds the source-link list and its global switches, loads them from the registry, and saves them
 * back to the registry and, when a solution file is open, to solution settings. Static properties
 * build ready instances: the shipped defaults, the first-run defaults, AST sample sets, or the
 * persisted state. allLinks is the ordered master list. validLinks is a lazily rebuilt cache of
 * links with a usable plugin; index-based edits address cache positions while keeping allLinks in
 * step. Setters and list edits raise optionsDirty, and removed links wait in removedLinks until
 * SaveToRegistryAndXML deletes their stored settings.
 */
namespace DradaVia.SourceLinks
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Defines the options settings used by the LinkProvider.
    /// </summary>
    public sealed class HwOptions
    {
        /// <summary>
        /// Default defines the default settings used by the LinkProvider.
        /// </summary>
        public static HwOptions Default
        {
            // Builds the shipped link set, then clears optionsDirty and tags the instance
            // SaveState.Default. SavedInRegistryAndXML reads that tag to report such an instance
            // as needing a save.
            get
            {
                HwOptions defaultOptions = new HwOptions();
                defaultOptions.AddDefaults();

                defaultOptions.IsDirty = false;
                defaultOptions.saveState = SaveState.Default;

                return defaultOptions;
            }
        }

        /// <summary>
        /// Gets the default settings including the loading of the first run defaults.
        /// </summary>
        public static HwOptions DefaultFirstRunFull
        {
            // Same as Default, except that AddDefaults(true) also loads the first-run link set.
            get
            {
                HwOptions defaultOptions = new HwOptions();
                defaultOptions.AddDefaults(true);

                defaultOptions.IsDirty = false;
                defaultOptions.saveState = SaveState.Default;

                return defaultOptions;
            }
        }

        /// <summary>
        /// Provides the default options for the Abstract Syntax Tree search (Enabled).
        /// </summary>
        public static HwOptions ASTEnabledDefaultOptions
        {
            // Enabled is assigned after IsDirty is cleared, and the enabled field starts false, so
            // the returned instance reports OptionsDirty as true.
            get
            {
                HwOptions astOptions = new HwOptions();
                astOptions.AddDefaults();

                astOptions.IsDirty = false;
                astOptions.Enabled = true;
                astOptions.saveState = SaveState.AST;

                return astOptions;
            }
        }

        /// <summary>
        /// Provides the AST link options with the solution settings (Enabled).
        /// </summary>
        public static HwOptions ASTOptions
        {
            // Only the AST sample links and the solution links are added, so createdDefaults stays
            // empty. As in ASTEnabledDefaultOptions, setting Enabled last leaves OptionsDirty
            // true.
            get
            {
                HwOptions astOptions = new HwOptions();
                astOptions.AddASTDefaults();
                astOptions.AddSolutionLinkSettings();

                astOptions.IsDirty = false;
                astOptions.saveState = SaveState.AST;
                astOptions.Enabled = true;

                return astOptions;
            }
        }

        /// <summary>
        /// True only when the SourceLinks key exists and holds at least one value; a key that has
        /// subkeys but no values counts as invalid.
        /// </summary>
        private static bool IsRegistryValid
        {
            get
            {
                if (!LinkUtilities.SubkeyExists(LinkUtilities.SourceLinksRegistryPath()))
                {
                    return false;
                }

                return LinkUtilities.ListValueNames(LinkUtilities.SourceLinksRegistryPath(), false).Length != 0;
            }
        }

        /// <summary>
        /// Load and return the saved settings from the registry. If there is no registry uses the defaults.
        /// </summary>
        public static HwOptions SavedInRegistryAndXML
        {
            // Takes one of two paths. With no usable registry data, it starts from the shipped
            // defaults plus solution links. Otherwise it rebuilds the links from the Link-
            // subkeys, adds the solution links, and appends any shipped default not yet recorded.
            // Both paths then read the scalar settings, falling back to the same defaults as the
            // field initialisers.
            get
            {
                HwOptions options = null;
                bool storeBackwardsCompatibility = false;

                if (!IsRegistryValid)
                {
                    // A stored FirstRunDialogStatus of 2 selects the full first-run set and also
                    // forces Enabled on at the final read, even if the Enabled value is absent.
                    storeBackwardsCompatibility = LinkUtilities.ReadRegistryValue<int>(LinkUtilities.RegistryBasePath(), "FirstRunDialogStatus", 0, false) == 2;

                    if (storeBackwardsCompatibility)
                    {
                        options = DefaultFirstRunFull;
                    }
                    else
                    {
                        options = Default;
                    }

                    // Solution links are added after the defaults, and AddLinks keeps them behind
                    // the private ones.
                    options.AddSolutionLinkSettings();
                }
                else
                {
                    // This path never assigns saveState, so the instance keeps the enum's default
                    // field value rather than being tagged SaveState.Default.
                    options = new HwOptions();

                    List<HwLinkOptions> registryLinks = new List<HwLinkOptions>();
                    HashSet<Guid> registryLinksSet = new HashSet<Guid>();
                    foreach (string registryKeyName in LinkUtilities.ListSubkeyNames(LinkUtilities.SourceLinksRegistryPath(), false))
                    {
                        if (registryKeyName.StartsWith("Link-"))
                        {
                            // Each Link- subkey becomes one PrivateUser link, backed by a settings
                            // store on that subkey.
                            HwLinkOptions link = new HwLinkOptions(new RegistrySettingsStore(LinkUtilities.SourceLinksRegistryPath() + @"\" + registryKeyName), HwLinkOptions.LinkScope.PrivateUser);
                            registryLinksSet.Add(link.Id);
                            registryLinks.Add(link);
                        }
                        else if (registryKeyName.Equals("CreatedDefaultLinks"))
                        {
                            string defaultRoot = LinkUtilities.SourceLinksRegistryPath() + @"\" + registryKeyName;
                            // The value names under CreatedDefaultLinks are not interpreted; only
                            // their data is parsed as GUIDs.
                            options.createdDefaults.Clear();

                            foreach (string valueName in LinkUtilities.ListValueNames(defaultRoot, false))
                            {
                                string uuidString = LinkUtilities.ReadRegistryValue<string>(defaultRoot, valueName, string.Empty, false);
                                Guid uuid;
                                // Blank or unparseable entries are skipped, so the default with
                                // that ID counts as never created and is added again below.
                                if (!string.IsNullOrWhiteSpace(uuidString) && Guid.TryParse(uuidString, out uuid))
                                {
                                    options.createdDefaults.Add(uuid);
                                }
                            }
                        }
                    }

                    // The registry links go in as one group. Being PrivateUser, they stay ahead of
                    // any SolutionShared links that follow.
                    options.AddLinks(registryLinks.ToArray());

                    options.AddSolutionLinkSettings();

                    // Add new defaults if not added before.
                    var defaultLinks = HwLinkOptions.GetDefaultLinks(false);
                    // Only defaults whose ID is missing from createdDefaults are appended. A
                    // default the user removed stays removed, because its ID is still saved under
                    // CreatedDefaultLinks.
                    foreach (HwLinkOptions defaultLink in defaultLinks)
                    {
                        if (!options.createdDefaults.Contains(defaultLink.Id))
                        {
                            options.AddLinks(new HwLinkOptions[] { defaultLink });
                            options.createdDefaults.Add(defaultLink.Id);
                        }
                    }

                }

                // A missing Enabled value reads as false unless the first-run status selected the
                // full set.
                options.Enabled = LinkUtilities.ReadRegistryValue<bool>(LinkUtilities.SourceLinksRegistryPath(), "Enabled", false, false) || storeBackwardsCompatibility;
                options.RegexTimeout = LinkUtilities.ReadRegistryValue<int>(LinkUtilities.SourceLinksRegistryPath(), "RegexTimeout", 100, false);
                options.EnableInPlainText = LinkUtilities.ReadRegistryValue<bool>(LinkUtilities.SourceLinksRegistryPath(), "EnableInPlainText", false, false);
                options.MouseAction = LinkUtilities.ReadRegistryValue<HwMouseAction>(LinkUtilities.SourceLinksRegistryPath(), "MouseAction", HwMouseAction.DoubleClick, false);
                options.ShowAction = LinkUtilities.ReadRegistryValue<bool>(LinkUtilities.SourceLinksRegistryPath(), "ShowAction", true, false);

                // Instances tagged SaveState.Default by Default or DefaultFirstRunFull come out
                // dirty, so the next save writes them; the registry path sets optionsDirty from
                // the same comparison.
                options.IsDirty = options.saveState == SaveState.Default;
                return options;
            }
        }

        /// <summary>
        /// The master order. PrivateUser links sit before SolutionShared ones, and
        /// SaveToRegistryAndXML writes the private links in this order.
        /// </summary>
        private List<HwLinkOptions> allLinks = new List<HwLinkOptions>();

        /// <summary>
        /// Cache of the usable subset of allLinks. Null means it must be rebuilt, and it stays null
        /// while Enabled is false.
        /// </summary>
        private List<HwLinkOptions> validLinks;

        /// <summary>
        /// Links taken out by RemoveLink, kept so FindLinkById can still return them and so the
        /// next save can delete their stored settings.
        /// </summary>
        private List<HwLinkOptions> removedLinks;

        private string newPluginPaths;

        /// <summary>
        /// Records where the last save went; the static builders set it as well.
        /// </summary>
        internal SaveState saveState;

        private LinkCollection solutionLinkSettings;

        internal string NewPluginPaths
        {
            get
            {
                return newPluginPaths;
            }

            // Only a changed value marks the options dirty. Null is allowed, and at save time null
            // means the current plugin paths are kept.
            set
            {
                if (newPluginPaths != value)
                {
                    newPluginPaths = value;
                    optionsDirty = true;
                }
            }
        }

        /// <summary>
        /// Created on first access, so this property never returns null.
        /// </summary>
        internal LinkCollection SolutionLinkSettings
        {
            get
            {
                if (solutionLinkSettings == null)
                {
                    solutionLinkSettings = new LinkCollection();
                }

                return solutionLinkSettings;
            }
        }

        /// <summary>
        /// Resets the collection with true only if it was already created; it does not create one.
        /// </summary>
        internal void ReleaseSolutionLinks()
        {
            LinkCollection linkSettings = solutionLinkSettings;
            if (linkSettings != null)
            {
                linkSettings.Reset(true);
            }
        }

        /// <summary>
        /// Returns a new array, so the caller can reorder or resize it without touching allLinks,
        /// though the link objects are shared.
        /// </summary>
        internal HwLinkOptions[] AllLinksCopy
        {
            get
            {
                return allLinks.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds the cache only when it is null and Enabled is true; otherwise it leaves
        /// validLinks as it is. Null entries are dropped.
        /// </summary>
        private void BuildValidLinks()
        {
            if (!Enabled)
            {
                return;
            }

            if (validLinks == null)
            {
                validLinks = new List<HwLinkOptions>();
                foreach (HwLinkOptions link in allLinks)
                {
                    if (link != null)
                    {
                        if (link.IsPluginSupported)
                        {
                            validLinks.Add(link);
                        }
                        else
                        {
                            // An unsupported link is kept only if FindExistingLink returns a
                            // supported match. The link then takes that match's PluginName, which
                            // changes the stored link itself, not just the cache.
                            HwLinkOptions existing = link.FindExistingLink();
                            if (existing != null && existing.IsPluginSupported)
                            {
                                link.PluginName = existing.PluginName;
                                validLinks.Add(link);
                            }
                        }
                    }
                }
            }
        }

        internal HwLinkOptions[] ValidLinksCopy
        {
            get
            {
                // With Enabled false the cache stays null and an empty array is returned.
                BuildValidLinks();
                if (validLinks == null)
                {
                    return new HwLinkOptions[0];
                }

                return validLinks.ToArray();
            }
        }

        internal int AllLinksCount
        {
            get
            {
                return allLinks.Count;
            }
        }

        internal int ValidLinksCount
        {
            get
            {
                BuildValidLinks();
                if (validLinks == null)
                {
                    return 0;
                }

                return validLinks.Count;
            }
        }

        internal bool ContainsLink(HwLinkOptions link)
        {
            return allLinks.Contains(link);
        }

        /// <summary>
        /// Always false while Enabled is false, even for links present in allLinks.
        /// </summary>
        internal bool IsValidLink(HwLinkOptions link)
        {
            BuildValidLinks();
            return validLinks != null && validLinks.Contains(link);
        }

        /// <summary>
        /// Duplicates the valid link at fromIndex into position toIndex through InsertValidLink. An
        /// out-of-range fromIndex, a disabled state or any exception yields false.
        /// </summary>
        internal bool CloneLinkTo(int fromIndex, int toIndex)
        {
            try
            {
                BuildValidLinks();
                if (validLinks == null)
                {
                    return false;
                }

                HwLinkOptions link = GetValidLinkAt(fromIndex, true);
                if (link != null)
                {
                    HwLinkOptions copy = link.Clone();
                    InsertValidLink(toIndex, copy);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// index is a position in validLinks. With valid [A,C] and all [A,B,C], where B is
        /// unusable, inserting X at 1 gives valid [A,X,C]. C sits at all index 2, so all becomes
        /// [A,B,X,C]. An index at or past the end appends to both lists.
        /// </summary>
        private void InsertValidLink(int index, HwLinkOptions link)
        {
            BuildValidLinks();
            if (validLinks == null)
            {
                return;
            }

            HwLinkOptions existing = GetValidLinkAt(index, false);
            if (existing == null)
            {
                validLinks.Add(link);
                allLinks.Add(link);
            }
            else
            {
                validLinks.Insert(index, link);
                int allIndex = allLinks.IndexOf(existing);
                if (allIndex >= 0)
                {
                    allLinks.Insert(allIndex, link);
                }
                else
                {
                    allLinks.Add(link);
                }
            }

            if (AstHost.ActiveOptions == this)
            {
                AstHost.NotifyOptionsChanged(this, this);
            }

            // Sets only optionsDirty, like the other setters.
            IsDirty = true;
        }

        /// <summary>
        /// The link leaves both lists first, so toIndex is read against the shortened list. Moving
        /// 0 to 2 in valid [A,B,C] leaves [B,C]; index 2 is then past the end, so A is appended,
        /// giving [B,C,A].
        /// </summary>
        internal bool MoveLink(int fromIndex, int toIndex)
        {
            BuildValidLinks();
            if (validLinks == null)
            {
                return false;
            }

            if (fromIndex == toIndex)
            {
                return true;
            }

            try
            {
                HwLinkOptions link = GetValidLinkAt(fromIndex, true);
                if (link != null)
                {
                    allLinks.Remove(link);
                    validLinks.Remove(link);
                    InsertValidLink(toIndex, link);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns null for a negative or too-large index, or while disabled, rather than throwing.
        /// </summary>
        internal HwLinkOptions GetValidLinkAt(int index, bool exact = true)
        {
            BuildValidLinks();
            if (validLinks == null)
            {
                return null;
            }

            if (index >= 0 && index < validLinks.Count)
            {
                return validLinks[index];
            }

            return null;
        }

        internal HwLinkOptions FindRemovedLink(Guid id)
        {
            if (removedLinks != null)
            {
                foreach (HwLinkOptions link in removedLinks)
                {
                    if (link.Id == id)
                    {
                        return link;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search that returns the first link with that ID. Removed links are checked only
        /// on request and only after allLinks.
        /// </summary>
        internal HwLinkOptions FindLinkById(Guid id, bool includeRemoved = false)
        {
            foreach (HwLinkOptions link in allLinks)
            {
                if (link.Id == id)
                {
                    return link;
                }
            }

            if (includeRemoved)
            {
                return FindRemovedLink(id);
            }

            return null;
        }

        /// <summary>
        /// Null entries are skipped and duplicates are not checked. SolutionShared links, or any
        /// link while the list is empty, are appended. Other links go before the first
        /// SolutionShared link, and later ones follow the earlier ones. With [P1,S1], adding P2 and
        /// P3 inserts P2 at 1, sets insertIndex to 2 and puts P3 there, giving [P1,P2,P3,S1].
        /// </summary>
        internal void AddLinks(params HwLinkOptions[] links)
        {
            if (links == null || links.Length == 0)
            {
                return;
            }

            int previousCount = allLinks.Count;
            int insertIndex = -1;
            foreach (HwLinkOptions link in links)
            {
                if (link != null)
                {
                    if (allLinks.Count == 0 || link.Scope == HwLinkOptions.LinkScope.SolutionShared)
                    {
                        allLinks.Add(link);
                        validLinks = null;
                    }
                    else if (insertIndex != -1)
                    {
                        allLinks.Insert(insertIndex, link);
                        insertIndex++;
                        validLinks = null;
                    }
                    else
                    {
                        bool inserted = false;
                        for (int i = 0; i < allLinks.Count; i++)
                        {
                            if (allLinks[i].Scope == HwLinkOptions.LinkScope.SolutionShared)
                            {
                                allLinks.Insert(i, link);
                                insertIndex = i + 1;
                                validLinks = null;
                                inserted = true;
                                break;
                            }
                        }

                        if (!inserted)
                        {
                            allLinks.Add(link);
                            validLinks = null;
                        }
                    }
                }
            }

            // Notification and the dirty flag happen only if at least one link was actually added.
            if (previousCount < allLinks.Count)
            {
                if (AstHost.ActiveOptions == this)
                {
                    AstHost.NotifyOptionsChanged(this, this);
                }

                optionsDirty = true;
            }
        }

        /// <summary>
        /// Besides taking the link out of both lists, it disposes its plugin instance and removes
        /// its solution XML settings. It also queues the link in removedLinks for deletion of its
        /// settings store at save. Returns false, with no side effects, when the link is not in
        /// allLinks.
        /// </summary>
        internal bool RemoveLink(HwLinkOptions link)
        {
            if (allLinks.Remove(link))
            {
                validLinks?.Remove(link);
                PluginInstance.DisposeById(link.Id);
                if (removedLinks == null)
                {
                    removedLinks = new List<HwLinkOptions>();
                }

                removedLinks.Add(link);
                SolutionLinkSettings.FindLink(link.Id)?.RemoveSettingsFromXML();
                if (AstHost.ActiveOptions == this)
                {
                    AstHost.NotifyOptionsChanged(this, this);
                }

                optionsDirty = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike RemoveLink, this does not queue the links in removedLinks or dispose their plugin
        /// instances. The cache is emptied rather than set to null, so it stays empty until links
        /// are added.
        /// </summary>
        internal void ClearLinks()
        {
            validLinks?.Clear();
            allLinks.Clear();
            optionsDirty = true;
            if (AstHost.ActiveOptions == this)
            {
                AstHost.NotifyOptionsChanged(this, this);
            }
        }

        /// <summary>
        /// True if any link in allLinks reports its own IsDirty; removed links are not included.
        /// </summary>
        internal bool RegistryLinksDirty
        {
            get
            {
                foreach (HwLinkOptions link in allLinks)
                {
                    if (link.IsDirty)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        internal bool SolutionLinksDirty
        {
            get
            {
                // False when the solution collection was never created.
                return solutionLinkSettings?.HasChanges() ?? false;
            }
        }

        internal bool HasRemovedLinks
        {
            get
            {
                return removedLinks?.Count > 0;
            }
        }

        internal bool LinksDirty
        {
            get
            {
                // Link-level changes; OptionsDirty covers the scalar settings.
                return HasRemovedLinks || RegistryLinksDirty || SolutionLinksDirty;
            }
        }

        internal bool OptionsDirty
        {
            get
            {
                return optionsDirty;
            }
        }

        /// <summary>
        /// Checks if the options contain any changes and need saving.
        /// </summary>
        /// <returns>True if the options needs saving. Links are dirty or an option has changed.</returns>
        internal bool IsDirty
        {
            get
            {
                return OptionsDirty || LinksDirty;
            }

            // Writes only optionsDirty. Setting false therefore does not clear link dirtiness, and
            // IsDirty can still read true afterwards.
            private set
            {
                optionsDirty = value;
            }
        }

        private bool optionsDirty;

        /// <summary>
        /// Enables SourceLinks.
        /// </summary>
        internal bool Enabled
        {
            get
            {
                return enabled;
            }

            // Each setter marks the options dirty only when the value really changes; the other
            // setters follow the same pattern.
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    optionsDirty = true;
                }
            }
        }

        private bool enabled;

        /// <summary>
        /// Enables SourceLinks in plain text files.
        /// </summary>
        internal bool EnableInPlainText
        {
            get
            {
                return enableInPlainText;
            }

            set
            {
                if (enableInPlainText != value)
                {
                    enableInPlainText = value;
                    optionsDirty = true;
                }
            }
        }

        private bool enableInPlainText;

        /// <summary>
        /// Sets the mouse button used to activate opening the link.
        /// </summary>
        internal HwMouseAction MouseAction
        {
            get
            {
                return mouseAction;
            }

            set
            {
                if (mouseAction != value)
                {
                    mouseAction = value;
                    optionsDirty = true;
                }
            }
        }

        private HwMouseAction mouseAction;

        /// <summary>
        /// Whether the link action is shown.
        /// </summary>
        internal bool ShowAction
        {
            get
            {
                return showAction;
            }

            set
            {
                if (showAction != value)
                {
                    showAction = value;
                    optionsDirty = true;
                }
            }
        }

        /// <summary>
        /// Matches the fallback used when ShowAction is missing from the registry.
        /// </summary>
        private bool showAction = true;

        /// <summary>
        /// The timeout for calls to Regex.
        /// </summary>
        internal int RegexTimeout
        {
            get
            {
                return regexTimeout;
            }

            set
            {
                if (regexTimeout != value)
                {
                    regexTimeout = value;
                    optionsDirty = true;
                }
            }
        }

        /// <summary>
        /// Matches the RegexTimeout fallback of 100 used when loading.
        /// </summary>
        private int regexTimeout = 100;

        // List of link IDs for all the default settings that have been copied to the options
        // used to find new defaults we need to add. Once added it is stored here so we know
        // the default already preexists and we don't add it a second time.
        private List<Guid> createdDefaults = new List<Guid>();

        /// <summary>
        /// Adds the default link options SourceLinks ships with.
        /// </summary>
        public void AddDefaults(bool firstRunFull = false)
        {
            // The IDs are recorded even if AddLinks skipped nothing, so later loads will not
            // re-add these defaults. Existing IDs are not duplicated.
            var linkSets = HwLinkOptions.GetDefaultLinks(firstRunFull);

            AddLinks(linkSets);

            foreach (HwLinkOptions defaultLink in linkSets)
            {
                if (!createdDefaults.Contains(defaultLink.Id))
                {
                    createdDefaults.Add(defaultLink.Id);
                }
            }
        }

        /// <summary>
        /// Adds the AST based link options.
        /// </summary>
        public void AddASTDefaults()
        {
            // Unlike AddDefaults, no IDs are recorded in createdDefaults.
            AddLinks(HwLinkOptions.CreateSampleLinks());
        }

        /// <summary>
        /// Adds the solution specific types of settings for <see cref="SolutionLinkSettings"/>.
        /// </summary>
        public void AddSolutionLinkSettings()
        {
            // Resets the collection with false before AddMissingLinksTo(this), so calling this
            // again works from a reset state.
            var linkSettings = SolutionLinkSettings;
            if (linkSettings != null)
            {
                linkSettings.Reset(false);

                linkSettings.AddMissingLinksTo(this);
            }
        }

        /// <summary>
        /// Saves the settings to the registry and, when a solution is open, to the solution settings.
        /// </summary>
        /// <param name="onlyRegistry">True if you don't want to save the settings to XML.</param>
        public void SaveToRegistryAndXML(bool onlyRegistry)
        {
            // Without a solution file, the XML steps are skipped whatever the caller asked for.
            if (SolutionKey.Current()?.SolutionFile() == null)
            {
                onlyRegistry = true;
            }

            // In a debug build without a solution override, nothing is written, but optionsDirty
            // is still cleared and saveState is left unchanged.
            if (AstHost.IsDebugBuild() && !SolutionKey.HasOverride())
            {
                IsDirty = false;
                return;
            }

            // Deletes the plugin store and any solution XML for each removed link, then drops the
            // list, so FindLinkById can no longer return them.
            if (removedLinks != null)
            {
                foreach (HwLinkOptions removed in removedLinks)
                {
                    PluginUtils.DeleteSettingsStore(removed.Id);
                    SolutionLinkSettings?.FindLink(removed.Id)?.RemoveSettingsFromXML();
                }

                removedLinks.Clear();
                removedLinks = null;
            }

            LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "Enabled", Enabled, false);
            LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "EnableInPlainText", EnableInPlainText, false);
            LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "MouseAction", MouseAction, false);
            LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "ShowAction", ShowAction, false);
            LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "RegexTimeout", RegexTimeout, false);
            // PluginPaths is written when absent, or when a non-null NewPluginPaths differs from
            // the current paths. Otherwise the stored value is left alone.
            if (!LinkUtilities.ValueExists(LinkUtilities.SourceLinksRegistryPath(), "PluginPaths") || (NewPluginPaths != null && !string.Equals(NewPluginPaths, LinkUtilities.PluginPaths())))
            {
                LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath(), "PluginPaths", NewPluginPaths ?? LinkUtilities.PluginPaths(), false);
            }

            // Save Default Link GUIDs
            string defaultSubKeyName = Path.Combine(LinkUtilities.SourceLinksRegistryPath(), "CreatedDefaultLinks");
            // The subkey is deleted and rewritten as ID-0, ID-1 and so on, in list order, so IDs
            // removed from createdDefaults disappear from the registry too.
            LinkUtilities.DeleteSubkeyTree(defaultSubKeyName, false);
            for (int i = 0; i < createdDefaults.Count; i++)
            {
                LinkUtilities.WriteRegistryValue(defaultSubKeyName, "ID-" + i.ToString(), createdDefaults[i].ToString(), false);
            }

            // Every Link- subkey is deleted before the private links are rewritten, so stale or
            // renumbered keys do not survive.
            foreach (string subKey in LinkUtilities.ListSubkeyNames(LinkUtilities.SourceLinksRegistryPath(), false))
            {
                if (subKey.StartsWith("Link-"))
                {
                    LinkUtilities.DeleteSubkeyTree(Path.Combine(LinkUtilities.SourceLinksRegistryPath(), subKey), false);
                }
            }

            // Radix string length for sort order numbers
            int numPad = allLinks.Count.ToString().Length;
            // The pad width is the digit count of allLinks.Count, not of the private count. With
            // 12 links the format is D2, so private links are written as Link-00, Link-01 and so
            // on, and the zero padding makes the names sort in list order.
            string numberPadding = "D" + numPad;
            int privateLinkIndex = 0;

            foreach (HwLinkOptions option in allLinks)
            {
                if (option.Scope == HwLinkOptions.LinkScope.PrivateUser)
                {
                    // fix the sort order.
                    option.LoadFromRegistryKey("Link-" + privateLinkIndex.ToString(numberPadding));
                    privateLinkIndex++;
                }
                else if (!onlyRegistry && option.IsDirty)
                {
                    // Only dirty solution-shared links are passed to the solution collection, and
                    // only when XML is being written.
                    option.LoadFromSolution(SolutionLinkSettings);
                }
            }

            if (!onlyRegistry)
            {
                if (SolutionLinksDirty)
                {
                    // The collection is saved only if it reports changes.
                    SolutionLinkSettings.Save();
                    SolutionLinkSettings.DeleteHiddenFolder();
                }

                saveState = SaveState.FileAndRegistry;
            }
            else
            {
                saveState = SaveState.Registry;
            }

            // Clears only optionsDirty; each link's own dirty state is left to that link.
            IsDirty = false;
        }
    }
}
