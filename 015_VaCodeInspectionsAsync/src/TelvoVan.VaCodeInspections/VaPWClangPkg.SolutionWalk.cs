using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using TelvoVan.VaCodeInspections.PW;

namespace TelvoVan.VaCodeInspections
{
	partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionEvents4,
		IVsSolutionLoadEvents, IVsUpdateSolutionEvents3, IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents,
		IVsRunningDocTableEvents4
	{
		// Typed view of the inspector for its newer members - null when the loaded inspector exports an older
		// interface.
		static TelvoVan.VaCodeInspections.IPC.IProjectItemInspector2 SolutionWalkerInspector2
		{
			get { return _solutionWalkerInspector as TelvoVan.VaCodeInspections.IPC.IProjectItemInspector2; }
		}

		// Invalidates the inspector's per-project options cache after project options changed.
		static void ClearInspectorConfigCache()
		{
			SolutionWalkerInspector2?.ClearProjectOptionsCache();
		}

		// Invalidates the RW inspector's per-(file, config) sanitize cache after the sanitize option set changed.
		static void ClearInspectorSanitizeCache()
		{
			SolutionWalkerInspector2?.ClearSanitizeCache();
		}

		// Reads and resets the inspector's per-pass walk counters - zeros when the wrapper can't (old VS dll or a
		// prebuilt).
		static TelvoVan.VaCodeInspections.IPC.ConfigCounters TakeInspectorConfigCounters()
		{
			return SolutionWalkerInspector2?.TakeConfigCounters()
				?? new TelvoVan.VaCodeInspections.IPC.ConfigCounters();
		}

		// Per-pass item-walk counters: items enumerated, file items collected, and how the walk's time splits between
		// enumerating collections and probing items for files.
		struct WalkItemCounters
		{
			public long Visited, Collected, Enum_ms, Probe_ms;
		}

		// Reads and resets the per-pass item-walk counters (Stopwatch ticks -> milliseconds).
		static WalkItemCounters TakeWalkItemCounters()
		{
			var counters = new WalkItemCounters
			{
				Visited = _walkItemsVisited, Collected = _walkItemsCollected,
				Enum_ms = TicksToMs(_walkItemEnum_ticks), Probe_ms = TicksToMs(_walkItemProbe_ticks)
			};
			_walkItemsVisited = 0; _walkItemsCollected = 0; _walkItemEnum_ticks = 0; _walkItemProbe_ticks = 0;
			return counters;
		}

		static long TicksToMs(long ticks)
		{
			return System.Diagnostics.Stopwatch.Frequency > 0 ? ticks * 1000 / System.Diagnostics.Stopwatch.Frequency : 0;
		}

		// Asks what to do when the solution's results were parsed with other checkers than the ones now in effect -
		// offers the stored set as well when it differs from the current one and still exists.
		void AskStoredCheckersConfigOnOpen(string storedSetName, string currentSetName)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			var remember = new PWAskCheckbox(RememberForSolutionLabel);
			var options = new List<PWAskOption>
			{
				new PWAskOption("Reparse affected", () =>
				{
					RememberCheckersPolicyForSolution(remember, PWChangePolicy.ReparseAffected);
					SendSolutionToPWServer(false);
				}),
				new PWAskOption("Accept as new", () =>
				{
					RememberCheckersPolicyForSolution(remember, PWChangePolicy.AcceptSilently);
					SendSolutionToPWServer(true);
				})
			};
			bool offerStoredSet = !string.IsNullOrEmpty(storedSetName)
				&& !string.Equals(storedSetName, currentSetName, StringComparison.OrdinalIgnoreCase)
				&& CheckerSetExists(storedSetName);
			if (offerStoredSet)
			{
				options.Add(new PWAskOption("Use '" + storedSetName + "' for this solution", () =>
				{
					KeepCheckerSetForSolution(storedSetName);
					SendSolutionToPWServer(false);
				}));
			}
			string message = offerStoredSet
				? "These results were parsed with '" + storedSetName + "'; inspections now use '" + currentSetName + "'."
				: "These results were parsed with different checkers.";
			_checkersOnOpenAsk = PWAsk.Ask("Checkers changed", message, options, remember);
		}

		// Whether a checker set of that name is available (case-insensitive); false when the catalog can't be read.
		static bool CheckerSetExists(string setName)
		{
			try
			{
				return QuickFixCatalog.GetAvailableCheckerSets()
					.Any(s => string.Equals(s, setName, StringComparison.OrdinalIgnoreCase));
			}
			catch
			{
				return false;
			}
		}

