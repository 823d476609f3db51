using System;
using System.Collections.Generic;
using System.IO;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.IPC;
using Xunit;

namespace VisualAssist.Tests.CodeInspections
{
  public class CodeInspectionsTests
  {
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

    class FileFilter : FileParser_client
    {
      FileFilter() : base(null, null) { }
      public static bool Parsed(string filename, CompilationOptions options) => ShouldFileBeParsed(filename, options, out _);
    }

    [Fact]
    public void FileInAQuotedSystemIncludeDirectoryIsNotParsed()
    {
      string dir = Path.Combine(Path.GetTempPath(), "sysinc");
      var options = new CompilationOptions { SystemIncludeDirs = "\"" + dir + "\"" };
      Assert.False(FileFilter.Parsed(Path.Combine(dir, "a.h"), options));
      Assert.True(FileFilter.Parsed(Path.Combine(Path.GetTempPath(), "a.cpp"), options));
    }
  }
}
