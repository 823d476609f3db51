/*
 * Converts key-binding scope names between English and the IDE's UI language, and builds, reads
 * and compares VAssistX command bindings. CmdScope loads the localized names of the "Global" and
 * "Text Editor" scopes from the shell package once and caches them. VACmdBinding holds a command,
 * a shortcut and scope flags as WPF dependency properties. Instances come from the IDE's DTE
 * command bindings, whose "scope::shortcut" strings are split and merged per command and shortcut,
 * or from numbered registry values. A checked state, defined only once it has been set or read, is
 * what gets written back. Most members must run on the UI thread.
 */
using System;

namespace VaOptKeyBinds
{
  internal class CmdScope
  {
    /// <summary>
    /// The load runs only on a localized IDE and only once; haveLocalized is set even when the
    /// shell service is missing, so in that case the English names are used from then on. A
    /// localized name is stored only when it differs from the English one under the configured
    /// culture, so localized_name stays null when the two are the same.
    /// </summary>
    private static void initLocalized ()
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("initLocalized");
      if (!haveLocalized)
      {
        if (Constants.IsLocalizedIDE)
        {
          Microsoft.VisualStudio.Shell.Interop.IVsShell sh = VaWPFTheming.ThemeContext.GetService<Microsoft.VisualStudio.Shell.Interop.SVsShell>() as Microsoft.VisualStudio.Shell.Interop.IVsShell;

          System.Globalization.CompareInfo culture_compare = Constants.Culture.CompareInfo;
          if (null != sh)
          {
            Guid shell_guid = Constants.Guid_ShellPkg;
            foreach (ScopeData data in CmdScope.data)
            {
              string localized_name;
              // LoadPackageString returns 0 on success. Compare returns 0 when the strings are
              // equal, so equal translations are skipped.
              if (0 == sh.LoadPackageString(ref shell_guid, (uint)data.id, out localized_name) &&
                  0 != culture_compare.Compare(data.name, localized_name))
              {
                data.localized_name = localized_name;
              }
            }
          }
          haveLocalized = true;
        }
      }
    }

    /// <summary>
    /// Each value is an index into the data array, so the values must follow that array's order.
    /// </summary>
    private enum ScopeIdx : uint
    {
      Global = 0,
      TextEditor = 1,
    }

    /// <summary>
    /// localized_name is null until loaded, and it stays null if the translation matches the
    /// English name.
    /// </summary>
    private class ScopeData
    {
      public Constants.RscId  id;
      public string           name;
      public string           localized_name = null;
    }

    /// <summary>
    /// Entry order must match ScopeIdx: Global at index 0, Text Editor at index 1.
    /// </summary>
    private static ScopeData[] data =
    {
      new ScopeData() { id = Constants.RscId.SCOPE_Global, name="Global" },
      new ScopeData() { id = Constants.RscId.SCOPE_TextEditor, name="Text Editor" },
    };

    private static bool haveLocalized = false;

