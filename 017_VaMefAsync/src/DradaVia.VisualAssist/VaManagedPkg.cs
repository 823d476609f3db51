/*
 * Registers a Visual Studio async package that offers IVaMefService in two ways: through the async
 * service container and through the legacy IServiceContainer. Both ways resolve the service from
 * the MEF component model. After base initialization, the package switches to the UI thread and
 * passes a COM IUnknown for itself to VaManagedService, so native code can call the
 * IVaManagedPackageService members. A SolutionWorkspaceLoader is created lazily and is shared by
 * CollectWorkspaceInfoAsync, GetProjectContext and OnShutdown, which coordinate through
 * workspaceQueryLock.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VaManagedComLib64;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;
using DradaVia.VisualAssist.SolutionWorkspace;

namespace DradaVia.VisualAssist
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid("63bbd0d0-98ce-4ad4-b66d-45f1cdf72454")]
    [ComVisible(true)]
#pragma warning disable VS0001 // set IsAsyncQueryable = true for VS 17+ for faster processing
    [ProvideService(typeof(IVaMefService), IsAsyncQueryable = true)]
#pragma warning restore VS0001 // set IsAsyncQueryable = true for VS 17+ for faster processing
    [ProvideObject(typeof(VaMefService))]
    public sealed class VaManagedPkg : AsyncPackage, IVaManagedPackageService
    {
        /// <summary>
        /// Created on the first CollectWorkspaceInfoAsync call and released by OnShutdown or
        /// Dispose; a later collect request after release creates a new one.
        /// </summary>
        private SolutionWorkspaceLoader workspaceQuery;
        /// <summary>
        /// Becomes true only after the native side accepts the pointer, so a failed attempt leaves
        /// it false and a later call can retry.
        /// </summary>
        private bool serviceRegistered;
        private bool isShutdown;
        private object workspaceQueryLock = new object();

        public VaManagedPkg()
        {
        }

        /// <summary>
        /// Base initialization runs first, then the services are added while possibly still on a
        /// background thread; VaManagedService and COM registration run only after the switch to
        /// the UI thread.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            AddMefService();
            this.GetServiceAsync(typeof(SVaGlobalService));

            await JoinableTaskFactory.SwitchToMainThreadAsync();
            VaManagedService.Get();
            RegisterPackageService();
        }

        #region Helper methods

        /// <summary>
        /// Any exception, or a service that is not a T, gives null instead of an error, so callers
        /// must check for null.
        /// </summary>
        private async Task<T> GetMefServiceAsync<ST, T>()
            where ST : class
            where T : class
        {
            try
            {
                object s = await GetServiceAsync(typeof(ST)).ConfigureAwait(false);
                return s as T;
            }
            catch { }
            return null;
        }

        #endregion

        private void AddMefService()
        {
            // The final true promotes the service. The async factory returns null when the
            // component model is unavailable; otherwise it switches to the UI thread, honouring
            // the token, before asking MEF.
            AddService(typeof(IVaMefService), async (IAsyncServiceContainer container, CancellationToken token, Type type) =>
            {
                IComponentModel componentModel = await GetMefServiceAsync<SComponentModel, IComponentModel>().ConfigureAwait(false);
                if (componentModel == null)
                {
                    return null;
                }
                await JoinableTaskFactory.SwitchToMainThreadAsync(token);
                return componentModel.GetService<IVaMefService>();
            }, true);

            // Legacy support
            (this as IServiceContainer).AddService(typeof(IVaMefService), (container, type) =>
            {
                // Synchronous path for callers using IServiceContainer; the null-conditional
                // returns null when no component model is registered.
                return (this.GetService(typeof(SComponentModel)) as IComponentModel)?.GetService<IVaMefService>();
            }, true);
        }

        private void RegisterPackageService()
        {
            lock (this.workspaceQueryLock)
            {
                if (!this.serviceRegistered)
                {
                    // GetIUnknownForObject adds a reference, and the Release below balances it
                    // whether or not the native side accepted the pointer.
                    IntPtr pUnknownPtr = Marshal.GetIUnknownForObject(this);
                    if (pUnknownPtr != IntPtr.Zero)
                    {
                        // The pointer crosses to native code as a 64-bit integer.
                        if (VaManagedService.Get().SetVaManagedPackageService(pUnknownPtr.ToInt64()))
                        {
                            this.serviceRegistered = true;
                        }
                        Marshal.Release(pUnknownPtr);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.workspaceQuery != null)
                {
                    this.workspaceQuery.Dispose();
                    this.workspaceQuery = null;
                }
            }
            base.Dispose(disposing);
        }

        #region IVaManagedPackage implementation

        /// <summary>
        /// Blocks the calling thread until a switch to the UI thread completes through
        /// JoinableTaskFactory.
        /// </summary>
        public void ForceJtfInit()
        {
            JoinableTaskFactory.Run(async () =>
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync();
            });
        }

        public void OnShutdown()
        {
            this.isShutdown = true;
            EnhancedMacroResolver.Shutdown();

            lock (this.workspaceQueryLock)
            {
                if (this.workspaceQuery != null)
                {
                    this.workspaceQuery.Dispose();
                    this.workspaceQuery = null;
                }
            }
        }

        /// <summary>
        /// Returns at once with no result; BeginLoadProjects receives this package and the request
        /// id. Any nonzero collectSourceFiles, for example 2, counts as true, and a failure is only
        /// logged.
        /// </summary>
        public void CollectWorkspaceInfoAsync(int requestId, string workspaceFileOrFolder, int collectSourceFiles)
        {
            bool success = false;
            lock (this.workspaceQueryLock)
            {
                if (this.workspaceQuery == null)
                {
                    this.workspaceQuery = new SolutionWorkspaceLoader();
                }
                if (this.workspaceQuery != null)
                {
                    success = this.workspaceQuery.BeginLoadProjects(this, requestId, workspaceFileOrFolder, collectSourceFiles != 0);
                }
            }
            if (!success)
            {
                VaManagedService.Get().WriteToLog("ERROR: SolutionWorkspaceQuery failed");
            }
        }

        public long GetProjectContext(int requestId, string projectFilePath)
        {
            lock (this.workspaceQueryLock)
            {
                // Returns 0 when no loader exists, either because no collection was requested or
                // because OnShutdown released it.
                return this.workspaceQuery != null ? this.workspaceQuery.GetProjectHandle(requestId, projectFilePath) : 0;
            }
        }

        #endregion
    }
}
