using Microsoft.Win32;
using VaOptKeyBinds;
using Xunit;

namespace VisualAssist.Tests.KeyBinds
{
    // VACmdBinding's registry side. KeyNames/CmdScope start with VS's ThreadHelper.ThrowIfNotOnUIThread, which needs
    // PresentationFramework: they do not run under Mono.
    public class KeyBindsTests
    {
        const string Root = @"Software\TelvoVan\Visual Assist X\VANetTests";

        static VACmdBinding Cmd(string command, string shortcut, bool global, bool editor) =>
            new VACmdBinding { Command = command, Shortcut = shortcut, IsGlobal = global, IsInEditor = editor };

        [Fact]
        public void RecommendedShortcutsAreReadComparedAndTheirStatusWritten()
        {
            AppSettings.BindingsSubKey = Root + @"\Bindings";
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(AppSettings.BindingsSubKey))
                {
                    key.SetValue("1-Command", "VAssistX.OpenCorrespondingFile");
                    key.SetValue("1-Binding", "Alt+O");
                    key.SetValue("1-CommandScope", "Global;Text Editor");
                    key.SetValue("2-Command", "VAssistX.FindReferences");
                    key.SetValue("2-Binding", "Shift+Alt+F");
                    key.SetValue("2-CommandScope", "Text Editor");
                    key.SetValue("3-Command", "VAssistX.ListMethods");  // no binding: skipped
                    key.SetValue("0-Command", "VAssistX.Zero");         // index 0 is not a binding
                    key.SetValue("Version", "1");
                }
                var reg = VACmdBinding.GetBindingsFromRegistry();
                Assert.Equal(2, reg.Length);
                var ocf = VACmdBinding.FindByCommandAndShortcut(reg, Cmd("vassistx.opencorrespondingfile", "o+ALT", false, false));
                Assert.True(ocf.IsGlobal && ocf.IsInEditor && !ocf.HasStateDefined && ocf.RegistryIdx == 1);
                Assert.Equal("VAssistX.OpenCorrespondingFile", ocf.Default); // the VS command the shortcut had before
                Assert.Null(VACmdBinding.FindByCommandAndShortcut(reg, Cmd("VAssistX.FindReferences", "Shift+F", false, true)));

                // compared with what the IDE has: Global is assigned already, Text Editor is still to do
                var dlg = new VACmdBinding(ocf);
                dlg.RemoveExistingScopes(Cmd("VAssistX.OpenCorrespondingFile", "Alt+O", true, false));
                Assert.True(dlg.IsInEditor && !dlg.IsGlobal && dlg.IsScoped);
                dlg.RemoveExistingScopes(Cmd("VAssistX.OpenCorrespondingFile", "Alt+O", false, true));
                Assert.False(dlg.IsScoped);

                // the status is written only once it is defined
                reg[1].WriteStatusToRegistry();
                reg[0].Checked = true;
                reg[0].WriteStatusToRegistry();
                reg[1].Checked = true;
                reg[1].Checked = false;
                reg[1].WriteStatusToRegistry();
                using (var key = Registry.CurrentUser.OpenSubKey(AppSettings.BindingsSubKey))
                    Assert.Equal(new object[] { "Enabled", "Disabled" }, new[] { key.GetValue("1-Enabled"), key.GetValue("2-Enabled") });
                var reread = VACmdBinding.GetBindingsFromRegistry();
                Assert.True(reread[0].Checked && !reread[1].Checked && reread[1].HasStateDefined);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Root, false);
            }
        }
    }
}
