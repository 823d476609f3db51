/*
 * Defines the filters that decide which snippets a list shows and how the list orders and labels
 * them. Each filter supplies a name, a membership test, an ordering, and primary and secondary
 * display strings, plus virtual switches for what the list allows. Filters compare equal when
 * their names match, so the name is their identity for equality and hashing. Static helpers
 * summarise a snippet set (dirty, invalid, shared language). The two concrete filters list the
 * ordinary snippets ordered by title or by shortcut.
 */
using System;
using System.Windows;
using EnvDTE;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell;

namespace VASnippetEditor
{
  internal abstract class SnippetFilter : IComparer, IComparer<Snippet>
  {
    internal abstract string Name { get; }
    public abstract int Compare(Snippet left, Snippet right);
    internal abstract bool AppliesTo(Snippet snippet, bool ignore_new = true);
    internal abstract string GetPrimaryString(Snippet snippet);
    internal abstract string GetSecondaryString(Snippet snippet);

    internal static bool AnyDirty(IEnumerable<Snippet> snippets)
    {
      if (snippets == null)
        return false;
      foreach (var snip in snippets)
      {
        if (snip.IsDirty)
          return true;
      }
      return false;
    }
    internal static bool AnyInvalid(IEnumerable<Snippet> snippets)
    {
      if (snippets == null)
        return false;
      foreach (var snip in snippets)
      {
        if (snip.IsInvalid)
          return true;
      }
      return false;
    }
    internal static bool CommonLanguageIs(Snippet.Language lng, IEnumerable<Snippet> snippets)
    {
      return CommonLanguage(snippets) == lng;
    }
    /// <summary>
    /// Returns Invalid for a null or empty set, Variable as soon as two languages differ, and
    /// otherwise the language every snippet shares.
    /// </summary>
    internal static Snippet.Language CommonLanguage(IEnumerable<Snippet> snippets)
    {
      Snippet.Language lng = Snippet.Language.Invalid;
      if (snippets == null)
        return lng;
      foreach (var snip in snippets)
      {
        if ((lng != Snippet.Language.Invalid) && (snip.LanguageId != lng))
          return Snippet.Language.Variable;
        lng = snip.LanguageId;
      }
      return lng;
    }
    protected static string Prepare(string str)
    {
      if (string.IsNullOrEmpty(str))
        return str;
      return str.Trim();
    }

    /// <summary>
    /// Natural comparison with whitespace ignored, delegated to a new CmpBase on each call.
    /// </summary>
    internal virtual int CompareStrings(string left, string right)
    {
      return new SnippetComparers.CmpBase().CompareStrings(left, right);
    }

    /// <summary>
    /// Returns the position of the first item that compares equal under this filter's ordering,
    /// which need not be the same instance; items that are not Snippets are compared as null.
    /// </summary>
    internal virtual int IndexOf(IEnumerable snippets, Snippet snippet)
    {
      int cnt = 0;
      foreach (object obj in snippets)
      {
        Snippet sn = obj as Snippet;
        if (Compare(snippet, sn) == 0)
          return cnt;
        ++cnt;
      }
      return -1;
    }
    /// <summary>
    /// Same match rule as IndexOf, but keeps the last equal position; returns -1 when nothing
    /// matches.
    /// </summary>
    internal virtual int LastIndexOf(IEnumerable snippets, Snippet snippet)
    {
      int cnt = 0;
      int idx = -1;
      foreach (object obj in snippets)
      {
        Snippet sn = obj as Snippet;
        if (Compare(snippet, sn) == 0)
          idx = cnt;
        ++cnt;
      }
      return idx;
    }
    internal virtual int IndexOf(IEnumerable<Snippet> snippets, Snippet snippet)
    {
      int cnt = 0;
      foreach (var obj in snippets)
      {
        Snippet sn = obj as Snippet;
        if (Compare(snippet, sn) == 0)
          return cnt;
        ++cnt;
      }
      return -1;
    }
    internal virtual int LastIndexOf(IEnumerable<Snippet> snippets, Snippet snippet)
    {
      int cnt = 0;
      int idx = -1;
      foreach (var obj in snippets)
      {
        Snippet sn = obj as Snippet;
        if (Compare(snippet, sn) == 0)
          idx = cnt;
        ++cnt;
      }
      return idx;
    }

    /// <summary>
    /// True only when every snippet applies; an empty set yields true.
    /// </summary>
    internal bool AppliesTo(IEnumerable<Snippet> snippets, bool ignore_new = true)
    {
      foreach (var sn in snippets)
      {
        if (!AppliesTo(sn, ignore_new))
          return false;
      }
      return true;
    }
    /// <summary>
    /// Averages the weights using integer division, so weights 2, 1 and 1 give 4 / 3 = 1; a null or
    /// empty set gives 0.
    /// </summary>
    internal int MatchingWeight(IEnumerable<Snippet> snippets)
    {
      if (snippets == null)
        return 0;
      int weight = 0;
      int cnt = 0;
      foreach (var sn in snippets)
      {
        weight += MatchingWeight(sn);
        ++cnt;
      }
      if (cnt == 0)
        return 0;
      return weight / cnt;
    }

    internal virtual void ClearLastError()
    {
    }

