#nullable enable

using System;

namespace VAOpsWinNet;

/// <summary>
/// This attribute lists the properties whose changes affect the annotated property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PropertyAffectedByAttribute : Attribute
{
    public string[] PropertyNames { get; }

    public PropertyAffectedByAttribute(params string[] propertyNames)
    {
        PropertyNames = propertyNames ?? new string[0];
    }
}
