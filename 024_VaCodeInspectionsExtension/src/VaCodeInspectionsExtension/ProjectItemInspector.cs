/*
 * Gathers C/C++ compiler settings from Visual Studio VC project data into a CompilationOptions
 * object and raises an event when a relevant project property changes.
 * GetDefaultCompilationOptions fills options with fixed target flags and a toolset when no project
 * data is used. The Walk methods read MSBuild rule properties level by level: project, then the
 * configuration whose name matches, then per-file configuration. Configuration-level values are
 * assigned, while the file-level and NMake values are appended after a ';', so a configuration
 * walk is meant to run before the file walk on the same options object. Include path strings can
 * be cleaned into a de-duplicated list of existing absolute directories.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.VisualStudio
{
    /// <summary>
    /// Property lookups that turn any exception from GetEvaluatedPropertyValue into an empty
    /// string, so callers can chain reads without their own try blocks.
    /// </summary>
    static class Ext
    {
        /// <summary>
        /// Returns true with the evaluated value, or false with string.Empty when the lookup throws
        /// for any reason, such as a property the rule does not define.
        /// </summary>
        internal static bool TryGetEvaluatedPropertyValue(this IVCRulePropertyStorage store, string propName, out string propValue)
        {
            try
            {
                propValue = store.GetEvaluatedPropertyValue(propName);
                return true;
            }
            catch (Exception)
            {
                propValue = string.Empty;
                return false;
            }
        }
        /// <summary>
        /// Same swallowing as above without the success flag; a missing property and one whose
        /// value is empty look the same to the caller.
        /// </summary>
        internal static string GetEvaluatedPropertyValueOrDefault(this IVCRulePropertyStorage store, string propName)
        {
            try
            {
                return store.GetEvaluatedPropertyValue(propName);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
    partial class ProjectItemInspector : IProjectItemInspector, IDisposable
    {
        VCProjectEngineEvents _vcProjectEngineEvents;

        public CompilationOptions GetDefaultCompilationOptions(string filePath)
        {
            CompilationOptions options = new CompilationOptions();
            // GetDefaultTargetFlags writes the toolset straight into the options field through the
            // out parameter.
            string targetFlags = GetDefaultTargetFlags(out options.PlatformToolset);
            // Each step is null-conditional, so a missing module or version info yields an empty
            // version rather than an exception.
            options.VSVer = System.Diagnostics.Process.GetCurrentProcess()?.MainModule?.FileVersionInfo?.ProductVersion ?? "";
            // Unlike WalkVCConfiguration, the defaults add no -nostdinc after the separator.
            options.Flags = targetFlags + ";";
            // A null path is treated as empty, giving extension "" and so C++; the check ignores
            // case, so "X.C" counts as C.
            options.CompileAsC = Path.GetExtension(filePath ?? "").ToLower() == ".c";
            return options;
        }

        string _activeConfiguration = string.Empty;

        public event EventHandler<EventArgs> SomethingChanged;

        /// <summary>
        /// Picks the configuration whose Name equals configurationName exactly and hands it to
        /// WalkVCConfiguration; each missing link in the chain is logged and leaves options
        /// untouched.
        /// </summary>
        static void WalkVCProject(VCProject vcProject, string configurationName, CompilationOptions options)
        {
            if (vcProject == null)
            {
                Logger.Log($"[PI.WVCP] vcProject null");
                return;
            }
            var configurations = vcProject.Configurations as IVCCollection;
            if (configurations == null)
            {
                Logger.Log($"[PI.WVCP] configurations null");
                return;
            }

            // FirstOrDefault means that if two configurations share a name, only the first is
            // walked.
            var vcConfig = configurations.OfType<VCConfiguration>().FirstOrDefault(cfg => cfg.Name == configurationName);
            if (vcConfig == null)
            {
                Logger.Log($"[PI.WVCP] vcConfig null");
                return;
            }

            WalkVCConfiguration(vcProject, vcConfig, options);
        }
        /// <summary>
        /// Per-file counterpart of WalkVCProject: finds the file configuration with the given name
        /// and passes it on with the file itself.
        /// </summary>
        static void WalkVCFile(VCFile vcFile, string configurationName, CompilationOptions options)
        {
            if (vcFile == null)
            {
                Logger.Log($"[PI.WVCF] vcFile null");
                return;
            }
            var fileConfigurations = vcFile.FileConfigurations as IVCCollection;
            if (fileConfigurations == null)
            {
                Logger.Log($"[PI.WVCF] fileConfigurations null");
                return;
            }

            var fileConfiguration = fileConfigurations.OfType<VCFileConfiguration>().FirstOrDefault(cfg => cfg.Name == configurationName);
            if (fileConfiguration == null)
            {
                Logger.Log($"[PI.WVCF] fileConfiguration null");
                return;
            }

            WalkVCFileConfiguration(vcFile, fileConfiguration, options);
        }
        static void WalkVCFileConfiguration(VCFile vcFile, VCFileConfiguration fileConfiguration, CompilationOptions options)
        {
            if (fileConfiguration == null)
            {
                Logger.Log($"[PI.WVCFC] fileConfiguration null");
                return;
            }
            try
            {
                // A tool that does not expose rule properties is skipped silently.
                var cl = fileConfiguration.Tool as IVCRulePropertyStorage;
                if (cl != null)
                {
                    // Appended after ';', so per-file directories, forced includes and defines
                    // follow the ones a configuration walk stored; on a null field the result
                    // simply starts with ';'.
                    options.UserIncludeDirs += ";" + cl.GetEvaluatedPropertyValueOrDefault("AdditionalIncludeDirectories");
                    options.ForcedIncludes += ";" + cl.GetEvaluatedPropertyValueOrDefault("ForcedIncludeFiles");
                    options.Defines += ";" + cl.GetEvaluatedPropertyValueOrDefault("PreprocessorDefinitions");
                    // Passing vcFile lets the "default" CompileAs case decide C versus C++ from
                    // this file's extension.
                    WalkCLPropertyStorage(vcFile, options, cl);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        /// <summary>
        /// Sets IsManaged, possibly sets CompileAsC, and for C++ sets CppStd and UTF8IfNoBom;
        /// CompileAsC is only ever set to true here, never cleared.
        /// </summary>
        static void WalkCLPropertyStorage(VCFile vcFile, CompilationOptions options, IVCRulePropertyStorage propStore)
        {
            var managed = propStore.GetEvaluatedPropertyValueOrDefault("CompileAsManaged");
            // The comparison is exact and case-sensitive, so only the lowercase value "true"
            // counts as managed.
            options.IsManaged = (managed == "true");

            var compileAs = propStore.GetEvaluatedPropertyValueOrDefault("CompileAs").ToLower();

            switch (compileAs)
            {
                // Unknown CompileAs values share the default case. With a null vcFile, as from
                // WalkVCConfiguration, the extension is not checked and CompileAsC keeps its
                // current value.
                default:
                case "default":
                    {
                        if (vcFile != null)
                        {
                            if (vcFile.Extension.ToLower() == ".c")
                                options.CompileAsC = true;
                        }
                        break;
                    }

                case "compileasc":
                    options.CompileAsC = true;
                    break;

                case "compileascpp":
                    break;
            }

            if (!options.CompileAsC)
            {
                // Unrecognized standards leave CppStd as it was; "stdcpplatest" maps to 99 so it
                // sorts above every numbered standard.
                var langStd = propStore.GetEvaluatedPropertyValueOrDefault("LanguageStandard").ToLower();
                switch (langStd)
                {
                    case "stdcpp14":
                        options.CppStd = 14;
                        break;
                    case "stdcpp17":
                        options.CppStd = 17;
                        break;
                    case "stdcpp20":
                        options.CppStd = 20;
                        break;
                    case "stdcpplatest":
                        options.CppStd = 99;
                        break;
                }

                // The null separator array splits on whitespace, and lowercasing lets "/UTF-8" or
                // "/STD:C++17" match the cases below.
                var additionalOptions = propStore.GetEvaluatedPropertyValueOrDefault("AdditionalOptions").ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // These switches are read after LanguageStandard, so a /std option here overrides
                // it, and with several /std options the last one wins.
                foreach (var o in additionalOptions)
                    switch (o)
                    {
                        case "/std:c++14":
                            options.CppStd = 14;
                            break;
                        case "/std:c++17":
                            options.CppStd = 17;
                            break;
                        case "/std:c++20":
                            options.CppStd = 20;
                            break;
                        case "/std:c++latest":
                        case "/std:latest":
                            options.CppStd = 99;
                            break;
                        case "/utf-8":
                        case "/source-charset:utf-8":
                            options.UTF8IfNoBom = true;
                            break;
                    }
            }
        }
        /// <summary>
        /// Reads general, link, directory, compiler and NMake rules of one configuration; the
        /// compiler values are assigned here and later appended to by the file walk.
        /// </summary>
        static void WalkVCConfiguration(VCProject vcProject, VCConfiguration vcConfig, CompilationOptions options)
        {
            if (vcConfig == null)
                return;

            var targetFlags = GetTargetFlags(vcConfig, out options.PlatformToolset);
            // Example: a v142 toolset gives "-target;x86_64-pc-windows-msvc19.2.0;-nostdinc".
            options.Flags = targetFlags + ";-nostdinc";

            var link = vcConfig?.Rules?.Item("Link") as IVCRulePropertyStorage;
            if (link != null)
            {
                var link_machine = link.GetEvaluatedPropertyValueOrDefault("TargetMachine");
                // Any machine value other than "MachineX64" counts as 32-bit; if the Link rule is
                // absent Is64Bit is left unchanged.
                switch (link_machine)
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

            var cd = vcConfig?.Rules?.Item("ConfigurationDirectories") as IVCRulePropertyStorage;
            // If the ConfigurationDirectories rule is missing, both fields become null rather than
            // empty.
            options.SystemIncludeDirs = cd?.GetEvaluatedPropertyValueOrDefault("IncludePath");
            options.SourceDirs = cd?.GetEvaluatedPropertyValueOrDefault("SourcePath");

            var cl = vcConfig?.Rules?.Item("CL") as IVCRulePropertyStorage;
            if (cl != null)
            {
                // Assigned, not appended, so any earlier value in these fields is replaced.
                options.UserIncludeDirs = cl.GetEvaluatedPropertyValueOrDefault("AdditionalIncludeDirectories");
                options.ForcedIncludes = cl.GetEvaluatedPropertyValueOrDefault("ForcedIncludeFiles");
                options.Defines = cl.GetEvaluatedPropertyValueOrDefault("PreprocessorDefinitions");

                try // .. find stdafx.h
                {
                    var pchUse = cl.GetEvaluatedPropertyValueOrDefault("PrecompiledHeader");
                    var pchthrough = cl.GetEvaluatedPropertyValueOrDefault("PrecompiledHeaderFile");
                    // Only when the precompiled header mode is "Use" (case-insensitive) and a
                    // header name is set is the project searched for it.
                    if (pchUse != null && pchthrough != null && string.Compare(pchUse, "Use", true) == 0 && pchthrough.Length > 0)
                    {
                        foreach (var vcfile in vcProject.Files)
                        {
                            try
                            {
                                // Compares the file's Name, not its path, against the header
                                // setting, case-insensitively; the first match wins and a file
                                // that throws is skipped.
                                if (string.Compare(pchthrough, vcfile.Name, true) == 0)
                                {
                                    options.stdafx_h = vcfile.FullPath;
                                    break;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }

                WalkCLPropertyStorage(null, options, cl);
            }

            // Adds Includes/forced includes/macros from NMake
            try
            {
                var nmake = vcConfig?.Rules?.Item("ConfigurationNMake") as IVCRulePropertyStorage;
                if (nmake != null)
                {
                    // NMake search paths, forced includes and defines are appended after the
                    // compiler values, each after a ';'.
                    options.UserIncludeDirs += ";" + nmake.GetEvaluatedPropertyValueOrDefault("NMakeIncludeSearchPath");
                    options.ForcedIncludes += ";" + nmake.GetEvaluatedPropertyValueOrDefault("NMakeForcedIncludes");
                    options.Defines += ";" + nmake.GetEvaluatedPropertyValueOrDefault("NMakePreprocessorDefinitions");
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Fallback used when no project data or no known toolset is available; the out parameter
        /// and return value always agree with each other.
        /// </summary>
        static string GetDefaultTargetFlags(out string platformToolset)
        {
            platformToolset = "v143";
            return "-target;x86_64-pc-windows-msvc19.3.0";
        }
        static string GetTargetFlags(VCConfiguration vcConfig, out string platformToolset)
        {
            var generalRule = vcConfig?.Rules?.Item("ConfigurationGeneral") as IVCRulePropertyStorage;
            if (generalRule != null)
            {
                // The prefix checks never overlap: "v141" does not start with "v140", so each
                // known toolset reaches exactly one branch.
                var toolset = generalRule.GetEvaluatedPropertyValueOrDefault("PlatformToolset");
                platformToolset = toolset;
                if (toolset.StartsWith("v90"))
                {
                    return "-target;x86_64-pc-windows-msvc15.0.0";
                }
                else if (toolset.StartsWith("v100"))
                {
                    return "-target;x86_64-pc-windows-msvc16.0.0";
                }
                else if (toolset.StartsWith("v110"))
                {
                    return "-target;x86_64-pc-windows-msvc17.0.0";
                }
                else if (toolset.StartsWith("v120"))
                {
                    return "-target;x86_64-pc-windows-msvc18.0.0";
                }
                else if (toolset.StartsWith("v140"))
                {
                    return "-target;x86_64-pc-windows-msvc19.0.0";
                }
                else if (toolset.StartsWith("v141"))
                {
                    return "-target;x86_64-pc-windows-msvc19.1.0";
                }
                else if (toolset.StartsWith("v142"))
                {
                    return "-target;x86_64-pc-windows-msvc19.2.0";
                }
                else if (toolset.StartsWith("v143"))
                {
                    return "-target;x86_64-pc-windows-msvc19.3.0";
                }
            }

            // An unknown toolset, for example "ClangCL", or a missing rule falls back to the
            // defaults, which also overwrite platformToolset with "v143".
            return GetDefaultTargetFlags(out platformToolset);
        }
        /// <summary>
        /// Turns a ';' list into absolute paths of directories that exist, each ending with ';' and
        /// listed once; null input gives null and input without usable entries gives an empty
        /// string.
        /// </summary>
        static string SanitizeIncludePaths(string includePaths, string projectDirectory)
        {
            Logger.Log($"[SIP] projectDirectory = {projectDirectory}");
            if (includePaths == null)
                return null;

            string result = string.Empty;
            var added = new System.Collections.Generic.HashSet<string>();
            // Splitting on ';' also cuts an entity like "&quot;" down to "&quot", which
            // SanitizePath then removes.
            var paths = includePaths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var path in paths)
            {
                try
                {
                    var sanitized = SanitizePath(path);
                    if (string.IsNullOrWhiteSpace(sanitized))
                        continue;

                    string fullPath = string.Empty;
                    if (Path.IsPathRooted(sanitized))
                    {
                        fullPath = sanitized;
                    }
                    else
                    {
                        // Relative entries need a base directory; without one they are logged and
                        // dropped.
                        if (projectDirectory == null)
                        {
                            Logger.Log($"[SIP] Ignoring invalid include directory {path}");
                            continue;
                        }
                        fullPath = Path.Combine(projectDirectory, sanitized);
                    }

                    var directoryInfo = new DirectoryInfo(fullPath);
                    if (directoryInfo.Exists)
                    {
                        // Uses DirectoryInfo's normalized full name, so "D:\p\inc" and
                        // "D:\p\.\inc" collapse to one entry; the set compares case-sensitively.
                        fullPath = directoryInfo.FullName;
                        if (added.Add(fullPath))
                        {
                            result += fullPath + ";";
                        }
                    }
                    else
                    {
                        Logger.Log($"[SIP] Ignoring non-existent include directory {fullPath}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Log($"[SIP] Exception resolving include directory {path}");
                    Logger.Log(e);
                };
            }
            return result;
        }
        /// <summary>
        /// Strips line breaks, surrounding whitespace, one pair of enclosing quotes and "&amp;quot"
        /// fragments from a single path entry.
        /// </summary>
        static string SanitizePath(string path)
        {
            if (path == null)
                return null;
            path = path.Replace("\r", "");
            path = path.Replace("\n", "");
            path = path.Trim();
            var len = path.Length;
            if (len >= 2 && path[0] == '"' && path[len - 1] == '"')
                path = path.Substring(1, len - 2);
            path = path.Replace("&quot", "");
            // Doubled backslashes are collapsed only if the first "\\" starts after index 2.
            // "\\srv\share" (index 0) and "C:\\a" (index 2) stay unchanged, while "C:\a\\b" (index
            // 4) becomes "C:\a\b".
            if (2 < path.IndexOf(@"\\"))
                path = path.Replace(@"\\", @"\");
            return path;
        }

        private void OnItemPropertyChange(object Item, object Tool, int propertyID)
        {
        }
        private void OnItemPropertyChange2(object Item, string strPropertySheet, string strItemType, string PropertyName)
        {
            // A file-level change is mapped to its owning project configuration so both kinds of
            // item can be compared with the active configuration.
            var file = Item as VCFileConfiguration;
            var config = (file != null ? file.ProjectConfiguration : Item as VCConfiguration) as VCConfiguration;
            if (config == null)
                return;
            // Changes to any configuration other than the active one are ignored.
            if (config.Name != _activeConfiguration)
                return;
            // Only properties that the Walk methods read, or that shape target flags and include
            // paths, raise SomethingChanged; any other property name is ignored.
            switch (PropertyName)
            {
                case "AdditionalIncludeDirectories":
                case "CLRSupport":
                case "CompileAs":
                case "CompileAsManaged":
                case "ForcedIncludeFiles":
                case "IncludePath":
                case "LanguageStandard":
                case "NMakeForcedIncludes":
                case "NMakeIncludeSearchPath":
                case "NMakePreprocessorDefinitions":
                case "PlatformToolset":
                case "PreprocessorDefinitions":
                case "TargetMachine":
                case "WindowsTargetPlatformVersion":
                case "AdditionalOptions":
                    SomethingChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }

}
