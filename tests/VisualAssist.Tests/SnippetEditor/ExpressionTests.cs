using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using Xunit;

namespace VisualAssist.Tests.SnippetEditor
{
	// The snippet query language (SF_Query, ExprConverter): ExprParser.Expression from 010.
	public class ExpressionTests
	{
		static object Eval(string expr, out string err, params Var[] vars)
		{
			var w = new StringWriter();
			var result = new Expression(expr, w, vars).Evaluate();
			err = w.ToString();
			return result;
		}

		static object Eval(string expr, params Var[] vars)
		{
			var result = Eval(expr, out string err, vars);
			Assert.Equal("", err);
			return result;
		}

		[Fact]
		public void Arithmetic_strings_and_functions()
		{
			Assert.Equal(7.0, Eval("1 + 2 * 3"));
			Assert.Equal(9.0, Eval("(1 + 2) * 3"));
			Assert.Equal(-4.0, Eval("(-x) + 1", new Var("x", 5)));
			Assert.Equal("ab", Eval("'a' + \"b\""));
			Assert.Equal(true, Eval("t == 'Hello' && t icontains 'ELL' && t like 'H%o'", new Var("t", "Hello")));
			Assert.Equal("y", Eval("iif(x > 3, 'y', 'n')", new Var("x", 5)));
		}

		[Fact]
		public void Case_when()
		{
			Assert.Equal("mid", Eval("CASE WHEN x > 9 THEN 'big' WHEN x > 4 THEN 'mid' ELSE 'small' END", new Var("x", 5.0)));
			Assert.Equal("five", Eval("CASE x WHEN 5 THEN 'five' ELSE 'other' END", new Var("x", 5.0)));
			Assert.Equal("other", Eval("CASE x WHEN 4 THEN 'four' ELSE 'other' END", new Var("x", 5.0)));
		}

		[Fact]
		public void Mixed_equality_like_case_two_char_operators_and_leading_minus()
		{
			Assert.Equal(false, Eval("x == 'abc'", new Var("x", 5)));
			Assert.Equal(false, Eval("t like 'ell'", new Var("t", "Hello")));
			Assert.Equal(true, Eval("t like '%b%'", new Var("t", "a\nb\nc")));
			Assert.Null(Eval("CASE WHEN x > 9 THEN 'big' END", new Var("x", 5.0)));
			Assert.Equal("five", Eval("CASE x WHEN 5 THEN 'five' END", new Var("x", 5.0)));
			Assert.Equal(true, Eval("x <= 5 && x >= 5 && x <> 4", new Var("x", 5)));
			Assert.Equal(-2.0, Eval("(-5 + 3)"));
		}

		[Fact]
		public void Any_each_none_and_negation()
		{
			Assert.Equal(true, Eval("any('a', 'b') equals 'b'"));
			Assert.Equal(true, Eval("each('ab', 'b') contains 'b'"));
			Assert.Equal(false, Eval("each('ab', 'c') contains 'b'"));
			Assert.Equal(true, Eval("none('a', 'b') equals 'c'"));
			Assert.Equal(false, Eval("!(x > 3)", new Var("x", 5)));
			Assert.Equal(true, Eval("not (x > 9) and x != 4", new Var("x", 5)));
		}

		class Provider : ISymbolProvider, IEvaluator
		{
			public bool GetVariable(string name, out object obj) { obj = name == "title" ? "Foo" : null; return obj != null; }
			public bool GetFunction(string name, List<object> args, out Func<List<object>, object> fnc) { fnc = null; return false; }
			public bool Evaluate(string name, List<object> args, out object result, out string error)
			{
				result = null;
				error = name == "broken" ? "broken on purpose" : null;
				return false;
			}
		}

		[Fact]
		public void Symbols_from_the_provider_and_errors_to_the_writer()
		{
			var w = new StringWriter();
			var p = new Provider();
			var e = new Expression("title contains 'oo'", w) { SymbolProvider = p, Evaluator = p };
			Assert.Equal(true, e.Evaluate());
			Assert.Null(new Expression("broken + 1", w) { Evaluator = p }.Evaluate());
			Assert.Contains("Query error: broken on purpose", w.ToString());

			Assert.Null(Eval("foo", out string err));
			Assert.Contains("Unknown symbol: foo", err);
			Assert.Null(Eval("!", out err));
			Assert.Contains("can be followed only by identifier", err);
		}
	}
}
