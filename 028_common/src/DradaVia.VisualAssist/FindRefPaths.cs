/*
 * Works out where find-reference data files live on disk and writes them only when their contents
 * change. The paths build on each other: a user data directory comes from the registry or the
 * roaming application data folder, a cache subfolder sits under it, and the global and
 * per-solution config paths sit under that. When an exception occurs, each lookup falls back to a
 * less specific directory. GetSolutionConfigPath must be called on the UI thread.
 */
using System.IO;
using System.Text;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace DradaVia.VisualAssist
{
	internal static class FindRefPaths
	{
		internal static string DataSubfolder = "FindRef";
		private const string FindRefExtension = "findref";
		private const string GlobalFileName = "global.findref";

		internal static string GetUserDataDirectory()
		{
			const string VALocalDataPath = @"HKEY_CURRENT_USER\Software\TelvoVan";
			const string VAData = @"VisualAssist";
			try
			{
				string dir = "";
				// The roaming value wins, then the local value, then a folder under
				// ApplicationData; a missing value returns the empty default, and a non-string
				// value becomes null through the cast.
				string temp = Registry.GetValue(VALocalDataPath, "UserRoamingDataDir", "") as string;
				if (!string.IsNullOrEmpty(temp))
					dir = temp;
				else
				{
					temp = Registry.GetValue(VALocalDataPath, "UserDataDir", "") as string;
					if (!string.IsNullOrEmpty(temp))
						dir = temp;
					else
						dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), VAData);
				}
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				return dir;
			}
			catch
			{
				// Any failure here, from registry access or directory creation, falls back to the
				// temp folder.
				return Path.GetTempPath();
			}
		}

		internal static string GetCacheDirectory()
		{
			try
			{
				string dir = Path.Combine(GetUserDataDirectory(), DataSubfolder);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				return dir;
			}
			catch
			{
				// If the subfolder cannot be created, files go straight into the user data
				// directory.
				return GetUserDataDirectory();
			}
		}

		internal static string GetGlobalFindRefPath()
		{
			string fn = Path.Combine(GetCacheDirectory(), GlobalFileName);
			return fn;
		}

		internal static string GetSolutionConfigPath(IVsSolution2 solution, bool useCacheFolder = true)
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetSolutionConfigFile");

			try
			{
				string solutionFile = null;
				string userOptionsFile = null;
				if (solution != null)
					solution.GetSolutionInfo(out _, out solutionFile, out userOptionsFile);

				string configFile = "";
				// Uses the cache folder when asked to or when no solution file is known; for
				// example, "C:\src\App.sln" maps to "App.findref" in "SolutionConfigs" under the
				// cache directory.
				if (useCacheFolder || solutionFile == null || solutionFile.Length == 0)
				{
					string outputDir = Path.Combine(GetCacheDirectory(), "SolutionConfigs");
					if (!Directory.Exists(outputDir))
						Directory.CreateDirectory(outputDir);

					if (solutionFile == null || solutionFile.Length == 0)
						solutionFile = "NoSolution"; // solution is closed
					configFile = Path.Combine(outputDir, Path.ChangeExtension(Path.GetFileName(solutionFile), FindRefExtension));
				}
				else
				{
					// Try: shared .findref file, suitable for source control
					string fn1 = Path.Combine(Path.GetDirectoryName(solutionFile), ".va", "shared", Path.ChangeExtension(Path.GetFileName(solutionFile), FindRefExtension));
					// Checks in order: shared, then user, then next to the .sln file; if none
					// exists, returns the shared path so that a later write creates it there.
					if (File.Exists(fn1))
						configFile = fn1;
					else
					{
						// Try: user .findref file, not meant for source control
						string fn2 = Path.Combine(Path.GetDirectoryName(solutionFile), ".va", "user", Path.ChangeExtension(Path.GetFileName(solutionFile), FindRefExtension));
						if (File.Exists(fn2))
							configFile = fn2;
						else
						{
							// Try find alongside sln
							string fn3 = Path.Combine(Path.GetDirectoryName(solutionFile), Path.ChangeExtension(Path.GetFileName(solutionFile), FindRefExtension));
							if (File.Exists(fn3))
								configFile = fn3;
							else
							{
								// Just go with the recommended path
								configFile = fn1;
							}
						}
					}

				}
				return configFile;
			}
			catch
			{
				// Any exception gives a fixed fallback file in the cache directory.
				return Path.Combine(GetCacheDirectory(), "__exception.findref");
			}
		}

		internal static void WriteFileIfChanged(string fileName, string newContents, Encoding encoding)
		{
			string dir = Path.GetDirectoryName(fileName);
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
				// Only for a newly created directory: if it lies inside ".va", that ".va" folder
				// is marked hidden, for example "C:\src\.va\shared" hides "C:\src\.va\".
				var i = dir.IndexOf("\\.va\\");
				if (i != -1)
				{
					dir = dir.Substring(0, i);
					dir += "\\.va\\";
					var di = new DirectoryInfo(dir);
					di.Attributes |= FileAttributes.Hidden;
				}
			}
			// same as file on the hard disk already?
			string sOldContents = null;
			try
			{
				if (File.Exists(fileName))
				{
					// The reader detects byte order marks; a read failure leaves null, so the file
					// is rewritten.
					using (var reader = new StreamReader(fileName, encoding, true))
						sOldContents = reader.ReadToEnd();
				}
			}
			catch
			{
				// leave as null
			}

			// Skipping identical content leaves the existing file untouched; write failures are
			// ignored.
			if (sOldContents != newContents)
			{
				try
				{
					using (var writer = new StreamWriter(fileName, false, encoding))
						writer.Write(newContents);
				}
				catch
				{
					// don't care
				}
			}
		}
	}
}
