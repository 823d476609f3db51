/*
 * Starts an asynchronous collection of a workspace's projects and reports the outcome to
 * VaManagedService as one delimited string. BeginLoadProjects creates a new ISolutionWorkspace of
 * the resolved type, disposes the one it replaces, and stores the collection task under a lock. A
 * continuation on the default scheduler builds the string and passes it back with the request id.
 * GetProjectHandle later blocks on that same task to map a project file path to its native handle.
 */
using EnvDTE;
using EnvDTE100;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.PlatformUI;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Controls;
using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
	internal class SolutionWorkspaceLoader : IDisposable
	{
		private Type _impType;
		private ISolutionWorkspace _currentWS;
		private Task<WorkspaceSource> _GetProjectsTask;

		private object _criticalSection = new object();


		public SolutionWorkspaceLoader()
		{
		}

		internal bool BeginLoadProjects(System.IServiceProvider isp, int requestId, string workspaceFileOrPath, bool gatherSourceFiles)
		{
			lock (_criticalSection)
			{
				// Clears the previous request's task before the new workspace is created, so a
				// lookup cannot read results from an older load.
				_GetProjectsTask = null;
			}

			if (!ResolveWorkspaceImplementation())
			{
				return (false);
			}

			try
			{
				ISolutionWorkspace workspace = Activator.CreateInstance(_impType) as ISolutionWorkspace;

				if (workspace != null)
				{
					workspace.Init(isp);

					lock (_criticalSection)
					{
						// If we were gathering the solution already stop gathering
						if (_currentWS != null)
						{
							_currentWS.Dispose();
						}
						_currentWS = workspace;
					}

					Task<WorkspaceSource> workspaceCreateTask = workspace.GetWorkspaceProjectsAsync(requestId, workspaceFileOrPath, gatherSourceFiles);
					lock (_criticalSection)
					{
						_GetProjectsTask = workspaceCreateTask;
					}

					// Runs on the default thread-pool scheduler rather than the caller's context,
					// so building the string never waits on the calling thread.
					workspaceCreateTask.ContinueWith((completedTask) =>
					{
						string projectConfigString = "";
						if (!completedTask.Result._failed)
						{
							try
							{
								foreach (ProjectSource projectSource in completedTask.Result._projectSource)
								{
									// Semicolons separate entries in the result string, so they
									// are escaped inside project paths; for example "a;b.vcxproj"
									// becomes ";PROJ:a:::b.vcxproj".
									string projFilePath = projectSource._projectFilePath.Replace(";", ":::");
									projectConfigString += $";PROJ:{projFilePath}";

									if (gatherSourceFiles && (projectSource._sourceFilePaths != null))
									{
										foreach (string source in projectSource._sourceFilePaths)
										{
											projectConfigString += $";SRC:{source}";
										}
									}
								}
							}
							catch (Exception err)
							{
								string errorString = "ERROR: VaMef Exception Caught (SW.Ga):\n" + err.Message + "\nCallstack:\n" + err.StackTrace + "\n";
								if (VaManagedService.Get() != null)
								{
									VaManagedService.Get().WriteToLog(errorString);
								}
							}
						}
						else
						{
							// A lone "-" tells the receiver that collection failed, which keeps it
							// distinct from an empty result for a workspace with no projects.
							projectConfigString = "-";
						}

						if (VaManagedService.Get() != null)
						{
							VaManagedService.Get().AyncWorkspaceCollectionComplete(requestId, completedTask.Result._workspaceFileOrPath, projectConfigString);
						}
					},
					System.Threading.Tasks.TaskScheduler.Default);
					return (true);
				}
			}
			catch (Exception err)
			{
				string errorString = "ERROR: VaMef Exception Caught (SW.G):\n" + err.Message + "\nCallstack:\n" + err.StackTrace + "\n";
				if (VaManagedService.Get() != null)
				{
					VaManagedService.Get().WriteToLog(errorString);
				}
			}

			return (false);
		}

		private bool ResolveWorkspaceImplementation()
		{
			// The implementation type is resolved once and cached; this method currently always
			// succeeds.
			if (_impType != null)
			{
				return true;
			}

			_impType = typeof(VsSolutionWorkspaceService);

			return true;
		}

		public long GetProjectHandle(int requestId, string targetFile)
		{
			WorkspaceSource projSource;
			lock (_criticalSection)
			{
				// Blocks until the current collection task finishes.
				projSource = _GetProjectsTask.Result;
			}

			// Results from a different request count as no match.
			if (projSource._requestId != requestId)
			{
				return 0;
			}

			foreach (ProjectSource projectSource in projSource._projectSource)
			{
				// Compares paths case-insensitively, and the first matching project is returned.
				if (string.Compare(projectSource._projectFilePath, targetFile, true) == 0)
				{
					return projectSource._projectContext.ToInt64();
				}
			}

			return 0;
		}

		public void Dispose()
		{
			if (_currentWS != null)
			{
				_currentWS.Dispose();
				_currentWS = null;
			}
		}
	}
}
