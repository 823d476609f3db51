/*
 * Callback that reports an expression error along with the token that caused it.
 */
namespace ExprParser
{
	public interface IErrorHandler
	{
		void OnError(string message, Expression.Token token);
	}
}
