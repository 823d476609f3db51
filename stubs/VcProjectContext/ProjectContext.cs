// Stand-in for the VC project system's open-folder project context (Microsoft.VisualStudio.VC, shipped with VS's
// C++ workload, not served): the members VaMef's workspace collection reads. VS hands its own objects at run time.
using System;

namespace Microsoft.VisualStudio.VC
{
    public interface IProjectContext
    {
        string ProjectFilePath { get; }
        string ProjectDirectory { get; }
        string DisplayName { get; }
    }

    public static class NativeProjectContext
    {
        // Context type of the C++ project contexts asked of the workspace (this stand-in's own value).
        public static readonly Guid ContextTypeGuid = new Guid("5a9d3c2e-7f1b-4c6a-9e0d-2b8f41c7a3d5");
    }
}
