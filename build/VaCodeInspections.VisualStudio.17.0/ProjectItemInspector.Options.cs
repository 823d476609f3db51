using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Diagnostics;
using System.Threading;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.VisualStudio
{
    // The members 015/022 BufferListener and VA_Checks_PW call, written from them and the fields 011 already has.
    partial class ProjectItemInspector
    {
        public CompilationOptions GetCompilationOptions(object projectObject, object projectItemObject, string configurationName, bool allowRelativePathSystemIncludes)
        {
            VCProject vcProject = projectObject as VCProject;
            if (vcProject == null)
            {
                Logger.Log("[PI.GCO] vcProject null");
                return null;
            }

            Interlocked.Increment(ref _cfgCalls);
            SubscribeVCProjectEngineEvents(vcProject);
            _activeConfiguration = configurationName;

            string projectFile = vcProject.ProjectFile;
            string projectDirectory = vcProject.ProjectDirectory;
            string projectKey = projectFile + "\0" + configurationName;

            CompilationOptions options = null;
            long cacheGeneration;
            lock (_projectOptionsCache)
            {
                CompilationOptions cached;
                if (OptionsCloneable() && _projectOptionsCache.TryGetValue(projectKey, out cached))
                {
                    Interlocked.Increment(ref _cfgCacheHits);
                    options = CopyOptions(cached);
                }
                cacheGeneration = _cacheGeneration;
            }

            if (options == null)
            {
                long t = Stopwatch.GetTimestamp();
                options = new CompilationOptions();
                WalkVCProject(vcProject, configurationName, options);
                options.ProjectDir = projectDirectory;
                using (var process = Process.GetCurrentProcess())
                {
                    options.VSVer = process?.MainModule?.FileVersionInfo?.ProductVersion ?? "";
                }
                Interlocked.Add(ref _cfgWalkProject_ticks, Stopwatch.GetTimestamp() - t);

                lock (_projectOptionsCache)
                {
                    if (_cacheGeneration == cacheGeneration && OptionsCloneable())
                    {
                        _projectOptionsCache[projectKey] = CopyOptions(options);
                    }
                }
            }

            WalkVCFile(projectItemObject as VCFile, projectFile, configurationName, options);

            long ts = Stopwatch.GetTimestamp();
            options.SystemIncludeDirs = SanitizeIncludePathsCached(options.SystemIncludeDirs, projectDirectory, allowRelativePathSystemIncludes);
            options.UserIncludeDirs = SanitizeIncludePathsCached(options.UserIncludeDirs, projectDirectory);
            Interlocked.Add(ref _cfgSanitize_ticks, Stopwatch.GetTimestamp() - ts);
            return options;
        }

        // VCProjectEngine.Events (031 embeds it for the VS2013 build) tells when project or file properties change.
        private void SubscribeVCProjectEngineEvents(VCProject vcProject)
        {
            if (_vcProjectEngineEvents != null)
            {
                return;
            }

            try
            {
                _vcProjectEngineEvents = (vcProject.VCProjectEngine as VCProjectEngine)?.Events as VCProjectEngineEvents;
                if (_vcProjectEngineEvents != null)
                {
                    _vcProjectEngineEvents.ItemPropertyChange += OnItemPropertyChange;
                    _vcProjectEngineEvents.ItemPropertyChange2 += OnItemPropertyChange2;
                }
            }
            catch (Exception e)
            {
                Logger.Log(e);
            }
        }

        public void Dispose()
        {
            if (_vcProjectEngineEvents != null)
            {
                _vcProjectEngineEvents.ItemPropertyChange -= OnItemPropertyChange;
                _vcProjectEngineEvents.ItemPropertyChange2 -= OnItemPropertyChange2;
                _vcProjectEngineEvents = null;
            }
            ClearProjectOptionsCache();
        }
    }
}
