/*
 * Searches the text shown in a WPF visual tree and draws translucent boxes over the matches.
 * Filter text is split on whitespace into either a single substring search or a multi-keyword
 * automaton. IsFilterApplicable checks a page against its joined text, which is cached on the
 * page, while ApplyFilter walks the TextBlocks, measures each match with FormattedText and puts
 * one HighlightAdorner on the control's adorner layer. Both walks skip subtrees marked
 * IgnoreInSearch and strip accelerator underscores before matching. A collapsed control is made
 * visible or hidden for the walk, and its visibility is restored in a finally block.
 */
namespace VAOpsWinNet
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Media;
  using System.Text;
  using System.Linq;
  using System.Globalization;

  
  public class Highlighting
  {


    /// <summary>
    /// Registered with Inherits, so setting it to true on a panel also marks its descendants, and
    /// the tree walk neither visits a marked element nor descends into it.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static readonly DependencyProperty IgnoreInSearchProperty = DependencyProperty.RegisterAttached
    (
      "IgnoreInSearch",
      typeof(bool),
      typeof(Utils),
      new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits)
    );

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static void SetIgnoreInSearch(DependencyObject element, bool value)
    {
      element.SetValue(IgnoreInSearchProperty, value);
    }
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static bool GetIgnoreInSearch(DependencyObject element)
    {
      return (bool)element.GetValue(IgnoreInSearchProperty);
    }

    /// <summary>
    /// Holds the page's joined searchable text once IsFilterApplicable has built it; later calls
    /// reuse it, so only a null value makes the next call rebuild it from the tree.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public static readonly DependencyProperty AggregatedTextProperty = DependencyProperty.RegisterAttached
    (
      "AggregatedText",
      typeof(string),
      typeof(Utils),
      new PropertyMetadata(null)
    );

    [Obfuscation(Feature = "renaming", Exclude = true)]
    public static void SetAggregatedText(DependencyObject element, string value)
    {
      element.SetValue(AggregatedTextProperty, value);
    }
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public static string GetAggregatedText(DependencyObject element)
    {
      return (string)element.GetValue(AggregatedTextProperty);
    }

    /// <summary>
    /// A TextRange over ContentStart..ContentEnd returns the text of all inlines, not just the Text
    /// property; null gives an empty string.
    /// </summary>
    public static string GetFullText(TextBlock textBlock)
    {
      if(textBlock == null)
        return string.Empty;
      TextRange textRange = new TextRange(textBlock.ContentStart, textBlock.ContentEnd);
      return textRange.Text;
    }

    /// <summary>
    /// Drops single underscores and turns a double underscore into one, e.g. "_File__Name" becomes
    /// "File_Name"; with clear set to false the result is appended to what the builder already
    /// holds.
    /// </summary>
    private static void RemoveAccelerators(string text, StringBuilder result, bool clear = true)
    {
      if(clear)
        result.Clear();
      if(string.IsNullOrEmpty(text))
        return;
      // Fast path: text without any underscore is copied unchanged.
      if(text.IndexOf('_') < 0)
      {
        result.Append(text);
        return;
      }
      bool skip = false;
      for(int i = 0; i < text.Length; i++)
      {
        if(skip)
        {
          skip = false;
          continue;
        }
        if(text[i] == '_')
        {
          // A lone underscore, including a trailing one, appends nothing; the skip flag stops the
          // second of a pair from being read again.
          if((i + 1) < text.Length && text[i + 1] == '_')
          {
            result.Append('_');
            skip = true;
          }
        }
        else
        {
          result.Append(text[i]);
        }
      }
    }

    /// <summary>
    /// Depth-first walk over the visual tree that calls the predicate for each child of type T.
    /// </summary>
    private static void ForEachAllowedChildOfType<T>(DependencyObject root, Func<T, bool> predicate) where T : DependencyObject
    {
      if(root == null || predicate == null)
        return;
      int childCount = VisualTreeHelper.GetChildrenCount(root);
      for(int i = 0; i < childCount; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(root, i);
        // Continuing here skips the whole subtree, not just this element.
        if(GetIgnoreInSearch(child)) 
          continue;
        T current = child as T;
        if(current != null)
        {
          // A false result stops this level's loop before recursing into the current child; loops
          // at outer levels still go on.
          if(!predicate(current))
            break;
        }
        // Recursion also runs below elements that matched T.
        ForEachAllowedChildOfType<T>(child, predicate);
      }
    }

    /// <summary>
    /// Tells whether the page's visible text matches the filter, building and caching that text on
    /// first use.
    /// </summary>
    public static bool IsFilterApplicable(PageContext ctx, IFilter filter)
    {
      PageControl content = ctx.PageContent;

      string aggregated = GetAggregatedText(content);
      // Cached path: the tree is not walked again, even if the page content has changed since.
      if(aggregated != null)
        return filter.IsMatch(aggregated);

      Visibility prevVisibility = content.Visibility;
      try
      {
        // Only a Collapsed page is switched, and only to Hidden; finally puts back whatever value
        // it had before.
        if(content.Visibility == Visibility.Collapsed)
          content.Visibility = Visibility.Hidden;

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        ForEachAllowedChildOfType<TextBlock>(content, tb =>
        {
          // Only the TextBlock's own Visibility is checked, not that of its ancestors.
          if(tb.Visibility != Visibility.Visible)
            return true;
          if(GetIgnoreInSearch(tb))
            return true;
          string tbText = GetFullText(tb);
          if(!string.IsNullOrWhiteSpace(tbText))
          {
            RemoveAccelerators(tbText, sb, false);
            // The line break keeps adjacent blocks apart, so "foo" and "bar" in separate blocks
            // cannot match "oob".
            sb.AppendLine();
          }
          return true;
        });
        aggregated = sb.ToString();
        // An empty result is cached too, so a page with no text is not walked again.
        SetAggregatedText(content, aggregated);
      }
      finally
      {
        content.Visibility = prevVisibility;
      }
      return filter.IsMatch(aggregated ?? string.Empty);
    }

    public static bool ApplyFilterText(UIElement ctrl, string filter)
    {
      // Blank or null text gives a null filter from BuildFilter, and ApplyFilter then only removes
      // existing adorners and returns false.
      filter = filter?.Trim();
      return ApplyFilter(ctrl, Filters.BuildFilter(filter));
    }

    public static bool ClearFilter(UIElement ctrl)
    {
      return ApplyFilter(ctrl, null);
    }

    public class Filters
    {

      /// <summary>
      /// Wraps a prebuilt Regex and yields one span per successive match.
      /// </summary>
      private sealed class RegexFilter : IFilter
      {
        private System.Text.RegularExpressions.Regex _rgx;
        public RegexFilter(System.Text.RegularExpressions.Regex rgx)
        {
          _rgx = rgx;
        }

        public IEnumerable<TextSpan> GetMatches(string str)
        {
          if(str == null)
            yield break;

          var match = _rgx.Match(str);

          // NextMatch moves past zero-length matches, so the loop ends at the end of the string.
          while(match?.Success ?? false)
          {
            yield return new TextSpan { start = match.Index, length = match.Length };

            // Ищем следующее совпадение
            match = match.NextMatch();
          }
        }

        /// <summary>
        /// True as soon as the first span is produced; the rest are never computed.
        /// </summary>
        public bool IsMatch(string str)
        {
          foreach(var _ in GetMatches(str))
            return true;
          return false;
        }
      }

      /// <summary>
      /// Plain substring search; the default comparison is OrdinalIgnoreCase.
      /// </summary>
      private sealed class FastFilter : IFilter
      {
        private readonly string _subStr;
        private readonly StringComparison _comparison;
        public FastFilter(string substring, bool ignoreCase = true)
        {
          _subStr = substring;
          _comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }

        public FastFilter(string substring, StringComparison comparison)
        {
          _subStr = substring;
          _comparison = comparison;
        }

        public IEnumerable<TextSpan> GetMatches(string str)
        {
          if(str == null)
            yield break;
          // An empty keyword matches nothing, since IndexOf would find it at every position.
          if(_subStr.Length == 0)
            yield break;

          int index = str.IndexOf(_subStr, _comparison);
          while(index >= 0)
          {
            yield return new TextSpan { start = index, length = _subStr.Length };

            // Searching resumes after the end of the match, so spans never overlap: "aa" in "aaaa"
            // gives starts 0 and 2, not 1.
            index = str.IndexOf(_subStr, index + _subStr.Length, _comparison);
          }
        }

        public bool IsMatch(string str)
        {
          if(_subStr.Length == 0)
            return false;
          // A null string makes the lifted comparison null >= 0, which is false.
          return str?.IndexOf(_subStr, _comparison) >= 0;
        }
      }


      /// <summary>
      /// Matches if any of its keywords matches; each keyword gets its own FastFilter.
      /// </summary>
      public sealed class MultiFastFilter : IFilter
      {
        private List<FastFilter> _filters;
        public MultiFastFilter(IEnumerable<string> keywords, bool ignoreCase = true)
        {
          _filters = new List<FastFilter>();
          foreach(var keyword in keywords)
            _filters.Add(new FastFilter(keyword, ignoreCase));
        }

        /// <summary>
        /// PLINQ is used only with at least 8 keywords and 1000 characters, e.g. 8 keywords over
        /// 999 characters stays sequential.
        /// </summary>
        public static bool RunParallel(int numFilters, int inputLength)
        {
          return numFilters >= 8 && inputLength >= 1000;
        }

        public bool IsMatchParallel(string str)
        {
          return _filters.AsParallel().Any(filter => filter.IsMatch(str));
        }

        public IEnumerable<TextSpan> GetMatchesParallel(string str)
        {
          // ToArray runs the whole parallel query at once; without AsOrdered the order of the
          // spans is not fixed.
          return _filters.AsParallel().SelectMany(filter => filter.GetMatches(str)).ToArray();
        }

        public IEnumerable<TextSpan> GetMatches(string str)
        {
          if(RunParallel(_filters.Count, str?.Length ?? 0))
            return GetMatchesParallel(str);
          // Sequential spans are grouped by keyword in constructor order, not sorted by position.
          return _filters.SelectMany(f => f.GetMatches(str));
        }

        public bool IsMatch(string str)
        {
          if(RunParallel(_filters.Count, str?.Length ?? 0))
            return IsMatchParallel(str);
          return _filters.Any(f => f.IsMatch(str));
        }
      }

      /// <summary>
      /// Aho-Corasick automaton that finds all keywords in one pass, including overlapping ones.
      /// </summary>
      public sealed class AhoCorasickFilter : IFilter
      {
        private readonly bool _icase;
        private class Node
        {
          public Node Fail;
          public Dictionary<char, Node> Children = new Dictionary<char, Node>();
          public List<string> Outputs = new List<string>();
        }

        private readonly Node _root = new Node();

        public AhoCorasickFilter(IEnumerable<string> keywords, bool ignoreCase = true)
        {
          _icase = ignoreCase;
          // Построение Trie
          foreach(var word in keywords)
          {
            Node node = _root;
            for(int i = 0; i < word.Length; i++)
            {
              // Сразу меняем регистр центрально, однако при совпадении всегда используется оригинальный регистр
              char c = _icase ? char.ToLowerInvariant(word[i]) : word[i];
              if(!node.Children.ContainsKey(c))
                node.Children[c] = new Node();
              node = node.Children[c];
            }
            // The end node records the keyword, so a keyword given twice is reported twice.
            node.Outputs.Add(word);
          }

          // Построение failure-ссылок
          var queue = new Queue<Node>();
          // Depth-one nodes fall back to the root, which has no Fail link of its own.
          foreach(var child in _root.Children.Values)
          {
            child.Fail = _root;
            queue.Enqueue(child);
          }

          // Breadth-first order ensures every failure target, which is always shallower, already
          // has its Fail and Outputs set.
          while(queue.Count > 0)
          {
            var current = queue.Dequeue();
            foreach(var kv in current.Children)
            {
              var ch = kv.Key;
              var next = kv.Value;
              var fail = current.Fail; // ничего не меняем тут, так как Trie уже построено с учетом регистра
              // Walks up failure links to the longest proper suffix that can continue with ch;
              // passing the root yields null.
              while(fail != null && !fail.Children.ContainsKey(ch))
                fail = fail.Fail;

              // Null means no suffix continues with ch, so the node falls back to the root.
              next.Fail = fail != null ? fail.Children[ch] : _root;
              // Inheriting the failure node's outputs makes a node report every keyword that ends
              // there as a suffix.
              next.Outputs.AddRange(next.Fail.Outputs);
              queue.Enqueue(next);
            }
          }
        }

        /// <summary>
        /// Text must not be null; spans come out in order of their end position.
        /// </summary>
        public IEnumerable<TextSpan> GetMatches(string text)
        {
          Node node = _root;
          for(int i = 0; i < text.Length; i++)
          {
            char c = _icase ? char.ToLowerInvariant(text[i]) : text[i];
            // The root's Fail is null, so a character no node can take ends the loop with node
            // null.
            while(node != null && !node.Children.ContainsKey(c))
              node = node.Fail;

            // Such a character resets the automaton to the root and yields nothing.
            if(node == null)
            {
              node = _root;
              continue;
            }
            if(!node.Children.TryGetValue(c, out node))
            {
              node = _root;
              continue;
            }

            // With "he" and "she", text "ushe" at i=3 yields start 1 length 3 and then start 2
            // length 2.
            foreach(var match in node.Outputs)
              yield return new TextSpan { start = i - match.Length + 1, length = match.Length };
          }
        }

        public bool IsMatch(string str)
        {
          foreach(var _ in GetMatches(str))
            return true;
          return false;
        }
      }

      /// <summary>
      /// Trims, returns null for blank input, and otherwise splits on whitespace runs; "foo  bar"
      /// gives ["foo","bar"], matched if either word appears.
      /// </summary>
      public static IFilter BuildFilter(string filter, bool ignoreCase = true)
      {
        filter = filter?.Trim();
        if(string.IsNullOrEmpty(filter))
          return null;

        var filters = System.Text.RegularExpressions.Regex.Split(filter, @"\s+");
        // A single word uses the cheaper substring search over the trimmed text.
        if(filters.Length == 1)
          return new FastFilter(filter, ignoreCase);
        return new AhoCorasickFilter(filters, ignoreCase);
      }
    }

    /// <summary>
    /// Position and length in characters of the string that was searched.
    /// </summary>
    public struct TextSpan
    {
      public int start;
      public int length;
    }

    public interface IFilter
    {

      IEnumerable<TextSpan> GetMatches(string str);
      bool IsMatch(string str);
    }

    
    /// <summary>
    /// Adorner that fills and outlines the bounds of every match within the TextBlocks of the
    /// adorned element.
    /// </summary>
    public class HighlightAdorner : Adorner
    {
      private class RectBox
      {
        public Rect rect;

        static bool AreEqual(double a, double b, double tolerance = 0.01)
        {
          return Math.Abs(a - b) <= tolerance;
        }

        // Метод для объединения
        public bool Append(Rect other)
        {
          // На текущий момент <other> может только увеличивать <rect> справа
          const double shiftEps = 0.1;
          // Tolerance is 10% of the new box's width: rect (0,0,20,16) and other (20.5,0,10,16)
          // give w=1, both checks pass, and the width becomes 30.5.
          double w = other.Width * shiftEps;
          if(AreEqual(rect.Right, other.Left, w) && AreEqual(rect.Top, other.Top, w))
          {
            rect.Width = other.Right - rect.Left;
            return true;
          }
          return false;
        }
      }

      private readonly List<RectBox> _highlightRects;
      private readonly static Brush _highlightBrush;

      private readonly static Pen _highlightPen;
      /// <summary>
      /// Fill uses the system highlight color at alpha 64, the outline at alpha 128.
      /// </summary>
      static HighlightAdorner()
      {
        var selectionColor = SystemColors.HighlightColor;
        // Color is a struct, so changing the alpha of this copy leaves SystemColors unchanged.
        selectionColor.A = 64;
        _highlightBrush = new SolidColorBrush(selectionColor);
        // Frozen brushes and pens are read-only and can be shared by every adorner instance.
        if(_highlightBrush.CanFreeze)
          _highlightBrush.Freeze();

        selectionColor.A = 128;
        _highlightPen = new Pen(new SolidColorBrush(selectionColor), 1);
        if(_highlightPen.CanFreeze)
          _highlightPen.Freeze();
      }

      public HighlightAdorner(UIElement adornedElement) : base(adornedElement)
      {
        _highlightRects = new List<RectBox>();
        _adornedElement = adornedElement;
        _stringBuilder = new System.Text.StringBuilder();
        // Clicks pass through the highlights to the controls below.
        this.IsHitTestVisible = false;
      }

      private readonly UIElement _adornedElement;
      private readonly System.Text.StringBuilder _stringBuilder;
      /// <summary>
      /// Adds boxes for the matches in one TextBlock and returns how many match rectangles were
      /// measured, before merging.
      /// </summary>
      public int AddRanges(TextBlock textBlock, IFilter filter)
      {
        try
        {
          if(!textBlock.IsVisible)
            return 0;
          // Throws if the TextBlock is not under the adorned element; the catch below then returns
          // 0, keeping any boxes already added.
          var childTransform = textBlock.TransformToAncestor(_adornedElement);

          var rectMatches = GetMatchRectsViaFormattedText(textBlock, filter);

          Thickness m = textBlock.Margin;
          Thickness p = textBlock.Padding;
          RectBox resRectBox = null;
          foreach(var rc0 in rectMatches)
          {
            // FormattedText is measured from the text origin, so the padding is added to move it
            // into TextBlock coordinates.
            var rc = new Rect(rc0.X + p.Left,
                              rc0.Y + p.Top,
                              rc0.Width,
                              rc0.Height);

            // Only the top-left corner goes through the transform; the size stays as measured.
            var rcTransformed = childTransform.Transform(rc.TopLeft);
            var rc1 = new Rect(rcTransformed, rc.Size);

            // Объединяем при возможности
            if(resRectBox == null || !resRectBox.Append(rc1))
            {
              // A box that cannot extend the previous one starts a new box; merging only ever
              // looks at the most recent box of this call.
              resRectBox = new RectBox { rect = rc1 };
              _highlightRects.Add(resRectBox);
            }
          }

          return rectMatches.Count;
        }
        catch
        {
          // Один из элементов был удален?
        }

        return 0;
      }

      public bool IsEmpty => _highlightRects.Count == 0;

      /// <summary>
      /// Draws each stored box with the shared frozen brush and pen.
      /// </summary>
      protected override void OnRender(DrawingContext drawingContext)
      {
        foreach(var b in _highlightRects)
        {
          drawingContext.DrawRectangle(_highlightBrush, _highlightPen, b.rect);
        }
      }

      /// <summary>
      /// Lays out the TextBlock's text again with its font settings and returns the bounding box of
      /// each span the filter finds.
      /// </summary>
      public List<Rect> GetMatchRectsViaFormattedText(TextBlock tb, IFilter filter)
      {
        var result = new List<Rect>();
        if(tb == null || filter == null)
          return result;
        if(tb.Visibility != Visibility.Visible)
          return result;

        string fullText = GetFullText(tb);
        // The shared builder is cleared first, so span positions refer to the text with
        // accelerators removed.
        RemoveAccelerators(fullText, _stringBuilder);
        fullText = _stringBuilder.ToString();
        if(string.IsNullOrEmpty(fullText))
          return result;

        FormattedText ft = null;
        foreach(var span in filter.GetMatches(fullText))
        {
          // The FormattedText is built only when the first span is found, so text without a match
          // is never laid out.
          if(ft == null)
          {
            ft = new FormattedText(
              fullText,
              CultureInfo.CurrentUICulture,
              tb.FlowDirection,
              new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
              tb.FontSize,
              tb.Foreground
            );

            // Wrapping text is laid out at the block's current ActualWidth so that line breaks
            // fall where they do on screen.
            if(tb.TextWrapping != TextWrapping.NoWrap)
              ft.MaxTextWidth = tb.ActualWidth;
          }

          // The geometry is placed at the origin; AddRanges then adds padding and the transform.
          var geometry = ft.BuildHighlightGeometry(new Point(0, 0), span.start, span.length);
          if(geometry != null)
            result.Add(geometry.Bounds);
        }

        return result;
      }
    }


    /// <summary>
    /// Replaces the highlight adorners on ctrl and returns true if at least one TextBlock had a
    /// match.
    /// </summary>
    public static bool ApplyFilter(UIElement ctrl, IFilter filter)
    {
      // Если элемент скрыт, то AdornerLayer.GetAdornerLayer вернет null,
      // в функции существует работа дочерними элементами - их БЕЗОПАСНО менять видимость.
      // Но снаружи мы их не можем свернуть, так как RelayoutWhileVisible уже стоит false
      // и это приводит к их расширению до неопределенных размеров, что конечно не будет подсвечено.
      // Поэтому временно условно делаем элемент Visible
      var visibility = ctrl.Visibility;
      int applied = 0;
      try
      {
        // Only Collapsed is changed; a Hidden control keeps its value.
        if(ctrl.Visibility == Visibility.Collapsed)
          ctrl.Visibility = Visibility.Visible;
        // Нужно перебрать уже существующие HighlightAdorner,
        // поскольку в них запоминаются размещения текстов,
        // а размещения меняются при скрытии/раскрытии и перестройке.
        var layer = AdornerLayer.GetAdornerLayer(ctrl);
        if(layer != null)
        { 
          // Every adorner on ctrl is removed, not just HighlightAdorners, so old boxes from an
          // earlier layout never remain.
          var adorners = layer.GetAdorners(ctrl);
          if(adorners != null)
          {
            foreach(var adorner in adorners)
              layer.Remove(adorner);
          }
        }

        // Clearing the highlight ends here, after the old adorners are gone; finally still
        // restores visibility.
        if(filter == null || layer == null)
          return false;

        var adornerArea = new HighlightAdorner(ctrl);
        ForEachAllowedChildOfType<TextBlock>(ctrl, tb =>
        {
          if(GetIgnoreInSearch(tb))
            return true;
          // Counts TextBlocks with at least one match, not the matches themselves.
          if(adornerArea.AddRanges(tb, filter) > 0)
            applied++;
          return true;
        });

        // The adorner is added even when nothing matched; it then draws nothing.
        layer.Add(adornerArea);
      }
      finally
      {
        // Возвращаем назад
        ctrl.Visibility = visibility;
      }

      return applied > 0;
    }
  }
}
