/*
 * Provides the editing surface for a list of link definitions held in an HwOptions object: a
 * virtual list view of definitions at the top and an edit form grid below it. Selecting a row
 * first commits the form back into the previously selected definition through CommitEdits, then
 * UpdateFields loads the new definition into the form, and UpdateForeignFields adapts the
 * behavior, URL/exe and keyword fields to the selected plugin's flags. The _selectedItem field
 * marks which row the form is editing, and the three _preserved fields hold the user's own values
 * while plugin placeholders occupy the text boxes, so that a commit writes the real values. Init
 * must receive the options before the list is used, and Apply commits the form. Event handlers are
 * detached and reattached around programmatic changes so that filling a field does not re-enter
 * the update logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.PlatformUI;
using VAOpsWinForms;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// The control owns no link data itself: every row's Tag is the HwLinkOptions object from
    /// _options, and all edits are written into those objects.
    /// </summary>
    public class HwOptionsCtrl : UserControl
    {
        //**************************************************************************************
        // Double buffering is necessary to remove flicker due to rapid updates to
        // various controls when switching between plugin selections and the associated
        // options.
        //**************************************************************************************
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
        public class LinkSettingsPanel : TableLayoutPanel
        {
            /// <summary>
            /// Mirrors the last value sent with WM_SETREDRAW, so the getter reports it without
            /// asking the window.
            /// </summary>
            bool _enableRedraw = true;
            public LinkSettingsPanel()
                : base()
            {
                DoubleBuffered = true;
            }
            /// <summary>
            /// Setting false stops the panel from painting while many child controls change.
            /// Setting true resumes painting, invalidates the panel and queues Update with
            /// BeginInvoke so the repaint runs after the current message finishes.
            /// </summary>
            public bool EnableRedraw
            {
                get
                {
                    return _enableRedraw;
                }
                set
                {
                    // Ensure handle is created or subsequent calls will fail
                    // if the control handle is not created the SendMessage fails
                    if (!IsHandleCreated)
                    {
                        CreateHandle();
                    }

                    _enableRedraw = value;

                    // Use SendMessage directly to minimize possible race conditions
                    HwOptionsCtrl.NativeMethods.SendMessage(Handle, NativeMethods.WM_SETREDRAW, _enableRedraw, 0);

                    if (_enableRedraw)
                    {
                        Invalidate();
                        // BeginInvoke needs a window handle, which the CreateHandle call above
                        // guarantees even on the first use.
                        BeginInvoke(new Action(Update));
                    }
                }
            }
        }

        // Detect enable/disable state changes and also update peer labels.
        private class KeywordLabelBinding : IDisposable
        {
            Control _control;
            Label _label;
            /// <summary>
            /// The label is only synced when the control's Enabled changes, so it keeps whatever
            /// state it has until the first change.
            /// </summary>
            public KeywordLabelBinding(Control control, Label label)
            {
                _control = control;
                _label = label;
                _control.EnabledChanged += EnabledChanged;
            }

            private void EnabledChanged(object sender, EventArgs eventArgs)
            {
                _label.Enabled = _control.Enabled;
            }
            /// <summary>
            /// Can be called more than once: the handler is detached only while _control is still
            /// set.
            /// </summary>
            public void Dispose()
            {
                if (_control != null)
                {
                    _control.EnabledChanged -= EnabledChanged;
                    _control = null;
                }
                _label = null;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
        private class AutoWidthComboBox : ComboBox
        {
            /// <summary>
            /// Widens the drop-down to the widest item text, plus the scrollbar width when there
            /// are more items than MaxDropDownItems. It starts from the current DropDownWidth, so
            /// it never shrinks. For example, width 140, widest item 180 and a visible scrollbar of
            /// 17 give 197. Measuring failures are swallowed, and base.OnDropDown always runs.
            /// </summary>
            protected override void OnDropDown(EventArgs e)
            {
                try
                {
                    // Get the right width for the DropDown items
                    var width = DropDownWidth;
                    using (var g = CreateGraphics())
                    {
                        var font = Font;
                        // Account for vertical scrollbar width, if needed
                        int vScrollBarWidth = (Items.Count > MaxDropDownItems) ? SystemInformation.VerticalScrollBarWidth : 0;

                        int newWidth;
                        foreach (var item in Items)
                        {
                            try
                            {
                                // MeasureString returns a float width, and the cast truncates it,
                                // so a width of 179.8 counts as 179.
                                newWidth = (int)g.MeasureString(item.ToString(), font).Width
                                            + vScrollBarWidth;
                                if (width < newWidth)
                                {
                                    width = newWidth;
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Set inside the using block while the Graphics object is still alive. Any
                        // failure above leaves the previous width in place.
                        DropDownWidth = width;
                    }
                }
                catch
                {
                }
                base.OnDropDown(e);
            }
        }


        #region Constants
        /// <summary>
        /// Placeholder shown in a disabled field whose value comes from the plugin.
        /// IsEnabledForProcessingLinks and OtherFieldEditsEnabled compare against it to tell a
        /// placeholder from user text.
        /// </summary>
        private static string PluginDefinedStr
        {
            get
            {
                return "Overridden by plugin";
            }
        }
        /// <summary>
        /// Appended to the placeholder when a regex-validating plugin reports an empty regex.
        /// </summary>
        private static string NotConfigured
        {
            get
            {
                return " (not configured)";
            }
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// Plugin combo index last seen by UpdateForeignFields. Starting at Int32.MinValue
        /// guarantees the first call counts as a plugin change.
        /// </summary>
        private int _mouseActionCurIndex = Int32.MinValue;
        private HwOptions _options;
        /// <summary>
        /// Row whose values are currently in the form. Null means there is nothing to commit, and
        /// CommitEdits returns at once.
        /// </summary>
        private ListViewItem _selectedItem;

        /// <summary>
        /// Holds the label bindings so OnHandleDestroyed can detach their EnabledChanged handlers.
        /// </summary>
        private List<KeywordLabelBinding> _labelMirror;
        /// <summary>
        /// URL/exe and args text saved when plugin placeholders replace them. While it is set,
        /// CommitEdits writes these values rather than the text boxes.
        /// </summary>
        private Tuple<string, string> _preservedUrlExeAndArgs;
        /// <summary>
        /// User keywords saved while the keyword box shows the plugin placeholder. When set, it
        /// takes precedence in CommitEdits.
        /// </summary>
        private string _preservedKeywords;
        /// <summary>
        /// Regex reported by a regex-validating plugin. CommitEdits always copies it, including
        /// null, into PluginRegex, and typing in the keyword box clears it.
        /// </summary>
        private string _preservedPluginRegex;

        /// <summary>
        /// Ids of definitions flagged read-only. It is created lazily and only while a read-only
        /// definition is present.
        /// </summary>
        private HashSet<Guid> _readOnlyIds;
        /// <summary>
        /// True when the current solution has a solution file name, which enables adding shared
        /// solution definitions.
        /// </summary>
        private bool _hasSolutionOptions;

        private System.ComponentModel.IContainer components;
        private TextBox _txtKeywords;
        private TextBox _txtName;
        private TextBox _txtUrlExe;
        private TextBox _txtArgs;
        private TextBox _txtKeywordSfx;
        private HwSplitButton _btnAddLink;
        private Button _btnDelLink;
        private Button _btnCloneLink;
        private AutoWidthComboBox _cboDataType;
        private AutoWidthComboBox _cboBehavior;
        private AutoWidthComboBox _cboPlugin;
        private Button _btnPluginConfig;
        private ColumnHeader _colName;
        private ColumnHeader _colEnable;
        private CheckBox _ckbEnableSourceLinks;
        private Label _lblKeywords;
        private Label _lblName;
        private Label _lblKeywordSfx;
        private Label _lblValueType;
        private Label _lblUrlExe;
        private Label _lblArgs;
        private Label _lblBehavior;
        private Label _lblPlugin;
        private LinkSettingsPanel _formGrid;
        private Button _btnPluginPaths;
        private ComboBox _ddAcceptActionChar;
        private TableLayoutPanel _topGrid;
        private Label _lblOpenWith;
        private CheckBox _showURLOrExeCbx;
        private ColumnHeader _colScope;
        private ContextMenuStrip _addLinkMenu;
        private ToolStripMenuItem _addNormal;
        private ToolStripMenuItem _addForSolution;
        private ContextMenuStrip _linksContextMenu;
        /// <summary>
        /// The list runs in virtual mode, so rows are produced by _lstLinks_RetrieveVirtualItem
        /// from _options on demand.
        /// </summary>
        internal HwListView linksList;
        #endregion

        /// <summary>
        /// Sets up the control once: label bindings, list view behavior, menus, page events and
        /// drag-drop. It requires InitializeComponent to run first, because every later step uses
        /// the designer-created controls.
        /// </summary>
        public HwOptionsCtrl( HwOptionsPage page )
        {
            InitializeComponent();

            // Replaces the designer's "(in code)" placeholder text.
            _lblKeywords.Text = "&Keywords";

            // Cache all the labels for the lower panel controls since we need to gray them out with peer controls.
            _labelMirror = new List<KeywordLabelBinding>();
            // Each binding makes the label follow its field's enabled state, so enabling or
            // disabling a field also grays or restores its label.
            _labelMirror.Add(new KeywordLabelBinding(_txtArgs, _lblArgs));
            _labelMirror.Add(new KeywordLabelBinding(_txtName, _lblName));
            _labelMirror.Add(new KeywordLabelBinding(_txtKeywords, _lblKeywords));
            _labelMirror.Add(new KeywordLabelBinding(_txtKeywordSfx, _lblKeywordSfx));
            _labelMirror.Add(new KeywordLabelBinding(_cboDataType, _lblValueType));
            _labelMirror.Add(new KeywordLabelBinding(_txtUrlExe, _lblUrlExe));
            _labelMirror.Add(new KeywordLabelBinding(_cboBehavior, _lblBehavior));
            _labelMirror.Add(new KeywordLabelBinding(_cboPlugin, _lblPlugin));

            // Init the list view
            linksList.AllowedScrollBars = ScrollBars.Vertical;
            // Checkbox clicks arrive here rather than through ListView item checking, because the
            // list draws its own checkbox column.
            linksList.CheckboxChanged += OnCheckboxChanged;
            // Column 0 is the Enable column. OnCheckboxChanged and DoRefreshListView both key on
            // column 0.
            linksList.SetCheckBoxColumn(0, true, HwListView.CheckBoxKind.Normal);
            // Column 2 holds the name. _lstLinks_RetrieveVirtualItem writes the name through
            // MainColumn, overriding the designer's 0.
            linksList.MainColumn = 2;
            // Init the link list context menu
            _linksContextMenu.Opening += HwOptionsCtrl_Opening;
            // The same click handler serves the context menu and the Add menu, and it dispatches
            // on each item's Tag.
            _linksContextMenu.ItemClicked += HwOptionsCtrl_LinkAdd_Clicked;

            // Determine if solution-specific link definition options will be available.
            _hasSolutionOptions = !string.IsNullOrWhiteSpace(SolutionKey.Current().SolutionFile());

            // Hook-up the add button with menu
            _btnAddLink.Click -= _btnAddLink_Click;
            // With the designer's Click handler detached above, _btnAddLink_Click is no longer
            // reached from this button. Adding goes through the menu items, whose Tags carry the
            // scope.
            _btnAddLink.Menu = _addLinkMenu;
            _btnAddLink.Menu.ItemClicked += HwOptionsCtrl_LinkAdd_Clicked;
            // The Add menu is assumed to hold exactly two items in designer order: private user
            // first, then shared solution.
            _btnAddLink.Menu.Items[0].Tag = HwLinkOptions.LinkScope.PrivateUser;
            _btnAddLink.Menu.Items[1].Tag = HwLinkOptions.LinkScope.SolutionShared;
            _btnAddLink.Menu.Items[1].Enabled = _hasSolutionOptions;

            // Deactivation clears the selection, and cleanup detaches these same handlers.
            page.PageDeactivated += OnPageDeactivated;
            page.PageCleanup += Page_PageCleanup;

            // Initialize
            linksList.AllowedScrollBars = ScrollBars.Vertical;
            linksList.AllowDrop = true;
            // CanDrag vetoes dragging shared solution rows, and DoDragDrop applies the move or
            // copy to _options.
            linksList.DragDropFilterFunc = CanDrag;
            linksList.DragDropAction = DoDragDrop;

            // Runs after layout so AutoSize columns are measured, then freezes them.
            FixatePanelColumns(_formGrid);
        }

        /// <summary>
        /// Rebuilds the context menu every time it opens, so it reflects the current selection. The
        /// Remove and Duplicate items carry the matching button in their Tag and copy its enabled
        /// state, so a click performs that button. The folder items are enabled only when the
        /// selected definition's file exists. The add items carry a scope Tag. Any exception is
        /// logged rather than stopping the menu.
        /// </summary>
        private void HwOptionsCtrl_Opening(object sender, CancelEventArgs e)
        {
            try
            {
                var menu = sender as ContextMenuStrip;
                if (menu != null)
                {
                    // Clearing first keeps items from piling up across openings.
                    menu.Items.Clear();
                    _linksContextMenu.Items.Add(new ToolStripMenuItem("&Remove definition") { Tag = _btnDelLink, Enabled = _btnDelLink.Enabled });
                    _linksContextMenu.Items.Add(new ToolStripMenuItem("&Duplicate definition") { Tag = _btnCloneLink, Enabled = _btnCloneLink.Enabled });

                    ToolStripMenuItem viewOpenContainingFolderOfDefinition = null;
                    ToolStripMenuItem viewOpenContainingFolderOfSettings = null;
                    // GetSelectedItem may return null, and the null-conditional then yields a null
                    // definition, so both folder items stay disabled.
                    var selected = GetSelectedItem()?.Tag as HwLinkOptions;
                    if (selected != null)
                    {
                        var filePath = selected.LinkSettingsFile;
                        if (File.Exists(filePath))
                        {
                            viewOpenContainingFolderOfDefinition = new ToolStripMenuItem("&Open containing folder of definition file") { Enabled = true, Tag = new FileInfo(filePath) };
                        }
                        var settingsPath = selected.PluginSettingsFile;
                        if (File.Exists(settingsPath))
                        {
                            viewOpenContainingFolderOfSettings = new ToolStripMenuItem("O&pen containing folder of plugin settings file") { Enabled = true, Tag = new FileInfo(settingsPath) };
                        }
                    }
                    if (viewOpenContainingFolderOfDefinition == null)
                    {
                        viewOpenContainingFolderOfDefinition = new ToolStripMenuItem("&Open containing folder of definition file") { Enabled = false };
                    }
                    if (viewOpenContainingFolderOfSettings == null)
                    {
                        viewOpenContainingFolderOfSettings = new ToolStripMenuItem("O&pen containing folder of plugin settings file") { Enabled = false };
                    }
                    if (viewOpenContainingFolderOfDefinition != null && viewOpenContainingFolderOfSettings != null)
                    {
                       _linksContextMenu.Items.Add(viewOpenContainingFolderOfDefinition);
                       _linksContextMenu.Items.Add(viewOpenContainingFolderOfSettings);
                    }
                    _linksContextMenu.Items.Add(new ToolStripSeparator());
                    _linksContextMenu.Items.Add(new ToolStripMenuItem("&Add private user definition") { Tag = HwLinkOptions.LinkScope.PrivateUser, Enabled = true });
                    _linksContextMenu.Items.Add(new ToolStripMenuItem("Add &shared solution definition") { Tag = HwLinkOptions.LinkScope.SolutionShared, Enabled = _hasSolutionOptions });
                }
            }
            catch(Exception ex)
            {
                LinkUtilities.LogException(ex, true);
            }
        }

        /// <summary>
        /// Writes a checkbox click straight into the definition, without waiting for a commit.
        /// Column 0 sets Enabled, and if the clicked row is the one being edited, the Configure
        /// button is re-evaluated. Column 1 maps checked to SolutionShared and unchecked to
        /// PrivateUser.
        /// </summary>
        private void OnCheckboxChanged(object sender, HwListView.CheckboxChangedEventArgs e)
        {
            var opt = e.Item.Tag as HwLinkOptions;
            if (opt != null)
            {
                var cb = e.CheckBox;
                if (cb.Column == 0)
                {
                    opt.Enabled = cb.Checked;
                    var curItem = GetSelectedItem();
                    if (curItem != null && curItem.Index == e.Item.Index)
                    {
                        var plugin = opt.Plugin;
                        if (plugin == null)
                        {
                            _btnPluginConfig.Enabled = false;
                        }
                        else
                        {
                            // Same rule as addSupported in UpdateForeignFields: the link must be
                            // enabled, the plugin must have a config UI, and the plugin settings
                            // file must be writable.
                            _btnPluginConfig.Enabled = opt.Enabled && plugin.Flags.HasFlag(PluginFlags.HasConfigUI) && !opt.IsPluginSettingsFileReadOnly;
                        }
                    }
                }
                else if (cb.Column == 1)
                {
                    opt.Scope = cb.Checked ? HwLinkOptions.LinkScope.SolutionShared : HwLinkOptions.LinkScope.PrivateUser;
                }
            }
        }

        /// <summary>
        /// Converts each AutoSize column to Absolute with the width measured by the preceding
        /// layout pass, so later text or visibility changes do not resize the columns. For example,
        /// an AutoSize column measured at 57 pixels becomes Absolute 57. Columns with Percent or
        /// Absolute sizing are left alone.
        /// </summary>
        private static void FixatePanelColumns(TableLayoutPanel panel)
        {
            //https://stackoverflow.com/questions/53415557/stretch-last-column-in-tablelayoutpanel-to-remaining-space-based-on-its-preferr/53420684#53420684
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

        /// <summary>
        /// Detaches page and list handlers when the page reports cleanup. The sender must be the
        /// page for its own events to be removed.
        /// </summary>
        private void Page_PageCleanup(object sender, EventArgs e)
        {
            var page = sender as HwOptionsPage;
            if (page != null)
            {
                page.PageCleanup -= Page_PageCleanup;
                page.PageDeactivated -= OnPageDeactivated;
            }
            if (linksList != null)
            {
                linksList.CheckboxChanged -= OnCheckboxChanged;
            }
        }

        /// <summary>
        /// Drops the list selection when the page is deactivated, so the form no longer refers to a
        /// row.
        /// </summary>
        private void OnPageDeactivated(object sender, EventArgs e)
        {
            if (linksList != null && linksList.SelectedIndices.Count > 0)
            {
                linksList.SelectedIndices.Clear();
            }
        }

        /// <summary>
        /// Disposes every label binding so no EnabledChanged handler outlives the handle. The list
        /// is nulled so a second destruction skips this step.
        /// </summary>
        protected override void OnHandleDestroyed( EventArgs e )
        {
            if ( _labelMirror != null )
            {
                foreach ( var item in _labelMirror )
                {
                    item.Dispose();
                }
                _labelMirror.Clear();
                _labelMirror = null;
            }

            base.OnHandleDestroyed( e );
        }

        #region Options

        /// <summary>
        /// Loads the page-wide settings from the options into the top controls and then rebuilds
        /// the list. With null options, the controls are not touched, but the list refresh and
        /// recoloring still run.
        /// </summary>
        public void Init( HwOptions options )
        {
            _options = options;
            if ( _options != null )
            {
                // The read-only id set is built only the first time a read-only definition is
                // found, so later Init calls do not rebuild it.
                InitReadOnlyLinkIds(_options.ValidLinksCopy);
                try
                {
                    // Handlers are detached so setting Checked from the options does not write
                    // straight back. The finally block reattaches them even if a setter throws.
                    _ckbEnableSourceLinks.CheckedChanged -= _ckbEnableSourceLinks_CheckedChanged;
                    _ckbEnableSourceLinks.Checked = _options.Enabled;

                    _showURLOrExeCbx.CheckedChanged -= _showURLOrExeCbx_CheckedChanged;
                    _showURLOrExeCbx.Checked = _options.ShowAction;
                }
                finally
                {
                    _ckbEnableSourceLinks.CheckedChanged += _ckbEnableSourceLinks_CheckedChanged;
                    _showURLOrExeCbx.CheckedChanged += _showURLOrExeCbx_CheckedChanged;
                }

                try
                {
                    _ddAcceptActionChar.SelectedIndexChanged -= _ddSourceLinkTrigger_SelectedIndexChanged;
                    _ddAcceptActionChar.BeginUpdate();
                    _ddAcceptActionChar.Items.Clear();
                    // Items are added in enum order, so the selected index is the matching
                    // action's position. If MouseAction is the third enum value, SelectedIndex
                    // becomes 2. If no value matches, nothing is selected.
                    foreach ( HwMouseAction action in Enum.GetValues( typeof( HwMouseAction ) ) )
                    {
                        _ddAcceptActionChar.Items.Add( LinkUtilities.DescribeMouseAction( action ) );
                        if ( action == _options.MouseAction )
                        {
                            _ddAcceptActionChar.SelectedIndex = _ddAcceptActionChar.Items.Count - 1;
                        }
                    }
                }
                finally
                {
                    _ddAcceptActionChar.EndUpdate();
                    _ddAcceptActionChar.SelectedIndexChanged += _ddSourceLinkTrigger_SelectedIndexChanged;
                }
            }

            DoRefreshListView();
            // Applies fixed colors to this control and all its descendants after the list is
            // built.
            SetColors(this);
        }

        /// <summary>
        /// Recursively sets an opaque white background and an opaque black foreground on the
        /// control and every child, at every depth.
        /// </summary>
        private void SetColors( Control control )
        {
            var col1 = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            var col2 = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            control.BackColor = col1;
            control.ForeColor = col2;
            foreach( Control child in control.Controls)
            {
                SetColors( child );
            }
        }

        /// <summary>
        /// Registers a help topic for each control. Each label and its field share one topic, and
        /// the list view gets its own help item.
        /// </summary>
        public void SetHTMLHelp( VAOpsWinForms.VaOpsPage page )
        {
            page.SetHelpForControl( _ckbEnableSourceLinks, "Enable.html" );
            page.SetHelpForControl( _showURLOrExeCbx, "ShowAction.html" );
            page.AddHelpItem( new VAOpsWinForms.ListViewHelpItem( linksList, true, "List.html" ) );
            page.SetHelpForControl( _btnAddLink, "Add.html" );
            page.SetHelpForControl( _btnDelLink, "Remove.html" );
            page.SetHelpForControl( _btnCloneLink, "Duplicate.html" );
            page.SetHelpForControl( _lblName, "Name.html" );
            page.SetHelpForControl( _txtName, "Name.html" );
            page.SetHelpForControl( _lblKeywords, "Keywords.html" );
            page.SetHelpForControl( _txtKeywords, "Keywords.html" );
            page.SetHelpForControl( _lblKeywordSfx, "Suffixes.html" );
            page.SetHelpForControl( _txtKeywordSfx, "Suffixes.html" );
            page.SetHelpForControl( _lblValueType, "Value.html" );
            page.SetHelpForControl( _cboDataType, "Value.html" );
            page.SetHelpForControl( _lblBehavior, "Behavior.html" );
            page.SetHelpForControl( _cboBehavior, "Behavior.html" );
            page.SetHelpForControl( _lblUrlExe, "UrlExe.html" );
            page.SetHelpForControl( _txtUrlExe, "UrlExe.html" );
            page.SetHelpForControl( _lblArgs, "ExeArgs.html" );
            page.SetHelpForControl( _txtArgs, "ExeArgs.html" );
            page.SetHelpForControl( _lblPlugin, "Plugin.html" );
            page.SetHelpForControl( _cboPlugin, "Plugin.html" );
            page.SetHelpForControl( _btnPluginConfig, "PluginConfig.html" );
            page.SetHelpForControl( _btnPluginPaths, "PluginPaths.html" );
            page.SetHelpForControl( _ddAcceptActionChar, "OpenWith.html" );
            page.SetHelpForControl( _lblOpenWith, "OpenWith.html" );
        }

        /// <summary>
        /// Commits the form into the selected definition and refreshes the list, which also clears
        /// the selection.
        /// </summary>
        public void Apply()
        {
            CommitEdits(true);
        } 
        #endregion

        #region Link List View
        /// <summary>
        /// Virtual-mode callback that builds a row only when the list has no item yet for the
        /// index. Indexes at or past ValidLinksCount leave e.Item null. The row's Tag is the
        /// definition object that every other method reads back. Read-only rows are grayed in both
        /// the name and scope cells, and their name gets a read-only suffix.
        /// </summary>
        private void _lstLinks_RetrieveVirtualItem( object sender, RetrieveVirtualItemEventArgs e )
        {
            var lv = sender as HwListView;
            if ( e.ItemIndex < _options.ValidLinksCount )
            {
                if ( e.Item == null )
                {
                    // Four empty subitems cover the Enable, Scope and Name columns, so SubItems[1]
                    // and SubItems[MainColumn] can be written directly.
                    e.Item = new ListViewItem( new string[4] );

                    // Initial values
                    var opt = _options.GetValidLinkAt( e.ItemIndex, true );
                    e.Item.Tag = opt;
                    e.Item.ForeColor = IsReadOnlyLinkItem( opt.Id ) ? System.Drawing.SystemColors.GrayText : System.Drawing.SystemColors.WindowText;
                    e.Item.SubItems[1].Text = opt.Scope == HwLinkOptions.LinkScope.PrivateUser ? "User" : "Solution";
                    e.Item.SubItems[lv.MainColumn].Text = IsReadOnlyLinkItem(opt.Id) ? opt.Name + " (read-only definition file)" : opt.Name;
                    e.Item.SubItems[1].ForeColor = e.Item.ForeColor;
                }
            }
        }

        /// <summary>
        /// Redraw is turned off and layout suspended while the form is reloaded. The finally block
        /// always restores both.
        /// </summary>
        private void _lstLinks_SelectedIndexChanged( object sender, EventArgs e )
        {
            try
            {
                _formGrid.EnableRedraw = false;
                _formGrid.SuspendLayout();

                if ( _selectedItem != null )
                {
                    // Commits without a list refresh, because DoRefreshListView clears
                    // SelectedIndices and would wipe out the selection that raised this event.
                    CommitEdits(false);
                }

                // Enable the remove button only when not a readonly item
                _btnDelLink.Enabled = false;
                _btnCloneLink.Enabled = false;
                var item = GetSelectedItem();
                var opt = (item?.Tag) as HwLinkOptions;
                // Remove is offered only for writable definitions, while Duplicate works for any
                // selected definition.
                _btnDelLink.Enabled = opt != null && !IsReadOnlyLinkItem(opt.Id);
                _btnCloneLink.Enabled = opt != null;
                if ( opt != null )
                {
                    UpdateFields( item );
                }
            }
            finally
            {
                _formGrid.ResumeLayout();
                _formGrid.EnableRedraw = true;
            }
        }

        // Force the selection to a specific item and update all the fields.
        private void ForceSelection(HwLinkOptions opt)
        {
            _options.AddLinks(new HwLinkOptions[] { opt});
            DoRefreshListView();
            for (int i = 0; i < linksList.Items.Count; i++)
            {
                var item = linksList.Items[i];
                if (item!=null)
                {
                    if (item.Tag == opt)
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                        return;
                    }
                }
            }       
        }

        /// <summary>
        /// Commits the current form before creating the definition so the pending edits are not
        /// lost. The new definition gets a fresh id and the chosen scope, is selected, and gets
        /// keyboard focus in the name box.
        /// </summary>
        private void AddLinkItem(HwLinkOptions.LinkScope scope)
        {
            CommitEdits(true);

            // Select this new item
            var opt = new HwLinkOptions(HwLinkOptions.CreateNewId(), int.MaxValue)
            {
                Name = "new item",
                Scope = scope,
            };
            ForceSelection(opt);
            _txtName.Select();
        }

        /// <summary>
        /// Dispatches on the clicked item's Tag: a scope adds a definition of that scope, a Button
        /// performs its click, and a FileInfo opens Explorer on the file if it still exists. Items
        /// with any other Tag do nothing.
        /// </summary>
        private void HwOptionsCtrl_LinkAdd_Clicked(object sender, ToolStripItemClickedEventArgs e)
        {
            var tag = e.ClickedItem.Tag;
            if (tag is HwLinkOptions.LinkScope)
            {
                var scope = (HwLinkOptions.LinkScope)tag;
                AddLinkItem(scope);
            }
            else
            {
                var button = e.ClickedItem.Tag as Button;
                if (button != null)
                {
                    button.PerformClick();
                }
                else
                {
                    var file = e.ClickedItem.Tag as FileInfo;
                    if (file!=null && file.Exists)
                    {
                        LinkUtilities.SelectInExplorer(file.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a private user definition. The constructor detaches this handler from the Add
        /// button.
        /// </summary>
        private void _btnAddLink_Click( object sender, EventArgs e )
        {
            AddLinkItem(HwLinkOptions.LinkScope.PrivateUser);
        }

        /// <summary>
        /// The selected row is captured before CommitEdits, because that commit refreshes the list
        /// and clears the selection.
        /// </summary>
        private void _btnDelLink_Click( object sender, EventArgs e )
        {
            var item = GetSelectedItem();
            CommitEdits(true);
            if ( item != null )
            {
                var opt = item.Tag as HwLinkOptions;
                _options.RemoveLink( opt );

                // Select next item in the list or the last valid one after removal.
                var index = item.Index;
                // Keeps the selection on the same position, or moves it to the new last row. With
                // 5 links, deleting index 4 leaves 4 links, so index 3 is selected. Deleting the
                // only link gives -1, and nothing is selected.
                if (index >= _options.ValidLinksCount)
                {
                    index = _options.ValidLinksCount - 1;
                }
                DoRefreshListView(index);
                linksList.Focus();
            }
        }

        /// <summary>
        /// Commits pending edits, clones the stored definition at the selected row's index, then
        /// adds and selects the copy through ForceSelection. Nothing happens without a selection or
        /// options.
        /// </summary>
        private void _btnCloneLink_Click( object sender, EventArgs e )
        {
            var item = GetSelectedItem();
            if ( item != null && _options != null)
            {
                CommitEdits(true);
                var opt = _options.GetValidLinkAt(item.Index, true)?.Clone();
                if (opt != null)
                {
                    ForceSelection(opt);
                    linksList.Focus();
                }
            }
        }
        #endregion

        #region Dependent Controls for the Link Item
        /// <summary>
        /// Args can be edited only for Shell Execute, and only while the URL/exe box is enabled.
        /// The combo index is cast straight to the enum, so the item order must match the enum
        /// order, and a cleared combo (-1) never counts as Shell Execute.
        /// </summary>
        private void _cboBehavior_SelectedValueChanged( object sender, EventArgs e )
        {
            var behavior = (HwLinkOptions.LinkBehavior)_cboBehavior.SelectedIndex;

            _txtArgs.Enabled = _txtUrlExe.Enabled && behavior == HwLinkOptions.LinkBehavior.ShellExecute;
        }

        /// <summary>
        /// Index 0 is the entry that UpdateForeignFields treats as no plugin, so Configure does
        /// nothing there. After a successful configuration, the plugin-dependent fields are rebuilt
        /// with the current behavior selection, because the plugin's regex or URL may have changed.
        /// </summary>
        private void _btnPluginConfig_Click( object sender, EventArgs e )
        {
            if ( _cboPlugin.SelectedIndex > 0 )
            {
                try
                {
                    var item = GetSelectedItem();
                    if (item == null)
                    {
                        return;
                    }
                    var linkOptions = item.Tag as HwLinkOptions;
                    if (linkOptions == null)
                    {
                        return;
                    }
                    if ( linkOptions.ConfigurePlugin() )
                    {
                        UpdateForeignFields( -1, item );
                    }
                }
                catch ( Exception ex )
                {
                    LinkUtilities.LogException( ex, false );
                }
            }
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Display text for each behavior. The combo lists these in enum order, which CommitEdits
        /// relies on when it casts the index back. Any other value returns an empty string.
        /// </summary>
        private string GetBehaviorString(HwLinkOptions.LinkBehavior behavior)
        {
            switch (behavior)
            {
                case HwLinkOptions.LinkBehavior.OpenInExtBrowser: return "Open URL in External Browser";
                case HwLinkOptions.LinkBehavior.OpenInIntBrowser: return "Open URL in Internal Browser";
                case HwLinkOptions.LinkBehavior.ShellExecute: return "Shell Execute";
            }
            return string.Empty;
        }

        /// <summary>
        /// True only for an enabled field showing real text, not either placeholder form. When this
        /// returns false, CommitEdits takes the value from the preserved fields or the existing
        /// link instead.
        /// </summary>
        private static bool IsEnabledForProcessingLinks(Control ctrl)
        {
            return ctrl != null && ctrl.Enabled && !ctrl.Text.Equals(PluginDefinedStr) && !ctrl.Text.Equals(PluginDefinedStr + NotConfigured);
        }

        // Note: this is only called when changing between plugins in the drop down
        // or when an item in the list view is selected.
        private void UpdateForeignFields( int selectedIndex = -1, ListViewItem listViewItem=null)
        {
            // An explicit index wins, otherwise the current combo selection is used, and the
            // result is clamped to zero or more. Called from UpdateFields with a stored behavior
            // of 2, it gives 2; called from the dropdown with -1 while the combo shows nothing, it
            // gives 0.
            var behaviorIndex = Math.Max(0, selectedIndex >= 0 ? selectedIndex : _cboBehavior.SelectedIndex);
            _preservedPluginRegex = null;
            // A change of plugin keeps any saved keywords so they can be restored. Re-running for
            // the same plugin drops them.
            if (_mouseActionCurIndex != _cboPlugin.SelectedIndex)
            {
                _mouseActionCurIndex = _cboPlugin.SelectedIndex;
            }
            else
            {
                _preservedKeywords = null;
            }

            var item = listViewItem == null ? GetSelectedItem() : listViewItem;
            if (item == null)
            {
                return;
            }
            var linkOptions = item.Tag as HwLinkOptions;
            if (linkOptions == null)
            {
                return;
            }
            // The dropdown selection is written to the definition immediately, before any commit.
            linkOptions.PluginName = _cboPlugin.SelectedItem as PluginName2;

            bool isDone = false;
            // Re-enables the keyword box and restores saved keywords, with the text handler
            // detached so the restore does not clear the saved values first. The isDone flag makes
            // it run at most once per call, and setting isDone early in the regex branch turns it
            // into a no-op there.
            Action clearInProcessFlag = () =>
            {
                if (isDone)
                {
                    return;
                }
                _txtKeywords.Enabled = true;
                if (_preservedKeywords != null)
                {
                    try
                    {
                        _txtKeywords.TextChanged -= OnKeywordsTextChanged;
                        _txtKeywords.Text = _preservedKeywords;
                        HighlightConflictsInRegex();
                    }
                    finally
                    {
                        _txtKeywords.TextChanged += OnKeywordsTextChanged;
                        _preservedKeywords = null;
                    }
                }
                isDone = true;
            };
            // Restores the standard layout: three behaviors, editable URL/exe, and args enabled
            // only for Shell Execute (index 2). The link's own URL/args win if either is
            // non-blank; otherwise the preserved pair is restored. The pair is then cleared, and
            // keywords are always restored through the finally block.
            Action setStdFieldsFn = () =>
            {
                try
                {
                    // Enable and reselect HTML vs Shell behavior and URL/EXE
                    _cboBehavior.BeginUpdate();
                    _cboBehavior.Items.Clear();
                    _cboBehavior.Items.AddRange(new object[]{GetBehaviorString(HwLinkOptions.LinkBehavior.OpenInExtBrowser),
                                                                GetBehaviorString(HwLinkOptions.LinkBehavior.OpenInIntBrowser),
                                                                GetBehaviorString(HwLinkOptions.LinkBehavior.ShellExecute)});
                    _cboBehavior.SelectedIndex = behaviorIndex;
                    _cboBehavior.Enabled = true;
                    _txtUrlExe.Enabled = true;
                    _txtArgs.Enabled = behaviorIndex == 2;

                    if (!string.IsNullOrWhiteSpace(linkOptions.UrlExe) || !string.IsNullOrWhiteSpace(linkOptions.Args))
                    { 
                        _txtUrlExe.Text = _txtUrlExe.Enabled ? linkOptions.UrlExe : string.Empty;
                        _txtArgs.Text = _txtArgs.Enabled ? linkOptions.Args : string.Empty;
                    }
                    else if (_preservedUrlExeAndArgs != null)
                    {
                        _txtUrlExe.Text = _txtUrlExe.Enabled ? _preservedUrlExeAndArgs.Item1 : string.Empty;
                        _txtArgs.Text = _txtArgs.Enabled ? _preservedUrlExeAndArgs.Item2 : string.Empty;
                    }
                    _preservedUrlExeAndArgs = null;

                    _cboBehavior.EndUpdate();
                }
                finally
                {
                    clearInProcessFlag();
                }
            };

            // Decides whether Configure is enabled. The outer finally applies it on every path, so
            // a failure or an index of -1 leaves the button disabled.
            bool addSupported = false;
            try
            {
                if (_cboPlugin.SelectedIndex == 0)
                {
                    setStdFieldsFn();
                    return;
                }
                if (_cboPlugin.SelectedIndex > 0)
                {
                    try
                    {
                        var flags = linkOptions.GetPluginFlags();

                        addSupported = linkOptions.Enabled && flags.HasFlag(PluginFlags.HasConfigUI) && !linkOptions.IsPluginSettingsFileReadOnly;
                        try
                        {
                            // For regex-validating plugins, the keyword box is disabled and shows
                            // the placeholder whenever the regex is empty or can match. The user's
                            // real keywords are saved first, but only if the box was not already
                            // showing a placeholder. A regex that cannot match skips this branch,
                            // and clearInProcessFlag below restores the box.
                            if (flags.HasFlag(PluginFlags.ValidatesRegexKeys))
                            {
                                var pluginRegex = linkOptions.GetRegex();
                                if (string.IsNullOrEmpty(pluginRegex) || AstHost.TestRegexTextCanHaveAMatch(pluginRegex, linkOptions))
                                {
                                    _preservedPluginRegex = string.IsNullOrEmpty(pluginRegex) ? null : pluginRegex;

                                    if (_preservedKeywords == null && IsEnabledForProcessingLinks(_txtKeywords))
                                    {
                                        _preservedKeywords = _txtKeywords.Text;
                                    }
                                    try
                                    {
                                        _txtKeywords.TextChanged -= OnKeywordsTextChanged;
                                        _txtKeywords.Enabled = false;
                                        _txtKeywords.Text = string.IsNullOrEmpty(pluginRegex)
                                                            ? PluginDefinedStr + NotConfigured
                                                            : PluginDefinedStr;

                                        // Switches the form to the wide regex layout and hides the
                                        // suffix and value fields.
                                        UpdateKeywordRegex(false);
                                    }
                                    finally
                                    {
                                        _txtKeywords.TextChanged += OnKeywordsTextChanged;
                                        isDone = true;
                                    }
                                }
                            }

                            clearInProcessFlag();
                            // Plugins that cannot supply their own URL or exe, the built-in
                            // primary plugin, and a missing plugin instance all fall back to the
                            // standard editable fields.
                            bool isExternalExeOnlyPlugin = linkOptions.Plugin == null || PluginName2.BuiltInPrimary.Equals(linkOptions.PluginName)
                                   || (!(flags.HasFlag(PluginFlags.CanOpenUrl) || flags.HasFlag(PluginFlags.CanOpenExe)));

                            if (isExternalExeOnlyPlugin)
                            {
                                setStdFieldsFn();
                            }
                            else if (flags.HasFlag(PluginFlags.CanOpenExe))
                            {
                                // An exe-supplying plugin takes over behavior, URL/exe and args.
                                // The combo is emptied, and both boxes show the placeholder after
                                // the user's text is saved once, so that a later switch back can
                                // restore it.
                                _cboBehavior.Items.Clear();
                                _cboBehavior.SelectedIndex = -1;
                                _cboBehavior.Enabled = false;

                                if (_preservedUrlExeAndArgs == null)
                                {
                                    _preservedUrlExeAndArgs = Tuple.Create(_txtUrlExe.Text, _txtArgs.Text);
                                }
                                _txtArgs.Enabled = false;
                                _txtArgs.Text = PluginDefinedStr;
                                _txtUrlExe.Enabled = false;
                                _txtUrlExe.Text = PluginDefinedStr;
                            }
                            else if (flags.HasFlag(PluginFlags.CanOpenUrl))
                            {
                                // A URL-supplying plugin allows only the two browser behaviors. An
                                // out-of-range index is reset, so a stored Shell Execute (2)
                                // becomes External Browser (0).
                                _cboBehavior.Items.Clear();
                                _cboBehavior.Items.AddRange(new object[] { GetBehaviorString(HwLinkOptions.LinkBehavior.OpenInExtBrowser),
                                                              GetBehaviorString(HwLinkOptions.LinkBehavior.OpenInIntBrowser)});
                                if (behaviorIndex >= 2 || behaviorIndex <= -1)
                                {
                                    behaviorIndex = 0;
                                }
                                _cboBehavior.SelectedIndex = behaviorIndex;
                                _cboBehavior.Enabled = true;
                                if (_preservedUrlExeAndArgs == null)
                                {
                                    _preservedUrlExeAndArgs = Tuple.Create(_txtUrlExe.Text, _txtArgs.Text);
                                }
                                _txtArgs.Enabled = false;
                                _txtArgs.Text = string.Empty;
                                _txtUrlExe.Enabled = false;

                                try
                                {
                                    // Shows the plugin's URL read-only. If the plugin throws, the
                                    // placeholder is shown instead.
                                    _txtUrlExe.Text = linkOptions.Plugin.GetUrl(null);
                                }
                                catch
                                {
                                    _txtUrlExe.Text = PluginDefinedStr;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            LinkUtilities.LogException(ex, false);
                            setStdFieldsFn();
                        }
                        return;
                    }
                    catch(Exception ex)
                    {
                        LinkUtilities.LogException(ex, false);
                        return;
                    }
                }
            }
            finally
            {
                _btnPluginConfig.Enabled = addSupported;
            }
        }


        /// <summary>
        /// Runs when the plugin selection changes and rebuilds the dependent fields for the
        /// selected row.
        /// </summary>
        private void HwOptions_mouseActionDropdown_SelectedIndexChanged( object sender, EventArgs e )
        {
            UpdateForeignFields( -1, null );
        }


        /// <summary>
        /// Null-tolerant lookup. When no read-only definition has been seen, the set is null and
        /// every id counts as writable.
        /// </summary>
        private bool IsReadOnlyLinkItem(Guid guid)
        {
            bool result = ( _readOnlyIds != null && _readOnlyIds.Contains(guid));
            return result;
        }

        /// <summary>
        /// Scans for read-only definitions only while no set exists. Once one is found, the set is
        /// frozen for the control's lifetime. If none is found, the set stays null, and the next
        /// call scans again.
        /// </summary>
        private void InitReadOnlyLinkIds(IEnumerable<HwLinkOptions> enumerable)
        {
            if (enumerable == null)
            {
                return;
            }

            if (_readOnlyIds != null)
            {
                return;
            }
            foreach (var i in enumerable)
            {
                if (i.ReadOnly)
                {
                    if (_readOnlyIds == null)
                    {
                        _readOnlyIds = new HashSet<Guid>();
                    }
                    _readOnlyIds.Add(i.Id);
                }
            }
        }


        /// <summary>
        /// Returns the first selected row, or null when nothing is selected. Any exception from the
        /// list is swallowed and also yields null.
        /// </summary>
        internal ListViewItem GetSelectedItem()
        {
            ListViewItem item = null;
            try
            {
                if (linksList.SelectedIndices.Count > 0)
                {
                    item = linksList.Items[linksList.SelectedIndices[0]];
                }
            }
            catch { /*noop*/ }
            return item;
        }

        /// <summary>
        /// Loads a definition into the form. _selectedItem is set first so the next commit targets
        /// this row, and the preserved URL pair is cleared so values from the previous row cannot
        /// leak in. The plugin list is reloaded only if its size changed, the plugin is selected
        /// without firing its handler, and UpdateForeignFields then applies the stored behavior.
        /// Editing is enabled last, unless the definition is read-only.
        /// </summary>
        private void UpdateFields(ListViewItem item)
        {
            _selectedItem = item;
            _preservedUrlExeAndArgs = null;

            var opt = item.Tag as HwLinkOptions;
            if (opt != null)
            {
                _txtKeywords.Text = opt.Keywords;
                _txtKeywordSfx.Text = opt.KeywordSfx;
                _txtName.Text = opt.Name;

                // Clearing the behavior first keeps its change handler from disabling args while
                // the new URL and args are being set.
                _cboBehavior.SelectedIndex = -1;
                _txtUrlExe.Text = opt.UrlExe;
                _txtArgs.Text = opt.Args;
                _cboDataType.SelectedIndex = (int)opt.ValueType;
                AttemptDropDownRepopulate(false);
                EnableAndSetPluginList(false, opt.PluginName);
                UpdateForeignFields((int)opt.Behavior, item);
                OtherFieldEditsEnabled(!IsReadOnlyLinkItem(opt.Id), true);
            }
        }

        /// <summary>
        /// Writes the form back into the edited definition, then disables and clears the form.
        /// Read-only definitions skip the writing but still go through the clearing. Passing true
        /// also rebuilds the list, which clears the selection.
        /// </summary>
        internal void CommitEdits(bool forceSelectionReset = true)
        {
            if (_selectedItem == null)
            {
                return;
            }

            var item = _selectedItem;
            // Cleared before writing, so a re-entrant call from an event raised during the commit
            // returns at once.
            _selectedItem = null;

            // Flush
            var opt = item.Tag as HwLinkOptions;
            if (opt != null)
            {
                // Cannot update read-only items
                if (!IsReadOnlyLinkItem(opt.Id))
                {
                    // FindExistingLink runs only if some field has to fall back to the stored
                    // definition.
                    var original = new Lazy<HwLinkOptions>(() => opt.FindExistingLink());
                    opt.Enabled = linksList.IsItemChecked(item, 0);

                    // Keyword sources in order of precedence: the saved user text, then the
                    // editable box, then the existing link's keywords, then an empty string.
                    if (_preservedKeywords != null)
                    {
                        opt.Keywords = _preservedKeywords;
                    }
                    else if (IsEnabledForProcessingLinks(_txtKeywords))
                    {
                        opt.Keywords = _txtKeywords.Text;
                    }
                    else
                    {
                        opt.Keywords = original.Value?.Keywords ?? string.Empty; 
                    }

                    if (IsEnabledForProcessingLinks(_txtKeywordSfx))
                    {
                        opt.KeywordSfx = _txtKeywordSfx.Text.Trim();
                    }
                    else
                    {
                        opt.KeywordSfx = original.Value?.KeywordSfx ?? string.Empty;
                    }

                    // Always overwritten, so a definition whose plugin no longer reports a regex
                    // ends up with null.
                    opt.PluginRegex = _preservedPluginRegex;

                    // While plugin placeholders are shown, the saved pair is written, trimmed, in
                    // place of the placeholder text.
                    if (_preservedUrlExeAndArgs != null)
                    {
                        opt.UrlExe = _preservedUrlExeAndArgs.Item1.Trim();
                        opt.Args = _preservedUrlExeAndArgs.Item2.Trim();
                    }
                    else
                    {
                        if (IsEnabledForProcessingLinks(_txtUrlExe))
                        {
                            opt.UrlExe = _txtUrlExe.Text.Trim();
                        }
                        else
                        {
                            opt.UrlExe = original.Value?.UrlExe ?? string.Empty;
                        }

                        if (IsEnabledForProcessingLinks(_txtArgs))
                        {
                            opt.Args = _txtArgs.Text.Trim();
                        }
                        else
                        {
                            opt.Args = original.Value?.Args ?? string.Empty;
                        }
                    }

                    opt.Name = _txtName.Text.Trim();
                    // A cleared behavior combo, as with exe-supplying plugins, stores -1 cast to
                    // the enum.
                    opt.Behavior = (HwLinkOptions.LinkBehavior)_cboBehavior.SelectedIndex;
                    opt.ValueType = (HwLinkOptions.DataValueType)_cboDataType.SelectedIndex;
                    opt.PluginName = _cboPlugin.SelectedItem as PluginName2 ?? PluginName2.Empty;

                    // Fix-ups
                    if (opt.Name.Length == 0)
                    {
                        // A name that is empty after trimming is replaced with "(name)", so no row
                        // shows a blank name.
                        opt.Name = "(name)";
                    }
                }
                // Passing false for read-only makes OtherFieldEditsEnabled clear every field.
                OtherFieldEditsEnabled(false, false);
                _btnPluginConfig.Enabled = false;

                // Clear  selection
                if (forceSelectionReset)
                {
                    DoRefreshListView();
                }
            }
        }

        /// <summary>
        /// Reloads the plugin list only when forced or when the number of loaded plugins differs
        /// from the combo's item count. A list with the same count but different contents is kept
        /// as it is. Returns whether a reload happened.
        /// </summary>
        bool AttemptDropDownRepopulate(bool reset = false)
        {
            var loadedRecords = PluginName2.GetAll(true);
            if (reset || _cboPlugin.Items.Count != loadedRecords.Length)
            {
                _cboPlugin.BeginUpdate();
                _cboPlugin.Items.Clear();
                _cboPlugin.Items.AddRange(loadedRecords);
                _cboPlugin.EndUpdate();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the given plugin in the plugin drop down.
        /// </summary>
        /// <param name="forceSelect">Force plugin selection.</param>
        /// <param name="pluginRec">The exact plugin to be selected or defaulted to link item's plugin record then falls back to <see cref="PluginName2.Empty"/> if not specified.</param>
        void EnableAndSetPluginList(bool forceSelect, PluginName2 pluginRec = null)
        {
            // Without an explicit plugin, the selected definition's plugin is used, falling back
            // to the empty plugin. If nothing is selected, it stays null.
            if (pluginRec == null)
            {
                var linkItem = GetSelectedItem()?.Tag as HwLinkOptions;
                if (linkItem != null)
                {
                    pluginRec = linkItem?.PluginName;
                    if(pluginRec == null)
                    {
                        pluginRec = PluginName2.Empty;
                    }
                }   
            }

            // A missing or unknown plugin maps to index 0. When forceSelect is false, the change
            // handler is suppressed and _mouseActionCurIndex is synced, so the next
            // UpdateForeignFields call sees the same plugin.
            int index = Math.Max( 0, GetPluginIndex( pluginRec ) );
            if ( index < _cboPlugin.Items.Count )
            {
                if ( forceSelect )
                {
                    _cboPlugin.SelectedIndex = index;
                }
                else
                {
                    try
                    {
                        _cboPlugin.SelectedValueChanged -= HwOptions_mouseActionDropdown_SelectedIndexChanged;
                        _cboPlugin.SelectedIndex = index;
                        _mouseActionCurIndex = index;
                    }
                    finally
                    {
                        _cboPlugin.SelectedValueChanged += HwOptions_mouseActionDropdown_SelectedIndexChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Linear search using PluginName2.Equals. Returns -1 for null or for a plugin not in the
        /// combo.
        /// </summary>
        int GetPluginIndex( PluginName2 plugin )
        {
            if ( plugin != null )
            {
                for ( int i = 0; i < _cboPlugin.Items.Count; i++ )
                {
                    var loadedRecord = _cboPlugin.Items[i] as PluginName2;
                    if (loadedRecord != null && loadedRecord.Equals(plugin))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Enables or disables the form fields with the three change handlers detached, so
        /// programmatic changes do not write into the definition. The finally block reattaches them
        /// even if a step throws.
        /// </summary>
        void OtherFieldEditsEnabled( bool enabled, bool isReadOnly )
        {
            // Do not allow field modifications for read-only items
            try
            {
                _txtName.TextChanged -= OnNameChanged;
                _txtKeywords.TextChanged -= OnKeywordsTextChanged;
                _cboPlugin.SelectedValueChanged -= HwOptions_mouseActionDropdown_SelectedIndexChanged;

                // While the keyword box shows the placeholder and user keywords are saved, it
                // stays disabled even when the form is being enabled.
                var refresh = _txtKeywords.Text != null && _txtKeywords.Text.StartsWith(PluginDefinedStr) && _preservedKeywords != null;
                _txtKeywords.Enabled = !refresh & enabled;
                _txtKeywordSfx.Enabled = enabled;
                _txtName.Enabled = enabled;
                if (!enabled)
                {
                    _txtUrlExe.Enabled = false;
                    _txtArgs.Enabled = false;
                }
                _cboBehavior.Enabled = _cboBehavior.SelectedIndex >= 0 & enabled;
                _cboDataType.Enabled = enabled;
                // Writable definitions get a reloaded plugin list, enabled only if it has items.
                // Read-only definitions keep the list but cannot change it. When the feature is
                // disabled, or when clearing the form, the list is emptied.
                if (enabled && _options.Enabled)
                {
                    AttemptDropDownRepopulate();
                    _cboPlugin.Enabled = _cboPlugin.Items.Count > 0;
                }
                else if (isReadOnly && _options.Enabled)
                {
                    _cboPlugin.Enabled = false;
                }
                else
                {
                    _cboPlugin.Items.Clear();
                    _cboPlugin.Enabled = false;
                }

                if (!enabled)
                {
                    // A form left in regex layout is returned to the keyword layout before it is
                    // cleared.
                    if (_lblKeywords.Text != "&Keywords")
                    {
                        UpdateKeywordRegex(true);
                    }
                    // Read-only definitions keep their values visible while the feature is
                    // enabled. In every other case, the fields are blanked.
                    if (!isReadOnly || !_options.Enabled)
                    {
                        _txtKeywords.Text = "";
                        _txtKeywordSfx.Text = "";
                        _txtName.Text = "";
                        _txtUrlExe.Text = "";
                        _txtArgs.Text = "";
                        _cboBehavior.SelectedIndex = -1;
                        _cboDataType.SelectedIndex = -1;
                        _cboPlugin.SelectedIndex = -1;
                    }
                }
            }
            finally
            {
                _txtName.TextChanged += OnNameChanged;
                _txtKeywords.TextChanged += OnKeywordsTextChanged;
                _cboPlugin.SelectedValueChanged += HwOptions_mouseActionDropdown_SelectedIndexChanged;
            }
        }

        /// <summary>
        /// Rebuilds the virtual list from the options and clears the selection. If the index is in
        /// range, it reselects that row and scrolls it into view. When the feature is disabled, the
        /// list is emptied and every add, remove and duplicate button is turned off.
        /// </summary>
        void DoRefreshListView( int selectedItem = -1 )
        {
            if ( _options.Enabled )
            {
                InitReadOnlyLinkIds(_options.ValidLinksCopy);
                _btnAddLink.Enabled = true;

                linksList.Enabled = true;
                // Setting VirtualListSize makes the list request rows through
                // _lstLinks_RetrieveVirtualItem as they are needed.
                linksList.VirtualListSize = _options.ValidLinksCount;
                linksList.SelectedIndices.Clear();

                #region Restore selection
                if (selectedItem >= 0 && selectedItem < linksList.Items.Count)
                {
                    linksList.SelectedIndices.Add(selectedItem);
                    // Use this instead of Focus() so pressing another tab brings up the source link items
                    linksList.Items[selectedItem].Focused = true;
                    // Make sure it's visible
                    linksList.EnsureVisible(selectedItem);
                } 
                #endregion
                // Handle this separately to avoid extraneous calls or overrides in _LstLinks_Retrieve
                linksList.UpdateCheckBoxes(false, cb =>
                {
                    // Column 0 checkboxes are synced from each definition's Enabled value. Rows
                    // without a definition Tag are left alone.
                    var opt = cb.Item.Tag as HwLinkOptions;
                    if (opt != null && cb.Column == 0)
                    {
                        cb.Checked = opt.Enabled;
                    }
                });
            }
            else
            {
                linksList.Enabled = false;
                linksList.VirtualListSize = 0;
                linksList.SelectedIndices.Clear();

                _btnAddLink.Enabled = false;
                _btnDelLink.Enabled = false;
                _btnCloneLink.Enabled = false;
            }
            linksList.Refresh();
        }

        /// <summary>
        /// Switches between the keyword layout, where keywords span one column beside the suffix
        /// and value fields, and the regex layout, where keywords span five columns over the hidden
        /// fields. It acts only when the suffix label's visibility differs from the request, so
        /// repeated calls do nothing.
        /// </summary>
        void UpdateKeywordRegex( bool enable )
        {
            if ( _lblKeywordSfx.Visible != enable )
            {
                _formGrid.SuspendLayout();
                // Adjust the panel layout
                if ( !enable )
                {
                    _formGrid.SetColumnSpan( _txtKeywords, 5 );
                    _lblKeywords.Text = "Re&gex";
                }
                else
                {
                    _formGrid.SetColumnSpan( _txtKeywords, 1 );
                    _lblKeywords.Text = "&Keywords";
                }
                _lblKeywordSfx.Visible = enable;
                _txtKeywordSfx.Visible = enable;
                _lblValueType.Visible = enable;
                _cboDataType.Visible = enable;
                _formGrid.ResumeLayout(true);
            }
        }

        /// <summary>
        /// A non-null conflict report switches to the regex layout. The label turns red when the
        /// report cannot produce a match; otherwise it uses the normal text color. A null report
        /// restores the keyword layout and the normal color.
        /// </summary>
        private void HighlightConflictsInRegex()
        {
            // Highlight colors in the label if there are regex errors
            var errors = AstHost.ReportRegexConflicts(_txtKeywords.Text);
            if (errors != null)
            {
                UpdateKeywordRegex(false);
                _lblKeywords.ForeColor =
                    AstHost.TestRegexTextCanHaveAMatch(errors, null)
                    ? System.Drawing.SystemColors.ControlText
                    : System.Drawing.Color.Red;
            }
            else
            {
                UpdateKeywordRegex(true);
                _lblKeywords.ForeColor = System.Drawing.SystemColors.ControlText;
            }
        }

        /// <summary>
        /// Typing in the keyword box drops any saved keywords and plugin regex, so the typed text
        /// is what gets committed, and the conflict check runs on it.
        /// </summary>
        private void OnKeywordsTextChanged(object sender, EventArgs e)
        {
            _preservedKeywords = null;
            _preservedPluginRegex = null;
            HighlightConflictsInRegex();
        }

        /// <summary>
        /// Applies an edit to the selected definition and redraws only that row. Without a
        /// selection or a definition Tag, nothing happens, and a null action still triggers the
        /// redraw.
        /// </summary>
        void InvokeLinkOption(Action<ListViewItem, HwLinkOptions> op)
        {
            var item = GetSelectedItem();
            if (item != null)
            {
                var opt = item.Tag as HwLinkOptions;
                if (opt != null)
                {
                    if (op != null)
                    {
                        op.Invoke(item, opt);
                    }
                    linksList.RedrawItems(item.Index, item.Index, false);
                }
            }
        }

        /// <summary>
        /// Updates the definition's name on every keystroke so the list shows it live. Trimming and
        /// the empty-name fix happen only at commit.
        /// </summary>
        private void OnNameChanged(object sender, EventArgs e)
        {
            InvokeLinkOption(new Action<ListViewItem, HwLinkOptions>((lv, opt)=> { opt.Name = _txtName.Text; }));
        }
        #endregion

        #region Plugins
        /// <summary>
        /// Edits the pending plugin paths, starting from any earlier pending edit or else the
        /// current paths. The result is stored only when the dialog returns OK.
        /// </summary>
        private void _btnPluginPaths_Click(object sender, EventArgs e)
        {
            using (var dlg = new PluginPathsDialog())
            {
                dlg.Paths = _options.NewPluginPaths ?? LinkUtilities.PluginPaths();
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _options.NewPluginPaths = dlg.Paths;
                }
            }
        }
        #endregion

        #region Handlers for Bookkeeping

        /// <summary>
        /// Writes the enable flag into the options. Disabling with a row in the form commits it,
        /// and that commit refreshes the list in its disabled state. Otherwise, the list is
        /// refreshed directly.
        /// </summary>
        private void _ckbEnableSourceLinks_CheckedChanged( object sender, EventArgs e )
        {
            if ( _options != null )
            {
                _options.Enabled = _ckbEnableSourceLinks.Checked;
                if (!_options.Enabled && _selectedItem!=null)
                {
                    CommitEdits(true);
                    return;
                }
                DoRefreshListView();
            }
        }

        /// <summary>
        /// Maps the chosen description back to its enum value by comparing against each
        /// description. If no description matches, the stored mouse action is unchanged.
        /// </summary>
        private void _ddSourceLinkTrigger_SelectedIndexChanged( object sender, EventArgs e )
        {
            string item = _ddAcceptActionChar.SelectedItem as string;
            foreach ( HwMouseAction action in Enum.GetValues( typeof( HwMouseAction ) ) )
            {
                if ( string.Equals( LinkUtilities.DescribeMouseAction( action ), item ) )
                {
                    _options.MouseAction = action;
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the show-action flag unless no options have been given.
        /// </summary>
        private void _showURLOrExeCbx_CheckedChanged( object sender, EventArgs e )
        {
            if ( _options != null )
            {
                _options.ShowAction = _showURLOrExeCbx.Checked;
            }
        }

        #endregion

        #region Clean-up
        /// <summary>
        /// Disposes designer components such as the two context menus before the base disposal.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }

            base.Dispose( disposing );
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Builds the designer layout. The constructor later overrides several values set here: the
        /// keyword label text, the Add button's Click handler, the list's main column (0 to 2) and
        /// its scrollbars (Both to Vertical). The form grid's columns 2 to 5 use the default
        /// AutoSize style, which FixatePanelColumns converts to fixed widths.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._lblOpenWith = new System.Windows.Forms.Label();
            this._lblKeywords = new System.Windows.Forms.Label();
            this._lblName = new System.Windows.Forms.Label();
            this._lblKeywordSfx = new System.Windows.Forms.Label();
            this._lblValueType = new System.Windows.Forms.Label();
            this._lblUrlExe = new System.Windows.Forms.Label();
            this._lblArgs = new System.Windows.Forms.Label();
            this._lblBehavior = new System.Windows.Forms.Label();
            this._lblPlugin = new System.Windows.Forms.Label();
            this._txtKeywords = new System.Windows.Forms.TextBox();
            this._txtName = new System.Windows.Forms.TextBox();
            this._txtUrlExe = new System.Windows.Forms.TextBox();
            this._txtArgs = new System.Windows.Forms.TextBox();
            this._txtKeywordSfx = new System.Windows.Forms.TextBox();
            this._btnAddLink = new HwSplitButton();
            this._addLinkMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._addNormal = new System.Windows.Forms.ToolStripMenuItem();
            this._addForSolution = new System.Windows.Forms.ToolStripMenuItem();
            this._btnDelLink = new System.Windows.Forms.Button();
            this._btnCloneLink = new System.Windows.Forms.Button();
            this._cboDataType = new AutoWidthComboBox();
            this._cboBehavior = new AutoWidthComboBox();
            this._cboPlugin = new AutoWidthComboBox();
            this._btnPluginConfig = new System.Windows.Forms.Button();
            this._ckbEnableSourceLinks = new System.Windows.Forms.CheckBox();
            this._formGrid = new LinkSettingsPanel();
            this._btnPluginPaths = new System.Windows.Forms.Button();
            this._ddAcceptActionChar = new System.Windows.Forms.ComboBox();
            this._topGrid = new System.Windows.Forms.TableLayoutPanel();
            this._showURLOrExeCbx = new System.Windows.Forms.CheckBox();
            this.linksList = new HwListView();
            this._colEnable = new System.Windows.Forms.ColumnHeader();
            this._colScope = new System.Windows.Forms.ColumnHeader();
            this._colName = new System.Windows.Forms.ColumnHeader();
            this._linksContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._addLinkMenu.SuspendLayout();
            this._formGrid.SuspendLayout();
            this._topGrid.SuspendLayout();
            this.SuspendLayout();
            // 
            // _lblOpenWith
            // 
            this._lblOpenWith.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._lblOpenWith.AutoSize = true;
            this._lblOpenWith.Location = new System.Drawing.Point(190, 6);
            this._lblOpenWith.Margin = new System.Windows.Forms.Padding(0);
            this._lblOpenWith.Name = "_lblOpenWith";
            this._lblOpenWith.Size = new System.Drawing.Size(71, 17);
            this._lblOpenWith.TabIndex = 6;
            this._lblOpenWith.Text = "Open &with";
            // 
            // _lblKeywords
            // 
            this._lblKeywords.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblKeywords.AutoSize = true;
            this._lblKeywords.Enabled = false;
            this._lblKeywords.Location = new System.Drawing.Point(0, 81);
            this._lblKeywords.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblKeywords.Name = "lblKeywords";
            this._lblKeywords.Size = new System.Drawing.Size(64, 17);
            this._lblKeywords.TabIndex = 6;
            this._lblKeywords.Text = "(in code)";
            // 
            // _lblName
            // 
            this._lblName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblName.AutoSize = true;
            this._lblName.Enabled = false;
            this._lblName.Location = new System.Drawing.Point(0, 9);
            this._lblName.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblName.Name = "lblName";
            this._lblName.Size = new System.Drawing.Size(45, 17);
            this._lblName.TabIndex = 0;
            this._lblName.Text = "&Name";
            // 
            // _lblKeywordSfx
            // 
            this._lblKeywordSfx.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._lblKeywordSfx.AutoSize = true;
            this._lblKeywordSfx.Enabled = false;
            this._lblKeywordSfx.Location = new System.Drawing.Point(165, 81);
            this._lblKeywordSfx.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblKeywordSfx.Name = "lblKeywordSfx";
            this._lblKeywordSfx.Size = new System.Drawing.Size(57, 17);
            this._lblKeywordSfx.TabIndex = 8;
            this._lblKeywordSfx.Text = "&Suffixes";
            // 
            // _lblValueType
            // 
            this._lblValueType.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._lblValueType.AutoSize = true;
            this._lblValueType.Enabled = false;
            this._lblValueType.Location = new System.Drawing.Point(324, 81);
            this._lblValueType.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblValueType.Name = "lblValueType";
            this._lblValueType.Size = new System.Drawing.Size(44, 17);
            this._lblValueType.TabIndex = 10;
            this._lblValueType.Text = "&Value";
            // 
            // _lblUrlExe
            // 
            this._lblUrlExe.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblUrlExe.AutoSize = true;
            this._lblUrlExe.Enabled = false;
            this._lblUrlExe.Location = new System.Drawing.Point(0, 153);
            this._lblUrlExe.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblUrlExe.Name = "lblUrlExe";
            this._lblUrlExe.Size = new System.Drawing.Size(71, 17);
            this._lblUrlExe.TabIndex = 14;
            this._lblUrlExe.Text = "&URL / Exe";
            // 
            // _lblArgs
            // 
            this._lblArgs.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblArgs.AutoSize = true;
            this._lblArgs.Enabled = false;
            this._lblArgs.Location = new System.Drawing.Point(0, 192);
            this._lblArgs.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblArgs.Name = "lblArgs";
            this._lblArgs.Size = new System.Drawing.Size(64, 17);
            this._lblArgs.TabIndex = 16;
            this._lblArgs.Text = "E&xe Args";
            // 
            // _lblBehavior
            // 
            this._lblBehavior.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblBehavior.AutoSize = true;
            this._lblBehavior.Enabled = false;
            this._lblBehavior.Location = new System.Drawing.Point(0, 117);
            this._lblBehavior.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblBehavior.Name = "lblBehavior";
            this._lblBehavior.Size = new System.Drawing.Size(64, 17);
            this._lblBehavior.TabIndex = 12;
            this._lblBehavior.Text = "&Behavior";
            // 
            // _lblPlugin
            // 
            this._lblPlugin.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._lblPlugin.AutoSize = true;
            this._lblPlugin.Enabled = false;
            this._lblPlugin.Location = new System.Drawing.Point(0, 45);
            this._lblPlugin.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._lblPlugin.Name = "lblPlugin";
            this._lblPlugin.Size = new System.Drawing.Size(52, 17);
            this._lblPlugin.TabIndex = 2;
            this._lblPlugin.Text = "&Plug-in";
            // 
            // _txtKeywords
            // 
            this._txtKeywords.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._txtKeywords.Enabled = false;
            this._txtKeywords.Location = new System.Drawing.Point(78, 79);
            this._txtKeywords.Margin = new System.Windows.Forms.Padding(0);
            this._txtKeywords.Name = "_txtKeywords";
            this._txtKeywords.Size = new System.Drawing.Size(87, 22);
            this._txtKeywords.TabIndex = 7;
            this._txtKeywords.TextChanged += new System.EventHandler(this.OnKeywordsTextChanged);
            // 
            // _txtName
            // 
            this._txtName.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._txtName, 5);
            this._txtName.Enabled = false;
            this._txtName.Location = new System.Drawing.Point(78, 7);
            this._txtName.Margin = new System.Windows.Forms.Padding(0);
            this._txtName.Name = "_txtName";
            this._txtName.Size = new System.Drawing.Size(444, 22);
            this._txtName.TabIndex = 1;
            this._txtName.TextChanged += new System.EventHandler(this.OnNameChanged);
            // 
            // _txtUrlExe
            // 
            this._txtUrlExe.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._txtUrlExe, 5);
            this._txtUrlExe.Enabled = false;
            this._txtUrlExe.Location = new System.Drawing.Point(78, 151);
            this._txtUrlExe.Margin = new System.Windows.Forms.Padding(0);
            this._txtUrlExe.Name = "_txtUrlExe";
            this._txtUrlExe.Size = new System.Drawing.Size(444, 22);
            this._txtUrlExe.TabIndex = 15;
            // 
            // _txtArgs
            // 
            this._txtArgs.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._txtArgs, 5);
            this._txtArgs.Enabled = false;
            this._txtArgs.Location = new System.Drawing.Point(78, 190);
            this._txtArgs.Margin = new System.Windows.Forms.Padding(0);
            this._txtArgs.Name = "_txtArgs";
            this._txtArgs.Size = new System.Drawing.Size(444, 22);
            this._txtArgs.TabIndex = 17;
            // 
            // _txtKeywordSfx
            // 
            this._txtKeywordSfx.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._txtKeywordSfx.Enabled = false;
            this._txtKeywordSfx.Location = new System.Drawing.Point(225, 79);
            this._txtKeywordSfx.Margin = new System.Windows.Forms.Padding(0);
            this._txtKeywordSfx.Name = "_txtKeywordSfx";
            this._txtKeywordSfx.Size = new System.Drawing.Size(99, 22);
            this._txtKeywordSfx.TabIndex = 9;
            // 
            // _btnAddLink
            // 
            this._btnAddLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._btnAddLink.Location = new System.Drawing.Point(0, 185);
            this._btnAddLink.Menu = this._addLinkMenu;
            this._btnAddLink.Name = "_btnAddLink";
            this._btnAddLink.Size = new System.Drawing.Size(98, 30);
            this._btnAddLink.TabIndex = 2;
            this._btnAddLink.Text = "&Add";
            this._btnAddLink.UseVisualStyleBackColor = true;
            this._btnAddLink.Click += new System.EventHandler(this._btnAddLink_Click);
            // 
            // _addLinkMenu
            // 
            this._addLinkMenu.ImageScalingSize = new System.Drawing.Size(20, 20);
            this._addLinkMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addNormal,
            this._addForSolution});
            this._addLinkMenu.Name = "addLinkMenu";
            this._addLinkMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this._addLinkMenu.ShowImageMargin = false;
            this._addLinkMenu.Size = new System.Drawing.Size(229, 52);
            // 
            // _addNormal
            // 
            this._addNormal.Name = "addNormal";
            this._addNormal.Size = new System.Drawing.Size(228, 24);
            this._addNormal.Text = "&Private user definition";
            // 
            // _addForSolution
            // 
            this._addForSolution.Name = "addForSolution";
            this._addForSolution.Size = new System.Drawing.Size(228, 24);
            this._addForSolution.Text = "&Shared solution definition ";
            // 
            // _btnDelLink
            // 
            this._btnDelLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._btnDelLink.Enabled = false;
            this._btnDelLink.Location = new System.Drawing.Point(208, 185);
            this._btnDelLink.Name = "_btnDelLink";
            this._btnDelLink.Size = new System.Drawing.Size(98, 30);
            this._btnDelLink.TabIndex = 3;
            this._btnDelLink.Text = "&Remove";
            this._btnDelLink.UseVisualStyleBackColor = true;
            this._btnDelLink.Click += new System.EventHandler(this._btnDelLink_Click);
            // 
            // _btnCloneLink
            // 
            this._btnCloneLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._btnCloneLink.Enabled = false;
            this._btnCloneLink.Location = new System.Drawing.Point(104, 185);
            this._btnCloneLink.Name = "_btnCloneLink";
            this._btnCloneLink.Size = new System.Drawing.Size(98, 30);
            this._btnCloneLink.TabIndex = 3;
            this._btnCloneLink.Text = "&Duplicate";
            this._btnCloneLink.UseVisualStyleBackColor = true;
            this._btnCloneLink.Click += new System.EventHandler(this._btnCloneLink_Click);
            // 
            // _cboDataType
            // 
            this._cboDataType.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._cboDataType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboDataType.Enabled = false;
            this._cboDataType.FormattingEnabled = true;
            this._cboDataType.Items.AddRange(new object[] {
            "Number",
            "String"});
            this._cboDataType.Location = new System.Drawing.Point(371, 77);
            this._cboDataType.Margin = new System.Windows.Forms.Padding(0);
            this._cboDataType.Name = "_cboDataType";
            this._cboDataType.Size = new System.Drawing.Size(151, 24);
            this._cboDataType.TabIndex = 11;
            // 
            // _cboBehavior
            // 
            this._cboBehavior.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._cboBehavior, 5);
            this._cboBehavior.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboBehavior.Enabled = false;
            this._cboBehavior.FormattingEnabled = true;
            this._cboBehavior.Items.AddRange(new object[] {
            "Open URL in External Browser",
            "Open URL in Internal Browser",
            "Shell Execute"});
            this._cboBehavior.Location = new System.Drawing.Point(78, 113);
            this._cboBehavior.Margin = new System.Windows.Forms.Padding(0);
            this._cboBehavior.Name = "_cboBehavior";
            this._cboBehavior.Size = new System.Drawing.Size(444, 24);
            this._cboBehavior.TabIndex = 13;
            this._cboBehavior.SelectedValueChanged += new System.EventHandler(this._cboBehavior_SelectedValueChanged);
            // 
            // _cboPlugin
            // 
            this._cboPlugin.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._cboPlugin, 2);
            this._cboPlugin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboPlugin.Enabled = false;
            this._cboPlugin.FormattingEnabled = true;
            this._cboPlugin.Items.AddRange(new object[] {
            "None"});
            this._cboPlugin.Location = new System.Drawing.Point(78, 41);
            this._cboPlugin.Margin = new System.Windows.Forms.Padding(0, 0, 7, 0);
            this._cboPlugin.Name = "_cboPlugin";
            this._cboPlugin.Size = new System.Drawing.Size(140, 24);
            this._cboPlugin.TabIndex = 3;
            this._cboPlugin.SelectedValueChanged += new System.EventHandler(this.HwOptions_mouseActionDropdown_SelectedIndexChanged);
            // 
            // _btnPluginConfig
            // 
            this._btnPluginConfig.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._btnPluginConfig.Enabled = false;
            this._btnPluginConfig.Location = new System.Drawing.Point(226, 39);
            this._btnPluginConfig.Margin = new System.Windows.Forms.Padding(0);
            this._btnPluginConfig.Name = "_btnPluginConfig";
            this._btnPluginConfig.Size = new System.Drawing.Size(98, 30);
            this._btnPluginConfig.TabIndex = 4;
            this._btnPluginConfig.Text = "&Configure";
            this._btnPluginConfig.UseVisualStyleBackColor = true;
            this._btnPluginConfig.Click += new System.EventHandler(this._btnPluginConfig_Click);
            // 
            // _ckbEnableSourceLinks
            // 
            this._ckbEnableSourceLinks.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._ckbEnableSourceLinks.AutoSize = true;
            this._ckbEnableSourceLinks.Location = new System.Drawing.Point(0, 4);
            this._ckbEnableSourceLinks.Margin = new System.Windows.Forms.Padding(0);
            this._ckbEnableSourceLinks.Name = "_cbEnable";
            this._ckbEnableSourceLinks.Size = new System.Drawing.Size(160, 21);
            this._ckbEnableSourceLinks.TabIndex = 0;
            this._ckbEnableSourceLinks.Text = "&Enable Source Links";
            this._ckbEnableSourceLinks.UseVisualStyleBackColor = true;
            this._ckbEnableSourceLinks.CheckedChanged += new System.EventHandler(this._ckbEnableSourceLinks_CheckedChanged);
            // 
            // _formGrid
            // 
            this._formGrid.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.ColumnCount = 6;
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 78F));
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._formGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._formGrid.Controls.Add(this._lblName, 0, 0);
            this._formGrid.Controls.Add(this._txtName, 1, 0);
            this._formGrid.Controls.Add(this._lblPlugin, 0, 1);
            this._formGrid.Controls.Add(this._cboPlugin, 1, 1);
            this._formGrid.Controls.Add(this._btnPluginConfig, 3, 1);
            this._formGrid.Controls.Add(this._btnPluginPaths, 4, 1);
            this._formGrid.Controls.Add(this._lblKeywords, 0, 2);
            this._formGrid.Controls.Add(this._txtKeywords, 1, 2);
            this._formGrid.Controls.Add(this._lblKeywordSfx, 2, 2);
            this._formGrid.Controls.Add(this._txtKeywordSfx, 3, 2);
            this._formGrid.Controls.Add(this._lblValueType, 4, 2);
            this._formGrid.Controls.Add(this._cboDataType, 5, 2);
            this._formGrid.Controls.Add(this._lblBehavior, 0, 3);
            this._formGrid.Controls.Add(this._cboBehavior, 1, 3);
            this._formGrid.Controls.Add(this._lblUrlExe, 0, 4);
            this._formGrid.Controls.Add(this._txtUrlExe, 1, 4);
            this._formGrid.Controls.Add(this._lblArgs, 0, 5);
            this._formGrid.Controls.Add(this._txtArgs, 1, 5);
            this._formGrid.Location = new System.Drawing.Point(0, 219);
            this._formGrid.Margin = new System.Windows.Forms.Padding(0);
            this._formGrid.Name = "formGrid";
            this._formGrid.RowCount = 6;
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this._formGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this._formGrid.Size = new System.Drawing.Size(522, 222);
            this._formGrid.TabIndex = 4;
            // 
            // _btnPluginPaths
            // 
            this._btnPluginPaths.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._formGrid.SetColumnSpan(this._btnPluginPaths, 2);
            this._btnPluginPaths.Location = new System.Drawing.Point(336, 39);
            this._btnPluginPaths.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this._btnPluginPaths.Name = "_btnPluginPaths";
            this._btnPluginPaths.Size = new System.Drawing.Size(186, 30);
            this._btnPluginPaths.TabIndex = 5;
            this._btnPluginPaths.Text = "Direct&ories...";
            this._btnPluginPaths.UseVisualStyleBackColor = true;
            this._btnPluginPaths.Click += new System.EventHandler(this._btnPluginPaths_Click);
            // 
            // _ddAcceptActionChar
            // 
            this._ddAcceptActionChar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._ddAcceptActionChar.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._ddAcceptActionChar.FormattingEnabled = true;
            this._ddAcceptActionChar.Location = new System.Drawing.Point(261, 2);
            this._ddAcceptActionChar.Margin = new System.Windows.Forms.Padding(0);
            this._ddAcceptActionChar.Name = "_ddMouseAction";
            this._ddAcceptActionChar.Size = new System.Drawing.Size(150, 24);
            this._ddAcceptActionChar.TabIndex = 5;
            this._ddAcceptActionChar.SelectedIndexChanged += new System.EventHandler(this._ddSourceLinkTrigger_SelectedIndexChanged);
            // 
            // _topGrid
            // 
            this._topGrid.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._topGrid.ColumnCount = 4;
            this._topGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 180F));
            this._topGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._topGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._topGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._topGrid.Controls.Add(this._ckbEnableSourceLinks, 0, 0);
            this._topGrid.Controls.Add(this._lblOpenWith, 1, 0);
            this._topGrid.Controls.Add(this._ddAcceptActionChar, 2, 0);
            this._topGrid.Controls.Add(this._showURLOrExeCbx, 3, 0);
            this._topGrid.Location = new System.Drawing.Point(0, 0);
            this._topGrid.Margin = new System.Windows.Forms.Padding(0);
            this._topGrid.Name = "topGrid";
            this._topGrid.RowCount = 1;
            this._topGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._topGrid.Size = new System.Drawing.Size(522, 30);
            this._topGrid.TabIndex = 8;
            // 
            // _showURLOrExeCbx
            // 
            this._showURLOrExeCbx.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._showURLOrExeCbx.AutoSize = true;
            this._showURLOrExeCbx.Location = new System.Drawing.Point(416, 4);
            this._showURLOrExeCbx.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this._showURLOrExeCbx.Name = "_cbShowAction";
            this._showURLOrExeCbx.Size = new System.Drawing.Size(106, 21);
            this._showURLOrExeCbx.TabIndex = 7;
            this._showURLOrExeCbx.Text = "S&how action";
            this._showURLOrExeCbx.UseVisualStyleBackColor = true;
            this._showURLOrExeCbx.CheckedChanged += new System.EventHandler(this._showURLOrExeCbx_CheckedChanged);
            // 
            // linksList
            // 
            this.linksList.AllowedScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.linksList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.linksList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._colEnable,
            this._colScope,
            this._colName});
            this.linksList.ContextMenuStrip = this._linksContextMenu;
            this.linksList.FullRowSelect = true;
            this.linksList.GridLines = true;
            this.linksList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.linksList.HideSelection = false;
            this.linksList.ItemKeyProvider = null;
            this.linksList.Location = new System.Drawing.Point(0, 33);
            this.linksList.MainColumn = 0;
            this.linksList.Margin = new System.Windows.Forms.Padding(0);
            this.linksList.MultiSelect = false;
            this.linksList.Name = "_lstLinks";
            this.linksList.ShowDefaultFocusRectangle = false;
            this.linksList.ShowItemToolTips = true;
            this.linksList.Size = new System.Drawing.Size(522, 142);
            this.linksList.TabIndex = 1;
            this.linksList.UseCompatibleStateImageBehavior = false;
            this.linksList.View = System.Windows.Forms.View.Details;
            this.linksList.VirtualMode = true;
            this.linksList.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this._lstLinks_RetrieveVirtualItem);
            this.linksList.SelectedIndexChanged += new System.EventHandler(this._lstLinks_SelectedIndexChanged);
            // 
            // _colEnable
            // 
            this._colEnable.Text = "Enable";
            this._colEnable.Width = 518;
            // 
            // _colScope
            // 
            this._colScope.Text = "Scope";
            this._colScope.Width = 70;
            // 
            // _colName
            // 
            this._colName.Text = "Name";
            this._colName.Width = 356;
            // 
            // _linksContextMenu
            // 
            this._linksContextMenu.ImageScalingSize = new System.Drawing.Size(20, 20);
            this._linksContextMenu.Name = "linksMenu";
            this._linksContextMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._linksContextMenu.ShowImageMargin = false;
            this._linksContextMenu.Size = new System.Drawing.Size(36, 4);
            // 
            // HwOptionsCtrl
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this._topGrid);
            this.Controls.Add(this.linksList);
            this.Controls.Add(this._btnAddLink);
            this.Controls.Add(this._btnCloneLink);
            this.Controls.Add(this._btnDelLink);
            this.Controls.Add(this._formGrid);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "HwOptionsCtrl";
            this.Size = new System.Drawing.Size(522, 449);
            this._addLinkMenu.ResumeLayout(false);
            this._formGrid.ResumeLayout(false);
            this._formGrid.PerformLayout();
            this._topGrid.ResumeLayout(false);
            this._topGrid.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Holds the Win32 import used to toggle window redrawing in LinkSettingsPanel.
        /// </summary>
        public static class NativeMethods
        {
            /// <summary>
            /// Message id for WM_SETREDRAW, whose wParam turns painting on (true) or off (false).
            /// </summary>
            public const int WM_SETREDRAW = 11;
            /// <summary>
            /// Imported from user32 under its plain entry point name. The return value is ignored
            /// by the caller.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            public static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);
        }

        #region Class ListView
        #region DragDrop

        #region Bool Function To Enable Drag or Not  
        /// <summary>
        /// Only definitions that are not solution-shared can be dragged. Reading Items[index] in
        /// virtual mode asks _lstLinks_RetrieveVirtualItem for the row.
        /// </summary>
        private bool CanDrag(int index)
        {
            var item = linksList.Items[index].Tag as HwLinkOptions;
            return item != null && !(item.Scope == HwLinkOptions.LinkScope.SolutionShared);
        }
        #endregion  // Bool Function To Enable Drag or Not  

        #region Void Function To Move item From One Index To Another  
        /// <summary>
        /// Both drop kinds commit pending edits first, so the form's values reach the definition
        /// before it moves. A copy clones the definition into the target position and a move
        /// reorders it; either way, the list is rebuilt with the target row selected. Other drop
        /// effects and null options are ignored.
        /// </summary>
        private void DoDragDrop(int oldIndex, int newIndex, DragDropEffects effect)
        {
            if (_options != null)
            {
                if (effect == DragDropEffects.Copy)
                {
                    CommitEdits(true);
                    _options.CloneLinkTo(oldIndex, newIndex);
                    DoRefreshListView(newIndex);
                    return;
                }

                if (effect == DragDropEffects.Move)
                {
                    CommitEdits(true);
                    _options.MoveLink(oldIndex, newIndex);
                    DoRefreshListView(newIndex);
                    return;
                }
            }
        }
        #endregion  // Void Function To Move item From One Index To Another  
        #endregion  // DragDrop
        #endregion  // Class ListView
    }
}
