/*
 * Holds one project's file path, its source file paths, and an owned COM IUnknown pointer for its
 * project context. The pointer is released at most once through the dispose pattern, either by
 * Dispose or by the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    public class ProjectSource : IDisposable
    {
        public string _projectFilePath;

        public List<string> _sourceFilePaths;
        public IntPtr _projectContext = IntPtr.Zero;

        private bool disposed = false;

        /// <summary>
        /// Clears the list only when called from Dispose. The pointer is released and zeroed on
        /// both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && _sourceFilePaths != null)
                {
                    _sourceFilePaths.Clear();
                }

                if (_projectContext != IntPtr.Zero)
                {
                    Marshal.Release(_projectContext);
                    _projectContext = IntPtr.Zero;
                }

                disposed = true;
            }
        }
        ~ProjectSource()
        {
            // if disposing is false, then we're in the Finalizer, meaning we don't know the state of ref types.
            Dispose(false); 
            return;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
