/*
 * Wraps one IQuickFix as a bindable row for a results list. Most display properties read straight
 * through to the fix and its level, checker and category configurations. Selection, color, group
 * visibility, current-file flag, line and the Pw badge strings are stored here, and each raises
 * PropertyChanged only when its value actually changes. The constructor works out the display line
 * from the fix's tracking span in the buffer's current snapshot and fetches the brush once.
 * Equality and GetHashCode go by the fix's guid, while GetHashCodeForSelection combines check
 * name, full path and the cached line.
 */
using System;
using System.IO;
using System.Windows;

using System.Windows.Media;
using System.ComponentModel;

namespace TelvoVan.VaCodeInspections.ViewModels
{
    class QuickFixViewModel : INotifyPropertyChanged, IEquatable<QuickFixViewModel>
    {
        /// <summary>
        /// Fix must be assigned before UpdateIdentity and UpdateColor, because both read it; every
        /// row starts visible.
        /// </summary>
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
            _hash = Fix?.CheckName?.GetHashCode() ?? 0;
            _hash ^= (FullFilename?.GetHashCode() ?? 0);
            var trackingSpan = Fix.TriggerSpan;
            if (trackingSpan != null)
            {
                var textBuffer = trackingSpan.TextBuffer;
                var snapshot = textBuffer.CurrentSnapshot;
                var span = trackingSpan.GetSpan(snapshot);
                _hash ^= span.GetHashCode();

                // The start point is used, so a fix spanning several lines reports its first line.
                var startPoint = trackingSpan.GetStartPoint(snapshot);
                var line = startPoint.GetContainingLine();
                if (line != null)
                {
                    Line = line.LineNumber + 1;
                    _hash ^= Line.GetHashCode();
                    return;
                }
            }

            // Fallback when no span or line is available
            Line = Fix.TriggerLine + 1;
            // TriggerLine gets the same +1 as a snapshot line number, so both paths give a
            // one-based Line.
            _hash ^= Line.GetHashCode();
        }

        /// <summary>
        /// Identity hash for selection restoration across results rebuilds.
        /// Unlike <see cref="GetHashCode"/>, it does not refresh the cached
        /// <see cref="Line"/> property.
        /// </summary>
        internal int GetHashCodeForSelection()
        {
            // A null check name or path adds 0 to the XOR, and Line is whatever the last
            // UpdateIdentity call left.
            return (Fix?.CheckName?.GetHashCode() ?? 0)
                 ^ (FullFilename?.GetHashCode() ?? 0)
                 ^ Line.GetHashCode();
        }

        public void UpdateColor()
        {
            // Public so the brush can be refreshed after construction; the Color setter only
            // notifies when a different brush comes back.
            Color = Fix.GetForegroundBrush();
        }

