/*
 * Turns the active HwOptions into per-link regexes that the editor can use on every keystroke, and
 * stores them in the parallel arrays LinkRegexes, LinkGroupIndexes and LinkPlugins, indexed by
 * link position. ApplyOptions rebuilds all three arrays together and then raises SettingsChanged.
 * Events from the VaManagedService drive that rebuild: AST-enabled changes, test start and end,
 * and the VaEnabled setting. The plugin side calls back into HandlePluginRequest, which
 * InstallProxy stores by reflection into a private static field of PluginUtils. Two built-in
 * plugin factories are defined here: a default one and a diagnostic marker-context one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using Microsoft.VisualStudio.Utilities;
using Microsoft.Win32;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using VaSourceLinksPluginApi;
using DradaVia.VisualAssist.Interop;


namespace DradaVia.SourceLinks
{
	//
	// === Utility classes ===
	//

	internal static class SourceLinkManager
	{
		//-------------------- Constants ---------------------------

		public const string ValueGroupName = "Value";
		public const string KeywordGroupName = "Keyword";
		/// <summary>
		/// ExtractRegexPattern matches this prefix case-insensitively, so "re=abc" and "RE=abc"
		/// both yield "abc".
		/// </summary>
		public const string RegexPrefix = "RE=";
		public const string KeywordsLabel = "&Keywords";
		public const string RegexLabel = "Re&gex";
		/// <summary>
		/// Milliseconds, because MakeRegex passes it through TimeSpan.FromMilliseconds;
		/// GetRegexTimeout uses it only while Options is null.
		/// </summary>
		public const int DefaultRegexTimeout = 100;
		public const bool DefaultDisabled = false;
		public const HwMouseAction DefaultMouseAction = HwMouseAction.DoubleClick;
		public const bool DefaultEnabled = true;

		//-------------------- Internal (assembly visible) state ---------------------------

		public static event EventHandler SettingsChanged;
		internal static void AddSettingsChanged(EventHandler handler) { SettingsChanged += handler; }
		internal static void RemoveSettingsChanged(EventHandler handler) { SettingsChanged -= handler; }

		/// <summary>
		/// These three arrays always have the same length and are replaced together by
		/// ApplyOptions; a null regex slot means the link is disabled, has no keywords, or its
		/// pattern failed to build.
		/// </summary>
		public static Regex[] LinkRegexes;
		/// <summary>
		/// Item1 is the Keyword group number and Item2 the Value group number, each -1 when that
		/// group is absent; the entry is null when the matching regex slot is null.
		/// </summary>
		public static Tuple<int, int>[] LinkGroupIndexes;
		public static SourceLinkMarker[] LinkPlugins;
		public static HwOptions Options;
		static string roaming_dir;
		/// <summary>
		/// Non-null only between the start and end of a test whose name contains "SourceLinks"; the
		/// queued actions run once when that test ends.
		/// </summary>
		internal static List<Action> PendingActions = null;
		static PluginName2 configuringPlugin;
		static bool testLogging;

		public static readonly IPluginFactory DefaultFactory = new DefaultPluginFactory();
		public static readonly IPluginFactory MarkerContextFactory = new MarkerContextPluginFactory();

		/// <summary>
		/// Mirrors VaSettings.VaEnabled and is kept current by HookVA_YieldScanEnabled; IsEnabled
		/// returns false while this is false.
		/// </summary>
		static bool _is_yield_scan_enabled = false;
		/// <summary>
		/// Holds the reflected PluginUtils._proxy field while the proxy is installed, and null
		/// otherwise, so InstallProxy and ShutdownProxy know whether there is anything to set or
		/// reset.
		/// </summary>
		static FieldInfo propPluginProxy = null;


		//-------------------- Internal (assembly visible) utility functions ---------------

		public static string ExtractRegexPattern(string text)
		{
			// Null covers both "no text" and "not a regex entry"; text that is exactly the prefix
			// yields an empty pattern, not null.
			if (string.IsNullOrEmpty(text))
				return null;

			if (text.StartsWith(RegexPrefix, StringComparison.InvariantCultureIgnoreCase))
				return text.Substring(RegexPrefix.Length);

			return null;
		}

		/// <summary>
		/// A pattern is valid only if it compiles and defines a group named Value, compared
		/// case-insensitively; each failure is reported through options when one is given, and is
		/// silent when options is null.
		/// </summary>
		public static bool IsValidRegexPattern(string pattern, HwLinkOptions options = null)
		{
			if (string.IsNullOrEmpty(pattern))
				return false;

			Regex rc = null;
			// newForTest builds a fresh, uncompiled regex with no timeout, so the check never
			// touches the compiled instances used for matching.
			try { rc = MakeRegex(pattern, true); }
			catch (Exception ex) { options?.ReportPluginError("Plugin \"{0}\" returned invalid regex pattern.", ex); }

			if (rc == null)
				return false;

			foreach (string name in rc.GetGroupNames())
			{
				if (ValueGroupName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			options?.ReportPluginError("Plugin \"{0}\" returned regex pattern without a \"Value\" capturing group.", null);
			return false;
		}

		internal static void RegisterPluginFactory(IPluginFactory factory, Guid? id = null)
		{
			// Registration is skipped while the service is missing or AST is off.
			if (!IsAstEnabled())
				return;

			PluginName2.Register(factory, id);
		}

		internal static void RegisterPluginHooks()
		{
			PluginInstance.DisposeWhere(instance => LinkPlugin.IsLinkPlugin(instance?.Instance));
			PluginName2.RemoveWhere(entry => entry.Factory is LinkPlugin, true);
		}

		private static void ClearPlugins()
		{
			PluginInstance.DisposeWhere(null);
			PluginName2.Clear2();
		}

		public static HwLinkOptions GetLinkOptions(Guid id)
		{
			return Options?.FindLinkById(id, false);
		}

		/// <summary>
		/// Does nothing when enable is false; otherwise it disposes plugins and clears the proxy,
		/// so calls from the plugin side stop reaching HandlePluginRequest until InstallProxy runs
		/// again.
		/// </summary>
		internal static void ShutdownProxy(bool enable)
		{
			if (!enable)
				return;

			ClearPlugins();

			propPluginProxy?.SetValue(null, null);
			propPluginProxy = null;
		}

		internal static void InstallProxy()
		{
			// The field is looked up only while none is cached; if the lookup finds nothing, the
			// cache stays null and the next call tries again.
			if (propPluginProxy == null)
			{
				// Set our proxy method so that the plugin assembly can call it.
				propPluginProxy = typeof(PluginUtils).GetField("_proxy", BindingFlags.Static | BindingFlags.NonPublic);
				propPluginProxy?.SetValue(null, new Func<string, object, object>(HandlePluginRequest));
			}
		}

		/// <summary>
		/// A SourceLinks test switches to AST options at start and collects undo actions in
		/// PendingActions; at its end it restores saved options if the state is Choice5 and then
		/// runs the queued actions. Any other test that starts while the state is Choice5 first
		/// gets the saved options back.
		/// </summary>
		static void Service_TestStartingEnding(object sender, TestEventArgs e)
		{
			if (e.Name.Contains("SourceLinks"))
			{
				RegisterPluginHooks();
				SolutionIdentity.ClearOverride(null);

				if (e.IsStarting)
				{
					PendingActions = new List<Action>();
					ApplyOptions(null, HwOptions.ASTOptions);
				}
				else
				{
					try
					{
						if (Options != null && Options.optionsState == ChoiceKind.Choice5)
							ApplyOptions(null, HwOptions.SavedInRegistryAndXML);
						// Finally, run the deferred actions.
						if (PendingActions != null)
							foreach (var action in PendingActions)
								action?.Invoke();
					}
					finally
					{
						// Runs in finally so PendingActions is null even if a queued action
						// throws, which stops later callers from queueing into a list that will
						// never run.
						PendingActions?.Clear();
						PendingActions = null;
					}
				}
			}
			else
			{
				if (e.IsStarting && Options != null && Options.optionsState == ChoiceKind.Choice5)
				{
					RegisterPluginHooks();
					ApplyOptions(null, HwOptions.SavedInRegistryAndXML);
				}
			}
		}

		//---

		internal static bool IsTestLogging()
		{
			return testLogging;
		}
		internal static void SetTestLogging(bool enable)
		{
			testLogging = enable;
		}

		/// <summary>
		/// Writes only when the service exists and either forceLog or test logging is on;
		/// LogTestMessage below skips the flag check.
		/// </summary>
		internal static void WriteTestLog(string str, bool forceLog = false)
		{
			var service = GetVaService();
			if (service != null)
				if (forceLog || IsTestLogging())
					service.WriteToTestLog(str);
		}

		internal static void LogTestMessage(string str)
		{
			GetVaService()?.WriteToTestLog(str);
		}

		internal static void SetExceptionLogging(bool enable = true)
		{
			if (enable)
			{
				AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
				// During a SourceLinks test the unsubscription is queued, so the handler is
				// removed automatically when that test ends.
				PendingActions?.Add(() => { AppDomain.CurrentDomain.FirstChanceException -= OnFirstChanceException; });
			}
			else
			{
				AppDomain.CurrentDomain.FirstChanceException -= OnFirstChanceException;
			}
		}
		internal static void OnFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
		{
			if (e.Exception is PluginException || e.Exception is PluginLoadException)
			{
				var exceptionLevel = "# ";
				// Each level of the inner-exception chain gets a deeper prefix: the outer message
				// is "# msg", its inner one "# > msg", the next "# > > msg".
				for (var ex = e.Exception; ex != null; ex = ex.InnerException)
				{
					WriteTestLog(exceptionLevel + ex.Message);
					exceptionLevel += "> ";
				}
			}
		}


		//-------------------- Private utility functions -------------------------

		//---

		private static Regex MakeRegex(string pattern, bool newForTest)
		{
			// Singleline lets "." match newlines, and IgnoreCase applies to keyword and custom
			// patterns alike.
			var options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			if (newForTest) // Always create a new regex object, so that Visual Assist file watchers are not modifying instance we are currently using in DoTransform
				return new Regex(pattern, options);
			else
			{
				options |= RegexOptions.Compiled;
				Regex rc = null;

				// Activator builds the regex with the configured timeout; if that throws, the
				// fallback constructor has no timeout and lets an invalid-pattern exception reach
				// the caller, who catches it and leaves the slot null.
				try { rc = Activator.CreateInstance(typeof(Regex), new object[] { pattern, options, TimeSpan.FromMilliseconds(GetRegexTimeout()) }) as Regex; }
				catch { }

				if (rc == null)
					rc = new Regex(pattern, options);

				return rc;
			}
		}

		/// <summary>
		/// A non-null ResolveRegex result is used as a custom pattern, and an empty one clears the
		/// slot; a null result switches to keyword mode, which builds the pattern from the keyword
		/// list, the suffix and the ValueType.
		/// </summary>
		private static void PluginTextTransformation(int iRegexInd, HwLinkOptions options)
		{
			var transformation = options.ResolveRegex();

			if (transformation != null)
			{
				try
				{
					if (transformation.Length == 0)
						LinkRegexes[iRegexInd] = null;
					else
						LinkRegexes[iRegexInd] = MakeRegex(transformation, false);
				}
				catch { LinkRegexes[iRegexInd] = null; }
			}
			else // Simple
			{
				var keywords = options.GetKeywordList();
				// Example: keywords "bug" and "+abc", suffix ":" and Number give
				// (?<Keyword>\bbug|\+abc)[:\s]+(?<Value>\d+).
				var suffix = options.KeywordSfx.Trim();
				if (keywords.Length != 0)
				{
					string trf = "(?<Keyword>";
					for (int i = 0; i < keywords.Length; ++i)
					{
						string keyword = keywords[i].Trim();
						if (keyword.Length > 0)
						{
							// The "|" separator goes before each non-blank keyword except the one
							// at index 0.
							if (i != 0)
								trf += "|";

							if (char.IsLetterOrDigit(keyword[0]) || keyword[0] == '_') // Only add word separator (b) if the first char is an alpha numeric (not for ## or +abc etc.)
								trf += @"\b";

							trf += Regex.Escape(keyword);
						}
					}
					trf += ")";

					// The escaped suffix characters and whitespace form one character class, so
					// any run of them may sit between keyword and value.
					trf += "[" + Regex.Escape(suffix) + @"\s]+"; // can follow keyword by white space or /*+-=: etc.

					switch (options.ValueType)
					{
						case HwLinkOptions.DataValueType.Number:
							trf += @"(?<Value>\d+)";
							break;
						case HwLinkOptions.DataValueType.String:
							// The value may be double-quoted, single-quoted or a run of non-space
							// characters; the quotes stay outside the Value capture, and all three
							// Value groups share one group number.
							trf += @"((""(?<Value>[^""]*)"")|('(?<Value>[^']*)')|(?<Value>\S+))";
							break;
						default:
							// Any other value type leaves an empty pattern.
							trf = string.Empty;
							break;
					}

					// With an empty keyword list nothing is assigned, so the slot keeps the null
					// from the freshly allocated array.
					try { LinkRegexes[iRegexInd] = MakeRegex(trf, false); }
					catch { LinkRegexes[iRegexInd] = null; }
				}
			}
		}
		/// <summary>
		/// GetGroupNames and GetGroupNumbers return matching orders, so index i pairs a name with
		/// its number. Example: the marker pattern has groups 0, Keyword and Value, numbered 0, 1
		/// and 2, which gives (1, 2).
		/// </summary>
		private static Tuple<int, int> GetGroups(Regex rc)
		{
			if (rc == null)
				return null;

			var numbers = rc.GetGroupNumbers();
			var names = rc.GetGroupNames();

			int kwdNumber = -1;
			int valNumber = -1;

			for (int i = 0; i < numbers.Length; ++i)
			{
				var nm = names[i];
				if (string.Compare(nm, KeywordGroupName, true) == 0)
				{
					kwdNumber = numbers[i];
				}
				else if (string.Compare(nm, ValueGroupName, true) == 0)
				{
					valNumber = numbers[i];
				}

				if (kwdNumber != -1 && valNumber != -1)
					break;
			}

			return new Tuple<int, int>(kwdNumber, valNumber);
		}

		//---

		static bool IsOptionsPageOpen()
		{
			// If the user has the Options Page open don't reload the generator plugins
			// They would get disposed but the Options Page would still use them
			return HwOptionsPage.IsOpen;
		}

		/// <summary>
		/// Falls back to the registry and XML options once the solution's link settings no longer
		/// exist.
		/// </summary>
		public static void ReloadInvalidSolutionOptions()
		{
			if (Options != null)
				if (!Options.SolutionLinkSettings.Exists())
					ApplyOptions(null, HwOptions.SavedInRegistryAndXML);
		}
		public static void ApplyOptions(object sender, HwOptions vaOptions)
		{
			if (IsOptionsPageOpen())
				return;

			// Skipped entirely while the options page is open, so Options and the arrays keep
			// their previous values until a later call.
			Options = vaOptions;

			// These members are used on every keystroke, so we want them pre-parsed into Regex instances to make things speedy
			LinkRegexes = new Regex[Options.ValidLinksCount];
			LinkGroupIndexes = new Tuple<int, int>[Options.ValidLinksCount];
			LinkPlugins = new SourceLinkMarker[Options.ValidLinksCount];
			for (int i = 0; i < LinkRegexes.Length; ++i)
			{
				var options = Options.GetLinkAt(i, true);
				// An early return leaves the later slots null and does not raise SettingsChanged.
				if (options == null)
					return;

				if (options.Enabled)
					PluginTextTransformation(i, options);
				else
					LinkRegexes[i] = null;

				LinkGroupIndexes[i] = GetGroups(LinkRegexes[i]);
				LinkPlugins[i] = new SourceLinkMarker();
			}

			if (SettingsChanged != null)
				SettingsChanged(sender, EventArgs.Empty);
		}

		//--

		public static bool IsEnabled()
		{
			// All three must hold: options loaded, links enabled in options, and VaEnabled set.
			return Options != null && Options.Enabled && _is_yield_scan_enabled;
		}

		public static HwMouseAction GetMouseAction()
		{
			// Falls back to DefaultMouseAction when Options is null.
			HwMouseAction? action = Options?.MouseAction;
			return action.GetValueOrDefault(DefaultMouseAction);
		}

		public static string GetOpenLinkMouseActionName()
		{
			return SourceLinkUtil.DescribeMouseAction(GetMouseAction());
		}

		public static bool IsPlainTextEnabled()
		{
			return Options != null && Options.EnableInPlainText;
		}

		/// <summary>
		/// Only the type names "text" and "plaintext" match, in any case; contentType must not be
		/// null.
		/// </summary>
		internal static bool IsPlainTextContentType(IContentType contentType)
		{
			string typeName = contentType.TypeName;
			typeName = typeName.ToLower();
			if (typeName == "text" || typeName == "plaintext")
				return true;

			return false;
		}

		internal static PluginName2 GetConfiguringPlugin()
		{
			return configuringPlugin;
		}
		internal static void SetConfiguringPlugin(PluginName2 plugin)
		{
			configuringPlugin = plugin;
		}

		internal static VaManagedService GetVaService()
		{
			return VaManagedService.Get();
		}
		internal static VaSettings GetVaSettings()
		{
			return GetVaService().Settings;
		}

		internal static bool IsAstEnabled()
		{
			var service = GetVaService();
			return service != null && service.IsAstEnabled();
		}

		/// <summary>
		/// Raises SettingsChanged only when VaEnabled actually changes, with the settings object as
		/// sender.
		/// </summary>
		static void HookVA_YieldScanEnabled(object sender, EventArgs e)
		{
			if (GetVaSettings() != null)
				if (GetVaSettings().VaEnabled != _is_yield_scan_enabled)
				{
					_is_yield_scan_enabled = GetVaSettings().VaEnabled;
					if (SettingsChanged != null)
						SettingsChanged(GetVaSettings(), EventArgs.Empty);
				}
		}
		internal static void SubscribeVaSettings()
		{
			// The current value is captured before subscribing, and the AST handler runs at once
			// if AST is already on, so the state is correct without waiting for a change event.
			_is_yield_scan_enabled = GetVaSettings().VaEnabled;
			GetVaSettings().OnSettingsChanged += new EventHandler<EventArgs>(HookVA_YieldScanEnabled);
			GetVaService().IsAstEnabledChanged += new EventHandler(Service_IsAstEnabledChanged);

			if (IsAstEnabled())
				Service_IsAstEnabledChanged(GetVaService(), EventArgs.Empty);
		}

		/// <summary>
		/// Reregisters hooks, reloads either the AST or the saved options, registers the invoker
		/// for the current mode, and subscribes to test events only while AST is enabled.
		/// </summary>
		private static void Service_IsAstEnabledChanged(object sender, EventArgs e)
		{
			RegisterPluginHooks();
			ApplyOptions(null, IsAstEnabled() ? HwOptions.ASTOptions : HwOptions.SavedInRegistryAndXML);
			GetVaService().RegisterInvoker("SourceLinksAST", SourceLinksInvoker.GetInstance(IsAstEnabled()));

			//---

			if (IsAstEnabled())
				GetVaService().TestStartingEnding += Service_TestStartingEnding;
			else
				GetVaService().TestStartingEnding -= Service_TestStartingEnding;
		}

		//---

		internal static string GetRoamingDataDir()
		{
			// The result is computed once and cached. The root comes from UserRoamingDataDir, then
			// UserDataDir, then AppData\VisualAssist, and "SourceLinks" is appended; a root of
			// D:\Roam gives D:\Roam\SourceLinks.
			if (roaming_dir == null)
			{
				string rootPath = "";

				// Use the UserRoamingDataDir setting if available
				// For normal VA this is HKCU\Software\TelvoVan\UserRoamingDataDir
				string roaming_dir_val = Registry.GetValue("HKEY_CURRENT_USER\\Software\\TelvoVan", "UserRoamingDataDir", "") as string;
				// Registry.GetValue returns null for a missing key and "" for a missing value, and
				// "as string" turns a non-string value into null, so each of these cases falls
				// through to the next source.
				if (!string.IsNullOrEmpty(roaming_dir_val))
				{
					rootPath = roaming_dir_val;
				}
				else
				{
					// Use the UserDataDir setting if available
					// For VA portable this will be HKCU\Software\TelvoVan\UserDataDir
					roaming_dir_val = Registry.GetValue("HKEY_CURRENT_USER\\Software\\TelvoVan", "UserDataDir", "") as string;
					if (!string.IsNullOrEmpty(roaming_dir_val))
					{
						rootPath = roaming_dir_val;
					}
					else
					{
						// Else use the default Visual Assist directory
						rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VisualAssist");
					}
				}
				roaming_dir = Path.Combine(rootPath, "SourceLinks");
			}
			return roaming_dir;
		}

		//---

		internal static int GetRegexTimeout()
		{
			return Options != null ? Options.RegexTimeout : DefaultRegexTimeout;
		}

		#region ASTService
		/// <summary>
		/// Dispatches a command string from the plugin side; unknown commands return null, and
		/// ShowAction defaults to true while no options are loaded.
		/// </summary>
		internal static object HandlePluginRequest(string cmd, object args)
		{
			switch (cmd)
			{
				case "OpenLinkMouseAction":		return GetOpenLinkMouseActionName();
				case "ShowAction":						return Options != null ? Options.ShowAction : true;
				case "ConfiguringPlugin":			return GetConfiguringPlugin()?.Name;
				case "SolutionPluginSettingsDir":
					// args must be a two-element bool array: element 0 requests SetCustom with
					// element 1, and element 1 then picks the custom or the default directory. For
					// example {true, false} calls SetCustom(false) and returns the default
					// directory.
					var b = args as bool[];
					if (b != null && b.Length == 2)
					{
						if (b[0])
						{
							Options?.SolutionLinkSettings?.SetCustom(b[1]);
						}

						if (!b[1])
							return Options?.SolutionLinkSettings?.GetSolutionDir_Default();
						else
							return Options?.SolutionLinkSettings?.GetCustomDir();
					}
					return null;
				case "RoamingDir":						return GetRoamingDataDir();
				// Returns a bool for a Guid argument and null for anything else.
				case "LinkRemoved":						if (args is Guid g1) { return Options.FindRemovedLink(g1) != null; } return null;
				// Returns the link's Scope as text, or null when the argument is not a Guid or no
				// link has that id.
				case "LinkScope":							if (args is Guid g2) { var opt = Options.FindLinkById(g2, true); if (opt != null) { return opt.Scope.ToString(); } } return null;
			}
			return null;
		}
		#endregion

		//-------------------------------------

		[Guid("26AD19F0-5A96-455A-BFAC-BE00C6C8EF88")]
		internal class DefaultPluginFactory : IPluginFactory, IDisposable
		{
			public string Name => @"Default";

			/// <summary>
			/// Every link id gets a new DefaultPlugin; the id is ignored.
			/// </summary>
			public IPlugin CreatePlugin(Guid linkId) => new DefaultPlugin();

			#pragma warning disable CA1063
			public void Dispose() { }
			#pragma warning restore CA1063

			[Guid("83F21575-34AC-4594-8244-C5F462986431")]
			internal class DefaultPlugin : IPlugin, IDisposable
			{
				public PluginFlags Flags => PluginFlags.None;

				public void Execute(MarkerContext ctx) { }

				public string GetRegex() => string.Empty;

				/// <summary>
				/// A Url takes precedence over an Exe; the action hint is added only when
				/// ShowAction is true, and an empty string is returned when neither Url nor Exe is
				/// set.
				/// </summary>
				public string GetTooltip(MarkerContext ctx)
				{
					var sb = new StringBuilder();
					if (!string.IsNullOrEmpty(ctx.Url))
					{
						sb.Append(ctx.Url);
						if (PluginUtils.ShowAction)
							sb.Append("<br/>" + GetOpenLinkMouseActionName() + " to navigate to link");
					}
					else if (!string.IsNullOrEmpty(ctx.Exe))
					{
						sb.Append(ctx.Exe);
						if (!string.IsNullOrEmpty(ctx.ExeArgs))
							sb.Append(" " + ctx.ExeArgs);

						if (PluginUtils.ShowAction)
							sb.Append("<br/>" + GetOpenLinkMouseActionName() + " to execute");
					}

					if (sb.Length == 0)
						return string.Empty;

					return PluginUtils.WrapMarkupInXAML(sb.ToString());
				}
				public string GetUrl(MarkerContext ctx)
				{
					return string.Empty;
				}
				public void Configure() { }

				public void Dispose() { }

				public void ContextExecute(MarkerContext ctx) { }
			}
		}

		//-------------------------------------

		[Guid("CBF59B26-D6D4-4142-A82E-0DFC746B5CA2")]
		private class MarkerContextPluginFactory : IPluginFactory, IDisposable
		{
			public string Name => "MarkerContextPlugin";

			/// <summary>
			/// Every link id gets a new MarkerContextPlugin; the id is ignored.
			/// </summary>
			public IPlugin CreatePlugin(Guid linkId) => new MarkerContextPlugin();

			#pragma warning disable CA1063
			public void Dispose() { }
			#pragma warning restore CA1063

			//-----------------------------------
			private class MarkerContextPlugin : IPlugin, IDisposable
			{
				/// <summary>
				/// Both override flags are set, so this plugin supplies the Execute and
				/// ContextExecute behaviour.
				/// </summary>
				public PluginFlags Flags { get => PluginFlags.OverrideExecute | PluginFlags.OverrideContextExecute; }

				public void Execute(MarkerContext ctx)
				{
					/* noop */
				}

				public string GetRegex()
				{
					// Matches text such as "marker: abc" or "marker=abc", capturing "marker" as
					// Keyword and "abc" as Value.
					return @"(?<Keyword>marker)\s*[:=]\s*(?<Value>\S+)";
				}

				public string GetTooltip(MarkerContext ctx)
				{
					var str = ctx.ToString();
					var industry = System.Text.RegularExpressions.Regex.Replace(str, " ^ ([^:]+[:] )(.+)", delegate (System.Text.RegularExpressions.Match match)
					{
						// The callback passes the value part of SolutionName, ProjectName and
						// FileName lines through ToRelativeDisplayPath, and returns any other
						// match unchanged.
						string value = match.Groups[1].Value;
						string value2 = match.Groups[2].Value;
						if (value.Contains("SolutionName:"))
						{
							return value + SourceLinkUtil.ToRelativeDisplayPath(value2, 0);
						}
						if (value.Contains("ProjectName:"))
						{
							return value + SourceLinkUtil.ToRelativeDisplayPath(value2, 0);
						}
						if (value.Contains("FileName:"))
						{
							return value + SourceLinkUtil.ToRelativeDisplayPath(value2, 0);
						}
						return match.Value;
					}, System.Text.RegularExpressions.RegexOptions.Multiline);
					// Bolds each line's label up to its first colon, and the next step turns
					// newlines into <br/>; "Url: x" becomes "<b>Url:</b> x".
					industry = System.Text.RegularExpressions.Regex.Replace(industry, "^[^:]+[:]", "<b>$&</b>", System.Text.RegularExpressions.RegexOptions.Multiline);
					industry = System.Text.RegularExpressions.Regex.Replace(industry, "\r\n|\r|\n", "<br/>");

					object namedProperty = ctx.GetNamedProperty("IS_MOUSE_EVENT");
					// The mouse-event line is appended only when the context provides that
					// property.
					if (!(namedProperty is null))
						industry += "<br/><b>IsMouseEvent:</b> " + namedProperty.ToString();

					return PluginUtils.WrapMarkupInXAML(industry);
				}

				public string GetUrl(MarkerContext ctx)
				{
					return string.Empty;
				}

				public void Configure() { }

				public void Dispose()
				{
					AppDomain.CurrentDomain.FirstChanceException -= CurrentDomain_FirstChanceException;
				}
				void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
				{
					if (e.Exception is PluginException pluginException)
					{
						var plugin = pluginException.Plugin;
					}
				}

				public void ContextExecute(MarkerContext ctx)
				{
					var mnu = new ContextMenu();
					// Fills the menu with fifteen placeholder items.
					for (int i = 0; i < 15; i++)
						mnu.Items.Add(new MenuItem { Header = string.Format("Menu item {0}", i + 1) });

					var is_mouse = ctx.GetNamedProperty("IS_MOUSE_EVENT"); // Can check kind of event
					// For keyboard invocation the menu is placed below the caret, read from
					// CARET_BOUNDS_SCREEN as {x1, y1, x2, y2}; for mouse events, or when the
					// property is missing, the ContextMenu keeps its default placement at the
					// mouse.
					if (is_mouse != null && !(bool)is_mouse)
					{
						// Display context menu just below the caret
						var rect = ctx.GetNamedProperty("CARET_BOUNDS_SCREEN");
						if (rect is double[] box && box.Length == 4)
						{
							mnu.PlacementRectangle = new Rect(new System.Windows.Point(box[0], box[1]), new System.Windows.Point(box[2], box[3]));
							mnu.Placement = PlacementMode.Bottom;
						}
					}

					mnu.IsOpen = true;
				}
			}
		}
	}
}
