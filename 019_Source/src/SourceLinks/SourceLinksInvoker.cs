/*
 * Dispatches named commands received through IMethodInvoker.Invoke on the UI thread to handlers
 * that change link options, load test plugins, log options-page and link state, manage an _AST
 * folder under the solution, and run TestCase subclasses found by reflection. Handlers read their
 * arguments by position from the object array, and those that check their argument count report a
 * wrong count or an unknown name by passing a message to OptionsManager.aj. The file-system
 * commands share one path rule: GetAstDirectory joins the raw solution directory with _AST. The
 * override, log, read-only and delete commands act on that tree, and the copy command acts on the
 * .va SourceLinks folders of the solution directories. One instance is kept in a static field that
 * GetOrReleaseInstance creates or clears.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Threading;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DradaVia.SourceLinks
{
    using VAOpsWinNet;
    using VisualAssist.Interop;

    internal class SourceLinksInvoker : IMethodInvoker
    {
        /// <summary>
        /// The single shared instance. GetOrReleaseInstance is the only code here that sets it.
        /// </summary>
        private static SourceLinksInvoker instance;

        /// <summary>
        /// With create true, this builds the instance on first use and returns it. With create
        /// false, it clears the field and returns it, so the result is then always null.
        /// </summary>
        internal static SourceLinksInvoker GetOrReleaseInstance(bool create)
        {
            if (!create)
            {
                if ((SourceLinksInvoker) null != SourceLinksInvoker.instance)
                    SourceLinksInvoker.instance = (SourceLinksInvoker) null;
                return SourceLinksInvoker.instance;
            }
            if ((SourceLinksInvoker) null == SourceLinksInvoker.instance)
                SourceLinksInvoker.instance = new SourceLinksInvoker();
            return SourceLinksInvoker.instance;
        }

        public object Invoke(string methodName, object[] args)
        {
            // Throws unless called on the Visual Studio UI thread, so every command below runs
            // there, file-system ones included.
            ThreadHelper.ThrowIfNotOnUIThread("Invoke");
            // Names are matched exactly and case-sensitively. Every branch returns null, and an
            // unmatched name is reported instead of thrown.
            switch (methodName)
            {
                case "LogLinks":
                    this.LogLinks(args);
                    break;
                case "LogArgs":
                    this.LogArgs(args);
                    break;
                case "Notify":
                    this.Notify(args);
                    break;
                case "Set":
                    this.SetProperty(args);
                    break;
                case "LoadPlugin":
                    this.LoadPlugin(args);
                    break;
                case "SetLinkProperty":
                    this.SetLinkProperty(args);
                    break;
                case "UpdatePrefs":
                    // The IDisposable returned by TestFactory.a surrounds only the call that
                    // follows and is disposed right after it.
                    using (TestFactory.a(false, new bool?(true)))
                        OptionsManager.z((IMethodInvoker) this, OptionsManager.pt);
                    break;
                case "LoadEnabledDefault":
                    using (TestFactory.a(false, new bool?(true)))
                    {
                        HwOptions asTenabledDefaultOptions = HwOptions.ASTEnabledDefaultOptions;
                        // Dirty flags are cleared on each link before the options object is passed
                        // to OptionsManager.z, so the links handed on carry no dirty state.
                        foreach (HwLinkOptions hwLinkOptions in asTenabledDefaultOptions.ValidLinksCopy)
                            hwLinkOptions.ClearDirtyFlags();
                        OptionsManager.z((IMethodInvoker) this, asTenabledDefaultOptions);
                    }
                    break;
                case "OverrideXmlSlnPath":
                    // The override is set first and the delete runs afterwards, so
                    // DeleteXmlSlnPath resolves GetAstDirectory only after OverrideXmlSlnPath has
                    // finished.
                    SourceLinksInvoker.OverrideXmlSlnPath(args);
                    SourceLinksInvoker.DeleteXmlSlnPath();
                    break;
                case "CopyXmlSlnPathToOverridden":
                    SourceLinksInvoker.CopyXmlSlnPathToOverridden(args);
                    break;
                case "LogXmlSlnPath":
                    SourceLinksInvoker.LogXmlSlnPath();
                    break;
                case "MakeXmlSlnReadOnly":
                    SourceLinksInvoker.SetAstReadOnly(true);
                    break;
                case "DeleteXmlSlnPath":
                    SourceLinksInvoker.DeleteXmlSlnPath();
                    break;
                case "LogPage":
                    SourceLinksInvoker.LogPage();
                    break;
                case "LogPageLinks":
                    SourceLinksInvoker.LogPageLinks();
                    break;
                case "LogSelectedLink":
                    SourceLinksInvoker.LogSelectedLink();
                    break;
                case "LogSelectedLinkPluginSettings":
                    SourceLinksInvoker.LogSelectedLinkPluginSettings();
                    break;
                case "LocalTests":
                    this.RunLocalTests(args);
                    break;
                default:
                    OptionsManager.aj(string.Format("Unknown SourceLinksAST invoker method: '{0}'", (object) methodName), true);
                    break;
            }
            return (object) null;
        }

        /// <summary>
        /// Reads only the first CategoryAttribute declared on the type itself (inherit is false)
        /// and compares with the invariant culture. For example, [Category("Parser")] matches
        /// "parser" when ignoreCase is true but not when it is false. A type without the attribute
        /// never matches.
        /// </summary>
        private static bool HasCategory(Type type, string category, bool ignoreCase = true)
        {
            object[] customAttributes = type.GetCustomAttributes(typeof(CategoryAttribute), false);
            if (customAttributes == null || customAttributes.Length == 0)
                return false;
            CategoryAttribute categoryAttribute = customAttributes[0] as CategoryAttribute;
            if (categoryAttribute == null)
                return false;
            StringComparison comparisonType = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
            return string.Equals(categoryAttribute.Category, category, comparisonType);
        }

        /// <summary>
        /// Returns the DisplayName of the first DisplayNameAttribute declared directly on the type,
        /// or an empty string when the type has none.
        /// </summary>
        private static string GetDisplayName(Type type)
        {
            object[] customAttributes = type.GetCustomAttributes(typeof(DisplayNameAttribute), false);
            if (customAttributes == null || customAttributes.Length == 0)
                return string.Empty;
            DisplayNameAttribute displayNameAttribute = customAttributes[0] as DisplayNameAttribute;
            if (displayNameAttribute == null)
                return string.Empty;
            return displayNameAttribute.DisplayName;
        }

        /// <summary>
        /// Every _AST command resolves its folder here. For example, a raw solution directory
        /// Work\Sln gives Work\Sln\_AST. Nothing is cached, so the result follows whatever
        /// SolutionKey.Current is at the moment of the call.
        /// </summary>
        private static string GetAstDirectory()
        {
            return Path.Combine(SolutionKey.Current.RawSolutionDirectory, "_AST");
        }

        /// <summary>
        /// Returns the content of the first HwOptionsPage in VaOpsPageBase.Pages whose Content is
        /// an HwOptionsCtrl, or null when there is none. The Log* callers then return without
        /// output.
        /// </summary>
        private static HwOptionsCtrl FindOptionsControl()
        {
            foreach (VaOpsPageBase page in VaOpsPageBase.Pages)
            {
                HwOptionsPage hwOptionsPage = page as HwOptionsPage;
                if (hwOptionsPage != null)
                {
                    HwOptionsCtrl hwOptionsCtrl = hwOptionsPage.Content as HwOptionsCtrl;
                    if (hwOptionsCtrl != null)
                        return hwOptionsCtrl;
                }
            }
            return (HwOptionsCtrl) null;
        }

        /// <summary>
        /// Builds one text block from the link's own SaveSettings output followed by ReadOnly,
        /// Scope and Dirty lines, and masks GUIDs in the whole block before passing it on. A
        /// selected item whose Tag is not HwLinkOptions produces no output, while having no
        /// selection produces a message.
        /// </summary>
        private static void LogSelectedLink()
        {
            HwOptionsCtrl hwOptionsCtrl = SourceLinksInvoker.FindOptionsControl();
            if (hwOptionsCtrl == null)
                return;
            System.Windows.Forms.ListViewItem listViewItem = hwOptionsCtrl?.GetSelectedItem();
            if (listViewItem != null)
            {
                HwLinkOptions hwLinkOptions = listViewItem.Tag as HwLinkOptions;
                if (hwLinkOptions != null)
                {
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                    hwLinkOptions.SaveSettings(new LinkSettingsTextWriter(stringBuilder, "\r\n"), false);
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine(string.Format("ReadOnly: {0}", (object) hwLinkOptions.ReadOnly));
                    stringBuilder.AppendLine(string.Format("Scope: {0}", (object) hwLinkOptions.Scope));
                    stringBuilder.AppendLine(string.Format("Dirty: {0}", (object) hwLinkOptions.IsDirty));
                    OptionsManager.c(LinkUtilities.MaskGuids(stringBuilder.ToString()));
                }
            }
            else
                OptionsManager.c("No link is selected!");
        }

        private static void LogSelectedLinkPluginSettings()
        {
            HwOptionsCtrl hwOptionsCtrl = SourceLinksInvoker.FindOptionsControl();
            if (hwOptionsCtrl == null)
                return;
            System.Windows.Forms.ListViewItem listViewItem = hwOptionsCtrl?.GetSelectedItem();
            if (listViewItem != null)
            {
                if (!(listViewItem.Tag is HwLinkOptions hwLinkOptions))
                    return;
                string settingsFile = hwLinkOptions.PluginSettingsFile;
                // A link with no plugin settings file logs nothing at all.
                if (string.IsNullOrEmpty(settingsFile))
                    return;
                // The path is shortened and GUID-masked only for display. The existence check and
                // the read below use the full path.
                OptionsManager.c(LinkUtilities.MaskGuids(LinkUtilities.ShortenPath(settingsFile, 6)));
                if (!File.Exists(settingsFile))
                {
                    OptionsManager.c("File does not exist.");
                }
                else
                {
                    // Keeps only the low eight bits of the attribute flags, so any higher flag
                    // bits are left out of the logged value.
                    FileAttributes attributes = File.GetAttributes(settingsFile) & (FileAttributes) 255;
                    OptionsManager.c(string.Format("Attributes: {0}", (object) attributes));
                    SourceLinksInvoker.LogXmlFile(settingsFile, 0U);
                }
            }
            else
                OptionsManager.c("No link is selected!");
        }

        private static void LogPage()
        {
            HwOptionsCtrl hwOptionsCtrl = SourceLinksInvoker.FindOptionsControl();
            if (hwOptionsCtrl == null)
                return;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // The whole control dump is gathered first and passed on as one message, starting at
            // indent zero.
            LinkUtilities.AppendControlDump(hwOptionsCtrl, stringBuilder, 0U);
            OptionsManager.c(stringBuilder.ToString());
        }

        private static void LogPageLinks()
        {
            HwOptionsCtrl hwOptionsCtrl = SourceLinksInvoker.FindOptionsControl();
            // Nothing is logged when the page is absent or its links list is null.
            if (hwOptionsCtrl == null || hwOptionsCtrl.linksList == null)
                return;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            LinkUtilities.AppendListViewDump(hwOptionsCtrl.linksList, stringBuilder, 0U);
            OptionsManager.c(stringBuilder.ToString());
        }

        /// <summary>
        /// Expects exactly one argument, which is trimmed and placed under _AST. For example,
        /// "case1" gives the override solution file _AST\case1\test.sln with _AST\case1 as its
        /// directory. On a wrong count the message is sent and subPath stays null, so the method
        /// returns, as it also does for a blank argument. A rooted argument bypasses _AST, because
        /// Path.Combine returns a rooted second path unchanged.
        /// </summary>
        private static void OverrideXmlSlnPath(object[] args)
        {
            string subPath = (string) null;
            if (args != null && args.Length == 1)
                subPath = args[0].ToString().Trim();
            else
                OptionsManager.aj("Invalid args count for SourceLinksAST:OverrideXmlSlnPath;[path]", true);
            if (string.IsNullOrEmpty(subPath))
                return;
            string str = Path.Combine(SourceLinksInvoker.GetAstDirectory(), subPath);
            SolutionKey.SetOverride(Path.Combine(str, "test.sln"), str);
        }

        /// <summary>
        /// A missing file is skipped silently. Otherwise the content has GUIDs masked and regex
        /// attributes removed, and then every line is indented by indent tabs.
        /// </summary>
        private static void LogXmlFile(string path, uint indent = 0)
        {
            if (!File.Exists(path))
                return;
            OptionsManager.c(LinkUtilities.IndentText(LinkUtilities.RemoveRegexAttributes(LinkUtilities.MaskGuids(File.ReadAllText(path))), indent, "\t"));
        }

        /// <summary>
        /// Walks the tree depth-first and logs each entry's name and attributes at the current tab
        /// depth. Files ending in .xml or .xsld (any letter case) also have their content logged at
        /// that same depth, and each subdirectory is walked one tab deeper. For example,
        /// _AST\a\b.xml logs "a" at depth 0, then "b.xml" and its content at depth 1.
        /// </summary>
        private static void LogDirectory(DirectoryInfo directory, uint indent = 0)
        {
            foreach (FileSystemInfo fileSystemInfo in directory.EnumerateFileSystemInfos())
            {
                OptionsManager.c(LinkUtilities.IndentText(string.Format("{0}, {1}", (object) LinkUtilities.MaskGuids(fileSystemInfo.Name), (object) fileSystemInfo.Attributes), indent, "\t"));
                FileInfo fileInfo = fileSystemInfo as FileInfo;
                if (fileInfo != null)
                {
                    string extension = Path.GetExtension(fileSystemInfo.FullName);
                    if (string.Compare(".xsld", extension, true) == 0 || string.Compare(".xml", extension, true) == 0)
                        SourceLinksInvoker.LogXmlFile(fileSystemInfo.FullName, indent);
                }
                DirectoryInfo subDirectory = fileSystemInfo as DirectoryInfo;
                if (subDirectory != null)
                    SourceLinksInvoker.LogDirectory(subDirectory, indent + 1U);
            }
        }

        private static void LogXmlSlnPath()
        {
            SourceLinksInvoker.LogDirectory(new DirectoryInfo(SourceLinksInvoker.GetAstDirectory()), 0U);
        }

        private static void DeleteXmlSlnPath()
        {
            // Read-only is cleared from every file first, because a recursive DirectoryInfo.Delete
            // fails on read-only files. SetAstReadOnly does nothing when the folder is missing.
            SourceLinksInvoker.SetAstReadOnly(false);
            string path = SourceLinksInvoker.GetAstDirectory();
            if (!Directory.Exists(path))
                return;
            new DirectoryInfo(path)
            {
                // The top folder's own attributes are reset to Normal just before the recursive
                // delete.
                Attributes = FileAttributes.Normal
            }.Delete(true);
        }

        /// <summary>
        /// Wraps the flag in a ReadOnlyState that is passed by reference through the whole
        /// recursive walk.
        /// </summary>
        private static void SetReadOnly(string path, bool readOnly)
        {
            SourceLinksInvoker.ReadOnlyState state;
            state.IsReadOnly = readOnly;
            SourceLinksInvoker.ApplyToDirectory(path, ref state);
        }

        /// <summary>
        /// Creates the target, copies the source's files into it with overwrite on, then creates
        /// each subdirectory and recurses into it. When onCopied is given, it is called with the
        /// created directories and copied files as they appear, so MarkReadOnly or ClearReadOnly
        /// can adjust attributes during the copy.
        /// </summary>
        private static void CopyDirectory(
          DirectoryInfo source,
          DirectoryInfo target,
          Action<FileSystemInfo> onCopied = null)
        {
            DirectoryInfo createdDirectory = Directory.CreateDirectory(target.FullName);
            if (onCopied != null)
                onCopied((FileSystemInfo) createdDirectory);
            foreach (FileInfo file in source.GetFiles())
            {
                FileInfo copiedFile = file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                if (onCopied != null)
                    onCopied((FileSystemInfo) copiedFile);
            }
            foreach (DirectoryInfo directory in source.GetDirectories())
            {
                DirectoryInfo subDirectory = target.CreateSubdirectory(directory.Name);
                if (onCopied != null)
                    onCopied((FileSystemInfo) subDirectory);
                SourceLinksInvoker.CopyDirectory(directory, subDirectory, onCopied);
            }
        }

        private static void CopyDirectory(string source, string target, Action<FileSystemInfo> onCopied = null)
        {
            SourceLinksInvoker.CopyDirectory(new DirectoryInfo(source), new DirectoryInfo(target), onCopied);
        }

        /// <summary>
        /// Requires an active SolutionKey override. Copies the .va shared and user SourceLinks
        /// folders from RawSolutionDirectory to SolutionDirectory. When the flag is true (the
        /// default), the shared copies get ReadOnly set and the user copies get it cleared. When
        /// the flag is false, no callback touches attributes.
        /// </summary>
        private static void CopyXmlSlnPathToOverridden(object[] args)
        {
            if (!SolutionKey.HasOverride)
            {
                OptionsManager.aj("Solution directory is not overridden for AST!", true);
            }
            else
            {
                bool flag = true;
                if (args != null && args.Length == 1)
                    bool.TryParse(args[0].ToString(), out flag);
                string solutionPathSolutionBuildManager = SolutionKey.Current.SolutionDirectory;
                string solutionPathA = SolutionKey.Current.RawSolutionDirectory;
                // Nothing is copied when the raw solution directory is missing. A missing shared
                // folder still lets the user folder be copied.
                if (!Directory.Exists(solutionPathA))
                    return;
                string str1 = Path.Combine(solutionPathA, ".va\\shared\\SourceLinks");
                if (Directory.Exists(str1))
                {
                    string str2 = Path.Combine(solutionPathSolutionBuildManager, ".va\\shared\\SourceLinks");
                    if (!flag)
                        SourceLinksInvoker.CopyDirectory(str1, str2, (Action<FileSystemInfo>) null);
                    else
                        SourceLinksInvoker.CopyDirectory(str1, str2, new Action<FileSystemInfo>(SourceLinksInvoker.MarkReadOnly));
                }
                string str3 = Path.Combine(solutionPathA, ".va\\user\\SourceLinks");
                if (!Directory.Exists(str3))
                    return;
                string str4 = Path.Combine(solutionPathSolutionBuildManager, ".va\\user\\SourceLinks");
                if (!flag)
                    SourceLinksInvoker.CopyDirectory(str3, str4, (Action<FileSystemInfo>) null);
                else
                    SourceLinksInvoker.CopyDirectory(str3, str4, new Action<FileSystemInfo>(SourceLinksInvoker.ClearReadOnly));
            }
        }

        private static void SetAstReadOnly(bool readOnly)
        {
            string path = SourceLinksInvoker.GetAstDirectory();
            if (!Directory.Exists(path))
                return;
            SourceLinksInvoker.SetReadOnly(path, readOnly);
        }

        /// <summary>
        /// Requires exactly one argument naming a category. An empty string runs every TestCase
        /// subclass in this assembly; otherwise only types whose first CategoryAttribute matches,
        /// ignoring case, are run. Each test is built with Activator.CreateInstance and run in
        /// turn, and the result is reported as OK or FAILED. A failure adds an &lt;Error&gt; block,
        /// and any text the test logged is then shown in a &lt;Log&gt; block.
        /// </summary>
        private void RunLocalTests(object[] args)
        {
            string str = (string) null;
            if (args != null && args.Length == 1)
                str = args[0].ToString();
            else
            {
                OptionsManager.aj("Invalid args count for SourceLinksAST:LocalTests;[Category]", true);
                return;
            }
            if (!string.IsNullOrEmpty(str))
                OptionsManager.aj("Tests category: " + str, true);
            // Suppresses the blank separator line before the first test only.
            bool flag = true;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            foreach (Type type in executingAssembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof (SourceLinksInvoker.TestCase)) && (string.IsNullOrEmpty(str) || SourceLinksInvoker.HasCategory(type, str)))
                {
                    if (!flag)
                        OptionsManager.aj("", true);
                    else
                        flag = false;
                    // Declared outside the try so the finally can read the log even after Run
                    // throws. It stays null when construction fails, and then no log is printed.
                    SourceLinksInvoker.TestCase testCase = (SourceLinksInvoker.TestCase) null;
                    try
                    {
                        testCase = (SourceLinksInvoker.TestCase) Activator.CreateInstance(type);
                        testCase.Run();
                        OptionsManager.aj("Test: " + (SourceLinksInvoker.GetDisplayName(type) ?? "X") + " - OK", true);
                    }
                    catch (Exception ex)
                    {
                        OptionsManager.aj("Test: " + (SourceLinksInvoker.GetDisplayName(type) ?? "X") + " - **FAILED**", true);
                        // An exception with an empty message produces only the FAILED line.
                        if (!string.IsNullOrEmpty(ex.Message))
                        {
                            OptionsManager.aj("<Error>", true);
                            OptionsManager.aj(ex.Message, true);
                            // The prefix grows by "- " at each nesting level. The first inner
                            // exception's lines start with "- ", the next with "- - ", and each
                            // line of a multi-line message gets the prefix.
                            string str1 = "- ";
                            for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                            {
                                using (StringReader stringReader = new StringReader(innerException.Message))
                                {
                                    for (string str2 = stringReader.ReadLine(); str2 != null; str2 = stringReader.ReadLine())
                                        OptionsManager.aj(str1 + str2, true);
                                }
                                str1 += "- ";
                            }
                            OptionsManager.aj("</Error>", true);
                        }
                    }
                    finally
                    {
                        string log = testCase != null ? testCase.GetLog : (string) null;
                        if (log != null)
                        {
                            OptionsManager.aj("<Log>", true);
                            OptionsManager.aj(log, true);
                            OptionsManager.aj("</Log>", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first non-null link in AllLinksCopy whose Name equals name exactly (ordinal,
        /// case-sensitive), or null when none matches.
        /// </summary>
        private HwLinkOptions FindLink(string name)
        {
            foreach (HwLinkOptions current in OptionsManager.pt.AllLinksCopy)
            {
                if (current != null && current.Name.Equals(name))
                    return current;
            }
            return (HwLinkOptions) null;
        }

        /// <summary>
        /// Expects a link name, a property name and a value. The raw value object is passed to
        /// SetSettingValue without conversion. An unknown link name is ignored silently, and any
        /// exception is caught and logged in full.
        /// </summary>
        private void SetLinkProperty(object[] args)
        {
            try
            {
                if (args == null || args.Length != 3)
                {
                    OptionsManager.aj("Invalid args count for SourceLinksAST:SetLinkProperty;[LinkName];[PropertyName];[Value]", true);
                }
                else
                {
                    HwLinkOptions hwLinkOptions = this.FindLink(Convert.ToString(args[0]));
                    if (hwLinkOptions != null)
                    {
                        string str = Convert.ToString(args[1]);
                        LinkSettings result;
                        // Enum.TryParse without ignoreCase is case-sensitive and also accepts
                        // numeric text.
                        if (!Enum.TryParse<LinkSettings>(str, out result))
                            OptionsManager.aj(string.Format("Unknown Link property name: '{0}'", (object) str), true);
                        else
                            hwLinkOptions.SetSettingValue(result, args[2]);
                    }
                }
            }
            catch (Exception ex)
            {
                OptionsManager.aj("SourceLinksAST:SetLinkProperty failed with exception:", true);
                OptionsManager.aj(ex.ToString(), true);
            }
        }

        /// <summary>
        /// Expects a link name, a plugin name and plugin flags, and looks up the link the same way
        /// FindLink does. A missing link or an empty plugin name returns silently. The flags go
        /// through Enum.Parse, which is case-sensitive, accepts comma-separated names and throws on
        /// an unknown name. That exception, like any later one, is caught and logged with its full
        /// text.
        /// </summary>
        private void LoadPlugin(object[] args)
        {
            try
            {
                if (args == null || args.Length != 3)
                {
                    OptionsManager.aj("Invalid args count for SourceLinksAST:LoadPlugin;[LinkName];[PluginName];[PluginFlags]", true);
                }
                else
                {
                    string str = Convert.ToString(args[0]);
                    HwLinkOptions hwLinkOptions = (HwLinkOptions) null;
                    foreach (HwLinkOptions current in OptionsManager.pt.AllLinksCopy)
                    {
                        if (current != null && current.Name.Equals(str))
                        {
                            hwLinkOptions = current;
                            break;
                        }
                    }
                    if (hwLinkOptions == null)
                        return;
                    string path = Convert.ToString(args[1]);
                    if (string.IsNullOrEmpty(path))
                        return;
                    PluginFlags result = (PluginFlags) Enum.Parse(typeof (PluginFlags), Convert.ToString(args[2]));
                    TestFactory testFactory = (TestFactory) null;
                    // The factory is built inside one TestFactory.a scope and passed to
                    // OptionsManager.f inside another. Only after that is the link pointed at the
                    // plugin and the fault applied.
                    using (TestFactory.a(true, new bool?()))
                        testFactory = new TestFactory(path, result, TestFactory.TestFactoryFault.a);
                    using (TestFactory.a(false, new bool?()))
                        OptionsManager.f(testFactory, new Guid?());
                    hwLinkOptions.PluginName = PluginName2.CreateFromName(path, new Guid?());
                    // The plugin name also serves as the fault name.
                    PluginFaultInjector.ApplyFault(path, testFactory, hwLinkOptions);
                    OptionsManager.aj(string.Format("Loaded plugin '{0}' with flags '{1}' to link '{2}'", (object) path, (object) result, (object) str), true);
                }
            }
            catch (Exception ex)
            {
                OptionsManager.aj("SourceLinksAST:LoadPlugin failed with exception:", true);
                OptionsManager.aj(ex.ToString(), true);
            }
        }

        /// <summary>
        /// Recognises only the Logging notification, which takes exactly one value.
        /// Convert.ToBoolean accepts "True" or "False" in any case and throws FormatException on
        /// other text. That exception is not caught here and leaves Invoke.
        /// </summary>
        private void Notify(object[] args)
        {
            if (args != null && args.Length >= 1)
            {
                string str = Convert.ToString(args[0]);
                if (str == "Logging")
                {
                    if (args.Length == 2)
                        OptionsManager.ad(Convert.ToBoolean(args[1]));
                    else
                        OptionsManager.aj("Invalid args count for SourceLinksAST:Notify;Logging;[True/False]", true);
                }
                else
                    OptionsManager.aj(string.Format("Unknown SourceLinksAST invoker notification: '{0}'", (object) str), true);
            }
            else
                OptionsManager.aj("Invalid args count for SourceLinksAST:Notify;[Name];[Opt. Value1];...;[Opt. ValueN]", true);
        }

        /// <summary>
        /// Needs a property name and at least one value, and each known property takes exactly one.
        /// A non-boolean EnableInPlainText value throws out of Invoke, while a bad MouseAction name
        /// is caught and only its message is reported.
        /// </summary>
        private void SetProperty(object[] args)
        {
            if (args != null && args.Length >= 2)
            {
                string str = Convert.ToString(args[0]);
                switch (str)
                {
                    case "EnableInPlainText":
                        if (args.Length == 2)
                            OptionsManager.pt.EnableInPlainText = Convert.ToBoolean(args[1]);
                        else
                            OptionsManager.aj("Invalid args count for SourceLinksAST:Set;EnableInPlainText;[True/False]", true);
                        break;
                    case "MouseAction":
                        if (args.Length == 2)
                        {
                            try
                            {
                                // Enum.Parse without ignoreCase is case-sensitive and also accepts
                                // numeric text.
                                OptionsManager.pt.MouseAction = (HwMouseAction) Enum.Parse(typeof (HwMouseAction), Convert.ToString(args[1]));
                            }
                            catch (Exception ex)
                            {
                                OptionsManager.aj(ex.Message, true);
                            }
                        }
                        else
                            OptionsManager.aj("Invalid args count for SourceLinksAST:Set;MouseAction;[DoubleClick/CtrlClick/AltClick]", true);
                        break;
                    default:
                        OptionsManager.aj(string.Format("Unknown SourceLinksAST invoker property: '{0}'", (object) str), true);
                        break;
                }
            }
            else
                OptionsManager.aj("Invalid args count for SourceLinksAST:Set;[Name];[Value1];...;[ValueN]", true);
        }

        /// <summary>
        /// Sends each argument as a separate message, converted with Convert.ToString, which turns
        /// a null element into an empty string.
        /// </summary>
        private void LogArgs(object[] args)
        {
            foreach (object arg in args)
                OptionsManager.aj(Convert.ToString(arg), true);
        }

        private void LogLinks(object[] args)
        {
            SourceLinksInvoker.LineRangeLogger cdLogLinksOperation = new SourceLinksInvoker.LineRangeLogger();
            ThreadHelper.ThrowIfNotOnUIThread("LogLinks");
            cdLogLinksOperation.Source = PageCache.GetCurrentInstance();
            if (cdLogLinksOperation.Source == null)
                return;
            cdLogLinksOperation.StartLine = Convert.ToInt32(args[0]);
            cdLogLinksOperation.EndLine = Convert.ToInt32(args[1]);
            cdLogLinksOperation.Source.GetTagsForAll(new Action<IEnumerable<ITagSpan<LinkTag>>>(cdLogLinksOperation.LogMarkers));
        }

        /// <summary>
        /// Recurses depth-first and changes attributes only on files. Directories keep their own
        /// attributes.
        /// </summary>
        private static void ApplyToDirectory(string path, ref SourceLinksInvoker.ReadOnlyState state)
        {
            foreach (string file in Directory.GetFiles(path))
                SourceLinksInvoker.ApplyToFile(file, ref state);
            foreach (string directory in Directory.GetDirectories(path))
                SourceLinksInvoker.ApplyToDirectory(directory, ref state);
        }

        private static void ApplyToFile(string path, ref SourceLinksInvoker.ReadOnlyState state)
        {
            // Only the ReadOnly bit changes. The OR and AND-NOT masks keep every other attribute
            // bit as it was.
            if (state.IsReadOnly)
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            else
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Callback for CopyDirectory. Directories are skipped, and a file's attributes are written
        /// only when ReadOnly is not already set.
        /// </summary>
        internal static void MarkReadOnly(FileSystemInfo info)
        {
            if (info.Attributes.HasFlag(FileAttributes.Directory))
                return;
            if (!info.Attributes.HasFlag(FileAttributes.ReadOnly))
                info.Attributes |= FileAttributes.ReadOnly;
        }

        /// <summary>
        /// Callback for CopyDirectory. Directories are skipped, and a file's attributes are written
        /// only when ReadOnly is actually set.
        /// </summary>
        internal static void ClearReadOnly(FileSystemInfo info)
        {
            if (info.Attributes.HasFlag(FileAttributes.Directory))
            {
                return;
            }
            if (info.Attributes.HasFlag(FileAttributes.ReadOnly))
                info.Attributes &= ~FileAttributes.ReadOnly;
        }

        /// <summary>
        /// Base class for the tests that RunLocalTests finds. Each subclass needs a public
        /// parameterless constructor for Activator.CreateInstance and signals failure by throwing
        /// from Run. Text collected here is printed after the test whether it passed or failed.
        /// </summary>
        internal abstract class TestCase
        {
            /// <summary>
            /// Created on the first write, so GetLog returns null until something is logged.
            /// </summary>
            private System.Text.StringBuilder log;

            public abstract void Run();

            /// <summary>
            /// By default, writes only when OptionsManager.k() returns true. Entries are separated
            /// by line breaks, and null or empty text is written as [Null] or [Empty]. For example,
            /// LogLine("a") then LogLine("") gives "a", a line break, then "[Empty]".
            /// </summary>
            protected void LogLine(string text, bool onlyWhenLogging = true)
            {
                if (!onlyWhenLogging || OptionsManager.k())
                {
                    if (this.log == null)
                        this.log = new System.Text.StringBuilder();
                    if (this.log.Length > 0)
                        this.log.AppendLine();
                    if (text == null)
                        this.log.Append("[Null]");
                    else if (text.Length == 0)
                        this.log.Append("[Empty]");
                    else
                        this.log.Append(text);
                }
            }

            /// <summary>
            /// Uses the same gating and placeholders as LogLine but appends with no separator, so
            /// the text continues the current line.
            /// </summary>
            protected void LogText(string text, bool onlyWhenLogging = true)
            {
                if (!onlyWhenLogging || OptionsManager.k())
                {
                    if (this.log == null)
                        this.log = new System.Text.StringBuilder();
                    if (text == null)
                        this.log.Append("[Null]");
                    else if (text.Length == 0)
                        this.log.Append("[Empty]");
                    else
                        this.log.Append(text);
                }
            }

            /// <summary>
            /// Drops the buffer, so GetLog returns null and RunLocalTests prints no Log block.
            /// </summary>
            protected void ClearLog()
            {
                if (this.log == null)
                    return;
                this.log = (System.Text.StringBuilder) null;
            }

            public virtual string GetLog
            {
                get
                {
                    return this.log?.ToString();
                }
            }

            protected static bool IsLoggingEnabled
            {
                get
                {
                    return OptionsManager.k();
                }
            }
        }

        /// <summary>
        /// Holds the source and line range for one LogLinks request. LogMarkers is the callback
        /// passed to GetTagsForAll.
        /// </summary>
        private sealed class LineRangeLogger
        {
            public PageCache Source;
            public int StartLine;
            public int EndLine;

            internal void LogMarkers(IEnumerable<ITagSpan<LinkTag>> tagSpans)
            {
                try
                {
                    if (tagSpans == null)
                        return;
                    foreach (ITagSpan<LinkTag> itagSpan in tagSpans)
                    {
                        MarkerContext markerContext = itagSpan.Tag.GetMarkerContext();
                        // StartLine is inclusive and EndLine exclusive. Tags without a marker
                        // context are skipped, and each matching context's text goes through
                        // TestFactory.f before it is logged.
                        if (markerContext != null && markerContext.Line >= this.StartLine && markerContext.Line < this.EndLine)
                            OptionsManager.aj(TestFactory.f(((object) markerContext).ToString()), true);
                    }
                }
                finally
                {
                    // Runs even if enumeration throws, passing null back to the same source's
                    // GetTagsForAll once this callback is done.
                    this.Source.GetTagsForAll((Action<IEnumerable<ITagSpan<LinkTag>>>) null);
                }
            }
        }

        /// <summary>
        /// Carries the read-only flag by reference through the recursive attribute walk.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ReadOnlyState
        {
            public bool IsReadOnly;
        }
    }
}
