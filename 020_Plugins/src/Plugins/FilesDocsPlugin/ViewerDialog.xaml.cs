/*
 * Text viewer window that restores its placement from the supplied WindowPlacement on load and
 * saves it on close. When its content is an AvalonEdit TextEditor, loading scrolls to the caret's
 * line and makes the editor read-only. Escape closes it with a false DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using VaWPFTheming;

namespace FilePlugin
{
	public partial class ViewerDialog : GlowingWindow
	{
		private WindowPlacement _wp;

		public ViewerDialog(WindowPlacement wp)
		{
			_wp = wp;
			ThemedHelpButtonVisible = false;
			InitializeComponent();
		}

		protected override void OnActivated(System.EventArgs e)
		{
			base.OnActivated(e);
			Focus();
			MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
			_wp.LoadPlacement(this);
			Focus();
			MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

			TextEditor txtEd = Content as TextEditor;
			if (txtEd != null)
			{
				// Scrolls so that the caret's line sits at the top of the view.
				double vpos = txtEd.TextArea.TextView.GetVisualTopByDocumentLine(txtEd.TextArea.Caret.Line);
				txtEd.ScrollToVerticalOffset(vpos);

				txtEd.IsReadOnly = true;
			}
		}

		protected override void OnClosed(System.EventArgs e)
		{
			_wp.SavePlacement(this);
			base.OnClosed(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				DialogResult = false;
				Close();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}
	}
}
