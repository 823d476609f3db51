/*
 * Loads the saved Source Links options from the registry, applies them, and keeps solution state
 * current while the package is alive. Initialize runs the shell setup first, which includes the
 * one-time steps and the assembly-resolve hook. It then keeps a weak reference to the package and
 * subscribes to solution events. The open and close solution events refresh SolutionIdentity,
 * which the options code reads when saving. Dispose unsubscribes, shuts down the proxy and removes
 * the resolve hook.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Reflection;
using EnvDTE;
using System;
using System.IO;
using VaWPFTheming;


namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Administers system events registration, etc
    /// </summary>
    [PackageRegistration (UseManagedResourcesOnly = true)]
    [Guid ( "99A217B3-7A46-4FEF-9C4D-9359EFB0C703" )]
    [ProvideAutoLoad("{8B382828-6202-11d1-8870-0000F87579D2}")]
    public sealed class HwPackage : Package, IVsSolutionEvents {
        static WeakReference packageInstance = null;
        /// <summary>
        /// Becomes true only after every one-time step has run, and EnsurePackageLoaded stops
        /// asking the shell to load the package once it is set.
        /// </summary>
        static bool solutionLoaded = false;
        /// <summary>
        /// -1 means the version has not been read yet. It stays -1 while DTE is unavailable, so
        /// IDEVersion tries again on later calls.
        /// </summary>
        static int ideVersion = -1;
        static IVsSolution vsSolution;
        /// <summary>
        /// Non-null only while this package is subscribed to solution events. Advise and unadvise
        /// both check it, so neither subscribes nor unsubscribes twice.
        /// </summary>
        private uint? solutionEventsCookie;

        private static void OneTimeAssemblyResolveInitialization () {
            
            SourceLinkManager.SubscribeVaSettings ();
            SolutionIdentity.LoadCurrentSolution ();
            AppDomain.CurrentDomain.AssemblyResolve += HookUpRequestImplmentation;
            DetermineIDEVersion ();
            solutionLoaded = true;
        }


        protected override void Initialize () {
            ThemeContext.EnsureAssemblyLoaded ();
            base.Initialize ();
            // The returned service is not stored.
            GetService (typeof ( VaManagedComLib.SVaGlobalService ));
            
            Initialize_Shell ();
            if ( packageInstance == null || packageInstance.Target != this )
                packageInstance = new WeakReference ( this );
            AdviseVSAboutSolutions ();

        }

        private static void Initialize_Shell () {
            SourceLinkManager.InstallProxy ();
            // Falls back to Default or DefaultFirstRunFull when the registry key is missing or
            // holds no values.
            var initSet = HwOptions.SavedInRegistryAndXML;
            SourceLinkManager.ApplyOptions ( null, initSet );

            OneTimeAssemblyResolveInitialization ();

            // Only the Default and DefaultFirstRunFull builders set Choice2, so freshly created
            // defaults get written here. They are written to the registry only, leaving solution
            // files untouched.
            if ( initSet.optionsState == ChoiceKind.Choice2 ) {
                initSet.SaveToRegistryAndXML ( true );
            }

            
        }

        private void AdviseVSAboutSolutions () {
            // Stops a second Initialize from registering the same sink twice.
            if ( solutionEventsCookie != null ) return;

            // Stored statically so other code can reach the solution service through
            // VsSolutionService.
            VsSolutionService = GetService ( typeof ( SVsSolution ) ) as IVsSolution;
            uint cookie;
            if ( VsSolutionService != null && VsSolutionService.AdviseSolutionEvents ( this, out cookie ) == VSConstants.S_OK )
                solutionEventsCookie = cookie;
        }

        private void UnAdviseVSAboutSolutions () {
            if ( solutionEventsCookie == null || VsSolutionService == null ) return;
            if ( solutionEventsCookie != null && VsSolutionService != null ) {
                VsSolutionService.UnadviseSolutionEvents ( ( uint ) solutionEventsCookie );
                solutionEventsCookie = null;
            }
        }

        protected override void Dispose ( bool disposing ) {
            if ( disposing ) {
                UnAdviseVSAboutSolutions ();
            }
            // The proxy shutdown and the removal of the resolve hook run on both dispose paths,
            // not only when disposing is true.
            base.Dispose ( disposing );
            
            SourceLinkManager.ShutdownProxy ( disposing );
            AppDomain.CurrentDomain.AssemblyResolve -= HookUpRequestImplmentation;
            if ( disposing ) {
                // The static reference is cleared only when it still points at this instance.
                if ( packageInstance != null && packageInstance.Target == this ) {
                    packageInstance = null;
                }
            }
        }

        private static Assembly HookUpRequestImplmentation ( object sender, ResolveEventArgs args ) {
            // try from the directory this package is in.
            var cName = new AssemblyName ( args.Name );
            var basePath = Path.GetDirectoryName ( Assembly.GetExecutingAssembly ().Location );
            var path = Path.Combine ( basePath, cName.Name + ".dll" );

            if ( File.Exists ( path ) ) {
                return Assembly.LoadFrom ( path );
            }
            else {
                path = Path.Combine ( basePath, "SourceLinks", cName.Name + ".dll" );
                if ( File.Exists ( path ) ) {
                    return Assembly.LoadFrom ( path );
                }
            }


            foreach ( var pluginPath in PluginValidator.GetSearchPaths ( new string [0] ) ) {
                path = Path.Combine ( pluginPath, cName.Name + ".dll" );
                if ( File.Exists ( path ) ) {
                    return Assembly.LoadFrom ( path );
                }
            }

            return null;
        }

        ///<summary>
        /// Determines the major version of Visual Studio from the DTE version string.
        ///</summary>
        private static void DetermineIDEVersion () {
            if ( ideVersion == -1 ) {
                DTE dte = Package.GetGlobalService ( typeof ( DTE ) ) as DTE;
                if ( dte != null ) {
                    // A version string such as "15.0" gives 15. int.Parse throws if the first
                    // segment is not numeric.
                    ideVersion = int.Parse ( dte.Version.Split ( new char [] { '.' } ) [ 0 ] );

                }
            }
        }

        ///<summary>
        /// Returns the version of Visual Studio that we are running in.
        ///</summary>
        public static int IDEVersion {
            get {
                if ( ideVersion == -1 ) {
                    DetermineIDEVersion ();
                }
                return ideVersion;
            }
        }
        
        internal static void EnsurePackageLoaded () {
            ThemeContext.EnsureAssemblyLoaded ();
            if ( solutionLoaded ) return;
            var shell = GetGlobalService ( typeof ( SVsShell ) ) as IVsShell;
            if ( shell == null )
                return;

            IVsPackage package = null;


            // Must match the Guid attribute on this class, otherwise the shell would load a
            // different package.
            Guid sourceLinksPackageGuid = new Guid ( "99A217B3-7A46-4FEF-9C4D-9359EFB0C703" );
            shell.LoadPackage ( ref sourceLinksPackageGuid, out package );

        }

        internal static IVsSolution VsSolutionService { get => vsSolution; private set => vsSolution = value; }

        #region IVsSolutionEvents
        /// <summary>
        /// Project-level events are accepted without action; only solution open and close do work.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject ( IVsHierarchy pHierarchy, int fAdded ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject ( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject ( IVsHierarchy pHierarchy, int fRemoved ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject ( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject ( IVsHierarchy pRealHierarchy, ref int pfCancel ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject ( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution ( object pUnkReserved, int fNewSolution ) {
            // SaveToRegistryAndXML saves to the registry only when SolutionIdentity.Current has no
            // solution file, so this refresh decides whether solution settings get written.
            SolutionIdentity.LoadCurrentSolution ();
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution ( object pUnkReserved, ref int pfCancel ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution ( object pUnkReserved ) {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution ( object pUnkReserved ) {
            SolutionIdentity.ResetCurrentSolution ();
            // Marks any existing solution link settings as saved, so the closed solution no longer
            // counts as dirty.
            SourceLinkManager.Options?.MarkSolutionSaved ();
            return VSConstants.S_OK;
        }
        #endregion
    }
}
