/*
 * Registers one test factory and looks up three different texts that all carry TestFactory's GUID.
 * Because Equals compares ids before text, each lookup matches any listed entry with that GUID,
 * and Register returns that entry, so the log shows which text and id come back for each input.
 */
using System;
using System.ComponentModel;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
    [Category("PluginNameTest")]
    [DisplayName("PluginName Test")]
    class PluginNameTest : SourceLinksInvoker.TestCase
    {
        public override void Run()
        {
            using (TestFactory.ConnectDebugOutput(new Action<string>(output)))
            {
                string nameFormat = "PluginName AST {0}";

                LogLine("Creating new AST plugin factory.", true);
                OptionsManager.RegisterPluginFactory(new TestFactory("PluginName AST", PluginFlags.None, TestFactory.TestFactoryFault.None), null);

                LogLine("Getting plugin names for different names with equal GUID.", true);
                for (int counter = 1; counter <= 3; ++counter)
                {
                    LogLine(string.Format("Input: Name = {0}, ID = {1}", string.Format(nameFormat, counter), typeof(TestFactory).GUID), true);
                    // Differing texts do not make new entries when an entry with this GUID is
                    // already listed.
                    var pn = PluginName2.CreateFromName(string.Format(nameFormat, counter), typeof(TestFactory).GUID);
                    LogLine(string.Format("Output: Name = {0}, ID = {1}", pn.Text, pn.Id), true);
                }

                LogLine("Removing AST plugin factories.", true);
                OptionsManager.UnRegisterPluginFactories();
            }
        }

        private void output(string s)
        {
            LogLine(s, true);
        }
    }
}
