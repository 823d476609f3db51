/*
 * Declares attributes that describe a check class's settings. A configuration entry holds a name,
 * a description, an ordered list of (label, value) options and the index of its default option.
 * Other attributes add single options, fixed name/value pairs, a minimum Visual Studio version and
 * bare markers. The yes/no, inverted yes/no and text variants fill the option list in their
 * constructors. A CheckOptionAttribute is tied to a configuration only by a matching
 * configuration_name string.
 */
using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// AllowMultiple lets one class declare several configurations; Inherited = false keeps them
    /// from being reported for classes derived from the decorated one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class CheckConfigurationAttribute : Attribute
    {
        #region Public members
        public CheckConfigurationAttribute(string configuration_name, string description)
        {
            this.configuration_name = configuration_name;
            this.description = description;
        }

        public readonly string configuration_name;
        public readonly string description;
        /// <summary>
        /// This is an index into options, not a value. As a public writable field it can also be
        /// set as a named argument where the attribute is applied.
        /// </summary>
        public int default_option = 0;

        /// <summary>
        /// Only the reference is readonly. Derived constructors append to this list, and the base
        /// constructor leaves it empty.
        /// </summary>
        public readonly List<Tuple<string, string>> options = new List<Tuple<string, string>>();
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class CheckOptionAttribute : Attribute
    {
        #region Public members
        public CheckOptionAttribute(string configuration_name, string name, string value)
        {
            this.configuration_name = configuration_name;
            this.name = name;
            this.value = value;
        }

        public readonly string configuration_name;
        public readonly string name;
        public readonly string value;

        /// <summary>
        /// Only derived types can set this, so in this code it is true only for
        /// DefaultCheckOptionAttribute.
        /// </summary>
        public bool @default { get; protected set; } = false;
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class DefaultCheckOptionAttribute : CheckOptionAttribute
    {
        #region Public members
        public DefaultCheckOptionAttribute(string configuration_name, string name, string value)
            : base(configuration_name, name, value)
        {
            @default = true;
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class YesNoCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        #region Public members
        public YesNoCheckConfigurationAttribute(string configuration_name, string description, bool @default = true)
            : base(configuration_name, description)
        {
            // Order matters because default_option indexes this list: index 0 is "Yes" with value
            // "1" and index 1 is "No" with value "0".
            options.Add(Tuple.Create<string, string>("Yes", "1"));
            options.Add(Tuple.Create<string, string>("No", "0"));
            // Example: @default true gives index 0, which selects ("Yes", "1"); false selects
            // ("No", "0").
            default_option = @default ? 0 : 1;
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class InvertedYesNoCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        #region Public members
        public InvertedYesNoCheckConfigurationAttribute(string configuration_name, string description, bool @default = true)
            : base(configuration_name, description)
        {
            // The labels and indexes are the same as in the yes/no variant but the stored values
            // are swapped, so choosing "Yes" yields "0".
            options.Add(Tuple.Create<string, string>("Yes", "0"));
            options.Add(Tuple.Create<string, string>("No", "1"));
            default_option = @default ? 0 : 1;
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class TextCheckConfigurationAttribute : CheckConfigurationAttribute
    {
        #region Public members
        public TextCheckConfigurationAttribute(string configuration_name, string description, string initialValue)
            : base(configuration_name, description)
        {
            initial_value = initialValue;
            // A text setting has exactly one option, with an empty label and the initial text as
            // its value, and default_option 0 points at it.
            options.Add(Tuple.Create<string, string>("", initial_value));
            default_option = 0;
        }

        public readonly string initial_value;
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class IgnoreMacrosCheckConfigurationAttribute : InvertedYesNoCheckConfigurationAttribute
    {
        #region Public members
        /// <summary>
        /// Because it builds on the inverted variant with default true, the default is index 0,
        /// labelled "Yes", with stored value "0".
        /// </summary>
        public IgnoreMacrosCheckConfigurationAttribute()
            : base("IgnoreMacros", "Warn on issues within macros", @default: true)
        {
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class HardcodedOptionAttribute : Attribute
    {
        #region Public members
        public HardcodedOptionAttribute(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public readonly string name;
        public readonly string value;
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class MinimumVSVersionAttribute : Attribute
    {
        #region Public members
        public MinimumVSVersionAttribute(int vsver)
        {
            this.vsver = vsver;
        }

        public readonly int vsver;
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class InDevelopmentAttribute : Attribute
    {
        #region Public members
        /// <summary>
        /// This marker and the two below carry no data; only their presence on a class means
        /// anything.
        /// </summary>
        public InDevelopmentAttribute()
        {
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class NotIfParsedAsHeaderAttribute : Attribute
    {
        #region Public members
        public NotIfParsedAsHeaderAttribute()
        {
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class OnlyIfShowIssuesInIncludedHeadersAttribute : Attribute
    {
        #region Public members
        public OnlyIfShowIssuesInIncludedHeadersAttribute()
        {
        }
        #endregion
    }
}
