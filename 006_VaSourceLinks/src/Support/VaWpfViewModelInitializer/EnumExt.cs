/*
 * Enumerates every value of enum T. The enum check runs on first enumeration, so a non-enum T
 * throws when iterated, not when the property is read.
 */
using System;
using System.Collections.Generic;

namespace DradaVia.SourceLinks
{
	public class EnumExt<T>
		where T : struct, IConvertible
	{
		public static IEnumerable<T> Values
		{
			get
			{
				if (typeof(T).IsEnum == false)
					throw new ArgumentException("T must be an enumerated type");
				foreach (var v in Enum.GetValues(typeof(T)))
					yield return (T)v;
			}
		}
	}
}
