using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DradaVia.SourceLinks;
using Xunit;

namespace VisualAssist.Tests.SourceLinks
{
    public class UrlPluginTests
    {
        internal static IPluginFactory LoadFactory(string slpName, string factoryName)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceLinks", slpName);
            var asm = Assembly.LoadFrom(path);
            return asm.GetTypes()
                .Where(t => typeof(IPluginFactory).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IPluginFactory)Activator.CreateInstance(t, true))
                .Single(f => f.Name == factoryName);
        }

        // As the host does (019 MarkerLink.Context): the private ctor by reflection.
        internal static MarkerContext NewContext(string marker, string value = null)
        {
            var ctx = (MarkerContext)Activator.CreateInstance(typeof(MarkerContext),
                BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { (Func<string, object, object>)((name, o) => null) }, null);
            ctx.MarkerText = marker;
            ctx.ValueText = value ?? marker;
            return ctx;
        }

        [Fact]
        public void UrlPlugin_FromSlp_MatchesAndResolvesUrl()
        {
            using (var factory = LoadFactory("UrlPlugin.slp", "URL (DradaVia)"))
            using (var plugin = factory.CreatePlugin(Guid.NewGuid()))
            {
                Assert.Equal(PluginFlags.OverrideRegex | PluginFlags.Configurable | PluginFlags.OverrideUrl, plugin.Flags);

                var regex = new System.Text.RegularExpressions.Regex(plugin.GetRegex());
                var m = regex.Match("// see www.example.com/page, and more");
                Assert.Equal("www.example.com/page", m.Groups["Value"].Value);
                Assert.DoesNotMatch(regex, "// nothing here");

                Assert.Equal("http://www.example.com/page", plugin.GetUrl(NewContext("www.example.com/page")));
                Assert.Equal("ftps://host/x", plugin.GetUrl(NewContext("ftps://host/x")));

                var tip = plugin.GetTooltip(NewContext("www.example.com"));
                Assert.Contains("http://www.example.com", tip);
                Assert.StartsWith("<TextBlock", tip);
                Assert.Equal(string.Empty, plugin.GetTooltip(null));
            }
        }
    }

    public class PluginUtilsTests
    {
        [Fact]
        public void WrapMarkupInXAML_ConvertsHtmlSubset_AndFallsBackToText()
        {
            var xaml = PluginUtils.WrapMarkupInXAML("<b>bold</b><br/><I>ITALIC</I>");
            var doc = System.Xml.Linq.XDocument.Parse(xaml);
            var names = doc.Descendants().Select(e => e.Name.LocalName).ToArray();
            Assert.Equal("TextBlock", doc.Root.Name.LocalName);
            Assert.Contains("Bold", names);
            Assert.Contains("Italic", names);
            Assert.Contains("LineBreak", names);

            // Markup that is not well-formed gives no XAML.
            Assert.Null(PluginUtils.WrapMarkupInXAML("a < b & c"));
        }
    }
}
