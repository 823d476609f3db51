using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;

namespace DradaVia.VisualAssist.Classification
{
    internal class ColoredSpan
    {
        public System.Windows.Media.Color ForegroundColor;
        public System.Windows.Media.Color BackgroundColor;
        public System.Windows.Media.Brush ForegroundBrush;
        public System.Windows.Media.Brush BackgroundBrush;
        public Boolean IsBold;
        public Boolean IsHighlighted;
        public Span Span;
        public FindRefFlags Flags;

        public ColoredSpan Clone()
        {
            return (ColoredSpan)MemberwiseClone();
        }
    }

    internal sealed class FindReferenceClassifier : VaClassifierBase<ColoredSpan>
	{
		/// <summary>
		/// Reformat text with parse tokens and remove tokens from text.
		/// </summary>
		public IList<ColoredSpan> GetClassifiedSpans(ref string text, bool classifyURIs, bool colorFindRefResults, List<string> names = null)
		{
			ColorMapper state = new ColorMapper();
			var retVal = new List<ColoredSpan>();
			var vaManagedService = Interop.VaManagedService.Get();
			if (vaManagedService == null)
				return retVal;
			state.Settings = vaManagedService.Settings;
			bool colorHighlight = false; // need to force classification for highlight words even if other features are not enabled
			if (!state.Settings.VaEnabled || !state.Settings.ActiveSyntaxColoring || !state.Settings.ColorFindResults)
			{
				classifyURIs = false;
				colorHighlight = true;
			}

			var parses = new List<Tuple<int, FindRefFlags>>();

			// Iterate through string, removing the Parse Tokens and storing the associated metadata.
			var sb = new StringBuilder(text.Length);
			int textOffset = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (ch >= 1 && ch <= 7)
				{
					FindRefFlags currentFeature = FindRefFlags.none;
					if (parses.Count > 0)
					{
						if (parses.Last().Item1 == textOffset)
						{
							// Features selected at this index. Remove it as we'll re-insert it through merging with the new parses.
							parses.RemoveAt(parses.Count - 1);
						}
						else // Feature scope spans this point. Combine with the new parses.
							currentFeature = parses.Last().Item2;
					}

					// It's within a feature scope. Store this state for the next character.
					if (ch == 1)
						currentFeature = FindRefFlags.none;
					else
						currentFeature |= (FindRefFlags)(1 << (ch - 1));

					parses.Add(Tuple.Create(textOffset, currentFeature));
				}
				else
				{
					sb.Append(ch);
					textOffset++;
				}
			}

			text = sb.ToString();

			if (classifyURIs | colorHighlight)
			{
				var SLocations = new SortedDictionary<int, int>(); // offset => ScopeCountChange

				// if highlighting search results names
				if (names?.Count > 0)
				{
					foreach (var name in names)
					{
						if (string.IsNullOrEmpty(name))
							continue;

						int idx = 0;
						while ((idx = text.IndexOf(name, idx, System.StringComparison.OrdinalIgnoreCase)) != -1)
						{
							SLocations.TryGetValue(idx, out int countChange);
							SLocations[idx] = countChange + 1;
							idx += name.Length;
							SLocations.TryGetValue(idx, out countChange);
							SLocations[idx] = countChange - 1;
						}
					}
				}

				var searchScopeCount = 0;
				foreach (var kvp in SLocations)
				{
					if (kvp.Value == 0)
						continue; // no change

					int newSearchScopeCount = searchScopeCount + kvp.Value;
					if (searchScopeCount == 0 && newSearchScopeCount > 0)
					{
						// Search scope begin
						AddFlagRange(parses, kvp.Key, FindRefFlags.searchScopeBegin);
					}
					else if (searchScopeCount > 0 && newSearchScopeCount == 0)
					{
						// Search scope end
						AddFlagRange(parses, kvp.Key, FindRefFlags.searchScopeEnd);
					}
					searchScopeCount = newSearchScopeCount;
				}
			}

			// Remove final (unnecessary) state if it parsed to the end of the string.
			if (parses.Count > 0 && parses.Last().Item1 == text.Length)
				parses.RemoveAt(parses.Count - 1);

			if (classifyURIs)
			{
				textOffset = 0;
				if (text.StartsWith(FindReferenceTree.findref_start_position_marker, System.StringComparison.OrdinalIgnoreCase))
				{
					textOffset += FindReferenceTree.findref_start_position_marker.Length;
					retVal.Add(new ColoredSpan
					{
						ForegroundColor = state.Settings.VAColors[(int)VAMEF_Color.ID_FIND_LINK_STATIC].Item1,
						ForegroundBrush = state.Settings.VAColorBrushes[(int)VAMEF_Color.ID_FIND_LINK_STATIC].Item1,
						Span = new Span(0, FindReferenceTree.findref_start_position_marker.Length)
					});
				}
				ClassifyText(retVal, text, textOffset, text.Length, ClassificationContext.ClassifyAuxiliaryLocationsOnly, state.ApplyColor, true, 0);
			}
			else
			{
				retVal.Add(new ColoredSpan
				{
					Span = new Span(0, text.Length),
				});
			}

