#nullable enable

using System;

namespace VAOpsWinNet;

/// <summary>
/// This attribute allows to make sure that when a specific DependencyProperty changes,
/// it also 'dirties' and applies a binding to a different DependencyProperty.
/// Some WPF elements don't seem to necessarily always update the bound properties when
/// other properties, that don't affect any bound values but rather the state of the
/// control, change.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PropertyAffectsAttribute : Attribute
{
    public string[] PropertyNames { get; }

    public PropertyAffectsAttribute(params string[] propertyNames)
    {
        PropertyNames = propertyNames ?? new string[0];
    }
}
