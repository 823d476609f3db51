/*
 * Visual Studio async package that loads in the background, does one-time process-wide setup, and
 * tracks solution open and close. The setup covers AstHost options, the current solution key, an
 * assembly-resolve hook and the IDE major version. InitializeAsync is the normal path.
 * EnsureInitialized runs the same setup synchronously on the UI thread for callers that arrive
 * before the package has loaded. Static fields hold the shared state: the initialized flag, the
 * cached IDE version, the solution service, and a weak reference to the live package, which
 * RunOnUIThread uses to pick a JoinableTaskFactory. Dispose unsubscribes from solution events,
 * shuts AstHost down and removes the resolve hook.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.PlatformUI;
using Microsoft.VisualStudio.Threading;
using System;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using VaManagedComLib;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Background loading means InitializeAsync may start off the UI thread, which is why the steps
    /// below switch to the main thread before touching UI-bound services.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad("{8B382828-6202-11d1-8870-0000F87579D2}", PackageAutoLoadFlags.BackgroundLoad)]
    [Guid("99A217B3-7A46-4FEF-9C4D-9359EFB0C703")]
    public sealed class HwPackage : AsyncPackage, IVsSolutionEvents
    {
        /// <summary>
        /// Held weakly so this static field does not keep a disposed package alive. Dispose clears
        /// it only when it still points at the instance being disposed.
        /// </summary>
        private static WeakReference instanceRef = null;
        /// <summary>
        /// Set only as the last step of InitializePkg. If an earlier step throws, it stays false
        /// and the next entry point repeats the setup.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// -1 means not yet read from DTE. A DTE version of "17.0" is stored as 17.
        /// </summary>
        private static int ideVersion = -1;

        /// <summary>
        /// The returned service is discarded, so the call matters only for the side effects of
        /// looking the service up on the main thread.
        /// </summary>
        private async System.Threading.Tasks.Task LoadServiceAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(default(CancellationToken));
            GetService(typeof(SVaGlobalService));

            return;
        }

        private static IVsSolution vsSolutionService;
        /// <summary>
        /// Null while not subscribed. Holds the cookie from AdviseSolutionEvents, which is needed
        /// later to unsubscribe.
        /// </summary>
        private uint? solutionEventsCookie;

        /// <summary>
        /// Must run on the UI thread.
        /// </summary>
        private static void InitializePkg()
        {
            ThreadHelper.ThrowIfNotOnUIThread("InitializePkg");
            AstHost.Initialize();
            SolutionKey.UpdateCurrent();
            // Registered here so later loads of dependent assemblies can be found next to this
            // package or in its search paths.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
            StaticInitDTEVersion();
            initialized = true;
        }

        /// <summary>
        /// The remaining steps depend on the base package having initialized and on the global
        /// service having been requested.
        /// </summary>
        protected override async System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            VaWPFTheming.ThemeContext.EnsureAssemblyLoaded();

            await base.InitializeAsync(cancellationToken, progress);

            await JoinableTaskFactory.RunAsync(LoadServiceAsync);

            // Skipped if EnsureInitialized already ran InitializeSync.
            if (!(initialized)) {
                AstHost.EnsureLoaded();
                HwOptions options = HwOptions.SavedInRegistryAndXML;
                // Passes this package as the owner, whereas InitializeSync passes null.
                AstHost.SetOptions(this, options);

                await JoinableTaskFactory.SwitchToMainThreadAsync(default(CancellationToken));
                InitializePkg();
                // When nothing has been saved yet, the freshly built options are written out once
                // so later loads find stored values.
                if (options.saveState == SaveState.Uninitialized) {
                    options.SaveToRegistryAndXML(true);
                }
            }

            // The static reference is replaced on the main thread. RunOnUIThread reads it from
            // other threads to choose this package's task factory.
            if ((instanceRef == null) || (!(instanceRef.Target == this)))
            {
                if (!(Microsoft.VisualStudio.Shell.ThreadHelper.CheckAccess()))
                {
                    await JoinableTaskFactory.SwitchToMainThreadAsync(default(CancellationToken));
                }
                instanceRef = new WeakReference(this);
            }

            // Guards against subscribing twice if initialization runs again on the same instance.
            if (!(solutionEventsCookie.HasValue))
            {
                if (!(Microsoft.VisualStudio.Shell.ThreadHelper.CheckAccess()))
                {
                    await JoinableTaskFactory.SwitchToMainThreadAsync(default(CancellationToken));
                }
                ConnectSolutionEvents();
            }
        }

        /// <summary>
        /// Synchronous counterpart of the setup block in InitializeAsync. It is reached through
        /// EnsureInitialized, which runs it via RunOnUIThread.
        /// </summary>
        private static void InitializeSync()
        {
            ThreadHelper.ThrowIfNotOnUIThread("InitializeSync");
            AstHost.EnsureLoaded();
            HwOptions options = HwOptions.SavedInRegistryAndXML;
            AstHost.SetOptions(null, options);
            InitializePkg();
            if (options.saveState == SaveState.Uninitialized)
            {
                options.SaveToRegistryAndXML(true);
            }
        }

        private void ConnectSolutionEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread("ConnectSolutionEvents");

            if (solutionEventsCookie.HasValue)
            {
                return;
            }

            // Stored in the static property so DisconnectSolutionEvents and other callers see the
            // same service.
            VsSolutionService = this.GetService(typeof(SVsSolution)) as IVsSolution;
            // A zero result (S_OK) means the subscription succeeded. On failure the cookie stays
            // null, so a later call tries again.
            if ((VsSolutionService != null) && (VsSolutionService.AdviseSolutionEvents(this, out uint cookie) == 0))
            {
                solutionEventsCookie = new uint?(cookie);
            }
        }

        private void DisconnectSolutionEvents()
        {
            if ((solutionEventsCookie == null) || (VsSolutionService == null))
            {
                return;
            }
            // JoinableTaskFactory.Run blocks until the unsubscribe finishes on the main thread,
            // because Dispose itself is synchronous.
            JoinableTaskFactory.Run(UnadviseSolutionEventsAsync);
        }

        private async System.Threading.Tasks.Task UnadviseSolutionEventsAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(default(CancellationToken));
            // Checked again after the thread switch, since the state may have changed while
            // waiting.
            if ((solutionEventsCookie != null) && (VsSolutionService != null))
            {
                VsSolutionService.UnadviseSolutionEvents(solutionEventsCookie.Value);
                solutionEventsCookie = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisconnectSolutionEvents();
            }

            base.Dispose(disposing);

            // Called whether or not disposing is true, unlike the event disconnect above.
            AstHost.Shutdown(disposing);

            // A new delegate for the same static method compares equal to the one added in
            // InitializePkg, so this removes that handler.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ResolveAssembly);

            if ((disposing) && (instanceRef != null) && (instanceRef.Target == this))
            {
                instanceRef = null;
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Look in the directory of this assembly.
            string assemblyPath = System.IO.Path.Combine(path, assemblyName.Name + @".dll");
            if (System.IO.File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            // Look in the SourceLinks subfolder.
            assemblyPath = System.IO.Path.Combine(path, @"SourceLinks", assemblyName.Name + ".dll");
            if (System.IO.File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            foreach (string tryThisPath in PluginValidator.GetSearchPaths(new string[0]))
            {
                assemblyPath = System.IO.Path.Combine(tryThisPath, assemblyName.Name + @".dll");
                if (System.IO.File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }
            }
            return null;
        }

        /// <summary>
        /// If DTE is not available, ideVersion stays -1 and the next call tries again.
        /// </summary>
        private static void StaticInitDTEVersion()
        {
            ThreadHelper.ThrowIfNotOnUIThread("StaticInitDTEVersion");

            if (ideVersion == -1)
            {
                if (GetGlobalService(typeof(DTE)) is DTE dte)
                {
                    // Takes the text before the first dot, so "16.11" becomes 16. int.Parse throws
                    // if that part is not numeric.
                    ideVersion = int.Parse(dte.Version.Split('.')[0]);
                }
            }
        }

        /// <summary>
        /// Safe to read from any thread, since a first read is marshalled to the UI thread. It can
        /// still return -1 when DTE is unavailable.
        /// </summary>
        public static int IDEVersion
        {
            get
            {
                if (ideVersion == -1)
                {
                    RunOnUIThread(StaticInitDTEVersion);
                }
                return ideVersion;
            }
        }

        /// <summary>
        /// Runs the action inline on the UI thread. Otherwise it blocks the caller until the action
        /// has run on the main thread.
        /// </summary>
        internal static void RunOnUIThread(System.Action action)
        {
            if (Microsoft.VisualStudio.Shell.ThreadHelper.CheckAccess())
            {
                action?.Invoke();
            }
            else
            {
                JoinableTaskFactory jtf = Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory;
                // Prefers the live package's factory while the package is not zombied, and falls
                // back to the global ThreadHelper factory.
                HwPackage package = instanceRef?.Target as HwPackage;
                if ((package != null) && (!(package.Zombied)))
                {
                    jtf = package.JoinableTaskFactory;
                }
                jtf?.Run(async delegate
                {
                    await jtf.SwitchToMainThreadAsync(default(CancellationToken));

                    action?.Invoke();
                });
            }
        }

        /// <summary>
        /// Entry point for code that needs the setup but may run before the package has loaded.
        /// After the first successful initialization it only ensures the theming assembly is
        /// loaded.
        /// </summary>
        internal static void EnsureInitialized()
        {
            VaWPFTheming.ThemeContext.EnsureAssemblyLoaded();

            if (initialized)
            {
                return;
            }

            RunOnUIThread(InitializeSync);
        }

        /// <summary>
        /// Null until ConnectSolutionEvents succeeds. Only this class can assign it.
        /// </summary>
        internal static IVsSolution VsSolutionService
        {
            get
            {
                return vsSolutionService;
            }
            private set
            {
                vsSolutionService = value;
            }
        }

        /// <summary>
        /// The project-level handlers below only acknowledge the event.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnAfterOpenSolution");
            // Refreshes the solution key for the solution that just opened.
            SolutionKey.UpdateCurrent();
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            // Clears the solution key. Links held by the current options are released only when
            // AstHost has current options.
            SolutionKey.ResetCurrent();

            if (AstHost.CurrentOptions != null)
            {
                AstHost.CurrentOptions.ReleaseSolutionLinks();
            }

            return VSConstants.S_OK; // Return S_OK so IDE continues processing
        }
    }
}
