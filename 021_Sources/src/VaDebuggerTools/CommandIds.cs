namespace DradaVia.VaDebuggerTools
{
    internal static class CommandIds
    {
        public const uint CommandIdOne = 0x00000101;

        public const uint CommandIdTwo = 0x00000102;

        public const uint CommandIdThree = 0x00000103;

        public const uint CommandIdFour = 0x00000104;

        public const uint CommandIdFive = 0x00000105;

        public const uint CommandIdSix = 0x00000106;
    }
}
