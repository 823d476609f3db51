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
        private SolutionKey solutionKey;

        /// <summary>
        ///     Whether the solution file matches the current solution's meta data.
        /// </summary>
        public bool MatchesCurrentSolution()
        {
            if (string.IsNullOrEmpty(this.SolutionDirectory()))
                return false;
            string str = SolutionKey.Current().SolutionFile();
            if (string.IsNullOrEmpty(this.SolutionFile()) || string.IsNullOrEmpty(str))
                return false;
            string strA1 = LinkUtilities.NormalizePath(this.SolutionFile(), false);
            string strA2 = LinkUtilities.NormalizePath(str, false);
            return string.Equals(strA1, strA2);
        }

        /// <summary>
        ///     Gets the solution information used to produce the config paths.
        /// </summary>
        public SolutionKey Solution()
        {
            return solutionKey ?? (solutionKey = SolutionKey.Current());
        }

        /// <summary>
        ///     Full solution file path.
        /// </summary>
        public string SolutionFile()
        {
            return this.Solution().SolutionFile();
        }

        /// <summary>
        ///     Root directory for the solution.
        /// </summary>
        public string SolutionDirectory()
        {
            return this.Solution().SolutionDirectory();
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
                LinkUtilities.TraceException(ex);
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
        public IFileSettings FindLink(Guid id)
        {
            foreach (IFileSettings hwLink in this.GetLinks())
            {
                if (hwLink.g() == id)
                    return hwLink;
            }
            return null;
        }

        /// <summary>
        ///     Caches a list of added or modified links until the package is closed or destroyed.
        /// </summary>
        private readonly List<IFileSettings> links = new List<IFileSettings>();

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
                string str1 = this.UserXsldPath();
                if (!File.Exists(str1))
                {
                    string path2 = Path.Combine(path, "user", "SourceLinks.xsld");
                    if (File.Exists(path2))
                        str1 = path2;
                }
                string path1 = Path.Combine(path, ".va\\shared\\SourceLinks");
                if (!Directory.Exists(path1))
                    return;
                HashSet<Guid> guidSet = new HashSet<Guid>();
                if (File.Exists(str1))
                {
                    XmlConfigFile xmlConfigFile = new XmlConfigFile(str1, "SourceLinks", true);
                    foreach (XElement linkElement in LinkXmlHelper.EnumerateLinks(xmlConfigFile.RootElement()))
                    {
                        Guid? nullable = LinkUtilities.ParseGuid(LinkXmlHelper.GetSetting(linkElement, LinkSettings.Id));
                        if (nullable.HasValue)
                        {
                            XmlConfigFile xmlConfigFile2 = new XmlConfigFile(this.GetLinkFilePath(nullable.Value), "Link", false);
                            if (xmlConfigFile2.HasDocument())
                            {
                                XElement element = xmlConfigFile2.RootElement();
                                if (element != null)
                                {
                                    if (new FileInfo(xmlConfigFile2.FilePath()).Exists)
                                    {
                                        IFileSettings link = this.CreateLinkFromPair(linkElement, element);
                                        guidSet.Add(link.g());
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (string file in Directory.EnumerateFiles(path1, "*.xsld"))
                {
                    Guid? nullable = LinkUtilities.ParseGuid(Path.GetFileNameWithoutExtension(file));
                    if (nullable.HasValue)
                    {
                        Guid nullableValue = nullable.Value;
                        if (!guidSet.Contains(nullableValue))
                        {
                            XmlConfigFile xmlConfigFile = new XmlConfigFile(this.GetLinkFilePath(nullableValue), "Link", false);
                            if (xmlConfigFile.HasDocument())
                            {
                                XElement element = xmlConfigFile.RootElement();
                                if (element != null)
                                {
                                    this.CreateLinkFromStoredElement(nullableValue, true, element);
                                    guidSet.Add(nullableValue);
                                }
                            }
                        }
                    }
                }
                foreach (Guid strid in guidSet)
                    HwLinkOptions.RegisterId(strid);
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }
        }

        /// <summary>
        ///     True if any settings were removed or modified.
        /// </summary>
        public bool HasChanges()
        {
            if (this.removedIds.Count > 0)
                return true;
            foreach (IFileSettings hwLink in this.links)
            {
                if (hwLink.n())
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
            string str = LinkUtilities.NormalizePath(Path.Combine(this.SolutionDirectory(), ".va\\user\\SourceLinks"), false);
            return LinkUtilities.NormalizePath(path, false).StartsWith(str);
        }

        /// <summary>
        ///     Writes the local cache of links to the disk as required.
        /// </summary>
        public void Save()
        {
            XmlConfigFile xmlConfigFile1 = new XmlConfigFile(this.UserXsldPath(), "SourceLinks", true);
            bool flag = false;
            foreach (Guid strid in this.removedIds)
            {
                LinkXmlHelper.GetLinkById(xmlConfigFile1.RootElement(), strid, false)?.Remove();
                flag = true;
                string path = this.GetLinkFilePath(strid);
                if (File.Exists(path))
                    File.Delete(path);
            }
            this.removedIds.Clear();
            foreach (IFileSettings hwLink in this.links)
            {
                XElement xelement1 = LinkXmlHelper.GetLinkById(xmlConfigFile1.RootElement(), hwLink.g(), false);
                if (xelement1 == null || hwLink.n())
                {
                    if (xelement1 == null)
                        xelement1 = LinkXmlHelper.GetLinkById(xmlConfigFile1.RootElement(), hwLink.g(), true);
                    flag |= LinkXmlHelper.SetSetting(xelement1, LinkSettings.Enabled, hwLink.u(LinkSettings.Enabled));
                    XmlConfigFile xmlConfigFile2 = new XmlConfigFile(hwLink.m(), "Link", this.IsUserPath(hwLink.m()));
                    XElement element = xmlConfigFile2.RootElement();
                    if (element != null)
                    {
                        element.RemoveAll();
                        foreach (KeyValuePair<LinkSettings, string> keyValuePair in hwLink.q())
                        {
                            if (keyValuePair.Key != LinkSettings.None && keyValuePair.Key != LinkSettings.Id)
                                LinkXmlHelper.SetSetting(element, keyValuePair.Key, keyValuePair.Value);
                        }
                        xmlConfigFile2.Save2();
                        hwLink.o();
                    }
                }
            }
            if (!flag)
                return;
            xmlConfigFile1.Save2();
            if (!File.Exists(xmlConfigFile1.FilePath()))
                return;
            string legacyPath = Path.Combine(this.SolutionDirectory(), "user", "SourceLinks.xsld");
            if (File.Exists(legacyPath))
                File.Delete(legacyPath);
        }

        /// <summary>
        ///     Converts the provided <paramref name="options" /> into a link for this solution.
        /// </summary>
        /// <param name="options">The link to reference.</param>
        public IFileSettings CreateLinkFromOptions(HwLinkOptions options)
        {
            this.RemoveLink(this.FindLink(options.Id));
            return new IFileSettings(this, new Func<LinkSettings, string>(setting => options.GetSettingText(setting, null)));
        }

        /// <summary>
        ///     Creates a link for this solution from a stored link element.
        /// </summary>
        /// <param name="id">The link's id.</param>
        /// <param name="isEnabled">Value reported for the None setting.</param>
        /// <param name="element">The element holding the link's settings.</param>
        public IFileSettings CreateLinkFromStoredElement(Guid id, bool isEnabled, XElement element)
        {
            if (element != null)
                return new IFileSettings(this, new Func<LinkSettings, string>(setting =>
                {
                    if (setting == LinkSettings.None)
                        return isEnabled.ToString();
                    if (setting == LinkSettings.Id)
                        return id.ToString();
                    return LinkXmlHelper.GetSetting(element, setting);
                }));
            return null;
        }

        /// <summary>
        ///     Creates an <see cref="IFileSettings" /> from the link settings points.
        /// </summary>
        /// <param name="primaryElement">The user's entry that holds the link's id.</param>
        /// <param name="secondaryElement">The element holding the link's other settings.</param>
        public IFileSettings CreateLinkFromPair(XElement primaryElement, XElement secondaryElement)
        {
            if (secondaryElement != null && primaryElement != null)
                return new IFileSettings(this, new Func<LinkSettings, string>(setting =>
                {
                    if (setting == LinkSettings.Id || setting == LinkSettings.None)
                        return LinkXmlHelper.GetSetting(primaryElement, setting);
                    return LinkXmlHelper.GetSetting(secondaryElement, setting);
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
        ///     Gets the list of all <see cref="IFileSettings" />s.
        /// </summary>
        public IFileSettings[] GetLinks()
        {
            return this.links.ToArray();
        }

        /// <summary>
        ///     Adds the specified link to the settings.
        /// </summary>
        /// <param name="link">The link to add.</param>
        public void AddLink(IFileSettings link)
        {
            if (link == null)
                return;
            this.removedIds.Remove(link.g());
            this.links.Add(link);
        }

        /// <summary>
        ///     Removes the specified link from the list of managed links.
        /// </summary>
        /// <param name="link">The link to remove.</param>
        public bool RemoveLink(IFileSettings link)
        {
            if (link == null || !this.links.Remove(link))
                return false;
            this.removedIds.Add(link.g());
            return true;
        }

        /// <summary>
        ///     True if the link with the given Id is found, otherwise false.
        /// </summary>
        /// <param name="id">The global identifier for the link.</param>
        public bool ContainsLink(Guid id)
        {
            foreach (IFileSettings hwLink in this.links)
            {
                if (hwLink.g() == id)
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
            int num = 0;
            foreach (IFileSettings hwLink in this.GetLinks())
            {
                if (options.FindLinkById(hwLink.g(), false) == null)
                {
                    HwLinkOptions[] newLinks = new[] { new HwLinkOptions((ISettingsSource<LinkSettings>)hwLink, HwLinkOptions.LinkScope.SolutionShared) };
                    options.AddLinks(newLinks);
                    ++num;
                }
            }
            return num;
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
            int num = 0;
            foreach (HwLinkOptions hwLinkOptions in options.ValidLinksCopy)
            {
                if (ContainsLink(hwLinkOptions.Id))
                {
                    options.RemoveLink(hwLinkOptions);
                    ++num;
                }
            }
            return num;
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
