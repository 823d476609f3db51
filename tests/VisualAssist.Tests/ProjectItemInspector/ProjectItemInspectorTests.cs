using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using TelvoVan.VaCodeInspections.IPC;
using Xunit;

namespace VisualAssist.Tests.ProjectItemInspector
{
    // The inspector as 015 BufferListener.LoadInspector gets it, on a makefile .vcxproj the test writes.
    public class ProjectItemInspectorTests
    {
        // Stands in for VS's VCProjectEngine COM objects: answers calls by name and casts to any VC interface.
        class VC : RealProxy, IRemotingTypeInfo
        {
            readonly Func<string, object[], object> _answer;
            VC(Func<string, object[], object> answer) : base(typeof(IDisposable)) { _answer = answer; }
            public static object Make(Func<string, object[], object> answer) { return new VC(answer).GetTransparentProxy(); }
            public string TypeName { get; set; }
            public bool CanCastTo(Type type, object o) { return true; }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                try { return new ReturnMessage(_answer(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call); }
                catch (Exception e) { return new ReturnMessage(e, call); }
            }
        }

        static IProjectItemInspector LoadInspector()
        {
            var assembly = Assembly.Load("VaCodeInspections.VisualStudio.17.0");
            var type = assembly.GetTypes().FirstOrDefault(t => t.GetInterfaces().Any(i => i == typeof(IProjectItemInspector)));
            return Activator.CreateInstance(type) as IProjectItemInspector;
        }

        readonly string _dir, _project;
        readonly object _vcProject, _vcFile;
        readonly Dictionary<string, string> _props;

        void WriteProject(string define)
        {
            File.WriteAllText(_project, "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><ItemGroup Condition=\"'$(Configuration)'=='Debug'\">" +
                "<ClCompile Include='a.cpp'><AdditionalIncludeDirectories>inc;missing</AdditionalIncludeDirectories>" +
                "<PreprocessorDefinitions>" + define + "</PreprocessorDefinitions><ForcedIncludeFiles>pre.h</ForcedIncludeFiles></ClCompile></ItemGroup></Project>");
        }

        // Makefile configuration: its general/NMake rules answer, the file has no CL tool (InvalidOperationException).
        public ProjectItemInspectorTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "pii" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_dir, "inc"));
            // In VS, MSBuild is found beside devenv; here its folder is named through MSBUILD_EXE_PATH.
            File.WriteAllText(Path.Combine(_dir, "MSBuild.exe"), "");
            Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", Path.Combine(_dir, "MSBuild.exe"));
            _project = Path.Combine(_dir, "mk.vcxproj");
            WriteProject("MK=1");

            _props = new Dictionary<string, string> { { "ConfigurationType", "Makefile" }, { "PlatformToolset", "v142" },
                { "TargetMachine", "MachineX64" }, { "IncludePath", "inc;\"" + _dir + "/none\"" }, { "NMakePreprocessorDefinitions", "NM=1" } };
            var rule = VC.Make((m, a) => _props.TryGetValue((string)a[0], out var v) ? v : "");
            var rules = VC.Make((m, a) => rule);
            var config = VC.Make((m, a) => m == "get_Name" ? "Debug|x64" : m == "get_Rules" ? rules : null);
            var fileConfig = VC.Make((m, a) => m == "get_Name" ? "Debug|x64" : m == "get_ProjectConfiguration" ? config
                : m == "get_Tool" ? throw new InvalidOperationException() : (object)null);
            _vcFile = VC.Make((m, a) => m == "get_FullPath" ? Path.Combine(_dir, "a.cpp") : m == "get_Extension" ? ".cpp"
                : m == "get_FileConfigurations" ? VC.Make((m2, a2) => new[] { fileConfig }.GetEnumerator()) : null);
            _vcProject = VC.Make((m, a) => m == "get_ProjectFile" ? _project : m == "get_ProjectDirectory" ? _dir
                : m == "get_Configurations" ? VC.Make((m2, a2) => new[] { config }.GetEnumerator()) : null);
        }

        [Fact]
        public void MakefileProjectOptionsComeFromTheVcxprojSanitizedAndCached()
        {
            var inspector = (IProjectItemInspector2)LoadInspector();
            inspector.TakeConfigCounters();
            string inc = Path.Combine(_dir, "inc") + ";";
            var o = inspector.GetCompilationOptions(_vcProject, _vcFile, "Debug|x64", false);
            Assert.Equal(inc, o.UserIncludeDirs);
            Assert.Equal(inc, o.SystemIncludeDirs);
            Assert.Equal("NM=1;MK=1", o.Defines);
            Assert.Equal("pre.h", o.ForcedIncludes);
            Assert.Equal("-target;x86_64-pc-windows-msvc19.2.0;-nostdinc", o.Flags);
            Assert.True(o.Is64Bit);
            Assert.Equal("inc;", inspector.GetCompilationOptions(_vcProject, _vcFile, "Debug|x64", true).SystemIncludeDirs);

            // The .vcxproj is read again only after the caches are cleared.
            WriteProject("MK=2");
            Assert.Equal("NM=1;MK=1", inspector.GetCompilationOptions(_vcProject, _vcFile, "Debug|x64", false).Defines);
            var c = inspector.TakeConfigCounters(); // 3 calls, the last 2 from the cache
            Assert.Equal(new long[] { 3, 2, 6, 3 }, new[] { c.Calls, c.CacheHits, c.SanitizeCalls, c.SanitizeCacheHits });
            Assert.Equal(0, inspector.TakeConfigCounters().Calls);
            inspector.ClearProjectOptionsCache();
            Assert.Equal("NM=1;MK=2", inspector.GetCompilationOptions(_vcProject, _vcFile, "Debug|x64", false).Defines);

            var d = inspector.GetDefaultCompilationOptions(Path.Combine(_dir, "b.c"), _project);
            Assert.True(d.CompileAsC);
            Assert.Equal(_dir, d.ProjectDir);
            Assert.Equal("-target;x86_64-pc-windows-msvc19.1.0;", d.Flags);
        }

        [Fact]
        public void OrdinaryProjectGetsTheNMakeDefinesAddedToTheCompilerOnes()
        {
            // Not a makefile configuration, but its NMake rule answers too: the CL rule's defines stay.
            _props["ConfigurationType"] = "Application";
            _props["PreprocessorDefinitions"] = "CL=1";
            Assert.Equal("CL=1;NM=1", ((IProjectItemInspector2)LoadInspector()).GetCompilationOptions(_vcProject, _vcFile, "Debug|x64", false).Defines);
        }
    }
}
