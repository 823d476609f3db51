/*
 * Evaluates a named function over its argument values and returns success, a result or error text.
 */
namespace ExprParser
{
	using System.Collections.Generic;

	public interface IEvaluator
	{
		bool Evaluate(string name, List<object> args, out object result, out string error);
	}
}
