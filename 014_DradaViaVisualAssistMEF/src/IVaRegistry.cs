/*
 * Checks whether a subkey exists and reads or writes named settings of any type, reading with a
 * caller-supplied default value.
 */
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.MEF
{
    public interface IVaRegistry
    {
        [return: MarshalAs(UnmanagedType.U1)]
        bool SubkeyExists(string subKey);

        TValue ReadSetting<TValue>(string valueName, TValue defaultValue);

        void WriteSetting<TValue>(string valueName, TValue value);
    }
}
