using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using vaIPCnet;
using Xunit;

namespace VisualAssist.Tests.CodeInspectionsServer
{
    // Each test talks to its own VaCodeInspectionsServer.exe process (instance suffix), launched by vaIPCnet.
    public class CIServerTests
    {
        static string Suffix(string name) { return name + System.Diagnostics.Process.GetCurrentProcess().Id; }

        [DataContract, Server("VaCodeInspectionsServer.exe"), Service("CI"), Class("SourceManager"), QuickCall]
        public class Bogus : InvokeMessage { }

        [DataContract]
        public class Failing : InvokeMessage { }
        public class FailingHandler { public static Reply Run(Failing msg) { throw new FileNotFoundException("no such buffer"); } }

        [Fact]
        public void ServerStartsAnswersVersionAndCheckersAndShutsDown()
        {
            string inst = Suffix("start");
            SourceManager.Initialize.ReturnValue init;
            InvokeOnServer.invoke(new SourceManager.Initialize { tempDir = Path.GetTempPath() }, inst, out init, false);
            Assert.StartsWith("14.", init.version);
            Assert.True(InvokeOnServer.is_server_running<SourceManager.Shutdown>(inst));

            SourceManager.GetAvailableCheckers.ReturnValue checkers;
            InvokeOnServer.invoke(new SourceManager.GetAvailableCheckers(), inst, out checkers, false);
            Assert.Contains(checkers.checkers, c => c.Name == "modernize-use-nullptr");

            InvokeOnServer.invoke(new SourceManager.Shutdown(), inst, false);
            System.Threading.Thread.Sleep(500);
            Assert.False(InvokeOnServer.is_server_running<SourceManager.Shutdown>(inst));
        }

        [Fact]
        public void ParseReportsClangTidyFixesOfTheUnsavedBuffer()
        {
            string inst = Suffix("parse");
            string file = Path.Combine(Path.GetTempPath(), "ci_test_" + inst + ".cpp");
            File.WriteAllText(file, "int main() { return 0; }\n");
            try
            {
                ConstructorReply ctor;
                InvokeOnServer.invoke(new FileParser.Constructor { filePath = file, compilationOptions = new CompilationOptions { CppStd = 17 } }, inst, out ctor, false);
                string buffer = "int main() {\n  int *p = 0;\n  return p != nullptr;\n}\n";
                FileParser.Parse.ReturnValue parsed;
                InvokeOnServer.invoke(new FileParser.Parse { instance = ctor.instance, data = new ParseData {
                    modified_files = new Dictionary<string, string> { { file, buffer } }, checker_filter = "-*,modernize-use-nullptr" } }, inst, out parsed, false);

                Assert.Equal(SuccessType.success, parsed.results.info.success);
                var fix = parsed.results.Fixes.Single();
                Assert.Equal("modernize-use-nullptr", fix.CheckName);
                Assert.Equal("use nullptr", fix.Tooltip);
                Assert.Equal(1, fix.TriggerLine);
                var r = fix.Actions.Single().Replacements.Single();
                Assert.Equal("nullptr", r.Text);
                Assert.Equal(buffer.IndexOf('0'), r.pendingSpan.start);
                Assert.Equal(1, r.pendingSpan.length);

                // a fix of more than 64 replacements is also left to claim by its token (015's equals-default action does)
                string fields = string.Concat(Enumerable.Range(0, 70).Select(i => " int a" + i + ";"));
                InvokeOnServer.invoke(new FileParser.Parse { instance = ctor.instance, data = new ParseData {
                    modified_files = new Dictionary<string, string> { { file, "struct S {" + fields + " S() {} };\n" } }, checker_filter = "-*,cppcoreguidelines-pro-type-member-init" } }, inst, out parsed, false);
                var large = parsed.results.Fixes.Single().Actions.Single();
                Assert.Equal(70, large.Replacements.Count);
                FileParser.ClaimReplacementsNew.ReturnValue claimed;
                InvokeOnServer.invoke(new FileParser.ClaimReplacementsNew { token = large.Replacements_new__token }, inst, out claimed, false);
                Assert.Equal(70, claimed.replacements.Count);

                InvokeOnServer.invoke(new FileParser.Enable { instance = ctor.instance, enabled = false }, inst, false);
                Reply dump;
                InvokeOnServer.invoke(new FileParser.DumpAll(), inst, out dump, false);
                Assert.Equal(file + " (disabled)", dump.debug_reply);

                CheckInstanceReply check;
                InvokeOnServer.invoke(new FileParser.CheckInstance { instance = ctor.instance }, inst, out check, false);
                Assert.True(check.ok);
                InvokeOnServer.invoke(new FileParser.Destructor { instance = ctor.instance }, inst, false);
                InvokeOnServer.invoke(new FileParser.CheckInstance { instance = ctor.instance }, inst, out check, false);
                Assert.False(check.ok);
            }
            finally
            {
                Client.StopServerInstance(InvokeOnServer.get_instance_name<FileParser.Parse>(inst), true);
                File.Delete(file);
            }
        }

