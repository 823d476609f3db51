/*
 * Gives read-only access to an object value held by the implementing type.
 */
namespace ExprParser
{
	public interface IVal
	{
		object Value { get; }
	}
}
