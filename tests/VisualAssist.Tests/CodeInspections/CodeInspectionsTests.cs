using System;
using System.Collections.Generic;
using System.IO;
using TelvoVan.VaCodeInspections;
using TelvoVan.VaCodeInspections.PW;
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
    public void ToolWindowCommandsMatchTheMenuIds()
    {
      // QuickFixListControl enables these by id; the package registers 517..520 and the .vsct declares them.
      Assert.Equal(517, PkgCmdIDList.cmdidShowResultsForCurrentFileOnly);
      Assert.Equal(518, PkgCmdIDList.cmdidShowResultsForSelectedCheckersOnly);
      Assert.Equal(519, PkgCmdIDList.cmdidApplyFixes);
      Assert.Equal(520, PkgCmdIDList.cmdidApplyFixes_Selection);
      // PWSettingsControl maps its target-change combo index straight onto the policy.
      Assert.Equal(new[] { "Ask", "ReparseAll", "SeparateDb", "LockCurrent", "Disable" }, Enum.GetNames(typeof(PWTargetChangePolicy)));
    }
  }
}
