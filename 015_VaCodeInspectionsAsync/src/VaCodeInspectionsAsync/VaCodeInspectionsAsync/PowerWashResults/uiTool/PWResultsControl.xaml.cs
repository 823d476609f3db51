namespace TelvoVan.VaCodeInspections.PW {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Data;
  using System.Windows.Input;
  using System.Windows.Threading;
  using Microsoft.VisualStudio.Shell.Interop;
  using Microsoft.VisualStudio.Text;
  using TelvoVan.VaCodeInspections.ViewModels;

  /// <summary>The Power Washer Results UI: a filtered, grouped view of the inspection results.
  ///
  /// Filters: the facet filters, the Level combo and the search box are combined; the whole arrangement
  /// (facets, Level, Search, Group By) can be saved into numbered filter-set slots in the solution config
  /// and recalled from the set picker. Group By selects file-only grouping or one of the other
  /// groupings; the per-row "open the result" action is the mouse double-click.
  ///
  /// Group headers toggle on click, and the collapsed groups can be remembered per solution.</summary>
  internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands {
    // ---------------------------------------------------------------------------
    // Filter handling.
    //
    // A filter change that only NARROWS the result set is applied in place and needs no server
    //    round trip: rows that no longer match are pruned. Any other change resets and refetches.
    // ---------------------------------------------------------------------------

    private void OnServerFilterChanged(object sender, EventArgs e) {
      if (!_initialized || _shutdown) return;
      SaveFacetState();
      SaveCurrentFilterSet();
      PublishCheckerFilter();
      if (sender == _filterCheckers && BufferListener.UsePwForEditorLink) {
        try { BufferListener.ReparseAll(); } catch (Exception ex) {
          Trace.TraceWarning("[PWResults] ReparseAll after checker filter change failed: " + ex.Message);
        }
      }
      ServerFilters newFilters;
      ComposeFilters(out newFilters);
      if (FilterNarrowed(_appliedFilters, newFilters)) {
        _appliedFilters = newFilters;
        PruneToAppliedFilter();
        RefreshStatus();
        FetchNextPage();
      } else {
        ResetAndRefetch();
      }
    }

    // ---------------------------------------------------------------------------
    // Filter sets, stored in the solution config.
    //
    // The whole composite filter state -- facets, Level, Search, Group By -- is saved per
    // numbered slot and recalled from the set picker.
    // ---------------------------------------------------------------------------

    /// <summary>The key for one filter-set setting, e.g. <c>FilterSet.1.Facet.Level.ShowAll</c>.</summary>
    private static string FilterSetKey(int set, string leaf) {
      return FilterSetPrefix + set.ToString() + "." + leaf;
    }

    /// <summary>The selected Group By mode, as its visible text.</summary>
    private string CurrentGroupBy() {
      return (cmbGroupBy?.SelectedItem as ComboBoxItem)?.Content as string ?? "";
    }

    /// <summary>Reads the saved filter sets back once the solution config is available: the names fill the
    /// picker, and -- when the current set holds a saved arrangement (Configured flag) -- that set is
    /// applied.</summary>
    private void RestoreFilterSets() {
      if (_filterSetsRestored || _shutdown || !_solutionConfig.IsAvailable) return;
      _filterSetsRestored = true;
      string[] names = new string[PWFilterSetPicker.SetCount];
      for (int i = 1; i <= PWFilterSetPicker.SetCount; ++i)
        names[i - 1] = _solutionConfig.GetString(FilterSetKey(i, "Name"), "");
      _setPicker.SetState(_solutionConfig.GetInt("CurrentSet", 1), names);
      if (_solutionConfig.GetInt(FilterSetKey(_setPicker.CurrentSet, "Configured"), 0) != 0)
        ApplyFilterSet(_setPicker.CurrentSet);
    }

    /// <summary>Saves what the controls now hold into the current set slot. The write itself is
    /// COALESCED (<see cref="WritePendingFilterSet"/>): re-applying a set is several changes in a row and
    /// must not write the solution config for every one of them.</summary>
    private void SaveCurrentFilterSet() {
      if (!_initialized || _shutdown || _applyingFilterSet || !_filterSetsRestored) return;
      if (_setSaveTimer == null) {
        _setSaveTimer = new DispatcherTimer(DispatcherPriority.Background);
        _setSaveTimer.Interval = TimeSpan.FromMilliseconds(400);
        _setSaveTimer.Tick += (s, e) => { _setSaveTimer.Stop(); WritePendingFilterSet(); };
      }
      _pendingSaveSet = _setPicker.CurrentSet;
      _setSaveTimer.Stop();   // every change pushes the write out
      _setSaveTimer.Start();
    }

    /// <summary>Drains a pending coalesced filter-set write NOW. Needed before anything READS the
    /// saved sets back, so a recall does not paint stale values.</summary>
    private void FlushPendingFilterSetSave() {
      if (_setSaveTimer == null || !_setSaveTimer.IsEnabled) return;
      _setSaveTimer.Stop();
      WritePendingFilterSet();
    }

    /// <summary>Writes the pending set's arrangement to the solution config.</summary>
    private void WritePendingFilterSet() {
      int set = _pendingSaveSet;
      _pendingSaveSet = 0;
      if (set < 1 || !_filterSetsRestored || _shutdown || !_solutionConfig.IsAvailable) return;
      _solutionConfig.SetInt(FilterSetKey(set, "Configured"), 1);
      foreach (var facet in _facets) {
        PWFacetFilter ctrl = facet.Filter(this);
        _solutionConfig.SetInt(FilterSetKey(set, "Facet." + facet.Name + ".ShowAll"),
          ctrl.IsShowAll == true ? 1 : 0);
        _solutionConfig.SetInt(FilterSetKey(set, "Facet." + facet.Name + ".CurrentFile"),
          ctrl.IncludeCurrentFile == true ? 1 : 0);
        _solutionConfig.SetString(FilterSetKey(set, "Facet." + facet.Name + ".Checked"),
          EncodeCheckedState(facet.Name, ctrl.GetPrunedCheckedState()));
      }
      _solutionConfig.SetString(FilterSetKey(set, "LevelFilter"), _levelFilter);
      _solutionConfig.SetString(FilterSetKey(set, "TextFilter"), _textFilter);
      _solutionConfig.SetString(FilterSetKey(set, "GroupBy"), _groupByChosen ? CurrentGroupBy() : "");
    }

    /// <summary>Recalls the selected filter set into the controls. An unpopulated slot resets everything
    /// to the control defaults.</summary>
    private void OnFilterSetSelected(object sender, EventArgs e) {
      if (!_initialized || _shutdown) return;
      FlushPendingFilterSetSave();   // the recalled slot must hold what its user last had
      ApplyFilterSet(_setPicker.CurrentSet);
    }

    private void OnFilterSetRenamed(object sender, int set) {
      if (_shutdown) return;
      _solutionConfig.SetString(FilterSetKey(set, "Name"), _setPicker.GetName(set));
    }

    /// <summary>Applies a filter set's saved settings (all defaults for an unpopulated slot) into the
    /// controls, then resets and re-fetches the results.</summary>
    private void ApplyFilterSet(int set) {
      bool configured = _solutionConfig.GetInt(FilterSetKey(set, "Configured"), 0) != 0;
      _applyingFilterSet = true;
      try {
        foreach (var facet in _facets) {
          PWFacetFilter ctrl = facet.Filter(this);
          // Unconfigured (new) sets start from the control defaults: Show All, current file off,
          // nothing checked.
          ctrl.IsShowAll = !configured
            || _solutionConfig.GetInt(FilterSetKey(set, "Facet." + facet.Name + ".ShowAll"), 1) != 0;
          ctrl.IncludeCurrentFile = configured
            && _solutionConfig.GetInt(FilterSetKey(set, "Facet." + facet.Name + ".CurrentFile"), 0) != 0;
          ctrl.SetCheckedState(configured ? DecodeCheckedState(facet.Name,
            _solutionConfig.GetString(FilterSetKey(set, "Facet." + facet.Name + ".Checked"), "")) : "");
        }
        string levelFilter = configured ? (_solutionConfig.GetString(FilterSetKey(set, "LevelFilter"), "") ?? "") : "";
        if (levelFilter.Length == 0) levelFilter = "All";
        SelectByContent(cmbFilterLevel, levelFilter);
        // The Level list can lack the saved item -- then fall back to All.
        if (!string.Equals((cmbFilterLevel.SelectedItem as ComboBoxItem)?.Content as string, levelFilter, StringComparison.Ordinal))
          cmbFilterLevel.SelectedIndex = 0;   // fires CmbFilterLevel_SelectionChanged
        txtResultsSearch.Text = configured ? (_solutionConfig.GetString(FilterSetKey(set, "TextFilter"), "") ?? "") : "";
        // Group By: a remembered value is selected; none falls back to the default grouping.
        string groupBy = configured ? (_solutionConfig.GetString(FilterSetKey(set, "GroupBy"), "") ?? "") : "";
        if (groupBy.Length > 0) {
          SelectByContent(cmbGroupBy, groupBy);        // fires CmbGroupBy_SelectionChanged
          _groupByChosen = true;
          _config.SetString("GroupBy", groupBy);
        } else {
          _groupByChosen = false;
          _groupByDefaulted = false;
          _config.SetString("GroupBy", "");
          ApplyDefaultGrouping();
        }
      } finally {
        _applyingFilterSet = false;
      }
      SaveFacetState();
      PublishCheckerFilter();
      UpdateFacetPickersEnabled();
      if (BufferListener.UsePwForEditorLink) {
        try { BufferListener.ReparseAll(); } catch (Exception ex) {
          Trace.TraceWarning("[PWResults] ReparseAll after a filter-set change failed: " + ex.Message);
        }
      }
      _solutionConfig.SetInt("CurrentSet", set);
      ResetAndRefetch();
    }

    /// <summary>Publishes the checker filter's current include selection.</summary>
    private void PublishCheckerFilter() {
      PwParseResults.SetCheckerFilter(_filterCheckers?.GetInclude(), null);
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) {
      _facetsLoaded = false;  // refresh = recompute the facets and repopulate
      LoadFacets();
      ResetAndRefetch();
    }

    private void BtnLoadMore_Click(object sender, RoutedEventArgs e) {
      if (_loadMoreCount <= 0) return;
      _loadCeiling += _loadMoreCount;
      RefreshStatus();
      FetchNextPage();
    }

    private void BtnLoadAll_Click(object sender, RoutedEventArgs e) {
      _loadCeiling = 0;
      RefreshStatus();
      FetchNextPage();
    }

    // ---------------------------------------------------------------------------
    // Filters: the Level/severity combo, the case-insensitive text search, and grouping.
    // ---------------------------------------------------------------------------

    /// <summary>The CollectionView filter: the current-file option + the Level combo + the search box.
    /// Case-insensitive everywhere.</summary>
    private bool FilterItem(object obj) {
      QuickFixViewModel m = obj as QuickFixViewModel;
      if (m == null) return true;
      if (_onlyCurrentFile) {
        if (string.IsNullOrEmpty(_currentFile) || m.FullFilename == null ||
            !string.Equals(m.FullFilename, _currentFile, StringComparison.OrdinalIgnoreCase)) return false;
      }
      if (!string.IsNullOrEmpty(_levelFilter) && _levelFilter != "All") {
        int limit;
        if (!_levelRank.TryGetValue(_levelFilter, out limit)) limit = int.MaxValue;
        int rank;
        if (!_levelRank.TryGetValue(m.Level ?? "", out rank) || rank > limit) return false;
      }
      if (!string.IsNullOrEmpty(_textFilter)) {
        bool match = (m.Message != null && m.Message.IndexOf(_textFilter, StringComparison.OrdinalIgnoreCase) >= 0)
          || (m.FullFilename != null && m.FullFilename.IndexOf(_textFilter, StringComparison.OrdinalIgnoreCase) >= 0)
          || (m.CheckName != null && m.CheckName.IndexOf(_textFilter, StringComparison.OrdinalIgnoreCase) >= 0);
        if (!match) return false;
      }
      return true;
    }

    /// <summary>Builds the Level combo (All + the friendly level names) and the rank used by
    /// <see cref="FilterItem"/>'s "that level or lower" test.</summary>
    private void BuildLevelFilterItems() {
      _levelRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      cmbFilterLevel.Items.Clear();
      cmbFilterLevel.Items.Add(new ComboBoxItem { Content = "All" });
      for (int i = 0; i < s_filterLevels.Length; i++) {
        QuickFixLevel lvl = s_filterLevels[i];
        string name = QuickFixCatalog.GetLevelConfiguration(lvl)?.FriendlyName;
        if (string.IsNullOrEmpty(name) || _levelRank.ContainsKey(name)) continue;
        _levelRank[name] = i;
        if (lvl != QuickFixLevel.Unevaluated)
          cmbFilterLevel.Items.Add(new ComboBoxItem { Content = name });
      }
      cmbFilterLevel.SelectedIndex = 0;
    }

    private void CmbFilterLevel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (!_initialized) return;
      _levelFilter = (cmbFilterLevel.SelectedItem as ComboBoxItem)?.Content as string ?? "";
      _config.SetString("LevelFilter", _levelFilter);
      SaveCurrentFilterSet();
      _view.Refresh();
      RefreshStatus();
    }

    private void TxtResultsSearch_TextChanged(object sender, TextChangedEventArgs e) {
      btnClearResultsSearch.Visibility =
        string.IsNullOrEmpty(txtResultsSearch.Text) ? Visibility.Collapsed : Visibility.Visible;
      if (!_initialized) return;
      _textFilter = txtResultsSearch.Text ?? "";
      SaveCurrentFilterSet();
      _view.Refresh();
      RefreshStatus();
    }

    private void BtnClearResultsSearch_Click(object sender, RoutedEventArgs e) {
      txtResultsSearch.Clear();
      txtResultsSearch.Focus();
    }

    private void CmbGroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (!_initialized) return;
      if (!_applyingDefaultGroupBy) {
        // A user choice latches the concrete mode; the default-time application (ApplyDefaultGrouping)
        // must not latch.
        _config.SetString("GroupBy", CurrentGroupBy());
        _groupByChosen = true;
        SaveCurrentFilterSet();
      }
      ApplyGrouping();
    }

    /// <summary>Session-level grouping default: 'File' if there is only one project in the solution and
    /// 'Project + File' if more than one. No-op once the user has chosen a mode (<see cref="_groupByChosen"/>)
    /// or once defaulted.</summary>
    private void ApplyDefaultGrouping() {
      if (_groupByChosen || _groupByDefaulted || _shutdown) return;
      int count;
      try {
        string sol, cfg, ver;
        if (!VaPWClangPkg.TryGetPwSolutionIdentity(out sol, out cfg, out ver)) return;   // inputs not ready yet
        count = VaPWClangPkg.GetSolutionProjects().Count;
      } catch (Exception ex) {
        Trace.TraceWarning("[PWResults] project count for the default grouping failed: " + ex.Message);
        return;
      }
      if (count == 0) return;   // projects not populated yet
      _groupByDefaulted = true;
      _applyingDefaultGroupBy = true;
      try {
        SelectByContent(cmbGroupBy, count == 1 ? "File" : "Project + File");
      } finally {
        _applyingDefaultGroupBy = false;
      }
    }

    /// <summary>Selects the ComboBox item whose visible text matches; nothing changes when none does.</summary>
    private static void SelectByContent(ComboBox combo, string content) {
      if (combo == null || string.IsNullOrEmpty(content)) return;
      foreach (object obj in combo.Items) {
        ComboBoxItem item = obj as ComboBoxItem;
        if (item != null && string.Equals(item.Content as string, content, StringComparison.Ordinal)) {
          combo.SelectedItem = item;
          return;
        }
      }
    }

    // ---------------------------------------------------------------------------
    // Grouping and status.
    // ---------------------------------------------------------------------------

    private void ApplyGrouping() {
      string mode = (cmbGroupBy?.SelectedItem as ComboBoxItem)?.Content as string ?? "Project + File";
      GroupedByFile = mode == "File";
      _view.GroupDescriptions.Clear();
      switch (mode) {
      case "File": _view.GroupDescriptions.Add(new PropertyGroupDescription("FullFilename")); break;
      case "None": break;
      case "Project": _view.GroupDescriptions.Add(new PropertyGroupDescription("PwProjectName")); break;
      case "Checker": _view.GroupDescriptions.Add(new PropertyGroupDescription("CheckName")); break;
      case "Level": _view.GroupDescriptions.Add(new PropertyGroupDescription("Level")); break;
      case "Category": _view.GroupDescriptions.Add(new PropertyGroupDescription("Category")); break;
      case "Project + File":
        _view.GroupDescriptions.Add(new PropertyGroupDescription("PwProjectName"));
        _view.GroupDescriptions.Add(new PropertyGroupDescription("FullFilename"));
        break;
      }
    }

    /// <summary>True while the results are grouped by file (ApplyGrouping's "File" group-by mode).</summary>
    public bool GroupedByFile {
      get { return (bool)GetValue(GroupedByFileProperty); }
      set { SetValue(GroupedByFileProperty, value); }
    }

    /// <summary>Whether the dark theme is applied.</summary>
    public bool IsDarkTheme {
      get { return (bool)GetValue(IsDarkThemeProperty); }
      set { SetValue(IsDarkThemeProperty, value); }
    }

    // ---------------------------------------------------------------------------
    // Mouse wiring for the result rows and the group headers.
    // ---------------------------------------------------------------------------

    /// <summary>Double-click on a result row opens its result (<see cref="GotoSelected"/>).</summary>
    private void ResultsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      GotoSelected();
    }

    /// <summary>Mouse-down on a group header. Clicks on the count chip or cog ("circle" / "arrow") are left
    /// alone; only a click on the header's own toggle is handled: a double-click toggles the group, and the
    /// event is marked handled so the expander does not also see it.</summary>
    private void GroupHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      Expander expander = sender as Expander;
      if (expander == null) return;
      bool headerToggle = false, headerOwnClick = false;
      for (DependencyObject node = e.OriginalSource as DependencyObject;
           node != null; node = VisualOrLogicalParent(node)) {
        FrameworkElement fe = node as FrameworkElement;
        if (fe != null && (fe.Name == "circle" || fe.Name == "arrow")) return;   // count chip / cog
        if (node is ToggleButton) headerToggle = true;
        Expander anc = node as Expander;
        if (anc != null) { headerOwnClick = (anc == expander); break; }
      }
      if (!headerToggle || !headerOwnClick) return;
      if (e.ClickCount == 2) SetExpanded(expander, !expander.IsExpanded);
      e.Handled = true;
    }

    /// <summary>Flags the transition as this control's own expansion change, so the dismiss
    /// guard never swallows it (see <see cref="GroupHeader_ExpansionChanged"/>).</summary>
    private void SetExpanded(Expander expander, bool expanded) {
      _ownExpansionChange = true;
      try {
        expander.IsExpanded = expanded;
      } finally {
        _ownExpansionChange = false;
      }
    }

    /// <summary>Remembers the group's expansion state. Only the header's OWN occurrence of the routed event
    /// counts (<c>OriginalSource == sender</c>). A transition caused elsewhere right after a facet picker was
    /// dismissed (<see cref="PWFacetFilter.DismissedRecently"/>) is reverted instead.</summary>
    private void GroupHeader_ExpansionChanged(object sender, RoutedEventArgs e) {
      Expander expander = sender as Expander;
      if (expander == null || e.OriginalSource != expander) return;
      if (!_ownExpansionChange && PWFacetFilter.DismissedRecently()) {
        SetExpanded(expander, !expander.IsExpanded);
        return;
      }
      RememberExpansion(expander);
    }

    // Collapsed-group memory. Groups are virtualized, so the remembered state is the KEYS
    // of the collapsed groups alone; the rest are assumed expanded. The key of a group is the
    // chain of CollectionViewGroup.Name values from the outermost group down, which identifies
    // it across collections. The state is re-applied to each header when it loads or its
    // data context changes.

    /// <summary>The storage key of the group hosting the given header, or null outside the results list.</summary>
    private string GroupKey(DependencyObject header) {
      string key = null;
      bool inList = false;
      for (DependencyObject node = header; node != null; node = VisualOrLogicalParent(node)) {
        GroupItem gi = node as GroupItem;
        if (gi != null) {
          CollectionViewGroup cvg = gi.Content as CollectionViewGroup;
          if (cvg != null) {
            string name = cvg.Name?.ToString() ?? "";
            key = key == null ? name : (name + "\u001F" + key);
            continue;
          }
        }
        if (node == resultsListView) { inList = true; break; }
      }
      if (!inList) return null;
      return key;
    }

    /// <summary>Applies the host group's remembered state when the header loads.</summary>
    private void GroupHeader_Loaded(object sender, RoutedEventArgs e) {
      ApplyStoredExpansion(sender as Expander);
    }

    /// <summary>Reapplies the host group's remembered state on data-context change -- the path taken when
    /// virtualization recycles group containers.</summary>
    private void GroupHeader_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
      ApplyStoredExpansion(sender as Expander);
    }

    /// <summary>Expands or collapses the host group per its remembered collapsed key -- no key means the
    /// group is EXPANDED. Idempotent.</summary>
    private void ApplyStoredExpansion(Expander expander) {
      if (expander == null || !_rememberCollapsed || _shutdown) return;
      string key = GroupKey(expander);
      if (key == null) return;
      bool wanted = !_collapsedGroups.Contains(key);
      if (expander.IsExpanded == wanted) return;
      _restoringExpansion = true;
      try {
        SetExpanded(expander, wanted);
      } finally {
        _restoringExpansion = false;
      }
    }

    /// <summary>Records a real (non-restore) expansion transition: a collapsed key drops out of
    /// the collapsed set when the group expands again. Persisted when the key set changed.</summary>
    private void RememberExpansion(Expander expander) {
      if (_restoringExpansion || _shutdown) return;
      string key = GroupKey(expander);
      if (key == null) return;
      if (expander.IsExpanded ? _collapsedGroups.Remove(key) : _collapsedGroups.Add(key)) {
        if (_rememberCollapsed) SaveCollapsedState();
      }
    }

    /// <summary>Persists the collapsed-key set to the solution config.</summary>
    private void SaveCollapsedState() {
      _solutionConfig.SetString("CollapsedGroups", string.Join("\n", _collapsedGroups));
    }

    /// <summary>Reads the remembered collapsed-group state back once the solution config is available,
    /// and reapplies it to the group headers already materialized. Same self-arming shape as
    /// <see cref="RestoreFilterSets"/>.</summary>
    private void RestoreCollapsedState() {
      if (_collapsedStateRestored || _shutdown || !_solutionConfig.IsAvailable) return;
      _collapsedStateRestored = true;
      _rememberCollapsed = _solutionConfig.GetInt("RememberCollapsed", 1) != 0;
      chkRememberCollapsed.IsChecked = _rememberCollapsed;
      if (!_rememberCollapsed) return;   // a stale collapsed-group list is simply never read
      _collapsedGroups.Clear();
      foreach (string key in (_solutionConfig.GetString("CollapsedGroups", "") ?? "")
                               .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        _collapsedGroups.Add(key);
      if (_collapsedGroups.Count > 0) {
        foreach (GroupItem gi in FindVisualChildren<GroupItem>(resultsListView)) {
          ApplyStoredExpansion(FindVisualChild<Expander>(gi));
        }
      }
    }

    /// <summary>Forgets the collapsed state of every group in <paramref name="groups"/> (at any depth) that
    /// is named by <paramref name="targets"/>. Returns whether anything was removed (the caller saves).</summary>
    private bool ForgetCollapsedKeys(System.Collections.IEnumerable groups, string prefix,
                                      HashSet<object> targets) {
      if (groups == null || _collapsedGroups.Count == 0) return false;
      bool removed = false;
      foreach (object item in groups) {
        CollectionViewGroup cvg = item as CollectionViewGroup;
        if (cvg == null) continue;
        string name = cvg.Name?.ToString() ?? "";
        string key = prefix == null ? name : (prefix + "\u001F" + name);
        if (targets.Contains(cvg)) removed |= _collapsedGroups.Remove(key);
        if (!cvg.IsBottomLevel) removed |= ForgetCollapsedKeys(cvg.Items, key, targets);
      }
      return removed;
    }

    /// <summary>The Remember Collapsed checkbox. Checking it saves the current set; unchecking stops
    /// persisting the session's transitions without wiping what was remembered.</summary>
    private void ChkRememberCollapsed_Changed(object sender, RoutedEventArgs e) {
      if (!_initialized || _shutdown) return;
      _rememberCollapsed = chkRememberCollapsed.IsChecked == true;
      _solutionConfig.SetInt("RememberCollapsed", _rememberCollapsed ? 1 : 0);
      if (_rememberCollapsed) SaveCollapsedState();
    }

    // ---------------------------------------------------------------------------
    // The per-group expansion menu: expand everything inside a group, expand all groups,
    // or collapse all groups except one. The choices go through the persisted collapsed-group
    // memory, so they survive a reload.
    // ---------------------------------------------------------------------------

    /// <summary>Fills the expansion menu for one group header: each item is shown only when it would
    /// change something.</summary>
    private void SetExpansionItems(GroupItem item, CollectionViewGroup group, string display, bool isProject) {
      _menuGroupKey = GroupKey(item);
      HashSet<object> collapsed = CollapsedGroups();
      List<(CollectionViewGroup Group, string Key)> deeper = _menuGroupKey == null
        ? new List<(CollectionViewGroup Group, string Key)>() : GroupsInside(_menuGroupKey);
      miExpandInScope.Visibility = Shown(deeper.Count > 0
                                      && (collapsed.Contains(group) || deeper.Any(g => collapsed.Contains(g.Group))));
      miExpandInScope.Header = string.IsNullOrEmpty(display) ? "Expand All in This Group"
        : "Expand All in '" + display + "'" + (isProject ? " project" : "");
      miExpandAllGroups.Visibility = Shown(collapsed.Count > 0);
      miCollapseOtherGroups.Visibility = Shown(_menuGroupKey != null && OtherExpandedGroups(_menuGroupKey, collapsed).Count > 0);
      miCollapseOtherGroups.Header = string.IsNullOrEmpty(display) ? "Collapse All Except This Group"
        : "Collapse All Except '" + display + "'" + (isProject ? " project" : "");
      // the divider appears only when anything above it is visible
      sepExpand.Visibility = Shown(miExpandInScope.Visibility == Visibility.Visible
        || miExpandAllGroups.Visibility == Visibility.Visible
        || miCollapseOtherGroups.Visibility == Visibility.Visible);
    }

    /// <summary>Every group nested inside the group named by <paramref name="keepKey"/>, at any depth,
    /// paired with its storage key.</summary>
    private List<(CollectionViewGroup Group, string Key)> GroupsInside(string keepKey) {
      List<(CollectionViewGroup Group, string Key)> keys = new List<(CollectionViewGroup Group, string Key)>();
      CollectGroupKeys(_view.Groups, null, null, keys);
      return keys.Where(g => Inside(g.Key, keepKey)).ToList();
    }

    /// <summary>Every group reachable through expanded levels that is not collapsed and that
    /// collapse-others would collapse (<see cref="WantedByCollapseOthers"/>).</summary>
    private List<(CollectionViewGroup Group, string Key)> OtherExpandedGroups(string keepKey, HashSet<object> collapsed) {
      List<(CollectionViewGroup Group, string Key)> keys = new List<(CollectionViewGroup Group, string Key)>();
      CollectGroupKeys(_view.Groups, null, collapsed, keys);
      return keys.Where(g => !collapsed.Contains(g.Group)
        && WantedByCollapseOthers(g.Key, keepKey) == false).ToList();
    }

    /// <summary>Walks the group tree collecting each group with its storage key. <paramref name="collapsed"/>
    /// stops the walk at collapsed levels; null walks everything.</summary>
    private static void CollectGroupKeys(System.Collections.IEnumerable groups, string prefix,
                                          HashSet<object> collapsed, List<(CollectionViewGroup Group, string Key)> into) {
      if (groups == null) return;
      foreach (object item in groups) {
        CollectionViewGroup cvg = item as CollectionViewGroup;
        if (cvg == null) continue;
        string name = cvg.Name?.ToString() ?? "";
        string key = prefix == null ? name : (prefix + "\u001F" + name);
        into.Add((cvg, key));
        if (!cvg.IsBottomLevel && (collapsed == null || !collapsed.Contains(cvg))) CollectGroupKeys(cvg.Items, key, collapsed, into);
      }
    }

    /// <summary>True when <paramref name="target"/> is the group keyed <paramref name="key"/> itself or one
    /// nested below it.</summary>
    private static bool OnKeyPath(string key, string target) {
      return key != null && target != null && (target.Equals(key, StringComparison.OrdinalIgnoreCase)
        || target.StartsWith(key + "\u001F", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the group keyed <paramref name="key"/> is nested below the group keyed
    /// <paramref name="keep"/>.</summary>
    private static bool Inside(string key, string keep) {
      return key != null && keep != null && key.StartsWith(keep + "\u001F", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Collapse-others verdict per group key: true for the kept group's own path, false for
    /// uninvolved groups, null (left untouched) for groups nested inside the kept group.</summary>
    private static bool? WantedByCollapseOthers(string key, string keep) {
      if (key == null) return false;
      if (OnKeyPath(key, keep)) return true;
      return Inside(key, keep) ? (bool?)null : false;
    }

    /// <summary>Expand-in-scope verdict per group key: true for the kept group's path and everything under
    /// it; null leaves everything else unchanged.</summary>
    private static bool? WantedByExpandInScope(string key, string keep) {
      return (OnKeyPath(key, keep) || Inside(key, keep)) ? (bool?)true : null;
    }

    /// <summary>Expand All in This Group: the group's whole subtree expanded, and the collapsed memory of
    /// the subtree's groups cleared.</summary>
    private void MiExpandInScope_Click(object sender, RoutedEventArgs e) {
      string keep = _menuGroupKey;
      if (keep == null) return;
      bool removed = _collapsedGroups.Remove(keep);
      foreach ((CollectionViewGroup Group, string Key) g in GroupsInside(keep)) removed |= _collapsedGroups.Remove(g.Key);
      if (removed && _rememberCollapsed) SaveCollapsedState();
      ApplyBulkExpansion(gi => WantedByExpandInScope(GroupKey(gi), keep));
    }

    /// <summary>Expand All Groups: every group expanded, and the collapsed memory cleared for all group
    /// keys, so it survives a close/reopen.</summary>
    private void MiExpandAllGroups_Click(object sender, RoutedEventArgs e) {
      List<(CollectionViewGroup Group, string Key)> all = new List<(CollectionViewGroup Group, string Key)>();
      CollectGroupKeys(_view.Groups, null, null, all);
      bool removed = false;
      foreach ((CollectionViewGroup Group, string Key) g in all) removed |= _collapsedGroups.Remove(g.Key);
      if (removed && _rememberCollapsed) SaveCollapsedState();
      ApplyBulkExpansion(gi => (bool?)true);
    }

    /// <summary>Collapse All Except This Group: every expanded group outside this group's own path gets its
    /// collapsed mark added, while the groups nested inside the kept group are left untouched.</summary>
    private void MiCollapseOtherGroups_Click(object sender, RoutedEventArgs e) {
      string keep = _menuGroupKey;
      if (keep == null) return;
      bool added = false;
      foreach ((CollectionViewGroup Group, string Key) g in OtherExpandedGroups(keep, CollapsedGroups()))
        added |= _collapsedGroups.Add(g.Key);
      // ...and the kept group itself is no longer remembered as collapsed
      added |= _collapsedGroups.Remove(keep);
      if (added && _rememberCollapsed) SaveCollapsedState();
      ApplyBulkExpansion(gi => WantedByCollapseOthers(GroupKey(gi), keep));
    }
  }
}
