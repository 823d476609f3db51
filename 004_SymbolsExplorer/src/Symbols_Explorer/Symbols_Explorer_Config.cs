/*
 * Holds the Symbols Explorer's default settings and dialog strings, and persists a settings
 * dictionary plus a recent-files list to a UTF-16 XML file in the global config folder. SaveConfig
 * debounces saves. A delayed call starts a two-second one-shot timer, further delayed calls are
 * ignored while it is pending, and when it fires the timer re-enters SaveConfig on the owner's
 * dispatcher with delay off. RestoreConfig reads the same file back and hands the dictionary to
 * the IConfig implementer. Any failure in saving or restoring is swallowed, so the explorer keeps
 * its current state.
 */
using System;
using System.Windows;

using System.Text;
using System.Xml;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Threading;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    internal class Config
    {
        internal static bool      LoadSymbolsOnDemand = true, ReloadOnChange = true;
        internal static uint      SymbolTimeoutMs = 4000;

        internal const int MaxRecentFiles = 50;

        internal static int          ServerTimeoutMs = 5000;

        internal static string SymbolPathVariable = "_NT_SYMBOL_PATH";
        internal static string MicrosoftSymbolServer       = @"https://msdl.microsoft.com/download/symbols";
        internal static string SymbolServerFormat   = "SRV*{0}*" + MicrosoftSymbolServer;

        /// <summary>
        /// Each filter entry is a pair of a description and a semicolon-separated pattern list,
        /// separated by '|'.
        /// </summary>
        internal static readonly string FileOpenFilter = "Supported Files(*.pdb;*.exe;*.dll)|*.pdb;*.exe;*.dll|PDB Files (*.pdb)|*.pdb|Executable Files (*.exe;*.dll)|*.exe;*.dll|All Files|*.*";
        internal static readonly string FolderDialogDescription = "Select a folder with .PDB files...";

        internal static readonly string TypeLabel = "* type: ";
        internal static readonly string AllowDuplicateAddressesOption = "* allow duplicate addresses";
        internal static readonly string AllowAddressZeroOption = "* allow address zero";

        protected const string ConfigFileName = "symExpConfig.vadbg";
        internal static string config_file => Path.Combine(VaDebuggerToolsPackage.me.global_config_folder, ConfigFileName);

        internal interface IConfig
        {
            void StoreConfig(Dictionary<string, object> configdb);
            void LoadConfig(Dictionary<string, object> configdb);
            Timer config_timer { get; set; }
            bool initialized { get; } 
        }

        internal static void SaveConfig (IConfig sym_exp, bool delay = true) {
            try {
                // Nothing is written until the implementer reports that it is initialized.
                if (!sym_exp.initialized)
                    return;

                if (delay) {
                    if (sym_exp.config_timer != null)
                        return;
                    sym_exp.config_timer = new Timer(2000.0);
                    sym_exp.config_timer.AutoReset = false;
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so the actual
                    // save is marshalled back to the owner's dispatcher.
                    sym_exp.config_timer.Elapsed += (object sender, ElapsedEventArgs e) => ToolUtilities.InvokeOnDispatcher(sym_exp as DispatcherObject, () => SaveConfig(sym_exp, false), null);
                    sym_exp.config_timer.Enabled = true;
                    return;
                }

                // A direct save replaces any pending delayed save, so the timer is stopped and
                // cleared, which lets the next delayed call arm a new one.
                if (sym_exp.config_timer != null) {
                    sym_exp.config_timer.Stop();
                    sym_exp.config_timer = null;
                }

                Dictionary<string, object> configDb;
                try {
                    // Existing entries are loaded first and then overwritten, so keys that
                    // StoreConfig does not set are kept. A missing or unreadable file starts from
                    // an empty dictionary.
                    configDb = LoadConfigIntern ();
                }
                catch (Exception)
                {
                    configDb = new Dictionary<string, object>();
                }

                sym_exp.StoreConfig (configDb);
                // The recent list is stored as an XML string inside the dictionary, and any
                // earlier value is replaced.
                configDb["recent_files"] = ToolUtilities.SerializeToXml<List<string>>(RecentFiles);

                var r = new StringBuilder();
                using (var w = XmlWriter.Create(r, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) 
                    new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(w, configDb);

                ToolUtilities.WriteFileIfChanged(config_file, r.ToString(), Encoding.Unicode);
            }
            catch (Exception) { }
        }

        private static Dictionary<string, object> LoadConfigIntern () {
            var xml = string.Empty;
            using (var sr = new StreamReader(config_file, Encoding.Unicode, true))
                xml = sr.ReadToEnd();

            var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { CloseInput = true });
            var configDb = new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(reader) as Dictionary<string, object>;
            // A root of another type gives null. Throwing here makes callers handle it like a
            // missing file: SaveConfig starts empty and RestoreConfig stops.
            if (configDb == null)
                throw new FileNotFoundException();

            return configDb;
        }

        internal static void RestoreConfig (IConfig sym_exp) {
            try {
                var configDb = LoadConfigIntern ();

                object jSONobject = "";
                configDb.TryGetValue("recent_files", out jSONobject);

                // Two stored shapes are accepted. The FileTreeEntry collection is tried first and
                // only its full_path values are kept. Otherwise a plain string list is tried.
                var fte = ToolUtilities.DeserializeFromXml<ObservableCollection<Browse.FileTreeEntry>>((string)jSONobject);
                if (fte != null) {
                    RecentFiles.Clear();
                    foreach (var ri in fte) {
                        RecentFiles.Add(ri.full_path);
                    }
                }
                else {
                    var rfs = ToolUtilities.DeserializeFromXml<List<string>>((string)jSONobject);
                    if (rfs != null) {
                        RecentFiles.Clear();
                        RecentFiles.AddRange(rfs);
                    }
                }

                // An exception anywhere above skips this call.
                sym_exp.LoadConfig (configDb);
            }
            catch (Exception)  { }
        }

        internal static void AddRecentFile (string filename) {
            Config.PushRecent (filename, RecentFiles, s => s, s => s);
        }

        internal static readonly List<string> RecentFiles = new List<string>();

        /// <summary>
        /// This moves arg to the front, comparing case-insensitively, and removes only the first
        /// match. The list [a, b, c] with "B" pushed becomes [B, a, c]. If arg is already first,
        /// the list is left unchanged, including its casing.
        /// </summary>
        internal static void PushRecent<T> (string arg, IList<T> list, Func<T, string> to_global, Func<string, T> from_global) {
            if (list.Count >= 1 && string.Compare (to_global(list[0]), arg, true) == 0) return;
            for (int j = 0; j < list.Count; j++)
                if (string.Compare(to_global(list[j]), arg, true) == 0) {
                    list.RemoveAt(j);
                    break;
                }
            list.Insert (0, from_global (arg));
            // The list is trimmed from the end so that at most MaxRecentFiles (50) entries remain.
            while (list.Count > MaxRecentFiles)
                list.RemoveAt (list.Count - 1);
        }
    }
}
