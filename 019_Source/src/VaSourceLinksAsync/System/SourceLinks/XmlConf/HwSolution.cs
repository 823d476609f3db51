#region

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace DradaVia.SourceLinks
{
    /// <summary>
    ///     Container for all of the solution settings.
    /// </summary>
    internal sealed class SolutionSettings
    {
        /// <summary>
        ///     Solution metadata for this instance.
        /// </summary>
        private SolutionIdentity solutionKey;

        /// <summary>
        ///     Whether the solution file matches the current solution's meta data.
        /// </summary>
        public bool MatchesCurrentSolution()
        {
            if (string.IsNullOrEmpty(this.SolutionDirectory()))
                return false;
            string str = SolutionIdentity.Current.SolutionFile;
            if (string.IsNullOrEmpty(this.SolutionFile()) || string.IsNullOrEmpty(str))
                return false;
            string ownPath = SourceLinkUtil.GetComparablePath(this.SolutionFile(), false);
            string currentPath = SourceLinkUtil.GetComparablePath(str, false);
            return string.Equals(ownPath, currentPath);
        }

        /// <summary>
        ///     Gets the solution information used to produce the config paths.
        /// </summary>
        public SolutionIdentity Solution()
        {
            return solutionKey ?? (solutionKey = SolutionIdentity.Current);
        }

        /// <summary>
        ///     Full solution file path.
        /// </summary>
        public string SolutionFile()
        {
            return this.Solution()?.SolutionFile;
        }

        /// <summary>
        ///     Root directory for the solution.
        /// </summary>
        public string SolutionDirectory()
        {
            return this.Solution()?.SolutionDirectory;
        }

        /// <summary>
        ///     The shared configuration directory for the solution.
        /// </summary>
        public string SharedLinksFolder()
        {
            return Path.Combine(this.SolutionDirectory(), ".va\\shared\\SourceLinks");
        }

        /// <summary>
        ///     The shared plugin settings directory for the solution.
        /// </summary>
        public string SharedPluginSettingsPath()
        {
            return Path.Combine(this.SolutionDirectory(), ".va\\shared\\SourceLinks\\PluginSettings");
        }

        /// <summary>
        ///     The user plugin settings directory for the solution.
        /// </summary>
        public string UserPluginSettingsPath()
        {
            return Path.Combine(this.SolutionDirectory(), ".va\\user\\SourceLinks\\PluginSettings");
        }

        /// <summary>
        ///     Deletes the empty subdirectories of the hidden .va directory, and the directory itself if it is empty.
        /// </summary>
        public void DeleteHiddenFolder()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(this.SolutionDirectory(), ".va"));
            if (!dirInfo.Exists)
                return;
            List<DirectoryInfo> directories = new List<DirectoryInfo>();
            CollectDirectories(dirInfo);
            for (int index = directories.Count - 1; index >= 0; --index)
            {
                try
                {
                    if (SolutionSettings.IsEmptyDirectory(directories[index]))
                    {
                        directories[index].Attributes = FileAttributes.Normal;
                        directories[index].Delete();
                    }
                }
                catch { }
            }
            if (!SolutionSettings.IsEmptyDirectory(dirInfo))
                return;
            dirInfo.Attributes = FileAttributes.Normal;
            dirInfo.Delete();

            void CollectDirectories(DirectoryInfo parent)
            {
                try
                {
                    DirectoryInfo[] subdirectories = parent.GetDirectories();
                    directories.AddRange(subdirectories);
                    foreach (DirectoryInfo subdirectory in subdirectories)
                        CollectDirectories(subdirectory);
                }
                catch { }
            }
        }

        /// <summary>
        ///     Creates the appropriate plugin settings directory for the solution.
        /// </summary>
        /// <param name="userFolder">True for the user settings dir, otherwise the shared dir.</param>
        public void EnsurePluginSettingsFolder(bool userFolder)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(userFolder ? this.UserPluginSettingsPath() : this.SharedPluginSettingsPath());
                if (dirInfo.Exists)
                    return;
                dirInfo.Create();
                dirInfo.Attributes &= ~FileAttributes.ReadOnly;
                for (; dirInfo != null; dirInfo = dirInfo.Parent)
                {
                    if (dirInfo.Name.Equals(".va"))
                    {
                        if (dirInfo.Attributes.HasFlag(FileAttributes.Hidden))
                            break;
                        dirInfo.Attributes |= FileAttributes.Hidden;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                SourceLinkUtil.LogExceptionToDebugOutput(ex);
            }
        }

        /// <summary>
        ///     Gets the full shared link path to the config file identified by <paramref name="id" />.
        /// </summary>
        /// <param name="id">The id of the link.</param>
        public string GetLinkFilePath(Guid id)
        {
            if (string.IsNullOrEmpty(this.SolutionDirectory()))
                return null;
            return Path.Combine(this.SharedLinksFolder(), string.Format("{0}{1}", id, ".xsld"));
        }

        /// <summary>
        ///     Gets the link identified by <paramref name="id" />.
        /// </summary>
        /// <param name="id">The id of the link.</param>
        public SolutionFileSource FindLink(Guid id)
        {
            foreach (SolutionFileSource hwLink in this.GetLinks())
            {
                if (hwLink.GetId() == id)
                    return hwLink;
            }
            return null;
        }

        /// <summary>
        ///     Caches a list of added or modified links until the package is closed or destroyed.
        /// </summary>
        private readonly List<SolutionFileSource> links = new List<SolutionFileSource>();

        /// <summary>
        ///     Stores removed link ids.
        /// </summary>
        private readonly List<Guid> removedIds = new List<Guid>();

        public SolutionSettings()
        {
            this.LoadLinks();
        }

        /// <summary>
        ///     Clears the restored user settings in prep for a reset to the disk-files.
        /// </summary>
        /// <param name="force">True to force a refresh, false to refresh only when the solution has changed.</param>
        internal void Reset(bool force)
        {
            if (!force && this.MatchesCurrentSolution())
                return;
            solutionKey = null;
            this.LoadLinks();
        }

        /// <summary>
        ///     Safely reloads the local cache of link pointers.
        ///     Checks both the shared and the user's solution plugin setting files.
        /// </summary>
        internal void LoadLinks()
        {
            try
            {
                this.links.Clear();
                this.removedIds.Clear();
                string path = this.SolutionDirectory();
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    return;
                string xsldPath = this.UserXsldPath();
                if (!File.Exists(xsldPath))
                {
                    string legacyPath = Path.Combine(path, "user", "SourceLinks.xsld");
                    if (File.Exists(legacyPath))
                        xsldPath = legacyPath;
                }
                string sharedDir = Path.Combine(path, ".va\\shared\\SourceLinks");
                if (!Directory.Exists(sharedDir))
                    return;
                HashSet<Guid> guidSet = new HashSet<Guid>();
                if (File.Exists(xsldPath))
                {
                    XmlConfigFile xmlConfigFile = new XmlConfigFile(xsldPath, "SourceLinks", true);
                    foreach (XElement linkElement in LinkXmlHelper.EnumerateLinks(xmlConfigFile.RootElement))
                    {
                        Guid? parsedId = SourceLinkUtil.ParseGuid(LinkXmlHelper.GetLinkSetting(linkElement, LinkSettings.Id));
                        if (parsedId.HasValue)
                        {
                            XmlConfigFile linkFile = new XmlConfigFile(this.GetLinkFilePath(parsedId.Value), "Link", false);
                            if (linkFile.HasDocument)
                            {
                                XElement element = linkFile.RootElement;
                                if (element != null)
                                {
                                    if (new FileInfo(linkFile.FilePath).Exists)
                                    {
                                        SolutionFileSource link = this.CreateLinkFromPair(linkElement, element);
                                        guidSet.Add(link.GetId());
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (string file in Directory.EnumerateFiles(sharedDir, "*.xsld"))
                {
                    Guid? parsedId = SourceLinkUtil.ParseGuid(Path.GetFileNameWithoutExtension(file));
                    if (parsedId.HasValue)
                    {
                        Guid id = parsedId.Value;
                        if (!guidSet.Contains(id))
                        {
                            XmlConfigFile xmlConfigFile = new XmlConfigFile(this.GetLinkFilePath(id), "Link", false);
                            if (xmlConfigFile.HasDocument)
                            {
                                XElement element = xmlConfigFile.RootElement;
                                if (element != null)
                                {
                                    this.CreateLinkFromStoredElement(id, true, element);
                                    guidSet.Add(id);
                                }
                            }
                        }
                    }
                }
                foreach (Guid id in guidSet)
                    HwLinkOptions.RegisterId(id);
            }
            catch (Exception ex)
            {
                SourceLinkUtil.LogException(ex, true);
            }
        }

        /// <summary>
        ///     True if any settings were removed or modified.
        /// </summary>
        public bool HasChanges()
        {
            if (this.removedIds.Count > 0)
                return true;
            foreach (SolutionFileSource hwLink in this.links)
            {
                if (hwLink.IsDirty())
                    return true;
            }
            return false;
        }

        /// <summary>
        ///     The user configuration file name for the solution.
        /// </summary>
        public string UserXsldPath()
        {
            return Path.Combine(this.SolutionDirectory(), ".va\\user\\SourceLinks\\SourceLinks.xsld");
        }

        public bool IsUserPath(string path)
        {
            string str = SourceLinkUtil.GetComparablePath(Path.Combine(this.SolutionDirectory(), ".va\\user\\SourceLinks"), false);
            return SourceLinkUtil.GetComparablePath(path, false).StartsWith(str);
        }

        /// <summary>
        ///     Writes the local cache of links to the disk as required.
        /// </summary>
        public void Save()
        {
            XmlConfigFile xsldFile = new XmlConfigFile(this.UserXsldPath(), "SourceLinks", true);
            bool xsldChanged = false;
            foreach (Guid id in this.removedIds)
            {
                LinkXmlHelper.GetOrUpdateLink(xsldFile.RootElement, id, false)?.Remove();
                xsldChanged = true;
                string path = this.GetLinkFilePath(id);
                if (File.Exists(path))
                    File.Delete(path);
            }
            this.removedIds.Clear();
            foreach (SolutionFileSource hwLink in this.links)
            {
                XElement linkElement = LinkXmlHelper.GetOrUpdateLink(xsldFile.RootElement, hwLink.GetId(), false);
                if (linkElement == null || hwLink.IsDirty())
                {
                    if (linkElement == null)
                        linkElement = LinkXmlHelper.GetOrUpdateLink(xsldFile.RootElement, hwLink.GetId(), true);
                    xsldChanged |= LinkXmlHelper.SetLinkSetting(linkElement, LinkSettings.Enabled, hwLink.GetText(LinkSettings.Enabled));
                    XmlConfigFile linkFile = new XmlConfigFile(hwLink.GetFilePath(), "Link", this.IsUserPath(hwLink.GetFilePath()));
                    XElement element = linkFile.RootElement;
                    if (element != null)
                    {
                        element.RemoveAll();
                        foreach (KeyValuePair<LinkSettings, string> keyValuePair in hwLink.GetSettings())
                        {
                            if (keyValuePair.Key != LinkSettings.Enabled && keyValuePair.Key != LinkSettings.Id)
                                LinkXmlHelper.SetLinkSetting(element, keyValuePair.Key, keyValuePair.Value);
                        }
                        linkFile.Save2();
                        hwLink.ClearDirty();
                    }
                }
            }
            if (!xsldChanged)
                return;
            xsldFile.Save2();
            if (!File.Exists(xsldFile.FilePath))
                return;
            string legacyPath = Path.Combine(this.SolutionDirectory(), "user", "SourceLinks.xsld");
            if (File.Exists(legacyPath))
                File.Delete(legacyPath);
        }

        /// <summary>
        ///     Converts the provided <paramref name="options" /> into a link for this solution.
        /// </summary>
        /// <param name="options">The link to reference.</param>
        public SolutionFileSource CreateLinkFromOptions(HwLinkOptions options)
        {
            this.RemoveLink(this.FindLink(options.Id));
            return new SolutionFileSource(this, new Func<LinkSettings, string>(setting => options.GetSettingText(setting, null)));
        }

        /// <summary>
        ///     Creates a link for this solution from a stored link element.
        /// </summary>
        /// <param name="id">The link's id.</param>
        /// <param name="isEnabled">Value reported for the None setting.</param>
        /// <param name="element">The element holding the link's settings.</param>
        public SolutionFileSource CreateLinkFromStoredElement(Guid id, bool isEnabled, XElement element)
        {
            if (element != null)
                return new SolutionFileSource(this, new Func<LinkSettings, string>(setting =>
                {
                    if (setting == LinkSettings.Enabled)
                        return isEnabled.ToString();
                    if (setting == LinkSettings.Id)
                        return id.ToString();
                    return LinkXmlHelper.GetLinkSetting(element, setting);
                }));
            return null;
        }

        /// <summary>
        ///     Creates an <see cref="SolutionFileSource" /> from the link settings points.
        /// </summary>
        /// <param name="primaryElement">The user's entry that holds the link's id.</param>
        /// <param name="secondaryElement">The element holding the link's other settings.</param>
        public SolutionFileSource CreateLinkFromPair(XElement primaryElement, XElement secondaryElement)
        {
            if (secondaryElement != null && primaryElement != null)
                return new SolutionFileSource(this, new Func<LinkSettings, string>(setting =>
                {
                    if (setting == LinkSettings.Id || setting == LinkSettings.Enabled)
                        return LinkXmlHelper.GetLinkSetting(primaryElement, setting);
                    return LinkXmlHelper.GetLinkSetting(secondaryElement, setting);
                }));
            return null;
        }

        /// <summary>
        ///     Gets the number of links.
        /// </summary>
        public int Count()
        {
            return this.links.Count;
        }

        /// <summary>
        ///     Gets the list of all <see cref="SolutionFileSource" />s.
        /// </summary>
        public SolutionFileSource[] GetLinks()
        {
            return this.links.ToArray();
        }

        /// <summary>
        ///     Adds the specified link to the settings.
        /// </summary>
        /// <param name="link">The link to add.</param>
        public void AddLink(SolutionFileSource link)
        {
            if (link == null)
                return;
            this.removedIds.Remove(link.GetId());
            this.links.Add(link);
        }

        /// <summary>
        ///     Removes the specified link from the list of managed links.
        /// </summary>
        /// <param name="link">The link to remove.</param>
        public bool RemoveLink(SolutionFileSource link)
        {
            if (link == null || !this.links.Remove(link))
                return false;
            this.removedIds.Add(link.GetId());
            return true;
        }

        /// <summary>
        ///     True if the link with the given Id is found, otherwise false.
        /// </summary>
        /// <param name="id">The global identifier for the link.</param>
        public bool ContainsLink(Guid id)
        {
            foreach (SolutionFileSource hwLink in this.links)
            {
                if (hwLink.GetId() == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        ///     Adds the solution's links that are missing from the options list.
        /// </summary>
        /// <param name="options">The options list to add links to.</param>
        /// <returns>The number of added items.</returns>
        public int AddMissingLinksTo(HwOptions options)
        {
            if (options == null)
                return -1;
            int added = 0;
            foreach (SolutionFileSource hwLink in this.GetLinks())
            {
                if (options.FindLinkById(hwLink.GetId(), false) == null)
                {
                    HwLinkOptions[] newLinks = new[] { new HwLinkOptions(hwLink, HwLinkOptions.LinkScope.SolutionShared) };
                    options.AddLinks(newLinks);
                    ++added;
                }
            }
            return added;
        }

        /// <summary>
        ///     Removes any options that belong to this solution's links.
        /// </summary>
        /// <param name="options">The options list to remove links from.</param>
        /// <returns>The number of removed items.</returns>
        public int RemoveLinksFrom(HwOptions options)
        {
            if (options == null)
                return -1;
            int removed = 0;
            foreach (HwLinkOptions hwLinkOptions in options.ValidLinksCopy)
            {
                if (ContainsLink(hwLinkOptions.Id))
                {
                    options.RemoveLink(hwLinkOptions);
                    ++removed;
                }
            }
            return removed;
        }

        // --- the members 006 (HwOptions, HwLinkOptions, SourceLinkManager) calls this class by ---
        private bool saved;
        internal void SetSaved(bool value) { saved = value; }
        internal bool Exists() { return !saved; }
        internal void Reload(bool force) { Reset(force); }
        internal bool IsDirty() { return HasChanges(); }
        internal void Apply(HwOptions options) { AddMissingLinksTo(options); }
        internal SolutionFileSource GetLink(Guid id) { return FindLink(id); }
        internal string GetFileNameById(Guid id) { return GetLinkFilePath(id); }
        internal ISettingsProvider<LinkSettings> GetSettingsProvider(HwLinkOptions options) { return CreateLinkFromOptions(options); }
        internal void SetCustom(bool userFolder) { EnsurePluginSettingsFolder(userFolder); }
        internal string GetSolutionDir_Default() { return string.IsNullOrEmpty(SolutionDirectory()) ? null : SharedPluginSettingsPath(); }
        internal string GetCustomDir() { return string.IsNullOrEmpty(SolutionDirectory()) ? null : UserPluginSettingsPath(); }
        internal string PrimaryBaseDirectory() { return GetCustomDir(); }
        internal string SecondaryBaseDirectory() { return GetSolutionDir_Default(); }

        /// <summary>Links marked dirty that were given no new settings were removed from the options: drop them.</summary>
        internal void WriteToRegistryEnd()
        {
            foreach (SolutionFileSource link in GetLinks())
                if (link.IsDirty() && !link.HasWrites())
                    RemoveLink(link);
        }

        internal static bool IsEmptyDirectory(DirectoryInfo directory)
        {
            try
            {
                foreach (FileSystemInfo enumerateFileSystemInfo in directory.EnumerateFileSystemInfos())
                    return false;
            }
            catch { }
            return true;
        }
    }
}
