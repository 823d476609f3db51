/*
 * Wraps one IQuickFix as a list row for WPF binding. It exposes display values read from the fix
 * and its level, checker and category configuration, and raises PropertyChanged only for the
 * settable values that actually change. On construction and on each GetHashCode call it recomputes
 * the line from the fix's trigger span in the buffer's current snapshot, falling back to the fix's
 * stored line. Equality and GetHashCode use only the fix's guid. A separate selection hash built
 * from checker, file and line lets the list reselect an equivalent row after it is rebuilt.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Microsoft.VisualStudio.Text;
using System.Windows.Media;
using System;
using System.Windows;

namespace TelvoVan.VaCodeInspections.ViewModels
{
    internal class QuickFixViewModel : INotifyPropertyChanged, IEquatable<QuickFixViewModel>
    {
        private Brush _color;
        private int _line;
        private Visibility _groupVisibility;
        private bool _isSelected;
        private bool _isCurrentFile;
        private int  _hash;

        /// <summary>
        /// Start empty, and the setters turn null into "", so these never hold null.
        /// </summary>
        private string _pwFileState = "";
        private string _pwProjectName = "";
        private string _pwSuppressedBy = "";



        public QuickFixViewModel(IQuickFix fix)
        {
            _hash = 0;

            Fix = fix;

            UpdateIdentity();

            UpdateColor();

            GroupVisibility = Visibility.Visible;
        }

        private void UpdateIdentity()
        {
            // XORs the hashes of checker, file, mapped span and line into _hash.
            _hash = Fix?.CheckName?.GetHashCode() ?? 0;
            _hash ^= FullFilename?.GetHashCode() ?? 0;

            var span = Fix.TriggerSpan;
            // Uses the buffer's current snapshot, so the line follows edits made since the fix was
            // produced.
            var snapshot = span?.TextBuffer.CurrentSnapshot;
            if (snapshot != null)
            {
                var snapSpan = span.GetSpan(snapshot);

                _hash ^= snapSpan.GetHashCode();

                var line = span.GetStartPoint(snapshot).GetContainingLine();
                if (line != null)
                {
                    // Snapshot line numbers start at zero; adding 1 gives the displayed line.
                    // Example: the buffer's first line, 0, shows as 1.
                    Line = line.LineNumber + 1;
                    _hash ^= Line.GetHashCode();
                    return;
                }
            }

            // Used when there is no span or no snapshot; TriggerLine gets the same +1.
            Line = Fix.TriggerLine + 1;
            _hash ^= Line.GetHashCode();
        }

        /// <summary>
        /// This is a lighter weigh hashcode used to prevent object being selecte again when a file
        /// change cause an object to be replaced but still the same thing
        /// </summary>
        /// <returns></returns>
        internal int GetHashCodeForSelection()
        {
            // Leaves out the span and the guid, so a new fix for the same checker, file and line
            // gets the same value. Example: a finding that moved down one line no longer matches.
            return (Fix?.CheckName?.GetHashCode() ?? 0)
                  ^ (FullFilename?.GetHashCode() ?? 0)
                  ^ Line.GetHashCode();
        }

        public void UpdateColor()
        {
            // Reads the brush from the fix again; the setter raises Color only when the brush
            // differs, which keeps color refreshes from OnColorsChanged cheap.
            Color = Fix.GetForegroundBrush();
        }

        public Brush Color
        {
            get
            {
                return _color;
            }

            set
            {
                if (!object.Equals(_color, value))
                {
                    _color = value;
                    OnPropertyChanged("Color");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                if (!object.Equals(_isSelected, value))
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public Visibility GroupVisibility
        {
            get { return _groupVisibility; }
            set
            {
                if (!object.Equals(_groupVisibility, value))
                {
                    _groupVisibility = value;
                    OnPropertyChanged("GroupVisibility");
                }
            }
        }

        public string Level { get { return Fix.GetLevelConfiguration().FriendlyName; } }

        public Visibility ColorRectangeVisibility {
            get { return Fix.GetLevelConfiguration().VisualStyle == QuickFixLevels.VisualStyle.Hidden ? Visibility.Collapsed : Visibility.Visible; } }

        public bool CanFix
        {
            get { return Fix.CanFix; }
            // The setter ignores its value, so CanFix always reflects the fix.
            set { }
        }

        public int Line
        {
            get { return _line; }
            private set
            {
                if (_line != value)
                {
                    _line = value;
                    OnPropertyChanged("Line");
                }
            }
        }

        public string Filename
        {
            get
            {
                try {
                    // Any exception while extracting the name yields an empty string instead.
                    return System.IO.Path.GetFileName(Fix.Filename);
                } catch {
                    return "";
                }
            }
        }

        public string FullFilename => Fix.Filename;

        public string Message { get { return Fix.Tooltip; } }

        public string CheckName { get { return Fix.CheckName; } }
        public string CheckNameFriendly { get { return Fix.GetCheckerConfiguration().FriendlyName; } }

        public string Category => Fix.GetCategoryConfiguration().FriendlyName;

        public string PwSuppressedBy
        {
            get { return _pwSuppressedBy; }
            set
            {
                if (value == null) value = "";
                if (!object.Equals(_pwSuppressedBy, value))
                {
                    _pwSuppressedBy = value;
                    OnPropertyChanged("PwSuppressedBy");
                    // PwIsSuppressed is derived from this field, so both names are raised.
                    OnPropertyChanged("PwIsSuppressed");
                }
            }
        }

        public bool PwIsSuppressed
        {
            get { return !string.IsNullOrEmpty(_pwSuppressedBy); }
        }

        public string PwFileState
        {
            get { return _pwFileState; }
            set
            {
                if (value == null) value = "";
                if (!object.Equals(_pwFileState, value))
                {
                    _pwFileState = value;
                    OnPropertyChanged("PwFileState");
                }
            }
        }

        public string PwProjectName
        {
            get { return _pwProjectName; }
            set
            {
                if (value == null) value = "";
                if (!object.Equals(_pwProjectName, value))
                {
                    _pwProjectName = value;
                    OnPropertyChanged("PwProjectName");
                }
            }
        }

        public bool IsCurrentFile
        {
            get { return _isCurrentFile; }
            set
            {
                if (_isCurrentFile != value)
                {
                    _isCurrentFile = value;
                    OnPropertyChanged("IsCurrentFile");
                }
            }
        }

        public IQuickFix Fix { get; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Recomputes Line first, but the result depends only on the guid, so a line change never
        /// alters the hash.
        /// </summary>
        public override int GetHashCode()
        {
            UpdateIdentity();
            return Fix.guid.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QuickFixViewModel);
        }

        public bool Equals(QuickFixViewModel other)
        {
            if (other == null)
                return false;

            // Reference comparison, because the class declares no == operator.
            if (other == this)
                return true;

            return Fix.guid == other.Fix.guid;
        }
    }
}
