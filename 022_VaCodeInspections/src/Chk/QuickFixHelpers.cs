/*
 * Extension helpers that grow, shrink, inspect and read an IRange over the text buffer of a
 * QuickFixSketch, changing the range's start and length in place. Most of them first call
 * IsTriggerRangeValid and return false, null or nothing when it fails. The Expand methods then
 * step one character at a time while a predicate holds, and report whether anything was added. The
 * space helpers pass a space-or-tab predicate to the general expanders.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  public static class QuickFixHelpers
  {
    /// <summary>
    /// Only a one-character range is widened. Scanning starts at r.end, and each letter, digit or
    /// underscore adds one to length; the method returns at the first other character. For example,
    /// in "a_b1 x" with the range on "a", the range ends with length 4.
    /// </summary>
    public static void ExpandToWholeIdentifier(this IRange r, QuickFixSketch qfs)
    {
      if (r.length != 1)
        return;

      for (int i = r.end; i < qfs.TextBuffer.Length; ++i)
      {
        char c = qfs.TextBuffer[i];
        while (char.IsLetterOrDigit(c) == false)
        {
          if (c == '_') break;
          return;
        }

        ++r.length;
      }
    }

    public static bool ExpandUntil(this IRange r, QuickFixSketch qfs, Func<char, bool> pred, IRange limit = null)
    {
      //  check if the trigger range is valid.
      if (r.IsTriggerRangeValid(qfs) == false)
        return false;

      // With no limit, the whole buffer bounds the scan; when growing forward, only limit.end is
      // read.
      if (limit == null)
        limit = new Range(0, qfs.TextBuffer.Length);

      bool hasChanged = false;
      while (r.end < limit.end)
      {
        // Stops at the first character the predicate rejects; hasChanged tells callers whether at
        // least one character was taken.
        if (!pred(qfs.TextBuffer[r.end]))
          break;
        hasChanged = true;

        ++r.length;
      }
      return hasChanged;
    }

    public static bool ExpandBefore(this IRange r, QuickFixSketch qfs, Func<char, bool> pred, IRange limit = null)
    {
      //  check if the trigger range is valid.
      if (r.IsTriggerRangeValid(qfs) == false)
        return false;

      if (limit == null)
        limit = new Range(0, qfs.TextBuffer.Length);

      bool hasChanged = false;
      // Tests the character one past r.end rather than the one at r.end, still adding one to
      // length per accepted character.
      while (r.end + 1 < limit.end)
      {
        if (!pred(qfs.TextBuffer[r.end + 1]))
          break;
        hasChanged = true;

        ++r.length;
      }
      return hasChanged;
    }

    public static bool ExpandBeginningUntil(this IRange r, QuickFixSketch qfs, Func<char, bool> pred, IRange limit = null)
    {
      //  check if the trigger range is valid.
      if (r.IsTriggerRangeValid(qfs) == false)
        return false;

      if (limit == null)
        limit = new Range(0, qfs.TextBuffer.Length);

      bool hasChanged = false;
      // Moves start left while the preceding character passes; the loop halts once start reaches
      // limit.start + 1, so the character at limit.start is not absorbed.
      while (r.start > limit.start + 1)
      {
        if (!pred(qfs.TextBuffer[r.start - 1]))
          break;
        hasChanged = true;

        --r.start;
        ++r.length;
      }
      return hasChanged;
    }

    public static bool ExpandBothUntil(this IRange r, QuickFixSketch qfs, Func<char, char, bool> pred, IRange limit = null)
    {
      //  check if the trigger range is valid.
      if (r.IsTriggerRangeValid(qfs) == false)
        return false;

      if (limit == null)
        limit = new Range(0, qfs.TextBuffer.Length);

      bool hasChanged = false;
      // Each step tests the character before start and the one at r.end together, then takes one
      // character on each side, hence length += 2; it stops when either side reaches the limit.
      while (r.end < limit.end && r.start > limit.start + 1)
      {
        if (!pred(qfs.TextBuffer[r.start - 1], qfs.TextBuffer[r.end]))
          break;
        hasChanged = true;

        --r.start;
        r.length += 2;
      }
      return hasChanged;
    }

    public static bool ExpandEndingSpaces(this IRange r, QuickFixSketch qfs, IRange limit = null)
    {
      return ExpandUntil(r, qfs, c => c == ' ' || c == '\t', limit);
    }
    public static bool ExpandBeginningSpaces(this IRange r, QuickFixSketch qfs, IRange limit = null)
    {
      return ExpandBeginningUntil(r, qfs, c => c == ' ' || c == '\t', limit);
    }
    public static bool ExpandSpaces(this IRange r, QuickFixSketch qfs, IRange limit = null)
    {
      // The non-short-circuit | makes both sides expand even when the first already changed,
      // returning true if either did.
      return ExpandEndingSpaces(r, qfs, limit) | ExpandBeginningSpaces(r, qfs, limit);
    }


    public static void TrimEnd(this IRange r, QuickFixSketch qfs, String chars)
    {
      if (!r.IsTriggerRangeValid(qfs))
        return;

      // The length > 1 guard keeps at least one character, so a range made only of listed
      // characters shrinks to its first one.
      while (r.length > 1)
      {
        if (chars.IndexOf(qfs.TextBuffer[r.end - 1]) == -1)
          break;
        --r.length;
      }
    }
    public static void TrimStart(this IRange r, QuickFixSketch qfs, String chars)
    {
      if (!r.IsTriggerRangeValid(qfs))
        return;

      // Same guard as TrimEnd, so at least the last character of the range always remains.
      while (r.length > 1)
      {
        if (chars.IndexOf(qfs.TextBuffer[r.start]) == -1)
          break;
        ++r.start;
        --r.length;
      }
    }

    public static IRange MatchRegex(this IRange r, QuickFixSketch qfs, Regex regex)
    {
      if (!r.IsTriggerRangeValid(qfs))
        return null;

      try
      {
        // This overload searches only inside the range, but match.Index counts from the start of
        // the whole buffer, so the new range is usable directly; any regex exception is swallowed
        // and yields null.
        Match match = regex.Match(qfs.TextBuffer, r.start, r.length);
        if (match.Success)
          return new Range { start = match.Index, length = match.Length };
      }
      catch {}

      return null;
    }

    public static bool ExpandToRegex(this IRange r, QuickFixSketch qfs, Regex regex)
    {
      if (!r.IsTriggerRangeValid(qfs))
        return false;

      try
      {
        Match match = regex.Match(qfs.TextBuffer, r.end);
        // Only a match beginning exactly at r.end counts, so the matched text is appended. For
        // example, with the range on "foo" in "foo123 " and the pattern \d+, length grows by 3.
        if (match.Success && match.Index == r.end)
        {
          r.length += match.Length;
          return true;
        }
      }
      catch { }

      return false;
    }


    /// <summary>
    /// Zero-length ranges pass; the check also requires a non-null sketch and buffer, and an end no
    /// further than the buffer length.
    /// </summary>
    public static bool IsTriggerRangeValid(this IRange r, QuickFixSketch qfs) { return r.start >= 0 && r.length >= 0 && qfs != null && qfs.TextBuffer != null && r.end <= qfs.TextBuffer.Length; }
    public static string GetText(this IRange r, QuickFixSketch qfs)
    {
      if (!r.IsTriggerRangeValid(qfs))
        return null;

      return qfs.TextBuffer.Substring(r.start, r.length);
    }
  }
}
