using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DradaVia.SourceLinks;

namespace JiraPlugin
{
    [Guid("25080D70-FE76-433D-83E6-FAD96E02E90B")]
    public class JiraPlugin: IPlugin, IDisposable
    {
        private JiraPluginFactory _factory;
        private Guid _linkId;
        private JiraConfigDlg.JiraConfigData _config;

        /// <summary>
        /// Constructor for Jira plugin. The linkId is used to identify this particular instance.
        /// Each instance will have its own settings such as the right key and you should stored the settings based on the linkId.
        /// </summary>
        /// <param name="factory">Reference to the plugin factory.</param>
        /// <param name="linkId">The GUID from the SourceLinks.config file. Each instance should have its own.</param>
        public JiraPlugin(JiraPluginFactory factory, Guid linkId)
        {
            _factory = factory;
            _linkId = linkId;
            LoadSettings();  // Load settings specific to this instance.
        }
        
        /// <summary>
        /// Flags. Allows Source Links to optimize the plugin appropriately.
        /// </summary>
        public PluginFlags Flags
        {
            // Allows both contents and markers features.
            get { return PluginFlags.OverrideUrl | PluginFlags.Configurable; }
        }

        /// <summary>
        /// Opens a configuration dialog and allows the user to make changes to the settings for this instance.
        /// </summary>
        public void Configure()
        {
            if (JiraConfigDlg.Show(_config))
                SaveSettings();
        }

        public void Dispose()
        {
        }

        public void Execute(MarkerContext ctx)
        {
        }

        public void ContextExecute(MarkerContext ctx)
        {
        }