		// Keeps the given checker set for THIS solution only: stores a solution-level override of the set name.
		void KeepCheckerSetForSolution(string setName)
		{
			RememberForSolution((sol, global) =>
			{
				if (sol.Checkers?.Overridden != true)
				{
					// First time saved for this solution - start from the global settings; only the name differs.
					sol.Checkers = global.Checkers;
				}
				sol.Checkers.Overridden = true;
				sol.Checkers.SetName = setName;
			});
		}

		// Stores a solution-level settings tweak: a full settings copy for THIS solution, where only the chosen fields
		// override the global settings - every other field keeps the global settings.
		void RememberForSolution(Action<PWSettings, PWSettings> apply)
		{
			if (!TryGetPwSolutionIdentity(out string solutionName, out string solutionPath, out string solutionFilePath))
			{
				return; // no saved solution
			}
			try
			{
				PWSettings solutionSettings = PWSettingsStore.LoadSolution(solutionFilePath, solutionName, solutionPath) ?? new PWSettings();
				apply(solutionSettings, PWSettingsStore.LoadGlobal());
				PWSettingsStore.SaveSolution(solutionSettings, solutionFilePath, solutionName, solutionPath);
				RefreshEffectiveSettings();
				NotifyPWOverridesReloaded();
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("VA: RememberForSolution failed: " + ex.Message);
			}
		}

		// Remembers a change-time policy for this solution only, when its checkbox is ticked.
		void RememberCheckersPolicyForSolution(PWAskCheckbox remember, PWChangePolicy policy)
		{
			if (remember?.Checked != true)
			{
				return;
			}
			RememberForSolution((sol, global) =>
			{
				if (sol.Checkers?.Overridden != true)
				{
					sol.Checkers = global.Checkers; // start from the global values - only the policy differs
				}
				sol.Checkers.Overridden = true;
				sol.Checkers.ChangePolicy = policy;
			});
		}

		// Remembers a new-project policy for this solution only, when its checkbox is ticked.
		void RememberNewProjectPolicyForSolution(PWAskCheckbox remember, PWNewProjectPolicy policy)
		{
			if (remember?.Checked != true)
			{
				return;
			}
			RememberForSolution((sol, global) =>
			{
				if (sol.Include?.Overridden != true)
				{
					sol.Include = global.Include; // start from the global values - only the policy differs
				}
				sol.Include.Overridden = true;
				sol.Include.NewProject = policy;
			});
		}

		// Saved "parsed under" marker for this solution (CheckersState in the solution settings), or null.
		PWCheckersStateGroup LoadParsedCheckers()
		{
			if (!TryGetPwSolutionIdentity(out string solutionName, out string solutionPath, out string solutionFilePath))
			{
				return null;
			}
			return PWSettingsStore.LoadSolution(solutionFilePath, solutionName, solutionPath)?.CheckersState;
		}

		// Saves the "parsed under" marker for this solution.
		void RememberParsedCheckers(string setName, string signatureHash)
		{
			if (!TryGetPwSolutionIdentity(out string solutionName, out string solutionPath, out string solutionFilePath))
			{
				return;
			}
			PWSettings solutionSettings = PWSettingsStore.LoadSolution(solutionFilePath, solutionName, solutionPath) ?? new PWSettings();
			PWCheckersStateGroup state = solutionSettings.CheckersState ?? (solutionSettings.CheckersState = new PWCheckersStateGroup());
			if (state.ParsedSignatureHash == signatureHash && state.ParsedSetName == (setName ?? ""))
			{
				return; // no change - don't touch the file
			}
			state.ParsedSetName = setName ?? "";
			state.ParsedSignatureHash = signatureHash;
			PWSettingsStore.SaveSolution(solutionSettings, solutionFilePath, solutionName, solutionPath);
		}

		// Clears the saved marker for this solution.
		internal static void ForgetParsedCheckers()
		{
			if (!TryGetPwSolutionIdentity(out string solutionName, out string solutionPath, out string solutionFilePath))
			{
				return;
			}
			PWSettings solutionSettings = PWSettingsStore.LoadSolution(solutionFilePath, solutionName, solutionPath);
			if (solutionSettings?.CheckersState == null || string.IsNullOrEmpty(solutionSettings.CheckersState.ParsedSignatureHash))
			{
				return;
			}
			solutionSettings.CheckersState = new PWCheckersStateGroup();
			PWSettingsStore.SaveSolution(solutionSettings, solutionFilePath, solutionName, solutionPath);
		}

