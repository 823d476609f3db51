/*
 * Registers three test factories under new GUIDs, then asks PluginInstance for a plugin three
 * times under one link id, with a different name each time. GetPlugin disposes an instance whose
 * name differs before making a new one, so only the last should remain; DeletePlugin removes it,
 * and the loop checks that further deletes find nothing.
 */
using System;
using System.ComponentModel;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
    [Category("PluginInfoDisposing")]
    [DisplayName("PluginInfo - Disposing")]
    class PluginInfoDisposingTest : SourceLinksInvoker.TestCase
    {
        public override void Run()
        {
            using (TestFactory.ConnectDebugOutput(new Action<string>(output)))
            {
                string nameFormat = "PluginInfo AST {0}";

                LogLine("Creating new AST plugin factories.", true);
                for (int counter = 1; counter <= 3; ++counter)
                {
                    OptionsManager.RegisterPluginFactory(new TestFactory(string.Format(nameFormat, counter), PluginFlags.None, TestFactory.TestFactoryFault.None), Guid.NewGuid());
                }

                var testGuid = HwLinkOptions.CreateNewId();

                LogLine("Getting plugins for equal link GUID.", true);
                // Each call after the first finds the earlier instance under testGuid with another
                // name and disposes it.
                for (int counter = 1; counter <= 3; ++counter)
                {
                    PluginInstance.GetPlugin(testGuid, PluginName2.CreateFromName(string.Format(nameFormat, counter)));
                }

                LogLine("Deleting last item.", true);
                PluginInstance.DeletePlugin(testGuid);

                LogLine("Checking for persisted items.", true);
                // A true result means an instance survived; the loop stops at the first false.
                for (int counter = 0; counter < 3; ++counter)
                {
                    if (PluginInstance.DeletePlugin(testGuid))
                        LogLine("** ERROR, found persisted item with test Id! **", true);
                    else
                    {
                        LogLine("OK, persisted item with test Id NOT found.", true);
                        break;
                    }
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
