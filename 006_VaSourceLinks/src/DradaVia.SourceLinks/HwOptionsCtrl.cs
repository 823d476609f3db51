/*
 * Edits the link definitions held by an HwOptions object: a virtual list shows each definition's
 * enabled checkbox, scope and name, and a form grid below edits the selected one. Selecting a row
 * loads it into the inputs through SetInputs and records it in _currentDetail. SaveEditorToItem
 * writes the inputs back to that row on the next selection change, add, remove, clone, drag or
 * Apply. The plugin drop-down runs PluginsIndexChanged, which can replace input text with
 * placeholders. It keeps the user's values in _newPluginKeywords and
 * _updatedPluginUrlExeArgsOverride so saving stores those values and not the placeholders. Init
 * must run before list or editor use, because those paths read _optionsRef without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VAOpsWinForms;
using VAOpsWinNet;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Control for options dialog page that contains the bulk of the GUI.
    /// </summary>
    public class HwOptionsCtrl : UserControl
    {
        /// <summary>
        /// Column positions in linksList: the enabled checkbox is column 0, the scope checkbox/text
        /// is column 1 and the name is column 2, which the constructor makes the main column.
        /// </summary>
        private const int EnabledColumn = 0;
        private const int ScopeColumn = 1;
        private const int NameColumn = 2;
        /// <summary>
        /// Number of sub-item slots each virtual row is created with in
        /// lst_Settings_RetrieveVirtualItem.
        /// </summary>
        private const int SubItemCount = 4;

        /// <summary>
        /// Set by Init; supplies the rows through GetLinkAt and ValidLinksCount and receives every
        /// edit. UpdateList, RetrieveVirtualItem and EnableInputs dereference it without checking
        /// for null.
        /// </summary>
        private HwOptions _optionsRef;
        /// <summary>
        /// Row whose values are currently loaded in the inputs. SetInputs sets it and
        /// SaveEditorToItem clears it; null means there is nothing pending to write back.
        /// </summary>
        private ListViewItem _currentDetail;
        /// <summary>
        /// Keeps each label's Enabled state following its input control. Disposed and set to null
        /// in OnHandleDestroyed.
        /// </summary>
        private List<EnabledLabelBinder> _labelBinds;
        /// <summary>
        /// URL/exe and args text captured once before a plugin override replaces those boxes.
        /// SaveEditorToItem stores these values in preference to the box text, showBehaviorChoices
        /// puts them back, and SetInputs resets it to null.
        /// </summary>
        private Tuple<string, string> _updatedPluginUrlExeArgsOverride;
        /// <summary>
        /// Keywords text captured before a plugin regex override replaces the keywords box with a
        /// placeholder. It is restored by restoreKeywordsBox and saved in preference to the box;
        /// typing in the box discards it.
        /// </summary>
        private string _newPluginKeywords;
        /// <summary>
        /// Plugin-supplied regex, copied to PluginRegex on every save. Null when no valid override
        /// applies or after the user edits the keywords.
        /// </summary>
        private string _regexValue;
        private const int UNSET_PLUGIN_INDEX_VALUE = int.MinValue;
        /// <summary>
        /// Starts at int.MinValue, which no SelectedIndex (-1 or more) can equal, so the first
        /// PluginsIndexChanged call always counts as a change of plugin.
        /// </summary>
        private int _oldPluginListIndex = UNSET_PLUGIN_INDEX_VALUE;
        /// <summary>
        /// Ids of definitions whose ReadOnly flag was set when the set was built. It stays null
        /// while none are read-only, and such rows are shown grey with their inputs disabled.
        /// </summary>
        private HashSet<Guid> _readOnlyPluginDefinitions;
        /// <summary>
        /// True when the current solution has a solution file; gates every "shared solution" add
        /// entry.
        /// </summary>
        private bool _repoFoundInSolution;

        /// <summary>
        /// Owns the two context menus created in InitializeComponent and is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private TextBox txt_Keywords;
        private TextBox txt_Name;
        private TextBox txt_urlExe;
        private TextBox txt_Args;
        private TextBox txt_KeywordSfx;
        private HwSplitButton cmd_Add;
        private Button cmd_Delete;
        private Button cmd_Clone;
        private AutoWidthComboBox cbx_DataType;
        private AutoWidthComboBox cbx_Behavior;
        private AutoWidthComboBox cbx_Plugins;
        private Button cmd_PluginConfig;
        private ColumnHeader col_Name;
        private ColumnHeader col_Enable;
        private CheckBox cbx_Enable;
        private Label lbl_Keywords;
        private Label lbl_Name;
        private Label lbl_KeywordSfx;
        private Label lbl_DataType;
        private Label lbl_urlExe;
        private Label lbl_Args;
        private Label lbl_Behavior;
        private Label lbl_Plugin;
        private LinkSettingsPanel formGrid;
        private Button cmd_PluginPaths;
        private ComboBox cbx_MouseAction;
        private TableLayoutPanel topGrid;
        private Label lbl_OpenWith;
        private CheckBox cbx_ShowAction;
        private ColumnHeader col_Scope;
        private ContextMenuStrip cms_AddLinkMenu;
        private ToolStripMenuItem mnu_AddPrivate;
        private ToolStripMenuItem mnu_AddShared;
        private ContextMenuStrip cms_ListOptions;
        internal HwListView linksList;

        /// <summary> Constructor of source links.</summary>
        public HwOptionsCtrl(HwOptionsPage page)
        {
            // Creates all child controls first; every following line configures them.
            InitializeComponent();
            this.lbl_Keywords.Text = "&Keywords"; // reset to default because of the hackery this control performs during design.

            _labelBinds = new List<EnabledLabelBinder>
            {
                new EnabledLabelBinder(txt_Args, lbl_Args),
                new EnabledLabelBinder(txt_Name, lbl_Name),
                new EnabledLabelBinder(txt_Keywords, lbl_Keywords),
                new EnabledLabelBinder(txt_KeywordSfx, lbl_KeywordSfx),
                new EnabledLabelBinder(cbx_DataType, lbl_DataType),
                new EnabledLabelBinder(txt_urlExe, lbl_urlExe),
                new EnabledLabelBinder(cbx_Behavior, lbl_Behavior),
                new EnabledLabelBinder(cbx_Plugins, lbl_Plugin),
            };

            // Overrides the designer's ScrollBars.Both so only vertical scrolling is allowed.
            linksList.AllowedScrollBars = ScrollBars.Vertical;
            linksList.CheckboxChanged += List_CheckboxChanged;
            // Column 0 becomes a normal checkbox column; its changes arrive in
            // List_CheckboxChanged.
            linksList.SetCheckBoxColumn(EnabledColumn, true, HwListView.CheckBoxKind.Normal);
            // Replaces the designer's main column 0, so RetrieveVirtualItem writes the name into
            // column 2.
            linksList.MainColumn = NameColumn;
            // The list menu has no fixed items; Cms_ListOptions_Opening rebuilds it each time it
            // opens, and clicks go to the same dispatcher as the Add menu.
            cms_ListOptions.Opening += Cms_ListOptions_Opening;
            cms_ListOptions.ItemClicked += ContextMenu_Clicked;

            this._repoFoundInSolution = !string.IsNullOrWhiteSpace(SolutionIdentity.Current.SolutionFile);
            // Removes the AddNew_Click handler the designer attached, so adding from this button
            // goes through its menu entries and ContextMenu_Clicked.
            cmd_Add.Click -= AddNew_Click;
            cmd_Add.Menu = cms_AddLinkMenu;
            cmd_Add.Menu.ItemClicked += ContextMenu_Clicked;
            // ContextMenu_Clicked recognises these scope tags and adds a definition with that
            // scope.
            cmd_Add.Menu.Items[0].Tag = HwLinkOptions.LinkScope.PrivateUser;
            cmd_Add.Menu.Items[1].Tag = HwLinkOptions.LinkScope.SolutionShared;
            // Shared definitions can only be added when a solution file was found.
            cmd_Add.Menu.Items[1].Enabled = _repoFoundInSolution;

            // Page events clear the selection on deactivation and unhook handlers on cleanup.
            page.PageDeactivated += PageOnCloseOrDeactivated;
            page.PageCleanup += Page_PageCleanup;
            linksList.AllowedScrollBars = ScrollBars.Vertical;
            linksList.AllowDrop = true;
            // Drag-and-drop reordering is delegated to the two methods in the drag drop region.
            linksList.DragDropFilterFunc = this.Lst_SettingsDragDropFilterFunc;
            linksList.DragDropAction = this.Lst_SettingsDragDropAction;

            // Fix the widths of the auto-sized columns
            FreezeAutoSizeColumns(formGrid);
        }

        /// <summary>
        /// Rebuilt on every opening, so its entries mirror the current Remove/Duplicate button
        /// states and the selected definition's files on disk.
        /// </summary>
        private void Cms_ListOptions_Opening(object sender, CancelEventArgs e)
        {
            try
            {
                var theMenu = sender as ContextMenuStrip;
                if (theMenu != null)
                {
                    // Empties the menu before refilling, so repeated openings do not pile up
                    // entries.
                    theMenu.Items.Clear();
                    // Tagging the entries with the buttons lets ContextMenu_Clicked call
                    // PerformClick, reusing the button handlers and their enabled state.
                    this.cms_ListOptions.Items.Add(new ToolStripMenuItem("&Remove definition") { Tag = cmd_Delete, Enabled = cmd_Delete.Enabled });
                    this.cms_ListOptions.Items.Add(new ToolStripMenuItem("&Duplicate definition") { Tag = cmd_Clone, Enabled = cmd_Clone.Enabled });
                    ToolStripMenuItem openSettingsMenu = null, openPluginSettingsMenu = null;

                    // The folder entries are enabled only when the selected row has HwLinkOptions
                    // and the file exists; the FileInfo tag is what ContextMenu_Clicked opens.
                    var item = GetSelectedItem();
                    // If true, the item validated...
                    if (item?.Tag is HwLinkOptions optionItem)
                    {
                        // Check if settings file exists...
                        var settingFile = optionItem.LinkSettingsFile;
                        if (File.Exists(settingFile))
                        {
                            // Add menu for open setting folder...
                            openSettingsMenu = new ToolStripMenuItem("&Open containing folder of definition file") { Enabled = true, Tag = new FileInfo(settingFile) };
                        }

                        var pluginSettingsFile = optionItem.PluginSettingsFile;
                        if (File.Exists(pluginSettingsFile))
                        {
                            // Add menu for open setting folder...
                            openPluginSettingsMenu = new ToolStripMenuItem("O&pen containing folder of plugin settings file") { Enabled = true, Tag = new FileInfo(pluginSettingsFile) };
                        }
                    }

                    // Disabled placeholders keep the menu layout the same whether or not the files
                    // exist.
                    if (openSettingsMenu == null)
                    {
                        // Something was wrong, just add a dummy menu...
                        openSettingsMenu = new ToolStripMenuItem("&Open containing folder of definition file") { Enabled = false };
                    }

                    if (openPluginSettingsMenu == null)
                    {
                        // Something was wrong, just add a dummy menu...
                        openPluginSettingsMenu = new ToolStripMenuItem("O&pen containing folder of plugin settings file") { Enabled = false };
                    }

                    if (openSettingsMenu != null && openPluginSettingsMenu != null)
                    {
                        this.cms_ListOptions.Items.Add(openSettingsMenu);
                        this.cms_ListOptions.Items.Add(openPluginSettingsMenu);
                    }

                    this.cms_ListOptions.Items.Add(new ToolStripSeparator());

                    // Same scope tags as the Add button menu; the shared entry follows
                    // _repoFoundInSolution.
                    this.cms_ListOptions.Items.Add(new ToolStripMenuItem("&Add private user definition") { Tag = HwLinkOptions.LinkScope.PrivateUser, Enabled = true });
                    this.cms_ListOptions.Items.Add(new ToolStripMenuItem("Add &shared solution definition") { Tag = HwLinkOptions.LinkScope.SolutionShared, Enabled = this._repoFoundInSolution });
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the menu opens with whatever entries were added before
                // it.
                SourceLinkUtil.LogException(ex, true);
            }
        }

        /// <summary>vvv virtual list view check boxes vvv</summary>
        private void List_CheckboxChanged(object sender, HwListView.CheckboxChangedEventArgs args)
        {
            // Writes checkbox edits straight into the row's HwLinkOptions, not through the editor
            // inputs.
            if (args.Item.Tag is HwLinkOptions link)
            {
                var checkBox = args.CheckBox;
                if (checkBox.Column == EnabledColumn)
                {
                    link.Enabled = checkBox.Checked;

                    // When the toggled row is the one being edited, the Configure button is
                    // re-evaluated, because it needs the definition to be enabled.
                    var selectedDetail = GetSelectedItem();
                    if (selectedDetail != null && selectedDetail.Index == args.Item.Index)
                    {
                        // This item is selected, so update input controls
                        var plugin = link.Plugin;
                        if (plugin == null)
                        {
                            this.cmd_PluginConfig.Enabled = false;
                        }
                        else
                        {
                            // Configure is available only for an enabled definition whose plugin
                            // is configurable and whose plugin settings file is writable.
                            this.cmd_PluginConfig.Enabled = link.Enabled && plugin.Flags.HasFlag(PluginFlags.Configurable) && !link.IsPluginSettingsFileReadOnly;
                        }
                    }
                }
                else if (checkBox.Column == ScopeColumn)
                {
                    // Checked means solution-shared, unchecked means private user.
                    link.Scope = checkBox.Checked ? HwLinkOptions.LinkScope.SolutionShared : HwLinkOptions.LinkScope.PrivateUser;
                }
            }
        }

        /// <summary> Converts the auto-sized columns of the panel to absolute ones with their current widths.</summary>
        private static void FreezeAutoSizeColumns(TableLayoutPanel panel)
        {
            // PerformLayout runs first so GetColumnWidths returns the computed auto-size widths.
            // Each AutoSize column is then fixed at that width, so hiding or showing keyword
            // controls later does not change column widths.
            panel.PerformLayout();
            panel.SuspendLayout();
            int[] widths = panel.GetColumnWidths();
            for (int i = 0; i < panel.ColumnCount; i++)
            {
                ColumnStyle style = panel.ColumnStyles[i];
                if (style.SizeType == SizeType.AutoSize)
                {
                    style.SizeType = SizeType.Absolute;
                    style.Width = widths[i];
                }
            }
            panel.ResumeLayout(true);
        }

        /// <summary>Set the options object and initialize controls.</summary>
        /// <param name="options"></param>
        public void Init(HwOptions options)
        {
            // Null is accepted here, but the UpdateList call at the end still reads the options.
            _optionsRef = options;
            if (_optionsRef != null)
            {
                // Read-only ids must be known before rows are built, since rows and inputs depend
                // on them.
                this.MarkAllReadOnlyPluginDefinitions(_optionsRef.ValidLinksCopy);
                try
                {
                    // The handlers are detached while the boxes are loaded, so loading does not
                    // write back into the options or refresh the list; finally re-attaches them
                    // even on failure.
                    this.cbx_Enable.CheckedChanged -= this.Enable_SelectedIndexChanged;
                    this.cbx_Enable.Checked = _optionsRef.Enabled;
                    this.cbx_ShowAction.CheckedChanged -= this.ShowAction_CheckedChanged;
                    this.cbx_ShowAction.Checked = _optionsRef.ShowAction;
                }
                finally
                {
                    this.cbx_Enable.CheckedChanged += this.Enable_SelectedIndexChanged;
                    this.cbx_ShowAction.CheckedChanged += this.ShowAction_CheckedChanged;
                }

                try
                {
                    // Fills the combo with one description per HwMouseAction value in enum order
                    // and selects the entry matching the stored value.
                    // MouseAction_SelectedIndexChanged maps the chosen text back to a value.
                    this.cbx_MouseAction.SelectedIndexChanged -= this.MouseAction_SelectedIndexChanged;
                    this.cbx_MouseAction.BeginUpdate();
                    this.cbx_MouseAction.Items.Clear();

                    foreach (var mouseAction in (HwMouseAction[])Enum.GetValues(typeof(HwMouseAction)))
                    {
                        this.cbx_MouseAction.Items.Add(SourceLinkUtil.DescribeMouseAction(mouseAction));
                        if (mouseAction == _optionsRef.MouseAction)
                        {
                            this.cbx_MouseAction.SelectedIndex = this.cbx_MouseAction.Items.Count - 1;
                        }
                    }
                }
                finally
                {
                    this.cbx_MouseAction.EndUpdate();
                    this.cbx_MouseAction.SelectedIndexChanged += this.MouseAction_SelectedIndexChanged;
                }
            }

            // Builds the list from the options and then forces white background and black text on
            // every child control.
            this.UpdateList();
            ApplyTheme(this);
        }

        /// <summary> Sets the color scheme to the control and its children. </summary>
        private void ApplyTheme(Control forControl)
        {
            // Recurses through all descendants, so every child control gets opaque white
            // background and black text.
            forControl.BackColor = Color.FromArgb(255, 255, 255, 255);
            forControl.ForeColor = Color.FromArgb(255, 0, 0, 0);
            foreach (Control childControl in forControl.Controls)
            {
                this.ApplyTheme(childControl);
            }
        }

        /// <summary>
        /// Labels and their inputs point at the same help page, so help is found from either.
        /// </summary>
        public void SetHTMLHelp(VaOpsPage page)
        {
            page.SetHelpForControl(this.cbx_Enable, "Enable.html");
            page.SetHelpForControl(this.cbx_ShowAction, "ShowAction.html");

            page.AddHelpItem(new ListViewHelpItem(linksList, true, "List.html", new int[0]));

            page.SetHelpForControl(this.cmd_Add, "Add.html");
            page.SetHelpForControl(this.cmd_Delete, "Remove.html");
            page.SetHelpForControl(this.cmd_Clone, "Duplicate.html");
            page.SetHelpForControl(this.lbl_Name, "Name.html");
            page.SetHelpForControl(this.txt_Name, "Name.html");
            page.SetHelpForControl(this.lbl_Keywords, "Keywords.html");
            page.SetHelpForControl(this.txt_Keywords, "Keywords.html");
            page.SetHelpForControl(this.lbl_KeywordSfx, "Suffixes.html");
            page.SetHelpForControl(this.txt_KeywordSfx, "Suffixes.html");
            page.SetHelpForControl(this.lbl_DataType, "Value.html");
            page.SetHelpForControl(this.cbx_DataType, "Value.html");
            page.SetHelpForControl(this.lbl_Behavior, "Behavior.html");
            page.SetHelpForControl(this.cbx_Behavior, "Behavior.html");
            page.SetHelpForControl(this.lbl_urlExe, "UrlExe.html");
            page.SetHelpForControl(this.txt_urlExe, "UrlExe.html");
            page.SetHelpForControl(this.lbl_Args, "ExeArgs.html");
            page.SetHelpForControl(this.txt_Args, "ExeArgs.html");
            page.SetHelpForControl(this.lbl_Plugin, "Plugin.html");
            page.SetHelpForControl(this.cbx_Plugins, "Plugin.html");
            page.SetHelpForControl(this.cmd_PluginConfig, "PluginConfig.html");
            page.SetHelpForControl(this.cmd_PluginPaths, "PluginPaths.html");
            page.SetHelpForControl(this.cbx_MouseAction, "OpenWith.html");
            page.SetHelpForControl(this.lbl_OpenWith, "OpenWith.html");
        }

        /// <summary>
        /// Writes any pending input values into the selected definition and refreshes the list.
        /// </summary>
        public void Apply()
        {
            this.SaveEditorToItem();
        }

        /// <summary>
        /// Virtual-mode callback that builds a row on demand from GetLinkAt. For an index at or
        /// past ValidLinksCount, e.Item is left as supplied.
        /// </summary>
        private void lst_Settings_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            var listView = sender as HwListView;

            if (e.ItemIndex < _optionsRef.ValidLinksCount)
            {
                if (e.Item == null)
                {
                    e.Item = new ListViewItem(new string[SubItemCount]);
                    var options = _optionsRef.GetLinkAt(e.ItemIndex, true);
                    e.Item.Tag = options;
                    // Read-only definitions are grey and get a "(read-only definition file)"
                    // suffix on the name.
                    e.Item.ForeColor = (this.ItemIsRepoReadOnly(options.Id)) ? SystemColors.GrayText : SystemColors.WindowText;
                    e.Item.SubItems[ScopeColumn].Text = (options.Scope == HwLinkOptions.LinkScope.PrivateUser) ? "User" : "Solution";
                    e.Item.SubItems[listView.MainColumn].Text = (this.ItemIsRepoReadOnly(options.Id)) ? (options.Name + " (read-only definition file)") : options.Name;
                    e.Item.SubItems[ScopeColumn].ForeColor = e.Item.ForeColor;
                }
            }
        }

        /// <summary>
        /// Saves the row that was being edited, then loads the newly selected row, with drawing of
        /// the form grid suspended so the swap is painted once.
        /// </summary>
        private void HighLighter_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // This will force the redraw of the linksetting table layout panel on one update/swap
                this.formGrid.EnableRedraw = false;
                this.formGrid.SuspendLayout();

                if (_currentDetail != null)
                {
                    // Passes false so the list is not rebuilt, which would clear the selection
                    // that just changed.
                    this.SaveEditorToItem(false);  // After this call the _currentDetail ListViewItem will be null
                }

                // Remove is disabled for read-only definitions, while Duplicate stays available so
                // a read-only definition can be copied into an editable one.
                cmd_Delete.Enabled = false; cmd_Clone.Enabled = false;
                var item = GetSelectedItem();
                var tag = item?.Tag as HwLinkOptions;
                cmd_Delete.Enabled = (tag != null) && !this.ItemIsRepoReadOnly(tag.Id);
                cmd_Clone.Enabled = (tag != null);
                // With no selection, the inputs stay cleared and disabled, as SaveEditorToItem
                // left them.
                if (tag != null)
                {
                    this.SetInputs(item);
                }
            }
            finally
            {
                // Layout resumes before redraw is turned back on; EnableRedraw then invalidates
                // and repaints.
                this.formGrid.ResumeLayout();
                this.formGrid.EnableRedraw = true;
            }
        }

        /// <summary>
        /// Adds the definition, rebuilds the list without selecting anything, then searches the
        /// rows for the very object added (reference comparison). Selecting that row loads it into
        /// the inputs; if no row matches, nothing is selected.
        /// </summary>
        private void AddItem(HwLinkOptions item)
        {
            _optionsRef.AddLinks(new[] { item });

            this.UpdateList(-1);

            for (int i = 0; i < this.linksList.Items.Count; ++i)
            {
                var itemTmp = this.linksList.Items[i];
                if (itemTmp?.Tag == item)
                {
                    itemTmp.Selected = true;
                    itemTmp.EnsureVisible();
                    break;
                }
            }
        }

        /// <summary>
        /// Every new definition starts as "new item" with the given scope; the user then edits it
        /// in the inputs.
        /// </summary>
        private void AddNew(HwLinkOptions.LinkScope linkScope)
        {
            // Save any changes about the current being edited first, or we'll lose some changes on the selected item with inputs that are redrawn...
            this.SaveEditorToItem();

            // The values defined here are the default ones and it will do for most situations,
            // thus we don't use the input controls with values at the moment.
            var newItem = new HwLinkOptions(HwLinkOptions.NewId(), int.MaxValue)
            {
                Name = "new item",
                Scope = linkScope,
            };
            this.AddItem(newItem);
            // Puts the caret in the name box so the placeholder name can be typed over at once.
            this.txt_Name.Select();
        }

        /// <summary>
        /// Dispatches on the clicked entry's Tag. A scope adds a definition, a Button is clicked,
        /// and an existing FileInfo opens its folder. Entries with no tag, such as the disabled
        /// folder placeholders, do nothing.
        /// </summary>
        private void ContextMenu_Clicked(object sender, ToolStripItemClickedEventArgs e)
        {
            var tag = e.ClickedItem.Tag;
            if (tag is HwLinkOptions.LinkScope linkType)
            {
                this.AddNew(linkType);
                return;
            }

            if (tag is Button buttonCmd)
            {
                buttonCmd.PerformClick();
                return;
            }

            if (tag is FileInfo folder && folder.Exists)
            {
                // Jump to the folder in the windows explorer...
                SourceLinkUtil.ShowInFolder(folder.FullName);
            }
        }

        private void AddNew_Click(object sender, EventArgs e)
        {
            // The "Add" isn't a drop down added (even it now looks like one), so goin to add a link to the user area here as default
            this.AddNew(HwLinkOptions.LinkScope.PrivateUser);
        }

        /// <summary>
        /// The row is read before SaveEditorToItem, because the save rebuilds the list and clears
        /// the selection.
        /// </summary>
        private void RemoveLink_Click(object sender, EventArgs e)
        {
            var item = GetSelectedItem();
            this.SaveEditorToItem();
            if (item != null)
            {
                var opt = item.Tag as HwLinkOptions;
                // Remove and accept and commit any other state changes...

                _optionsRef.RemoveLink(opt);
                // Keeps the same position selected, clamped to the new last row. Example: 5 links,
                // remove index 4 → count 4 → idx 3; removing the only link gives -1, so nothing is
                // selected.
                int idx = item.Index;
                if (idx >= _optionsRef.ValidLinksCount)
                {
                    idx = _optionsRef.ValidLinksCount - 1;
                }
                UpdateList(idx);
                linksList.Focus();
            }
        }

        /// <summary>
        /// As in removal, the row is read before saving; the copy is taken from the options by row
        /// index and added as a new definition.
        /// </summary>
        private void CloneLink_Click(object sender, EventArgs e)
        {
            var item = GetSelectedItem();
            if (item != null && _optionsRef != null)
            {
                this.SaveEditorToItem();
                var toClone = _optionsRef.GetLinkAt(item.Index, true);
                var newClone = toClone?.Clone();
                if (newClone != null)
                {
                    this.AddItem(newClone);
                    linksList.Focus();
                }
            }
        }

        /// <summary> Process combo box item selection event on expand or combo items.</summary>
        private void cmbBehavior_SelectedValueChanged(object sender, EventArgs e)
        {
            // Combo positions are treated as LinkBehavior values. Args can be edited only when the
            // URL box is enabled and Shell Execute is chosen.
            var behavior = (HwLinkOptions.LinkBehavior)cbx_Behavior.SelectedIndex;
            this.txt_Args.Enabled = this.txt_urlExe.Enabled && (behavior == HwLinkOptions.LinkBehavior.ShellExecute);
        }

        /// <summary> Process Plugin Configure... button click </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PluginConfig_Click(object sender, EventArgs e)
        {
            // Index 0 of the plugin combo is the no-plugin entry, so configuration applies only
            // from index 1.
            if (cbx_Plugins.SelectedIndex > 0)
            {
                try
                {
                    var item = GetSelectedItem();
                    if (item == null)
                    {
                        return;
                    }
                    var itemOptions = item.Tag as HwLinkOptions;
                    if (itemOptions == null)
                    {
                        return;
                    }

                    // When configuration reports a change, the plugin handling is rerun for this
                    // row so placeholders, URL and buttons reflect the new plugin state.
                    if (itemOptions.ConfigurePlugin())
                    {
                        // state was changed
                        this.PluginsIndexChanged(-1, item);
                    }
                }
                catch (Exception ex)
                {
                    SourceLinkUtil.LogException(ex, false);
                }
            }
        }

        /// <summary> Gets a friendly presentation of the given behavior type.</summary>
        /// <param name="behavior"></param>
        /// <returns> a display friendly string of the behavior type.</returns>
        private string Behavior2Str(HwLinkOptions.LinkBehavior behavior)
        {
            // These strings match the designer's behavior items and are used when
            // PluginsIndexChanged rebuilds the combo.
            switch (behavior)
            {
                case HwLinkOptions.LinkBehavior.OpenInExtBrowser:
                    return "Open URL in External Browser";
                case HwLinkOptions.LinkBehavior.OpenInIntBrowser:
                    return "Open URL in Internal Browser";
                case HwLinkOptions.LinkBehavior.ShellExecute:
                    return "Shell Execute";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Placeholder shown in inputs a plugin overrides. IsInputForData and EnableInputs
        /// recognise it, so it is never saved as data.
        /// </summary>
        private static string PluginDefinedStr
        {
            get
            {
                return "Overridden by plugin";
            }
        }

        /// <summary>
        /// Appended to the placeholder when the plugin overrides the regex but supplies none.
        /// </summary>
        private static string NotConfigured
        {
            get
            {
                return " (not configured)";
            }
        }

        /// <summary>Is this input control for data input then it returns true, else, false.</summary>
        /// <param name="ctrl"></param>
        private static bool IsInputForData(Control ctrl)
        {
            // True only for an enabled control showing real user text; disabled boxes and plugin
            // placeholders fall back to other sources in SaveEditorToItem.
            return ctrl != null && ctrl.Enabled
                && !ctrl.Text.Equals(PluginDefinedStr)
                && !ctrl.Text.Equals(PluginDefinedStr + NotConfigured);
        }

        /// <summary> Performs the action associated with a plugin selection/drop down and is processed in the selection changed events.</summary>
        private void PluginsIndexChanged(int forceBehavior = -1, ListViewItem currItem = null)
        {
            // Uses the forced behavior if given, else the combo's, never below 0. Example:
            // SetInputs passes the item's stored behavior; the combo handler passes -1, so an
            // empty combo (-1) becomes 0.
            int behaviorIndex = Math.Max(0, forceBehavior >= 0 ? forceBehavior : cbx_Behavior.SelectedIndex);

            _regexValue = null;
            // When the plugin index is unchanged since the last call, any stashed keywords are
            // dropped, since there is no plugin switch to undo.
            if (_oldPluginListIndex != cbx_Plugins.SelectedIndex)
            {
                _oldPluginListIndex = cbx_Plugins.SelectedIndex;
            }
            else // Same item can appear later so at least the index will be unchanged, undo temp value setting...
            {
                _newPluginKeywords = null;
            }

            var item = currItem ?? GetSelectedItem();
            if (item == null)
            {
                return;
            }
            var itemOptions = item.Tag as HwLinkOptions;
            if (itemOptions == null)
            {
                return;
            }

            // The plugin choice is written into the definition immediately, before any save.
            itemOptions.PluginName = cbx_Plugins.SelectedItem as PluginName2;

            bool isRestored = false;  // The keywords box is restored only once

            // Re-enables the keywords box and puts back stashed keywords with TextChanged muted,
            // so the restore does not clear the stash. The isRestored flag makes it run once; the
            // regex override path sets the flag so the box keeps its placeholder.
            Action restoreKeywordsBox = () =>
            {
                if (isRestored)
                {
                    return;
                }

                this.txt_Keywords.Enabled = true;
                if (_newPluginKeywords != null)
                {
                    try
                    {
                        this.txt_Keywords.TextChanged -= this.KeywordControl_TextChanged;
                        this.txt_Keywords.Text = _newPluginKeywords;
                        this.CheckRegex();
                    }
                    finally
                    {
                        this.txt_Keywords.TextChanged += this.KeywordControl_TextChanged;
                        _newPluginKeywords = null;
                    }
                }
                isRestored = true;
            };

            // Normal mode: all three behaviors, URL box enabled and args only for Shell Execute.
            // The item's own URL/args are shown if either is set, else the stashed override
            // values. The stash is then cleared and keywords restored.
            Action showBehaviorChoices = () =>
            {
                try
                {
                    this.cbx_Behavior.Items.Clear();
                    this.cbx_Behavior.Items.AddRange(new object[] { Behavior2Str(HwLinkOptions.LinkBehavior.OpenInExtBrowser), Behavior2Str(HwLinkOptions.LinkBehavior.OpenInIntBrowser), Behavior2Str(HwLinkOptions.LinkBehavior.ShellExecute) });
                    this.cbx_Behavior.SelectedIndex = behaviorIndex;
                    this.cbx_Behavior.Enabled = true;
                    this.txt_urlExe.Enabled = true;
                    this.txt_Args.Enabled = behaviorIndex == (int)HwLinkOptions.LinkBehavior.ShellExecute;
                    if (!string.IsNullOrWhiteSpace(itemOptions.UrlExe) || !string.IsNullOrWhiteSpace(itemOptions.Args))
                    {
                        this.txt_urlExe.Text = this.txt_urlExe.Enabled ? itemOptions.UrlExe : string.Empty;
                        this.txt_Args.Text = this.txt_Args.Enabled ? itemOptions.Args : string.Empty;
                    }
                    else if (_updatedPluginUrlExeArgsOverride != null)
                    {
                        this.txt_urlExe.Text = this.txt_urlExe.Enabled ? _updatedPluginUrlExeArgsOverride.Item1 : string.Empty;
                        this.txt_Args.Text = this.txt_Args.Enabled ? _updatedPluginUrlExeArgsOverride.Item2 : string.Empty;
                    }
                    _updatedPluginUrlExeArgsOverride = null;
                }
                finally
                {
                    restoreKeywordsBox();
                }
            };

            // Stays false on every early return; the finally block always applies it to the
            // Configure button.
            bool pluginControlEnabled = false;
            try
            {
                // Index 0 is the no-plugin entry, so only normal behavior choices apply.
                if (cbx_Plugins.SelectedIndex == 0)
                {
                    showBehaviorChoices();
                    return;
                }

                // Else its a plugin so it begins with an index of 1...
                if (cbx_Plugins.SelectedIndex > 0)
                {
                    try
                    {
                        var flags = itemOptions.GetPluginFlags();
                        pluginControlEnabled = itemOptions.Enabled && flags.HasFlag(PluginFlags.Configurable) && !itemOptions.IsPluginSettingsFileReadOnly;
                        try
                        {
                            // A plugin regex is used only if it is empty or valid for this item.
                            // The user's keywords are stashed once, the box is disabled with a
                            // placeholder, and the grid switches to regex layout.
                            if (flags.HasFlag(PluginFlags.OverrideRegex))
                            {
                                var pluginRegex = itemOptions.GetPluginRegex();
                                if (string.IsNullOrEmpty(pluginRegex) || SourceLinkManager.IsValidRegexPattern(pluginRegex, itemOptions))
                                {
                                    _regexValue = (string.IsNullOrEmpty(pluginRegex)) ? null : pluginRegex; // Bypass validation when edited
                                    if ((_newPluginKeywords == null) && IsInputForData(txt_Keywords))
                                    {
                                        _newPluginKeywords = txt_Keywords.Text;
                                    }
                                    try
                                    {
                                        // Mute this change event...
                                        this.txt_Keywords.TextChanged -= this.KeywordControl_TextChanged;
                                        this.txt_Keywords.Enabled = false;
                                        if (string.IsNullOrEmpty(pluginRegex))
                                        {
                                            // An empty plugin regex shows the placeholder with "
                                            // (not configured)".
                                            txt_Keywords.Text = PluginDefinedStr + NotConfigured;
                                        }
                                        else
                                        {
                                            txt_Keywords.Text = PluginDefinedStr;
                                        }
                                        ShowHideKeywordControls(false);
                                    }
                                    finally
                                    {
                                        this.txt_Keywords.TextChanged += this.KeywordControl_TextChanged;
                                        isRestored = true;
                                    }
                                }
                            }

                            // Does nothing when the regex override above already marked the box as
                            // restored.
                            restoreKeywordsBox();
                            // Normal behavior choices apply when there is no plugin object, the
                            // plugin is the none entry, or the plugin overrides neither URL nor
                            // execution.
                            if (itemOptions.Plugin == null || PluginName2.NoneFactory.Equals(itemOptions.PluginName)
                                || (!flags.HasFlag(PluginFlags.OverrideUrl) && !flags.HasFlag(PluginFlags.OverrideExecute)))
                            {
                                showBehaviorChoices();
                            }
                            else if (flags.HasFlag(PluginFlags.OverrideExecute))
                            {
                                this.cbx_Behavior.Items.Clear();
                                this.cbx_Behavior.SelectedIndex = -1;
                                this.cbx_Behavior.Enabled = false;
                                if (this._updatedPluginUrlExeArgsOverride == null)
                                {
                                    this._updatedPluginUrlExeArgsOverride = Tuple.Create(txt_urlExe.Text, txt_Args.Text);
                                }
                                this.txt_Args.Enabled = false;
                                this.txt_Args.Text = PluginDefinedStr;
                                this.txt_urlExe.Enabled = false;
                                this.txt_urlExe.Text = PluginDefinedStr;
                            }
                            else if (flags.HasFlag(PluginFlags.OverrideUrl))
                            {
                                this.cbx_Behavior.Items.Clear();
                                this.cbx_Behavior.Items.AddRange(new object[] { Behavior2Str(HwLinkOptions.LinkBehavior.OpenInExtBrowser), Behavior2Str(HwLinkOptions.LinkBehavior.OpenInIntBrowser) });
                                // Only the two browser behaviors exist here. Example: a stored
                                // Shell Execute (2) or -1 becomes 0, external browser.
                                if ((behaviorIndex >= 2) || (behaviorIndex <= -1))
                                {
                                    behaviorIndex = 0;
                                }
                                this.cbx_Behavior.SelectedIndex = behaviorIndex;
                                this.cbx_Behavior.Enabled = true;
                                if (_updatedPluginUrlExeArgsOverride == null)
                                {
                                    _updatedPluginUrlExeArgsOverride = Tuple.Create(txt_urlExe.Text, txt_Args.Text);
                                }
                                txt_Args.Enabled = false;
                                this.txt_Args.Text = string.Empty;
                                this.txt_urlExe.Enabled = false;
                                try
                                {
                                    // Shows the plugin's URL read-only; if the plugin throws, the
                                    // placeholder is shown instead.
                                    this.txt_urlExe.Text = itemOptions.Plugin.GetUrl(null);
                                }
                                catch
                                {
                                    this.txt_urlExe.Text = PluginDefinedStr;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SourceLinkUtil.LogException(ex, false);
                            showBehaviorChoices();
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        SourceLinkUtil.LogException(ex, false);
                        return; // We will just leave the config in a state and log the error.
                    }
                }
            }
            finally
            {
                // Ensure config button enabled state is set
                this.cmd_PluginConfig.Enabled = pluginControlEnabled;
            }
        }

        /// <summary>Returns true when the definition with the given id is read-only and only shown for display purpose.</summary>
        /// <param name="id"></param>
        private bool ItemIsRepoReadOnly(Guid id)
        {
            // A null set means no definition is read-only.
            return _readOnlyPluginDefinitions != null && _readOnlyPluginDefinitions.Contains(id);
        }

        /// <summary>
        /// Add all GUID of items that are considered read-only.
        /// </summary>
        /// <param name="items"></param>
        private void MarkAllReadOnlyPluginDefinitions(IEnumerable<HwLinkOptions> items)
        {
            // Builds the set only while it is null. Once built it is never extended, while with no
            // read-only items it stays null and each call rescans.
            if (items == null)
            {
                return;
            }
            if (_readOnlyPluginDefinitions != null)
            {
                return;
            }

            foreach (var lo in items)
            {
                if (lo.ReadOnly)
                {
                    if (_readOnlyPluginDefinitions == null)
                    {
                        _readOnlyPluginDefinitions = new HashSet<Guid>();
                    }
                    _readOnlyPluginDefinitions.Add(lo.Id);
                }
            }
        }

        /// <summary>Gets the selected item.</summary>
        /// <returns></returns>
        internal ListViewItem GetSelectedItem()
        {
            // Returns the first selected row, or null when nothing is selected or the lookup
            // throws; MultiSelect is off, so there is at most one.
            ListViewItem item = null;
            try
            {
                if (linksList.SelectedIndices.Count > 0)
                {
                    item = linksList.Items[linksList.SelectedIndices[0]];
                }
            }
            catch { }
            return item;
        }

        /// <summary> Sets the input values for a selected item.</summary>
        /// <param name="item"></param>
        private void SetInputs(ListViewItem item)
        {
            // _currentDetail is set first, so later saves target this row, and the URL/args stash
            // of the previous row is dropped.
            _currentDetail = item;
            _updatedPluginUrlExeArgsOverride = null;
            var hlo = item.Tag as HwLinkOptions;
            if (hlo != null)
            {
                this.txt_Keywords.Text = hlo.Keywords;
                this.txt_KeywordSfx.Text = hlo.KeywordSfx;
                this.txt_Name.Text = hlo.Name;
                // Behavior is cleared before PluginsIndexChanged, which rebuilds the combo using
                // the stored behavior passed below.
                this.cbx_Behavior.SelectedIndex = -1;
                this.txt_urlExe.Text = hlo.UrlExe;
                this.txt_Args.Text = hlo.Args;
                this.cbx_DataType.SelectedIndex = (int)hlo.ValueType;
                // Plugin items are refreshed, then the item's plugin is selected with the combo
                // handler muted and _oldPluginListIndex synced. PluginsIndexChanged therefore sees
                // an unchanged index, drops stale stashed keywords, and applies the plugin state
                // with the stored behavior.
                this.PopulatePlugins(false);
                this.SelectPluginDropDown(false, hlo.PluginName);
                this.PluginsIndexChanged((int)hlo.Behavior, item);
                // The force flag keeps the plugin combo's items when a read-only definition
                // disables the inputs.
                this.EnableInputs(!this.ItemIsRepoReadOnly(hlo.Id), true);
            }
        }

        /// <summary> Updates the current backend object with values from the input GUI controls.</summary>
        /// <param name="refreshList">Force list to update (repaint).</param>
        internal void SaveEditorToItem(bool refreshList = true)
        {
            // Without a loaded row there is nothing to write back.
            if (_currentDetail == null)
            {
                return;
            }

            ListViewItem item = _currentDetail; // Save ListViewItem
            // Cleared before any writes, so a call made while saving finds nothing pending.
            _currentDetail = null; // Clear that is active since update from inputs...

            var hlo = item.Tag as HwLinkOptions;
            if (hlo != null)
            {
                if (!this.ItemIsRepoReadOnly(hlo.Id))
                {
                    // The existing definition is looked up only if some field falls back to it.
                    Lazy<HwLinkOptions> tmpLink = new Lazy<HwLinkOptions>(() => hlo.FindExisting());

                    hlo.Enabled = this.linksList.IsItemChecked(item, EnabledColumn);
                    // Keywords come from the stash, else the box if it holds user text, else the
                    // existing definition's keywords, else empty.
                    if (_newPluginKeywords != null)
                    {
                        hlo.Keywords = _newPluginKeywords;
                    }
                    else if (IsInputForData(this.txt_Keywords))
                    {
                        hlo.Keywords = this.txt_Keywords.Text;
                    }
                    else
                    {
                        hlo.Keywords = tmpLink.Value?.Keywords ?? string.Empty;
                    }

                    if (IsInputForData(this.txt_KeywordSfx))
                    {
                        hlo.KeywordSfx = this.txt_KeywordSfx.Text.Trim();
                    }
                    else
                    {
                        hlo.KeywordSfx = tmpLink.Value?.KeywordSfx ?? string.Empty;
                    }
                    // Always overwritten: a null _regexValue clears any earlier plugin regex.
                    hlo.PluginRegex = _regexValue;

                    // Stashed URL/args from a plugin override take priority over the boxes, which
                    // may show placeholders or plugin URLs.
                    if (_updatedPluginUrlExeArgsOverride != null)
                    {
                        hlo.UrlExe = _updatedPluginUrlExeArgsOverride.Item1.Trim();
                        hlo.Args = _updatedPluginUrlExeArgsOverride.Item2.Trim();
                    }
                    else
                    {
                        if (IsInputForData(this.txt_urlExe))
                        {
                            hlo.UrlExe = this.txt_urlExe.Text.Trim();
                        }
                        else
                        {
                            hlo.UrlExe = tmpLink.Value?.UrlExe ?? string.Empty;
                        }

                        if (IsInputForData(this.txt_Args))
                        {
                            hlo.Args = this.txt_Args.Text.Trim();
                        }
                        else
                        {
                            hlo.Args = tmpLink.Value?.Args ?? string.Empty;
                        }
                    }

                    // Example: a name of "   " trims to empty and is stored as "(name)".
                    hlo.Name = this.txt_Name.Text.Trim();

                    // Combo positions are cast to enum values as they stand, including -1 when the
                    // execute override cleared the combo.
                    hlo.Behavior = (HwLinkOptions.LinkBehavior)this.cbx_Behavior.SelectedIndex;
                    hlo.ValueType = (HwLinkOptions.DataValueType)this.cbx_DataType.SelectedIndex;

                    // A null selection is stored as Unspecified.
                    hlo.PluginName = cbx_Plugins.SelectedItem as PluginName2 ?? PluginName2.Unspecified;

                    if (string.IsNullOrEmpty(hlo.Name))
                    {
                        hlo.Name = "(name)";
                    }
                }

                // Read-only rows skip the writes but are still cleared from the inputs.
                // EnableInputs(false, false) always empties the boxes.
                this.EnableInputs(false, false);
                cmd_PluginConfig.Enabled = false;
                if (refreshList)
                {
                    UpdateList();
                }
            }
        }

        /// <summary>Populate the name plugins drop down, and hence get the plugins.</summary>
        private void PopulatePlugins(bool forceReload = false)
        {
            // Items are replaced only when forced or when the plugin count differs, so the current
            // selection survives an identical list.
            PluginName2[] plugins = PluginName2.GetAll(true);
            if (forceReload || cbx_Plugins.Items.Count != plugins.Length)
            {
                cbx_Plugins.BeginUpdate();
                cbx_Plugins.Items.Clear();
                cbx_Plugins.Items.AddRange(plugins);
                cbx_Plugins.EndUpdate();
            }
        }

        /// <summary> Selects the combo box item to use for the plg drop down list.</summary>
        /// <param name="silent"></param>
        private void SelectPluginDropDown(bool silent, PluginName2 selectNamedPlugin = null)
        {
            // Without a plugin argument, the selected row's plugin is used, or Unspecified when
            // the row has none.
            if (selectNamedPlugin == null)
            {
                // Get it by name from the original item...
                var item = GetSelectedItem();
                var itemInput = item?.Tag as HwLinkOptions;
                if (itemInput != null)
                {
                    selectNamedPlugin = itemInput?.PluginName;
                    if (selectNamedPlugin == null)
                    {
                        selectNamedPlugin = PluginName2.Unspecified;
                    }
                }
            }

            // Since the list of loaded plugins ahead of time is of the none type, we can't select by type, but by name instead...
            int index = Math.Max(0, this.PluginIndex(selectNamedPlugin)); // Always select items however, may be 0 if the plugin for some reason wasn't installed or whatever
            // Guards the empty combo: index 0 is not below a count of 0, so nothing is selected.
            if (index < cbx_Plugins.Items.Count)
            {
                // The silent path sets the index with the handler attached. The other path mutes
                // CmbPlugins_SelectedValueChanged and records the index as the last seen one.
                if (silent)
                {
                    cbx_Plugins.SelectedIndex = index;
                    return;
                }

                try
                {
                    // Mute the spin-off updates...
                    cbx_Plugins.SelectedValueChanged -= CmbPlugins_SelectedValueChanged;
                    cbx_Plugins.SelectedIndex = index;
                    _oldPluginListIndex = index;
                }
                finally
                {
                    cbx_Plugins.SelectedValueChanged += CmbPlugins_SelectedValueChanged;
                }
            }
        }

        /// <summary>Locates the drop down list index associated with the plugin.</summary>
        /// <param name="choice"></param>
        private int PluginIndex(PluginName2 choice)
        {
            // Compares with Equals; returns -1 for null or no match, which the caller turns into
            // 0.
            if (choice != null)
            {
                for (int i = 0; i < cbx_Plugins.Items.Count; ++i)
                {
                    var plgChoice = cbx_Plugins.Items[i] as PluginName2;
                    if (plgChoice != null && plgChoice.Equals(choice))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary> Update enabled state of input controls. </summary>
        /// <param name="value">Enable when true</param>
        private void EnableInputs(bool value, bool force = false)
        {
            // All three change handlers are muted, so enabling or clearing inputs triggers no
            // saves, regex checks or plugin handling; finally re-attaches them.
            try
            {
                this.txt_Name.TextChanged -= KeywordControl_NameTextChanged;
                this.txt_Keywords.TextChanged -= KeywordControl_TextChanged;
                this.cbx_Plugins.SelectedValueChanged -= CmbPlugins_SelectedValueChanged;

                // The keywords box stays disabled while it shows the plugin placeholder with user
                // keywords stashed.
                bool isPluginUpdatedRegexPattern = (this.txt_Keywords.Text != null) && this.txt_Keywords.Text.StartsWith(PluginDefinedStr) && (_newPluginKeywords != null);
                this.txt_Keywords.Enabled = !isPluginUpdatedRegexPattern && value;
                this.txt_KeywordSfx.Enabled = value;
                this.txt_Name.Enabled = value;
                if (!value)
                {
                    // Enabling never turns on URL/args; PluginsIndexChanged decides those.
                    this.txt_urlExe.Enabled = false;
                    this.txt_Args.Enabled = false;
                }
                // Behavior is editable only when it has a selection, which the execute override
                // removes.
                this.cbx_Behavior.Enabled = (this.cbx_Behavior.SelectedIndex >= 0) && value;
                this.cbx_DataType.Enabled = value;
                // Enabled inputs with options enabled reload and enable plugins. Force alone only
                // disables the combo and keeps its items. Any other case empties the combo.
                if (value && _optionsRef.Enabled)
                {
                    this.PopulatePlugins(false);
                    this.cbx_Plugins.Enabled = this.cbx_Plugins.Items.Count > 0;
                }
                else if (force && _optionsRef.Enabled)
                {
                    cbx_Plugins.Enabled = false;
                }
                else
                {
                    this.cbx_Plugins.Items.Clear();
                    this.cbx_Plugins.Enabled = false;
                }

                // Update labels too...
                if (!value)
                {
                    // Returns the grid from regex layout to keyword layout when disabling.
                    if (!string.Equals(this.lbl_Keywords.Text, "&Keywords"))
                    {
                        ShowHideKeywordControls(true);
                    }

                    // Values are cleared except on the forced path with options enabled, which is
                    // how read-only rows keep showing their values.
                    if (!force || !_optionsRef.Enabled)
                    {
                        this.txt_Keywords.Text = "";
                        this.txt_KeywordSfx.Text = "";
                        this.txt_Name.Text = "";
                        this.txt_urlExe.Text = "";
                        this.txt_Args.Text = "";
                        this.cbx_Behavior.SelectedIndex = -1;
                        this.cbx_DataType.SelectedIndex = -1;
                        this.cbx_Plugins.SelectedIndex = -1;
                    }
                }
            }
            finally
            {
                this.txt_Name.TextChanged += KeywordControl_NameTextChanged;
                this.txt_Keywords.TextChanged += KeywordControl_TextChanged;
                this.cbx_Plugins.SelectedValueChanged += CmbPlugins_SelectedValueChanged;
            }
        }

        private void CmbPlugins_SelectedValueChanged(object sender, EventArgs e)
        {
            PluginsIndexChanged(-1, null);
        }

        /// <summary>Updates the list when modification of list item consist of adding, removing, or re-ordering items.</summary>
        private void UpdateList(int selectIndex = -1)
        {
            // When enabled, the row count is reset from the options, the selection is cleared, and
            // the requested row (if within range) is selected, focused and scrolled into view.
            // Checkboxes are then synced from each definition's Enabled.
            if (_optionsRef.Enabled)
            {
                this.MarkAllReadOnlyPluginDefinitions(_optionsRef.ValidLinksCopy);
                cmd_Add.Enabled = true;
                linksList.Enabled = true;
                linksList.VirtualListSize = _optionsRef.ValidLinksCount;
                linksList.SelectedIndices.Clear();
                if ((selectIndex >= 0) && (selectIndex < this.linksList.Items.Count))
                {
                    linksList.SelectedIndices.Add(selectIndex);
                    linksList.Items[selectIndex].Focused = true;
                    linksList.EnsureVisible(selectIndex);
                }

                linksList.UpdateCheckBoxes(false, info => { if (info.Item.Tag is HwLinkOptions link && info.Column == EnabledColumn) info.Checked = link.Enabled; });
            }
            else
            {
                // When disabled, the list is emptied and all list buttons are turned off.
                linksList.Enabled = false;
                linksList.VirtualListSize = 0;
                linksList.SelectedIndices.Clear();
                cmd_Add.Enabled = false;
                cmd_Delete.Enabled = false;
                cmd_Clone.Enabled = false;
            }

            linksList.Refresh();
        }

        /// <summary> Shows or hides keyword-specific controls or plugin keyword ones.</summary>
        /// <param name="show">Show keywords-supporting controls and hide other plugin ones.</param>
        private void ShowHideKeywordControls(bool show = false)
        {
            // The suffix label's visibility marks the current layout, so asking for the current
            // state does nothing.
            if (this.lbl_KeywordSfx.Visible != show)
            {
                formGrid.SuspendLayout();

                // Regex layout: the keywords box spans 5 columns, over the hidden suffix and value
                // controls, and the label reads "Re&gex".
                if (!show)
                {
                    formGrid.SetColumnSpan(this.txt_Keywords, 5);
                    this.lbl_Keywords.Text = "Re&gex";
                }
                else
                {
                    formGrid.SetColumnSpan(this.txt_Keywords, 1);
                    this.lbl_Keywords.Text = "&Keywords";
                }
                this.lbl_KeywordSfx.Visible = show;
                this.txt_KeywordSfx.Visible = show;
                this.lbl_DataType.Visible = show;
                this.cbx_DataType.Visible = show;

                formGrid.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Event handler for keywords box changes.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The argument.</param>
        private void KeywordControl_TextChanged(object sender, EventArgs e)
        {
            // Typing replaces any plugin-derived state, so the save uses the typed text and clears
            // PluginRegex.
            _newPluginKeywords = null;
            _regexValue = null;
            CheckRegex();
        }

        /// <summary>
        /// Switches between keyword and regex input and marks an invalid regex.
        /// </summary>
        private void CheckRegex()
        {
            // When the keywords text yields a regex pattern, the grid switches to regex layout and
            // the label turns red for an invalid pattern; otherwise keyword layout is used.
            var regexPattern = SourceLinkManager.ExtractRegexPattern(this.txt_Keywords.Text);
            if (regexPattern != null)
            {
                ShowHideKeywordControls(false);
                this.lbl_Keywords.ForeColor = (SourceLinkManager.IsValidRegexPattern(regexPattern, null)) ? SystemColors.ControlText : Color.Red;
                return;
            }

            ShowHideKeywordControls(true);
            this.lbl_Keywords.ForeColor = SystemColors.ControlText;
        }

        /// <summary> Applies a change to the selected item and redraws it.</summary>
        private void DetailOptions_TextChanged(Action<ListViewItem, HwLinkOptions> modifyX)
        {
            // Applies the change to the selected row's definition and redraws only that row, so
            // the list follows typing without a rebuild.
            var item = this.GetSelectedItem();
            if (item != null)
            {
                var hlo = item.Tag as HwLinkOptions;
                if (hlo != null)
                {
                    if (modifyX != null)
                    {
                        modifyX(item, hlo);
                    }
                    linksList.RedrawItems(item.Index, item.Index, false);
                }
            }
        }

        /// <summary>
        /// Keeps the list's name column live while typing in the name box.
        /// </summary>
        private void KeywordControl_NameTextChanged(object sender, EventArgs e)
        {
            this.DetailOptions_TextChanged(this.Lvi_SettingsNameChanged);
        }

        /// <summary> Record if settings are enabled. </summary>
        private void Enable_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Turning the feature off while a row is loaded saves it; SaveEditorToItem's list
            // refresh then empties the list. Otherwise the list is rebuilt for the new state.
            if (_optionsRef != null)
            {
                _optionsRef.Enabled = cbx_Enable.Checked;
                if (!_optionsRef.Enabled && (_currentDetail != null))
                {
                    this.SaveEditorToItem();
                    return;
                }

                UpdateList();
            }
        }

        private void PluginPaths_Click(object sender, EventArgs e)
        {
            // Edits the pending path list, or the current one if none is pending; only OK stores
            // the result, in NewPluginPaths.
            using (var dialog = new PluginPathsDialog())
            {
                dialog.Paths = _optionsRef.NewPluginPaths ?? SourceLinkUtil.PluginPaths();

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _optionsRef.NewPluginPaths = dialog.Paths;
                }
            }
        }

        /// <summary>Record combo box change for mouse action selection.</summary>
        private void MouseAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reverse lookup from description text to value; the first matching value wins, and no
            // match leaves the option unchanged.
            string stringValue = cbx_MouseAction.SelectedItem as string;
            foreach (HwMouseAction mouseAction in Enum.GetValues(typeof(HwMouseAction)))
            {
                if (string.Equals(SourceLinkUtil.DescribeMouseAction(mouseAction), stringValue))
                {
                    _optionsRef.MouseAction = mouseAction;
                    return;
                }
            }
        }

        /// <summary>Record change for show action setting.</summary>
        private void ShowAction_CheckedChanged(object sender, EventArgs e)
        {
            // Writes the checkbox straight into the options.
            if (_optionsRef != null)
            {
                _optionsRef.ShowAction = cbx_ShowAction.Checked;
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Disposes the container that owns the two context menus.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unhooks every label binder; after this, labels no longer follow their inputs'
            // enabled state.
            if (this._labelBinds != null)
            {
                foreach (var kvp in this._labelBinds)
                {
                    kvp.Dispose();
                }

                _labelBinds.Clear();
                this._labelBinds = null;
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Detaches from the page and from list checkbox changes, so the control receives no
        /// further page events.
        /// </summary>
        private void Page_PageCleanup(object sender, EventArgs e)
        {
            var optionsPage = sender as HwOptionsPage;
            if (optionsPage != null)
            {
                optionsPage.PageCleanup -= Page_PageCleanup;
                optionsPage.PageDeactivated -= PageOnCloseOrDeactivated;
            }
            if (linksList != null)
            {
                linksList.CheckboxChanged -= List_CheckboxChanged;
            }
        }

        /// <summary>
        /// Runs on page deactivation and touches only the list selection; the options and
        /// _currentDetail are left as they are.
        /// </summary>
        private void PageOnCloseOrDeactivated(object sender, EventArgs e)
        {
            if ((linksList != null) && (linksList.SelectedIndices.Count > 0))
            {
                // Remove highlighter
                linksList.SelectedIndices.Clear();
            }
        }

        /// <summary>
        /// Designer layout: a top row of global options, the virtual links list, the
        /// Add/Duplicate/Remove buttons and a 6-by-6 form grid. The constructor later changes some
        /// of these settings, such as the Add click handler, the main column and the scroll bars.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.lbl_OpenWith = new Label();
            this.lbl_Keywords = new Label();
            this.lbl_Name = new Label();
            this.lbl_KeywordSfx = new Label();
            this.lbl_DataType = new Label();
            this.lbl_urlExe = new Label();
            this.lbl_Args = new Label();
            this.lbl_Behavior = new Label();
            this.lbl_Plugin = new Label();
            this.txt_Keywords = new TextBox();
            this.txt_Name = new TextBox();
            this.txt_urlExe = new TextBox();
            this.txt_Args = new TextBox();
            this.txt_KeywordSfx = new TextBox();
            this.cmd_Add = new HwSplitButton();
            this.cms_AddLinkMenu = new ContextMenuStrip(this.components);
            this.mnu_AddPrivate = new ToolStripMenuItem();
            this.mnu_AddShared = new ToolStripMenuItem();
            this.cmd_Delete = new Button();
            this.cmd_Clone = new Button();
            this.cbx_DataType = new AutoWidthComboBox();
            this.cbx_Behavior = new AutoWidthComboBox();
            this.cbx_Plugins = new AutoWidthComboBox();
            this.cmd_PluginConfig = new Button();
            this.cbx_Enable = new CheckBox();
            this.formGrid = new LinkSettingsPanel();
            this.cmd_PluginPaths = new Button();
            this.cbx_MouseAction = new ComboBox();
            this.topGrid = new TableLayoutPanel();
            this.cbx_ShowAction = new CheckBox();
            this.linksList = new HwListView();
            this.col_Enable = new ColumnHeader();
            this.col_Scope = new ColumnHeader();
            this.col_Name = new ColumnHeader();
            this.cms_ListOptions = new ContextMenuStrip(this.components);
            this.cms_AddLinkMenu.SuspendLayout();
            this.formGrid.SuspendLayout();
            this.topGrid.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbl_OpenWith
            // 
            this.lbl_OpenWith.Anchor = AnchorStyles.Right;
            this.lbl_OpenWith.AutoSize = true;
            this.lbl_OpenWith.Location = new Point(190, 6);
            this.lbl_OpenWith.Margin = new Padding(0);
            this.lbl_OpenWith.Name = "_lblOpenWith";
            this.lbl_OpenWith.Size = new Size(71, 17);
            this.lbl_OpenWith.TabIndex = 6;
            this.lbl_OpenWith.Text = "Open &with";
            // 
            // lbl_Keywords
            // 
            this.lbl_Keywords.Anchor = AnchorStyles.Left;
            this.lbl_Keywords.AutoSize = true;
            this.lbl_Keywords.Enabled = false;
            this.lbl_Keywords.Location = new Point(0, 81);
            this.lbl_Keywords.Margin = new Padding(0, 0, 3, 0);
            this.lbl_Keywords.Name = "lblKeywords";
            this.lbl_Keywords.Size = new Size(64, 17);
            this.lbl_Keywords.TabIndex = 6;
            this.lbl_Keywords.Text = "(in code)";
            // 
            // lbl_Name
            // 
            this.lbl_Name.Anchor = AnchorStyles.Left;
            this.lbl_Name.AutoSize = true;
            this.lbl_Name.Enabled = false;
            this.lbl_Name.Location = new Point(0, 9);
            this.lbl_Name.Margin = new Padding(0, 0, 3, 0);
            this.lbl_Name.Name = "lblName";
            this.lbl_Name.Size = new Size(45, 17);
            this.lbl_Name.TabIndex = 0;
            this.lbl_Name.Text = "&Name";
            // 
            // lbl_KeywordSfx
            // 
            this.lbl_KeywordSfx.Anchor = AnchorStyles.Right;
            this.lbl_KeywordSfx.AutoSize = true;
            this.lbl_KeywordSfx.Enabled = false;
            this.lbl_KeywordSfx.Location = new Point(165, 81);
            this.lbl_KeywordSfx.Margin = new Padding(0, 0, 3, 0);
            this.lbl_KeywordSfx.Name = "lblKeywordSfx";
            this.lbl_KeywordSfx.Size = new Size(57, 17);
            this.lbl_KeywordSfx.TabIndex = 8;
            this.lbl_KeywordSfx.Text = "&Suffixes";
            // 
            // lbl_DataType
            // 
            this.lbl_DataType.Anchor = AnchorStyles.Right;
            this.lbl_DataType.AutoSize = true;
            this.lbl_DataType.Enabled = false;
            this.lbl_DataType.Location = new Point(324, 81);
            this.lbl_DataType.Margin = new Padding(0, 0, 3, 0);
            this.lbl_DataType.Name = "lblValueType";
            this.lbl_DataType.Size = new Size(44, 17);
            this.lbl_DataType.TabIndex = 10;
            this.lbl_DataType.Text = "&Value";
            // 
            // lbl_urlExe
            // 
            this.lbl_urlExe.Anchor = AnchorStyles.Left;
            this.lbl_urlExe.AutoSize = true;
            this.lbl_urlExe.Enabled = false;
            this.lbl_urlExe.Location = new Point(0, 153);
            this.lbl_urlExe.Margin = new Padding(0, 0, 3, 0);
            this.lbl_urlExe.Name = "lblUrlExe";
            this.lbl_urlExe.Size = new Size(71, 17);
            this.lbl_urlExe.TabIndex = 14;
            this.lbl_urlExe.Text = "&URL / Exe";
            // 
            // lbl_Args
            // 
            this.lbl_Args.Anchor = AnchorStyles.Left;
            this.lbl_Args.AutoSize = true;
            this.lbl_Args.Enabled = false;
            this.lbl_Args.Location = new Point(0, 192);
            this.lbl_Args.Margin = new Padding(0, 0, 3, 0);
            this.lbl_Args.Name = "lblArgs";
            this.lbl_Args.Size = new Size(64, 17);
            this.lbl_Args.TabIndex = 16;
            this.lbl_Args.Text = "E&xe Args";
            // 
            // lbl_Behavior
            // 
            this.lbl_Behavior.Anchor = AnchorStyles.Left;
            this.lbl_Behavior.AutoSize = true;
            this.lbl_Behavior.Enabled = false;
            this.lbl_Behavior.Location = new Point(0, 117);
            this.lbl_Behavior.Margin = new Padding(0, 0, 3, 0);
            this.lbl_Behavior.Name = "lblBehavior";
            this.lbl_Behavior.Size = new Size(64, 17);
            this.lbl_Behavior.TabIndex = 12;
            this.lbl_Behavior.Text = "&Behavior";
            // 
            // lbl_Plugin
            // 
            this.lbl_Plugin.Anchor = AnchorStyles.Left;
            this.lbl_Plugin.AutoSize = true;
            this.lbl_Plugin.Enabled = false;
            this.lbl_Plugin.Location = new Point(0, 45);
            this.lbl_Plugin.Margin = new Padding(0, 0, 3, 0);
            this.lbl_Plugin.Name = "lblPlugin";
            this.lbl_Plugin.Size = new Size(52, 17);
            this.lbl_Plugin.TabIndex = 2;
            this.lbl_Plugin.Text = "&Plug-in";
            // 
            // txt_Keywords
            // 
            this.txt_Keywords.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.txt_Keywords.Enabled = false;
            this.txt_Keywords.Location = new Point(78, 79);
            this.txt_Keywords.Margin = new Padding(0);
            this.txt_Keywords.Name = "_txtKeywords";
            this.txt_Keywords.Size = new Size(87, 22);
            this.txt_Keywords.TabIndex = 7;
            this.txt_Keywords.TextChanged += new EventHandler(this.KeywordControl_TextChanged);
            // 
            // txt_Name
            // 
            this.txt_Name.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.txt_Name, 5);
            this.txt_Name.Enabled = false;
            this.txt_Name.Location = new Point(78, 7);
            this.txt_Name.Margin = new Padding(0);
            this.txt_Name.Name = "_txtName";
            this.txt_Name.Size = new Size(444, 22);
            this.txt_Name.TabIndex = 1;
            this.txt_Name.TextChanged += new EventHandler(this.KeywordControl_NameTextChanged);
            // 
            // txt_urlExe
            // 
            this.txt_urlExe.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.txt_urlExe, 5);
            this.txt_urlExe.Enabled = false;
            this.txt_urlExe.Location = new Point(78, 151);
            this.txt_urlExe.Margin = new Padding(0);
            this.txt_urlExe.Name = "_txtUrlExe";
            this.txt_urlExe.Size = new Size(444, 22);
            this.txt_urlExe.TabIndex = 15;
            // 
            // txt_Args
            // 
            this.txt_Args.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.txt_Args, 5);
            this.txt_Args.Enabled = false;
            this.txt_Args.Location = new Point(78, 190);
            this.txt_Args.Margin = new Padding(0);
            this.txt_Args.Name = "_txtArgs";
            this.txt_Args.Size = new Size(444, 22);
            this.txt_Args.TabIndex = 17;
            // 
            // txt_KeywordSfx
            // 
            this.txt_KeywordSfx.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.txt_KeywordSfx.Enabled = false;
            this.txt_KeywordSfx.Location = new Point(225, 79);
            this.txt_KeywordSfx.Margin = new Padding(0);
            this.txt_KeywordSfx.Name = "_txtKeywordSfx";
            this.txt_KeywordSfx.Size = new Size(99, 22);
            this.txt_KeywordSfx.TabIndex = 9;
            // 
            // cmd_Add
            // 
            this.cmd_Add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cmd_Add.Location = new Point(0, 185);
            this.cmd_Add.Menu = this.cms_AddLinkMenu;
            this.cmd_Add.Name = "_btnAddLink";
            this.cmd_Add.Size = new Size(98, 30);
            this.cmd_Add.TabIndex = 2;
            this.cmd_Add.Text = "&Add";
            this.cmd_Add.UseVisualStyleBackColor = true;
            this.cmd_Add.Click += new EventHandler(this.AddNew_Click);
            // 
            // cms_AddLinkMenu
            // 
            this.cms_AddLinkMenu.ImageScalingSize = new Size(20, 20);
            this.cms_AddLinkMenu.Items.AddRange(new ToolStripItem[] { this.mnu_AddPrivate, this.mnu_AddShared });
            this.cms_AddLinkMenu.Name = "addLinkMenu";
            this.cms_AddLinkMenu.RenderMode = ToolStripRenderMode.Professional;
            this.cms_AddLinkMenu.ShowImageMargin = false;
            this.cms_AddLinkMenu.Size = new Size(229, 52);
            // 
            // mnu_AddPrivate
            // 
            this.mnu_AddPrivate.Name = "addNormal";
            this.mnu_AddPrivate.Size = new Size(228, 24);
            this.mnu_AddPrivate.Text = "&Private user definition";
            // 
            // mnu_AddShared
            // 
            this.mnu_AddShared.Name = "addForSolution";
            this.mnu_AddShared.Size = new Size(228, 24);
            this.mnu_AddShared.Text = "&Shared solution definition ";
            // 
            // cmd_Delete
            // 
            this.cmd_Delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cmd_Delete.Enabled = false;
            this.cmd_Delete.Location = new Point(208, 185);
            this.cmd_Delete.Name = "_btnDelLink";
            this.cmd_Delete.Size = new Size(98, 30);
            this.cmd_Delete.TabIndex = 3;
            this.cmd_Delete.Text = "&Remove";
            this.cmd_Delete.UseVisualStyleBackColor = true;
            this.cmd_Delete.Click += new EventHandler(this.RemoveLink_Click);
            // 
            // cmd_Clone
            // 
            this.cmd_Clone.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cmd_Clone.Enabled = false;
            this.cmd_Clone.Location = new Point(104, 185);
            this.cmd_Clone.Name = "_btnCloneLink";
            this.cmd_Clone.Size = new Size(98, 30);
            this.cmd_Clone.TabIndex = 3;
            this.cmd_Clone.Text = "&Duplicate";
            this.cmd_Clone.UseVisualStyleBackColor = true;
            this.cmd_Clone.Click += new EventHandler(this.CloneLink_Click);
            // 
            // cbx_DataType
            // 
            this.cbx_DataType.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.cbx_DataType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbx_DataType.Enabled = false;
            this.cbx_DataType.FormattingEnabled = true;
            this.cbx_DataType.Items.AddRange(new object[] { "Number", "String" });
            this.cbx_DataType.Location = new Point(371, 77);
            this.cbx_DataType.Margin = new Padding(0);
            this.cbx_DataType.Name = "_cboDataType";
            this.cbx_DataType.Size = new Size(151, 24);
            this.cbx_DataType.TabIndex = 11;
            // 
            // cbx_Behavior
            // 
            this.cbx_Behavior.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.cbx_Behavior, 5);
            this.cbx_Behavior.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbx_Behavior.Enabled = false;
            this.cbx_Behavior.FormattingEnabled = true;
            this.cbx_Behavior.Items.AddRange(new object[] { "Open URL in External Browser", "Open URL in Internal Browser", "Shell Execute" });
            this.cbx_Behavior.Location = new Point(78, 113);
            this.cbx_Behavior.Margin = new Padding(0);
            this.cbx_Behavior.Name = "_cboBehavior";
            this.cbx_Behavior.Size = new Size(444, 24);
            this.cbx_Behavior.TabIndex = 13;
            this.cbx_Behavior.SelectedValueChanged += new EventHandler(this.cmbBehavior_SelectedValueChanged);
            // 
            // cbx_Plugins
            // 
            this.cbx_Plugins.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.cbx_Plugins, 2);
            this.cbx_Plugins.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbx_Plugins.Enabled = false;
            this.cbx_Plugins.FormattingEnabled = true;
            this.cbx_Plugins.Items.AddRange(new object[] { "None" });
            this.cbx_Plugins.Location = new Point(78, 41);
            this.cbx_Plugins.Margin = new Padding(0, 0, 7, 0);
            this.cbx_Plugins.Name = "_cboPlugin";
            this.cbx_Plugins.Size = new Size(140, 24);
            this.cbx_Plugins.TabIndex = 3;
            this.cbx_Plugins.SelectedValueChanged += new EventHandler(this.CmbPlugins_SelectedValueChanged);
            // 
            // cmd_PluginConfig
            // 
            this.cmd_PluginConfig.Anchor = AnchorStyles.Right;
            this.cmd_PluginConfig.Enabled = false;
            this.cmd_PluginConfig.Location = new Point(226, 39);
            this.cmd_PluginConfig.Margin = new Padding(0);
            this.cmd_PluginConfig.Name = "_btnPluginConfig";
            this.cmd_PluginConfig.Size = new Size(98, 30);
            this.cmd_PluginConfig.TabIndex = 4;
            this.cmd_PluginConfig.Text = "&Configure";
            this.cmd_PluginConfig.UseVisualStyleBackColor = true;
            this.cmd_PluginConfig.Click += new EventHandler(this.PluginConfig_Click);
            // 
            // cbx_Enable
            // 
            this.cbx_Enable.Anchor = AnchorStyles.Left;
            this.cbx_Enable.AutoSize = true;
            this.cbx_Enable.Location = new Point(0, 4);
            this.cbx_Enable.Margin = new Padding(0);
            this.cbx_Enable.Name = "_cbEnable";
            this.cbx_Enable.Size = new Size(160, 21);
            this.cbx_Enable.TabIndex = 0;
            this.cbx_Enable.Text = "&Enable Source Links";
            this.cbx_Enable.UseVisualStyleBackColor = true;
            this.cbx_Enable.CheckedChanged += new EventHandler(this.Enable_SelectedIndexChanged);
            // 
            // formGrid
            // 
            this.formGrid.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.ColumnCount = 6;
            this.formGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
            this.formGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.formGrid.ColumnStyles.Add(new ColumnStyle());
            this.formGrid.ColumnStyles.Add(new ColumnStyle());
            this.formGrid.ColumnStyles.Add(new ColumnStyle());
            this.formGrid.ColumnStyles.Add(new ColumnStyle());
            this.formGrid.Controls.Add(this.lbl_Name, 0, 0);
            this.formGrid.Controls.Add(this.txt_Name, 1, 0);
            this.formGrid.Controls.Add(this.lbl_Plugin, 0, 1);
            this.formGrid.Controls.Add(this.cbx_Plugins, 1, 1);
            this.formGrid.Controls.Add(this.cmd_PluginConfig, 3, 1);
            this.formGrid.Controls.Add(this.cmd_PluginPaths, 4, 1);
            this.formGrid.Controls.Add(this.lbl_Keywords, 0, 2);
            this.formGrid.Controls.Add(this.txt_Keywords, 1, 2);
            this.formGrid.Controls.Add(this.lbl_KeywordSfx, 2, 2);
            this.formGrid.Controls.Add(this.txt_KeywordSfx, 3, 2);
            this.formGrid.Controls.Add(this.lbl_DataType, 4, 2);
            this.formGrid.Controls.Add(this.cbx_DataType, 5, 2);
            this.formGrid.Controls.Add(this.lbl_Behavior, 0, 3);
            this.formGrid.Controls.Add(this.cbx_Behavior, 1, 3);
            this.formGrid.Controls.Add(this.lbl_urlExe, 0, 4);
            this.formGrid.Controls.Add(this.txt_urlExe, 1, 4);
            this.formGrid.Controls.Add(this.lbl_Args, 0, 5);
            this.formGrid.Controls.Add(this.txt_Args, 1, 5);
            this.formGrid.Location = new Point(0, 219);
            this.formGrid.Margin = new Padding(0);
            this.formGrid.Name = "formGrid";
            this.formGrid.RowCount = 6;
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.formGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            this.formGrid.Size = new Size(522, 222);
            this.formGrid.TabIndex = 4;
            // 
            // cmd_PluginPaths
            // 
            this.cmd_PluginPaths.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.formGrid.SetColumnSpan(this.cmd_PluginPaths, 2);
            this.cmd_PluginPaths.Location = new Point(336, 39);
            this.cmd_PluginPaths.Margin = new Padding(12, 0, 0, 0);
            this.cmd_PluginPaths.Name = "_btnPluginPaths";
            this.cmd_PluginPaths.Size = new Size(186, 30);
            this.cmd_PluginPaths.TabIndex = 5;
            this.cmd_PluginPaths.Text = "Direct&ories...";
            this.cmd_PluginPaths.UseVisualStyleBackColor = true;
            this.cmd_PluginPaths.Click += new EventHandler(this.PluginPaths_Click);
            // 
            // cbx_MouseAction
            // 
            this.cbx_MouseAction.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.cbx_MouseAction.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbx_MouseAction.FormattingEnabled = true;
            this.cbx_MouseAction.Location = new Point(261, 2);
            this.cbx_MouseAction.Margin = new Padding(0);
            this.cbx_MouseAction.Name = "_ddMouseAction";
            this.cbx_MouseAction.Size = new Size(150, 24);
            this.cbx_MouseAction.TabIndex = 5;
            this.cbx_MouseAction.SelectedIndexChanged += new EventHandler(this.MouseAction_SelectedIndexChanged);
            // 
            // topGrid
            // 
            this.topGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.topGrid.ColumnCount = 4;
            this.topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            this.topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.topGrid.ColumnStyles.Add(new ColumnStyle());
            this.topGrid.ColumnStyles.Add(new ColumnStyle());
            this.topGrid.Controls.Add(this.cbx_Enable, 0, 0);
            this.topGrid.Controls.Add(this.lbl_OpenWith, 1, 0);
            this.topGrid.Controls.Add(this.cbx_MouseAction, 2, 0);
            this.topGrid.Controls.Add(this.cbx_ShowAction, 3, 0);
            this.topGrid.Location = new Point(0, 0);
            this.topGrid.Margin = new Padding(0);
            this.topGrid.Name = "topGrid";
            this.topGrid.RowCount = 1;
            this.topGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.topGrid.Size = new Size(522, 30);
            this.topGrid.TabIndex = 8;
            // 
            // cbx_ShowAction
            // 
            this.cbx_ShowAction.Anchor = AnchorStyles.Right;
            this.cbx_ShowAction.AutoSize = true;
            this.cbx_ShowAction.Location = new Point(416, 4);
            this.cbx_ShowAction.Margin = new Padding(5, 0, 0, 0);
            this.cbx_ShowAction.Name = "_cbShowAction";
            this.cbx_ShowAction.Size = new Size(106, 21);
            this.cbx_ShowAction.TabIndex = 7;
            this.cbx_ShowAction.Text = "S&how action";
            this.cbx_ShowAction.UseVisualStyleBackColor = true;
            this.cbx_ShowAction.CheckedChanged += new EventHandler(this.ShowAction_CheckedChanged);
            // 
            // linksList
            // 
            this.linksList.AllowedScrollBars = ScrollBars.Both;
            this.linksList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.linksList.Columns.AddRange(new ColumnHeader[] { this.col_Enable, this.col_Scope, this.col_Name });
            this.linksList.ContextMenuStrip = this.cms_ListOptions;
            this.linksList.FullRowSelect = true;
            this.linksList.GridLines = true;
            this.linksList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.linksList.HideSelection = false;
            this.linksList.ItemKeyProvider = null;
            this.linksList.Location = new Point(0, 33);
            this.linksList.MainColumn = 0;
            this.linksList.Margin = new Padding(0);
            this.linksList.MultiSelect = false;
            this.linksList.Name = "_lstLinks";
            this.linksList.ShowDefaultFocusRectangle = false;
            this.linksList.ShowItemToolTips = true;
            this.linksList.Size = new Size(522, 142);
            this.linksList.TabIndex = 1;
            this.linksList.UseCompatibleStateImageBehavior = false;
            this.linksList.View = View.Details;
            this.linksList.VirtualMode = true;
            this.linksList.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(this.lst_Settings_RetrieveVirtualItem);
            this.linksList.SelectedIndexChanged += new EventHandler(this.HighLighter_SelectedIndexChanged);
            // 
            // col_Enable
            // 
            this.col_Enable.Text = "Enable";
            this.col_Enable.Width = 518;
            // 
            // col_Scope
            // 
            this.col_Scope.Text = "Scope";
            this.col_Scope.Width = 70;
            // 
            // col_Name
            // 
            this.col_Name.Text = "Name";
            this.col_Name.Width = 356;
            // 
            // cms_ListOptions
            // 
            this.cms_ListOptions.ImageScalingSize = new Size(20, 20);
            this.cms_ListOptions.Name = "linksMenu";
            this.cms_ListOptions.RenderMode = ToolStripRenderMode.System;
            this.cms_ListOptions.ShowImageMargin = false;
            this.cms_ListOptions.Size = new Size(36, 4);
            // 
            // HwOptionsCtrl
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new SizeF(120F, 120F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Controls.Add(this.topGrid);
            this.Controls.Add(this.linksList);
            this.Controls.Add(this.cmd_Add);
            this.Controls.Add(this.cmd_Clone);
            this.Controls.Add(this.cmd_Delete);
            this.Controls.Add(this.formGrid);
            this.Margin = new Padding(0);
            this.Name = "HwOptionsCtrl";
            this.Size = new Size(522, 449);
            this.cms_AddLinkMenu.ResumeLayout(false);
            this.formGrid.ResumeLayout(false);
            this.formGrid.PerformLayout();
            this.topGrid.ResumeLayout(false);
            this.topGrid.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary> Panel that allow multiple layout updates. </summary>
        public class LinkSettingsPanel : TableLayoutPanel
        {
            /// <summary>
            /// Last redraw state passed to the window.
            /// </summary>
            private bool _isRedraw = true;

            public LinkSettingsPanel()
                : base()
            {
                // Double buffering reduces flicker while the grid is re-laid out.
                this.DoubleBuffered = true;
            }

            /// <summary>
            /// False stops the panel's window from repainting through WM_SETREDRAW. True re-enables
            /// painting, invalidates, and queues an Update through BeginInvoke so the repaint runs
            /// after the current message.
            /// </summary>
            public bool EnableRedraw
            {
                get
                {
                    return this._isRedraw;
                }
                set
                {
                    if (!IsHandleCreated)
                    {
                        this.CreateHandle(); //This line matters
                    }
                    this._isRedraw = value;
                    NativeMethods.SendMessage(this.Handle, NativeMethods.WM_SETREDRAW, this._isRedraw, 0);
                    if (this._isRedraw)
                    {
                        this.Invalidate();
                        this.BeginInvoke(new Action(this.Update));
                    }
                }
            }
        }

        /// <summary>Keeps the enabled state of a label in sync with its input control.</summary>
        private class EnabledLabelBinder : IDisposable
        {
            private Control _ctrl;
            private Label _lbl;

            public EnabledLabelBinder(Control ctrl, Label label)
            {
                this._ctrl = ctrl;
                this._lbl = label;
                // Only later changes are mirrored; the starting label states come from the
                // designer.
                this._ctrl.EnabledChanged += Ctrl_EnabledChanged;
            }

            private void Ctrl_EnabledChanged(object sender, EventArgs e)
            {
                this._lbl.Enabled = _ctrl.Enabled;
            }

            /// <summary>
            /// Unhooks the handler and drops both references; a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (this._ctrl != null)
                {
                    this._ctrl.EnabledChanged -= Ctrl_EnabledChanged;
                    this._ctrl = null;
                }
                this._lbl = null;
            }
        }

        /// <summary>
        /// A <see cref="ComboBox"/> supporting automatic dropdown list width adjustment.
        /// </summary>
        private class AutoWidthComboBox : ComboBox
        {
            /// <summary>
            /// Widens the drop-down to the widest item text, plus a scroll bar width when there are
            /// more items than MaxDropDownItems, and never narrows it. Example: width 140, 10 items
            /// with MaxDropDownItems 8, longest text 180 → 180 plus scroll bar width.
            /// </summary>
            protected override void OnDropDown(EventArgs e)
            {
                try
                {
                    int width = this.DropDownWidth;
                    using (Graphics g = CreateGraphics())
                    {
                        Font font = Font;
                        // calculate the potential width if the vertical scroll bar is visible
                        int vertScrollBarWidth = (Items.Count > this.MaxDropDownItems) ? SystemInformation.VerticalScrollBarWidth : 0;
                        int newWidth;
                        foreach (object o in Items)
                        {
                            try
                            {
                                // Items whose measurement fails are skipped; base.OnDropDown runs
                                // even if measuring throws.
                                newWidth = (int)g.MeasureString(o.ToString(), font).Width + vertScrollBarWidth;
                                if (width < newWidth)
                                {
                                    width = newWidth;
                                }
                            }
                            catch
                            { }
                        }
                        this.DropDownWidth = width;
                    }
                }
                catch { }
                base.OnDropDown(e);
            }
        }

        /// <summary>
        /// Halt layout processin while layouting.
        /// </summary>
        public static class NativeMethods
        {
            /// <summary>
            /// Win32 message that turns window painting on or off; used only by
            /// LinkSettingsPanel.EnableRedraw.
            /// </summary>
            public const int WM_SETREDRAW = 11;

            [DllImport("user32.dll")]
            public static extern int SendMessage(IntPtr hWnd, Int32 wMsg, bool wParam, Int32 lParam);
        }

        #region Drag drop list
        /// <summary>
        /// Returns false for rows without a definition and for solution-shared rows, and true for
        /// private user rows.
        /// </summary>
        private bool Lst_SettingsDragDropFilterFunc(int rowIndex)
        {
            HwLinkOptions rowItem = this.linksList.Items[rowIndex].Tag as HwLinkOptions;

            return rowItem != null && rowItem.Scope != HwLinkOptions.LinkScope.SolutionShared;
        }

        /// <summary>
        /// Copy calls TryMoveLink and Move calls MoveLink. Both save the inputs first and select
        /// the drop target row; other effects are ignored.
        /// </summary>
        private void Lst_SettingsDragDropAction(int draggedItemRowIndex, int dropTargetRowIndex, DragDropEffects effect)
        {
            if (this._optionsRef != null)
            {
                if (effect == DragDropEffects.Copy)
                {
                    this.SaveEditorToItem();
                    this._optionsRef.TryMoveLink(draggedItemRowIndex, dropTargetRowIndex);
                    this.UpdateList(dropTargetRowIndex);
                }
                else if (effect == DragDropEffects.Move)
                {
                    this.SaveEditorToItem();
                    this._optionsRef.MoveLink(draggedItemRowIndex, dropTargetRowIndex);
                    this.UpdateList(dropTargetRowIndex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Copies the name untrimmed; trimming and the "(name)" default happen only in
        /// SaveEditorToItem.
        /// </summary>
        private void Lvi_SettingsNameChanged(ListViewItem lvi, HwLinkOptions hlo)
        {
            hlo.Name = this.txt_Name.Text;
        }
    }
}
