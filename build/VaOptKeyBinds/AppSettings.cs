using System;
using System.IO;
using Microsoft.Win32;

namespace VaOptKeyBinds
{
  // The snippet editor's AppSettings (010, compiled in here) with what the shortcut dialogs add to it.
  internal class AppSettings : VASnippetEditor.AppSettings
  {
    // where native VA keeps the recommended shortcuts: <n>-Command, <n>-Binding, <n>-CommandScope, <n>-Enabled
    static string m_bindings_key;
    public static string BindingsSubKey
    {
      get
      {
        if (String.IsNullOrEmpty(m_bindings_key))
          return DefaultBindingsSubKey();
        else
          return m_bindings_key;
      }
      set
      {
        m_bindings_key = value;
      }
    }

    static string DefaultBindingsSubKey ()
    {
      return @"Software\TelvoVan\Visual Assist X\VANet" + VaWPFTheming.ThemeContext.IDEVersion + @"\Bindings";
    }

    public static string[] GetValueNames (string subkey)
    {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey))
        return key != null ? key.GetValueNames() : new string[0];
    }

    // help pages installed beside the assembly: Help\KeyBindings\<command>.html
    public static Uri GetUriForName (string name)
    {
      string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AppSettings).Assembly.CodeBase).LocalPath), "Help", "KeyBindings", name + ".html");
      return File.Exists(file) ? new Uri(file) : null;
    }

    public static Uri DefaultUri
    {
      get { return GetUriForName("Default"); }
    }
  }
}