		// The inspector's change event fires many times in a burst - one resync per burst.
		static void OnProjectSettingsChanged(object sender, EventArgs e)
		{
			lock (_settingsChangeLock)
			{
				_settingsChangeTimer?.Dispose();
				_settingsChangeTimer = new Timer(_ =>
				{
					lock (_settingsChangeLock)
					{
						_settingsChangeTimer?.Dispose();
						_settingsChangeTimer = null;
					}
					// Queued onto the UI thread - the timer fires on a pool thread.
					_ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
					{
						await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
						if (!CanSendToPWServer)
						{
							return;
						}
						System.Diagnostics.Trace.WriteLine("VA: project settings changed - resyncing the solution");
						Instance?.SendSolutionToPWServer(false);
					});
				}, null, DebounceMs, Timeout.Infinite);
			}
		}

		// Loads the inspector assembly that matches this Visual Studio version (major version of DTE.Version) and
		// subscribes to its change event.
		static TelvoVan.VaCodeInspections.IPC.IProjectItemInspector GetOrLoadSolutionWalkerInspector(EnvDTE.DTE dte)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			if (_solutionWalkerInspector != null)
			{
				return _solutionWalkerInspector;
			}
			if (!Version.TryParse(dte.Version, out Version vsVersion))
			{
				return null;
			}
			string inspectorAssemblyName;
			switch (vsVersion.Major)
			{
			case 18: inspectorAssemblyName = "VaCodeInspections.VisualStudio.18.0"; break; // VS 2026
			case 17: inspectorAssemblyName = "VaCodeInspections.VisualStudio.17.0"; break; // VS 2022
			case 16: inspectorAssemblyName = "VaCodeInspections.VisualStudio.16.0"; break; // VS 2019
			case 15: inspectorAssemblyName = "VaCodeInspections.VisualStudio.15.0"; break; // VS 2017
			case 14: inspectorAssemblyName = "VaCodeInspections.VisualStudio.14.0"; break; // VS 2015
			case 12: inspectorAssemblyName = "VaCodeInspections.VisualStudio.12.0"; break; // VS 2013
			case 11: inspectorAssemblyName = "VaCodeInspections.VisualStudio.11.0"; break; // VS 2012
			case 10: inspectorAssemblyName = "VaCodeInspections.VisualStudio.10.0"; break; // VS 2010
			default:
				System.Diagnostics.Trace.WriteLine($"VA: GetOrLoadSolutionWalkerInspector - unsupported DTE version {vsVersion.Major}");
				return null;
			}
			try
			{
				System.Reflection.Assembly inspectorAssembly = System.Reflection.Assembly.Load(inspectorAssemblyName);
				if (inspectorAssembly == null)
				{
					return null;
				}
				System.Type inspectorType = System.Linq.Enumerable.FirstOrDefault(inspectorAssembly.GetTypes(),
					t => System.Linq.Enumerable.Any(t.GetInterfaces(), i => i == typeof(TelvoVan.VaCodeInspections.IPC.IProjectItemInspector)));
				if (inspectorType == null)
				{
					return null;
				}
				_solutionWalkerInspector = Activator.CreateInstance(inspectorType) as TelvoVan.VaCodeInspections.IPC.IProjectItemInspector;
				if (_solutionWalkerInspector != null)
				{
					_solutionWalkerInspector.SomethingChanged += OnProjectSettingsChanged;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("VA: GetOrLoadSolutionWalkerInspector - load failed: " + ex.Message);
			}
			return _solutionWalkerInspector;
		}

		// Opens the VS wait dialog for a solution walk and records the server epoch the walk started under. Nested
		// walks share the outer walk's dialog.
		static void BeginWalkDialog()
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			_walkServerEpochs.Push(System.Threading.Volatile.Read(ref _pwServerEpoch));
			if (_walkServerEpochs.Count > 1)
			{
				return; // already in progress - nested walks share the outer walk's dialog
			}
			_walkCancelled = false;
			_walkDialogNextPoll = 0;
			_walkDialogMessage = "Code Inspection is reading project settings";
			try
			{
				if (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsThreadedWaitDialogFactory))
						is Microsoft.VisualStudio.Shell.Interop.IVsThreadedWaitDialogFactory factory)
				{
					factory.CreateInstance(out Microsoft.VisualStudio.Shell.Interop.IVsThreadedWaitDialog2 dialog);
					if (dialog != null
						&& Microsoft.VisualStudio.ErrorHandler.Succeeded(dialog.StartWaitDialog(
							"Visual Assist", _walkDialogMessage, WalkDialogCancelHint,
							null, null, 5 /* DelayToShowDialogSecs */, true /* fIsCancelable */, true /* ShowMarqueeProgress */)))
					{
						_walkDialog = dialog;
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("VA: walk wait dialog not started: " + ex.Message);
			}
		}

		// The per-project phase line shown by the walk dialog - set between projects on the main thread only.
		static void SetWalkDialogProject(string projectName, int index, int count)
		{
			_walkDialogMessage = $"Code Inspection is reading project settings: {projectName} ({index} of {count})";
			_walkDialogNextPoll = 0; // surface the update at the next poll
		}

		// Polled during a walk: true when sending is no longer possible, the server restarted since the walk began, or
		// the wait dialog was cancelled. Updates the dialog at most once per WalkDialogPollMs.
		static bool WalkCancelRequested()
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			if (!CanSendToPWServer || _walkServerEpochs.Peek() != System.Threading.Volatile.Read(ref _pwServerEpoch))
			{
				return true;
			}
			if (_walkCancelled || _walkDialog == null)
			{
				return _walkCancelled;
			}
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			if (now < _walkDialogNextPoll)
			{
				return false;
			}
			_walkDialogNextPoll = now + System.Diagnostics.Stopwatch.Frequency * WalkDialogPollMs / 1000;
			try
			{
				_walkDialog.UpdateProgress(_walkDialogMessage, $"{_walkItemsVisited:N0} items read. {WalkDialogCancelHint}",
					null, 0, 0, false, out bool cancelled);
				_walkCancelled = cancelled;
			}
			catch { }
			return _walkCancelled;
		}

		// Closes the walk's surface - ends the surface ONLY when no walk is still on the stack (pass nesting).
		// Returns whether cancel had been requested.
		static bool EndWalkDialog()
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			_walkServerEpochs.Pop();
			if (_walkServerEpochs.Count > 0)
			{
				return false;
			}
			bool cancelled = _walkCancelled;
			try { _walkDialog?.EndWaitDialog(out _); } catch { }
			_walkDialog = null;
			_walkCancelled = false;
			return cancelled;
		}

		// Cancel is treated as the user asking to turn Code Inspection off for this solution.
		void DisableAfterCancelledWalk()
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			System.Diagnostics.Trace.WriteLine("VA: solution walk cancelled from the wait dialog - disabling Code Inspection for this solution");
			try
			{
				DisablePWForCurrentSolution();
				LastSolutionSendResult = "cancelled - Code Inspection turned off for this solution";
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("VA: disabling after a cancelled walk failed: " + ex.Message);
			}
		}

		// All projects of the solution, with solution folders flattened.
		static IEnumerable<EnvDTE.Project> EnumerateProjects(EnvDTE.DTE dte)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			foreach (EnvDTE.Project project in dte.Solution.Projects)
			{
				foreach (EnvDTE.Project flattened in FlattenProject(project))
				{
					yield return flattened;
				}
			}
		}

		// A project itself, or - for a solution folder - the projects nested in it.
		static IEnumerable<EnvDTE.Project> FlattenProject(EnvDTE.Project project)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			if (project == null)
			{
				yield break;
			}
			if (string.Equals(project.Kind, _solutionFolderKind, StringComparison.OrdinalIgnoreCase))
			{
				if (project.ProjectItems == null)
				{
					yield break;
				}
				foreach (EnvDTE.ProjectItem item in project.ProjectItems)
				{
					EnvDTE.Project subProject = null;
					try { subProject = item.SubProject; } catch { }
					if (subProject != null)
					{
						foreach (EnvDTE.Project nested in FlattenProject(subProject))
						{
							yield return nested;
						}
					}
				}
			}
			else
			{
				yield return project;
			}
		}

		// Streams one project to the server: unloaded and excluded projects as a marker only, C++ projects with their
		// files and distinct configurations, in parts of 200 files. Returns whether anything was sent.
		static bool SendProject(EnvDTE.DTE dte, EnvDTE.Project dteProject, IProjectItemInspector inspector,
			ref long collectFiles_ms, ref long buildConfigurations_ticks, bool isIncrementalUpdate = false)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			if (dteProject == null)
			{
				return false;
			}
			string projectKind = null;
			try { projectKind = dteProject.Kind; } catch { }
			bool isUnloaded = string.Equals(projectKind, _unloadedProjectKind, StringComparison.OrdinalIgnoreCase);
			string projectPath = null;
			try { projectPath = dteProject.FullName; } catch { }
			if (!isUnloaded)
			{
				if (string.IsNullOrWhiteSpace(projectPath) || !System.IO.File.Exists(projectPath))
				{
					return false;
				}
				if (!string.Equals(projectKind, _vcProjectKind, StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
				if (IsSingleFileISenseProject(projectPath))
				{
					return false;
				}
			}
			string projectName = dteProject.Name;
			string projectGuid = GetProjectGuid(dteProject);
			if (projectGuid != EmptyProjectGuid && _newProjectAsks.ContainsKey(projectGuid))
			{
				System.Diagnostics.Trace.WriteLine("VA: SendProject - '" + projectName + "' has an unanswered new-project question; not streamed");
				return false;
			}
			if (projectGuid != EmptyProjectGuid)
			{
				_streamedProjectGuids.Add(projectGuid);
			}
			if (!isUnloaded && IsProjectExcluded(projectGuid))
			{
				if (EffectiveSettings.Include.ExcludedProject == PWExcludedProjectPolicy.Cleanup)
				{
					System.Diagnostics.Trace.WriteLine("VA: SendProject - skipping excluded project '" + projectName + "'");
					return false;
				}
				System.Diagnostics.Trace.WriteLine("VA: SendProject - parking excluded project '" + projectName + "' (results left in database)");
				PWServer_client.UpdateSolutionProject(new UpdateSolutionProject
				{
					Name = projectName, Guid = projectGuid, Path = projectPath ?? string.Empty, Part = 0,
					IsExcluded = true, IsIncrementalUpdate = isIncrementalUpdate
				});
				return true;
			}
			if (isUnloaded)
			{
				PWServer_client.UpdateSolutionProject(new UpdateSolutionProject
				{
					Name = projectName, Guid = projectGuid, Path = projectPath ?? string.Empty, Part = 0,
					IsUnloaded = true, PreserveWhenAbsent = true, IsIncrementalUpdate = isIncrementalUpdate
				});
				return true;
			}
			string activeConfigName = GetActiveConfigurationName(dteProject);
			bool isStartupProject = false;
			try
			{
				if (dte.Solution.SolutionBuild?.StartupProjects is object[] startupProjects)
				{
					isStartupProject = startupProjects.OfType<string>()
						.Any(sp => string.Equals(sp, dteProject.UniqueName, StringComparison.OrdinalIgnoreCase));
				}
			}
			catch { }
			var configurations = new List<IpcConfiguration>();
			List<IpcProjectItem> projectItems = CollectFilesWithConfigurations(dteProject, inspector, activeConfigName,
				configurations, ref collectFiles_ms, ref buildConfigurations_ticks);
			if (WalkCancelRequested())
			{
				return false;
			}
			int currentConfigurationId = configurations.Count > 0 ? configurations[0].Id : 1;
			int partCount = Math.Max(1, (int)Math.Ceiling(projectItems.Count / 200d));
			for (int part = 0; part < partCount; part++)
			{
				if (WalkCancelRequested())
				{
					return false;
				}
				List<IpcProjectItem> partItems = projectItems.Skip(part * 200).Take(200).ToList();
				PWServer_client.UpdateSolutionProject(new UpdateSolutionProject
				{
					Name = projectName, Guid = projectGuid, Path = projectPath, Part = part,
					CurrentConfigurationId = currentConfigurationId, IsStartupProject = isStartupProject,
					IsUnloaded = false, IsIncrementalUpdate = isIncrementalUpdate,
					Configurations = part == 0 ? configurations : null,
					ProjectItems = partItems, OpenedFiles = new List<IpcProjectItem>()
				});
			}
			return true;
		}

		static string GetProjectGuid(EnvDTE.Project dteProject)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			return GetProjectGuid(GetVsHierarchyForProject(dteProject));
		}

		// The project's GUID in brace form, upper case - EmptyProjectGuid when it can't be read.
		static string GetProjectGuid(IVsHierarchy hierarchy)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			try
			{
				Guid projectGuid = Guid.Empty;
				VsSolutionService?.GetGuidOfProject(hierarchy, out projectGuid);
				return projectGuid.ToString("B").ToUpperInvariant();
			}
			catch { }
			return EmptyProjectGuid;
		}

		static IVsHierarchy GetVsHierarchyForProject(EnvDTE.Project dteProject)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			IVsHierarchy hierarchy = null;
			try
			{
				VsSolutionService?.GetProjectOfUniqueName(dteProject.UniqueName, out hierarchy);
			}
			catch { }
			return hierarchy;
		}

		// "Configuration|Platform" of the project's active configuration, or null.
		static string GetActiveConfigurationName(EnvDTE.Project dteProject)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			try
			{
				EnvDTE.Configuration activeConfiguration = dteProject.ConfigurationManager?.ActiveConfiguration;
				if (activeConfiguration != null)
				{
					return activeConfiguration.ConfigurationName + "|" + activeConfiguration.PlatformName;
				}
			}
			catch { }
			return null;
		}

		// Collects the project's source files; files with identical options share one configuration (ids from 1).
		static List<IpcProjectItem> CollectFilesWithConfigurations(EnvDTE.Project dteProject, IProjectItemInspector inspector,
			string activeConfigName, List<IpcConfiguration> configurations, ref long collectFiles_ms, ref long buildConfigurations_ticks)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			var result = new List<IpcProjectItem>();
			int nextId = 1;
			var configByContent = new Dictionary<string, int>();
			CollectItemsRecursive(dteProject.ProjectItems, dteProject, inspector, activeConfigName, configurations,
				configByContent, ref nextId, result, ref buildConfigurations_ticks);
			collectFiles_ms += stopwatch.ElapsedMilliseconds;
			return result;
		}

		static void CollectItemsRecursive(EnvDTE.ProjectItems items, EnvDTE.Project dteProject, IProjectItemInspector inspector,
			string activeConfigName, List<IpcConfiguration> configurations, Dictionary<string, int> configByContent,
			ref int nextId, List<IpcProjectItem> result, ref long buildConfigurations_ticks)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
			if (items == null)
			{
				return;
			}
			foreach (EnvDTE.ProjectItem item in items)
			{
				if (WalkCancelRequested())
				{
					return;
				}
				try
				{
					_walkItemsVisited++;
					long enumStart = System.Diagnostics.Stopwatch.GetTimestamp();
					EnvDTE.ProjectItems children = item.ProjectItems;
					bool hasChildren = children != null && children.Count > 0;
					_walkItemEnum_ticks += System.Diagnostics.Stopwatch.GetTimestamp() - enumStart;
					if (hasChildren)
					{
						CollectItemsRecursive(children, dteProject, inspector, activeConfigName, configurations,
							configByContent, ref nextId, result, ref buildConfigurations_ticks);
					}

					long probeStart = System.Diagnostics.Stopwatch.GetTimestamp();
					bool isSourceFile = item.FileCount >= 1;
					string filePath = null;
					if (isSourceFile)
					{
						try { filePath = item.FileNames[1]; } catch { }
						isSourceFile = !string.IsNullOrWhiteSpace(filePath)
							&& IsSourceExtension(System.IO.Path.GetExtension(filePath).ToLowerInvariant())
							&& System.IO.File.Exists(filePath);
					}
					_walkItemProbe_ticks += System.Diagnostics.Stopwatch.GetTimestamp() - probeStart;
					if (!isSourceFile)
					{
						continue;
					}

					IpcConfiguration configuration = null;
					try
					{
						long optionsStart = System.Diagnostics.Stopwatch.GetTimestamp();
						CompilationOptions options = inspector.GetCompilationOptions(dteProject.Object, item.Object, activeConfigName, false);
						if (options == null)
						{
							options = inspector.GetDefaultCompilationOptions(filePath, dteProject.FullName);
						}
						if (options != null)
						{
							configuration = CompilationOptionsToIpcConfiguration(options, activeConfigName);
						}
						buildConfigurations_ticks += System.Diagnostics.Stopwatch.GetTimestamp() - optionsStart;
					}
					catch (Exception ex)
					{
						System.Diagnostics.Trace.WriteLine("VA: CollectItemsRecursive - GetCompilationOptions failed for '" + filePath + "': " + ex.Message);
					}
					if (configuration == null)
					{
						continue;
					}

					string contentKey = GetConfigurationContentKey(configuration);
					if (!configByContent.TryGetValue(contentKey, out int configurationId))
					{
						configurationId = nextId++;
						configuration.Id = configurationId;
						configByContent[contentKey] = configurationId;
						configurations.Add(configuration);
					}
					result.Add(new IpcProjectItem { Name = item.Name, FilePath = filePath, ConfigurationId = configurationId });
					_walkItemsCollected++;
				}
				catch { }
			}
		}
	}
}
