/*
 * Drives a LinkPlugin through its factory and plugin entry points, logging a heading before each
 * call. While the test runs, plugin log output goes to the test log. A first-chance handler prints
 * each PluginException or PluginLoadException, with its inner chain, at the moment it is raised.
 * Changing the factory kind between calls decides which stage fails.
 */
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
	using System;
    using System.ComponentModel;

    [Category("PluginExceptions")]
	[DisplayName("Plugin Exceptions")]
	class PluginExceptionTest : SourceLinksInvoker.TestBase
	{
		public override void Run()
		{
			// The using block ends the log redirection only after the finally below has
			// unsubscribed the handler and re-registered the hooks.
			using (LinkPlugin.RedirectLog(OnLog))
			{
				EventHandler<FirstChanceExceptionEventArgs> p = HandleFirstChanceException;
				try
				{
					AppDomain.CurrentDomain.FirstChanceException += p;

					Guid id = Guid.NewGuid();
					LinkPlugin.FactoryKind r = LinkPlugin.FactoryKind.Default;

                    String pluginNameAST = "PluginName AST";

					LinkPlugin s = new LinkPlugin(pluginNameAST, 0, r);
					SourceLinkManager.RegisterPluginFactory(s, null);

					HwLinkOptions u =
						new HwLinkOptions(id, int.MaxValue)
							{
								PluginName = PluginName2.FromFactory(s)
							};

					LogLine("\r\n\r\n**** Factory ****", true);
					s.SetFactoryKind(LinkPlugin.FactoryKind.ThrowInFactory);
					LogLine("\r\n* GetFactoryName:", true);
					PluginInstance.GetFactoryName(s, true);
					s.SetFactoryKind(
						(LinkPlugin.FactoryKind) 65534u); // inbetween stages
					LogLine("\r\n* CreateFactoryPlugin:", true);
					PluginInstance.CreatePluginSafe(s, id, true);
					LogLine("\r\n* ValidateType: NotExistingNS.NotExistingType:", true);
					PluginValidator.ValidateTypeName("NotExistingNS.NotExistingType");
					LogLine("\r\n* ValidateType (test factory ctor):", true);
					PluginValidator.ValidateTypeName(typeof (LinkPlugin).FullName);
					LogLine("\r\n\r\n**** Plugin ****", true);
					s.SetFactoryKind(LinkPlugin.FactoryKind.ThrowInPlugin);
					LogLine("\r\n* ctor:", true);
					// Reading u.Plugin is the step logged as ctor, and it runs after the kind is
					// set to ThrowInPlugin.
					IPlugin v = u.Plugin;
					s.SetFactoryKind(
						(LinkPlugin.FactoryKind) 0xFF400000u); // inbetween stages
					LogLine("\r\n* GetPluginFlags:", true);
					u.GetPluginFlags();
					LogLine("\r\n* GetPluginRegex:", true);
					u.GetPluginRegex();
					LogLine("\r\n* GetPluginToolTip:", true);
					u.GetPluginTooltip(null);
					LogLine("\r\n* GetPluginUrl:", true);
					u.GetPluginUrl(null);
					LogLine("\r\n* PluginExecute:", true);
					u.ExecutePlugin(null);
					LogLine("\r\n* PluginConfigure:", true);
					u.ConfigurePlugin();
				}
				catch (Exception e)
				{
					// An exception that escapes here ends the sequence at that step, and only its
					// top-level message is logged. Plugin exception chains are printed separately
					// by the first-chance handler as they are thrown.
					LogLine(e.Message, true);
				}
				finally
				{
					AppDomain.CurrentDomain.FirstChanceException -= p;
					SourceLinkManager.RegisterPluginHooks();
				}
			}
		}

		private void OnLog(string s)
		{
			LogLine(s, true);
		}

		private void HandleFirstChanceException(object sender, FirstChanceExceptionEventArgs args)
		{
			if (args.Exception is PluginException || args.Exception is PluginLoadException)
			{
				string s = "# ";
				// Walks the inner-exception chain, adding "> " per level: an outer exception with
				// one inner logs "# outer" then "# > inner".
				for (Exception e = args.Exception; e != null; e = e.InnerException)
				{
					LogLine(s + e.Message, true);
					s += "> ";
				}
			}
		}
	}
}
