using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace VisualAssist.Tests.SourceLinks
{
    public class FilePluginTests
    {
        // FilePlugin (FrameworkElement fields) and Item's constructor (Utils' IValueConverter) need WPF, which Mono lacks:
        // the factory is loaded from its .slp as the host does, and the marker's path/anchor split is tested beside them.
        [Fact]
        public void FilePlugin_FromSlp_SplitsHtmlAnchorFromPath()
        {
            using (var factory = UrlPluginTests.LoadFactory("FilePlugin.slp", "File Viewer (TelvoVan Software)"))
            {
                var item = factory.GetType().Assembly.GetType("FilePlugin.Item");
                var rgx = ((Lazy<Regex>)item.GetField("_htmlAnchorRgx", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value;
                Assert.Equal(14, rgx.Match("docs/page.html#intro").Index);
                Assert.Equal(":", rgx.Match("\"C:/d/page.SHTML:top\"").Value);
                Assert.False(rgx.IsMatch("src/a.cpp:12"));
                Assert.False(rgx.IsMatch("page.html#"));
            }
        }
    }
}
