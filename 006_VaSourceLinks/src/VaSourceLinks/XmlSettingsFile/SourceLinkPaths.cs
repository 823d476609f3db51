/*
 * Element names and relative paths for source-link settings under the .va folder, split into
 * shared and user trees with backslash separators.
 */
namespace DradaVia.SourceLinks
{
	sealed class SourceLinkPaths
	{
		public const string PluginElementName = "Plugin";
		public const string LinkElementName = "Link";
		public const string ConfigFolderName = ".va";
		public const string SourceLinksFolderName = "SourceLinks";
		public const string SharedSettingsFolder = ".va" + "\\shared\\" + SourceLinksFolderName;
		public const string SchemaExtension = ".xsld";
		public const string SchemaFileName = "\\" + SourceLinksFolderName + SchemaExtension;
		public const string UserSettingsFolder = ".va" + "\\user\\" + SourceLinksFolderName;
		public const string UserSchemaPath = ".va" + "\\user\\" + SourceLinksFolderName + "\\" + SourceLinksFolderName + SchemaExtension;
		public const string SharedPluginSettingsPath = ".va" + "\\shared\\" + SourceLinksFolderName + "\\PluginSettings";
		public const string UserPluginSettingsPath = ".va" + "\\user\\" + SourceLinksFolderName + "\\PluginSettings";
	}
}
