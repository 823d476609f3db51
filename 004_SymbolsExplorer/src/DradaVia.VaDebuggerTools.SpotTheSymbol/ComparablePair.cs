using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace DradaVia.VaDebuggerTools.SpotTheSymbol
{
	/// <summary>
	/// Struct with two comparable components, such as
	/// the start and end of a range.
	/// </summary>
	/// <typeparam name="T0">Type of the
	/// components</typeparam>
	/// <remarks>
	/// Arithmetic and ordering on the components
	/// are resolved at run time, so the type
	/// has to support the operators used.
	/// </remarks>
	struct ComparablePair<T0> : IComparable<ComparablePair<T0>> where T0 : IComparable,
												            IComparable<T0>
	{
		/// <summary>
		/// First component
		/// </summary>
		public T0 First;

		/// <summary>
		/// Second component
		/// </summary>
		public T0 Second;

		/// <summary>
		/// Constructor used to populate
		/// the struct
		/// </summary>
		/// <param name="first">First component of struct</param>
		/// <param name="second">Second component of struct</param>
		public ComparablePair(T0 first, T0 second)
		{
			this.First = first;
			this.Second = second;
		}

		/// <summary>
		/// Shortcut method that returns the difference
		/// between the second and the first component
		/// </summary>
		/// <returns>Second component minus first component</returns>
		public T0 GetSpan()
		{
			return (dynamic)Second - First;
		}

		/// <summary>
		/// Shortcut method that sets the second component
		/// to the first component plus the given value
		/// </summary>
		/// <param name="value">Value added to the first
		/// component</param>
		public void Accumulate(T0 value)
		{
			Second = (dynamic)First + value;
		}

		/// <summary>
		/// Checks whether the second component is
		/// less than or equal to the first one.
		/// </summary>
		/// <returns>Whether or not the second component
		/// does not exceed the first</returns>
		public bool IsOrdered()
		{
			return (dynamic)Second <= First;
		}

		/// <summary>
		/// Checks whether the value lies between the
		/// first component (inclusive) and the second
		/// component (exclusive).
		/// </summary>
		/// <param name="value">Value to be checked</param>
		/// <returns>Whether or not the value lies
		/// within the pair</returns>
		public bool Contains(T0 value)
		{
			return (dynamic)First <= value && value < (dynamic)Second;
		}

		/// <summary>
		/// Compares by the first component, then
		/// by the second one.
		/// </summary>
		/// <param name="other">Other struct to be compared
		/// against</param>
		/// <returns>CompareTo int value</returns>
		public int CompareTo(ComparablePair<T0> other)
		{
			var result = First.CompareTo(other.First);
			if (result == 0)
			{
				result = Second.CompareTo(other.Second);
			}
			return result;
		}
	}
}
