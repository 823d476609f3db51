/*
 * Holds a named collection of checker rows and saves or loads the included ones as JSON, together
 * with the collapsed group names. Each constructor points its rows at itself through
 * _configurationSet, which lets a row's batch edits reach the other rows of the same set. The type
 * flags decide whether loading a checker also marks it included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    [DataContract]
    class ConfigurationSet : INotifyPropertyChanged
    {
        string _name;
        /// <summary>
        /// Combined is 48, containing the Hardcoded bit 16, so IsHardcoded is true for Hardcoded
        /// and Combined while IsCombined needs bits 32 and 16 together; Custom is the separate bit
        /// 1.
        /// </summary>
        [Flags]
        public enum Type {
            Custom    = 1,
            Hardcoded = 16,
            Combined  = 32+16
        }
        readonly Type _type;
        public readonly List<CheckerViewModel> AllCheckers;
        /// <summary>
        /// Saved and restored with the set but not copied by the cloning constructor.
        /// </summary>
        public readonly HashSet<string> collapsedGroups = new HashSet<string>();

        /// <summary>
        /// Uses the passed list itself (or a new one for null), attaches every row to this set,
        /// then runs pred on it.
        /// </summary>
        public ConfigurationSet(string name, List<CheckerViewModel> checkers, Type type, Action<CheckerViewModel> pred=null)
        {
            _name = name;
            _type = type;
            AllCheckers = checkers ?? new List<CheckerViewModel>();
            foreach (var chk in AllCheckers) {
                chk._configurationSet = this;
                if (pred != null)
                    pred(chk);
            }
        }

        /// <summary>
        /// Each row is cloned before being attached, so the copying setters run without a set and
        /// change no other row; the copy is always Custom.
        /// </summary>
        public ConfigurationSet(string name, ConfigurationSet clone)
        {
            _name = name;
            _type = Type.Custom;
            AllCheckers = new List<CheckerViewModel>(clone.AllCheckers.Count);
            foreach( var chk in clone.AllCheckers ) {
                var nc = new CheckerViewModel(chk);
                nc._configurationSet = this;
                AllCheckers.Add( nc );
            }
        }

        private ConfigurationSet() => AllCheckers = new List<CheckerViewModel>();

        public string Name
        {
            get => _name;
            set
            {
                if( _name != value ) {
                    _name = value;
                    OnPropertyChanged( "Name" );
                }
            }
        }
        public bool IsHardcoded => _type.HasFlag( Type.Hardcoded );
        public bool IsCombined => _type.HasFlag( Type.Combined );
        public bool IsCustomSet => _type.HasFlag( Type.Custom );

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( string propertyName )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        /// <summary>
        /// Only included rows are written, keyed by RawName; a later row with the same RawName
        /// replaces an earlier one.
        /// </summary>
        public JObject Serialize()
        {
            var checkers = new JObject();
            foreach (var chk in AllCheckers.Where( ( c ) => c.IsIncluded )) {
                checkers[chk.RawName] = chk.Serialize();
            }
            var cg = new JArray();
            foreach (string cgi in collapsedGroups) cg.Add( cgi );
            return new JObject() {
                ["name"] = Name,
                ["collapsed_groups"] = cg,
                ["checkers"] = checkers,
            };
        }

        /// <summary>
        /// Overwrites the file named after the set with indented UTF-8 JSON; any exception yields
        /// false.
        /// </summary>
        public bool SerializeToItsFile()
        {
            try
            {
                var jsonString = JsonConvert.SerializeObject( this.Serialize(), Formatting.Indented );
                System.IO.File.WriteAllText( CheckerConfigurationPage.GetConfigurationSetFileName( Name ), jsonString, Encoding.UTF8 );
                return true;
            }catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The two try blocks are independent, so unreadable collapsed_groups does not stop
        /// checkers loading; errors are swallowed and can leave the set partly loaded. Rows missing
        /// from the data keep their state.
        /// </summary>
        public void Deserialize( JObject data )
        {
            try {
                foreach (var v in data["collapsed_groups"]?.Values<string>() ?? new string[0]) {
                    collapsedGroups.Add( v );
                }
            }
            catch { }
            try {
                Dictionary<string, JObject> checkers = data["checkers"]?.ToObject<Dictionary<string, JObject>>();
                if( checkers != null ) {
                    foreach( var chk in AllCheckers )
                    {
                        if( checkers.TryGetValue( chk.RawName, out JObject chk_data ) ) {
                            // Type 1 or 48 marks a found checker included, type 16 does not;
                            // setting IsIncluded may spread to other selected visible rows.
                            if( !IsHardcoded || IsCombined )
                                chk.IsIncluded = true;
                            chk.Deserialize( chk_data );
                        }
                    }
                }
            }
            catch { }
        }
    }
}
