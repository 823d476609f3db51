/*
 * Resolves services exported through MEF inside the Visual Studio process and caches them by
 * interface type. TryGetMEFService can first check the host process's major file version against a
 * range. It then looks in the shared static cache under a lock, asks the IDE component model, and
 * falls back to scanning loaded assemblies for an exported class it builds itself. Only non-null
 * results are cached, so a failed lookup is retried on the next call. Defining DEBUG here keeps
 * the Debug.Assert calls compiled into this file.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.ComponentModelHost;

namespace DradaVia.VisualAssist.Interop
{
    internal class Services
    {
        /// <summary>
        /// Major version of the host executable, read once on first use; 0 means it has not been
        /// read yet.
        /// </summary>
        static int ideVersion = 0;

        /// <summary>
        /// Keyed by the requested interface type. It is only touched inside the lock in
        /// TryGetMEFService, and it never stores null.
        /// </summary>
        static Dictionary<Type, object> serviceCache = new Dictionary<Type, object>();

        /// <summary>
        /// Fallback lookup that walks every loaded assembly. It takes the first non-abstract class
        /// that can be assigned to TInterface and carries an Export for that contract. It builds
        /// the class with its parameterless constructor and fills its imports from the IDE
        /// composition service. Returns null when nothing matches or every matching class fails to
        /// build.
        /// </summary>
        private static TInterface ResolveExportUsingReflection<TInterface>() where TInterface : class
        {
            Type itype = typeof(TInterface);

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != null)
                {
                    Type[] types = null;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException loadException)
                    {
                        // Types holds the classes that did load, with null in place of those that
                        // failed, which is why each entry is null-checked below.
                        types = loadException.Types;
                    }

                    if (types != null)
                    {
                        foreach (Type type in types)
                        {
                            if (type != null)
                            {
                                if (type.IsAbstract == false
                                        && itype.IsAssignableFrom(type) == true)
                                {
                                    object[] attributes = type.GetCustomAttributes(typeof(ExportAttribute), false);

                                    if (attributes != null
                                            && attributes.Length != 0)
                                    {
                                        foreach (object attr in attributes)
                                        {
                                            ExportAttribute exportAttr = attr as ExportAttribute;

                                            if (exportAttr != null)
                                            {
                                                Type contractType = exportAttr.ContractType;

                                                // An Export with no contract type is treated as
                                                // exporting TInterface itself; for example, a bare
                                                // [Export] on class Foo : IBar matches a request for
                                                // IBar.
                                                if (contractType == null)
                                                {
                                                    contractType = itype;
                                                }

                                                if (contractType == itype)
                                                {
                                                    // If building the instance or filling its imports
                                                    // throws, the code asserts and moves on to the next
                                                    // attribute or type instead of giving up.
                                                    try
                                                    {
                                                        object instance = Activator.CreateInstance(type);

                                                        if (instance != null)
                                                        {
                                                            Microsoft.VisualStudio.Shell.ServiceProvider globalProvider =
                                                                Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider;

                                                            if (globalProvider != null)
                                                            {
                                                                object service = globalProvider.GetService(typeof(SComponentModel));

                                                                if (service != null)
                                                                {
                                                                    IComponentModel componentModel = (IComponentModel)service;

                                                                    if (componentModel != null
                                                                        && componentModel.DefaultCompositionService != null)
                                                                    {
                                                                        AttributedModelServices.SatisfyImportsOnce(
                                                                            componentModel.DefaultCompositionService, instance);
                                                                    }
                                                                }
                                                            }

                                                            // The instance is returned even when no composition
                                                            // service was found, so its imports may be left
                                                            // unfilled.
                                                            return (TInterface)instance;
                                                        }
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        Debug.Assert(false, exception.ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the bool as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private static bool TryResolveExportUsingReflection<TInterface>(out TInterface out_obj) where TInterface : class
        {
            out_obj = ResolveExportUsingReflection<TInterface>();
            return (out_obj != null);
        }

        /// <summary>
        /// Primary lookup: asks the IDE's IComponentModel for the export. It returns false with a
        /// null result when the provider or component model is missing, when no service is found,
        /// or when an exception is raised.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private static bool TryResolveExport<TInterface>(out TInterface out_obj) where TInterface : class
        {
            try
            {
                Microsoft.VisualStudio.Shell.ServiceProvider globalProvider =
                    Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider;

                if (globalProvider != null)
                {
                    object service = globalProvider.GetService(typeof(SComponentModel));

                    if (service != null)
                    {
                        IComponentModel componentModel = (IComponentModel)service;

                        if (componentModel != null)
                        {
                            out_obj = componentModel.GetService<TInterface>();
                            return (out_obj != null);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.Assert(false, exception.ToString());
            }

            out_obj = null;
            return false;
        }

        // the core MEF service to retrieve the interface with optional version checking
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool TryGetMEFService<TInterface>(out TInterface out_svc, int minIDEVersion, int maxIDEVersion) where TInterface : class
        {
            // A minimum of 0 or less skips the version check entirely; the one-argument overload
            // relies on this.
            if (minIDEVersion > 0)
            {
                if (ideVersion == 0)
                {
                    Process process = Process.GetCurrentProcess();
                    // The major part of the host's file version; for example, a host version of
                    // 17.x gives 17.
                    ideVersion = process.MainModule.FileVersionInfo.FileMajorPart;
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }

                // With a range of 15 to 16 and a host version of 17, this returns false before the
                // cache is consulted.
                if (ideVersion < minIDEVersion || ideVersion > maxIDEVersion)
                {
                    out_svc = null;
                    return false;
                }
            }

            Type svcType = typeof(TInterface);

            bool importFailed = false;
            out_svc = null;

            lock (serviceCache)
            {
                try
                {
                    object cached = null;
                    // A cache hit returns at once without resolving the service again.
                    if (serviceCache.TryGetValue(svcType, out cached)
                        && cached != null)
                    {
                        out_svc = (TInterface)cached;
                        return true;
                    }

                    // The reflection scan runs only when the component model gives nothing. Both
                    // helpers return true only with a non-null result, so the stored value is
                    // never null.
                    if (TryResolveExport<TInterface>(out out_svc)
                            || TryResolveExportUsingReflection<TInterface>(out out_svc))
                    {
                        serviceCache[svcType] = out_svc;
                        return (out_svc != null);
                    }
                }
                catch (Exception exception)
                {
                    importFailed = true;
                    Debug.Assert(false, exception.ToString());
                }

                // Reached when both lookups came up empty or an exception was raised. The
                // assertion fires only in the exception case, so a plain miss returns false
                // without an assertion.
                string typeName = typeof(TInterface).Name;
                string message = string.Concat("ResolveMEFService failed to import MEF component: ", typeName);
                Debug.Assert(!importFailed, message);
            }

            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool TryGetMEFService<TInterface>(out TInterface out_svc, int minIDEVersion) where TInterface : class
        {
            // Minimum version only, with no upper limit.
            return TryGetMEFService<TInterface>(out out_svc, minIDEVersion, int.MaxValue);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool TryGetMEFService<TInterface>(out TInterface out_svc) where TInterface : class
        {
            // Skips the version check entirely.
            return TryGetMEFService<TInterface>(out out_svc, 0, int.MaxValue);
        }
    }
}