    internal virtual string LastError
    {
      get { return null; }
    }
    internal virtual bool EnableNew
    {
      get { return true; }
    }
    internal virtual bool EnableDragDrop
    {
      get { return true; }
    }
    internal virtual bool EnableReorder
    {
      get { return false; }
    }
    internal virtual bool IsValidToApply
    {
      get { return true; }
    }
    internal virtual int MatchingWeight(Snippet snippet)
    {
      return (AppliesTo(snippet) ? 1 : 0);
    }
    /// <summary>
    /// Valid when either display string has non-whitespace text; error_message is not changed here.
    /// </summary>
    internal virtual bool IsValidSnippet(Snippet snippet, ref string error_message)
    {
      var primary = GetPrimaryString(snippet);
      var secondary = GetSecondaryString(snippet);
      return !string.IsNullOrWhiteSpace(primary) || !string.IsNullOrWhiteSpace(secondary);
    }
    internal virtual Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
    {
      return new Snippet(parent, lng, Snippet.TypeMask.Empty);
    }

    public override string ToString()
    {
      return Name;
    }
    public override int GetHashCode()
    {
      var name = Name;
      if (string.IsNullOrEmpty(name))
        return 0;
      return name.GetHashCode();
    }
    /// <summary>
    /// Two filters with the same Name are equal whatever their type, which matches GetHashCode
    /// hashing only the name.
    /// </summary>
    public override bool Equals(object obj)
    {
      SnippetFilter filter = obj as SnippetFilter;
      if (filter == null)
        return false;
      return string.Equals(Name, filter.Name);
    }

    public int Compare(object x, object y)
    {
      return Compare(x as Snippet, y as Snippet);
    }
  } // SnippetFilter
  internal class SF_AllByTitle : SnippetFilter
  { 
    internal override string Name 
    {
      get { return "All by Title"; }
    }

    /// <summary>
    /// Reference-equal pairs are equal and null sorts first; otherwise the order from
    /// SnippetComparers.ForSave applies.
    /// </summary>
    public override int Compare(Snippet left, Snippet right)
    {
      if (left == right)
        return 0;
      if (right == null)
        return 1;
      if (left == null)
        return -1;

      return SnippetComparers.ForSave.Compare(left, right);
    }

    internal override string GetPrimaryString(Snippet snippet)
    {
      return snippet.TitleStringNumbered;
    }
    internal override string GetSecondaryString(Snippet snippet)
    {
      return snippet.ShortcutStr;
    }
    /// <summary>
    /// Ranges from 0 to 2: one point for having a title and one for passing AppliesTo.
    /// </summary>
    internal override int MatchingWeight(Snippet snippet)
    {
      return (snippet.IsWithTitle ? 1 : 0) + base.MatchingWeight(snippet);
    }
    /// <summary>
    /// Refactoring and suggestions-for-type snippets never appear, nor do snippets with neither
    /// title nor shortcut text.
    /// </summary>
    internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
    {
      if (snippet.IsRefactoring || snippet.IsSuggestionsForType)
        return false;
      if ( string.IsNullOrWhiteSpace(GetPrimaryString(snippet)) && string.IsNullOrWhiteSpace(GetSecondaryString(snippet)))
        return false;
      return true;
    }
  } // SF_AllByTitle
  internal class SF_AllByShortcut : SnippetFilter
  {
    internal override string Name
    {
      get { return "All by Shortcut"; }
    }
    internal override Snippet CreateNewSnippet(SnippetsManager parent, Snippet.Language lng)
    {
      return new Snippet(parent, lng, Snippet.TypeMask.WithShortcut);
    }

    public override int Compare(Snippet left, Snippet right)
    {
      if (left == right)
        return 0;
      if (right == null)
        return 1;
      if (left == null)
        return -1;

      // After trimming, empty shortcuts sort after non-empty ones, and shortcuts are then compared
      // in natural order. Titles break ties, so "fa" precedes "fb" and two snippets with shortcut
      // "fa" are ordered by title.
      string ls_ss = Prepare(left.ShortcutStr);
      string rs_ss = Prepare(right.ShortcutStr);
      bool l_empty = string.IsNullOrEmpty(ls_ss);
      bool r_empty = string.IsNullOrEmpty(rs_ss);
      int cmp = l_empty.CompareTo(r_empty);
      if (cmp == 0)
        cmp = CompareStrings(ls_ss, rs_ss);
      if (cmp == 0)
      {
        ls_ss = Prepare(left.GetTitleString(true));
        rs_ss = Prepare(right.GetTitleString(true));
        cmp = CompareStrings(ls_ss, rs_ss);
      }
      return cmp;
    }

    internal override string GetPrimaryString(Snippet snippet)
    {
      return snippet.ShortcutStr;
    }
    internal override string GetSecondaryString(Snippet snippet)
    {
      return snippet.TitleStringNumbered;
    }
    /// <summary>
    /// Ranges from 0 to 2: one point for having a shortcut and one for passing AppliesTo.
    /// </summary>
    internal override int MatchingWeight(Snippet snippet)
    {
      return (snippet.IsWithShortcut ? 1 : 0) + base.MatchingWeight(snippet);
    }
    /// <summary>
    /// Same exclusions as SF_AllByTitle, with the shortcut as the primary string and the title as
    /// the secondary one.
    /// </summary>
    internal override bool AppliesTo(Snippet snippet, bool ignore_new = true)
    {
      if (snippet.IsRefactoring || snippet.IsSuggestionsForType)
        return false;
      if (string.IsNullOrWhiteSpace(GetPrimaryString(snippet)) && string.IsNullOrWhiteSpace(GetSecondaryString(snippet)))
        return false;
      return true;
    }
  } // SF_AllByShortcut
}
