/*
 * Static helpers shared across the extension: they read the active file, project and solution
 * paths through the DTE automation object, expand $(NAME) variables in strings, open URLs or shell
 * commands, and read and write settings under a subkey of a swappable registry root.
 * WriteRegistryValue and ReadRegistryValue use matching encodings, so a bool or byte-backed enum
 * written as a one-byte binary value reads back as the same type. The DTE-based methods must run
 * on the UI thread; the resolver from CreateIdeVariableResolver defers those calls until a
 * variable is first resolved, then caches the result. In debug mode the path getters shorten their
 * results, and registry writes and deletes are skipped while a solution override is active.
 * Logging helpers format messages and exception chains for the host log and the debugger output,
 * and dump helpers write WinForms control trees as indented text.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Win32 = Microsoft.Win32;
using WinForms = System.Windows.Forms;
using WinInterop = System.Windows.Interop;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// All members are static apart from the nested helper classes. The registry root and the
    /// cached base path are process-wide state shared by every registry helper below.
    /// </summary>
    internal static class LinkUtilities
    {
        // opens an Explorer window with the file selected
        internal static bool SelectInExplorer(string fullPath)
        {
            // An empty path is rejected with the same exception as null, so callers never reach
            // the shell calls with nothing to select.
            if (string.IsNullOrEmpty(fullPath))
                throw new ArgumentNullException("fullPath");

            // A relative path is made absolute against the process's current directory, because
            // the shell call needs a fully qualified path to build an item ID list.
            fullPath = Path.GetFullPath(fullPath);
            // The shell returns a pointer to an item ID list (PIDL) for the path, or zero when it
            // cannot make one; that zero case becomes the false result below.
            IntPtr nativeFolder = NativeMethods2.ILCreateFromPathW(fullPath);

            if (nativeFolder != IntPtr.Zero)
            {
                try
                {
                    // With a count of zero and no child array, the shell treats the PIDL itself as
                    // the item: it opens its parent folder and selects it. A failing HRESULT is
                    // turned into an exception instead of a false result.
                    Marshal.ThrowExceptionForHR(NativeMethods2.SHOpenFolderAndSelectItems(nativeFolder, 0, IntPtr.Zero, 0));
                    return true;
                }
                finally
                {
                    // The PIDL is allocated by the shell and must be freed here; the finally block
                    // frees it even when ThrowExceptionForHR throws.
                    NativeMethods2.ILFree(nativeFolder);
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Scans from the end and returns the index of the separator that has n others after it, so
        /// n = 0 finds the last separator. Both the primary and the alternate separator count.
        /// Returns -1 when the path has n or fewer separators.
        /// </summary>
        private static int FindNthBackslash(string str, int n)
        {
            for (int index = str.Length - 1; index >= 0; --index)
            {
                if ((int)str[index] == (int)Path.DirectorySeparatorChar || (int)str[index] == (int)Path.AltDirectorySeparatorChar)
                {
                    // The post-decrement tests the old count, so for "C:\a\b\c\d.sln" with n = 1
                    // the separator before "d.sln" only lowers n to 0, and the one before "c" is
                    // returned.
                    if (n-- == 0)
                        return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Any value other than the two modifier clicks, including values added to the enum later,
        /// is described as a double-click.
        /// </summary>
        public static string DescribeMouseAction(HwMouseAction mouseModifierState)
        {
            switch (mouseModifierState)
            {
                case HwMouseAction.CtrlClick:
                    return "Ctrl+Left-Click";
                case HwMouseAction.AltClick:
                    return "Alt+Left-Click";
                default:
                    return "Double-Click";
            }
        }

        /// <summary>
        /// Produces a short display form of a path, used by the DTE path getters in debug mode. The
        /// regex passes run in order before the cut, so "C:\src\Win32\Foo_2.sln" becomes
        /// "C:\src\\Foo.sln" first. Then only the last maxParentDirs directories are kept: with 1
        /// that gives "..\Foo.sln" after the empty segment, and with a deeper path such as
        /// "C:\a\b\c\d.sln" it gives "..\c\d.sln".
        /// </summary>
        internal static string ShortenPath(string path, int maxParentDirs)
        {
            // remove architecture names
            path = Regex.Replace(path, @"win[0-9]+", "", RegexOptions.IgnoreCase);
            // replace store.sln with .sln
            path = Regex.Replace(path, @"store[.]sln", ".sln", RegexOptions.IgnoreCase);
            // replace all.sln with .sln
            path = Regex.Replace(path, @"all[.]sln", ".sln", RegexOptions.IgnoreCase);
            // drop numeric suffixes in front of extensions
            path = Regex.Replace(path, @"_[0-9]+([.]\w+)", "$1");
            // simplify the path to n relative parent dirs
            int nthBackslash = FindNthBackslash(path, maxParentDirs);
            // When the path has too few separators to cut, it is returned without the ".." prefix.
            return nthBackslash == -1 ? path : ".." + path.Substring(nthBackslash);
        }

        /// <summary>
        /// True only on the main thread that the Visual Studio shell uses for its UI.
        /// </summary>
        public static bool IsOnUiThread => ThreadHelper.CheckAccess();

        // gets the active document - requires Microsoft.VisualStudio.Shell.8.0
        public static string GetActiveFilePath(EnvDTE.DTE dte = null)
        {
            // DTE is a COM automation object bound to the UI thread; this throws on any other
            // thread, so the resolver lambda that calls this method also has to be invoked there.
            ThreadHelper.ThrowIfNotOnUIThread("GetActiveFile");
            if (dte == null)             
                dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;

            if (dte != null && dte.ActiveDocument!=null)
            {
                var path = dte.ActiveDocument.FullName;
                // In debug mode the returned value keeps only three parent directories, and that
                // shortened form also reaches variable expansion through the resolver.
                if ( AstHost.IsDebugMode)
                    path = ShortenPath(path, 3);

                return path;
            }

            return null;
        }

        // gets the active solution - requires Microsoft.VisualStudio.Shell.8.0
        public static string GetActiveSolutionPath(EnvDTE.DTE dte = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetActiveSolution");
            if (dte == null)
                dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;

            if (dte != null && dte.Solution != null)
            {
                var path = dte.Solution.FullName;
                // The solution path keeps one parent directory in debug mode. When no solution is
                // open, FullName is usually empty rather than null, and LazyPathInfo turns that
                // into null.
                if ( AstHost.IsDebugMode)
                    path = ShortenPath(path, 1);

                return path;
            }

            return null;
        }

        // gets the project to the active document - requires Microsoft.VisualStudio.Shell.8.0
        public static string GetActiveProjectPath(EnvDTE.DTE dte = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetActiveProject");
            if (dte == null)
                dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;

            // Each link in the chain can be null: no open document, a document outside any project
            // such as a loose file, or an item without a containing project. Any of these gives
            // null.
            if (dte != null && dte.ActiveDocument != null && dte.ActiveDocument.ProjectItem!=null && dte.ActiveDocument.ProjectItem.ContainingProject != null)
            {
                var path = dte.ActiveDocument.ProjectItem.ContainingProject.FullName;
                // Project paths keep two parent directories in debug mode.
                if (AstHost.IsDebugMode)
                    path = ShortenPath(path, 2);

                return path;
            }

            return null;
        }

        // creates the IDE variables funcs

        internal static Func<string, string> CreateIdeVariableResolver()
        {
            // The DTE lookup below and every path getter the lambda calls need the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread("CreateIDEVariablesResolver");
            var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE)) as DTE;
            // When no DTE is available the method returns null instead of a resolver.
            // ResolveVariables skips null funcs, so a null result can be passed straight through.
            if (dte != null)
            {
                // These three captured variables live as long as the returned delegate, so each
                // category's path is fetched at most once per resolver. Later calls see the file,
                // solution or project that was active when that category was first used.
                LazyPathInfo fileVariable = null;
                LazyPathInfo solutionVariable = null;
                LazyPathInfo projectVariable = null;

                // The key is the upper-cased variable name from ResolveVariables, for example
                // FILEDIR for "$(FileDir)".
                return new Func<string, string>(key =>
                {
                    // A key with a known prefix but an unknown suffix, such as FILESIZE, matches
                    // no case, fails the later prefix tests and ends at the final null.
                    if (key.StartsWith("FILE"))
                    {
                        // The LazyPathInfo is created on the first FILE key, but the path itself
                        // is read on its first Get call.
                        if (fileVariable == null)
                            fileVariable = new LazyPathInfo(() => LinkUtilities.GetActiveFilePath(dte));
                        switch (key)
                        {
                            case "FILEPATH":
                                return fileVariable.GetPath();
                            case "FILEDIR":
                                return fileVariable.GetDirectory();
                            case "FILENAME":
                                return fileVariable.GetFileName();
                            case "FILEEXT":
                                return fileVariable.GetExtension();
                        }
                    }
                    if (key.StartsWith("SOLUTION"))
                    {
                        if (solutionVariable == null)
                            solutionVariable = new LazyPathInfo(() => LinkUtilities.GetActiveSolutionPath(dte));
                        switch (key)
                        {
                            case "SOLUTIONPATH":
                                return solutionVariable.GetPath();
                            case "SOLUTIONDIR":
                                return solutionVariable.GetDirectory();
                            case "SOLUTIONNAME":
                                return solutionVariable.GetFileName();
                            case "SOLUTIONEXT":
                                return solutionVariable.GetExtension();
                        }
                    }
                    if (key.StartsWith("PROJECT"))
                    {
                        if (projectVariable == null)
                            projectVariable = new LazyPathInfo(() => LinkUtilities.GetActiveProjectPath(dte));
                        switch (key)
                        {
                            case "PROJECTPATH":
                                return projectVariable.GetPath();
                            case "PROJECTDIR":
                                return projectVariable.GetDirectory();
                            case "PROJECTNAME":
                                return projectVariable.GetFileName();
                            case "PROJECTEXT":
                                return projectVariable.GetExtension();
                        }
                    }
                    // Returning null tells ResolveVariables to try the next func, or to leave the
                    // $(...) text unchanged.
                    return null;
                });
            }
            return null;
        }

        /// <summary>
        /// Every $(NAME) occurrence goes through the funcs in order, and the first non-null result
        /// replaces the whole match. Null or blank input is returned as it is, without running the
        /// regex.
        /// </summary>
        public static string ResolveVariables(string input, params Func<string, string>[] funcs)
        {
            if (String.IsNullOrWhiteSpace(input))
                return input;

            input = VariablePattern.Replace(input, match =>
            {
                // Names are upper-cased before lookup, so "$(solutionDir)" and "$(SolutionDir)"
                // resolve the same way. The regex does not require the name to be upper case.
                string value = match.Groups[1].Value.ToUpper();
                if (funcs != null && funcs.Length != 0)
                {
                    string str = null;
                    foreach (Func<string, string> func in funcs)
                    {
                        if (func != null)
                        {
                            str = func(value);
                            if (str != null)
                                return str;
                        }
                    }
                }
                // An unknown variable is kept verbatim, including the $( and ), so "$(NOPE)\x"
                // stays "$(NOPE)\x" and the caller can see what was not expanded.
                return match.Value;
            });
            return input;
        }

        /// <summary>
        /// Converts the specified path to a string that is safe to use as a file name.  
        /// Replaces any occurances of a character that is invalid for a file name anywhere in the string with the specified replacement character.
        /// </summary>
        public static string SanitizeFileName(string path, char replacement = '_')
        {
            // Each invalid character is replaced one for one, so the length does not change.
            // Directory separators and the drive colon are invalid in file names, so "C:\a\b"
            // becomes "C__a_b".
            char[] chars = path.ToCharArray();
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            for (int index = 0; index < chars.Length; ++index)
            {
                if (Array.IndexOf<char>(invalidFileNameChars, chars[index]) >= 0)
                    chars[index] = replacement;
            }
            return new string(chars);
        }

        // compares two paths for IO equality
        public static bool PathsEqual(string path1, string path2) => String.Equals(NormalizePath(path1, false), NormalizePath(path2, false));

        // returns no alternate path \ and no trailing path.  Path must exist on filesystem.

        public static string NormalizePath(string path, bool mustExist = true)
        {
            // Any failure in the checks or the normalization chain is caught below and falls back
            // to the upper-cased input, so this method never throws.
            try
            {
                // must have a value
                if (String.IsNullOrWhiteSpace(path))
                    return null; // return nothing

                // check if exists
                if (mustExist && !File.Exists(path))
                    return null;  // return nothing

                // normalize path
                return Path.GetFullPath(Path.IsPathRooted(path) ? path : new Uri(path).LocalPath).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar).Normalize(NormalizationForm.FormC).ToUpper();
            }
            catch (Exception e) { LogError($"GetComparablePath failed to resolve path: \"{path}\""); LogException(e); }

            // Reached on any exception: the input is only upper-cased, not made absolute, so
            // comparisons with it stay case-insensitive but can still differ in slashes.
            return path == null ? null : path.ToUpper();
        }

        // url shell functions
        public static void OpenLink(string url, string args, HwLinkOptions.LinkBehavior linkBehavior)
        {
            // All three behaviours touch UI-bound objects or read the active document, so the
            // UI-thread check comes before the switch.
            ThreadHelper.ThrowIfNotOnUIThread("OpenUrl");
            switch (linkBehavior)
            {
                case HwLinkOptions.LinkBehavior.OpenInExtBrowser:
                    {
                        // UriBuilder turns a string without a scheme into an http URI, and
                        // AbsoluteUri escapes it, so the shell gets a well-formed URL to pass to
                        // the default browser.
                        var uriBuilder = new UriBuilder(url);
                        System.Diagnostics.Process.Start(uriBuilder.Uri.AbsoluteUri, string.Empty);
                        break;
                    }
                case HwLinkOptions.LinkBehavior.OpenInIntBrowser:
                    {
                        var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                        
                        // Without a DTE the internal-browser case does nothing and reports no
                        // error.
                        if (dte != null)
                        {
                            var uriBuilder = new UriBuilder(url);
                            var absoluteUri = uriBuilder.Uri.AbsoluteUri;

                            dte.ItemOperations.Navigate(absoluteUri, EnvDTE.vsNavigateOptions.vsNavigateOptionsDefault);
                        }
                        break;
                    }
                case HwLinkOptions.LinkBehavior.ShellExecute:
                    {
                        var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                        if (dte != null)
                        {
                            // Shell commands run in the active document's folder. With no active
                            // document the path is null, and so is the working directory.
                            string workingDirectory = Path.GetDirectoryName(GetActiveFilePath(dte));

                            // With debug output on, the command is only written to the debug log,
                            // so tests can check exactly what would have been run without starting
                            // a process.
                            if (AstHost.IsDebugMode && AstHost.EnableDebugOutput)
                            {
                                var dbgStr = new StringBuilder();
                                dbgStr.AppendLine("ShellExecute");
                                dbgStr.AppendLine("CD: " + workingDirectory);
                                dbgStr.AppendLine("URL: " + url);
                                dbgStr.AppendLine("ARGS: " + args);

                                // log output instead of executing shell command
                                AstHost.LogDebug(dbgStr.ToString().Trim(), false);
                            }
                            else
                            { 
                                // The url is the program or document to start and args is its
                                // command line; ProcessStartInfo uses the shell to start it here.
                                var startInfo = new ProcessStartInfo(url, args);
                                startInfo.WorkingDirectory = workingDirectory;
                                System.Diagnostics.Process.Start(startInfo);
                            }
                        }
                        break;
                    }
            }
        }

        // settings paths
        internal static readonly string SourceLinksFolder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "SourceLinks");

        /// <summary>
        /// Matches "$(" followed by one or more word characters and ")". Group 1 is the bare name,
        /// so spaces or dots inside the parentheses leave the text unexpanded.
        /// </summary>
        internal static readonly Regex VariablePattern = new Regex(@"[$][(](\w+)[)]", RegexOptions.Compiled);

        private static string registryBasePath;
        public static string RegistryBasePath
        {
            get
            {
                // Built on first access from the IDE version and then cached, so every settings
                // path within one process uses the same version subkey.
                if (String.IsNullOrEmpty(registryBasePath))
                    registryBasePath = "Software\\TelvoVan\\Visual Assist X\\VaNet" + HwPackage.IDEVersion.ToString();
                return registryBasePath;
            }
        }

        // registry access
        private static Win32.RegistryKey currentRegRoot = Win32.Registry.CurrentUser;

        /// <summary>
        /// Every ReadSetting and WriteSetting call goes to this subkey of the current registry
        /// root.
        /// </summary>
        public static string SourceLinksRegistryPath => LinkUtilities.RegistryBasePath + "\\SourceLinks";

        /// <summary>
        /// Returns the default plugin search list: a single folder under Program Files followed by
        /// ';', or an empty string when neither the environment variable nor the special folder
        /// gives a value.
        /// </summary>
        public static string DefaultPluginPaths
        {
            get
            {
                var folderPath = String.Empty;
                var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
                if (String.IsNullOrEmpty(programFiles))
                    programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                if (!String.IsNullOrEmpty(programFiles))
                    folderPath = Path.Combine(programFiles, "SourceLinksPlugins");

                // The trailing ';' keeps the value in the same semicolon-separated list form as a
                // value read from the registry.
                if (!String.IsNullOrEmpty(folderPath))
                    folderPath += ";";

                return folderPath;
            }
        }

        /// <summary>
        /// The registry value is read with a null default, so only a missing or null value falls
        /// back to the computed default. An empty string value also comes back as null through
        /// ReadRegistryValue's empty-string rule.
        /// </summary>
        public static string PluginPaths => LinkUtilities.ReadRegistryValue<string>(LinkUtilities.SourceLinksRegistryPath, "PluginPaths", null, false) ?? LinkUtilities.DefaultPluginPaths;

        /// <summary>
        /// Stored as a one-byte binary value by WriteRegistryValue; a missing value reads as false.
        /// </summary>
        public static bool IncludeDebugPlugins => LinkUtilities.ReadRegistryValue<bool>(LinkUtilities.SourceLinksRegistryPath, "IncludeDebugPlugins", false, false);

        // parses a guid string 'numerically' - tolerates formatted strings and hex strings
        internal static Guid? ParseGuid(string guidString)
        {
            // Blank input and text that Guid.TryParse rejects both give null, so callers test
            // HasValue instead of catching exceptions.
            if (String.IsNullOrWhiteSpace(guidString))
                return null;

            Guid guidValue;
            // TryParse accepts the plain 32-digit form and the hyphenated, braced, parenthesized
            // and hex-group forms.
            if (Guid.TryParse(guidString, out guidValue))
                return guidValue;

            return null;
        }

        // Registry Helper Functions

        internal static T ReadSetting<T>(string name, T defaultValue = default(T)) => LinkUtilities.ReadRegistryValue<T>(LinkUtilities.SourceLinksRegistryPath, name, defaultValue, false);

        /// <summary>
        /// Boxing to object sends the value through WriteRegistryValue's type switch, so bools and
        /// enums get their special encodings.
        /// </summary>
        internal static void WriteSetting<T>(string name, T value) => LinkUtilities.WriteRegistryValue(LinkUtilities.SourceLinksRegistryPath, name, (object)value, false);

        public static Win32.RegistryKey RegistryRoot
        {
            get { return LinkUtilities.currentRegRoot; }
        }

        /// <summary>
        /// Replaces the root used by every registry helper in the process; existing reads and
        /// writes are not moved, only later calls use the new root.
        /// </summary>
        public static void SetRegistryRoot(Win32.RegistryKey value)
        {
            LinkUtilities.currentRegRoot = value;
        }

        /// <summary>
        /// Returns true if the key exists, else false
        /// </summary>
        public static bool SubkeyExists(string Subkey)
        {
            // Opens the key read-only only to test for it; the using block closes the handle
            // before returning.
            using (Win32.RegistryKey registryKey = LinkUtilities.RegistryRoot.OpenSubKey(Subkey, false))
                return registryKey != null;
        }

        /// <summary>
        /// Returns true only when the value name is present, even when its data is empty. A missing
        /// subkey or any registry error gives false, with the error logged.
        /// </summary>
        public static bool ValueExists(string subKey, string name)
        {
            try
            {
                using (var subkey = LinkUtilities.RegistryRoot.OpenSubKey(subKey, false))
                {
                    if (subkey != null)
                        return Array.IndexOf<string>(subkey.GetValueNames(), name) >= 0;
                }
            }
            catch (Exception ex) { LinkUtilities.LogException(ex, false); }
            return false;
        }

        /// <summary>
        /// Sets a registry value under the given subkey of the current registry root.
        /// </summary>
        public static bool WriteRegistryValue(string subKey, string name, object val, bool throwOnException = false)
        {
            try
            {
                // In debug mode with a solution override active, writes are skipped and false is
                // returned, so settings on disk stay untouched.
                if (AstHost.IsDebugMode && SolutionKey.HasOverride)
                    return false;

                // CreateSubKey opens the key for writing, creating any missing parents along the
                // path.
                using (Win32.RegistryKey registryKey = LinkUtilities.RegistryRoot.CreateSubKey(subKey))
                {
                    if (registryKey == null)
                    {
                        if (throwOnException)
                            throw new Exception("Can not create subkey: " + subKey);
                        return false;
                    }

                    // A null value deletes the entry. The GetValue check avoids DeleteValue's
                    // exception when the name is absent.
                    if (val == null)
                    {
                        if (registryKey.GetValue(name, null) != null)
                            registryKey.DeleteValue(name);
                    }
                    else if (val is string)
                    {
                        registryKey.SetValue(name, val, Win32.RegistryValueKind.String);
                    }
                    else if (val is bool)
                    {
                        // Bools are stored as a single binary byte, 1 or 0, which
                        // ReadRegistryValue turns back into a bool by testing the first byte for a
                        // value above zero.
                        registryKey.SetValue(name, new[] { (byte)((bool)val != false ? 1 : 0) });
                    }
                    else if (val is byte)
                    {
                        registryKey.SetValue(name, new[] { (byte)val });
                    }
                    else if (val.GetType().IsEnum)
                    {
                        // Enums are stored by their underlying integer, not by name. Byte-backed
                        // enums use the same one-byte binary form as bytes so that reading can use
                        // the byte-array path.
                        var underlyingType = Enum.GetUnderlyingType(val.GetType());
                        if (underlyingType == typeof(byte))
                        {
                            registryKey.SetValue(name, new[] { (byte)val });
                        }
                        else
                        {
                            // For an int-backed enum this stores a plain Int32, which the registry
                            // writes as a DWORD.
                            registryKey.SetValue(name, Convert.ChangeType(val, underlyingType));
                        }
                    }
                    else
                    {
                        // Other types are left for RegistryKey.SetValue to choose the value kind,
                        // for example DWORD for int and string array for string[].
                        registryKey.SetValue(name, val);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex, false);
                // The exception is logged before the optional rethrow, so it appears in the log
                // whether or not the caller asked for it to be thrown.
                if (throwOnException)
                    throw;
            }
            return false;
        }

        /// <summary>
        /// Gets the names of the subkeys of the given subkey of the current registry root.
        /// </summary>
        public static string[] ListSubkeyNames(string subKey, bool throwOnException = false)
        {
            // Unlike ListValueNames, a missing subkey gives an empty array here, not null.
            string[] strArray;
            using (Win32.RegistryKey registryKey = LinkUtilities.RegistryRoot.OpenSubKey(subKey))
            {
                if (registryKey == null)
                {
                    if (throwOnException)
                        throw new Exception("Can not open subkey: " + subKey);
                    return new string[0];
                }

                strArray = registryKey.GetSubKeyNames() ?? new string[0];
            }
            return strArray;
        }

        /// <summary>
        /// A missing subkey returns null when no exception is requested, so callers must check for
        /// null before enumerating.
        /// </summary>
        public static string[] ListValueNames(string subKey, bool throwOnException = false)
        {
            using (Win32.RegistryKey registryKey = LinkUtilities.RegistryRoot.OpenSubKey(subKey))
            {
                if (registryKey != null)
                    return registryKey.GetValueNames();

                if (throwOnException)
                    throw new Exception("Can not open subkey: " + subKey);
            }
            return null;
        }

        /// <summary>
        /// Deletes a subkey and all its subkeys.
        /// </summary>        
        public static void DeleteSubkeyTree(string subKey, bool throwOnMissing = false)
        {
            // Skipped in debug mode with a solution override, like WriteRegistryValue.
            if (AstHost.IsDebugMode && SolutionKey.HasOverride)
                return;
            // Removes the subkey and everything beneath it. A missing key throws only when
            // throwOnMissing is true.
            LinkUtilities.RegistryRoot.DeleteSubKeyTree(subKey, throwOnMissing);
        }

        /// <summary>
        /// Retrieves a registry value converted to the requested type.
        /// </summary>
        public static T ReadRegistryValue<T>(string subKey, string name, T defaultValue = default(T), bool throwOnException = false)
        {
            // Every failure, including a conversion that throws, is logged and turned into
            // defaultValue unless throwOnException is set.
            try
            {
                using (Win32.RegistryKey registryKey = LinkUtilities.RegistryRoot.OpenSubKey(subKey))
                {
                    if (registryKey == null)
                    {
                        if (throwOnException)
                            throw new Exception("Can not open subkey: " + subKey);
                        return defaultValue;
                    }

                    // A missing value comes back as the boxed default, so with T bool and default
                    // false it flows on as a bool and returns through the exact-type check further
                    // down.
                    var regValue = registryKey.GetValue(name, defaultValue);
                    if (regValue == null)
                        return defaultValue;

                    var computedType = typeof(T);
                    // default(T) is null only for reference types and Nullable<T>. For bool? this
                    // makes bool the target, so byte-array and enum decoding also work for
                    // nullable settings.
                    if (default(T) == null)
                    {
                        var underlyingType = Nullable.GetUnderlyingType(computedType);
                        if (underlyingType != null)
                            computedType = underlyingType;
                    }

                    // String targets accept any stored kind through ToString. A one-element array,
                    // such as a one-entry multi-string or a one-byte binary value, gives its
                    // single element, so a stored byte[] { 1 } reads as "1".
                    if (computedType == typeof(string))
                    {
                        var arrVal = regValue as Array;
                        if (arrVal != null && arrVal.Length == 1)
                        {
                            var str = arrVal.GetValue(0)?.ToString();
                            if (str == null)
                                return defaultValue;
                            return (T)(object)str;

                        }
                        return (T)(object)regValue.ToString();
                    }
                    // Only byte arrays take this path: an empty array or a first byte of zero is
                    // false, and any other first byte is true, matching WriteRegistryValue's 1/0
                    // encoding.
                    if (computedType == typeof(bool) && regValue is byte[])
                    {
                        var bVal = regValue as byte[];
                        return (T)(object)(bVal.Length > 0 && bVal[0] > 0);
                    }
                    // Enums can be stored by exact name, as one binary byte, or as an integer. A
                    // name with no exact match falls through to the empty-string and
                    // type-converter checks below.
                    if (computedType.IsEnum)
                    {
                        if (regValue is string)
                        {
                            string strVal = regValue as string;

                            var enumVals = Enum.GetValues(computedType);
                            foreach (var enumVal in enumVals)
                            {
                                if (string.Equals(Enum.GetName(computedType, enumVal), strVal))
                                    return (T)enumVal;
                            }
                        }
                        else if (regValue is byte[])
                        {
                            // An empty byte array gives the default instead of enum value zero.
                            byte[] bVal = regValue as byte[];
                            if (bVal.Length > 0)
                                return (T)Enum.ToObject(computedType, bVal[0]);

                            return defaultValue;
                        }
                        else
                            return (T)Enum.ToObject(computedType, regValue);
                    }

                    // An empty string counts as missing for every target type except string, which
                    // was handled above.
                    if ((regValue is string) && string.IsNullOrEmpty(regValue.ToString()))
                        return defaultValue;

                    // Covers values whose stored type already matches T, such as an int setting
                    // stored as a DWORD.
                    if (regValue.GetType() == typeof(T))
                        return (T)regValue;

                    if (regValue as IConvertible != null && typeof(T).IsSubclassOf(typeof(IConvertible)))
                        return (T)Convert.ChangeType(regValue, typeof(T));

                    // handle Win32.RegistryValueKind.Binary for REG_BINARY stuff
                    System.ComponentModel.TypeConverter convertFrom = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                    // The converter for T is tried first, for example parsing a stored string into
                    // a number or an enum. A parse failure throws into the catch and gives the
                    // default.
                    if (convertFrom != null && convertFrom.CanConvertFrom(regValue.GetType()))
                    {
                        return (T)convertFrom.ConvertFrom(regValue);
                    }

                    // Otherwise the stored value's own converter is asked to produce T. If neither
                    // converter fits, the default is returned.
                    System.ComponentModel.TypeConverter convertTo = System.ComponentModel.TypeDescriptor.GetConverter(regValue);
                    if (convertTo != null && convertTo.CanConvertTo(typeof(T)))
                    {
                        return (T)convertTo.ConvertTo(regValue, typeof(T));
                    }

                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                LinkUtilities.LogException(ex);
                if (throwOnException)
                    throw;
            }
            return defaultValue;
        }

        // Output Helper Functions        

        // HelpDev: use DebugView to read messages
        public static void DebugTrace(string message, params object[] arguments) => NativeMethods2.OutputDebugString("VASL: " + ((arguments == null || arguments.Length == 0) ? message : string.Format(message, arguments)));

        /// <summary>
        /// string.Format runs only when arguments are given, so a message containing literal braces
        /// is safe to log without arguments. Nothing is written when no log handler is set.
        /// </summary>
        public static void LogError(string message, params object[] arguments) => AstHost.LogToPluginHandler?.WriteToLog("ERROR: [SourceLinks] " + ((arguments == null || arguments.Length == 0) ? message : string.Format(message, arguments)));

        // HelpDev: this is C# syntax style which is good for the MAIN VA Log
        static string GetStringForExceptionLog(Exception e, int inner = 5)
        {
            // HelpDev: put our own message first in case there is no VA style stuff in there.  Makes debugging easier.
            StringBuilder messageSB = new StringBuilder();
            messageSB.AppendLine("ERROR: [SourceLinks] Exception Caught:");            
            messageSB.AppendLine(e.Message);
            messageSB.AppendLine("Callstack:");            
            messageSB.AppendLine(e.StackTrace);

            // The inner-exception chain is written from 1 up to the inner limit, so with the
            // default of 5 a sixth nested exception and anything deeper is left out.
            int count = 1;
            var inEx = e.InnerException;
            while (inEx != null && count <= inner)
            {
                messageSB.AppendLine($"Inner Exception [{count}]:");
                messageSB.AppendLine(inEx.Message);
                messageSB.AppendLine("Callstack:");
                messageSB.AppendLine(inEx.StackTrace);
                inEx = inEx.InnerException; ++count;
            }

            return messageSB.ToString();
        }

        // writes an exception to the log
        public static void LogException(Exception ex, bool errorBox = true) => AstHost.LogToPluginHandler?.WriteToLog(GetStringForExceptionLog(ex));

        // writes an exception to the debug output and the log
        public static void TraceException(Exception ex)
        {
            // The debugger output gets the exception's full ToString, while the log gets the
            // formatted message and stack trace for up to five inner exceptions.
            NativeMethods2.OutputDebugString(ex.ToString());
            AstHost.LogToPluginHandler?.WriteToLog(GetStringForExceptionLog(ex));
        }

        // little old fashioned PII removal with RegEx (scrubber)

        public static string MaskGuids(string input) => Regex.Replace(input, "[0-9A-Fa-f]{8}[-](?:[0-9A-Fa-f]{4}[-]){3}[0-9A-Fa-f]{12}", "11112222-3333-4444-5555-6666777788889999");

        /// <summary>
        /// Processes the input line by line and returns the same lines, with each regex attribute's
        /// value replaced by a fixed marker.
        /// </summary>
        public static string RemoveRegexAttributes(string input)
        {
            using (var reader = new StringReader(input))
            {
                var str = new StringBuilder();
                string value;
                while ((value = reader.ReadLine()) != null)
                {
                    // Everything from Regex=" to the end of the line is replaced, so any
                    // attributes after it on the same line are dropped too. Only the first
                    // occurrence per line is used.
                    var dIndex = value.IndexOf("Regex=\"");
                    if (dIndex >= 0)
                        value = value.Substring(0, dIndex) + "Regex=\"REMOVED FOR AST\"";

                    // snipped if empty line at end of file
                    if (reader.Peek() >= 0)
                        str.AppendLine(value);
                    else
                        str.Append(value);
                }
                // Lines are rejoined with Environment.NewLine, and the last line gets no
                // terminator, so a trailing newline in the input is not kept.
                return str.ToString();
            }
        }

        // console output debugging

        public static void AppendListViewDump(HwListView lv, StringBuilder str, uint indentLevel = 0)
        {
            // The count includes items without link options; only items whose Tag holds link
            // options are listed below.
            str.AppendLine(IndentText(string.Format("Items: {0}", lv.Items.Count), indentLevel));
            for (int i = 0; i < lv.Items.Count; ++i)
            {
                var item = lv.Items[i];
                var sl = item.Tag as HwLinkOptions;
                // Items whose Tag is not a link options object are counted but not written.
                if (sl != null)
                {
                    var selected = item.Selected ? ", Selected" : string.Empty;
                    var ro = sl.ReadOnly ? ", ReadOnly" : string.Empty;
                    str.AppendLine(IndentText(string.Format("Link: {0}, {1}, {2}{3}{4}", sl.Enabled ? "Enabled" : "Disabled", sl.Scope, sl.Name, ro, selected), indentLevel));
                }
            }
        }

        public static void AppendControlDump(WinForms.Control c, StringBuilder str, uint indentLevel = 0)
        {
            // In debug mode the loop climbs to the nearest WinForms base type, so custom control
            // classes are reported under framework names. If none is found the type becomes null.
            var type = c.GetType();
            if (AstHost.IsDebugMode)
                while (type != null && type.FullName.Contains("System.Windows.Forms") == false)
                    type = type.BaseType;
            string s = type.Name + ", \"" + c.Text + "\"";

            var chk = c as WinForms.CheckBox;
            if (chk != null)
                s += ", " + ((chk.Checked == true) ? "Checked" : "Unchecked");
            else
            {
                var rad = c as WinForms.RadioButton;
                if (rad != null)
                    s += ", " + ((rad.Checked == true) ? "Checked" : "Unchecked");
            }

            // Each control line ends with its enabled and visible states; check boxes and radio
            // buttons also add their checked state before those.
            s += ", " + ((c.Enabled == true) ? "Enabled" : "Disabled") + ", " + ((c.Visible == true) ? "Visible" : "Hidden");

            str.AppendLine(IndentText(s, indentLevel));

            // List view items are written at the same indent level as the list view line, not one
            // level deeper.
            var lv = c as HwListView;
            if (lv != null)
                AppendListViewDump(lv, str, indentLevel);

            // Children are written depth-first, one indent level deeper than their parent.
            if (c.HasChildren)
                foreach (WinForms.Control child in c.Controls)
                    AppendControlDump(child, str, indentLevel + 1);
        }

        /// <summary>
        /// Prefixes the first line and every line after a CR, LF or CRLF with indentString repeated
        /// indentLevel times. "a\nb\n" at level 1 becomes "\ta\n\tb\n". A newline at the very end
        /// gets no indent after it, because indents are only written before the next character.
        /// </summary>
        public static string IndentText(string input, uint indentLevel = 1, string indentString = "\t")
        {
            // indentLevel is unsigned, so this test only catches zero. An empty indent string also
            // returns the input unchanged.
            if (indentLevel <= 0 || String.IsNullOrEmpty(indentString))
                return input;

            // The capacity is only a size hint. The builder first holds the repeated indent, which
            // becomes indentString and also the start of the output.
            StringBuilder str = new StringBuilder(input.Length + indentString.Length * (int)indentLevel * 20);
            for (int i = 0; i < indentLevel; i++)
                str.Append(indentString);

            indentString = str.ToString();

            // output is the same builder that holds the indent, so the first line is indented
            // without the flag being set.
            StringBuilder output = str;

            // Replace each return and unprocessed newline with a newline and an indentation
            char ch = '\0';
            // The flag is set after each line break and cleared when the next character writes the
            // pending indent.
            bool indentBlock = false;
            for (var i = 0; i < input.Length; ++i)
            {
                ch = input[i];
                if (ch == '\n')
                {
                    // Flush the indent
                    _indentIfNecessary(output, ref indentBlock, indentString);

                    // Print the newline and indent.
                    output.Append(ch);
                    indentBlock = true;
                }
                else if (ch == '\r')
                {
                    // Flush the indent
                    _indentIfNecessary(output, ref indentBlock, indentString);

                    // Print the newline and indent.  CR, CRLF, or LF.
                    output.Append(ch);

                    // A CR directly followed by LF is copied as a pair and both characters are
                    // consumed, so CRLF gets one indent, not two.
                    if ((i + 1) < input.Length && input[(i + 1)] == '\n')
                    {
                        ++i;
                        output.Append(input[i]);
                    }

                    indentBlock = true;
                }
                else
                {
                    _indentIfNecessary(output, ref indentBlock, indentString);
                    output.Append(ch);
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Writes the pending indent once and clears the flag through ref, so consecutive
        /// characters on one line are indented only at its start.
        /// </summary>
        static void _indentIfNecessary(StringBuilder sb, ref bool bIndentBlock, string indentString)
        {
            if (bIndentBlock)
            {
                // Append indent.
                sb.Append(indentString);

                // No longer need the indent.
                bIndentBlock = false;
            }
        }

        /// <summary>
        /// Win32 entry points used by the Explorer selection, debug output and owner-window code in
        /// this class.
        /// </summary>
        internal class NativeMethods2
        {
            [DllImport("kernel32.dll", EntryPoint = "OutputDebugString")]
            internal static extern void OutputDebugString(string lpOutputString);

            [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
            internal static extern IntPtr GetActiveWindow();

            /// <summary>
            /// ExactSpelling with the W suffix binds the Unicode export directly, and
            /// CharSet.Unicode marshals the path as UTF-16 to match.
            /// </summary>
            [DllImport("shell32.dll", EntryPoint = "ILCreateFromPathW", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr ILCreateFromPathW(string pszPath);

            [DllImport("shell32.dll", EntryPoint = "SHOpenFolderAndSelectItems", ExactSpelling = true)]
            public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint flags);

            [DllImport("shell32.dll", EntryPoint = "ILFree", ExactSpelling = true)]
            public static extern void ILFree(IntPtr pidl);
        }

        // supplies the owner window handle for dialogs
        internal class WindowHandleProvider : WinForms.IWin32Window
        {
            // Dynamic Properties
            public IntPtr Handle
            {
                get
                {
                    // GetActiveWindow returns the active window attached to the calling thread's
                    // message queue, or zero when that thread has none.
                    IntPtr handle = NativeMethods2.GetActiveWindow();
                    // The fallback to the WPF main window requires a running WPF Application with
                    // a main window.
                    if (handle == IntPtr.Zero)
                        handle = new WinInterop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;

                    return handle;
                }
            }
        }

        /// <summary>
        /// Wraps a path-producing func so the path and its parts are computed only when first asked
        /// for. For "C:\x\a.cpp" it gives directory "C:\x", name "a" and extension ".cpp".
        /// </summary>
        internal class LazyPathInfo
        {
            string path;
            string dir;
            string ext;
            string fileName;
            Func<string> pathFunc;

            public LazyPathInfo(Func<string> pathFunc) => this.pathFunc = pathFunc;

            void LoadPath()
            {
                // if we haven't loaded the path, do it now.
                if (pathFunc != null)
                {
                    // Clearing pathFunc after the call marks the path as loaded, so a null or
                    // blank result is not fetched again.
                    path = pathFunc();
                    // the path func is only ever called once.
                    pathFunc = null;

                    // nothing should be empty.
                    if (string.IsNullOrWhiteSpace(path))
                        path = null;
                }
            }

            public string GetPath(string defaultValue = null)
            {
                LoadPath();
                return path ?? defaultValue;
            }

            public string GetDirectory(string defaultValue = null)
            {
                LoadPath();
                // Without a path every getter returns the caller's default, so callers can choose
                // what a missing file or solution expands to.
                if (string.IsNullOrEmpty(path))
                    return defaultValue;

                // The cache test uses IsNullOrEmpty, so a path with no directory part has it
                // recomputed on each call; the result is the same each time.
                if (string.IsNullOrEmpty(dir))
                    dir = System.IO.Path.GetDirectoryName(path);

                return dir ?? defaultValue;
            }

            public string GetFileName(string defaultValue = null)
            {
                LoadPath();
                if (string.IsNullOrEmpty(path))
                    return defaultValue;

                if (string.IsNullOrEmpty(fileName))
                    fileName = System.IO.Path.GetFileNameWithoutExtension(path);

                return fileName ?? defaultValue;
            }

            public string GetExtension(string defaultValue = null)
            {
                LoadPath();
                if (string.IsNullOrEmpty(path))
                    return defaultValue;

                if (string.IsNullOrEmpty(ext))
                    ext = System.IO.Path.GetExtension(path);

                return ext ?? defaultValue;
            }
        }

        /// <summary>
        /// Equality comparer whose case sensitivity can be switched after construction.
        /// </summary>
        public class StringCaseComparer : IEqualityComparer<string>
        {
            private bool ignoreCase;

            public StringCaseComparer(bool ignoreCase = false)
            {
                SetIgnoreCase(ignoreCase);
            }

            public bool IgnoreCase
            {
                get { return ignoreCase; }
            }

            public void SetIgnoreCase(bool value)
            {
                ignoreCase = value;
            }

            public bool Equals(string x, string y)
            {
                // Uses culture-aware comparison, with IgnoreCase choosing whether letter case
                // matters.
                return string.Compare(x, y, IgnoreCase) == 0;
            }

            public int GetHashCode(string obj)
            {
                // Switching IgnoreCase while a dictionary or set uses this comparer changes the
                // hash codes of keys already stored, so they may no longer be found.
                return IgnoreCase ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj) : obj.GetHashCode();
            }
        }
    }
}
