/*
 * Builds a WorkspaceSource for a given solution file or folder by asking the Visual Studio
 * workspace index service for its projects and, if asked, each project's source files, then
 * matching native project contexts from the current workspace to those projects.
 * GetWorkspaceProjectsAsync first polls IsWorkspaceIndexerReadyAsync until it reports something
 * other than no. It then subscribes to the current index service's property change event, queries
 * project references and then per-project dependency references, and finally attaches a COM
 * IUnknown pointer for each matching IProjectContext. The subscribed service is shared state
 * guarded by _lock and read by the event handler, which forwards final indexing states to
 * VaManagedService. Dispose detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.VSIntegration;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.Indexing;
using Microsoft.VisualStudio.VC;
using Microsoft.VisualStudio.ComponentModelHost;

using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    sealed partial class SolutionWorkspaceImpl : ISolutionWorkspace
    {
        // Reference types requested from the index service.
        private const int DependencyReferenceType = 1;
        /// <summary>
        /// Passed as the only entry of the reference-type filter array to GetFileReferencesAsync:
        /// ProjectReferenceType when listing a solution's projects, DependencyReferenceType when
        /// listing a project's files.
        /// </summary>
        private const int ProjectReferenceType = 3;

        // Index states reported to the host.
        private const int IndexingCompleteState = 3;
        /// <summary>
        /// The handler forwards state values from IndexingCompleteState to LastFinalIndexingState
        /// inclusive, so 3, 4 and 5 reach the host and lower values are dropped.
        /// </summary>
        private const int LastFinalIndexingState = 5;

        // Value passed to the host when indexing was already complete.
        private const int IndexingAlreadyCompleteNotification = -2;

        private IServiceProvider _svcProvider = null;
        private IVsFolderWorkspaceService _folderWorkspaceService = null;
        private IVsWorkspaceFactory _currentWorkspaceService = null;
        /// <summary>
        /// Index service whose OnPropertyChanged currently has the handler attached; written under
        /// _lock by GetWorkspaceProjectsAsync and read under _lock by the handler, and cleared by
        /// Dispose.
        /// </summary>
        private IIndexWorkspaceService _subscribedIndexWorkspaceService = null;

        public void Init(IServiceProvider serviceProvider)
        {
            _svcProvider = serviceProvider;
            // If the provider returns nothing usable as an IComponentModel,
            // _folderWorkspaceService stays null and no error is raised.
            Object _svcComponentModel = _svcProvider.GetService(typeof(SComponentModel));
            if (_svcComponentModel is IComponentModel)
            {
                var componentModel = (IComponentModel)_svcComponentModel;
                _folderWorkspaceService = componentModel.GetService<IVsFolderWorkspaceService>();
            }
        }

        /// <summary>
        /// Errors never escape: any exception is logged and the partly filled result is returned,
        /// while a readiness failure returns early with _failed set.
        /// </summary>
        public async Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles)
        {
            // Alloc output
            WorkspaceSource workspaceSrc = new WorkspaceSource { _requestId = requestId };

            try
            {

                // Wait for the indexer to indicate it's at least partially loaded.
                while (true)
                {
                    // A result of no falls through to Task.Yield and polls again with no delay
                    // between tries, yes breaks out, and failed ends the request.
                    IsWorkspaceIndexerReady_ret ready = await IsWorkspaceIndexerReadyAsync();
                    if (ready != IsWorkspaceIndexerReady_ret.no)
                    {
                        if (ready == IsWorkspaceIndexerReady_ret.failed)
                        {
                            // timed out.
                            workspaceSrc._failed = true;
                            return workspaceSrc;
                        }
                        else
                        {
                            // indicates we can proceed now
                            break;
                        }
                    }

                    // Unready. Wait and retry
                    await Task.Yield();
                }

                // The NullReferenceException thrown here is caught by the outer catch, so an
                // absent workspace yields a result with no project list and _failed left unset.
                IWorkspace? currentWorkspace = _currentWorkspaceService.CurrentWorkspace;
                if (currentWorkspace is null)
                {
                    throw new NullReferenceException();
                }

                // The index service is workspace-specific, so subscribe to the current one
                // and drop any subscription to a prior service.
                IIndexWorkspaceService? idxWorkspaceService = WorkspaceServiceHelper.GetIndexWorkspaceService(currentWorkspace);
                // Removing the handler from any earlier service keeps a stale workspace from
                // reporting states; if the same service comes back, the remove followed by the add
                // below leaves the handler attached once.
                lock (_lock)
                {
                    if (_subscribedIndexWorkspaceService != null)
                    {
                        _subscribedIndexWorkspaceService.OnPropertyChanged -= OnIndexWorkspaceServicePropertyChangedAsync;
                        _subscribedIndexWorkspaceService = null;
                    }
                    _subscribedIndexWorkspaceService = idxWorkspaceService;
                }

                // Register event handler
                if (idxWorkspaceService is null)
                {
                    throw new NullReferenceException();
                }
                // Captured before subscribing and before any query, so the end of the method can
                // tell whether indexing was already complete and stayed unchanged for the whole
                // request.
                IndexWorkspaceState prevState = idxWorkspaceService.State;
                idxWorkspaceService.OnPropertyChanged += OnIndexWorkspaceServicePropertyChangedAsync;
                

                IEnumerable<string>? workspaceProjects = await GetProjectsInSolutionAsync(idxWorkspaceService, workspaceFileOrPath);
                if (workspaceProjects == null)
                {
                    return workspaceSrc;
                }

                // Proceed to populate output. Keep track of the file paths by project, as we get information from other
                // sources and match it with the file names from this info.
                workspaceSrc._workspaceFileOrPath = workspaceFileOrPath;
                workspaceSrc._projectSource = new List<ProjectSource>();
                // These two track the previous entry so adjacent duplicate paths collapse; for A,
                // A, B with source files requested, the second A is skipped if the first had
                // files, is queried again if the first had none, and is dropped by the continue
                // below if it also has none.
                string lastProjectAdded = "";
                int lastProjectFileCount = 0;
                ProjectSource projSrc;
                foreach (var projFilePath in workspaceProjects)
                {
                    // An adjacent duplicate project path is only taken again if the prior entry had no source files.
                    if (projFilePath != lastProjectAdded || (includeSourceFiles && lastProjectFileCount <= 0))
                    {
                        projSrc = new ProjectSource();
                        // The stored path is rooted against the workspace, while the raw index
                        // path is what is passed to GetFilesInProjectAsync and kept in
                        // lastProjectAdded for the duplicate check.
                        projSrc._projectFilePath = currentWorkspace.MakeRooted(projFilePath);
                        if (includeSourceFiles)
                        {
                            // SourceFile Paths
                            var sourceFilePaths = await GetFilesInProjectAsync(idxWorkspaceService, projFilePath);
                            if (sourceFilePaths != null)
                            {
                                var sourcePathList = new List<string>();
                                foreach (var srcFp in sourceFilePaths)
                                {
                                    sourcePathList.Add(currentWorkspace.MakeRooted(srcFp));
                                }
                                projSrc._sourceFilePaths = sourcePathList;
                            }

                            // Filter out adjacent projects with no files added.
                            if (projFilePath == lastProjectAdded && lastProjectFileCount == 0 && projSrc._sourceFilePaths.Count == 0)
                            {
                                continue;
                            }

                            // Either it's a different name, or we found something
                            lastProjectFileCount = projSrc._sourceFilePaths.Count;
                        }

                        workspaceSrc._projectSource.Add(projSrc);
                        lastProjectAdded = projFilePath;
                    }
                }

                // Requests file contexts of the native project context type for the workspace
                // location; these supply the IProjectContext objects whose pointers are attached
                // to the projects.
                var projContextResults = await currentWorkspace.GetFileContextsAsync<string>(
                        currentWorkspace.Location,
                        string.Empty,
                        new Guid[] { NativeProjectContext.ContextTypeGuid }
                    );

                // Taken once before the loop, so projects added below in folder mode do not switch
                // later contexts into matching mode: with indexed projects, contexts only attach
                // to them; without any, each context becomes a new project.
                bool hadAnyProjectSource = workspaceSrc._projectSource.Count > 0;
                foreach (var fileContextGroup in projContextResults)
                {
                    // Process each fileContext within the file context group,
                    // on a per-file basis (or all files belonging to the current project).
                    foreach (var fileContext in fileContextGroup)
                    {
                        // Check if FileContext is project-level FileContext that implements IProjectContext
                        if (fileContext.Context is IProjectContext projCtx)
                        {
                            // Find the matching workspace project collected above.
                            bool foundProj = false;
                            if (hadAnyProjectSource)
                            {
                                foreach (var existingSrc in workspaceSrc._projectSource)
                                {
                                    // Get rid of any diff in file case
                                    if (String.Compare(existingSrc._projectFilePath, projCtx.ProjectFilePath, true) == 0)
                                    {
                                        try
                                        {
                                            if (existingSrc._projectContext == (IntPtr)0)
                                            {
                                                // Marshal.GetIUnknownForObject adds a COM reference,
                                                // which must be released with Marshal.Release when
                                                // the pointer is no longer needed.
                                                existingSrc._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);
                                                foundProj = true;
                                                break;
                                            }
                                        }
                                        catch (Exception iunkExcpt)
                                        {
                                            // this really shouldn't ever happen...
                                            if (VaManagedService.Get() is not null)
                                            {
                                                VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 1");
                                            }
                                        }
                                    }
                                }
                            }

                            // If we didn't find the project, add it.
                            if (!foundProj)
                            {
                                if (!hadAnyProjectSource)
                                {
                                    try
                                    {
                                        projSrc = new ProjectSource();

                                        // No project file (folder mode). Use project dir
                                        string projFilePath = projCtx.ProjectFilePath;

                                        // An empty path or a lone semicolon means there is no
                                        // project file, so a path is built from the project
                                        // directory, joined with the display name when one is
                                        // present; for directory dir and name app, Path.Combine
                                        // gives dir\app.
                                        if (projFilePath.Length == 0 || projFilePath == ";")
                                        {
                                            if (String.IsNullOrWhiteSpace(projCtx.DisplayName))
                                            {
                                                projFilePath = projCtx.ProjectDirectory;
                                            } else
                                            {
                                                projFilePath = Path.Combine(projCtx.ProjectDirectory, projCtx.DisplayName);
                                            }
                                        }
                                        // A context without any usable path is logged and skipped
                                        // rather than added with an empty path.
                                        if (projFilePath.Length == 0)
                                        {
                                            if (VaManagedService.Get() is not null)
                                            {
                                                VaManagedService.Get().WriteToLog("ERROR: empty projFilePath from WorkspaceService");
                                            }
                                            continue;
                                        }

                                        // Just in case...
                                        if (projFilePath[projFilePath.Length - 1] == ';')
                                        {
                                            projFilePath = projFilePath.Substring(0, projFilePath.Length - 1);
                                        }
                                        projSrc._projectFilePath = projFilePath;
                                        projSrc._projectContext = Marshal.GetIUnknownForObject(fileContext.Context);

                                        if (includeSourceFiles)
                                        {
                                            // SourceFile Paths
                                            var sourceFilePaths = await GetFilesInProjectAsync(idxWorkspaceService, projCtx.ProjectFilePath);
                                            if (sourceFilePaths != null)
                                            {
                                                var sourcePathList = new List<string>();
                                                foreach (var srcFp in sourceFilePaths)
                                                {
                                                    sourcePathList.Add(currentWorkspace.MakeRooted(srcFp));
                                                }
                                                projSrc._sourceFilePaths = sourcePathList;
                                            }
                                        }
                                        workspaceSrc._projectSource.Add(projSrc);
                                    }
                                    catch (Exception excpt)
                                    {
                                        // this really shouldn't ever happen...                        
                                        if (VaManagedService.Get() is not null)
                                        {
                                            VaManagedService.Get().WriteToLog("ERROR: caught exception getting iunknown of projectContext 2");
                                        }
                                        // A failure while building this entry skips only this
                                        // context; the loop goes on with the next one.
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (VaManagedService.Get() is not null)
                                    {
                                        VaManagedService.Get().WriteToLog("ERROR: failed to find projectContext for project");
                                    }
                                }
                            }
                        }
                    }
                }

                // Indexing was already complete before the request, so no state change will be raised;
                // notify the VA service once here.
                if (prevState == idxWorkspaceService.State && (int)prevState == IndexingCompleteState)
                {
                    if (VaManagedService.Get() is not null)
                    {
                        // A state that changed during the request is reported by the subscribed
                        // handler instead, so this call only covers the case where no change event
                        // will come.
                        VaManagedService.Get().OnWorkspacePropertyChanged(IndexingAlreadyCompleteNotification);
                    }
                }
            }
            catch (Exception excpt)
            {
                // create a log message
                String excptMsg = "ERROR: VaMefSW Exception Caught (GSPA):\n" + excpt.Message + "\nCallstack:\n" + excpt.StackTrace + "\n";
                if (VaManagedService.Get() is not null)
                {
                    VaManagedService.Get().WriteToLog(excptMsg);
                }
            }
            return workspaceSrc;
        }

        /// <summary>
        /// Result of IsWorkspaceIndexerReadyAsync: no makes the caller poll again, yes lets it
        /// proceed, and failed marks the result as failed.
        /// </summary>
        private enum IsWorkspaceIndexerReady_ret { no, yes, failed }

        /// <summary>
        /// Lists the projects the index records as references of the solution file, filtered to
        /// ProjectReferenceType; the null-forgiving operator relies on the caller having checked
        /// the service for null.
        /// </summary>
        private async Task<IEnumerable<string>?> GetProjectsInSolutionAsync(IIndexWorkspaceService? idxWorkspaceService, string solutionFilePath)
        {

            // Leave these calls on whatever thread we have now.
            var files = await idxWorkspaceService!.GetFileReferencesAsync(
                    solutionFilePath,
                    false,
                    CancellationToken.None,
                    null,
                    null,
                    new int[] { ProjectReferenceType }
                );
            if (files is null)
            {
                // Thrown rather than returning null, so the caller's outer catch logs it and ends
                // the request.
                throw new NullReferenceException();
            }

            // Select is lazy: the paths are read only when the caller enumerates them.
            return files.Select(f => f.Path);
        }

        /// <summary>
        /// Lists a project's dependency references, filtered to DependencyReferenceType, as
        /// index-relative paths that the caller roots against the workspace; a null result throws
        /// just as for projects.
        /// </summary>
        private async Task<IEnumerable<string>?> GetFilesInProjectAsync(IIndexWorkspaceService? idxWorkspaceService, string projectFilePath)
        {
            // Leave these calls on whatever thread we have now.
            var dependencies = await idxWorkspaceService!.GetFileReferencesAsync(
                    projectFilePath,
                    false,
                    CancellationToken.None,
                    null,
                    null,
                    new int[] { DependencyReferenceType }
                );
            if (dependencies is null)
            {
                throw new NullReferenceException();
            }

            return dependencies.Select(d => d.Path);
        }

        /// <summary>
        /// Runs its work on the thread pool so the event raiser gets a task back at once; it reads
        /// the service through the locked field rather than the sender, so events from a service
        /// that is no longer subscribed act on the current one, or on nothing after Dispose.
        /// </summary>
        private Task OnIndexWorkspaceServicePropertyChangedAsync(object? sender, PropertyChangedEventArgs<IndexWorkspaceProperties> e)
        {
            return Task.Run(() =>
            {
                if (e.HasProperty(IndexWorkspaceProperties.State))
                {
                    IIndexWorkspaceService? svc;
                    lock (_lock)
                    {
                        svc = _subscribedIndexWorkspaceService;
                    }

                    if (svc is null)
                    {
                        return;
                    }
                    IndexWorkspaceState state = svc.State;
                    int stateValue = (int)state;
                    // Only states 3 to 5 are forwarded, passed as their integer value; a missing
                    // VaManagedService silently drops the notification.
                    if (stateValue >= IndexingCompleteState && stateValue <= LastFinalIndexingState
                        && VaManagedService.Get() is not null)
                    {
                        VaManagedService.Get().OnWorkspacePropertyChanged((int)svc.State);
                    }
                }
            });
        }

        /// <summary>
        /// Clears the service references and detaches the handler from the subscribed index
        /// service; a handler task already running then finds the field null and returns early.
        /// </summary>
        public void Dispose()
        {
            _currentWorkspaceService = null;
            _folderWorkspaceService = null;
            if (_subscribedIndexWorkspaceService != null)
            {
                _subscribedIndexWorkspaceService.OnPropertyChanged -= OnIndexWorkspaceServicePropertyChangedAsync;
                _subscribedIndexWorkspaceService = null;
            }
        }

        /// <summary>
        /// Guards _subscribedIndexWorkspaceService between the request path and the event handler;
        /// created by the field initializer so it exists before any method runs.
        /// </summary>
        private object _lock = new();

    }
}
