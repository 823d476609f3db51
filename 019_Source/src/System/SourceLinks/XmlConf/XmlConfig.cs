#region


#endregion

namespace DradaVia.SourceLinks
{
    /// <summary>
    ///     Common values used for persisting data.
    /// </summary>
    internal sealed class LinkConstants
    {
        /// <summary>
        ///     Framework xml tag, cannot use a non-string value.
        /// </summary>
        public const string PluginElementName = "Plugin";

        /// <summary>
        ///     Link framework xml tag, cannot use a non-string value.
        /// </summary>
        public const string LinkElementName = "Link";

        /// <summary>
        ///     Default hidden folder for plugin configurations.
        /// </summary>
        public const string DataFolderName = ".va";

        /// <summary>
        ///     Name of the SourceLinks folder.
        /// </summary>
        public const string SourceLinksFolderName = "SourceLinks";

        /// <summary>
        ///     Default shared config folder.
        /// </summary>
        public const string SharedFolderPath = ".va\\shared\\SourceLinks";

        /// <summary>
        ///     Default global configuration file extension.
        /// </summary>
        public const string XsldExtension = ".xsld";

        /// <summary>
        ///     Default config file name.
        /// </summary>
        public const string DefaultXsldFileName = "\\SourceLinks.xsld";

        /// <summary>
        ///     Default user config folder.
        /// </summary>
        public const string UserFolderPath = ".va\\user\\SourceLinks";

        /// <summary>
        ///     Default user config file name.
        /// </summary>
        public const string UserXsldPath = ".va\\user\\SourceLinks\\SourceLinks.xsld";

        /// <summary>
        ///     Default shared plugin settings folder.
        /// </summary>
        public const string SharedPluginSettingsPath = ".va\\shared\\SourceLinks\\PluginSettings";

        /// <summary>
        ///     Default user plugin settings folder.
        /// </summary>
        public const string UserPluginSettingsPath = ".va\\user\\SourceLinks\\PluginSettings";
    }
}
