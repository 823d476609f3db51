using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using VaWPFTheming;
using Xunit;

namespace VisualAssist.Tests.Theming
{
    public class ThemingTests
    {
        [Fact]
        public void PlacementRoundTripsThroughTheRegistry()
        {
            const string key = @"Software\TelvoVan\Visual Assist X\VANetTests\WindowPlacement";
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"); // decimal comma must not leak into the text
                var store = new PlacementText.Store(key, "RecommendedKeyboardShortcuts");
                Assert.Null(new PlacementText.Store(key, "Other").Read());
                Assert.True(store.Write(PlacementText.Format(-1200.5, 40, 600, 450.25, true)));
                Assert.True(PlacementText.TryParse(store.Read(), out var l, out var t, out var w, out var h, out var max));
                Assert.Equal((-1200.5, 40.0, 600.0, 450.25, true), (l, t, w, h, max));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\TelvoVan\Visual Assist X\VANetTests", false);
            }
            // unreadable or empty placements are refused (the window then opens centred)
            foreach (var bad in new[] { null, "", "1,2,3,4", "1,2,x,4,0", "1,2,0,4,0", "1,2,3,-4,1" })
                Assert.False(PlacementText.TryParse(bad, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void SafeInsertKeepsTheIndexInsideTheList()
        {
            // the snippet editor inserts at a language index that may lie outside its list
            var items = new List<string> { "b" };
            items.SafeInsert(-1, "a");
            items.SafeInsert(5, "d");
            items.SafeInsert(2, "c");
            Assert.Equal(new[] { "a", "b", "c", "d" }, items);
        }
    }
}