        public Brush Color
        {
            get { return _color; }
            set
            {
                // Object.Equals also handles the null _color held before the first assignment.
                if (!Object.Equals(_color, value))
                {
                    _color = value;
                    OnPropertyChanged("Color");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (!Object.Equals(_isSelected, value))
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        // row visibility bound to group isVisible
        public Visibility GroupVisibility
        {
            get { return _groupVisibility; }
            set
            {
                if (!Object.Equals(_groupVisibility, value))
                {
                    _groupVisibility = value;
                    OnPropertyChanged("GroupVisibility");
                }
            }
        }

        // the text to put in the 'Level' column
        public string Level
        {
            get
            {
                // Computed on each read and never announced, so bindings see a new value only when
                // they read it again.
                var fixLevel = Fix.GetLevelConfiguration();
                return fixLevel.FriendlyName;
            }
        }

        // visibility for color rectangle
        public Visibility ColorRectangeVisibility
        {
            get
            {
                var fixLevel = Fix.GetLevelConfiguration();
                // Only a VisualStyle of None collapses the rectangle; every other style shows it.
                return fixLevel.VisualStyle == QuickFixVisualStyle.None ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads through to Fix.CanFix; any value assigned is discarded, so the fix alone decides.
        /// </summary>
        public bool CanFix
        {
            get
            {
                return Fix.CanFix;
            }
            set
            {

            }
        }

        public int Line
        {
            get { return _line; }
            // Only UpdateIdentity writes this, from the constructor or GetHashCode.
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
                try
                {
                    // Path.GetFileName returns null for a null Filename, and any exception, such
                    // as for invalid path characters, becomes an empty string instead of escaping
                    // the getter.
                    return Path.GetFileName(Fix.Filename);
                }
                catch
                {
                    return "";
                }
            }
        }

        public string FullFilename
        {
            get
            {
                return Fix.Filename;
            }
        }

        public string Message
        {
            get
            {
                return Fix.Tooltip;
            }
        }

        public string CheckName
        {
            get
            {
                return Fix.CheckName;
            }
        }

        public string CheckNameFriendly
        {
            get
            {
                var checker = Fix.GetCheckerConfiguration();
                return checker.FriendlyName;
            }
        }

        public string Category
        {
            get
            {
                var category = Fix.GetCategoryConfiguration();
                return category.FriendlyName;
            }
        }

        // ---- PW badge properties ----
        // All default to empty strings; null assignments are stored as "".

        /// <summary>
        /// Label of who suppressed this fix; empty when not suppressed.
        /// </summary>
        public string PwSuppressedBy
        {
            get => _pwSuppressedBy;
            set
            {
                // Because null becomes "", assigning null while the value is already empty raises
                // no notification.
                value = value ?? "";
                if (!Object.Equals(_pwSuppressedBy, value))
                {
                    _pwSuppressedBy = value;
                    OnPropertyChanged("PwSuppressedBy");
                    // PwIsSuppressed is derived from _pwSuppressedBy, so it is announced here too;
                    // going from "" to a label flips it from false to true.
                    OnPropertyChanged("PwIsSuppressed");
                }
            }
        }

        public bool PwIsSuppressed => !string.IsNullOrEmpty(_pwSuppressedBy);

        /// <summary>
        /// File state shown for this fix; empty when not set.
        /// </summary>
        public string PwFileState
        {
            get => _pwFileState;
            set
            {
                value = value ?? "";
                if (!Object.Equals(_pwFileState, value))
                {
                    _pwFileState = value;
                    OnPropertyChanged("PwFileState");
                }
            }
        }

        /// <summary>
        /// Project this fix belongs to; empty when not set.
        /// </summary>
        public string PwProjectName
        {
            get => _pwProjectName;
            set
            {
                value = value ?? "";
                if (!Object.Equals(_pwProjectName, value))
                {
                    _pwProjectName = value;
                    OnPropertyChanged("PwProjectName");
                }
            }
        }

        private string _pwFileState = "";
        private string _pwProjectName = "";
        private string _pwSuppressedBy = "";

        // True when this fix belongs to the file currently active in the editor.
        public bool IsCurrentFile
        {
            get => _isCurrentFile;
            set
            {
                if (_isCurrentFile != value)
                {
                    _isCurrentFile = value;
                    OnPropertyChanged("IsCurrentFile");
                }
            }
        }

        private bool _isCurrentFile;

        /// <summary>
        /// Set once in the constructor; identity and every pass-through property depend on it.
        /// </summary>
        public IQuickFix Fix { get; }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional reads the event field once, so with no subscribers nothing is
            // raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private Brush _color;
        private int _line;
        private Visibility _groupVisibility;
        private bool _isSelected;
        /// <summary>
        /// Built by UpdateIdentity by XOR-ing the hashes of name, path, span and line.
        /// </summary>
        private int _hash;

        public override int GetHashCode()
        {
            // Refreshes Line, and may raise its PropertyChanged, while hashing. The result depends
            // only on the guid, so it stays the same in hash-based collections as the text moves.
            UpdateIdentity();
            return Fix.guid.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null or non-QuickFixViewModel argument becomes null here, which the typed overload
            // turns into false.
            var that = obj as QuickFixViewModel;
            return Equals(that);
        }

        public bool Equals(QuickFixViewModel other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Two distinct view models whose fixes share a guid compare equal, matching
            // GetHashCode.
            return Fix.guid == other.Fix.guid;
        }
    }
}
