/*
 * Wraps an AvalonEdit text editor for the snippet editor: it sets dark or light colors from the
 * host's Fonts and Colors settings, loads XSHD syntax highlighting per snippet language, paints
 * $…$ and %…% placeholders, and offers a completion list for reserved $ keywords as the user
 * types. The constructor wires event handlers and creates the nested helpers: a line colorizer, a
 * background renderer for search hits and a hover tooltip handler. SetLanguage must run before the
 * colorizer and renderer take effect, because it is what inserts them into the text view.
 * EditorColors reads and caches theme colors for the whole class, and Cleanup detaches everything
 * before the editor is discarded.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using VaWPFTheming;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Globalization;

namespace VASnippetEditor
{
	/// <summary>
	/// Owns one editor for its lifetime; after Cleanup the editor reference is null and every
	/// property that reads it would throw.
	/// </summary>
	internal class AvalonEditHandler
	{
		private ICSharpCode.AvalonEdit.TextEditor m_editor;

		/// <summary>
		/// Created lazily by the TextChanged handler and reset to null by the window's Closed
		/// event, so a non-null value means a completion window is currently showing.
		/// </summary>
		private ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow m_completionWindow = null;

		/// <summary>
		/// When false, no colorizer or tooltip handler is created and typing '$' never opens
		/// completion; only the search-hit renderer remains.
		/// </summary>
		internal bool HandleReservedStrings { get; private set; } = true;

		private VAPlaceholdersColorizer m_colorizer = null;
		private HLBackgroundRenderer m_hl_render = null;
		private ToolTipHandler m_ttHandler = null;
		private Pen col_rul_pen;

		/// <summary>
		/// Indexed by the integer value of Snippet.Language, so the order must match that enum.
		/// Positions 5 and 6 are null, which makes SetLanguage clear highlighting for those
		/// languages, and "VATE_VB" appears twice so two language values share one definition.
		/// </summary>
		private static string[] hl_names_va =
		{
			"VATE_CPP", "VATE_CS", "VATE_HTML", "VATE_JAVA", "VATE_JS", null, null,
			"VATE_VB", "VATE_VB", "VATE_XML", "VATE_XAML", "VATE_UC"
		};

		private static SolidColorBrush GetFrozenBrush(byte r, byte g, byte b) { return GetFrozenBrush(Color.FromRgb(r, g, b)); }
		/// <summary>
		/// Freezing makes the brush immutable, which lets WPF skip change tracking and share the
		/// brush across threads; brushes that cannot be frozen are returned unfrozen.
		/// </summary>
		private static SolidColorBrush GetFrozenBrush(Color color)
		{
			SolidColorBrush retval = new SolidColorBrush(color);
			if (retval.CanFreeze)
				retval.Freeze();
			return retval;
		}
		private static Pen GetFrozenPen(Brush brush, double thickness)
		{
			Pen retval = new Pen(brush, thickness);
			if (retval.CanFreeze)
				retval.Freeze();
			return retval;
		}

		/// <summary>
		/// The colorizer and tooltip handler exist only when reserved_strings is true, while the
		/// search-hit renderer is always created. None of them is attached to the text view here;
		/// SetLanguage does that.
		/// </summary>
		internal AvalonEditHandler(ICSharpCode.AvalonEdit.TextEditor editor, bool reserved_strings = true)
		{
			m_editor = editor;

			if (reserved_strings)
			{
				m_colorizer = new VAPlaceholdersColorizer();
			}

			m_hl_render = new HLBackgroundRenderer(m_editor);

			if (reserved_strings)
				m_ttHandler = new ToolTipHandler(m_editor);

			HandleReservedStrings = reserved_strings;

			m_editor.TextChanged
				+= new EventHandler(m_editor_TextChanged);

			m_editor.TextArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
			m_editor.TextArea.GotKeyboardFocus += TextArea_GotKeyboardFocus;

			// IsDarkEditor looks at the Plain Text background first and falls back to the
			// application theme, so the editor follows the code editor's colors rather than the
			// tool window's.
			if (EditorColors.IsDarkEditor)
			{
				m_editor.Background = GetFrozenBrush(0, 0, 0);
				m_editor.Foreground = GetFrozenBrush(220, 220, 220);

				m_editor.LineNumbersForeground = Brushes.Teal;

				m_editor.TextArea.TextView.LinkTextForegroundBrush = GetFrozenBrush(86, 156, 214);
				m_editor.TextArea.TextView.NonPrintableCharacterBrush = GetFrozenBrush(90, 90, 90);
			}
			else
			{
				m_editor.Background = Brushes.White;
				m_editor.Foreground = Brushes.Black;

				m_editor.LineNumbersForeground = Brushes.Teal;

				m_editor.TextArea.TextView.LinkTextForegroundBrush = Brushes.Blue;
			}

			// A zero corner radius and no border give a flat selection until the first focus event
			// installs its own border pen.
			m_editor.TextArea.SelectionCornerRadius = 0;
			m_editor.TextArea.SelectionBorder = null;

			// Dotted tomato ruler pen, frozen once here and handed to the text view only when
			// ShowColumnRuler is switched on.
			this.col_rul_pen = new Pen( Brushes.Tomato, 1.5);
			this.col_rul_pen.DashStyle = DashStyles.Dot;
			this.col_rul_pen.DashCap = PenLineCap.Round;
			this.col_rul_pen.Freeze();
		}

		/// <summary>
		/// Focused selection uses the system highlight color at 40% alpha; the border uses the same
		/// brush so the selection has no visible outline of a different color.
		/// </summary>
		private void TextArea_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var c = SystemColors.HighlightColor;
			c.ScA = 0.40f;

			m_editor.TextArea.SelectionBrush = GetFrozenBrush(c);
			m_editor.TextArea.SelectionBorder = GetFrozenPen(m_editor.TextArea.SelectionBrush, 1);
			m_editor.TextArea.SelectionForeground = null;
			m_editor.InvalidateVisual();
		}

		/// <summary>
		/// Unfocused selection uses the darker control color at 30% alpha, so the selection stays
		/// visible but reads as inactive.
		/// </summary>
		private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var c = SystemColors.ControlDarkColor;
			c.ScA = 0.30f;

			m_editor.TextArea.SelectionBrush = GetFrozenBrush(c);
			m_editor.TextArea.SelectionBorder = GetFrozenPen(m_editor.TextArea.SelectionBrush, 1);
			m_editor.TextArea.SelectionForeground = null;
			m_editor.InvalidateVisual();
		}

		/// <summary>
		/// Unsubscribes before clearing the document and editor, so no handler runs against a
		/// half-torn-down editor; each helper's own Cleanup is called before its reference is
		/// dropped.
		/// </summary>
		internal void Cleanup()
		{
			if (m_editor != null)
			{
				m_editor.TextChanged -= m_editor_TextChanged;

				m_editor.TextArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
				m_editor.TextArea.GotKeyboardFocus -= TextArea_GotKeyboardFocus;

				m_editor.Document = null;
				m_editor.SyntaxHighlighting = null;
				m_editor = null;
			}

			m_colorizer = null;

			if (m_ttHandler != null)
			{
				m_ttHandler.Cleanup();
				m_ttHandler = null;
			}

			if (m_hl_render != null)
			{
				m_hl_render.Cleanup();
				m_hl_render = null;
			}

			this.col_rul_pen = null;

			m_completionWindow = null;
		}

		/// <summary>
		/// Output holder for PlaceholderFromPosition; Start is a document offset, not a
		/// line-relative index.
		/// </summary>
		internal class StartAndLength
		{
			public int Start;
			public int Length;
		}

		/// <summary>
		/// Returns null when the point lies outside any text position, for example below the last
		/// line.
		/// </summary>
		internal static string PlaceholderFromPoint(ICSharpCode.AvalonEdit.TextEditor textEditor, ref Point pt, bool dollar, bool percent, StartAndLength start_and_length = null)
		{
			var pos = textEditor.GetPositionFromPoint(pt);
			if (pos != null)
			{
				return PlaceholderFromPosition(textEditor, pos.Value, dollar, percent, start_and_length);
			}

			return null;
		}

		/// <summary>
		/// Searches only the line under the position. Dollar placeholders are tried before percent
		/// ones, so a spot covered by both returns the dollar form. Example: line "int $x$;" at
		/// column 6 gives index 5; "$x$" has Index 4 and Length 3, 4 &lt;= 5 &lt; 7, so "$x$" is
		/// returned.
		/// </summary>
		internal static string PlaceholderFromPosition(ICSharpCode.AvalonEdit.TextEditor textEditor, ICSharpCode.AvalonEdit.TextViewPosition pos, bool dollar, bool percent, StartAndLength start_and_length = null)
		{
			var line = textEditor.Document.GetLineByNumber(pos.Line);
			string text = textEditor.Document.GetText(line.Offset, line.Length);

			if (!String.IsNullOrEmpty(text))
			{
				int index = pos.Column - 1;	// column is not index but character position

				if (dollar)
				{
					// The hit test is half-open, [Index, Index + Length), so the character just
					// after a closing '$' does not belong to the placeholder.
					foreach (var item in Placeholder.GetAllDollarEnclosed(text, true))
					{
						var ph = item;
						if (ph.Index <= index && (ph.Index + ph.Length) > index)
						{
							if (ph.isUserKW && ph.subItems.Count > 0)	// ${x=$Mod$ $Name$ $Model$} -> $Name$, not the entire placeholder
							{
								foreach (var s in ph.subItems)
								{
									if (s.Index <= index && (s.Index + s.Length) > index)
									{
										ph = s;
										break;
									}
								}
							}

							// Line-relative indices are turned into document offsets by adding
							// line.Offset, so callers can select or replace the text directly.
							if (start_and_length != null)
							{
								start_and_length.Start = line.Offset + ph.Index;
								start_and_length.Length = ph.Length;
							}
							return text.Substring(ph.Index, ph.Length);
						}
					}
				}

				// Percent matches come straight from the regex and are returned as matched,
				// including both '%' signs.
				if (percent)
				{
					var matches = Placeholder.GetPercentMatches(text);
					foreach (var item in matches)
					{
						var m = item;
						if (m.Index <= index && (m.Index + m.Length) > index)
						{
							if (start_and_length != null)
							{
								start_and_length.Start = line.Offset + m.Index;
								start_and_length.Length = m.Length;
							}
							return m.Value;
						}
					}
				}
			}

			return null;
		}

		internal int ColumnRulerPosition
		{
			get
			{
				return m_editor.Options.ColumnRulerPosition;
			}
			set
			{
				m_editor.Options.ColumnRulerPosition = value;
			}
		}

		internal bool WordWrap
		{
			get
			{
				return m_editor.WordWrap;
			}
			set
			{
				m_editor.WordWrap = value;
			}
		}

		/// <summary>
		/// Turning the ruler on also installs the dotted pen; turning it off leaves the pen
		/// assigned but hidden.
		/// </summary>
		internal bool ShowColumnRuler
		{
			get
			{
				return m_editor.Options.ShowColumnRuler;
			}
			set
			{
				if (value)
					m_editor.TextArea.TextView.ColumnRulerPen = this.col_rul_pen;
				m_editor.Options.ShowColumnRuler = value;
			}
		}

		internal bool ShowLineNumbers
		{
			get
			{
				return m_editor.ShowLineNumbers;
			}
			set
			{
				m_editor.ShowLineNumbers = value;
			}
		}

		internal bool ShowTabs
		{
			get
			{
				return m_editor.Options.ShowTabs;
			}
			set
			{
				m_editor.Options.ShowTabs = value;
			}
		}

		internal bool ShowSpaces
		{
			get
			{
				return m_editor.Options.ShowSpaces;
			}
			set
			{
				m_editor.Options.ShowSpaces = value;
			}
		}

		internal bool ShowEndOfLine
		{
			get
			{
				return m_editor.Options.ShowEndOfLine;
			}
			set
			{
				m_editor.Options.ShowEndOfLine = value;
			}
		}

		/// <summary>
		/// Reading this property also writes: it takes a majority vote over the three flags and
		/// sets all of them to the winner. Example: tabs on, spaces off, end-of-line off gives two
		/// falses against one true, so all three become false and false is returned.
		/// </summary>
		internal bool ShowUnprintables
		{
			get
			{
				int falses = 0;
				int trues = 0;

				if (ShowTabs)
					trues++;
				else
					falses++;
				if (ShowSpaces)
					trues++;
				else
					falses++;
				if (ShowEndOfLine)
					trues++;
				else
					falses++;

				if (falses > trues)
				{
					ShowTabs = ShowSpaces = ShowEndOfLine = false;
					return false;
				}

				ShowTabs = ShowSpaces = ShowEndOfLine = true;
				return true;
			}
			set
			{
				ShowTabs = ShowSpaces = ShowEndOfLine = value;
			}
		}

		/// <summary>
		/// Clears FontWeight on every rule and span color reachable from ruleSet, recursing into
		/// nested span rule sets. The shared affected list records each rule and span already
		/// visited, so shared or cyclic references are processed once and the recursion ends.
		/// </summary>
		internal void UnboldRuleset(ICSharpCode.AvalonEdit.Highlighting.HighlightingRuleSet ruleSet, List<object> affected = null)
		{
			if (affected == null)
				affected = new List<object>();

			if (ruleSet != null)
			{
				if (ruleSet.Rules != null)
				{
					foreach (var rule in ruleSet.Rules)
					{
						if (affected.Contains(rule))
							continue;

						// A null FontWeight means the color no longer overrides the weight, so the
						// text uses the editor's normal font weight.
						if (rule.Color != null)
							rule.Color.FontWeight = null;
						affected.Add(rule);
					}
				}

				if (ruleSet.Spans != null)
				{
					foreach (var span in ruleSet.Spans)
					{
						if (affected.Contains(span))
							continue;

						if (span.StartColor != null)
							span.StartColor.FontWeight = null;
						if (span.EndColor != null)
							span.EndColor.FontWeight = null;
						affected.Add(span);

						UnboldRuleset(span.RuleSet, affected);
					}
				}
			}
		}

		/// <summary>
		/// Passing a null filter clears current hits without starting a search. The separator pen
		/// color comes from the Plain Text background, or the system window brush when no
		/// background is defined.
		/// </summary>
		internal void UpdateHLRanges(SF_Searching filter = null, Brush highlight = null)
		{
			m_hl_render.BGBrush = highlight;
			FACItem pt = EditorColors.GetItem("Plain Text");
			m_hl_render.SepBrush = (pt == null || (!pt.Bg.HasValue)) ? SystemColors.WindowBrush : pt.BgBrush;
			m_hl_render.UpdateAsync_(filter, m_editor);
		}

		/// <summary>
		/// Negative values and the End marker are outside hl_names_va and are ignored, which also
		/// leaves the current highlighting untouched.
		/// </summary>
		internal void SetLanguage(Snippet.Language language)
		{
			if (language < 0 || language == Snippet.Language.End)
				return;

			try
			{
				if (!String.IsNullOrEmpty(hl_names_va[(int)language]))
				{
					// The definition is read as an embedded resource whose name is the project
					// namespace, the folder and the table entry, e.g.
					// "VASnippetEditor.SyntaxHighlighting.VATE_CS.xshd".
					string res = "VASnippetEditor.SyntaxHighlighting." + hl_names_va[(int)language] + ".xshd";

					using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
					{
						using (XmlTextReader reader = new XmlTextReader(s))
						{
							m_editor.SyntaxHighlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);
						}
					}

					// The XSHD colors suit a light background, so in a dark editor the named
					// colors are overwritten by matching names; names not listed keep their file
					// colors.
					if (m_editor.SyntaxHighlighting != null && EditorColors.IsDarkEditor)
					{
						var colorString = new ColorHLBrush(Color.FromRgb(214, 157, 133));
						var colorKeyword = new ColorHLBrush(Color.FromRgb(86, 156, 214));
						var colorComment = new ColorHLBrush(Color.FromRgb(87, 166, 74));
						var colorAttrName = new ColorHLBrush(Color.FromRgb(156, 220, 254));
						var colorAttrValue = new ColorHLBrush(Color.FromRgb(200, 200, 200));
						var colorTag = new ColorHLBrush(Color.FromRgb(128, 128, 128));

						var colList = m_editor.SyntaxHighlighting.NamedHighlightingColors;
						foreach (var col in colList)
						{
							if (col.Name == "String" || col.Name == "Character")
								col.Foreground = colorString;
							else if (col.Name == "Comment")
								col.Foreground = colorComment;
							else if (col.Name == "Keywords" || col.Name == "Preprocessor" || col.Name == "TagName")
								col.Foreground = colorKeyword;
							else if (col.Name == "AttrName" || col.Name == "Escape")
								col.Foreground = colorAttrName;
							else if (col.Name == "AttrValue")
								col.Foreground = colorAttrValue;
							else if (col.Name == "Tag")
								col.Foreground = colorTag;
						}
					}
				}
				else
				{
					m_editor.SyntaxHighlighting = null;
				}
			}
			finally
			{
				// Runs even if loading the definition throws, so placeholders and search hits
				// still render with or without highlighting.
				if (m_colorizer != null)
				{
					// Removing before inserting keeps repeated SetLanguage calls from adding the
					// colorizer more than once.
					if (m_editor.TextArea.TextView.LineTransformers.Contains(m_colorizer))
						m_editor.TextArea.TextView.LineTransformers.Remove(m_colorizer);

					if (m_editor.TextArea.TextView.LineTransformers.Count > 0)
					{
						// Colorizer has to be inserted after highlighting colorizer
						m_editor.TextArea.TextView.LineTransformers.Insert(1, m_colorizer);
					}
					else
					{
						m_editor.TextArea.TextView.LineTransformers.Add(m_colorizer);
					}
				}

				// The renderer is added only once; later calls find it already present.
				if (m_hl_render != null && !m_editor.TextArea.TextView.BackgroundRenderers.Contains(m_hl_render))
				{
					m_editor.TextArea.TextView.BackgroundRenderers.Add(m_hl_render);
				}
			}
		}

		/// <summary>
		/// Decides after each edit whether the completion window should be open. Every path that
		/// does not show the window ends by closing any open one, including exceptions, which are
		/// swallowed here.
		/// </summary>
		private void m_editor_TextChanged(object sender, EventArgs e)
		{
			var editor = sender as ICSharpCode.AvalonEdit.TextEditor;
			if (editor.Document == null)
			{
				if (m_completionWindow != null)
					m_completionWindow.Close();
				return;
			}

			try
			{
				// Scans back from the caret to the nearest '$' or whitespace on the current line.
				// If whitespace stops the scan, the word begins with that space and no completion
				// is offered; if nothing stops it, the word runs from the line start.
				var line = editor.Document.GetLineByNumber(editor.TextArea.Caret.Line);
				int start = editor.CaretOffset;
				while (start > line.Offset)
				{
					char ch = editor.Document.GetCharAt(--start);
					if (ch == '$' || Char.IsWhiteSpace(ch))
						break;
				}

				string word = editor.Document.GetText(start, editor.CaretOffset - start);
				// Keywords are matched by prefix with case ignored, and the word includes its
				// leading '$', so "$da" matches only keywords that begin with "$da". The groups
				// are read under ReservedString.m_lock.
				if (HandleReservedStrings && !String.IsNullOrEmpty(word) && word[0] == '$')
				{
					var found = new List<KeyValuePair<ReservedString, List<int>>>();
					lock (ReservedString.m_lock)
					{
						foreach (var group in ReservedString.Groups)
						{
							foreach (ReservedString rstr in group.Value)
							{
								var keywords = rstr.Keywords;
								var indices = new List<int>();
								for (int i = 0; i < keywords.Count; i++)
								{
									if (keywords[i].StartsWith(word, StringComparison.InvariantCultureIgnoreCase))
										indices.Add(i);
								}

								if (indices.Count > 0)
									found.Add(new KeyValuePair<ReservedString, List<int>>(rstr, indices));
							}
						}
					}

					if (found.Count > 0)
					{
						string text = editor.Document.GetText(line.Offset, line.Length);
						int caretColumn = editor.CaretOffset - line.Offset;
						int dollars = 0;
						int dollarsBefore = 0;
						int nextDollar = -1;
						// Counts all '$' on the line, those before the caret, and the document
						// offset of the first '$' at or after the caret; this tells whether the
						// caret sits inside an open or a closed placeholder.
						for (int i = 0; i < text.Length; i++)
						{
							if (text[i] == '$')
							{
								if (i < caretColumn)
									dollarsBefore++;
								else if (nextDollar == -1)
									nextDollar = i + line.Offset;
								dollars++;
							}
						}

						// Completion opens when the line has an unmatched '$' (typing "$da|"), or
						// when the caret is inside a pair whose closing '$' follows ("$da|$": one
						// dollar before, next one after).
						if (dollars % 2 != 0 || (dollarsBefore % 2 != 0 && nextDollar >= 0))
						{
							if (m_completionWindow == null)
							{
								// Filtering is off because the list is already filtered by prefix
								// above; the Closed handler resets the field so the next keystroke
								// builds a fresh window.
								m_completionWindow = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(m_editor.TextArea);
								m_completionWindow.CompletionList.IsFiltering = false;
								m_completionWindow.AllowsTransparency = true;
								m_completionWindow.BorderBrush = Brushes.Black;
								m_completionWindow.Closed += (s, args) => { m_completionWindow = null; };
							}

							var data = m_completionWindow.CompletionList.CompletionData;
							data.Clear();
							foreach (var item in found)
							{
								foreach (int kw_id in item.Value)
									data.Add(new ResStrCompData(item.Key, kw_id));
							}

							// With an open placeholder the replaced range ends at the caret. With
							// a closed pair it extends past the closing '$' (nextDollar + 1), so
							// choosing "$date$" inside "$da|$" replaces the whole "$da$" instead
							// of leaving an extra '$'.
							m_completionWindow.StartOffset = start;
							if (dollars % 2 != 0)
								m_completionWindow.EndOffset = editor.TextArea.Caret.Offset;
							else
								m_completionWindow.EndOffset = nextDollar + 1;

							// found is non-empty here and every entry has at least one index, so
							// data[0] exists.
							m_completionWindow.CompletionList.SelectedItem = data[0];
							m_completionWindow.Show();
							return;
						}
					}
				}
			}
			catch
			{
			}

			if (m_completionWindow != null)
				m_completionWindow.Close();
		}

		/// <summary>
		/// Paints every $…$ placeholder red and each %NAME% whose name is a defined environment
		/// variable magenta, over whatever the syntax highlighter produced for the line.
		/// </summary>
		internal class VAPlaceholdersColorizer : DocumentColorizingTransformer
		{
			/// <summary>
			/// Built-in placeholders are bold and user keywords normal weight; nested sub-items are
			/// painted after their parent, so they win where the two overlap.
			/// </summary>
			private void ColorizePlaceholders(List<Placeholder> phList, int lineStartOffset)
			{
				if (phList == null) return;

				foreach (var item in phList)
				{
					var ph = item;

					ChangeLinePart
						(
							lineStartOffset + ph.Index,
							lineStartOffset + ph.Index + ph.Length,
							(VisualLineElement element) =>
							{
								var tf = element.TextRunProperties.Typeface;
								element.TextRunProperties.SetForegroundBrush(Brushes.Red);
								element.TextRunProperties.SetTypeface(new Typeface(tf.FontFamily, FontStyles.Normal, ph.isUserKW ? FontWeights.Normal : FontWeights.Bold, tf.Stretch));
							}
						);

					if (ph.subItems != null)
					{
						ColorizePlaceholders(ph.subItems, lineStartOffset);
					}
				}
			}

			protected override void ColorizeLine(DocumentLine line)
			{
				int lineStartOffset = line.Offset;
				var text = base.CurrentContext.Document.GetText(line);
				
				ColorizePlaceholders(Placeholder.GetAllDollarEnclosed(text, true), lineStartOffset);

				// Group 1 of the percent regex supplies the variable name, looked up in the
				// current process's environment at paint time.
				Match m = Placeholder.PercentEnclosedRegex.Match(text);
				while (m != null && m.Success)
				{
					var env_value = System.Environment.GetEnvironmentVariable(m.Groups[1].Value);
					if (env_value != null)
					{
						ChangeLinePart
							(
								lineStartOffset + m.Index,
								lineStartOffset + m.Index + m.Length,
								(VisualLineElement element) =>
								{
									var tf = element.TextRunProperties.Typeface;
									element.TextRunProperties.SetForegroundBrush(Brushes.Magenta);
									element.TextRunProperties.SetTypeface(new Typeface(tf.FontFamily, FontStyles.Normal, FontWeights.Normal, tf.Stretch));
								}
							);

						m = m.NextMatch();
					}
					else
					{
						// For an undefined variable the search restarts at its closing '%', so
						// that '%' can open the next match. Example: in "%A%B%" with A undefined,
						// the retry at the second '%' finds "%B%".
						m = Placeholder.PercentEnclosedRegex.Match(text, m.Index + m.Length - 1);
					}
				}
			}
		}

		/// <summary>
		/// A color entry from the Fonts and Colors storage. UInt32.MaxValue means no color, leaving
		/// Bg or Fg null.
		/// </summary>
		internal class FACItem
		{
			public FACItem(UInt32 bg, UInt32 fg, bool bold)
			{
				if (bg != UInt32.MaxValue)
					Bg = ColorFromCOLORREF(bg);
				if (fg != UInt32.MaxValue)
					Fg = ColorFromCOLORREF(fg);
				Bold = bold;
			}

			/// <summary>
			/// Example: 0x00332211 gives R = 0x11, G = 0x22, B = 0x33; the top byte is ignored.
			/// </summary>
			public static Color ColorFromCOLORREF(UInt32 rgb)
			{
				// COLORREF is stored in order: 0x00bbggrr
				return Color.FromRgb(
					(byte)((rgb & 0x000000ff)),
					(byte)((rgb & 0x0000ff00) >> 8),
					(byte)((rgb & 0x00ff0000) >> 16));
			}

			public void SetFgCOLORREF(UInt32 fg)
			{
				if (fg != UInt32.MaxValue)
					Fg = ColorFromCOLORREF(fg);
			}

			public void SetBgCOLORREF(UInt32 bg)
			{
				if (bg != UInt32.MaxValue)
					Bg = ColorFromCOLORREF(bg);
			}

			public Color? Bg { get; private set; }
			public Color? Fg { get; private set; }
			public bool Bold { get; private set; }

			private SolidColorBrush _fgBrush;
			/// <summary>
			/// Created on first read and cached; null while Fg has no value.
			/// </summary>
			public SolidColorBrush FgBrush
			{
				get
				{
					if (this._fgBrush == null)
					{
						if (Fg.HasValue)
						{
							this._fgBrush = new SolidColorBrush(Fg.Value);
						}
					}
					return this._fgBrush;
				}
			}

			private SolidColorBrush _bgBrush;
			public SolidColorBrush BgBrush
			{
				get
				{
					if (this._bgBrush == null)
					{
						if (Bg.HasValue)
						{
							this._bgBrush = new SolidColorBrush(Bg.Value);
						}
					}
					return this._bgBrush;
				}
			}
		}

		/// <summary>
		/// Reads editor colors from the host through its font and color storage service and caches
		/// one FACItem per item name until the theme version changes.
		/// </summary>
		internal class EditorColors
		{
			/// <summary>
			/// Compared with ThemeContext._version on every GetItem; a mismatch throws away the
			/// cache and starts a new one.
			/// </summary>
			private static UInt32 _version = 0;
			private static Dictionary<string, FACItem> _dic = null;

			/// <summary>
			/// Reaches the same settings through the DTE automation model; returns null whenever a
			/// link in the chain is missing.
			/// </summary>
			private static EnvDTE.FontsAndColorsItems FontsAndColors
			{
				get
				{
					var dte = VaWPFTheming.ThemeContext.DTE;
					if (dte != null)
					{
						var propTextEditor = dte.Properties["FontsAndColors", "TextEditor"];
						if (propTextEditor != null)
						{
							var prop = propTextEditor.Item("FontsAndColorsItems");
							if (prop != null)
								return prop.Object as EnvDTE.FontsAndColorsItems;
						}
					}
					return null;
				}
			}

			private static IVsFontAndColorStorage FontAndColorStorage
			{
				get
				{
					return VaWPFTheming.ThemeContext.GetService<SVsFontAndColorStorage>() as IVsFontAndColorStorage;
				}
			}

			private static IVsFontAndColorUtilities FontAndColorUtilities
			{
				get
				{
					return VaWPFTheming.ThemeContext.GetService<SVsFontAndColorStorage>() as IVsFontAndColorUtilities;
				}
			}

			private static IVsUIShell Shell
			{
				get
				{
					return VaWPFTheming.ThemeContext.UIShell;
				}
			}

			private static string GetRegistryRoot()
			{
				var localRegRoot = VaWPFTheming.ThemeContext.GetService<SLocalRegistry>() as ILocalRegistry4;
				if (localRegRoot != null)
				{
					uint regType;
					string regRoot;
					localRegRoot.GetLocalRegistryRootEx(1, out regType, out regRoot);
					return regRoot;
				}
				return null;
			}

			/// <summary>
			/// Perceived brightness from weighted squares of the channels; the weights add up to 1,
			/// so white gives 255, black 0 and a gray of 128 gives 128. The class treats values
			/// under 128 as dark.
			/// </summary>
			public static byte Brightness(Color color)
			{
				return (byte)Math.Min(255, Math.Sqrt(
				color.R * color.R * .241 +
				color.G * color.G * .691 +
				color.B * color.B * .068));
			}

			/// <summary>
			/// A negative factor scales every channel toward black by (1 + factor); a positive one
			/// moves each channel that fraction of the way to 255. Example: R = 100 with 0.5 gives
			/// 155 * 0.5 + 100 = 177.5, stored as 177; with -0.5 it gives 50.
			/// </summary>
			public static Color AdjustBrightness(Color color, float correctionFactor)
			{
				float red = (float)color.R;
				float green = (float)color.G;
				float blue = (float)color.B;

				if (correctionFactor < 0)
				{
					correctionFactor = 1 + correctionFactor;
					red *= correctionFactor;
					green *= correctionFactor;
					blue *= correctionFactor;
				}
				else
				{
					red = (255 - red) * +correctionFactor + red;
					green = (255 - green) * +correctionFactor + green;
					blue = (255 - blue) * +correctionFactor + blue;
				}

				return Color.FromArgb(color.A, (byte)red, (byte)green, (byte)blue);
			}

            /// <summary>
            /// Analyses app theme only
            /// </summary>
			public static bool IsDarkTheme
            {
                get
                {
                    try
                    {
                        object c = Application.Current.FindResource(VsColors.WindowKey);
                        if (c is Color)
                        {
                            byte a = Brightness((Color)c);
                            return (a < 128);
                        }
                    }
                    catch
                    {
                    }
                    return false;
                }
            }

            /// <summary>
            /// Analyses editor theme only
            /// </summary>
            public static bool IsDarkEditor
            {
                get
                {
                    var xx = GetItem("Plain Text");
                    if (xx != null)
                    {
                        if (xx.Bg.HasValue)
                        {
                            byte a = Brightness(xx.Bg.Value);
                            return (a < 128);
                        }
                    }

                    return IsDarkTheme;
                }
            }

            /// <summary>
            /// Dark backgrounds need lighter colors and vice versa
            /// </summary>
            /// <param name="color">Color associated with a token</param>
            /// <returns>True if color was adapted</returns>
            public static bool AdaptToBG(ref Color color)
			{
                var xx = GetItem("Plain Text");
                if (xx != null)
                {
                    if (xx.Bg.HasValue)
                    {
                        byte bg_b = Brightness(xx.Bg.Value);
                        byte col_b = Brightness(color);
                        if (Math.Abs(col_b - bg_b) < 128)
                        {
							// The factor depends only on the color's own brightness: colors above
							// 127 are darkened and dimmer ones lightened. Example: brightness 200
							// on a white background differs by 55, so factor = -145, about -0.57,
							// and each channel keeps about 43% of its value.
							int factor = 255 - col_b - col_b;
							color = AdjustBrightness(color, factor / 255f);
							return true;
                        }
                    }
                }
				return false;
			}

			private static bool EnsureOK(int hr)
			{
				if (hr == Microsoft.VisualStudio.VSConstants.S_OK)
					return true;
				return false;
			}

			private static UInt32 GetRgbCOLORREF(UInt32 win32Color)
			{
				return (UInt32)System.Drawing.ColorTranslator.ToWin32(
						System.Drawing.ColorTranslator.FromWin32((int)win32Color));
			}

			private static UInt32 GetKnownRgbCOLORREF(System.Drawing.KnownColor color)
			{
				return (UInt32)System.Drawing.ColorTranslator.ToWin32(
						System.Drawing.Color.FromKnownColor(color));
			}

			/// <summary>
			/// Turns a host-encoded color into a plain COLORREF, according to the encoding type
			/// reported by the utilities interface. Returns UInt32.MaxValue when the color cannot
			/// be resolved, which FACItem stores as no color.
			/// </summary>
			private static UInt32 FromVsColorRef(IVsFontAndColorStorage vsStorage, UInt32 colorValue, bool isFg, string name)
			{
				var utilities = (IVsFontAndColorUtilities)vsStorage;

				int type;
				if (EnsureOK(utilities.GetColorType(colorValue, out type)))
				{
					switch ((__VSCOLORTYPE)type)
					{
						// Raw and system colors both go through the same FromWin32/ToWin32 round
						// trip.
						case __VSCOLORTYPE.CT_RAW:
						case __VSCOLORTYPE.CT_SYSCOLOR:
							return GetRgbCOLORREF(colorValue);

						// Index colors are decoded to an index, then looked up for their RGB;
						// failure of either call falls through to the MaxValue result.
						case __VSCOLORTYPE.CT_COLORINDEX:
							Microsoft.VisualStudio.TextManager.Interop.COLORINDEX[] index = new Microsoft.VisualStudio.TextManager.Interop.COLORINDEX[1];

							uint rgb;
							if (EnsureOK(utilities.GetEncodedIndex(colorValue, index)) && EnsureOK(utilities.GetRGBOfIndex(index[0], out rgb)))
							{
								return GetRgbCOLORREF(rgb);
							}
							break;

						case __VSCOLORTYPE.CT_VSCOLOR:
							var shell2 = Shell as IVsUIShell2;
							int sysColorType;
							uint sysRgb;
							if (EnsureOK(utilities.GetEncodedVSColor(colorValue, out sysColorType))
								&& EnsureOK(shell2.GetVSSysColorEx(sysColorType, out sysRgb)))
							{
								return GetRgbCOLORREF(sysRgb);
							}
							break;
						// Automatic colors borrow from Plain Text. Plain Text itself maps to the
						// system window colors, so the GetItem call below always ends at Plain
						// Text.
						case __VSCOLORTYPE.CT_INVALID:
						case __VSCOLORTYPE.CT_AUTOMATIC:
							// special case for plain text
							if (name == "Plain Text")
							{
								if (isFg)
									return GetKnownRgbCOLORREF(System.Drawing.KnownColor.WindowText);
								else
									return GetKnownRgbCOLORREF(System.Drawing.KnownColor.Window);
							}
							else
							{
								var xx = GetItem("Plain Text");
								if (xx != null)
								{
									if (isFg)
									{
										if (xx.Fg != null)
											return (uint)(xx.Fg.Value.R | (uint)xx.Fg.Value.G << 8 | (uint)xx.Fg.Value.B << 16);
									}
									else
									{
										if (xx.Bg != null)
											return (uint)(xx.Bg.Value.R | (uint)xx.Bg.Value.G << 8 | (uint)xx.Bg.Value.B << 16);
									}
								}
							}
							break;
						default:
							break;
					}
				}

				return UInt32.MaxValue;
			}

			/// <summary>
			/// Returns the cached entry when present. Otherwise it opens the font category with
			/// defaults loaded, reads the item, resolves font flags and colors, and closes the
			/// category in finally. Only non-null results are cached, so a name the storage does
			/// not know is queried again on every call.
			/// </summary>
			public static FACItem GetItem(string name)
			{
				if (VaWPFTheming.ThemeContext._version != _version || _dic == null)
				{
					_version = VaWPFTheming.ThemeContext._version;
					_dic = new Dictionary<string, FACItem>();

					// Registers a theme cleanup action that empties and drops the cache, so the
					// next call rebuilds it.
					VaWPFTheming.ThemeContext.AddCleanupAction(() =>
						{
							_dic.Clear();
							_dic = null;
						}
					);
				}

				FACItem retval = null;
				if (_dic != null && _dic.TryGetValue(name, out retval))
				{
					return retval;
				}

				GetRegistryRoot();

				Guid fontCategory = new Guid(0xA27B4E24, 0xA735, 0x4D1D, 0xB8, 0xE7, 0x97, 0x16, 0xE1, 0xE3, 0xD8, 0xE0);

				var vsStorage = FontAndColorStorage;
				var utilities = vsStorage as IVsFontAndColorUtilities;
				if (vsStorage != null && utilities != null && EnsureOK(vsStorage.OpenCategory(ref fontCategory, (uint)__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))
				{
					try
					{
						var item = new ColorableItemInfo[1];
						var foreign = new ColorableItemInfo[1];

						if (EnsureOK(vsStorage.GetItem(name, item)))
						{
							var itemInfo = item[0];
							// The low font flag bit becomes the item's Bold value; for items that
							// follow Plain Text's font, Plain Text's flags are copied in first, so
							// its bold setting is inherited.
							bool applyDefaultBold = false;
							if (itemInfo.bFontFlagsValid != 0)
							{
								// if specifies use system font, copy from plain text
								if(((itemInfo.dwFontFlags & 0x80000000)==0x80000000) && !"Plain Text".Equals(name))
								{
									if (EnsureOK(vsStorage.GetItem("Plain Text", foreign)) && foreign[0].bFontFlagsValid != 0)
									{
										itemInfo.dwFontFlags = foreign[0].dwFontFlags;
									}
								}
								if ((itemInfo.dwFontFlags & 1) == 1)
								{
									applyDefaultBold = true;
								}
							}

							// Colors left at MaxValue, because their valid flag is zero or they
							// cannot be resolved, produce null Bg or Fg in the FACItem.
							UInt32 finalbg = UInt32.MaxValue;
							UInt32 finalfg = UInt32.MaxValue;

							if (itemInfo.bBackgroundValid != 0)
							{
								finalbg = FromVsColorRef(vsStorage, itemInfo.crBackground, isFg: false, name: name);
							}

							if (itemInfo.bForegroundValid != 0)
							{
								finalfg = FromVsColorRef(vsStorage, itemInfo.crForeground, isFg: true, name: name);
							}
							retval = new FACItem(finalbg, finalfg, applyDefaultBold);
						}
					}
					finally
					{
						vsStorage.CloseCategory();
					}
				}

				if (_dic != null && retval != null)
					_dic[name] = retval;
				return retval;
			}
		}

		/// <summary>
		/// Shows a tooltip for the placeholder under the mouse when hovering: a reserved keyword's
		/// description, its category, "User input" for unknown $ names, or an environment
		/// variable's current value. One ToolTip instance is reused.
		/// </summary>
		internal class ToolTipHandler
		{
			private ICSharpCode.AvalonEdit.TextEditor m_code_src;
			private ToolTip m_toolTip;
			private Point m_toolTipPos;

			internal ToolTipHandler(ICSharpCode.AvalonEdit.TextEditor edit)
			{
				m_code_src = edit;

				m_code_src.MouseHover += new System.Windows.Input.MouseEventHandler(m_code_src_MouseHover);
				m_code_src.MouseLeave += new System.Windows.Input.MouseEventHandler(m_code_src_MouseLeave);
				m_code_src.MouseMove += new System.Windows.Input.MouseEventHandler(m_code_src_MouseMove);
			}

			internal void Cleanup()
			{
				if (m_code_src != null)
				{
					m_code_src.MouseHover -= new System.Windows.Input.MouseEventHandler(m_code_src_MouseHover);
					m_code_src.MouseLeave -= new System.Windows.Input.MouseEventHandler(m_code_src_MouseLeave);
					m_code_src.MouseMove -= new System.Windows.Input.MouseEventHandler(m_code_src_MouseMove);
					m_code_src = null;
				}

				if (m_toolTip != null)
				{
					m_toolTip.PlacementTarget = null;
					m_toolTip = null;
				}
			}

			private void m_code_src_MouseMove(object sender, MouseEventArgs e)
			{
				if (m_toolTip != null && m_toolTip.IsOpen)
				{
					var pos = e.GetPosition(m_code_src);
					double dx = Math.Abs(pos.X - m_toolTipPos.X);
					double dy = Math.Abs(pos.Y - m_toolTipPos.Y);

					// Closes the tip once the pointer moves more than 10 units on either axis from
					// where it was shown, so small jitter keeps it open.
					if (dx > 10 || dy > 10)
						m_toolTip.IsOpen = false;
				}
			}
			
			private void m_code_src_MouseLeave(object sender, MouseEventArgs e)
			{
				if (m_toolTip != null && m_toolTip.IsOpen)
				{
					m_toolTip.IsOpen = false;
				}
			}

			/// <summary>
			/// Any open tip is closed first, so hovering on plain text leaves nothing showing.
			/// </summary>
			private void m_code_src_MouseHover(object sender, MouseEventArgs e)
			{
				if (m_toolTip != null && m_toolTip.IsOpen)
				{
					m_toolTip.IsOpen = false;
				}

				try
				{
					var pt = e.GetPosition(m_code_src);
					// Both dollar and percent placeholders are looked up; the result keeps its
					// delimiters, which the checks below rely on.
					var str = PlaceholderFromPoint(m_code_src, ref pt, true, true);
					if (!String.IsNullOrEmpty(str))
					{
						if (str[0] == '$')
						{
							var rstr = ReservedString.Find(str);
							if (rstr != null)
							{
								// A negative index means the string matched the reserved entry
								// without matching one of its keywords, so the category name is
								// shown instead of a description.
								var idx = rstr.KeywordIndex(str);

								m_toolTipPos = pt;

								if (m_toolTip == null)
									m_toolTip = new ToolTip();
								m_toolTip.PlacementTarget = m_code_src;
								if (idx >= 0)
									m_toolTip.Content = rstr.Descriptions[idx];
								else
									m_toolTip.Content = String.Format("{0} Reserved String", rstr.Category.Name);
								m_toolTip.IsOpen = true;

								e.Handled = true;
							}
							else
							{
								m_toolTipPos = pt;

								if (m_toolTip == null)
									m_toolTip = new ToolTip();
								m_toolTip.PlacementTarget = m_code_src;
								m_toolTip.Content = "User input";
								m_toolTip.IsOpen = true;

								e.Handled = true;
							}
						}
						else if (str.Length > 2 && str[0] == '%')
						{
							m_toolTipPos = pt;

							if (m_toolTip == null)
								m_toolTip = new ToolTip();
							m_toolTip.PlacementTarget = m_code_src;
							string value = Environment.GetEnvironmentVariable(str.Substring(1, str.Length - 2));
							if (value == null)
								m_toolTip.Content = "Environment variable currently does not exist";
							else
								m_toolTip.Content = String.Format("Environment variable currently expands to \"{0}\"", value);
							m_toolTip.IsOpen = true;

							e.Handled = true;
						}
					}
				}
				catch (Exception ex)
				{
					MessageCenter.ShowException(ex);
				}
			}
		}

		/// <summary>
		/// Paints a filled, outlined rectangle behind each search match in the visible part of the
		/// text. Matches are computed on a worker thread from a snapshot of the text and drawn only
		/// while the document text still hashes to that snapshot.
		/// </summary>
		internal class HLBackgroundRenderer : IBackgroundRenderer
		{
			private class MatchSegment : ICSharpCode.AvalonEdit.Document.ISegment
			{
				private int index;
				private int length;

				public MatchSegment(System.Text.RegularExpressions.Match m)
				{
					index = m.Index;
					length = m.Length;
				}

				public MatchSegment(int index, int length)
				{
					this.index = index;
					this.length = length;
				}

				public int Offset { get { return index; } }
				public int Length { get { return length; } }
				public int EndOffset { get { return index + length; } }
			}

			/// <summary>
			/// Runs one search on its own thread. Results go into a private list that is handed to
			/// the parent on the UI thread, so Draw never sees a half-built list.
			/// </summary>
			private class Worker
			{
				SF_Searching m_filter;
				string m_str;
				List<MatchSegment> m_segments;
				Thread m_thread;

				HLBackgroundRenderer m_parent;

				/// <summary>
				/// Volatile because these flags are written by one thread and read by the other
				/// without a lock.
				/// </summary>
				public volatile bool IsBusy;
				public volatile bool ShouldStop;

				private void DoWork()
				{
					IsBusy = true;
					try
					{
						m_segments = new List<MatchSegment>();

						// ShouldStop is checked between matches so a newer search or Cleanup can
						// end this loop early.
						Match m = m_filter.GetMatch(m_str, 0);
						while (!ShouldStop && m != null)
						{
							m_segments.Add(new MatchSegment(m));
							m = m_filter.GetNextMatch(m_str, m);
						}

						var editor = m_parent.m_editor;
						if (!ShouldStop && editor != null)
						{
							// Publishes at Background priority and checks ShouldStop and the
							// editor again, since either may have changed while the invoke was
							// queued.
							editor.Dispatcher.Invoke
							(
								new Action(() =>
								{
									if (ShouldStop || m_parent.m_editor == null)
										return;
									m_parent.m_segments = m_segments;
									// Stores the snapshot's hash so Draw can refuse to paint
									// offsets that belong to older text.
									m_parent.m_segments_hash = m_str.GetHashCode();
									var v = m_parent.m_editor.TextArea.TextView;
									try
									{
										// Only the range between the offsets at the top-left and
										// bottom-right of the view is redrawn; a missing position
										// falls back to the document start or end.
										Point tl = new Point(0, 0) + v.ScrollOffset;
										Point br = new Point(v.ActualWidth, v.ActualHeight) + v.ScrollOffset;
										var pTL = v.GetPosition(tl);
										var pBR = v.GetPosition(br);
										int oTL = pTL != null ? v.Document.GetOffset(pTL.Value.Location) : 0;
										int oBR = pBR != null ? v.Document.GetOffset(pBR.Value.Location) : v.Document.TextLength;
										v.Redraw(oTL, oBR - oTL);
									}
									catch
									{
									}
								}),
								DispatcherPriority.Background
							);
						}
					}
					finally
					{
						IsBusy = false;
					}
				}

				public Worker(SF_Searching filter, HLBackgroundRenderer parent)
				{
					this.m_filter = filter;
					m_parent = parent;
					// The text is read here on the calling thread, before the worker starts, so
					// the background thread never touches the editor's document.
					m_str = m_parent.m_editor.Text;
					m_thread = new Thread(new ThreadStart(this.DoWork));
					m_thread.Start();
				}
			}

			private List<MatchSegment> m_segments;
			private int m_segments_hash;

			private ICSharpCode.AvalonEdit.TextEditor m_editor;

			private Worker m_worker;

			public HLBackgroundRenderer(ICSharpCode.AvalonEdit.TextEditor editor)
			{
				m_editor = editor;
			}

			/// <summary>
			/// Signals a busy worker to stop instead of waiting for it, then drops the segments and
			/// the editor.
			/// </summary>
			public void Cleanup()
			{
				if (m_worker != null && m_worker.IsBusy)
				{
					m_worker.ShouldStop = true;
				}
				m_worker = null;

				if (m_segments != null)
					m_segments.Clear();
				m_segments = null;

				m_editor = null;
			}

			/// <summary>
			/// Optionally call with filter == null to cleanup
			/// </summary>
			/// <param name="filter"></param>
			/// <param name="editor"></param>
			/// <returns>True if search was performed, false if cleanup</returns>
			public bool UpdateAsync_(SF_Searching filter, ICSharpCode.AvalonEdit.TextEditor editor)
			{
				if (m_worker != null && m_worker.IsBusy)
				{
					m_worker.ShouldStop = true;
					m_worker = null;
				}

				if (m_segments != null)
				{
					m_segments.Clear();
					m_segments = null;
				}
				
				m_segments_hash = 0;

				if (filter == null || editor == null)
					return false;

				m_worker = new Worker(filter, this);
				return true;
			}

			public Brush BGBrush { get; set; }
            public Brush SepBrush { get; set; }

			public KnownLayer Layer { get { return KnownLayer.Background; } }

			/// <summary>
			/// Each rectangle gets a border one device pixel wide: 1 / M11 converts one device
			/// pixel into device-independent units at the current DPI.
			/// </summary>
			public void Draw(TextView textView, DrawingContext drawingContext)
			{
				if (textView == null ||
					m_segments == null || m_segments.Count == 0 ||
					BGBrush == null)
					return;

				if (textView.Document.Text.Length == 0)
					return;

				// Any edit since the search changes the text, so its hash almost always differs
				// and stale hits are skipped until UpdateHLRanges runs again.
				if (textView.Document.Text.GetHashCode() != m_segments_hash)
					return;

				var ttt = PresentationSource.FromVisual(textView).CompositionTarget.TransformToDevice;
				double px = 1 / ttt.M11;
				Pen separator_pen = new Pen(SepBrush, px * 1);
				Func<Rect, Rect> align = textView.GetRectPixelAligner();
				Action<Rect> d = curr =>
				{
					// Guidelines offset by half the pen width snap the edges to device pixels,
					// which keeps the one-pixel border sharp.
					double crd_off = separator_pen.Thickness / 2;

					var crr = curr;

					GuidelineSet gdl = new GuidelineSet();
					gdl.GuidelinesX.Add(crr.Left + crd_off);
					gdl.GuidelinesX.Add(crr.Right + crd_off);
					gdl.GuidelinesY.Add(crr.Top + crd_off);
					gdl.GuidelinesY.Add(crr.Bottom + crd_off);

					drawingContext.PushGuidelineSet(gdl);
					drawingContext.DrawRectangle(BGBrush, separator_pen, crr);
					drawingContext.Pop();
				};

				if (align != null)
				{
					Point tl = new Point(0, 0) + textView.ScrollOffset;
					Point br = new Point(textView.ActualWidth, textView.ActualHeight) + textView.ScrollOffset;
					var pTL = textView.GetPosition(tl);
					var pBR = textView.GetPosition(br);
					int oTL = pTL != null ? textView.Document.GetOffset(pTL.Value.Location) : 0;
					int oBR = pBR != null ? textView.Document.GetOffset(pBR.Value.Location) : textView.Document.TextLength;

					Rect r = new Rect(new Size(textView.ActualWidth, textView.ActualHeight));
					// Relies on segments being in ascending offset order, as successive matches
					// produce, so the loop can break once a segment starts past the view.
					foreach (var x in m_segments)
					{
						if (x.EndOffset < oTL)
							continue;
						if (x.Offset > oBR)
							break;

						foreach (Rect rd in BackgroundGeometryBuilder.GetRectsForSegment(textView, x, false))
						{
							var rr = rd;
							// Empty or very narrow matches are widened to 2 units so they remain
							// visible; each rectangle is then clipped to the view.
							if (rd.Width < 2)
								rr.Width = 2;

							rr.Intersect(r);
							if (rr.Width > 0 && rr.Height > 0)
								d(rr);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// A fixed-color highlighting brush for the dark palette; serialization stores only the
		/// color as an invariant-culture string.
		/// </summary>
		[Serializable]
		internal class ColorHLBrush : ICSharpCode.AvalonEdit.Highlighting.HighlightingBrush, ISerializable
		{
			readonly SolidColorBrush brush;

			/// <summary>
			/// Freezes the brush it is given, so a caller's brush becomes immutable after being
			/// passed in.
			/// </summary>
			internal ColorHLBrush(SolidColorBrush brush)
			{
				if (brush.CanFreeze)
					brush.Freeze();
				this.brush = brush;
			}

			internal ColorHLBrush(Color color) : this(new SolidColorBrush(color))
			{ }

			public override System.Windows.Media.Brush GetBrush(ITextRunConstructionContext context)
			{
				return brush;
			}

			public override string ToString()
			{
				return brush.ToString();
			}

			ColorHLBrush(SerializationInfo info, StreamingContext context)
			{
				this.brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(info.GetString("color")));
				this.brush.Freeze();
			}

			void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("color", brush.Color.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// One completion entry for one keyword of a reserved string, addressed by its index into
		/// that string's Keywords and Descriptions.
		/// </summary>
		internal class ResStrCompData : ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData
		{
			private ReservedString m_rstr;
			private int m_kw_id;

			public ResStrCompData(ReservedString rstr, int kw_id)
			{
				m_rstr = rstr;
				m_kw_id = kw_id;
			}

			public System.Windows.Media.ImageSource Image
			{
				get { return null; }
			}

			public string Text
			{
				get { return m_rstr.Keywords[m_kw_id]; }
			}

			// Use this property if you want to show a fancy UIElement in the list.
			public object Content
			{
				get { return this.Text; }
			}

			public object Description
			{
				get { return m_rstr.Descriptions[m_kw_id]; }
			}

			/// <summary>
			/// Entries from the General category rank above all others in the completion list.
			/// </summary>
			public double Priority
			{
				get { return ((m_rstr.Category.Type & ReservedStringGroup.TypeMask.General) == ReservedStringGroup.TypeMask.General ? 1 : 0); }
			}

			/// <summary>
			/// Replaces the whole segment set by the TextChanged handler, including a closing '$'
			/// when it was included, with the keyword text.
			/// </summary>
			public void Complete(ICSharpCode.AvalonEdit.Editing.TextArea textArea, ICSharpCode.AvalonEdit.Document.ISegment completionSegment, EventArgs insertionRequestEventArgs)
			{
				textArea.Document.Replace(completionSegment.Offset, completionSegment.Length, Text);
			}
		}
	}
}
