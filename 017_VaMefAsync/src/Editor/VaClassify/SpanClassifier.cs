/*
 * Turns a display line carrying inline marker characters into a list of styled spans. GetSpans
 * strips characters 1 to 7 from the text and records each as a flag marker at its position in the
 * stripped text. It then adds start and end markers around case-insensitive matches of the search
 * terms. The text is coloured through ClassifyText with ColorContext.ApplyColor, or covered by one
 * plain span. Spans are then split at each marker and given its flags, and a final pass turns
 * flags into bold text and background colours from the settings' colour tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Text;
using Utils;
using VAX64.Interop;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    internal sealed class SpanClassifier : VaClassifierBase<ClassifiedSpan>
    {
        /// <summary>
        /// displayText is replaced by the stripped text, so the returned spans index into the new
        /// string; when VaManagedService.Get gives null, the list is empty and displayText is
        /// unchanged.
        /// </summary>
        public IList<ClassifiedSpan> GetSpans(ref string displayText, bool colorize, bool highlightMarkers, List<string> searchTerms = null)
        {
            var context = new ColorContext();
            var list = new List<ClassifiedSpan>();
            var manager = VaManagedService.Get();

            if (manager == null)
                return list;

            context.Settings = manager.Settings;
            var disable = false;

            // With any of these settings off, colouring is forced off, but search-term markers are
            // still computed because disable is set.
            if (!context.Settings.VaEnabled || !context.Settings.ActiveSyntaxColoring || !context.Settings.ColorFindResults)
            {
                colorize = false;
                disable = true;
            }

            var markers = new List<Tuple<int, OptionFlags>>();
            var builder = new StringBuilder(displayText.Length);
            var index = 0;
            var textIndex = 0;

            for (; index < displayText.Length; index++)
            {
                var ch = displayText[index];
                // Characters 1 to 7 are markers: 1 clears all flags, and 2 to 7 add bit ch-1, so 2
                // adds 2 and 7 adds 64. These bits are combined with the previous marker's flags
                // when that marker sits at an earlier position; a marker at the same position
                // replaces it. So positions stay strictly increasing, as AddFlag's binary search
                // needs. For example, "a\x03b" gives "ab" and marker (1, 4).
                if (1 <= ch && ch <= 7)
                {
                    var newFlags = OptionFlags.None2;

                    if (markers.Count > 0)
                    {
                        if (markers.Last().Item1 == textIndex)
                        {
                            markers.RemoveAt(markers.Count - 1);
                        }
                        else
                        {
                            newFlags = markers.Last().Item2;
                        }
                    }

                    if (ch == 1)
                    {
                        newFlags = OptionFlags.None2;
                    }
                    else
                    {
                        newFlags |= (OptionFlags)(1 << ch - 1);
                    }

                    markers.Add(Tuple.Create(textIndex, newFlags));
                }
                else
                {
                    builder.Append(ch);
                    // textIndex counts only kept characters, giving marker positions in the
                    // stripped text.
                    textIndex++;
                }
            }

            displayText = builder.ToString();

            if (colorize || disable)
            {
                if ((searchTerms?.Count ?? 0) > 0)
                {
                    // Maps positions to coverage changes, +1 where a match starts and -1 where it
                    // ends, so overlapping matches of different terms merge into one run.
                    var membershipChanges = new SortedDictionary<int, int>();

                    foreach (var needle in searchTerms)
                    {
                        if (string.IsNullOrEmpty(needle))
                            continue;
                        
                        var pos = 0;

                        while ((pos = displayText.IndexOf(needle, pos, StringComparison.OrdinalIgnoreCase)) != -1)
                        {
                            membershipChanges.TryGetValue(pos, out var count);
                            membershipChanges[pos] = count + 1;

                            // Advancing by the needle length keeps matches of one term from
                            // overlapping each other.
                            pos += needle.Length;

                            membershipChanges.TryGetValue(pos, out count);
                            membershipChanges[pos] = count - 1;
                        }
                    }

                    var depth = 0;

                    // Positions are swept in ascending order: a run starts where coverage rises
                    // from zero and ends where it returns to zero. For terms "ab" and "bc" in
                    // "abcd", the changes are +1 at 0, +1 at 1, -1 at 2 and -1 at 3, giving
                    // SpanStart at 0 and SpanEnd at 3.
                    foreach (var keyValuePair in membershipChanges)
                    {
                        if (keyValuePair.Value != 0)
                        {
                            var newDepth = depth + keyValuePair.Value;
                            
                            if (depth == 0 && newDepth > 0)
                                AddFlag(markers, keyValuePair.Key, OptionFlags.SpanStart);
                            else if (depth > 0 && newDepth == 0)
                                AddFlag(markers, keyValuePair.Key, OptionFlags.SpanEnd);

                            depth = newDepth;
                        }
                    }
                }
            }

            // A marker at the very end of the text falls in no span, so the last one is dropped.
            if (markers.Count > 0 && markers.Last().Item1 == displayText.Length)
                markers.RemoveAt(markers.Count - 1);

            if (colorize)
            {
                index = 0;

                // A leading find-reference marker gets its own span in colour 0, and
                // classification starts after it.
                if (displayText.StartsWith(FindReferenceTree.findref_start_position_marker, StringComparison.OrdinalIgnoreCase))
                {
                    index += FindReferenceTree.findref_start_position_marker.Length;

                    list.Add(new ClassifiedSpan
                    {
                        ForegroundColor = context.Settings.VAColors[0].Item1,
                        ForegroundBrush = context.Settings.VAColorBrushes[0].Item1,
                        Span = new Span(0, FindReferenceTree.findref_start_position_marker.Length),
                    });
                }

                ClassifyText(list, displayText, index, displayText.Length, ClassificationContext.FindResults, context.ApplyColor, true, 0);
            }
            else
            {
                // Without colouring, one span with default colours covers the whole text.
                list.Add(new ClassifiedSpan
                {
                    Span = new Span(0, displayText.Length),
                });
            }

            index = 0;

            // Markers and spans are both in position order, so index only moves forward. A span
            // containing the marker past its start is split in two, and the marker applies to the
            // right part: [0,10) with a marker at 4 becomes [0,4) and [4,10). If no remaining span
            // contains a marker, that marker and all later ones are skipped.
            foreach (var keyValuePair in markers)
            {
                var position = keyValuePair.Item1;
                var markerFlags = keyValuePair.Item2;
                
                for (; index < list.Count; index++)
                {
                    if (list[index].Span.Contains(position))
                    {
                        if (list[index].Span.Start == position)
                            break;

                        list.Insert(index + 1, list[index].Clone());
                        list[index].Span = Span.FromBounds(list[index].Span.Start, position);
                        list[index + 1].Span = Span.FromBounds(position, list[index + 1].Span.End);

                        index++;
                        break;
                    }
                }

                if (index >= list.Count)
                    break;

                // A marker that is exactly SpanStart or SpanEnd changes only those two bits on its
                // own span. Any other marker sets its flags on this span and every later one,
                // keeping SpanStart or SpanEnd only on the first.
                if (markerFlags == OptionFlags.SpanStart || markerFlags == OptionFlags.SpanEnd)
                {
                    list[index].Flags = (list[index].Flags & ~(OptionFlags.SpanStart | OptionFlags.SpanEnd)) | markerFlags;
                }
                else
                {
                    var flags = markerFlags;

                    for (var i3 = index; i3 < list.Count; i3++)
                    {
                        list[i3].Flags = flags;
                        flags &= ~(OptionFlags.SpanStart | OptionFlags.SpanEnd);
                    }
                }
            }

            // indent holds from a span flagged SpanStart up to, but not including, the next span
            // flagged SpanEnd.
            var indent = false;

            for (index = 0; index < list.Count; index++)
            {
                var flags = list[index].Flags;

                if (flags.HasFlag(OptionFlags.SpanStart))
                    indent = true;

                if (flags.HasFlag(OptionFlags.SpanEnd))
                    indent = false;

                if (flags.HasFlag(OptionFlags.Bold))
                    list[index].IsBold = true;

                // Highlight backgrounds come from colour tables 16 and 17, with primary taking
                // precedence; both also make the span bold.
                if (highlightMarkers)
                {
                    if (flags.HasFlag(OptionFlags.HighlightPrimary))
                    {
                        list[index].IsBold = true;
                        list[index].BackgroundColor = context.Settings.VAColors[16].Item2;
                        list[index].BackgroundBrush = context.Settings.VAColorBrushes[16].Item2;
                    }
                    else if (flags.HasFlag(OptionFlags.HighlightSecondary))
                    {
                        list[index].IsBold = true;
                        list[index].BackgroundColor = context.Settings.VAColors[17].Item2;
                        list[index].BackgroundBrush = context.Settings.VAColorBrushes[17].Item2;
                    }
                }

                // Applied last, so inside a search-term run this background replaces any highlight
                // background.
                if (indent)
                {
                    list[index].BackgroundColor = context.Settings.VAColors[18].Item2;
                    list[index].BackgroundBrush = context.Settings.VAColorBrushes[18].Item2;
                }
            }

            return list;
        }
        
        /// <summary>
        /// Inserts a marker at position while keeping the list ordered, or ORs flag into a marker
        /// already there. List.BinarySearch returns the complement of the insertion point when no
        /// equal element exists, and ~idx turns it back into that index.
        /// </summary>
        internal static void AddFlag(List<Tuple<int, OptionFlags>> markers, int position, OptionFlags flag)
        {
            var x = Tuple.Create(position, flag);
            var idx = markers.BinarySearch(x, new TupleFirstItemComparer<int, OptionFlags>());
            
            if (idx < 0)
            {
                idx = ~idx;
                markers.Insert(idx, x);
            }
            else
            {
                markers[idx] = Tuple.Create(position, markers[idx].Item2 | flag);
            }
        }

        private sealed class ColorContext
        {
            public VaSettings Settings;

            /// <summary>
            /// ClassifyText calls this for each span. It adds a span coloured by the attribute's
            /// ColorID index with its bold setting, or in colour 14 when no attribute is given.
            /// </summary>
            public void ApplyColor(IList<ClassifiedSpan> spans, VAMEF_ColorAttribute? color, Span span, ClassificationContext classificationContext)
            {
                if (color.HasValue)
                {
                    var val = color.Value;
                    
                    spans.Add(new ClassifiedSpan
                    {
                        ForegroundColor = Settings.VAColors[(int)val.ColorID].Item1,
                        ForegroundBrush = Settings.VAColorBrushes[(int)val.ColorID].Item1,
                        IsBold = val.Bold,
                        Span = span,
                    });
                }
                else
                {
                    spans.Add(new ClassifiedSpan
                    {
                        ForegroundColor = Settings.VAColors[14].Item1,
                        ForegroundBrush = Settings.VAColorBrushes[14].Item1,
                        Span = span,
                    });
                }
            }
        }
    }
}
