/*
 * Registers the plugin factories, then passes one plugin file path twice to LoadFromAssemblies
 * with error reporting off, so the same factory types and their GUIDs can reach the duplicate-GUID
 * check in one call.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
	[Category("EqualFactoryGUID")]
	[DisplayName("Equal Factory GUID")]
	class EqualFactoryGuidTest : SourceLinksInvoker.TestCase
	{
		public override void Run()
		{
			string pluginsDir = LinkUtilities.SourceLinksFolder;

			string[] pluginFiles = new string[]
			{
				Path.Combine(pluginsDir, "FogbugzPlugin.slp"),
				Path.Combine(pluginsDir, "FogbugzPlugin.slp"), 
			};

			OptionsManager.RegisterPluginFactories(true);
			// The returned list is ignored; the test checks no result.
			PluginName2.LoadFromAssemblies(pluginFiles, false);
		}
	}
}
