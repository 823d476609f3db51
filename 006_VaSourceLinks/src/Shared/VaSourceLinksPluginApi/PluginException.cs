/*
 * Holds two exception types. PluginException carries the plugin factory, the optional plugin and
 * the optional link id involved in a failure. PluginLoadException carries the path of a plugin
 * that could not be loaded. Both pass the message and inner exception to the base class, and their
 * extra properties can only be set through the constructors.
 */
using System;

namespace DradaVia.SourceLinks
{
    public class PluginException : Exception
    {
        public IPluginFactory PluginFactory { get; private set; }
        public IPlugin Plugin { get; private set; }
        public Guid? LinkId { get; private set; }
        public PluginException(string message, Exception innerException, IPluginFactory pluginFactory, IPlugin plugin = null, Guid? linkId = null)
            : base(message, innerException)
        {
            PluginFactory = pluginFactory;
            Plugin = plugin;
            LinkId = linkId;
        }
    }

    public class PluginLoadException : Exception
    {
        public string PluginPath { get; private set; }

        public PluginLoadException(string message, Exception innerException, string pluginPath)
            : base(message, innerException)
        {
            PluginPath = pluginPath;
        }
    }
}
