/*
 * Collects the projects of the current Visual Studio folder workspace, and optionally their source
 * files, from the workspace index, and passes index-state changes on to VaManagedService. Init
 * resolves the folder workspace service from the component model. GetWorkspaceProjectsAsync then
 * waits on index readiness, subscribes to the current index service, reads project file references
 * and roots each path. It pairs each entry with a COM IUnknown pointer for its native project
 * context; when the index yields no project entries, it builds the entries from those contexts
 * instead. _indexJobLock guards the index service that GetWorkspaceProjectsAsync and the
 * state-change handler share, and Dispose detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VC;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Indexing;
using Microsoft.VisualStudio.Workspace.VSIntegration;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    internal sealed partial class SolutionWorkspaceService : ISolutionWorkspace, IDisposable
    {
        IServiceProvider _serviceProvider;
        IVsFolderWorkspaceService _workspaceService;
        IVsWorkspaceFactory _workspaceFactory;
        /// <summary>
        /// The index service whose OnPropertyChanged event this instance is subscribed to; it is
        /// swapped on each project request and read by the handler, both under _indexJobLock.
        /// </summary>
        IIndexWorkspaceService _indexWorkspaceService;
        /// <summary>
        /// Lock object for reading and replacing _indexWorkspaceService, because the
        /// property-changed handler runs on the thread pool.
        /// </summary>
        object _indexJobLock = new object();

        /// <summary>
        /// Stores the provider and asks its component model for the folder workspace service; if
        /// the component model is unavailable, _workspaceService stays null.
        /// </summary>
        public void Init(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            IComponentModel componentModel = _serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
            if (componentModel != null)
            {
                _workspaceService = componentModel.GetService<IVsFolderWorkspaceService>();
            }
        }

        /// <summary>
        /// Returns a WorkspaceSource tagged with requestId. It has _failed set when readiness
        /// fails, and no project list when the index gives no file list. On any exception it is
        /// returned as far as it was filled, with the error logged.
        /// </summary>
        public async Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles)
        {
            WorkspaceSource workspaceSource = new WorkspaceSource { _requestId = requestId };

            try
            {
                // The wait is repeated, yielding between tries, for as long as it reports Ready;
                // the loop ends on Pending or Failed.
                WorkspaceReadiness indexWorkspace1Result = await WaitToIndexWorkspaceStateWaitingAsync();
                while (indexWorkspace1Result == WorkspaceReadiness.Ready)
                {
                    await Task.Yield();
                    indexWorkspace1Result = await WaitToIndexWorkspaceStateWaitingAsync();
                }

                if (indexWorkspace1Result == WorkspaceReadiness.Failed)
                {
                    workspaceSource._failed = true;
                    return workspaceSource;
                }

                IWorkspace currentWorkspace = _workspaceFactory.CurrentWorkspace;
                if (currentWorkspace == null)
                    throw new NullReferenceException();

                // The old subscription is removed before the new service is stored, so at most one
                // index service raises OnPropertyChanged into this instance.
                IIndexWorkspaceService indexWorkspaceService = WorkspaceServiceHelper.GetIndexWorkspaceService(currentWorkspace);
                lock(_indexJobLock)
                {
                    if (_indexWorkspaceService != null)
                    {
                        _indexWorkspaceService.OnPropertyChanged -= OnIndexWorkspacePropertyChanged;
                        _indexWorkspaceService = null;
                    }

                    _indexWorkspaceService = indexWorkspaceService;
                }
                if (indexWorkspaceService == null)
                    throw new NullReferenceException();
                // The state is captured before any queries so it can be compared afterwards, in
                // the final check.
                var indexWorkspaceState = indexWorkspaceService.State;

                indexWorkspaceService.OnPropertyChanged += OnIndexWorkspacePropertyChanged;
                var projectFileList = await GetIndexWorkspaceProjectFileListAsync(indexWorkspaceService, workspaceFileOrPath);
                if (projectFileList == null)
                {
                    return workspaceSource;
                }

                workspaceSource._workspaceFileOrPath = workspaceFileOrPath;
                workspaceSource._projectSource = new List <ProjectSource>();
                // lastProjectFilePath and numSourceFilesInLastProject drop repeated adjacent
                // entries. With [A, A, B] and no source files, A is added once and B once.
                string lastProjectFilePath = "";
                int numSourceFilesInLastProject = 0;

                foreach (string projectFilePathOrig in projectFileList)
                {
                    // A repeat of the previous path is skipped outright unless source files are
                    // wanted and the previous entry had none; then it is queried again in case it
                    // now yields files.
                    if (projectFilePathOrig == lastProjectFilePath && (!includeSourceFiles || numSourceFilesInLastProject > 0))
                        continue;

                    ProjectSource proj = new ProjectSource();
                    // The index reports paths relative to the workspace, so they are rooted here;
                    // the unrooted path is still used for the index query below.
                    var projectFilePath = currentWorkspace.MakeRooted(projectFilePathOrig);
                    proj._projectFilePath = projectFilePath;

                    if (includeSourceFiles)
                    {
                        var fileList = await GetIndexWorkspaceProjectFolderListAsync(indexWorkspaceService, projectFilePathOrig);
                        if (fileList != null)
                        {
                            List<string> filePaths = new List<string>();
                            foreach (var f in fileList)
                            {
                                filePaths.Add(currentWorkspace.MakeRooted(f));
                            }

                            proj._sourceFilePaths = filePaths;
                        }

                        // A repeated path whose earlier and current queries both returned no files
                        // adds nothing. For A(0 files), A(5 files), the second A is kept and the
                        // count becomes 5.
                        if (projectFilePathOrig == lastProjectFilePath &&
                            numSourceFilesInLastProject == 0 &&
                            proj._sourceFilePaths.Count == 0)
                        {
                            continue;
                        }

                        numSourceFilesInLastProject = proj._sourceFilePaths.Count;
                    }

                    workspaceSource._projectSource.Add(proj);
                    lastProjectFilePath = projectFilePathOrig;
                }

                // Fetches the native project contexts for the whole workspace location; each one
                // is either attached to an entry already built or, if none were built, becomes a
                // new entry.
                var projectContexts = await currentWorkspace.GetFileContextsAsync(currentWorkspace.Location, string.Empty, new[] { NativeProjectContext.ContextTypeGuid });
                bool initializedProjectList = workspaceSource._projectSource.Count != 0;
                foreach (var fileContexts in projectContexts)
                {
                    foreach (FileContext fileContext in fileContexts)
                    {
                        if (!(fileContext.Context is IProjectContext projectContext))
                            continue;

                        bool addedProject = false;
                        if (initializedProjectList)
                        {
                            foreach (ProjectSource projectSource in workspaceSource._projectSource)
                            {
                                // Matching is case-insensitive on the rooted path, and only
                                // entries without a pointer yet take one, so duplicate paths each
                                // get a separate context.
                                if (string.Compare(projectSource._projectFilePath, projectContext.ProjectFilePath, true) == 0 && projectSource._projectContext == IntPtr.Zero)
                                {
                                    try
                                    {
                                        // GetIUnknownForObject returns a pointer whose reference
                                        // count is already incremented, and the entry holds that
                                        // pointer.
                                        projectSource._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);
                                        addedProject = true;
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        VaManagedService.Get()?.WriteToLog("ERROR: caught exception getting iunknown of projectContext 1");
                                    }
                                }
                            }
                        }

                        if (addedProject)
                            continue;

                        // With no index entries, each context becomes a project. An empty or ";"
                        // path falls back to the project directory, with DisplayName appended when
                        // it is present. For example, directory C:\src and name App give
                        // C:\src\App.
                        if (!initializedProjectList)
                        {
                            try
                            {
                                ProjectSource proj = new ProjectSource();
                                var projFilePath = projectContext.ProjectFilePath;
                                if (projFilePath.Length == 0 || projFilePath == ";")
                                {
                                    if (string.IsNullOrWhiteSpace(projectContext.DisplayName))
                                    {
                                        projFilePath = projectContext.ProjectDirectory;
                                    }
                                    else
                                    {
                                        projFilePath = System.IO.Path.Combine(projectContext.ProjectDirectory, projectContext.DisplayName);
                                    }
                                }

                                if (projFilePath.Length == 0)
                                {
                                    VaManagedService.Get()?.WriteToLog("ERROR: empty projFilePath from WorkspaceService");
                                    continue;
                                }

                                // A single trailing ';' is removed, so "C:\p\x.vcxproj;" becomes
                                // "C:\p\x.vcxproj".
                                if (projFilePath[projFilePath.Length - 1] == ';')
                                {
                                    projFilePath = projFilePath.Substring(0, projFilePath.Length - 1);
                                }

                                proj._projectFilePath = projFilePath;
                                proj._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);

                                if (includeSourceFiles)
                                {
                                    // The file query uses the context's unmodified
                                    // ProjectFilePath, not the fallback or trimmed path.
                                    var fileList = await GetIndexWorkspaceProjectFolderListAsync(indexWorkspaceService, projectContext.ProjectFilePath);
                                    if (fileList != null)
                                    {
                                        List<string> filePaths = new List<string>();
                                        foreach (var f in fileList)
                                        {
                                            filePaths.Add(currentWorkspace.MakeRooted(f));
                                        }

                                        proj._sourceFilePaths = filePaths;
                                    }
                                }
                                workspaceSource._projectSource.Add(proj);
                            }
                            catch (Exception )
                            {
                                VaManagedService.Get()?.WriteToLog("ERROR: caught exception getting iunknown of projectContext 2");
                            }
                            continue;
                        }

                        // Reached only when an index list existed but no unclaimed entry matched
                        // this context, or attaching its pointer threw.
                        VaManagedService.Get()?.WriteToLog("ERROR: failed to find projectContext for project");
                    }
                }

                // -2 is reported only if the index was Completed at the start and still is, so the
                // project list matches a finished index.
                if (indexWorkspaceState == indexWorkspaceService.State && indexWorkspaceState == IndexWorkspaceState.Completed)
                {
                    VaManagedService.Get()?.OnWorkspacePropertyChanged(-2);
                }
            }
            catch (Exception exc)
            {
                // Any failure, including the NullReferenceExceptions thrown above, is logged with
                // message and stack trace and is not rethrown.
                string excDesc = "ERROR: VaMefSW Exception Caught (GSPA):\n" + exc.Message + "\nCallstack:\n" + exc.StackTrace + "\n";
                VaManagedService.Get()?.WriteToLog(excDesc);
            }

            return workspaceSource;
        }

        /// <summary>
        /// Runs on the thread pool and ignores events that do not include State. It forwards
        /// Completed, Indexing and Waiting as their integer values.
        /// </summary>
        Task OnIndexWorkspacePropertyChanged(object sender, PropertyChangedEventArgs<IndexWorkspaceProperties> e)
        {
            return Task.Run(() =>
            {
                if (e.HasProperty(IndexWorkspaceProperties.State))
                {
                    IIndexWorkspaceService indexWorkspaceService;
                    // Reads the current service under the lock so that a concurrent swap in
                    // GetWorkspaceProjectsAsync is not seen half done.
                    lock (_indexJobLock)
                    {
                        indexWorkspaceService = _indexWorkspaceService;
                    }

                    if (indexWorkspaceService != null)
                    {
                        var indexWorkspaceState = indexWorkspaceService.State;
                        if (indexWorkspaceState == IndexWorkspaceState.Completed ||
                            indexWorkspaceState == IndexWorkspaceState.Indexing ||
                            indexWorkspaceState == IndexWorkspaceState.Waiting)
                        {
                            VaManagedService.Get()?.OnWorkspacePropertyChanged((int)indexWorkspaceService.State);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Result of the readiness wait: Ready keeps the caller waiting, Failed marks the
        /// WorkspaceSource as failed, and Pending lets the scan go on.
        /// </summary>
        enum WorkspaceReadiness
        {
            Ready = 0,
            Pending = 1,
            Failed = 2,
        }

        async Task<IEnumerable<string>> GetIndexWorkspaceProjectFileListAsync(IIndexWorkspaceService indexWorkspaceService, string workspaceFileOrPath)
        {
            // Queries references of workspaceFileOrPath with type filter 3; a null result throws
            // and is caught by the caller.
            var fileRefResult = await indexWorkspaceService.GetFileReferencesAsync(workspaceFileOrPath, false, default(CancellationToken), null, null, new int[] { 3 });
            if (fileRefResult == null)
                throw new NullReferenceException();
            // Select is lazy, so the paths are read only when the caller enumerates them.
            return fileRefResult.Select( (a) => a.Path );
        }

        async Task<IEnumerable<string>> GetIndexWorkspaceProjectFolderListAsync(IIndexWorkspaceService indexWorkspaceService, string projectFilePath)
        {
            // Same as the project list query, but with type filter 1 and the given project path as
            // the source.
            var fileRefResult = await indexWorkspaceService.GetFileReferencesAsync(projectFilePath, false, default(CancellationToken), null, null, new int[] { 1 });
            if (fileRefResult == null)
                throw new NullReferenceException();
            return fileRefResult.Select( (a) => a.Path );
        }

        /// <summary>
        /// Drops the service references and unsubscribes the handler so the index service no longer
        /// calls into this instance.
        /// </summary>
        public void Dispose()
        {
            _workspaceFactory = null;
            _workspaceService = null;

            if (_indexWorkspaceService != null)
            {
                _indexWorkspaceService.OnPropertyChanged -= OnIndexWorkspacePropertyChanged;
                _indexWorkspaceService = null;
            }
        }
    }
}
