/*
 * Backs an options page where the user picks, renames, duplicates and removes named configuration
 * sets and edits the checkers each set contains. The constructor copies the page's sets, picks the
 * selected one and subscribes to page lifecycle events, and OnPageCleanup undoes those
 * subscriptions and empties the list. Choosing a set or toggling customize mode rebuilds Checkers
 * on the dispatcher, then regroups the default collection view and reapplies the text filter.
 * Group collapse state lives in the selected set's collapsedGroups, so collapse, expand and filter
 * code share it, and each collapse change needs an UpdateFilter call before the list shows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EnvDTE;
using VaWPFTheming;
using VAOpsWinNet;
using VAOpsWPF;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
	internal partial class CheckerConfigurationControl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// The VA options page that owns this user control.
		/// </summary>
		private WeakRef<VaOpsPageBase> _optionsPage;
		/// <summary>
		/// Resolves the weak reference on every access. It yields null once the page is gone or
		/// when the target isn't a CheckerConfigurationPage.
		/// </summary>
		private CheckerConfigurationPage optionsPage => _optionsPage?.Target as CheckerConfigurationPage;

		/// <summary>
		/// RebuildCollection replaces this whole collection rather than editing it, so any code
		/// holding an earlier reference sees a stale list.
		/// </summary>
		private ObservableCollection<CheckerViewModel> _checkerCollection = new ObservableCollection<CheckerViewModel>();

		private readonly ObservableCollection<ConfigurationSet> _configurationSets;
		private ConfigurationSet _selectedConfigurationSet;
		/// <summary>
		/// Last non-null selection. SelectedConfigurationSet2 falls back to it while the current
		/// selection is null.
		/// </summary>
		private ConfigurationSet _originalSelectedConfigurationSet;
		/// <summary>
		/// True only while OnClickDuplicateConfigurationSet runs. A finally block resets it, so it
		/// is false again even if cloning throws.
		/// </summary>
		internal bool duplicateInProgress = false;
		private bool _isCustomizeSetActive;

		/// <summary>
		/// Built lazily and shared by every instance of the control.
		/// </summary>
		private static List<QuickFixLevelViewModel> _quickFixLevels;
		private static List<QuickFixLevelViewModel> _quickFixLevelsUnevaluated;
		private readonly EventHandler _groupRefreshHandler;
		/// <summary>
		/// Backing value for GroupRefreshCounter. It is bumped on each checker property change so
		/// that bindings on the counter re-evaluate the group rows.
		/// </summary>
		private int _groupRefreshCounter;

		private readonly TimeSpan _filterTypingDelay = TimeSpan.FromMilliseconds(500);
		private DispatcherTimer _filterTypingDelayTimer;

		/// <summary>
		/// Group whose header was last right-clicked, and the per-group context menu commands act
		/// on it. It is null until the first right-click, and until then GroupItems yields nothing.
		/// </summary>
		private CollectionViewGroup _contextMenuGroup;

		public CheckerConfigurationControl(CheckerConfigurationPage checkerConfigurationPage)
		{
			// The control works on its own collection filled from the page's sets. Adds and
			// removals here raise CollectionChanged and go to OnConfigurationSetsChanged.
			_configurationSets = new ObservableCollection<ConfigurationSet>();
			foreach (ConfigurationSet cs in checkerConfigurationPage.ConfigurationSets) {
				_configurationSets.Add(cs);
			}

			// Setup selected configuration set
			if (!string.IsNullOrWhiteSpace(checkerConfigurationPage.SelectedConfigurationSetName)) {
				// The name match ignores case. If no set matches, or the saved name is blank, the
				// first set is used. With no sets at all the selection stays null.
				_selectedConfigurationSet = _configurationSets.FirstOrDefault(cs => cs.Name.Equals(checkerConfigurationPage.SelectedConfigurationSetName, StringComparison.OrdinalIgnoreCase));
			}
			if (_selectedConfigurationSet == null) {
				_selectedConfigurationSet = _configurationSets.FirstOrDefault();
			}
			_originalSelectedConfigurationSet = _selectedConfigurationSet;

			// Any add or remove re-raises the button and visibility flags, because they depend on
			// how many sets exist.
			_configurationSets.CollectionChanged += (s, e) => OnConfigurationSetsChanged();

			_optionsPage = checkerConfigurationPage.Identity;
			checkerConfigurationPage.PageInitialized += OnPageInitialized;
			checkerConfigurationPage.PageCleanup += OnPageCleanup;

			// Set before InitializeComponent so that bindings created while the markup loads
			// resolve against this control's properties.
			this.DataContext = this;
			InitializeComponent();

			var adornerDecorator = _checkerFilter_decor;
			// The watermark is added only when the filter decorator already has a child and an
			// adorner layer at construction. Otherwise the filter box has no watermark.
			if (adornerDecorator.Child != null && adornerDecorator.AdornerLayer != null) {
				var watermarkText = new TextBlock {
					SnapsToDevicePixels = true,
					Text = "string orString",
					FontSize = 12,
					Margin = new Thickness {
						Left = 4,
						Bottom = 2,
					},
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Left,
				};
				// The theme resource is used only when it resolves to a Color. Any other type
				// leaves the TextBlock's default foreground.
				if (FindResource(VSColorKeys.GrayTextKey) is Color textForeground) {
					watermarkText.Foreground = new SolidColorBrush(textForeground);
				}
				var watermarkAdorner = new WatermarkAdorner(adornerDecorator.Child, watermarkText) {
					ShowWithoutFocus = true,
				};
				adornerDecorator.AdornerLayer.Add(watermarkAdorner);
			}

			// Observe property changes on CheckerViewModels to update the group rows
			_groupRefreshHandler = (s, e) => GroupRefreshCounter++;
			// The converter's event is static, so this subscription keeps the control reachable.
			// OnPageCleanup removes it using the same stored handler instance.
			GroupToMiscTextConverter.CheckerPropertyChanged += _groupRefreshHandler;
		}

		public ObservableCollection<ConfigurationSet> ConfigurationSets => _configurationSets;

		public ConfigurationSet SelectedConfigurationSet {
			get { return _selectedConfigurationSet; }
			// Assigning a different non-null set remembers it as the original, writes its name to
			// the page and re-raises every dependent flag. Assigning null clears only the current
			// selection and keeps the remembered one.
			set {
				if (_selectedConfigurationSet != value) {
					_selectedConfigurationSet = value;

					if (value != null) {
						_originalSelectedConfigurationSet = value;

						optionsPage.SelectedConfigurationSetName = value.Name;
					}

					OnConfigurationSetsChanged();
				}
			}
		}

		/// <summary>
		/// Note: May be null if there are no configuration sets.
		/// This doesn't mean the checker settings are disabled, it just means that there is
		/// no selection made except for the original lead in.
		/// </summary>
		public ConfigurationSet SelectedConfigurationSet2 {
			get {
				return SelectedConfigurationSet ?? _originalSelectedConfigurationSet;
			}
		}

		internal void SelectConfigurationSetByName(string setName)
		{
			// Lookup ignores case. An unknown name leaves the selection unchanged.
			ConfigurationSet configSet = _configurationSets.FirstOrDefault(cs => cs.Name.Equals(setName, StringComparison.OrdinalIgnoreCase));
			if (configSet != null) {
				SelectedConfigurationSet = configSet;
			}
		}

		/// <summary>
		/// Enter commits the typed text as a rename, and Escape discards it by restoring the
		/// current set's name. Both keys close the drop-down, move focus to the checker list and
		/// mark the key handled so the combo box doesn't process it too.
		/// </summary>
		internal void OnConfigurationSetKeyDown(object sender, KeyEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			if (comboBox == null)
				return;

			if (e.Key == Key.Enter)
			{
				if (comboBox.IsDropDownOpen)
				{
					comboBox.IsDropDownOpen = false;
				}
				ApplyConfigurationSetRename(comboBox);
				_checkerListBox.Focus();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				if (comboBox.IsDropDownOpen)
				{
					comboBox.IsDropDownOpen = false;
				}
				ConfigurationSet currentSet = _selectedConfigurationSet ?? _originalSelectedConfigurationSet;
				if (currentSet != null)
				{
					comboBox.Text = currentSet.Name;
					SelectedConfigurationSet = currentSet;
				}
				_checkerListBox.Focus();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Returns true only when the trimmed text is a usable name for the set being edited.
		/// Example: with sets Alpha and Beta and Alpha selected, typing "beta" selects Beta and
		/// returns false. Typing " Gamma " renames Alpha to Gamma and returns true. Typing only
		/// spaces puts "Alpha" back in the box and returns false.
		/// </summary>
		private bool ApplyConfigurationSetRename(ComboBox comboBox)
		{
			if (comboBox == null)
				return false;

			var itemToRename = _selectedConfigurationSet ?? _originalSelectedConfigurationSet;
			if (itemToRename != null)
			{
				string newName = comboBox.Text?.Trim();
				if (!string.IsNullOrWhiteSpace(newName))
				{
					// The set being renamed is skipped, so changing only the case of its own name,
					// such as Alpha to ALPHA, counts as a rename rather than a clash.
					ConfigurationSet existingSet = _configurationSets.FirstOrDefault(cs => (cs != itemToRename) && string.Equals(cs.Name, newName, StringComparison.OrdinalIgnoreCase));
					if (existingSet != null)
					{// found a case-insensitive match; in the case where the set we're renaming exists in a different case than this
						SelectedConfigurationSet = existingSet;
						return false;
					}

					if (itemToRename.Name != newName)
					{// rename the set we're editing
						itemToRename.Name = newName;
						// Changing Name is not a collection change, so the view is refreshed for
						// the combo box to show the new text. The following assignment raises the
						// dependent flags only when the current selection was null, because the
						// setter ignores an unchanged value.
						CollectionViewSource.GetDefaultView(_configurationSets)?.Refresh();
						SelectedConfigurationSet = itemToRename;
					}
					if (comboBox.Text != newName)
					{
						comboBox.Text = newName;
					}

					return true;
				}
				else
				{
					comboBox.Text = itemToRename.Name;
				}
			}

			return false;
		}

		internal void OnConfigurationSetLostFocus(object sender, RoutedEventArgs e)
		{
			// Leaving the combo box commits the typed text the same way Enter does.
			ApplyConfigurationSetRename(sender as ComboBox);
		}

		internal void OnConfigurationSetSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Any selection change rebuilds the checker list for the newly selected set.
			RebuildCollection();
		}

		public bool CanRemoveConfigurationSet => IsRemoveConfigurationSetVisible;
		public bool IsRemoveConfigurationSetVisible {
			get {
				// Needs more than one set and a selection that isn't hardcoded. A null selection
				// counts as hardcoded, so then the set can be neither removed nor renamed.
				if (_configurationSets?.Count > 1 && !(SelectedConfigurationSet2?.IsHardcoded ?? true))
				{
					return true;
				}

				return false;
			}
		}

		public bool CanDuplicateConfigurationSet => SelectedConfigurationSet2 != null;

		public bool CanCustomizeSet => IsCustomizeSetVisible;
		public bool IsCustomizeSetVisible {
			get {
				if ((_configurationSets?.Count ?? 0) == 0)
					return false;

				if (SelectedConfigurationSet2 == null)
					return false;

				// Customize is offered only for combined or custom sets.
				return SelectedConfigurationSet2.IsCombined || SelectedConfigurationSet2.IsCustomSet;
			}
		}

		public bool IsHardcoded {
			get {
				// No selection counts as hardcoded, which also makes Use defaults available.
				return SelectedConfigurationSet2?.IsHardcoded ?? true;
			}
		}

		public bool IsCombined {
			get {
				return SelectedConfigurationSet2?.IsCombined ?? false;
			}
		}

		public bool CanRenameConfigurationSet => CanRemoveConfigurationSet;
		public bool CanUseDefaults => IsUseDefaultsVisible;

		public bool IsUseDefaultsVisible {
			get {
				return IsHardcoded || IsCombined;
			}
		}

		private void OnConfigurationSetsChanged()
		{
			// Customize mode is turned off first. If it was on, the IsCustomizeSetActive setter
			// deselects items and rebuilds the list.
			IsCustomizeSetActive = false;
			OnPropertyChanged(nameof(SelectedConfigurationSet));
			OnPropertyChanged(nameof(CanRemoveConfigurationSet));
			OnPropertyChanged(nameof(IsRemoveConfigurationSetVisible));
			OnPropertyChanged(nameof(CanDuplicateConfigurationSet));
			OnPropertyChanged(nameof(CanCustomizeSet));
			OnPropertyChanged(nameof(IsCustomizeSetVisible));
			OnPropertyChanged(nameof(IsHardcoded));
			OnPropertyChanged(nameof(IsUseDefaultsVisible));

			if (_selectedConfigurationSet != null) { OnPropertyChanged(nameof(CanRenameConfigurationSet)); }
		}

		internal void OnClickDuplicateConfigurationSet(object sender, RoutedEventArgs e)
		{
			if (_selectedConfigurationSet == null)
				return;

			string currentName = _selectedConfigurationSet.Name;
			// Strips an existing " Copy" or " Copy N" suffix so that duplicating a copy doesn't
			// stack suffixes. Example: duplicating "Rules Copy 2" starts from "Rules" and tries
			// "Rules Copy", then "Rules Copy 2", then "Rules Copy 3", until no set has that name,
			// ignoring case.
			Match copyMatch = Regex.Match(currentName, @"^(.+) Copy( \d+)?$", RegexOptions.IgnoreCase);
			if (copyMatch.Success)
			{
				currentName = copyMatch.Groups[1].Value;
			}

			string desiredName = currentName + " Copy";
			// Numbering starts at 2 because the unnumbered " Copy" name counts as the first copy.
			int suffix = 2;
			while (_configurationSets.Any(cs => cs.Name.Equals(desiredName, StringComparison.OrdinalIgnoreCase)))
			{
				desiredName = string.Format("{0} Copy {1}", currentName, suffix++);
			}

			try
			{
				this.duplicateInProgress = true;
				var clonedSet = new ConfigurationSet(desiredName, _selectedConfigurationSet);
				_configurationSets.Add(clonedSet);

				SelectedConfigurationSet = clonedSet;

				// Set the colllapsed state of groups
				var allGroupNames = clonedSet.AllCheckers.Select(checker => checker.GroupName).Distinct();
				// In the clone, groups with no included checker start collapsed, and groups with
				// at least one included checker stay expanded. Example: with groups A and B where
				// only A has an included checker, B starts collapsed.
				var activeGroupNames = clonedSet.AllCheckers.Where(checker => checker.IsIncluded).Select(checker => checker.GroupName).Distinct();
				var allCollapsedGroupNames = allGroupNames.Except(activeGroupNames);
				foreach (var colapsedGroupName in allCollapsedGroupNames)
				{
					clonedSet.collapsedGroups.Add(colapsedGroupName);
				}

				OnConfigurationSetsChanged();
			}
			finally
			{
				this.duplicateInProgress = false;
			}
		}

		internal void OnClickRemoveConfigurationSet(object sender, RoutedEventArgs e)
		{
			// The last remaining set is never removed.
			if (!(_configurationSets?.Count > 1))
				return;

			int itemIndex = _configurationSets.IndexOf(_selectedConfigurationSet);
			if (itemIndex == -1)
				return;

			_configurationSets.Remove(_selectedConfigurationSet);
			// After removal the selection moves to the previous neighbour, or to the new first set
			// when the first was removed. Example: with three sets, removing index 2 selects the
			// set at index 1. Removing index 0 selects the set that moved into index 0.
			if (itemIndex > 0)
			{
				SelectedConfigurationSet = _configurationSets[itemIndex - 1];
			}
			else if (_configurationSets.Count > 0)
			{
				SelectedConfigurationSet = _configurationSets[0];
			}
			OnConfigurationSetsChanged();
		}

		/// <summary>
		/// Throws ArgumentException when there is neither a current nor a remembered set, so every
		/// collapse helper needs a set. Collapse state belongs to the set, so switching sets also
		/// switches which groups are collapsed.
		/// </summary>
		private HashSet<string> _collapsedGroups => SelectedConfigurationSet2?.collapsedGroups ?? throw new ArgumentException("SelectedConfigurationSet2 is null, cannot access collapsed groups");

		public bool IsGroupCollapsed(string groupName)
			=> _collapsedGroups.Contains(groupName);

		/// <summary>
		/// Returns true only if the state actually changed. A null name, or a group already in the
		/// requested state, returns false and changes nothing. Callers use the result to decide
		/// whether to refilter.
		/// </summary>
		public bool SetGroupCollapsed(string groupName, bool collapsed)
		{
			if (groupName == null)
				return false;

			if (IsGroupCollapsed(groupName) == collapsed)
				return false;

			if (collapsed)
			{
				_collapsedGroups.Add(groupName);
			}
			else
			{
				_collapsedGroups.Remove(groupName);
			}
			return true;
		}

		/// <summary>
		/// Reports nothing and doesn't refilter, so callers follow it with UpdateFilter.
		/// </summary>
		public void ToggleGroupCollapsed(string groupName)
		{
			if (IsGroupCollapsed(groupName))
			{
				_collapsedGroups.Remove(groupName);
			}
			else
			{
				_collapsedGroups.Add(groupName);
			}
		}

		/// <summary>
		/// Default view of whatever the list box is bound to. It is null until the list box has an
		/// ItemsSource, and grouping and filtering are skipped while it is null.
		/// </summary>
		internal ICollectionView View => _checkerListBox?.ItemsSource == null ? null : (ICollectionView)CollectionViewSource.GetDefaultView(_checkerListBox.ItemsSource);

		private void SetupCollectionViewGrouping()
		{
			ApplyGrouping(View, IsCustomizeSetActive);
			UpdateFilter();
		}

		private void ApplyGrouping(ICollectionView view, bool isCustomizeSetActive)
		{
			if (view == null)
				return;

			// Disable content scrolling in the customization set because  of a bug where the list may scroll
			// when you click on an item.
			ScrollViewer.SetCanContentScroll(_checkerListBox, isCustomizeSetActive);

			// Clearing first keeps repeated calls from stacking descriptions. Customize mode shows
			// a flat list, otherwise the list is grouped by GroupName, and both modes sort by
			// RawName ascending.
			view.GroupDescriptions.Clear();
			view.SortDescriptions.Clear();

			if (!isCustomizeSetActive)
			{
				var groupDesc = new PropertyGroupDescription(nameof(CheckerViewModel.GroupName));
				view.GroupDescriptions.Add(groupDesc);
			}

			view.SortDescriptions.Add(new SortDescription(nameof(CheckerViewModel.RawName), System.ComponentModel.ListSortDirection.Ascending));
		}

		/// <summary>
		/// Undoes the constructor's setup: unhooks the static converter event and the page events,
		/// stops any pending filter timer, and removes the watermark. It also cleans up each listed
		/// checker view model and detaches the list box and the Use defaults button.
		/// </summary>
		private void OnPageCleanup(object sender, EventArgs e)
		{
			GroupToMiscTextConverter.CheckerPropertyChanged -= _groupRefreshHandler;

			CancelFilterTypingDelay();

			// Each WatermarkAdorner runs Cleanup before it is removed from the layer.
			Adorner[] adorners = _checkerFilter_decor.AdornerLayer.GetAdorners(_checkerFilter_decor.Child);
			if (adorners != null && adorners.Length > 0)
			{
				foreach (Adorner adorner in adorners)
				{
					(adorner as WatermarkAdorner)?.Cleanup();
					_checkerFilter_decor.AdornerLayer.Remove(adorner);
				}
			}

			var optionsPage = this.optionsPage;
			if (optionsPage != null)
			{
				optionsPage.PageInitialized -= OnPageInitialized;
				optionsPage.PageCleanup -= OnPageCleanup;
			}

			if (Checkers.Count > 0)
			{
				foreach (CheckerViewModel checker in Checkers)
				{
					checker.Cleanup();
				}

				Checkers.Clear();
			}

			if (DataContext != null)
			{
				DataContext = null;
			}

			if (_checkerListBox != null)
			{
				_checkerListBox.SelectedValue = null;
				_checkerListBox.ItemsSource = null;
				_checkerListBox = null;
			}

			if (_btnUseDefaults != null)
			{
				_btnUseDefaults.Click -= OnClickUseDefaults;
				this._btnUseDefaults = null;
			}
		}

		[Conditional("DEBUG")]
		void AssertUIThread(bool expectedValue)
		{
		}

		#region ListBox Management

		public ObservableCollection<CheckerViewModel> Checkers => _checkerCollection;

		/// <summary>
		/// Chooses the checkers for the selected set: all of them in customize mode, only included
		/// ones otherwise. The new collection is installed later on the UI thread, after a
		/// thread-pool hop. Checkers therefore still holds the old list when this returns, so code
		/// that needs the new list passes that work as execute_when_finished.
		/// </summary>
		public void RebuildCollection(Action execute_when_finished = null)
		{
			var optionsPage = this.optionsPage;

			// Construct the collection of grouped items for binding
			IEnumerable<CheckerViewModel> checkers = _selectedConfigurationSet?.AllCheckers ?? new List<CheckerViewModel>();
			if (!IsCustomizeSetActive)
			{
				// ToList snapshots the included checkers now, so IsIncluded changes made after
				// this call don't alter the queued rebuild.
				checkers = checkers.Where(c => c.IsIncluded).ToList();
			}

			ThreadPool.QueueUserWorkItem(_ => {
				this.Dispatcher.BeginInvoke((new Action(() => {
					// Replacing the collection and raising Checkers lets anything bound to
					// Checkers pick up the new list before grouping and filtering are applied to
					// it.
					_checkerCollection = new ObservableCollection<CheckerViewModel>(checkers);
					OnPropertyChanged(nameof(Checkers));
					SetupCollectionViewGrouping();
					execute_when_finished?.Invoke();
				})));
			});
		}

		/// <summary>
		/// Clears both the list box selection and each view model's Selected flag. With no set
		/// selected it falls back to the displayed Checkers.
		/// </summary>
		public void DeselectAllItems()
		{
			_checkerListBox.SelectedItems.Clear();
			IEnumerable<CheckerViewModel> checkers = _selectedConfigurationSet?.AllCheckers;
			foreach (CheckerViewModel checker in checkers ?? this.Checkers) {
				checker.Selected = false;
			}
		}

		public bool IsCustomizeSetActive {
			get {
				return _isCustomizeSetActive;
			}
			set {
				// Deselects before the mode flips so no selection carries into the differently
				// filtered list. It then rebuilds to show either all checkers or only the included
				// ones.
				if (value != _isCustomizeSetActive) {
					DeselectAllItems();

					_isCustomizeSetActive = value;
					OnPropertyChanged(nameof(IsCustomizeSetActive));
					RebuildCollection();
				}
			}
		}

		#endregion ListBox Management

		#region Static readonly arrays

		public static IEnumerable<QuickFixLevelViewModel> QuickFixLevels {
			get {
				if (_quickFixLevels == null) {
					// Only includes the values actually exposed to the user. Note that None is excluded as well as the hidden
					// and internal values which aren't exposed anywhere in this options page.
					_quickFixLevels = new List<QuickFixLevelViewModel>();
					foreach (QuickFixLevel level in Enum.GetValues(typeof(QuickFixLevel)).Cast<QuickFixLevel>()) {
						if (level.IsPublic()) {
							_quickFixLevels.Add(new QuickFixLevelViewModel(level));
						}
					}
				}

				return _quickFixLevels;
			}
		}

		public static IEnumerable<QuickFixLevelViewModel> QuickFixLevelsUnevaluated {
			get {
				if (_quickFixLevelsUnevaluated == null) {
					_quickFixLevelsUnevaluated = new List<QuickFixLevelViewModel>();
					foreach (QuickFixLevel level in Enum.GetValues(typeof(QuickFixLevel)).Cast<QuickFixLevel>()) {
						if (level.IsPublic()) {
							_quickFixLevelsUnevaluated.Add(new QuickFixLevelViewModel(level));
						}
					}
					// Unevaluated is the only non-public level appended, after the public ones in
					// enum order. The switch skips every other non-public level.
					foreach (QuickFixLevel level in Enum.GetValues(typeof(QuickFixLevel)).Cast<QuickFixLevel>()) {
						if (!level.IsPublic()) {
							switch (level) {
								case QuickFixLevel.Unevaluated:
									_quickFixLevelsUnevaluated.Add(new QuickFixLevelViewModel(level));
									break;
							}
						}
					}
				}

				return _quickFixLevelsUnevaluated;
			}
		}

		#endregion Static readonly arrays

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Never decremented. Only the change notification matters, not the value.
		/// </summary>
		public int GroupRefreshCounter {
			get {
				return _groupRefreshCounter;
			}
			private set {
				_groupRefreshCounter = value;
				OnPropertyChanged(nameof(GroupRefreshCounter));
			}
		}
		#endregion INotifyPropertyChanged Members

		#region Event Handling

		/// <summary>
		/// For a combined set, inclusion is first reset from each checker's configuration, then
		/// defaults load in the rebuild callback. The rebuild replaces Checkers asynchronously, so
		/// loading earlier would reach the old list. Other sets load defaults straight into the
		/// displayed checkers.
		/// </summary>
		internal void OnClickUseDefaults(object sender, RoutedEventArgs e)
		{
			if (!CanUseDefaults)
				return;

			DeselectAllItems();
			if (IsCombined)
			{
				if (_selectedConfigurationSet != null)
				{
					foreach (CheckerViewModel checker in _selectedConfigurationSet.AllCheckers)
					{
						// A checker stays included only when its configuration's hardcodedSets
						// value is nonzero.
						checker.IsIncluded = checker.CheckerConfiguration.hardcodedSets != 0;
					}
				}

				RebuildCollection(() => {
					foreach (var rebuilt in Checkers)
					{
						rebuilt.LoadDefaults();
					}
				});
				return;
			}

			foreach (var c in Checkers)
			{
				c.LoadDefaults();
			}
		}

		private void OnPageInitialized(object sender, EventArgs e)
		{
			// Help topics are attached only when the sender is a VaOpsPage.
			if (!(sender is VaOpsPage control))
				return;

			control.SetHelpForControl(_btnUseDefaults, "UseDefaults.html");
			control.SetHelpForControl(_checkerListBox, "CheckerList.html");
			control.SetHelpForControl(_checkerFilter, "CheckerFilter.html");
			control.SetHelpForControl(_cmbConfigurationSet, "ConfigurationSet.html");
			control.SetHelpForControl(_chkCustomizeSet, "CustomizeSet.html");
			control.SetHelpForControl(_btnDuplicate, "Duplicate.html");
			control.SetHelpForControl(_btnRemove, "Remove.html");
		}

		/// <summary>
		/// Stopping and dropping the timer prevents a pending tick. The tick also calls this, so
		/// each timer fires at most once.
		/// </summary>
		public void CancelFilterTypingDelay()
		{
			_filterTypingDelayTimer?.Stop();
			_filterTypingDelayTimer = null;
		}

		/// <summary>
		/// Debounces filtering: each call discards the pending timer and starts a new 500 ms one,
		/// so UpdateFilter runs once, 500 ms after the last call. Example: calls at 0, 200 and 400
		/// ms give one filter pass at about 900 ms.
		/// </summary>
		internal void OnTextChangedCheckerFilter(object sender = null, TextChangedEventArgs e = null)
		{
			CancelFilterTypingDelay();

			_filterTypingDelayTimer = new DispatcherTimer(DispatcherPriority.Background);
			_filterTypingDelayTimer.Interval = _filterTypingDelay;
			_filterTypingDelayTimer.Tick += (s, args) => {
				CancelFilterTypingDelay();
				UpdateFilter();
			};

			_filterTypingDelayTimer.Start();
		}

		/// <summary>
		/// Filters in two passes. The first finds the checkers whose texts match the filter words.
		/// The second finds which collapsed groups hold any match, so a collapsed group can still
		/// show one row for its header. Afterwards, selections on rows that are no longer visible
		/// are dropped and the group toggle buttons are resynced.
		/// </summary>
		internal void UpdateFilter()
		{
			// Words are split on spaces only. A blank box yields no words, and every checker
			// passes.
			string[] textFilters = _checkerFilter.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			var view = View;
			if (view != null)
			{
				var itemsPassingTextFilter = new HashSet<CheckerViewModel>();
				foreach (CheckerViewModel checker in Checkers)
				{
					bool passed = true;
					if (textFilters.Length > 0)
					{
						var texts = new List<string>() {
							checker.Description,
							checker.Name,
						};
						if (checker.Aliases != null)
						{
							texts.AddRange(checker.Aliases);
						}
						// Option names are searched only while a checker's options are expanded.
						// That is why expanding or closing options triggers a refilter.
						if (checker.OptionsExpanded)
						{
							foreach (CheckerOption option in checker.Options)
							{
								texts.Add(option.FriendlyName);
							}
						}

						// With this flag true, passed starts false, and the first word found in
						// any text sets it true, so an item passes when any one word matches.
						// Example: the filter "null loop" passes a checker whose name contains
						// "Loop" even if no text contains "null". Matching ignores case and skips
						// null or empty texts.
						bool useAndForLogicalOperator = true;
						passed = !useAndForLogicalOperator;
						foreach (var text in textFilters)
						{
							bool passedCheck = texts.Any(s => !string.IsNullOrEmpty(s) && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1);
							if (useAndForLogicalOperator && passedCheck)
							{
								passed = true;
								break;
							}
							else if (!useAndForLogicalOperator && !passedCheck)
							{
								passed = false;
								break;
							}
						}
					}

					if (passed)
					{
						itemsPassingTextFilter.Add(checker);
					}
				}

				var collapsedGroupsWithMatches = new HashSet<string>();
				if (!IsCustomizeSetActive)
				{
					// Skipped in customize mode, where the list isn't grouped and collapse state
					// is ignored.
					foreach (var collapsed_group in _collapsedGroups)
					{
						var passing_items = Checkers.Where(c => c.GroupName == collapsed_group);
						if (passing_items.Any(item => itemsPassingTextFilter.Contains(item)))
						{
							collapsedGroupsWithMatches.Add(collapsed_group);
						}
					}
				}

				// The lambda reads collapse state and the mode each time the view evaluates it.
				// The match sets, however, are captured now, so a change to the text or to the
				// checkers needs a new UpdateFilter call.
				view.Filter = o => {
					var checker = o as CheckerViewModel;
					if (checker != null)
					{
						if (!itemsPassingTextFilter.Contains(checker))
							return false;

						// A collapsed group keeps only its first matching checker, in Checkers
						// order, so its header still renders, and that row is flagged as hidden by
						// collapse. Example: a collapsed group holding x, y and z where y and z
						// match shows only y. If none match, the group disappears entirely.
						if (!IsCustomizeSetActive && _collapsedGroups.Contains(checker.GroupName))
						{
							if (!collapsedGroupsWithMatches.Contains(checker.GroupName)) { return false; }

							bool isFirstMatchInGroup =
								Checkers.Where(otherChecker => otherChecker.GroupName == checker.GroupName
									&& itemsPassingTextFilter.Contains(otherChecker)).FirstOrDefault() == checker;
							checker.IsHiddenByGroupCollapse = true;
							return isFirstMatchInGroup;
						}
						else
						{
							checker.IsHiddenByGroupCollapse = false;
						}
					}

					return true;
				};

				view.Refresh();
			}

			// Hide selections in items that are no longer visible
			var visibleItems = new HashSet<CheckerViewModel>(view != null ? view.Cast<CheckerViewModel>() : Enumerable.Empty<CheckerViewModel>());
			// ToList copies the items first, because removing from SelectedItems while enumerating
			// it would invalidate the enumeration.
			foreach (CheckerViewModel item in _checkerListBox.SelectedItems.Cast<CheckerViewModel>().Where(item => !visibleItems.Contains(item)).ToList())
			{
				_checkerListBox.SelectedItems.Remove(item);
			}
			foreach (var item in Checkers.Where(item => !visibleItems.Contains(item)))
			{
				item.Selected = false;
			}

			UpdateGroupToggleButtonStates();
		}

		internal void OnClickIndividualOptionsToggle(object sender, RoutedEventArgs e)
		{
			OnTextChangedCheckerFilter();
		}
		#endregion Event Handling

		#region Group Keyboard Control

		/// <summary>
		/// Left collapses the group and Right expands it, refiltering only when the state changed,
		/// and Space toggles it. Right is always marked handled, Left only when it collapsed
		/// something. Focus then moves to the group's header grid if the group is collapsed, or to
		/// its first visible item if it is expanded.
		/// </summary>
		internal void OnGroupItemKeyDown(object sender, KeyEventArgs e)
		{
			if (((sender as GroupItem)?.Content is CollectionViewGroup cvg))
			{
				string groupName = cvg.Name?.ToString();
				if (string.IsNullOrEmpty(groupName))
					return;

				DeselectAllItems();

				bool moveIntoColumn = false;
				bool moveIntoList = false;

				if (e.Key == Key.Left)
				{// collapse

					if (SetGroupCollapsed(groupName, true))
					{
						UpdateFilter();

						moveIntoColumn = true;
						e.Handled = true;
					}
				}
				else if (e.Key == Key.Right)
				{// expand

					if (SetGroupCollapsed(groupName, false))
					{
						UpdateFilter();

						moveIntoList = true;
					}
					e.Handled = true;
				}
				else if (e.Key == Key.Space)
				{
					ToggleGroupCollapsed(groupName);
					UpdateFilter();

					moveIntoColumn = IsGroupCollapsed(groupName);
					moveIntoList = !moveIntoColumn;
					e.Handled = true;
				}

				if (moveIntoColumn)
				{ // Collapsing the group causes the grid to no longer have items in it; set keyboard focus to the group's grid so they user still knows they're on this group
					// Deferred at Input priority so the refreshed view has generated the group's
					// containers before they are searched. The grid is used only if it is named
					// GroupGrid.
					this.Dispatcher.BeginInvoke(new Action(() => {
						var grid = FindGroupItemByName(groupName)?.GetChildOfType<Grid>();
						if (grid?.Name == "GroupGrid")
						{
							grid.Focus();
							grid.BringIntoView();
						}
					}), DispatcherPriority.Input);
				}
				if (moveIntoList)
				{
					this.Dispatcher.BeginInvoke(new Action(() => {
						// Walks the group's items in view order. It focuses and selects the first
						// item whose container exists and is visible, marks its view model
						// Selected and scrolls it into view.
						var newGroup = FindGroupItemByName(groupName)?.Content as CollectionViewGroup;
						if (newGroup?.Items?.Count > 0)
						{
							_checkerListBox.SelectedItems.Clear();
							foreach (object firstMatch in newGroup.Items)
							{
								if (_checkerListBox.ItemContainerGenerator.ContainerFromItem(firstMatch) is ListBoxItem item && item.Visibility == Visibility.Visible)
								{
									item.Focus();
									item.IsSelected = true;
									if (firstMatch is CheckerViewModel checker)
									{
										checker.Selected = true;
									}
									this._checkerListBox.ScrollIntoView(firstMatch);
									break;
								}
							}
						}
					}), DispatcherPriority.Input);
				}
			}
		}

		private IEnumerable<CollectionViewGroup> Groups => View?.Groups?.OfType<CollectionViewGroup>() ?? Enumerable.Empty<CollectionViewGroup>();

		private IEnumerable<string> GroupsNames => Groups.Select(g => g.Name?.ToString()).Where(n => !string.IsNullOrWhiteSpace(n));

		private IEnumerable<CheckerViewModel> GroupItems(CollectionViewGroup cvg) => cvg?.Items?.OfType<CheckerViewModel>() ?? Enumerable.Empty<CheckerViewModel>();

		/// <summary>
		/// Matches on the string form of the group name. Returns null when no group has that name
		/// or when the group's container hasn't been generated yet.
		/// </summary>
		private GroupItem FindGroupItemByName(string groupName)
		{
			var group = Groups.FirstOrDefault(g => g.Name?.ToString() == groupName);
			return group != null ? _checkerListBox.ItemContainerGenerator.ContainerFromItem(group) as GroupItem : null;
		}

		#endregion Group Keyboard Control

		#region Group Header Mouse Control

		/// <summary>
		/// Only a double click toggles the group; single clicks pass through.
		/// </summary>
		internal void OnGroupHeaderMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				if (ToggleGroup(sender as FrameworkElement))
				{
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Records the clicked group before raising every context menu flag, so the menu's enabled
		/// states are computed for that group.
		/// </summary>
		internal void OnGroupHeaderRightMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is FrameworkElement element && element.DataContext is CollectionViewGroup group)
			{
				_contextMenuGroup = group;
			}

			OnPropertyChanged(nameof(this.IsGroupContextMenuExpandAllGroupsEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuCollapseAllEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuCollapseAllOtherGroupsEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuCollapseAllGroupsWithoutAddedCheckersEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuEnableAllCheckersEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuDisableAllCheckersEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuShowAllCheckersEnabled));
			OnPropertyChanged(nameof(this.IsGroupContextMenuHideAllCheckersEnabled));
			OnPropertyChanged(nameof(this.IsCloseAllAdjustmentsEnabled));
		}

		public bool IsGroupContextMenuExpandAllGroupsEnabled => GroupsNames.Any(n => IsGroupCollapsed(n));

		internal void OnGroupContextMenuExpandAllGroups(object sender, RoutedEventArgs e)
		{
			foreach (var name in GroupsNames)
			{
				SetGroupCollapsed(name, false);
			}
			UpdateFilter();
		}

		public bool IsGroupContextMenuCollapseAllEnabled => GroupsNames.Any(n => !IsGroupCollapsed(n));

		internal void OnGroupContextMenuCollapseAll(object sender, RoutedEventArgs e)
		{
			foreach (var name in GroupsNames)
			{
				SetGroupCollapsed(name, true);
			}
			UpdateFilter();
		}

		/// <summary>
		/// Checks every group except the right-clicked one. With no right-clicked group, all groups
		/// are checked.
		/// </summary>
		public bool IsGroupContextMenuCollapseAllOtherGroupsEnabled => GroupsNames.Where(n => n != _contextMenuGroup?.Name?.ToString()).Any(n => !IsGroupCollapsed(n));

		internal void OnGroupContextMenuCollapseAllOtherGroups(object sender, RoutedEventArgs e)
		{
			foreach (var name in GroupsNames)
			{
				// Collapses every other group and expands the right-clicked one if it was
				// collapsed.
				SetGroupCollapsed(name, name != _contextMenuGroup?.Name?.ToString());
			}
			UpdateFilter();
		}

		/// <summary>
		/// Offered only in customize mode, and only when some expanded group holds no included
		/// checker among the items the view currently has in it.
		/// </summary>
		public bool IsGroupContextMenuCollapseAllGroupsWithoutAddedCheckersEnabled
			=> IsCustomizeSetActive && Groups.Where(g => !IsGroupCollapsed(g.Name.ToString())).Any(g => GroupItems(g).All(item => !item.IsIncluded));

		internal void OnGroupContextMenuCollapseAllGroupsWithoutAddedCheckers(object sender, RoutedEventArgs e)
		{
			foreach (var group in Groups)
			{
				// Derives each group's state from its items: collapsed when none are included,
				// expanded otherwise, so groups that gained a checker open again.
				SetGroupCollapsed(group.Name?.ToString(), GroupItems(group).All(item => !item.IsIncluded));
			}

			if (sender != null || e != null)
			{// Skip if directly called
				UpdateFilter();
			}
		}

		/// <summary>
		/// Enable and disable act on every checker the right-clicked group currently holds. Each is
		/// offered only when at least one checker would change.
		/// </summary>
		public bool IsGroupContextMenuEnableAllCheckersEnabled => GroupItems(_contextMenuGroup).Any(item => !item.Enabled);

		internal void OnGroupContextMenuEnableAllCheckers(object sender, RoutedEventArgs e)
		{
			DeselectAllItems();
			foreach (var item in GroupItems(_contextMenuGroup))
			{
				item.Enabled = true;
			}
		}

		public bool IsGroupContextMenuDisableAllCheckersEnabled => GroupItems(_contextMenuGroup).Any(item => item.Enabled);

		internal void OnGroupContextMenuDisableAllCheckers(object sender, RoutedEventArgs e)
		{
			DeselectAllItems();
			foreach (var item in GroupItems(_contextMenuGroup))
			{
				item.Enabled = false;
			}
		}

		/// <summary>
		/// Show and hide change inclusion and apply only in customize mode, and both handlers
		/// recheck the mode themselves.
		/// </summary>
		public bool IsGroupContextMenuShowAllCheckersEnabled => IsCustomizeSetActive && GroupItems(_contextMenuGroup).Any(item => !item.IsIncluded);

		internal void OnGroupContextMenuShowAllCheckers(object sender, RoutedEventArgs e)
		{
			if (!IsCustomizeSetActive)
				return;

			DeselectAllItems();
			foreach (var item in GroupItems(_contextMenuGroup))
			{
				item.IsIncluded = true;
			}
		}

		public bool IsGroupContextMenuHideAllCheckersEnabled => IsCustomizeSetActive && GroupItems(_contextMenuGroup).Any(item => item.IsIncluded);

		internal void OnGroupContextMenuHideAllCheckers(object sender, RoutedEventArgs e)
		{
			if (!IsCustomizeSetActive)
				return;

			DeselectAllItems();
			foreach (var item in GroupItems(_contextMenuGroup))
			{
				item.IsIncluded = false;
			}
		}

		/// <summary>
		/// Reads the list box's current items, which reflect the view's filter.
		/// </summary>
		public bool IsCloseAllAdjustmentsEnabled => _checkerListBox.Items.OfType<CheckerViewModel>().Any(item => item.OptionsExpanded);

		internal void OnGroupContextMenuCloseAllAdjustments(object sender, RoutedEventArgs e)
		{
			// Closing every options panel removes option names from the searchable texts, so a
			// refilter is scheduled.
			foreach (var item in _checkerListBox.Items)
			{
				((CheckerViewModel)item).OptionsExpanded = false;
			}
			OnTextChangedCheckerFilter();
		}

		internal void OnGroupToggleClick(object sender, RoutedEventArgs e)
		{
			// ToggleGroup acts only if the Border found above the button has a CollectionViewGroup
			// as its DataContext.
			var element = (sender as ToggleButton)?.GetParentOfType<Border>(int.MaxValue, false);
			if (ToggleGroup(element))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Returns true after toggling and refiltering when the element belongs to a named group.
		/// Otherwise it returns false and changes nothing, so callers mark the event handled only
		/// on success.
		/// </summary>
		internal bool ToggleGroup(FrameworkElement element)
		{
			if (element?.DataContext is CollectionViewGroup group)
			{
				string groupName = group.Name?.ToString();
				if (!string.IsNullOrEmpty(groupName))
				{
					ToggleGroupCollapsed(groupName);
					UpdateFilter();
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Workaround for setting the toggle buttons in the UserControl for the group item row headers.
		/// Because the row headers may not yet be rendered or visible in the list, we have to save/re-apply
		/// the button states.
		/// </summary>
		private void UpdateGroupToggleButtonStates()
		{
			// Collapse state is read now but applied at Loaded priority, after layout has
			// generated the headers. Groups without a container, and buttons not named
			// GroupToggleButton, are left alone.
			foreach (var groupName in GroupsNames)
			{
				var isCollapsed = IsGroupCollapsed(groupName);
				this.Dispatcher.BeginInvoke(new Action(() => {
					var group = FindGroupItemByName(groupName)?.Content as CollectionViewGroup;
					if (group != null && _checkerListBox.ItemContainerGenerator.ContainerFromItem(group) is FrameworkElement element && element.GetChildOfType<ToggleButton>() is ToggleButton button && button.Name == "GroupToggleButton")
					{
						button.IsChecked = isCollapsed;
					}
				}), DispatcherPriority.Loaded);
			}
		}

		#endregion Group Header Mouse Control

		/// <summary>
		/// The ListBox doesn't paint a background color by default but we want to control the color for group headers.
		/// To do this, we have to detect the rendering of this internal border object and clear the background
		/// color for it.  We do this by watching for the background changed event from our UI; we can't get
		/// a self reference here to force our own setting of the color because it's clobbered by our implicit style
		/// for the ListBox in the UserControl.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnLoadedCheckerListBox(object sender, RoutedEventArgs e)
		{
			if (VisualTreeHelper.GetChildrenCount(_checkerListBox) > 0)
			{
				if (VisualTreeHelper.GetChild(_checkerListBox, 0) is Border border)
				{
					DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(Control.BackgroundProperty, typeof(Border));
					// Clears the background again every time anything sets it, so the template's
					// border stays without a background.
					dpd.AddValueChanged(border, (_sender, _e) => {
						if (_sender is Border b && b.Background != null)
						{
							b.Background = null;
						}
					});

					border.Background = null;
				}
			}

			// Runs the first filter pass once the list has loaded, debounced like typing.
			OnTextChangedCheckerFilter();
		}

		internal void OnClickFilterReset(object sender, RoutedEventArgs e)
		{
			_checkerFilter.Text = "";
		}

		internal void OnClickCustomizeSet(object sender, RoutedEventArgs e)
		{
		}

		#region Item Keyboard Navigation

		private void ListBoxItem_Loaded(object sender, RoutedEventArgs e)
		{
			// Each item container turns on CheckerItemInputHandler's event handling as it loads.
			CheckerItemInputHandler.SetHandleEvents(sender as DependencyObject, true);
		}
		#endregion Item Keyboard Navigation
	}
}
