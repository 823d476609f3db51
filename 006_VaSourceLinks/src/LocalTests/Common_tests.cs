/*
 * Holds checks, each a TestBase subclass labelled by DisplayName and Category, for the PluginUtils
 * helpers: turning HTML and plain text into XAML, XML-encoding text, round-tripping values through
 * a settings store, and opening and deleting stores for plugin types with and without a
 * GuidAttribute. The markup checks log the result through XmlFormatter and then pass it to
 * XamlReader.Parse, so markup that is not loadable XAML throws out of Run. The store checks write
 * a value through one store instance, dispose it, reopen the store, compare the value and then
 * delete the store. PluginFactoryTestBase holds the shared create-and-delete steps, logging every
 * outcome.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Markup;

namespace DradaVia.SourceLinks.LocalTests
{
    internal static class XmlFormatter
    {
        /// <summary>
        /// Re-indents XML with two-space indents and CRLF line breaks for readable logging. Any
        /// parse or write error is swallowed, so input that is not XML gives an empty string, or
        /// whatever was written before the failure.
        /// </summary>
        internal static string FormatXml(string xml)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
                var settings = new System.Xml.XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = System.Xml.NewLineHandling.Replace,
                    OmitXmlDeclaration = doc.FirstChild.NodeType != System.Xml.XmlNodeType.XmlDeclaration
                };
                // The writer must be disposed before sb is read, because disposal flushes the last
                // buffered output.
                using (var writer = System.Xml.XmlWriter.Create(sb, settings))
                {
                    doc.Save(writer);
                }
            }
            catch { }
            return sb.ToString();
        }
    }

    [System.ComponentModel.DisplayName("HTML2XAML_LowerCase")]
    [System.ComponentModel.Category("HTML2XAML")]
    internal class HtmlToXamlLowerCaseTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            // Kept false in the markup, text and store checks, while the factory checks below pass
            // true to LogLine.
            const bool printOutput = false;
            // The input covers headings h1 to h6, self-closing br, and the bold, strong, italic,
            // emphasis, underline, deleted, inserted and strikethrough tags, so each must map to
            // markup that XamlReader accepts.
            var xaml = PluginUtils.WrapMarkupInXAML("<h1>header1</h1><br/><h2>header2</h2><br/><h3>header3</h3><br/><h4>header4</h4><br/><h5>header5</h5><br/><h6>header6</h6><br/><b>bold</b><br/><strong>strong</strong><br/><i>italic</i><br/><em>emphasized</em><br/><u>underlined</u><br/><del>deleted</del><br/><ins>inserted</ins><br/><s>strikethrough</s>");
            LogLine(XmlFormatter.FormatXml(xaml), printOutput);

            // Parsing is the real check: invalid XAML throws here, while the ToString result is
            // only logged.
            var obj = XamlReader.Parse(xaml);
            if (obj != null)
            {
                LogLine(obj.ToString(), printOutput);
            }
        }
    }

    [System.ComponentModel.DisplayName("HTML2XAML_UpperCase")]
    [System.ComponentModel.Category("HTML2XAML")]
    internal class HtmlToXamlUpperCaseTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // Same tags as the lower-case check but written in upper case, so tag handling in
            // WrapMarkupInXAML is exercised for both cases.
            var xaml = PluginUtils.WrapMarkupInXAML("<H1>HEADER1</H1><BR/><H2>HEADER2</H2><BR/><H3>HEADER3</H3><BR/><H4>HEADER4</H4><BR/><H5>HEADER5</H5><BR/><H6>HEADER6</H6><BR/><B>BOLD</B><BR/><STRONG>STRONG</STRONG><BR/><I>ITALIC</I><BR/><EM>EMPHASIZED</EM><BR/><U>UNDERLINED</U><BR/><DEL>DELETED</DEL><BR/><INS>INSERTED</INS><BR/><S>STRIKETHROUGH</S>");
            LogLine(XmlFormatter.FormatXml(xaml), printOutput);

            var obj = XamlReader.Parse(xaml);
            if (obj != null)
            {
                LogLine(obj.ToString(), printOutput);
            }
        }
    }

    [System.ComponentModel.Category("Text2XAML")]
    [System.ComponentModel.DisplayName("Text2XAML_TextBlock")]
    internal class TextBlockXamlTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // The sample text holds <, >, &, both kinds of quote and all three line endings (LF,
            // CRLF and a lone CR), each of which must be escaped or handled for the wrapped
            // TextBlock to parse.
            var xaml = PluginUtils.WrapTextInXAML("<First line>\nSecond & line\r\n\"Third line\"\r'Last line'", "TextBlock");
            LogLine(XmlFormatter.FormatXml(xaml), printOutput);

            var obj = XamlReader.Parse(xaml);
            if (obj != null)
            {
                LogLine(obj.ToString(), printOutput);
            }
        }
    }

    [System.ComponentModel.Category("Text2XAML")]
    [System.ComponentModel.DisplayName("Text2XAML_Null")]
    internal class NullTextXamlTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // Calls WrapTextInXAML without an element name and logs the raw result; nothing here
            // formats or parses it.
            var xaml = PluginUtils.WrapTextInXAML("<First line>\nSecond & line\r\n\"Third line\"\r'Last line'");
            LogLine(xaml, printOutput);
        }
    }

    [System.ComponentModel.Category("Text2XAML")]
    [System.ComponentModel.DisplayName("Text2XAML_Span")]
    internal class SpanXamlTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // Same sample as the TextBlock check, wrapped in a Span element this time.
            var xaml = PluginUtils.WrapTextInXAML("<First line>\nSecond & line\r\n\"Third line\"\r'Last line'", "Span");
            LogLine(XmlFormatter.FormatXml(xaml), printOutput);

            var obj = XamlReader.Parse(xaml);
            if (obj != null)
            {
                LogLine(obj.ToString(), printOutput);
            }
        }
    }

    [System.ComponentModel.DisplayName("EncodeXML_Tag")]
    [System.ComponentModel.Category("EncodeXML")]
    internal class EncodeXmlTagTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // Encodes the same sample with the default second argument; the attribute check below
            // passes true instead, and both only log the result.
            var xml = PluginUtils.EncodeXML("<First line>\nSecond & line\r\n\"Third line\"\r'Last line'");
            LogLine(xml, printOutput);
        }
    }

    [System.ComponentModel.DisplayName("EncodeXML_Attribute")]
    [System.ComponentModel.Category("EncodeXML")]
    internal class EncodeXmlAttributeTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            var xml = PluginUtils.EncodeXML("<First line>\nSecond & line\r\n\"Third line\"\r'Last line'", true);
            LogLine(xml, printOutput);
        }
    }

    [System.ComponentModel.Category("SettingsStore")]
    [System.ComponentModel.DisplayName("Save/Load settings Multiline")]
    internal class MultilineSettingsStoreTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;
            // The key mixes the characters XML must escape, all three line endings and text
            // already shaped like an XML name escape (_x0020_). It is also stored as its own
            // value, so the round trip must keep it intact both as a name and as data.
            var key = "<First_line>\nSecond & line\r\n\"Third_x0020_line\"\r'Last line'";

            // Writing and reading use separate store instances, the first disposed before the
            // second opens, so the value has to outlive the instance that wrote it.
            using (var store = PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                store[key] = key;
            }

            using (var store= PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                var value = store[key];
                // The outcome is only logged as EQUAL or DIFFERENT; a mismatch does not throw.
                LogLine("Input and output are: " + (key.Equals(value) ? "EQUAL" : "DIFFERENT"), printOutput);
            }

            // Cleanup
            PluginUtils.DeleteSettingsStore<SourceLinkManager.DefaultPluginFactory>();
        }
    }

    [System.ComponentModel.Category("SettingsStore")]
    [System.ComponentModel.DisplayName("Save/Load settings ASCII")]
    internal class AsciiSettingsStoreTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;

            // Fills the key with chars 1 to 255 and leaves out char 0. The byte counter stops at
            // 254, so i + 1 reaches 255 without wrapping.
            var chars = new char[255];
            for (byte i = 0; i < 255; ++i)
                chars[i] = (char)(i + 1);

            var key = new string(chars);

            using (var store = PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                store[key] = key;
            }

            using (var store = PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                var value = store[key];
                LogLine("Input and output are: " + (key.Equals(value) ? "EQUAL" : "DIFFERENT"), printOutput);
            }

            // Cleanup
            PluginUtils.DeleteSettingsStore<SourceLinkManager.DefaultPluginFactory>();
        }
    }

    [System.ComponentModel.Category("SettingsStore")]
    [System.ComponentModel.DisplayName("Save/Load settings Unicode")]
    internal class UnicodeSettingsStoreTest : SourceLinksInvoker.TestBase
    {
        public override void Run()
        {
            const bool printOutput = false;

            // Chars 1 to 65535 cover every UTF-16 code unit except 0, including unpaired surrogate
            // halves and U+FFFF. The key is therefore not well-formed Unicode text, and the logged
            // comparison shows whether the store returns it unchanged.
            var chars = new char[65535];
            for (int i = 0; i < 65535; ++i)
                chars[i] = (char)(i + 1);

            var key = new string(chars);

            using (var store = PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                store[key] = key;
            }

            using (var store = PluginUtils.GetSettingsStore<SourceLinkManager.DefaultPluginFactory>())
            {
                var value = store[key];
                LogLine("Input and output are: " + (key.Equals(value) ? "EQUAL" : "DIFFERENT"), printOutput);
            }

            // Cleanup
            PluginUtils.DeleteSettingsStore<SourceLinkManager.DefaultPluginFactory>();
        }
    }

    /// <summary>
    /// Shared helpers that open and dispose a store for a type, then delete it in finally whatever
    /// happened. Exceptions are caught and logged with printing on, so one failing type does not
    /// stop the checks after it in Run.
    /// </summary>
    internal abstract class PluginFactoryTestBase : SourceLinksInvoker.TestBase
    {
        protected void CheckFactoryCreation<T>(string name) where T : IPluginFactory
        {
            try
            {
                using (PluginUtils.GetSettingsStore<T>())
                {
                    LogLine($"SettingsStore for '{name}' plugin factory created successfully", true);
                }
            }
            catch (Exception)
            {
                LogLine($"GetSettingsStore for '{name}' plugin factory failed with exception", true);
            }
            finally
            {
                try
                {
                    PluginUtils.DeleteSettingsStore<T>();
                    LogLine($"SettingsStore for '{name}' plugin factory deleted successfully", true);
                }
                catch (Exception)
                {
                    LogLine($"DeleteSettingsStore for '{name}' plugin factory failed with exception", true);
                }
            }
        }

        protected void CheckPluginCreation<T>(string name) where T : IPlugin
        {
            // A fixed link id used for both the open and the delete, so the delete targets the
            // store just opened.
            var GuidSample = new Guid("5539F773-A8E6-4918-BEB5-42D1A1A25E2D");
            try
            {
                using (PluginUtils.GetSettingsStore<T>(GuidSample))
                {
                    LogLine($"SettingsStore for '{name}' plugin created successfully", true);
                }
            }
            catch (Exception)
            {
                LogLine($"GetSettingsStore for '{name}' plugin failed with exception", true);
            }
            finally
            {
                try
                {
                    PluginUtils.DeleteSettingsStore<T>(GuidSample);
                    LogLine($"SettingsStore for '{name}' plugin deleted successfully", true);
                }
                catch (Exception)
                {
                    LogLine($"DeleteSettingsStore for '{name}' plugin failed with exception", true);
                }
            }
        }
    }

    [System.ComponentModel.DisplayName("Missing GuidAttribute test")]
    [System.ComponentModel.Category("MissingGuidAttribute")]
    internal class MissingGuidAttributeTest : PluginFactoryTestBase
    {
        /// <summary>
        /// Runs the default factory and plugin as a reference next to stubs that carry no
        /// GuidAttribute; the logged lines show which store operations succeed for each.
        /// </summary>
        public override void Run()
        {
            CheckFactoryCreation<SourceLinkManager.DefaultPluginFactory>("Default");
            CheckFactoryCreation<NoGuidPluginFactory>("FactoryWOGuid");
            CheckPluginCreation<SourceLinkManager.DefaultPluginFactory.DefaultPlugin>("Default");
            CheckPluginCreation<NoGuidPlugin>("PluginWOGuid");
        }

        /// <summary>
        /// Bare stubs: every member returns null or a default and does nothing else, since the
        /// checks pass only the type to PluginUtils.
        /// </summary>
        private class NoGuidPluginFactory : IPluginFactory
        {
            public string Name => null;

            public IPlugin CreatePlugin(Guid linkId)
            {
                return null;
            }

            public void Dispose()
            {
            }
        }

        private class NoGuidPlugin : IPlugin
        {
            public PluginFlags Flags => default(PluginFlags);

            public void Configure()
            {
            }

            public void ContextExecute(MarkerContext ctx)
            {
            }

            public void Dispose()
            {
            }

            public void Execute(MarkerContext ctx)
            {
            }

            public string GetRegex()
            {
                return null;
            }

            public string GetTooltip(MarkerContext ctx)
            {
                return null;
            }

            public string GetUrl(MarkerContext ctx)
            {
                return null;
            }
        }
    }

    [System.ComponentModel.DisplayName("GuidAttribute from sample test")]
    [System.ComponentModel.Category("GuidAttributeFromSample")]
    internal class GuidFromSampleTest : PluginFactoryTestBase
    {
        /// <summary>
        /// Same sequence as the missing-attribute check, with stubs that carry their own
        /// GuidAttribute values instead.
        /// </summary>
        public override void Run()
        {
            CheckFactoryCreation<SourceLinkManager.DefaultPluginFactory>("Default");
            CheckFactoryCreation<SampleGuidPluginFactory>("FactoryWSampleGuid");
            CheckPluginCreation<SourceLinkManager.DefaultPluginFactory.DefaultPlugin>("Default");
            CheckPluginCreation<SampleGuidPlugin>("PluginWSampleGuid");
        }

        [Guid("8bb807e9-35c6-41e8-bc12-8ef06635e3a0")]
        private class SampleGuidPluginFactory : IPluginFactory
        {
            public string Name => null;

            public IPlugin CreatePlugin(Guid linkId)
            {
                return null;
            }

            public void Dispose()
            {
            }
        }

        [Guid("0d81a919-c5ba-4e7f-9984-7dc816087ae1")]
        private class SampleGuidPlugin : IPlugin
        {
            public PluginFlags Flags => default(PluginFlags);

            public void Configure()
            {
            }

            public void ContextExecute(MarkerContext ctx)
            {
            }

            public void Dispose()
            {
            }

            public void Execute(MarkerContext ctx)
            {
            }

            public string GetRegex()
            {
                return null;
            }

            public string GetTooltip(MarkerContext ctx)
            {
                return null;
            }

            public string GetUrl(MarkerContext ctx)
            {
                return null;
            }
        }
    }
}
