using System;
using System.Net;
using System.Reflection;
using DradaVia.SourceLinks;
using Xunit;

namespace VisualAssist.Tests.SourceLinks
{
    public class GitHubPluginTests
    {
        private const string PluginGuid = "d76272ca-4788-48ef-867c-ad321310a9b8";

        // Octokit calls a host other than github.com at <host>/api/v3/.
        private static Tuple<int, string> GitHub(HttpListenerRequest r)
        {
            if (r.Url.AbsolutePath == "/api/v3/repos/octo/hello/issues/5")
                return Tuple.Create(200, "{\"number\":5,\"title\":\"Crash <on> start\",\"state\":\"closed\",\"comments\":2,\"html_url\":\"https://example.test/octo/hello/issues/5\"}");
            if (r.Url.AbsolutePath == "/api/v3/repos/octo/hello/issues/5/comments")
                return Tuple.Create(200, "[{\"id\":1,\"body\":\"first\"},{\"id\":2,\"body\":\"fixed in 1.2\"}]");
            return Tuple.Create(404, "{\"message\":\"Not Found\"}");
        }

        private static string Tooltip(string server, string value, out string url)
        {
            var linkId = Guid.NewGuid();
            // GitHubConfigData as GitHubPlugin stores it: repository from the URL (0), last comment shown.
            LocalServer.WriteSettings(linkId, PluginGuid, "config",
                "{\"repository_location\":0,\"url\":\"" + server + "octo/hello.git\",\"show_last_comment\":true}");
            using (var factory = UrlPluginTests.LoadFactory("GitHubPlugin.slp", "GitHub (Northwind Tools)"))
            using (var plugin = factory.CreatePlugin(linkId))
            {
                var ctx = UrlPluginTests.NewContext("#" + value, value);
                url = plugin.GetUrl(ctx);
                return plugin.GetTooltip(ctx);
            }
        }

        [Fact]
        public void GitHubPlugin_FromSlp_ShowsIssueFromServer()
        {
            using (var server = new LocalServer(GitHub))
            {
                var tip = Tooltip(server.Url, "5", out var url);
                Assert.StartsWith("<TextBlock", tip);
                foreach (var part in new[] { "#5:", "Crash &lt;on&gt; start", "closed", "fixed in 1.2" })
                    Assert.Contains(part, tip);
                Assert.Equal("https://example.test/octo/hello/issues/5", url);
            }
        }

        [Fact]
        public void GitHubPlugin_ReportsMissingIssue_AndUnreachableServer()
        {
            string url;
            using (var server = new LocalServer(GitHub))
            {
                Assert.Contains("GitHub issue does not exist", Tooltip(server.Url, "6", out url));
                Assert.Equal(string.Empty, url);
                server.Dispose();
                Assert.Contains("GitHub server not found", Tooltip(server.Url, "5", out url));
            }
        }

        [Fact]
        public void GitHubConfigDlg_Ok_StoresRepositoryUrlWithScheme()
        {
            var asm = UrlPluginTests.LoadFactory("GitHubPlugin.slp", "GitHub (Northwind Tools)").GetType().Assembly;
            var dlgType = asm.GetType("GitHubPlugin.GitHubConfigDlg");
            var data = Activator.CreateInstance(dlgType.GetNestedType("GitHubConfigData"));
            var url = data.GetType().GetField("url");
            url.SetValue(data, "github.com/octo/hello");
            var location = data.GetType().GetField("repository_location");
            location.SetValue(data, Enum.Parse(location.FieldType, "url"));
            using (var dlg = (IDisposable)Activator.CreateInstance(dlgType, data))
                dlgType.GetMethod("button_ok_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, new object[] { null, EventArgs.Empty });
            Assert.Equal("https://github.com/octo/hello", url.GetValue(data));
        }
    }
}
