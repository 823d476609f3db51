/*
 * Looks up variables and functions by name, and signals through a bool whether the name was found.
 */
namespace ExprParser
{
	using System;
	using System.Collections.Generic;

	public interface ISymbolProvider
	{
		bool GetVariable(string name, out object obj);
        bool GetFunction(string name, List<object> args, out Func<List<object>, object> fnc);
	}
}
