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
    }
}
