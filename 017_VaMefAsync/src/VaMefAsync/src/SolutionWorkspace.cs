/*
 * Builds, for a Visual Studio folder workspace, a WorkspaceSource listing native project paths,
 * optionally each project's source files, and a COM IUnknown pointer for each project's context.
 * Init must run first to store the service provider. GetWorkspaceProjectsAsync then polls
 * GetWorkspaceServicesAsync until the folder workspace service is ready, reads project paths from
 * the workspace index, and merges in project contexts from GetFileContextsAsync. It also
 * subscribes OnIndexWorkspacePropertyChanged to the index service, and that handler relays some
 * index states to Interop.VaManagedService. m_indexWorkspaceService is the state shared by the
 * enumeration, the handler and Dispose, and the first two reach it under m_lockobj.
 */
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Indexing;
using Microsoft.VisualStudio.Workspace.VSIntegration;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    internal sealed class VsSolutionWorkspaceService : ISolutionWorkspace, IDisposable
    {
        /// <summary>
        /// Serializes the swap of m_indexWorkspaceService in GetWorkspaceProjectsAsync against the
        /// read in the property-changed handler, which runs on a thread-pool task.
        /// </summary>
        object m_lockobj = new object();
        /// <summary>
        /// Set by Init. GetWorkspaceServicesAsync reports Failed while it is null, so Init must
        /// come before any enumeration.
        /// </summary>
        IServiceProvider m_serviceProvider;
        /// <summary>
        /// Filled by Init when the component model is already available, and replaced on each Ready
        /// result of GetWorkspaceServicesAsync.
        /// </summary>
        IVsFolderWorkspaceService m_folderWorkspaceService;
        IVsWorkspaceFactory m_workspaceFactory;
        /// <summary>
        /// The index service this object is subscribed to. Each enumeration removes the handler
        /// from the previous one before storing the new one.
        /// </summary>
        IIndexWorkspaceService m_indexWorkspaceService;

        public void Init(IServiceProvider serviceProvider)
        {
            m_serviceProvider = serviceProvider;

            // Get the component model service
            IComponentModel componentModel = m_serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
            // If the component model is not yet available, the folder service stays unset here and
            // GetWorkspaceServicesAsync fetches it later.
            if (componentModel != null)
            {
                // Get the workspace MEF components
                m_folderWorkspaceService = componentModel.GetService<IVsFolderWorkspaceService>();
            }
        }

        /// <summary>
        /// Returns a WorkspaceSource tagged with requestId. _failed is set only when the service
        /// lookup fails. An exception anywhere later is logged, and the partly filled result is
        /// returned with _failed still false.
        /// </summary>
        public async Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles)
        {
            WorkspaceSource workspaceSource = new WorkspaceSource { _requestId = requestId };

            try
            {
                // GetWorkspaceService() sometimes returns null during very early startup
                const int maxServiceTries = 3600;
                int tries = 0;
                // Each Loading result yields once and tries again, for up to 3600 attempts. Ready
                // leaves the switch, and the break after it leaves the loop.
                for (; tries < maxServiceTries; tries++)
                {
                    switch (await GetWorkspaceServicesAsync())
                    {
                        case WorkspaceReadiness.Ready:
                            break;
                        case WorkspaceReadiness.Loading:
                            await Task.Yield();
                            continue;
                        case WorkspaceReadiness.Failed:
                            workspaceSource._failed = true;
                            return workspaceSource;
                    }
                    break;
                }
                // The folder service's current workspace is cast to IVsWorkspaceFactory. Its
                // CurrentWorkspace gives the IWorkspace used for index queries and for rooting
                // paths.
                m_workspaceFactory = m_folderWorkspaceService.CurrentWorkspace as IVsWorkspaceFactory; // VSWorkspace
                Trace.Assert(m_workspaceFactory != null);

                IWorkspace workspace = m_workspaceFactory.CurrentWorkspace;
                Trace.Assert(workspace != null);

                IIndexWorkspaceService indexWorkspaceService = workspace.GetIndexWorkspaceService();
                // The handler is removed from any index service stored by an earlier call before
                // the new one is stored, so the handler reads the new instance under the same
                // lock.
                lock (m_lockobj)
                {
                    if (m_indexWorkspaceService != null)
                    {
                        m_indexWorkspaceService.OnPropertyChanged -= OnIndexWorkspacePropertyChanged;
                        m_indexWorkspaceService = null;
                    }
                    m_indexWorkspaceService = indexWorkspaceService;
                }
                Trace.Assert(indexWorkspaceService != null);

                // Captured before subscribing, so the end of the method can tell whether the index
                // state changed while the projects were gathered.
                var originalIndexWorkspaceState = indexWorkspaceService.State;

                indexWorkspaceService.OnPropertyChanged += OnIndexWorkspacePropertyChanged;

                // The paths are projected lazily by Select, so the index results are only walked
                // when the loop below enumerates them.
                IEnumerable<string> enumerableProjectPath = await GetExclusionFilesAsync(indexWorkspaceService, workspaceFileOrPath);
                if (enumerableProjectPath == null)
                {
                    return workspaceSource;
                }

                workspaceSource._workspaceFileOrPath = workspaceFileOrPath;
                workspaceSource._projectSource = new List<ProjectSource>();

                string previousFileProjectFilePath = "";
                int numSrcFilesInProject = 0;
                // Only consecutive repeats are recognised, since only the previous path is kept.
                // Without source files, a repeat is always skipped. With source files, a repeat is
                // tried again while the earlier entry had none. For A then A, where the first
                // yields 0 files and the second 5, both entries are added; where both yield 0, the
                // second is dropped.
                foreach (var projectFilePath in enumerableProjectPath)
                {
                    if (projectFilePath == previousFileProjectFilePath && (!includeSourceFiles || numSrcFilesInProject > 0))
                    {
                        continue; // a project name can be twice in the list
                    }

                    ProjectSource psource = new ProjectSource();
                    // MakeRooted resolves the index path against the workspace, and this rooted
                    // form is what the context matching below compares.
                    psource._projectFilePath = workspace.MakeRooted(projectFilePath);

                    if (includeSourceFiles)
                    {
                        IEnumerable<string> enumerableSourceFiles = await GetNativeFiles(indexWorkspaceService, projectFilePath);
                        if (enumerableSourceFiles != null)
                        {
                            List<string> sourceFiles = new List<string>();
                            foreach (var sourceFile in enumerableSourceFiles)
                            {
                                sourceFiles.Add(workspace.MakeRooted(sourceFile));
                            }

                            psource._sourceFilePaths = sourceFiles;
                        }

                        if (projectFilePath == previousFileProjectFilePath && 
                            numSrcFilesInProject == 0 && 
                            psource._sourceFilePaths.Count == 0)
                        {
                            continue;
                        }

                        // Remembered so the next iteration can decide whether a repeat of this
                        // path gets another attempt.
                        numSrcFilesInProject = psource._sourceFilePaths.Count;
                    }

                    workspaceSource._projectSource.Add(psource);
                    previousFileProjectFilePath = projectFilePath;
                }

                // Asks the workspace for contexts of the native project context type. Each group
                // can hold several contexts, and only those that are IProjectContext are used.
                var fileContexts = await workspace.GetFileContextsAsync(workspace.Location, string.Empty, new Guid[] { Microsoft.VisualStudio.VC.NativeProjectContext.ContextTypeGuid }, default);

                // When the index produced projects, a context only attaches a COM pointer to a
                // matching entry. Otherwise each context becomes a new entry of its own.
                bool projectHasBeenAdded = workspaceSource._projectSource.Count > 0;
                foreach (var fileContextGroup in fileContexts)
                {
                    foreach (FileContext fileContext in fileContextGroup)
                    {
                        if (fileContext.Context is Microsoft.VisualStudio.VC.IProjectContext projectContext)
                        {
                            bool bAlreadyExists = false;
                            if (projectHasBeenAdded)
                            {
                                foreach (ProjectSource projectInWorkspaceSource in workspaceSource._projectSource)
                                {
                                    // The match is a case-insensitive comparison of the rooted
                                    // index path with the context's ProjectFilePath.
                                    if (string.Compare(projectInWorkspaceSource._projectFilePath, projectContext.ProjectFilePath, true) == 0)
                                    {
                                        // we only want to add the iunknown once
                                        if (projectInWorkspaceSource._projectContext == IntPtr.Zero)
                                        {
                                            // GetIUnknownForObject adds a COM reference that
                                            // ProjectSource releases on Dispose or finalization,
                                            // so it is taken only for an entry that has none yet.
                                            // A failure is logged, and the search goes on with
                                            // later entries.
                                            try
                                            {
                                                projectInWorkspaceSource._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);
                                                bAlreadyExists = true;
                                                break;
                                            }
                                            catch (Exception)
                                            {
                                                if (Interop.VaManagedService.Get() != null)
                                                {
                                                    Interop.VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 1");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // A context whose project is not in the list, or whose matching
                            // entries already hold a pointer, is not attached and reaches the log
                            // message at the end of this branch.
                            if (bAlreadyExists)
                            {
                                continue; // we only want to add the iunknown once
                            }

                            if (projectHasBeenAdded == false)
                            {
                                try
                                {
                                    ProjectSource projectSource = new ProjectSource();

                                    string projFilePath = projectContext.ProjectFilePath;
                                    // An empty or ";" path falls back to the project directory
                                    // joined with the display name, or to the directory alone when
                                    // the name is blank. For directory D and name N, the path
                                    // becomes Path.Combine(D, N).
                                    if (projFilePath.Length == 0 || projFilePath == ";")
                                    {
                                        if (string.IsNullOrWhiteSpace(projectContext.DisplayName))
                                        {
                                            projFilePath = projectContext.ProjectDirectory;
                                        }
                                        else
                                        {
                                            projFilePath = Path.Combine(projectContext.ProjectDirectory, projectContext.DisplayName);
                                        }
                                    }

                                    if (projFilePath.Length == 0)
                                    {
                                        if (Interop.VaManagedService.Get() != null)
                                        {
                                            Interop.VaManagedService.Get().WriteToLog("ERROR: empty projFilePath from WorkspaceService");
                                        }
                                        // This continue skips only the current context and moves
                                        // on to the next one in the group.
                                        continue;
                                    }
                                    // One trailing semicolon is dropped, so "p.vcxproj;" becomes
                                    // "p.vcxproj".
                                    if (projFilePath[projFilePath.Length - 1] == ';')
                                    {
                                        projFilePath = projFilePath.Substring(0, projFilePath.Length - 1);
                                    }

                                    projectSource._projectFilePath = projFilePath;
                                    projectSource._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);

                                    if (includeSourceFiles)
                                    {
                                        // Source files are looked up with the context's unmodified
                                        // ProjectFilePath, not with the fallback path built above.
                                        var enumerableSourceFiles = await GetNativeFiles(indexWorkspaceService, projectContext.ProjectFilePath);
                                        if (enumerableSourceFiles != null)
                                        {
                                            List<string> sourceFiles = new List<string>();
                                            foreach (var sourceFile in enumerableSourceFiles)
                                            {
                                                sourceFiles.Add(workspace.MakeRooted(sourceFile));
                                            }

                                            projectSource._sourceFilePaths = sourceFiles;
                                        }
                                    }

                                    workspaceSource._projectSource.Add(projectSource);
                                }
                                catch (Exception)
                                {
                                    // Any exception in this block, including one from
                                    // GetIUnknownForObject, means the entry is not added.
                                    if (Interop.VaManagedService.Get() != null)
                                    {
                                        Interop.VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 2");
                                    }
                                }
                                // Both the success and the failure path continue here, so the
                                // not-found log below is reached only when the projects came from
                                // the index.
                                continue;
                            }
                            if (Interop.VaManagedService.Get() != null)
                            {
                                Interop.VaManagedService.Get().WriteToLog("ERROR: failed to find projectContext for project");
                            }
                        }
                    }
                }

                // If the index state read now equals the one captured before subscribing, and that
                // state is 3, the value -2 is sent here. The handler only forwards states when a
                // change event arrives.
                if (originalIndexWorkspaceState == indexWorkspaceService.State)
                {
                    if (originalIndexWorkspaceState == (IndexWorkspaceState)3)
                    {
                        if (Interop.VaManagedService.Get() != null)
                        {
                            Interop.VaManagedService.Get().OnWorkspacePropertyChanged(-2);
                        }
                    }
                }

                workspace = null;
                indexWorkspaceService = null;
            }
            catch (Exception E)
            {
                // The logged message carries the exception text and its stack trace. The
                // workspaceSource built so far is still returned below.
                string message = "ERROR: VaMefSW Exception Caught (GSPA):\n" + E.Message + "\nCallstack:\n" + E.StackTrace + "\n";
                if (Interop.VaManagedService.Get() != null)
                {
                    Interop.VaManagedService.Get().WriteToLog(message);
                }
            }

            return workspaceSource;
        }

        enum WorkspaceReadiness { Ready, Loading, Failed };
        /// <summary>
        /// Returns Failed when the provider, DTE2, its Solution or the folder workspace service is
        /// missing. It returns Loading only when the component model service is not yet available,
        /// and on Ready it stores the folder service for the caller.
        /// </summary>
        private async Task<WorkspaceReadiness> GetWorkspaceServicesAsync()
        {
            if (m_serviceProvider == null)
            {
                if (Interop.VaManagedService.Get() != null)
                {
                    Interop.VaManagedService.Get().WriteToLog("ERROR: GSPA: m_serviceProvider == null");
                }
                return WorkspaceReadiness.Failed;
            }

            // Switches to the main thread before DTE2 and the component model are queried.
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            DTE2 dte2 = m_serviceProvider.GetService(typeof(DTE2)) as DTE2;
            if (dte2 == null)
            {
                if (Interop.VaManagedService.Get() != null)
                {
                    Interop.VaManagedService.Get().WriteToLog("ERROR: GSPA: dte2 == null");
                }
                return WorkspaceReadiness.Failed;
            }

            if (dte2.Solution == null)
            {
                if (Interop.VaManagedService.Get() != null)
                {
                    Interop.VaManagedService.Get().WriteToLog("ERROR: GSPA: dte2.Solution == null");
                }
                return WorkspaceReadiness.Failed;
            }

            // Get the component model service
            IComponentModel componentModel = m_serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
            if (componentModel == null)
            {
                return WorkspaceReadiness.Loading;
            }

            IVsFolderWorkspaceService folderWorkspaceService = componentModel.GetService<IVsFolderWorkspaceService>();
            if (folderWorkspaceService == null)
            {
                if (Interop.VaManagedService.Get() != null)
                {
                    Interop.VaManagedService.Get().WriteToLog("ERROR: GSPA: Service is not available. If your running VisualAssist developer edition, make sure we are running on the main thread. If your running the Visual Assist release edition, contact support@vendor.example.");
                }
                return WorkspaceReadiness.Failed;
            }
            m_folderWorkspaceService = folderWorkspaceService;
            return WorkspaceReadiness.Ready;
        }

        /// <summary>
        /// Queries the index for file references of the given workspace path, filtered by the value
        /// 3, and returns their paths. The caller treats these results as project file paths.
        /// </summary>
        async Task<IEnumerable<string>> GetExclusionFilesAsync(IIndexWorkspaceService indexWorkspaceService, string workspaceFileOrPath)
        {
            var fileReferenceResults = await indexWorkspaceService.GetFileReferencesAsync(workspaceFileOrPath, false, default(CancellationToken), null, null, new int[] { 3 });
            return fileReferenceResults.Select(fileReferenceResult => fileReferenceResult.Path);
        }

        /// <summary>
        /// Runs the same query as GetExclusionFilesAsync, but for one project path and with the
        /// filter value 1. The caller treats these results as source files.
        /// </summary>
        async Task<IEnumerable<string>> GetNativeFiles(IIndexWorkspaceService indexWorkspaceService, string projectContextProjectFilePath)
        {
            var fileReferenceResults = await indexWorkspaceService.GetFileReferencesAsync(projectContextProjectFilePath, false, default(CancellationToken), null, null, new int[] { 1 });
            return fileReferenceResults.Select(fileReferenceResult => fileReferenceResult.Path);
        }

        /// <summary>
        /// Runs on a thread-pool task. It acts only when property 0 is among the changed
        /// properties, and it reads the service stored by the latest enumeration under m_lockobj.
        /// It forwards the state as an int only when the state lies between 3 and 5 inclusive.
        /// </summary>
        Task OnIndexWorkspacePropertyChanged(object sender, PropertyChangedEventArgs<IndexWorkspaceProperties> propertyChangedEventArgs)
        {
            return Task.Run(() =>
            {
                if (propertyChangedEventArgs.HasProperty((IndexWorkspaceProperties)0))
                {
                    IIndexWorkspaceService indexWorkspaceService = null;
                    lock (m_lockobj)
                    {
                        indexWorkspaceService = m_indexWorkspaceService;
                    }
                    if (indexWorkspaceService == null)
                    {
                        return;
                    }
                    IndexWorkspaceState state = indexWorkspaceService.State;

                    if (state >= (IndexWorkspaceState)3 && state <= (IndexWorkspaceState)5)
                    {
                        if (Interop.VaManagedService.Get() != null)
                        {
                            Interop.VaManagedService.Get().OnWorkspacePropertyChanged((int)indexWorkspaceService.State);
                        }
                    }
                }
            });
        }


        /// <summary>
        /// Removes the handler from the stored index service and drops the service references.
        /// ProjectSource objects already returned keep their own COM pointers.
        /// </summary>
        public void Dispose()
        {
            m_workspaceFactory = null;

            m_folderWorkspaceService = null;

            if (m_indexWorkspaceService != null)
            {
                m_indexWorkspaceService.OnPropertyChanged -= OnIndexWorkspacePropertyChanged;
                m_indexWorkspaceService = null;
            }
        }
    }
}
