/*
 * Defines six consecutive unsigned command codes, 257 through 262, as compile-time constants for
 * callers to share.
 */
namespace DradaVia.VaDebuggerTools;

internal static class DebugActionCodes
{
    public const uint ActionOne = 257u;
    public const uint ActionTwo = 258u;
    public const uint ActionThree = 259u;
    public const uint ActionFour = 260u;
    public const uint ActionFive = 261u;
    public const uint ActionSix = 262u;
}
