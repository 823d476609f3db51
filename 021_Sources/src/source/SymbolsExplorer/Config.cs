/*
 * Holds the symbols explorer's settings as static fields and persists them, with a
 * most-recent-first list of file paths, to one XML file in the package's global config folder. A
 * caller implementing IConfig asks ScheduleSave to save; the request waits two seconds on a timer,
 * then runs again on the dispatcher to do the save. The save reads the existing file into a
 * dictionary, lets the caller overwrite its own keys, adds the recent list and writes the
 * dictionary back only if the text changed. ApplyConfig reads the same file at load time, rebuilds
 * RecentFiles and hands the dictionary to the caller's LoadConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;
using System.Text;
using System.Timers;
using System.Collections.ObjectModel;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer {
    internal class Config {

        #region members
        internal static bool AutoLoadSymbols = true;
        internal static bool ShowProgress = true;
        internal static uint SymbolTimeoutMs = 4000;
        internal static int SearchTimeoutMs = 5000;
        internal static string NtSymbolPathVariable = "_NT_SYMBOL_PATH";
        internal static string MicrosoftSymbolServerUrl = @"https://msdl.microsoft.com/download/symbols";
        /// <summary>
        /// The doubled braces leave a literal {0} after interpolation, so string.Format with a
        /// cache folder such as C:\sym gives SRV*C:\sym* followed by the server URL.
        /// </summary>
        internal static string SymbolServerPathFormat = $@"SRV*{{0}}*{MicrosoftSymbolServerUrl}";

        internal static readonly string SymbolFileFilter = "Supported Files(*.pdb;*.exe;*.dll)|*.pdb;*.exe;*.dll|PDB Files (*.pdb)|*.pdb|Executable Files (*.exe;*.dll)|*.exe;*.dll|All Files|*.*";
        internal static readonly string FolderDialogTitle = "Select a folder with .PDB files...";

        internal static readonly string TypeLinePrefix = "* type: ";
        internal static readonly string AllowDuplicateAddressesText = "* allow duplicate addresses";
        internal static readonly string AllowAddressZeroText = "* allow address zero";

        protected const string ConfigFileName = @"symExpConfig.vadbg";

        internal static readonly List<string> RecentFiles = new List<string>();

        #endregion

        #region config io

        /// <summary>
        /// The timer slot lives on the implementer, so each IConfig instance has its own pending
        /// save. Saves are skipped while initialized is false.
        /// </summary>
        internal interface IConfig
        {
            void StoreConfig(Dictionary<string, object> configdb);
            void LoadConfig(Dictionary<string, object> configdb);
            Timer config_timer { get; set; }

            bool initialized { get; }
        }

        internal static string config_file { get { return Path.Combine(VaDebuggerToolsPackage.Instance.global_config_folder, ConfigFileName); } }


        internal const int MaxRecentFiles = 50;


        /// <summary>
        /// With delayed true, a second request while a timer is pending returns at once, so a burst
        /// of calls leads to one save two seconds after the first. The elapsed handler calls back
        /// with delayed false on the dispatcher of config, taken as a DispatcherObject.
        /// </summary>
        internal static void ScheduleSave(IConfig config, bool delayed = true) {

            try {

                // Before initialization the in-memory values may not yet hold loaded settings, so
                // no save happens.
                if (!config.initialized) return;

                if (delayed) {
                    if (config.config_timer != null) { return; }
                    config.config_timer = new Timer(2000);
                    config.config_timer.AutoReset = false;
                    config.config_timer.Elapsed += (object _, ElapsedEventArgs p) => { ToolUtilities.InvokeOnDispatcher(config as System.Windows.Threading.DispatcherObject, () => ScheduleSave(config, false), null); };
                    config.config_timer.Enabled = true;
                    return;
                }
                else {
                    //timer is already elapsed and now saving making deinitialization more stable
                    if (config.config_timer != null) {
                        config.config_timer.Stop();
                        config.config_timer = null; 
                    }
                }

                Dictionary<string, object> configdb;
                // A missing or unreadable file starts an empty dictionary, so keys from other
                // writers are kept when they can be read and lost otherwise.
                try {
                    configdb = read_config_file();
                } catch(Exception) { configdb = new Dictionary<string, object>(); }

                config.StoreConfig(configdb);

                //to string
                configdb["recent_files"] = ToolUtilities.SerializeToXml<List<string>>(RecentFiles);
                StringBuilder serializediBackupFiles = new StringBuilder();

                using (XmlWriter writer = XmlWriter.Create(serializediBackupFiles, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
                {
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                    serializer.WriteObject(writer, configdb); // Just use WriteObject rather than WriteStartObject/WriteEndObject
                }
                // The dictionary is written as UTF-16, the encoding read_config_file opens the
                // file with.
                ToolUtilities.WriteFileIfChanged(config_file, serializediBackupFiles.ToString(), Encoding.Unicode);

            } catch (Exception) { }
        }


        /// <summary>
        /// Throws when the file is missing or when the XML does not deserialize to a dictionary;
        /// both callers catch this.
        /// </summary>
        static Dictionary<string, object> read_config_file() {

            //synchronous, so datacontract read can work
            string filecontent;
            using (StreamReader reader = new StreamReader(config_file, Encoding.Unicode, true))
            {
                filecontent = reader.ReadToEnd();
            }

            XmlReader xmlreader = XmlReader.Create(new StringReader(filecontent), new XmlReaderSettings() { CloseInput = true });
            var httpvalue = new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(xmlreader) as Dictionary<string, object>;
            if (httpvalue is null) throw new FileNotFoundException();
            return httpvalue;
        }

        /// <summary>
        /// Any failure, such as no config file yet, leaves RecentFiles and the caller's settings
        /// untouched.
        /// </summary>
        internal static void ApplyConfig(IConfig config) {
           
            try {

                var configdb = read_config_file(); 

                object recentFilesPV = "";
                // A missing key leaves recentFilesPV null, which is then passed to both
                // deserializations.
                configdb.TryGetValue("recent_files", out recentFilesPV);

                //read new version
                ObservableCollection<Browse.FileTreeEntry> recentoctocatdesconfig = ToolUtilities.DeserializeFromXml<ObservableCollection<Browse.FileTreeEntry>>((string)recentFilesPV);
                
                // The list of FileTreeEntry objects is tried first, and its full paths are kept.
                // If that yields null, the plain string list that ScheduleSave writes is tried.
                if (recentoctocatdesconfig != null) {
                
                    RecentFiles.Clear();
                    foreach (Browse.FileTreeEntry fte in recentoctocatdesconfig) RecentFiles.Add(fte.full_path);
                
                } else {

                    //read legacy version
                    List<string> iBackupFiles = ToolUtilities.DeserializeFromXml<List<string>>((string)recentFilesPV);
                    if (iBackupFiles != null) {
                        RecentFiles.Clear();
                        RecentFiles.AddRange(iBackupFiles);
                    }
                }

                config.LoadConfig(configdb);

            } catch (Exception) { }
        }

        /// <summary>
        /// Moves s to the front of list, comparing names case-insensitively, and trims the list to
        /// MaxRecentFiles. For example, pushing "B" onto [a, b, c] removes b and gives [B, a, c].
        /// Pushing "A" onto [a, b] leaves the list unchanged.
        /// </summary>
        internal static void PushRecent<T>(string s, IList<T> list, Func<T, string> name, Func<string, T> create) {

            //in the list?
            if (list.Count >= 1) { 
                if (string.Compare(name(list[0]), s, true) == 0) return; 
            }
            
            for (int i=0; i< list.Count; i++) {
                if (string.Compare(name(list[i]), s, true) == 0) {
                    list.RemoveAt(i);
                    break; 
                }
            }
            // The new entry is built from s, so its casing replaces that of any removed match.
            list.Insert(0, create(s));

            while (list.Count > MaxRecentFiles) list.RemoveAt(list.Count - 1);
        }


        internal static void AddRecentFile(string filename) {
            PushRecent<string>(filename, RecentFiles, (x => x), (x => x));
        }

        #endregion
    }
}
