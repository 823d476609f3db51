using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.Remoting.Messaging;
using System.Windows.Controls;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Specifies one configuration option
    /// Currently only used for documentation
    /// NOTE: When adding StandardOptions to a QuickFix the "default" property means that the attributeded check option
    ///       is this default options, not that the tuple belongs to a standard option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class CheckOptionAttribute : Attribute
    {
        public readonly string configuration_name;
        public readonly string name;
        public readonly string value;

        public CheckOptionAttribute(string configuration_name, string name, string value)
        {
            this.configuration_name = configuration_name;
            this.name = name;
            this.value = value;
        }

        public bool @default { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class DefaultCheckOptionAttribute : CheckOptionAttribute
    {
        public DefaultCheckOptionAttribute(string configuration_name, string name, string value)
          : base(configuration_name, name, value)
        {
            @default = true;
        }
    }

    /// <summary>
    /// Specifies an config option consisting of yes - no corresponding to 1 - 0
    /// NOTE: By default this one is "default"!
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class YesNoCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        public YesNoCheckConfigurationAttribute(string configuration_name, string description, bool @default = true)
            : base(configuration_name, description)
        {
            options.Add(Tuple.Create("Yes", "1"));
            options.Add(Tuple.Create("No", "0"));
            default_option = @default ? 0 : 1;
        }
    }

    /// <summary>
    /// Specifies an config option consisting of yes - no corresponding to 0 - 1
    /// NOTE: By default this one is "default"!
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class InvertedYesNoCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        public InvertedYesNoCheckConfigurationAttribute(string configuration_name, string description, bool @default = true)
            : base(configuration_name, description)
        {
            options.Add(Tuple.Create("Yes", "0"));
            options.Add(Tuple.Create("No", "1"));
            default_option = @default ? 0 : 1;
        }
    }

    /// <summary>
    /// Specifies an free text config option 
    /// NOTE: This option cannot be "default"! Don't remove the option check by the caller.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class TextCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        public readonly string initial_value;

        public TextCheckConfigurationAttribute(string configuration_name, string description, string initialValue)
            : base(configuration_name, description)
        {
            initial_value = initialValue;
            options.Add(Tuple.Create("", initial_value));
            default_option = 0;
        }
    }

    /// <summary>
    /// Specifies the a config options that dedicatedly warns on macros
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class IgnoreMacrosCheckConfigurationAttribute : InvertedYesNoCheckConfigurationAttribute
    {
        public IgnoreMacrosCheckConfigurationAttribute()
            : base("IgnoreMacros", "Warn on issues within macros")
        {
        }
    }

    /// <summary>
    /// Same as option but hardcoded and always applied for the check
    /// NOTE: Make sure that the hardcoded option does not set standard options!
    /// For those add it to the list of default opions with CheckOption attribute instead!
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class HardcodedOptionAttribute : Attribute
    {
        public readonly string name;
        public readonly string value;

        public HardcodedOptionAttribute(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// Specifies an minimum VS version requirement for the quickfix to appear
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class MinimumVSVersionAttribute : Attribute
    {
        public readonly int vsver;

        public MinimumVSVersionAttribute(int vsver)
        {
            this.vsver = vsver;
        }
    }

    /// <summary>
    /// Specifies that the quickfix is not a recommended one (yet)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class InDevelopmentAttribute : Attribute
    {
        public InDevelopmentAttribute()
        {
        }
    }

    /// <summary>
    /// Specifies that the file for this quickfix shall not be parsed as a header file (as default)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class NotIfParsedAsHeaderAttribute : Attribute
    {
        public NotIfParsedAsHeaderAttribute()
        {
        }
    }

    /// <summary>
    /// Specifies that the quickfix is only displayed in headers that are directly included from any opened source file (as default)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class OnlyIfShowIssuesInIncludedHeadersAttribute : Attribute
    {
        public OnlyIfShowIssuesInIncludedHeadersAttribute()
        {
        }
    }
}
