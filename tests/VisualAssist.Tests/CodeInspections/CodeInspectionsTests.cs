using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.IPC;
using Xunit;

namespace VisualAssist.Tests.CodeInspections
{
  public class CodeInspectionsTests
  {
    [Fact]
    public void InspectionsStayOffUnlicensed()
    {
      // BufferListener and VaPWClangPkg start nothing unless the core says licensed; its stand-in never does.
      Assert.False(Settings.VaLicensed);
    }

    [Fact]
    public void BufferListenerPathsAndQueue()
    {
      Assert.Equal(new Uri(Path.Combine(Path.GetTempPath(), "A.CPP")).LocalPath.ToLowerInvariant(), BufferListener.NormalizeFilePath(Path.Combine(Path.GetTempPath(), "A.CPP")));
      Assert.Equal("not a path?", BufferListener.NormalizeFilePath("not a path?"));
      Assert.Null(BufferListener.NormalizeFilePath(null));
      var queue = new LinkedList<int>(new[] { 1, 2, 3, 4 });
      BufferListener.RemoveIf(queue, i => i % 2 == 0, reverse: true);
      Assert.Equal(new[] { 1, 3 }, queue);
    }

    [Fact]
    public void FileParserTakesTheVsYearFromTheToolsetElseTheVsVersion()
    {
      // BufferListener.RebuildFileParser hands the project's options to FileParser_client.Create, which sets the
      // VS year before it calls the server (no server here: Create answers null).
      var byToolset = new CompilationOptions { PlatformToolset = "v142", VSVer = "17.4" };
      var byVsVer = new CompilationOptions { PlatformToolset = "ClangCL", VSVer = "17.4" };
      Assert.Null(FileParser_client.Create("a.cpp", byToolset));
      FileParser_client.Create("a.cpp", byVsVer);
      Assert.Equal(2019u, byToolset.VSVer_year);
      Assert.Equal(2022u, byVsVer.VSVer_year);
      Assert.Equal(4u, byVsVer.VSVer_update);
    }

    [Fact]
    public void ParseResultsAreCachedPerCppWithItsHeaders()
    {
      // ParseResultsCT.Parse stores the server's fixes by the parsed .cpp; FromCache builds a header's results from it.
      string dir = Path.GetTempPath(), cpp = Path.Combine(dir, "CacheA.cpp"), h = Path.Combine(dir, "CacheA.h");
      var prs = new ParseResultsSketch { data = new ParseData { checker_options = new Dictionary<string, string>() } };
      foreach (var file in new[] { cpp, h })
        prs.Fixes.Add(new QuickFixSketch { CheckName = "misc-x", Tooltip = "t", Filename = file, TextBuffer = "int a;", pendingTriggerSpan = new TrackingSpanData(0, 3, 0), parent = prs, Actions = { new QuickFixActionSketch { Message = "m" } } });
      new ParseResultsCT().UpdateCache(prs, cpp);
      var snapshot = new TextModel.TextBuffer("int a;").CurrentSnapshot;
      var ofCpp = ParseResultsCT.FromCache(snapshot, cpp);
      Assert.Equal(2, ofCpp.AllFixes.Count);
      Assert.Single(ofCpp.CurrentFileFixes);
      Assert.Equal(ParseResultsCT.NormalizePath(h), ParseResultsCT.FromCache(snapshot, h).CurrentFileFixes.Single().Filename);
      Assert.True(ParseResultsCT.GetAllRelatedFilenamesFromCache(h, out var related, false));
      Assert.Equal(new[] { ParseResultsCT.NormalizePath(cpp) }, related);
      new ParseResultsCT().UpdateCache(null, cpp);
      Assert.Throws<ParseResultsCT.FixesNotInCacheException>(() => ParseResultsCT.FromCache(snapshot, cpp));
    }
  }
}
