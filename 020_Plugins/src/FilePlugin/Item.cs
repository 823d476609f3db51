/*
 * Turns the file reference in a marker's text into a resolved path with an optional line number or
 * HTML anchor, and builds a WPF preview of that file for a tooltip or a full view. The constructor
 * splits off a trailing ':line' or an HTML ':'/'#' anchor, unquotes, unescapes and expands the
 * path, then searches beside the current file, the project and the solution, with GetFullPath also
 * retrying on other drive roots. Static extension lists, filled once from the GDI+ image decoders,
 * the per-user registry and built-in defaults, decide whether a file is treated as an image, text,
 * RTF, XAML or HTML. CreateVisual picks the matching Create*Visual method, scales and borders
 * tooltip results, reports what it built through VisualFlags, and turns any failure into an error
 * visual.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using VaWPFTheming;
using DradaVia.SourceLinks;
using WpfSandbox;

namespace FilePlugin
{
    /// <summary>
    /// Each instance is built from one MarkerContext and keeps the resolved path, the parsed line
    /// or anchor, and the message of any exception caught on the way. The static members hold
    /// extension lists that every instance shares; each is filled on first use.
    /// </summary>
    class Item
    {
        /// <summary>
        /// Static caches that stay null until their getters first run. One initTextExtensions call
        /// sets both text caches, so reading either getter fills both.
        /// </summary>
        internal static string [] _imageExtensions;
        internal static string [] _textExtensions;
        internal static Dictionary<ExtText, string []> _textExtensionsDict;

        /// <summary>
        /// Message of the last exception caught while resolving the path. When FullPath is null,
        /// CreateVisual shows this text in a tooltip instead of returning nothing.
        /// </summary>
        private string _exception;
        /// <summary>
        /// Resolved path. It stays null if the constructor threw before assigning it, and
        /// DeleteFile sets it back to null.
        /// </summary>
        private string _file;
        private string _fileForCache;
        private string _ext;
        /// <summary>
        /// Line to open at. It stays 0 unless the marker ends in ':' plus digits; an anchor that
        /// follows '#' never sets a line.
        /// </summary>
        private int _goToLine;
        /// <summary>
        /// Text after the ':' or '#' separator, without the separator; null when the marker has
        /// none.
        /// </summary>
        private string _anchor;
        /// <summary>
        /// Held weakly so an Item does not keep its FilePlugin alive. The Plugin property returns
        /// null once the plugin has been collected.
        /// </summary>
        WeakReference _plugin;

        internal static string [] ImageExtensions
        {
            get
            {
                // Computed once and then served from the static cache.
                if(_imageExtensions != null)
                    return _imageExtensions;

                var imageExtensions = new List< string >();
                foreach(System.Drawing.Imaging.ImageCodecInfo info in System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders())
                {
                    if(!string.IsNullOrEmpty(info.FilenameExtension))
                    {
                        // A decoder lists its patterns like "*.BMP;*.DIB". Splitting on ';' and
                        // trimming '*', '.' and spaces leaves "bmp" and "dib"; empty pieces are
                        // skipped.
                        foreach(string ext in info.FilenameExtension.Split(new char[] { ';' }))
                        {
                            string lext = ext.ToLower().Trim(new char []{'*', '.', ' '});
                            if(!string.IsNullOrEmpty(lext))
                            {
                                imageExtensions.Add(lext);
                            }
                        }
                    }
                }

                _imageExtensions = imageExtensions.ToArray();
                return _imageExtensions;
            }
        }

        /// <summary>
        /// Fills the flat text-extension list and the per-category dictionary in one pass over
        /// every ExtText value. For each category it reads a registry value named "Ext" plus the
        /// enum name, falls back to numbered variants and then to ExtTextDefaults, and normalises
        /// each ';'-separated entry to lower case without dots.
        /// </summary>
        private static void initTextExtensions()
        {
            var textExtensions = new List< string >();

            // The IDE version is appended to the key, so each IDE version reads its own settings.
            string regPath = @"HKEY_CURRENT_USER\Software\TelvoVan\Visual Assist X\VaNet" + ThemeContext.IDEVersion;
            
            foreach(ExtText val in Enum.GetValues(typeof(ExtText)))
            {
                // Passed as the default so that a value name absent from an existing key comes
                // back as this marker. An absent key, or a value that is not a string, gives null
                // through the 'as string' cast instead.
                const string undefinedExt = "@#$";
                string name = "Ext" + val.ToString();
                string possibleExt = Registry.GetValue(regPath, name, undefinedExt) as string;

                var exts = new List< string >();
                // A null result means the key is absent or holds a non-string value, so the
                // built-in list for the category is used.
                if(possibleExt == null)
                    possibleExt = ExtTextDefaults.Get(val);

                if(possibleExt != null)
                {
                    // The value name itself is absent, so names "Ext<Category>1" through
                    // "Ext<Category>99" are tried in order. The first one present as a string
                    // wins; if none is found, possibleExt ends up null.
                    if(undefinedExt.Equals(possibleExt)) // Try to see if user added some like "Ext707"
                    {
                        possibleExt = null;
                        for(int i = 1; i < 100; ++i)
                        {
                            name = "Ext" + val.ToString() + i.ToString();
                            possibleExt = Registry.GetValue(regPath, name, undefinedExt) as string;
                            if((possibleExt != null) && (!undefinedExt.Equals(possibleExt)))
                            {
                                break;
                            }

                            possibleExt = null;
                        }
                    }

                    // No numbered variant was found, so the built-in defaults are used after all.
                    if(possibleExt == null)
                        possibleExt = ExtTextDefaults.Get(val);

                    if(possibleExt != null)
                    {
                        // With the default ".cs;.csx;" this adds "cs" and "csx"; the empty piece
                        // after the last ';' is skipped. Each extension goes into both the
                        // category list and the flat list.
                        foreach(string ext in possibleExt.Split(new char[] { ';' }))
                        {
                            string lext = ext.ToLower().Trim(new char[] { '*', '.', ' ' });
                            if(!string.IsNullOrEmpty(lext))
                            {
                                exts.Add(lext);
                                textExtensions.Add(lext);
                            }
                        }
                    }
                }

                // A category whose entries were all empty, for example one stored as an empty
                // registry string, is left out of the dictionary entirely.
                if(exts.Count > 0)
                {
                    if(_textExtensionsDict == null)
                    {
                        _textExtensionsDict = new Dictionary< ExtText, string[] >();
                    }
                    _textExtensionsDict[val] = exts.ToArray();
                }
            }

            _textExtensions = textExtensions.ToArray();
        }

        /// <summary>
        /// Lazily fills both text caches through initTextExtensions. CreateTextVisual looks up an
        /// extension's category here to choose a highlighting definition.
        /// </summary>
        internal static Dictionary< ExtText, string [] > TextExtensionsDict
        {
            get
            {
                if(_textExtensionsDict != null)
                    return _textExtensionsDict;

                initTextExtensions();
                return _textExtensionsDict;
            }
        }

        /// <summary>
        /// Flat list of every text extension from all categories. The same extension may appear
        /// more than once if several categories list it.
        /// </summary>
        internal static string [] TextExtensions
        {
            get
            {
                if(_textExtensions != null)
                    return _textExtensions;

                initTextExtensions();
                return _textExtensions;
            }
        }

        /// <summary>
        /// Reads the subkey names under HKEY_CLASSES_ROOT and returns the run of names that begin
        /// with '.', starting at the first such name and ending just before the next non-empty name
        /// without a dot. Each is lowercased with the dot removed. For names ["*", ".bmp", ".c",
        /// "Acro"], the run starts at index 1 and the getter returns ["bmp", "c"] when it reaches
        /// index 3. If no name without a dot follows the run, an empty array is returned.
        /// </summary>
        internal static string [] KnownExtensions
        {
            get
            {
                int firstExtIdx = 0;
                string [] subKeys = Registry.ClassesRoot.GetSubKeyNames();
                for(int i = 0; i < subKeys.Length; ++i)
                {
                    string s = subKeys[i];
                    if(!string.IsNullOrEmpty(s))
                    {
                        if(s[0] == '.')
                        {
                            if(firstExtIdx == 0)
                            {
                                firstExtIdx = i;
                            }
                        }
                        else if (firstExtIdx != 0)
                        {
                            string [] exts = new string[i - firstExtIdx];
                            for(int j = 0; j < i - firstExtIdx; ++j)
                            {
                                exts[j] = subKeys[j + firstExtIdx].Substring(1).ToLower();
                            }

                            return exts;
                        }
                    }
                }

                return new string[] { };
            }
        }

        /// <summary>
        /// Resolves a path against drive roots when the path has no drive of its own. A path that
        /// does not start with a separator goes straight to Path.GetFullPath. A path that starts
        /// with a separator is tried on the root of the current file's drive, then on the project's
        /// drive, then on the solution's drive, keeping the first that exists. Any exception is
        /// recorded in _exception, and defaultResult is returned instead; an empty path makes
        /// Path.GetFullPath throw and ends up in that catch.
        /// </summary>
        private string GetFullPath(MarkerContext ctx, string rootedPath, string defaultResult = null)
        {
            try
            {
                // A drive-qualified or relative path: relative ones resolve against the process
                // current directory.
                if((rootedPath.Length > 0) && (Path.DirectorySeparatorChar != rootedPath[0]) && (Path.AltDirectorySeparatorChar != rootedPath[0]))
                {
                    return Path.GetFullPath(rootedPath);
                }

                // Resolves the leading-separator path on the current drive first. A UNC path keeps
                // its own server and share root and is returned unchanged.
                string f = Path.GetFullPath(rootedPath);
                if(new Uri(f).IsUnc)
                    return f;

                string root = Path.GetPathRoot(f);
                // Everything after the root. For "\docs\a.txt" resolved to "C:\docs\a.txt", root
                // is "C:\" and fItems is "docs\a.txt".
                string fItems = f.Substring(root.Length);

                // Root of the drive that holds the file containing the marker, e.g. "D:\" for
                // "D:\src\x.cpp".
                string tryRoot = Path.GetPathRoot(ctx.FileName);
                if(rootedPath.Length > 1)
                {
                    // A single leading '\' or a leading '/' (but not a "\\" prefix) means a path
                    // relative to the drive root. f is rebuilt on the current file's drive:
                    // "\docs\a.txt" becomes "D:\docs\a.txt".
                    if((Path.AltDirectorySeparatorChar == rootedPath[0]) || ((Path.DirectorySeparatorChar == rootedPath[0]) && (Path.DirectorySeparatorChar != rootedPath[1])))
                    {
                        string prefix = rootedPath.Substring(1);
                        if(prefix.Length > 0)
                        {
                            f = tryRoot + prefix;
                            f = Path.GetFullPath(f);
                            root = Path.GetPathRoot(f);
                        }
                    }
                }

                // First candidate: the same relative items on the current file's drive.
                string fullPath = Path.Combine(tryRoot, fItems);
                if(File.Exists(fullPath))
                    return fullPath;

                // Without a project there are no further roots to try. The drive-root result is
                // preferred if it exists; otherwise the path on the current file's drive is
                // returned even if it does not exist.
                if(string.IsNullOrEmpty(ctx.ProjectName))
                {
                    // Solution items, global comments...
                    return File.Exists(f) ? f : fullPath;
                }

                const bool ignoreCase = true;
                string projRoot = Path.GetPathRoot(ctx.ProjectName);
                // The project's drive is tried only when it differs from the current file's drive,
                // since that drive has already failed; the comparison ignores case.
                if(string.Compare(tryRoot, projRoot, ignoreCase) != 0)
                {
                    string projFile = Path.Combine(projRoot, fItems);
                    if(File.Exists(projFile))
                        return projFile;
                }

                // Without a solution, the search stops after the project drive, using the same
                // fallback as above.
                if(string.IsNullOrEmpty(ctx.SolutionName))
                {
                    // Some project in a solution that isn't open now?
                    return File.Exists(f) ? f : fullPath;
                }

                string slnRoot = Path.GetPathRoot(ctx.SolutionName);
                // The solution's drive is tried only when it differs from both drives already
                // checked.
                if((string.Compare(tryRoot, slnRoot, ignoreCase) != 0) && (string.Compare(projRoot, slnRoot, ignoreCase) != 0))
                {
                    string slnFile = Path.Combine(slnRoot, fItems);
                    if(File.Exists(slnFile))
                        return slnFile;
                }

                return File.Exists(f) ? f : fullPath;
            }
            catch(Exception e)
            {
                // The message is kept so that a tooltip can show why the path could not be
                // resolved.
                _exception = e.Message;
            }

            return defaultResult;
        }

        /// <summary>
        /// NaN means no tooltip size limit was given; CreateVisual then skips ScaleElement.
        /// </summary>
        double _ttMaxSize = double.NaN;
        bool _themed = true;

        /// <summary>
        /// Parses ctx.MarkerText and ctx.ValueText into a file path plus an optional line number or
        /// anchor, then resolves the path. Exceptions are caught and stored in _exception rather
        /// than thrown, so a caller always gets an Item and must check FullPath for null.
        /// </summary>
        internal Item(MarkerContext ctx, FilePlugin plugin, bool themed, double maxSize)
        {
            try
            {
                Utils.MarkerSettings.ApplyContext(ctx);

                _ttMaxSize   = maxSize;
                _themed      = themed;
                if(plugin != null)
                {
                    _plugin = new WeakReference(plugin);
                }

                if(!string.IsNullOrEmpty(ctx.MarkerText))
                {
                    // Cleared only when the whole value was quoted around the anchor. A quoted
                    // value is not percent-unescaped further down.
                    bool escaped = true;
                    string txt = ctx.MarkerText;

                    int beginIdx = -1;
                    int correction = 0;
                    // Tries the HTML form first. A ':' or '#' directly after a .htm, .html, .shtm
                    // or .shtml name, followed only by URL characters to the end, marks an anchor.
                    Match match = _htmlAnchorRgx.Value?.Match(txt);
                    if(match?.Success == true)
                    {
                        beginIdx = match.Index;
                        // Counts the characters after the separator. For "docs/page.html#intro"
                        // (length 20), '#' is at index 14, so correction is 20 - 15 = 5 and the
                        // anchor becomes "intro".
                        correction = (txt.Length - (beginIdx + 1));
                        if(ctx.ValueText.StartsWith("\"") && ctx.ValueText.EndsWith("\"") && ctx.MarkerText.EndsWith("\""))
                        {
                            // When the marker ends with the closing quote of a quoted value, that
                            // quote is not part of the anchor.
                            --correction;
                        }
                    }
                    else
                    {
                        // Without an HTML match, the code looks for a trailing ':' followed by
                        // digits. It walks back from the last character, counting digits into
                        // correction.
                        beginIdx = txt.Length - 1;
                        if(ctx.ValueText.StartsWith("\"") && ctx.ValueText.EndsWith("\"") && ctx.MarkerText.EndsWith("\""))
                        {
                            --beginIdx; // We don't want to include the final '"' char
                            for(; beginIdx >= 0; --beginIdx)
                            {
                                if(!Char.IsDigit(txt[beginIdx]))
                                {
                                    if(txt[beginIdx] != ':')
                                    {
                                        beginIdx = -1;
                                    }
                                    break;
                                }

                                ++correction;
                            }
                        }
                        else
                        {
                            // For "src/a.cpp:42" the walk counts '2' and '4', stops on ':' at
                            // index 9, and correction is 2. If the first non-digit is not ':', or
                            // the text is all digits, beginIdx ends at -1 and no anchor is taken.
                            for(; beginIdx >= 0; --beginIdx)
                            {
                                if(!Char.IsDigit(txt[beginIdx]))
                                {
                                    if(txt[beginIdx] != ':')
                                    {
                                        beginIdx = -1;
                                    }
                                    break;
                                }

                                ++correction;
                            }
                        }
                    }

                    if((beginIdx >= 0) && (beginIdx < txt.Length))
                    {
                        // Takes the characters after the separator. "src/a.cpp:42" yields "42";
                        // "a.cpp:" yields an empty anchor, which does not parse as a line.
                        _anchor = txt.Substring(beginIdx + 1, correction);
                        // If the suffix is the whole ValueText, nothing would be left for the file
                        // name, so no anchor is kept.
                        if(String.Equals(_anchor, ctx.ValueText))
                        {
                            _anchor = null;
                        }
                        else
                        {
                            if((txt[beginIdx] == '#') || !int.TryParse(_anchor, out _goToLine))
                            {
                                _goToLine = 0;
                            }
                        }
                    }

                    string file = ctx.ValueText;
                    // The suffix is cut from the file name only when the marker ends with the
                    // value, which means the anchor lies inside ValueText rather than in text
                    // around it.
                    if((_anchor != null) && ctx.MarkerText.EndsWith(file))
                    {
                        if(file.StartsWith("\"") && file.EndsWith("\""))
                        {
                            file = file.Substring(1, file.Length - 2);
                            escaped = false;
                        }

                        // Removes the anchor and its separator: "src/a.cpp:42" minus 3 characters
                        // gives "src/a.cpp".
                        file = file.Substring(0, file.Length - (_anchor.Length + 1));
                    }
                    // A value still wrapped in quotes is unquoted. An unquoted value is
                    // percent-decoded, so "my%20notes.txt" becomes "my notes.txt".
                    if(file.StartsWith("\"") && file.EndsWith("\""))
                        file = file.Substring(1, file.Length - 2);
                    else if(escaped)
                        file = Uri.UnescapeDataString(file);

                    if(!string.IsNullOrEmpty(file))
                    {
                        // Drops a leading ".\" or "./" so that the rest can be combined with the
                        // search directories below.
                        if(file.StartsWith("." + Path.DirectorySeparatorChar) || file.StartsWith("." + Path.AltDirectorySeparatorChar))
                            file = file.Substring(2);

                        if(!string.IsNullOrEmpty(file))
                        {
                            // InputPath keeps the name as the marker wrote it, before environment
                            // variables are expanded; FullPathEqualsInputPath compares against
                            // this value.
                            InputPath = file;
                            // Expands references such as "%USERPROFILE%\notes.txt" to real
                            // folders.
                            file = Environment.ExpandEnvironmentVariables(file);

                            try
                            {
                                // A UNC path is stored as it stands, with no existence checks. A
                                // relative string makes the Uri constructor throw, and the empty
                                // catch lets the search below go on.
                                if(new System.Uri(file).IsUnc)
                                {
                                    _file = file;
                                    return;
                                }
                            }
                            catch { }

                            bool rooted = Path.IsPathRooted(file);
                            // A drive-qualified path such as "C:\a.txt" is normalised directly. A
                            // path starting with a separator is handled with the relative ones
                            // below.
                            if (rooted && file[0] != Path.DirectorySeparatorChar && file[0] != Path.AltDirectorySeparatorChar)
                            {
                                file = GetFullPath(ctx, file);
                            }

                            // Searching continues for relative paths, and for separator-rooted
                            // paths that do not exist as written.
                            if(!rooted || (!File.Exists(file) && (file[0] == Path.DirectorySeparatorChar || file[0] == Path.AltDirectorySeparatorChar)))
                            {
                                // For a relative path, this resolves against the process current
                                // directory. For a separator-rooted path, it tries the current
                                // file's, project's and solution's drives.
                                string full = GetFullPath(ctx, file);
                                if((full != null) && File.Exists(full))
                                {
                                    file = full;
                                }
                                else
                                {
                                    // Leading separators are trimmed because Path.Combine returns
                                    // its second argument unchanged when that argument is rooted,
                                    // which would discard the base directory.
                                    file = file.TrimStart(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                                    if(!string.IsNullOrEmpty(ctx.FileName))
                                    {
                                        // Next candidates, in order: the directory of the file
                                        // holding the marker, then the project's directory, then
                                        // the solution's directory.
                                        string fileInSameDirectory = Path.Combine(Path.GetDirectoryName(ctx.FileName), file);
                                        if(File.Exists(fileInSameDirectory))
                                        {
                                            file = fileInSameDirectory;
                                        }
                                        else if(!string.IsNullOrEmpty(ctx.ProjectName))
                                        {
                                            string fileInProjectDirectory = Path.Combine(Path.GetDirectoryName(ctx.ProjectName), file);
                                            if(File.Exists(fileInProjectDirectory))
                                            {
                                                file = fileInProjectDirectory;
                                            }
                                            else if(!string.IsNullOrEmpty(ctx.SolutionName))
                                            {
                                                // If the solution directory has no match either, the
                                                // same-directory candidate is kept even though it
                                                // does not exist. Without a project or solution
                                                // name, the trimmed relative path is kept instead.
                                                fileInProjectDirectory = Path.Combine(Path.GetDirectoryName(ctx.SolutionName), file);
                                                if(File.Exists(fileInProjectDirectory))
                                                    file = fileInProjectDirectory;
                                                else
                                                    file = fileInSameDirectory;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Final normalisation. A relative result resolves against the process current
                    // directory. If normalisation throws, the unnormalised path is kept as the
                    // default, with the message still recorded.
                    _file = GetFullPath(ctx, file, file);
                }
            }
            catch(Exception e)
            {
                _exception = e.Message;
            }
        }

        /// <summary>
        /// File name as parsed from the marker, after unquoting, unescaping and removing "./", but
        /// before environment expansion and directory search.
        /// </summary>
        internal string InputPath { get; private set; }

        internal bool FullPathEqualsInputPath
        {
            get
            {
                // True when resolution did not change the name, as judged by the keys
                // Utils.KeyFromPath derives from both paths.
                return string.Compare(Utils.KeyFromPath(FullPath), Utils.KeyFromPath(InputPath)) == 0;
            }
        }

        internal string FullPath
        {
            get
            {
                return _file;
            }
        }

        /// <summary>
        /// Key derived from FullPath on first use and then cached for this instance.
        /// </summary>
        internal string PathForCache
        {
            get
            {
                if(_fileForCache == null)
                    _fileForCache = Utils.KeyFromPath(FullPath);

                return _fileForCache;
            }
        }

        /// <summary>
        /// Lower-case extension without the dot, cached after the first read. A path with no
        /// extension caches ""; a null FullPath gives null, which is not cached.
        /// </summary>
        internal string Extension
        {
            get
            {
                if(_ext != null)
                    return _ext;

                _ext = Path.GetExtension(FullPath);
                if(!string.IsNullOrEmpty(_ext))
                {
                    _ext = _ext.Substring(1).ToLower();
                }

                return _ext;
            }
        }

        internal int GoTo
        {
            get
            {
                return _goToLine;
            }
        }

        internal string Anchor
        {
            get
            {
                return _anchor;
            }
        }

        /// <summary>
        /// True when one of the system's image decoders claims the extension.
        /// </summary>
        internal bool IsImage
        {
            get
            {
                return Array.IndexOf(ImageExtensions, this.Extension) >= 0;
            }
        }

        /// <summary>
        /// RTF and Markdown count as text even when no registry or default category lists them.
        /// </summary>
        internal bool IsText
        {
            get
            {
                return "rtf".Equals(this.Extension) ||
                       "md".Equals(this.Extension) ||
                       "markdown".Equals(this.Extension) ||
                       (Array.IndexOf(TextExtensions, Extension) >= 0);
            }
        }

        /// <summary>
        /// Files with a registered text extension open in the IDE, except XAML and RTF, which open
        /// there only when a line number was given. Markdown always opens in the IDE; every other
        /// extension does not.
        /// </summary>
        internal bool ViewInIDE
        {
            get
            {
                if(IsVSText)
                {
                    if(Array.IndexOf(new string[] { "xaml", "rtf" }, Extension) >= 0)
                    {
                        return GoTo >= 1;
                    }

                    return true;
                }

                if(Array.IndexOf(new string [] { "md", "markdown" }, Extension) >= 0)
                    return true;

                return false;
            }
        }

        internal bool IsVSText
        {
            get
            {
                return (Array.IndexOf(TextExtensions, this.Extension) >= 0);
            }
        }

        /// <summary>
        /// Checks the disk on every read; nothing is cached.
        /// </summary>
        internal bool FileExists
        {
            get
            {
                return File.Exists(FullPath);
            }
        }

        /// <summary>
        /// True when the folder that should hold the file exists, even if the file itself does not.
        /// </summary>
        internal bool FileLoactionExists
        {
            get
            {
                return Directory.Exists(Path.GetDirectoryName(FullPath));
            }
        }

        internal FilePlugin Plugin
        {
            get
            {
                return _plugin?.Target as FilePlugin;
            }
        }

        /// <summary>
        /// Frozen brushes cannot be changed, which lets WPF share them across threads without
        /// copying.
        /// </summary>
        static Brush GetFrozenBrush(byte r, byte g, byte b)
        {
            return GetFrozenBrush(Color.FromRgb(r, g, b));
        }

        static Brush GetFrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            if(brush.CanFreeze)
                brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Fixed-colour brush for AvalonEdit highlighting rules. It is serialised as its colour
        /// string so that a highlighting definition holding it can be serialised.
        /// </summary>
        [Serializable]
        internal class ColorHLBrush : ICSharpCode.AvalonEdit.Highlighting.HighlightingBrush, System.Runtime.Serialization.ISerializable
        {
            private readonly SolidColorBrush brush;

            /// <summary>
            /// Freezes the brush passed in, so the caller's instance becomes read-only.
            /// </summary>
            internal ColorHLBrush(SolidColorBrush brush)
            {
                if(brush.CanFreeze)
                    brush.Freeze();

                this.brush = brush;
            }

            internal ColorHLBrush(Color color) : this(new SolidColorBrush(color))
            { }

            public override Brush GetBrush(ICSharpCode.AvalonEdit.Rendering.ITextRunConstructionContext context)
            {
                return brush;
            }

            public override string ToString()
            {
                return brush.ToString();
            }

            /// <summary>
            /// Rebuilds the brush from the stored colour text, which GetObjectData writes in
            /// "#AARRGGBB" form, and freezes it again.
            /// </summary>
            ColorHLBrush(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(info.GetString("color")));
                if(brush.CanFreeze)
                    brush.Freeze();
            }

            /// <summary>
            /// Writes the colour with the invariant culture so that the text reads back the same
            /// under any locale.
            /// </summary>
            void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                info.AddValue("color", brush.Color.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// File categories whose extension lists come from the registry or ExtTextDefaults. The
        /// numeric value of each member indexes hl_names_va.
        /// </summary>
        internal enum ExtText
        {
            Asp,
            CS,
            Header,
            Html,
            Idl,
            Java,
            JS,
            Perl,
            PHP,
            Source,
            VB,
            Vbs,
            Xaml,
            Xml,
            PlainText,
            Resource
        }

        /// <summary>
        /// Highlighting resource names indexed by (int)ExtText, so the entry order must follow the
        /// enum's member order exactly (16 entries for 16 members). A null entry means files of
        /// that category are shown without syntax colours.
        /// </summary>
        static string [] hl_names_va = new string[]
        {
            null,//Asp,
            "VATE_CS", //CS,
            "VATE_CPP", //Header,
            "VATE_HTML", //Html,
            "VATE_CPP", //Idl,
            "VATE_JAVA", //Java,
            "VATE_JS", //JS,
            null,//Perl,
            null, //PHP
            "VATE_CPP", //Source,
            "VATE_VB", //VB,
            "VATE_VB", //Vbs,
            "VATE_XAML", //Xaml
            "VATE_XML", //Xml,
            null,//PlainText, 
            null//Resource
        };

        internal class ExtTextDefaults
        {
            /// <summary>
            /// Built-in ';'-separated lists used when the registry gives nothing usable. The
            /// leading dots and trailing ';' are removed when the lists are parsed.
            /// </summary>
            public static string Get(ExtText ext)
            {
                switch(ext)
                {
                    case ExtText.Asp:       return ".asp;.aspx;.hta;.asa;.asax;.ascx;.ashx;.asmx;.master;.vbhtml;.cshtml;";
                    case ExtText.CS:        return ".cs;.csx;";
                    case ExtText.Header:    return ".h;.hh;.hpp;.hxx;.ipp;.tlh;.inl;.p;.rh;.dh;.ih;.ph;.hm;";
                    case ExtText.Html:      return ".htm;.html;.shtml;";
                    case ExtText.Idl:       return ".idl;.odl;";
                    case ExtText.Java:      return ".jav;.java;.jsl;";
                    case ExtText.JS:        return ".js;";
                    case ExtText.Perl:      return ".pl;.cgi;";
                    case ExtText.PHP:       return ".php;";
                    case ExtText.Source:    return ".c;.cpp;.cc;.cxx;.tli;";
                    case ExtText.VB:        return ".vb;.dsm;.bas;.cls;.frm;.dob;";
                    case ExtText.Vbs:       return ".vbs;.svb;";
                    case ExtText.Xaml:      return ".xaml;";
                    case ExtText.Xml:       return ".xml;.resx;.config;.manifest;";
                    case ExtText.PlainText: return ".txt;.log;.dat;.ini;.reg;.rgs;.bak;.inf;.def;.pkgdef;.mak;.mac;.ctc;.sln;.bat;.cmd;.ps1;.va;";
                    case ExtText.Resource:  return ".rc;.rc2;";
                }

                return null;
            }
        }

        /// <summary>
        /// Bit flags that CreateVisual reports through its out parameter, describing what kind of
        /// element it built and how.
        /// </summary>
        [Flags]
        internal enum VisualFlags
        {
            None                = 0,
            WheelSupport        = 1,
            IsThumbnail         = 1 << 1,
            IsIcon              = 1 << 2,
            IsTooltip           = 1 << 3,
            IsScaled            = 1 << 4,
            IsError             = 1 << 5
        }

        /// <summary>
        /// Deletes the file if it is present and then clears FullPath. A file that is already gone
        /// still counts as success. Any exception is shown in a message box, and the method returns
        /// false.
        /// </summary>
        internal bool DeleteFile()
        {
            string file = this.FullPath;
            try
            {
                if(File.Exists(file))
                    File.Delete(file);

                _file = null;

                return true;
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Marks the result as an error and returns a wrapped text block that starts with a bold
        /// red "Error: ".
        /// </summary>
        private FrameworkElement CreateErrorVisual(string message, ref VisualFlags flags)
        {
            flags |= VisualFlags.IsError;
            return new System.Windows.Controls.TextBlock()
            {
                TextWrapping    = TextWrapping.Wrap,
                MaxWidth        = 500,
                Inlines =
                {
                    new Run("Error: "){ FontWeight = FontWeights.Bold, Foreground = Brushes.Red },
                    new Run(message)
                }
            };
        }

        /// <summary>
        /// Builds a shell thumbnail of the file and overlays the file's icon in the top-left
        /// corner. If only one of the two images is available, it returns that image alone; if
        /// neither is, it returns null.
        /// </summary>
        private FrameworkElement CreateThumbnailVisual(ref VisualFlags flags)
        {
            ImageSource thumb = FileThumbnailExtractor.GetThumbnail(FullPath, 500, 500, FileThumbnailExtractor.GetThumbnailFlags.BiggerSizeOk | FileThumbnailExtractor.GetThumbnailFlags.ThumbnailOnly);

            // With no thumbnail, the icon is requested at 32 pixels. Otherwise the size is 20% of
            // the thumbnail's shorter side, but at least 64: a 500x300 thumbnail gives 60, which
            // is raised to 64, and 500x400 gives 80.
            int iconDim = (thumb == null) ? 32 : Math.Max(64, (int)Math.Round(0.2 * Math.Min(thumb.Width, thumb.Height)));
            ImageSource icon = FileThumbnailExtractor.GetThumbnail(FullPath, iconDim, iconDim, FileThumbnailExtractor.GetThumbnailFlags.BiggerSizeOk | FileThumbnailExtractor.GetThumbnailFlags.IconOnly);

            if((thumb != null) && (icon != null))
            {
                flags |= VisualFlags.IsThumbnail | VisualFlags.IsIcon;
                // Drawing order matters here. The thumbnail is drawn first, then a translucent
                // square with right and bottom border lines at 0.8 opacity, then the icon at full
                // opacity after Pop.
                DrawingVisual visual = new DrawingVisual();
                using(DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawImage(thumb, new Rect(new Size(thumb.Width, thumb.Height)));

                    dc.PushOpacity(0.8);
                    dc.DrawRectangle(Utils.GetBGBrush(_themed, 0.8), null, new Rect(0, 0, iconDim, iconDim));

                    Pen pen = new Pen(Utils.GetBorderBrush(_themed), 0.5);
                    dc.DrawLine(pen, new Point(0, iconDim), new Point(iconDim, iconDim));
                    dc.DrawLine(pen, new Point(iconDim, 0), new Point(iconDim, iconDim));
                    dc.Pop();

                    dc.DrawImage(icon, new Rect(0, 0, icon.Width, icon.Height));
                }

                // A DrawingVisual has no layout size of its own, so the host is given the
                // thumbnail's dimensions.
                return new VisualHost(visual)
                {
                    Width  = thumb.Width,
                    Height = thumb.Height
                };
            }
            else if(thumb != null)
            {
                flags |= VisualFlags.IsThumbnail;
                return new System.Windows.Controls.Image() { Source = thumb };
            }
            else if(icon != null)
            {
                flags |= VisualFlags.IsIcon;
                return new System.Windows.Controls.Image() { Source = icon };
            }

            return null;
        }

        private FrameworkElement CreateImageVisual(ref VisualFlags flags)
        {
            return new Utils.ImageViewer(FullPath, flags.HasFlag(VisualFlags.IsTooltip), _themed);
        }

        /// <summary>
        /// Shows the file's full text in a read-only-styled AvalonEdit editor using theme colours.
        /// In a tooltip, scrollbars are hidden, the editor is capped at 500 pixels, and the view is
        /// positioned on the target line. In a full view, the caret is placed on that line. Syntax
        /// colours come from the first ExtText category that lists the extension.
        /// </summary>
        private FrameworkElement CreateTextVisual(ref VisualFlags flags)
        {
            var editor = new ICSharpCode.AvalonEdit.TextEditor();
            editor.FontFamily = new FontFamily("Consolas");
            // Reads the whole file into memory. Read errors propagate to CreateVisual, which turns
            // them into an error visual.
            editor.Text = File.ReadAllText(FullPath);
            editor.ShowLineNumbers = true;

            if(Utils.IsDarkTheme)
            {
                editor.Background               = GetFrozenBrush(0, 0, 0);
                editor.Foreground               = GetFrozenBrush(220, 220, 220);
                editor.LineNumbersForeground   = Brushes.Teal;
                editor.TextArea.TextView.LinkTextForegroundBrush    = GetFrozenBrush(86, 156, 214);
                editor.TextArea.TextView.NonPrintableCharacterBrush = GetFrozenBrush(90, 90, 90);
            }
            else
            {
                editor.Background               = Brushes.White;
                editor.Foreground               = Brushes.Black;
                editor.LineNumbersForeground   = Brushes.Teal;
                editor.TextArea.TextView.LinkTextForegroundBrush    = Brushes.Blue;
            }

            bool scale = flags.HasFlag(VisualFlags.IsTooltip);
            if(scale)
            {
                editor.VerticalScrollBarVisibility  = System.Windows.Controls.ScrollBarVisibility.Hidden;
                editor.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden;
                editor.MaxWidth = 500;
                editor.MaxHeight = 500;

                // The text view is capped as well, because ScaleElement measures the text view
                // rather than the editor.
                FrameworkElement contentElm = editor.TextArea.TextView;
                contentElm.MaxWidth = 500;
                contentElm.MaxHeight = 500;
            }

            if(!scale && (GoTo > 0))
            {
                // Places the caret on line GoTo at column 1; lines are counted from 1.
                editor.TextArea.Caret.Position = new ICSharpCode.AvalonEdit.TextViewPosition(GoTo, 1);
            }

            if(scale)
            {
                // In tooltips the caret is not moved. Instead the handler is given the target line
                // and a span of 5 lines to show.
                new Utils.TextEditorHandler(editor)
                {
                    LineToScroll    = GoTo,
                    LinesToSee      = 5,
                }.Attach();
            }

            string ext = Path.GetExtension(FullPath);
            if(!string.IsNullOrEmpty(ext))
            {
                ext = ext.Trim('.').ToLower();
                // The first category whose list contains the extension decides the highlighting,
                // and the break below stops the search there. A definition that fails to load
                // leaves the text unhighlighted.
                foreach(var pair in TextExtensionsDict)
                {
                    if(Array.IndexOf(pair.Value, ext) >= 0)
                    {
                        try
                        {
                            // Indexes by the category's enum value, which is why hl_names_va must
                            // stay in enum order.
                            string colorsRes = hl_names_va[(int)pair.Key];
                            if(colorsRes != null)
                            {
                                // Definitions are embedded resources in the assembly that holds
                                // VASnippetEditor.MainWindow. For the CS category, the resource
                                // name is "VASnippetEditor.SyntaxHighlighting.VATE_CS.xshd".
                                string assemblyStoredShd = $"VASnippetEditor.SyntaxHighlighting.{colorsRes}.xshd";
                                using(Stream s = typeof(VASnippetEditor.MainWindow).Assembly.GetManifestResourceStream(assemblyStoredShd))
                                {
                                    using(var reader = new System.Xml.XmlTextReader(s))
                                    {
                                        editor.SyntaxHighlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);
                                    }
                                }

                                // Recolours the loaded definition for dark backgrounds by the
                                // names of its colour rules. Rules with other names keep the
                                // colours from the definition.
                                if((editor.SyntaxHighlighting != null) && Utils.IsDarkTheme)
                                {
                                    ColorHLBrush orangeBrush        = new ColorHLBrush(Color.FromRgb(214, 157, 133));
                                    ColorHLBrush darkBlueBrush      = new ColorHLBrush(Color.FromRgb(86, 156, 214));
                                    ColorHLBrush greenBrush         = new ColorHLBrush(Color.FromRgb(87, 166, 74));
                                    ColorHLBrush lightBlueBrush     = new ColorHLBrush(Color.FromRgb(156, 220, 254));
                                    ColorHLBrush lightGrayBrush     = new ColorHLBrush(Color.FromRgb(200, 200, 200));
                                    ColorHLBrush darkGrayBrush      = new ColorHLBrush(Color.FromRgb(128, 128, 128));

                                    foreach(var hlColor in editor.SyntaxHighlighting.NamedHighlightingColors)
                                    {
                                        if(hlColor.Name == "String" || hlColor.Name == "Character")
                                        {
                                            hlColor.Foreground = orangeBrush;
                                        }
                                        else if(hlColor.Name == "Comment")
                                        {
                                            hlColor.Foreground = greenBrush;
                                        }
                                        else if(hlColor.Name == "Keywords" || hlColor.Name == "Preprocessor" || hlColor.Name == "TagName")
                                        {
                                            hlColor.Foreground = darkBlueBrush;
                                        }
                                        else if(hlColor.Name == "AttrName" || hlColor.Name == "Escape")
                                        {
                                            hlColor.Foreground = lightBlueBrush;
                                        }
                                        else if(hlColor.Name == "AttrValue")
                                        {
                                            hlColor.Foreground = lightGrayBrush;
                                        }
                                        else if(hlColor.Name == "Tag")
                                        {
                                            hlColor.Foreground = darkGrayBrush;
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {}

                        break;
                    }
                }
            }

            return editor;
        }

        /// <summary>
        /// Loads the RTF file into a FlowDocument and hands it to RtfViewer along with the target
        /// line and whether the viewer is a tooltip.
        /// </summary>
        private FrameworkElement CreateRtfVisual(ref VisualFlags flags)
        {
            var document = new FlowDocument();
            document.FontSize = 12;
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            using(FileStream fileStream = new FileStream(FullPath, FileMode.Open, FileAccess.Read))
            {
                textRange.Load(fileStream, DataFormats.Rtf);
            }

            document.PagePadding = new Thickness(0);
            // A very wide page with no padding lays out lines at their full length instead of
            // wrapping them to a default page width.
            document.PageWidth = 5000;

            return new Utils.RtfViewer(document, GoTo, flags.HasFlag(VisualFlags.IsTooltip));
        }

        /// <summary>
        /// Parses the XAML file into live WPF objects and shows them in a zoomable viewer. Objects
        /// that are not UI elements are wrapped in a ContentControl so they can still be displayed.
        /// </summary>
        private FrameworkElement CreateXamlVisual(ref VisualFlags flags)
        {
            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using(FileStream fs = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Runs before XamlReader.Load; if any node breaks the rules, it throws
                // NotSupportedException and nothing is built. CreateVisual shows that message as
                // an error. It also rewinds the stream to the beginning.
                CheckXamlObjects(fs);
                var context = new System.Windows.Markup.ParserContext();
                // Relative references inside the XAML resolve against the file's own folder.
                context.BaseUri = new Uri(Path.GetDirectoryName(FullPath));
                object obj = System.Windows.Markup.XamlReader.Load(fs, context);

                UIElement elm = obj as UIElement;
                if(elm == null)
                {
                    elm = new System.Windows.Controls.ContentControl() { Content = obj };
                }

                // Ideal text formatting keeps glyph layout stable when the viewer zooms the
                // content.
                TextOptions.SetTextFormattingMode(elm, TextFormattingMode.Ideal);

                return new Utils.ZoomableViewer(elm, flags.HasFlag(VisualFlags.IsTooltip), _themed);
            }
        }

        // A previewed file may come from any repository: each object it makes must be one of WPF's own elements,
        // values, styles or markup extensions. Data providers (which call methods or load data), factory methods,
        // resource dictionaries and the elements that load further XAML by their Source are refused.
        private static void CheckXamlObjects(Stream stream)
        {
            // A type counts as WPF's own only if it is defined in the same assembly as one of
            // these four types.
            var wpfAssemblies = new[] { typeof(UIElement).Assembly, typeof(FrameworkElement).Assembly, typeof(DependencyObject).Assembly, typeof(System.Windows.Markup.StaticExtension).Assembly };
            // These are element types that WPF itself defines but that are still refused by the
            // check below.
            var loaders = new[] { typeof(System.Windows.Controls.Frame), typeof(System.Windows.Navigation.NavigationWindow), typeof(PageContent), typeof(DocumentReference) };
            // CloseInput = false keeps the FileStream open when the reader is disposed, so that
            // CreateXamlVisual can rewind it and parse it again.
            var xmlSettings = new System.Xml.XmlReaderSettings { CloseInput = false };
            using(var reader = new System.Xaml.XamlXmlReader(System.Xml.XmlReader.Create(stream, xmlSettings), System.Windows.Markup.XamlReader.GetWpfSchemaContext()))
            {
                while(reader.Read())
                {
                    // An x:FactoryMethod member would have the loader call a method, so it is
                    // refused wherever it appears.
                    if(reader.NodeType == System.Xaml.XamlNodeType.StartMember && reader.Member == System.Xaml.XamlLanguage.FactoryMethod)
                        throw new NotSupportedException("A previewed XAML file may not call factory methods.");
                    // Only StartObject nodes name a type to be created. Strings and primitives are
                    // let through because they hold plain values.
                    Type type = reader.NodeType == System.Xaml.XamlNodeType.StartObject ? reader.Type.UnderlyingType : null;
                    if(type == null || type == typeof(string) || type.IsPrimitive)
                        continue;
                    // A type passes only if it comes from the listed assemblies and is not in the
                    // list above. It must also be a value type, a DispatcherObject, a
                    // MarkupExtension, or a SetterBase-derived setter. Any other type stops the
                    // whole load.
                    bool wpfType = Array.IndexOf(wpfAssemblies, type.Assembly) >= 0 && Array.IndexOf(loaders, type) < 0;
                    if(!wpfType || !(type.IsValueType || typeof(System.Windows.Threading.DispatcherObject).IsAssignableFrom(type)
                                     || typeof(System.Windows.Markup.MarkupExtension).IsAssignableFrom(type) || typeof(SetterBase).IsAssignableFrom(type)))
                        throw new NotSupportedException("A previewed XAML file may not make a " + type.FullName + ".");
                }
            }
            // Rewinds the stream so that XamlReader.Load reads the file from its first byte.
            stream.Position = 0;
        }

        /// <summary>
        /// In a tooltip, renders the page or image to a bitmap, scrolled to Anchor and limited to
        /// the tooltip size. It returns an error visual if the converter reports an error, or null
        /// if neither a bitmap nor an error came back. Outside tooltips it returns an AnchorBrowser
        /// for the file and anchor.
        /// </summary>
        private FrameworkElement CreateHtmlVisual(ref VisualFlags flags, Utils.HtmlToImageConverter.PathType type = Utils.HtmlToImageConverter.PathType.HtmlPage)
        {
            if(flags.HasFlag(VisualFlags.IsTooltip))
            {
                using(var conv = new Utils.HtmlToImageConverter(FullPath, type, Anchor, (int)_ttMaxSize, 2000))
                {
                    if(conv.BmpSource != null)
                    {
                        return new System.Windows.Controls.Image()
                        {
                            Source = conv.BmpSource
                        };
                    }
                    if(conv.Error != null)
                    {
                        return CreateErrorVisual(conv.Error.Message, ref flags);
                    }
                }

                return null;
            }

            return new Utils.AnchorBrowser(Anchor, FullPath);
        }

        /// <summary>
        /// Builds a regex alternation of every extension the previews handle: image and text
        /// extensions plus rtf, svg, md and markdown, each added only if not already present.
        /// </summary>
        internal static string ORedExtensions
        {
            get
            {
                var orExt = new List< string >();
                orExt.AddRange(ImageExtensions);
                orExt.AddRange(TextExtensions);
                if(!orExt.Contains("rtf"))
                    orExt.Add("rtf");
                if(!orExt.Contains("svg"))
                    orExt.Add("svg");
                if(!orExt.Contains("md"))
                    orExt.Add("md");
                if(!orExt.Contains("markdown"))
                    orExt.Add("markdown");
                // Longer names come first so that an alternation such as "markdown|html|htm|md"
                // matches "html" before its prefix "htm". Regex.Escape keeps any special
                // characters literal.
                orExt.Sort((string x, string y) => y.Length.CompareTo(x.Length));
                var orBuilder = new StringBuilder();
                foreach(var text in orExt)
                {
                    if(orBuilder.Length != 0)
                        orBuilder.Append('|');

                    orBuilder.Append(Regex.Escape(text));
                }

                return orBuilder.ToString();
            }
        }

        /// <summary>
        /// Matches one ':' or '#' placed right after ".htm", ".html", ".shtm" or ".shtml" (an
        /// optional quote may sit in between), and only when URL characters, with an optional
        /// closing quote, run from there to the end. Matching ignores case, so "guide.HTML#setup"
        /// matches at '#'. The regex is built on first use.
        /// </summary>
        private static readonly Lazy< Regex > _htmlAnchorRgx = new Lazy< Regex >(() => new Regex("(?<=[.]s?html?\"?)[:#](?=[a-zA-Z0-9-._~/?:#[\\]@!$&'()*+,;=%]+\"?$)", RegexOptions.Compiled | RegexOptions.IgnoreCase));

        /// <summary>
        /// Shrinks an element uniformly so that it fits within maxSize; smaller elements are left
        /// unchanged. For a text editor, its text view is measured, and the transform is applied to
        /// the editor itself.
        /// </summary>
        private static void ScaleElement(FrameworkElement elm, Size maxSize)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = elm as ICSharpCode.AvalonEdit.TextEditor;
            if(editor != null)
            {
                elm = editor.TextArea.TextView;
            }

            elm.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measured without limits to get the natural size. An editor with an explicit positive
            // Height uses that value instead of the measured height.
            double height = (double)elm.DesiredSize.Height;
            if(editor != null)
            {
                if(editor.Height > 0.0)
                    height = editor.Height;
            }

            if((elm.DesiredSize.Width > maxSize.Width) || (height > maxSize.Height))
            {
                // The larger ratio decides the scale. A 1000x400 element with a 500x500 limit
                // gives ratios 2 and 0.8, so it is scaled by 1/2 to 500x200.
                double r1 = elm.DesiredSize.Width / maxSize.Width;
                double r2 = height / maxSize.Height;
                double r = Math.Max(r1, r2);
                elm.InvalidateMeasure();

                if(editor != null)
                    editor.LayoutTransform = new ScaleTransform(1.0 / r, 1.0 / r);
                else
                    elm.LayoutTransform = new ScaleTransform(1.0 / r, 1.0 / r); ;
            }
        }

        /// <summary>
        /// Checks the same image and text lists as IsImage and IsText, plus rtf and txt. Markdown
        /// is not included here.
        /// </summary>
        internal bool CanView
        {
            get
            {
                string ext = Path.GetExtension(this.FullPath)?.ToLower()?.TrimStart(new char[]{'.'});
                if(Array.IndexOf(ImageExtensions, ext) >= 0)
                    return true;
                if(Array.IndexOf(TextExtensions, ext) >= 0)
                    return true;
                if(ext == "rtf" || ext == "txt")
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Convenience overload for callers that do not need the flags.
        /// </summary>
        internal FrameworkElement CreateVisual(bool tooltip)
        {
            VisualFlags flags;
            return CreateVisual(tooltip, out flags);
        }

        /// <summary>
        /// Chooses a preview by extension. RTF comes first, then SVG, which is rendered as an image
        /// through the HTML converter. XAML and HTML come next, but only when there is no line
        /// number, so "page.html:12" falls through to the text editor. Images and text are tried
        /// last. For tooltips, the result is then scaled, framed, and replaced by a thumbnail or
        /// the bare path when nothing else fits.
        /// </summary>
        internal FrameworkElement CreateVisual(bool tooltip, out VisualFlags flags)
        {
            flags = tooltip ? VisualFlags.IsTooltip : VisualFlags.None;

            // Construction failed or the file was deleted. Only tooltips show the stored error; a
            // full view gets null.
            if(FullPath == null)
            {
                if(tooltip && (_exception != null))
                    return CreateErrorVisual(_exception, ref flags);

                return null;
            }

            string ext = Path.GetExtension(FullPath)?.ToLower()?.TrimStart(new char[] { '.' });
            FrameworkElement element = null;

            bool adjustSize = true;

            try
            {
                if("rtf".Equals(ext))
                {
                    element = CreateRtfVisual(ref flags);

                    if(tooltip)
                    {
                        element.MaxHeight    = _ttMaxSize;
                        element.MaxWidth     = _ttMaxSize;

                        // RTF tooltips are limited through MaxWidth and MaxHeight instead of being
                        // shrunk by ScaleElement.
                        adjustSize = false;
                    }
                }
                else if("svg".Equals(ext))
                {
                    var type = Utils.HtmlToImageConverter.PathType.Image;
                    element = CreateHtmlVisual(ref flags, type);
                }
                else if(GoTo == 0)
                {
                    switch(ext)
                    {
                        case "xaml": element = CreateXamlVisual(ref flags); break;
                        case "htm":
                        case "html":
                        case "shtml":
                            element = CreateHtmlVisual(ref flags, Utils.HtmlToImageConverter.PathType.HtmlPage);
                            break;
                    }
                }

                // Also reached when the tooltip HTML converter returned null, or when an extension
                // matched no earlier case.
                if(element == null)
                {
                    if(IsImage)
                        element = CreateImageVisual(ref flags);
                    else if(IsText)
                    {
                        element = CreateTextVisual(ref flags);
                        // Marks the editor as able to handle the mouse wheel itself.
                        flags |= VisualFlags.WheelSupport;
                    }
                }
            }
            catch(Exception e)
            {
                // An error here returns at once, without a thumbnail fallback, scaling or border.
                return CreateErrorVisual(e.Message, ref flags);
            }

            // For files no viewer handles, a tooltip falls back to the shell thumbnail and icon.
            if(tooltip && (element == null))
                element = CreateThumbnailVisual(ref flags);

            // Scaling needs a known size limit; it is skipped when the constructor received NaN,
            // and for RTF tooltips.
            if(adjustSize && (element != null) && tooltip && !double.IsNaN(_ttMaxSize))
            {
                ScaleElement(element, new Size(_ttMaxSize, _ttMaxSize));
                flags |= VisualFlags.IsScaled;
            }

            if(tooltip && (element != null))
            {
                // Every tooltip element gets a thin themed border and is centred in the space it
                // is given.
                element = new System.Windows.Controls.Border()
                {
                    Child = element,
                    BorderThickness = new Thickness(1),
                    BorderBrush = Utils.GetBorderBrush(_themed, 0.3),
                    UseLayoutRounding = true,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
            }
            
            // A full view may return null. A tooltip always gets something, and as a last resort
            // shows the path as wrapped text.
            if((element != null) || !tooltip)
                return element;

            return new System.Windows.Controls.TextBlock()
                {
                    Text = FullPath,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = _ttMaxSize
                };
        }

        /// <summary>
        /// Lets a single DrawingVisual, such as the thumbnail composite, be placed in a layout as a
        /// FrameworkElement.
        /// </summary>
        public class VisualHost : FrameworkElement
        {
            private Visual _visual;

            public VisualHost(Visual visual)
            {
                _visual = visual;
            }

            protected override Visual GetVisualChild(int index)
            {
                return _visual;
            }

            /// <summary>
            /// Exactly one child: GetVisualChild returns the same visual whatever the index.
            /// </summary>
            protected override int VisualChildrenCount { get { return 1; } }
        }
    }
}
