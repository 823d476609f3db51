/*
 * Checks plugin assemblies and plugin type names before they are used. It works out which .NET
 * Framework version the machine supports from registry data, the Visual Studio shell assembly's
 * target and runtime feature probes, and caches the highest. Each assembly path is loaded through
 * an AssemblyValidator inside a TemporaryDomain, which is unloaded afterwards. Surviving
 * assemblies come back as PluginAssemblyInfo objects whose PluginTypeInfo entries can later load
 * the assembly and create IPluginFactory instances. Errors go through ReportError, which can
 * replay them in the AppDomain stored by SetDomain; LoadValidAssemblies and ValidateTypeName set
 * that domain and clear it again in a finally block.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;

#endregion

namespace DradaVia.SourceLinks
{
    static class PluginValidator
    {
        #region Public Methods

        public static Version MaxVersion(params Version[] versions)
        {
            // A null or empty argument list yields null rather than throwing, so callers must
            // handle a null result.
            if (versions == null || versions.Length == 0) {
                return null;
            }

            Version maxVersion = null;
            // Null entries are skipped, so the result is null only when every entry is null. For
            // example, (null, 4.5, 4.7.2) gives 4.7.2.
            foreach (Version current in versions) {
                if (current == null)
                    continue;

                // Version's less-than operator compares major, minor, build and revision in that
                // order, so 4.6.2 beats 4.6.
                if (maxVersion == null || maxVersion < current) {
                    maxVersion = current;
                }
            }

            return maxVersion;
        }

        /// <summary>
        /// Get minimum version of .Net FW on the machine.
        /// </summary>
        /// <returns>Returns null if detection fails. Otherwise returns the detected version.</returns>
        static Version GetMinimumVersionInstalled ( )
        {
            try {
                using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full")) {
                    if (ndpKey != null) {
                        // The Release value is absent on machines without a 4.5 or later full
                        // framework, and the method then returns null.
                        object oVersion = ndpKey.GetValue("Release", default (object));
                        if (oVersion != null) {
                            // The direct cast throws if Release is not stored as a DWORD. The
                            // outer catch logs that and returns null.
                            int nReleaseVersion = (int) oVersion;

                            // .NET Framework 4.7 and later service packs
                            if (nReleaseVersion >= 460798)
                                return new Version("4.7");

                            // .NET Framework 4.6.2   
                            if (nReleaseVersion >= 394802)
                                return new Version("4.6.2");

                            // .NET Framework 4.6.1   
                            if (nReleaseVersion >= 394254)
                                return new Version("4.6.1");

                            // .NET Framework 4.6   
                            if (nReleaseVersion >= 393295)
                                return new Version("4.6");

                            // .NET Framework 4.5.2   
                            if (nReleaseVersion >= 379893)
                                return new Version("4.5.2");

                            // .NET Framework 4.5.1   
                            if (nReleaseVersion >= 378675)
                                return new Version("4.5.1");

                            // .NET Framework 4.5  
                            if (nReleaseVersion >= 378389)
                                return new Version("4.5");
                        }

                        // A Release below every threshold, or a missing Release value, yields
                        // null.
                        return null;
                    }
                }
            } catch (Exception exc) {
                // The second argument to LogException is false here, unlike most other handlers in
                // this class, which pass true.
                SourceLinkUtil.LogException(exc, false);
            }

            return null;
        }

        public static Version TargetFrameworkVersion ( Assembly assembly )
        {
            if (assembly == null) {
                return null;
            }

            Version maxVersion = null;
            TargetFrameworkAttribute attribute = null;
            // The inherit flag is true, and each attribute found is parsed. The highest version
            // among them wins, and null means the assembly declares no target.
            foreach (object attr in assembly.GetCustomAttributes(typeof(TargetFrameworkAttribute), true)) {
                attribute = attr as TargetFrameworkAttribute;
                if (attribute != null) {
                    // FrameworkName's constructor throws on a malformed string. That exception is
                    // not caught here and reaches the caller.
                    var assemblyFrameworkName = new FrameworkName(attribute.FrameworkName);
                    if (maxVersion == null || assemblyFrameworkName.Version > maxVersion) {
                        maxVersion = assemblyFrameworkName.Version;
                    }
                }
            }
            return maxVersion;
        }

        public static Version VisualStudioTargetVersion()
        {
            // Reads the target framework of the assembly that defines the Visual Studio shell
            // Package type. The result is null if that assembly has no TargetFrameworkAttribute.
            return TargetFrameworkVersion(typeof(Microsoft.VisualStudio.Shell.Package).Assembly);
        }

        /// <summary>
        /// Returns the version obtained from environment symbols.
        /// </summary>
        public static Version RuntimeFeatureVersion ( )
        {
            // Starts from the running CLR version, so the result is never null. The feature probes
            // below can only raise it.
            Version minVersion = Environment.Version;

            try {
                // Form.DpiChanged - .Net FW 4.7
                if (typeof (System.Windows.Forms.Form).GetEvent("DpiChanged") != null) {
                    // This means at least .Net FW 4.7 is installed.
                    minVersion = MaxVersion(minVersion, new Version("4.7"));
                } else
                // Interpolated Strings - .Net FW 4.6
                if (Type.GetType("System.FormattableString", false) != null) {
                    // This means at least .Net FW 4.6 is installed.
                    minVersion = MaxVersion(minVersion, new Version("4.6"));
                } else
                if (Type.GetType("System.Reflection.ReflectionContext", false) != null) {
                    // This means at least .Net FW 4.5 is installed.
                    minVersion = MaxVersion(minVersion, new Version("4.5"));
                }
            } catch (Exception exc) {
                SourceLinkUtil.LogException(exc, false);
            }

            // For example, a CLR version of 4.0.30319 with DpiChanged present returns 4.7, because
            // 4.7 compares higher than 4.0.30319.
            return minVersion;
        }

        /// <summary>
        /// Holds the cached result of MaxFrameworkVersion. It is filled on first access and never
        /// reset.
        /// </summary>
        static Version m_version;
        /// <summary>
        /// Returns the latest found version or null if not found.
        /// </summary>
        public static Version MaxFrameworkVersion {
            get {
                // The cache is only checked for null. If all three sources returned null, the
                // detection would run again on every access.
                if (m_version != null)
                    return m_version;

                // Of the three sources, only RuntimeFeatureVersion always returns a value, so the
                // combined maximum is in practice never null.
                return m_version = PluginValidator.MaxVersion(GetMinimumVersionInstalled(), VisualStudioTargetVersion(), RuntimeFeatureVersion());
            }
        }

        /// <summary>
        /// Gets all paths to look for files.
        /// Paths specified by callers are included before the application base path,
        /// the relative search paths and the configured plugin paths.
        /// </summary>
        public static String[] GetSearchPaths(params String[] specialPaths)
        {
            // Order matters. AssemblyValidator's resolver tries these directories in sequence and
            // loads the first matching file.
            var paths = new List<String>();

            if (specialPaths != null && specialPaths.Length > 0) {
                // Entries passed in are added unchanged. Nulls and duplicates are not removed from
                // the list.
                paths.AddRange(specialPaths);
            }

            if (!String.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
                paths.Add(AppDomain.CurrentDomain.BaseDirectory);

            if (!String.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath)) {
                // String.Split keeps empty segments, so "a;;b" contributes three entries,
                // including an empty one.
                paths.AddRange(AppDomain.CurrentDomain.RelativeSearchPath.Split(new Char[] { ';' }));
            }
            String customPaths = SourceLinkUtil.PluginPaths();
            if (!String.IsNullOrEmpty(customPaths)) {
                // Plugin paths from SourceLinkUtil are split on semicolons in the same way and
                // come last, at the lowest priority.
                paths.AddRange(customPaths.Split(new Char [] { ';' }));
            }

            return paths.ToArray();
        }

        /// <summary>
        /// Checks if all assemblies are proper plugin assemblies and are targeting the correct .Net version
        /// to be used - determined by <see cref="MaxFrameworkVersion"/>.
        /// </summary>
        /// <param name="assemblies">List of assemblies to validate.</param>
        /// <param name="store">Flag to skip paths that were already validated.</param>
        /// <param name="paths">Paths to look for the assembly.</param>
        /// <returns>Array of <see cref="PluginAssemblyInfo"/>s corresponding to the input path list.
        /// <para><b>Invalid</b> assemblies return a <b>null</b> value for the corresponding entry.</para>
        /// </returns>
        static PluginAssemblyInfo[] VerifyPluginAssemblies(String[] assemblies, bool store, params String[] paths)
        {
            // A fresh AppDomain is created for this batch and unloaded when the using block ends,
            // after the result array has been built.
            using (TemporaryDomain domain = new TemporaryDomain()) {
                // The result array matches the input array index by index. Entries that are
                // rejected, skipped or never reached stay null.
                PluginAssemblyInfo[] verifiedAssemblies = new PluginAssemblyInfo[assemblies.Length];
                // Records the comparable form of each path already accepted. It is used only when
                // store is true.
                List<String> pluginPaths = new List<String>(assemblies.Length);

                String assemblyPath = null;

                // Accepts a path the first time its comparable form is seen. It rejects later
                // repeats and paths whose comparable form is null. For example, with store set,
                // ["a.slp", "a.slp"] gives one validated entry followed by null.
                Func<String, bool> addCanFilter = delegate(String p) {
                    if (!store) return true; // Nothing is filtered if storing is disabled.
                    String filePath = SourceLinkUtil.GetComparablePath(p, true);
                    if (filePath != null && !pluginPaths.Contains(filePath)) {
                        pluginPaths.Add(filePath);
                        return true;
                    }
                    return false;
                };

                try {
                    // Search paths and the framework limit are computed once per batch and shared
                    // by every validator in the loop.
                    String[] searchPaths = GetSearchPaths(paths);

                    Version minVersion = PluginValidator.MaxFrameworkVersion;

                    for (int i = 0; i < assemblies.Length; ++i) {
                        assemblyPath = assemblies[i];
                        if (addCanFilter(assemblyPath)) {
                            // The validator performs its work inside its constructor. assemblyInfo
                            // is null unless the assembly was compatible and contained at least
                            // one IPluginFactory type.
                            verifiedAssemblies [i] = new AssemblyValidator(
                                domain.Domain,
                                minVersion,
                                assemblyPath,
                                searchPaths
                            ).assemblyInfo;
                        } else {
                            verifiedAssemblies [i] = null;
                        }
                    }
                } catch (Exception exc) {
                    // assemblyPath holds the last path attempted, so the report names the entry
                    // being processed when the exception occurred. Later entries remain null.
                    if (assemblyPath != null)
                        PluginValidator.ReportError("Exception occurred during assembly validation.", assemblyPath, exc);
                    SourceLinkUtil.LogException(exc, true);
                }

                return verifiedAssemblies;
            }
        }

        /// <summary>
        /// Retrieves a list of valid <see cref="PluginAssemblyInfo"/> from the input file paths.
        /// </summary>
        /// <param name="pluginAssemblies">Array of the assemblies to check.</param>
        internal static PluginAssemblyInfo[] LoadValidAssemblies(String[] pluginAssemblies, bool avoidDuplicates = true)
        {
            try {
                // Stores the calling domain so that ReportError calls made during this operation
                // can route through it. The finally block clears it even if validation throws.
                SetDomain(AppDomain.CurrentDomain);

                // Attach only additional PATH that may not be necessary.
                String currentAssemblyPath = Assembly.GetExecutingAssembly().Location;
                // The directory of this executing assembly and its SourceLinks subfolder are
                // passed as special paths, so they are searched before the application base.
                PluginAssemblyInfo[] processors = VerifyPluginAssemblies(pluginAssemblies, avoidDuplicates,
                    Path.GetDirectoryName(currentAssemblyPath),
                    Path.Combine(Path.GetDirectoryName(currentAssemblyPath), "SourceLinks"));

                List<PluginAssemblyInfo> pluginAssemblyList = new List<PluginAssemblyInfo>();
                // Removes the null entries. The result keeps input order, with rejected paths and
                // duplicates dropped. For example, [a, a, b] with b invalid gives [info for a].
                foreach (PluginAssemblyInfo processor in processors) {
                    if (processor != null)
                        pluginAssemblyList.Add(processor);
                }

                return pluginAssemblyList.ToArray();
            } finally {
                SetDomain(null);
            }
        }

        /// <summary>
        /// Checks if a type string meets the expected requirements.
        /// </summary>
        public static bool ValidateTypeName(String type)
        {
            try {
                SetDomain(AppDomain.CurrentDomain);

                // Attach only additional PATH that may not be necessary.
                String currentAssemblyPath = Assembly.GetExecutingAssembly().Location;
                // A disposable domain is used here as well, so assemblies loaded while checking
                // the type are released when it is unloaded.
                using (TemporaryDomain disposableDomain = new TemporaryDomain()) {
                    try {
                        String[] searchPaths = PluginValidator.GetSearchPaths(
                            Path.GetDirectoryName(currentAssemblyPath),
                            Path.Combine(Path.GetDirectoryName(currentAssemblyPath), "SourceLinks")
                            );

                        // IsValid requires the type to resolve and to be instantiable. Any
                        // failure, including an exception in the constructor, makes this method
                        // return false.
                        return new AssemblyValidator(disposableDomain.Domain, type, searchPaths).IsValid;
                    } catch (Exception exc) {
                        // The executing assembly's path is used as the error location because the
                        // type's own assembly may not be known at this point.
                        PluginValidator.ReportError("Exception occurred during type \"" + type + "\" validation.", currentAssemblyPath, exc);
                        SourceLinkUtil.LogException(exc, true);
                    }

                    return false;
                }
            } finally {
                SetDomain(null);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// This static field is read by ReportError to decide where to raise errors. It is non-null
        /// only while LoadValidAssemblies or ValidateTypeName is running.
        /// </summary>
        static AppDomain s_appDomain;

        static AppDomain GetDomain()
        {
            return s_appDomain;
        }

        static void SetDomain(AppDomain domain)
        {
            s_appDomain = domain;
        }

        internal static void ReportError(String error, String location, Exception exc = null)
        {
            // There is a known issue that the Error list in Visual Studio cannot contain an item
            // associated with a task being created in a non-primary AppDomain.
            // See http://msdn.microsoft.com/en-us/library/bsc2ak47(v=vs.80).aspx
            // To bypass this fire the event from the primary AppDomain.
            var checkRethrowErrors = new CrossAppDomainDelegate(delegate {
                try {
                    // The exception is thrown and caught immediately, so it carries a stack trace
                    // before it is written to debug output. Nothing propagates to the caller.
                    throw new PluginLoadException(error, exc, location);
                } catch (PluginLoadException e) {
                    SourceLinkUtil.LogExceptionToDebugOutput(e);
                }
            });

            AppDomain appDomain = GetDomain();
            // The callback crosses into the stored domain only when one is set and differs from
            // the current domain. Otherwise the error is logged in place.
            if (appDomain != null && appDomain != AppDomain.CurrentDomain) {
                GetDomain().DoCallBack(checkRethrowErrors);
            } else {
                checkRethrowErrors.Invoke();
            }
        }
        #endregion

        #region Classes
        /// <summary>
        /// This class encapsulates AppDomain management of PluginValidator.
        /// Target is that each instance of this class creates a unique instance
        /// of assembly and it's represented by different AppDomain.
        /// </summary>
        private class TemporaryDomain : IDisposable
        {
            /// <summary>
            /// Null after Dispose. It is set in the constructor and cleared once the domain has
            /// been unloaded.
            /// </summary>
            AppDomain m_domain;

            public AppDomain Domain {
                get { return m_domain; }
                private set { m_domain = value; }
            }

            public TemporaryDomain(String name = null)
            {
                // Setup AppDomain.
                AppDomainSetup appDomainSetup = new AppDomainSetup();
                // The new domain's application base is the folder containing this assembly, so its
                // default probing finds this assembly and its neighbours.
                appDomainSetup.ApplicationBase = Path.GetDirectoryName(typeof(TemporaryDomain).Assembly.Location);

                if (name == null) {
                    // A new GUID serves as the default name, giving each temporary domain a
                    // distinct name.
                    name = Guid.NewGuid().ToString();
                }

                // No evidence is passed, so the new domain receives the default evidence of the
                // current one.
                Domain = AppDomain.CreateDomain(name, null, appDomainSetup);
            }

            public void Dispose()
            {
                // The null check makes repeated Dispose calls harmless, because only the first one
                // unloads the domain.
                if (Domain != null) {
                    AppDomain.Unload(Domain);
                    Domain = null;
                }
            }
        }

        [DebuggerDisplay("{DebugString}")]
        internal class PluginTypeInfo : MarshalByRefObject
        {
            PluginAssemblyInfo m_assemblyInfo;

            public PluginAssemblyInfo AssemblyInfo {
                get { return m_assemblyInfo; }
                private set { m_assemblyInfo = value; }
            }

            String m_name;

            public String TypeName {
                get { return m_name; }
                private set { m_name = value; }
            }

            /// <summary>
            /// Nullable because PluginName2.GetTypeGuid may return null for a type.
            /// </summary>
            Guid? m_guid;

            public Guid? TypeGuid {
                get { return m_guid; }
                private set { m_guid = value; }
            }

            String DebugString {
                get { return String.Format("{0}, {1}", TypeName, TypeGuid); }
            }

            public PluginTypeInfo(Type type)
            {
                // Only the name and GUID are captured here. The owning assembly is attached later
                // by the PluginAssemblyInfo constructor.
                TypeName = type.FullName;
                TypeGuid = PluginName2.GetTypeGuid(type);
            }

            Type ResolveType()
            {
                try {
                    // Returns null when no assembly is attached or the assembly failed to load.
                    // GetType with throwOnError true turns a missing type into an exception, which
                    // is reported below.
                    return AssemblyInfo?.LoadAssembly()?.GetType(TypeName, true);
                } catch (Exception exc) {
                    SourceLinkUtil.LogException(exc, true);
                    PluginValidator.ReportError("An exception occurred during resolving of type: \"" + TypeName + "\"", AssemblyInfo.AssemblyPath, exc);
                }

                return null;
            }

            internal IPluginFactory CreatePluginFactory()
            {
                try {
                    Type type = ResolveType();
                    if (type != null) {
                        // Activator.CreateInstance needs a public parameterless constructor. A
                        // type that does not implement IPluginFactory makes the cast throw, and
                        // that is reported as well.
                        return (IPluginFactory)Activator.CreateInstance(type);
                    }
                } catch (Exception exc) {
                    SourceLinkUtil.LogException(exc, true);
                    PluginValidator.ReportError("An exception occurred during creation of an instance of type: \"" + TypeName + "\"", AssemblyInfo.AssemblyPath, exc);
                }

                return null;
            }

            /// <summary>
            /// Being nested inside PluginTypeInfo gives this base class access to the private
            /// AssemblyInfo setter. Derived classes use that access through AttachAssembly.
            /// </summary>
            internal class PluginTypeInfoBase : MarshalByRefObject
            {
                protected static void AttachAssembly(PluginTypeInfo typeInfo, PluginAssemblyInfo assemblyInfo)
                {
                    typeInfo.AssemblyInfo = assemblyInfo;
                }
            }
        }

        [DebuggerDisplay("{DebugString}")]
        internal class PluginAssemblyInfo : PluginTypeInfo.PluginTypeInfoBase
        {
            /// <summary>
            /// The loaded assembly is cached once LoadAssembly succeeds. It stays null after a
            /// failure, so the next call tries to load it again.
            /// </summary>
            Assembly m_assembly;
            String m_path;

            public String AssemblyPath {
                get { return m_path; }
                private set { m_path = value; }
            }

            PluginTypeInfo[] m_types;

            public PluginTypeInfo[] Types {
                get { return m_types; }
                private set { m_types = value; }
            }

            String DebugString {
                get {
                    String fileName = String.IsNullOrEmpty(AssemblyPath) ? "Empty" : Path.GetFileName(AssemblyPath);
                    return String.Format("{0}, {1}", fileName, Types != null ? Types.Length : 0);
                }
            }

            public PluginAssemblyInfo(String path, List<PluginTypeInfo> types)
            {
                AssemblyPath = path;
                // The list is copied to an array, so later changes to the caller's list do not
                // affect Types. A null list throws here.
                Types = types.ToArray();

                // Update the reference of the type.
                foreach (var type in Types) {
                    // Gives each type a back reference to this assembly, which ResolveType needs
                    // to load it.
                    AttachAssembly(type, this);
                }
            }

            internal Assembly LoadAssembly()
            {
                if (m_assembly == null) {
                    try {
                        // Uses the load-from context in the domain where this method runs, not the
                        // temporary validation domain.
                        m_assembly = Assembly.LoadFrom(AssemblyPath);
                    } catch (Exception exc) {
                        SourceLinkUtil.LogException(exc, true);
                        PluginValidator.ReportError("An exception occurred during loading of assembly: \"" + AssemblyPath + "\"", AssemblyPath, exc);
                    }
                }

                return m_assembly;
            }
        }

        /// <summary>
        /// Helper class that <b>validates</b> a plugin assembly or a plugin type
        /// inside the AppDomain provided in the constructor.
        /// </summary>
        private class AssemblyValidator : MarshalByRefObject
        {
            #region Member Variables
            /// <summary>
            /// Both flags must be true for IsValid. Each validation run resets them before setting
            /// them again.
            /// </summary>
            bool m_compatible;
            bool m_validationResult;

            String[] m_searchPaths;

            String m_assemblyPath;

            /// <summary>
            /// Set only when assembly validation finds at least one plugin type. It is read by
            /// VerifyPluginAssemblies right after construction.
            /// </summary>
            internal PluginAssemblyInfo assemblyInfo;

            /// <summary>
            /// Stores the type passed in the constructor.
            /// </summary>
            String m_validatedTypeString;

            /// <summary>
            /// Set only when type validation succeeds. It is never read within this class.
            /// </summary>
            internal PluginTypeInfo typeInfo;

            /// <summary>
            /// The upper bound on an assembly's target framework. An assembly is compatible when
            /// its target is at or below this value.
            /// </summary>
            Version m_minVersion;
            #endregion

            #region Public API
            /// <summary>
            /// Constructor from assembly path. Validates the assembly against the given
            /// maximum supported .Net Framework version.
            /// </summary>
            public AssemblyValidator(AppDomain appDomain, Version minVersion, String assemblyPath, params String[] searchPaths)
            {
                // All fields are set before DoCallBack, because RunValidation reads them when it
                // runs.
                m_minVersion = minVersion;
                m_compatible = m_validationResult = false;
                m_assemblyPath = assemblyPath;
                m_searchPaths = searchPaths;

                // Invokes the validation in the correct AppDomain context.
                appDomain.DoCallBack(RunValidation);
            }

            /// <summary>
            /// Constructor from type string. Given the type is not serializable
            /// we transfer it's string representation and use it in the verification process.
            /// </summary>
            public AssemblyValidator(AppDomain appDomain, String validatedType, params String[] searchPaths)
            {
                // m_assemblyPath stays null in this constructor, so RunValidation performs only
                // the type check.
                m_compatible = m_validationResult = false;
                m_searchPaths = searchPaths;
                m_validatedTypeString = validatedType;

                // Invokes the validation in the correct AppDomain context.
                appDomain.DoCallBack(RunValidation);
            }

            public bool IsValid {
                get { return m_compatible && m_validationResult; }
            }
            #endregion

            #region Loader Methods

            /// <summary>
            /// Checks if type is valid and can be used as a valid plugin type.
            /// </summary>
            void CheckTypeValidity(String typeString)
            {
                // Type checks have no framework restriction, so compatibility is set to true and
                // only the validation result decides.
                m_compatible = true;
                m_validationResult = false;

                Type type = null;
                try {
                    // Type.GetType without an assembly-qualified name searches only the calling
                    // assembly and mscorlib. It returns null rather than throwing when the type is
                    // not found.
                    type = Type.GetType(typeString);
                    if (type != null) {
                        // Test instantiation to make sure type is usable.
                        Activator.CreateInstance(type, true);
                        m_validationResult = true;
                        typeInfo = new PluginTypeInfo(type);
                    } else {
                        PluginValidator.ReportError("Unknown type: \"" + typeString + "\"", null, null);
                    }
                } catch (Exception exc) {
                    // When SourceLinkManager.IsAstEnabled is true, the reported message shows
                    // "(AST)" in place of the type string.
                    typeString = SourceLinkManager.IsAstEnabled() ? "(AST)" : typeString;
                    PluginValidator.ReportError("An exception occurred during validation of type: \"" + typeString + "\"", type != null ? type.Assembly.Location : null, exc);
                }
            }

            /// <summary>
            /// Checks if the assembly is valid and contains at least one plugin type.
            /// </summary>
            void CheckValidity(String assemblyPath)
            {
                m_compatible = false;
                m_validationResult = false;
                try {
                    Assembly assembly = Assembly.LoadFrom(assemblyPath);
                    Version version = PluginValidator.TargetFrameworkVersion(assembly);
                    // An assembly with no TargetFrameworkAttribute is accepted. For example, a
                    // 4.6.1 target passes under 4.7, and a 4.8 target is rejected.
                    m_compatible = (version == null || version <= m_minVersion);

                    if (m_compatible) {
                        List<PluginTypeInfo> types = new List<PluginTypeInfo>();

                        // GetTypes throws ReflectionTypeLoadException if any type fails to load.
                        // That rejects the whole assembly through the catch below.
                        foreach (Type type in assembly.GetTypes()) {
                            foreach (Type interfc in type.GetInterfaces()) {
                                // Any type that lists IPluginFactory among its interfaces matches,
                                // including abstract classes and interfaces derived from it.
                                if (interfc.Equals(typeof(IPluginFactory))) {
                                    // Found type implementing IPluginFactory
                                    types.Add(new PluginTypeInfo(type));
                                }
                            }
                        }

                        if (types.Count > 0) {
                            // Found at least one type.
                            m_validationResult = true;
                            assemblyInfo = new PluginAssemblyInfo(assemblyPath, types);
                        } else {
                            PluginValidator.ReportError("Plugin assembly \"" + assemblyPath + "\" does not contain a type implementing IPluginFactory.", assemblyPath, null);
                        }
                    } else {
                        PluginValidator.ReportError(
                            String.Format(
                                "Plugin assembly \"{0}\" is targeting unsupported version \"{1}\" of .Net Framework.",
                                assemblyPath, version),
                            assemblyPath, null);
                    }
                } catch (Exception exc) {
                    PluginValidator.ReportError("An exception occurred during validation of plugin assembly: \"" + assemblyPath + "\"", assemblyPath, exc);
                }
            }

            static Assembly LoadAssemblyFromPath(String name, params String[] paths)
            {
                // The file name is the simple assembly name plus ".dll", so only DLL files can be
                // found. Other extensions are never tried.
                String assemblyName = name + ".dll";
                // Paths are tried in order and the first existing file wins. An empty entry
                // resolves relative to the current directory.
                foreach (String path in paths) {
                    String searchPath = Path.Combine(path, assemblyName);
                    if (File.Exists(searchPath)) {
                        return Assembly.LoadFrom(searchPath);
                    }
                }

                return null;
            }

            Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                Assembly loadedAssembly = null;

                string assemblyName = new AssemblyName(args.Name).Name;
                if (assemblyName.EndsWith(".resources")) {
                    // This occurs only if specific language is needed... we don't support .resources for now.
                    return null;
                }

                // Check the assembly doing the loading has the same directory.
                var requestingAssemblyPath = args.RequestingAssembly?.Location;
                // The requesting assembly's own folder is tried first, then the shared search
                // paths. A dynamic assembly may have an empty Location, which
                // Path.GetDirectoryName handles.
                if (requestingAssemblyPath != null) {
                    String path = Path.GetDirectoryName(requestingAssemblyPath);
                    loadedAssembly = LoadAssemblyFromPath(assemblyName, path);
                }

                if (loadedAssembly == null && m_searchPaths != null && m_searchPaths.Length > 0) {
                    loadedAssembly = LoadAssemblyFromPath(assemblyName, m_searchPaths);
                }

                return loadedAssembly;
            }

            void RunValidation()
            {
                AppDomain domain = AppDomain.CurrentDomain;
                // The resolver is attached only while validation runs, so dependencies of the
                // validated assembly can be found in the search paths.
                domain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                if (!String.IsNullOrEmpty(m_assemblyPath)) {
                    CheckValidity(m_assemblyPath);
                }

                if (m_validatedTypeString != null) {
                    CheckTypeValidity(m_validatedTypeString);
                }

                // A new delegate for the same instance and method compares equal to the one added,
                // so this removes the earlier subscription.
                domain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
            #endregion
        }
        #endregion

        #region Tests
#pragma warning disable 1591
        /// <summary>
        /// Packages all data to be provided for the .Net Framework tests.
        /// </summary>
        [DisplayName(".Net Framework Test")]
        [Category("DotNetFramework")]
        private class DotNetFrameworkTest : SourceLinksInvoker.TestBase
        {
            public override void Run()
            {
                // The reference version is 4.0 when HwPackage.IDEVersion is 10 or lower, and 4.5
                // otherwise.
                Version min = new Version(4, HwPackage.IDEVersion <= 10 ? 0 : 5);

                // If a detected version is null, the comparison evaluates to False instead of
                // throwing, because Version.CompareTo treats null as smaller.
                LogLine(String.Format("IDE's Target FW version >= Reference: {0}",                        PluginValidator.VisualStudioTargetVersion() >= min), true);
                LogLine(String.Format("By symbols version >= Reference: {0}",                             PluginValidator.RuntimeFeatureVersion() >= min), true);
                LogLine(String.Format("Max found version >= Reference: {0}",                              PluginValidator.MaxFrameworkVersion            >= min), true);
            }
        }

        /// <summary>
        /// Checks that equal plugin paths are loaded only once.
        /// </summary>
        [DisplayName("Equal Plugin Paths")]
        [Category("EqualPluginPaths")]
        private class EqualPluginPathsTest : SourceLinksInvoker.TestBase
        {
            public override void Run()
            {
                List<String> mainPaths = new List<String>();
                // Directory.GetFiles throws if SourceLinksFolder does not exist. This test does
                // not catch that.
                String[] slpFiles = Directory.GetFiles(SourceLinkUtil.SourceLinksFolder, "*.slp");
                List<String> loadedPaths = new List<String>();

                mainPaths.AddRange(slpFiles);
                // Each file is added twice on purpose, so the duplicate filter in
                // VerifyPluginAssemblies is exercised.
                mainPaths.AddRange(slpFiles);

                bool passes = true;

                // The default avoidDuplicates of true is used, so each comparable path should
                // appear at most once in the results.
                foreach (var assembly in PluginValidator.LoadValidAssemblies(mainPaths.ToArray())) {
                    String sanitazedPath = SourceLinkUtil.GetComparablePath(assembly.AssemblyPath, true);

                    // The test compares normalized paths, so two spellings of the same file also
                    // count as duplicates.
                    if (loadedPaths.Contains(sanitazedPath) == false) {
                        loadedPaths.Add(sanitazedPath);
                    } else {
                        LogLine("Path \"" + assembly.AssemblyPath + "\" already in the list.", true);
                        passes = false;
                    }
                }

                LogLine(String.Format("Test passed: {0}", passes), true);
            }
        }

        /// <summary>
        /// Lists the installed plugin files.
        /// </summary>
        [DisplayName("Installed Plugins")]
        [Category("InstalledPlugins")]
        private class InstalledPluginsTest : SourceLinksInvoker.TestBase
        {
            public override void Run()
            {
                String basePath = SourceLinkUtil.SourceLinksFolder;
                StringBuilder paths = new StringBuilder();
                // File names are joined with line breaks between them, with no trailing break
                // after the last one. An empty folder logs an empty string.
                foreach (var file in Directory.GetFiles(basePath, "*.slp")) {
                    if (paths.Length > 0) {
                        paths.AppendLine();
                    }
                    paths.Append(Path.GetFileName(file));
                }
                LogLine(paths.ToString(), true);
            }
        }
#pragma warning restore 1591
        #endregion
    }
}
