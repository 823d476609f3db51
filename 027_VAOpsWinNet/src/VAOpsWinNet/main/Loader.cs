using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using VAOpsWinNet;

[assembly: Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]

namespace VAOpsWinNet
{
    [Obfuscation(Feature = "renaming", Exclude = true)]
    class Loader
    {
        private int ShowOptionsDialogLong(long funcs) => ShowOptionsDialog((IntPtr)funcs);

        [STAThread]
        private static int ShowOptionsDialog(nint funcs)
        {
            const int E_FAIL = unchecked((int)0x80004005);
            int hr = E_FAIL;
            bool loaded = false;
            try
            {
                var functions = (NativeFunctions)Marshal.PtrToStructure(funcs, typeof(NativeFunctions));
                if (functions.SetValue != null && functions.TryGetValue != null)
                {
                    var odc = new OptionsDataContext(functions);
                    PageContext.Load(odc);
                    loaded = true;
                    var wnd = OptionsControl.CreateDialog(odc);
                    wnd.ShowDialog();
                    hr = DialogProperties.GetHResult(wnd);
                    Utils.ClearAllAutomationPeers(wnd);
                }
            }
            finally
            {
                if (loaded)
                {
                    PageContext.Unload();
                }
                Utils.DoCleanup();
            }
            return hr;
        }

        static Loader()
        {
            Assembly loaderAssembly = Assembly.GetExecutingAssembly();
            string myDirectory = Path.GetDirectoryName(loaderAssembly.Location);
            Regex shellRegex = new Regex(@"^" + Regex.Escape("Microsoft.VisualStudio.Shell.") + @"\d+([.]\d+)*$");
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                if (name.EndsWith(".resources"))
                {
                    return null;
                }
                if (name.StartsWith("VaWPFTheming"))
                {
                    string dll = (Utils.IdeVersion >= 17 ?
                        Path.Combine(myDirectory, "VaWPFTheming.dll") :
                        Path.Combine(myDirectory, "VaWPFTheming.dll"));
                    if (File.Exists(dll))
                    {
                        return Assembly.LoadFrom(dll);
                    }
                }
                else if (name.StartsWith("Microsoft.VisualStudio.Shell.") && shellRegex.IsMatch(name))
                {
                    // Find the only Microsoft.VisualStudio.Shell.* assembly that is already loaded, the one from VS.
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        name = assembly.GetName().Name;
                        if (name.StartsWith("Microsoft.VisualStudio.Shell."))
                        {
                            if (shellRegex.IsMatch(assembly.GetName().Name))
                            {
                                return assembly;
                            }
                        }
                    }
                }
                return null;
            };
        }
    }
}
