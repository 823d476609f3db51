/*
 * Test hooks that deliberately break a plugin or link after it has been loaded, picked by plugin
 * name. "BadXAML" makes the plugin return truncated XAML, "BadRegex" gives the link a pattern that
 * cannot compile, and "RegexWithoutValue" leaves the link with a pattern whose capture group is
 * not named Value.
 */
namespace DradaVia.SourceLinks
{
  class PluginTestCases
  {
    private static void BadPluginXamlMarkup(LinkPlugin plugin)
    {
      SourceLinkManager.SetExceptionLogging(true);

      string markupRef =
        "<H1>HEADER1</H1><BR/>" +
        "<H2>HEADER2</H2><BR/>" +
        "<H3>HEADER3</H3><BR/>" +
        "<H4>HEADER4</H4><BR/>" +
        "<H5>HEADER5</H5><BR/>" +
        "<H6>HEADER6</H6><BR/>" +
        "<B>BOLD</B><BR/>" +
        "<STRONG>STRONG</STRONG><BR/>" +
        "<I>ITALIC</I><BR/>" +
        "<EM>EMPHASIZED</EM><BR/>" +
        "<U>UNDERLINED</U><BR/>" +
        "<DEL>DELETED</DEL><BR/>" +
        "<INS>INSERTED</INS><BR/>" +
        "<S>STRIKETHROUGH</S>"
        ;

      var markup = PluginUtils.WrapMarkupInXAML(markupRef);

      // Each call returns only the first half of the wrapped markup, so the XAML is cut off
      // partway through. For a 101-character string, Substring(0, 50) keeps 50 characters.
      plugin.fn = context => markup.Substring(0, markup.Length / 2);
    }

    private static void BadPluginShowAllEverytime(HwLinkOptions link)
    {
      SourceLinkManager.SetExceptionLogging(true);
      // A single "(" is an unbalanced group, so the regex cannot be built from it.
      link.PluginRegex = "(";
    }

    private static void BadPluginMutatingRegex(HwLinkOptions link)
    {
      SourceLinkManager.SetExceptionLogging(true);
      link.PluginRegex = "(case|bug)[:=\\s]+(?<Value>\\w+)";
      // The second assignment replaces the first, so the link keeps the pattern whose group is
      // named xxxxx instead of Value.
      link.PluginRegex = "(case|bug)[:=\\s]+(?<xxxxx>\\w+)";
    }

    internal static void ApplyPluginTestCase(string pluginName, LinkPlugin plugin, HwLinkOptions link)
    {

      #region Switch Plugin + Link Combination

      // Any other plugin name leaves both the plugin and the link as they were.
      switch (pluginName)
      {
        case "BadXAML":
          BadPluginXamlMarkup(plugin);
          break;
        case "BadRegex":
          BadPluginShowAllEverytime(link);
          break;

        case "RegexWithoutValue":
          BadPluginMutatingRegex(link);
          break;
      }
      #endregion
    }

  }

}
