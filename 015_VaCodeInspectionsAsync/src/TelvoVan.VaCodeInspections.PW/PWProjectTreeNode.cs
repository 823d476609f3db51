/*
 * Holds a plain project tree and a checkable, filterable WPF view-model tree for picking projects.
 * PWPickerNode raises PropertyChanged for IsChecked, IsSelected, IsExpanded and Visibility so
 * bound controls refresh. Setting IsChecked pushes the value through the node's whole subtree,
 * then climbs the ancestors and recomputes each one's tri-state from its children. ApplyFilter
 * walks the tree once per filter string, setting each node's visibility and expanding nodes that
 * have matching descendants.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TelvoVan.VaCodeInspections.PW
{
    internal sealed class PWProjectTreeNode
    {
        public string Guid;
        public string Name;
        public bool IsFolder;
        public bool IsUnloaded;
        public bool IsUnrealEngine;
        public PWProjectLanguage Language; // per-project language for type-info glyphs (mixed-language solutions)
        public List<PWProjectTreeNode> Children = new List<PWProjectTreeNode>();
    }

    /// <summary>
    /// Checkable tree node for project selection. Toggling a parent toggles all descendants; a parent
    /// reads as indeterminate (null) when its children disagree.
    /// </summary>
    internal sealed class PWPickerNode : INotifyPropertyChanged
    {
        public string Guid;
        public PWPickerNode Parent;
        public System.Collections.ObjectModel.ObservableCollection<PWPickerNode> Children { get; } =
            new System.Collections.ObjectModel.ObservableCollection<PWPickerNode>();

        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public bool IsUnrealEngine { get; set; }
        // One line of annotation shown after the name. Plain text.
        public string Note { get; set; }
        public string NoteTip { get; set; }
        public Visibility NoteVisibility
        {
            // A null or empty Note hides the annotation.
            get { return string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible; }
        }

        private bool _isSelected;

        private System.Nullable<bool> _isChecked = false;
        public System.Nullable<bool> IsChecked
        {
            get { return _isChecked; }
            set
            {
                System.Nullable<bool> a = _isChecked;
                System.Nullable<bool> b = value;
                // Both value and HasValue are compared because null and false share
                // GetValueOrDefault() == false. Assigning null to a non-null state applies false,
                // so a bound control cannot set the indeterminate state directly.
                if (a.GetValueOrDefault() == b.GetValueOrDefault() && a.HasValue == b.HasValue) return;
                ApplyCheck(value.GetValueOrDefault());
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
        }

        // --- Filter: visibility computed once per text change ---
        private bool _visible = true;
        public Visibility Visibility
        {
            get { return _visible ? Visibility.Visible : Visibility.Collapsed; }
        }

        // --- Tri-state propagation ---

        internal void ApplyCheck(bool state)
        {
            SetSubtree(state);
            // Runs after SetSubtree because the parent's recompute reads the children's freshly
            // written _isChecked.
            Parent?.RecomputeFromChildren();
        }

        private void SetSubtree(bool state)
        {
            SetCheckedField(state);
            foreach (var c in Children) c.SetSubtree(state);
        }

        private void SetCheckedField(bool? v)
        {
            System.Nullable<bool> a = _isChecked;
            // Raises IsChecked only on a real change, so the subtree and ancestor walks notify
            // just the nodes that differ.
            if (a.GetValueOrDefault() == v.GetValueOrDefault() && a.HasValue == v.HasValue) return;
            _isChecked = v;
            OnPropertyChanged(nameof(IsChecked));
        }

        // Sets the check state without propagating to children or parent.
        internal void SetInitialChecked(bool state)
        {
            SetCheckedField(state);
        }

        // Aggregates the children's states:
        //   - all children checked             -> true
        //   - all children unchecked           -> false
        //   - any other combination            -> null (indeterminate)
        internal void RecomputeSelf()
        {
            // A leaf keeps its own state; with no children both All checks would be true and force
            // it to true.
            if (Children.Count == 0) return;
            bool allChecked   = Children.All(c => c._isChecked == true);
            bool allUnchecked = Children.All(c => c._isChecked == false);
            // Example: children {true, false} gives neither flag, so null; children {null, null}
            // leave allUnchecked false, so null too.
            SetCheckedField(allChecked ? true : (!allUnchecked ? (System.Nullable<bool>)null : false));
        }

        internal void RecomputeFromChildren()
        {
            RecomputeSelf();
            // Recurses to the root, updating each ancestor only after the child below it.
            Parent?.RecomputeFromChildren();
        }

        // --- Filter: visibility walk ---

        // Case-insensitive substring match (ordinal-ignore-case). On hit, show node and all
        // ancestors; show entire subtree below a folder match so folders are browsable.
        internal bool ApplyFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter)) { ShowAll(); return true; }

            bool nameHit = Name != null &&
                           Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            // A matching folder shows its entire subtree and returns without testing descendants;
            // a matching non-folder still recurses so its children's visibility is set.
            if (nameHit && IsFolder) { ShowAll(); return true; }

            bool anyChild = false;
            // The loop never short-circuits, so every child gets its visibility updated even after
            // one has matched.
            foreach (var c in Children) if (c.ApplyFilter(filter)) anyChild = true;

            SetVisible(nameHit || anyChild);
            // Expands only when a descendant matched and never collapses, so unrelated matches
            // keep the user's expansion state.
            if (anyChild) IsExpanded = true;
            return nameHit || anyChild;
        }

        private void ShowAll()
        {
            SetVisible(true);
            foreach (var c in Children) c.ShowAll();
        }

        private void SetVisible(bool v)
        {
            if (_visible == v) return;
            _visible = v;
            // The literal must equal the Visibility property name, which derives its value from
            // _visible.
            OnPropertyChanged("Visibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
