// CIServerRegistration: the server side of the CI protocol (was in the C++/CLI VaCodeInspections.Interop.dll with clang
// built in). Here each parse runs Debian's clang-tidy with exported fixes (a macro-expansion parse runs clang-14 -E -C);
// FormatCode runs clang-format.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TelvoVan.VaCodeInspections.IPC.Messages;
using vaIPCnet;
using YamlDotNet.RepresentationModel;

namespace TelvoVan.VaCodeInspections.IPC
{
    public static class CIServerRegistration
    {
        const int LargeReplacementSet = 64;

        public static void main(string[] args)
        {
            RegisterHandlers();
            Server.RunServer<CIServer>("CI", args);
        }

        // in simulation mode the client process serves the CI messages itself
        public static void simulation_1_2_initialize()
        {
            RegisterHandlers();
            SendToServerSimulator.main__simulation_2 = main;
        }

        static void RegisterHandlers()
        {
            Register<SourceManager.Initialize>();
            Register<SourceManager.GetAvailableCheckers>();
            Register<SourceManager.EnableLogging>();
            Register<SourceManager.Shutdown>();
            Register<SourceManager.ClearCaches>();
            Register<FileParser.Constructor>();
            Register<FileParser.Destructor>();
            Register<FileParser.CheckInstance>();
            Register<FileParser.Enable>();
            Register<FileParser.Parse>();
            Register<FileParser.get_filePath>();
            Register<FileParser.ClaimReplacementsNew>();
            Register<FileParser.FormatCode>();
            Register<FileParser.DumpAll>();
        }

        static void Register<M>() where M : InvokeMessage
        {
            Target t = InvokeOnServer.GetTarget<M>();
            Dispatcher.AddInvokeHandler<M, Handlers>(t._class, t.method);
        }

        class CIServer : Server.IIpcServerProcessCallback, IDisposable
        {
            public void OnEndProcess() { Logger.CloseLogFile(); }
            public void OnError(string msg) { Logger.Log(msg); }
            public Server.IIpcServerConnectionCallback CreateCallbackInstance() { return new Connection(); }
            public void ReleaseConnection(Server.IIpcServerConnectionCallback conn) { }
            public void Dispose() { }
        }

        class Connection : Server.IIpcServerConnectionCallback
        {
            Server.IIpcServerConnectionThread ct;
            public void OnThreadStart(Server.IIpcServerConnectionThread ct) { this.ct = ct; }
            public void OnThreadEnd() { }
            public void OnError(string msg) { Logger.Log(msg); }
            public void OnRequest(byte[] data) { ct.WriteToClient(Encoding.UTF8.GetBytes(Dispatcher.Dispatch("VaCodeInspectionsServer.exe", "CI", Encoding.UTF8.GetString(data), false)), true); }
            public void OnNotify(byte[] data) { Dispatcher.Dispatch("VaCodeInspectionsServer.exe", "CI", Encoding.UTF8.GetString(data), true); }
            public void OnCancelResponse() { }
        }

        class Parser
        {
            public string filePath;
            public CompilationOptions options;
            public bool enabled = true;
        }

        static string tempDir = Path.GetTempPath();
        static List<CheckerInfo> checkers;
        static uint parse_no;
        static int last_token;
        static readonly Dictionary<int, List<ReplacementSketch>> claimable = new Dictionary<int, List<ReplacementSketch>>();
        static readonly List<Parser> parsers = new List<Parser>();

