using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;

namespace DradaVia.VisualAssist
{
    static class Config
    {
        const string findref_extension = "findref";
        const string findref_config_filename = @"global.findref";

        /// <summary>
        /// VA config folder of config files that are in common with all VS instances and solutions.  In the Roaming AppData folder.
        /// </summary>
        internal static string global_config_folder
        {
            get
            {
                try
                {
                    string dir = "";

                    // In VA 11 and up, the user can put the "Common" app data folder wherever they want, including
                    //   the same as the VS Install dir.  So, go to the registry to see if our setting is in there.
                    String RoamingAppDataFolder = Registry.GetValue(@"HKEY_CURRENT_USER\Software\TelvoVan", @"UserRoamingDataDir", "") as String;
                    if ( !String.IsNullOrEmpty( RoamingAppDataFolder ) )
                    {
                        // Yup, the user set a non-standard config folder
                        dir = RoamingAppDataFolder;
                    }
                    else
                    {
                        // Ok, just check for something in older versions of VA registry
                        String UserAppDataFolder = Registry.GetValue( @"HKEY_CURRENT_USER\Software\TelvoVan", @"UserDataDir", "" ) as String;
                        if ( !String.IsNullOrEmpty( UserAppDataFolder ) )
                        {
                            // Yup, the user set a non-standard config folder
                            dir = UserAppDataFolder;
                        }
                        else
                        {
                            // allow config files to be user specific
                            dir = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "VisualAssist" );
                        }
                    }

                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    return dir;
                }
                catch
                {
                    return Path.GetTempPath();
                }
            }
        }

        /// <summary>
        /// The folder to take the config files from.  In AppData\Rooming\VisualAssist or Common AppData folder if it exists, otherwise this folder.
        /// </summary>
        internal static string findref_config_folder
        {
            get
            {
                try
                {
                    string dir = Path.Combine(global_config_folder, FindRefFolder);

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    return dir;
                }
                catch
                {
                    return global_config_folder;
                }
            }
        }

        /// <summary>
        /// Global config file. Called from macros and other solutions, too. Don't use new file format.
        /// </summary>
        internal static string findred_config_filename
        {
            get { return Path.Combine(findref_config_folder, findref_config_filename); }
        }

        /// <summary>
        /// Get the config file for the supplied VA Solution ID
        /// </summary>
        /// <param name="bUseHiddenSolution">true for the "NoSolution", or false if no solution is open</param>
        /// <returns> full path to the config file </returns>
        internal static string GetSolutionConfigFile(IVsSolution2 vaSolution2, bool bUseHiddenSolution = true)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetSolutionConfigFile");

            try
            {
                string solIDstring;
                string solPathName = null;
                string solFileName;
                vaSolution2?.GetSolutionInfo(out solIDstring, out solPathName, out solFileName);

                // If the user wants to use the hidden solution (no solution is open in VS), or the solution is still saved with SUO file)
                //      Get the config file from the default place that VA puts it.
                // Else

                string ret_filename = "";

                if (bUseHiddenSolution || solPathName == null || solPathName.Length == 0)
                {
                    string sln_folder = Path.Combine(findref_config_folder, "SolutionConfigs");
                    if (!Directory.Exists(sln_folder))
                        Directory.CreateDirectory(sln_folder);
                    if (solPathName == null || solPathName.Length == 0)
                        solPathName = "NoSolution";   // HiddenSolution This is the special name VA uses on new installs, and when no solution is opened!

                    ret_filename = Path.Combine(sln_folder, Path.ChangeExtension(Path.GetFileName(solPathName), findref_extension));
                }
                else
                {
                    // Check in ".va\shared\<solutionname>.findref"
                    string shared_partial_path = Path.Combine(Path.GetDirectoryName(solPathName), ".va", "shared",
                                                              Path.ChangeExtension(Path.GetFileName(solPathName), findref_extension));
                    if (File.Exists(shared_partial_path))
                    {
                        ret_filename = shared_partial_path;
                    }
                    else
                    {
                        // Check in ".va\user\<solutionname>.findref"
                        string user_partial_path = Path.Combine(Path.GetDirectoryName(solPathName), ".va", "user",
                                                                Path.ChangeExtension(Path.GetFileName(solPathName), findref_extension));
                        if (File.Exists(user_partial_path))
                        {
                            ret_filename = user_partial_path;
                        }
                        else
                        {
                            // Didn't find any existing file.  Check if it will be created in the Solution folder
                            string inslndir_partial_path = Path.Combine(Path.GetDirectoryName(solPathName),
                                                                        Path.ChangeExtension(Path.GetFileName(solPathName), findref_extension));
                            if (File.Exists(inslndir_partial_path))
                            {
                                ret_filename = inslndir_partial_path;
                            }
                            else
                            {
                                // Did not find existing.
                                ret_filename = shared_partial_path;     // Default to the shared folder
                            }
                        }
                    }
                }

                return ret_filename;
            }
            catch
            {
                return Path.Combine(findred_config_filename, @"__exception.findref");
            }
        }

        /// <summary>
        /// Overwrites the given config file with the new desired contents, only if necessary.
        /// </summary>
        internal static void WriteConfigFileIfChanged(string fPath, string fContents, Encoding fEncoding)
        {
            string dir = Path.GetDirectoryName(fPath);
            string filename;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                /*    If the .va folder is being created, make sure it is marked as HIDDEN! */
                int pos = dir.IndexOf(@"\.va\");
                if(pos != -1)
                    {
                    dir = dir.Substring(0, pos);
                    dir += @"\.va\";
                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                }


            filename = null;
            try
            {
                if (File.Exists(fPath))
                {
                    using (StreamReader sr = new StreamReader(fPath, fEncoding, true))
                    {
                        filename = sr.ReadToEnd();
                    }
                }
            }
            catch
            {
            }

            if (filename != fContents)
            {
                try
                {
                    using (StreamWriter fs = new StreamWriter(fPath, false, fEncoding))
                    {
                        fs.Write(fContents);
                    }
                }
                catch
                {
                }
            }
        }

        internal static string FindRefFolder = "FindRef";
    }
}
