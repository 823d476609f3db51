/*
 * Drives a test factory through its fault modes and logs the plugin errors raised along the way. A
 * first-chance exception handler sees each PluginException as it is thrown, since ReportException
 * throws and catches it internally. Each step sets factory.TestActions and then calls one factory
 * or plugin entry point through PluginInstance, PluginValidator or the link options. The handler
 * and the registered factories are removed in finally, so a failing step does not leave them
 * behind for later tests.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using DradaVia.SourceLinks;

namespace DradaVia.SourceLinks
{
    [Category("PluginExceptions")]
    [DisplayName("Plugin Exceptions")]
    class PluginExceptionsTest : SourceLinksInvoker.TestCase
    {
        public override void Run()
        {
            using (TestFactory.ConnectDebugOutput(new Action<string>(output)))
            {
                EventHandler<FirstChanceExceptionEventArgs> firstChanceHandler = new EventHandler<FirstChanceExceptionEventArgs>(reportException);

                try
                {
                    AppDomain.CurrentDomain.FirstChanceException += firstChanceHandler;

                    var testGuid = Guid.NewGuid();

                    TestFactory factory = new TestFactory("PluginName AST", PluginFlags.None, TestFactory.TestFactoryFault.None);
                    OptionsManager.RegisterPluginFactory(factory, null);
                    // A fresh link id whose options hold this factory's name, so reading
                    // linkOptions.Plugin goes through plugin creation.
                    var linkOptions = new HwLinkOptions(testGuid, int.MaxValue);
                    linkOptions.PluginName = PluginName2.FromFactory(factory);

                    LogLine("\r\n\r\n**** Factory ****", true);
                    factory.TestActions = TestFactory.TestFactoryFault.FactoryActions;

                    LogLine("\r\n* GetFactoryName:", true);
                    PluginInstance.GetFactoryName(factory);

                    factory.TestActions = TestFactory.TestFactoryFault.Ex1;

                    LogLine("\r\n* CreateFactoryPlugin:", true);
                    PluginInstance.CreatePluginSafe(factory, testGuid);

                    LogLine("\r\n* ValidateType: NotExistingNS.NotExistingType:", true);
                    PluginValidator.ValidateType("NotExistingNS.NotExistingType");

                    LogLine("\r\n* ValidateType (test factory ctor):", true);
                    PluginValidator.ValidateType(typeof(TestFactory).FullName);

                    LogLine("\r\n\r\n**** Plugin ****", true);
                    factory.TestActions = TestFactory.TestFactoryFault.PluginActions;

                    LogLine("\r\n* ctor:", true);
                    var testPlugin = linkOptions.Plugin;

                    // Turns on every part fault except the constructor fault for the calls that
                    // follow.
                    factory.TestActions = TestFactory.TestFactoryFault.PartExceptions & ~TestFactory.TestFactoryFault.CtorException;

                    LogLine("\r\n* GetPluginFlags:", true);
                    linkOptions.GetPluginFlags();

                    LogLine("\r\n* GetPluginRegex:", true);
                    linkOptions.GetRegex();

                    LogLine("\r\n* GetPluginToolTip:", true);
                    linkOptions.GetTooltip(null);

                    LogLine("\r\n* GetPluginUrl:", true);
                    linkOptions.GetUrl(null);

                    LogLine("\r\n* PluginExecute:", true);
                    linkOptions.ExecutePlugin(null);

                    LogLine("\r\n* PluginConfigure:", true);
                    linkOptions.ConfigurePlugin();
                }
                catch (Exception ex)
                {
                    LogLine(ex.Message, true);
                }
                finally
                {
                    // Removed even when a step throws, so the handler does not keep logging in
                    // later tests.
                    AppDomain.CurrentDomain.FirstChanceException -= firstChanceHandler;

                    OptionsManager.UnRegisterPluginFactories();
                }
            }
        }

        /// <summary>
        /// Routes the test factory's debug output into the test log.
        /// </summary>
        private void output(string s)
        {
            LogLine(s, true);
        }

        /// <summary>
        /// Logs each level of the exception chain and adds "&gt; " per level. Example: a
        /// PluginException wrapping one inner exception logs "# outer message" and then "# &gt;
        /// inner message". Other exception types are ignored.
        /// </summary>
        void reportException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (e.Exception is PluginException || e.Exception is PluginLoadException)
            {
                string prefix = "# ";
                for (var ex = e.Exception; ex != null; ex = ex.InnerException)
                {
                    LogLine(prefix + ex.Message, true);
                    prefix += "> ";
                }
            }
        }
    }
}
