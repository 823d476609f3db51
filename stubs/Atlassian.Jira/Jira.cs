// Stands in for the Atlassian.SDK Jira client (package not served): the members 002 JiraPlugin calls,
// making the same Jira REST (api/2) calls to the configured server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Atlassian.Jira
{
    public class Jira
    {
        private readonly string _server;
        private readonly string _auth;

        private Jira(string url, string username, string password)
        {
            _server = url.TrimEnd('/');
            if (!string.IsNullOrEmpty(username))
                _auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            Issues = new IssueService(this);
        }

        public static Jira CreateRestClient(string url, string username = null, string password = null)
        {
            return new Jira(url, username, password);
        }

        public IssueService Issues { get; }

        internal async Task<Dictionary<string, object>> GetAsync(string resource)
        {
            var request = WebRequest.CreateHttp(_server + "/rest/api/2/" + resource);
            request.Accept = "application/json";
            if (_auth != null)
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + _auth;
            try
            {
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    return Read(response) ?? new Dictionary<string, object>();
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                // Jira tells what went wrong in "errorMessages"; else the HTTP status (e.g. "401 Unauthorized").
                var messages = Read(r)?.Get("errorMessages") as IEnumerable;
                var text = messages != null ? string.Join(" ", messages.Cast<object>()) : "";
                throw new InvalidOperationException(text.Length > 0 ? text : (int)r.StatusCode + " " + r.StatusDescription, e);
            }
            catch (WebException e)
            {
                throw new WebException("The remote server " + _server + " could not be reached: " + e.Message, e, e.Status, null);
            }
        }

        private static Dictionary<string, object> Read(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                try { return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; }
                catch (ArgumentException) { return null; }
            }
        }
    }

    public class IssueService
    {
        private readonly Jira _jira;

        internal IssueService(Jira jira)
        {
            _jira = jira;
        }

        public async Task<Issue> GetIssueAsync(string issueKey)
        {
            return new Issue(_jira, await _jira.GetAsync("issue/" + Uri.EscapeDataString(issueKey)).ConfigureAwait(false));
        }
    }

    public class Issue
    {
        private readonly Jira _jira;

        internal Issue(Jira jira, Dictionary<string, object> json)
        {
            _jira = jira;
            Key = json.Get("key") as string;
            var fields = json.Get("fields") as Dictionary<string, object> ?? new Dictionary<string, object>();
            Summary = fields.Get("summary") as string;
            Description = fields.Get("description") as string;
            Status = JiraNamedEntity.From(fields.Get("status"));
            Priority = JiraNamedEntity.From(fields.Get("priority"));
            Type = JiraNamedEntity.From(fields.Get("issuetype"));
            Resolution = JiraNamedEntity.From(fields.Get("resolution"));
            var assignee = fields.Get("assignee") as Dictionary<string, object>;
            Assignee = (assignee?.Get("name") ?? assignee?.Get("displayName")) as string;
            Created = Date(fields.Get("created"));
            ResolutionDate = Date(fields.Get("resolutiondate"));
        }

        public string Key { get; }
        public string Summary { get; }
        public string Description { get; }
        public string Assignee { get; }
        public JiraNamedEntity Status { get; }
        public JiraNamedEntity Priority { get; }
        public JiraNamedEntity Type { get; }
        public JiraNamedEntity Resolution { get; }
        public DateTime? Created { get; }
        public DateTime? ResolutionDate { get; }

        public async Task<IEnumerable<Comment>> GetCommentsAsync()
        {
            var json = await _jira.GetAsync("issue/" + Uri.EscapeDataString(Key) + "/comment").ConfigureAwait(false);
            return ((json.Get("comments") as IEnumerable) ?? new object[0]).OfType<Dictionary<string, object>>()
                .Select(c => new Comment { Body = c.Get("body") as string }).ToList();
        }

        private static DateTime? Date(object value)
        {
            return value is string s ? DateTime.Parse(s) : (DateTime?)null;
        }
    }

    public class Comment
    {
        public string Body { get; set; }
    }

    // Status, priority, issue type and resolution: shown by their name.
    public class JiraNamedEntity
    {
        public string Name { get; private set; }

        internal static JiraNamedEntity From(object value)
        {
            return value is Dictionary<string, object> d ? new JiraNamedEntity { Name = d.Get("name") as string } : null;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal static class JsonExtensions
    {
        internal static object Get(this Dictionary<string, object> json, string name)
        {
            return json.TryGetValue(name, out var value) ? value : null;
        }
    }
}
