/*
 * Holds one project's identifier, name and inclusion flag, raising PropertyChanged and then
 * IncludedChanged only when the flag really changes.
 */
using System.ComponentModel;

namespace TelvoVan.VaCodeInspections.PW {
    internal sealed class PWProjectRow : INotifyPropertyChanged {
        public string Guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Rows start out included.
        /// </summary>
        private bool _isIncluded = true;
        public bool IsIncluded {
            get { return _isIncluded; }
            set {
                // Assigning the current value returns early, so neither event fires.
                if (_isIncluded == value) return;
                _isIncluded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIncluded)));
                IncludedChanged?.Invoke();
            }
        }
        public event System.Action IncludedChanged;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
