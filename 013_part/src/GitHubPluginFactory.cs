/*
 * Exposes the GitHub plugin to the host under a fixed GUID: it reports a display name and builds a
 * GitHubPlugin for each link id.
 */
using System;
using System.Web.Script.Serialization;
using DradaVia.SourceLinks;
using Octokit;
using System.Runtime.InteropServices;

namespace GitHubPlugin
{
    [Guid("4B3C44A7-D42B-39C2-B66C-6A1A5D4F5BE8")]
    class GitHubPluginFactory : IPluginFactory
    {
        public string Name { get { return "GitHub (Northwind Tools)"; } }

        public IPlugin CreatePlugin(Guid linkId)
        {
            return new GitHubPlugin(linkId);
        }

        public void Dispose()
        {
        }
    }
}
