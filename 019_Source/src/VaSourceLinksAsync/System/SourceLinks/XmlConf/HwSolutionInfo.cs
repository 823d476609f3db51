#region

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.IO;

#endregion

namespace DradaVia.SourceLinks
{
    /// <summary>
    ///     Container for the current and persisted solution information.
    /// </summary>
    internal class SolutionKey : IEquatable<SolutionKey>
    {
        /// <summary>
        ///     Overridden solution directory.
        /// </summary>
        private static string overrideDirectory;

        /// <summary>
        ///     Overridden solution full name.
        /// </summary>
        private static string overrideFile;

        /// <summary>
        ///     Current solution's directory. Used when trying to determine if $(SolutionDir) is set.
        /// </summary>
        private static string currentDirectory;

        /// <summary>
        ///     Current solution's full name. Used when trying to determine if $(SolutionPath) is set.
        /// </summary>
        private static string currentFile;

        /// <summary>
        ///     The solution's fully qualified path as determined by VS when the snapshot was taken.
        /// </summary>
        private string solutionFile;

        /// <summary>
        ///     The solution's directory as determined by VS when the snapshot was taken.
        /// </summary>
        private string solutionDirectory;

        /// <summary>
        ///     Checks if the solution directory or path was overridden.
        /// </summary>
        internal static bool HasOverride()
        {
            return overrideDirectory != null || overrideFile != null;
        }

        /// <summary>
        ///     Overrides the current solution's filename and directory.
        /// </summary>
        /// <param name="newFile">New full path to the solution.</param>
        /// <param name="newDirectory">New absolute directory.</param>
        internal static void SetOverride(string newFile, string newDirectory)
        {
            if (newFile == null && newDirectory == null && !SolutionKey.HasOverride())
                return;
            overrideFile = newFile;
            overrideDirectory = newDirectory;
            AstHost.pt?.SolutionLinkSettings?.Reset(true);
        }

        /// <summary>
        ///     Reverts the current solution config to the original paths.
        /// </summary>
        internal static void ClearOverride(SolutionKey key)
        {
            if (overrideFile == null && !SolutionKey.HasOverride())
                return;
            SolutionKey.SetOverride(key?.SolutionFile(), key?.SolutionDirectory());
        }

        /// <summary>
        ///     The solution's fully qualified path, or its override when overrides apply.
        /// </summary>
        public string SolutionFile()
        {
            if (AstHost.l())
                return overrideFile ?? solutionFile;
            return solutionFile;
        }

        private void SetSolutionFile(string value)
        {
            solutionFile = value;
        }

        /// <summary>
        ///     The solution's directory, or its override when overrides apply.
        /// </summary>
        public string SolutionDirectory()
        {
            if (AstHost.l())
                return overrideDirectory ?? solutionDirectory;
            return solutionDirectory;
        }

        private void SetSolutionDirectory(string value)
        {
            solutionDirectory = value;
        }

        /// <summary>
        ///     The solution's directory as determined by VS, ignoring any override.
        /// </summary>
        public string RawSolutionDirectory()
        {
            return solutionDirectory;
        }

        private SolutionKey()
        {
            if (SolutionKey.currentFile == null)
                HwPackage.RunOnUIThread(() => SolutionKey.UpdateCurrent());
            this.SetSolutionFile(string.IsNullOrEmpty(SolutionKey.currentFile) ? null : SolutionKey.currentFile);
            this.SetSolutionDirectory(string.IsNullOrEmpty(SolutionKey.currentDirectory) ? null : SolutionKey.currentDirectory);
        }

        /// <summary>
        ///     Instantiates a snapshot of the current Solution's meta data.
        /// </summary>
        public static SolutionKey Current()
        {
            return new SolutionKey();
        }

        /// <summary>
        ///     True if the object is equal to the current solution's meta-data.
        /// </summary>
        public bool IsCurrent()
        {
            return this.Equals(SolutionKey.Current());
        }

        /// <summary>
        ///     Sets the current solution and path to "" until a new solution is opened.
        /// </summary>
        public static void ResetCurrent()
        {
            SolutionKey.currentFile = string.Empty;
            SolutionKey.currentDirectory = string.Empty;
        }

        /// <summary>
        ///     Refreshes the value of $(SolutionDir) and $(SolutionFilename). Should only be used internally.
        /// </summary>
        public static void UpdateCurrent()
        {
            ThreadHelper.ThrowIfNotOnUIThread("StaticUpdateCurrent");
            if (Package.GetGlobalService(typeof(SVsSolution)) is IVsSolution2 solution && solution.GetSolutionInfo(out string strDir, out string strFilename, out string _) == VSConstants.S_OK)
            {
                SolutionKey.currentFile = strFilename;
                SolutionKey.currentDirectory = strDir;
            }
            else
            {
                LinkUtilities.LogError("Taking solution info from DTE!", new object[0]);
                SolutionKey.currentFile = LinkUtilities.GetActiveSolutionPath(null);
                SolutionKey.currentDirectory = Path.GetDirectoryName(SolutionKey.currentFile);
            }
        }

        /// <summary>
        ///     Checks to see if this has the same solution path as another instance.
        /// </summary>
        /// <param name="other">The object to test against this.</param>
        public bool Equals(SolutionKey other)
        {
            string strA1 = LinkUtilities.NormalizePath(this.SolutionFile(), false);
            string strA2 = LinkUtilities.NormalizePath(other.SolutionFile(), false);
            return string.Equals(strA1, strA2);
        }

        public override bool Equals(object obj)
        {
            string strA1;
            string strA2;
            if (obj is SolutionKey)
            {
                strA1 = LinkUtilities.NormalizePath(this.SolutionFile(), false);
                strA2 = LinkUtilities.NormalizePath(((SolutionKey)obj).SolutionFile(), false);
                return string.Equals(strA1, strA2);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return LinkUtilities.NormalizePath(this.SolutionFile(), false)?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return this.SolutionFile();
        }
    }
}
