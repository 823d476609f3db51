/*
 * A test case that scrolls the active page's text view to the top and logs, for each of the first
 * ten view lines that have cached link info, every marker's column, length and its marker, keyword
 * and value text, taken from that line's text.
 */
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace DradaVia.SourceLinks
{
	[DisplayName("LineInfoCacheTest")]
	[Category("LineInfoCache")]
	internal class LineInfoCacheTestCommand : SourceLinksInvoker.TestCase
	{
		//***********************************************************************
		public override void Run()
		//***********************************************************************
		{
			PageCache pageCache = PageCache.GetCurrentInstance();
			if (pageCache == null) return;
			LinkTagger cache = pageCache.GetPageStore();
			if (cache == null) return;
			
			//--- clamp view range to the first 10 lines ---
			ITextView view = pageCache.GetTextView();
			if (view != null && !view.InLayout)
			{
				// A one-character span at offset 0, made visible so the first lines of the
				// document are the ones laid out.
				SnapshotSpan range = new SnapshotSpan(view.TextSnapshot,0,1);
				view.ViewScroller.EnsureSpanVisible(range);
				
				int idx = 0;
				foreach(ITextViewLine line in view.TextViewLines) 
				{
					LineContext info;
					// The false argument is passed straight through; only lines that report cached
					// info are logged.
					if (cache.TryGetLinks(line, false, out info))
					{
						// Marker spans are offsets into this line text, so the same text is passed
						// to each getter.
						string line_text = line.Extent.GetText();
		
						foreach(MarkerLink marker in info.Markers)
						{
							LogLine(String.Format("'{0}' '{1}' '{2}' '{3}' '{4}'",
								marker.Column,
								marker.Length,
								marker.GetMarkerText(line_text),
								marker.GetKeywordText(line_text),
								marker.GetValueText(line_text)),
								false);
						}// foreach
					}// if
					// Counts every visited view line, not just those with markers, so at most ten
					// lines are examined.
					if (++idx == 10) break; // lets not max out the event handler
				}//foreach
			}
		}// Run
	}
}
