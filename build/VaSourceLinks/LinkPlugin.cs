// The fault-injecting plugin factory of the AST tests (006 SourceLinksInvoker, Plugins/, experiments/), missing from
// the tree (019 calls it TestFactory). Each FactoryKind bit makes one factory or plugin member throw.
using System;
using System.Runtime.InteropServices;

// The test/API namespace that five 006 files name in `using VaSourceLinksPluginApi;`.
namespace VaSourceLinksPluginApi
{
}

namespace DradaVia.SourceLinks
{
	[Guid("6B1E3F52-2C1D-4E07-9A57-3D8F0C2B9E41")]
	internal class LinkPlugin : IPluginFactory, IPlugin
	{
		[Flags]
		internal enum FactoryKind : uint
		{
			Default = 0, Background = 1,
			ThrowInName = 1 << 1, ThrowInCreate = 1 << 2, ThrowInFactory = 0xFFFE,
			ThrowInCtor = 1 << 16, ThrowInFlags = 1 << 22, ThrowInRegex = 1 << 24, ThrowInTooltip = 1 << 25, ThrowInUrl = 1 << 26,
			ThrowInExecute = 1 << 27, ThrowInConfigure = 1 << 28, ThrowInContextExecute = 1 << 29, ThrowInDispose = 1 << 30,
			ThrowInPlugin = 0xFFFF0000
		}

		static Action<string> log;
		static bool quiet;
		readonly string name;
		readonly PluginFlags flags;
		FactoryKind kind;
		internal Func<MarkerContext, string> fn;

		public LinkPlugin() : this("LinkPlugin", PluginFlags.None, FactoryKind.Default) { }

		internal LinkPlugin(string name, PluginFlags flags, FactoryKind kind)
		{
			this.name = name;
			this.flags = flags;
			this.kind = kind;
			Trace("ctor");
		}

		LinkPlugin(LinkPlugin factory) : this(factory.name, factory.flags, factory.kind)
		{
			fn = factory.fn;
			Check(FactoryKind.ThrowInCtor, "ctor");
		}

		internal static bool IsLinkPlugin(object obj) => obj is LinkPlugin;

		internal void SetFactoryKind(FactoryKind value) => kind = value;

		/// <summary>Sends the test factory's trace to <paramref name="sink"/> until disposed.</summary>
		internal static IDisposable RedirectLog(Action<string> sink)
		{
			var old = log;
			log = sink;
			return new Scope(() => log = old);
		}

		/// <summary>Scope: <paramref name="silent"/> mutes the trace; <paramref name="testLogging"/> sets the manager's test logging.</summary>
		internal static IDisposable fu(bool silent, bool? testLogging)
		{
			bool oldQuiet = quiet, oldLogging = SourceLinkManager.IsTestLogging();
			quiet = silent;
			if (testLogging.HasValue) SourceLinkManager.SetTestLogging(testLogging.Value);
			return new Scope(() => { quiet = oldQuiet; SourceLinkManager.SetTestLogging(oldLogging); });
		}

		/// <summary>Makes a marker context dump comparable between machines.</summary>
		internal static string f(string text) => SourceLinkUtil.MaskGuids(text ?? string.Empty);

		void Trace(string member)
		{
			if (!quiet) log?.Invoke(string.Format("{0}: {1}", name, member));
		}

		void Check(FactoryKind bit, string member)
		{
			Trace(member);
			if ((kind & bit) != 0)
				throw new InvalidOperationException(string.Format("{0}: test exception in {1}", name, member));
		}

		public string Name { get { Check(FactoryKind.ThrowInName, "Name"); return name; } }

		public IPlugin CreatePlugin(Guid linkId)
		{
			Check(FactoryKind.ThrowInCreate, "CreatePlugin");
			return new LinkPlugin(this);
		}

		public PluginFlags Flags { get { Check(FactoryKind.ThrowInFlags, "Flags"); return flags; } }

		public string GetRegex()
		{
			Check(FactoryKind.ThrowInRegex, "GetRegex");
			return @"(?<Keyword>" + System.Text.RegularExpressions.Regex.Escape(name) + @")[:=\s]+(?<Value>\w+)";
		}

		public string GetTooltip(MarkerContext ctx)
		{
			Check(FactoryKind.ThrowInTooltip, "GetTooltip");
			return fn != null ? fn(ctx) : PluginUtils.WrapTextInXAML(ctx?.ToString());
		}

		public string GetUrl(MarkerContext ctx)
		{
			Check(FactoryKind.ThrowInUrl, "GetUrl");
			return ctx?.Url;
		}

		public void Execute(MarkerContext ctx) => Check(FactoryKind.ThrowInExecute, "Execute");

		public void ContextExecute(MarkerContext ctx) => Check(FactoryKind.ThrowInContextExecute, "ContextExecute");

		public void Configure() => Check(FactoryKind.ThrowInConfigure, "Configure");

		public void Dispose() => Check(FactoryKind.ThrowInDispose, "Dispose");

		sealed class Scope : IDisposable
		{
			Action end;
			public Scope(Action end) { this.end = end; }
			public void Dispose() { end?.Invoke(); end = null; }
		}
	}
}