        [Fact]
        public void KilledServerIsRestartedAsTheCallbackSaysAndTheClientIsToldSo()
        {
            string inst = Suffix("crash"), name = InvokeOnServer.get_instance_name<SourceManager.Initialize>(inst);
            var calls = new List<System.DateTime[]>();
            InvokeOnServer.RegisterServerRestartingCallback(name, history => { calls.Add(history); return true; });
            try
            {
                SourceManager.Initialize.ReturnValue init;
                InvokeOnServer.invoke(new SourceManager.Initialize(), inst, out init, false);
                var server = System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "vaIPCnet", name + ".port")).Split(' ')[1]));
                server.Kill();
                server.WaitForExit();
                InvokeOnServer.invoke(new SourceManager.Initialize(), inst, out init, false);
                Assert.StartsWith("14.", init.version);
                Assert.Equal(2, calls.Count);
                Assert.Single(calls[0]);
                Assert.Null(calls[1]);
            }
            finally
            {
                InvokeOnServer.UnregisterServerRestartingCallback(name);
                Client.StopServerInstance(name, true);
            }
        }

        [Fact]
        public void MacroExpansionParseReturnsThePreprocessedBufferWithComments()
        {
            string inst = Suffix("macro");
            string file = Path.Combine(Path.GetTempPath(), "ci_test_" + inst + ".cpp");
            File.WriteAllText(file, "int saved;\n");
            try
            {
                ConstructorReply ctor;
                InvokeOnServer.invoke(new FileParser.Constructor { filePath = file, compilationOptions = new CompilationOptions { CppStd = 17 } }, inst, out ctor, false);
                // as 017's EnhancedMacroResolver sends it: the lines above the macro, #endif padding, the macro between marks
                string buffer = "#define SQ(x) ((x)*(x))\n#endif\n// macro to expand: SQ(3)\n//<<<g\nSQ(3)\n//>>>g";
                FileParser.Parse.ReturnValue parsed;
                InvokeOnServer.invoke(new FileParser.Parse { instance = ctor.instance, data = new ParseData { flags = ParseFlags.expand_macro,
                    modified_files = new Dictionary<string, string> { { file, buffer } } } }, inst, out parsed, false);
                Assert.Contains("// macro to expand: SQ(3)\n//<<<g\n((3)*(3))\n//>>>g", parsed.results.info.debug_stdout);
                Assert.Contains("#endif without #if", parsed.results.info.debug_stderr);
            }
            finally
            {
                Client.StopServerInstance(InvokeOnServer.get_instance_name<FileParser.Parse>(inst), true);
                File.Delete(file);
            }
        }

        [Fact]
        public void FormatCodeRunsClangFormat()
        {
            string inst = Suffix("format");
            try
            {
                FileParser.FormatCode.ReturnValue ret;
                InvokeOnServer.invoke(new FileParser.FormatCode { code = "int  main( ){return 0;}", style = FormatStyle.Microsoft, column_limit = 80, indent_width = 2 }, inst, out ret, false);
                Assert.Equal("int main()\n{\n  return 0;\n}", ret.formatted_code);
            }
            finally
            {
                Client.StopServerInstance(InvokeOnServer.get_instance_name<FileParser.FormatCode>(inst), true);
            }
        }

        [Fact]
        public void UnknownMessageGetsTheDispatcherErrorReply()
        {
            string inst = Suffix("unknown");
            try
            {
                var e = Assert.Throws<ServerException>(() => { Reply r; InvokeOnServer.invoke(new Bogus(), inst, out r, false); });
                Assert.Equal("Unsupported invoke message: SourceManager : Bogus", e.Message);
                Reply quiet;
                InvokeOnServer.invoke(new Bogus(), inst, out quiet, true);
                Assert.Null(quiet);
            }
            finally
            {
                Client.StopServerInstance(InvokeOnServer.get_instance_name<Bogus>(inst), true);
            }
        }

        [Fact]
        public void HandlerErrorIsRepliedWithItsOwnMessage()
        {
            Dispatcher.AddInvokeHandler<Failing, FailingHandler>("Tests", "Failing");
            string reply = Dispatcher.Dispatch("tests", "CI", JSON.Serialize(new Failing { _class = "Tests", method = "Failing" }), false);
            Assert.Equal("no such buffer", JSON.Deserialize<Reply>(reply).error_message);
        }
    }
}
