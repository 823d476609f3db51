/*
 * Declares enums of named integer codes with fixed underlying sizes. Several of them give more
 * than one name to the same value, and no code here reads or converts them.
 */
using System;

namespace DradaVia.VisualAssist.Classification
{
	[Flags]
	enum ClassificationFlags : byte
	{
		None = 0,
		Flag1 = 1,
		Flag2 = 2,
		/// <summary>
		/// Under Flags, 3 is the bits of Flag1 and Flag2 together, so testing (x &amp; Flag3) ==
		/// Flag3 needs both bits set; 5, 6 and 7 combine bits the same way.
		/// </summary>
		Flag3 = 3,
		Flag4 = 4,
		Flag5 = 5,
		Flag6 = 6,
		Flag7 = 7,
		Flag8 = 8,
		/// <summary>
		/// 15 covers all four low bits: 1, 2, 4 and 8.
		/// </summary>
		Value15 = 15,
		Flag16 = 16,
		Flag32 = 32,
	}

	enum IndexedMode : int
	{
		Value0 = 0,
		Value1 = 1,
		Value2 = 2,
		Value3 = 3,
		Value4 = 4,
		Value5 = 5,
		Value6 = 6,
		Value7 = 7,
		Value8 = 8,
		Value8Alias = 8,
		Value9 = 9,
		Value10 = 10,
		/// <summary>
		/// These names reuse 0 to 10, so Variable equals Value0 and None2 equals Value8; a switch
		/// cannot list both as case labels.
		/// </summary>
		Variable = 0,
		Type2 = 1,
		Method2 = 2,
		Preprocessor = 3,
		EnumMember = 4,
		Namespace = 5,
		None2 = 8,
		Keyword = 9,
		Comment = 10,
	}

	enum CountKind : int
	{
		Value0 = 0,
		Value1 = 1,
		Value2 = 2,
		Value3 = 3,
		Value4 = 4,
		Value5 = 5,
		Value6 = 6,
		Value7 = 7,
		Value8 = 8,
		Value9 = 9,
		Value10 = 10,
		Value11 = 11,
	}

    enum PriorityLevel : UInt16
    {
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        Level5 = 5,
        Level6 = 6,
        Level7 = 7,
        /// <summary>
        /// Equal to Level1, so ToString on such a value may return either name.
        /// </summary>
        Level1Alias = 1,
        Level7Alias = 7,
    }

    enum OptionFlags : int
    {
        Flag1 = 1,
        Flag2 = 2,
        Flag4 = 4,
        Flag8 = 8,
        Flag16 = 16,
        Flag32 = 32,
        Flag64 = 64,
        Flag256 = 256,
        Flag512 = 512,
    };
}
