/*
 * Shows a themed WPF dialog that previews a transformation of a native expression. An unmanaged
 * caller passes an expression pointer, flag bits and a callback pointer. DoModal shows the dialog
 * modally and returns the after text on OK, or null otherwise. The callback runs once on load and
 * again whenever an option control changes, and it fills the before and after editors. A shared
 * background renderer builds a longest-common-subsequence table of the two texts and, while the
 * diff checkbox is checked, highlights characters outside it. Window placement is restored on load
 * and saved on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using EnvDTE;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.VisualStudio.TextManager.Interop;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MenuItem = System.Windows.Controls.MenuItem;
using TextEditor = ICSharpCode.AvalonEdit.TextEditor;
using Window = System.Windows.Window;
using System.Diagnostics;


namespace ExprParser
{
	/// <summary>
	/// Name/value pair; the parameterless constructor lets it be filled through the property
	/// setters.
	/// </summary>
	public class Var
	{
		public Var() {}
		public Var(string name, object value) { Name = name; Value = value; }
		public string Name { get; set; }
		public object Value { get; set; }
	}
}

namespace VaWPFTheming
{
	partial class ModifyExprDlg : GlowingWindow, WindowHelp.IHelpWindow
	{
		/// <summary>
		/// Bits exchanged with the native callback as a uint; the low bits mirror the option
		/// controls, and ModExpr_IsCSharp selects C# or C++ highlighting.
		/// </summary>
		[Flags]
		public enum ModifyExprFlags
		{
			ModExpr_None = 0,
			ModExpr_Invert = 0x0001,
			ModExpr_ToggleLogOps = 0x0002,
			ModExpr_ToggleRelOps = 0x0004,
			ModExpr_NotOpRemoval = 0x0008,
			ModExpr_ParensRemoval = 0x0010,
			ModExpr_ShowDiff = 0x0020,
			ModExpr_IsCSharp = 0x1000,
			ModExpr_NoDlg = 0x2000,
			ModExpr_Reparse = 0x4000,
		}

		/// <summary>
		/// Cdecl must match the unmanaged function; the two BSTR outputs are marshaled into managed
		/// strings.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool ModifyExprHandler(
			IntPtr pExpr,
			uint flags,
			[MarshalAs(UnmanagedType.BStr)] out string before,
			[MarshalAs(UnmanagedType.BStr)] out string after
		);

		/// <summary>
		/// The same function pointer viewed with raw pointer arguments, so a call can pass
		/// IntPtr.Zero for the expression and both outputs and deliver only the flags.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool ModifyExprHandler2(IntPtr pExpr, uint flags, IntPtr pBefore, IntPtr pAfter);

		/// <summary>
		/// Set while OnLoaded syncs the controls from m_flags, so CheckedChanged does not call the
		/// handler once per control; it also stops OnLoaded from running twice.
		/// </summary>
		bool m_initializing;
		IntPtr m_pExpr;
		ModifyExprFlags m_flags;
		ModifyExprHandler m_handler;
		ModifyExprHandler2 m_handler_ptrs;
		WindowPlacement m_wp;

		// For returning the result
		//
		internal MessageBoxResult ResultButton { get; set; }

		/// <summary>
		/// Handles arrive as 64-bit integers and are wrapped in IntPtr. The theme context is
		/// disposed in the finally block whether or not ShowDialog throws.
		/// </summary>
		private static string DoModal(long hParentWnd, int iFlags, long pExpr, long pHandler)
		{
			var flags = (ModifyExprFlags)iFlags;
			var context = ThemeContext.EnsureContextInitialized();
			var dlg = new ModifyExprDlg(
				new IntPtr(pExpr),
				flags,
				new IntPtr(pHandler)
			);

			// Correct ScrollViewers for modal dialogs
			var ah1 = default(VASnippetEditor.AvalonEditHandler);
			var ah2 = default(VASnippetEditor.AvalonEditHandler);
			// Declared before assignment so each lambda can unsubscribe itself and its partner.
			RoutedEventHandler onLoaded = null, onUnloaded = null;
			onLoaded = (e, a) =>
			{
				dlg.txtBefore.IsReadOnly = true;
				var sv = WindowHelp.GetChildOfType<ScrollViewer>(dlg.txtAfter);
				if (sv != null)
				{
					sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
					sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				}

				// The before pane is read-only and gets hidden scrollbars, while the after pane
				// scrolls on demand.
				sv = WindowHelp.GetChildOfType<ScrollViewer>(dlg.txtBefore);
				if (sv != null)
				{
					sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
					sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
				}

				ah1 = new VASnippetEditor.AvalonEditHandler(dlg.txtBefore, false);
				ah2 = new VASnippetEditor.AvalonEditHandler(dlg.txtAfter, false);
				ah1.SetLanguage((flags.HasFlag(ModifyExprFlags.ModExpr_IsCSharp)) ? VASnippetEditor.Snippet.Language.CSharp : VASnippetEditor.Snippet.Language.Cpp);
				ah2.SetLanguage((flags.HasFlag(ModifyExprFlags.ModExpr_IsCSharp)) ? VASnippetEditor.Snippet.Language.CSharp : VASnippetEditor.Snippet.Language.Cpp);
			};
			onUnloaded = (e, a) =>
			{
				// Nulling the captured variables afterwards releases the editor handlers and the
				// dialog from these closures; because ah1 and ah2 become null, the finally block's
				// ?.Cleanup() calls then do nothing.
				ah1.Cleanup();
				ah2.Cleanup();
				dlg.Loaded -= onLoaded;
				dlg.Unloaded -= onUnloaded;
				onLoaded = null; onUnloaded = null;
				ah1 = null; ah2 = null;
				dlg = null;
			};
			dlg.Loaded += onLoaded;
			dlg.Unloaded += onUnloaded;
			var modalDlg = dlg;

			try
			{
				// Makes the native window the owner, so the dialog stays modal to that window and
				// in front of it.
				new System.Windows.Interop.WindowInteropHelper(modalDlg).Owner = new IntPtr(hParentWnd);
				modalDlg.ShowDialog();

				// ResultButton stays at its default, None, if the window is closed without either
				// button, so only OK returns text.
				if (modalDlg.ResultButton == MessageBoxResult.OK)
				{
					return modalDlg.txtAfter.Text;
				}
				return null;
			}
			finally
			{
				ah1?.Cleanup();
				ah2?.Cleanup();
				modalDlg.Owner = null;
				modalDlg.Loaded -= onLoaded;
				context.Dispose();
			}
		}

		/// <summary>
		/// Wraps one function pointer as two delegate types so it can be called with either
		/// signature.
		/// </summary>
		public ModifyExprDlg(IntPtr pExpr, ModifyExprFlags flags, IntPtr pHandler)
		{
			ThemedHelpButtonVisible = true;
			m_wp = new VAWindowPlacement("ModifyExpession", false);
			m_pExpr = pExpr;
			m_flags = flags;
			m_handler = Marshal.GetDelegateForFunctionPointer(pHandler, typeof(ModifyExprHandler)) as ModifyExprHandler;
			m_handler_ptrs = Marshal.GetDelegateForFunctionPointer(pHandler, typeof(ModifyExprHandler2)) as ModifyExprHandler2;
			
			InitializeComponent();
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
			base.OnLoaded(e);
			// With no handler the controls keep their markup defaults and no renderer or context
			// menu is attached.
			if (m_handler == null) return;
			if (m_initializing) return;

			m_initializing = true;

			rbInvert.IsChecked = m_flags.HasFlag(ModifyExprFlags.ModExpr_Invert);
			rbTransform.IsChecked = !m_flags.HasFlag(ModifyExprFlags.ModExpr_Invert);
			cbToggleLog.IsChecked = m_flags.HasFlag(ModifyExprFlags.ModExpr_ToggleLogOps);
			cbToggleRel.IsChecked = m_flags.HasFlag(ModifyExprFlags.ModExpr_ToggleRelOps);
			cbRemoveNot.IsChecked = m_flags.HasFlag(ModifyExprFlags.ModExpr_NotOpRemoval);
			cbRemoveParens.IsChecked = m_flags.HasFlag(ModifyExprFlags.ModExpr_ParensRemoval);

			// When the handler returns false, both panes keep their current text.
			if (m_handler(m_pExpr, (uint)m_flags, out string before, out string after))
			{
				txtAfter.Text = after;
				txtBefore.Text = before;
			}

			// One renderer instance serves both views and works out in Draw which pane it is
			// drawing; alpha 70 makes the yellow translucent.
			var dbgr = new DiffBgRenderer(txtBefore, txtAfter, cbDiff) { BGBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 0)) };
			txtAfter.TextArea.TextView.BackgroundRenderers.Add(dbgr);
			txtBefore.TextArea.TextView.BackgroundRenderers.Add(dbgr);

			txtAfter.Padding = new Thickness(3, 1, 1, 1);
			txtBefore.Padding = new Thickness(3, 1, 1, 1);

			txtAfter.ContextMenu = CreateContextMenu(txtAfter);
			txtBefore.ContextMenu = CreateContextMenu(txtBefore);

			m_wp.LoadPlacement(this);
			m_initializing = false;
		}

		/// <summary>
		/// Placement is saved only if no handler cancelled the close.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!e.Cancel)
				m_wp.SavePlacement(this);
		}

		#region Shared dialog functionality

		/// <summary>
		/// The menu handlers hold the editor through a weak reference. Before the menu opens, each
		/// item is enabled by its Name from the editor's read-only state, selection, undo stack or
		/// clipboard.
		/// </summary>
		ContextMenu CreateContextMenu(TextEditor editor)
		{
			var weakref = new WeakReference(editor);
			var cm = new ContextMenu() { FontSize = 12 };

			MenuItem mi;
			cm.Items.Add(mi = new MenuItem() { Name = "mi_undo", InputGestureText = "Ctrl+Z", Header = ("_Undo") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.Undo();
			cm.Items.Add(mi = new MenuItem() { Name = "mi_redo", InputGestureText = "Ctrl+Y", Header = ("_Redo") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.Redo();

			cm.Items.Add(new Separator());
			cm.Items.Add(mi = new MenuItem() { Name = "mi_cut", InputGestureText = "Ctrl+X", Header = ("Cu_t") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.Cut();
			cm.Items.Add(mi = new MenuItem() { Name = "mi_copy", InputGestureText = "Ctrl+C", Header = ("_Copy") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.Copy();
			cm.Items.Add(mi = new MenuItem() { Name = "mi_paste", InputGestureText = "Ctrl+V", Header = ("_Paste") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.Paste();
			cm.Items.Add(mi = new MenuItem() { Name = "mi_delete", InputGestureText = "Delete", Header = ("_Delete") });
			mi.Click += (a, b) => { var te = (weakref.Target as TextEditor); if (te != null) te.SelectedText = string.Empty; };
			cm.Items.Add(new Separator());
			cm.Items.Add(mi = new MenuItem() { Name = "mi_select_all", InputGestureText = "Ctrl+A", Header = ("Select _All") });
			mi.Click += (a, b) => (weakref.Target as TextEditor)?.SelectAll();

			editor.ContextMenuOpening += (s, e) =>
			{
				var te = s as TextEditor;
				foreach (var item in te.ContextMenu.Items)
				{
					var lbi = item as MenuItem;
					if (lbi == null) continue;
					switch (lbi.Name)
					{
						case "mi_undo": lbi.IsEnabled = !te.IsReadOnly && te.CanUndo; break;
						case "mi_redo": lbi.IsEnabled = !te.IsReadOnly && te.CanRedo; break;
						case "mi_cut": lbi.IsEnabled = !te.IsReadOnly && (te.SelectionLength > 0); break;
						case "mi_copy": lbi.IsEnabled = (te.SelectionLength > 0); break;
						case "mi_delete": lbi.IsEnabled = !te.IsReadOnly && (te.SelectionLength > 0); break;
						case "mi_paste": lbi.IsEnabled = !te.IsReadOnly && Clipboard.ContainsText(); break;
						// Disabled when everything is already selected, which includes an empty
						// editor (0 equals 0).
						case "mi_select_all": lbi.IsEnabled = (te.SelectionLength != te.Text.Length); break;
					}
				}
			};

			cm.Style = TryFindResource(typeof(ContextMenu)) as Style;
			return cm;
		}

		private void Cancel_Button_Click(object sender, RoutedEventArgs e)
		{
			ResultButton = MessageBoxResult.Cancel;
			Close();
		}

		private void OK_Button_Click(object sender, RoutedEventArgs e)
		{
			ResultButton = MessageBoxResult.OK;
			Close();
		}
		#endregion

		/// <summary>
		/// A null or false value clears the flag.
		/// </summary>
		private void SetFlag(ModifyExprFlags flag, bool? value)
		{
			if (value == true) m_flags |= flag;
			else m_flags &= ~flag;
		}

		/// <summary>
		/// Maps the sender to its flag and reruns the handler with the updated bits. Any other
		/// sender changes no flag but still triggers the rerun.
		/// </summary>
		void CheckedChanged(object sender, RoutedEventArgs e)
		{
			if (m_initializing || !IsLoaded) return;
			var tb = sender as ToggleButton;
			if (sender == rbInvert)
				SetFlag(ModifyExprFlags.ModExpr_Invert, tb.IsChecked);
			else if (sender == cbToggleLog)
				SetFlag(ModifyExprFlags.ModExpr_ToggleLogOps, tb.IsChecked);
			else if (sender == cbToggleRel)
				SetFlag(ModifyExprFlags.ModExpr_ToggleRelOps, tb.IsChecked);
			else if (sender == cbRemoveNot)
				SetFlag(ModifyExprFlags.ModExpr_NotOpRemoval, tb.IsChecked);
			else if (sender == cbRemoveParens)
				SetFlag(ModifyExprFlags.ModExpr_ParensRemoval, tb.IsChecked);

			// Transform the expression
			if (m_handler(m_pExpr, (uint)m_flags, out string before, out string after))
			{
				txtAfter.Text = after;
				txtBefore.Text = before;
			}
		}

		/// <summary>
		/// The renderer reads the checkbox directly, so a redraw is enough to show or hide the
		/// highlight. The native side learns the ShowDiff bit through the pointer-only call with
		/// zero arguments.
		/// </summary>
		void HLCheckedChanged(object sender, RoutedEventArgs e)
		{
			if (m_initializing || !IsLoaded) return;
			txtAfter?.TextArea?.TextView.Redraw();
			txtBefore?.TextArea?.TextView.Redraw();
			SetFlag(ModifyExprFlags.ModExpr_ShowDiff, (sender as ToggleButton)?.IsChecked);
			m_handler_ptrs(IntPtr.Zero, (uint)m_flags, IntPtr.Zero, IntPtr.Zero);
		}

		// Help ButtonPressed
		//
		public bool ShowHelp()
		{
			// Opens the help page through the shell and reports the request as handled.
			System.Diagnostics.Process.Start("https://docs.telvovan.com/default.asp?W890");
			return true;
		}

		#region Colorization

		/// <summary>
		/// Draws on the background layer. It recomputes the LCS table whenever either editor's text
		/// changes, so the table always matches both current texts.
		/// </summary>
		private class DiffBgRenderer : IBackgroundRenderer
		{
			int[,] m_lcs;
			/// <summary>
			/// A one-character span at Offset, in the form AvalonEdit's geometry builder accepts.
			/// </summary>
			private struct Segment : ISegment
			{
				public Segment(int pos) { Offset = pos; }
				public int Offset { get; private set; }
				public int Length { get { return 1; } }
				public int EndOffset { get { return Offset + Length; } }
			}
			public DiffBgRenderer(TextEditor before, TextEditor after, CheckBox apply)
			{
				BeforeEdit = before;
				AfterEdit = after;
				ApplyCheckBox = apply;
				before.TextChanged += TextChanged;
				after.TextChanged += TextChanged;
				m_lcs = GetLCS(BeforeEdit.Text, AfterEdit.Text);
			}

			private void TextChanged(object sender, EventArgs e)
			{
				m_lcs = GetLCS(BeforeEdit.Text, AfterEdit.Text);
			}

			/// <summary>
			/// nums[x,y] holds the LCS length of the first x characters of source and the first y
			/// of target, and row and column 0 stay zero. Example: "ab" against "b" gives
			/// nums[1,1]=0 because 'a' and 'b' differ, then nums[2,1]=nums[1,0]+1=1. Time and
			/// memory grow with the product of the two lengths.
			/// </summary>
			static int[,] GetLCS(string source, string target)
			{
				int[,] nums = new int[source.Length + 1, target.Length + 1];
				//Actual dynamic programming
				for (int x = 1; x <= source.Length; x++)
				{
					for (int y = 1; y <= target.Length; y++)
					{
						//If the alphabets match, add 1 to existing LCS value
						if (source[x - 1] == target[y - 1]) { nums[x, y] = nums[x - 1, y - 1] + 1; }
						//Else use max(temp[x+1,y],temp[x,y+1])
						else { nums[x, y] = nums[x - 1, y] > nums[x, y - 1] ? nums[x - 1, y] : nums[x, y - 1]; }
					}
				}
				return nums;
			}

			/// <summary>Gets all segments of characters changed in the source beyond the longest common subsequence</summary>
			IEnumerable<Segment> GetSegements(int[,] lcs, string source, string target, bool isSource)
			{
				// Algorithm to find all changed characters by creating a Tree of changed characters
				var changeList = new Stack<Tuple<int, int>>();
				// Walks back from the bottom-right cell. Each iteration pops one cell and pushes
				// at most one, so the stack holds a single path. Matches step diagonally and yield
				// nothing. Steps along y mark target characters, steps along x mark source
				// characters, and offsets come out in descending order.
				changeList.Push(new Tuple<int, int>(source.Length, target.Length));
				while (changeList.Count > 0)
				{
					var sor = changeList.Pop();
					var xInd = sor.Item1;
					var yInd = sor.Item2;
					if (xInd > 0 && yInd > 0 && source[xInd - 1] == target[yInd - 1])
					{
						changeList.Push(new Tuple<int, int>(xInd - 1, yInd - 1));
						continue;
					}

					// On a tie the walk steps along x, so the source character is reported.
					// Example: "ab" against "b" matches 'b' to reach (1,0), then steps along x and
					// yields source offset 0, the 'a'.
					if ((yInd > 0) && (xInd == 0 || lcs[xInd, yInd - 1] > lcs[xInd - 1, yInd]))
					{
						changeList.Push(new Tuple<int, int>(xInd, yInd - 1));
						if (isSource) continue;
						yield return new Segment(yInd - 1);
					}
					else if (xInd > 0 && (yInd == 0 || lcs[xInd, yInd - 1] <= lcs[xInd - 1, yInd]))
					{
						changeList.Push(new Tuple<int, int>(xInd - 1, yInd));
						if (!isSource) continue;
						yield return new Segment(xInd - 1);
					}
				}
			}

			public KnownLayer Layer { get { return KnownLayer.Background; } }
			public Brush BGBrush { get; set; }
			public TextEditor BeforeEdit { get; private set; }
			public TextEditor AfterEdit { get; private set; }
			public CheckBox ApplyCheckBox { get; private set; }
			/// <summary>
			/// Skips drawing when there is no brush, the document is empty or the checkbox is not
			/// checked. IsParentOf picks source or target segments for this view.
			/// </summary>
			public void Draw(TextView textView, DrawingContext drawingContext)
			{
				if (textView == null || BGBrush == null) return;
				if ((textView.Document?.Text?.Length ?? 0) == 0) return;
				if (ApplyCheckBox.IsChecked != true) return;

				var isSourceEdit = WindowHelp.IsParentOf(BeforeEdit, textView);

				if (textView.GetRectPixelAligner() != null)
				{
					var textViewOffset = new Point(0, 0) + textView.ScrollOffset;
					var textViewOffsetEnd = new Point(textView.ActualWidth, textView.ActualHeight) + textView.ScrollOffset;
					var topLeft = textView.GetPosition(textViewOffset);
					var bottomRight = textView.GetPosition(textViewOffsetEnd);
					// If no position is found at a corner, the range falls back to the document
					// start or end.
					int visualStartPos = topLeft != null ? textView.Document.GetOffset(topLeft.Value.Location) : 0;
					int visualEndPos = bottomRight != null ? textView.Document.GetOffset(bottomRight.Value.Location) : textView.Document.TextLength;
					var viewRect = new Rect(new Size(textView.ActualWidth, textView.ActualHeight));
					foreach (var segment in GetSegements(m_lcs, BeforeEdit.Text, AfterEdit.Text, isSourceEdit))
					{
						// Segments arrive in descending offset order, so once one ends before the
						// visible start, every later one does too and drawing can stop.
						if (segment.EndOffset < visualStartPos) return;
						if (segment.Offset > visualEndPos) continue;
						foreach (Rect rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment, false))
						{
							var bgRect = rect;
							// Widened to at least 2 pixels so very narrow characters still show a
							// mark, then clipped to the view so nothing is painted outside it.
							if (bgRect.Width < 2.0) bgRect.Width = 2.0;
							bgRect.Intersect(viewRect);
							if (bgRect.Width > 0 && bgRect.Height > 0)
								drawingContext.DrawRectangle(BGBrush, null, bgRect);
						}
					}
				}
			}
		}

		#endregion
	}
}
