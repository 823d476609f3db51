/*
 * Decides which plugin assemblies and plugin factory types the host can load, judging each against
 * the highest .NET Framework version it believes is present. That ceiling, MaxFrameworkVersion,
 * merges the registry release value, the target framework of the Visual Studio shell assembly and
 * runtime feature probes, and is cached after the first non-null result. ValidatePluginAssemblies
 * and ValidateType create a TemporaryDomain and build an AssemblyValidator, whose constructor runs
 * all validation through DoCallBack with an AssemblyResolve handler hooked for search paths.
 * Accepted assemblies come back as PluginAssemblyInfo objects that own PluginTypeInfo entries;
 * these later load the assembly lazily and create IPluginFactory instances. Failures never
 * propagate: each is traced through ReportError and logged, and the affected entry is left null or
 * false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Policy;
using System.Text;

using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;

namespace DradaVia.SourceLinks
{
    internal static class PluginValidator
    {
        /// <summary>
        /// Holds MaxFrameworkVersion once it has been computed with a non-null result; while it is
        /// null, every read of the property recomputes.
        /// </summary>
        static Version cachedMaxVersion = null;

        // Returns max version.
        public static Version GetHighestVersion(params Version[] p)
        {
            // Validate input.
            if (p == null || p.Length == 0)
            {
                // A null or empty argument list has no maximum, so callers receive null rather
                // than an exception.
                return null;
            }

            Version d = null;
            foreach (var item in p)
            {
                // Null entries are skipped, so the result is null only when every entry is null;
                // with (4.0.30319.42000, 4.7) the loop ends on 4.7.
                if (item != null && (d == null || d < item))
                {
                    d = item;
                }
            }

            return d;
        }

        // Queries .NET Framework system registry and returns latest FW version installed on system.
        static Version GetInstalledFrameworkVersion()
        {
            try
            {
                // A missing key gives null from OpenSubKey and leads to the null return below;
                // access errors are caught and logged.
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (ndpKey != null)
                    {
                        var releaseKey = ndpKey.GetValue("Release", null);
                        if (releaseKey != null)
                        {
                            // The checks run from the highest threshold down and the first match
                            // wins; a Release value of 394260 fails 460798 and 394802, passes
                            // 394254 and gives 4.6.1.
                            int minorVersion = (int)releaseKey;
                            if (minorVersion >= 460798)
                            {
                                return new Version("4.7");
                            }
                            if (minorVersion >= 394802)
                            {
                                return new Version("4.6.2");
                            }
                            if (minorVersion >= 394254)
                            {
                                return new Version("4.6.1");
                            }
                            if (minorVersion >= 393295)
                            {
                                return new Version("4.6");
                            }
                            if (minorVersion >= 379893)
                            {
                                return new Version("4.5.2");
                            }
                            if (minorVersion >= 378675)
                            {
                                return new Version("4.5.1");
                            }
                            if (minorVersion >= 378389)
                            {
                                return new Version("4.5");
                            }
                        }
                        // Reached when Release is absent or lower than every threshold.
                        return null;
                    }
                }
            }
            catch (Exception x)
            {
                // Passes false to LogException, unlike the validation paths, which pass true.
                LinkUtilities.LogException(x, false);
            }

            return null;
        }

        // Returns FW version via Reflection.
        public static Version GetTargetFrameworkVersion(Assembly assembly)
        {
            // Validate input.
            if (assembly == null)
            {
                return null;
            }

            Version r = null;
            TargetFrameworkAttribute versionAttribute = null;
            // The inherit flag is true, so attributes found through inheritance are included as
            // well.
            foreach (var a in assembly.GetCustomAttributes(typeof(TargetFrameworkAttribute), true))
            {
                versionAttribute = a as TargetFrameworkAttribute;
                if (versionAttribute != null)
                {
                    // FrameworkName parses strings such as ".NETFramework,Version=v4.5", whose
                    // Version part is 4.5; when several attributes are present the highest version
                    // is kept.
                    var fn = new FrameworkName(versionAttribute.FrameworkName);
                    if (r == null || fn.Version > r)
                    {
                        r = fn.Version;
                    }
                }
            }

            // Null when the assembly carries no TargetFrameworkAttribute, which ValidateAssembly
            // treats as supported.
            return r;
        }

        // Finds Target Version of .NET Framework which the current version of IDE has been compiled against.
        public static Version GetVsPackageFrameworkVersion()
        {
            // Reads the attribute from the assembly that defines Package, the shell base class
            // used here.
            return GetTargetFrameworkVersion(typeof(Package).Assembly);
        }

        /// <summary>
        /// Returns the maximum FW version we're sure about that it exists on the system.
        /// </summary>
        public static Version GetFrameworkFeatureVersion()
        {
            // Starts from the runtime version.
            var r = Environment.Version;

            // Only the first matching probe applies because the chain tests the newest symbol
            // first; GetHighestVersion keeps the runtime version if it is already higher.
            try
            {
                // Symbols present in specific FW versions.
                if (typeof(System.Windows.Forms.Form).GetEvent("DpiChanged") != null)
                {
                    r = GetHighestVersion(r, new Version("4.7"));
                }
                else if (Type.GetType("System.FormattableString", false) != null)
                {
                    r = GetHighestVersion(r, new Version("4.6"));
                }
                else if (Type.GetType("System.Reflection.ReflectionContext", false) != null)
                {
                    r = GetHighestVersion(r, new Version("4.5"));
                }
            }
            catch (Exception x)
            {
                LinkUtilities.LogException(x, false);
            }

            // On an exception the runtime version is returned unchanged.
            return r;
        }

        /// <summary>
        /// Returns maximum FW version that we have probability that the exact same version is present on the machine and we can target.
        /// </summary>
        public static Version MaxFrameworkVersion
        {
            get
            {
                // Computed only once.
                if (cachedMaxVersion != null)
                {
                    return cachedMaxVersion;
                }

                // Read through the registry; may be null when the key or value is missing.
                var r = GetInstalledFrameworkVersion();

                // a) Installed FW version.
                // b) IDE Target version.
                // c) Current version.
                return cachedMaxVersion = GetHighestVersion(r, GetVsPackageFrameworkVersion(), GetFrameworkFeatureVersion());
            }
        }

        // Get assembly file paths that can be safely unified.
        public static string[] GetSearchPaths(params string[] p)
        {
            // Order matters to the resolver, which tries directories in sequence: caller paths
            // first, then the application base, then relative search paths, then configured plugin
            // paths. Duplicates are not removed.
            var r = new List<string>();

            // Input array.
            if (p != null && p.Length > 0)
            {
                r.AddRange(p);
            }

            // Application paths.
            if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
            {
                r.Add(AppDomain.CurrentDomain.BaseDirectory);
            }
            if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath))
            {
                // Split keeps empty segments, so a value such as "a;;b" adds an empty entry.
                r.AddRange(AppDomain.CurrentDomain.RelativeSearchPath.Split(';'));
            }

            // Configuration paths.
            var csp = LinkUtilities.PluginPaths;
            if (!string.IsNullOrEmpty(csp))
            {
                r.AddRange(csp.Split(';'));
            }

            return r.ToArray();
        }

        // Validator that checks whether a specific assembly has same target version as it has us and if it implements IPluginFactory interface.
        static PluginAssemblyInfo[] ValidateAssemblies(string[] paths, bool checkMaxVersion, params string[] searchPaths)
        {
            // Executes validation within a different AppDomain in order to execute code before .NETFW internals are loaded into the app domain.
            using (var validAD = new TemporaryDomain())
            {
                // One slot for each input path, matched by index; slots for rejected paths stay
                // null.
                var r = new PluginAssemblyInfo[paths.Length];
                // Normalized paths already accepted, used by validate to turn away repeats within
                // one call.
                var validated = new List<string>(paths.Length);
                string validatingPath = null;

                // Validation.
                Func<string,bool> validate = (p) => {
                    // With checking off every path is accepted, duplicates included; with it on, a
                    // path whose normalized form is null or already seen is rejected.
                    if (checkMaxVersion == false) return true;
                    var np = LinkUtilities.NormalizePath(p, true);
                    if (np != null && validated.Contains(np) == false) {
                        validated.Add(np);
                        return true;
                    }
                    return false;
                };

                try {
                    // Settings.
                    var searchDirs = GetSearchPaths(searchPaths);
                    // Read once before the loop so every assembly is measured against the same
                    // ceiling.
                    var maxVersion = MaxFrameworkVersion;

                    // Checks provided paths.
                    for (int i = 0; i < paths.Length; i++)
                    {
                        validatingPath = paths[i];
                        if (validate(validatingPath))
                        {
                            // The constructor runs the whole validation; pluginAssembly stays null
                            // when the assembly is rejected.
                            r[i] = new AssemblyValidator(validAD.GetDomain(), maxVersion, validatingPath, searchDirs).pluginAssembly;
                        }
                        else
                        {
                            r[i] = null;
                        }
                    }

                } catch (Exception ex) {
                    // The loop sits inside the try, so an exception stops it and every later slot
                    // stays null; validatingPath names the path that failed.
                    if (validatingPath != null) {
                        ReportError("Exception occurred during assembly validation.", validatingPath, ex);
                    }
                    LinkUtilities.LogException(ex, true);
                }

                // Returned after the temporary domain has been disposed and unloaded by the using
                // block.
                return r;
            }
        }

        // Validates provided assemblies and returns valid ones.
        internal static PluginAssemblyInfo[] ValidatePluginAssemblies(string[] paths, bool checkTargetVersion = true)
        {
            // The finally block clears validationAppDomain on every exit, including when an
            // exception propagates.
            try
            {
                // Assembly events.
                validationAppDomain = AppDomain.CurrentDomain;

                // Paths from where we can resolve any' assembly.
                var binPath = Assembly.GetExecutingAssembly().Location;
                // Besides the configured paths, dependencies are searched in this assembly's
                // directory and its "SourceLinks" subfolder.
                var validPaths = ValidateAssemblies(paths, checkTargetVersion, Path.GetDirectoryName(binPath), Path.Combine(Path.GetDirectoryName(binPath), "SourceLinks"));

                // Takes only valid plugins.
                var validatedPlugins = new List<PluginAssemblyInfo>();
                // Removes the null slots, so the result keeps input order minus rejected or
                // duplicate paths.
                foreach (var p in validPaths) {
                    if (p != null) {
                        validatedPlugins.Add(p);
                    }
                }
                return validatedPlugins.ToArray();

            } finally {
                // Unregister custom resolver.
                validationAppDomain = null;
            }
        }

        /// <summary>
        /// Checks whether a type has suitable FW version for us.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool ValidateType(string type)
        {
            try
            {
                // Assembly events.
                validationAppDomain = AppDomain.CurrentDomain;

                // Paths from where we can resolve any' assembly.
                var binPath = Assembly.GetExecutingAssembly().Location;

                // Executes validation within a different AppDomain in order to execute code before .NETFW internals are loaded into the app domain.
                using (var validAD = new TemporaryDomain())
                {
                    // Held so that the report and the log receive the same exception instance.
                    Exception validationX = null;
                    try
                    {
                        // Settings.
                        var searchDirs = GetSearchPaths(
                            Path.GetDirectoryName(binPath),
                            Path.Combine(Path.GetDirectoryName(binPath), "SourceLinks"));

                        // Validates the type.
                        return new AssemblyValidator(validAD.GetDomain(), type, searchDirs).IsValid;

                    }
                    catch (Exception ex)
                    {
                        validationX = ex;
                        ReportError("Exception occurred during type \"" + type + "\" validation.", binPath, validationX);
                        LinkUtilities.LogException(validationX, true);
                    }

                    // Reached only after the catch; a successful validation returns IsValid from
                    // inside the try.
                    return false;
                }
            }
            finally
            {
                // Unregister custom resolver.
                validationAppDomain = null;
            }
        }

        /// <summary>
        /// Set by ValidatePluginAssemblies and ValidateType for the length of their run and read by
        /// ReportError; being static, it is one value shared by every caller.
        /// </summary>
        static AppDomain validationAppDomain
        {
            get;
            set;
        }

        internal static void ReportError(string description, string assemblyPath, Exception x = null)
        {
            // Throwing and catching the PluginLoadException gives it a thrown state and stack
            // trace before it is handed to TraceException.
            CrossAppDomainDelegate d = delegate() {
                try {
                    throw new PluginLoadException(description, x, assemblyPath);
                } catch (PluginLoadException pluginX) {
                    LinkUtilities.TraceException(pluginX);
                }
            };

            // When the stored domain differs from the one running this call, the delegate is
            // marshalled to it with DoCallBack; otherwise it runs in place.
            if (validationAppDomain != null && validationAppDomain != AppDomain.CurrentDomain)
            {
                validationAppDomain.DoCallBack(new CrossAppDomainDelegate(d));
            }
            else
            {
                d();
            }
        }

        /// <summary>
        /// Validation AppDomain.
        /// </summary>
        class TemporaryDomain : IDisposable
        {
            /// <summary>
            /// Null after Dispose, so GetDomain then returns null as well.
            /// </summary>
            AppDomain _ad;
            public AppDomain GetDomain()
            {
                return _ad;
            }

            public TemporaryDomain(string name = null)
            {
                // ApplicationBase is this assembly's directory, so the new domain can locate this
                // assembly by its base path.
                var setup = new AppDomainSetup()
                {
                    ApplicationBase = Path.GetDirectoryName(typeof(TemporaryDomain).Assembly.Location)
                };
                if (name == null)
                {
                    // A fresh GUID gives each unnamed domain a unique friendly name.
                    name = Guid.NewGuid().ToString();
                }
                this._ad = AppDomain.CreateDomain(name, null, setup);
            }

            public void Dispose()
            {
                // Dispose a second time finds null and does nothing.
                if (GetDomain() != null)
                {
                    AppDomain.Unload(GetDomain());
                    this._ad = null;
                }
            }
        }

        [DebuggerDisplay("{DebugString}")]
        internal class PluginTypeInfo : MarshalByRefObject
        {
            /// <summary>
            /// Owning assembly record, assigned only by OwnerLinkBase.SetOwner when a
            /// PluginAssemblyInfo is constructed.
            /// </summary>
            PluginAssemblyInfo a;
            public PluginAssemblyInfo GetAssemblyInfo()
            {
                return a;
            }
            void SetAssemblyInfo(PluginAssemblyInfo value)
            {
                this.a = value;
            }

            string m;

            /// <summary>
            /// Gets the name of the type that initiated this object.
            /// </summary>
            public string GetTypeName()
            {
                return m;
            }
            void SetTypeName(string value)
            {
                m = value;
            }

            /// <summary>
            /// Filled from PluginName2.GetTypeGuid; nullable, so the debug string may show an empty
            /// second part.
            /// </summary>
            Guid? b;
            public Guid? GetModuleVersionId()
            {
                return b;
            }
            void SetModuleVersionId(Guid? value)
            {
                b = value;
            }

            string DebugString
            {
                get { return string.Format("{0}, {1}", GetTypeName(), GetModuleVersionId()); }
            }

            public PluginTypeInfo(Type type)
            {
                this.SetTypeName(type.FullName);
                // The Type itself is not stored; only its name and this id are kept, and
                // ResolveType looks the type up again by name.
                this.SetModuleVersionId(PluginName2.GetTypeGuid(type));
            }

            Type ResolveType()
            {
                try
                {
                    // Returns null without throwing when there is no owner or the assembly fails
                    // to load; throwOnError is true, so a missing type name throws and is caught
                    // below.
                    var a = this.GetAssemblyInfo()?.LoadAssembly()?.GetType(this.GetTypeName(), true);
                    return a;
                }
                catch (Exception x)
                {
                    LinkUtilities.LogException(x, true);
                    ReportError("An exception occurred during resolving of type: \"" + this.GetTypeName() + "\"", this.GetAssemblyInfo().GetPath(), x);
                }

                return null;
            }

            /// <summary>
            /// Used to properly resolve a type (An instance must be created with the type in a different AppDomain).
            /// </summary>
            /// <returns></returns>
            internal IPluginFactory CreatePluginFactory()
            {
                try
                {
                    var pft = ResolveType();
                    if (pft != null)
                    {
                        // Needs a public parameterless constructor; a type that does not implement
                        // IPluginFactory fails the cast, which is caught and reported, and null is
                        // returned.
                        return (IPluginFactory)Activator.CreateInstance(pft);
                    }
                }
                catch (Exception x)
                {
                    LinkUtilities.LogException(x, true);
                    ReportError("An exception occurred during creation of an instance of type: \"" + this.GetTypeName() + "\"", this.GetAssemblyInfo().GetPath(), x);
                }

                return null;
            }

            /// <summary>
            /// A nested class may call the private SetAssemblyInfo; PluginAssemblyInfo derives from
            /// this base to reach it through the protected SetOwner.
            /// </summary>
            internal class OwnerLinkBase : MarshalByRefObject
            {
                protected static void SetOwner(PluginTypeInfo B, PluginAssemblyInfo C)
                {
                    B.SetAssemblyInfo(C);
                }
            }
        }
        
        [DebuggerDisplay("{DebugString}")]
        internal class PluginAssemblyInfo : PluginTypeInfo.OwnerLinkBase
        {
            /// <summary>
            /// Cached by LoadAssembly; a failed load leaves it null, so the next call tries again.
            /// </summary>
            Assembly _assembly;

            /// <summary>
            /// Assembly's path to the assembly file.
            /// </summary>
            public string GetPath()
            {
                return path;
            }
            void SetPath(string value)
            {
                this.path = value;
            }
            string path;

            /// <summary>
            /// Types inside the Assembly that we're interested in.
            /// </summary>
            public PluginTypeInfo[] GetTypes()
            {
                return InterestingTypes;
            }
            void SetTypes(PluginTypeInfo[] value)
            {
                this.InterestingTypes = value;
            }
            PluginTypeInfo[] InterestingTypes;

            string DebugString
            {
                get
                {
                    // Shows the file name and type count, for example "Plugin.slp, 2", or "Empty"
                    // when no path is set.
                    var s1 = string.IsNullOrEmpty(this.GetPath()) ? "Empty" : Path.GetFileName(this.GetPath());
                    return string.Format("{0}, {1}", s1, (this.GetTypes() != null ? this.GetTypes().Length : 0));
                }
            }

            public PluginAssemblyInfo(string path, List<PluginTypeInfo> types)
            {
                this.SetPath(path);
                // ToArray copies the list, so later changes to the caller's list do not reach this
                // object; each entry is then given this object as its owner.
                this.SetTypes(types.ToArray());
                foreach (var item in this.GetTypes()) {
                    SetOwner(item, this);
                }
            }

            /// <summary>
            /// Provides a proper Assembly instance withouth the issue of assembly identity.
            /// </summary>
            internal Assembly LoadAssembly()
            {
                if (this._assembly == null) {
                    try
                    {
                        // LoadFrom loads from the stored path rather than by identity, so a
                        // dependency beside that file can be found in the load-from context.
                        this._assembly = Assembly.LoadFrom(this.GetPath());
                    }
                    catch (Exception ex)
                    {
                        LinkUtilities.LogException(ex, true);
                        ReportError("An exception occurred during loading of assembly: \"" + this.GetPath() + "\"", this.GetPath(), ex);
                    }
                }

                return this._assembly;
            }
        }
        
        /// <summary>
        /// Validation code that is executed in a different AppDomain in order to avoid eager loading of .NETFW-ViaAssemblyResolver-SpecificTypes.
        /// </summary>
        class AssemblyValidator : MarshalByRefObject
        {
            /// <summary>
            /// True once the assembly target is at or below maxVersion; the type-name path sets it
            /// to true at the start.
            /// </summary>
            bool targetSupported;

            /// <summary>
            /// Validation result.
            /// Default value is false.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    // Both flags start false in each constructor, so the result is false until a
                    // validation succeeds.
                    return this.targetSupported && this.validated;
                }
            }
            bool validated;

            string[] searchPaths;
            string assemblyPath;

            /// <summary>
            /// Result of validating an Assembly.
            /// </summary>
            internal PluginAssemblyInfo pluginAssembly;
            string testedType;

            /// <summary>
            /// Validated plugin factory type.
            /// </summary>
            internal PluginTypeInfo pluginType;
            Version maxVersion;

            /// <summary>
            /// Runs ValidateAssembly through Validate before returning; callers read pluginAssembly
            /// afterwards.
            /// </summary>
            public AssemblyValidator(AppDomain ad, Version maxVersion, string assemblyPath, params string[] searchPaths)
            {
                this.maxVersion = maxVersion;
                this.targetSupported = this.validated = false;
                this.assemblyPath = assemblyPath;
                this.searchPaths = searchPaths;

                // Validate is handed to the given domain's DoCallBack, so the validation is
                // finished when the constructor returns.
                ad.DoCallBack(new CrossAppDomainDelegate(this.Validate));
            }

            /// <summary>
            /// Type-name variant: maxVersion stays null because ValidateTypeName does not compare
            /// framework versions.
            /// </summary>
            public AssemblyValidator(AppDomain ad, string type, params string[] searchPaths)
            {
                this.targetSupported = this.validated = false;
                this.searchPaths = searchPaths;
                this.testedType = type;

                ad.DoCallBack(new CrossAppDomainDelegate(this.Validate));
            }

            /// <summary>
            /// Validates a type.
            /// </summary>
            /// <param name="a">Details: https://msdn.microsoft.com/en-us/library/w3f99sx1(v=vs.110).aspx .</param>
            void ValidateTypeName(string a)
            {
                // A type check does not test framework versions, so targetSupported is set true
                // and IsValid depends only on validated.
                this.targetSupported = true;
                this.validated = false;

                Type b = null;
                try
                {
                    // Do not use 'AssemblyQualifiedName', because a validated type comes from different AppDomain.
                    b = Type.GetType(a);
                    if (b != null)
                    {
                        // Creates an instance because .NETFW provider needs an instance in order to throw.
                        Activator.CreateInstance(b, true);
                        // Set only after the instance was created, so a type whose constructor
                        // throws stays invalid.
                        validated = true;

                        pluginType = new PluginTypeInfo(b);
                    }
                    else
                    {
                        ReportError("Unknown type: \"" + a + "\"", null);
                    }
                }
                catch (Exception x)
                {
                    // When AstHost.IsActive the message uses "(AST)" in place of the type name.
                    a = AstHost.IsActive ? "(AST)" : a;
                    // b is null when the lookup itself threw, so the reported path is null in that
                    // case.
                    ReportError("An exception occurred during validation of type: \"" + a + "\"", b?.Assembly.Location, x);
                }
            }

            void ValidateAssembly(string assemblyPath)
            {
                this.targetSupported = false;
                this.validated = false;

                try
                {
                    var assembly = Assembly.LoadFrom(assemblyPath);
                    var assembly_version = GetTargetFrameworkVersion(assembly);

                    // An assembly with no TargetFrameworkAttribute counts as supported; one
                    // targeting 4.6.1 under a ceiling of 4.7 passes, and one targeting 4.7.2
                    // fails.
                    this.targetSupported = assembly_version == null || assembly_version <= this.maxVersion;
                    if(this.targetSupported)
                    {
                        var types = new List<PluginTypeInfo>();
                        // GetTypes throws when some types cannot load; that exception reaches the
                        // catch below and rejects the whole assembly.
                        Type[] ts = assembly.GetTypes();
                        foreach (var type in ts)
                        {
                            // GetInterfaces lists each interface once, so a type is added at most
                            // once.
                            var interfaces = type.GetInterfaces();
                            foreach (var item in interfaces)
                            {
                                if (item.Equals(typeof(IPluginFactory)))
                                {
                                    types.Add(new PluginTypeInfo(type));
                                }
                            }
                        }
                        if (types.Count > 0)
                        {
                            this.validated = true;
                            this.pluginAssembly = new PluginAssemblyInfo(assemblyPath, types);
                        }
                        else
                        {
                            ReportError("Plugin assembly \"" + assemblyPath + "\" does not contain a type implementing IPluginFactory.", assemblyPath);
                        }
                    }
                    else
                    {
                        ReportError(string.Format("Plugin assembly \"{0}\" is targeting unsupported version \"{1}\" of .Net Framework.", assemblyPath, assembly_version), assemblyPath);
                    }
                }
                catch (Exception x)
                {
                    ReportError("An exception occurred during validation of plugin assembly: \"" + assemblyPath + "\"", assemblyPath, x);
                }
            }

            static Assembly LoadFromPaths(string assemblyName, params string[] paths)
            {
                // Only ".dll" files are probed; the first directory in order that holds the file
                // wins.
                var a = assemblyName + ".dll";
                foreach (var d in paths)
                {
                    var path = Path.Combine(d, a);
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFrom(path);
                    }
                }
                return null;
            }

            Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
            {
                Assembly assembly = null;
                var name = new AssemblyName(args.Name).Name;

                // Satellite resource requests get null, leaving the runtime to use its normal
                // fallback instead of probing for them here.
                if (name.EndsWith(".resources"))
                {
                    return null;
                }
                else
                {
                    // Try loading from the requesting assembly's directory.
                    var requestingAssemblyPath = args.RequestingAssembly?.Location;
                    if (requestingAssemblyPath != null)
                    {
                        requestingAssemblyPath = Path.GetDirectoryName(requestingAssemblyPath);
                        assembly = LoadFromPaths(name, requestingAssemblyPath);
                    }

                    // Try loading from the search paths.
                    if (assembly == null)
                    {
                        if (searchPaths != null && searchPaths.Length > 0)
                        {
                            assembly = LoadFromPaths(name, searchPaths);
                        }
                    }
                }

                return assembly;
            }

            void Validate()
            {
                var currentAD = AppDomain.CurrentDomain;
                // The handler stays attached while the validation methods load assemblies; both
                // methods catch their own exceptions, so the removal below is reached.
                currentAD.AssemblyResolve += this.OnAssemblyResolve;

                // Validates Assembly.
                if (string.IsNullOrEmpty(this.assemblyPath) == false)
                {
                    this.ValidateAssembly(this.assemblyPath);
                }

                // Validates Type.
                if (this.testedType != null)
                {
                    this.ValidateTypeName(this.testedType);
                }

                currentAD.AssemblyResolve -= this.OnAssemblyResolve;
            }
        }
        
        [DisplayName(".Net Framework Test")]
        [Category("DotNetFramework")]
        class DotNetFrameworkTest : SourceLinksInvoker.TestCase
        {
            public override void Run()
            {
                // The reference version is 4.0 when HwPackage.IDEVersion is 10 or lower, and 4.5
                // otherwise.
                var maxFWVersion = new Version(4, HwPackage.IDEVersion <= 10 ? 0 : 5);

                // Each line logs whether one source of the version reaches the reference.
                LogLine(string.Format("IDE's Target FW version >= Reference: {0}", PluginValidator.GetVsPackageFrameworkVersion() >= maxFWVersion), true);
                LogLine(string.Format("By symbols version >= Reference: {0}", PluginValidator.GetFrameworkFeatureVersion() >= maxFWVersion), true);
                LogLine(string.Format("Max found version >= Reference: {0}", PluginValidator.MaxFrameworkVersion >= maxFWVersion), true);
            }
        }
        
        [DisplayName("Equal Plugin Paths")]
        [Category("EqualPluginPaths")]
        class EqualPluginPathsTest : SourceLinksInvoker.TestCase
        {
            public override void Run()
            {
                var a = new List<string>();
                var paths = Directory.GetFiles(LinkUtilities.SourceLinksFolder, "*.slp");
                var ps = new List<string>();
                // Each plugin file is listed twice, so with checking on, validate rejects every
                // second copy and each path should appear once in the result.
                a.AddRange(paths);
                a.AddRange(paths);

                var testPassed = true;
                var validated = PluginValidator.ValidatePluginAssemblies(a.ToArray(), true);
                foreach (var p in validated)
                {
                    // Paths are compared after normalization, the same form the validate lambda
                    // uses to spot repeats.
                    var np = LinkUtilities.NormalizePath(p.GetPath(), true);
                    if (!ps.Contains(np))
                    {
                        ps.Add(np);
                    }
                    else
                    {
                        LogLine("Path \"" + p.GetPath() + "\" already in the list.", true);
                        // The test keeps going after a repeat so that every duplicate gets logged.
                        testPassed = false;
                    }
                }

                LogLine(string.Format("Test passed: {0}", testPassed), true);
            }
        }
        
        [Category("InstalledPlugins")]
        [DisplayName("Installed Plugins")]
        class InstalledPluginsTest : SourceLinksInvoker.TestCase
        {
            public override void Run()
            {
                var directory = LinkUtilities.SourceLinksFolder;
                var sb = new StringBuilder();
                var paths = Directory.GetFiles(directory, "*.slp");
                foreach (var p in paths)
                {
                    // A line break is added before every name except the first, giving one file
                    // name per line with no trailing newline.
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(Path.GetFileName(p));
                }
                LogLine(sb.ToString(), true);
            }
        }
    }
}
