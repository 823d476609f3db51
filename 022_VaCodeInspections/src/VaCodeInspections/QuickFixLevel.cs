/*
 * Defines configuration records for quick-fix checks: display settings per severity level, names
 * per category, checker options with lists of allowed values, and per-checker settings. Extension
 * methods send lookups by a fix's check name, a level or a category to QuickFixCatalog. Display
 * attributes and foreground brushes combine the catalog's level configuration with editor format
 * colors found by FormatString.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Groups the values the editor needs to draw a fix.
    /// </summary>
    struct QuickFixDisplayAttributes
    {
        public QuickFixLevel Level { get; set; }
        public QuickFixVisualStyle VisualStyle { get; set; }
        public bool IsDotted { get; set; }
    }

    internal class QuickFixCategoryConfiguration
    {
        public string FriendlyName { get; set; }
    }

    internal class QuickFixLevelConfiguration
    {
        /// <summary>
        /// Fallback level settings: an unknown level shown as an underline and in the scrollbar.
        /// </summary>
        public static QuickFixLevelConfiguration CreateDefault()
        {
            return new QuickFixLevelConfiguration { FriendlyName = "Unknown", FormatString = "quickfix_format_unevaluated", ShowInScrollbar = true, VisualStyle = QuickFixVisualStyle.Underline };
        }

        public string FriendlyName { get; set; }
        public string FormatString { get; set; }
        public bool ShowInScrollbar { get; set; }
        public QuickFixVisualStyle VisualStyle { get; set; }
    }

    internal class QuickFixCheckerOptionValueConfiguration
    {
        public QuickFixCheckerOptionValueConfiguration(string friendlyName, string rawValue)
        {
            FriendlyName = friendlyName;
            RawValue = rawValue;
        }

        public string FriendlyName { get; }
        /// <summary>
        /// Settable because a Text option stores the entered text in its default value entry.
        /// </summary>
        public string RawValue { get; set; }
    }

    internal class QuickFixCheckerOptionConfiguration
    {
        public enum CheckerOptionType
        {
            Text,
            Combo
        }

        /// <summary>
        /// The values list cannot be empty, because defaultIndex must fall inside it. For example,
        /// three values with defaultIndex 3 throws. The selection starts at the default.
        /// </summary>
        public QuickFixCheckerOptionConfiguration(string friendlyName, List<QuickFixCheckerOptionValueConfiguration> values, int defaultIndex, CheckerOptionType optionType, string initialValue = "")
        {
            if (values == null)
                throw new ArgumentNullException("values");
            if (defaultIndex < 0 || defaultIndex >= values.Count)
                throw new ArgumentOutOfRangeException("defaultIndex");
            OptionType = optionType;
            FriendlyName = friendlyName;
            Values = values;
            DefaultIndex = defaultIndex;
            SelectedIndex = DefaultIndex;
            InitialValue = initialValue;
        }

        public CheckerOptionType OptionType { get; }
        public string FriendlyName { get; }
        public List<QuickFixCheckerOptionValueConfiguration> Values { get; }
        public int DefaultIndex{ get; }
        public int SelectedIndex { get; set; }
        /// <summary>
        /// These index straight into Values, so a SelectedIndex set outside the list makes them
        /// throw.
        /// </summary>
        public QuickFixCheckerOptionValueConfiguration SelectedValue { get { return Values[SelectedIndex]; } }
        public QuickFixCheckerOptionValueConfiguration DefaultValue { get { return Values[DefaultIndex]; } }
        public string RawValue { get { return SelectedValue.RawValue; } }
        public string DefaultRawValue { get { return DefaultValue.RawValue; } }

        /// <summary>
        /// Blank input is rejected and returns false. For Text options, the untrimmed value
        /// replaces the raw value of the default entry. For Combo options, the trimmed value is
        /// matched without regard to case, and the first match is selected. For example, values
        /// "on" and "off" with input " OFF " select index 1. No match returns false and leaves the
        /// selection unchanged.
        /// </summary>
        public bool TrySetValue(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
                return false;

            if (OptionType == CheckerOptionType.Text)
            {
                Values[DefaultIndex].RawValue = value;
                return true;
            }

            var trimmed = value.Trim();

            for (var i = 0; i < Values.Count; i++)
            {
                if (String.Compare(Values[i].RawValue, trimmed, ignoreCase: true) == 0)
                {
                    SelectedIndex = i;
                    return true;
                }
            }

            return false;
        }

        public string InitialValue { get; }
    }

    internal class QuickFixCheckerConfiguration
    {
        /// <summary>
        /// Option values fixed per checker, separate from the user-editable Options.
        /// </summary>
        public Dictionary<string, string> HardcodedOptions { get; } = new Dictionary<string, string>();
        public Type type;
        public readonly HardcodedSets hardcodedSets;

        /// <summary>
        /// UserLevel starts at the default level. A checker starts enabled only when it is not
        /// disabled by default and its level is public. A null options map becomes an empty one.
        /// </summary>
        public QuickFixCheckerConfiguration(string clangName, string friendlyName, QuickFixLevel defaultLevel, QuickFixCategory category, string registryKey, Dictionary<string, QuickFixCheckerOptionConfiguration> options = null, bool defaultDisabled= false, HardcodedSets hardcodedSets = HardcodedSets.VADefault)
        {
            Name = clangName;
            FriendlyName = friendlyName;
            UserLevel = DefaultLevel = defaultLevel;
            Category = category;
            RegistryKey = registryKey;
            Enabled = !defaultDisabled && DefaultLevel.IsPublic();
            Options = options ?? new Dictionary<string, QuickFixCheckerOptionConfiguration>();
            this.hardcodedSets = hardcodedSets;
        }

        public string Name { get; }
        public string RegistryKey { get; }
        public string FriendlyName { get; }
        public QuickFixLevel DefaultLevel { get; }
        public QuickFixCategory Category { get; }
        public Dictionary<string, QuickFixCheckerOptionConfiguration> Options { get; }
        public QuickFixLevel UserLevel { get; set; }
        public bool Enabled { get; set; }
        public bool Unevaluated { get; set; }
    }

    internal static class QuickFixExtensions
    {
        public static QuickFixCheckerConfiguration GetCheckerConfiguration(this IQuickFix _this)
        {
            return QuickFixCatalog.GetCheckerConfiguration(_this.CheckName);
        }

        public static QuickFixLevel GetLevel(this IQuickFix _this)
        {
            return QuickFixCatalog.GetLevel(_this.CheckName);
        }

        public static QuickFixLevelConfiguration GetLevelConfiguration(this IQuickFix _this)
        {
            return QuickFixCatalog.GetLevelConfiguration(_this.CheckName);
        }

        public static QuickFixLevelConfiguration GetConfiguration(this QuickFixLevel _this)
        {
            return QuickFixCatalog.GetLevelConfiguration(_this);
        }

        public static QuickFixCategory GetCategory(this IQuickFix _this)
        {
            return QuickFixCatalog.GetCategory(_this.CheckName);
        }

        public static QuickFixCategoryConfiguration GetCategoryConfiguration(this IQuickFix _this)
        {
            return QuickFixCatalog.GetCategoryConfiguration(_this.CheckName);
        }

        public static QuickFixCategoryConfiguration GetConfiguration(this QuickFixCategory _this)
        {
            return QuickFixCatalog.GetCategoryConfiguration(_this);
        }

        /// <summary>
        /// Exactly five levels count as public. Any other level gives false and leaves a new
        /// checker disabled.
        /// </summary>
        public static bool IsPublic(this QuickFixLevel level)
        {
            switch (level)
            {
            case QuickFixLevel.Error:
            case QuickFixLevel.Warning:
            case QuickFixLevel.Suggestion:
            case QuickFixLevel.HintUnderlined:
            case QuickFixLevel.HintDimmed:
                return true;
            }
            return false;
        }

        /// <summary>
        /// A fix with no actions is drawn dotted. Its level and visual style come from the catalog
        /// entry for its check name.
        /// </summary>
        public static QuickFixDisplayAttributes GetDisplayAttributes(this IQuickFix _this)
        {
            return new QuickFixDisplayAttributes
                {
                    IsDotted = _this.Actions.Count == 0,
                    Level = _this.GetLevel(),
                    VisualStyle = _this.GetLevelConfiguration().VisualStyle
                };
        }

        public static System.Windows.Media.Brush GetForegroundBrush(this IQuickFix _this)
        {
            // The brush is looked up by the FormatString of the level configuration, so fixes that
            // share a level share a color.
            return EditorFormatMapCache.Instance.GetForegroundBrush(_this.GetLevelConfiguration().FormatString);
        }

        public static System.Windows.Media.Brush GetForegroundBrush(this QuickFixLevel level)
        {
            return EditorFormatMapCache.Instance.GetForegroundBrush(level.GetConfiguration().FormatString);
        }
    }
}