    /// <summary>
    /// Asking for the English name never touches the shell. Asking for the localized name triggers
    /// the one-time load and falls back to English when no translation was stored.
    /// </summary>
    private static string GetScopeString (ScopeIdx idx, bool localized)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("GetScopeString");
      if (!localized)
        return data[(int)idx].name;
      initLocalized();
      ScopeData d = data[(int)idx];
      return d.localized_name ?? d.name;
    }

    public static string TextEditor
    {
      get
      {
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("TextEditor");
        return GetScopeString(ScopeIdx.TextEditor, false);
      }
    }
    public static string Global
    {
      get
      {
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("Global");
        return GetScopeString(ScopeIdx.Global, false);
      }
    }
    public static string TextEditor_Localized
    {
      get
      {
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("TextEditor_Localized");
        return GetScopeString(ScopeIdx.TextEditor, true);
      }
    }
    public static string Global_Localized
    {
      get
      {
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("Global_Localized");
        return GetScopeString(ScopeIdx.Global, true);
      }
    }
    /// <summary>
    /// Matches the English scope names case-insensitively and returns the translation, or the
    /// English name if there is none. For example, "global" becomes the localized Global name.
    /// Unknown scopes, and every scope on a non-localized IDE, come back unchanged.
    /// </summary>
    public static string LocalizeScope (string scope)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("LocalizeScope");
      if (!Constants.IsLocalizedIDE)
        return scope;
      initLocalized();
      foreach (ScopeData data in CmdScope.data)
      {
        if (0 == string.Compare(data.name, scope, true))
          return data.localized_name ?? data.name;
      }
      return scope;
    }
    /// <summary>
    /// Reverses LocalizeScope by comparing against the localized names, ignoring case. An entry
    /// with no stored translation does not match a non-null scope, so an English scope passes
    /// through unchanged.
    /// </summary>
    public static string UnlocalizeScope (string scope)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("UnlocalizeScope");
      if (!Constants.IsLocalizedIDE)
        return scope;
      initLocalized();
      System.Globalization.CompareInfo culture_compare = Constants.Culture.CompareInfo;
      foreach (ScopeData data in CmdScope.data)
      {
        if (0 == culture_compare.Compare(data.localized_name, scope, System.Globalization.CompareOptions.IgnoreCase))
          return data.name;
      }
      return scope;
    }
  }

  internal class VACmdBinding : URLHolder
  {
    public VACmdBinding ()
    {
    }

    /// <summary>
    /// current_state is copied last on purpose. Assigning Checked fires CheckedChanged, which would
    /// mark the state defined. Copying the field afterwards restores the source's state, including
    /// Undefined.
    /// </summary>
    public VACmdBinding (VACmdBinding src)
    {
      Checked = src.Checked;
      Command = src.Command;
      Default = src.Default;
      IsGlobal = src.IsGlobal;
      IsInEditor = src.IsInEditor;
      RegistryIdx = src.RegistryIdx;
      Shortcut = src.Shortcut;
      URL = src.URL;
      current_state = src.current_state;
    }

    /// <summary>
    /// Undefined means the binding has been neither toggled nor read with a stored state. Only
    /// Disabled and Enabled are written by WriteStatusToRegistry.
    /// </summary>
    private enum BindingState : byte
    {
      Undefined = 255,
      Disabled  = 0,
      Enabled   = 1,
    }

    [Flags]
    public enum ScopeFlags : int
    {
      None = 0,
      Global = 1,
      TextEditor = 2,
    }

    /// <summary>
    /// Stays Undefined until Checked changes, EnsureStateDefined runs, or ReadFromRegistry finds a
    /// stored value.
    /// </summary>
    private BindingState current_state = BindingState.Undefined;

    public bool   HasStateDefined { get { return current_state != BindingState.Undefined; } }
    /// <summary>
    /// The numeric prefix of this binding's registry value names; GetBindingsFromRegistry never
    /// produces index 0.
    /// </summary>
    public int    RegistryIdx { get; set; } = 0;

    /// <summary>
    /// Exact, case-sensitive lookup of the built-in IDE command or commands normally bound to an
    /// English shortcut. Several commands are comma-separated. Returns null for any other shortcut,
    /// and ReadFromRegistry stores the result in Default.
    /// </summary>
    private static string GetDefaultMapping (string shortcut)
    {
      switch (shortcut)
      {
      case "Alt+Left Arrow":    return "View.Backward";
      case "Alt+Right Arrow":   return "View.Forward, Edit.CompleteWord";
      case "Shift+Alt+O":       return "File.OpenWebSite";
      case "Alt+Down Arrow":    return "Edit.MoveSelectedLinesDown";
      case "Alt+Up Arrow":      return "Edit.MoveSelectedLinesUp";
      case "Ctrl+W":            return "Edit.SelectCurrentWord";
      case "Shift+Alt+[":       return "EditorContextMenus.Navigate.GoToContainingBlock";
      case "Shift+Alt+]":       return "Edit.ExpandSelectiontoContainingBlock";
      case "Shift+Ctrl+V":      return "Edit.ShowClipboardHistory";
      case "Alt+]":             return "Debug.StepForward";
      case "Alt+O":             return "VAssistX.OpenCorrespondingFile";
      default:                  return null;
      }
    }

    public bool Checked
    {
      get { return (bool)GetValue(CheckedProperty); }
      set { SetValue(CheckedProperty, value); }
    }

    /// <summary>
    /// Freezes the current Checked value as the state, so WriteStatusToRegistry will persist a
    /// binding the user never toggled.
    /// </summary>
    public void EnsureStateDefined ()
    {
      if (current_state == BindingState.Undefined)
        current_state = Checked ? BindingState.Enabled : BindingState.Disabled;
    }

    /// <summary>
    /// Defaults to false. The callback runs only when the value actually changes.
    /// </summary>
    public static readonly System.Windows.DependencyProperty  CheckedProperty =
      System.Windows.DependencyProperty.Register("Checked",
                                                  typeof(bool),
                                                  typeof(VACmdBinding),
                                                  new System.Windows.PropertyMetadata(false, new System.Windows.PropertyChangedCallback(CheckedChanged)));

    /// <summary>
    /// Any change of Checked turns the state into Enabled or Disabled, so the binding's state is
    /// then considered defined.
    /// </summary>
    private static void CheckedChanged (object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
      VACmdBinding b = sender as VACmdBinding;
      if (null != b)
      {
        b.current_state = b.Checked ? BindingState.Enabled : BindingState.Disabled;
      }
    }

    public string Shortcut
    {
      get { return (string)GetValue(ShortcutProperty); }
      set { SetValue(ShortcutProperty, value); }
    }

    public static readonly System.Windows.DependencyProperty  ShortcutProperty =
      System.Windows.DependencyProperty.Register("Shortcut",
                                                  typeof(string),
                                                  typeof(VACmdBinding));

    /// <summary>
    /// Packs the two scope booleans into flags; for example, IsGlobal and IsInEditor both true give
    /// Global|TextEditor, which is 3.
    /// </summary>
    public ScopeFlags ScopeMask
    {
      get
      {
        ScopeFlags mask = ScopeFlags.None;
        if (IsGlobal)
          mask |= ScopeFlags.Global;
        if (IsInEditor)
          mask |= ScopeFlags.TextEditor;
        return mask;
      }
    }

    public bool IsScoped
    {
      get { return ScopeMask != ScopeFlags.None; }
    }

    public string Command
    {
      get { return (string)GetValue(CommandProperty); }
      set { SetValue(CommandProperty, value); }
    }

    public bool IsGlobal
    {
      get { return (bool)GetValue(IsGlobalProperty); }
      set { SetValue(IsGlobalProperty, value); }
    }

    public bool IsInEditor
    {
      get { return (bool)GetValue(IsInEditorProperty); }
      set { SetValue(IsInEditorProperty, value); }
    }

    public string Default
    {
      get { return (string)GetValue(DefaultProperty); }
      set { SetValue(DefaultProperty, value); }
    }

    public static readonly System.Windows.DependencyProperty  CommandProperty =
      System.Windows.DependencyProperty.Register("Command",
                                                  typeof(string),
                                                  typeof(VACmdBinding));

    public static readonly System.Windows.DependencyProperty  IsGlobalProperty =
      System.Windows.DependencyProperty.Register("IsGlobal",
                                                  typeof(bool),
                                                  typeof(VACmdBinding),
                                                  new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty  IsInEditorProperty =
      System.Windows.DependencyProperty.Register("IsInEditor",
                                                  typeof(bool),
                                                  typeof(VACmdBinding),
                                                  new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty  DefaultProperty =
      System.Windows.DependencyProperty.Register("Default",
                                                  typeof(string),
                                                  typeof(VACmdBinding));


    /// <summary>
    /// Splits on "::" or ", ". For example, "Text Editor::Ctrl+K, Ctrl+D" becomes ["Text Editor",
    /// "Ctrl+K", "Ctrl+D"]. It then rebuilds the string with a localized scope and localized key
    /// gestures. Only the first two gestures are carried over, and a string with no separator is
    /// returned as is.
    /// </summary>
    public static string LocalizeBinding (string binding)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("LocalizeBinding");
      string[] match = System.Text.RegularExpressions.Regex.Split(binding, @"[:][:]|[,][ ]");
      if (match.Length > 1)
      {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(CmdScope.LocalizeScope(match[0]));
        sb.Append("::");
        sb.Append(KeyNames.LocalizeKeyGesture(match[1]));
        if (match.Length > 2)
        {
          sb.Append(", ");
          sb.Append(KeyNames.LocalizeKeyGesture(match[2]));
        }
        return sb.ToString();
      }
      else
        return binding;
    }

    /// <summary>
    /// Same split and rebuild as LocalizeBinding, but maps the scope and gestures back to English.
    /// </summary>
    public static string UnlocalizeBinding (string binding)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("UnlocalizeBinding");
      string[] match = System.Text.RegularExpressions.Regex.Split(binding, @"[:][:]|[,][ ]");
      if (match.Length > 1)
      {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(CmdScope.UnlocalizeScope(match[0]));
        sb.Append("::");
        sb.Append(KeyNames.UnlocalizeKeyGesture(match[1]));
        if (match.Length > 2)
        {
          sb.Append(", ");
          sb.Append(KeyNames.UnlocalizeKeyGesture(match[2]));
        }
        return sb.ToString();
      }
      else
        return binding;
    }

    /// <summary>
    /// Walks every IDE command and keeps bindings of commands whose name starts with "VAssistX."
    /// and whose scope is Global or Text Editor. Bindings of one command with the same shortcut are
    /// merged into one entry. For example, "Global::Alt+O" and "Text Editor::Alt+O" give one
    /// binding with both scope flags set.
    /// </summary>
    public static VACmdBinding[] GetDTEBindings (bool unlocalize = true)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("GetDTEBindings");
      EnvDTE.Commands ide_commands = VaWPFTheming.ThemeContext.DTE.Commands;
      System.Collections.Generic.Dictionary<string, VACmdBinding> va_bindings = new System.Collections.Generic.Dictionary<string, VACmdBinding>();
      System.Globalization.CompareInfo culture_compare = Constants.Culture.CompareInfo;
      foreach (EnvDTE.Command cmd in ide_commands)
      {
        System.Collections.IEnumerable bindings = null;
        // Reading Bindings can throw for some commands; the exception is swallowed and the command
        // is skipped.
        try { bindings = cmd.Bindings as System.Collections.IEnumerable; } catch { }
        if (null != bindings)
        {
          foreach (object b in bindings)
          {
            string s = b as string;
            if (!string.IsNullOrEmpty(s))
            {
              string command = cmd.Name;
              // Falls back to LocalizedName when Name is empty or lacks the "VAssistX." prefix.
              if (string.IsNullOrEmpty(command) || !command.StartsWith("VAssistX."))
                command = cmd.LocalizedName;
              if (!string.IsNullOrEmpty(command) && command.StartsWith("VAssistX."))
              {
                int sep_offset = s.IndexOf("::");
                string scope_name = s.Substring(0, sep_offset);
                // The DTE reports scopes in the IDE's language, so they are compared against the
                // localized names rather than the English ones.
                bool is_global = (0 == culture_compare.Compare(scope_name, CmdScope.Global_Localized));
                bool is_in_editor = (0 == culture_compare.Compare(scope_name, CmdScope.TextEditor_Localized));
                if (is_global || is_in_editor)
                {
                  s = s.Substring(sep_offset + "::".Length);
                  // The merge key is the command plus the shortcut text as the DTE gave it, for
                  // example "VAssistX.OpenCorrespondingFile;Alt+O", before any unlocalizing.
                  string key = command + ";" + s;
                  VACmdBinding va_cmd = null;
                  if (!va_bindings.TryGetValue(key, out va_cmd))
                  {
                    va_cmd = new VACmdBinding();
                    va_cmd.Command = command;
                    // When unlocalize is set, the stored shortcut is converted to English key
                    // names; the key above still uses the original text.
                    va_cmd.Shortcut = unlocalize ? KeyNames.UnlocalizeShortcut(s) : s;
                    va_cmd.SetURLByCommand();
                    va_bindings.Add(key, va_cmd);
                  }
                  if (null != va_cmd)
                  {
                    if (is_in_editor)
                      va_cmd.IsInEditor = true;
                    else
                      va_cmd.IsGlobal = true;
                  }
                }
              }
            }
          }
        }
      }
      VACmdBinding[] result = new VACmdBinding[va_bindings.Count];
      va_bindings.Values.CopyTo(result, 0);
      return result;
    }

    /// <summary>
    /// Does the same scan as GetDTEBindings, but only for the commands named by VACmdBinding
    /// entries in src_bindings. Items of other types are ignored. A command the DTE cannot resolve
    /// (Item throws) is skipped. Two inputs naming the same command share keys, so their bindings
    /// merge.
    /// </summary>
    public static VACmdBinding[] GetDTEBingingsFor (System.Collections.IEnumerable src_bindings, bool unlocalize = true)
    {
      Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("GetDTEBingingsFor");
      EnvDTE.Commands ide_commands = VaWPFTheming.ThemeContext.DTE.Commands;
      System.Collections.Generic.Dictionary<string, VACmdBinding> va_bindings = new System.Collections.Generic.Dictionary<string, VACmdBinding>();
      foreach (object obj in src_bindings)
      {
        VACmdBinding va_cmd = obj as VACmdBinding;
        if (null != va_cmd)
        {
          EnvDTE.Command cmd = null;
          try { cmd = ide_commands.Item(va_cmd.Command); } catch { continue; }
          if (null != cmd)
          {
            System.Globalization.CompareInfo culture_compare = Constants.Culture.CompareInfo;
            System.Collections.IEnumerable bindings = null;
            try { bindings = cmd.Bindings as System.Collections.IEnumerable; } catch { }
            if (null != bindings)
            {
              foreach (object b in bindings)
              {
                string s = b as string;
                if (!string.IsNullOrEmpty(s))
                {
                  string command = va_cmd.Command;
                  int sep_offset = s.IndexOf("::");
                  string scope_name = s.Substring(0, sep_offset);
                  bool is_global = (0 == culture_compare.Compare(scope_name, CmdScope.Global_Localized));
                  bool is_in_editor = (0 == culture_compare.Compare(scope_name, CmdScope.TextEditor_Localized));
                  if (is_global || is_in_editor)
                  {
                    s = s.Substring(sep_offset + "::".Length);
                    string key = command + ";" + s;
                    VACmdBinding found_cmd = null;
                    if (!va_bindings.TryGetValue(key, out found_cmd))
                    {
                      found_cmd = new VACmdBinding();
                      found_cmd.Command = command;
                      found_cmd.Shortcut = unlocalize ? KeyNames.UnlocalizeShortcut(s) : s;
                      found_cmd.SetURLByCommand();
                      va_bindings.Add(key, found_cmd);
                    }
                    if (null != found_cmd)
                    {
                      if (is_in_editor)
                        found_cmd.IsInEditor = true;
                      else
                        found_cmd.IsGlobal = true;
                    }
                  }
                }
              }
            }
          }
        }
      }
      VACmdBinding[] result = new VACmdBinding[va_bindings.Count];
      va_bindings.Values.CopyTo(result, 0);
      return result;
    }

    /// <summary>
    /// Collects value names shaped like "12-Command", parses the number before "-Command", and
    /// loads each binding by that index. Names whose prefix is not an integer, and index 0, are
    /// skipped. Bindings that ReadFromRegistry rejects are left out. No UI-thread check is made
    /// here.
    /// </summary>
    public static VACmdBinding[] GetBindingsFromRegistry ()
    {
      System.Collections.Generic.List<VACmdBinding> list = new System.Collections.Generic.List<VACmdBinding>();
      foreach (string value in AppSettings.GetValueNames(AppSettings.BindingsSubKey))
      {
        if (!string.IsNullOrEmpty(value) && char.IsDigit(value[0]) && value.EndsWith("-Command"))
        {
          int dash = value.IndexOf("-Command");
          int idx;
          if (dash != -1 && int.TryParse(value.Substring(0, dash), out idx) && 0 != idx)
          {
            VACmdBinding va_cmd = new VACmdBinding();
            if (va_cmd.ReadFromRegistry(idx))
              list.Add(va_cmd);
          }
        }
      }
      return list.ToArray();
    }

    /// <summary>
    /// Clears the scope flags that existing also has. For example, this binding Global+Editor
    /// against existing Global leaves Editor only. A null existing changes nothing.
    /// </summary>
    public void RemoveExistingScopes (VACmdBinding existing)
    {
      if (null != existing)
      {
        if (IsGlobal && existing.IsGlobal)
          IsGlobal = false;
        if (IsInEditor && existing.IsInEditor)
          IsInEditor = false;
      }
    }

    /// <summary>
    /// Sets every scope flag that existing has, so the result is the union of the two; null changes
    /// nothing.
    /// </summary>
    public void AddExistingScopes (VACmdBinding existing)
    {
      if (null != existing)
      {
        if (existing.IsGlobal)
          IsGlobal = true;
        if (existing.IsInEditor)
          IsInEditor = true;
      }
    }


    /// <summary>
    /// Reads the values "N-Command", "N-Binding", "N-Enabled" and "N-CommandScope" for index N.
    /// Returns false as soon as the command or the binding is empty; properties assigned before
    /// that point keep their new values.
    /// </summary>
    public bool ReadFromRegistry (int index)
    {
      string key = index.ToString() + "-";
      Command = AppSettings.GetSetting(AppSettings.BindingsSubKey, key + "Command", (string)null);
      if (string.IsNullOrEmpty(Command))
        return false;
      Shortcut = AppSettings.GetSetting(AppSettings.BindingsSubKey, key + "Binding", (string)null);
      if (string.IsNullOrEmpty(Shortcut))
        return false;
      RegistryIdx = index;
      Default = GetDefaultMapping(Shortcut);
      // Checked is reset before the stored state is read. Its change callback may set
      // current_state, and that value is then overwritten by the stored one, possibly Undefined.
      // When the stored state is defined, Checked is re-synced to it.
      Checked = false;
      current_state = AppSettings.GetSetting(AppSettings.BindingsSubKey, key + "Enabled", BindingState.Undefined);
      if (current_state != BindingState.Undefined)
      {
        Checked = (current_state == BindingState.Enabled);
      }
      string scope = AppSettings.GetSetting(AppSettings.BindingsSubKey, key + "CommandScope", string.Empty);
      // The scope value is a semicolon list, for example "Global;Text Editor", which sets both
      // flags. Only these exact English names are recognized; other entries are ignored.
      string[] scopes = scope.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string s in scopes)
      {
        switch (s)
        {
        case "Global":        IsGlobal = true; break;
        case "Text Editor":   IsInEditor = true; break;
        }
      }
      SetURLByCommand();
      return true;
    }

    /// <summary>
    /// Strips everything up to the first dot. For example, "VAssistX.OpenCorrespondingFile" becomes
    /// "OpenCorrespondingFile", which is then looked up for the URL. A name with no dot is used
    /// whole. Command must be set before this is called.
    /// </summary>
    private void SetURLByCommand ()
    {
      string s = Command;
      int idx = s.IndexOf('.');
      if (-1 != idx)
        s = s.Substring(idx + 1);
      URL = AppSettings.GetUriForName(s);
    }

    /// <summary>
    /// Writes only the N-Enabled value, and only when the state is defined. Call EnsureStateDefined
    /// first to persist a binding that was never toggled.
    /// </summary>
    public void WriteStatusToRegistry ()
    {
      if (current_state != BindingState.Undefined)
      { 
        string key = RegistryIdx.ToString() + "-";
        AppSettings.SaveSetting(AppSettings.BindingsSubKey, key + "Enabled", current_state);
      }
    }

    /// <summary>
    /// Gestures separated by ", " must match in order, while the keys inside one gesture are
    /// compared as an uppercased, sorted set. For example, "Ctrl+Shift+A" equals "shift+ctrl+a",
    /// but "Ctrl+K, Ctrl+D" does not equal "Ctrl+D, Ctrl+K".
    /// </summary>
    private static bool ShortcutsEqual (string a, string b)
    {
      string[] a_gestures = a.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
      string[] b_gestures = b.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
      if (a_gestures.Length != b_gestures.Length)
        return false;
      for (int i = 0; i < a_gestures.Length; ++i)
      {
        string[] a_parts = a_gestures[i].Split(new char[] {'+'}, StringSplitOptions.RemoveEmptyEntries);
        string[] b_parts = b_gestures[i].Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
        if (a_parts.Length != b_parts.Length)
          return false;
        for (int j = 0;  j < a_parts.Length; ++j)
        {
          a_parts[j] = a_parts[j].ToUpper();
          b_parts[j] = b_parts[j].ToUpper();
        }
        Array.Sort(a_parts);
        Array.Sort(b_parts);
        for (int j = 0; j < a_parts.Length; ++j)
        {
          if (!string.Equals(a_parts[j], b_parts[j]))
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Scores each binding: 10 for the same command ignoring case, 10 for an equal shortcut, and 1
    /// for each matching scope flag. A full score of 22 returns at once; otherwise the first
    /// binding with the highest score wins. For example, same command and shortcut but a different
    /// Global flag scores 21. Even a score of 1 is returned if nothing beats it, and an empty list
    /// yields null.
    /// </summary>
    public static VACmdBinding FindBestMatch (System.Collections.IEnumerable list, VACmdBinding to_find)
    {
      VACmdBinding found = null;
      int wrongness = 0;
      foreach (object obj in list)
      {
        VACmdBinding cmd = obj as VACmdBinding;
        if (null != cmd)
        {
          int matches = 0;
          if (string.Equals(cmd.Command, to_find.Command, System.StringComparison.InvariantCultureIgnoreCase))
            matches += 10;
          if (ShortcutsEqual(cmd.Shortcut, to_find.Shortcut))
            matches += 10;
          if (cmd.IsGlobal == to_find.IsGlobal)
            ++matches;
          if (cmd.IsInEditor == to_find.IsInEditor)
            ++matches;
          if (matches == 22)
            return cmd;
          else if (matches > wrongness)
          {
            wrongness = matches;
            found = cmd;
          }
        }
      }
      return found;
    }

    /// <summary>
    /// Returns the first binding with both the same command (ignoring case) and an equal shortcut,
    /// whatever its scopes; returns null if none has both.
    /// </summary>
    public static VACmdBinding FindByCommandAndShortcut (System.Collections.IEnumerable list, VACmdBinding to_find)
    {
      foreach (object obj in list)
      {
        VACmdBinding cmd = obj as VACmdBinding;
        if (null != cmd)
        {
          int matches = 0;
          if (string.Equals(cmd.Command, to_find.Command, System.StringComparison.InvariantCultureIgnoreCase))
            ++matches;
          if (ShortcutsEqual(cmd.Shortcut, to_find.Shortcut))
            ++matches;
          if (matches == 2)
            return cmd;
        }
      }
      return null;
    }
  }
}
