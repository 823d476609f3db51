/*
 * Parses and evaluates a small expression language over strings, numbers, booleans and quantified
 * lists. The constructor rewrites SQL-style CASE ... END into §case/§casewhen calls, splits the
 * text into tokens with one regex, and folds '!' and 'not' into negated identifiers. It then
 * stores the given variables in a per-instance table of built-in symbols. Evaluate walks the token
 * list with a shared cursor (m_tokens_index, m_token_curr, m_token_next) through a
 * recursive-descent parser: Expr handles one precedence level per call, and Factor resolves
 * literals, identifiers and parentheses. Every operator and call goes through Eval, which asks the
 * Evaluator, then the SymbolProvider, then the built-in table, and errors are written to ErrOut
 * while parsing continues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExprParser {
    /// <summary>
    /// Each instance owns its token list, parser cursor and built-in symbol table, so variables set
    /// on one instance are not visible to another.
    /// </summary>
    public class Expression {
		/// <summary>
		/// Evaluation errors carrying a formatted message; Evaluate catches them and reports the
		/// message without the internal-error prefix.
		/// </summary>
		private class EvalException : Exception
		{
			public EvalException(string format, params object[] args) : base(String.Format(format, args)) { }
		}

		/// <summary>
		/// Thrown by CONTAINS and FORMAT when their arguments cannot be used, e.g. Format() with no
		/// string first.
		/// </summary>
		private class WrongUseOfIdentifierException : EvalException
		{
			public WrongUseOfIdentifierException(string name) : base("Wrong use of identifier '{0}'", name) { }
		}

		/// <summary>
		/// One lexical unit; Start is where it begins in the expression text after CASE rewriting,
		/// and it supplies the position in parser error messages.
		/// </summary>
		public class Token {
            /// <summary>
            /// Type is derived from the first characters by GetTokenType unless a constructor is
            /// given one; NestedExpression marks an opening '(' and Operator covers all other
            /// punctuation, including ')' and ','.
            /// </summary>
            public enum TType { Empty, Operator, Identifier, NegatedIdentifier, Number, Text, NestedExpression }
            public string   Text;
            public int      Start;
            public int      Length;
            public TType    Type;

            /// <summary>
            /// Takes group 1 of an m_parser match, so the whitespace the pattern also consumes is
            /// not part of Text, Start or Length.
            /// </summary>
            public           Token(Match m) {
                var g = m.Groups[1];
                Text = g.Value;
                Start = g.Index;
                Length = g.Length;
                Type = GetTokenType(Text);
            }

            public Token(string text, int pos) {
                Text = text;
                Start = pos;
                Length = text.Length;
                Type = GetTokenType(Text);
            }

            /// <summary>
            /// Overloads taking a type keep it instead of classifying the text; PreprocessTokens
            /// relies on this to mark a lone '!' as a negated identifier.
            /// </summary>
            public Token(string text, int pos, TType type) {
                Text = text;
                Start = pos;
                Type = type;
                Length = text.Length;
            }

            public Token(string text, int pos, int length) {
                Text = text;
                Start = pos;
                Length = length;
                Type = GetTokenType(Text);
            }

            public Token(string text, int pos, int length, TType type) {
                Text = text;
                Start = pos;
                Type = type;
                Length = length;
            }

            /// <summary>
            /// Compares with invariant-culture rules, optionally ignoring case; PreprocessTokens
            /// uses it to recognise 'not' in any case.
            /// </summary>
            public bool TextEqualsIC(string str, bool ignore_case) { return String.Equals(str, Text, ignore_case ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture); }

            public bool IsEmpty { get { return Type == TType.Empty; } }
            public bool IsOperator { get { return Type == TType.Operator; } }
            public bool IsIdentifier { get { return Type == TType.Identifier; } }
            public bool IsNegatedIdentifier { get { return Type == TType.NegatedIdentifier; } }
            public bool IsNumber { get { return Type == TType.Number; } }
            public bool IsText { get { return Type == TType.Text; } }
            public bool IsNestedExpression { get { return Type == TType.NestedExpression; } }

            // non ascii letters (e.g. czech diakritics) are interpreted as letters
            public static bool isIdentifierChar(char ch, bool start = true) { return ch == '_' || Char.IsLetter(ch) || !start && Char.IsDigit(ch); }

            /// <summary>
            /// Order matters: digits first, then a letter, '_' or '§' as identifier, then '!'
            /// followed by an identifier start, quotes, '(' and finally operator. Example: '!x' is
            /// NegatedIdentifier, '!=' is Operator because '=' cannot start an identifier, and '2a'
            /// is Number.
            /// </summary>
            internal static TType GetTokenType(string s) {
                if (String.IsNullOrEmpty(s)) { return TType.Empty; }
                char c0 = s[0];
                char c1 = s.Length > 1 ? s[1] : '\0';
                if (Char.IsDigit(c0)) { return TType.Number; }
                if (isIdentifierChar(c0) || c0 == '§') { return TType.Identifier; }
                if (c0 == '!' && isIdentifierChar(c1)) { return TType.NegatedIdentifier; }
                if (c0 == '\'' || c0 == '"') { return TType.Text; }
                if (c0 == '(') { return TType.NestedExpression; }
                return TType.Operator;
            }
        }

        /// <summary>
        /// Consulted first by Eval; when it returns false with an empty error message the lookup
        /// falls through to SymbolProvider.
        /// </summary>
        public IEvaluator Evaluator { get; set; }
        /// <summary>
        /// Second source of symbols: queried for a variable when a name has no parentheses, and for
        /// a function when an argument list follows.
        /// </summary>
        public ISymbolProvider SymbolProvider { get; set; }
        public object DefaultObject { get; set; }

        /// <summary>
        /// Its own cursor is driven only by PreprocessTokens; the parser keeps a separate cursor in
        /// m_tokens_index. m_index is -1 before Start, and Prev, Curr and Next return null for
        /// positions outside the list.
        /// </summary>
        private class TokenList : List<Token> {
            public bool IsValidIndex(int index) { return index >= 0 && index < Count; }
            public Token SafeAt(int index) { return IsValidIndex(index) ? this[index] : null; }
            public int PrevId { get { return m_index - 1; } }
            public int CurrId { get { return m_index; } }
            public int NextId { get { return m_index + 1; } }
            public bool PrevIsValid { get { return IsValidIndex(m_index - 1); } }
            public bool CurrIsValid { get { return IsValidIndex(m_index); } }
            public bool NextIsValid { get { return IsValidIndex(m_index + 1); } }
            public Token Prev { get { return SafeAt(m_index - 1); } }
            public Token Curr { get { return SafeAt(m_index); } }
            public Token Next { get { return SafeAt(m_index + 1); } }
            /// <summary>
            /// Past the end the index resets to -1 rather than staying at Count, so Curr becomes
            /// null and Done reports true.
            /// </summary>
            public bool MoveNext() { if (++m_index < Count) { return true; } m_index = -1; return false; }
            public bool Done() { return !IsValidIndex(m_index); }
            public bool Start() { m_index = -1; return MoveNext(); }
            int m_index = -1;
        }
        /// <summary>
        /// Quantifier of a list value: each, any and none make comparisons and boolean casts test
        /// the members, while array is a plain list that CONTAINS and WITHIN search element by
        /// element.
        /// </summary>
        public enum ArrayMembers { each, any, none, array }
        /// <summary>
        /// List value built by list(), each(), any() and none(); members decides how operations
        /// over it combine the per-element results.
        /// </summary>
        public class ArrayType {
            public ArrayMembers members;
            public List<object> args;   // can be null
            public ArrayType(params object[] args) { this.args = new List<object>(args); this.members = ArrayMembers.array; }
            public ArrayType(ArrayMembers members, params object[] args) { this.args = new List<object>(args); this.members = members; }
            /// <summary>
            /// Renders one member per line through CastToString, so list(1,2) becomes "1", a line
            /// break, "2" and a trailing line break.
            /// </summary>
            public override string ToString() {
                if (args == null) { return null; }
                var sb = new StringBuilder();
                foreach(var a in args) {
                    sb.AppendLine(Expression.CastToString(a));
                }
                return sb.ToString();
            }
        }
		/// <summary>
		/// Equality for the ICONTAINS and IWITHIN list search: two strings match ignoring case,
		/// anything else falls back to Object.Equals.
		/// </summary>
		class ObjEqComparerICase : IEqualityComparer<object> {
            public static ObjEqComparerICase Instance = new ObjEqComparerICase();
            bool IEqualityComparer<object>.Equals(object x, object y) {
                if (x == y) { return true; }
                string sx = x as string;
                string sy = y as string;
                if (sx != null && sy != null) { return String.Compare(sx, sy, true) == 0; }
                return Object.Equals(x, y);
            }
            int IEqualityComparer<object>.GetHashCode(object obj) { return obj.GetHashCode(); }
        }

        /// <summary>
        /// Lets a left operand supply its own operators; EvalOpObj tries it before any type rules
        /// and uses its result when Eval returns true.
        /// </summary>
        interface IEvaluable {
            bool Eval(string op, object a, object b, out object result);
        }

        /// <summary>
        /// Unwraps IVal values and parameterless delegates repeatedly until a plain value remains,
        /// so a Func&lt;object&gt; returning another IVal is resolved fully.
        /// </summary>
        private object ResolveObj(object obj) {
            if (obj is IVal) {
                obj = (obj as IVal).Value;
            }
            if (obj is Func<object>) {
                obj = (obj as Func<object>)();
            }
            return (obj is IVal || obj is Func<object>) ? ResolveObj(obj) : obj;
        }

        /// <summary>
        /// Central lookup for every identifier, call and operator. args is null for a bare name and
        /// a list, possibly empty, for a call or operator. Sources are tried in order (Evaluator,
        /// SymbolProvider, built-in table), and the first that answers wins, so an Evaluator can
        /// take over any built-in, even '+'.
        /// </summary>
        private object Eval(string name, List<object> args) {
            if (Evaluator != null) {
                object result;
                string error;
                if (Evaluator.Evaluate(name, args, out result, out error)) {
                    return ResolveObj(result);
                }
                // A failure with a message stops the lookup and yields null; a failure without one
                // lets the remaining sources try.
                if (!String.IsNullOrEmpty(error)) {
                    OnError(error);
                    return null;
                }
            }
            if (SymbolProvider != null) {
                // A bare name is asked for as a variable and a call as a function; a function
                // found with a null delegate yields null.
                if (args == null) {
                    object obj;
                    if (SymbolProvider.GetVariable(name, out obj)) {
                        return ResolveObj(obj);
                    }
                }
                else {
                    Func<List<object>, object> fnc;
                    if (SymbolProvider.GetFunction(name, args, out fnc)) {
                        return fnc == null ? null : ResolveObj(fnc(args));
                    }
                }
            }
            // Built-ins are keyed by arity: for f(a,b) the order is 'f(2)', then the variadic
            // 'f(*)', then the bare 'f', which is how SetVar values are found. For a bare name the
            // key is the name itself. Example: Round(2.5, 0) hits 'Round(2)', list(1,2,3) falls to
            // 'list(*)'. Lookups ignore case.
            string key = args == null ? name : String.Format("{0}({1})", name, args.Count);
            Func<List<object>, object> bltin;
            if (m_bltin_symbols.TryGetValue(key, out bltin)
                || m_bltin_symbols.TryGetValue(name + "(*)", out bltin)
                || m_bltin_symbols.TryGetValue(name, out bltin)) {
                // Unlike the other sources, a built-in result is unwrapped one level only: an
                // IVal's Value or a delegate's return value is used as it is.
                var result = bltin(args);
                if (result is IVal) {
                    return (result as IVal).Value;
                }
                if (result is Func<object>) {
                    result = (result as Func<object>)();
                }
                return result;
            }
            // Reports the arity-qualified key, e.g. 'Unknown symbol: foo(2)', and yields null so
            // evaluation goes on.
            OnError(String.Format("Unknown symbol: {0}", key));
            return null;
        }

        /// <summary>
        /// Operator form used by Expr: Eval("+", x, y) builds a two-element list and so resolves to
        /// the '+(2)' entry.
        /// </summary>
        private object Eval(string name, params object[] args) {
            return Eval(name, new List<object>(args));
        }

        /// <summary>
        /// Stores a constant under the bare name in this instance's table, replacing an existing
        /// entry whether built-in or earlier variable, so SetVar("true", 0) changes what 'true'
        /// evaluates to. Every lookup returns the val captured here.
        /// </summary>
        public void SetVar(string name, object val) {
            if (m_bltin_symbols.ContainsKey(name)) {
                m_bltin_symbols[name] = a => val;
            }
            else {
                m_bltin_symbols.Add(name, a => val);
            }
        }

        /// <summary>
        /// String operators: '+' concatenates, '||' and '&amp;&amp;' treat non-empty strings as
        /// true, and orderings use culture-sensitive String.Compare. Any other operator gives null,
        /// e.g. '-' on two strings.
        /// </summary>
        private static object EvalOp(string op, string a, string b) {
            switch (op) {
            case  "+": return a + b;
            case "||": return !String.IsNullOrEmpty(a) || !String.IsNullOrEmpty(b);
            case "&&": return !String.IsNullOrEmpty(a) && !String.IsNullOrEmpty(b);
            case "==": return String.Equals(a, b);
            case "!=": return !String.Equals(a, b);
            case "<=": return String.Compare(a, b) <= 0;
            case ">=": return String.Compare(a, b) >= 0;
            case  "<": return String.Compare(a, b)  < 0;
            case  ">": return String.Compare(a, b)  > 0;
            default: return null;
            }
        }

        /// <summary>
        /// Numeric operators on doubles: '/' by zero follows IEEE rules (1/0 is Infinity), '^' is
        /// Math.Pow, and the logical operators treat non-zero as true.
        /// </summary>
        private static object EvalOp(string op, double a, double b) {
            switch (op) {
            case  "+": return a + b;
            case  "-": return a - b;
            case  "*": return a * b;
            case  "/": return a / b;
            case  "%": return a % b;
            case  "^": return Math.Pow(a, b);
            case "||": return a != 0 || b != 0;
            case "&&": return a != 0 && b != 0;
            case "==": return a == b;
            case "!=": return a != b;
            case "<=": return a <= b;
            case ">=": return a >= b;
            case  "<": return a  < b;
            case  ">": return a  > b;
            default: return null;
            }
        }

        /// <summary>
        /// Booleans accept only logical and equality operators; '|' and '||' give the same result
        /// here, as do '&amp;' and '&amp;&amp;'.
        /// </summary>
        private static object EvalOp(string op, bool a, bool b) {
            switch (op) {
            case "|": return a | b;
            case "&": return a & b;
            case "||": return a | b;
            case "&&": return a & b;
            case "==": return a == b;
            case "!=": return a != b;
            default: return null;
            }
        }

        /// <summary>
        /// Numbers convert directly and strings are parsed in the current culture through
        /// GetNumber; anything else, including unparsable text and null, becomes 0.
        /// </summary>
        public static double CastToDouble(object obj) {
            double result;
            if (GetNumber(obj, out result)) {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Non-strings use invariant formatting, so 1.5 becomes "1.5" in every culture; a null
        /// object gives an empty string.
        /// </summary>
        public static string CastToString(object obj) {
            return
                (obj is string) ? obj as string :
                (obj is ArrayType) ? (obj as ArrayType).ToString() :
                Convert.ToString(obj, NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Truth rules shared by the logical operators, iif, bool(), '!', negated identifiers and
        /// CASE WHEN conditions.
        /// </summary>
        public static bool CastToBool(object obj) {
            if (obj == null) {
                return false;
            }
            // Strings: 'true' or 'false' in any case first, then invariant numbers ('0' and '0.0'
            // are false, '2' is true), then any other non-empty text is true.
            if (obj is string) {
                string str = obj as string;
                bool bb;
                if (Boolean.TryParse(str, out bb)) {
                    return bb;
                }
                double num;
                if (Double.TryParse(str, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out num)) {
                    return num != 0;
                }
                return !String.IsNullOrEmpty(str);
            }
            // Quantified lists: any turns true once a member is true, none turns false once one is
            // true, and each turns false once one is false. After the loop each and none give true
            // while any and array give false, so any() with no members is false and each() with
            // none is true.
            if (obj is ArrayType) {
                var arr = (obj as ArrayType);
                foreach (var a in arr.args) {
                    var bb = CastToBool(a);
                    if (bb && arr.members == ArrayMembers.any) { return true; }
                    if (bb && arr.members == ArrayMembers.none) { return false; }
                    if (!bb && arr.members == ArrayMembers.each) { return false; }
                }
                return arr.members != ArrayMembers.any && (arr.members == ArrayMembers.none || arr.members == ArrayMembers.each);
            }
            // Other convertible values such as boxed numbers or bool use IConvertible.ToBoolean,
            // where zero is false.
            if (obj is IConvertible) {
                return (obj as IConvertible).ToBoolean(NumberFormatInfo.InvariantInfo);
            }
            return obj != null;
        }

        /// <summary>
        /// Chooses the operator family from the operand types, in order: a custom IEvaluable left
        /// operand, two booleans, two strings, two numbers, a number compared for equality with a
        /// string, and finally both sides cast to bool. Example: 2 == '2.0' parses both sides and
        /// gives true, while 'a' &amp;&amp; 1 becomes true &amp;&amp; true.
        /// </summary>
        private static object EvalOpObj(string op, object a, object b) {
            object result;
            if (a is IEvaluable && ((a as IEvaluable).Eval(op, a, b, out result))) {
                return result;
            }
            if (a is bool && b is bool) {
                return EvalOp(op, (bool)a, (bool)b);
            }
            if (a is string && b is string) {
                return EvalOp(op, a as string, b as string);
            }
            if (IsNumber(a) && IsNumber(b)) {
                return EvalOp(op, Convert.ToDouble(a), Convert.ToDouble(b));
            }
            double na, nb;
            // Mixed equality parses both sides as numbers; if either fails to parse, '==' is false
            // and '!=' is true.
            if ((op == "==" || op == "!=") && (IsNumber(a) || IsNumber(b)) && (a is string || b is string)) {
                bool eq = GetNumber(a, out na) && GetNumber(b, out nb) && na == nb;
                return op == "==" ? eq : !eq;
            }
            // An operator the bool overload does not list, such as '+', yields null here.
            return EvalOp(op, CastToBool(a), CastToBool(b));
        }

        /// <summary>
        /// Builds a date from no arguments (now), one DateTime, one parsable string, or 3, 6 or 7
        /// integer parts in constructor order year, month, day, hour, minute, second, millisecond;
        /// any other shape falls back to DateTime.Now.
        /// </summary>
        private static DateTime GetDateTime(List<object> args) {
            if (args == null || args.Count == 0) {
                return DateTime.Now;
            }
            if (args.Count == 1 && args[0] is DateTime) {
                return (DateTime)args[0];
            }
            DateTime ts;
            if (args.Count == 1 && args[0] is string && DateTime.TryParse(args[0] as string, CultureInfo.InvariantCulture.NumberFormat, DateTimeStyles.None, out ts)) {
                return ts;
            }
            if (args.Count == 3) {
                return new DateTime(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]), Convert.ToInt32(args[2]));
            }
            if (args.Count == 6) {
                return new DateTime(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]), Convert.ToInt32(args[4]), Convert.ToInt32(args[5]));
            }
            if (args.Count == 7) {
                return new DateTime(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]), Convert.ToInt32(args[4]), Convert.ToInt32(args[5]), Convert.ToInt32(args[6]));
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Only boxed numeric primitives count; strings of digits and booleans do not.
        /// </summary>
        internal static bool IsNumber(object value) {
            return value is SByte || value is Byte || value is Int16 || value is UInt16
                || value is Int32 || value is UInt32 || value is Int64 || value is UInt64
                || value is Single || value is Double || value is Decimal;
        }

        /// <summary>
        /// Strings are parsed with Double.TryParse in the current culture, unlike the invariant
        /// parsing in CastToBool and ResolveNumber; other values report false and 0.
        /// </summary>
        private static bool GetNumber(object value, out double number) {
            if (IsNumber(value)) {
                number = Convert.ToDouble(value); return true;
            }
            string str = value as string;
            if (str != null) {
                return Double.TryParse(str, out number);
            }
            number = 0; return false;
        }

        /// <summary>
        /// Shared by the §equals, §greater and §smaller families; fnc turns a CompareTo-style sign
        /// into the result. Two strings compare with optional case folding and two numbers as
        /// doubles. A quantified list is compared member by member and the results combined as in
        /// CastToBool. Mixed scalar types only match through Object.Equals, so '1' equals 1 is
        /// false.
        /// </summary>
        private static bool Compare(object a, object b, bool ignore_case, Func<int, bool> fnc) {
            if (a is string && b is string) {
                return fnc(String.Compare(a as string, b as string, ignore_case));
            }
            if (IsNumber(a) && IsNumber(b)) {
                return fnc(Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)));
            }
            if (a is ArrayType || b is ArrayType) {
                object o;
                ArrayType arr;
                bool s = false;
                if (a is ArrayType) {
                    arr = (ArrayType)a;
                    o = b;
                }
                else {
                    arr = (ArrayType)b;
                    o = a;
                    s = true;
                }
                foreach (var a0 in arr.args) {
                    // s keeps the operands in their written order: greater(5, any(3, 9)) compares
                    // 5>3 and 5>9, and any returns true at 5>3.
                    var bb = Compare(s ? o : a0, s ? a0 : o, ignore_case, fnc);
                    if (bb && arr.members == ArrayMembers.any) { return true; }
                    if (bb && arr.members == ArrayMembers.none) { return false; }
                    if (!bb && arr.members == ArrayMembers.each) { return false; }
                }
                // After the loop an array-kind list gives false; only each and none give true
                // here.
                return arr.members != ArrayMembers.any && (arr.members == ArrayMembers.none || arr.members == ArrayMembers.each);
            }
            if (Object.Equals(a, b)) {
                return fnc(0);
            }
            return false;
        }

        /// <summary>
        /// Applies a string predicate (regex, like, starts, ends, substring) with list handling. A
        /// list input tests each member against the pattern, and a list pattern tests the input
        /// against each member. When both are lists, the input's quantifier drives the loop and
        /// each member is matched against the pattern list recursively. Members are cast to
        /// strings, and a null string counts as no match.
        /// </summary>
        private static bool IsMatch(object input, object pattern, Func<string, string, bool> fnc) {
            if (input is ArrayType && pattern is ArrayType) {
                var arr = (ArrayType)input;
                foreach (var a in arr.args) {
                    var bb = IsMatch(a, pattern, fnc);
                    if (bb && arr.members == ArrayMembers.any) { return true; }
                    if (bb && arr.members == ArrayMembers.none) { return false; }
                    if (!bb && arr.members == ArrayMembers.each) { return false; }
                }
                return arr.members != ArrayMembers.any && (arr.members == ArrayMembers.none || arr.members == ArrayMembers.each);
            }
            if (input is ArrayType) {
                var arr = (ArrayType)input;
                var pstr = CastToString(pattern);
                foreach (var a in arr.args) {
                    var val = CastToString(a);
                    var bb = val != null && pstr != null ? fnc(val, pstr) : false;
                    if (bb && arr.members == ArrayMembers.any) { return true; }
                    if (bb && arr.members == ArrayMembers.none) { return false; }
                    if (!bb && arr.members == ArrayMembers.each) { return false; }
                }
                return arr.members != ArrayMembers.any && (arr.members == ArrayMembers.none || arr.members == ArrayMembers.each);
            }
            if (pattern is ArrayType) {
                var arr = (ArrayType)pattern;
                var inpt = CastToString(input);
                foreach (var pat in arr.args) {
                    var val = CastToString(pat);
                    var bb = inpt != null && val != null ? fnc(inpt, val) : false;
                    if (bb && arr.members == ArrayMembers.any) { return true; }
                    if (bb && arr.members == ArrayMembers.none) { return false; }
                    if (!bb && arr.members == ArrayMembers.each) { return false; }
                }
                return arr.members != ArrayMembers.any && (arr.members == ArrayMembers.none || arr.members == ArrayMembers.each);
            }
            // Scalar case: both sides are cast to strings, so a number input such as 123 is
            // matched as "123".
            var istr = CastToString(input);
            var pstr2 = CastToString(pattern);
            return fnc(istr, pstr2);
        }

        /// <summary>
        /// Backs CONTAINS and WITHIN, with WITHIN swapping the operands first. A plain list from
        /// list(...) is searched for an equal element; anything else, including any/each/none
        /// lists, goes through IsMatch as a substring test. Example: 'b' within list('a','b') is a
        /// membership check and true, and 'abc' contains 'b' is a substring test, also true.
        /// </summary>
        private static bool Contains(List<object> a, bool case_sensitive = true, bool invert = false) {
            // Exactly two arguments are required; the exception reaches Evaluate and is reported
            // by its message.
            if (a == null || a.Count != 2) { throw new WrongUseOfIdentifierException("CONTAINS"); }
            var input = invert ? a[1] : a[0];
            var pattern = invert ? a[0] : a[1];
            var arr = input as ArrayType;
            if (arr != null && arr.members == Expression.ArrayMembers.array) {
                return case_sensitive ? arr.args.Contains(pattern) : arr.args.Contains(pattern, ObjEqComparerICase.Instance);
            }
            return IsMatch(input, pattern, (inp, pat) => case_sensitive ? inp.Contains(pat) : inp.IndexOf(pat, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private static bool ICaseEqual(string a, string b) {
            return String.Compare(a, b, true) == 0;
        }

        /// <summary>
        /// Evaluates the argument list built from CASE ... END. In simple form a[0] is the tested
        /// value followed by value/result pairs matched with Object.Equals; otherwise the list is
        /// condition/result pairs tested with CastToBool. A leftover last element is the ELSE
        /// result; with no match and no ELSE the result is null. All branches were already
        /// evaluated by GetArgList. Example: §case(2, 1,'a', 2,'b', 'z') tests 2==1, then 2==2, and
        /// returns 'b'.
        /// </summary>
        private static object EvalCase(List<object> a, bool simple) {
            if (simple) {    // simple case
                var val = a[0];
                int i0 = 1;
                for (; i0 + 1 < a.Count; i0 += 2)
                {
                    if (Object.Equals(val, a[i0])) { return a[i0+1]; }
                }
                if (i0 < a.Count) { return a[i0]; }
            } else {
                int i0 = 0;
                for (; i0 + 1 < a.Count; i0 += 2) {
                    if (CastToBool(a[i0])) { return a[i0+1]; }
                }
                if (i0 < a.Count) { return a[i0]; }
            }
            return null;
        }

        /// <summary>
        /// The first argument must be a string and is used as a .NET composite format whose
        /// placeholders the rest fill, so Format('{0}-{1}', 1, 'x') gives "1-x". With one argument
        /// the text is returned unprocessed, so braces stay as written.
        /// </summary>
        private static String StringFormat(List<object> args) {
            if (args == null || args.Count == 0 || !(args[0] is string)) { throw new WrongUseOfIdentifierException("FORMAT"); }
            var fmt = CastToString(args[0]);
            if (args.Count > 1) {
                var tmp = new object[args.Count - 1];
                args.CopyTo(1, tmp, 0, tmp.Length);
                return String.Format(fmt, tmp);
            }
            return fmt;
        }



        /// <summary>
        /// Destination for error messages; when null nothing is written, and evaluation still
        /// returns null or whatever partial value it reached.
        /// </summary>
        public TextWriter               ErrOut { get; set; }

        /// <summary>
        /// Parser cursor over m_tokens: Start rewinds to the first token, and MoveNext caches the
        /// current and following tokens in m_token_curr and m_token_next. Running past the end
        /// resets the index to -1 and both caches to null, which is how the parser sees end of
        /// input, since CurrText becomes null.
        /// </summary>
        private bool                    Start() { if (m_tokens == null) { return false; } m_tokens_index = -1; return MoveNext(); }
        private bool                    CanMoveNext() { if (m_tokens == null) { return false; } return m_tokens_index + 1 < m_tokens.Count; }
        private bool                    MoveNext() { if (m_tokens == null) { return false; } if (m_tokens_index + 1 < m_tokens.Count) { m_tokens_index++; m_token_curr = m_tokens[m_tokens_index]; m_token_next = (m_tokens_index + 1 < m_tokens.Count) ? m_tokens[m_tokens_index + 1] : null; return true; } m_tokens_index = -1; m_token_curr = m_token_next = null; return false; }
        private TokenList               m_tokens;
        private Token                   m_token_curr;
        private Token                   m_token_next;
        private int                     m_tokens_index;
        private Token                   CurrToken { get { return m_token_curr; } }
        private Token                   NextToken { get { return m_token_next; } }
        private string                  CurrText { get { return CurrToken == null ? null : CurrToken.Text; } }
        private string                  NextText { get { return NextToken == null ? null : NextToken.Text; } }
        private Token.TType             CurrType { get { return CurrToken == null ? Token.TType.Empty : CurrToken.Type; } }
        private Token.TType             NextType { get { return NextToken == null ? Token.TType.Empty : NextToken.Type; } }
        private int                     CurrPos { get { return CurrToken == null ? 0 : CurrToken.Start; } }
        private int                     NextPos { get { return NextToken == null ? 0 : NextToken.Start; } }

        /// <summary>
        /// msg is used as a format string with args, and the position and text of the current
        /// parser token are appended.
        /// </summary>
        private void OnError(string msg, params object[] args) {
            if (ErrOut != null) {
                ErrOut.Write("Query error: " + msg, args);
                ErrOut.WriteLine(" (at {0}: '{1}')", CurrPos, CurrText ?? "");
            }
        }

        /// <summary>
        /// Variant taking an explicit position, used while tokens are preprocessed and the parser
        /// cursor is not yet set.
        /// </summary>
        private void OnError(int pos, string text, string msg, params object[] args) {
            if (ErrOut != null) {
                ErrOut.Write("Query error: " + msg, args);
                ErrOut.WriteLine(" (at {0}: '{1}')", pos, text ?? "");
            }
        }

        /// <summary>
        /// Rewrites logical negation before parsing. '!' or 'not' followed by a name x becomes one
        /// negated identifier '!x', and before an already negated '!x' it cancels to 'x'. Before
        /// '(' or a string it becomes a lone '!' negated identifier, which ResolveIdentifier treats
        /// as a call of the '(1)' built-in. Example: not (a) becomes '!' '(' 'a' ')', evaluated as
        /// !CastToBool(a).
        /// </summary>
        private void PreprocessTokens() {
            // Local alias for the raw list whose own cursor is walked; the field receives the
            // rebuilt list at the end.
            var m_tokens = this.m_tokens;
            var nt = new TokenList();
            m_tokens.Start();
            while (!m_tokens.Done()) {
                var tp = m_tokens.Prev;
                var t0 = m_tokens.Curr;
                var t1 = m_tokens.Next;
                if (t0.Text == "!" || t0.TextEqualsIC("not", true)) { // operator or logical negation
                    // A negation needs something to negate: end of input, a number or an operator
                    // after it is reported here.
                    if (t1 == null || t1.IsNumber || t1.IsOperator)
                    {
                        OnError(t0.Start, t0.Text, "Operator '!' can be followed only by identifier or parentheses.");
                        return;
                    }
                    if (t1.Type == Token.TType.Identifier) {
                        nt.Add(new Token("!" + t1.Text, t0.Start, Token.TType.NegatedIdentifier));
                        // The identifier has been merged into the new token, so it is skipped in
                        // addition to the MoveNext at the bottom of the loop.
                        m_tokens.MoveNext();
                    }
                    else if (t1.Type == Token.TType.NegatedIdentifier) {
                        nt.Add(new Token(t1.Text.Substring(1), t0.Start, Token.TType.Identifier));
                        m_tokens.MoveNext();
                    }
                    else { // nested expression
                        // The following token is kept, so '!(' parses as a call of the empty name
                        // with one argument.
                        nt.Add(new Token("!", t0.Start, Token.TType.NegatedIdentifier));
                    }
                }
                else {
                    nt.Add(t0);
                }
                m_tokens.MoveNext();
            }
            this.m_tokens = nt;
        }
        /// <summary>
        /// Built-in symbols, per instance and matched ignoring case. Keys are 'name(n)' for n
        /// arguments, 'name(*)' for any count, or a bare name for values; operators use their
        /// symbol as name, so a+b resolves to '+(2)'. '§' names are word operators reached through
        /// ResolveSymbol and Expr, or written directly, since the tokenizer accepts a leading '§'.
        /// '(1)' serves '!(' after preprocessing. Round uses Math.Round's default to-even rounding,
        /// so Round(2.5) is 2.
        /// </summary>
        private Dictionary<string, Func<List<object>, object>>  m_bltin_symbols = new Dictionary<string, Func<List<object>, object>>(StringComparer.InvariantCultureIgnoreCase) {
            { "+(2)", a => EvalOpObj("+", a[0], a[1]) },
            { "-(2)", a => EvalOpObj("-", a[0], a[1]) },
            { "*(2)", a => EvalOpObj("*", a[0], a[1]) },
            { "/(2)", a => EvalOpObj("/", a[0], a[1]) },
            { "%(2)", a => EvalOpObj("%", a[0], a[1]) },
            { "^(2)", a => EvalOpObj("^", a[0], a[1]) },
            { "&&(2)", a => EvalOpObj("&&", a[0], a[1]) },
            { "||(2)", a => EvalOpObj("||", a[0], a[1]) },
            { "==(2)", a => EvalOpObj("==", a[0], a[1]) },
            { "!=(2)", a => EvalOpObj("!=", a[0], a[1]) },
            { "<>(2)", a => EvalOpObj("!=", a[0], a[1]) }, // VB
            { "<=(2)", a => EvalOpObj("<=", a[0], a[1]) },
            { ">=(2)", a => EvalOpObj(">=", a[0], a[1]) },
            { "<(2)",  a => EvalOpObj("<",  a[0], a[1]) },
            { ">(2)",  a => EvalOpObj(">",  a[0], a[1]) },
            { "§or(2)", a => EvalOpObj("||", a[0], a[1]) },
            { "§and(2)", a => EvalOpObj("&&", a[0], a[1]) },
            { "§regex(2)", a => IsMatch(a[0], a[1], Regex.IsMatch) },
            { "§iregex(2)", a => IsMatch(a[0], a[1], (inp, pat) => Regex.IsMatch(inp, pat, RegexOptions.IgnoreCase))},
            { "§vblike(2)", a => IsMatch(a[0], a[1], (inp, pat) => Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeString(inp, pat, Microsoft.VisualBasic.CompareMethod.Text)) },
            { "§like(2)", a => {
                // Turns a SQL LIKE pattern into an anchored, case-insensitive regex: Regex.Escape
                // first, then '%' becomes '.*?' and '_' becomes '.', and escaped '[', ']' and '^'
                // are restored so bracket classes keep working. Example: 'a%_' becomes '^a.*?.$'.
                // like_source and like_pattern cache the last conversion within one call, so a
                // list input reuses it for every member.
                string like_pattern = null;
                string like_source = null;
                return IsMatch(a[0], a[1], (inp, pat) => {
                    if (like_pattern == null || like_source != pat) {
                        like_source = pat;
                        like_pattern = Regex.Escape(pat);
                        like_pattern = like_pattern.Replace("%", ".*?").Replace("_", ".");
                        like_pattern = like_pattern.Replace("\\[", "[").Replace("\\]", "]").Replace("\\^", "^");
                        like_pattern = "^" + like_pattern + "$";
                    }
                    return Regex.IsMatch(inp, like_pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                });
            }},
            { "§equals(2)", a => Compare(a[0], a[1], false, cmp => cmp == 0) },
            { "§iequals(2)", a => Compare(a[0], a[1], true,  cmp => cmp == 0) },
            { "§differs(2)", a => Compare(a[0], a[1], false, cmp => cmp != 0) },
            { "§idiffers(2)", a => Compare(a[0], a[1], true,  cmp => cmp != 0) },
            { "§greater(2)", a => Compare(a[0], a[1], false, cmp => cmp > 0) },
            { "§igreater(2)", a => Compare(a[0], a[1], true,  cmp => cmp > 0) },
            { "§smaller(2)", a => Compare(a[0], a[1], false, cmp => cmp < 0) },
            { "§ismaller(2)", a => Compare(a[0], a[1], true,  cmp => cmp < 0) },
            { "§contains(2)", a => Contains(a) },
            { "§icontains(2)", a => Contains(a, false) },
            { "§starts(2)", a => IsMatch(a[0], a[1], (input, part) => input.StartsWith(part)) },
            { "§istarts(2)", a => IsMatch(a[0], a[1], (input, part) => input.StartsWith(part, StringComparison.CurrentCultureIgnoreCase)) },
            { "§ends(2)", a => IsMatch(a[0], a[1], (input, part) => input.EndsWith(part)) },
            { "§iends(2)", a => IsMatch(a[0], a[1], (input, part) => input.EndsWith(part, StringComparison.CurrentCultureIgnoreCase)) },
            { "§within(2)", a => Contains(a, invert: true) },
            { "§iwithin(2)", a => Contains(a, false, true) },
            { "§case(*)", a => EvalCase(a, true) },
            { "§casewhen(*)", a => EvalCase(a, false) },
            { "list(*)", a => new ArrayType { args = a, members = ArrayMembers.array } },
            { "each(*)", a => new ArrayType { args = a, members = ArrayMembers.each } },
            { "none(*)", a => new ArrayType { args = a, members = ArrayMembers.none } },
            { "any(*)", a => new ArrayType { args = a, members = ArrayMembers.any } },
            { "lcase(1)", a => CastToString(a[0]).ToLower() },
            { "ucase(1)", a => CastToString(a[0]).ToUpper() },
            { "text(1)", a => CastToString(a[0]) },
            { "bool(1)", a => CastToBool(a[0]) },
            { "number(1)", a => CastToDouble(a[0]) },
            { "(1)", a => a[0] },
            { "true", a => true },
            { "false", a => false },
            { "iif(3)", a=> CastToBool(a[0]) ? a[1] : a[2] },
            { "Environ(1)", a => IsNumber(a[0]) ? Microsoft.VisualBasic.Interaction.Environ(Convert.ToInt32(a[0])) : Microsoft.VisualBasic.Interaction.Environ(CastToString(a[0])) },
            { "Format(*)", a => StringFormat(a) },
            { "Round(1)", a => Math.Round(CastToDouble(a[0])) },
            { "Round(2)", a => Math.Round(CastToDouble(a[0]), (int)CastToDouble(a[1])) },
            { "Len(1)", a => Microsoft.VisualBasic.Strings.Len(CastToString(a[0])) },
            { "IsEmpty(1)", a => Microsoft.VisualBasic.Strings.Len(CastToString(a[0])) == 0 },
            { "!(1)", a => !CastToBool(a[0]) },
            { "-(1)", a => -CastToDouble(a[0]) }
        };

        /// <summary>
        /// Word operators by precedence level: index 0 (or, and) shares the level of '||' and
        /// '&amp;&amp;', index 1 that of the comparisons. isStrOp looks only here, so levels 2 and
        /// 3 have no word forms.
        /// </summary>
        string[][] str_ops_arrs = new string[][] { str_ops0, str_ops1 };
        private static string[] str_ops0 = {
            "or", "and"
        };
        private static string[] str_ops1 = {
            "like", "regex", "iregex", "contains", "icontains", "within", "iwithin", "equals", "iequals", "greater", "igreater", "smaller", "ismaller"
        };

        /// <summary>
        /// Symbolic operators by precedence, loosest first: Expr(0) handles ops0, Expr(3) handles
        /// ops3, and Expr(4) drops to Factor. '^' shares the level of '*' and is folded left like
        /// the others, so 2*3^2 is (2*3)^2 = 36.
        /// </summary>
        string[][] ops_arrs = new string[][] { ops0, ops1, ops2, ops3 };
        private static string[] ops0 = {
            "||", "&&"
        };
        private static string[] ops1 = {
            "==", "!=", "<=", ">=", "<>", "<", ">"
        };
        private static string[] ops2 = {
            "+", "-"
        };
        private static string[] ops3 = {
            "*", "/", "%", "^"
        };
        /// <summary>
        /// Tokenizer alternatives, tried in this order: double- and single-quoted strings with
        /// backslash escapes, identifiers, two-character operators, one-character operators,
        /// numbers, and any other single non-space character.
        /// </summary>
        private static string   p0 = @"(?:""""|""[^""\\]*(?:\\.[^""\\]*)*"")";
        private static string   p1 = @"(?:''|'[^'\\]*(?:\\.[^'\\]*)*')";
        /// <summary>
        /// An identifier may carry a leading '!' and/or '§'; it starts with '_' plus at least one
        /// word character, or with a letter, using .NET class subtraction to keep digits and '_'
        /// out of the first position.
        /// </summary>
        private static string   p2 = @"(?:!?_\w+|!?§?[\w-[0-9_]]\w*)";
        /// <summary>
        /// Listed before the single-character set so '==' or '&lt;=' becomes one token rather than
        /// two.
        /// </summary>
        private static string   p3 = @"(?:\!\=|\=\=|\|\||\&\&|\<\=|\>\=|\<\>)";
        private static string   p4 = @"(?:[\|\&\-\+\*\/\%\!\(\)])";
        /// <summary>
        /// Unsigned decimals only: a leading '-' is a separate operator token, and 1e5 splits into
        /// '1' and the identifier 'e5'.
        /// </summary>
        private static string   p5 = @"(?:\d+(?:\.\d+)?)";
        private static string   p6 = @"(?:\S)";
        /// <summary>
        /// Each match consumes surrounding whitespace and captures the token in group 1; because p6
        /// accepts any non-space character, every visible character ends up in some token, e.g. ','
        /// and '=' become Operator tokens.
        /// </summary>
        private static Regex    m_parser = new Regex(string.Format(@"\s*({0}|{1}|{2}|{3}|{4}|{5}|{6})\s*", p0, p1, p2, p3, p4, p5, p6), RegexOptions.Compiled);

		/// <summary>
		/// Finds a CASE ... END span bounded by non-word characters; '.*' is greedy and without
		/// Singleline, so on one line the match runs from the first CASE to the last END.
		/// </summary>
		private static Regex m_case_regex =
			new Regex(@"(?<=(\W|^\W*))\bCASE\b\s.*\s\bEND\b(?=(\W|\W*$))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Group 1 records whether CASE is directly followed by WHEN, which selects §casewhen over
		/// §case.
		/// </summary>
		private static Regex m_case_regex_replace_case =
			new Regex(@"^\bCASE\b\s(WHEN\b\s)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex m_case_regex_replace_end =
			new Regex(@"\s\bEND\b$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Each WHEN, THEN or ELSE keyword with its surrounding whitespace becomes a comma between
		/// arguments.
		/// </summary>
		private static Regex m_case_regex_replace_else =
			new Regex(@"\s\b(WHEN|THEN|ELSE)\b\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Order matters: CASE is rewritten in the text before tokenizing, tokens are preprocessed
		/// before any evaluation, and vars are stored last so they replace built-ins of the same
		/// name. Example: "CASE x WHEN 1 THEN 'a' ELSE 'b' END" becomes "§case(x,1,'a','b')", and
		/// "CASE WHEN c THEN 1 ELSE 2 END" becomes "§casewhen(c,1,2)".
		/// </summary>
		public Expression(string expr, TextWriter error_writer, params Var[] vars) {
			expr = m_case_regex.Replace(expr, match => {
				var str = m_case_regex_replace_case.Replace(match.Value, m => m.Groups[1].Success ? "§casewhen(" : "§case(");
				str = m_case_regex_replace_else.Replace(str, ",");
				str = m_case_regex_replace_end.Replace(str, ")");
				return str;
			});
			ErrOut = error_writer;
            m_tokens = new TokenList();
            foreach (Match m in m_parser.Matches(expr)) {
                m_tokens.Add(new Token(m));
            }
            PreprocessTokens();
            foreach (var v in vars) {
                SetVar(v.Name, v.Value);
            }
        }

        /// <summary>
        /// Parses and evaluates in one pass from the first token, and an empty token list gives
        /// null. EvalException messages are reported as they are and any other exception with an
        /// 'Internal error: ' prefix; both return null.
        /// </summary>
        public object Evaluate() {
            try {
                return Start() ? Expr() : null;
            }
            catch (EvalException err) {
                OnError(err.Message);
            }
            catch (Exception err) {
                OnError("Internal error: " + err.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns 1 for a word operator, -1 for one written with a leading '!', and 0 otherwise,
        /// matching case-insensitively. priority -1 searches every level, so '!LIKE' gives -1; a
        /// priority of 2 or more always gives 0.
        /// </summary>
        private int isStrOp(string op, int priority) {
            if (op != null && str_ops_arrs.Length > priority) {
                bool negated = op[0] == '!';
                if (negated) {
                    op = op.Substring(1);
                }
                if (priority == -1) {
                    foreach (var _ in str_ops_arrs) {
                        if ((str_ops_arrs[++priority]).Contains(op, StringComparer.InvariantCultureIgnoreCase)) {
                            return negated ? -1 : 1;
                        }
                    }
                }
                else if ((str_ops_arrs[priority]).Contains(op, StringComparer.InvariantCultureIgnoreCase)) {
                    return negated ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Maps a parsed name to its lookup key: a word operator gets a '§' prefix ('like' to
        /// '§like'), a leading '!' is stripped and reported through negate_output ('!like' to
        /// '§like', '!x' to 'x'), and other names pass through. This is why like(a, b) also works
        /// in function form.
        /// </summary>
        private string ResolveSymbol(string op, out bool negate_output) {
            var prio = isStrOp(op, -1);
            if (prio != 0) {
                negate_output = prio < 0;
                return "§" + (negate_output ? op.Substring(1) : op);
            }
            if (op.Length > 0 && op[0] == '!') {
                negate_output = true;
                return op.Substring(1);
            }
            negate_output = false;
            return op;
        }

        /// <summary>
        /// Parses one precedence level: reads a left operand from the next level, then, while the
        /// current token is an operator of this level, consumes it, parses the right operand and
        /// folds left. Example: 8-3-2 gives Eval('-', Eval('-', 8, 3), 2) = 3. Word operators go to
        /// '§'-prefixed built-ins and their '!' form negates the result, so a !like 'x%' evaluates
        /// !§like(a, 'x%').
        /// </summary>
        private object Expr(int priority = 0) {
            if (priority >= ops_arrs.Length) {
                return Factor(CurrToken);
            }
            var op_arr = ops_arrs[priority];
            int symb_prio = 0;
            string op;
            var val = Expr(priority + 1);
            // op is assigned before isStrOp runs, and isStrOp is skipped when the symbolic test
            // succeeds; MoveNext consumes the operator, and the loop ends when the current token
            // is neither kind or nothing follows it.
            while ((op_arr.Contains(op = CurrText) || (symb_prio = isStrOp(op, priority)) != 0) && MoveNext()) {
                if (symb_prio != 0) {
                    if (symb_prio < 0) { op = op.Substring(1); } // trim '!' prefix
                    val = Eval("§" + op, val, Expr(priority + 1));
                    if (symb_prio < 0) {
                        val = !CastToBool(val);
                    }
                    // Reset because the next test may short-circuit before assigning symb_prio,
                    // which would otherwise send a following '||' down the word-operator branch.
                    symb_prio = 0;
                }
                else {
                    val = Eval(op, val, Expr(priority + 1));
                }
                op = null;
            }
            return val;
        }

        /// <summary>
        /// Each branch consumes its own tokens; any other token type, such as ')' or ',' where an
        /// operand is expected, is reported and yields null.
        /// </summary>
        private object Factor(Token t) {
            switch (t.Type) {
            case Token.TType.Number:        return ResolveNumber(t.Text);
            case Token.TType.Text:          return ResolveText(t.Text);
            case Token.TType.Identifier:
            case Token.TType.NegatedIdentifier: return ResolveIdentifier(t.Text);
            case Token.TType.NestedExpression: return ResolveNestedExpr();
            default:
                OnError("name, number or (...) expected"); return null;
            }
        }

        /// <summary>
        /// s includes its quotes; the text between the first and last quote character is taken and
        /// the escapes for the quote, \t, \n and \r are replaced. Example: 'it\'s' gives it's.
        /// Other backslash pairs stay as written.
        /// </summary>
        private object ResolveText(string s) {
            var q = s.Substring(0, 1);
            var val = s.Substring(1, s.LastIndexOf(q) - 1).Replace("\\" + q, q).Replace("\\t", "\t").Replace("\\n", "\n").Replace("\\r", "\r");
            MoveNext();
            return val;
        }

        /// <summary>
        /// The token is digits with an optional fraction, parsed with invariant culture so '.' is
        /// the decimal point; every numeric literal becomes a double.
        /// </summary>
        private object ResolveNumber(string s) {
            var val = Double.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
            MoveNext();
            return val;
        }

        /// <summary>
        /// Consumes the name and, if '(' follows, an argument list, so 'f (1)' with a space is also
        /// a call. Without '(' args stays null and Eval looks the name up as a variable. A '!'
        /// prefix negates the result through CastToBool.
        /// </summary>
        private object ResolveIdentifier(string name) {
            bool negate;
            name = ResolveSymbol(name, out negate);
            List<object> args = null;
            if (MoveNext() && CurrText == "(") {
                args = GetArgList();
            }
            var result = Eval(name, args);
            if (negate) {
                result = !CastToBool(result);
            }
            return result;
        }

        /// <summary>
        /// Called with the cursor on '('. Each argument is a full expression from Expr(0) and
        /// arguments are separated by commas; '()' gives an empty list, which Eval keys as
        /// 'name(0)'. Missing parentheses are reported but parsing continues, and the closing ')'
        /// is consumed.
        /// </summary>
        private List<object> GetArgList() {
            var args = new List<object>();
            if (CurrText != "(") { OnError("'(' expected"); }
            if (MoveNext() && CurrText != ")") {
                args.Add(Expr());
                while (CurrText == "," && MoveNext()) {
                    args.Add(Expr());
                }
            }
            if (CurrText != ")") { OnError("')' expected"); }
            MoveNext();
            return args;
        }

        /// <summary>
        /// A '-' right after '(' is handled by inserting a '0' token before it, so (-3*2) parses as
        /// (0-3*2) = -6. The cached current and next tokens are refreshed because the list shifted
        /// under the cursor.
        /// </summary>
        private object ResolveNestedExpr() {
            if (CurrText != "(") { OnError("'(' expected"); }
            if (!MoveNext()) { OnError("unexpected EOF"); }
            var neg = CurrText == "-";
            if (neg) {
                m_tokens.Insert(m_tokens_index, new Token("0", CurrPos));
                m_token_curr = m_tokens[m_tokens_index];
                m_token_next = m_tokens[m_tokens_index + 1];
            }
            var val = Expr();
            if (CurrText != ")") { OnError("')' expected"); }
            MoveNext();
            return val;
        }
    }
}
