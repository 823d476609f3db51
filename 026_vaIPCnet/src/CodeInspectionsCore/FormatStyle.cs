/*
 * Enumerates named formatting styles, each marked as an enum member so data-contract serialization
 * can carry it.
 */
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
	[DataContract]
	public enum FormatStyle
	{
		[EnumMember]
		Microsoft,
		[EnumMember]
		Google,
		[EnumMember]
		LLVM,
		[EnumMember]
		Chromium,
		[EnumMember]
		Mozilla,
		[EnumMember]
		WebKit
	}
}
