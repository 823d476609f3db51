using System;
using System.Collections.Generic;
using System.Linq;
using vaIPCnet;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.IPC {
  public class FileParser_client : IFileParser2, IFileParser, IDisposable {
    private static string last_ThirdPartyRegex = null;
    private static System.Text.RegularExpressions.Regex thirdparty_dirs_regex = null;
    private static object thirdparty_regex_lock = new object();

    #region Dispose pattern
    private bool disposedValue;
    #endregion

    #region Private members
    protected vaIPCnet.Instance instance;
    internal string filePath_from_constructor;

    protected FileParser_client(string filePath, CompilationOptions compilationOptions) {
      this.filePath_from_constructor = filePath;
      this.compilationOptions = compilationOptions;
      compilationOptions.VSVer_year = PlatformToolsetToVSYear(compilationOptions.PlatformToolset);
      System.Nullable<uint> tmpyear = VSVerToVSYear(compilationOptions.VSVer, out compilationOptions.VSVer_update);

      if (!compilationOptions.VSVer_year.HasValue)
        compilationOptions.VSVer_year = tmpyear;

      vaIPCnet.ConstructorReply res;
      InvokeOnServer2.invoke<vaIPCnet.ConstructorReply, FileParser.Constructor>(new FileParser.Constructor {
        filePath = filePath,
        compilationOptions = compilationOptions
      }, out res, true);
      this.instance = res?.instance;
      this.broken = false;
    }

    public static IFileParser2 Create(string filePath, CompilationOptions compilationOptions) {
      try {
        var tmp = new FileParser_client(filePath, compilationOptions);
        return tmp.instance != null ? tmp : null;
      }
      catch (Exception) {
        return null;
      }
    }

    private void Destructor() {
      if (broken)
        return;
      try {
        var message = new FileParser.Destructor();
        message.instance = this.instance;
        InvokeOnServer2.invoke(message, null, true);
      }
      catch (Exception) {
        // Intentionally left blank.
      }
    }
    #endregion

    #region Public methods
    #region Private helpers
    #endregion

    public bool CheckInstance() {
      if (broken)
        return false;
      try {
        var message = new FileParser.CheckInstance();
        message.instance = this.instance;
        vaIPCnet.CheckInstanceReply tmp;
        InvokeOnServer2.invoke<vaIPCnet.CheckInstanceReply, FileParser.CheckInstance>(message, out tmp, false);
        return tmp?.ok == true;
      }
      catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Enable/disable a parser.
    /// This is roughly a 'suspend/hibernate' for a parser. You will have to restart this parser
    /// by calling Parse. Calling Enable(true) on a running parser will do nothing.
    /// </summary>
    public void Enable(bool enabled) {
      if (broken)
        return;
      try {
        var message = new FileParser.Enable();
        message.instance = this.instance;
        message.enabled = enabled;
        InvokeOnServer2.invoke(message, null, true);
      }
      catch (Exception) {
        // Intentionally left blank.
      }
    }

    public ParseResultsSketch Parse(ParseData data) {
      string ignore;
      return this.Parse(data, out ignore);
    }

    public ParseResultsSketch Parse(ParseFlags flags, Dictionary<string, string> modified_files, out string skipped, string project_dir = null) {
      ParseData data;
      if (flags.HasFlag(ParseFlags.AnyCompileCommand)) {
        data = new ParseData {
          flags = flags,
          modified_files = modified_files,
          project_dir = project_dir
        };
      }
      else {
        data = new ParseData {
          flags = flags,
          modified_files = modified_files,
          checker_filter = SourceManager_client.checkFilter2,
          warning_filter = SourceManager_client.warningFilter2,
          checker_options = SourceManager_client.GetCheckerOptionsCopy2()
        };
      }

      return Parse(data, out skipped);
    }

    public ParseResultsSketch Parse(ParseData data, out string skipped)
    {
      skipped = null;
      if (broken)
        return null;

      try {
        // We track the number of crashes per filename,
        // and stop testing files that has crashed too many times
        lock (server_crash_counters) {
          if (server_crash_counters.TryGetValue(filePath_from_constructor, out var counter) && counter >= Settings.MaximumCrashesForASingleFile) {
            skipped = "MaximumCrashesForASingleFile";
            return null;
          }
        }

        return this.Parse2(data, out skipped);
      }
      catch (OperationCanceledException) {
        throw;
      }
      catch (ServerCrashedIPCException e) {
        // Log the crash - the counter skips this file from being tested again after too many crashes
        lock (server_crash_counters) {
          server_crash_counters.TryGetValue(filePath_from_constructor, out var counter);
          server_crash_counters[filePath_from_constructor] = ++counter;
        }

        this.broken = true;
        this.exception = e.Message;
        return null;
      }
      catch (Exception e) {
        this.broken = true;
        this.exception = e.Message;
        return null;
      }
    }

    protected ParseResultsSketch Parse2(ParseData data, out string skipped) {
      bool is_def = data.flags.HasFlag(ParseFlags.AnyCompileCommand);
      if (!is_def && !ShouldFileBeParsed(this.filePath_from_constructor, compilationOptions, out skipped))
        return null;

      var str = "";
      // Remove checkers that won't be executed due to compiler flags
      // (we can't run these checkers anyway - as we don't know the VS Version or its flags)
      if (!is_def)
        str += FilterCheckersByVSVer(data);

      if (!Settings.EnableIssuesInHeaders) {
        var checkers_to_delete = FilterCheckers(data, t => t.GetCustomAttributes(typeof(OnlyIfShowIssuesInIncludedHeadersAttribute), inherit: false).Length > 0, () => "EnableIssuesInHeaders is not enabled");
        str += checkers_to_delete;
      }

      if (data.flags.HasFlag(ParseFlags.FileIsHeader)) {
        var checkers_to_delete = FilterCheckers(data, t => t.GetCustomAttributes(typeof(NotIfParsedAsHeaderAttribute), inherit: false).Length > 0, () => "was parsed as a header");
        str += checkers_to_delete;
      }

      skipped = null;
      var message = new FileParser.Parse {
        instance = this.instance,
        data = data
      };
      FileParser.Parse.ReturnValue tmp;
      InvokeOnServer2.invoke<FileParser.Parse.ReturnValue, FileParser.Parse>(message, out tmp, false);

      if (!data.flags.HasFlag(ParseFlags.CompileCommand)) {
        // Remove BS quickfixes
        tmp?.results?.Fixes?.RemoveAll((qfs) => !ShouldFileBeParsed(qfs.Filename, this.compilationOptions, out var _));
      }
      if (tmp != null) { // This one must exist, REALLY should have at least one blank quickfix
        data.modified_files = null; // These could be very large
        foreach (var qfs in tmp.results.Fixes)
          qfs.parent = tmp.results;

        if (str.Length > 0) {
          tmp.results.info.debug_stdout += "\nSkipped filters:\n";
          tmp.results.info.debug_stdout += str;
          tmp.results.info.debug_params += str;
          tmp.results.info.debug_stdout += "\n";
        }
      }
      return tmp != null ? tmp.results : null;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "?")]
    protected static bool ShouldFileBeParsed(string filename, CompilationOptions compilationOptions, out string reason)
    {
      string CleanupPath(string path) {
        path = path.Replace("\"", "").Trim(); // VA usually quotes all paths, this does happen
        if (string.IsNullOrEmpty(path))
          return null;
        path = System.IO.Path.GetFullPath(path);
        if (string.IsNullOrWhiteSpace(path))
          return null;
        if (!System.IO.Path.IsPathRooted(path))
          return null; // We don't allow relative paths for the CompileCommand VSIP-like addon system
        path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
        return path;
      }

      // Lock this region, because of the regex object
      if (Settings.Exclude3rdPartyDirectories)
        lock (thirdparty_regex_lock)
          if (Settings.ThirdPartyRegex != null)
            if (last_ThirdPartyRegex == null || last_ThirdPartyRegex != Settings.ThirdPartyRegex) {
              last_ThirdPartyRegex = Settings.ThirdPartyRegex;
              thirdparty_dirs_regex = null;
              try {
                if (!string.IsNullOrWhiteSpace(last_ThirdPartyRegex))
                  thirdparty_dirs_regex = new System.Text.RegularExpressions.Regex(last_ThirdPartyRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
              }
              catch {
                  // Nothing, we ignore invalid regexes... somewhere - they print an error box when updating UI
              }
            }

      try {
        // Exclude all excluded directories - even if the here specified directory isn't used in this compilation
        // This is mostly for sub-solutions and such
        if (Settings.Exclude3rdPartyDirectories && thirdparty_dirs_regex != null) {
          try {
            if (thirdparty_dirs_regex.Match(filename).Success) {
              reason = "custom thirdparty dir";
              return false;
            }
          }
          catch (Exception) {
            // Nothing, we ignore invalid regexes... somewhere
          }
        }

        if (DradaVia.VisualAssist.Interop.VaManagedService.Get()?.IsFolderBasedSolution() == true) {
          // We cannot do the below checks, so assume it's fine to run
          // To do this, we would have to track $(SolutionDir) from every location, extremely unlikely to appear in this circumstance anyways
          reason = null;
          return true;
        }

        if (Settings.ExcludeSystemDirectories && compilationOptions != null && compilationOptions.DefaultOptions) {
          reason = "file outside project";
          return false;
        }

        if (Settings.ExcludeSystemDirectories) {
          foreach (var path in (compilationOptions?.SystemIncludeDirs + ";" + compilationOptions?.SourceDirs).Split(';')) {
            try {
              var path2 = CleanupPath(path);
              if (path2 == null)
                continue;
              if (!path2.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                path2 += System.IO.Path.DirectorySeparatorChar;

              if (filename.StartsWith(path2, StringComparison.CurrentCultureIgnoreCase)) {
                reason = "file within systempath";
                return false;
              }
            }
            catch {
                // Ignore
            }
          }
        }

        reason = null;
        return true;
      }
      catch {
        reason = "exception in ShouldFileBeParsed";
        return true;
      }
    }


    private static string FilterCheckers(ParseData data, Func<Type, bool> should_remove, Func<string> reason) {
      string str = "";
      foreach (string checker in (data.checker_filter ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
        if (checker == "-*")
          continue; // Very special - if this is included, it must be from this part! (We never include it otherwise)

        var type = QuickFixCatalog.GetHandlerType(checker);
        if (type == null || !should_remove(type))
          continue;

        // Remove this checker
        data.checker_filter = data.checker_filter.Replace(checker, "").Replace(",,", ",");
        str += checker + " skipped; " + reason();
        continue;
      }
      if (data.checker_filter?.StartsWith(",") == true)
        data.checker_filter = data.checker_filter.Substring(1);
      return str;
    }

    private string FilterCheckersByVSVer(ParseData data) {
      if (!this.compilationOptions.VSVer_year.HasValue)
        return ""; // No MS compiler or similar, thus not setting or including any warning/error flags

      int minver_vsver = -1;
      return FilterCheckers(data,
        t => {
          // Don't consider this misnomer... You are allowed to mix these! Any single one being true is fine
          foreach (var minvs in (MinimumVSVersionAttribute[])t.GetCustomAttributes(typeof(MinimumVSVersionAttribute), inherit: false)) {
            if (compilationOptions.VSVer_year < minvs.vsver) {
              minver_vsver = minvs.vsver;
              return true;
            }
          }
          return false;
        },
        () => string.Format("minimum VSver requirement {0}", minver_vsver)
      );
    }

    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        this.Destructor();
        disposedValue = true;
      }
    }

    ~FileParser_client() {
      // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
      Dispose(disposing: false);
    }

    public void Dispose() {
      // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }
    #endregion

    #region Private properties
    #endregion

    #region Public properties
    public CompilationOptions compilationOptions { get; protected set; }
    public virtual string exception { get; protected set; }
    public virtual bool broken { get; protected set; } = true;
    public string filePath => filePath_from_constructor;

    protected static readonly Dictionary<string, int> server_crash_counters = new Dictionary<string, int>();
    #endregion

    #region Private static helpers
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "?")]
    private static System.Nullable<uint> PlatformToolsetToVSYear(string toolset) {
      // MSBuildProject.GlobalProperties["PlatformToolset"] <--- v4.0 for VS2010, which is the lowest supported version... so ignore everything above this
      /*
        v100 = Visual Studio 2010 (10.0)
        v110 = Visual Studio 2012 (11.0)
        v120 = Visual Studio 2013 (12.0)
        v140 = Visual Studio 2015 (14.0)
        v141 = Visual Studio 2017 (15.0)
        v142 = Visual Studio 2019 (16.0)
        v143 = Visual Studio 2022 (17.0)
        v145 = Visual Studio 2026 (18.0)
      */
      if (string.IsNullOrWhiteSpace(toolset))
        return null;
      var m = version_regex.Value.Match(toolset);
      if (m.Success && uint.TryParse(m.Value, out var ver)) {
        if (ver >= 145)
          return 2026;
        if (ver >= 143)
          return 2022;
        if (ver >= 142)
          return 2019;
        if (ver >= 141)
          return 2017;
        if (ver >= 140)
          return 2015;
        if (ver >= 120)
          return 2013;
        if (ver >= 110)
          return 2012;
        if (ver >= 100)
          return 2010;
        if (ver >= 90)
          return 2008;
        if (ver >= 80)
          return 2005;
        if (ver >= 71)
          return 2003;
        if (ver >= 70)
          return 2002;
        // ver == 60 VS6.0 - we don't support VS6.0 :) 
      }
      return null;
    }

    private static uint? VSVerToVSYear(string vsver) {
      uint? update;
      return VSVerToVSYear(vsver, out update);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "?")]
    private static uint? VSVerToVSYear(string vsver, out uint? update) {
      update = null;
      if (string.IsNullOrWhiteSpace(vsver))
        return null;
      var parts = vsver.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
      if (parts == null || parts.Length == 0)
        return null;
      if (uint.TryParse(parts[0], out var tmpyear)) {
        try {
          if (tmpyear >= 18)
            return 2026;
          if (tmpyear >= 17)
            return 2022;
          if (tmpyear >= 16)
            return 2019;
          if (tmpyear >= 15)
            return 2017;
          if (tmpyear >= 14)
            return 2015;
          if (tmpyear >= 12)
            return 2013;
          if (tmpyear >= 11)
            return 2012;
          if (tmpyear >= 10)
            return 2010;
          if (tmpyear >= 9)
            return 2008;
          if (tmpyear >= 8)
            return 2005;
          if (tmpyear >= 7)
            return 2003;
        }
        finally {
          if (parts.Length >= 2 && uint.TryParse(parts[1], out var tmpupdate))
            update = tmpupdate;
        }
      }
      return null;
    }

    private static readonly Lazy<System.Text.RegularExpressions.Regex> version_regex = new Lazy<System.Text.RegularExpressions.Regex>(() => new System.Text.RegularExpressions.Regex("(?<=^[vV])\\d+", System.Text.RegularExpressions.RegexOptions.Compiled));
    #endregion

    #region Public static helpers
    public static List<ReplacementSketch> ClaimReplacementsNew(int token) {
      TelvoVan.VaCodeInspections.IPC.Messages.FileParser.ClaimReplacementsNew.ReturnValue tmp;
      TelvoVan.VaCodeInspections.IPC.InvokeOnServer2.invoke<TelvoVan.VaCodeInspections.IPC.Messages.FileParser.ClaimReplacementsNew.ReturnValue, TelvoVan.VaCodeInspections.IPC.Messages.FileParser.ClaimReplacementsNew>(new TelvoVan.VaCodeInspections.IPC.Messages.FileParser.ClaimReplacementsNew { token = token }, out tmp, true);
      return tmp?.replacements;
    }
    #endregion

    #region Public static methods

    /// <summary>
    /// Dump all parsers currently held by the platform server "thing". This is a debug
    /// function that is really only here to do some automated tests for leaking memory
    /// and similar.
    /// </summary>
    public static void DumpAll() {
      InvokeOnServer2.invoke(new FileParser.DumpAll(), null, true);
    }

    /// <summary>
    /// Format code according to a style.
    /// </summary>
    /// <param name="style">Style (optionally specified as a <see cref="NamedStyle"/> or a <see cref="FormatStyle"/>)</param>
    /// <param name="code">The code text</param>
    /// <param name="columnLimit">
    /// - The column limit. Default limit is 80 characters
    /// - Comments count as a single entity, if a comment doesn't fit an entire line the comment will be simply ignored.
    /// </param> 
    /// <param name="indentWidth">
    /// - The indent width, default 2.
    /// </param>
    /// <param name="useTabs">
    /// - Use tabs for indentation. Not recommended, does nothing if `tab_width` is set to 0.
    /// </param>    
    /// <returns>The formatted code on success, or a null string reference</returns>
    public static string FormatCode(string code, FormatStyle style, uint? columnLimit = null, uint? indentWidth = null, bool? useTabs = null) {
      try {
        FileParser.FormatCode.ReturnValue tmp;
        InvokeOnServer2.invoke<FileParser.FormatCode.ReturnValue, FileParser.FormatCode>(new FileParser.FormatCode {
          code = code,
          style = style,
          column_limit = columnLimit ?? 80, // default
          indent_width = indentWidth ?? 2, // default
          use_tabs = useTabs ?? false, // default          
        }, out tmp, true);
        return tmp?.formatted_code;
      }
      catch {
        return null;
      }
    }
    #endregion
  }
}
