using System;
using VASnippetEditor;
using Xunit;
using R = VASnippetEditor.SF_Searching.SetFilterResult;
using T = VASnippetEditor.SF_Searching.Target;

namespace VisualAssist.Tests.SnippetEditor
{
	// Filters and search (SF_*). Snippet does not load under Mono (its Versioned<UIElement> fields and its
	// SnippetsManager field need WPF), so SnippetsManager's .tpl parse/save, Snippet's XML, SF_Query, SnippetList/TPLFileInfo
	// and SnippetBindingList cannot run here; these tests reach the filter logic that takes strings.
	public class FilterTests
	{
		[Fact]
		public void Searching_sets_the_pattern_and_finds_it()
		{
			var f = new SF_Searching();
			Assert.False(f.IsValidToApply);
			Assert.Equal(R.OK, f.SetFilter("Title", "ab", false, false, false, false, out Exception ex));
			Assert.Equal(R.Equal, f.SetFilter("Title", "ab", false, false, false, false, out ex));
			Assert.True(f.IsValidToApply && f.IsTargetInUse(T.Title) && !f.IsTargetInUse(T.Code));
			Assert.Equal(1, f.GetMatch("xABy", 0).Index);

			Assert.Equal(R.OK, f.SetFilter("Shortcut", "a.b", true, false, false, false, out ex));
			Assert.True(f.IsTargetInUse(T.Shortcut) && f.IsTargetInUse(T.SpecialShortcut) && !f.IsTargetInUse(T.Title));
			Assert.Null(f.GetMatch("axb A.B", 0));
			Assert.Equal(R.OK, f.SetFilter("", "a.b", false, true, false, false, out ex));
			Assert.True(f.IsTargetInUse(T.Code) && f.IsTargetInUse(T.Description) && f.IsTargetInUse(T.Title));
			Assert.Equal("axb", f.GetMatch("axb", 0).Value);

			Assert.Equal(R.OK, f.SetFilter(null, "ab", false, false, true, false, out ex));
			var m = f.GetMatch("xab ab_ ab", 0);
			Assert.Equal(8, m.Index);
			Assert.Null(f.GetNextMatch("xab ab_ ab", m));

			Assert.Equal(R.Error, f.SetFilter(null, "(", false, true, false, false, out ex));
			Assert.NotNull(ex);
			Assert.False(f.IsValidToApply);
			Assert.Equal(R.OK, f.SetFilter(null, "", false, false, false, false, out ex));
			Assert.False(f.IsValidToApply);
		}

		[Fact]
		public void Filters_sort_strings_naturally()
		{
			var f = new SF_AllByTitle();
			Assert.True(f.CompareStrings("item2", "item10") < 0);
			Assert.True(f.CompareStrings("a10b10", "a10b2") > 0);
			Assert.True(f.CompareStrings("", "a") < 0);
		}
	}
}
