using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DradaVia.SourceLinks;
using Xunit;

namespace VisualAssist.Tests.SourceLinks
{
    // A server on 127.0.0.1 for the plugins' REST calls; answer(request) gives status and JSON body.
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;

        public LocalServer(Func<HttpListenerRequest, Tuple<int, string>> answer)
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await _listener.GetContextAsync(); } catch { return; }
                    var a = answer(c.Request);
                    var body = Encoding.UTF8.GetBytes(a.Item2);
                    c.Response.StatusCode = a.Item1;
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }

        // The plugin's settings file for a link, where the host's proxy says the roaming dir is.
        internal static void WriteSettings(Guid linkId, string pluginGuid, params string[] keyValues)
        {
            var dir = Path.Combine(Path.GetTempPath(), "VaSourceLinksTests");
            typeof(PluginUtils).GetField("_proxy", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, (Func<string, object, object>)((name, o) => name == "RoamingDir" ? dir : null));
            var settings = new XElement("settings");
            for (int i = 0; i < keyValues.Length; i += 2)
                settings.Add(new XElement("item", new XAttribute("key", keyValues[i]), new XAttribute("value", keyValues[i + 1])));
            Directory.CreateDirectory(Path.Combine(dir, linkId.ToString()));
            settings.Save(Path.Combine(dir, linkId.ToString(), pluginGuid + ".xml"));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class JiraPluginTests
    {
        private const string PluginGuid = "25080d70-fe76-433d-83e6-fad96e02e90b";

        private static Tuple<int, string> Jira(HttpListenerRequest r)
        {
            if (r.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("dev:secret")))
                return Tuple.Create(401, "");
            if (r.Url.AbsolutePath == "/rest/api/2/issue/ABC-42")
                return Tuple.Create(200, "{\"key\":\"ABC-42\",\"fields\":{\"summary\":\"Crash & burn\",\"status\":{\"name\":\"In Progress\"}," +
                    "\"priority\":{\"name\":\"High\"},\"issuetype\":{\"name\":\"Bug\"},\"assignee\":{\"name\":\"ann\"},\"resolution\":null," +
                    "\"created\":\"2020-01-02T03:04:05.000+0000\",\"description\":\"Steps\"}}");
            if (r.Url.AbsolutePath == "/rest/api/2/issue/ABC-42/comment")
                return Tuple.Create(200, "{\"comments\":[{\"body\":\"first\"},{\"body\":\"fixed soon\"}]}");
            return Tuple.Create(404, "{\"errorMessages\":[\"Issue does not exist or you do not have permission to see it.\"],\"errors\":{}}");
        }

        private static string Tooltip(string server, string password, string value, out string url)
        {
            var linkId = Guid.NewGuid();
            LocalServer.WriteSettings(linkId, PluginGuid, "server", server, "username", "dev", "password", password,
                "projectKey", "$(Keyword)", "url", server + "browse/$(Keyword)-$(Value)");
            using (var factory = UrlPluginTests.LoadFactory("JiraPlugin.slp", "Jira (Sample Software)"))
            using (var plugin = factory.CreatePlugin(linkId))
            {
                var ctx = UrlPluginTests.NewContext("ABC-" + value, value);
                ctx.KeywordText = "ABC";
                url = plugin.GetUrl(ctx);
                Assert.Equal(PluginFlags.OverrideUrl | PluginFlags.Configurable, plugin.Flags);
                return plugin.GetTooltip(ctx);
            }
        }

        [Fact]
        public void JiraPlugin_FromSlp_ShowsIssueFromServer()
        {
            using (var server = new LocalServer(Jira))
            {
                var tip = Tooltip(server.Url, "secret", "42", out var url);
                Assert.StartsWith("<TextBlock", tip);
                foreach (var part in new[] { "Crash &amp; burn", "In Progress", "ann", "High", "Bug", "Steps", "fixed soon" })
                    Assert.Contains(part, tip);
                Assert.DoesNotContain(">first<", tip);
                Assert.Equal(server.Url + "browse/ABC-42", url);
            }
        }

        [Fact]
        public void JiraPlugin_ReportsMissingIssue_BadLogin_AndUnreachableServer()
        {
            string url;
            using (var server = new LocalServer(Jira))
            {
                Assert.Contains("Jira issue does not exist", Tooltip(server.Url, "secret", "7", out url));
                Assert.Contains("username or password is incorrect", Tooltip(server.Url, "wrong", "42", out url));
                server.Dispose();
                Assert.Contains("Jira server not found", Tooltip(server.Url, "secret", "42", out url));
            }
        }
    }
}
