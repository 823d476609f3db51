/*
 * Defines the contract between a link host and its plugins, plus helpers that plugins call to
 * build XAML tooltip text and to keep per-plugin settings in small XML files. Host-dependent
 * values such as the roaming directory, link scope, removal state and solution settings directory
 * are fetched by passing a key string through a static proxy delegate. These getters yield null,
 * false or a fixed default when the proxy is absent or answers with another type.
 * PluginUtils.GetSettingsStore validates the plugin type and builds a PluginSettingsStore, which
 * loads its file on construction and tracks edits with a dirty flag. The store writes the file
 * back, or deletes it, only when disposed, using the same PluginUtils path helpers that the delete
 * methods use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;


#pragma warning disable IDE0079 // Remove unnecessary suppression

namespace DradaVia.SourceLinks
{
	/// <summary>
	/// CreatePlugin is declared to return either a plugin for the given link id or null.
	/// </summary>
	[Guid("3DE78840-7537-458B-BD90-FCEE8C35164E")]
	public interface IPluginFactory : IDisposable
	{
		string Name { get; }
		IPlugin? CreatePlugin(Guid linkId);
	}

	[Guid("33EC565D-24F4-4C25-9052-575A254FAC83")]
	public interface IPlugin : IDisposable
	{
		PluginFlags Flags { get; }
		string? GetTooltip(MarkerContext ctx);
		string? GetUrl(MarkerContext ctx);
		void Execute(MarkerContext ctx);
		void ContextExecute(MarkerContext ctx);
		string? GetRegex();
		void Configure();
	}

	/// <summary>
	/// Each member is a single bit, so flags combine with |; for example OverrideUrl | Configurable
	/// is 2 | 4 = 6.
	/// </summary>
	[Flags]
	public enum PluginFlags
	{
		None = 0,
		OverrideExecute = 1 << 0,
		OverrideUrl = 1 << 1,
		Configurable = 1 << 2,
		DisableQuickInfoMerging = 1 << 3,
		DisableTooltipTheming = 1 << 4,
		GetTooltipInUIThread = 1 << 5,
		OverrideRegex = 1 << 6,
		OverrideContextExecute = 1 << 7
	}

	/// <summary>
	/// Settings are plain string pairs; the two extra getters take a fallback value, and the typed
	/// one also converts the stored string.
	/// </summary>
	public interface IPluginSettingsStore : IDictionary<string, string>, IDisposable
	{
		string? GetValueOrDefault(string key, string? defaultValue);
		T? GetValueOrDefaultAs<T>(string key, T? defaultValue) where T : IConvertible;
	}

	public class MarkerContext
	{
		/// <summary>
		/// Keys accepted by GetNamedProperty; their values come from the proxy delegate, not from
		/// fields of this class.
		/// </summary>
		public static class NamedProperties
		{
			public const string IsMouseEvent = "IS_MOUSE_EVENT";
			public const string EventArgs = "EVENT_ARGS";
			public const string MarkerBounds = "MARKER_BOUNDS";
			public const string MarkerBoundsScreen = "MARKER_BOUNDS_SCREEN";
			public const string CaretBounds = "CARET_BOUNDS";
			public const string CaretBoundsScreen = "CARET_BOUNDS_SCREEN";
			public const string ViewportBounds = "VIEWPORT_BOUNDS";
			public const string ViewportBoundsScreen = "VIEWPORT_BOUNDS_SCREEN";
		}

		/// <summary>
		/// Callback that resolves named properties and receives the name together with this
		/// context; when it is null, every named property reads as null.
		/// </summary>
		private readonly Func<string, object?, object?>? _proxy;
		public string? MarkerText;
		public string? KeywordText;
		public string? ValueText;
		public string? LineText;
		public string? SolutionName;
		public string? ProjectName;
		public string? FileName;
		public int Line;
		public int Column;
		public string? Url;
		public string? Exe;
		public string? ExeArgs;

		private MarkerContext(Func<string, object?, object?>? proxy)
		{
			_proxy = proxy;
		}

		public object? GetNamedProperty(string name)
		{
			return _proxy?.Invoke(name, this);
		}

		/// <summary>
		/// Url and Exe are exclusive in the output: a non-empty Url hides Exe and ExeArgs, and
		/// ExeArgs prints only alongside a non-empty Exe.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb_sl = new StringBuilder();

			sb_sl.AppendLine($"SolutionName: {SolutionName}");
			sb_sl.AppendLine($"ProjectName: {ProjectName}");
			sb_sl.AppendLine($"FileName: {FileName}");
			sb_sl.AppendLine($"Line: {Line}");
			sb_sl.AppendLine($"Column: {Column}");
			sb_sl.AppendLine($"LineText: '{LineText}'");
			sb_sl.AppendLine($"MarkerText: '{MarkerText}'");
			sb_sl.AppendLine($"KeywordText: '{KeywordText}'");
			sb_sl.AppendLine($"ValueText: '{ValueText}'");
			if (!string.IsNullOrEmpty(Url))
			{
				sb_sl.AppendLine($"Url: '{Url}'");
			}
			else if (!string.IsNullOrEmpty(Exe))
			{
				sb_sl.AppendLine($"Exe: '{Exe}'");

				if (!string.IsNullOrEmpty(ExeArgs))
				{
					sb_sl.AppendLine($"ExeArgs: '{ExeArgs}'");
				}
			}

			// TrimEnd drops the newline left by the last AppendLine.
			return sb_sl.ToString().TrimEnd();
		}
	}

	public static class PluginUtils
	{
		private static string? SourceLinksRoamingDir
		{
			get { return _proxy?.Invoke("RoamingDir", null) as string; }
		}

		internal static string? ConfiguringPlugin
		{
			get { return _proxy?.Invoke("ConfiguringPlugin", null) as string; }
		}

		internal static bool IsGlobalLink(Guid linkId)
		{
			// A null proxy or a non-string answer makes both scope checks return false.
			return "PrivateUser".Equals(_proxy?.Invoke("LinkScope", linkId) as string);
		}

		internal static bool IsSolutionLink(Guid linkId)
		{
			return "SolutionShared".Equals(_proxy?.Invoke("LinkScope", linkId) as string);
		}

		internal static bool IsLinkRemoved(Guid linkId)
		{
			// The pattern match yields false when the proxy is missing or answers with anything
			// but a bool.
			if (_proxy?.Invoke("LinkRemoved", linkId) is bool removed)
			{
				return removed;
			}
			return false;
		}

		internal static string? GetSolutionPluginSettingsDir(bool create, bool user)
		{
			// Both flags travel to the proxy boxed in one bool array; Save passes create as true
			// just before it writes a file.
			return _proxy?.Invoke("SolutionPluginSettingsDir", new[] { create, user }) as string;
		}

		internal static string? PathForSolutionLink(Guid linkId, bool user)
		{
			// Passes create as false, so this only builds a path, and it returns null when the
			// host gives no directory.
			var settingsDirSL = GetSolutionPluginSettingsDir(false, user);
			if (!string.IsNullOrEmpty(settingsDirSL))
			{
				return Path.Combine(settingsDirSL!, $"{linkId}");
			}
			return null;
		}

		internal static string? PathForGlobalLink(System.Guid linkId)
		{
			return Path.Combine(SourceLinksRoamingDir!, $"{linkId}");
		}

		/// <summary>
		/// Order matters: Load takes the first existing file, so for solution links the user=true
		/// path is tried before the user=false path; any other scope gets the single roaming path.
		/// </summary>
		internal static string? [] PathsForLink(Guid linkId)
		{
			if (!IsSolutionLink(linkId))
			{
				return new string? [] { PathForGlobalLink(linkId) };
			}
			return new string? [] { PathForSolutionLink(linkId, true), PathForSolutionLink(linkId, false) };
		}

		internal static string FileExt
		{
			get { return ".xml"; }
		}

		private static readonly Func<string, object?, object?>? _proxy;

		/// <summary>
		/// Returns true only when a file existed and was deleted; a missing file or any I/O error
		/// gives false, which callers use to skip pruning the directory.
		/// </summary>
		internal static bool DeleteFile(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// With only_empty, the method returns at the first entry found, so a directory holding
		/// anything survives; otherwise the whole tree is removed. Files are first set to Normal
		/// because a recursive delete fails on read-only files, and every error is swallowed.
		/// </summary>
		internal static void DeleteDirectory(string path, bool only_empty = false)
		{
			try
			{
				if (only_empty)
				{
					foreach (var _ in Directory.EnumerateFileSystemEntries(path))
					{
						return;
					}
				}

				MakeFilesNormal(path);

				new DirectoryInfo(path)
				{
					Attributes = FileAttributes.Normal
				}.Delete(true);
			}
			catch { }

			// Recurses depth-first through subdirectories, clearing attributes on each file before
			// the delete runs.
			void MakeFilesNormal(string targetDirectory)
			{
				foreach (string filePath in Directory.GetFiles(targetDirectory))
				{
					File.SetAttributes(filePath, FileAttributes.Normal);
				}

				foreach (string subDirectoryPath in Directory.GetDirectories(targetDirectory))
				{
					MakeFilesNormal(subDirectoryPath);
				}
			}
		}

		/// <summary>
		/// Text mode uses XmlWriter.WriteString in fragment mode, which escapes &amp;, &lt; and
		/// &gt; but not quotes, and NewLineHandling.None leaves line breaks as they are for
		/// WrapTextInXAML to replace. Attribute mode uses SecurityElement.Escape, which also
		/// escapes both quote characters. Null input becomes an empty string.
		/// </summary>
		public static string EncodeXML(string? input, bool attributeValue = false)
		{
			if (input == null) {
				input = string.Empty;
			}
			if (attributeValue)
			{
				return SecurityElement.Escape(input);
			}

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			settings.NewLineHandling = NewLineHandling.None;
			settings.ConformanceLevel = ConformanceLevel.Fragment;

			StringBuilder sb = new StringBuilder(input.Length);
			using (XmlWriter writer = XmlWriter.Create(sb, settings))
			{
				writer.WriteString(input);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Parses the input as XML under a wrapping TextBlock root, renames HTML-like tags to WPF
		/// inline elements, moves the tree into the XAML presentation namespace and serialises it.
		/// Any parse or write failure returns null, so malformed markup such as an unclosed
		/// &lt;b&gt; yields null rather than partial XAML.
		/// </summary>
		public static string? WrapMarkupInXAML(string? input)
		{
			if (input == null) {
				input = string.Empty;
			}

			XDocument? result = null;
			try
			{
				result = XDocument.Parse(
					"<TextBlock TextWrapping='Wrap'>" + input + "</TextBlock>"
					, LoadOptions.PreserveWhitespace
					);
			}
			catch
			{
			}

			if (result != null)
			{
				try
				{
					// Renames only when the local name differs, and keeps the element's existing
					// namespace.
					var ReplaceElement = new Action<XElement, string?>((XElement elm, string? new_name) => {
						if ((new_name != null) && (!new_name.Equals(elm.Name.LocalName)))
						{
							elm.Name = elm.Name.Namespace + new_name;
						}
					});

					// Writes the attribute only when it is missing or holds a different value.
					var SetAttribute = new Action<XElement, XName, string>((XElement elm, XName name, string value) => {
						XAttribute? attr = elm.Attribute(name);
						if ((attr == null) || (!object.Equals(attr.Value, value)))
						{
							if (attr != null) {
								attr.Value = value;
							} else {
								elm.SetAttributeValue(name, value);
							}
						}
					});

					// Tag matching ignores case through ToUpper; tags not listed here pass through
					// with their names unchanged.
					foreach (var e in result.Descendants())
					{
						switch (e.Name.LocalName.ToUpper())
						{
							case "H1":
							case "H2":
							case "H3":
							case "H4":
							case "H5":
							case "H6":
								{
									// The index comes from the heading digit: for H3, '3' - '1' =
									// 2, so FontSize is 18pt; H1 maps to 22pt and H6 to 10pt.
									string[] font_sizes = { "22pt", "20pt", "18pt", "16pt", "12pt", "10pt" };
									ReplaceElement(e, "Span");
									SetAttribute(e, "FontSize", font_sizes[e.Name.LocalName.ToUpper()[1] - '1']);
								}
								break;
							case "DEL":
							case "S":
								{
									ReplaceElement(e, "Span");
									SetAttribute(e, "TextDecorations", "Strikethrough");
								}
								break;
							case "INS":
							case "UNDERLINE":
							case "U":
								{
									ReplaceElement(e, "Span");
									SetAttribute(e, "TextDecorations", "Underline");
								}
								break;
							case "BOLD":
							case "STRONG":
							case "B":
								{
									ReplaceElement(e, "Bold");
								}
								break;
							case "EM":
							case "ITALIC":
							case "I":
								{
									ReplaceElement(e, "Italic");
								}
								break;
							case "SPAN":
								{
									ReplaceElement(e, "Span");
								}
								break;
							case "BR":
							case "LINEBREAK":
								{
									ReplaceElement(e, "LineBreak");
								}
								break;
							case "HYPERLINK":
								{
									ReplaceElement(e, "Hyperlink");
								}
								break;
							case "RUN":
								{
									ReplaceElement(e, "Run");
								}
								break;
						}
					}

					XElement? root = result.Root;
					if (root != null)
					{
						// Only a root without a namespace is moved, so markup that already
						// declared one keeps it.
						if (string.IsNullOrEmpty(root.Name.NamespaceName))
						{
							XNamespace ns = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
							root.Name = ns + root.Name.LocalName;
						}

						if (root.Attribute(XNamespace.Xmlns + "x") == null)
						{
							XNamespace ns_x = "http://schemas.microsoft.com/winfx/2006/xaml";
							root.SetAttributeValue(XNamespace.Xmlns + "x", ns_x);
						}

						// Descendants come in document order, so a parent gets its namespace
						// before its children, and the namespace cascades down through nested
						// elements that declared none.
						foreach (var e in root.Descendants())
						{
							if (string.IsNullOrEmpty(e.Name.NamespaceName) && (!string.IsNullOrEmpty(e.Parent.Name.NamespaceName)))
							{
								e.Name = e.Parent.Name.Namespace + e.Name.LocalName;
							}
						}
					}

					XmlWriterSettings settings = new XmlWriterSettings();
					settings.OmitXmlDeclaration = result.Declaration == null;
					// OmitDuplicates drops namespace declarations that are already in scope.
					settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;

					StringBuilder sb = new StringBuilder(input.Length);
					using (XmlWriter writer = XmlWriter.Create(sb, settings))
					{
						result.Save(writer);
					}
					return sb.ToString();
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Escaping happens first so markup characters stay literal, and then each line break
		/// becomes a LineBreak element. CRLF is replaced before lone CR and LF so that it yields
		/// one break, not two. Example: "a&lt;b\r\nc" becomes "a&amp;lt;b&lt;LineBreak /&gt;c"
		/// inside the root element.
		/// </summary>
		public static string? WrapTextInXAML(string? input, string? root = "TextBlock")
		{
			if (input == null)
			{
				input = string.Empty;
			}

			input = EncodeXML(input);
			input = input.Replace("\r\n", "<LineBreak />");
			input = input.Replace("\r", "<LineBreak />");
			input = input.Replace("\n", "<LineBreak />");
			// A null or whitespace root returns the bare fragment, with no enclosing element.
			if (string.IsNullOrWhiteSpace(root))
			{
				return input;
			}
			root = root!.Trim();

			// Only a TextBlock root gets TextWrapping; any other root gets just the presentation
			// namespace.
			return
				"<" + root + " xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\""
				+ (root.Equals("TextBlock") ? " TextWrapping=\"Wrap\">" : ">")
				+ input
				+ "</" + root + ">"
				;
		}

		private static void ThrowIfLinkIdIsEmpty(Guid linkId)
		{
			if (linkId == Guid.Empty)
			{
				throw new ArgumentException("linkId cannot be Empty");
			}
		}

		/// <summary>
		/// A null type passes. Otherwise the type must carry its own GuidAttribute (inherit is
		/// false), because its GUID names the settings file.
		/// </summary>
		private static void ThrowIfGuidAttributeIsMissing(Type? type)
		{
			if (type == null)
			{
				return;
			}

			if (!type.IsDefined(typeof(GuidAttribute), false))
			{
				throw new InvalidOperationException($"Type {type?.Name} does not define GuidAttribute");
			}
		}

		/// <summary>
		/// A type implementing IPluginFactory or IPlugin may use the matching reserved GUID only
		/// when its full name is the one listed; any other type with that GUID throws. GUIDs that
		/// are not reserved are not checked.
		/// </summary>
		private static void ThrowIfGuidIsReserved(Type? type)
		{
			if (type == null)
			{
				return;
			}

			Type[] interfaces = type!.GetInterfaces();
			if (interfaces == null || interfaces.Length == 0)
			{
				return;
			}

			if (Array.IndexOf(interfaces, typeof(IPluginFactory)) >= 0)
			{
				if (type.GUID.Equals(new Guid("8bb807e9-35c6-41e8-bc12-8ef06635e3a0")))
				{
					if (!type.FullName!.Equals("SourceLinksExamplePlugin.MyPluginFactory"))
					{
						throw new InvalidOperationException($"Type {type?.Name} defines Guid reserved for the example plugin");
					}
				}
			}
			if (Array.IndexOf(interfaces, typeof(IPlugin)) >= 0)
			{
				if (type.GUID.Equals(new Guid("0d81a919-c5ba-4e7f-9984-7dc816087ae1")))
				{
					if (!type.FullName!.Equals("SourceLinksExamplePlugin.MyPlugin"))
					{
						throw new InvalidOperationException($"Type {type?.Name} defines Guid reserved for the example plugin");
					}
				}
			}
		}

		/// <summary>
		/// Validation runs before the store is built. The store is keyed by the plugin type's GUID
		/// and the link id, and it loads its file in the constructor.
		/// </summary>
		public static IPluginSettingsStore GetSettingsStore<T>(Guid linkId) where T : IPlugin
		{
			ThrowIfLinkIdIsEmpty(linkId);
			ThrowIfGuidAttributeIsMissing(typeof(T));
			ThrowIfGuidIsReserved(typeof(T));

			return new PluginSettingsStore(typeof(T).GUID, linkId);
		}

		/// <summary>
		/// Factory settings are not tied to a link: they go in one file named after the factory
		/// GUID plus .xml in the roaming directory.
		/// </summary>
		public static IPluginSettingsStore GetSettingsStore<T>() where T: IPluginFactory
		{
			ThrowIfGuidAttributeIsMissing(typeof(T));
			ThrowIfGuidIsReserved(typeof(T));

			return new PluginSettingsStore($"{Path.Combine(SourceLinksRoamingDir!, $"{typeof(T).GUID}")}{FileExt}");
		}

		/// <summary>
		/// Removes each settings directory of the link, taking every plugin's file on it at once;
		/// unlike the other overloads, this one does not check for an empty id.
		/// </summary>
		public static void DeleteSettingsStore(Guid linkId)
		{
			foreach (string? dir_path in PathsForLink(linkId))
			{
				try
				{
					if (Directory.Exists(dir_path))
					{
						DeleteDirectory(dir_path!);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// The roaming directory is pruned only after a file was actually deleted, and only if the
		/// directory is then empty.
		/// </summary>
		public static void DeleteSettingsStore<T>() where T : IPluginFactory
		{
			ThrowIfGuidAttributeIsMissing(typeof(T));
			ThrowIfGuidIsReserved(typeof(T));

			try
			{
				if (DeleteFile(Path.Combine(SourceLinksRoamingDir!, $"{typeof(T).GUID}" + FileExt)))
				{
					DeleteDirectory(SourceLinksRoamingDir!, true);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Deletes one plugin's file in each candidate directory of the link and prunes that
		/// directory when it is empty; Save calls this when the link has been removed.
		/// </summary>
		internal static void DeleteSettingsStore(Guid linkId, Guid pluginId)
		{
			ThrowIfLinkIdIsEmpty(linkId);
			ThrowIfLinkIdIsEmpty(pluginId);

			foreach (string? dir_path in PathsForLink(linkId))
			{
				try
				{
					if (DeleteFile(Path.Combine(dir_path!, $"{pluginId}" + FileExt)))
					{
						DeleteDirectory(dir_path!, true);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public static void DeleteSettingsStore<T>(Guid linkId) where T : IPlugin
		{
			ThrowIfGuidAttributeIsMissing(typeof(T));
			ThrowIfGuidIsReserved(typeof(T));

			try
			{
				DeleteSettingsStore(linkId, typeof(T).GUID);
			}
			catch (Exception)
			{
			}
		}

		public static string OpenLinkMouseAction
		{
			get { return _proxy?.Invoke("OpenLinkMouseAction", null) as string ?? "Double-Click"; }
		}

		public static bool ShowAction
		{
			// `as bool?` unboxes a boxed bool; any other answer, or no proxy, gives true.
			get { return _proxy?.Invoke("ShowAction", null) as bool? ?? true; }
		}
	}

	/// <summary>
	/// An in-memory dictionary mirrored to an XML file of settings/item elements with key and value
	/// attributes. Its identity is either a plugin/link GUID pair, resolved to a path through
	/// PluginUtils on every Load and Save, or a fixed file path. Edits set _dirty, and Dispose
	/// calls Save, which writes only when the store is dirty.
	/// </summary>
	internal sealed class PluginSettingsStore: IPluginSettingsStore
	{
		private const string RootName = "settings";
		private const string EntryName = "item";
		private const string KeyName = "key";
		private const string ValueName = "value";
		/// <summary>
		/// The _encoded attribute variants mark text escaped by EncodeString; Load decodes them
		/// with XmlConvert.DecodeName.
		/// </summary>
		private const string KeyEncodedName = "key_encoded";
		private const string ValueEncodedName = "value_encoded";

		/// <summary>
		/// Indexes into the Guid[] identity.
		/// </summary>
		private const int ID_PLUGIN = 0;
		private const int ID_LINK = 1;

		/// <summary>
		/// Either Guid[] { plugin, link } or a string path; Load and Save branch on its runtime
		/// type.
		/// </summary>
		private readonly object _identity;
		private readonly IDictionary<string, string> _dict = new Dictionary<string, string>();
		private bool _dirty = false;

		public PluginSettingsStore(Guid pluginId, Guid linkId)
		{
			_identity = new Guid[] { pluginId, linkId };
			Load();
		}

		public PluginSettingsStore(string filePath)
		{
			_identity = filePath;
			Load();
		}

		/// <summary>
		/// Never throws: a missing file leaves the store empty, and a read error keeps whatever
		/// items were read before it.
		/// </summary>
		private void Load()
		{
			try
			{
				// Clearing first keeps a reload from retaining stale keys.
				Clear();

				string file_path = string.Empty;

				if (_identity is Guid[] ids)
				{
					foreach (string? dir_path in PluginUtils.PathsForLink(ids[ID_LINK]))
					{
						string tmp_file_path = Path.Combine(dir_path!, $"{ids[ID_PLUGIN]}" + PluginUtils.FileExt);
						if (File.Exists(tmp_file_path))
						{
							file_path = tmp_file_path;
							break;
						}
					}
				}
				else
				{
					string tmp_file_path = (_identity as string)!;
					if (File.Exists(tmp_file_path))
					{
						file_path = tmp_file_path;
					}
				}
				if (string.IsNullOrEmpty(file_path))
				{
					return;
				}

				XDocument doc = XDocument.Load(file_path);
				// A document whose root is not named settings is ignored, which leaves the store
				// empty.
				if (RootName == doc?.Root?.Name)
				{
					foreach (XElement item in doc.Root.Elements(EntryName))
					{
						// The plain attribute wins when both the plain and the encoded forms are
						// present.
						XAttribute? keyAttr = item.Attribute(KeyName) ?? item.Attribute(KeyEncodedName);
						string? key = keyAttr?.Value;
						if (key != null)
						{
							if (keyAttr?.Name == KeyEncodedName)
							{
								key = XmlConvert.DecodeName(key);
							}
							XAttribute? valueAttr = item.Attribute(ValueName) ?? item.Attribute(ValueEncodedName);
							string? value = valueAttr?.Value;
							if (valueAttr?.Name == ValueEncodedName)
							{
								value = XmlConvert.DecodeName(value);
							}
							// Goes through the indexer, so a later duplicate key overwrites an
							// earlier one.
							this[key] = value;
						}
					}
				}
			}
			catch (Exception)
			{
				// ignore
			}
			finally
			{
				// Clear and the indexer both set _dirty during loading; resetting it here keeps an
				// untouched store from being rewritten on Dispose.
				_dirty = false;
			}
		}

		[SuppressMessage("Usage", "VSTHRD102:Implement internal logic asynchronously", Justification = "<Pending>")]
		private void Save()
		{
			if (!_dirty)
			{
				return;
			}

			try
			{
				if (_identity is Guid[] ids)
				{
					// When the host reports the link removed, the plugin's file is deleted instead
					// of written.
					if (PluginUtils.IsLinkRemoved(ids[ID_LINK]))
					{
						PluginUtils.DeleteSettingsStore(ids[ID_LINK], ids[ID_PLUGIN]);
						_dirty = false;
						return;
					}
				}

				string? new_path_shared = null;
				string? new_path_user = null;
				if (_identity is Guid[] ids_)
				{
					if (PluginUtils.IsSolutionLink(ids_[ID_LINK]))
					{
						// For a solution link, the user=true path is tried as the target first and
						// the user=false path is the fallback. Other GUID identities use the
						// roaming path, and path identities use their own file.
						new_path_shared = Path.Combine(PluginUtils.PathForSolutionLink(ids_[ID_LINK], true)!, $"{ids_[ID_PLUGIN]}" + PluginUtils.FileExt);
						new_path_user = Path.Combine(PluginUtils.PathForSolutionLink(ids_[ID_LINK], false)!, $"{ids_[ID_PLUGIN]}" + PluginUtils.FileExt);
					}
					else
					{
						new_path_user = Path.Combine(PluginUtils.PathForGlobalLink(ids_[ID_LINK])!, $"{ids_[ID_PLUGIN]}" + PluginUtils.FileExt);
					}
				}
				else
				{
					new_path_user = (_identity as string)!;
				}

				FileInfo? sharedFileInfo = new_path_shared == null ? null: new FileInfo(new_path_shared), fileInfo;
				FileInfo userFileInfo = new FileInfo(new_path_user);
				// The sharedFileInfo file is chosen only if it already exists; otherwise the write
				// goes to userFileInfo, so new files are created only there.
				if ((sharedFileInfo?.Exists == true) == true)
				{
					fileInfo = sharedFileInfo;
				}
				else
				{
					fileInfo = userFileInfo;
				}
				if (fileInfo == null)
				{
					return;
				}

				if (!fileInfo.Exists)
				{
					// An empty store with no file has nothing to write, so only an empty directory
					// is pruned.
					if ((this.Count == 0) && (fileInfo == userFileInfo))
					{
						_dirty = false;
						PluginUtils.DeleteDirectory(fileInfo.DirectoryName, true);
						return;
					}
	
					if (_identity is Guid[] ids__)
					{
						if (PluginUtils.IsSolutionLink(ids__[ID_LINK]))
						{
							// Calls the host with create set to true, passing whether the target
							// is the first candidate path, before the local directory check.
							PluginUtils.GetSolutionPluginSettingsDir(true, fileInfo == sharedFileInfo);
						}
					}
					string? dirPath = Path.GetDirectoryName(fileInfo.FullName);
					if (!Directory.Exists(dirPath))
					{
						Directory.CreateDirectory(dirPath!);
					}
				}
				else if (fileInfo.IsReadOnly)
				{
					// A read-only userFileInfo target is left alone and _dirty stays set; a
					// read-only sharedFileInfo target is made writable and then overwritten.
					if (fileInfo == userFileInfo)
					{
						return;
					}
					fileInfo.IsReadOnly = false;
				}

				// Emptying the store removes the userFileInfo file and, if it is then empty, its
				// directory; a sharedFileInfo target is instead rewritten with an empty settings
				// root.
				if ((this.Count == 0) && (fileInfo == userFileInfo))
				{
					PluginUtils.DeleteFile(fileInfo.FullName);
					PluginUtils.DeleteDirectory(fileInfo.DirectoryName, true);
					_dirty = false;
				}
				else
				{
					XDocument doc = new XDocument(new XElement(RootName));
					foreach (var kvp in this)
					{
						XElement item = new XElement(EntryName);

						string key = kvp.Key;
						// EncodeString rewrites text that cannot appear raw in XML, and the
						// attribute name records whether it did.
						var keyEncoded = EncodeString(ref key);
						item.SetAttributeValue(keyEncoded ? KeyEncodedName : KeyName, key);
						string value = kvp.Value;
						var valueEncoded = EncodeString(ref value);
						item.SetAttributeValue(valueEncoded ? ValueEncodedName : ValueName, value);

						doc.Root.Add(item);
					}
					doc.Save(fileInfo.FullName);

					_dirty = false;
				}
			}
			catch (Exception)
			{
				// silent
			}
			finally
			{
			}
		}

		/// <summary>
		/// Matches an escape-like sequence (x, then 4 or 8 hex digits, then an underscore) that
		/// directly follows an underscore; that leading underscore is escaped so DecodeName does
		/// not read the sequence as an escape.
		/// </summary>
		private static readonly Lazy<Regex> _encRgx = new Lazy<Regex>(() => new Regex(@"(?<=_)[Xx]([0-9a-fA-F]{4}|[0-9a-fA-F]{8})_", RegexOptions.Compiled)); 
 		/// <summary>
 		/// Escapes in XmlConvert.EncodeName style so that DecodeName restores the original:
 		/// characters that IsXmlChar rejects become _xHHHH_, and the underscore in front of a regex
 		/// match becomes _x005F_. Example: "a_x0041_b" becomes "a_x005F_x0041_b". Returns false and
 		/// leaves name unchanged when nothing was escaped.
 		/// </summary>
 		private static bool EncodeString(ref string? name)
		{
			if ((name == null) || name.Length == 0)
			{
				return false;
			}

			// Lazy, so no builder is allocated when there is nothing to escape.
			Lazy<StringBuilder> result = new Lazy<StringBuilder>(() => new StringBuilder());
			Match? m = null;
			int m_index = -1;

			int underscorePos = name.IndexOf('_');
			if (underscorePos >= 0)
			{
				m = _encRgx.Value.Match(name!, underscorePos);
				if (m?.Success == true)
				{
					// m.Index points at the x after the lookbehind, so the underscore is one
					// position earlier.
					m_index = m.Index - 1;
				}
				else
				{
					m = null;
				}
			}

			int lastPos = name!.Length;
			int copyPos = 0;

			for (int pos = 0; pos < lastPos; pos++)
			{
				if (!XmlConvert.IsXmlChar(name[pos]) || (m_index == pos))
				{
					if ((m_index == pos) && (m != null) && m!.Success)
					{
						underscorePos = name.IndexOf('_', pos);
						if (underscorePos >= pos)
						{
							m = _encRgx.Value.Match(name!, underscorePos);
							if (m?.Success == true)
							{
								m_index = m!.Index - 1;
							}
							else
							{
								m = null;
							}
						}
						else
						{
							m = null;
						}
					}

					result.Value.Append(name!, copyPos, pos - copyPos);
					result.Value.Append("_x");
					// A surrogate pair, whose halves each fail IsXmlChar, becomes one 8-digit code
					// point; U+1F600 gives _x0001F600_.
					if ((lastPos > pos + 1) && char.IsHighSurrogate(name[pos]) && char.IsLowSurrogate(name[pos + 1]))
					{
						int surrogatePair = char.ConvertToUtf32(name[pos], name[pos + 1]);
						result.Value.Append(surrogatePair.ToString("X8", CultureInfo.InvariantCulture));
						copyPos = pos + 2;
						pos++;
					}
					else
					{
						result.Value.Append(((int)name[pos]).ToString("X4", CultureInfo.InvariantCulture));
						copyPos = pos + 1;
					}
					result.Value.Append("_");
				}
			}

			// copyPos moves only when something was escaped.
			if (copyPos == 0)
			{
				return false;
			}

			if (copyPos < lastPos)
			{
				result.Value.Append(name, copyPos, lastPos - copyPos);
			}

			name = result.Value.ToString();
			return true;
		}

		#region IDictionary
		public ICollection<string> Keys => _dict.Keys;

		public ICollection<string> Values => _dict.Values;

		public int Count => _dict.Count;

		public bool IsReadOnly => _dict.IsReadOnly;

		/// <summary>
		/// The setter marks the store dirty only when the key/value pair is new or changed;
		/// assigning the same value again leaves it clean.
		/// </summary>
		public string this[string key]
		{
			get
			{
				return _dict[key];
			}
			set
			{
				KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(key, value);
				if (!_dict.Contains(kvp))
				{
					_dict[kvp.Key] = kvp.Value;
					_dirty = true;
				}
			}
		}

		public bool ContainsKey(string key)
		{
			return _dict.ContainsKey(key);
		}

		/// <summary>
		/// Throws on a duplicate key, as Dictionary.Add does, without marking the store dirty.
		/// </summary>
		public void Add(string key, string value)
		{
			_dict.Add(key, value);
			_dirty = true;
		}

		public bool Remove(string key)
		{
			if (_dict.Remove(key))
			{
				_dirty = true;
				return true;
			}
			return false;
		}

		public bool TryGetValue(string key, out string value)
		{
			return _dict.TryGetValue(key, out value);
		}

		public void Add(KeyValuePair<string, string> item)
		{
			_dict.Add(item);
			_dirty = true;
		}

		/// <summary>
		/// Clearing an empty store does not mark it dirty.
		/// </summary>
		public void Clear()
		{
			if (_dict.Count != 0)
			{
				_dict.Clear();
				_dirty = true;
			}
		}

		public bool Contains(KeyValuePair<string, string> item)
		{
			return _dict.Contains(item);
		}

		public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
		{
			_dict.CopyTo(array, arrayIndex);
		}

		public bool Remove(KeyValuePair<string, string> item)
		{
			if (_dict.Remove(item))
			{
				_dirty = true;
				return true;
			}
			return false;
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return _dict.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _dict?.GetEnumerator();
		}

		#endregion

		#region IPluginSettingsStore

		public string GetValueOrDefault(string key, string defaultValue)
		{
			return TryGetValue(key, out string value) ? value : defaultValue;
		}

		/// <summary>
		/// Enums parse by name or by numeric string, and other types go through Convert.ChangeType.
		/// A missing key or a failed conversion, such as "abc" read as int, returns defaultValue.
		/// </summary>
		public T GetValueOrDefaultAs<T>(string key, T defaultValue) where T : IConvertible
		{
			if (TryGetValue(key, out string value))
			{
				try
				{
					if (typeof(T).IsEnum)
					{
						return (T)Enum.Parse(typeof(T), value);
					}
					return (T)Convert.ChangeType(value, typeof(T));
				}
				catch (Exception)
				{
				}
			}
			return defaultValue;
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Disposing is what persists changes; a store that is never disposed never writes.
		/// </summary>
		public void Dispose()
		{
			Save();
		}

		#endregion
	}
}
