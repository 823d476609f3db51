using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.IPC;
using TextModel;
using Xunit;

namespace VisualAssist.Tests.QuickFix
{
  public class QuickFixTests
  {
    // A finding as the server returns it: trigger span, one action with its replacements, the parsed text.
    static QuickFixSketch Finding(string check, string tooltip, string text, int start, int length, string message, params (int start, int length, string text)[] replacements)
    {
      var action = new QuickFixActionSketch { Message = message };
      foreach (var r in replacements)
        action.Replacements.Add(new ReplacementSketch { pendingSpan = new TrackingSpanData(r.start, r.length, 0), Text = r.text });
      var qfs = new QuickFixSketch { CheckName = check, Tooltip = tooltip, TextBuffer = text, Filename = "a.cpp", pendingTriggerSpan = new TrackingSpanData(start, length, 0), parent = new ParseResultsSketch { data = new ParseData { checker_options = new System.Collections.Generic.Dictionary<string, string>() } } };
      qfs.Actions.Add(action);
      return qfs;
    }

    static string Apply(IQuickFix fix, TextBuffer buffer)
    {
      using (var state = new QuickFixActionCT.ApplyFixesState(null, buffer))
        fix.Actions[0].Apply(state);
      return buffer.CurrentSnapshot.GetText();
    }

    [Fact]
    public void FindingBecomesTheCheckersQuickFixAndEditsTheBuffer()
    {
      const string text = "int *p = 0;\n";
      var buffer = new TextBuffer(text);
      var fix = QuickFixCT.Create(Finding("modernize-use-nullptr", "use nullptr", text, 9, 1, "use nullptr", (9, 1, "nullptr")), buffer.CurrentSnapshot);
      Assert.IsType<QuickFix_Modernize_Use_Nullptr>(fix);
      Assert.Equal("Zero constant can be replaced with nullptr", fix.Tooltip);
      Assert.Equal("Use 'nullptr'", fix.Actions[0].Message);
      Assert.Equal("0", fix.TriggerSpan.GetText(buffer.CurrentSnapshot));
      Assert.Equal("int *p = nullptr;\n", Apply(fix, buffer));
      Assert.False(fix.Valid);

      // a check without a class of its own falls back to the unevaluated checker
      Assert.IsType<QuickFix_UnevaluatedChecker>(QuickFixCT.Create(Finding("misc-unknown", "x", text, 0, 3, "x"), new TextBuffer(text).CurrentSnapshot));
    }

    [Fact]
    public void PostprocessingRulesExpandRewriteOrDecline()
    {
      // readability-container-size-empty: span grows to the modified text, then narrows to 'size'; message rewritten
      const string text = "if (v.size() == 0) {}\n";
      var buffer = new TextBuffer(text);
      var fix = QuickFixCT.Create(Finding("readability-container-size-empty", "the 'empty' method should be used to check for emptiness instead of 'size'", text, 4, 1, "m", (4, 13, "v.empty()")), buffer.CurrentSnapshot);
      Assert.Equal("size", fix.TriggerSpan.GetText(buffer.CurrentSnapshot));
      Assert.Equal("Check emptiness with empty() instead of size()", fix.Tooltip);
      Assert.Equal("Convert to empty()", fix.Actions[0].Message);
      Assert.Equal("if (v.empty()) {}\n", Apply(fix, buffer));

      // modernize-replace-random-shuffle declines the variant without a fix it can offer
      const string r = "std::random_shuffle(v.begin(), v.end());\n";
      var qfs = Finding("modernize-replace-random-shuffle", "x", r, 0, 19, "use an alternative random mechanism", (0, 19, "std::shuffle"));
      Assert.Null(QuickFixCT.Create(qfs, new TextBuffer(r).CurrentSnapshot));
      Assert.Contains("unexpected clang output text", qfs.parent.info.debug_stdout);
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
      Assert.False(Settings.VaLicensed);
    }
  }
}
