using System;
using System.Runtime.InteropServices;
using DradaVia.VisualAssist;
using Xunit;

namespace VisualAssist.Tests.MainMenu
{
    // The menu-filter rules themselves (HasCommand, GetItemType...) start with VS's ThreadHelper, which needs
    // PresentationFramework: they do not run under Mono.
    public class MainMenuTests
    {
        [Fact]
        public void MenuTextsAreComparedWithoutAccelerators()
        {
            Assert.Equal("Tools", UIHelpers.StripAccelerators("&Tools"));
            Assert.Equal("Save & Close", UIHelpers.StripAccelerators("&Save && Close"));
            Assert.Equal("Customize menu...", UIHelpers.StripAccelerators("Customize menu..."));
        }

        [Fact]
        public void HResultsSucceedFromZeroUp()
        {
            const int E_FAIL = unchecked((int)0x80004005);
            Assert.True(HResultHelper.Succeeded(0) && HResultHelper.Succeeded(1) && !HResultHelper.Succeeded(E_FAIL));
            Assert.True(HResultHelper.IsFailure(E_FAIL) && !HResultHelper.IsFailure(1));
            Assert.Equal(1, HResultHelper.ThrowIfFailed(1));
            Assert.Equal(E_FAIL, Assert.IsAssignableFrom<Exception>(Record.Exception(() => HResultHelper.ThrowIfFailed(E_FAIL))).HResult);
        }
    }
}
