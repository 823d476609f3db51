/*
 * Provides the orderings used to sort snippet lists: a tokenizing natural string comparison, plus
 * several Snippet comparers built on it. The natural comparison orders digit runs by value and
 * letter runs case-insensitively first. Each comparer trims its strings with CmpBase.Prepare and
 * compares them with CompareStrings, which applies the natural order with whitespace ignored and
 * breaks ties with string.Compare. One shared instance of each main comparer is exposed as a
 * static property, and IsSortedBy checks a sequence against any comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VASnippetEditor
{
  internal class SnippetComparers
  {
    /// <summary>
    /// Splits one string into runs of a single character category and steps through them one at a
    /// time; Compare drives two instances side by side.
    /// </summary>
    private class NaturalComparer
    {
      enum CharType
      {
        none,
        letter,
        whitespace,
        other,
        number,
      }
      private CharType m_next_cat;
      private int m_next_index;
      private string m_str;
      private string m_current_text;
      private CharType m_current_cat;
      private bool m_ignore_spaces;

      private NaturalComparer(string str, bool ignore_spaces)
      {
        m_ignore_spaces = ignore_spaces;
        m_str = str;
        m_next_index = 0;
        // The category of the upcoming run is looked ahead here so that the first NextToken call
        // knows what kind of run it starts.
        m_next_cat = string.IsNullOrEmpty(m_str) ? CharType.none : GetCharType(m_str[0]);
        m_current_cat = CharType.none;
      }
      private CharType GetCharType(char ch)
      {
        if (char.IsLetter(ch))
          return CharType.letter;
        // Only ASCII digits count as numbers, so a number run always parses as an unsigned integer
        // unless it overflows.
        if ((ch >= '0') && (ch <= '9'))
          return CharType.number;
        if (char.IsWhiteSpace(ch))
          return CharType.whitespace;
        return CharType.other;
      }
      /// <summary>
      /// Collects characters while their category matches the current run and leaves the first
      /// differing category in m_next_cat. With ignore_spaces, whitespace is skipped without ending
      /// a run, so "12 34" yields the single number run "1234". A string that starts with
      /// whitespace yields an empty first run.
      /// </summary>
      private bool NextToken()
      {
        if (m_next_index >= m_str.Length)
        {
          m_current_text = null;
          m_current_cat = CharType.none;
          return false;
        }
        m_current_cat = m_next_cat;
        StringBuilder sb = new StringBuilder();
        while (m_next_index < m_str.Length)
        {
          char ch = m_str[m_next_index];
          CharType ct = GetCharType(ch);
          if (m_ignore_spaces && (ct == CharType.whitespace))
          {
            ++m_next_index;
            continue;
          }
          if (ct != m_current_cat)
          {
            m_next_cat = ct;
            break;
          }
          sb.Append(ch);
          ++m_next_index;
        }
        m_current_text = sb.ToString();
        return true;
      }
      private string Text
      {
        get { return m_current_text; }
      }
      private CharType CurrType
      {
        get { return m_current_cat; }
      }
      /// <summary>
      /// A digit run too large for UInt64 fails to parse and counts as 0.
      /// </summary>
      private UInt64 Number
      {
        get
        {
          UInt64 r;
          if (UInt64.TryParse(m_current_text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out r))
            return r;
          return 0;
        }
      }

      /// <summary>
      /// Empty strings sort before non-empty ones. Runs are compared pairwise until one pair
      /// differs. A string that runs out of runs first sorts earlier, and runs of different
      /// categories compare by text. Letter runs compare case-insensitively, then case-sensitively.
      /// Digit runs compare by value, so "item9" sorts before "item10".
      /// </summary>
      public static int Compare(string a, string b, bool ignore_spaces = false)
      {
        if ((a.Length == 0) && (b.Length == 0))
          return 0;
        if ((a.Length == 0) || (b.Length == 0))
          return a.Length.CompareTo(b.Length);

        NaturalComparer nc1 = new NaturalComparer(a, ignore_spaces);
        NaturalComparer nc2 = new NaturalComparer(b, ignore_spaces);
        int r = 0;
        do
        {
          bool b1 = nc1.NextToken();
          bool b2 = nc2.NextToken();
          if ((!b1) && (!b2))
            return 0;
          r = b1.CompareTo(b2);
          if ((r == 0) && (nc1.CurrType != nc2.CurrType))
            r = string.Compare(nc1.Text, nc2.Text);
          if (r == 0)
          {
            switch (nc1.CurrType)
            {
              case CharType.letter:
                r = string.Compare(nc1.Text, nc2.Text, true);
                if (r == 0)
                  r = string.Compare(nc1.Text, nc2.Text, false);
                break;
              case CharType.number:
                r = nc1.Number.CompareTo(nc2.Number);
                break;
              case CharType.other:
              case CharType.whitespace:
              default:
                r = nc1.Text.CompareTo(nc2.Text);
                break;
            }
          }
        }
        while (r == 0);
        return r;
      }
    } // NaturalComparer

    /// <summary>
    /// True when every adjacent pair is in non-decreasing order under comparer; an empty or
    /// one-item sequence counts as sorted.
    /// </summary>
    internal static bool IsSortedBy(IEnumerable<Snippet> source, IComparer<Snippet> comparer)
    {
      Snippet prev = null;
      foreach (var snip in source)
      {
        if ((prev != null) && (comparer.Compare(prev, snip) > 0))
          return false;
        prev = snip;
      }
      return true;
    }

    /// <summary>
    /// These comparer classes hold no fields, so one instance of each serves every caller.
    /// </summary>
    private static CmpForSave m_pfs = new CmpForSave();
    internal static CmpForSave ForSave { get { return m_pfs; } }
    private static CmpPrimarySecondary m_psc = new CmpPrimarySecondary();
    internal static CmpPrimarySecondary PrimarySecondary { get { return m_psc; } }
    private static CmpTitleShortcut m_tsc = new CmpTitleShortcut();
    internal static CmpTitleShortcut TitleShortcut { get { return m_tsc; } }
    private static CmpShortcutTitle m_stc = new CmpShortcutTitle();
    internal static CmpShortcutTitle ShortcutTitle { get { return m_stc; } }

    internal class CmpBase
    {
      /// <summary>
      /// Trims surrounding whitespace; null and empty strings pass through unchanged.
      /// </summary>
      internal virtual string Prepare(string str)
      {
        if (string.IsNullOrEmpty(str))
          return str;
        return str.Trim();
      }
      internal virtual int CompareStrings(string a, string b)
      {
        return DefaultCompareStrings(a, b);
      }
      /// <summary>
      /// The natural order with whitespace ignored decides first. Only on a tie does
      /// culture-sensitive string.Compare separate strings such as "a b" and "ab", which the
      /// natural pass sees as equal.
      /// </summary>
      internal static int DefaultCompareStrings(string a, string b)
      {
        int r = NaturalComparer.Compare(a, b, true);
        if (r != 0)
          return r;
        return string.Compare(a, b);
      }
    } // CmpBase
    /// <summary>
    /// Compares by a chain of key selectors in order and stops at the first one that differs; null
    /// selectors are skipped, and with no selectors every pair compares equal.
    /// </summary>
    internal class CmpFunc : CmpBase, IComparer<Snippet>, System.Collections.IComparer
    {
      private Func<Snippet, string>[] m_funcs;

      public CmpFunc( params Func<Snippet, string>[] funcs )
      {
        m_funcs = funcs;
      }

      public int Compare(Snippet snip1, Snippet snip2)
      {
        int cmp = 0;
        foreach (var func in m_funcs)
        {
          if (func != null)
          {
            var psp1 = Prepare(func(snip1));
            var psp2 = Prepare(func(snip2));
            cmp = CompareStrings(psp1, psp2);
            if (cmp != 0)
              break;
          }
        }
        return cmp;
      }

      /// <summary>
      /// A pair where either side is not a Snippet compares as equal.
      /// </summary>
      public int Compare(object x, object y)
      {
        Snippet snip1 = x as Snippet;
        Snippet snip2 = y as Snippet;
        if ((snip1 != null) && (snip2 != null ))
          return Compare(snip1, snip2);
        return 0;
      }
    } // CmpFunc
    /// <summary>
    /// Orders by shortcut, or by title for snippets whose shortcut is null or empty, so both kinds
    /// are interleaved in one sequence.
    /// </summary>
    internal class CmpShortcutTitle : CmpBase, IComparer<Snippet>, System.Collections.IComparer
    {
      public int Compare(Snippet snip1, Snippet snip2)
      {
        string tp1;
        if (string.IsNullOrEmpty(snip1.ShortcutStr))
          tp1 = Prepare(snip1.Title);
        else
          tp1 = Prepare(snip1.ShortcutStr);

        string tp2;
        if (string.IsNullOrEmpty(snip2.ShortcutStr))
          tp2 = Prepare(snip2.Title);
        else
          tp2 = Prepare(snip2.ShortcutStr);

        return CompareStrings(tp1, tp2);
      }
      public int Compare(object x, object y)
      {
        Snippet snip1 = x as Snippet;
        Snippet snip2 = y as Snippet;
        if ((snip1 != null) && (snip2 != null))
          return Compare(snip1, snip2);
        return 0;
      }
    } // CmpShortcutTitle
    /// <summary>
    /// Title first, falling back to the shortcut when the title is null or empty.
    /// </summary>
    internal class CmpTitleShortcut : CmpBase, IComparer<Snippet>, System.Collections.IComparer
    {
      public int Compare(Snippet snip1, Snippet snip2)
      {
        string tt1;
        if (string.IsNullOrEmpty(snip1.Title))
          tt1 = Prepare(snip1.ShortcutStr);
        else
          tt1 = Prepare(snip1.Title);

        string tt2;
        if (string.IsNullOrEmpty(snip2.Title))
          tt2 = Prepare(snip2.ShortcutStr);
        else
          tt2 = Prepare(snip2.Title);

        return CompareStrings(tt1, tt2);
      }
      public int Compare(object x, object y)
      {
        Snippet snip1 = x as Snippet;
        Snippet snip2 = y as Snippet;
        if ((snip1 != null) && (snip2 != null))
          return Compare(snip1, snip2);
        return 0;
      }
    } // CmpTitleShortcut
    internal class CmpForSave : CmpBase, IComparer<Snippet>, System.Collections.IComparer
    {
      /// <summary>
      /// Handles pairs where either snippet has a bit of 0x30 set. If both carry the same bits,
      /// they are ordered by title; otherwise they are ordered by the masked value, so 0 comes
      /// before 0x10, 0x20 and 0x30. Returns false and leaves cmp untouched when neither snippet
      /// has those bits.
      /// </summary>
      internal bool RefactoringOrSuggestionsForType(ref int cmp, Snippet snip1, Snippet snip2)
      {
        const int f_refactoring_suggestions = 0x30;
        int r_s1 = (int)(snip1.Mask) & f_refactoring_suggestions;
        int r_s2 = (int)(snip2.Mask) & f_refactoring_suggestions;
        if ((r_s1 == 0) && (r_s2 == 0))
          return false;
        if (r_s1 == r_s2)
        {
          string titile1 = Prepare(snip1.Title);
          string titile2 = Prepare(snip2.Title);
          cmp = CompareStrings(titile1, titile2);
        }
        else
          cmp = r_s1.CompareTo(r_s2);
        return true;
      }
      /// <summary>
      /// Snippets with a non-empty title sort before those without, then they are ordered by title.
      /// On a title tie, empty shortcuts go last, then shortcuts are compared, so two snippets
      /// titled "Loop" are ordered by shortcuts "for" and "while".
      /// </summary>
      public int Compare(Snippet snip1, Snippet snip2)
      {
        int cmp = 0;
        if (RefactoringOrSuggestionsForType(ref cmp, snip1, snip2))
          return cmp;

        var tt1 = snip1.GetTitleString(true);
        var tt2 = snip2.GetTitleString(true);
        var ttp1 = Prepare(tt1);
        var ttp2 = Prepare(tt2);

        bool b1 = string.IsNullOrEmpty(ttp1);
        bool b2 = string.IsNullOrEmpty(ttp2);
        cmp = b1.CompareTo(b2);
        if (cmp != 0)
          return cmp;

        cmp = CompareStrings(ttp1, ttp2);
        if (cmp == 0)
        {
          ttp1 = Prepare(snip1.ShortcutStr);
          ttp2 = Prepare(snip2.ShortcutStr);
          b1 = string.IsNullOrEmpty(ttp1);
          b2 = string.IsNullOrEmpty(ttp2);
          cmp = b1.CompareTo(b2);
          if (cmp != 0)
            return cmp;
          cmp = CompareStrings(ttp1, ttp2);
        }
        return cmp;
      }

      public int Compare(object x, object y)
      {
        Snippet snip1 = x as Snippet;
        Snippet snip2 = y as Snippet;
        if ((snip1 != null) && (snip2 != null))
          return Compare(snip1, snip2);
        return 0;
      }
    } // CmpForSave

    /// <summary>
    /// Orders by PrimaryString and breaks ties with SecondaryString.
    /// </summary>
    internal class CmpPrimarySecondary : CmpBase, IComparer<Snippet>, System.Collections.IComparer
    {
      public int Compare(Snippet snip1, Snippet snip2)
      {
        var psp2 = Prepare(snip2.PrimaryString);
        var psp1 = Prepare(snip1.PrimaryString);
        int cmp = CompareStrings(psp1, psp2);
        if (cmp == 0)
        {
          psp1 = Prepare(snip1.SecondaryString);
          psp2 = Prepare(snip2.SecondaryString);
          cmp = CompareStrings(psp1, psp2);
        }
        return cmp;
      }

      public int Compare(object x, object y)
      {
        Snippet snip1 = x as Snippet;
        Snippet snip2 = y as Snippet;
        if ((snip1 != null) && (snip2 != null))
          return Compare(snip1, snip2);
        return 0;
      }
    } // CmpPrimarySecondary
  } // SnippetComparers
}
