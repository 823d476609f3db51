/*
 * Represents one editable code snippet: its title, shortcut, description, language and code, plus
 * a flag mask derived from those values and from the code text. Every property setter and every
 * code edit goes through OnPropertyChanged, which bumps m_version; cached list-item visuals,
 * tooltips and title strings are keyed by that version, so they are rebuilt after any change.
 * SaveOriginalState captures a baseline that IsEdited compares against, and the constructors and
 * Set call it after assigning values. Display strings and sort order come from the parent
 * SnippetsManager's SnippetFilter when one is attached. Snippets convert to and from a VA_Snippet
 * XML element through GetXML/SetXML, WriteXml/ReadXml and Set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.RegularExpressions;

using System.ComponentModel;
using System.Collections;
using ICSharpCode.AvalonEdit.Document;

using System.Xml;
using System.Xml.Linq;

namespace VASnippetEditor
{
	#region class Snippet

	class Snippet : ICloneable, INotifyPropertyChanged, IComparable, IComparable<Snippet>
	{
		/// <summary>
		/// Shared by all instances; each construction takes the next value, so every snippet gets
		/// its own creation number, used as the last tie-breaker in CompareTo.
		/// </summary>
		private static int m_common_global_index = 0;
		private int m_global_index;

		internal static readonly string DefaultTitle = "Untitled";
		internal static readonly string DefaultShortcut = "Shortcut";
		/// <summary>
		/// Initial code for a new snippet whose mask includes WithSelected; IsInitialState compares
		/// the code against it.
		/// </summary>
		internal static readonly string DefaultSelectedCode = "$selected$";
		internal static readonly string DefaultClipboardCode = "$clipboard$";

		#region invariant data (which remains the same after Copy/Cancel operations)

		/// <summary>
		/// The m_orig_* fields form the baseline written by SaveOriginalState and compared field by
		/// field in IsEdited.
		/// </summary>
		private string m_orig_title;
		/// <summary>
		/// Assigned only through SetTitle and the copy constructor, so the WithTitle flag and
		/// change notification stay in step with it.
		/// </summary>
		public string m_title { get; private set; } // shortcut name as presented in editor UI
		private string m_orig_shortcut;
		public string m_shortcut { get; private set; } // snippets shortcut (to be typed, followed by Tab key)
		private string m_orig_special_shortcut;
		private string m_orig_description;
		private string m_orig_code;

		/// <summary>
		/// When parsed from a "SurroundWith=" token it holds one character; FullShortcut and
		/// ShortcutStr show it only while the code contains $selected$.
		/// </summary>
		private string m_special_shortcut; // (internal) used for $selected$ snippet shortcut
		private string m_description;
		/// <summary>
		/// Code is stored only in this document; the Code property reads and writes its Text, and
		/// its TextChanged handler keeps the mask and version current.
		/// </summary>
		private TextDocument m_code_doc;

		/// <summary>
		/// Three states: null means not yet computed. It is reset on every text change and filled
		/// by IsUserInput or by the async worker.
		/// </summary>
		private bool? m_is_user_input = null;
		
		private bool m_edited = false;
		/// <summary>
		/// Together with m_edited, caches IsEdited for one version; it starts at 0 while m_version
		/// starts at 1, so the first read always computes.
		/// </summary>
		private uint m_last_edit_version = 0;

		internal enum Scope { None = -1, Private = 0, Shared = 1 }; // shortcut scope (applicable only for $selected$ snippets)
        /// <summary>
        /// End is the "not recognized" result of the lookup methods below; First is an alias of
        /// Cpp.
        /// </summary>
        internal enum Language { Cpp = 0, CSharp, Html, Java, JavaScript, Perl, Text, VB, VBScript,
                                 XML, XAML, UnrealScript, End, First = Cpp, Variable = 254, Invalid = 255 };

        /// <summary>
        /// Only C++ and C# get symbol names; every other value uses its enum member name, e.g. Html
        /// gives "Html". WriteXml stores this name and LanguageByName maps it back.
        /// </summary>
        internal static string GetLanguageName(Language lng) {
            switch (lng) {
                case Language.Cpp : return "C++";
                case Language.CSharp : return "C#";
            }
            return Enum.GetName(typeof(Language), lng);
        }

        /// <summary>
        /// The key is the file name without its extension, e.g. a path ending in "cs.xml" gives
        /// "cs" and thus "C#". Unknown names give null.
        /// </summary>
        internal static string FileNameToLanguageName(string file_name) {
            switch (System.IO.Path.GetFileNameWithoutExtension(file_name).ToLower()) {
                case "cpp" : return "C++";
                case "uc" : return "UnrealScript";
                case "cs" : return "C#";
                case "html" : return "HTML";
                case "java" : return "Java";
                case "js" : return "JavaScript";
                case "perl" : return "Perl";
                case "txt" : return "Text";
                case "vb" : return "VB";
                case "vbs" : return "VBScript";
                case "xaml" : return "XAML";
                case "xml" : return "XML";
            }
            return null;
        }

        /// <summary>
        /// Same key as FileNameToLanguageName but yields the enum value, with Language.End for
        /// unknown names.
        /// </summary>
        internal static Language LanguageByFilePath(string file_path) {
            switch (System.IO.Path.GetFileNameWithoutExtension(file_path).ToLower()) {
                case "cpp" : return Language.Cpp;
                case "cs" : return Language.CSharp;
                case "uc" : return Language.UnrealScript;
                case "html" : return Language.Html;
                case "java" : return Language.Java;
                case "js" : return Language.JavaScript;
                case "perl" : return Language.Perl;
                case "txt" : return Language.Text;
                case "vb" : return Language.VB;
                case "vbs" : return Language.VBScript;
                case "xml" : return Language.XML;
                case "xaml" : return Language.XAML;
            }
            return Language.End;
        }

		/// <summary>
		/// Accepts a ContentControl, such as a list or combo item, by reading its Content, or any
		/// other object through Convert.ToString; a null value becomes an empty string and ends as
		/// Language.End.
		/// </summary>
		internal static Language LanguageByName(object lng) {
            string lang = null;

            if (lng is ContentControl)
                lang = Convert.ToString((lng as ContentControl).Content);
            else
                lang = Convert.ToString(lng);

            // Removing this marker first lets a decorated label still map to its language.
            lang = lang.Replace(Constants.NoWritePerimissionText, "").Trim();
            string lower_case = lang.ToLower();

            switch (lower_case) {
                case "c++": case "cpp": case "cplusplus": return Language.Cpp;
                case "c#": case "cs": case "csharp": return Language.CSharp;
                case "uc": case "unrealscript": return Language.UnrealScript;
                case "html": return Language.Html;
                case "java": return Language.Java;
                case "js": case "jscript": case "javascript": return Language.JavaScript;
                case "perl": return Language.Perl;
                case "txt": case "text": return Language.Text;
                case "vb": case "vbasic": case "visualbasic": return Language.VB;
                case "vbs": case "vbscript": return Language.VBScript;
                case "xml": return Language.XML;
                case "xaml": return Language.XAML;

                // Fallback compares case-insensitively against enum member names, so "variable"
                // maps to Language.Variable and "invalid" to Language.Invalid.
                default: {
                    foreach (Language lng_id in Enum.GetValues(typeof(Language)))
                        if (String.Equals(lang,
                                          Enum.GetName(typeof(Language), lng_id),
                                          StringComparison.InvariantCultureIgnoreCase
                        ))
                            return lng_id;
                    break;
                }
            }
			return Language.End;
		}

        #endregion invariant data

        #region Versioned LBI_Content_*

        // versioned LBI_*
        private Versioned<UIElement> m_LBI_normal = new Versioned<UIElement>();
		/// <summary>
		/// These holders, together with m_LBI_normal, are read with TryGetValue(m_version) and
		/// written with SetValue(m_version), so a cached element is reused only for the version it
		/// was built for.
		/// </summary>
		private Versioned<UIElement> m_LBI_selected = new Versioned<UIElement>();
        private Versioned<UIElement> m_LBI_selected_inactive = new Versioned<UIElement>();
        private Versioned<UIElement> m_LBI_highlighted = new Versioned<UIElement>();
        /// <summary>
        /// Holds the DebugInfo text used as the list tooltip.
        /// </summary>
        private Versioned<object> m_LBI_tooltip = new Versioned<object>();
        /// <summary>
        /// Separate caches for GetTitleString with and without full_code, since the two produce
        /// different text for the same version.
        /// </summary>
        private Versioned<string> m_title_str_full_code = new Versioned<string>();
        private Versioned<string> m_title_str = new Versioned<string>();

        /// <summary>
        /// Incremented by OnPropertyChanged for every change; the version-keyed caches and the
        /// IsEdited cache rely on it.
        /// </summary>
        private uint m_version = 1;

        #endregion Versioned LBU_Content_*

        #region .ctors

        /// <summary>
        /// Copies the values but not the baseline, IsNew or IsPasted; the copy gets a fresh
        /// creation number and a new document built from the other's text, so its undo history
        /// starts empty.
        /// </summary>
        private Snippet(Snippet other = null) {
			if (null != other) {
				m_title = other.m_title;
				m_shortcut = other.m_shortcut;
				m_special_shortcut = other.m_special_shortcut;
				m_description = other.m_description;
                m_language_id = other.m_language_id;
                m_type_mask = other.m_type_mask;
                m_parent = other.m_parent;
			}

            m_global_index = m_common_global_index++;
			// The handler is attached only after the document exists, so its initial text does not
			// pass through m_code_doc_TextChanged; a copy keeps the mask copied above.
			m_code_doc = other == null ? new TextDocument()
									   : new TextDocument(other.m_code_doc);
			m_code_doc.TextChanged += new EventHandler(m_code_doc_TextChanged);

			// The public constructors call SaveOriginalState again after assigning values,
			// replacing this first snapshot.
			SaveOriginalState();
		}
		/// <summary>
		/// Builds a snippet of a given kind with placeholder content. The baseline is saved last,
		/// so these defaults count as unedited and IsInitialState holds until something changes.
		/// </summary>
		internal Snippet(SnippetsManager parent, Language language = Language.Cpp, TypeMask typeMask = TypeMask.Empty)
			: this((Snippet)null)
		{
			m_parent = parent;
			m_language_id = language;
			m_type_mask = typeMask;

			// WithSelected wins over WithClipboard. Setting Code runs the TextChanged handler,
			// which recomputes both flags from the text: a mask of WithSelected|WithClipboard ends
			// with only WithSelected once the code is "$selected$".
			if (typeMask.HasFlag(TypeMask.WithSelected))
				Code = DefaultSelectedCode;
			else if (typeMask.HasFlag(TypeMask.WithClipboard))
				Code = DefaultClipboardCode;
			else
				Code = String.Empty;
			Description = String.Empty;
			// Without WithShortcut the empty value equals the current empty FullShortcut, so the
			// setter does nothing and m_shortcut keeps its value, null for a new instance.
			FullShortcut = typeMask.HasFlag(TypeMask.WithShortcut) ? DefaultShortcut : String.Empty;
			// Goes through SetTitle, which sets WithTitle because the title is not empty.
			Title = DefaultTitle;

			SaveOriginalState();
		}

		/// <summary>
		/// These overloads fill the missing arguments with "C++" and empty strings and end in the
		/// full constructor.
		/// </summary>
		internal Snippet(SnippetsManager parent) : this(parent, "C++", "", "", "", "") {}
		internal Snippet(SnippetsManager parent, string language) : this(parent, language, "", "", "", "") {}
		internal Snippet(SnippetsManager parent, string language, string full_title) : this(parent, language, full_title, "", "", "") {}
		internal Snippet(SnippetsManager parent, string language, string full_title, string full_shortcut) : this(parent, language, full_title, full_shortcut, "", "") {}
		internal Snippet(SnippetsManager parent, string language, string full_title, string full_shortcut, string description) : this(parent, language, full_title, full_shortcut, description, "") {}
		/// <summary>
		/// The language is resolved first because SetTitle checks LanguageId against the
		/// required-title lists.
		/// </summary>
		internal Snippet(SnippetsManager parent, string language, string full_title, string full_shortcut, string description, string code)
			: this((Snippet)null)
		{
			m_language_id = LanguageByName(language);

			m_parent = parent;
			m_type_mask = TypeMask.Empty;
            
			// Order matters: Code rebuilds WithSelected and WithClipboard, FullShortcut sets
			// WithShortcut, and FullTitle comes last because a Refactor, SuggestionsForType or
			// required title clears both shortcut fields.
			Description = description;
			Code = code;
			FullShortcut = full_shortcut;
			FullTitle = full_title;

			SaveOriginalState();
		}

		/// <summary>
		/// Reassigns all values in the same order as the full constructor, starting from an empty
		/// mask, then makes the new values the baseline.
		/// </summary>
		internal void Set(Language language, string description, string code, string full_shortcut, string full_title)
		{
			m_language_id = language;
			m_type_mask = TypeMask.Empty;

			Description = description;
			Code = code;
			FullShortcut = full_shortcut;
			FullTitle = full_title;

			SaveOriginalState();
		}
		internal void Set(string language, string description, string code, string full_shortcut, string full_title)
		{
			m_language_id = LanguageByName(language);
			m_type_mask = TypeMask.Empty;

			Description = description;
			Code = code;
			FullShortcut = full_shortcut;
			FullTitle = full_title;

			SaveOriginalState();
		}
		
				#endregion .ctors

		/// <summary>
		/// Exposes the change counter; it grows by one for each OnPropertyChanged call.
		/// </summary>
		public uint Version {
			get { return m_version; }
		}

		/// <summary>
		/// Returns the snippet itself so sorting by this value uses CompareTo.
		/// </summary>
		public IComparable CompareData {
			get { return this; }
		}

		internal SnippetsManager Parent { get { return m_parent; } }

		internal TypeMask Mask { get { return m_type_mask; } }

		// used to ensure unique snippet load branches for memory load optimization
		internal int LoadBranchId { get; set; }

		// call in categories/types after their snippets are reordered
		internal bool IsAfterReorder { get; set; }

		/// <summary>
		/// Only C++ and C# have built-in SuggestionsForType titles; any other language gives false.
		/// </summary>
		internal bool IsDefaultSuggestionsForType {
			get {
				if (IsSuggestionsForType)
					switch (LanguageId) {
						case Language.Cpp : {
							// Array.IndexOf uses exact, case-sensitive matching: a C++ title
							// "BOOL" matches but "Bool" does not.
							return -1 != Array.IndexOf<string>(cpp_dflt_SFT, m_title);
						}
						case Language.CSharp : {
							return -1 != Array.IndexOf<string>(cs_dflt_SFT, m_title);
						}
					}
				return false;
			}
		}

		// used to cleanup some cyclic references preventing the class to be GC'd
		internal void OnCleanup()
		{
			if (null != m_is_user_input_worker) {
				m_is_user_input_worker.should_stop = true;
				m_is_user_input_worker = null;
			}

			if (null != m_LBI_normal) {
				m_LBI_normal.Reset();   // may contain references to Place Holder Snippet
				m_LBI_normal = null;
			}
			if (null != m_LBI_selected) {
				m_LBI_selected.Reset();
				m_LBI_selected = null;
			}
			if (null != m_LBI_selected_inactive) {
				m_LBI_selected_inactive.Reset();
				m_LBI_selected_inactive = null;
			}
			if (null != m_LBI_highlighted) {
				m_LBI_highlighted.Reset();
				m_LBI_highlighted = null;
			}
			if (null != m_code_doc) {
				// Removing a new delegate works because delegates compare equal by target and
				// method.
				m_code_doc.TextChanged -= new EventHandler(m_code_doc_TextChanged);
				m_code_doc = null;
			}
			if (null != m_parent) {
				m_parent = null;	// break link back to SnippetsManager
			}
		}

		#region IsUserInputAsync functionality

		private IsUserInputAsyncWorker m_is_user_input_worker;
		/// <summary>
		/// Scans a snapshot of the current code on a background thread and passes the result to
		/// final_action on the dispatcher thread.
		/// </summary>
		internal void IsUserInputAsync_(Dispatcher dispatcher, Action<bool> final_action)
		{
			// A running worker is told to stop and dropped; a finished one is simply replaced by
			// the new worker below.
			if (null != m_is_user_input_worker) {
                if (m_is_user_input_worker.is_busy) {
                    // ask for previous worker to cancel
                    m_is_user_input_worker.should_stop = true;
                    // discard reference
                    m_is_user_input_worker = null;
                }
			}
		    m_is_user_input_worker = new IsUserInputAsyncWorker(Code, this, dispatcher, final_action);
		    m_is_user_input_worker.Start();
		}

		/// <summary>
		/// Runs one scan on its own thread; should_stop and is_busy are the only fields shared with
		/// the UI thread.
		/// </summary>
		class IsUserInputAsyncWorker
		{
			string code;
			Snippet snipp;
			Dispatcher dispatcher;
			Action<bool> post_action;
			System.Threading.Thread thread;
		
			/// <summary>
			/// Volatile so that writes from the UI thread are seen by the worker thread and the
			/// other way round.
			/// </summary>
			public volatile bool should_stop;
            public volatile bool is_busy;
		
			public IsUserInputAsyncWorker(string c, Snippet s, Dispatcher d, Action<bool> action)
			{
				code = c;
				snipp = s;
				dispatcher = d;
				post_action = action;
				thread = null;
			}

		    private void DoWork()
		    {
                is_busy = true;
                try {
                    // The predicate also returns true once should_stop is set, which ends the scan
                    // early; that result is discarded by the check below.
                    Placeholder ph = Placeholder.FindDollarEnclosed(code, 0, 
                        p => should_stop || p.isUserKW, false);

                    if (!should_stop) {
                        // Invoke is synchronous at Send priority, so the cache is written and
                        // post_action runs on the dispatcher thread before the worker ends.
                        dispatcher.Invoke(new Action(() => {
                            // Execute action on post_action handler
                            snipp.m_is_user_input = (ph != null);
                            post_action(ph != null);
                        }), DispatcherPriority.Send);
                    }
                }
                finally {
                    // In finally so a failing scan or callback still marks the worker idle.
                    is_busy = false;
                }
            }

		    public void Start()
		    {
		        thread = new System.Threading.Thread(new System.Threading.ThreadStart(DoWork));
		        // A background thread does not keep the process alive at exit.
		        thread.IsBackground = true;
		        thread.Start();
		    }
		}

		#endregion IsUserInputAsync functionality

		/// <summary>
		/// Synchronous form of the same search; the result is cached until the next text change
		/// resets m_is_user_input.
		/// </summary>
		internal bool IsUserInput {
			get {
				if (null != m_is_user_input)
					return m_is_user_input.Value;

				Placeholder ph = Placeholder.FindDollarEnclosed(Code, 0, 
					p => p.isUserKW, false);
				return (m_is_user_input = (ph != null)).Value;
			}
		}

		/// <summary>
		/// Refactoring titles are fixed; a SuggestionsForType title is editable only if it is not
		/// one of the built-in defaults.
		/// </summary>
		internal bool CanEditTitle {
			get {
				if (IsRefactoring)
					return false;
				return !IsSuggestionsForType || !IsDefaultSuggestionsForType;
			}
		}
		/// <summary>
		/// Refactoring and SuggestionsForType snippets have their shortcut fields cleared by
		/// SetTitle, and this keeps them from being edited.
		/// </summary>
		internal bool CanEditShortcut {
			get {
				if (IsRefactoring)
					return false;
				return !IsSuggestionsForType;
			}
		}
		internal bool CanBeDeleted {
			get {
				return true;
			}
		}
		/// <summary>
		/// Same rule as CanEditTitle.
		/// </summary>
		internal bool CanDuplicate
		{
			get
			{
				if (IsRefactoring)
					return false;
				return (!IsSuggestionsForType || !IsDefaultSuggestionsForType);
			}
		}
		/// <summary>
		/// Same rule as CanEditShortcut.
		/// </summary>
		internal bool CanMove
		{
			get { return !IsRefactoring && !IsSuggestionsForType; }
		}

		/// <summary>
		/// With no parent or filter both strings are null, so IsEmpty is true.
		/// </summary>
		internal bool IsEmpty
		{
			get { return String.IsNullOrWhiteSpace(PrimaryString)
						 && String.IsNullOrWhiteSpace(SecondaryString); }
		}

		internal bool IsNew { get; set; }
		internal bool IsPasted { get; set; }
		internal bool IsEdited {
			get {
				if (m_last_edit_version == m_version)
					return m_edited;
				// Any undoable change in the document counts as an edit, even if the text has
				// since returned to the original.
				m_edited = m_code_doc.UndoStack.CanUndo
									|| m_orig_description != Description
									|| m_orig_code != Code
									|| m_orig_shortcut != Shortcut
									|| m_orig_special_shortcut != SpecialShortcut
									|| m_orig_title != Title;
				// Recorded so later reads at the same version reuse m_edited.
				m_last_edit_version = m_version;
				return m_edited;
			}
		}

		/// <summary>
		/// True for a new or pasted snippet even if nothing was edited.
		/// </summary>
		internal bool IsDirty
		{
			get { return IsNew || IsPasted || IsEdited; }
		}

		/// <summary>
		/// Returns false with error_message untouched when there is no parent or filter.
		/// </summary>
		internal bool IsValidWithinContext(ref string error_message) {
		    if (null == m_parent || null == m_parent.SnippetFilter)
		        return false;
		    return m_parent.SnippetFilter.IsValidSnippet(this, ref error_message);
		}

		/// <summary>
		/// True only for an unedited snippet still holding the constructor's placeholders: for a
		/// WithSelected snippet the code must be exactly "$selected$" and the trimmed title
		/// "Untitled".
		/// </summary>
		internal bool IsInitialState
		{
			get
			{
				if (IsEdited)
					return false;

				if (IsWithSelected ? !Code.Equals(DefaultSelectedCode)
								   :  !String.IsNullOrEmpty(Code))
				    return false;

				// Only checked when the WithShortcut flag is set; the placeholder is "Shortcut"
				// after trimming.
				if (IsWithShortcut && !FullShortcut.Trim().Equals(DefaultShortcut))
					return false;

				return Title.Trim().Equals(DefaultTitle);
			}
		}

		/// <summary>
		/// A WithSelected or WithShortcut snippet is invalid only when title, both shortcut parts
		/// and code are all blank.
		/// </summary>
		internal bool IsInvalid {
			get {
				if (IsWithSelected || IsWithShortcut) {
					return String.IsNullOrWhiteSpace(Title)
						&& String.IsNullOrWhiteSpace(Shortcut)
						&& String.IsNullOrWhiteSpace(SpecialShortcut)
						&& String.IsNullOrWhiteSpace(Code);
				}
				// A SuggestionsForType snippet needs only a title.
				if (IsSuggestionsForType)
					return String.IsNullOrEmpty(Title);

				// Otherwise either a shortcut or a title is enough.
				return String.IsNullOrEmpty(Shortcut)
					&& String.IsNullOrEmpty(Title);
			}
		}

		/// <summary>
		/// Snapshots the current values as the baseline for IsEdited.
		/// </summary>
		internal void SaveOriginalState()
		{
			m_orig_description = Description;
			m_orig_code = Code;
			m_orig_shortcut = Shortcut;
			m_orig_special_shortcut = SpecialShortcut;
			m_orig_title = Title;
		}
		/// <summary>
		/// Afterwards every field that is not exactly String.Empty, a null one included, compares
		/// as edited.
		/// </summary>
		internal void ClearOriginalState()
		{
			m_orig_description = String.Empty;
			m_orig_code = String.Empty;
			m_orig_shortcut = String.Empty;
			m_orig_special_shortcut = String.Empty;
			m_orig_title = String.Empty;
		}

		internal string DebugInfo {
			get {
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("Title: " + Title);
				sb.AppendLine("Full Title: " + FullTitle);
				sb.AppendLine("Shortcut: " + Shortcut);
				sb.AppendLine("Surround With: " + SpecialShortcut);
				// Trim needs a non-null Description; every constructor path assigns one.
				sb.AppendLine("Description: " + Description.Trim());
				sb.Append(String.Format("TypeMask: {0}", Mask));
				return sb.ToString();
			}
		}

		/// <summary>
		/// Drops the cached list visuals and tooltip so they are rebuilt on the next read; the
		/// title-string caches are left as they are.
		/// </summary>
		internal void ReleaseCachedUI()
		{
			m_LBI_normal.Reset();
			m_LBI_selected.Reset();
            m_LBI_selected_inactive.Reset();
            m_LBI_highlighted.Reset();
			m_LBI_tooltip.Reset();
		}
		
		/// <summary>
		/// Built anew on each call because a WPF element can have only one parent and each panel
		/// needs its own marker.
		/// </summary>
		private UIElement GetContentStateMarker()
		{
		    bool is_initial = IsInitialState;
            // A 6x6 dot: fuchsia while the snippet holds its default content, red otherwise.
            return new Label() {
		                ToolTip = is_initial ? "Snippet has default content" : "Snippet has modified content",
		                Background = Brushes.Transparent,
		                Padding = new Thickness(0,0,3,0),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
		                Margin = new Thickness(0),
		                Content = new Ellipse() {
		                    Width = 6,
		                    Height = 6,
		                    Stroke = null,
                            Fill = is_initial ? Brushes.Fuchsia : Brushes.Red,
                        },
                    };
		}

        /// <summary>
        /// Like the normal list content, but built from GetTitleString and ShortcutStr instead of
        /// the filter strings, and never cached, so each call returns a new panel. Returns null
        /// when there is no main window.
        /// </summary>
        internal Panel Get_UndoElement()
        {
            if (null == VaWPFTheming.ThemeContext.MainWnd)
                return null;

            Brush brush = VaWPFTheming.ThemeContext.FindResourceInMainWnd("ListViewTextNormal") as Brush;
            // Invalid snippets get bold text on both parts; dirty ones bold and semibold; others
            // semibold and normal.
            FontWeight fw1 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.Bold : FontWeights.SemiBold;
            FontWeight fw2 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.SemiBold : FontWeights.Normal;

            StackPanel content = new StackPanel() { Orientation = Orientation.Horizontal };

            // IsInitialState requires an unedited snippet, so the marker shows either unsaved work
            // or untouched defaults.
            if (IsDirty || IsInitialState)
                content.Children.Add(GetContentStateMarker());

            bool any_primary = false;
            bool is_full_title_pri = false;

            // The title text is followed by a half-transparent shortcut with an 8-pixel gap, but
            // only when a title was added first.
            string title_full = GetTitleString();
            if (!String.IsNullOrWhiteSpace(title_full)) {
                content.Children.Add(new TextBlock {
                    Text = title_full,
                    Foreground = brush,
                    FontWeight = fw1
                });
                any_primary = true;
                is_full_title_pri = true;
            }

            if (!String.IsNullOrWhiteSpace(ShortcutStr)) {
                any_primary = true;
                content.Children.Add(new TextBlock() {
                    Text = ShortcutStr,
                    Foreground = brush,
                    FontWeight = fw2,
                    Opacity = 0.5,
                    Margin = new Thickness {
                        Left = (is_full_title_pri ? 8 : 0),
                    }
                });
            }

            // Keeps a visible label when both parts are blank.
            if (!any_primary)
                content.Children.Add(new TextBlock {
                    Text = "*empty*",
                    Foreground = brush,
                    FontWeight = fw1
                });

            content.ToolTip = DebugInfo;
            return content;
        }

		// used in ComboBox editor where unique GUI is required per ComboBox presenter
		internal object Get_LBI_Content_Normal(bool unique)
		{
            if (null == VaWPFTheming.ThemeContext.MainWnd)
                return null;

			UIElement content = null;
			// With unique set, the cache is bypassed and nothing is stored, so each ComboBox
			// presenter gets its own element; otherwise one panel per version is shared.
			if (unique || !m_LBI_normal.TryGetValue(m_version, out content)) {

                Brush brush = VaWPFTheming.ThemeContext.FindResourceInMainWnd("ListViewTextNormal") as Brush;
                FontWeight fw1 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.Bold : FontWeights.SemiBold;
                FontWeight fw2 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.SemiBold : FontWeights.Normal;

                StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal };

                if (IsDirty || IsInitialState)
                    panel.Children.Add(GetContentStateMarker());

                bool any_primary = false;
                bool is_full_title_pri = false;

                if (!String.IsNullOrWhiteSpace(PrimaryString)) {
					panel.Children.Add(new TextBlock {
						Text = PrimaryString,
						Foreground = brush,
						FontWeight = fw1
					});
                    any_primary = true;
                    is_full_title_pri = true;
				}

				if (!String.IsNullOrWhiteSpace(SecondaryString)) {
				    any_primary = true;
					panel.Children.Add(new TextBlock() {
						Text = SecondaryString,
						Foreground = brush,
						FontWeight = fw2,
                        Opacity = 0.5,
                        Margin = new Thickness {
                            Left = (is_full_title_pri ? 8 : 0),
                        }
					});
				}

				if (!any_primary)
					panel.Children.Add(new TextBlock {
						Text = "*empty*",
						Foreground = brush,
						FontWeight = fw1
					});

				content = panel;
				if (!unique)
					m_LBI_normal.SetValue(m_version, content);
			}
			return content;
        }

        /// <summary>
        /// Chooses among three caches and brushes: highlighted, selected while the list has
        /// keyboard focus, and selected without it. Focus is not part of the version, so each state
        /// keeps its own cached panel.
        /// </summary>
        internal object Get_LBI_Content_Selected(bool unique, bool highlighted = false)
		{
		    var mw = VaWPFTheming.ThemeContext.MainWnd as MainWindow;
		    if (null == mw)
				return null;
			UIElement content = null;
			
            // Selection counts as inactive when keyboard focus is outside the snippets list.
            bool is_inactive_sel = !mw.snippetsList.IsKeyboardFocusWithin;
			
            var stored_item =
                (highlighted)
                    ? m_LBI_highlighted
                    : (is_inactive_sel)
                        ? m_LBI_selected_inactive
                        : m_LBI_selected;

			if (unique || !stored_item.TryGetValue(m_version, out content)) {

                Brush brush = null;
                if (highlighted) {
                    brush = VaWPFTheming.ThemeContext.FindResourceInMainWnd("ListViewTextNormal") as Brush;
                }
                else if (is_inactive_sel) {
                    brush = VaWPFTheming.ThemeContext.FindResourceInMainWnd("ListViewTextSelectedInactive") as Brush;
                }
                else {
                    brush = VaWPFTheming.ThemeContext.FindResourceInMainWnd("ListViewTextSelected") as Brush;
                }

                FontWeight fw1 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.Bold : FontWeights.SemiBold;
                FontWeight fw2 = IsInvalid ? FontWeights.Bold : IsDirty ? FontWeights.SemiBold : FontWeights.Normal;

                StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal };

                if (IsDirty || IsInitialState)
                    panel.Children.Add(GetContentStateMarker());

                bool any_primary = false;
                bool is_full_title_pri = false;

				if (!String.IsNullOrWhiteSpace(PrimaryString)) {
					panel.Children.Add(new TextBlock {
						Text = PrimaryString,
						Foreground = brush,
						FontWeight = fw1
					});
                    any_primary = true;
                    is_full_title_pri = true;
				}

				if (!String.IsNullOrWhiteSpace(SecondaryString)) {
				    any_primary = true;
					panel.Children.Add(new TextBlock() {
						Text = SecondaryString,
						Foreground = brush,
						FontWeight = fw2,
						Opacity = 0.5,
						Margin = new Thickness() {
							Left = (is_full_title_pri ? 8 : 0)
						}
					});
				}

				if (!any_primary)
					panel.Children.Add(new TextBlock {
						Text = "*empty*",
						Foreground = brush,
						FontWeight = fw1
					});

				content = panel;
				if (!unique)
				    stored_item.SetValue(m_version, content);
			}
			return content;
		}

		/// <summary>
		/// Each name is raised by OnPropertyChanged, so bound views read these again and get
		/// content rebuilt for the new version.
		/// </summary>
		public object LBI_Content_Normal	  { get { return Get_LBI_Content_Normal(false); } }
		public object LBI_Content_Selected	  { get { return Get_LBI_Content_Selected(false); } }
        public object LBI_Content_Highlighted { get { return Get_LBI_Content_Selected(false, true); } }

		public object LBI_ToolTip
		{
			get
			{
				object tooltip;
				// Built once per version from DebugInfo.
				if (!m_LBI_tooltip.TryGetValue(m_version, out tooltip)) {
					tooltip = DebugInfo;
					m_LBI_tooltip.SetValue(m_version, tooltip);
				}
				return tooltip;
			}
		}

		internal string LanguageName { get { return GetLanguageName(LanguageId); } }
		internal Language LanguageId {
			get { return m_language_id; }
			set { m_language_id = value; }
		}

		// used for editor title bar
		internal string DisplayName {
			// E.g. primary "for" and secondary "fo" give "for - fo"; one blank part leaves the
			// other alone, and both blank give "*empty*".
			get {
				string part1 = PrimaryString;
				string part2 = SecondaryString;
				if (!String.IsNullOrEmpty(part1) && !String.IsNullOrEmpty(part2))
					return String.Format("{0} - {1}", part1, part2);
				if (!String.IsNullOrEmpty(part1))
					return part1;
				if (!String.IsNullOrEmpty(part2))
					return part2;
				return "*empty*";
			}
		}
		
        /// <summary>
        /// A title that is empty or exactly "Untitled" (case-sensitive) is replaced by the
        /// flattened code, cut to 27 characters unless full_code is set; blank code keeps
        /// "Untitled".
        /// </summary>
        internal string GetTitleString(bool full_code = false) {
            var store = (full_code) ? m_title_str_full_code : m_title_str;
            string title;
            if (!store.TryGetValue(m_version, out title)) {
                title = Title;
                if (String.Compare(title, DefaultTitle, StringComparison.InvariantCulture) == 0
                    || String.IsNullOrEmpty(title)
                )
                {
                    string code = full_code ? GetFlatCode(-1) : GetFlatCode(27);
                    if (String.IsNullOrWhiteSpace(code))
                        title = DefaultTitle;
                    else
                        title = code;
                }
                store.SetValue(m_version, title);
            }
            return title;
        }

        /// <summary>
        /// Returns item index in containing SnippetsManager list
        /// </summary>
        internal int GetItemIndex() {
            // -1 when there is no parent or list.
            return (m_parent != null && m_parent.SnippetList != null) 
                ? m_parent.SnippetList.Items.IndexOf(this)
                : -1;
        }

        /// <summary>
        /// Returns item index for given title string
        /// </summary>
        internal int GetTitleStringIndex(string title_string, bool full_code = false) {
            // calculate duplicate suffix
            int index = 0;
            // A null argument means this snippet's own title string.
            if (null == title_string)
                title_string = GetTitleString(full_code);
            // Needs a parent with a filter and list; the counting uses the filter's string
            // comparison.
            SnippetFilter filter = m_parent.SnippetFilter;
            foreach (object obj in m_parent.SnippetList.Items) {
                var s = obj as Snippet;
                if (null == s) continue;
                // Only items before this snippet are counted, so the first occurrence of a title
                // gets 0, the next 1, and so on.
                if (Object.ReferenceEquals(s, this)) break;
                if ((!Object.ReferenceEquals(s, this))
                    && (0 == filter.CompareStrings(s.GetTitleString(full_code), title_string)))
                    ++index;
            }
            return index;
        }

        internal string TitleStringNumbered {
            get {
                string title_string = GetTitleString();
                int index = GetTitleStringIndex(title_string);

                // E.g. three snippets titled "loop" in list order show as "loop", "loop (1)" and
                // "loop (2)".
                return (index > 0)
                       ? String.Format("{0} ({1})", title_string, index)
                       : title_string;
            }
        }

		/// <summary>
		/// Both strings come from the parent's filter and are null without a parent or filter.
		/// </summary>
		internal string PrimaryString
		{
			get { return (null == m_parent || null == m_parent.SnippetFilter)
						 ? null
						 : m_parent.SnippetFilter.GetPrimaryString(this); }
		}
		internal string SecondaryString
		{
			get { return (null == m_parent || null == m_parent.SnippetFilter)
						 ? null
						 : m_parent.SnippetFilter.GetSecondaryString(this); }
		}

		#region INotifyPropertyChanged implementation
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(params string[] names)
		{
            // Bumped before the listener check, so cached content is invalidated even with no
            // subscribers.
            ++m_version;
		    if (null != PropertyChanged) {
		        foreach (string name in names)
		            PropertyChanged(this, new PropertyChangedEventArgs(name));
		        // IsEdited and IsDirty depend on every property, so they are raised after each
		        // change.
		        PropertyChanged(this, new PropertyChangedEventArgs("IsEdited"));
		        PropertyChanged(this, new PropertyChangedEventArgs("IsDirty"));
		    }
		}
		#endregion INotifyPropertyChanged implementation

		/// <summary>
		/// Each run of spaces, tabs, CR and LF, and each literal "$end$", becomes one space.
		/// </summary>
		internal static readonly Regex FlattenCodeRegex = new Regex("[ \t\r\n]+|[$]end[$]", RegexOptions.Compiled);

		internal string GetFlatCode(int maxLength = 27)
		{
			string result = FlattenCodeRegex.Replace(Code, " ");
			// A negative maxLength means no limit. Truncation keeps maxLength-3 characters plus
			// "...", so maxLength must be at least 3. E.g. "for (int i = 0; i < n; ++i) { }" has
			// 31 characters and becomes "for (int i = 0; i < n; +...".
			if (maxLength >= 0 && result.Length > maxLength)
				result = result.Substring(0, maxLength-3) + "...";
			return result;
		}

		#region properties

        internal bool IsWithTitle {
            get { return Mask.HasFlag(TypeMask.WithTitle); }
        }

		internal bool IsWithShortcut {
			get { return Mask.HasFlag(TypeMask.WithShortcut); }
		}

		internal bool IsWithClipboard {
			get { return Mask.HasFlag(TypeMask.WithClipboard); }
		}

		internal bool IsWithSelected {
			get { return Mask.HasFlag(TypeMask.WithSelected); }
		}

		/// <summary>
		/// HasFlag needs every bit of the tested value, which matters for the composite FromUsage
		/// values below.
		/// </summary>
		internal bool IsSuggestionsForType {
			get { return Mask.HasFlag(TypeMask.SuggestionsForType); }
		}

		internal bool IsRefactoring {
			get { return Mask.HasFlag(TypeMask.Refactoring); }
		}

		internal bool IsCreateFromUsage {
			get { return Mask.HasFlag(TypeMask.FromUsageClass); }
		}

		internal bool IsRequired {
			get { return Mask.HasFlag(TypeMask.Required); }
		}

		/// <summary>
		/// The two prefixes include their trailing space, which SetTitle strips and FullTitle adds
		/// back.
		/// </summary>
		private const string SFTypeStart = "SuggestionsForType ";
		private const string RefactStart = "Refactor ";
		/// <summary>
		/// Checked against the full title before the "Refactor " prefix is removed.
		/// </summary>
		private const string FromUsageStart = "Refactor Create From Usage Class";
		private const string SelectedId = "$selected$";
		private const string ClipboardId = "$clipboard$";
		private const string SurroundWith = "SurroundWith=";
		/// <summary>
		/// Built-in SuggestionsForType titles for IsDefaultSuggestionsForType.
		/// </summary>
		private static string[] cpp_dflt_SFT = new string[] { "bool", "BOOL", "class", "HANDLE",
			"HRESULT", "loop", "switch", "VARIANT_BOOL" };
		private static string[] cs_dflt_SFT = new string[] { "bool", "Boolean", "class", "loop", "switch" };
		/// <summary>
		/// Exact titles that SetTitle marks as Required for C++ and C#.
		/// </summary>
		private static string[] cpp_rqrd = new string[] { "namespace (VA)", "#ifdef (VA)", "#region (VA)", "{...}", "(...)" };
		private static string[] cs_rqrd = new string[] { "namespace (VA)", "#region (VA)", "{...}", "(...)" };

        /// <summary>
        /// Returns the index of the matching filter in the sequence; null entries are skipped but
        /// still counted, so indexes match positions.
        /// </summary>
        internal static int FindFilter(
            IEnumerable<SnippetFilter> filters, Snippet snippet, bool best_match = false)
        {
            if (null == snippet || null == filters)
                return -1;

            // First-match mode: if no filter applies, the loop runs out and the last index is
            // returned, or -1 for an empty sequence.
            if (!best_match) {
            int index = -1;
            foreach (SnippetFilter f in filters) {
                ++index;
                if (null == f) continue;

                if (f.AppliesTo(snippet, true))
                    break;
            }
            return index;
            }
            else {
                int index = -1, result_index = -1, result_weight = -1;
                foreach (SnippetFilter f in filters) {
                    ++index;
                    if (null == f) continue;
                    int weight = f.MatchingWeight(snippet);
                    // Strict comparison, so the earliest filter wins a tie; -1 comes back if every
                    // entry is null or every weight is -1 or less.
                    if (weight > result_weight) {
                        result_index = index;
                        result_weight = weight;
                    }
                }
                return result_index;
            }
        }

        /// <summary>
        /// Same two modes as the overload above, applied to a group of snippets.
        /// </summary>
        internal static int FindFilter(
            IEnumerable<SnippetFilter> filters, IEnumerable<Snippet> snippets, bool best_match = false)
        {
            if (null == snippets || null == filters)
                return -1;

            if (!best_match) {
            int index = -1;
            foreach (SnippetFilter f in filters) {
                ++index;
                if (null == f) continue;

                if (f.AppliesTo(snippets, true))
                    break;
            }
            return index;
            }
            else {
                int index = -1, result_index = -1, result_weight = -1;
                foreach (SnippetFilter f in filters) {
                    ++index;
                    if (null == f) continue;

                    int weight = f.MatchingWeight(snippets);
                    if (weight > result_weight) {
                        result_index = index;
                        result_weight = weight;
                    }
                }
                return result_index;
            }
        }

        /// <summary>
        /// Null-guarded wrappers; the second overload also requires the snippet's language to equal
        /// lng.
        /// </summary>
        internal static bool AppliesTo(Snippet snippet, SnippetFilter filter)
		{
			if (null == snippet || null == filter)
				return false;
			return filter.AppliesTo(snippet, true);
		}

		internal static bool AppliesTo(Snippet snippet, SnippetFilter filter, Language lng)
		{
			if (null == snippet || null == filter)
				return false;
			if (snippet.LanguageId != lng)
				return false;
			return filter.AppliesTo(snippet, true);
		}

		internal void SetTitle(string title, bool is_full_title)
		{
			if (is_full_title) {
				// A full title carries its kind, so the kind bits are cleared and then set again
				// from the prefix.
				m_type_mask &= ~(TypeMask.SuggestionsForType | TypeMask.Refactoring
								| TypeMask.Required);
				// E.g. "Refactor Create From Usage Class" sets Refactoring and FromUsageClass and
				// stores "Create From Usage Class".
				if (title.StartsWith(RefactStart)) {
					m_shortcut = m_special_shortcut = String.Empty;
					m_type_mask |= TypeMask.Refactoring;
					if (title.StartsWith(FromUsageStart))
						m_type_mask |= TypeMask.FromUsageClass;
					title = title.Substring(RefactStart.Length);
				}
				else if (title.StartsWith(SFTypeStart)) {
					m_shortcut = m_special_shortcut = String.Empty;
					m_type_mask |= TypeMask.SuggestionsForType;
					// E.g. "SuggestionsForType bool" stores "bool" with the SuggestionsForType
					// flag.
					title = title.Substring(SFTypeStart.Length);
				}
				else if ((Language.Cpp == LanguageId
							&& -1 != Array.IndexOf<String>(cpp_rqrd, title))
						|| (Language.CSharp == LanguageId
							&& -1 != Array.IndexOf<String>(cs_rqrd, title))) {
					// A required title is matched whole and keeps its text; only the shortcut
					// fields are cleared.
					m_shortcut = m_special_shortcut = String.Empty;
					m_type_mask |= TypeMask.Required;
				}
			}
			// Mask changes made above are not announced on their own; notification and the version
			// bump happen only when the stored title text changes.
			if (m_title != title) {
                if (!String.IsNullOrEmpty(title))
                    m_type_mask |= TypeMask.WithTitle;
                else
                    m_type_mask &= ~TypeMask.WithTitle;

                m_title = title;
				OnPropertyChanged("Title", "FullTitle",
					"LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
			}
		}

		internal string Title
		{
			get { return m_title; }
			set { SetTitle(value, false); }
		}
		internal string FullTitle
		{
			get
			{                                
				// Adds back the prefix SetTitle removed, so "Refactor X" survives a round trip;
				// required titles have no prefix.
				if (IsRefactoring)
					return RefactStart + m_title;
				if (IsSuggestionsForType)
					return SFTypeStart + m_title;
				return m_title;
			}
			set { SetTitle(value, true); }
		}
		
		internal string FullShortcut
		{
			get
			{
				// E.g. shortcut "for" and special "x" give "for SurroundWith=x" while the code
				// contains $selected$, and just "for" otherwise.
				bool s1_empty = String.IsNullOrWhiteSpace(m_shortcut);
				bool s2_empty = String.IsNullOrWhiteSpace(m_special_shortcut);
				if (s1_empty && s2_empty)
					return String.Empty;

				StringBuilder sb = new StringBuilder();
				if (!s1_empty)
					sb.Append(m_shortcut.Trim());
				if (!s2_empty && IsWithSelected) {
					if (sb.Length > 0)
						sb.Append(' ');
					sb.Append(SurroundWith);
					sb.Append(m_special_shortcut.Trim());
				}
				return sb.ToString();
			}
			set
			{
				// value must not be null: it differs from the empty getter result and then IndexOf
				// is called on it.
				if (FullShortcut != value) {
					bool any = false;
					if (value.IndexOf(SurroundWith) >= 0) {
						m_shortcut = m_special_shortcut = String.Empty;
						// Tokens are split on spaces; only the first character after the marker is
						// kept, and a later plain token replaces an earlier one. E.g. "for
						// SurroundWith=xy" gives shortcut "for" and special "x".
						foreach (string token in value.Split(new char[]{' '})) {
							string trimmed = token.Trim();
							int offset = trimmed.IndexOf(SurroundWith);
							if (-1 != offset) {
								offset += SurroundWith.Length;
								if (trimmed.Length > offset) {
									m_special_shortcut = trimmed.Substring(offset, 1);
									any = true;
								}
							}
							else if (trimmed.Length > 0) {
								m_shortcut = trimmed;
								any = true;
							}
						}
					}
					else {
						// Without the marker the whole value is stored untrimmed as the shortcut.
						m_shortcut = value;
						m_special_shortcut = String.Empty;
						any = !String.IsNullOrWhiteSpace(m_shortcut);
					}
					// The flag follows whether any shortcut part was found.
					if (any)
						m_type_mask |= TypeMask.WithShortcut;
					else
                        m_type_mask &= ~TypeMask.WithShortcut;
					
					OnPropertyChanged("Shortcut", "SpecialShortcut", "FullShortcut", "ShortcutStr",
						"LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
				}
			}
		}
		/// <summary>
		/// Display form of FullShortcut, e.g. "for 'x'".
		/// </summary>
		internal string ShortcutStr
		{
			get
			{
				bool s1_empty = String.IsNullOrWhiteSpace(m_shortcut);
				bool s2_empty = String.IsNullOrWhiteSpace(m_special_shortcut);
				if (s1_empty && s2_empty)
					return String.Empty;

				StringBuilder sb = new StringBuilder();
				if (!s1_empty)
					sb.Append(m_shortcut.Trim());
				if (!s2_empty && IsWithSelected) {
					if (sb.Length > 0)
						sb.Append(' ');
					sb.Append('\'');
					sb.Append(m_special_shortcut.Trim());
					sb.Append('\'');
				}
				return sb.ToString();
			}
		}

		internal string Shortcut
		{
			get { return m_shortcut; }
			set
			{
				if (m_shortcut != value) {
					m_shortcut = value;
					// The flag is recomputed from both parts, so clearing one part keeps
					// WithShortcut while the other is set.
					if (!String.IsNullOrWhiteSpace(m_shortcut)
						|| !String.IsNullOrWhiteSpace(m_special_shortcut))
						m_type_mask |= TypeMask.WithShortcut;
					else
						m_type_mask &= ~TypeMask.WithShortcut;

					OnPropertyChanged("Shortcut", "FullShortcut", "ShortcutStr",
						"LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
				}
			}
		}

		/// <summary>
		/// Mirrors Shortcut: both parts decide the WithShortcut flag.
		/// </summary>
		internal string SpecialShortcut
		{
			get { return m_special_shortcut; }
			set
			{
				if (m_special_shortcut != value) {
					m_special_shortcut = value;
					if (!String.IsNullOrWhiteSpace(m_shortcut) || !String.IsNullOrWhiteSpace(m_special_shortcut))
						m_type_mask |= TypeMask.WithShortcut;
					else
						m_type_mask &= ~TypeMask.WithShortcut;

					OnPropertyChanged("SpecialShortcut", "FullShortcut", "ShortcutStr",
						"LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
				}
			}
		}

		/// <summary>
		/// Notifies only when the text differs.
		/// </summary>
		internal string Description
		{
			get { return m_description; }
			set
			{
				if (m_description != value) {
					m_description = value;
					OnPropertyChanged("Description",
						"LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
				}
			}
		}

		internal TextDocument CodeDocument { get { return m_code_doc; } }
		internal string Code
		{
			get { return m_code_doc.Text; }
			// Line endings are normalized to Environment.NewLine before storing, and the
			// document's TextChanged handler does the flag and version update.
			set { m_code_doc.Text = TextUtilities.NormalizeNewLines(value, Environment.NewLine); }
		}

		void m_code_doc_TextChanged(object sender, EventArgs e)
		{
			// the presence of $?$ require reevaluation
		    m_is_user_input = null;

			// Case-sensitive substring tests keep WithSelected and WithClipboard in step with the
			// code text.
			if (Code.Contains(SelectedId))
				m_type_mask |= TypeMask.WithSelected;
			else
				m_type_mask &= ~TypeMask.WithSelected;

			if (Code.Contains(ClipboardId))
				m_type_mask |= TypeMask.WithClipboard;
			else
				m_type_mask &= ~TypeMask.WithClipboard;

            // Bumps the version, which invalidates the cached visuals and the IsEdited cache.
            OnPropertyChanged("Code",
                "LBI_Content_Normal", "LBI_Content_Selected", "LBI_Content_Highlighted", "LBI_ToolTip");
        }

		#endregion properties

		/// <summary>
		/// Each read creates a new copy with its own document and creation number but the same
		/// parent.
		/// </summary>
		internal Snippet Duplicate { get { return new Snippet(this); } }

		public override string ToString() { return DisplayName; }

		public object Clone() { return new Snippet(this); }

		/// <summary>
		/// A non-Snippet argument becomes null and sorts this snippet after it.
		/// </summary>
		int IComparable.CompareTo(object obj) { return CompareTo(obj as Snippet); }
		/// <summary>
		/// Orders by the parent filter, or by SnippetComparers.PrimarySecondary without one; equal
		/// keys fall back to creation order, so distinct snippets never compare equal.
		/// </summary>
		public int CompareTo(Snippet other)
		{
		    if (null == other)
		        return 1;

			int result = 0;
			if (null != m_parent && null != m_parent.SnippetFilter)
				result = m_parent.SnippetFilter.Compare(this, other);
			else
				result = SnippetComparers.PrimarySecondary.Compare(this, other);

            if (result == 0)
                result = m_global_index.CompareTo(other.m_global_index);

			return result;
		}

		/// <summary>
		/// Generate and assign shortcut value from current code
		/// </summary>
		internal void SetShortcutByCode() {
			// Takes the first three non-whitespace characters, skipping digits only before the
			// first kept one, and lowercases them.
			StringBuilder shortcut = new StringBuilder();
			string code = Code;
			for (int i = 0; i < code.Length; ++i) {
				char cur = code[i];
				// Whitespace is always skipped without ending the scan, e.g. "  2 Foo Bar" gives
				// "foo" and "x = 1" gives "x=1".
				if (shortcut.Length > 0 && !Char.IsWhiteSpace(cur))
					shortcut.Append(cur);
				else if (!Char.IsWhiteSpace(cur) && !Char.IsDigit(cur))
					shortcut.Append(cur);
				if (shortcut.Length >= 3)
					break;
			}
			// Goes through the Shortcut setter, so the flag and notifications follow.
			Shortcut = shortcut.ToString().ToLower();
		}
        
		/// <summary>
		/// Get snippet represented as VA XML
		/// </summary>
		internal string GetXML(Encoding encoding = null)
		{
		    // Indent with an empty indent string puts each element on its own line without leading
		    // spaces.
		    var settings = new XmlWriterSettings();
			if (null != encoding)
				settings.Encoding = encoding;
			settings.Indent = true;
			settings.IndentChars = "";
            settings.NewLineChars = Environment.NewLine;
			// Newlines inside the code are written as they are.
			settings.NewLineHandling = System.Xml.NewLineHandling.None;
			settings.CheckCharacters = true;
			settings.OmitXmlDeclaration = true;

			StringBuilder sb = new StringBuilder();
			XmlWriter writer = XmlWriter.Create(sb, settings);
			// WriteXml catches its own errors, so a failure leaves partial or empty text instead
			// of throwing.
			WriteXml(writer);
			writer.Close();
		
			return sb.ToString();
		}

		/// <summary>
		/// Assign snippet parameters from VA XML
		/// </summary>
		internal bool SetXML(string xml)
		{
			// Returns false when no VA_Snippet element is found or reading fails.
			bool result = false;

			StringReader sr = new StringReader(xml);
			try {
				using (XmlTextReader reader = new XmlTextReader(sr)) {
					// The reader now owns the string reader, so finally disposes it only if
					// creating the reader threw.
					sr = null;
					// No resolver, so external references in the text are not loaded.
					reader.XmlResolver = null;
					// Significant whitespace is kept so code indentation survives.
					reader.WhitespaceHandling = WhitespaceHandling.Significant;
					reader.Normalization = false;
					result = ReadXml(reader);
				}
			}
			finally {
				if (null != sr) {
					((IDisposable)sr).Dispose();
				}
			}
			return result;
		}

		/// <summary>
		/// Check if given content is VA XML snippet
		/// </summary>
		internal static bool IsVASnippetXML(string xml)
		{
			// Parsed as a fragment, so text without a declaration or with several top-level
			// elements is accepted; any element named VA_Snippet gives true and a parse error
			// gives false.
			try {
				using (var reader = new XmlTextReader(xml, XmlNodeType.Element, null)) {
					reader.XmlResolver = null;
					while (reader.Read()) {
						if (reader.Name == "VA_Snippet")
							return true;
					}
				}
			}
			catch { /* not an xml */ }
			return false;
		}

		/// <summary>
		/// Loads snippet parameters from VA XML
		/// </summary>
		public bool ReadXml(XmlReader reader)
		{
			// Exceptions, including any thrown by Set, are swallowed and reported as false.
			try {
				while (reader.Read()) {
					// Only the first VA_Snippet element is read; the method returns after it.
					if (reader.Name == "VA_Snippet") {
						string tlang = String.Empty;
						string ttitle = String.Empty;
						string tshortcut = String.Empty;
						string tdescription = String.Empty;
						string tcode = String.Empty;

						// Reads the whole element subtree; missing children stay empty, unknown
						// ones are ignored, and a repeated child overwrites the earlier value.
						XElement eSnippet = XNode.ReadFrom(reader) as XElement;
						var childPaths = from child in eSnippet.Elements()
										 select child;
						foreach (var child in childPaths) {
							switch (child.Name.ToString()) {
								case "Language":
									tlang = child.Value ?? String.Empty;
									break;
								case "Title":
									ttitle = child.Value ?? String.Empty;
									break;
								case "Shortcut":
									tshortcut = child.Value ?? String.Empty;
									break;
								case "Description":
									tdescription = child.Value ?? String.Empty;
									break;
								case "Code":
									tcode = child.Value ?? String.Empty;
									break;
								default:
									break;
							}
						}

						// Set resets the mask and makes the loaded values the baseline, so the
						// snippet is not reported as edited.
						Set(tlang, tdescription, tcode, tshortcut, ttitle);

						return true;
					}
				}
			}
			catch { /* not an xml */ }
			return false;
		}

		/// <summary>
		/// Returns snippet parameters represented in VA XML
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			try {
				// Empty values become null so those elements are written empty; ReadXml reads them
				// back as empty strings.
				Func<string, string> setNull = (s) => String.IsNullOrEmpty(s) ? null : s;
				new XElement("VA_Snippet",
					new XElement("Language",    setNull(LanguageName)),
					new XElement("Title",       setNull(FullTitle)),
					new XElement("Shortcut",    setNull(FullShortcut)),
					new XElement("Description", setNull(Description)),
					new XElement("Code",        setNull(Code)))
				.WriteTo(writer);
			}
			catch { /* error writing to xml */ }
		}

		#region internal types and code

		[Flags]
		internal enum TypeMask {
			Empty = 0, WithTitle = 1, WithShortcut = 2, WithSelected = 4, WithClipboard = 8,
			/// <summary>
			/// FromUsageClass and FromUsageMethod include the Refactoring bit, so both also count
			/// as refactoring.
			/// </summary>
			SuggestionsForType = 16, Refactoring = 32, FromUsageClass = 96, FromUsageMethod = 160,
			Required = 256, All = 375
		};

		/// <summary>
		/// Set by the constructors, Set and the LanguageId setter; SetTitle reads it for the
		/// required-title check.
		/// </summary>
		Language m_language_id;
		TypeMask m_type_mask;
		/// <summary>
		/// Cleared by OnCleanup; filter-based display, validation and comparison then use their
		/// fallbacks.
		/// </summary>
		SnippetsManager m_parent;

		#endregion internal types and code

		#endregion class Snippet

	}

}
