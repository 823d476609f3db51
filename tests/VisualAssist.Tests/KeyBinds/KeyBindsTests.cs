using System;
using System.IO;
using System.Linq;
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
            // Mono's DependencyObject refuses null strings: give both commands a help page (and their shortcuts a default)
            var help = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AppSettings).Assembly.CodeBase).LocalPath), "Help", "KeyBindings");
            Directory.CreateDirectory(help);
            foreach (var page in new[] { "OpenCorrespondingFile", "OpenFileInSolution" })
                File.WriteAllText(Path.Combine(help, page + ".html"), "<html/>");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(AppSettings.BindingsSubKey))
                {
                    key.SetValue("1-Command", "VAssistX.OpenCorrespondingFile");
                    key.SetValue("1-Binding", "Alt+O");
                    key.SetValue("1-CommandScope", "Global;Text Editor");
                    key.SetValue("2-Command", "VAssistX.OpenFileInSolution");
                    key.SetValue("2-Binding", "Shift+Alt+O");
                    key.SetValue("2-CommandScope", "Text Editor");
                    key.SetValue("2-Enabled", "Disabled");
                    key.SetValue("3-Command", "VAssistX.ListMethods");  // no binding: skipped
                    key.SetValue("0-Command", "VAssistX.Zero");         // index 0 is not a binding
                    key.SetValue("Version", "1");
                }
                var reg = VACmdBinding.GetBindingsFromRegistry().OrderBy(b => b.RegistryIdx).ToArray();
                Assert.Equal(2, reg.Length);
                var ocf = VACmdBinding.FindByCommandAndShortcut(reg, Cmd("vassistx.opencorrespondingfile", "o+ALT", false, false));
                Assert.True(ocf.IsGlobal && ocf.IsInEditor && !ocf.HasStateDefined && ocf.RegistryIdx == 1);
                Assert.Equal("VAssistX.OpenCorrespondingFile", ocf.Default); // the VS command the shortcut had before
                Assert.Null(VACmdBinding.FindByCommandAndShortcut(reg, Cmd("VAssistX.OpenFileInSolution", "Shift+O", false, true)));

                // compared with what the IDE has: Global is assigned already, Text Editor is still to do
                var dlg = new VACmdBinding(ocf);
                dlg.RemoveExistingScopes(Cmd("VAssistX.OpenCorrespondingFile", "Alt+O", true, false));
                Assert.True(dlg.IsInEditor && !dlg.IsGlobal && dlg.IsScoped);
                dlg.RemoveExistingScopes(Cmd("VAssistX.OpenCorrespondingFile", "Alt+O", false, true));
                Assert.False(dlg.IsScoped);

                // the status is written only once it is defined (Mono's WindowsBase runs no change callbacks,
                // so Checked reaches the state through EnsureStateDefined, as in Bindings.UpdateRegistry)
                Assert.True(reg[1].HasStateDefined && !reg[1].Checked);  // 2-Enabled = Disabled
                reg[0].WriteStatusToRegistry();
                using (var key = Registry.CurrentUser.OpenSubKey(AppSettings.BindingsSubKey))
                    Assert.Null(key.GetValue("1-Enabled"));
                reg[0].Checked = true;
                reg[0].EnsureStateDefined();
                reg[0].WriteStatusToRegistry();
                var reread = VACmdBinding.GetBindingsFromRegistry().OrderBy(b => b.RegistryIdx).ToArray();
                Assert.True(reread[0].Checked && reread[0].HasStateDefined && !reread[1].Checked);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Root, false);
                Directory.Delete(help, true);
            }
        }
    }
}