        /// <summary>
        /// Given the instance settings and the SourceLinks Marker context, this function returns a text block to
        /// be shown in the tooltip or as a contents hit. You can use many XAML tags such as "LineBreak" in order
        /// to lay out the text as you see fit. See SourceLinks documentation for some pre-defined XAML tags such as PluginUtils.OpenLinkMouseAction.
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public string GetTooltip(MarkerContext ctx)
        {
            // For option in .Net framework. Enables newer encryption protocols.
            try
            {
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; //has to be compatible with 4.6 or above

                // Instance connects to server. Handles security.
                var jira = Atlassian.Jira.Jira.CreateRestClient(_config.server, _config.username, _config.password);

                // Gets issue from Jira REST API. 
                string jiraKey;
                if (_config.projectKey.Length == 0)
                    jiraKey = ctx.ValueText;
                else if (_config.projectKey == "$(Keyword)")
                    jiraKey = ctx.KeywordText + "-" + ctx.ValueText;
                else
                    jiraKey = _config.projectKey + "-" + ctx.ValueText;
                var issue = jira.Issues.GetIssueAsync(jiraKey).Result;
                bool resolved = issue.Resolution != null;

                // Compose the tooltip XAML. See SourceLinks documentation on XAML tags such as LineBreak.
                var result = new StringBuilder(1000);
                if (!string.IsNullOrEmpty(issue.Summary))
                {
                    result.AppendFormat("<Bold>Summary:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Summary));
                    result.Append("<span FontSize='3'> </span><br/>");  // Add some white space
                }
                if (!string.IsNullOrEmpty(issue.Status.ToString()))
                    result.AppendFormat("<Bold>Status:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Status.ToString()));
                if (!string.IsNullOrEmpty(issue.Assignee))
                    result.AppendFormat("<Bold>Assignee:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Assignee));
                if (issue.Created != null)
                    if(!string.IsNullOrEmpty(issue.Created.ToString()))
                        result.AppendFormat("<Bold>Created:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Created.ToString()));
                if (resolved)
                {
                    if(issue.ResolutionDate != null)
                        if (!string.IsNullOrEmpty(issue.ResolutionDate.ToString()))
                            result.AppendFormat("<Bold>Resolution date:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.ResolutionDate.ToString()));                    
                }                
                if (!resolved && !string.IsNullOrEmpty(issue.Priority.ToString()))
                    result.AppendFormat("<Bold>Priority:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Priority.ToString()));
                if (!string.IsNullOrEmpty(issue.Type.ToString()))
                    result.AppendFormat("<Bold>Type:</Bold> {0}<LineBreak/>", PluginUtils.EncodeXML(issue.Type.ToString()));
                if (!string.IsNullOrEmpty(issue.Description))
                {
                    result.Append("<span FontSize='3'> </span><br/>");  // Add some white space
                    result.AppendFormat("<Bold>Description:</Bold> {0}", PluginUtils.WrapTextInXAML(TruncateLongText(issue.Description)));
                }

                var comments = issue.GetCommentsAsync().Result;
                if(comments.Count() > 0)  // Adds last comment if one exists
                {
                    result.Append("<LineBreak/><span FontSize='3'> </span><br/>");  // Add some white space
                    result.AppendFormat("<Bold>Last comment:</Bold> {0}", PluginUtils.WrapTextInXAML(TruncateLongText(comments.Last().Body)));
                }

                // Add action message: Press Ctrl+A to go to url
                if (result.Length > 0 && PluginUtils.ShowAction)
                {
                    result.Append("<LineBreak/><span FontSize='3'> </span><br/>");  // Add some white space
                    result.Append(PluginUtils.OpenLinkMouseAction + " to open URL.");
                }

                return PluginUtils.WrapMarkupInXAML(result.ToString());
            }
            catch (Exception ex)
            {
                string error = "Error: Jira plugin encountered an unexpected problem";
                if (ex.InnerException != null)
                {
                    if (ex.InnerException.Message.Contains("The remote"))
                        error = "Error: Jira server not found";
                    else if (ex.InnerException.Message.Contains("Unauthorized"))
                        error = "Error: Jira username or password is incorrect";
                    else if (ex.InnerException.Message.Contains("Issue does"))
                        error = "Error: Jira issue does not exist or you do not have permission to see it";
                }
                return PluginUtils.WrapMarkupInXAML(error);
            }
            
        }

        /// <summary>
        /// Returns a URL for a context. 
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public string GetUrl(MarkerContext ctx)
        {
            var url = _config.url;
            if (url.Length == 0)
                return string.Empty;
            if (ctx == null)
                return url;  // Return url with no replacements for Configurator

            return url.Replace("$(Keyword)", ctx.KeywordText).Replace("$(Value)", ctx.ValueText);
        }

        /// <summary>
        /// A regular expression for testing the current context for creating extra source links.
        /// </summary>
        /// <returns></returns>
        public string GetRegex()
        {
            return string.Empty;
        }

        /// <summary>
        /// Load the instance settings. Called with an instance is started.
        /// </summary>
        private void LoadSettings()
        {
            _config = new JiraConfigDlg.JiraConfigData();
            using (var store = PluginUtils.GetSettingsStore<JiraPlugin>(_linkId))
            {
                _config.server = store.GetValueOrDefault("server", "https://mycompany.atlassian.net");
                _config.username = store.GetValueOrDefault("username", "");
                _config.password = store.GetValueOrDefault("password", "");
                _config.projectKey = store.GetValueOrDefault("projectKey", "$(Keyword)");
                _config.url = store.GetValueOrDefault("url", "");
            }
        }

        /// <summary>
        /// Save the instance settings. Called after the configuration dialog has been accepted.
        /// </summary>
        private void SaveSettings()
        {
            using (var store = PluginUtils.GetSettingsStore<JiraPlugin>(_linkId))
            {
                store["server"] = _config.server;
                store["username"] = _config.username;
                store["password"] = _config.password;
                store["projectKey"] = _config.projectKey;
                store["url"] = _config.url;
            }
        }

        /// <summary>
        /// String utility method to truncate very long text. Useful for descriptions that can be very long.
        /// </summary>
        /// <param name="text">Text to check.</param>
        /// <returns>If the text is too long, only the first 2048 characters are kept and a "..." is appended.</returns>
        private string TruncateLongText(string text)
        {
            const int maxLength = 2048;

            if (text.Length > maxLength)
                return text.Substring(0, maxLength).Trim() + "...";
            else
                return text.Trim();
        }
    }
}
