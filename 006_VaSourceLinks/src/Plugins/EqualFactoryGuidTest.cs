/*
 * Runs a test that turns on source-link exception logging, then passes the same plugin file path
 * twice to PluginName2.LoadFromAssemblies so the loader gets a duplicate entry.
 */
using System.ComponentModel;
using System.IO;

namespace DradaVia.SourceLinks
{
	[DisplayName("Equal Factory GUID")]
	[Category("EqualFactoryGUID")]
	class EqualFactoryGuidTest : SourceLinksInvoker.TestBase
	{
		public override void Run()
		{
			string sharedPluginPath = SourceLinkUtil.SourceLinksFolder;
			string[] pluginPathsToLoad = { Path.Combine(sharedPluginPath, @"FogbugzPlugin.slp"), Path.Combine(sharedPluginPath, @"FogbugzPlugin.slp") };

			SourceLinkManager.SetExceptionLogging(true);
			PluginName2.LoadFromAssemblies(pluginPathsToLoad, false);
		}
	}
}
