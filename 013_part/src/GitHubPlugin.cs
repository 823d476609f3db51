using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using DradaVia.SourceLinks;
using Octokit;

namespace GitHubPlugin
{
    // The plugin of GitHubPluginFactory: issue #<Value> of the repository set in GitHubConfigDlg.
    [Guid("D76272CA-4788-48EF-867C-AD321310A9B8")]
    class GitHubPlugin : IPlugin
    {
        private readonly Guid _linkId;
        private GitHubConfigDlg.GitHubConfigData _config;

        public GitHubPlugin(Guid linkId)
        {
            _linkId = linkId;
            using (var store = PluginUtils.GetSettingsStore<GitHubPlugin>(_linkId))
            {
                var json = store.GetValueOrDefault("config", null);
                _config = json != null ? new JavaScriptSerializer().Deserialize<GitHubConfigDlg.GitHubConfigData>(json) : new GitHubConfigDlg.GitHubConfigData();
            }
        }

        public PluginFlags Flags { get { return PluginFlags.OverrideUrl | PluginFlags.Configurable; } }

        public void Configure()
        {
            if (GitHubConfigDlg.Show(_config))
            {
                using (var store = PluginUtils.GetSettingsStore<GitHubPlugin>(_linkId))
                    store["config"] = new JavaScriptSerializer().Serialize(_config);
            }
        }

        public string GetTooltip(MarkerContext ctx)
        {
            if (ctx == null)
                return string.Empty;

            string error;
            try
            {
                var issue = GetIssue(ctx, out var client, out var owner, out var name);

                var result = new StringBuilder(1000);
                result.AppendFormat("<Bold>#{0}:</Bold> {1}<LineBreak/>", issue.Number, PluginUtils.EncodeXML(issue.Title));
                result.AppendFormat("<Bold>State:</Bold> {0}", issue.State.StringValue);
                if (_config.show_last_comment && issue.Comments > 0)
                {
                    var comments = client.Issue.Comment.GetAllForIssue(owner, name, issue.Number).GetAwaiter().GetResult();
                    result.Append("<LineBreak/><span FontSize='3'> </span><br/>");
                    result.AppendFormat("<Bold>Last comment:</Bold> {0}", PluginUtils.WrapTextInXAML(comments.Last().Body.Trim()));
                }
                if (PluginUtils.ShowAction)
                    result.Append("<LineBreak/>" + PluginUtils.OpenLinkMouseAction + " to open issue.");

                return PluginUtils.WrapMarkupInXAML(result.ToString());
            }
            catch (NotFoundException)
            {
                error = "Error: GitHub issue does not exist or you do not have permission to see it";
            }
            catch (ApiException ex)
            {
                error = "Error: GitHub: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                error = "Error: GitHub server not found";
            }
            catch (Exception)
            {
                error = "Error: GitHub plugin encountered an unexpected problem";
            }
            return PluginUtils.WrapMarkupInXAML(PluginUtils.EncodeXML(error));
        }

        public string GetUrl(MarkerContext ctx)
        {
            if (ctx == null)
                return string.Empty;
            try
            {
                return GetIssue(ctx, out _, out _, out _).HtmlUrl;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string GetRegex()
        {
            return string.Empty;
        }

        public void Execute(MarkerContext ctx)
        {
        }

        public void ContextExecute(MarkerContext ctx)
        {
        }

        public void Dispose()
        {
        }

        private Issue GetIssue(MarkerContext ctx, out GitHubClient client, out string owner, out string name)
        {
            string url = _config.repository_location == GitHubConfigDlg.GitHubConfigData.RepositoryLocation.git ? GitRemoteUrl(ctx) : _config.url;

            // https://host/owner/name(.git) or git@host:owner/name(.git)
            var m = Regex.Match(url.Trim(), @"^(?:git@(?<host>[^:]+):|(?<host>\w+://[^/]+)/)(?<owner>[^/]+)/(?<name>.+?)(?:\.git)?/?$");
            var host = m.Groups["host"].Value;
            owner = m.Groups["owner"].Value;
            name = m.Groups["name"].Value;

            // Octokit turns any host but github.com into its <host>/api/v3/ address.
            client = new GitHubClient(new ProductHeaderValue("GitHubPlugin"), new Uri(host.Contains("://") ? host : "https://" + host));
            if (_config.authentication_type == GitHubConfigDlg.GitHubConfigData.AuthenticationType.token)
                client.Credentials = new Credentials(_config.token);

            return client.Issue.Get(owner, name, long.Parse(ctx.ValueText)).GetAwaiter().GetResult();
        }

        private string GitRemoteUrl(MarkerContext ctx)
        {
            var command = _config.git_command.Split(new[] { ' ' }, 2);
            var info = new ProcessStartInfo(command[0], command.Length > 1 ? command[1] : "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(ctx.FileName ?? ".")
            };
            using (var git = Process.Start(info))
            {
                var output = git.StandardOutput.ReadToEnd();
                git.WaitForExit();
                return output;
            }
        }
    }
}
