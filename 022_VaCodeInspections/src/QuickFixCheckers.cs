/*
 * Binds clang-tidy check names to quick-fix classes through Check attributes, each giving a
 * description, level, category and the SafeCpp set. Most classes keep DefaultQuickFix behaviour
 * unchanged, while three override PostprocessClangTidyData to reshape the first replacement of a
 * single action inside the sketch's text buffer before calling the base version last. The
 * member-initializer fix relies on the predicate-based search extensions declared here to find the
 * neighbouring comma or colon, so changing their range rules changes which separator gets deleted.
 */
using System;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	// Each Check attribute below binds one check name to this class, so every listed check gets
	// the plain DefaultQuickFix handling with no extra text adjustment; a check that needs its
	// replacement reshaped must be given its own subclass instead.
	[Check("clang-analyzer-cplusplus.NewDelete", "Check for double-free and use-after-free problems. Traces memory managed by new/delete.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-pro-type-static-cast-downcast", "Flags all usages of static_cast, where a base class is casted to a derived class", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("misc-static-assert", "Replaces assert() with static_assert() if the condition is evaluable at compile time.", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.DivideZero", "Check for division by zero.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.NonNullParamChecker", "Check for null pointers passed as arguments to a function whose arguments are references or marked with the ‘nonnull’ attribute.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.NullDereference", "Check for dereferences of null pointers.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.UndefinedBinaryOperatorResult", "Check for undefined results of binary operators.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.uninitialized.Branch", "Check for uninitialized values used as branch conditions.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.uninitialized.UndefReturn", "Check for uninitialized values being returned to the caller.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-cplusplus.NewDeleteLeaks", "Check for memory leaks. Traces memory managed by new/delete.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-cplusplus.Move", "Find use-after-move bugs in C++. This includes method calls on moved-from objects, assignment of a moved-from object, and repeated move of a moved-from object.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-cplusplus.SelfAssignment", "Checks C++ copy and move assignment operators for self assignment.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-cplusplus.PureVirtualCall", "Checks situations where restricted polymorphism causes a call to a pure virtual method.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-cplusplus.InnerPointer", "Check for inner pointers of C++ containers used after re/deallocation.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-nullability.NullableDereferenced", "Warns when a nullable pointer is dereferenced.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-nullability.NullReturnedFromNonnull", "Warns when a null pointer is returned from a function that has _Nonnull return type.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cert-err33-c", "Warns on unused function return values", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cert-err58-cpp", "Flags all static or thread_local variable declarations where the initializer for the object may throw an exception", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cert-msc50-cpp", "Pseudorandom number generators use mathematical algorithms to produce a sequence of numbers with good statistical properties, but the numbers produced are not genuinely random", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cert-msc51-cpp", "Flags all pseudo-random number engines, engine adaptor instantiations and srand() when initialized or seeded with default argument, constant expression or any user-configurable type", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-unhandled-self-assignment", "Finds user-defined copy assignment operators which do not protect the code against self-assignment either by checking self-assignment explicitly or using the copy-and-swap or the copy-and-move method.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-no-malloc", "Handles C-Style memory management using malloc(), realloc(), calloc() and free()", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-pro-type-reinterpret-cast", "Flags all uses of reinterpret_cast in C++ code", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("clang-analyzer-core.CallAndMessage", "Check for logical errors for function calls and Objective-C message expressions (e.g., uninitialized arguments, null function pointers).", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-narrowing-conversions", "Checks for silent narrowing conversions, e.g: int i = 0; i += 0.1;", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-owning-memory", "Implements the type-based semantics of gsl::owner<T*>, which allows static analysis on code, that uses raw pointers to handle resources like dynamic memory, but won’t introduce RAII concepts", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-special-member-functions", "Finds classes where some but not all of the special member functions are defined", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("cppcoreguidelines-init-variables", "Checks whether there are local variables that are declared without an initial value", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-use-after-move", "Warns if an object is used after it has been moved", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-misplaced-operator-in-strlen-in-alloc", "Finds cases where 1 is added to the string in the argument to strlen(), strnlen(), strnlen_s(), wcslen(), wcsnlen(), and wcsnlen_s() instead of the result and the value is used as an argument to a memory allocation function (malloc(), calloc(), realloc(), alloca()) or the new[] operator in C++", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-misplaced-pointer-arithmetic-in-alloc", "Finds cases where an integer expression is added to or subtracted from the result of a memory allocation function (malloc(), calloc(), realloc(), alloca()) instead of its argument", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-undefined-memory-manipulation", "Finds calls of memory manipulation functions memset(), memcpy() and memmove() on non-TriviallyCopyable objects resulting in undefined behavior", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-suspicious-memory-comparison", "Finds potentially incorrect calls to memcmp() based on properties of the arguments", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-suspicious-memset-usage", "Finds memset() calls with potential mistakes in their arguments", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-suspicious-realloc-usage", "Finds usages of realloc where the return value is assigned to the same expression as passed to the first argument: p = realloc(p, size); The problem with this construct is that if realloc fails it returns a null pointer but does not deallocate the original memory", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-shared-ptr-array-mismatch", "Finds initializations of C++ shared pointers to non-array type that are initialized with an array", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-unique-ptr-array-mismatch", "Finds initializations of C++ unique pointers to non-array type that are initialized with an array", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-stringview-nullptr", "Checks for various ways that the const CharT* constructor of std::basic_string_view can be passed a null argument and replaces them with the default constructor in most cases", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("bugprone-integer-division", "Finds cases where integer division in a floating point context is likely to cause unintended loss of precision", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("modernize-use-noexcept", "Replaces deprecated dynamic exception specifications with the appropriate noexcept specification (introduced in C++11)", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("modernize-avoid-c-arrays", "Finds C-style array types and recommend to use std::array<> / std::vector<>", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("performance-trivially-destructible", "Finds types that could be made trivially-destructible by removing out-of-line defaulted destructor declarations", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("misc-throw-by-value-catch-by-reference", "Finds violations of the rule 'Throw by value, catch by reference'", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("misc-unused-parameters", "Finds unused function parameters", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("misc-new-delete-overloads", "Flags overloaded operator new() and operator delete() functions that do not have a corresponding free store function defined within the same scope", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("misc-non-copyable-objects", "Dereferences and non-pointer declarations of objects that are not meant to be passed by value, such as C FILE objects or POSIX pthread_mutex_t objects.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	internal class QuickFix_SafeCpp : DefaultQuickFix
	{
		// All work is passed to the DefaultQuickFix constructor with the sketch and snapshot
		// unchanged.
		public QuickFix_SafeCpp(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
	}
	[Check("clang-analyzer-core.uninitialized.Assign", "Check for assigning uninitialized values.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	internal class QuickFix_clang_analyzer_core_uninitialized_Assign : DefaultQuickFix
	{
		public QuickFix_clang_analyzer_core_uninitialized_Assign(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
		/// <summary>
		/// Hands QuickFixHelpers.ExpandUntil a predicate matching '=' before the base
		/// postprocessing runs, so the base step sees the result of that expansion rather than the
		/// raw clang-tidy range.
		/// </summary>
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			QuickFixHelpers.ExpandUntil(this, qfs, c => c == '=');

			return base.PostprocessClangTidyData(qfs);
		}
	}
	[Check("performance-noexcept-destructor", "Flags user-defined destructors marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	[Check("performance-noexcept-swap", "Flags user-defined swap and iter_swap functions not marked with noexcept or marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	internal class QuickFix_performance_noexcept : DefaultQuickFix
	{
		public QuickFix_performance_noexcept(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
		/// <summary>
		/// Only a fix made of exactly one action with exactly one replacement is reshaped; any
		/// other shape goes straight to the base step.
		/// </summary>
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			if (this.Actions.Count == 1 && this.Actions[0].Replacements.Count == 1)
			{
				var qfire = this.Actions[0].Replacements[0];
				// A length of zero marks a pure insertion, such as adding noexcept, which is the
				// only case adjusted here.
				if (qfire.length == 0)
				{
					// The predicate stops at a line break, so the beginning is expanded back no
					// further than the current line; nothing below runs unless the helper reports
					// true.
					if (QuickFixHelpers.ExpandBeginningUntil(qfire, qfs, c => c == '\n' || c == '\r'))
					{
						// Length is forced back to zero after the expansion so the replacement
						// stays an insertion and removes none of the text it was widened over.
						qfire.length = 0;
						if (qfire.Text.StartsWith(" "))
							QuickFixHelpers.ExpandBeginningSpaces(qfire, qfs);
						// Trailing whitespace is removed from the inserted text; the leading space
						// check above runs first on the untrimmed text.
						qfire.Text = qfire.Text.TrimEnd();
					}
				}
			}

			return base.PostprocessClangTidyData(qfs);
		}
	}
	[Check("modernize-use-default-member-init", "Converts constructors’ member initializers into the new default member initializers in C++11", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
	internal class QuickFix_Modernize_Use_Default_Member_Init : DefaultQuickFix
	{
		public QuickFix_Modernize_Use_Default_Member_Init(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
		/// <summary>
		/// Tidies the deletion of an old constructor initializer so no dangling comma or colon is
		/// left in the initializer list.
		/// </summary>
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			try
			{
				// Only handles one action with exactly two replacements, of which the first is
				// treated as the removal.
				if (this.Actions.Count == 1 && this.Actions[0].Replacements.Count == 2)
				{
					var qfire = this.Actions[0].Replacements[0];
					// Empty replacement text means the first replacement deletes its range and
					// inserts nothing.
					if (qfire.Text == "")
					{
						bool commafound = false;
						// Looks at or after the deletion's end for the next non-space character;
						// IndexOf returns -1 when the end is at or past the buffer's last index.
						var firstNonWhitespaceCharAfterQfire = qfs.TextBuffer.IndexOf(c => !Char.IsWhiteSpace(c), qfire.end);
						if (firstNonWhitespaceCharAfterQfire != -1 && qfs.TextBuffer[firstNonWhitespaceCharAfterQfire] == ',')
						{
							// Example: in "A() : x(1), y(2) {}" with start 6 and end 10, the comma
							// is at 10, so length becomes 10 - 6 + 1 = 5 and covers "x(1),".
							qfire.length = firstNonWhitespaceCharAfterQfire - qfire.start + 1;
							commafound = true;
							QuickFixHelpers.ExpandEndingSpaces(qfire, qfs);
						}
						// Searches backward starting one character before the deletion; with
						// startIndex and count both start - 1, the scan covers indexes start - 1
						// down to 1.
						var firstNonWhitespaceCharBeforeQfire = qfs.TextBuffer.LastIndexOf(
							c => !Char.IsWhiteSpace(c),
							qfire.start - 1,
							qfire.start - 1
						);
						// The backward case is used only when no trailing comma was absorbed, so
						// one separator is removed, never two.
						if (firstNonWhitespaceCharBeforeQfire != -1 && !commafound)
						{
							if (qfs.TextBuffer[firstNonWhitespaceCharBeforeQfire] == ':' || qfs.TextBuffer[firstNonWhitespaceCharBeforeQfire] == ',')
							{
								// Length is set from the old end before start moves, so the end
								// stays put. Example: in "A() : y(2), x(1) {}" with start 12 and
								// end 16, the comma is at 10, giving start 10 and length 6, which
								// covers ", x(1)".
								qfire.length = qfire.end - firstNonWhitespaceCharBeforeQfire;
								qfire.start = firstNonWhitespaceCharBeforeQfire;
								QuickFixHelpers.ExpandBeginningSpaces(qfire, qfs);
							}
						}
					}
				}
			}
			catch
			{ 
				// invalid index, length... do nothing
			}
			// Reached after success or a caught exception alike; any field changes made before an
			// exception stay in place.
			return base.PostprocessClangTidyData(qfs);
		}
	}

	/// <summary>
	/// Predicate-based counterparts of the string searches; each returns -1 for an out-of-range
	/// start and throws ArgumentNullException for a null string or predicate.
	/// </summary>
	public static class StringExtensions
	{
		public static int IndexOf(this string str, Func<char, bool> predicate, int startIndex = 0)
		{
			if (str == null) throw new ArgumentNullException(nameof(str));
			if (predicate == null) throw new ArgumentNullException(nameof(predicate));

			// A start equal to the length, meaning just past the last character, gives -1 rather
			// than an exception.
			if (startIndex < 0 || startIndex >= str.Length) return -1;

			for (int i = startIndex; i < str.Length; i++)
			{
				if (predicate(str[i]))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// The default startIndex of -1 means the search begins from the last character; an
		/// explicit -1 behaves the same way.
		/// </summary>
		public static int LastIndexOf(this string str, Func<char, bool> predicate, int startIndex = -1)
		{
			if (str == null) throw new ArgumentNullException(nameof(str));
			if (predicate == null) throw new ArgumentNullException(nameof(predicate));

			// An empty string gives idx -1 and returns -1 before any character is read.
			int idx = startIndex == -1 ? str.Length - 1 : startIndex;
			if (idx < 0 || idx >= str.Length) return -1;

			for (int i = idx; i >= 0; i--)
			{
				if (predicate(str[i]))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Scans at most count characters backward, ending at startIndex; a count of zero examines
		/// nothing and returns -1.
		/// </summary>
		public static int LastIndexOf(this string str, Func<char, bool> predicate, int startIndex, int count)
		{
			if (str == null) throw new ArgumentNullException(nameof(str));
			if (predicate == null) throw new ArgumentNullException(nameof(predicate));
			if (startIndex < 0 || startIndex >= str.Length || count < 0) return -1;

			// The lower bound is clamped at 0. Example: startIndex 11 with count 11 gives end 1,
			// so indexes 11 down to 1 are tested and index 0 is not.
			for (int end = Math.Max(0, startIndex - count + 1), i = startIndex; i >= end; i--)
			{
				if (predicate(str[i]))
					return i;
			}
			return -1;
		}
	}

	/// <summary>
	/// This attribute carries no check name or description, only the Unevaluated level and
	/// category, and the class adds nothing to DefaultQuickFix.
	/// </summary>
	[Check(null, null, QuickFixLevel.Unevaluated, QuickFixCategory.Unevaluated)]
	class QuickFix_UnevaluatedChecker : DefaultQuickFix
	{
		public QuickFix_UnevaluatedChecker(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
	}
}
