using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.IPC.Messages;
using TelvoVan.VaCodeInspections.PW;
using Xunit;

namespace VisualAssist.Tests.ProjectWide
{
    public class ProjectWideTests
    {
        static string TempDir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "pw_test_" + name + "_" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(d);
            return d;
        }

        static R Call<R, M>(M msg) where R : vaIPCnet.Reply where M : vaIPCnet.InvokeMessage
        {
            vaIPCnet.InvokeOnServer.invoke(msg, Instance, out R ret, false);
            return ret;
        }

        static readonly string Instance = "test" + System.Diagnostics.Process.GetCurrentProcess().Id;

        [Fact]
        public void PWStartHoldsTheSolutionDatabaseAndGetsBackWhatItSent()
        {
            // The PW contract over vaIPCnet, as PWServer_client sends it (PWServer_client itself goes through VaWPFTheming's
            // ThreadHelper, which needs WPF): vaIPCnet starts VaCodeInspectionsPWServer.exe from its own folder.
            string dataDir = TempDir("data"), sln = Path.Combine(TempDir("sln"), "Demo.sln");
            try
            {
                var init = Call<PWServer.Initialize.ReturnValue, PWServer.Initialize>(new PWServer.Initialize { SolutionName = "Demo", SolutionPath = sln,
                    DataDir = dataDir, TargetSubDir = "x64", TargetName = "x64", ClientApiLevel = PWServer.ApiLevel });
                Assert.True(init.ok, init.error);
                Assert.Equal(PWServer.ApiLevel, init.ServerApiLevel);
                // the server's database lies where the client's PWSettingsStore looks, and PWDbFolders sees it held
                string solutionDir = PWSettingsStore.SolutionDir(dataDir, "Demo", sln);
                Assert.True(File.Exists(Path.Combine(PWSettingsStore.TargetDbDir(dataDir, "Demo", sln, "x64"), PWServer.DbFileName)));
                Assert.True(PWDbFolders.IsLockedByAnotherInstance(solutionDir));
                Assert.Contains(PWDbFolders.Scan(dataDir, solutionDir, Path.Combine(solutionDir, "x64")), r => r.Dir == solutionDir && r.IsInUse && !r.CanDelete);

                Call<vaIPCnet.Reply, PWServer.InitiateSolutionUpdate>(new PWServer.InitiateSolutionUpdate());
                Call<vaIPCnet.Reply, PWServer.UpdateSolutionProject>(new PWServer.UpdateSolutionProject { Name = "App", Guid = "{A1}", Path = "App.vcxproj",
                    ProjectItems = new List<PWServer.IpcProjectItem> { new PWServer.IpcProjectItem { Name = "main.cpp", FilePath = "c:/src/main.cpp" } } });
                Call<vaIPCnet.Reply, PWServer.UpdateSolutionEnd>(new PWServer.UpdateSolutionEnd());
                var facets = Call<PWServer.GetResultFacets.ReturnValue, PWServer.GetResultFacets>(new PWServer.GetResultFacets());
                Assert.Equal("App", facets.Projects.Single().Name);
                Assert.Equal(new[] { "c:/src/main.cpp" }, facets.FilePaths);
                var results = Call<PWServer.GetResults.ReturnValue, PWServer.GetResults>(new PWServer.GetResults { MaxCount = 100 });
                Assert.True(results.ok);
                Assert.Empty(results.Rows);   // the stand-in runs no analysis

                Assert.True(Call<PWServer.Quit.ReturnValue, PWServer.Quit>(new PWServer.Quit()).was_idle);
                for (int i = 0; i < 50 && vaIPCnet.InvokeOnServer.is_server_running<PWServer.Quit>(Instance); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.False(PWDbFolders.IsHeldByAServer(solutionDir));
            }
            finally
            {
                vaIPCnet.Client.StopServerInstance(vaIPCnet.InvokeOnServer.get_instance_name<PWServer.Quit>(Instance), true);
                Directory.Delete(dataDir, true);
            }
        }

        [Fact]
        public void SettingsStoresRoundTrip()
        {
            // PWconfig.json of a solution: a group it overrides wins over the global file's, the rest is the global one
            string dataDir = TempDir("store");
            string sln = Path.Combine(dataDir, "Demo.sln");
            var sol = new PWSettings();
            sol.Startup.Overridden = true;
            sol.Startup.Mode = PWStartupMode.DisabledUseOldCI;
            sol.Fanout.Threshold = 3;
            PWSettingsStore.SaveSolution(sol, dataDir, "Demo", sln);
            var global = PWSettings.FromJson("{\"SendUnsavedBuffersToPW\": false}");   // the old flat name
            global.Fanout.Threshold = 9;
            var eff = PWSettingsStore.Effective(global, PWSettingsStore.LoadSolution(dataDir, "Demo", sln));
            Assert.Equal(PWStartupMode.DisabledUseOldCI, eff.Startup.Mode);
            Assert.Equal(9, eff.Fanout.Threshold);
            Assert.False(eff.Buffers.SendUnsaved);

            // the per-solution UI state file, under the open solution's folder
            VaPWClangPkg._pwSolutionName = "Demo";
            VaPWClangPkg._pwSolutionPath = sln;
            VaPWClangPkg._pwDataDir = dataDir;
            try
            {
                new SolutionPWConfigStore("Results").SetString("GroupBy", "File");
                Assert.Equal("File", new SolutionPWConfigStore("Results").GetString("GroupBy"));
                Assert.Null(new SolutionPWConfigStore("Queue").GetString("GroupBy"));
                Assert.True(File.Exists(Path.Combine(PWSettingsStore.SolutionDir(dataDir, "Demo", sln), SolutionPWConfigStore.FileName)));
            }
            finally
            {
                VaPWClangPkg._pwSolutionName = VaPWClangPkg._pwSolutionPath = VaPWClangPkg._pwDataDir = null;
                Directory.Delete(dataDir, true);
            }

            Registry.Initialize(@"Software\VisualAssistTests\PW" + Guid.NewGuid().ToString("N"));
            var reg = new RegistryPWConfigStore("Stats");
            reg.SetInt("PollInterval_ms", 250);
            reg.SetString("GroupBy", "Checker");
            Assert.Equal(250, reg.GetInt("PollInterval_ms", 1000));
            Assert.Equal("Checker", reg.GetString("GroupBy"));
            Assert.Equal(7, reg.GetInt("Missing", 7));
        }
    }
}
