using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using TextModel;
using vaIPCnet;
using Xunit;

namespace VisualAssist.Tests.QuickFix
{
  public class QuickFixTests
  {
    // FileParser_client over vaIPCnet without InvokeOnServer2 (its ThreadHelper needs WPF). As Parse2: filter, options (015's
    // default VirtualHandling "remove" reads the fix's text for the 'virtual' clang removes), each fix's parent.
    class ServerFileParser : IFileParser2
    {
      readonly string inst;
      readonly Instance instance;
      public ServerFileParser(string inst, string file, CompilationOptions options)
      {
        ConstructorReply ctor;
        InvokeOnServer.invoke(new FileParser.Constructor { filePath = file, compilationOptions = options }, inst, out ctor, false);
        this.inst = inst; instance = ctor.instance; filePath = file; compilationOptions = options;
      }
      public string filePath { get; }
      public CompilationOptions compilationOptions { get; }
      public bool broken => false;
      public string exception => null;
      public bool CheckInstance() => true;
      public void Enable(bool enabled) { }
      public void Dispose() { }
      public ParseResultsSketch Parse(ParseData data) => null;
      public ParseResultsSketch Parse(ParseFlags flags, Dictionary<string, string> modified_files, out string skipped, string project_dir = null)
      {
        skipped = null;
        FileParser.Parse.ReturnValue ret;
        InvokeOnServer.invoke(new FileParser.Parse { instance = instance, data = new ParseData { flags = flags, modified_files = modified_files,
          checker_filter = "-*,modernize-use-nullptr,modernize-use-override", checker_options = new Dictionary<string, string> { { "modernize-use-override.VA.VirtualHandling", "remove" } } } }, inst, out ret, false);
        ret.results.Fixes.ForEach(f => f.parent = ret.results);
        return ret.results;
      }
    }

    static string Apply(IEnumerable<IQuickFix> fixes, TextBuffer buffer)
    {
      using (var state = new QuickFixActionCT.ApplyFixesState(null, buffer))
        foreach (var fix in fixes)
          fix.Actions[0].Apply(state);
      return buffer.CurrentSnapshot.GetText();
    }

    [Fact]
    public void ServersParseReplyBecomesQuickFixesThatEditTheBuffers()
    {
      // Server reply → ParseResultsCT (cached by the .cpp, with its header) → checkers → edited buffers. Options: ProjectItemInspector's
      // defaults; only their "-target;x86_64-pc-windows-msvc…" defines the _MSC_VER the findings need.
      string inst = "quickfix" + System.Diagnostics.Process.GetCurrentProcess().Id, dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), inst)).FullName;
      string cpp = Path.Combine(dir, "a.cpp"), h = Path.Combine(dir, "a.h");
      File.WriteAllText(h, "struct B { virtual void f(); };\nstruct D : B { virtual void f(); };\n");
      File.WriteAllText(cpp, "#ifdef _MSC_VER\n#include \"a.h\"\nint *p = 0;\n#endif\n");
      Settings.EnableIssuesInHeadersFeature = true;
      Settings.EnableIssuesInHeaders = true;
      try
      {
        var options = ((IProjectItemInspector)System.Activator.CreateInstance("VaCodeInspections.VisualStudio.17.0", "TelvoVan.VaCodeInspections.VisualStudio.ProjectItemInspector").Unwrap()).GetDefaultCompilationOptions(cpp, null);
        var cppBuffer = new TextBuffer(File.ReadAllText(cpp));
        var results = ParseResultsCT.Parse(new ServerFileParser(inst, cpp, options), cppBuffer.CurrentSnapshot, out _);
        Assert.Equal(2, results.AllFixes.Count);
        Assert.IsType<QuickFix_Modernize_Use_Nullptr>(results.CurrentFileFixes.Single());
        Assert.Equal("#ifdef _MSC_VER\n#include \"a.h\"\nint *p = nullptr;\n#endif\n", Apply(results.CurrentFileFixes, cppBuffer));

        var hBuffer = new TextBuffer(File.ReadAllText(h));
        var ofHeader = ParseResultsCT.FromCache(hBuffer.CurrentSnapshot, h).CurrentFileFixes;
        Assert.Equal("Override function without 'override' specifier", ofHeader.Single().Tooltip);
        Assert.Equal("struct B { virtual void f(); };\nstruct D : B { virtual void f() override; };\n", Apply(ofHeader, hBuffer));
        Assert.True(ParseResultsCT.GetAllRelatedFilenamesFromCache(h, out var related, false));
        Assert.Equal(new[] { ParseResultsCT.NormalizePath(cpp) }, related);
        new ParseResultsCT().UpdateCache(null, cpp); // drops the .cpp's entry
        Assert.Throws<ParseResultsCT.FixesNotInCacheException>(() => ParseResultsCT.FromCache(cppBuffer.CurrentSnapshot, cpp));

        // no such file: clang-tidy fails with no finding, so the parse failed
        Assert.False(ParseResultsCT.Parse(new ServerFileParser(inst, Path.Combine(dir, "gone.cpp"), options), cppBuffer.CurrentSnapshot, out _).info.success.has_succeeded());
      }
      finally
      {
        Settings._EnableIssuesInHeadersFeature = null;
        Client.StopServerInstance(InvokeOnServer.get_instance_name<FileParser.Parse>(inst), true);
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void CatalogFindsCheckersWithLevelsRegistryNamesAndOptions()
    {
      // The set files and the filter built from them go through CheckerConfigurationPage (a VAOpsWPF.VaOpsPage: its base
      // needs PresentationCore, which Mono lacks); the checkers' levels, categories, sets, registry names and options are tested here.
      typeof(QuickFixCatalog).GetMethod("CreateDefaultCheckerConfigurations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
      QuickFixCatalog.CreateDefaultLevelConfigurations();

      var nullptr = QuickFixCatalog.AllCheckers.Single(c => c.Name == "modernize-use-nullptr");
      Assert.Equal(QuickFixLevel.Suggestion, nullptr.DefaultLevel);
      Assert.Equal(QuickFixCategory.BestPractices, nullptr.Category);
      Assert.Equal(HardcodedSets.VADefault | HardcodedSets.SafeCpp, nullptr.hardcodedSets);
      Assert.Equal("UseNullptr", nullptr.RegistryKey);
      Assert.True(QuickFixCatalog.AllCheckers.Single(c => c.Name == "modernize-use-override").Options.ContainsKey("VA.VirtualHandling"));
      Assert.Equal("Level 3", QuickFixCatalog.GetLevelConfiguration(QuickFixLevel.Suggestion).FriendlyName);
    }

    [Fact]
    public void SettingsRoundTripThroughTheRegistry()
    {
      Registry.Initialize(@"Software\VisualAssistTests\CodeInspections" + System.Guid.NewGuid().ToString("N"));
      Settings.Load();
      Settings.AutoReparse = !Settings.AutoReparse;
      bool expected = Settings.AutoReparse;
      Settings.SelectedCheckersSet = "C++ Safety";
      Settings.Save();
      Settings.AutoReparse = !expected;
      Settings.SelectedCheckersSet = "x";
      Settings.Load();
      Assert.Equal(expected, Settings.AutoReparse);
      Assert.Equal("C++ Safety", Settings.SelectedCheckersSet);
    }
  }
}
