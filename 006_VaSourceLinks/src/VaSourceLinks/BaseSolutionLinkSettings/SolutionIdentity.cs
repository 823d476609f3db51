/*
 * Identifies a Visual Studio solution by its file path, which is read into static fields from the
 * shell's IVsSolution2, or from the DTE if that fails. Each read of Current builds a new instance
 * from those static values. Equality and hashing compare the solution file path after
 * GetComparablePath. A static override pair replaces the reported file and directory, but only
 * while SourceLinkManager.IsAstEnabled is true, and setting it reloads the solution link settings.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.SourceLinks
{
	class SolutionIdentity : IEquatable<SolutionIdentity>
	{
		/// <summary>
		/// Override values shared by all instances; null means no override for that part.
		/// </summary>
		private static string mOverrideSolutionDirectory;
		/// <summary>
		/// Cached solution directory and file: null means not yet loaded, and ResetCurrentSolution
		/// sets them to empty strings.
		/// </summary>
		private static string dirNameOfActiveOrOpeningSln;
		private static string dbgSolutionFullFilePath;

		private static string mOverrideSolutionFile;

		private string mSolutionFile;
		private string mSolutionDirectory;

		///////////////////////////////////////////////
		//
		// Public
		//

		static internal bool HasOverride
		{
			get { return mOverrideSolutionDirectory != null || mOverrideSolutionFile != null; }
		}

		// Call this setter when Loading a solution
		static internal void SetOverride(String solutionFile, String solutionDirectory)
		{
			// Returns early only when both arguments are null and no override is set, so clearing
			// an already empty override does not trigger a reload.
			if (solutionFile == null && solutionDirectory == null && !HasOverride)
			{
				return;
			}

			mOverrideSolutionFile = solutionFile;
			mOverrideSolutionDirectory = solutionDirectory;

			SourceLinkManager.Options?.SolutionLinkSettings?.Reload(true);
		}

		static internal void ClearOverride(SolutionIdentity aSolutionSettings)
		{
			// If mOverrideSolutionFile == null, then we weren't using the solution settings at all
			if (mOverrideSolutionFile == null && !HasOverride)
			{
				return;
			}

			// Copies the given identity's reported file and directory into the override; passing
			// null sets both to null, which removes it.
			SetOverride(aSolutionSettings?.SolutionFile, aSolutionSettings?.SolutionDirectory);
		}

		public String SolutionFile
		{
			get
			{
				// With AST disabled the override is ignored and the instance's own path is
				// returned.
				if (!SourceLinkManager.IsAstEnabled())
				{
					return mSolutionFile;
				}

				return mOverrideSolutionFile ?? mSolutionFile;
			}
			private set { mSolutionFile = value; }
		}

		public string SolutionDirectory
		{
			get
			{
				if (!SourceLinkManager.IsAstEnabled())
				{
					return this.mSolutionDirectory;
				}

				return mOverrideSolutionDirectory ?? mSolutionDirectory;
			}
			private set { mSolutionDirectory = value; }
		}

		/// <summary>
		/// The instance's own directory, bypassing any override.
		/// </summary>
		public string GetOwnSolutionDirectory
		{
			get { return this.mSolutionDirectory; }
		}

		// Public
		//
		///////////////////////////////////////////////

		///////////////////////////////////////////////
		//
		// private methods
		private SolutionIdentity()
		{
			// Loads from the shell only while the cache is null. After ResetCurrentSolution the
			// empty strings skip the load, and the new instance gets null for both paths.
			if (dbgSolutionFullFilePath == null)
			{
				LoadCurrentSolution();
			}

			Debug_DumpSolutionPaths();

			this.SolutionFile = (String.IsNullOrEmpty(dbgSolutionFullFilePath)) ? null : dbgSolutionFullFilePath;
			this.SolutionDirectory = (String.IsNullOrEmpty(dirNameOfActiveOrOpeningSln)) ? null : dirNameOfActiveOrOpeningSln;
		}

		// private methods
		//
		///////////////////////////////////////////////

		[Conditional("DEBUG")]
		private static void Debug_DumpSolutionPaths()
		{
			if (dbgSolutionFullFilePath == null)
			{
				SourceLinkUtil.LogDebug("currentSln = null");
			}
			else if (dbgSolutionFullFilePath.Length == 0)
			{
				SourceLinkUtil.LogDebug("currentSln = String.Empty");
			}
			else
			{
				SourceLinkUtil.LogDebug(@"currentSln = " + dbgSolutionFullFilePath);
			}
		}

		static public SolutionIdentity Current
		{
			get
			{
				// always generate a new instance using the current sln information from the statically defined fields
				return new SolutionIdentity();
			}
		}

		public bool IsCurrent
		{
			// Compares against a freshly built instance, so the result follows the current cached
			// solution file rather than the one seen at construction.
			get { return Equals(Current); }
		}

		static public void ResetCurrentSolution()
		{
			dbgSolutionFullFilePath = String.Empty;
			dirNameOfActiveOrOpeningSln = String.Empty;
		}

		static public void LoadCurrentSolution()
		{
			IVsSolution2 pSolution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution2;

			String vStrDir;
			String vStrFile;
			String vStrOptions;

			// If the solution service is missing or GetSolutionInfo does not return S_OK, the file
			// path comes from SourceLinkUtil.SolutionPath(null) and the directory is derived from
			// it.
			if (pSolution != null && pSolution.GetSolutionInfo(out vStrDir, out vStrFile, out vStrOptions) == VSConstants.S_OK)
			{
				dbgSolutionFullFilePath = vStrFile;
				dirNameOfActiveOrOpeningSln = vStrDir;
			}
			// last ditch attempt to assign solution name information
			else
			{
				SourceLinkUtil.LogError("Taking solution info from DTE!");

				dbgSolutionFullFilePath = SourceLinkUtil.SolutionPath(null);
				dirNameOfActiveOrOpeningSln = Path.GetDirectoryName(dbgSolutionFullFilePath);
			}
		}

		public bool Equals(SolutionIdentity other)
		{
			// Because Case-sensitivity and case-insentivity is an issue on different OS.
			String lhs = SourceLinkUtil.GetComparablePath(SolutionFile, false);
			String rhs = SourceLinkUtil.GetComparablePath(other.SolutionFile, false);

			return String.Equals(lhs, rhs);
		}

		public override bool Equals(object obj)
		{
			SolutionIdentity other = obj as SolutionIdentity;
			if (other != null)
			{
				String lhs = SourceLinkUtil.GetComparablePath(SolutionFile, false);
				String rhs = SourceLinkUtil.GetComparablePath(other.SolutionFile, false);

				return String.Equals(lhs, rhs);
			}

			return false;
		}

		public override int GetHashCode()
		{
			// Hashes the same normalized path that Equals compares, so equal instances get equal
			// hashes; a null path hashes to 0.
			return SourceLinkUtil.GetComparablePath(SolutionFile, false)?.GetHashCode() ?? 0;
		}

		public override string ToString()
		{
			return SolutionFile;
		}
	}
}
