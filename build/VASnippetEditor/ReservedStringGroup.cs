// A category of VA reserved strings ($keyword$ menu), written from its callers (ReservedString, SnippetsManager).
using System;
using System.Collections;
using System.Collections.Generic;

namespace VASnippetEditor
{
	internal class ReservedStringGroup : IEnumerable<ReservedString>
	{
		[Flags]
		internal enum TypeMask
		{
			None = 0,
			General = 1,
			Refactoring = 2,
			CreateFromUsage = 4,
			NonRefactoring = General,
			Any = General | Refactoring | CreateFromUsage,
		}

		readonly List<ReservedString> m_items = new List<ReservedString>();

		internal ReservedStringGroup(string name)
		{
			Name = name;
			Type = TypeFromCategoryName(name);
		}

		internal string Name { get; }
		internal TypeMask Type { get; }
		internal void Add(ReservedString rs) { m_items.Add(rs); }

		internal static TypeMask TypeFromCategoryName(string name)
		{
			return name != null && name.IndexOf("Refactor", StringComparison.OrdinalIgnoreCase) >= 0 ? TypeMask.Refactoring : TypeMask.General;
		}

		internal static TypeMask TypeFromSubType(string subType)
		{
			return subType != null && subType.Replace(" ", "").IndexOf("FromUsage", StringComparison.OrdinalIgnoreCase) >= 0 ? TypeMask.CreateFromUsage : TypeMask.None;
		}

		public IEnumerator<ReservedString> GetEnumerator() { return m_items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
