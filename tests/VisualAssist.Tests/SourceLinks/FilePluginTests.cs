using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace VisualAssist.Tests.SourceLinks
{
    public class FilePluginTests
    {
        // FilePlugin (FrameworkElement fields) and Item's constructor (Utils' IValueConverter) need WPF, which Mono lacks
        // (so does GetTypes() on the .slp): the marker's path/anchor split is tested beside them.
        [Fact]
        public void FilePlugin_FromSlp_SplitsHtmlAnchorFromPath()
        {
            var asm = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceLinks", "FilePlugin.slp"));
            var rgx = ((Lazy<Regex>)asm.GetType("FilePlugin.Item").GetField("_htmlAnchorRgx", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value;
            Assert.Equal(14, rgx.Match("docs/page.html#intro").Index);
            Assert.Equal(":", rgx.Match("\"C:/d/page.SHTML:top\"").Value);
            Assert.False(rgx.IsMatch("src/a.cpp:12"));
            Assert.False(rgx.IsMatch("page.html#"));
        }
    }
}
