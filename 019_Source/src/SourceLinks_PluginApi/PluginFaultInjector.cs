/*
 * Applies a named fault to a test plugin after it is loaded. BadXAML gives the factory a text
 * callback that returns half of a XAML-wrapped markup string, BadRegex and RegexWithoutValue set
 * link regex patterns, and any other name changes nothing. Each of the three faults first calls
 * OptionsManager.ac(true). The file also holds the plugin's fixed identifier as text and as a
 * Guid.
 */
using PluginUtilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DradaVia.SourceLinks
{
    class PluginFaultInjector
    {
        static private void InjectBadXaml(TestFactory factory)
        {
            PluginFaultInjector.PreviewTextProvider provider = new PluginFaultInjector.PreviewTextProvider();
            OptionsManager.ac(true);
            provider.Markup = PluginUtils.WrapMarkupInXAML("<H1>HEADER1</H1><BR/><H2>HEADER2</H2><BR/><H3>HEADER3</H3><BR/><H4>HEADER4</H4><BR/><H5>HEADER5</H5><BR/><H6>HEADER6</H6><BR/><B>BOLD</B><BR/><STRONG>STRONG</STRONG><BR/><I>ITALIC</I><BR/><EM>EMPHASIZED</EM><BR/><U>UNDERLINED</U><BR/><DEL>DELETED</DEL><BR/><INS>INSERTED</INS><BR/><S>STRIKETHROUGH</S>");
            // GetTruncatedText returns the first Markup.Length / 2 characters using integer
            // division, so 11 characters give 5 and the result usually ends partway through the
            // XAML.
            factory.fv = new Func<MarkerContext, string>(provider.GetTruncatedText);
        }

        static private void InjectBadRegex(HwLinkOptions link)
        {
            OptionsManager.ac(true);
            // A lone "(" is an unclosed group, which .NET Regex rejects.
            link.PluginRegex = "(";
        }

        static private void InjectRegexWithoutValue(HwLinkOptions link)
        {
            OptionsManager.ac(true);
            link.PluginRegex = "(case|bug)[:=\\s]+(?<Value>\\w+)";
            // The second assignment replaces the first, leaving a pattern whose named group is
            // xxxxx instead of Value.
            link.PluginRegex = "(case|bug)[:=\\s]+(?<xxxxx>\\w+)";
        }

        static internal void ApplyFault(string faultName, TestFactory factory, HwLinkOptions link)
        {
            switch (faultName)
            {
                case "BadXAML":
                    PluginFaultInjector.InjectBadXaml(factory);
                    break;
                case "BadRegex":
                    PluginFaultInjector.InjectBadRegex(link);
                    break;
                case "RegexWithoutValue":
                    PluginFaultInjector.InjectRegexWithoutValue(link);
                    break;
            }
        }

        private sealed class PreviewTextProvider
        {
            public string Markup;

            internal string GetTruncatedText(MarkerContext context)
            {
                return this.Markup.Substring(0, this.Markup.Length / 2);
            }
        }
    }


    static class PluginIdentity
    {
        /// <summary>
        /// Must stay identical to the text that is parsed for PluginId.
        /// </summary>
        public const string PluginIdText = "99A217B3-7A46-4FEF-9C4D-9359EFB0C703";
        public static readonly Guid PluginId = new Guid("99A217B3-7A46-4FEF-9C4D-9359EFB0C703");
    }
}
