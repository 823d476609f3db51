using System;

namespace VAOpsWinNet;

class PropertyData
{
    public object OldValue { get; }
    public object? NewValue { get; private set; }
    public object NewValueAsOldType
    {
        get
        {
            var val = NewValue;
            Utils.ChangeType(ValueType, ref val);
            return val;
        }
    }

    public PropertyData(object val)
    {
        OldValue = NewValue = val;
    }

    public bool ResetToOldValue()
    {
        return SetNewValue(OldValue);
    }

    public bool SetNewValue(object? value)
    {
        if (value != NewValue)
        {
            NewValue = value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Type of values in this PropertyData, i.e. either the type of OldValue or NewValue.
    /// If both are null, this will return 'object'.
    /// </summary>
    public Type ValueType => OldValue?.GetType() ?? NewValue?.GetType() ?? typeof(object);

    public bool IsDirty => !(OldValue == NewValue);
}
