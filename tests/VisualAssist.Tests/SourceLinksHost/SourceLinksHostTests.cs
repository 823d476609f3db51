using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DradaVia.SourceLinks;
using VisualAssist.Tests.SourceLinks;
using Xunit;

namespace VisualAssist.Tests.SourceLinksHost
{
    public class SourceLinksHostTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // The host as VS 17 would have it: the IDE version (DetermineIDEVersion asks DTE), the highest plugin framework
        // (4.7.2, Shell.15.0's target; Mono cannot read Shell.15.0's attributes without WPF) and the plugins beside the
        // host assembly (the xunit runner shadow-copies it away from bin/SourceLinks).
        static SourceLinksHostTests()
        {
            typeof(HwPackage).GetField("ideVersion", Private).SetValue(null, 17);
            typeof(PluginValidator).GetField("m_version", Private).SetValue(null, new Version(4, 7, 2));
            Directory.CreateDirectory(SourceLinkUtil.SourceLinksFolder);
            foreach (var slp in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceLinks")))
                File.Copy(slp, Path.Combine(SourceLinkUtil.SourceLinksFolder, Path.GetFileName(slp)), true);
            SourceLinkManager.InstallProxy();
        }

        // SourceLinkManager.ApplyOptions without the WPF underline styles (SourceLinkMarker does not load under Mono).
        static void Apply(HwOptions options)
        {
            SourceLinkManager.Options = options;
            SourceLinkManager.LinkRegexes = new Regex[options.ValidLinksCount];
            SourceLinkManager.LinkGroupIndexes = new Tuple<int, int>[options.ValidLinksCount];
            for (int i = 0; i < options.ValidLinksCount; i++)
            {
                typeof(SourceLinkManager).GetMethod("PluginTextTransformation", Private).Invoke(null, new object[] { i, options.GetLinkAt(i, true) });
                SourceLinkManager.LinkGroupIndexes[i] = (Tuple<int, int>)typeof(SourceLinkManager).GetMethod("GetGroups", Private).Invoke(null, new object[] { SourceLinkManager.LinkRegexes[i] });
            }
        }

        internal static HwLinkOptions Link(string name, string keywords, string sfx, string url, PluginName2 plugin = null) =>
            new HwLinkOptions(Guid.NewGuid(), 0)
            {
                Name = name, Keywords = keywords, KeywordSfx = sfx, UrlExe = url, Args = string.Empty,
                ValueType = HwLinkOptions.DataValueType.Number, Behavior = HwLinkOptions.LinkBehavior.OpenInExtBrowser,
                PluginName = plugin ?? PluginName2.NoneFactory, Enabled = true
            };

        // ViewLinkCache.GetLineMatches on a comment's text, as the tagger runs it for each comment span of a line.
        static LinkMarker[] Matches(string comment)
        {
            var cache = (ViewLinkCache)FormatterServices.GetUninitializedObject(typeof(ViewLinkCache));
            typeof(ViewLinkCache).GetField("stopWatch", Private).SetValue(cache, new Stopwatch());
            var found = (IEnumerable<LinkMarker>)typeof(ViewLinkCache).GetMethod("GetLineMatches", Private)
                .Invoke(cache, new object[] { new DocumentContext(null, null), comment, 0 });
            return found.ToArray();
        }

        [Fact]
        public void CommentLinks_MatchAndExpandToUrl()
        {
            var options = new HwOptions { Enabled = true };
            options.AddLinks(Link("Jira", "jira", "-", "https://jira.example/browse/$(KEYWORD)-$(VALUE)"),
                             Link("URL navigation", "", "", "", PluginName2.FromName("URL (DradaVia)", null)),
                             Link("Regex", "RE=(?<Keyword>bug)#(?<Value>\\d+)", "", "https://bugs.example/$(VALUE)"));
            Apply(options);

            const string comment = "// fixes jira-123, see www.example.com/x and bug#7";
            var markers = Matches(comment);
            Assert.Equal(3, markers.Length);

            var jira = markers.Single(m => m.LinkIndex() == 0);
            Assert.Equal("jira-123", jira.GetMarkerText(comment));
            var ctx = UrlPluginTests.NewContext(jira.GetMarkerText(comment), jira.GetValueText(comment));
            ctx.KeywordText = jira.GetKeywordText(comment);
            var expand = (Func<string, string>)typeof(LinkMarker).GetMethod("MarkerSubstitutionFactory", Private).Invoke(null, new object[] { ctx });
            Assert.Equal("https://jira.example/browse/jira-123", SourceLinkUtil.ExpandMacros(jira.GetOptions().UrlExe, expand));

            var url = markers.Single(m => m.LinkIndex() == 1);
            var urlOptions = url.GetOptions();
            Assert.True(urlOptions.GetPluginFlags().HasFlag(PluginFlags.OverrideUrl));
            Assert.Equal("http://www.example.com/x", urlOptions.GetPluginUrl(UrlPluginTests.NewContext(url.GetMarkerText(comment))));

            Assert.Equal("7", markers.Single(m => m.LinkIndex() == 2).GetValueText(comment));
        }

        [Fact]
        public void RegexRules_BadAndValuelessPatternsRefused()
        {
            Assert.True(SourceLinkManager.IsValidRegexPattern(@"(?<Keyword>case)\s*(?<Value>\d+)"));
            Assert.False(SourceLinkManager.IsValidRegexPattern("("));
            Assert.False(SourceLinkManager.IsValidRegexPattern(@"(?<Keyword>case)\s*(?<xxxxx>\d+)"));
            Assert.Equal("(", SourceLinkManager.ExtractRegexPattern("re=("));
            Assert.Null(SourceLinkManager.ExtractRegexPattern("case;bug"));

            var options = new HwOptions { Enabled = true };
            options.AddLinks(Link("Bad", "RE=(", "", ""), Link("Case", "case;#", ":=", ""));
            Apply(options);
            Assert.Null(SourceLinkManager.LinkRegexes[0]);
            // The simple form: word boundary only before a word keyword, suffix characters or blanks, a number value.
            var simple = SourceLinkManager.LinkRegexes[1];
            Assert.Equal("12", simple.Match("// case:= 12").Groups["Value"].Value);
            Assert.Equal("5", simple.Match("//# 5").Groups["Value"].Value);
            Assert.DoesNotMatch(simple, "// showcase 12");
        }

        [Fact]
        public void Plugins_FoundBesideHost_OnePerLink_DuplicateGuidRefused_ExceptionsReported()
        {
            var url = PluginName2.FromName("URL (DradaVia)", null);
            Assert.NotNull(url.Factory);
            Assert.Contains(PluginName2.GetAll(), p => p.Name == "Jira (Sample Software)");
            // The default links reach the plugins shipped beside the host (the tree has no FogBugz plugin). Mono cannot list
            // FilePlugin.slp's types (WPF), so the loader skips it: the File Viewer link is checked against its factory's name.
            foreach (var link in new[] { "GitHub issue navigation", "Jira issue navigation", "URL navigation" })
                Assert.NotNull(HwLinkOptions.FindPluginName(link).Factory);
            var fileSlp = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceLinks", "FilePlugin.slp"));
            using (var file = (IPluginFactory)Activator.CreateInstance(fileSlp.GetType("FilePlugin.FilePluginFactory"), true))
                Assert.Equal(file.Name, HwLinkOptions.FindPluginName("File Viewer").Name);

            var id = Guid.NewGuid();
            var plugin = PluginInstance.GetPlugin(id, url);
            Assert.NotNull(plugin);
            Assert.Same(plugin, PluginInstance.GetPlugin(id, url));
            Assert.True(PluginInstance.DeletePlugin(id));
            Assert.False(PluginInstance.DeletePlugin(id));

            var dir = Path.Combine(Path.GetTempPath(), "slp-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            var slp = Path.Combine(SourceLinkUtil.SourceLinksFolder, "UrlPlugin.slp");
            File.Copy(slp, Path.Combine(dir, "a.slp"));
            File.Copy(slp, Path.Combine(dir, "b.slp"));
            var loaded = PluginName2.LoadFromAssemblies(Directory.GetFiles(dir, "*.slp"), true);
            Assert.Single(loaded);
            Assert.Equal("URL (DradaVia)", loaded[0].Name);

            // A throwing factory is reported (PluginException) and yields no plugin or name.
            Assert.Null(PluginInstance.CreatePluginSafe(new LinkPlugin("Faulty", 0, LinkPlugin.FactoryKind.ThrowInCreate), id, true));
            Assert.Null(PluginInstance.GetFactoryName(new LinkPlugin("Faulty", 0, LinkPlugin.FactoryKind.ThrowInName)));
        }

        [Fact]
        public void Settings_RoundTripThroughRegistryAndSolutionFiles()
        {
            var sln = Path.Combine(Path.GetTempPath(), "sln-" + Guid.NewGuid());
            Directory.CreateDirectory(sln);
            // A solution is open (what LoadCurrentSolution takes from IVsSolution).
            typeof(SolutionIdentity).GetField("dirNameOfActiveOrOpeningSln", Private).SetValue(null, sln);
            typeof(SolutionIdentity).GetField("dbgSolutionFullFilePath", Private).SetValue(null, Path.Combine(sln, "a.sln"));
            SourceLinkUtil.DeleteSettingsKey(SourceLinkUtil.SourceLinksRegistryPath(), false);

            var user = Link("Jira", "jira", "-", "https://jira.example/browse/$(KEYWORD)-$(VALUE)");
            var shared = Link("Shared", "case", ":", "https://cases.example/$(VALUE)");
            shared.Scope = HwLinkOptions.LinkScope.SolutionShared;
            var options = new HwOptions { Enabled = true, MouseAction = HwMouseAction.AltClick };
            options.AddLinks(user, shared);
            options.SaveToRegistryAndXML(false);

            var back = HwOptions.SavedInRegistryAndXML;
            Assert.True(back.Enabled);
            Assert.Equal(HwMouseAction.AltClick, back.MouseAction);
            // Mono's registry lists subkey names in lower case ("link-0"), so read the user link's subkey directly.
            var u = new HwLinkOptions(new SubkeySettingsStore(SourceLinkUtil.SourceLinksRegistryPath() + "\\Link-0"), HwLinkOptions.LinkScope.PrivateUser);
            Assert.Equal(user.Id, u.Id);
            Assert.Equal(new[] { "jira", "-", user.UrlExe }, new[] { u.Keywords, u.KeywordSfx, u.UrlExe });
            Assert.Equal(HwLinkOptions.LinkScope.PrivateUser, u.Scope);
            // The solution link went to <sln>/.va/shared/SourceLinks/<id>.xsld (read back on Windows by SolutionSettings;
            // its "\\" paths are plain file names on Linux, which XmlReader takes for URIs).
            var file = back.SolutionLinkSettings.GetFileNameById(shared.Id);
            var element = XDocument.Load(File.OpenRead(file)).Root;
            Assert.Equal(new[] { "Shared", "case", shared.UrlExe }, new[] { LinkXmlHelper.GetLinkSetting(element, LinkSettings.Name),
                LinkXmlHelper.GetLinkSetting(element, LinkSettings.Keywords), LinkXmlHelper.GetLinkSetting(element, LinkSettings.UrlExe) });

            // XmlConfigFile + LinkXmlHelper both ways.
            var xsld = Path.Combine(sln, "SourceLinks.xsld");
            var config = new XmlConfigFile(xsld, "SourceLinks", true);
            LinkXmlHelper.SetLinkSetting(LinkXmlHelper.GetOrUpdateLink(config.RootElement, shared.Id, true), LinkSettings.Enabled, "False");
            config.Save2();
            var link = LinkXmlHelper.GetOrUpdateLink(new XmlConfigFile(xsld, "SourceLinks", true).RootElement, shared.Id, false);
            Assert.Equal("False", LinkXmlHelper.GetLinkSetting(link, LinkSettings.Enabled));

            // A removed shared link loses its file on save (below), also when its plugin's stamp refresh wrote into its settings on load.
            using (var writer = options.SolutionLinkSettings.GetLink(shared.Id).CreateWriter())
                writer.Write(LinkSettings.PluginDateTime, "stale");
            options.RemoveLink(shared);

            // Plugin settings of a link: PluginUtils asks the host (InstallProxy → HandlePluginRequest) for the folders.
            Apply(options);
            using (var store = PluginUtils.GetSettingsStore<LinkPlugin>(user.Id))
                store["server"] = "https://jira.example";
            using (var store = PluginUtils.GetSettingsStore<LinkPlugin>(user.Id))
                Assert.Equal("https://jira.example", store["server"]);
            Assert.True(File.Exists(Path.Combine(SourceLinkManager.GetRoamingDataDir(), user.Id.ToString(), typeof(LinkPlugin).GUID + ".xml")));
            PluginUtils.DeleteSettingsStore(user.Id);

            File.Delete(options.SolutionLinkSettings.UserXsldPath());   // its "\\" name would be read as a URI on Linux
            options.SaveToRegistryAndXML(false);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void Settings_RegexTimeoutSavedToRegistry()
        {
            SourceLinkUtil.DeleteSettingsKey(SourceLinkUtil.SourceLinksRegistryPath(), false);
            var options = new HwOptions { Enabled = true, RegexTimeout = 250 };
            options.SaveToRegistryAndXML(true);
            Assert.Equal(250, HwOptions.SavedInRegistryAndXML.RegexTimeout);
        }

        // VA's WPF Source Links page: attaching its model applies each link's plugin in turn. A link without plugin keeps
        // its own empty URL, not the one kept back from the URL-overriding link before it.
        [Fact]
        public void OptionsModel_Attach_LinkWithoutPluginKeepsItsUrl()
        {
            var options = new HwOptions { Enabled = true };
            options.AddLinks(Link("URL navigation", "", "", "https://a.example/$(VALUE)", PluginName2.FromName("URL (DradaVia)", null)),
                             Link("Bugs", "bug", "#", ""));
            var model = new VAOpsWinNet.SourceLinks.SourceLinksViewModel();
            var service = new WpfViewModelInitializer();
            typeof(WpfViewModelInitializer).GetField("m_options", Private).SetValue(service, options);
            typeof(WpfViewModelInitializer).GetField("m_model", Private).SetValue(service, model);
            typeof(WpfViewModelInitializer).GetMethod("Attach", Private).Invoke(service, null);
            Assert.Equal(string.Empty, model.ConfigList[1].UrlExe);
        }

        // A settings file whose root is not the expected one loads no document: saving leaves the file as it was.
        [Fact]
        public void XmlConfigFile_OtherRoot_SaveKeepsFile()
        {
            var xsld = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid() + ".xsld");
            File.WriteAllText(xsld, "<Link><Name>Kept</Name></Link>");
            new XmlConfigFile(xsld, "SourceLinks", true).Save2();
            Assert.Equal("<Link><Name>Kept</Name></Link>", File.ReadAllText(xsld));
        }
        // VA's options dialog asks HwOptionsPage.CreateControl for its content and starts the page (OnPageInitialized:
        // Init, SetHTMLHelp); the control is shown on a Form (Xvfb), a link added from the Add menu and renamed, and the
        // page applied (OnPageApply: ctrl.Apply, then ApplyOptions). Mono cannot compile ApplyOptions (its WPF underline
        // styles), which HwOptions.AddLinks calls for SourceLinkManager.Options: so the page edits other options here.
        [Fact]
        public void OptionsPage_ShowsLinks_AddedLinkIsApplied()
        {
            SourceLinkManager.Options = new HwOptions();
            typeof(HwPackage).GetField("solutionLoaded", Private).SetValue(null, true); // the package has started
            SolutionIdentity.ResetCurrentSolution(); // no solution open
            var page = new HwOptionsPage();
            var ctrl = (HwOptionsCtrl)typeof(HwOptionsPage).GetMethod("CreateControl", Private).Invoke(page, null);
            var options = new HwOptions { Enabled = true };
            options.AddLinks(Link("Jira", "jira", "-", "https://jira.example/browse/$(KEYWORD)-$(VALUE)"));
            using (var form = new System.Windows.Forms.Form())
            {
                form.Controls.Add(ctrl);
                form.Show();
                ctrl.Init(options);
                ctrl.SetHTMLHelp(page);
                Assert.Equal("Jira", ctrl.linksList.Items[0].SubItems[2].Text);

                var add = (HwSplitButton)typeof(HwOptionsCtrl).GetField("cmd_Add", Private).GetValue(ctrl);
                add.PerformClick(); // opens its menu; Mono's PerformClick on an item does not raise ItemClicked, so raise it
                typeof(System.Windows.Forms.ToolStrip).GetMethod("OnItemClicked", Private)
                    .Invoke(add.Menu, new object[] { new System.Windows.Forms.ToolStripItemClickedEventArgs(add.Menu.Items[0]) });
                Assert.Equal(2, options.ValidLinksCount);
                ((System.Windows.Forms.TextBox)typeof(HwOptionsCtrl).GetField("txt_Name", Private).GetValue(ctrl)).Text = "Bugs";
                ctrl.Apply();
                Assert.Equal("Bugs", options.GetLinkAt(1, true).Name);
                Assert.True(options.IsDirty);
            }
        }

        // When VA turns AST on, Service_IsAstEnabledChanged (hooked by the package start's SubscribeVaSettings) registers
        // the invoker "SourceLinksAST" (after ApplyOptions, which Mono cannot compile: registered here as it does);
        // VA's harness then sends its commands through VaManagedService.UseInvoker.
        [Fact]
        public void Invoker_TakesCommandsThroughVaManagedService()
        {
            var service = DradaVia.VisualAssist.Interop.VaManagedService.Get();
            SourceLinkManager.Options = new HwOptions();
            service.RegisterInvoker("SourceLinksAST", SourceLinksInvoker.GetInstance(true));
            try
            {
                object result = null;
                Assert.True(service.UseInvoker("SourceLinksAST", "Set", new object[] { "MouseAction", "AltClick" }, ref result));
                Assert.Equal(HwMouseAction.AltClick, SourceLinkManager.Options.MouseAction);
            }
            finally
            {
                service.RegisterInvoker("SourceLinksAST", SourceLinksInvoker.GetInstance(false));
            }
        }

        // VA's AST harness runs the first commit's TestBase cases through "SourceLinksAST" "LocalTests;<Category>".
        // Its reflection over the whole assembly (GetTypes) cannot load the WPF types under Mono, so the cases that
        // need no VS are created and run here as LocalTestsInvoker does, with AST and test logging on.
        [Fact]
        public void LocalTests_ThatNeedNoVS_Pass()
        {
            var service = DradaVia.VisualAssist.Interop.VaManagedService.Get();
            service.SetAstEnabled(true);
            SourceLinkManager.SetTestLogging(true);
            var logs = new Dictionary<string, string>();
            try
            {
                foreach (var name in new[] { "LocalTests.EncodeXmlAttributeTest", "LocalTests.MultilineSettingsStoreTest", "LocalTests.UnicodeSettingsStoreTest", "LocalTests.MissingGuidAttributeTest", "PluginNameTest", "PluginInfoDisposingTest" })
                {
                    var test = (SourceLinksInvoker.TestBase)Activator.CreateInstance(typeof(SourceLinksInvoker).Assembly.GetType("DradaVia.SourceLinks." + name), true);
                    test.Run();
                    logs[name] = test.GetLog();
                }
            }
            finally
            {
                SourceLinkManager.SetTestLogging(false);
                service.SetAstEnabled(false);
            }
            Assert.Contains("&quot;Third line&quot;", logs["LocalTests.EncodeXmlAttributeTest"]);
            Assert.Contains("EQUAL", logs["LocalTests.MultilineSettingsStoreTest"]);
            Assert.Contains("EQUAL", logs["LocalTests.UnicodeSettingsStoreTest"]);
            Assert.Contains("OK, persisted item with test Id NOT found.", logs["PluginInfoDisposingTest"]);
            Assert.DoesNotContain("ERROR", logs["PluginInfoDisposingTest"]);
            Assert.Contains("Output: Name = PluginName AST", logs["PluginNameTest"]);
        }
    }
}
