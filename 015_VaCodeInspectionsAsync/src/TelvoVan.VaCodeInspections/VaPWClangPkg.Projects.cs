/*
 * Keeps the PWServer's view of the open solution's projects in step with Visual Studio, and builds
 * the list and tree of inspectable C/C++ projects from the DTE object model. Project add, remove,
 * unload, reload and background-load events turn into a resend of the whole solution or a
 * one-project incremental update. `_streamedProjectGuids` caches project guids and is seeded
 * lazily from the server's "projects" table. Helpers read project files to spot UE4/UE5 projects
 * and managed C++ (CLRSupport). Settings and checker-set changes are sent to the server on the UI
 * thread through the JoinableTaskFactory, and most members that touch DTE or hierarchy objects
 * assert the UI thread first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents4, IVsSolutionLoadEvents, IVsUpdateSolutionEvents3,
        IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents, IVsRunningDocTableEvents4
    {
        #region Known projects

        // Seeds _streamedProjectGuids once per solution from the running server's project list.
        private void SeedKnownProjectsFromServer()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SeedKnownProjectsFromServer));
            // Once a seed has succeeded, this method makes no more server queries while
            // `_knownProjectsSeeded` stays true. An unreachable server returns before the flag is
            // set, so a later call tries again.
            if (_knownProjectsSeeded || !CanSendToPWServer)
                return;
            try
            {
                // An error result, a null result or a missing row list returns early with the flag
                // still false, so the next lookup miss queries the server again.
                BrowseDb.ReturnValue result = PWServer_client.BrowseDb("projects", 0, 0, 0, null, 0);
                if (result == null || !result.ok || result.Rows == null)
                    return;
                foreach (BrowseDb.DbRow row in result.Rows)
                {
                    // Each guid is stored in braced upper-case form. For example,
                    // "6f9619ff-8b86-d011-b42d-00c04fc964ff" becomes
                    // "{6F9619FF-8B86-D011-B42D-00C04FC964FF}". Rows whose Guid value is missing
                    // or does not parse are skipped.
                    if (Guid.TryParse(RowValue(row, "Guid"), out Guid guid))
                        _streamedProjectGuids.Add(guid.ToString("B").ToUpperInvariant());
                }
                // The flag is set only after every row has been read. An exception thrown during
                // the query or the loop leaves it false, although guids added before the exception
                // stay in the set.
                _knownProjectsSeeded = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: SeedKnownProjectsFromServer failed: " + e.Message);
            }
        }

        /// <summary>
        /// Checks the local cache first. On a miss it seeds from the server and checks again, so a
        /// project the server learned about elsewhere is found on the second look. A null or empty
        /// guid, or `EmptyProjectGuid`, answers false without contacting the server.
        /// </summary>
        private bool IsProjectKnownToPWCI(string guid)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsProjectKnownToPWCI));
            if (string.IsNullOrEmpty(guid) || guid == EmptyProjectGuid)
                return false;
            if (!_streamedProjectGuids.Contains(guid))
                SeedKnownProjectsFromServer();
            return _streamedProjectGuids.Contains(guid);
        }

        /// <summary>
        /// Keys and Values are parallel lists, and the loop stops at the shorter one. The first key
        /// that matches exactly (ordinal, case-sensitive) gives the value. A null row, a missing
        /// list or an absent key gives null.
        /// </summary>
        private static string RowValue(BrowseDb.DbRow row, string key)
        {
            if (row?.Keys == null || row.Values == null)
                return null;
            for (int i = 0; i < row.Keys.Count && i < row.Values.Count; i++)
                if (string.Equals(row.Keys[i], key, StringComparison.Ordinal))
                    return row.Values[i];
            return null;
        }

        #endregion

        #region Project changes

        /// <summary>
        /// Has two modes. While the solution had no C/C++ project, the first such project restarts
        /// server initialisation. Otherwise the solution is resent when the project count grew past
        /// what the last full send walked.
        /// </summary>
        internal void ResyncSolutionAfterBackgroundLoad()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResyncSolutionAfterBackgroundLoad));

            // A background load that brought the first C/C++ project re-takes the startup decision.
            if (_noCppProjects)
            {
                // If the solution is closing, or the background load still brought no C/C++
                // project, `_noCppProjects` stays true and nothing is started.
                if (_solutionClosing || !SolutionHasCppProject())
                    return;
                Trace.WriteLine("VA: background load brought the first C++ project - re-taking the startup decision");
                _noCppProjects = false;
                // Fire-and-forget: the method returns before `InitializePWServerAsync` has
                // finished. `_noCppProjects` is cleared first, so another background load during
                // that time takes the resync path instead of starting initialisation again.
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await InitializePWServerAsync(false);
                });
                return;
            }

            // Nothing is resent while the server can't take messages or while the initial include
            // question is still unanswered.
            if (!CanSendToPWServer || _awaitingInitialIncludeAnswer)
                return;
            // Resend only when the solution now holds more projects than the last full walk saw.
            int enumerated = GetSolutionProjects().Count;
            // Only counts are compared. If the last walk saw 5 projects and the solution now has
            // 7, the solution is resent; with 7 and 7, nothing is sent. Swapping one project for
            // another at the same count is not noticed here.
            if (_lastFullSendProjectCount >= enumerated)
            {
                Trace.WriteLine($"VA: background-load resync not needed - walk saw {_lastFullSendProjectCount} of {enumerated} project(s)");
                return;
            }
            Trace.WriteLine($"VA: background-load resync - walk saw {_lastFullSendProjectCount}, solution now has {enumerated}");
            // Passes the same false argument that the reparse-affected checker policy uses below.
            SendSolutionToPWServer(false);
        }

        // A removed project is parked on the server; its rows are kept unless the excluded-project
        // policy asks for cleanup.
        internal void HandleProjectRemoved(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleProjectRemoved));
            // Runs before the server check, so a pending new-project question is withdrawn even
            // when the server is unavailable.
            WithdrawNewProjectAsk(hierarchy);
            if (!CanSendToPWServer)
                return;
            RefreshEffectiveSettings();
            // Every excluded-project policy except Cleanup keeps the project's rows on the server.
            // Settings are refreshed first, so a policy changed since the last refresh takes
            // effect.
            bool keepRows = EffectiveSettings.Include.ExcludedProject != PW.PWExcludedProjectPolicy.Cleanup;
            ParkProjectLeavingSolution(hierarchy, "removed", keepRows);
        }

        internal void HandleProjectUnloaded(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleProjectUnloaded));
            // An unloaded project always keeps its rows. A pending new-project question is not
            // withdrawn here.
            ParkProjectLeavingSolution(hierarchy, "unloaded", true);
        }

        // Withdraws a pending new-project question for this project, if any.
        private void WithdrawNewProjectAsk(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(WithdrawNewProjectAsk));
            if (hierarchy == null)
                return;
            string guid = GetProjectGuid(hierarchy);
            // `_newProjectAsks` is keyed by the project guid. The entry is removed before the
            // withdrawal, so the question is withdrawn at most once per entry.
            if (!_newProjectAsks.TryGetValue(guid, out PW.PWAskRequest request))
                return;
            _newProjectAsks.Remove(guid);
            PW.PWAsk.Withdraw(request);
        }

        private void ParkProjectLeavingSolution(IVsHierarchy hierarchy, string why, bool keepRows)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ParkProjectLeavingSolution));
            if (!CanSendToPWServer || hierarchy == null)
                return;
            // Projects with no DTE object, and projects `IsInspectableProject` rejects, send
            // nothing: other kinds, a VC project whose file is missing, or a SingleFileISense
            // fallback project.
            EnvDTE.Project project = HierarchyToDteProject(DTE, hierarchy);
            if (project == null)
                return;
            string kind = null;
            try { kind = project.Kind; } catch { }
            if (!IsInspectableProject(project, kind))
                return;
            string name = null;
            string path = null;
            // Each DTE property read is guarded on its own, so a failing read leaves null. A null
            // name makes `SendProjectParked` send nothing, while a null path is sent as an empty
            // string.
            try { name = project.Name; } catch { }
            try { path = project.FullName; } catch { }
            SendProjectParked(name, GetProjectGuid(hierarchy), path, why, keepRows);
        }

        // A reloaded project the server already knows only needs an incremental change;
        // an unknown one is handled as a new project.
        internal void HandleProjectReloaded(IVsHierarchy hierarchy)
        {
            // Known projects get a queued incremental change. An unknown guid, including an empty
            // guid, goes down the new-project path.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleProjectReloaded));
            if (hierarchy == null)
                return;
            if (IsProjectKnownToPWCI(GetProjectGuid(hierarchy)))
            {
                EnqueueProjectChange(hierarchy);
                return;
            }
            HandleNewProjectAdded(hierarchy);
        }

        private void SendProjectParked(string name, string guid, string path, string why, bool keepRows)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SendProjectParked));
            // A locked target or an empty name drops the message without logging. A project with
            // the empty guid is only logged.
            if (!CanSendToPWServer || IsTargetLocked || string.IsNullOrEmpty(name))
                return;
            if (guid == EmptyProjectGuid)
            {
                Trace.WriteLine("VA: SendProjectParked - project '" + name + "' has no guid; left as it is");
                return;
            }
            try
            {
                // Sends a single-project incremental update bracketed by `InitiateSolutionUpdate`
                // and `UpdateSolutionEnd`. The project is marked unloaded, and
                // `PreserveWhenAbsent` carries `keepRows`.
                PWServer_client.InitiateSolutionUpdate(false);
                PWServer_client.UpdateSolutionProject(new UpdateSolutionProject
                {
                    Name = name,
                    Guid = guid,
                    Path = path ?? string.Empty,
                    Part = 0,
                    IsUnloaded = true,
                    PreserveWhenAbsent = keepRows,
                    IsIncrementalUpdate = true
                });
                PWServer_client.UpdateSolutionEnd(true, 0L, 0L, 0L, null, 0L, 0L, 0L, 0L);
                Trace.WriteLine("VA: SendProjectParked - project '" + name + "' " + why + "; parked, rows "
                    + (keepRows ? "kept" : "left to the next full walk"));
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: SendProjectParked - error parking project '" + name + "': " + e.Message);
            }
        }

        #endregion

        #region Solution identity and project tree

        /// <summary>
        /// The out values are always assigned, even when the result is false. The result is true
        /// only when the name, path and data directory are all non-empty.
        /// </summary>
        internal static bool TryGetPwSolutionIdentity(out string name, out string path, out string dataDir)
        {
            name = _pwSolutionName;
            path = _pwSolutionPath;
            dataDir = _pwDataDir;
            return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(dataDir);
        }

        // Whether the analysed solution identity is the solution file now open.
        internal static bool PwIdentityNamesOpenSolution()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PwIdentityNamesOpenSolution));
            if (VsSolutionService == null || string.IsNullOrEmpty(_pwSolutionPath))
                return false;
            VsSolutionService.GetSolutionInfo(out string solutionDir, out string solutionFile, out string userOptsFile);
            // Matches only when the open solution file path equals the stored path as text,
            // ignoring case. Two spellings of the same file (relative, short-name or different
            // separators) do not match. With no service, no stored path or no open solution file,
            // the answer is false.
            return !string.IsNullOrEmpty(solutionFile)
                && string.Equals(solutionFile, _pwSolutionPath, StringComparison.OrdinalIgnoreCase);
        }

        // Flat list of the solution's inspectable projects (guid, name).
        internal static List<(string Guid, string Name)> GetSolutionProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionProjects));
            var projects = new List<(string Guid, string Name)>();
            // Builds the tree without classification, so no file is read for language.
            // `IsUnrealEngineProject` still reads the head of project files whose names start with
            // UE4 or UE5.
            Flatten(GetSolutionProjectTree(false), projects);
            return projects;

            void Flatten(List<PW.PWProjectTreeNode> nodes, List<(string Guid, string Name)> into)
            {
                // Walks the tree depth-first in pre-order. Folder nodes add nothing themselves and
                // only contribute their children, so the list order follows the solution order.
                foreach (PW.PWProjectTreeNode node in nodes)
                {
                    if (!node.IsFolder)
                        into.Add((node.Guid, node.Name));
                    Flatten(node.Children, into);
                }
            }
        }

        // The solution's inspectable projects as a tree of solution folders and projects.
        // withLanguage adds the classification (a project-file read per project).
        internal static List<PW.PWProjectTreeNode> GetSolutionProjectTree(bool withLanguage = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionProjectTree));
            var tree = new List<PW.PWProjectTreeNode>();
            try
            {
                EnvDTE.DTE dte = DTE;
                // With no DTE the tree is empty. An exception part-way through the enumeration is
                // logged and returns the nodes built before it.
                if (dte == null)
                    return tree;
                foreach (EnvDTE.Project project in dte.Solution.Projects)
                {
                    PW.PWProjectTreeNode node = BuildProjectTreeNode(project, withLanguage);
                    if (node != null)
                        tree.Add(node);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: GetSolutionProjectTree failed: " + e.Message);
            }
            return tree;
        }

        private static PW.PWProjectTreeNode BuildProjectTreeNode(EnvDTE.Project project, bool withLanguage)
        {
            // Recurses through solution folders. Each loaded or unloaded inspectable project
            // becomes a leaf, and anything else returns null so the caller drops it.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildProjectTreeNode));
            if (project == null)
                return null;
            string kind = null;
            try { kind = project.Kind; } catch { }

            // A solution folder is kept only when it holds at least one inspectable project.
            if (string.Equals(kind, _solutionFolderKind, StringComparison.OrdinalIgnoreCase))
            {
                var folder = new PW.PWProjectTreeNode { Name = SafeProjectName(project), IsFolder = true };
                try
                {
                    if (project.ProjectItems != null)
                    {
                        foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                        {
                            EnvDTE.Project subProject = null;
                            // A plain item in a solution folder has no sub-project, or the read
                            // throws. Either way the recursive call returns null and the item is
                            // skipped.
                            try { subProject = item.SubProject; } catch { }
                            PW.PWProjectTreeNode child = BuildProjectTreeNode(subProject, withLanguage);
                            if (child != null)
                                folder.Children.Add(child);
                        }
                    }
                }
                catch { }
                // Empty folders vanish at every level. If folder A holds only folder B, and B
                // holds only a C# project, B returns null, A has no children and A is dropped too.
                if (folder.Children.Count <= 0)
                    return null;
                return folder;
            }

            if (!IsInspectableProject(project, kind))
                return null;
            string guid = GetProjectGuid(project);
            // A project without a guid is left out of the tree, and so from every list built from
            // it.
            if (string.IsNullOrEmpty(guid))
                return null;
            bool isUnloaded = string.Equals(kind, _unloadedProjectKind, StringComparison.OrdinalIgnoreCase);
            // When `withLanguage` is false, `Language` keeps the enum default and no
            // classification read happens. `IsUnrealEngine` is computed for every project node
            // either way.
            return new PW.PWProjectTreeNode
            {
                Guid = guid,
                Name = SafeProjectName(project),
                IsUnloaded = isUnloaded,
                IsUnrealEngine = IsUnrealEngineProject(ResolveProjectFilePath(project)),
                Language = withLanguage ? ClassifyProject(project, isUnloaded) : default(PW.PWProjectLanguage)
            };
        }

        #endregion

        #region Unreal Engine detection

        /// <summary>
        /// Collects the leaf projects flagged as UE4/UE5 in pre-order. It walks the same tree, so
        /// it holds only inspectable projects that have a guid.
        /// </summary>
        internal static List<(string Guid, string Name)> GetUnrealEngineProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetUnrealEngineProjects));
            var result = new List<(string Guid, string Name)>();
            Collect(GetSolutionProjectTree(false));
            return result;

            void Collect(List<PW.PWProjectTreeNode> nodes)
            {
                foreach (PW.PWProjectTreeNode node in nodes)
                {
                    if (!node.IsFolder && node.IsUnrealEngine && !string.IsNullOrEmpty(node.Guid))
                        result.Add((node.Guid, node.Name));
                    Collect(node.Children);
                }
            }
        }

        // An arriving Unreal Engine project is skipped when the global settings say so and the
        // solution's own settings don't override the project selection.
        private bool ShouldSkipArrivingUnrealEngineProject(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShouldSkipArrivingUnrealEngineProject));
            // While the initial include question is pending or unanswered, an arriving project is
            // never skipped here.
            if (_pendingInitialIncludeAsk || _awaitingInitialIncludeAnswer)
                return false;
            if (!IsUnrealEngineProject(HierarchyProjectFilePath(hierarchy)))
                return false;
            PW.PWSettings settings = PW.PWSettingsStore.Global;
            // A skip needs `InitialInclude` left at its default and `SkipUnrealEngineProject`
            // switched on in the global settings. Without a full solution identity, the project is
            // not skipped.
            if (settings.Include.InitialInclude != default || !settings.SkipUnrealEngineProject)
                return false;
            if (!TryGetPwSolutionIdentity(out string name, out string path, out string dataDir))
                return false;
            // When `LoadSolution` returns null, the `?.` yields null, null != true holds, and the
            // project is skipped. Only a solution whose project selection is marked Overridden
            // keeps it.
            return PW.PWSettingsStore.LoadSolution(dataDir, name, path)?.Projects.Overridden != true;
        }

        private static string HierarchyProjectFilePath(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HierarchyProjectFilePath));
            try
            {
                // Asks for the root item's document moniker. Hierarchies that aren't `IVsProject`,
                // or a call that does not return S_OK, give null.
                if (hierarchy is IVsProject project
                    && project.GetMkDocument(VSConstants.VSITEMID_ROOT, out string path) == VSConstants.S_OK)
                    return path;
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: HierarchyProjectFilePath failed: " + e.Message);
            }
            return null;
        }

        // Whether a project file belongs to Unreal Engine: its name starts with UE4/UE5 and its
        // RootNamespace is UE4 or UE5.
        private static bool IsUnrealEngineProject(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // Naming convention first, so the file is only read for projects that could match.
            // Only the top of the file is read, where the RootNamespace marker sits.
            // Any failure (unreadable or missing file, bad encoding) answers `false`.
            string name;
            try { name = System.IO.Path.GetFileNameWithoutExtension(path); }
            catch { return false; }
            // Example: "UE5.vcxproj" passes this check and is opened; "MyGame.vcxproj" returns
            // false without touching the disk.
            if (name == null || (!name.StartsWith("UE4", StringComparison.OrdinalIgnoreCase)
                              && !name.StartsWith("UE5", StringComparison.OrdinalIgnoreCase)))
                return false;

            try
            {
                if (!System.IO.File.Exists(path))
                    return false;
                string head;
                // `FileShare.ReadWrite` lets the read succeed while another process has the file
                // open for writing. The StreamReader picks the encoding from a byte-order mark
                // when the file has one.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                           System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs, true))
                {
                    char[] buf = new char[UnrealProbeChars];
                    // A single Read call fills at most `UnrealProbeChars` characters and may
                    // return fewer. A RootNamespace element lying past the characters read is not
                    // found, and the answer is false.
                    int n = sr.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        return false;
                    head = new string(buf, 0, n);
                }
                var m = _rootNamespaceRe.Match(head);
                if (!m.Success)
                    return false;
                // The first regex capture is trimmed and compared to UE4 or UE5 ignoring case. So
                // " ue5 " matches, and "UE5Game" does not.
                string ns = m.Groups[1].Value.Trim();
                return string.Equals(ns, "UE4", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ns, "UE5", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: IsUnrealEngineProject('" + path + "') failed: " + e.Message);
                return false;
            }
        }

        #endregion

        #region Project classification (design role + language)

        // The language a project declares.
        private static PW.PWProjectLanguage ClassifyProject(
            EnvDTE.Project project, bool isUnloaded)
        {
            // For an unloaded project with a file name, a name not ending in .vcxproj or .vcproj
            // gives NotCpp. Every other case is Cpp or ManagedCpp, depending on CLRSupport. For
            // example, an unloaded "Tool.csproj" gives NotCpp. An unloaded project with no
            // resolvable path reaches `ProjectFileIsManaged(null)`, which is false, and so gives
            // Cpp.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ClassifyProject));
            string path = ResolveProjectFilePath(project);
            // An unloaded project is told apart only by its file name.
            if (isUnloaded && !string.IsNullOrWhiteSpace(path)
                && !path.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase)
                && !path.EndsWith(".vcproj", StringComparison.OrdinalIgnoreCase))
                return PW.PWProjectLanguage.NotCpp;
            return ProjectFileIsManaged(path)
                ? PW.PWProjectLanguage.ManagedCpp
                : PW.PWProjectLanguage.Cpp;
        }

        // Full path of a DTE project's own project file. Unloaded projects' FullName is
        // empty but UniqueName carries the project-file path.
        private static string ResolveProjectFilePath(EnvDTE.Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResolveProjectFilePath));
            string path = null;
            // FullName wins when it is non-blank. Otherwise UniqueName is used, taken as-is when
            // rooted.
            try { path = project.FullName; } catch { }
            if (!string.IsNullOrWhiteSpace(path))
                return path;
            try { path = project.UniqueName; } catch { }
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                if (System.IO.Path.IsPathRooted(path))
                    return path;
                string solutionFull = null;
                try { solutionFull = DTE?.Solution?.FullName; } catch { }
                if (string.IsNullOrEmpty(solutionFull))
                    return null;
                // A relative UniqueName is resolved against the solution file's folder. For
                // example, a solution at D:\work\App.sln with UniqueName "Lib\Lib.vcxproj" gives
                // D:\work\Lib\Lib.vcxproj. With no solution path, or a path that throws, the
                // result is null.
                string dir = System.IO.Path.GetDirectoryName(solutionFull);
                return string.IsNullOrEmpty(dir) ? null : System.IO.Path.Combine(dir, path);
            }
            catch { return null; }
        }

        // Managed = the project file sets CLRSupport to anything but false (values starting
        // with '$' are ignored). Unreadable files count as unmanaged.
        private static bool ProjectFileIsManaged(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                if (!System.IO.File.Exists(path))
                    return false;
                // Reads the whole file, unlike the head-only probe above. Any one qualifying
                // CLRSupport match answers true.
                string content = System.IO.File.ReadAllText(path);
                foreach (Match m in _clrSupportRe.Matches(content))
                {
                    var value = m.Groups[1].Value.Trim();
                    // For example, "true" or "Pure" counts as managed, while "false", an empty
                    // value or "$(SomeProp)" is passed over and the next match is tried.
                    if (value.Length > 0 && value[0] != '$'
                        && !value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: ProjectFileIsManaged('" + path + "') failed: " + e.Message);
            }
            return false;
        }

        private static string SafeProjectName(EnvDTE.Project project)
        {
            // Returns "?" when the name is null or the read throws, so tree nodes and log lines
            // always carry some name.
            try { return project.Name ?? "?"; }
            catch { return "?"; }
        }


        /// <summary>
        /// An unloaded-kind project is accepted with no file check. A VC project must have a
        /// FullName that exists on disk and must not be a SingleFileISense project. Every other
        /// kind is rejected.
        /// </summary>
        private static bool IsInspectableProject(EnvDTE.Project project, string kind)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsInspectableProject));

            // Unloaded project: kept, even though its document tree is gone.
            if (string.Equals(kind, _unloadedProjectKind, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.Equals(kind, _vcProjectKind, StringComparison.OrdinalIgnoreCase))
                return false;

            string projectPath = null;
            try { projectPath = project.FullName; } catch { }
            return !string.IsNullOrWhiteSpace(projectPath)
                && System.IO.File.Exists(projectPath)
                && !IsSingleFileISenseProject(projectPath);
        }

        // VS's IntelliSense-fallback project for a loose .c/.cpp editor window: a _sfi_* project
        // file inside a SingleFileISense folder.
        private static bool IsSingleFileISenseProject(string projectPath)
        {
            // Both conditions must hold. An "_sfi_x.vcxproj" in any other folder, or any other
            // file name inside SingleFileISense, is still inspectable.
            return System.IO.Path.GetFileName(projectPath).StartsWith("_sfi_", StringComparison.OrdinalIgnoreCase)
                && string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(projectPath)),
                    "SingleFileISense", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loaded projects are judged the same way as in `IsInspectableProject`. Unloaded ones are
        /// judged by the .vcxproj or .vcproj extension of FullName or UniqueName, so an unloaded
        /// .csproj is not C/C++ here, although `IsInspectableProject` accepts it.
        /// </summary>
        private static bool IsCppProject(EnvDTE.Project project, string kind)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsCppProject));
            if (project == null)
                return false;

            bool loaded = string.Equals(kind, _vcProjectKind, StringComparison.OrdinalIgnoreCase);
            bool unloaded = string.Equals(kind, _unloadedProjectKind, StringComparison.OrdinalIgnoreCase);
            if (!loaded && !unloaded)
                return false;

            string path = null;
            try { path = project.FullName; } catch { }
            if (!unloaded)
                return !string.IsNullOrWhiteSpace(path)
                    && System.IO.File.Exists(path)
                    && !IsSingleFileISenseProject(path);

            if (string.IsNullOrWhiteSpace(path))
                try { path = project.UniqueName; } catch { }
            if (string.IsNullOrWhiteSpace(path))
                return true;                // kind already says C++ scope
            return path.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".vcproj", StringComparison.OrdinalIgnoreCase);
        }

        // True when the solution holds at least one C/C++ project, loaded or unloaded.
        internal static bool SolutionHasCppProject()
        {
            // Leans towards true: a missing DTE or an exception answers true, so enumeration
            // trouble never makes initialisation conclude the solution has no C/C++ project.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SolutionHasCppProject));
            try
            {
                EnvDTE.DTE dte = DTE;
                if (dte == null)
                    return true;    // enumeration impossible: fall through to a full send

                foreach (EnvDTE.Project p in EnumerateProjects(dte))
                {
                    string kind = null;
                    try { kind = p.Kind; } catch { }
                    if (IsCppProject(p, kind))
                        return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: SolutionHasCppProject failed: " + e.Message);
                return true;
            }
        }

        // A hierarchy is C/C++ when its DTE project passes IsCppProject; a hierarchy without
        // a DTE project is not.
        private static bool IsCppHierarchy(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsCppHierarchy));
            // Delegates to `IsCppProject`, so an unloaded hierarchy counts only by its file
            // extension, or when it has no path at all.
            EnvDTE.Project project = HierarchyToDteProject(DTE, hierarchy);
            if (project == null)
                return false;
            string kind = null;
            try { kind = project.Kind; } catch { }
            return IsCppProject(project, kind);
        }

        #endregion

        #region Settings and checkers changes

        internal static void OnPWSettingsChanged()
        {
            // Subscribers are told first, and an exception thrown by one of them is swallowed. The
            // settings are then sent later on the main thread, so the call returns before anything
            // reaches the server. Unlike `OnPWOverridesChanged`, the solution is not resent here.
            try { PWOverridesChanged?.Invoke(null, EventArgs.Empty); } catch { }
            var inst = Instance;
            if (inst == null)
                return;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                inst.SendPWSettingsToPWServer();
            });
        }

        // Raised when a solution's overrides or the settings change, or the settings are reloaded.
        internal static event EventHandler PWOverridesChanged;

        // Announces that the settings have just been reloaded from disk.
        internal static void NotifyPWOverridesReloaded()
        {
            // Only raises `PWOverridesChanged`; nothing is sent to the server.
            try { PWOverridesChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        // An analysed solution's overrides changed: send the settings, then the solution.
        internal static void OnPWOverridesChanged()
        {
            try { PWOverridesChanged?.Invoke(null, EventArgs.Empty); } catch { }
            var inst = Instance;
            if (inst == null)
                return;
            // Settings go before the solution, so the resend is made with the new settings.
            // `CanSendToPWServer` is checked after the switch to the main thread, because the
            // connection can change before the queued work runs.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (!CanSendToPWServer)
                    return;
                inst.SendPWSettingsToPWServer();
                inst.SendSolutionToPWServer(false);
            });
        }

        // The checker set may have changed: resend the solution as the change policy says,
        // unless the recomputed set matches the one already sent.
        internal void RequestSolutionResyncForCheckersChange()
        {
            if (!CanSendToPWServer)
                return;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Checked again after the thread switch, because the server can become unavailable
                // between scheduling and running.
                if (!CanSendToPWServer)
                    return;
                BuildPWCheckersConfig(out string checkersList, out string checkersArgs,
                    out Dictionary<string, string> checkersOptions, out string checkersSetName);
                // When nothing has been sent yet (`_lastSentCheckersSignature` is null), the
                // change always goes ahead. Otherwise a recomputed signature equal to the last one
                // sent means there is nothing to do.
                if (_lastSentCheckersSignature != null
                    && CheckersSignature(checkersList, checkersArgs, checkersOptions) == _lastSentCheckersSignature)
                    return;
                RefreshEffectiveSettings();
                // Reparse sends with false and accept sends with true. A policy value outside the
                // three cases sends nothing.
                switch (EffectiveSettings.Checkers.ChangePolicy)
                {
                    case PW.PWChangePolicy.ReparseAffected:
                        SendSolutionToPWServer(false);
                        break;
                    case PW.PWChangePolicy.AcceptSilently:
                        SendSolutionToPWServer(true);
                        break;
                    case PW.PWChangePolicy.Ask:
                        // Each choice first stores its policy for the solution through the
                        // Remember checkbox, then sends. If the user never answers, nothing is
                        // sent.
                        var remember = new PW.PWAskCheckbox(RememberForSolutionLabel);
                        var choices = new List<PW.PWAskOption>
                        {
                            new PW.PWAskOption("Reparse affected", () =>
                            {
                                RememberCheckersPolicyForSolution(remember, PW.PWChangePolicy.ReparseAffected);
                                SendSolutionToPWServer(false);
                            }),
                            new PW.PWAskOption("Accept as new", () =>
                            {
                                RememberCheckersPolicyForSolution(remember, PW.PWChangePolicy.AcceptSilently);
                                SendSolutionToPWServer(true);
                            })
                        };
                        PW.PWAsk.Ask("Checker set changed",
                            "The checker set changed. What should project-wide inspections do?", choices, remember);
                        break;
                }
            });
        }

        // Once per open solution: compares the checker set the stored results were parsed with
        // against the current one. Returns true when the user is being asked.
        private bool ResolveStoredCheckersConfigOnOpen(ref bool suppressReparse)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResolveStoredCheckersConfigOnOpen));
            // The flag is set before any check, so the comparison runs at most once, even when it
            // returns early for lack of stored data.
            if (_checkersOnOpenResolved)
                return false;
            _checkersOnOpenResolved = true;
            PW.PWCheckersStateGroup parsed = LoadParsedCheckers();
            // With no stored parse record or hash, there is nothing to compare: the method returns
            // false and `suppressReparse` is unchanged.
            if (parsed == null || string.IsNullOrEmpty(parsed.ParsedSignatureHash))
                return false;
            BuildPWCheckersConfig(out string checkersList, out string checkersArgs,
                out Dictionary<string, string> checkersOptions, out string checkersSetName);
            // The stored value is a hash, so the current signature is hashed with
            // `CheckersSignatureHash` before the comparison. Equal hashes end the method with
            // `suppressReparse` untouched.
            if (parsed.ParsedSignatureHash == CheckersSignatureHash(CheckersSignature(checkersList, checkersArgs, checkersOptions)))
                return false;
            RefreshEffectiveSettings();
            // A null Checkers group counts as ReparseAffected. Only AcceptSilently sets
            // `suppressReparse`, and only Ask returns true. ReparseAffected and any other value
            // return false and leave `suppressReparse` unchanged.
            PW.PWChangePolicy policy = EffectiveSettings.Checkers?.ChangePolicy ?? PW.PWChangePolicy.ReparseAffected;
            switch (policy)
            {
                case PW.PWChangePolicy.AcceptSilently:
                    suppressReparse = true;
                    return false;
                case PW.PWChangePolicy.Ask:
                    AskStoredCheckersConfigOnOpen(parsed.ParsedSetName, checkersSetName);
                    return true;
                default:
                    return false;
            }
        }

        #endregion
    }
}
