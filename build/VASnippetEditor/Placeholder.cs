// Snippet placeholders, written from their callers (AvalonEditHandler, SnippetsManager, Snippet):
// $name$ (reserved string or user input), $name=default$ and ${name=default with $sub$ items} (user input), %ENV%.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VASnippetEditor
{
	internal class Placeholder
	{
		internal int Index;
		internal int Length;
		internal bool isUserKW;
		internal List<Placeholder> subItems = new List<Placeholder>();

		internal static readonly Regex PercentEnclosedRegex = new Regex(@"%(\w[\w()]*)%", RegexOptions.Compiled);
		static readonly Regex DollarEnclosedRegex = new Regex(@"\$\{\w+=(?<dflt>[^}]*)\}|\$\w+(?<dflt>=[^$\r\n]*)?\$", RegexOptions.Compiled);

		internal static IEnumerable<Match> GetPercentMatches(string text)
		{
			return PercentEnclosedRegex.Matches(text).Cast<Match>();
		}

		/// <summary>Returns the first placeholder from <paramref name="start"/> on for which <paramref name="stop"/> is true.</summary>
		internal static Placeholder FindDollarEnclosed(string text, int start, Func<Placeholder, bool> stop, bool with_sub_items)
		{
			for (var m = DollarEnclosedRegex.Match(text, start); m.Success; m = m.NextMatch())
			{
				var dflt = m.Groups["dflt"];
				var ph = new Placeholder { Index = m.Index, Length = m.Length, isUserKW = dflt.Success || !ReservedString.IsReservedString(m.Value) };
				if (with_sub_items && dflt.Success)
					FindDollarEnclosed(text.Substring(0, dflt.Index + dflt.Length), dflt.Index, p => { ph.subItems.Add(p); return false; }, false);
				if (stop(ph))
					return ph;
			}
			return null;
		}

		internal static List<Placeholder> GetAllDollarEnclosed(string text, bool with_sub_items)
		{
			var list = new List<Placeholder>();
			FindDollarEnclosed(text, 0, p => { list.Add(p); return false; }, with_sub_items);
			return list;
		}
	}
}
