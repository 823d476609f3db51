using System.Runtime.InteropServices;

/// <summary>
/// This is an example for using SourceLinks plugin in C#. The example plugin IDs are different than the source code.
/// </summary>
namespace JiraPlugin
{
    /// <summary>
    /// The plugin factory. You need for every plugin.
    /// </summary>
    [Guid("93407AD7-D247-4EC7-BED8-8BAD9DF39646")]
    public class JiraPluginFactory: DradaVia.SourceLinks.IPluginFactory, System.IDisposable
    {
        /// <summary>
        /// Name of the plugin.
        /// </summary>
        public string Name
        {
            get
            {
                return "Jira (Sample Software)";
            }
        }

        /// <summary>
        /// Creates a new Jira plugin. One is created for each definition in the SourceLinks.config file.
        /// </summary>
        /// <param name="linkId">This is the GUID from the SourceLinks.config file. It is used to uniquely identify the plugin instance and is passed to all plugin functions.</param>
        /// <returns>A new plugin object.</returns>
        public DradaVia.SourceLinks.IPlugin CreatePlugin(System.Guid linkId)
        {
            return new JiraPlugin(this, linkId);
        }

        public void Dispose()
        {
        }
    }
}
