/*
 * Prompts for snippet arguments. SetParams sets the native owner window, loads the expanded code
 * and title, and adds a label and text box for each non-null argument label. After the first
 * render, the window fixes its minimum height, puts a watermark on each box and focuses the first
 * one. Each box's context menu offers edit commands and recent clipboard entries from the same
 * params. OK writes the box texts back into the params and closes, and Window_Closed then unhooks
 * handlers and drops the references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VaWPFTheming;
using Microsoft.Win32;

namespace VASnippetEditor
{
    /// <summary>
    /// User input window that prompts for arguments.
    /// </summary>
    public partial class UserInputWindow : GlowingWindow
    {
        #region Members
        /// <summary>
        /// Gives the clipboard entries and receives the entered values; it is null until SetParams
        /// runs.
        /// </summary>
        UserInputParams m_params;
        System.Windows.Interop.WindowInteropHelper hwnd_helper;
        /// <summary>
        /// Holds the argument boxes in the order AddArgument created them; GetArgText(n) indexes
        /// this list.
        /// </summary>
        List<TextBox> m_textboxes = new List<TextBox>(8);
        List<Label> m_labels = new List<Label>(8);
        /// <summary>
        /// Held so Window_Closed can detach each box from its decorator.
        /// </summary>
        List<AdornerDecorator> m_decors = new List<AdornerDecorator>(8);
        List<WatermarkAdorner> m_adorners = new List<WatermarkAdorner>(8);
        AvalonEditHandler m_avalonHandler;
        /// <summary>
        /// Set once selecting the code tab has enlarged the window, so the enlargement happens at
        /// most once after first render.
        /// </summary>
        bool size_changed;
        #endregion

        internal UserInputWindow()
        {
            InitializeComponent();
            hwnd_helper = new System.Windows.Interop.WindowInteropHelper(this);
            // The template label and box stay hidden; AddArgument copies their styles onto each
            // new pair.
            lbl_template.Visibility = Visibility.Collapsed;
            txt_template.Visibility = Visibility.Collapsed;
            m_avalonHandler = new AvalonEditHandler(textEditor, true);
            this.Closed += new EventHandler(Window_Closed);
        }

        internal void SetSnippetTitle(string title)
        {
            // The substring offsets equal the prefix lengths, so "Refactor Rename" becomes "VA
            // Refactor: Rename" and "SuggestionsForType loop" yields the name "loop".
            if (title.StartsWith("Refactor "))
                this.Title = "VA Refactor: " + title.Substring(9);
            else if (title.StartsWith("SuggestionsForType "))
            {
                string name = title.Substring(19);
                switch (name)
                {
                    case "loop": Title = "VA Suggestion for \"loop\""; break;
                    case "switch": Title = "VA Suggestion for \"switch\""; break;
                    case "class": Title = "VA Suggestion for \"class\""; break;
                    default: Title = "VA Suggestion for type \"" + name + "\""; break;
                }                
            }
            else
                this.Title = "VA Snippet: " + title;
        }

        internal void SetSnippetCode(string code, Snippet.Language language = Snippet.Language.End)
        {
            textEditor.Text = code;
            // Language.End serves as the "not specified" default, and in that case SetLanguage is
            // not called.
            if (language != Snippet.Language.End)
                m_avalonHandler.SetLanguage(language);
        }

        internal bool CanAddArgument
        {
            // Checks the child count of panel_args before the add, so a count of exactly 8 still
            // allows one more.
            get { return panel_args.Children.Count <= 8; }
        }

        /// <summary>
        /// Builds one label and text box pair from the hidden templates. Returns the new
        /// decorator's index in panel_args, or -1 when title is null or CanAddArgument is false.
        /// </summary>
        internal int AddArgument(string title, string default_value)
        {
            if(title == null)
                return -1;

            if(!CanAddArgument)
                return -1;

            if(default_value == null)
                default_value = string.Empty;

            // Underscores become spaces, so "class_name" shows as "class name:" and Label never
            // reads an underscore as an access key.
            title = title.Replace('_', ' ');

            AdornerDecorator new_decor = new AdornerDecorator();

            Label new_label = new Label();
            new_label.Style = lbl_template.Style;

            TextBox new_text_box = new TextBox();
            new_text_box.Style = txt_template.Style;

            new_label.Content = title + ":";
            new_label.Visibility = Visibility.Visible;
            new_label.Tag = new_text_box;
            panel_titles.Children.Add(new_label);
            m_labels.Add(new_label);

            new_text_box.Visibility = Visibility.Visible;
            new_text_box.Tag = new_label;
            // Environment variables in the default are expanded, e.g. "%USERNAME%" becomes the
            // current user name.
            new_text_box.Text = Environment.ExpandEnvironmentVariables(default_value);

            // The AdornerDecorator gives the box an adorner layer for the watermark added on first
            // render.
            new_decor.Child = new_text_box;

            panel_args.Children.Add(new_decor);

            WindowHelp.MakeTextBoxAutoselectOnFocus(new_text_box, true);

            m_textboxes.Add(new_text_box);
            m_decors.Add(new_decor);

            return panel_args.Children.Count - 1;
        }

        internal void SetParams(UserInputParams pars)
        {
            m_params = pars;
            // The host passes its parent window handle, which makes that native window the owner
            // of this dialog.
            hwnd_helper.Owner = new IntPtr(pars.hWndParent);

            SetSnippetCode(pars.sExpandedCode, (Snippet.Language)pars.snippetLanguage);
            SetSnippetTitle(pars.sTitleOfAutotext);
            // A null label makes AddArgument return -1 and add nothing, so later arguments take
            // lower indexes in m_textboxes.
            AddArgument(pars.sArgLabel0, pars.sArgValue0);
            AddArgument(pars.sArgLabel1, pars.sArgValue1);
            AddArgument(pars.sArgLabel2, pars.sArgValue2);
            AddArgument(pars.sArgLabel3, pars.sArgValue3);
            AddArgument(pars.sArgLabel4, pars.sArgValue4);
            AddArgument(pars.sArgLabel5, pars.sArgValue5);
            AddArgument(pars.sArgLabel6, pars.sArgValue6);
            AddArgument(pars.sArgLabel7, pars.sArgValue7);
        }

        internal TextBox GetArgTextBox(int arg)
        {
            // The null checks cover calls made after Window_Closed has nulled the lists; an index
            // past the count returns null.
            if(m_textboxes != null && m_textboxes.Count > arg)
                return m_textboxes[arg];
            return null;
        }

        internal Label GetArgLabel(int arg)
        {
            if (m_labels != null && m_labels.Count > arg)
                return m_labels[arg];
            return null;
        }

        internal string GetArgTitle(int arg)
        {
            Label label = GetArgLabel(arg);
            if (label != null)
                return label.Content as string;
            return null;
        }

        internal string GetArgText(int arg)
        {
            TextBox tb = GetArgTextBox(arg);
            if(tb != null)
                return tb.Text;
            return null;
        }

        internal MessageBoxResult ResultButton { get; private set; }

        #region Event Handlers

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // OK and Cancel share this handler; only the OK path calls Close here, while Cancel
            // just records its result.
            if (sender == btn_OK)
            {
                if (m_params != null)
                {
                    // Each box's text goes into the params slot with the same index; a box that
                    // was never added gives null.
                    m_params.sArgValue0 = GetArgText(0);
                    m_params.sArgValue1 = GetArgText(1);
                    m_params.sArgValue2 = GetArgText(2);
                    m_params.sArgValue3 = GetArgText(3);
                    m_params.sArgValue4 = GetArgText(4);
                    m_params.sArgValue5 = GetArgText(5);
                    m_params.sArgValue6 = GetArgText(6);
                    m_params.sArgValue7 = GetArgText(7);
                }
                ResultButton = MessageBoxResult.OK;
                this.Close();
            }
            else
                ResultButton = MessageBoxResult.Cancel;
        }
        
        /// <summary>
        /// Adorners are cleaned up before their decorators release the boxes. Handlers are then
        /// detached and fields are nulled, so the getters return null afterwards.
        /// </summary>
        void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (m_adorners != null)
                {
                    foreach (WatermarkAdorner d in m_adorners)
                        d.Cleanup();
                    m_adorners.Clear();
                    m_adorners = null;
                }

                if (m_decors != null)
                {
                    foreach (AdornerDecorator d in m_decors)
                        d.Child = null;
                    m_decors.Clear();
                    m_decors = null;
                }

                if (m_textboxes != null)
                {
                    foreach (TextBox tb in m_textboxes)
                    {
                        tb.Tag = null;
                        tb.ContextMenuOpening -= new ContextMenuEventHandler(TextBox_ContextMenuOpening);
                        tb.MakeTextBoxAutoselectOnFocus(false);
                    }
                    m_textboxes.Clear();
                    m_textboxes = null;
                }

                if (m_tab != null)
                {
                    m_tab.SelectionChanged -= new SelectionChangedEventHandler(TabControl_SelectionChanged);
                    m_tab = null;
                }

                if (m_labels != null)
                {
                    foreach (Label lbl in m_labels)
                        lbl.Tag = null;
                    m_labels.Clear();
                    m_labels = null;
                }

                if (btn_OK != null)
                {
                    btn_OK.Click -= new RoutedEventHandler(Button_Click);
                    btn_OK = null;
                }

                if (btn_Cancel != null)
                {
                    btn_Cancel.Click -= new RoutedEventHandler(Button_Click);
                    btn_Cancel = null;
                }

                if (panel_args != null)
                {
                    panel_args.Children.Clear();
                    panel_args = null;
                }

                hwnd_helper = null;

                if (m_avalonHandler != null)
                {
                    m_avalonHandler.Cleanup();
                    m_avalonHandler = null;
                }
            }
            finally
            {
                // Both window events are unhooked even if a cleanup step above throws.
                this.ContentRendered -= new EventHandler(Window_ContentRendered);
                this.Closed -= new EventHandler(Window_Closed);
            }
        }

        /// <summary>
        /// Runs the one-time layout after first render. The current height becomes the minimum, and
        /// Manual sizing stops content sizing from overriding later size changes such as the
        /// code-tab animation.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // This return sits outside the try, so while Height or Width is NaN, neither the
            // unsubscription nor the focus step in finally runs.
            if (double.IsNaN(this.Height) || double.IsNaN(this.Width))
                return;

            try
            {
                this.MinHeight = this.Height;
                SizeToContent = SizeToContent.Manual;
                size_changed = false;

                foreach (UIElement uie in panel_args.Children)
                {
                    if (uie is AdornerDecorator)
                    {
                        AdornerDecorator ad = uie as AdornerDecorator;
                        if (ad.Child != null && ad.AdornerLayer != null)
                        {
                            AdornerLayer layer = ad.AdornerLayer;
                            // The watermark hint uses the box's own Foreground, so it matches the
                            // box text colour.
                            WatermarkAdorner wa = new WatermarkAdorner(ad.Child,
                                new TextBlock()
                                {
                                    Text = "Right click for more options.",
                                    FontSize = 11,
                                    FontStyle = FontStyles.Italic,
                                    Margin = new Thickness() { Bottom = 3, },
                                    Foreground = (ad.Child as Control).Foreground,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                });
                            m_adorners.Add(wa);
                            layer.Add(wa);
                        }
                    }
                }

                return;
            }
            finally
            {
                // Unsubscribing makes this setup run once. Focus then goes to the first argument
                // box with its text selected.
                this.ContentRendered -= new EventHandler(Window_ContentRendered);
                TextBox tb = GetArgTextBox(0);
                if (tb != null)
                {
                    tb.Focus();
                    tb.SelectAll();
                }
            }
        }

        /// <summary>
        /// Top-level items run edit commands on the box stored in their TextBoxSelectionSaver tag.
        /// Sub-items insert text into the box recorded on their parent item.
        /// </summary>
        private void ContextMenu_Item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (!(mi.Parent is MenuItem))
            {
                TextBox current = (mi.Tag as TextBoxSelectionSaver).TextBox;
                // Headers are compared with their access-key underscores, so they must match the
                // menu definitions exactly; an unknown header does nothing.
                switch (mi.Header as string)
                {
                    case "_Undo": current.Undo(); return;
                    case "Cu_t": current.Cut(); return;
                    case "_Copy": current.Copy(); return;
                    case "_Delete": current.SelectedText = ""; return;
                    case "_Paste": current.Paste(); return;
                    case "Select _All": current.SelectAll(); return;
                }

                return;
            }

            TextBox tb = ((mi.Parent as MenuItem).Tag as TextBoxSelectionSaver).TextBox;

            // Tag holds the full clipboard text, which was set when the menu opened; the shortened
            // Header is the fallback.
            if (mi.Tag != null)
                tb.SelectedText = mi.Tag as string;
            else if (mi.Header != null)
                tb.SelectedText = mi.Header as string;
            // Setting SelectedText leaves the inserted text selected, so these lines put the caret
            // after it. Inserting "abc" at 4 selects 4..7, then the start becomes 7 with length 0.
            tb.SelectionStart += tb.SelectionLength;
            tb.SelectionLength = 0;
        }

        /// <summary>
        /// Makes a one-line menu label. Tabs become spaces, line breaks are removed and the result
        /// is trimmed; anything over 35 characters becomes the first 32 plus "...", so 40
        /// characters give 35.
        /// </summary>
        static string CleanString(string str)
        {
            str = str.Replace("\t", " ");
            str = str.Replace("\r", "");
            str = str.Replace("\n", "");
            str = str.Trim();
            if (str.Length > 35)
                str = str.Substring(0, 32) + "...";
            return str;
        }

        /// <summary>
        /// Before a box's menu opens, each top-level MenuItem is tagged with a new
        /// TextBoxSelectionSaver for that box. The clipboard submenu is refilled and each item's
        /// enabled state is set from the box.
        /// </summary>
        private void TextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                ContextMenu cm = tb.ContextMenu;
                if (cm != null)
                {
                    // Walks the items through the collection view's current pointer; CurrentItem
                    // turns null once MoveCurrentToNext passes the last item.
                    cm.Items.MoveCurrentToFirst();
                    while (cm.Items.CurrentItem != null)
                    {
                        if (cm.Items.CurrentItem is MenuItem)
                        {
                            MenuItem mi = cm.Items.CurrentItem as MenuItem;
                            mi.Tag = new TextBoxSelectionSaver(tb);

                            if (mi.Name == "mi_recent_clipboard")
                            {
                                // Indexes 0 to 7 require at least eight sub-items. Headers get the
                                // shortened text and tags get the full text that
                                // ContextMenu_Item_Click inserts.
                                if (m_params != null)
                                {
                                    (mi.Items[0] as MenuItem).Header = CleanString(m_params.sClipboard0);
                                    (mi.Items[1] as MenuItem).Header = CleanString(m_params.sClipboard1);
                                    (mi.Items[2] as MenuItem).Header = CleanString(m_params.sClipboard2);
                                    (mi.Items[3] as MenuItem).Header = CleanString(m_params.sClipboard3);
                                    (mi.Items[4] as MenuItem).Header = CleanString(m_params.sClipboard4);
                                    (mi.Items[5] as MenuItem).Header = CleanString(m_params.sClipboard5);
                                    (mi.Items[6] as MenuItem).Header = CleanString(m_params.sClipboard6);
                                    (mi.Items[7] as MenuItem).Header = CleanString(m_params.sClipboard7);

                                    (mi.Items[0] as MenuItem).Tag = m_params.sClipboard0;
                                    (mi.Items[1] as MenuItem).Tag = m_params.sClipboard1;
                                    (mi.Items[2] as MenuItem).Tag = m_params.sClipboard2;
                                    (mi.Items[3] as MenuItem).Tag = m_params.sClipboard3;
                                    (mi.Items[4] as MenuItem).Tag = m_params.sClipboard4;
                                    (mi.Items[5] as MenuItem).Tag = m_params.sClipboard5;
                                    (mi.Items[6] as MenuItem).Tag = m_params.sClipboard6;
                                    (mi.Items[7] as MenuItem).Tag = m_params.sClipboard7;
                                }
                                else
                                {
                                    // Without params the submenu is disabled. Advancing before
                                    // continue keeps the loop moving and skips the switch below.
                                    mi.IsEnabled = false;
                                    cm.Items.MoveCurrentToNext();
                                    continue;
                                }
                            }

                            switch (mi.Header as string)
                            {
                                // Cut, Copy and Delete need a selection, Paste needs clipboard
                                // text, and Select All needs text that is not fully selected. Any
                                // other item is enabled.
                                case "_Undo": mi.IsEnabled = tb.CanUndo; break;
                                case "Cu_t": mi.IsEnabled = tb.SelectionLength > 0; break;
                                case "_Copy": mi.IsEnabled = tb.SelectionLength > 0; break;
                                case "_Delete": mi.IsEnabled = tb.SelectionLength > 0; break;
                                case "_Paste": mi.IsEnabled = Clipboard.ContainsText(); break;
                                case "Select _All": mi.IsEnabled = !string.IsNullOrEmpty(tb.Text) && tb.SelectionLength < tb.Text.Length; break;
                                default: mi.IsEnabled = true; break;
                            }
                        }
                        cm.Items.MoveCurrentToNext();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The first time the code tab is selected after render, the window grows to at least 510
        /// by 275, so 400 by 300 animates to 510 by 300.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!size_changed)
            {
                if (this.tab_code.IsSelected)
                {
                    this.AnimateWindowSize(Math.Max(510, this.Width), Math.Max(275, this.Height));
                    size_changed = true;
                }
            }
        }
    }
}
