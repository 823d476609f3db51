using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace VAOpsWinNet
{
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public partial class SearchBox : UserControl
    {
        private TextBlockAdorner placeholderAdorner;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchBox),
                new FrameworkPropertyMetadata(string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(SearchBox),
                new PropertyMetadata("Filter text..."));

        public SearchBox()
        {
            InitializeComponent();
            this.SearchTextBox.Loaded += (s, e) =>
            {
                this.placeholderAdorner = new TextBlockAdorner(this.SearchTextBox, this.PlaceholderText);
                AdornerLayer.GetAdornerLayer(this.SearchTextBox).Add(this.placeholderAdorner);
                this.UpdateAdornerVisibility();
            };
            this.SearchTextBox.TextChanged += (s, e) =>
            {
                this.Text = this.SearchTextBox.Text;
            };
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var searchBox = (SearchBox)d;
            if (searchBox.SearchTextBox != null)
            {
                if (searchBox.SearchTextBox.Text != (string)e.NewValue)
                {
                    searchBox.SearchTextBox.Text = (string)e.NewValue;
                }
            }
            searchBox.UpdateAdornerVisibility();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.SearchTextBox.Clear();
            this.SearchTextBox.Focus();
        }

        private void UpdateAdornerVisibility()
        {
            if (this.placeholderAdorner != null)
            {
                this.placeholderAdorner.Visibility = string.IsNullOrEmpty(this.Text) ?
                    Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    public class TextBlockAdorner : Adorner
    {
        private readonly TextBlock textBlock;

        public TextBlockAdorner(TextBox adornedElement, string placeholderText) : base(adornedElement)
        {
            Binding binding = new Binding("Foreground")
            {
                Source = adornedElement
            };
            this.textBlock = new TextBlock
            {
                Text = placeholderText,
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindingOperations.SetBinding(this.textBlock, TextBlock.ForegroundProperty, binding);
            this.IsHitTestVisible = false;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            return this.textBlock;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            this.textBlock.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