        static string Run(string tool, string args, string stdin, out string stderr, out int exitCode)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin != null };
            if (stdin != null)
                psi.StandardOutputEncoding = Encoding.UTF8;
            using (var p = Process.Start(psi))
            {
                if (stdin != null)
                {
                    var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                    w.Write(stdin);
                    w.Close();
                }
                var err = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                stderr = err.Result;
                exitCode = p.ExitCode;
                return stdout;
            }
        }

        static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(';').Select(s => s.Trim().Trim('"')).Where(s => s.Length > 0);
        }

        static string CompileArgs(CompilationOptions o, ParseFlags flags)
        {
            var a = new List<string>();
            a.Add(o.CompileAsC ? "-xc" : (flags & ParseFlags.IsHeaderFile) != 0 ? "-xc++-header" : "-xc++");
            if (!o.CompileAsC && o.CppStd > 0)
                a.Add(o.CppStd == 99 ? "-std=c++2b" : "-std=c++" + o.CppStd);
            a.AddRange(Split(o.SystemIncludeDirs).Select(d => "-isystem" + Quote(d)));
            a.AddRange(Split(o.UserIncludeDirs).Select(d => "-I" + Quote(d)));
            a.AddRange(Split(o.ForcedIncludes).Select(d => "-include " + Quote(d)));
            a.AddRange(Split(o.Defines).Select(d => "-D" + Quote(d)));
            a.AddRange(Split(o.Flags).Select(Quote));
            return string.Join(" ", a);
        }

        public sealed class Handlers
        {
            public static Reply Initialize(SourceManager.Initialize m)
            {
                if (!string.IsNullOrEmpty(m.tempDir))
                    tempDir = m.tempDir;
                string stderr; int rc;
                string v = Run("clang-tidy", "--version", null, out stderr, out rc);
                int i = v.IndexOf("version ");
                return new SourceManager.Initialize.ReturnValue { version = i < 0 ? v.Trim() : v.Substring(i + 8).Split('\n')[0].Trim() };
            }

            public static Reply GetAvailableCheckers(SourceManager.GetAvailableCheckers m)
            {
                if (checkers == null)
                {
                    string stderr; int rc;
                    checkers = Run("clang-tidy", "-list-checks -checks=*", null, out stderr, out rc).Split('\n')
                        .Where(l => l.StartsWith("    ")).Select(l => new CheckerInfo { Name = l.Trim() }).ToList();
                }
                return new SourceManager.GetAvailableCheckers.ReturnValue { checkers = checkers };
            }

            public static Reply EnableLogging(SourceManager.EnableLogging m)
            {
                if (m.enable)
                    Logger.OpenLogFile();
                else
                    Logger.CloseLogFile();
                return null;
            }

            public static Reply Shutdown(SourceManager.Shutdown m)
            {
                Server.RequestStop();
                return null;
            }

            public static Reply ClearCaches(SourceManager.ClearCaches m)
            {
                checkers = null;
                lock (claimable)
                    claimable.Clear();
                return null;
            }

            public static Reply Constructor(FileParser.Constructor m)
            {
                var p = new Parser { filePath = m.filePath, options = m.compilationOptions ?? new CompilationOptions() };
                lock (parsers)
                    parsers.Add(p);
                return new ConstructorReply { instance = Instances.Add(p) };
            }

            public static Reply Destructor(FileParser.Destructor m)
            {
                lock (parsers)
                    parsers.Remove(Instances.Get<Parser>(m.instance));
                Instances.Remove(m.instance);
                return null;
            }

            public static Reply CheckInstance(FileParser.CheckInstance m)
            {
                return new CheckInstanceReply { ok = Instances.Get<Parser>(m.instance) != null };
            }

            public static Reply Enable(FileParser.Enable m)
            {
                Get(m.instance).enabled = m.enabled;
                return null;
            }

            public static Reply get_filePath(FileParser.get_filePath m)
            {
                return new FileParser.get_filePath.ReturnValue { path = Get(m.instance).filePath };
            }

            public static Reply DumpAll(FileParser.DumpAll m)
            {
                string dump;
                lock (parsers)
                    dump = string.Join("\n", parsers.Select(p => p.filePath + (p.enabled ? "" : " (disabled)")));
                Logger.Log("[DumpAll] " + dump);
                return new Reply { debug_reply = dump };
            }

            public static Reply ClaimReplacementsNew(FileParser.ClaimReplacementsNew m)
            {
                List<ReplacementSketch> list;
                lock (claimable)
                    if (claimable.TryGetValue(m.token, out list))
                        claimable.Remove(m.token);
                return new FileParser.ClaimReplacementsNew.ReturnValue { replacements = list };
            }

            public static Reply FormatCode(FileParser.FormatCode m)
            {
                string style = string.Format("{{BasedOnStyle: {0}, ColumnLimit: {1}, IndentWidth: {2}, UseTab: {3}}}", m.style, m.column_limit, m.indent_width, m.use_tabs ? "ForIndentation" : "Never");
                string stderr; int rc;
                string code = Run("clang-format", "--style=" + Quote(style), m.code ?? "", out stderr, out rc);
                return new FileParser.FormatCode.ReturnValue { formatted_code = rc == 0 ? code : null, error_message = rc == 0 ? null : stderr };
            }

            public static Reply Parse(FileParser.Parse m)
            {
                Parser parser = Get(m.instance);
                parser.enabled = true;
                return new FileParser.Parse.ReturnValue { results = ParseFile(parser, m.data ?? new ParseData()) };
            }
        }

        static Parser Get(Instance instance)
        {
            var p = Instances.Get<Parser>(instance);
            if (p == null)
                throw new ServerException("Unknown FileParser instance " + instance);
            return p;
        }

        static ParseResultsSketch ParseFile(Parser parser, ParseData data)
        {
            var res = new ParseResultsSketch { data = data, vsbuffers = new List<string>() };
            res.info.parse_no = ++parse_no;
            res.info.parse_guid = Guid.NewGuid();
            string work = Path.Combine(tempDir, "VaCodeInspections", res.info.parse_guid.ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var contents = new Dictionary<string, string>();
                var args = new StringBuilder();
                string overlay = null;
                if (data.modified_files != null && data.modified_files.Count > 0)
                {
                    // unsaved buffers are laid over the real files
                    var roots = new List<string>();
                    foreach (var kv in data.modified_files)
                    {
                        string path = Path.GetFullPath(kv.Key), buf = Path.Combine(work, roots.Count + ".buf");
                        File.WriteAllText(buf, kv.Value, new UTF8Encoding(false));
                        contents[path] = kv.Value;
                        roots.Add(string.Format("{{\"name\":{0},\"type\":\"file\",\"external-contents\":{1}}}", Quote(path), Quote(buf)));
                    }
                    overlay = Path.Combine(work, "overlay.yaml");
                    File.WriteAllText(overlay, "{\"version\":0,\"use-external-names\":false,\"roots\":[" + string.Join(",", roots) + "]}");
                    args.Append(" --vfsoverlay=" + Quote(overlay));
                }
                if ((data.flags & ParseFlags.expand_macro) != 0)
                    return Preprocess(res, parser, data.flags, overlay);
                string checks = string.IsNullOrEmpty(data.checker_filter) ? "" : data.checker_filter;
                var warnings = (data.warning_filter ?? "").Split(',').Where(w => w.StartsWith("-W")).ToList();
                if (warnings.Count > 0)
                    checks += ",clang-diagnostic-*";
                if (checks.Length > 0)
                    args.Append(" --checks=" + Quote(checks));
                if (data.checker_options != null && data.checker_options.Count > 0)
                    args.Append(" --config=" + Quote("{CheckOptions: [" + string.Join(", ", data.checker_options.Select(kv => "{key: '" + kv.Key + "', value: '" + kv.Value.Replace("'", "''") + "'}")) + "]}"));
                if ((data.flags & ParseFlags.OnlyMainFile) == 0)
                    args.Append(" --header-filter=.*");
                if ((data.flags & ParseFlags.ExcludeSystemDirectories) == 0)
                    args.Append(" --system-headers");
                string fixes = Path.Combine(work, "fixes.yaml");
                args.Append(" --export-fixes=" + Quote(fixes) + " " + Quote(Path.GetFullPath(parser.filePath)) + " -- " + CompileArgs(parser.options, data.flags));
                foreach (var w in warnings)
                    args.Append(" " + w);

                res.info.debug_params = "clang-tidy" + args;
                string stderr; int rc;
                res.info.debug_stdout = Run("clang-tidy", args.ToString(), null, out stderr, out rc);
                res.info.debug_stderr = stderr;
                if (!File.Exists(fixes))
                {
                    res.info.success = rc == 0 ? SuccessType.success_empty : SuccessType.failed_no_output;
                    return res;
                }
                res.info.debug_yaml = File.ReadAllText(fixes);
                ReadFixes(res, contents);
                res.info.success = res.Fixes.Count > 0 ? SuccessType.success : rc == 0 ? SuccessType.success_empty : SuccessType.failed_no_output;
            }
            catch (Exception e)
            {
                Logger.Log(e);
                res.info.success = SuccessType.failed;
                res.info.debug_stderr += e.Message;
            }
            finally
            {
                res.info.end_time = DateTime.Now;
                try { Directory.Delete(work, true); } catch (Exception) { }
            }
            return res;
        }

        // macro expansion: clang's preprocessor output with comments kept (the caller finds its marker lines in it)
        static ParseResultsSketch Preprocess(ParseResultsSketch res, Parser parser, ParseFlags flags, string overlay)
        {
            string args = "-E -C" + (overlay == null ? "" : " -ivfsoverlay " + Quote(overlay)) + " " + CompileArgs(parser.options, flags) + " " + Quote(Path.GetFullPath(parser.filePath));
            res.info.debug_params = "clang-14 " + args;
            string stderr; int rc;
            res.info.debug_stdout = Run("clang-14", args, null, out stderr, out rc);
            res.info.debug_stderr = stderr;
            res.info.success = res.info.debug_stdout.Length > 0 ? SuccessType.success : SuccessType.failed_no_output;
            return res;
        }

        static void ReadFixes(ParseResultsSketch res, Dictionary<string, string> contents)
        {
            var yaml = new YamlStream();
            yaml.Load(new StringReader(res.info.debug_yaml));
            var diags = ((YamlMappingNode)yaml.Documents[0].RootNode).Children.FirstOrDefault(c => c.Key.ToString() == "Diagnostics").Value as YamlSequenceNode;
            if (diags == null)
                return;
            var buffer_ids = new Dictionary<string, int>(); // the client takes each fix's text from vsbuffers[TextBuffer_id]
            foreach (YamlMappingNode d in diags)
            {
                var msg = (YamlMappingNode)d["DiagnosticMessage"];
                string file = msg["FilePath"].ToString();
                if (file.Length == 0)
                    continue;
                string text;
                if (!contents.TryGetValue(file, out text))
                    contents[file] = text = File.ReadAllText(file);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                Func<int, int> pos = off => Encoding.UTF8.GetCharCount(bytes, 0, Math.Min(off, bytes.Length));

                int buffer_id;
                if (!buffer_ids.TryGetValue(file, out buffer_id))
                {
                    buffer_ids[file] = buffer_id = res.vsbuffers.Count;
                    res.vsbuffers.Add(text);
                }
                var qf = new QuickFixSketch { CheckName = d["DiagnosticName"].ToString(), Tooltip = msg["Message"].ToString(), Filename = file, TextBuffer_id = (uint)buffer_id };
                int start = pos(int.Parse(msg["FileOffset"].ToString()));
                qf.TriggerLine = text.Take(start).Count(ch => ch == '\n');
                var action = new QuickFixActionSketch { Message = qf.Tooltip };
                YamlNode reps;
                if (msg.Children.TryGetValue(new YamlScalarNode("Replacements"), out reps))
                    foreach (YamlMappingNode r in (YamlSequenceNode)reps)
                    {
                        if (r["FilePath"].ToString() != file)
                            continue;
                        int offset = int.Parse(r["Offset"].ToString()), s = pos(offset), e = pos(offset + int.Parse(r["Length"].ToString()));
                        action.Replacements.Add(new ReplacementSketch { pendingSpan = new TrackingSpanData(s, e - s, 0), Text = r["ReplacementText"].ToString() });
                    }
                qf.pendingTriggerSpan = new TrackingSpanData(start, action.Replacements.Count > 0 && action.Replacements[0].pendingSpan.start == start ? action.Replacements[0].pendingSpan.length : 0, 0);
                if (action.Replacements.Count > LargeReplacementSet)
                {
                    lock (claimable)
                    {
                        action.Replacements_new__token = ++last_token;
                        claimable[last_token] = action.Replacements;
                    }
                }
                if (action.Replacements.Count > 0)
                    qf.Actions.Add(action);
                qf.parent = res;
                res.Fixes.Add(qf);
            }
        }
    }
}
