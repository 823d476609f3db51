using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    public interface ISolutionWorkspace : IDisposable
    {
        // Called when the service is created to set the default VS interfaces

        void Init(IServiceProvider serviceProvider);

        Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles);
    };

    public struct WorkspaceSource
    {
        public int _requestId;
        public string _workspaceFileOrPath;
        public List<ProjectSource> _projectSource;
        public bool _failed;
    };
}
