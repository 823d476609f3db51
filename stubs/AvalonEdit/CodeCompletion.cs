// Stand-in for ICSharpCode.AvalonEdit.CodeCompletion (AvalonEdit's completion popup): a list window at the caret.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
	public interface ICompletionData
	{
		ImageSource Image { get; }
		string Text { get; }
		object Content { get; }
		object Description { get; }
		double Priority { get; }
		void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
	}

	public class CompletionList : ListBox
	{
		readonly ObservableCollection<ICompletionData> data = new ObservableCollection<ICompletionData>();
		public CompletionList() { ItemsSource = data; DisplayMemberPath = nameof(ICompletionData.Content); }
		public bool IsFiltering { get; set; } = true;
		public IList<ICompletionData> CompletionData => data;
	}

	public class CompletionWindow : Window
	{
		readonly TextArea textArea;

		public CompletionWindow(TextArea textArea)
		{
			this.textArea = textArea;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			ShowActivated = false;
			SizeToContent = SizeToContent.WidthAndHeight;
			MaxHeight = 300;
			BorderThickness = new Thickness(1);
			Owner = GetWindow(textArea);
			Content = CompletionList = new CompletionList();
			CompletionList.MouseDoubleClick += (s, e) => RequestInsertion(e);
			textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
			textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
			Closed += (s, e) =>
			{
				textArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
				textArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
			};
			StartOffset = EndOffset = textArea.CaretIndex;
		}

		public CompletionList CompletionList { get; }
		public int StartOffset { get; set; }
		public int EndOffset { get; set; }

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			var r = textArea.GetRectFromCharacterIndex(Math.Min(StartOffset, textArea.Text.Length));
			if (r.IsEmpty || PresentationSource.FromVisual(textArea) == null)
				return;
			var p = textArea.PointToScreen(r.BottomLeft);
			var m = PresentationSource.FromVisual(textArea).CompositionTarget.TransformFromDevice;
			p = m.Transform(p);
			Left = p.X;
			Top = p.Y;
		}

		void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (!IsKeyboardFocusWithin)
				Close();
		}

		void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var list = CompletionList;
			switch (e.Key)
			{
				case Key.Escape: Close(); e.Handled = true; break;
				case Key.Down: list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
				case Key.Up: list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0); list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
				case Key.Enter:
				case Key.Tab: RequestInsertion(e); e.Handled = true; break;
			}
		}

		void RequestInsertion(EventArgs e)
		{
			var item = CompletionList.SelectedItem as ICompletionData;
			Close();
			item?.Complete(textArea, new SimpleSegment(StartOffset, EndOffset - StartOffset), e);
		}
	}
}