			int index = 0;
			foreach (var parseTuple in parses)
			{
				int offset = parseTuple.Item1;
				FindRefFlags parse = parseTuple.Item2;

				for (; index < retVal.Count; index++)
				{
					if (retVal[index].Span.Contains(offset))
					{
						if (retVal[index].Span.Start == offset)
						{
							// Index for this token at the start of a scope. Don't split.
							break;
						}
						// Split item. Create a copy of the one we just found, +1 index.
						retVal.Insert(index + 1, retVal[index].Clone());

						// Split data into both. At this point in the array '[index]' didn't change, '[index+1]' isn't eligible to change.
						retVal[index].Span = Span.FromBounds(retVal[index].Span.Start, offset);
						retVal[index + 1].Span = Span.FromBounds(offset, retVal[index + 1].Span.End);
						index++; // skip new item
						break;
					}
				}

				// Nothing found. We're finished.
				if (index >= retVal.Count)
					break;

				// Don't overwrite [index]'s feature if 'parse' is just about search scopes.
				if (parse == FindRefFlags.searchScopeBegin || parse == FindRefFlags.searchScopeEnd)
				{
					// First item is easy.
					retVal[index].Flags = retVal[index].Flags & ~(FindRefFlags.searchScopeBegin | FindRefFlags.searchScopeEnd) | parse;
				}
				else
				{
					var feature = parse;
					for (var i2 = index; i2 < retVal.Count; i2++)
					{
						// Search scopes are only kept on the first item.
						retVal[i2].Flags = feature;
						feature &= ~(FindRefFlags.searchScopeBegin | FindRefFlags.searchScopeEnd);
					}
				}
			}

			bool searchScopeBegin = false;
			for (int i = 0; i < retVal.Count; i++)
			{
				var parse = retVal[i].Flags;

				if (parse.HasFlag(FindRefFlags.searchScopeBegin))
					searchScopeBegin = true;
				if (parse.HasFlag(FindRefFlags.searchScopeEnd))
					searchScopeBegin = false;
				// Highlight start feature
				if (parse.HasFlag(FindRefFlags.search))
					retVal[i].IsBold = true;

				if (colorFindRefResults)
				{
					if (parse.HasFlag(FindRefFlags.word_begin))
					{
						retVal[i].IsBold = true;
						retVal[i].BackgroundColor = state.Settings.VAColors[(int)VAMEF_Color.ID_FIND_REF_WORD_BEGINNING].Item2;
						retVal[i].BackgroundBrush = state.Settings.VAColorBrushes[(int)VAMEF_Color.ID_FIND_REF_WORD_BEGINNING].Item2;
					}
					else if (parse.HasFlag(FindRefFlags.word_fuzzy))
					{
						retVal[i].IsBold = true;
						retVal[i].BackgroundColor = state.Settings.VAColors[(int)VAMEF_Color.ID_FIND_REF_WORD].Item2;
						retVal[i].BackgroundBrush = state.Settings.VAColorBrushes[(int)VAMEF_Color.ID_FIND_REF_WORD].Item2;
					}
				}

				// Highlight any text found in the 'Names' array (assumed to be search words)
				if (searchScopeBegin)
				{
					retVal[i].BackgroundColor = state.Settings.VAColors[(int)VAMEF_Color.ID_FIND_REF_SEARCH_WORD_HIGHLIGHT].Item2;
					retVal[i].BackgroundBrush = state.Settings.VAColorBrushes[(int)VAMEF_Color.ID_FIND_REF_SEARCH_WORD_HIGHLIGHT].Item2;
				}
			}


			return retVal;
		}

		/// <summary>
		/// Inserts a flag at the given offset, keeping the list sorted by offset.
		/// Flags at an offset that is already present are combined.
		/// </summary>
		internal static void AddFlagRange(List<Tuple<int, FindRefFlags>> parses, int offset, FindRefFlags parse)
		{
			Tuple<int, FindRefFlags> tup = Tuple.Create(offset, parse);
			var loc = parses.BinarySearch(tup, new AssistExtensions.Item1Comparer<int, FindRefFlags>());
			if (loc < 0)
			{
				// Insert before element that begins with greater integer
				loc = ~loc;
				parses.Insert(loc, tup);
			}
			else
			{
				// Parse starts at same offset. Append bits.
				parses[loc] = Tuple.Create(offset, parses[loc].Item2 | parse);
			}
		}

		private sealed class ColorMapper
		{
			public Interop.VaSettings Settings;

			internal void ApplyColor(IList<ColoredSpan> into, VAMEF_ColorAttribute? attribute, Span span, ClassificationContext context)
			{
				if (attribute.HasValue)
				{
					var attrib = attribute.Value;
					into.Add(new ColoredSpan
					{
						ForegroundColor = Settings.VAColors[(int)attrib.ColorID].Item1,
						ForegroundBrush = Settings.VAColorBrushes[(int)attrib.ColorID].Item1,
						IsBold = attrib.Bold,
						Span = span,
					});
					return;
				}
				into.Add(new ColoredSpan
				{
					ForegroundColor = Settings.VAColors[(int)VAMEF_Color.ID_TEXT].Item1,
					ForegroundBrush = Settings.VAColorBrushes[(int)VAMEF_Color.ID_TEXT].Item1,
					Span = span,
				});
			}
		}
	}
}
