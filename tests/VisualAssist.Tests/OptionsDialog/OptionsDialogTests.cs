using System;
using System.Linq;
using System.Reflection;
using VAOpsWinNet;
using Xunit;
using Filters = VAOpsWinNet.Highlighting.Filters;

namespace VisualAssist.Tests.OptionsDialog
{
    // OptionsDataContext and PageContext hold WPF fields (Window, PageControl), so they do not load under Mono:
    // these tests take the logic beside them.
    public class OptionsDialogTests
    {
        [Fact]
        public void EveryConstantsPageNamesAKnownPageAndItsKeysAreExpected()
        {
            var pages = typeof(Props).GetNestedTypes().Select(t => t.GetCustomAttribute<PageClassAttribute>()).Where(a => a != null).ToList();
            Assert.NotEmpty(pages);
            Assert.All(pages, a => Assert.True(a.RelationKind == PageClassKind.Constants && PageNames.Contains(a.PageName), a.PageName));
            var expected = Props.GetAllAsHashSet();
            Assert.Contains(Props.CodeGeneration.LinesBetweenMethods, expected);
            Assert.DoesNotContain(PageNames.Editor, expected);

            // the last active page is kept as an index; old names and unknown names are mapped
            Assert.Equal(PageNames.GamesAndGPUs, PageNames.FromPageIndex(PageNames.ToPageIndex(" Game Development ")));
            Assert.Equal(PageNames.FromPageIndex(0), PageNames.FromPageIndex(PageNames.ToPageIndex("No Such Page")));
            Assert.Equal(PageNames.FromPageIndex(0), PageNames.FromPageIndex(99));
        }

        [Fact]
        public void FiltersFindEveryWordIgnoringCase()
        {
            Assert.Null(Filters.BuildFilter("  "));
            var one = Filters.BuildFilter("TAB");
            Assert.Equal(new[] { 0, 5 }, one.GetMatches("tab, Tab").Select(s => s.start));
            Assert.False(one.IsMatch(null));

            // several words: any of them, overlapping matches included
            var many = Filters.BuildFilter("he she hers");
            Assert.Equal(new[] { (1, 3), (2, 2), (2, 4) }, many.GetMatches("uSHErs").Select(s => (s.start, s.length)).OrderBy(t => t));
            Assert.False(Filters.BuildFilter("he she", false).IsMatch("HE SHE"));

            // from 8 words on long text the words are searched in parallel: same result
            var words = Enumerable.Range(0, 8).Select(i => "w" + i).ToList();
            var text = new string('x', 1000) + "W7";
            Assert.True(new Filters.MultiFastFilter(words).IsMatch(text));
            Assert.Single(new Filters.MultiFastFilter(words).GetMatches(text));
            Assert.False(new Filters.MultiFastFilter(words, false).IsMatch(text));
        }

        class Page : VaOpsPageBase
        {
            protected override nint CreateContent(nint parent) => 0;
            protected override INativeWindowHook HookContent(nint content) => null;
        }

        [Fact]
        public void PagesOfOtherPartsAreListedUntilCleanedUp()
        {
            var page = new Page();
            object cleaned = null;
            page.PageCleanup += (s, e) => cleaned = s;
            Assert.Contains(page, VaOpsPageBase.Pages); // (its window needs user32: not created here)

            using (var box = new System.Windows.Forms.CheckBox())
            {
                page.AddHelpItem(new VAOpsWinForms.HelpItem(box, "Enable.html"));
                page.AddHelpItem(new VAOpsWinForms.HelpItem(box, "Other.html")); // same control: kept once
                Assert.Equal("Enable.html", page.HelpItems.Single().FileName);
                var item = page.HelpItems[0];
                page.OnPageCleanup(null, EventArgs.Empty);
                Assert.Null(item.Target);
            }
            Assert.Same(page, cleaned);
            Assert.Empty(page.HelpItems);
            Assert.DoesNotContain(page, VaOpsPageBase.Pages);
            Assert.Same(page, page.Identity.Target);
        }

        [Fact]
        public void ListViewHelpItemsOfTheSameColumnsAreKeptOnce()
        {
            var page = new Page();
            using (var lv = new System.Windows.Forms.ListView())
            {
                page.AddHelpItem(new VAOpsWinForms.ListViewHelpItem(lv, true, "List.html", 0, 1));
                page.AddHelpItem(new VAOpsWinForms.ListViewHelpItem(lv, true, "List.html", 0, 1)); // same columns: kept once
                page.AddHelpItem(new VAOpsWinForms.ListViewHelpItem(lv, true, "Other.html", 2));  // other column: its own help
                Assert.Equal(new[] { "List.html", "Other.html" }, page.HelpItems.Select(i => i.FileName));
                page.OnPageCleanup(null, EventArgs.Empty);
            }
        }
    }
}
