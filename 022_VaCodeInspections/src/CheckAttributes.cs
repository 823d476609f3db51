using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections
{
  using Microsoft.VisualStudio.Text.Editor;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Differencing;
  using VaCodeInspections.IPC;

#if false // another version of QuickFixCategory, QuickFixLevel, CursorActions: the build takes 015 QuickFixEnums.cs / IQuickFix.cs, whose values the checkers use
  /// <summary>
  /// Category to show what kind of an issue a certain check is finding, in order to group fixes on the UI
  /// and make choices for enabling certain diagnostics.
  /// </summary>
  public enum QuickFixCategory
  {
    Bugs,
    Security,
    Performance,
    Portability,
    BestPractices,
    Consistency,
    Unknown
  }

  /// <summary>
  /// The quick fix's severity. This is used to determine its marker shape when suggesting the fix.
  /// </summary>
  public enum QuickFixLevel
  {
    Hint       = 10,  // tiny little green marks - "What about adding a member for..."
    Suggestion = 20,  // little 1px on, 2px off blue squiggles - "The variable is unused"
    Warning    = 30,  // 1px on 1px off 1px on 1px off yellow squiggles - "Enable compiler warning X"
    Error      = 40,  // RED squiggles - .. compiler errors
    Critical   = 45   // CRITICAL squiggles - problems that may be considered suspected exploits, viruses, malware, calling home, or security issues. For instance,
  }              // releasing configuration secrets or allowing buffer overruns.


  /// <summary>
  /// Add to a quick fix implementation for manipulation of the cursor postiton applied on a source file after the fix is applied
  /// </summary>
  public enum CursorActions
  {
    none,
    to_the_left
  }
#endif

  /// <summary>Teaches the plugins something about the checkers</summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
  class CheckAttribute : Attribute
  {
    public readonly string target;

    public readonly string friendlyName;
    public readonly QuickFixLevel defaultLevel;
    public readonly QuickFixCategory category;
    public readonly string registryKey;
    public readonly bool   defaultDisabled;

    public readonly HardcodedSets hardcodedSets;

    public CheckAttribute(string target, string friendlyName,
        QuickFixLevel defaultLevel              = QuickFixLevel.Suggestion,
        QuickFixCategory category               = QuickFixCategory.BestPractices,
        string registryKey                      = null, // decided based on the target field if null
        bool defaultDisabled                    = false,
        HardcodedSets sets                      = HardcodedSets.VADefault)
    {
      this.target = target;

      this.friendlyName    = friendlyName;
      this.defaultLevel    = defaultLevel;
      this.category        = category;

      // In case there isn't a registry key (as set by the VAC plugin) then we want the registry key for the check
      //   to be the camel case value of the target's dash-separated parts after the first one.
      if (string.IsNullOrWhiteSpace(registryKey) && !string.IsNullOrWhiteSpace(target))
      {
        bool first = true;
        foreach (string spl in target.Split(new char[] {'-'}, StringSplitOptions.RemoveEmptyEntries))
        {
          if (first)
          {
            registryKey = "";
            first       = false;
            continue;
          }

          registryKey += char.ToUpper(spl[0]) + spl.Substring(1);
        }
      }
      this.registryKey = registryKey;

      this.defaultDisabled = defaultDisabled;

      this.hardcodedSets   = sets;
    }
  };

  /// <summary>
  /// Indicate that the replacement text has to be changed at <code>Actions[0].Message</code>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
  class MessagesAttribute : Attribute
  {
    public readonly string target;
    public readonly string list;
    public readonly string context;
    public MessagesAttribute(string list, string context)
    {
      this.list     = list;
      this.context  = context;
    }

    public MessagesAttribute(string target, string list, string context) : this(list, context)
    {
      this.target = target;
    }
  };

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  class CursorActionAttribute : Attribute
  {
    public readonly CursorActions action;

    public CursorActionAttribute(CursorActions action) : base()
    {
      this.action = action;
    }
  }

#if false // another copy of 015 SourceCode/CheckAttributes.cs's CheckConfigurationAttribute, which the build takes
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
  class CheckConfigurationAttribute : Attribute
  {
    public readonly string configuration_name;
    public readonly string description;

    public int default_option = 0; // Integer into the position in the options list that is the default. Numbered.

    public readonly List<Tuple<string, string>> options = new List<Tuple<string, string>>();

    public CheckConfigurationAttribute(string configuration_name, string description) : base()
    {
      this.configuration_name = configuration_name;
      this.description = description;
    }
  }
#endif
}
