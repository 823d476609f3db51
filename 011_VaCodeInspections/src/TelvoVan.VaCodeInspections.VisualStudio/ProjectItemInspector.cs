/*
 * Builds the compiler settings used to inspect one C or C++ source file, reading them from the
 * Visual Studio VC project model and, for makefile projects, from an MSBuild evaluation of the
 * project file. WalkVCProject finds the named configuration, and WalkVCConfiguration fills the
 * project-wide target flags, machine width, include paths, defines and language level. WalkVCFile
 * then adds per-file tool settings and per-item makefile metadata on top, appending only entries
 * that are not already present. Several static caches share one lock and a generation counter: a
 * value computed outside the lock is stored only if no clear happened in the meantime.
 * Property-change handlers clear the caches and raise SomethingChanged for relevant properties,
 * and timing counters are summed atomically and read-and-reset by TakeConfigCounters.
 */
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.VCProjectEngine;
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Reflection;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.VisualStudio
{
    partial class ProjectItemInspector : IProjectItemInspector2, IDisposable
    {
        /// <summary>
        /// Keys made of the project file and configuration name joined by a NUL character, compared
        /// case-insensitively. A key is recorded when reading a file configuration's Tool threw, so
        /// later files in the same configuration skip that lookup.
        /// </summary>
        private static readonly HashSet<string> _fileToolUnavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ClearProjectOptionsCache bumps this under the shared lock. Cache writers capture it
        /// before computing and store only if it is unchanged, so results begun before a clear are
        /// dropped.
        /// </summary>
        private static long _cacheGeneration;
        private VCProjectEngineEvents _vcProjectEngineEvents;

        /// <summary>
        /// Memoized SanitizeIncludePaths results, keyed by the exact input string, the project
        /// directory and the relative-path flag.
        /// </summary>
        private static readonly Dictionary<SanitizeKey, string> _sanitizedPathsCache =
            new Dictionary<SanitizeKey, string>();
        /// <summary>
        /// Maps a combined directory path to its full existing path, or to null when the directory
        /// did not exist at lookup time. Null entries are cached too, so a directory created later
        /// is only seen after a clear.
        /// </summary>
        private static readonly Dictionary<string, string> _directoryExistsCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-file settings derived by MSBuild for makefile projects, keyed by project path plus
        /// NUL plus configuration name. The inner dictionaries map full file paths
        /// case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, MakefileFileSettings>> _makefileSettingsCache =
            new Dictionary<string, Dictionary<string, MakefileFileSettings>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each project key, the project file to read makefile metadata from, or null when the
        /// configuration is not a makefile project or the file is missing.
        /// </summary>
        private static readonly Dictionary<string, string> _makefileProjectFileCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fallback options used when no project configuration is walked. It sets the default
        /// toolset and target, the host process's product version and the project directory when a
        /// path is given; C mode is chosen only by a ".c" extension, in any letter case.
        /// </summary>
        public CompilationOptions GetDefaultCompilationOptions(string filePath, string projectPath)
        {
            var result = new CompilationOptions();
            // Sets PlatformToolset through the out argument to the built-in default.
            var defaultFlags = ProjectItemInspector.GetDefaultTargetFlags(out result.PlatformToolset);
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                // Product version of the current process's main module; it is empty if any step
                // yields null.
                result.VSVer = process?.MainModule?.FileVersionInfo?.ProductVersion ?? "";
            }
            // The trailing semicolon keeps the flags in the same semicolon-separated form as the
            // walked path, which appends ";-nostdinc" instead.
            result.Flags = defaultFlags + ";";
            result.CompileAsC = Path.GetExtension(filePath ?? "").ToLower() == ".c";

            try
            {
                // Path.GetDirectoryName can throw on malformed paths; the empty catch leaves
                // ProjectDir unset in that case.
                if (!string.IsNullOrWhiteSpace(projectPath))
                {
                    result.ProjectDir = Path.GetDirectoryName(projectPath);
                }
            } catch { }

            return result;
        }

        public event EventHandler<EventArgs> SomethingChanged;

        /// <summary>
        /// Entry point for project-wide settings. The configuration is matched by exact,
        /// case-sensitive name such as "Debug|x64", and any null along the way is logged and leaves
        /// options unchanged.
        /// </summary>
        private static void WalkVCProject(VCProject vcProject, string configurationName, CompilationOptions options)
        {
            if (vcProject == null)
            {
                Logger.Log("[PI.WVCP] vcProject null");
                return;
            }

            IVCCollection configurations = vcProject.Configurations as IVCCollection;
            if (configurations == null)
            {
                Logger.Log("[PI.WVCP] configurations null");
                return;
            }

            VCConfiguration vcConfig = configurations.OfType<VCConfiguration>().FirstOrDefault(cfg => cfg.Name == configurationName);
            if (vcConfig == null)
            {
                Logger.Log("[PI.WVCP] vcConfig null");
                return;
            }

            WalkVCConfiguration(vcProject, vcConfig, options);
        }

        /// <summary>
        /// Entry point for per-file settings. It is normally run after the project-level walk on
        /// the same options object, so per-file values are appended onto the project values.
        /// </summary>
        private static void WalkVCFile(VCFile vcFile, string projectFile, string configurationName, CompilationOptions options)
        {
            if (vcFile == null)
            {
                Logger.Log("[PI.WVCF] vcFile null");
                return;
            }

            // The time spent finding the file configuration is added to the counter even when the
            // lookup then fails the null checks below.
            long t0 = Stopwatch.GetTimestamp();
            IVCCollection fileConfigurations = vcFile.FileConfigurations as IVCCollection;
            VCFileConfiguration fileConfiguration = fileConfigurations?.OfType<VCFileConfiguration>()
                .FirstOrDefault(cfg => cfg.Name == configurationName);
            Interlocked.Add(ref _cfgFileConfigs_ticks, Stopwatch.GetTimestamp() - t0);

            if (fileConfigurations == null)
            {
                Logger.Log("[PI.WVCF] fileConfigurations null");
                return;
            }
            if (fileConfiguration == null)
            {
                Logger.Log("[PI.WVCF] fileConfiguration null");
                return;
            }

            long t1 = Stopwatch.GetTimestamp();
            WalkVCFileConfiguration(vcFile, fileConfiguration, projectFile, configurationName, options);
            Interlocked.Add(ref _cfgFileWalk_ticks, Stopwatch.GetTimestamp() - t1);
        }

        /// <summary>
        /// Appends the entries of toAppend to the semicolon-separated original, skipping any
        /// already in original by case-insensitive comparison. Example: original "A;B" with
        /// toAppend "b;C;C" gives "A;B;C;C", because duplicates inside toAppend itself are not
        /// removed. A blank original is replaced by toAppend as is, and a blank toAppend leaves
        /// original untouched.
        /// </summary>
        private static void AppendSemicolonSeparated(ref string original, string toAppend)
        {
            if (string.IsNullOrWhiteSpace(toAppend))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(original))
            {
                original = toAppend;
                return;
            }

            var existingItems = new HashSet<string>(
                original.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
            // This is evaluated lazily, but existingItems does not change, so Any and Join below
            // see the same items.
            var additions = toAppend
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(item => !existingItems.Contains(item));

            if (additions.Any())
            {
                // Avoids an empty entry between the old and new items when original already ends
                // with a separator.
                if (!original.EndsWith(";"))
                {
                    original += ";";
                }
                original += string.Join(";", additions);
            }
        }

        /// <summary>
        /// Reads the tool-missing flag and the current generation in one locked step, so a later
        /// MarkFileToolUnavailable can tell whether a clear happened between the two calls. A null
        /// key is never reported as unavailable.
        /// </summary>
        private static bool IsFileToolUnavailable(string projectKey, out long generation)
        {
            lock (_projectOptionsCache)
            {
                generation = _cacheGeneration;
                return projectKey != null && _fileToolUnavailable.Contains(projectKey);
            }
        }

        /// <summary>
        /// Records a missing tool only if no clear happened since the generation was taken. A null
        /// key, meaning no project file is known, is never recorded.
        /// </summary>
        private static void MarkFileToolUnavailable(string projectKey, long generation)
        {
            if (projectKey == null)
            {
                return;
            }

            lock (_projectOptionsCache)
            {
                if (_cacheGeneration == generation)
                {
                    _fileToolUnavailable.Add(projectKey);
                }
            }
        }

        /// <summary>
        /// Adds one file's settings to options: first the per-file CL rule values and language
        /// settings, then, for makefile projects, the item metadata loaded through MSBuild. Each
        /// list is appended with duplicate removal, so values equal to project-level ones are not
        /// repeated.
        /// </summary>
        private static void WalkVCFileConfiguration(VCFile vcFile,VCFileConfiguration fileConfiguration, string projectFile, string configurationName, CompilationOptions options)
        {
            if (fileConfiguration == null)
            {
                Logger.Log("[PI.WVCFC] fileConfiguration null");
                return;
            }

            // Without a project file there is no key, which turns off both the tool-missing record
            // and the makefile project cache for this call.
            string projectKey = string.IsNullOrEmpty(projectFile)
                ? null
                : projectFile + "\0" + configurationName;
            long cacheGeneration;

            // Per-file CL settings: AdditionalIncludeDirectories,
            // ForcedIncludeFiles and PreprocessorDefinitions (the native
            // VCFileConfiguration.Tool is an IVCRulePropertyStorage). In a
            // makefile project there is no such tool and
            // InvalidOperationException is the expected answer.
            if (!IsFileToolUnavailable(projectKey, out cacheGeneration))
            {
                // Declared outside the try so the catch can tell whether the exception came from
                // reading Tool (still null) or from a later property read (already set).
                IVCRulePropertyStorage fileConfigStorage = null;
                try
                {
                    fileConfigStorage = fileConfiguration.Tool as IVCRulePropertyStorage;
                    if (fileConfigStorage != null)
                    {
                        AppendSemicolonSeparated(ref options.UserIncludeDirs,
                            Ext.GetEvaluatedPropertyValueOrDefault(fileConfigStorage, "AdditionalIncludeDirectories"));

                        AppendSemicolonSeparated(ref options.ForcedIncludes,
                            Ext.GetEvaluatedPropertyValueOrDefault(fileConfigStorage, "ForcedIncludeFiles"));

                        AppendSemicolonSeparated(ref options.Defines,
                            Ext.GetEvaluatedPropertyValueOrDefault(fileConfigStorage, "PreprocessorDefinitions"));

                        // Per-file CompileAs, LanguageStandard, and AdditionalOptions.
                        WalkCLPropertyStorage(vcFile, options, fileConfigStorage);
                    }
                }

                catch (InvalidOperationException)
                {
                    // No per-file IVCRulePropertyStorage on this configuration.
                    // Treat it as permanent for this project/configuration, but
                    // remember the cache generation so stale results cannot win
                    // after an invalidation.
                    if (fileConfigStorage == null)
                    {
                        // Only failures while reading Tool are treated as permanent; an exception
                        // from a property read leaves the configuration eligible for later
                        // attempts.
                        MarkFileToolUnavailable(projectKey, cacheGeneration);
                    }
                }
            }
            long tMkStart = Stopwatch.GetTimestamp();
            string projectFileForMakeFile = null;
            string forcedIncludes = null;
            string additionalIncludeDirs = null;
            string additionalPreprocessorDefinitions = null;

            // Cached per project key. It returns null for configurations that are not makefile
            // projects, which skips the MSBuild lookup.
            projectFileForMakeFile = GetMakefileProjectFile(
                projectKey,
                projectFile,
                vcFile,
                fileConfiguration);

            if (projectFileForMakeFile != null)
            {
                GetFileCompilationSettingsInMakeFileProject(vcFile, projectFileForMakeFile, configurationName,
                    out forcedIncludes, out additionalIncludeDirs, out additionalPreprocessorDefinitions);
            }
            Interlocked.Add(ref _cfgMakefileSettings_ticks, Stopwatch.GetTimestamp() - tMkStart);

            long tAppStart = Stopwatch.GetTimestamp();
            // Makefile metadata comes after the per-file CL values, so only entries not yet
            // present are added.
            AppendSemicolonSeparated(ref options.UserIncludeDirs, additionalIncludeDirs);
            AppendSemicolonSeparated(ref options.ForcedIncludes, forcedIncludes);
            AppendSemicolonSeparated(ref options.Defines, additionalPreprocessorDefinitions);
            Interlocked.Add(ref _cfgAppendIncludes_ticks, Stopwatch.GetTimestamp() - tAppStart);
        }

        /// <summary>
        /// Reads CompileAsManaged, CompileAs, LanguageStandard and AdditionalOptions from a CL rule
        /// store. With vcFile null, for the project-level store, only an explicit CompileAs can
        /// switch to C. With a file, an extension equal to ".c" also does, unless CompileAs selects
        /// C++. CompileAsC is only ever set to true here, never cleared.
        /// </summary>
        private static void WalkCLPropertyStorage(
                                VCFile vcFile,
                                CompilationOptions options,
                                IVCRulePropertyStorage propStore)
        {
            string compileAsManaged = Ext.GetEvaluatedPropertyValueOrDefault(propStore, "CompileAsManaged");
            // Only the exact lower-case text "true" counts as managed.
            options.IsManaged = compileAsManaged == "true";

            // Unless CompileAs explicitly chooses C or C++, the file extension decides.
            string compileAs = Ext.GetEvaluatedPropertyValueOrDefault(propStore, "CompileAs").ToLower();
            // Example: CompileAs "Default" on a file whose extension lowers to ".c" is treated as
            // C, while CompileAs "CompileAsCpp" keeps a file as C++ whatever its extension.
            if (compileAs == "compileasc" ||
                (compileAs != "compileascpp" && vcFile != null && vcFile.Extension.ToLower() == ".c"))
            {
                options.CompileAsC = true;
            }

            // C files skip C++ standard detection, so CppStd keeps whatever value it already had.
            if (!options.CompileAsC)
            {
                compileAs = Ext.GetEvaluatedPropertyValueOrDefault(propStore, "LanguageStandard").ToLower();
                // Values not listed, such as an empty string, leave CppStd unchanged; the "latest"
                // setting is recorded as 99.
                switch (compileAs)
                {
                    case "stdcpp14": options.CppStd = 14; break;
                    case "stdcpp17": options.CppStd = 17; break;
                    case "stdcpp20": options.CppStd = 20; break;
                    case "stdcpplatest": options.CppStd = 99; break;
                }

                // Runs after LanguageStandard, so a /std switch in AdditionalOptions overrides it
                // and the last such switch wins. Example: LanguageStandard "stdcpp17" with
                // AdditionalOptions "/std:c++20 /utf-8" ends with CppStd 20 and UTF8IfNoBom set.
                // Splitting on a null separator array splits on any whitespace.
                foreach (string option in Ext.GetEvaluatedPropertyValueOrDefault(propStore, "AdditionalOptions").ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    switch (option)
                    {
                        case "/std:c++14": options.CppStd = 14; break;
                        case "/std:c++17": options.CppStd = 17; break;
                        case "/std:c++20": options.CppStd = 20; break;
                        case "/std:c++latest":
                        case "/std:latest": options.CppStd = 99; break;
                        case "/utf-8":
                        case "/source-charset:utf-8":
                            options.UTF8IfNoBom = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills project-wide settings from the configuration's rule stores in a fixed order:
        /// target flags, machine width, system and source directories, CL values with precompiled
        /// header and language settings, then appended NMake values. Each step has its own try, so
        /// a failure in one leaves the earlier fields filled and the later steps still run.
        /// </summary>
        private static void WalkVCConfiguration(VCProject vcProject, VCConfiguration vcConfig, CompilationOptions options)
        {
            if (vcConfig == null)
            {
                return;
            }
            // "-nostdinc" is added to the target flags, while the system directories come from the
            // IncludePath read below.
            options.Flags = GetTargetFlags(vcConfig, out options.PlatformToolset) + ";-nostdinc";
            try
            {
                IVCRulePropertyStorage linkerStore = vcConfig?.Rules?.Item("Link") as IVCRulePropertyStorage;

                if (linkerStore != null)
                {
                    // Any value other than "MachineX64", including a missing one, marks the build
                    // as 32-bit. Without a Link rule, Is64Bit is left untouched.
                    switch (Ext.GetEvaluatedPropertyValueOrDefault(linkerStore, "TargetMachine"))
                    {
                        case "MachineX64":
                            options.Is64Bit = true;
                            break;
                        case "MachineX86":
                        default:
                            options.Is64Bit = false;
                            break;
                    }
                }
            }
            catch { }

            try
            {
                IVCRulePropertyStorage vcDirsStore = vcConfig?.Rules?.Item("ConfigurationDirectories") as IVCRulePropertyStorage;
                // Both fields become null when the ConfigurationDirectories rule is missing.
                options.SystemIncludeDirs = vcDirsStore != null ? Ext.GetEvaluatedPropertyValueOrDefault(vcDirsStore, "IncludePath") : null;
                options.SourceDirs = vcDirsStore != null ? Ext.GetEvaluatedPropertyValueOrDefault(vcDirsStore, "SourcePath") : null;
            }
            catch { }

            try
            {
                IVCRulePropertyStorage clStore = vcConfig?.Rules?.Item("CL") as IVCRulePropertyStorage;

                if (clStore != null)
                {
                    // These three fields are assigned, replacing earlier content, so the
                    // project-level CL values form the base that per-file and NMake values are
                    // appended to.
                    options.UserIncludeDirs = Ext.GetEvaluatedPropertyValueOrDefault(clStore, "AdditionalIncludeDirectories");
                    options.ForcedIncludes = Ext.GetEvaluatedPropertyValueOrDefault(clStore, "ForcedIncludeFiles");
                    options.Defines = Ext.GetEvaluatedPropertyValueOrDefault(clStore, "PreprocessorDefinitions");

                    try
                    {
                        var precompiledHeader = Ext.GetEvaluatedPropertyValueOrDefault(clStore, "PrecompiledHeader");
                        var stdAfxFile = Ext.GetEvaluatedPropertyValueOrDefault(clStore, "PrecompiledHeaderFile");
                        // The project's file list is searched only when precompiled headers are
                        // set to "Use" (in any case) and the header name is non-empty.
                        if (precompiledHeader != null &&
                            stdAfxFile != null &&
                            string.Compare(precompiledHeader, "Use", /* ignoreCase */ true) == 0 &&
                            stdAfxFile.Length > 0)
                        {
                            // The first project file whose Name equals the header setting,
                            // ignoring case, supplies stdafx_h. The Files collection is accessed
                            // late-bound, and items whose properties throw are skipped.
                            foreach (dynamic vcFile in (dynamic)vcProject.Files)
                            {
                                try
                                {
                                    if (string.Compare(stdAfxFile, vcFile.Name, true) == 0)
                                    {
                                        options.stdafx_h = (string)vcFile.FullPath;
                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Skip files whose properties cannot be read.
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Precompiled header information is non-essential.
                    }

                    // With a null file at project level, only an explicit CompileAs can select C.
                    WalkCLPropertyStorage(null, options, clStore);
                }
            }
            catch
            {
            }

            try
            {
                // NMake values are appended, so a makefile project's include paths, forced
                // includes and defines are merged with any CL values without duplicates.
                IVCRulePropertyStorage vcNMakeStore = vcConfig?.Rules?.Item("ConfigurationNMake") as IVCRulePropertyStorage;

                if (vcNMakeStore != null)
                {
                    AppendSemicolonSeparated(ref options.UserIncludeDirs, Ext.GetEvaluatedPropertyValueOrDefault(vcNMakeStore, "NMakeIncludeSearchPath"));
                    AppendSemicolonSeparated(ref options.ForcedIncludes, Ext.GetEvaluatedPropertyValueOrDefault(vcNMakeStore, "NMakeForcedIncludes"));
                    AppendSemicolonSeparated(ref options.Defines, Ext.GetEvaluatedPropertyValueOrDefault(vcNMakeStore, "NMakePreprocessorDefinitions"));
                }
            }
            catch (Exception)
            {
                // NMake settings are optional.
            }
        }

        /// <summary>
        /// Used when no toolset can be read or recognized: toolset "v141" and its matching target
        /// triple.
        /// </summary>
        private static string GetDefaultTargetFlags(out string platformToolset)
        {
            platformToolset = "v141";
            return "-target;x86_64-pc-windows-msvc19.1.0";
        }

        /// <summary>
        /// Maps the configuration's PlatformToolset prefix to a clang-style target triple. For
        /// example, "v142" gives "-target;x86_64-pc-windows-msvc19.2.0", and "v140_xp" matches
        /// "v140". An unrecognized toolset or a missing ConfigurationGeneral rule falls back to the
        /// defaults, which also overwrites the toolset already read with "v141".
        /// </summary>
        private static string GetTargetFlags(VCConfiguration vcConfig, out string platformToolset)
        {
            IVCRulePropertyStorage vcGeneralStore = vcConfig?.Rules?.Item("ConfigurationGeneral") as IVCRulePropertyStorage;

            if (vcGeneralStore != null)
            {
                string platformToolsetTemp = Ext.GetEvaluatedPropertyValueOrDefault(vcGeneralStore, "PlatformToolset");
                platformToolset = platformToolsetTemp;

                if (platformToolsetTemp.StartsWith("v90"))
                {
                    return "-target;x86_64-pc-windows-msvc15.0.0";
                }
                else if (platformToolsetTemp.StartsWith("v100"))
                {
                    return "-target;x86_64-pc-windows-msvc16.0.0";
                }
                else if (platformToolsetTemp.StartsWith("v110"))
                {
                    return "-target;x86_64-pc-windows-msvc17.0.0";
                }
                else if (platformToolsetTemp.StartsWith("v120"))
                {
                    return "-target;x86_64-pc-windows-msvc18.0.0";
                }
                else if (platformToolsetTemp.StartsWith("v140"))
                {
                    return "-target;x86_64-pc-windows-msvc19.0.0";
                }
                else if (platformToolsetTemp.StartsWith("v141"))
                {
                    return "-target;x86_64-pc-windows-msvc19.1.0";
                }
                else if (platformToolsetTemp.StartsWith("v142"))
                {
                    return "-target;x86_64-pc-windows-msvc19.2.0";
                }
                else if (platformToolsetTemp.StartsWith("v143"))
                {
                    return "-target;x86_64-pc-windows-msvc19.3.0";
                }
                else if (platformToolsetTemp.StartsWith("v145"))
                {
                    return "-target;x86_64-pc-windows-msvc19.5.0";
                }
            }

            return GetDefaultTargetFlags(out platformToolset);
        }

        /// <summary>
        /// Cache key for SanitizeIncludePathsCached. All three parts compare ordinally and
        /// case-sensitively, so the same paths differing only in letter case are cached separately.
        /// </summary>
        private struct SanitizeKey : IEquatable<SanitizeKey>
        {
            private readonly string _includePaths;
            private readonly string _projectDirectory;
            private readonly bool _addRelativePaths;

            public SanitizeKey(string includePaths, string projectDirectory, bool addRelativePaths)
            {
                _includePaths = includePaths;
                _projectDirectory = projectDirectory;
                _addRelativePaths = addRelativePaths;
            }

            public bool Equals(SanitizeKey other)
            {
                return _addRelativePaths == other._addRelativePaths &&
                    string.Equals(_projectDirectory, other._projectDirectory, StringComparison.Ordinal) &&
                    string.Equals(_includePaths, other._includePaths, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is SanitizeKey key && Equals(key);
            }

            /// <summary>
            /// Combines the three hashes with the multiplier 397. unchecked makes overflow wrap
            /// whatever the project's overflow checking setting is.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = _includePaths?.GetHashCode() ?? 0;
                    h = h * 397 ^ (_projectDirectory?.GetHashCode() ?? 0);
                    h = h * 397 ^ (_addRelativePaths ? 1 : 0);
                    return h;
                }
            }
        }

        /// <summary>
        /// Memoizing wrapper around SanitizeIncludePaths. A result is not stored
        /// if the caches were cleared while it was being computed.
        /// </summary>
        private static string SanitizeIncludePathsCached(string includePaths, string projectDirectory, bool addRelativePaths = false)
        {
            // Null input returns null without being counted as a call.
            if (includePaths == null)
            {
                return null;
            }

            Interlocked.Increment(ref _cfgSanitizeCalls);

            var key = new SanitizeKey(includePaths, projectDirectory, addRelativePaths);
            long cacheGeneration;
            lock (_projectOptionsCache)
            {
                string cached;

                if (_sanitizedPathsCache.TryGetValue(key, out cached))
                {
                    Interlocked.Increment(ref _cfgSanitizeCacheHits);
                    return cached;
                }
                // Captured under the lock before computing outside it, so a clear during
                // SanitizeIncludePaths prevents storing a result based on old state.
                cacheGeneration = _cacheGeneration;
            }

            // Runs without the lock so file-system checks do not block other cache users. Two
            // threads may compute the same key, and the later store simply overwrites the earlier
            // one.
            string result = SanitizeIncludePaths(includePaths, projectDirectory, addRelativePaths);

            lock (_projectOptionsCache)
            {
                if (_cacheGeneration == cacheGeneration)
                {
                    _sanitizedPathsCache[key] = result;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the full path of absPath if it is an existing directory, otherwise null. Both
        /// outcomes are cached by case-insensitive path, with the same generation check as the
        /// other caches. Example: "C:\proj\..\inc" yields "C:\inc" when that directory exists.
        /// DirStats counts actual file-system checks and DirStatsSkipped counts cache hits.
        /// </summary>
        private static string ResolveExistingDirectory(string absPath)
        {
            long generation;
            lock (_projectOptionsCache)
            {
                string cached;

                if (_directoryExistsCache.TryGetValue(absPath, out cached))
                {
                    Interlocked.Increment(ref _cfgDirStatsSkipped);
                    return cached;
                }
                generation = _cacheGeneration;
            }

            var dirInfo = new DirectoryInfo(absPath);
            string result = dirInfo.Exists ? dirInfo.FullName : null;
            Interlocked.Increment(ref _cfgDirStats);

            lock (_projectOptionsCache)
            {
                if (_cacheGeneration == generation)
                {
                    _directoryExistsCache[absPath] = result;
                }
            }
            return result;
        }

        /// <summary>
        /// Splits the semicolon list, cleans each entry, resolves relative entries against
        /// projectDirectory and keeps only existing directories, each once. The result has ';'
        /// after every kept entry and is an empty string, not null, when none survive. Entries that
        /// throw, such as ones with invalid path characters, are logged and skipped.
        /// </summary>
        private static string SanitizeIncludePaths(string includePaths, string projectDirectory, bool addRelativePaths = false)
        {
            Logger.Log("[SIP] projectDirectory = " + projectDirectory);

            if (includePaths == null)
            {
                return null;
            }
            var sanitized = new StringBuilder();
            // Duplicates are judged by resolved full path with a case-sensitive comparer, so "inc"
            // and ".\inc" collapse into one entry.
            HashSet<string> visited = new HashSet<string>();
            foreach (var includePath in includePaths.Split(new[] { ';' },  StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string sanitizedPath = SanitizePath(includePath);

                    if (string.IsNullOrWhiteSpace(sanitizedPath))
                    {
                        continue;
                    }

                    string dirPath = string.Empty;

                    // Relative entries cannot be resolved without a project directory, so they are
                    // dropped.
                    if (Path.IsPathRooted(sanitizedPath))
                    {
                        dirPath = sanitizedPath;
                    }
                    else if (projectDirectory != null)
                    {
                        dirPath = Path.Combine(projectDirectory, sanitizedPath);
                    }
                    else
                    {
                        Logger.Log("[SIP] Ignoring invalid include directory " + includePath);
                        continue;
                    }
                    
                    var resolved = ResolveExistingDirectory(dirPath);

                    if (resolved != null)
                    {
                        dirPath = resolved;

                        if (visited.Add(dirPath))
                        {
                            // With addRelativePaths the cleaned original text, such as "..\inc",
                            // is written, although existence and duplication were checked on the
                            // resolved path.
                            sanitized.Append(addRelativePaths ? sanitizedPath : dirPath).Append(';');
                        }
                    }
                    else
                    {
                        Logger.Log("[SIP] Ignoring non-existent include directory " + dirPath);
                    }
                }

                catch (Exception e)
                {
                    Logger.Log("[SIP] Exception resolving include directory " + includePath);
                    Logger.Log(e);
                }
            }

            return sanitized.ToString();
        }

        /// <summary>
        /// Cleans one raw list entry: it drops line breaks, trims, strips one pair of enclosing
        /// double quotes and removes "&amp;quot" text. An escaped quote "&amp;quot;" arrives here
        /// as "&amp;quot" because the caller splits on ';'. For example, a quoted C:\a followed by
        /// a newline becomes C:\a.
        /// </summary>
        private static string SanitizePath(string path)
        {
            if (path == null)
            {
                return null;
            }
            // Replace all the ugly characters
            path = path.Replace("\r", "");
            path = path.Replace("\n", "");
            path = path.Trim(); // No whitespaces before or after paths

            // Manually remove quotes - handling some strange cases
            int len = path.Length;
            if (len >= 2 && path[0] == '"' && path[len - 1] == '"')
            {
                path = path.Substring(1, len - 2);
            }

            path = path.Replace("&quot", ""); // This happens when accessing via configurationName->PropertyStorage->getEvaluatedPropertyValue

            // Doubled backslashes are collapsed throughout only when the first pair starts at
            // index 3 or later, so a path that begins with a pair, as a network share path does,
            // is left as is.
            if (2 < path.IndexOf(@"\\"))
            {
                path = path.Replace(@"\\", @"\");
            }
            return path;
        }
        /// <summary>
        /// Any property change clears every cache, since the affected project or file is not
        /// inspected.
        /// </summary>
        private void OnItemPropertyChange(object Item, object Tool, int propertyID)
        {
            ClearProjectOptionsCache();
        }

        /// <summary>
        /// The configuration name that OnItemPropertyChange2 compares against; changes in other
        /// configurations clear the caches but do not raise SomethingChanged.
        /// </summary>
        private string _activeConfiguration = string.Empty;

        /// <summary>
        /// Always clears the caches. It then notifies listeners only when the changed item belongs
        /// to the active configuration and the property is one the walk reads or one that affects
        /// the target, toolset or include paths.
        /// </summary>
        private void OnItemPropertyChange2(object Item, string strPropertySheet, string strItemType, string PropertyName)
        {
            ClearProjectOptionsCache();

            // A file configuration is mapped to its project configuration; otherwise the item
            // itself must be a configuration, or nothing is raised.
            VCConfiguration vcConfig = (Item as VCFileConfiguration)?.ProjectConfiguration as VCConfiguration ?? Item as VCConfiguration;
            if (vcConfig == null)
            {
                return;
            }

            if (vcConfig.Name != _activeConfiguration)
            {
                return;
            }

            switch (PropertyName)
            {
                case "WindowsTargetPlatformVersion":
                case "AdditionalIncludeDirectories":
                case "NMakePreprocessorDefinitions":
                case "PlatformToolset":
                case "PreprocessorDefinitions":
                case "TargetMachine":
                case "CLRSupport":
                case "CompileAs":
                case "CompileAsManaged":
                case "LanguageStandard":
                case "ForcedIncludeFiles":
                case "IncludePath":
                case "NMakeIncludeSearchPath":
                case "NMakeForcedIncludes":
                case "AdditionalOptions":
                    break;
                default:
                    return;
            }

            SomethingChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// Decides makefile status in steps. A ConfigurationType of "Makefile" (in any case)
        /// returns true, and any other non-blank type returns false. Otherwise the result is
        /// whether a ConfigurationNMake rule exists.
        /// </summary>
        private static bool IsMakefileProject(VCConfiguration vcConfig)
        {
            try
            {
                IVCRulePropertyStorage vcGeneralStore = vcConfig?.Rules?.Item("ConfigurationGeneral") as IVCRulePropertyStorage;
                string configurationType = vcGeneralStore == null
                    ? null
                    : Ext.GetEvaluatedPropertyValueOrDefault(vcGeneralStore, "ConfigurationType");

                if (string.Equals(configurationType, "Makefile", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(configurationType))
                {
                    return false;
                }
            }
            catch { }

            try
            {
                // Returns here unless the rule lookup throws; only then is the generic
                // configuration type checked.
                return vcConfig?.Rules?.Item("ConfigurationNMake") is IVCRulePropertyStorage;
            }
            catch (Exception) { }

            try
            {
                if (vcConfig.ConfigurationType == ConfigurationTypes.typeGeneric)
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Returns per-file settings for a project and configuration, loading them through MSBuild
        /// on a miss. A failed load yields an empty dictionary that is cached like any other, so it
        /// is not retried until the caches are cleared.
        /// </summary>
        private static Dictionary<string, MakefileFileSettings> GetMakefileSettings(
            string projectPath,
            string configurationName)
        {
            // A null configuration name becomes an empty key part, matching the defaults that
            // LoadMakefileSettings applies.
            string cacheKey = projectPath + "\0" + (configurationName ?? string.Empty);
            long cacheGeneration;
            lock (_projectOptionsCache)
            {
                Dictionary<string, MakefileFileSettings> cached;
                if (_makefileSettingsCache.TryGetValue(cacheKey, out cached))
                {
                    return cached;
                }
                cacheGeneration = _cacheGeneration;
            }

            long t = Stopwatch.GetTimestamp();
            Dictionary<string, MakefileFileSettings> settings =
                LoadMakefileSettings(projectPath, configurationName);
            Interlocked.Add(ref _cfgMakefileLoad_ticks, Stopwatch.GetTimestamp() - t);

            lock (_projectOptionsCache)
            {
                if (_cacheGeneration == cacheGeneration)
                {
                    _makefileSettingsCache[cacheKey] = settings;
                }
            }
            return settings;
        }

        /// <summary>
        /// Evaluates the project file with MSBuild and collects the ForcedIncludeFiles,
        /// AdditionalIncludeDirectories and PreprocessorDefinitions metadata for each ClCompile and
        /// ClInclude item. Any exception is logged, and whatever was gathered so far is returned.
        /// </summary>
        private static Dictionary<string, MakefileFileSettings> LoadMakefileSettings(
            string projectPath,
            string configurationName)
        {
            var settings = new Dictionary<string, MakefileFileSettings>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // "Release|Win32" gives Configuration "Release" and Platform "Win32". "Release"
                // alone gives Platform "x64", and a null name gives "Debug" and "x64".
                string[] configurationParts = configurationName?.Split(new[] { '|' });
                var globalProperties = new Dictionary<string, string>
                {
                    { "Configuration", configurationParts?.ElementAtOrDefault(0) ?? "Debug" },
                    { "Platform", configurationParts?.ElementAtOrDefault(1) ?? "x64" }
                };

                string projectDirectory = Path.GetDirectoryName(projectPath);
                // A separate collection per load keeps this evaluation apart from other loaded
                // projects; the project is unloaded in finally and the collection is disposed.
                using (var projectCollection = new ProjectCollection())
                {
                    Project project = projectCollection.LoadProject(projectPath, globalProperties, null);
                    try
                    {
                        foreach (ProjectItem item in project.Items)
                        {
                            if (item.ItemType != "ClCompile" &&
                                item.ItemType != "ClInclude")
                            {
                                continue;
                            }

                            string fullPath;
                            try
                            {
                                // Item paths are made absolute against the project directory so
                                // they can be matched with VCFile.FullPath; items whose paths
                                // cannot be resolved are skipped.
                                fullPath = Path.GetFullPath(Path.Combine(projectDirectory, item.EvaluatedInclude));
                            }
                            catch
                            {
                                continue;
                            }

                            // The first item for a path wins, for example when the same file
                            // appears as both ClCompile and ClInclude.
                            if (!settings.ContainsKey(fullPath))
                            {
                                settings[fullPath] = new MakefileFileSettings(
                                    item.GetMetadataValue("ForcedIncludeFiles"),
                                    item.GetMetadataValue("AdditionalIncludeDirectories"),
                                    item.GetMetadataValue("PreprocessorDefinitions"));
                            }
                        }
                    }
                    finally
                    {
                        projectCollection.UnloadProject(project);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[PI: GFCS] ERROR: Failed to load makefile project '" + projectPath +
                    "': " + ex.Message + "\nCallstack:\n" + ex.StackTrace);
            }

            return settings;
        }

        /// <summary>
        /// Returns the project file to read makefile metadata from, or null. The known project file
        /// is preferred, then the file's owning VCProject, and the chosen file must exist on disk.
        /// Both a path and null are cached per key. An exception is logged and returns null without
        /// caching, so the check is tried again next time.
        /// </summary>
        private static string GetMakefileProjectFile(
            string projectKey,
            string knownProjectFile,
            VCFile file,
            VCFileConfiguration fileConfiguration)
        {
            // Stays 0 without a key, and then nothing is read from or written to the cache.
            long cacheGeneration = 0;
            if (projectKey != null)
            {
                lock (_projectOptionsCache)
                {
                    string cached;
                    if (_makefileProjectFileCache.TryGetValue(projectKey, out cached))
                    {
                        return cached;
                    }
                    cacheGeneration = _cacheGeneration;
                }
            }

            string projectPath = null;
            try
            {
                bool isMakefileProject = IsMakefileProject(
                    fileConfiguration?.ProjectConfiguration as VCConfiguration);
                if (isMakefileProject)
                {
                    string knownPath = !string.IsNullOrEmpty(knownProjectFile)
                        ? knownProjectFile
                        : (file?.project as VCProject)?.ProjectFile;
                    // If this fails, projectPath stays null and that null is what gets cached.
                    if (!string.IsNullOrWhiteSpace(knownPath) && File.Exists(knownPath))
                    {
                        projectPath = knownPath;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("[PI: GFCS] ERROR: Failed to classify makefile project: " +
                    e.Message + "\nCallstack:\n" + e.StackTrace);
                return null;
            }

            if (projectKey != null)
            {
                lock (_projectOptionsCache)
                {
                    if (_cacheGeneration == cacheGeneration)
                    {
                        _makefileProjectFileCache[projectKey] = projectPath;
                    }
                }
            }
            return projectPath;
        }

        /// <summary>
        /// All three outputs stay null unless the file's full path is found in the project's
        /// settings; errors are logged, not thrown.
        /// </summary>
        private static void GetFileCompilationSettingsInMakeFileProject(
            VCFile file,
            string projectPath,
            string configurationName,
            out string forcedIncludes,
            out string additionalIncludeDirs,
            out string additionalPreprocessorDefinitions)
        {
            forcedIncludes = null;
            additionalIncludeDirs = null;
            additionalPreprocessorDefinitions = null;

            try
            {
                MakefileFileSettings settings;
                // The lookup is case-insensitive because the settings dictionary was built with an
                // ignore-case comparer.
                if (GetMakefileSettings(projectPath, configurationName).TryGetValue(file.FullPath, out settings))
                {
                    forcedIncludes = settings.ForcedIncludes;
                    additionalIncludeDirs = settings.AdditionalIncludeDirs;
                    additionalPreprocessorDefinitions = settings.PreprocessorDefinitions;
                }
            }
            catch (Exception e)
            {
                Logger.Log ("[PI: GFCS] ERROR: Failed to get file compilation settings: " + e.Message + "\nCallstack:\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Empties every cache and bumps the generation under the shared lock, so computations
        /// already running discard their results instead of restoring stale entries.
        /// </summary>
        public void ClearProjectOptionsCache()
        {
            lock (_projectOptionsCache)
            {
                _projectOptionsCache.Clear();
                _sanitizedPathsCache.Clear();
                _directoryExistsCache.Clear();
                _fileToolUnavailable.Clear();
                _makefileSettingsCache.Clear();
                _makefileProjectFileCache.Clear();
                _cacheGeneration++;
            }
        }

        /// <summary>
        /// Clears only the sanitized-path and directory caches; the generation and the other caches
        /// stay as they are.
        /// </summary>
        public void ClearSanitizeCache()
        {
            lock (_projectOptionsCache)
            {
                _sanitizedPathsCache.Clear();
                _directoryExistsCache.Clear();
            }
        }

        /// <summary>
        /// Metadata strings of one makefile project item, as returned by MSBuild evaluation; absent
        /// files are simply missing from the dictionary.
        /// </summary>
        private struct MakefileFileSettings
        {
            public readonly string ForcedIncludes;
            public readonly string AdditionalIncludeDirs;
            public readonly string PreprocessorDefinitions;

            public MakefileFileSettings(
                string forcedIncludes,
                string additionalIncludeDirs,
                string preprocessorDefinitions)
            {
                ForcedIncludes = forcedIncludes;
                AdditionalIncludeDirs = additionalIncludeDirs;
                PreprocessorDefinitions = preprocessorDefinitions;
            }
        }

        /// <summary>
        /// Public instance fields of CompilationOptions, filled by OptionsCloneable. CopyOptions
        /// iterates this array, so OptionsCloneable must have run first.
        /// </summary>
        private static FieldInfo[] _optionsFields;
        private static long _cfgWalkProject_ticks, _cfgFileConfigs_ticks, _cfgFileWalk_ticks, _cfgSanitize_ticks, _cfgCalls, _cfgCacheHits;
        private static long _cfgSanitizeCalls, _cfgSanitizeCacheHits, _cfgDirStats, _cfgDirStatsSkipped, _cfgMakefileLoad_ticks, _cfgMakefileSettings_ticks, _cfgAppendIncludes_ticks;

        /// <summary>
        /// Also serves as the lock object for every cache in this class and for the generation
        /// counter.
        /// </summary>
        private static readonly Dictionary<string, CompilationOptions> _projectOptionsCache =
            new Dictionary<string, CompilationOptions>(StringComparer.OrdinalIgnoreCase);

        // Shallow copy of CompilationOptions through its public instance fields.
        private static bool OptionsCloneable()
        {
            // Fields are fetched once and then reused by CopyOptions; the result is false only if
            // CompilationOptions has no public instance fields.
            if (_optionsFields == null) _optionsFields = typeof(CompilationOptions).GetFields(BindingFlags.Instance | BindingFlags.Public);
            return _optionsFields.Length > 0;
        }

        /// <summary>
        /// Copies each public field value, so reference-typed fields end up shared between the
        /// source and the clone.
        /// </summary>
        private static CompilationOptions CopyOptions(CompilationOptions source)
        {
            var clone = new CompilationOptions();
            foreach (var f in _optionsFields) f.SetValue(clone, f.GetValue(source));
            return clone;
        }

        /// <summary>
        /// Each counter is read and reset to zero atomically, so each call reports the activity
        /// since the previous call; tick counters are converted to milliseconds.
        /// </summary>
        public ConfigCounters TakeConfigCounters()
        {
            return new ConfigCounters
            {
                Calls = Interlocked.Exchange(ref _cfgCalls, 0),
                CacheHits = Interlocked.Exchange(ref _cfgCacheHits, 0),
                ProjectCfg_ms = TicksToMs(Interlocked.Exchange(ref _cfgWalkProject_ticks, 0)),
                FileCfg_ms = TicksToMs(Interlocked.Exchange(ref _cfgFileConfigs_ticks, 0)),
                FileProps_ms = TicksToMs(Interlocked.Exchange(ref _cfgFileWalk_ticks, 0)),
                SanitizeCalls = Interlocked.Exchange(ref _cfgSanitizeCalls, 0),
                SanitizeCacheHits = Interlocked.Exchange(ref _cfgSanitizeCacheHits, 0),
                Sanitize_ms = TicksToMs(Interlocked.Exchange(ref _cfgSanitize_ticks, 0)),
                DirStats = Interlocked.Exchange(ref _cfgDirStats, 0),
                DirStatsSkipped = Interlocked.Exchange(ref _cfgDirStatsSkipped, 0),
                MakefileLoad_ms = TicksToMs(Interlocked.Exchange(ref _cfgMakefileLoad_ticks, 0)),
                MakefileSettings_ms = TicksToMs(Interlocked.Exchange(ref _cfgMakefileSettings_ticks, 0)),
                AppendIncludes_ms = TicksToMs(Interlocked.Exchange(ref _cfgAppendIncludes_ticks, 0))
            };
        }

        private static long TicksToMs(long ticks)
        {
            // Integer division truncates. At 10,000,000 ticks per second, 25,000,000 ticks give
            // 2500 ms and 9,999 ticks give 0; a non-positive frequency yields 0.
            return Stopwatch.Frequency <= 0 ? 0 : ticks * 1000 / Stopwatch.Frequency;
        }
    }
}
