// Stands in for the DIA SDK's cvconst.h enums (msdia140 type library), which no served package provides.
// Only the members the callers use, with cvconst.h's values.
namespace DradaVia.PdbSymbolServer
{
    public enum CV_call_e : uint
    {
        CV_CALL_NEAR_C = 0x00,
        CV_CALL_NEAR_FAST = 0x04,
        CV_CALL_NEAR_STD = 0x07,
        CV_CALL_NEAR_SYS = 0x09,
        CV_CALL_THISCALL = 0x0b,
        CV_CALL_CLRCALL = 0x16
    }

    public enum CV_access_e : uint
    {
        CV_private = 1,
        CV_protected = 2,
        CV_public = 3
    }
}
