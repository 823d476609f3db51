/*
 * Builds two static lookup tables on first use. One is an array of Checker records, each holding a
 * name string, a one-sentence help text and an offers_fixes flag. The other is an array of Alias
 * records, each mapping a from name to a to name and carrying its own offers_fixes flag. Each
 * table sits behind its own Lazy wrapper, so its factory runs on the first read of Value, and
 * every later reader gets that same array. The tables share no state, but their content is linked:
 * most alias to strings equal a checker name here, and those aliases repeat that checker's flag.
 */
namespace TelvoVan.VaCodeInspections
{
    using System;

    internal partial class GeneratedHelp
    {
        /// <summary>
        /// A Lazy&lt;T&gt; built from a factory with no mode argument uses the thread-safe
        /// execution-and-publication mode. If several threads read Value together, the factory runs
        /// once, the other threads wait, and all of them receive one array instance. Value returns
        /// that shared array, not a copy, so replacing a slot or changing an element's members
        /// changes what every later reader sees. The field is static and not readonly, so assigning
        /// a new Lazy replaces the table for code that reads the field afterwards.
        /// </summary>
        public static Lazy<Checker[]> checkers = new Lazy<Checker[]>(() => {
            // The size 382 must equal the highest index used plus one, because the entries run
            // from array[0] to array[381]. If an entry is added as array[382] without raising the
            // size, that assignment throws IndexOutOfRangeException inside the factory. A Lazy in
            // this mode caches that exception and rethrows it on every later read of Value, so the
            // table never builds. If the size is raised without a matching entry, the spare
            // trailing slots stay null.
            Checker[] array = new Checker[382];
            // Each entry is built with an object initializer. The parameterless constructor runs
            // first, then the three members are assigned, so Checker needs an accessible
            // parameterless constructor and settable name, offers_fixes and help members. Indexes
            // 0 to 18, nineteen entries, share the first name prefix. The array is grouped by the
            // text before the first dash of each name, so a new entry for an existing prefix
            // belongs inside its group.
            array[0] = new Checker() {
                name = "abseil-cleanup-ctad",
                offers_fixes = true,
                help = "Suggests switching the initialization pattern of absl::Cleanup instances from the factory function to class template argument deduction (CTAD), in C++17 and higher"
            };
            // Indexes are written out by hand, so inserting a record right after index 0 makes the
            // new one index 1 and moves this one to index 2. Every later array[n] then has to
            // become array[n+1], up to array[382], and the size must rise from 382 to 383. If any
            // old index is left in place, two assignments land in one slot, and the later one
            // silently replaces the earlier one without an error.
            array[1] = new Checker() {
                name = "abseil-duration-addition",
                offers_fixes = true,
                help = "Check for cases where addition should be performed in the absl::Time domain"
            };
            // The help strings in this group, like most in the table, are single sentences without
            // a closing full stop. Code that shows several help texts together therefore gets no
            // separating punctuation from the data. Any sentence break, line break or full stop
            // has to be added by whatever joins the texts.
            array[2] = new Checker() {
                name = "abseil-duration-comparison",
                offers_fixes = true,
                help = "Checks for comparisons which should be in the absl::Duration domain instead of the floating point or integer domains"
            };
            array[3] = new Checker() {
                name = "abseil-duration-conversion-cast",
                offers_fixes = true,
                help = "Checks for casts of absl::Duration conversion functions, and recommends the right conversion function instead"
            };
            array[4] = new Checker() {
                name = "abseil-duration-division",
                offers_fixes = true,
                help = "absl::Duration arithmetic works like it does with integers"
            };
            // offers_fixes is stored per entry as a plain bool, with no default taken from the
            // group. An entry whose initializer left it out would get the default for the member's
            // type in Checker rather than a value copied from its neighbours. Every entry shown
            // sets it explicitly.
            array[5] = new Checker() {
                name = "abseil-duration-factory-float",
                offers_fixes = true,
                help = "Checks for cases where the floating-point overloads of various absl::Duration factory functions are called when the more-efficient integer versions could be used instead"
            };
            array[6] = new Checker() {
                name = "abseil-duration-factory-scale",
                offers_fixes = true,
                help = "Checks for cases where arguments to absl::Duration factory functions are scaled internally and could be changed to a different factory function"
            };
            array[7] = new Checker() {
                name = "abseil-duration-subtraction",
                offers_fixes = true,
                help = "Checks for cases where subtraction should be performed in the absl::Duration domain"
            };
            array[8] = new Checker() {
                name = "abseil-duration-unnecessary-conversion",
                offers_fixes = true,
                help = "Finds and fixes cases where absl::Duration values are being converted to numeric types and back again"
            };
            array[9] = new Checker() {
                name = "abseil-faster-strsplit-delimiter",
                offers_fixes = true,
                help = "Finds instances of absl::StrSplit() or absl::MaxSplits() where the delimiter is a single character string literal and replaces with a character"
            };
            // The flag varies inside a prefix group and is not set per group. Within indexes 0 to
            // 18, only this entry and index 11 have offers_fixes false, and the other seventeen
            // are true. A rule such as "every name with this prefix offers fixes" is therefore not
            // borne out by the table.
            array[10] = new Checker() {
                name = "abseil-no-internal-dependencies",
                offers_fixes = false,
                help = "Warns if code using Abseil depends on internal details"
            };
            // This help text contains a right single quotation mark, not an ASCII apostrophe, and
            // several later entries do the same. The source file's encoding must keep non-ASCII
            // characters intact. Any code that searches, compares or prints help text sees that
            // character and not the ASCII one.
            array[11] = new Checker() {
                name = "abseil-no-namespace",
                offers_fixes = false,
                help = "Ensures code does not open namespace absl as that violates Abseil’s compatibility guidelines"
            };
            array[12] = new Checker() {
                name = "abseil-redundant-strcat-calls",
                offers_fixes = true,
                help = "Suggests removal of unnecessary calls to absl::StrCat when the result is being passed to another call to absl::StrCat or absl::StrAppend"
            };
            array[13] = new Checker() {
                name = "abseil-str-cat-append",
                offers_fixes = true,
                help = "Flags uses of absl::StrCat() to append to a std::string"
            };
            // Help strings may contain C++ call syntax, scope operators and parentheses, as this
            // one does. They are plain C# string literals with no escape sequences here, so each
            // character appears in the help text exactly as written between the quotes.
            array[14] = new Checker() {
                name = "abseil-string-find-startswith",
                offers_fixes = true,
                help = "Checks whether a std::string::find() or std::string::rfind() (and corresponding std::string_view methods) result is compared with 0, and suggests replacing with absl::StartsWith()"
            };
            array[15] = new Checker() {
                name = "abseil-string-find-str-contains",
                offers_fixes = true,
                help = "Finds s.find(...) == string::npos comparisons (for various string-like types) and suggests replacing with absl::StrContains()"
            };
            array[16] = new Checker() {
                name = "abseil-time-comparison",
                offers_fixes = true,
                help = "Prefer comparisons in the absl::Time domain instead of the integer domain"
            };
            array[17] = new Checker() {
                name = "abseil-time-subtraction",
                offers_fixes = true,
                help = "Finds and fixes absl::Time subtraction expressions to do subtraction in the Time domain instead of the numeric domain"
            };
            // Last entry of the first prefix group, at index 18. The next group starts at index
            // 19, so the nineteen entries 0 to 18 fill exactly the first nineteen slots with no
            // gap before it.
            array[18] = new Checker() {
                name = "abseil-upgrade-duration-conversions",
                offers_fixes = true,
                help = "Finds calls to absl::Duration arithmetic operators and factories whose argument needs an explicit cast to continue compiling after upcoming API changes"
            };
            // Indexes 19 to 23, five entries, form the second prefix group. Only index 22 in this
            // group has offers_fixes true, and the other four are false.
            array[19] = new Checker() {
                name = "altera-id-dependent-backward-branch",
                offers_fixes = false,
                help = "Finds ID-dependent variables and fields that are used within loops"
            };
            array[20] = new Checker() {
                name = "altera-kernel-name-restriction",
                offers_fixes = false,
                help = "Finds kernel files and include directives whose filename is kernel.cl, Verilog.cl, or VHDL.cl"
            };
            array[21] = new Checker() {
                name = "altera-single-work-item-barrier",
                offers_fixes = false,
                help = "Finds OpenCL kernel functions that call a barrier function but do not call an ID function (get_local_id, get_local_id, get_group_id, or get_local_linear_id)"
            };
            array[22] = new Checker() {
                name = "altera-struct-pack-align",
                offers_fixes = true,
                help = "Finds structs that are inefficiently packed or aligned, and recommends packing and/or aligning of said structs as needed"
            };
            array[23] = new Checker() {
                name = "altera-unroll-loops",
                offers_fixes = false,
                help = "Finds inner loops that have not been unrolled, as well as fully unrolled loops with unknown loop bounds or a large number of iterations"
            };
            // Indexes 24 to 38, fifteen entries, form the next group. Several names here are
            // strict prefixes of their neighbours: this name is the start of index 25's name, and
            // the same holds for indexes 28 and 29, 31 and 32, and 35 and 36. Matching by prefix
            // or by "starts with" would hit both entries of such a pair; only a whole-string
            // comparison tells them apart.
            array[24] = new Checker() {
                name = "android-cloexec-accept",
                offers_fixes = true,
                help = "The usage of accept() is not recommended, it’s better to use accept4()"
            };
            array[25] = new Checker() {
                name = "android-cloexec-accept4",
                offers_fixes = true,
                help = "accept4() should include SOCK_CLOEXEC in its type argument to avoid the file descriptor leakage"
            };
            array[26] = new Checker() {
                name = "android-cloexec-creat",
                offers_fixes = true,
                help = "The usage of creat() is not recommended, it’s better to use open()"
            };
            array[27] = new Checker() {
                name = "android-cloexec-dup",
                offers_fixes = true,
                help = "The usage of dup() is not recommended, it’s better to use fcntl(), which can set the close-on-exec flag"
            };
            array[28] = new Checker() {
                name = "android-cloexec-epoll-create",
                offers_fixes = true,
                help = "The usage of epoll_create() is not recommended, it’s better to use epoll_create1(), which allows close-on-exec"
            };
            // Index 29's name differs from index 28's only by a trailing digit. A caller that
            // trims trailing digits, or normalises names before comparing them, merges the two
            // entries, so names have to be compared exactly as stored.
            array[29] = new Checker() {
                name = "android-cloexec-epoll-create1",
                offers_fixes = true,
                help = "epoll_create1() should include EPOLL_CLOEXEC in its type argument to avoid the file descriptor leakage"
            };
            array[30] = new Checker() {
                name = "android-cloexec-fopen",
                offers_fixes = true,
                help = "fopen() should include e in their mode string; so re would be valid"
            };
            array[31] = new Checker() {
                name = "android-cloexec-inotify-init",
                offers_fixes = true,
                help = "The usage of inotify_init() is not recommended, it’s better to use inotify_init1()"
            };
            array[32] = new Checker() {
                name = "android-cloexec-inotify-init1",
                offers_fixes = true,
                help = "inotify_init1() should include IN_CLOEXEC in its type argument to avoid the file descriptor leakage"
            };
            array[33] = new Checker() {
                name = "android-cloexec-memfd-create",
                offers_fixes = true,
                help = "memfd_create() should include MFD_CLOEXEC in its type argument to avoid the file descriptor leakage"
            };
            array[34] = new Checker() {
                name = "android-cloexec-open",
                offers_fixes = true,
                help = "A common source of security bugs is code that opens a file without using the O_CLOEXEC flag"
            };
            array[35] = new Checker() {
                name = "android-cloexec-pipe",
                offers_fixes = true,
                help = "Detects usage of pipe()"
            };
            array[36] = new Checker() {
                name = "android-cloexec-pipe2",
                offers_fixes = true,
                help = "Ensures that pipe2() is called with the O_CLOEXEC flag"
            };
            array[37] = new Checker() {
                name = "android-cloexec-socket",
                offers_fixes = true,
                help = "socket() should include SOCK_CLOEXEC in its type argument to avoid the file descriptor leakage"
            };
            // Index 38 closes its group and is the only entry among indexes 24 to 38 with
            // offers_fixes false. The fourteen before it are all true.
            array[38] = new Checker() {
                name = "android-comparison-in-temp-failure-retry",
                offers_fixes = false,
                help = "Diagnoses comparisons that appear to be incorrectly placed in the argument to the TEMP_FAILURE_RETRY macro"
            };
            // Indexes 39 and 40 form a two-entry group, and both set offers_fixes true.
            array[39] = new Checker() {
                name = "boost-use-ranges",
                offers_fixes = true,
                help = "Detects calls to standard library iterator algorithms that could be replaced with a Boost ranges version instead"
            };
            array[40] = new Checker() {
                name = "boost-use-to-string",
                offers_fixes = true,
                help = "Finds conversion from integer type like int to std::string or std::wstring using boost::lexical_cast, and replace it with calls to std::to_string and std::to_wstring"
            };
            // Indexes 41 to 132, ninety-two entries, make up the largest prefix group in the
            // table. Many entries in this group are also the to target of one or more Alias
            // records further down. Renaming any name string here must be matched in the alias
            // table, or those aliases point at a name that no checker carries.
            array[41] = new Checker() {
                name = "bugprone-argument-comment",
                offers_fixes = true,
                help = "Checks that argument comments match parameter names"
            };
            array[42] = new Checker() {
                name = "bugprone-assert-side-effect",
                offers_fixes = false,
                help = "Finds assert() with side effect"
            };
            array[43] = new Checker() {
                name = "bugprone-assignment-in-if-condition",
                offers_fixes = false,
                help = "Finds assignments within conditions of if statements"
            };
            // This name is the to target of alias index 24, and that alias's offers_fixes of false
            // matches the false set here. Every alias in this file whose target is a checker name
            // repeats that checker's flag, so changing the flag here means changing the alias too.
            array[44] = new Checker() {
                name = "bugprone-bad-signal-to-kill-thread",
                offers_fixes = false,
                help = "Finds pthread_kill function calls when a thread is terminated by raising SIGTERM signal and the signal kills the entire process, not just the individual thread"
            };
            array[45] = new Checker() {
                name = "bugprone-bitwise-pointer-cast",
                offers_fixes = false,
                help = "Warns about code that tries to cast between pointers by means of std::bit_cast or memcpy"
            };
            array[46] = new Checker() {
                name = "bugprone-bool-pointer-implicit-conversion",
                offers_fixes = true,
                help = "Checks for conditions based on implicit conversion from a bool pointer to bool"
            };
            array[47] = new Checker() {
                name = "bugprone-branch-clone",
                offers_fixes = false,
                help = "Checks for repeated branches in if/else if/else chains, consecutive repeated branches in switch statements and identical true and false branches in conditional operators"
            };
            array[48] = new Checker() {
                name = "bugprone-capturing-this-in-member-variable",
                offers_fixes = false,
                help = "Finds lambda captures that capture the this pointer and store it as class members without handle the copy and move constructors and the assignments"
            };
            array[49] = new Checker() {
                name = "bugprone-casting-through-void",
                offers_fixes = false,
                help = "Detects unsafe or redundant two-step casting operations involving void*, which is equivalent to reinterpret_cast as per the C++ Standard"
            };
            array[50] = new Checker() {
                name = "bugprone-chained-comparison",
                offers_fixes = false,
                help = "Check detects chained comparison operators that can lead to unintended behavior or logical errors"
            };
            array[51] = new Checker() {
                name = "bugprone-compare-pointer-to-member-virtual-function",
                offers_fixes = false,
                help = "Detects unspecified behavior about equality comparison between pointer to member virtual function and anything other than null-pointer-constant"
            };
            array[52] = new Checker() {
                name = "bugprone-copy-constructor-init",
                offers_fixes = true,
                help = "Finds copy constructors where the constructor doesn’t call the copy constructor of the base class"
            };
            array[53] = new Checker() {
                name = "bugprone-crtp-constructor-accessibility",
                offers_fixes = true,
                help = "Detects error-prone Curiously Recurring Template Pattern usage, when the CRTP can be constructed outside itself and the derived class"
            };
            array[54] = new Checker() {
                name = "bugprone-dangling-handle",
                offers_fixes = false,
                help = "Detect dangling references in value handles like std::string_view"
            };
            array[55] = new Checker() {
                name = "bugprone-dynamic-static-initializers",
                offers_fixes = false,
                help = "Finds instances of static variables that are dynamically initialized in header files"
            };
            array[56] = new Checker() {
                name = "bugprone-easily-swappable-parameters",
                offers_fixes = false,
                help = "Finds function definitions where parameters of convertible types follow each other directly, making call sites prone to calling the function with swapped (or badly ordered) arguments"
            };
            array[57] = new Checker() {
                name = "bugprone-empty-catch",
                offers_fixes = false,
                help = "Detects and suggests addressing issues with empty catch statements"
            };
            array[58] = new Checker() {
                name = "bugprone-exception-escape",
                offers_fixes = false,
                help = "Finds functions which may throw an exception directly or indirectly, but they should not"
            };
            array[59] = new Checker() {
                name = "bugprone-fold-init-type",
                offers_fixes = false,
                help = "Flags type mismatches in folds like std::accumulate that might result in loss of precision"
            };
            array[60] = new Checker() {
                name = "bugprone-forward-declaration-namespace",
                offers_fixes = false,
                help = "Checks if an unused forward declaration is in a wrong namespace"
            };
            array[61] = new Checker() {
                name = "bugprone-forwarding-reference-overload",
                offers_fixes = false,
                help = "Looks for perfect forwarding constructors that can hide copy or move constructors"
            };
            // The longest help text in its group, one sentence over several clauses. A display
            // that truncates or wraps help text needs to handle strings of this length. Help
            // strings here range from a single word up to several clauses.
            array[62] = new Checker() {
                name = "bugprone-implicit-widening-of-multiplication-result",
                offers_fixes = true,
                help = "Diagnoses instances where a result of a multiplication is implicitly widened, and suggests (with fix-it) to either silence the code by making widening explicit, or to perform the multiplication in a wider type, to avoid the widening afterwards"
            };
            array[63] = new Checker() {
                name = "bugprone-inaccurate-erase",
                offers_fixes = true,
                help = "Checks for inaccurate use of the erase() method"
            };
            array[64] = new Checker() {
                name = "bugprone-inc-dec-in-conditions",
                offers_fixes = false,
                help = "Detects when a variable is both incremented/decremented and referenced inside a complex condition and suggests moving them outside to avoid ambiguity in the variable’s value"
            };
            array[65] = new Checker() {
                name = "bugprone-incorrect-enable-if",
                offers_fixes = true,
                help = "Detects incorrect usages of std::enable_if that don’t name the nested type type"
            };
            array[66] = new Checker() {
                name = "bugprone-incorrect-enable-shared-from-this",
                offers_fixes = true,
                help = "Detect classes or structs that do not publicly inherit from std::enable_shared_from_this, because unintended behavior will otherwise occur when calling shared_from_this"
            };
            array[67] = new Checker() {
                name = "bugprone-incorrect-roundings",
                offers_fixes = false,
                help = "Checks the usage of patterns known to produce incorrect rounding"
            };
            array[68] = new Checker() {
                name = "bugprone-infinite-loop",
                offers_fixes = false,
                help = "Finds obvious infinite loops (loops where the condition variable is not changed at all)"
            };
            array[69] = new Checker() {
                name = "bugprone-integer-division",
                offers_fixes = false,
                help = "Finds cases where integer division in a floating point context is likely to cause unintended loss of precision"
            };
            array[70] = new Checker() {
                name = "bugprone-invalid-enum-default-initialization",
                offers_fixes = false,
                help = "Detects default initialization (to 0) of variables with enum type where the enum has no enumerator with value of 0"
            };
            array[71] = new Checker() {
                name = "bugprone-lambda-function-name",
                offers_fixes = false,
                help = "Checks for attempts to get the name of a function from within a lambda expression"
            };
            array[72] = new Checker() {
                name = "bugprone-macro-parentheses",
                offers_fixes = true,
                help = "Finds macros that can have unexpected behavior due to missing parentheses"
            };
            array[73] = new Checker() {
                name = "bugprone-macro-repeated-side-effects",
                offers_fixes = false,
                help = "Checks for repeated argument with side effects in macros"
            };
            array[74] = new Checker() {
                name = "bugprone-misleading-setter-of-reference",
                offers_fixes = false,
                help = "Finds setter-like member functions that take a pointer parameter and set a reference member of the same class with the pointed value"
            };
            array[75] = new Checker() {
                name = "bugprone-misplaced-operator-in-strlen-in-alloc",
                offers_fixes = true,
                help = "Finds cases where 1 is added to the string in the argument to strlen(), strnlen(), strnlen_s(), wcslen(), wcsnlen(), and wcsnlen_s() instead of the result and the value is used as an argument to a memory allocation function (malloc(), calloc(), realloc(), alloca()) or the new[] operator in C++"
            };
            array[76] = new Checker() {
                name = "bugprone-misplaced-pointer-arithmetic-in-alloc",
                offers_fixes = true,
                help = "Finds cases where an integer expression is added to or subtracted from the result of a memory allocation function (malloc(), calloc(), realloc(), alloca()) instead of its argument"
            };
            array[77] = new Checker() {
                name = "bugprone-misplaced-widening-cast",
                offers_fixes = false,
                help = "Will warn when there is a cast of a calculation result to a bigger type"
            };
            array[78] = new Checker() {
                name = "bugprone-move-forwarding-reference",
                offers_fixes = true,
                help = "Warns if std::move is called on a forwarding reference"
            };
            array[79] = new Checker() {
                name = "bugprone-multi-level-implicit-pointer-conversion",
                offers_fixes = false,
                help = "Detects implicit conversions between pointers of different levels of indirection"
            };
            array[80] = new Checker() {
                name = "bugprone-multiple-new-in-one-expression",
                offers_fixes = false,
                help = "Finds multiple new operator calls in a single expression, where the allocated memory by the first new may leak if the second allocation fails and throws exception"
            };
            array[81] = new Checker() {
                name = "bugprone-multiple-statement-macro",
                offers_fixes = false,
                help = "Detect multiple statement macros that are used in unbraced conditionals"
            };
            // This name is the to target of alias index 129. The help text contains semicolons and
            // an embedded code sample, so code that splits help text on semicolons would cut this
            // sentence apart.
            array[82] = new Checker() {
                name = "bugprone-narrowing-conversions",
                offers_fixes = false,
                help = "Checks for silent narrowing conversions, e.g: int i = 0; i += 0.1;"
            };
            array[83] = new Checker() {
                name = "bugprone-no-escape",
                offers_fixes = false,
                help = "Finds pointers with the noescape attribute that are captured by an asynchronously-executed block"
            };
            array[84] = new Checker() {
                name = "bugprone-non-zero-enum-to-bool-conversion",
                offers_fixes = false,
                help = "Detect implicit and explicit casts of enum type into bool where enum type doesn’t have a zero-value enumerator"
            };
            array[85] = new Checker() {
                name = "bugprone-nondeterministic-pointer-iteration-order",
                offers_fixes = false,
                help = "Finds nondeterministic usages of pointers in unordered containers"
            };
            array[86] = new Checker() {
                name = "bugprone-not-null-terminated-result",
                offers_fixes = true,
                help = "Finds function calls where it is possible to cause a not null-terminated result"
            };
            array[87] = new Checker() {
                name = "bugprone-optional-value-conversion",
                offers_fixes = true,
                help = "Detects potentially unintentional and redundant conversions where a value is extracted from an optional-like type and then used to create a new instance of the same optional-like type"
            };
            array[88] = new Checker() {
                name = "bugprone-parent-virtual-call",
                offers_fixes = true,
                help = "Detects and fixes calls to grand-…parent virtual methods instead of calls to overridden parent’s virtual methods"
            };
            // This name is the to target of alias index 3, and both carry offers_fixes false.
            array[89] = new Checker() {
                name = "bugprone-pointer-arithmetic-on-polymorphic-object",
                offers_fixes = false,
                help = "Finds pointer arithmetic performed on classes that contain a virtual function"
            };
            array[90] = new Checker() {
                name = "bugprone-posix-return",
                offers_fixes = true,
                help = "Checks if any calls to pthread_* or posix_* functions (except posix_openpt) expect negative return values"
            };
            array[91] = new Checker() {
                name = "bugprone-redundant-branch-condition",
                offers_fixes = true,
                help = "Finds condition variables in nested if statements that were also checked in the outer if statement and were not changed"
            };
            // This help text names two alias source names instead of describing the check. Alias
            // indexes 6 and 7 map exactly those two names to this entry's name, with offers_fixes
            // true to match the flag here. If this name is renamed, both aliases point at a
            // missing name; if those aliases are edited, this help text names stale sources.
            array[92] = new Checker() {
                name = "bugprone-reserved-identifier",
                offers_fixes = true,
                help = "cert-dcl37-c and cert-dcl51-cpp redirect here as an alias for this check"
            };
            array[93] = new Checker() {
                name = "bugprone-return-const-ref-from-parameter",
                offers_fixes = false,
                help = "Detects return statements that return a constant reference parameter as constant reference"
            };
            array[94] = new Checker() {
                name = "bugprone-shared-ptr-array-mismatch",
                offers_fixes = true,
                help = "Finds initializations of C++ shared pointers to non-array type that are initialized with an array"
            };
            // This name is the to target of two aliases, indexes 21 and 26, so two different from
            // names resolve to this single record. Both aliases carry false, as this entry does.
            array[95] = new Checker() {
                name = "bugprone-signal-handler",
                offers_fixes = false,
                help = "Finds specific constructs in signal handler functions that can cause undefined behavior"
            };
            // Like index 92, this help text only points at an alias source name, and alias index
            // 27 maps that name back here. The flag is false on both sides, and the pairing holds
            // only while this name string stays unchanged.
            array[96] = new Checker() {
                name = "bugprone-signed-char-misuse",
                offers_fixes = false,
                help = "cert-str34-c redirects here as an alias for this check"
            };
            array[97] = new Checker() {
                name = "bugprone-sizeof-container",
                offers_fixes = false,
                help = "Finds usages of sizeof on expressions of STL container types"
            };
            // This name is the to target of alias index 0, the first alias in the table, and both
            // carry offers_fixes false.
            array[98] = new Checker() {
                name = "bugprone-sizeof-expression",
                offers_fixes = false,
                help = "Finds usages of sizeof expressions which are most likely errors"
            };
            // Alias indexes 1 and 2 both point here, so two source names share this record and its
            // help text. Both carry false, matching this entry.
            array[99] = new Checker() {
                name = "bugprone-spuriously-wake-up-functions",
                offers_fixes = false,
                help = "Finds cnd_wait, cnd_timedwait, wait, wait_for, or wait_until function calls when the function is not invoked from a loop that checks whether a condition predicate holds or the function has a condition parameter"
            };
            array[100] = new Checker() {
                name = "bugprone-standalone-empty",
                offers_fixes = true,
                help = "Warns when empty() is used on a range and the result is ignored"
            };
            array[101] = new Checker() {
                name = "bugprone-string-constructor",
                offers_fixes = true,
                help = "Finds string constructors that are suspicious and probably errors"
            };
            array[102] = new Checker() {
                name = "bugprone-string-integer-assignment",
                offers_fixes = true,
                help = "Finds assignments of an integer to std::basic_string<CharT> (std::string, std::wstring, etc.)"
            };
            array[103] = new Checker() {
                name = "bugprone-string-literal-with-embedded-nul",
                offers_fixes = false,
                help = "Finds occurrences of string literal with embedded NUL character and validates their usage"
            };
            array[104] = new Checker() {
                name = "bugprone-stringview-nullptr",
                offers_fixes = true,
                help = "Checks for various ways that the const CharT* constructor of std::basic_string_view can be passed a null argument and replaces them with the default constructor in most cases"
            };
            array[105] = new Checker() {
                name = "bugprone-suspicious-enum-usage",
                offers_fixes = false,
                help = "Detects various cases when an enum is probably misused (as a bitmask )"
            };
            array[106] = new Checker() {
                name = "bugprone-suspicious-include",
                offers_fixes = false,
                help = "Detects various cases when an include refers to what appears to be an implementation file, which often leads to hard-to-track-down ODR violations"
            };
            // Alias indexes 13 and 15 both point at this name with false, matching the false set
            // here.
            array[107] = new Checker() {
                name = "bugprone-suspicious-memory-comparison",
                offers_fixes = false,
                help = "Finds potentially incorrect calls to memcmp() based on properties of the arguments"
            };
            array[108] = new Checker() {
                name = "bugprone-suspicious-memset-usage",
                offers_fixes = true,
                help = "Finds memset() calls with potential mistakes in their arguments"
            };
            // This help text describes a language rule rather than what the check reports, unlike
            // most help strings in the table. It is stored and returned like any other help text,
            // with no special field marking it.
            array[109] = new Checker() {
                name = "bugprone-suspicious-missing-comma",
                offers_fixes = false,
                help = "String literals placed side-by-side are concatenated at translation phase 6 (after the preprocessor)"
            };
            array[110] = new Checker() {
                name = "bugprone-suspicious-realloc-usage",
                offers_fixes = false,
                help = "Finds usages of realloc where the return value is assigned to the same expression as passed to the first argument: p = realloc(p, size); The problem with this construct is that if realloc fails it returns a null pointer but does not deallocate the original memory"
            };
            array[111] = new Checker() {
                name = "bugprone-suspicious-semicolon",
                offers_fixes = true,
                help = "Finds most instances of stray semicolons that unexpectedly alter the meaning of the code"
            };
            array[112] = new Checker() {
                name = "bugprone-suspicious-string-compare",
                offers_fixes = true,
                help = "Find suspicious usage of runtime string comparison functions"
            };
            array[113] = new Checker() {
                name = "bugprone-suspicious-stringview-data-usage",
                offers_fixes = false,
                help = "Identifies suspicious usages of std::string_view::data() that could lead to reading out-of-bounds data due to inadequate or incorrect string null termination"
            };
            array[114] = new Checker() {
                name = "bugprone-swapped-arguments",
                offers_fixes = true,
                help = "Finds potentially swapped arguments by examining implicit conversions"
            };
            array[115] = new Checker() {
                name = "bugprone-switch-missing-default-case",
                offers_fixes = false,
                help = "Ensures that switch statements without default cases are flagged, focuses only on covering cases with non-enums where the compiler may not issue warnings"
            };
            array[116] = new Checker() {
                name = "bugprone-tagged-union-member-count",
                offers_fixes = false,
                help = "Gives warnings for tagged unions, where the number of tags is different from the number of data members inside the union"
            };
            array[117] = new Checker() {
                name = "bugprone-terminating-continue",
                offers_fixes = true,
                help = "Detects do while loops with a condition always evaluating to false that have a continue statement, as this continue terminates the loop effectively"
            };
            array[118] = new Checker() {
                name = "bugprone-throw-keyword-missing",
                offers_fixes = false,
                help = "Warns about a potentially missing throw keyword"
            };
            array[119] = new Checker() {
                name = "bugprone-too-small-loop-variable",
                offers_fixes = false,
                help = "Detects those for loops that have a loop variable with a “too small” type which means this type can’t represent all values which are part of the iteration range"
            };
            // This name is the to target of no alias. The help text lists several optional-like
            // type names separated by commas, so it holds commas inside a single sentence. Code
            // that splits help text on commas would break it into fragments.
            array[120] = new Checker() {
                name = "bugprone-unchecked-optional-access",
                offers_fixes = false,
                help = "Identifies unsafe accesses to values contained in std::optional<T>, absl::optional<T>, base::Optional<T>, folly::Optional<T>, bsl::optional, or BloombergLP::bdlb::NullableValue objects"
            };
            array[121] = new Checker() {
                name = "bugprone-undefined-memory-manipulation",
                offers_fixes = false,
                help = "Finds calls of memory manipulation functions memset(), memcpy() and memmove() on non-TriviallyCopyable objects resulting in undefined behavior"
            };
            // This name is the to target of alias index 155, and both carry false.
            array[122] = new Checker() {
                name = "bugprone-undelegated-constructor",
                offers_fixes = false,
                help = "Finds creation of temporary objects in constructors that look like a function call to another constructor of the same class"
            };
            array[123] = new Checker() {
                name = "bugprone-unhandled-exception-at-new",
                offers_fixes = false,
                help = "Finds calls to new with missing exception handler for std::bad_alloc"
            };
            // This help text points at an alias source name, and alias index 23 maps that name to
            // this entry's name with false, matching the false set here. The link depends on this
            // exact name string.
            array[124] = new Checker() {
                name = "bugprone-unhandled-self-assignment",
                offers_fixes = false,
                help = "cert-oop54-cpp redirects here as an alias for this check"
            };
            array[125] = new Checker() {
                name = "bugprone-unintended-char-ostream-output",
                offers_fixes = true,
                help = "Finds unintended character output from unsigned char and signed char to an ostream"
            };
            array[126] = new Checker() {
                name = "bugprone-unique-ptr-array-mismatch",
                offers_fixes = true,
                help = "Finds initializations of C++ unique pointers to non-array type that are initialized with an array"
            };
            // Alias indexes 17 and 20 both resolve to this name, and both carry false like this
            // entry.
            array[127] = new Checker() {
                name = "bugprone-unsafe-functions",
                offers_fixes = false,
                help = "Checks for functions that have safer, more secure replacements available, or are considered deprecated due to design flaws"
            };
            array[128] = new Checker() {
                name = "bugprone-unused-local-non-trivial-variable",
                offers_fixes = false,
                help = "Warns when a local non trivial variable is unused within a function"
            };
            array[129] = new Checker() {
                name = "bugprone-unused-raii",
                offers_fixes = true,
                help = "Finds temporaries that look like RAII objects"
            };
            // This help text is identical to the help at index 136, and alias index 11 maps index
            // 136's name to this entry's name. The same name can therefore be found both as a
            // checker, at index 136, and as an alias source that leads here. Which record a caller
            // gets depends on which table it consults first.
            array[130] = new Checker() {
                name = "bugprone-unused-return-value",
                offers_fixes = false,
                help = "Warns on unused function return values"
            };
            // This name is the to target of alias index 145, and both carry false.
            array[131] = new Checker() {
                name = "bugprone-use-after-move",
                offers_fixes = false,
                help = "Warns if an object is used after it has been moved"
            };
            // Index 132 closes the ninety-two-entry group begun at index 41. The next group starts
            // at index 133, and its names use a coded suffix instead of words.
            array[132] = new Checker() {
                name = "bugprone-virtual-near-miss",
                offers_fixes = true,
                help = "Warn if a function is a near miss (i.e. the name is very similar and the function signature is the same) to a virtual function from a base class"
            };
            // Indexes 133 to 146, fourteen entries, form a group in which every entry has
            // offers_fixes false. Their names end in a letter code, two digits and a language tag,
            // not in descriptive words, so their help text carries all of the meaning.
            array[133] = new Checker() {
                name = "cert-dcl50-cpp",
                offers_fixes = false,
                help = "Flags all function definitions (but not declarations) of C-style variadic functions"
            };
            array[134] = new Checker() {
                name = "cert-dcl58-cpp",
                offers_fixes = false,
                help = "Modification of the std or posix namespace can result in undefined behavior"
            };
            array[135] = new Checker() {
                name = "cert-env33-c",
                offers_fixes = false,
                help = "Flags calls to system(), popen(), and _popen(), which execute a command processor"
            };
            // This is the only checker name in the table that also appears as an alias from
            // string, at alias index 11, which redirects it to index 130. Both records carry
            // false, and both help texts read the same. Removing either record changes what a
            // lookup of this name returns.
            array[136] = new Checker() {
                name = "cert-err33-c",
                offers_fixes = false,
                help = "Warns on unused function return values"
            };
            array[137] = new Checker() {
                name = "cert-err34-c",
                offers_fixes = false,
                help = "Flags calls to string-to-number conversion functions that do not verify the validity of the conversion, such as atoi() or scanf()"
            };
            array[138] = new Checker() {
                name = "cert-err52-cpp",
                offers_fixes = false,
                help = "Flags all call expressions involving setjmp() and longjmp()"
            };
            array[139] = new Checker() {
                name = "cert-err58-cpp",
                offers_fixes = false,
                help = "Flags all static or thread_local variable declarations where the initializer for the object may throw an exception"
            };
            array[140] = new Checker() {
                name = "cert-err60-cpp",
                offers_fixes = false,
                help = "Flags all throw expressions where the exception object is not nothrow copy constructible"
            };
            array[141] = new Checker() {
                name = "cert-flp30-c",
                offers_fixes = false,
                help = "Flags for loops where the induction expression has a floating-point type"
            };
            array[142] = new Checker() {
                name = "cert-mem57-cpp",
                offers_fixes = false,
                help = "Flags uses of default operator new where the type has extended alignment (an alignment greater than the fundamental alignment)"
            };
            // This name is the to target of alias index 18, whose from name has the same letter
            // code with different digits and a "-c" ending instead of "-cpp". Both are false.
            array[143] = new Checker() {
                name = "cert-msc50-cpp",
                offers_fixes = false,
                help = "Pseudorandom number generators use mathematical algorithms to produce a sequence of numbers with good statistical properties, but the numbers produced are not genuinely random"
            };
            // Alias index 19 points at this name with false, matching the false here. Its from
            // name follows the same pattern as alias index 18: a "-c" suffix leading to a "-cpp"
            // checker.
            array[144] = new Checker() {
                name = "cert-msc51-cpp",
                offers_fixes = false,
                help = "Flags all pseudo-random number engines, engine adaptor instantiations and srand() when initialized or seeded with default argument, constant expression or any user-configurable type"
            };
            array[145] = new Checker() {
                name = "cert-oop57-cpp",
                offers_fixes = false,
                help = "Flags use of the C standard library functions memset, memcpy and memcmp and similar derivatives on non-trivial types"
            };
            // Index 146 closes the fourteen-entry coded group. The following group begins at index
            // 147.
            array[146] = new Checker() {
                name = "cert-oop58-cpp",
                offers_fixes = false,
                help = "Finds assignments to the copied object and its direct or indirect members in copy constructors and copy assignment operators"
            };
            // Indexes 147 and 148 form a two-entry group, both false. Index 148 is the to target
            // of alias index 25.
            array[147] = new Checker() {
                name = "concurrency-mt-unsafe",
                offers_fixes = false,
                help = "Checks for some thread-unsafe functions against a black list of known-to-be-unsafe functions"
            };
            array[148] = new Checker() {
                name = "concurrency-thread-canceltype-asynchronous",
                offers_fixes = false,
                help = "Finds pthread_setcanceltype function calls where a thread’s cancellation type is set to asynchronous"
            };
            // Indexes 149 to 179, thirty-one entries, form the next group. Several entries here
            // are targets of aliases whose from names carry a different prefix: index 152 from
            // alias 140, index 160 from alias 151, index 164 from alias 150, index 170 from alias
            // 146, index 174 from alias 164, and index 177 from alias 153.
            array[149] = new Checker() {
                name = "cppcoreguidelines-avoid-capturing-lambda-coroutines",
                offers_fixes = false,
                help = "Flags C++20 coroutine lambdas with non-empty capture lists that may cause use-after-free errors and suggests avoiding captures or ensuring the lambda closure object has a guaranteed lifetime"
            };
            array[150] = new Checker() {
                name = "cppcoreguidelines-avoid-const-or-ref-data-members",
                offers_fixes = false,
                help = "Warns when structs or classes that are copyable or movable, and have const-qualified or reference (lvalue or rvalue) data members"
            };
            array[151] = new Checker() {
                name = "cppcoreguidelines-avoid-do-while",
                offers_fixes = false,
                help = "Warns when using do-while loops"
            };
            // This name is the to target of alias index 140, and both carry false. This help text
            // is worded as advice rather than as a report of what is found.
            array[152] = new Checker() {
                name = "cppcoreguidelines-avoid-goto",
                offers_fixes = false,
                help = "The usage of goto for control flow is error prone and should be replaced with looping constructs"
            };
            array[153] = new Checker() {
                name = "cppcoreguidelines-avoid-non-const-global-variables",
                offers_fixes = false,
                help = "Finds non-const global variables as described in I.2 of C++ Core Guidelines"
            };
            array[154] = new Checker() {
                name = "cppcoreguidelines-avoid-reference-coroutine-parameters",
                offers_fixes = false,
                help = "Warns when a coroutine accepts reference parameters"
            };
            array[155] = new Checker() {
                name = "cppcoreguidelines-init-variables",
                offers_fixes = true,
                help = "Checks whether there are local variables that are declared without an initial value"
            };
            array[156] = new Checker() {
                name = "cppcoreguidelines-interfaces-global-init",
                offers_fixes = false,
                help = "Flags initializers of globals that access extern objects, and therefore can lead to order-of-initialization problems"
            };
            array[157] = new Checker() {
                name = "cppcoreguidelines-macro-usage",
                offers_fixes = false,
                help = "Finds macro usage that is considered problematic because better language constructs exist for the task"
            };
            array[158] = new Checker() {
                name = "cppcoreguidelines-misleading-capture-default-by-value",
                offers_fixes = true,
                help = "Warns when lambda specify a by-value capture default and capture this"
            };
            array[159] = new Checker() {
                name = "cppcoreguidelines-missing-std-forward",
                offers_fixes = false,
                help = "Warns when a forwarding reference parameter is not forwarded inside the function body"
            };
            array[160] = new Checker() {
                name = "cppcoreguidelines-no-malloc",
                offers_fixes = false,
                help = "Handles C-Style memory management using malloc(), realloc(), calloc() and free()"
            };
            array[161] = new Checker() {
                name = "cppcoreguidelines-no-suspend-with-lock",
                offers_fixes = false,
                help = "Flags coroutines that suspend while a lock guard is in scope at the suspension point"
            };
            array[162] = new Checker() {
                name = "cppcoreguidelines-owning-memory",
                offers_fixes = false,
                help = "Implements the type-based semantics of gsl::owner<T*>, which allows static analysis on code, that uses raw pointers to handle resources like dynamic memory, but won’t introduce RAII concepts"
            };
            array[163] = new Checker() {
                name = "cppcoreguidelines-prefer-member-initializer",
                offers_fixes = true,
                help = "Finds member initializations in the constructor body which can be converted into member initializers of the constructor instead"
            };
            array[164] = new Checker() {
                name = "cppcoreguidelines-pro-bounds-array-to-pointer-decay",
                offers_fixes = false,
                help = "Flags all array to pointer decays"
            };
            array[165] = new Checker() {
                name = "cppcoreguidelines-pro-bounds-avoid-unchecked-container-access",
                offers_fixes = true,
                help = "Finds calls to operator[] in STL containers and suggests replacing them with safe alternatives"
            };
            array[166] = new Checker() {
                name = "cppcoreguidelines-pro-bounds-constant-array-index",
                offers_fixes = true,
                help = "Flags all array subscript expressions on static arrays and std::arrays that either do not have a constant integer expression index or are out of bounds (for std::array)"
            };
            array[167] = new Checker() {
                name = "cppcoreguidelines-pro-bounds-pointer-arithmetic",
                offers_fixes = false,
                help = "Flags all usage of pointer arithmetic, because it could lead to an invalid pointer"
            };
            array[168] = new Checker() {
                name = "cppcoreguidelines-pro-type-const-cast",
                offers_fixes = false,
                help = "Imposes limitations on the use of const_cast within C++ code"
            };
            array[169] = new Checker() {
                name = "cppcoreguidelines-pro-type-cstyle-cast",
                offers_fixes = true,
                help = "Flags all use of C-style casts that perform a static_cast downcast, const_cast, or reinterpret_cast"
            };
            // Alias index 146 points here with offers_fixes true, matching this entry. The help
            // text holds an inline abbreviation with full stops, so splitting help text on full
            // stops would cut it mid-sentence.
            array[170] = new Checker() {
                name = "cppcoreguidelines-pro-type-member-init",
                offers_fixes = true,
                help = "Flags user-provided constructor definitions that do not initialize all fields that would be left in an undefined state by default construction, e.g. builtins, pointers and record types without user-provided default constructors containing at least one such type"
            };
            array[171] = new Checker() {
                name = "cppcoreguidelines-pro-type-reinterpret-cast",
                offers_fixes = false,
                help = "Flags all uses of reinterpret_cast in C++ code"
            };
            array[172] = new Checker() {
                name = "cppcoreguidelines-pro-type-static-cast-downcast",
                offers_fixes = true,
                help = "Flags all usages of static_cast, where a base class is casted to a derived class"
            };
            array[173] = new Checker() {
                name = "cppcoreguidelines-pro-type-union-access",
                offers_fixes = false,
                help = "Flags all access to members of unions"
            };
            array[174] = new Checker() {
                name = "cppcoreguidelines-pro-type-vararg",
                offers_fixes = false,
                help = "Flags all calls to c-style vararg functions and all use of va_arg"
            };
            array[175] = new Checker() {
                name = "cppcoreguidelines-rvalue-reference-param-not-moved",
                offers_fixes = false,
                help = "Warns when an rvalue reference function parameter is never moved within the function body"
            };
            array[176] = new Checker() {
                name = "cppcoreguidelines-slicing",
                offers_fixes = false,
                help = "Flags slicing of member variables or vtable"
            };
            array[177] = new Checker() {
                name = "cppcoreguidelines-special-member-functions",
                offers_fixes = false,
                help = "Finds classes where some but not all of the special member functions are defined"
            };
            array[178] = new Checker() {
                name = "cppcoreguidelines-use-enum-class",
                offers_fixes = false,
                help = "Finds unscoped (non-class) enum declarations and suggests using enum class instead"
            };
            // Index 179 closes the thirty-one-entry group. Indexes 180 and 181 follow as a
            // two-entry group with different flags: 180 false and 181 true.
            array[179] = new Checker() {
                name = "cppcoreguidelines-virtual-class-destructor",
                offers_fixes = true,
                help = "Finds virtual classes whose destructor is neither public and virtual nor protected and non-virtual"
            };
            array[180] = new Checker() {
                name = "darwin-avoid-spinlock",
                offers_fixes = false,
                help = "Finds usages of OSSpinlock, which is deprecated due to potential livelock problems"
            };
            array[181] = new Checker() {
                name = "darwin-dispatch-once-nonstatic",
                offers_fixes = true,
                help = "Finds declarations of dispatch_once_t variables without static or global storage"
            };
            // Indexes 182 to 188, seven entries, form the next group. Only index 183 in it has
            // offers_fixes true.
            array[182] = new Checker() {
                name = "fuchsia-default-arguments-calls",
                offers_fixes = false,
                help = "Warns if a function or method is called with default arguments"
            };
            array[183] = new Checker() {
                name = "fuchsia-default-arguments-declarations",
                offers_fixes = true,
                help = "Warns if a function or method is declared with default parameters"
            };
            array[184] = new Checker() {
                name = "fuchsia-multiple-inheritance",
                offers_fixes = false,
                help = "Warns if a class inherits from multiple classes that are not pure virtual"
            };
            array[185] = new Checker() {
                name = "fuchsia-overloaded-operator",
                offers_fixes = false,
                help = "Warns if an operator is overloaded, except for the assignment (copy and move) operators"
            };
            array[186] = new Checker() {
                name = "fuchsia-statically-constructed-objects",
                offers_fixes = false,
                help = "Warns if global, non-trivial objects with static storage are constructed, unless the object is statically initialized with a constexpr constructor or has no explicit constructor"
            };
            array[187] = new Checker() {
                name = "fuchsia-trailing-return",
                offers_fixes = false,
                help = "Functions that have trailing returns are disallowed, except for those using decltype specifiers and lambda with otherwise unutterable return types"
            };
            array[188] = new Checker() {
                name = "fuchsia-virtual-inheritance",
                offers_fixes = false,
                help = "Warns if classes are defined with virtual inheritance"
            };
            // Indexes 189 to 204, sixteen entries, form the next group. Only indexes 193 and 204
            // in it have offers_fixes true.
            array[189] = new Checker() {
                name = "google-build-explicit-make-pair",
                offers_fixes = false,
                help = "Check that make_pair’s template arguments are deduced"
            };
            // Alias indexes 9 and 135 both point at this name, and both carry false like this
            // entry. Their from names come from two different prefix groups, so renaming this name
            // breaks two unrelated aliases at once.
            array[190] = new Checker() {
                name = "google-build-namespaces",
                offers_fixes = false,
                help = "Finds anonymous namespaces in headers"
            };
            array[191] = new Checker() {
                name = "google-build-using-namespace",
                offers_fixes = false,
                help = "Finds using namespace directives"
            };
            array[192] = new Checker() {
                name = "google-default-arguments",
                offers_fixes = false,
                help = "Checks that default arguments are not given for virtual methods"
            };
            // Alias index 143 maps a name from another prefix to this one with offers_fixes true,
            // matching this entry.
            array[193] = new Checker() {
                name = "google-explicit-constructor",
                offers_fixes = true,
                help = "Checks that constructors callable with a single argument and conversion operators are marked explicit to avoid the risk of unintentional implicit conversions"
            };
            array[194] = new Checker() {
                name = "google-global-names-in-headers",
                offers_fixes = false,
                help = "Flag global namespace pollution in header files"
            };
            array[195] = new Checker() {
                name = "google-objc-avoid-nsobject-new",
                offers_fixes = false,
                help = "Finds calls to +new or overrides of it, which are prohibited by the Google Objective-C style guide"
            };
            array[196] = new Checker() {
                name = "google-objc-avoid-throwing-exception",
                offers_fixes = false,
                help = "Finds uses of throwing exceptions usages in Objective-C files"
            };
            array[197] = new Checker() {
                name = "google-objc-function-naming",
                offers_fixes = false,
                help = "Finds function declarations in Objective-C files that do not follow the pattern described in the Google Objective-C Style Guide"
            };
            array[198] = new Checker() {
                name = "google-objc-global-variable-declaration",
                offers_fixes = false,
                help = "Finds global variable declarations in Objective-C files that do not follow the pattern of variable names in Google’s Objective-C Style Guide"
            };
            // This help text ends with a colon and no following text, so a display shows it ending
            // on the colon. Nothing in the record marks it as different from the complete
            // sentences around it.
            array[199] = new Checker() {
                name = "google-readability-avoid-underscore-in-googletest-name",
                offers_fixes = false,
                help = "Checks whether there are underscores in googletest test suite names and test names in test macros:"
            };
            array[200] = new Checker() {
                name = "google-readability-casting",
                offers_fixes = false,
                help = "Finds usages of C-style casts"
            };
            array[201] = new Checker() {
                name = "google-readability-todo",
                offers_fixes = false,
                help = "Finds TODO comments without a username or bug number"
            };
            array[202] = new Checker() {
                name = "google-runtime-int",
                offers_fixes = false,
                help = "Finds uses of short, long and long long and suggest replacing them with u?intXX(_t)?"
            };
            array[203] = new Checker() {
                name = "google-runtime-operator",
                offers_fixes = false,
                help = "Finds overloads of unary operator &"
            };
            array[204] = new Checker() {
                name = "google-upgrade-googletest-case",
                offers_fixes = true,
                help = "Finds uses of deprecated Google Test version 1.9 APIs with names containing case and replaces them with equivalent APIs with suite"
            };
            // Indexes 205 to 209, five entries, all false, share a prefix that also begins the
            // from strings of alias indexes 139 to 164. Those twenty-six names exist only as
            // aliases and have no checker record of their own. None of the five names here appears
            // in the alias table.
            array[205] = new Checker() {
                name = "hicpp-exception-baseclass",
                offers_fixes = false,
                help = "Ensure that every value that in a throw expression is an instance of std::exception"
            };
            array[206] = new Checker() {
                name = "hicpp-ignored-remove-result",
                offers_fixes = false,
                help = "Ensure that the result of std::remove, std::remove_if and std::unique are not ignored according to rule 17.5.1"
            };
            array[207] = new Checker() {
                name = "hicpp-multiway-paths-covered",
                offers_fixes = false,
                help = "Discovers situations where code paths are not fully-covered"
            };
            array[208] = new Checker() {
                name = "hicpp-no-assembler",
                offers_fixes = false,
                help = "Checks for assembler statements"
            };
            array[209] = new Checker() {
                name = "hicpp-signed-bitwise",
                offers_fixes = false,
                help = "Finds uses of bitwise operations on signed integer types, which may lead to undefined or implementation defined behavior"
            };
            // Index 210 forms a one-entry group.
            array[210] = new Checker() {
                name = "linuxkernel-must-check-errs",
                offers_fixes = false,
                help = "Checks Linux kernel code to see if it uses the results from the functions in linux/err.h"
            };
            // Indexes 211 to 218, eight entries, form the next group. The group is not in strict
            // alphabetical order: index 213's name sorts after index 214's but comes before it.
            // Position in this array therefore carries no sort guarantee, and a binary search over
            // names here can miss entries.
            array[211] = new Checker() {
                name = "llvm-header-guard",
                offers_fixes = false,
                help = "Finds and fixes header guards that do not adhere to LLVM style"
            };
            array[212] = new Checker() {
                name = "llvm-include-order",
                offers_fixes = true,
                help = "Checks the correct order of #includes"
            };
            array[213] = new Checker() {
                name = "llvm-use-new-mlir-op-builder",
                offers_fixes = true,
                help = "Checks for uses of MLIR’s old/to be deprecated OpBuilder::create<T> form and suggests using T::create instead"
            };
            // Alias index 138 maps a name from another prefix to this entry with false, matching
            // the false here.
            array[214] = new Checker() {
                name = "llvm-namespace-comment",
                offers_fixes = false,
                help = "Checks that long namespaces have a closing comment"
            };
            array[215] = new Checker() {
                name = "llvm-prefer-isa-or-dyn-cast-in-conditionals",
                offers_fixes = true,
                help = "Looks at conditionals and finds and replaces cases of cast<>, which will assert rather than return a null pointer, and dyn_cast<> where the return value is not captured"
            };
            array[216] = new Checker() {
                name = "llvm-prefer-register-over-unsigned",
                offers_fixes = true,
                help = "Finds historical use of unsigned to hold vregs and physregs and rewrites them to use Register"
            };
            array[217] = new Checker() {
                name = "llvm-prefer-static-over-anonymous-namespace",
                offers_fixes = false,
                help = "Finds function and variable declarations inside anonymous namespace and suggests replacing them with static declarations"
            };
            array[218] = new Checker() {
                name = "llvm-twine-local",
                offers_fixes = true,
                help = "Looks for local Twine variables which are prone to use after frees and should be generally avoided"
            };
            // Indexes 219 to 222, four entries, form a group whose prefix starts with the same
            // letters as the previous one's. They differ before the first dash, though, so
            // exact-prefix grouping keeps them apart. Only 221 and 222 have offers_fixes true.
            array[219] = new Checker() {
                name = "llvmlibc-callee-namespace",
                offers_fixes = false,
                help = "Checks all calls resolve to functions within correct namespace"
            };
            array[220] = new Checker() {
                name = "llvmlibc-implementation-in-namespace",
                offers_fixes = false,
                help = "Checks that all declarations in the llvm-libc implementation are within the correct namespace"
            };
            array[221] = new Checker() {
                name = "llvmlibc-inline-function-decl",
                offers_fixes = true,
                help = "Checks that all implicitly and explicitly inline functions in header files are tagged with the LIBC_INLINE macro, except for functions implicit to classes or deleted functions"
            };
            array[222] = new Checker() {
                name = "llvmlibc-restrict-system-libc-headers",
                offers_fixes = true,
                help = "Finds includes of system libc headers not provided by the compiler within llvm-libc implementations"
            };
            // Indexes 223 to 246, twenty-four entries, form the next group, and several of them
            // are alias targets. Index 232 is the target of aliases 8 and 149, index 234 of alias
            // 14, index 235 of alias 133, index 238 of aliases 4 and 154, and index 240 of alias
            // 126.
            array[223] = new Checker() {
                name = "misc-confusable-identifiers",
                offers_fixes = false,
                help = "Warn about confusable identifiers, i.e. identifiers that are visually close to each other, but use different Unicode characters"
            };
            array[224] = new Checker() {
                name = "misc-const-correctness",
                offers_fixes = true,
                help = "Implements detection of local variables which could be declared as const but are not"
            };
            array[225] = new Checker() {
                name = "misc-coroutine-hostile-raii",
                offers_fixes = false,
                help = "Detects when objects of certain hostile RAII types persists across suspension points in a coroutine"
            };
            array[226] = new Checker() {
                name = "misc-definitions-in-headers",
                offers_fixes = true,
                help = "Finds non-extern non-inline function and variable definitions in header files, which can lead to potential ODR violations in case these headers are included from multiple translation units"
            };
            array[227] = new Checker() {
                name = "misc-header-include-cycle",
                offers_fixes = false,
                help = "Check detects cyclic #include dependencies between user-defined headers"
            };
            array[228] = new Checker() {
                name = "misc-include-cleaner",
                offers_fixes = true,
                help = "Checks for unused and missing includes"
            };
            array[229] = new Checker() {
                name = "misc-misleading-bidirectional",
                offers_fixes = false,
                help = "Warn about unterminated bidirectional unicode sequence, detecting potential attack as described in the Trojan Source attack"
            };
            array[230] = new Checker() {
                name = "misc-misleading-identifier",
                offers_fixes = false,
                help = "Finds identifiers that contain Unicode characters with right-to-left direction, which can be confusing as they may change the understanding of a whole statement line, as described in Trojan Source"
            };
            array[231] = new Checker() {
                name = "misc-misplaced-const",
                offers_fixes = false,
                help = "Diagnoses when a const qualifier is applied to a typedef/ using to a pointer type rather than to the pointee, because such constructs are often misleading to developers because the const applies to the pointer rather than the pointee"
            };
            array[232] = new Checker() {
                name = "misc-new-delete-overloads",
                offers_fixes = false,
                help = "Flags overloaded operator new() and operator delete() functions that do not have a corresponding free store function defined within the same scope"
            };
            array[233] = new Checker() {
                name = "misc-no-recursion",
                offers_fixes = false,
                help = "Finds strongly connected functions (by analyzing the call graph for SCC’s (Strongly Connected Components) that are loops), diagnoses each function in the cycle, and displays one example of a possible call graph loop (recursion)"
            };
            array[234] = new Checker() {
                name = "misc-non-copyable-objects",
                offers_fixes = false,
                help = "Flags dereferences and non-pointer declarations of objects that are not meant to be passed by value, such as C FILE objects or POSIX pthread_mutex_t objects"
            };
            array[235] = new Checker() {
                name = "misc-non-private-member-variables-in-classes",
                offers_fixes = false,
                help = "Finds classes that contain non-static data members in addition to user-declared non-static member functions and diagnose all data members declared with a non-public access specifier"
            };
            array[236] = new Checker() {
                name = "misc-override-with-different-visibility",
                offers_fixes = false,
                help = "Finds virtual function overrides with different visibility than the function in the base class"
            };
            array[237] = new Checker() {
                name = "misc-redundant-expression",
                offers_fixes = true,
                help = "Detect redundant expressions which are typically errors due to copy-paste"
            };
            // Two aliases, indexes 4 and 154, point here, and both carry true like this entry. If
            // this flag changes, both alias flags need the same change to keep every alias in step
            // with its target.
            array[238] = new Checker() {
                name = "misc-static-assert",
                offers_fixes = true,
                help = "Replaces assert() with static_assert() if the condition is evaluable at compile time"
            };
            // This help text lists two alias source names, and alias indexes 10 and 12 map those
            // names here with false. Like the other help texts that name aliases, it is plain data
            // and does not itself create a redirect.
            array[239] = new Checker() {
                name = "misc-throw-by-value-catch-by-reference",
                offers_fixes = false,
                help = "cert-err09-cpp and cert-err61-cpp redirect here as aliases of this check"
            };
            array[240] = new Checker() {
                name = "misc-unconventional-assign-operator",
                offers_fixes = false,
                help = "Finds declarations of assign operators with the wrong return and/or argument types and definitions with good return type but wrong return statements"
            };
            array[241] = new Checker() {
                name = "misc-uniqueptr-reset-release",
                offers_fixes = true,
                help = "Find and replace unique_ptr::reset(release()) with std::move()"
            };
            array[242] = new Checker() {
                name = "misc-unused-alias-decls",
                offers_fixes = true,
                help = "Finds unused namespace alias declarations"
            };
            array[243] = new Checker() {
                name = "misc-unused-parameters",
                offers_fixes = true,
                help = "Finds unused function parameters"
            };
            array[244] = new Checker() {
                name = "misc-unused-using-decls",
                offers_fixes = true,
                help = "Finds unused using declarations"
            };
            array[245] = new Checker() {
                name = "misc-use-anonymous-namespace",
                offers_fixes = false,
                help = "Finds instances of static functions or variables declared at global scope that could instead be moved into an anonymous namespace"
            };
            array[246] = new Checker() {
                name = "misc-use-internal-linkage",
                offers_fixes = true,
                help = "Detects variables and functions that can be marked as static or moved into an anonymous namespace to enforce internal linkage"
            };
            // Indexes 247 to 289, forty-three entries, form the next group. Many entries here are
            // alias targets: 248 from aliases 124 and 139, 250 from 142, 253 from 128, 267 from
            // 157, 270 from 134, 272 to 274 from 158 to 160, and 277 to 279 from 161 to 163. Index
            // 279 is also the target of alias 127.
            array[247] = new Checker() {
                name = "modernize-avoid-bind",
                offers_fixes = true,
                help = "Finds uses of std::bind and boost::bind and replaces them with lambdas"
            };
            array[248] = new Checker() {
                name = "modernize-avoid-c-arrays",
                offers_fixes = false,
                help = "Finds C-style array types and recommend to use std::array<> / std::vector<>"
            };
            // This help text ends in two dots after a partial code sample, so it contains an
            // unmatched opening brace. Code that treats help text as markup or as a template with
            // braces would see an unbalanced brace here.
            array[249] = new Checker() {
                name = "modernize-concat-nested-namespaces",
                offers_fixes = true,
                help = "Checks for use of nested namespaces such as namespace a { namespace b { .."
            };
            array[250] = new Checker() {
                name = "modernize-deprecated-headers",
                offers_fixes = true,
                help = "Some headers from C library were deprecated in C++ and are no longer welcome in C++ codebases"
            };
            array[251] = new Checker() {
                name = "modernize-deprecated-ios-base-aliases",
                offers_fixes = true,
                help = "Detects usage of the deprecated member types of std::ios_base and replaces those that have a non-deprecated equivalent"
            };
            array[252] = new Checker() {
                name = "modernize-loop-convert",
                offers_fixes = true,
                help = "Converts for(...; ...; ...) loops to use the new range-based loops in C++11"
            };
            array[253] = new Checker() {
                name = "modernize-macro-to-enum",
                offers_fixes = true,
                help = "Replaces groups of adjacent macros with an unscoped anonymous enum"
            };
            array[254] = new Checker() {
                name = "modernize-make-shared",
                offers_fixes = true,
                help = "Finds the creation of std::shared_ptr objects by explicitly calling the constructor and a new expression, and replaces it with a call to std::make_shared"
            };
            array[255] = new Checker() {
                name = "modernize-make-unique",
                offers_fixes = true,
                help = "Finds the creation of std::unique_ptr objects by explicitly calling the constructor and a new expression, and replaces it with a call to std::make_unique, introduced in C++14"
            };
            array[256] = new Checker() {
                name = "modernize-min-max-use-initializer-list",
                offers_fixes = true,
                help = "Replaces nested std::min and std::max calls with an initializer list where applicable"
            };
            array[257] = new Checker() {
                name = "modernize-pass-by-value",
                offers_fixes = true,
                help = "With move semantics added to the language and the standard library updated with move constructors added for many types it is now interesting to take an argument directly by value, instead of by const-reference, and then copy"
            };
            array[258] = new Checker() {
                name = "modernize-raw-string-literal",
                offers_fixes = true,
                help = "Selectively replaces string literals containing escaped characters with raw string literals"
            };
            array[259] = new Checker() {
                name = "modernize-redundant-void-arg",
                offers_fixes = true,
                help = "Find and remove redundant void argument lists"
            };
            array[260] = new Checker() {
                name = "modernize-replace-auto-ptr",
                offers_fixes = true,
                help = "Replaces the uses of the deprecated class std::auto_ptr by std::unique_ptr (introduced in C++11)"
            };
            array[261] = new Checker() {
                name = "modernize-replace-disallow-copy-and-assign-macro",
                offers_fixes = true,
                help = "Finds macro expansions of DISALLOW_COPY_AND_ASSIGN(Type) and replaces them with a deleted copy constructor and a deleted assignment operator"
            };
            array[262] = new Checker() {
                name = "modernize-replace-random-shuffle",
                offers_fixes = true,
                help = "Will find occurrences of std::random_shuffle and replace it with std::shuffle"
            };
            array[263] = new Checker() {
                name = "modernize-return-braced-init-list",
                offers_fixes = true,
                help = "Replaces explicit calls to the constructor in a return with a braced initializer list"
            };
            array[264] = new Checker() {
                name = "modernize-shrink-to-fit",
                offers_fixes = true,
                help = "Replace copy and swap tricks on shrinkable containers with the shrink_to_fit() method call"
            };
            array[265] = new Checker() {
                name = "modernize-type-traits",
                offers_fixes = true,
                help = "Converts standard library type traits of the form traits<...>::type and traits<...>::value into traits_t<...> and traits_v<...> respectively"
            };
            array[266] = new Checker() {
                name = "modernize-unary-static-assert",
                offers_fixes = true,
                help = "Diagnoses any static_assert declaration with an empty string literal and provides a fix-it to replace the declaration with a single-argument static_assert declaration"
            };
            // This help text contains literal HTML emphasis tags inside the C# string. A consumer
            // that shows help as plain text shows the angle-bracket tags as characters. One that
            // renders HTML shows the phrase in emphasis. The table itself records no format.
            array[267] = new Checker() {
                name = "modernize-use-auto",
                offers_fixes = true,
                help = "Is responsible for using the auto type specifier for variable declarations to <em>improve code readability and maintainability</em>"
            };
            array[268] = new Checker() {
                name = "modernize-use-bool-literals",
                offers_fixes = true,
                help = "Finds integer literals which are cast to bool"
            };
            array[269] = new Checker() {
                name = "modernize-use-constraints",
                offers_fixes = true,
                help = "Replace std::enable_if with C++20 requires clauses"
            };
            array[270] = new Checker() {
                name = "modernize-use-default-member-init",
                offers_fixes = true,
                help = "Converts constructors’ member initializers into the new default member initializers in C++11"
            };
            array[271] = new Checker() {
                name = "modernize-use-designated-initializers",
                offers_fixes = true,
                help = "Finds initializer lists for aggregate types which could be written as designated initializers instead"
            };
            array[272] = new Checker() {
                name = "modernize-use-emplace",
                offers_fixes = true,
                help = "Flags insertions to an STL-style container done by calling the push_back, push, or push_front methods with an explicitly-constructed temporary of the container element type"
            };
            array[273] = new Checker() {
                name = "modernize-use-equals-default",
                offers_fixes = true,
                help = "Replaces default bodies of special member functions with = default;"
            };
            array[274] = new Checker() {
                name = "modernize-use-equals-delete",
                offers_fixes = true,
                help = "Identifies unimplemented private special member functions, and recommends using = delete for them"
            };
            array[275] = new Checker() {
                name = "modernize-use-integer-sign-comparison",
                offers_fixes = true,
                help = "Replace comparisons between signed and unsigned integers with their safe C++20 std::cmp_* alternative, if available"
            };
            array[276] = new Checker() {
                name = "modernize-use-nodiscard",
                offers_fixes = true,
                help = "Adds [[nodiscard]] attributes (introduced in C++17) to member functions in order to highlight at compile time which return values should not be ignored"
            };
            array[277] = new Checker() {
                name = "modernize-use-noexcept",
                offers_fixes = true,
                help = "Replaces deprecated dynamic exception specifications with the appropriate noexcept specification (introduced in C++11)"
            };
            array[278] = new Checker() {
                name = "modernize-use-nullptr",
                offers_fixes = true,
                help = "Converts the usage of null pointer constants (e.g. NULL, 0) to use the new C++11 and C23 nullptr keyword"
            };
            // Two aliases, indexes 127 and 163, point here, both with true to match this entry.
            // Their from names come from two different prefixes.
            array[279] = new Checker() {
                name = "modernize-use-override",
                offers_fixes = true,
                help = "Adds override (introduced in C++11) to overridden virtual functions and removes virtual from those functions as it is not required"
            };
            array[280] = new Checker() {
                name = "modernize-use-ranges",
                offers_fixes = true,
                help = "Detects calls to standard library iterator algorithms that could be replaced with a ranges version instead"
            };
            array[281] = new Checker() {
                name = "modernize-use-scoped-lock",
                offers_fixes = true,
                help = "Finds uses of std::lock_guard and suggests replacing them with C++17’s alternative std::scoped_lock"
            };
            array[282] = new Checker() {
                name = "modernize-use-starts-ends-with",
                offers_fixes = true,
                help = "Checks for common roundabout ways to express starts_with and ends_with and suggests replacing with the simpler method when it is available"
            };
            array[283] = new Checker() {
                name = "modernize-use-std-format",
                offers_fixes = true,
                help = "Converts calls to absl::StrFormat, or other functions via configuration options, to C++20’s std::format, or another function via a configuration option, modifying the format string appropriately and removing now-unnecessary calls to std::string::c_str() and std::string::data()"
            };
            array[284] = new Checker() {
                name = "modernize-use-std-numbers",
                offers_fixes = true,
                help = "Finds constants and function calls to math functions that can be replaced with C++20’s mathematical constants from the numbers header and offers fix-it hints"
            };
            array[285] = new Checker() {
                name = "modernize-use-std-print",
                offers_fixes = true,
                help = "Converts calls to printf, fprintf, absl::PrintF and absl::FPrintf to equivalent calls to C++23’s std::print or std::println as appropriate, modifying the format string appropriately"
            };
            array[286] = new Checker() {
                name = "modernize-use-trailing-return-type",
                offers_fixes = true,
                help = "Rewrites function and lambda signatures to use a trailing return type (introduced in C++11)"
            };
            array[287] = new Checker() {
                name = "modernize-use-transparent-functors",
                offers_fixes = true,
                help = "Prefer transparent functors to non-transparent ones"
            };
            array[288] = new Checker() {
                name = "modernize-use-uncaught-exceptions",
                offers_fixes = true,
                help = "Will warn on calls to std::uncaught_exception and replace them with calls to std::uncaught_exceptions, since std::uncaught_exception was deprecated in C++17"
            };
            array[289] = new Checker() {
                name = "modernize-use-using",
                offers_fixes = true,
                help = "Converts the usage of typedef with using keyword"
            };
            // Indexes 290 and 291 form a two-entry group, both with offers_fixes true.
            array[290] = new Checker() {
                name = "mpi-buffer-deref",
                offers_fixes = true,
                help = "Verifies if a buffer passed to an MPI (Message Passing Interface) function is sufficiently dereferenced"
            };
            array[291] = new Checker() {
                name = "mpi-type-mismatch",
                offers_fixes = true,
                help = "Verifies if buffer type and MPI (Message Passing Interface) datatype pairs match for used MPI functions"
            };
            // Indexes 292 to 300, nine entries, form the next group. offers_fixes is true for 292
            // and 298 to 300, and false for 293 to 297.
            array[292] = new Checker() {
                name = "objc-assert-equals",
                offers_fixes = true,
                help = "Finds improper usages of XCTAssertEqual and XCTAssertNotEqual and replaces them with XCTAssertEqualObjects or XCTAssertNotEqualObjects"
            };
            array[293] = new Checker() {
                name = "objc-avoid-nserror-init",
                offers_fixes = false,
                help = "Finds improper initialization of NSError objects"
            };
            array[294] = new Checker() {
                name = "objc-dealloc-in-category",
                offers_fixes = false,
                help = "Finds implementations of -dealloc in Objective-C categories"
            };
            array[295] = new Checker() {
                name = "objc-forbidden-subclassing",
                offers_fixes = false,
                help = "Finds Objective-C classes which are subclasses of classes which are not designed to be subclassed"
            };
            array[296] = new Checker() {
                name = "objc-missing-hash",
                offers_fixes = false,
                help = "Finds Objective-C implementations that implement -isEqual: without also appropriately implementing -hash"
            };
            array[297] = new Checker() {
                name = "objc-nsdate-formatter",
                offers_fixes = false,
                help = "When NSDateFormatter is used to convert an NSDate type to a String type, the user can specify a custom format string"
            };
            array[298] = new Checker() {
                name = "objc-nsinvocation-argument-lifetime",
                offers_fixes = true,
                help = "Finds calls to NSInvocation methods under ARC that don’t have proper argument object lifetimes"
            };
            array[299] = new Checker() {
                name = "objc-property-declaration",
                offers_fixes = true,
                help = "Finds property declarations in Objective-C files that do not follow the pattern of property names in Apple’s programming guide"
            };
            array[300] = new Checker() {
                name = "objc-super-self",
                offers_fixes = true,
                help = "Finds invocations of -self on super instances in initializers of subclasses of NSObject and recommends calling a superclass initializer instead"
            };
            // Indexes 301 and 302 form a two-entry group, both false.
            array[301] = new Checker() {
                name = "openmp-exception-escape",
                offers_fixes = false,
                help = "Analyzes OpenMP Structured Blocks and checks that no exception escapes out of the Structured Block it was thrown in"
            };
            array[302] = new Checker() {
                name = "openmp-use-default-none",
                offers_fixes = false,
                help = "Finds OpenMP directives that are allowed to contain a default clause, but either don’t specify it or the clause is specified but with the kind other than none, and suggests to use the default(none) clause"
            };
            // Indexes 303 to 321, nineteen entries, form the next group. In this help text the C#
            // literal writes a doubled backslash, so the stored string holds one backslash
            // followed by the letter n. It does not hold a newline character, so the help prints
            // the two-character escape between the quotes.
            array[303] = new Checker() {
                name = "performance-avoid-endl",
                offers_fixes = true,
                help = "Checks for uses of std::endl on streams and suggests using the newline character '\\n' instead"
            };
            array[304] = new Checker() {
                name = "performance-enum-size",
                offers_fixes = false,
                help = "Recommends the smallest possible underlying type for an enum or enum class based on the range of its enumerators"
            };
            array[305] = new Checker() {
                name = "performance-faster-string-find",
                offers_fixes = true,
                help = "Optimize calls to std::string::find() and friends when the needle passed is a single character string literal"
            };
            array[306] = new Checker() {
                name = "performance-for-range-copy",
                offers_fixes = true,
                help = "Finds C++11 for ranges where the loop variable is copied in each iteration but it would suffice to obtain it by const reference"
            };
            array[307] = new Checker() {
                name = "performance-implicit-conversion-in-loop",
                offers_fixes = false,
                help = "This warning appears in a range-based loop with a loop variable of const ref type where the type of the variable does not match the one returned by the iterator"
            };
            array[308] = new Checker() {
                name = "performance-inefficient-algorithm",
                offers_fixes = true,
                help = "Warns on inefficient use of STL algorithms on associative containers"
            };
            array[309] = new Checker() {
                name = "performance-inefficient-string-concatenation",
                offers_fixes = false,
                help = "Warns about the performance overhead arising from concatenating strings using the operator+"
            };
            array[310] = new Checker() {
                name = "performance-inefficient-vector-operation",
                offers_fixes = true,
                help = "Finds possible inefficient std::vector operations (e.g. push_back, emplace_back) that may cause unnecessary memory reallocations"
            };
            // This name is the to target of alias index 147, and both carry true.
            array[311] = new Checker() {
                name = "performance-move-const-arg",
                offers_fixes = true,
                help = "Warns"
            };
            // Alias index 22 maps a coded name to this entry, and both carry false.
            array[312] = new Checker() {
                name = "performance-move-constructor-init",
                offers_fixes = false,
                help = "Flags user-defined move constructors that have a ctor-initializer initializing a member or base class through a copy constructor instead of a move constructor"
            };
            array[313] = new Checker() {
                name = "performance-no-automatic-move",
                offers_fixes = false,
                help = "Finds local variables that cannot be automatically moved due to constness"
            };
            array[314] = new Checker() {
                name = "performance-no-int-to-ptr",
                offers_fixes = false,
                help = "Diagnoses every integer to pointer cast"
            };
            // Indexes 315, 316 and 317 are the targets of alias indexes 130, 131 and 132, all
            // true. Index 316 is also the target of alias 152, so it has two source names.
            array[315] = new Checker() {
                name = "performance-noexcept-destructor",
                offers_fixes = true,
                help = "Flags user-defined destructors marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)"
            };
            array[316] = new Checker() {
                name = "performance-noexcept-move-constructor",
                offers_fixes = true,
                help = "Flags user-defined move constructors and assignment operators not marked with noexcept or marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)"
            };
            array[317] = new Checker() {
                name = "performance-noexcept-swap",
                offers_fixes = true,
                help = "Flags user-defined swap and iter_swap functions not marked with noexcept or marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)"
            };
            array[318] = new Checker() {
                name = "performance-trivially-destructible",
                offers_fixes = true,
                help = "Finds types that could be made trivially-destructible by removing out-of-line defaulted destructor declarations"
            };
            array[319] = new Checker() {
                name = "performance-type-promotion-in-math-fn",
                offers_fixes = true,
                help = "Finds calls to C math library functions (from math.h or, in C++, cmath) with implicit float to double promotions"
            };
            array[320] = new Checker() {
                name = "performance-unnecessary-copy-initialization",
                offers_fixes = true,
                help = "Finds local variable declarations that are initialized using the copy constructor of a non-trivially-copyable type but it would suffice to obtain a const reference"
            };
            array[321] = new Checker() {
                name = "performance-unnecessary-value-param",
                offers_fixes = true,
                help = "Flags value parameter declarations of expensive to copy types that are copied for each invocation but it would suffice to pass them by const reference"
            };
            // Indexes 322 to 326, five entries, form the next group. Only index 323 in it has
            // offers_fixes true.
            array[322] = new Checker() {
                name = "portability-avoid-pragma-once",
                offers_fixes = false,
                help = "Finds uses of #pragma once and suggests replacing them with standard include guards (#ifndef/#define/#endif) for improved portability"
            };
            array[323] = new Checker() {
                name = "portability-restrict-system-includes",
                offers_fixes = true,
                help = "Checks to selectively allow or disallow a configurable list of system headers"
            };
            array[324] = new Checker() {
                name = "portability-simd-intrinsics",
                offers_fixes = false,
                help = "Finds SIMD intrinsics calls and suggests std::experimental::simd (P0214) alternatives"
            };
            array[325] = new Checker() {
                name = "portability-std-allocator-const",
                offers_fixes = false,
                help = "Report use of std::vector<const T> (and similar containers of const elements)"
            };
            array[326] = new Checker() {
                name = "portability-template-virtual-member-function",
                offers_fixes = false,
                help = "Finds cases when an uninstantiated virtual member function in a template class causes cross-compiler incompatibility"
            };
            // Indexes 327 to 380, fifty-four entries, form the last large group. Alias targets
            // here include index 332 from aliases 136 and 141, 340 from 165, 341 from 16, 343 from
            // 137 and 144, 349 from 125, 354 from 148, 357 from 166, and 377 from aliases 5 and
            // 156.
            array[327] = new Checker() {
                name = "readability-ambiguous-smartptr-reset-call",
                offers_fixes = true,
                help = "Finds potentially erroneous calls to reset method on smart pointers when the pointee type also has a reset method"
            };
            array[328] = new Checker() {
                name = "readability-avoid-const-params-in-decls",
                offers_fixes = true,
                help = "Checks whether a function declaration has parameters that are top level const"
            };
            array[329] = new Checker() {
                name = "readability-avoid-nested-conditional-operator",
                offers_fixes = false,
                help = "Identifies instances of nested conditional operators in the code"
            };
            array[330] = new Checker() {
                name = "readability-avoid-return-with-void-value",
                offers_fixes = true,
                help = "Finds return statements with void values used within functions with void result types"
            };
            array[331] = new Checker() {
                name = "readability-avoid-unconditional-preprocessor-if",
                offers_fixes = false,
                help = "Finds code blocks that are constantly enabled or disabled in preprocessor directives by analyzing #if conditions, such as #if 0 and #if 1, etc"
            };
            // Two aliases, indexes 136 and 141, both point here with false, matching this entry.
            // Their from names differ only in prefix from this entry's name.
            array[332] = new Checker() {
                name = "readability-braces-around-statements",
                offers_fixes = false,
                help = "Checks that bodies of if statements and loops (for, do while, and while) are inside braces"
            };
            array[333] = new Checker() {
                name = "readability-const-return-type",
                offers_fixes = true,
                help = "Checks for functions with a const-qualified return type and recommends removal of the const keyword"
            };
            array[334] = new Checker() {
                name = "readability-container-contains",
                offers_fixes = true,
                help = "Finds usages of container.count() and container.find() == container.end() which should be replaced by a call to the container.contains() method"
            };
            array[335] = new Checker() {
                name = "readability-container-data-pointer",
                offers_fixes = true,
                help = "Finds cases where code could use data() rather than the address of the element at index 0 in a container"
            };
            array[336] = new Checker() {
                name = "readability-container-size-empty",
                offers_fixes = true,
                help = "Checks whether a call to the size()/length() method can be replaced with a call to empty()"
            };
            array[337] = new Checker() {
                name = "readability-convert-member-functions-to-static",
                offers_fixes = true,
                help = "Finds non-static member functions that can be made static because the functions don’t use this"
            };
            array[338] = new Checker() {
                name = "readability-delete-null-pointer",
                offers_fixes = true,
                help = "Checks the if statements where a pointer’s existence is checked and then deletes the pointer"
            };
            array[339] = new Checker() {
                name = "readability-duplicate-include",
                offers_fixes = true,
                help = "Looks for duplicate includes and removes them"
            };
            // Alias index 165 has a from name that differs from this name only in the text before
            // the first dash, and both carry true. This help text cites a coding standard rather
            // than describing the check directly.
            array[340] = new Checker() {
                name = "readability-else-after-return",
                offers_fixes = true,
                help = "LLVM Coding Standards advises to reduce indentation where possible and where it makes understanding code easier"
            };
            array[341] = new Checker() {
                name = "readability-enum-initial-value",
                offers_fixes = true,
                help = "Enforces consistent style for enumerators’ initialization, covering three styles: none, first only, or all initialized explicitly"
            };
            array[342] = new Checker() {
                name = "readability-function-cognitive-complexity",
                offers_fixes = false,
                help = "Checks function Cognitive Complexity metric"
            };
            // Alias indexes 137 and 144 both resolve here with false, matching this entry.
            array[343] = new Checker() {
                name = "readability-function-size",
                offers_fixes = false,
                help = "Checks for large functions based on various metrics"
            };
            array[344] = new Checker() {
                name = "readability-identifier-length",
                offers_fixes = false,
                help = "Finds variables and function parameters whose length are too short"
            };
            array[345] = new Checker() {
                name = "readability-identifier-naming",
                offers_fixes = true,
                help = "Checks for identifiers naming style mismatch"
            };
            array[346] = new Checker() {
                name = "readability-implicit-bool-conversion",
                offers_fixes = true,
                help = "Can be used to find implicit conversions between built-in types and booleans"
            };
            array[347] = new Checker() {
                name = "readability-inconsistent-declaration-parameter-name",
                offers_fixes = true,
                help = "Find function declarations which differ in parameter names"
            };
            array[348] = new Checker() {
                name = "readability-isolate-declaration",
                offers_fixes = true,
                help = "Detects local variable declarations declaring more than one variable and tries to refactor the code to one statement per declaration"
            };
            // Alias index 125 maps a name from the group that starts at index 149 to this one, and
            // both carry false.
            array[349] = new Checker() {
                name = "readability-magic-numbers",
                offers_fixes = false,
                help = "Detects magic numbers, integer or floating point literals that are embedded in code and not introduced via constants or symbols"
            };
            array[350] = new Checker() {
                name = "readability-make-member-function-const",
                offers_fixes = true,
                help = "Finds non-static member functions that can be made const because the functions don’t use this in a non-const way"
            };
            array[351] = new Checker() {
                name = "readability-math-missing-parentheses",
                offers_fixes = true,
                help = "Check for missing parentheses in mathematical expressions that involve operators of different priorities"
            };
            array[352] = new Checker() {
                name = "readability-misleading-indentation",
                offers_fixes = false,
                help = "Correct indentation helps to understand code"
            };
            array[353] = new Checker() {
                name = "readability-misplaced-array-index",
                offers_fixes = true,
                help = "Warns for unusual array index syntax"
            };
            array[354] = new Checker() {
                name = "readability-named-parameter",
                offers_fixes = true,
                help = "Find functions with unnamed arguments"
            };
            array[355] = new Checker() {
                name = "readability-non-const-parameter",
                offers_fixes = true,
                help = "Finds function parameters of a pointer type that could be changed to point to a constant type instead"
            };
            array[356] = new Checker() {
                name = "readability-operators-representation",
                offers_fixes = true,
                help = "Enforces consistent token representation for invoked binary, unary and overloaded operators in C++ code"
            };
            array[357] = new Checker() {
                name = "readability-qualified-auto",
                offers_fixes = true,
                help = "Adds pointer qualifications to auto-typed variables that are deduced to pointers"
            };
            array[358] = new Checker() {
                name = "readability-redundant-access-specifiers",
                offers_fixes = true,
                help = "Finds classes, structs, and unions containing redundant member (field and method) access specifiers"
            };
            array[359] = new Checker() {
                name = "readability-redundant-casting",
                offers_fixes = true,
                help = "Detects explicit type casting operations that involve the same source and destination types, and subsequently recommend their removal"
            };
            array[360] = new Checker() {
                name = "readability-redundant-control-flow",
                offers_fixes = true,
                help = "Looks for procedures (functions returning no value) with return statements at the end of the function"
            };
            array[361] = new Checker() {
                name = "readability-redundant-declaration",
                offers_fixes = true,
                help = "Finds redundant variable and function declarations"
            };
            array[362] = new Checker() {
                name = "readability-redundant-function-ptr-dereference",
                offers_fixes = true,
                help = "Finds redundant dereferences of a function pointer"
            };
            array[363] = new Checker() {
                name = "readability-redundant-inline-specifier",
                offers_fixes = true,
                help = "Detects redundant inline specifiers on function and variable declarations"
            };
            array[364] = new Checker() {
                name = "readability-redundant-member-init",
                offers_fixes = true,
                help = "Finds member initializations that are unnecessary because the same default constructor would be called if they were not present"
            };
            array[365] = new Checker() {
                name = "readability-redundant-preprocessor",
                offers_fixes = false,
                help = "Finds potentially redundant preprocessor directives"
            };
            array[366] = new Checker() {
                name = "readability-redundant-smartptr-get",
                offers_fixes = true,
                help = "Find and remove redundant calls to smart pointer’s .get() method"
            };
            array[367] = new Checker() {
                name = "readability-redundant-string-cstr",
                offers_fixes = true,
                help = "Finds unnecessary calls to std::string::c_str() and std::string::data()"
            };
            array[368] = new Checker() {
                name = "readability-redundant-string-init",
                offers_fixes = true,
                help = "Finds unnecessary string initializations"
            };
            array[369] = new Checker() {
                name = "readability-reference-to-constructed-temporary",
                offers_fixes = false,
                help = "Detects C++ code where a reference variable is used to extend the lifetime of a temporary object that has just been constructed"
            };
            array[370] = new Checker() {
                name = "readability-simplify-boolean-expr",
                offers_fixes = true,
                help = "Looks for boolean expressions involving boolean constants and simplifies them to use the appropriate boolean expression directly"
            };
            array[371] = new Checker() {
                name = "readability-simplify-subscript-expr",
                offers_fixes = true,
                help = "Simplifies subscript expressions"
            };
            array[372] = new Checker() {
                name = "readability-static-accessed-through-instance",
                offers_fixes = true,
                help = "Checks for member expressions that access static members through instances, and replaces them with uses of the appropriate qualified-id"
            };
            array[373] = new Checker() {
                name = "readability-static-definition-in-anonymous-namespace",
                offers_fixes = true,
                help = "Finds static function and variable definitions in anonymous namespace"
            };
            array[374] = new Checker() {
                name = "readability-string-compare",
                offers_fixes = true,
                help = "Finds string comparisons using the compare method"
            };
            array[375] = new Checker() {
                name = "readability-suspicious-call-argument",
                offers_fixes = false,
                help = "Finds function calls where the arguments passed are provided out of order, based on the difference between the argument name and the parameter names of the function"
            };
            array[376] = new Checker() {
                name = "readability-uniqueptr-delete-release",
                offers_fixes = true,
                help = "Replace delete <unique_ptr>.release() with <unique_ptr> = nullptr"
            };
            // This help text only names an alias source. Alias indexes 5 and 156 map to this entry
            // with true, matching the true set here, and index 5's from name is the one the help
            // text mentions.
            array[377] = new Checker() {
                name = "readability-uppercase-literal-suffix",
                offers_fixes = true,
                help = "cert-dcl16-c redirects here as an alias for this check"
            };
            array[378] = new Checker() {
                name = "readability-use-anyofallof",
                offers_fixes = false,
                help = "Finds range-based for loops that can be replaced by a call to std::any_of or std::all_of"
            };
            // This help text ends with a colon, as index 199's does, so it reads as if a list
            // should follow, but the string holds nothing after it.
            array[379] = new Checker() {
                name = "readability-use-concise-preprocessor-directives",
                offers_fixes = true,
                help = "Finds uses of #if that can be simplified to #ifdef or #ifndef and, since C23 and C++23, uses of #elif that can be simplified to #elifdef or #elifndef:"
            };
            array[380] = new Checker() {
                name = "readability-use-std-min-max",
                offers_fixes = true,
                help = "Replaces certain conditional statements with equivalent calls to std::min or std::max"
            };
            // Index 381 is the last slot of the 382-entry array, 382 minus 1, and it is the only
            // entry with its prefix. Adding an entry after it needs array[382] and a size of 383.
            array[381] = new Checker() {
                name = "zircon-temporary-objects",
                offers_fixes = false,
                help = "Warns on construction of specific temporary objects in the Zircon kernel"
            };
            // Returning the filled array makes it the Lazy value. After this the factory is not
            // run again, and the same array comes back from every later read of Value.
            return array;
        });


        /// <summary>
        /// A second, separate Lazy built in the same default thread-safe mode. Reading checkers
        /// does not build this table, and reading this one does not build checkers. A failure in
        /// one factory leaves the other unaffected, but the failing Lazy caches its exception and
        /// rethrows it on every later read.
        /// </summary>
        public static Lazy<Alias []> aliases = new Lazy<Alias []>(() => {
            // The size 167 covers indexes 0 to 166. Of these, the ninety-six entries from 28 to
            // 123 have to strings that name no checker in this file. The other seventy-one point
            // at a checker name from the first table.
            Alias[] array = new Alias[167];
            // Each Alias is built with an object initializer, so Alias needs an accessible
            // parameterless constructor and settable from, to and offers_fixes members.
            // offers_fixes is stored on the alias itself rather than read from its target. In
            // every alias here whose to string names a checker, it equals that checker's flag:
            // this one is false, like index 98.
            array[0] = new Alias() {
                from = "cert-arr39-c",
                to = "bugprone-sizeof-expression",
                offers_fixes = false
            };
            // Indexes 1 and 2 share one target, so the table maps many names to one. Looking up a
            // target and expecting a single alias back would miss one of them.
            array[1] = new Alias() {
                from = "cert-con36-c",
                to = "bugprone-spuriously-wake-up-functions",
                offers_fixes = false
            };
            array[2] = new Alias() {
                from = "cert-con54-cpp",
                to = "bugprone-spuriously-wake-up-functions",
                offers_fixes = false
            };
            array[3] = new Alias() {
                from = "cert-ctr56-cpp",
                to = "bugprone-pointer-arithmetic-on-polymorphic-object",
                offers_fixes = false
            };
            array[4] = new Alias() {
                from = "cert-dcl03-c",
                to = "misc-static-assert",
                offers_fixes = true
            };
            array[5] = new Alias() {
                from = "cert-dcl16-c",
                to = "readability-uppercase-literal-suffix",
                offers_fixes = true
            };
            // Indexes 6 and 7 both point at checker index 92, whose help text names these two from
            // strings. All three records carry true.
            array[6] = new Alias() {
                from = "cert-dcl37-c",
                to = "bugprone-reserved-identifier",
                offers_fixes = true
            };
            array[7] = new Alias() {
                from = "cert-dcl51-cpp",
                to = "bugprone-reserved-identifier",
                offers_fixes = true
            };
            array[8] = new Alias() {
                from = "cert-dcl54-cpp",
                to = "misc-new-delete-overloads",
                offers_fixes = false
            };
            array[9] = new Alias() {
                from = "cert-dcl59-cpp",
                to = "google-build-namespaces",
                offers_fixes = false
            };
            // Indexes 10 and 12 share a target, checker index 239, with false on both. Index 11
            // sits between them, so same-target aliases are not kept next to each other.
            array[10] = new Alias() {
                from = "cert-err09-cpp",
                to = "misc-throw-by-value-catch-by-reference",
                offers_fixes = false
            };
            // This from string is also the name of checker index 136. A name lookup can find it in
            // either table: as a checker it resolves to its own record, and as an alias it leads
            // to index 130. Both routes carry false.
            array[11] = new Alias() {
                from = "cert-err33-c",
                to = "bugprone-unused-return-value",
                offers_fixes = false
            };
            array[12] = new Alias() {
                from = "cert-err61-cpp",
                to = "misc-throw-by-value-catch-by-reference",
                offers_fixes = false
            };
            array[13] = new Alias() {
                from = "cert-exp42-c",
                to = "bugprone-suspicious-memory-comparison",
                offers_fixes = false
            };
            array[14] = new Alias() {
                from = "cert-fio38-c",
                to = "misc-non-copyable-objects",
                offers_fixes = false
            };
            array[15] = new Alias() {
                from = "cert-flp37-c",
                to = "bugprone-suspicious-memory-comparison",
                offers_fixes = false
            };
            array[16] = new Alias() {
                from = "cert-int09-c",
                to = "readability-enum-initial-value",
                offers_fixes = true
            };
            array[17] = new Alias() {
                from = "cert-msc24-c",
                to = "bugprone-unsafe-functions",
                offers_fixes = false
            };
            // This alias targets a coded checker name, index 143, not a descriptive one. No to
            // string in this table is also a from string, so every alias resolves in one step
            // without chains or loops. This one is false, like its target.
            array[18] = new Alias() {
                from = "cert-msc30-c",
                to = "cert-msc50-cpp",
                offers_fixes = false
            };
            // This alias points at checker index 144, the entry right after this alias's
            // neighbour's target, with matching false.
            array[19] = new Alias() {
                from = "cert-msc32-c",
                to = "cert-msc51-cpp",
                offers_fixes = false
            };
            array[20] = new Alias() {
                from = "cert-msc33-c",
                to = "bugprone-unsafe-functions",
                offers_fixes = false
            };
            // Indexes 21 and 26 both lead to checker index 95, so this target has two source names
            // from different rule families, both false.
            array[21] = new Alias() {
                from = "cert-msc54-cpp",
                to = "bugprone-signal-handler",
                offers_fixes = false
            };
            array[22] = new Alias() {
                from = "cert-oop11-cpp",
                to = "performance-move-constructor-init",
                offers_fixes = false
            };
            array[23] = new Alias() {
                from = "cert-oop54-cpp",
                to = "bugprone-unhandled-self-assignment",
                offers_fixes = false
            };
            array[24] = new Alias() {
                from = "cert-pos44-c",
                to = "bugprone-bad-signal-to-kill-thread",
                offers_fixes = false
            };
            array[25] = new Alias() {
                from = "cert-pos47-c",
                to = "concurrency-thread-canceltype-asynchronous",
                offers_fixes = false
            };
            array[26] = new Alias() {
                from = "cert-sig30-c",
                to = "bugprone-signal-handler",
                offers_fixes = false
            };
            // Last alias of the first from prefix group, which runs over indexes 0 to 27,
            // twenty-eight entries. It maps to checker index 96.
            array[27] = new Alias() {
                from = "cert-str34-c",
                to = "bugprone-signed-char-misuse",
                offers_fixes = false
            };
            // Indexes 28 to 123, ninety-six entries, share one from prefix. Each to string is the
            // same suffix after a spaced, three-word prefix in place of the dashed one, and it
            // contains spaces. No checker name contains a space, so these targets never match a
            // checker record. All ninety-six carry offers_fixes false.
            array[28] = new Alias() {
                from = "clang-analyzer-core.BitwiseShift",
                to = "Clang Static Analyzer core.BitwiseShift",
                offers_fixes = false
            };
            array[29] = new Alias() {
                from = "clang-analyzer-core.CallAndMessage",
                to = "Clang Static Analyzer core.CallAndMessage",
                offers_fixes = false
            };
            array[30] = new Alias() {
                from = "clang-analyzer-core.DivideZero",
                to = "Clang Static Analyzer core.DivideZero",
                offers_fixes = false
            };
            array[31] = new Alias() {
                from = "clang-analyzer-core.NonNullParamChecker",
                to = "Clang Static Analyzer core.NonNullParamChecker",
                offers_fixes = false
            };
            array[32] = new Alias() {
                from = "clang-analyzer-core.NullDereference",
                to = "Clang Static Analyzer core.NullDereference",
                offers_fixes = false
            };
            array[33] = new Alias() {
                from = "clang-analyzer-core.StackAddressEscape",
                to = "Clang Static Analyzer core.StackAddressEscape",
                offers_fixes = false
            };
            array[34] = new Alias() {
                from = "clang-analyzer-core.UndefinedBinaryOperatorResult",
                to = "Clang Static Analyzer core.UndefinedBinaryOperatorResult",
                offers_fixes = false
            };
            // Worked example of the pattern: the suffix after the dashed prefix, here
            // "core.VLASize", appears unchanged at the end of the to string after the spaced
            // prefix. Only the prefix part differs between from and to.
            array[35] = new Alias() {
                from = "clang-analyzer-core.VLASize",
                to = "Clang Static Analyzer core.VLASize",
                offers_fixes = false
            };
            // Suffixes in this range may hold several dotted parts, as
            // "core.uninitialized.ArraySubscript" does. The part after the dashed prefix is copied
            // whole into the to string, dots included.
            array[36] = new Alias() {
                from = "clang-analyzer-core.uninitialized.ArraySubscript",
                to = "Clang Static Analyzer core.uninitialized.ArraySubscript",
                offers_fixes = false
            };
            array[37] = new Alias() {
                from = "clang-analyzer-core.uninitialized.Assign",
                to = "Clang Static Analyzer core.uninitialized.Assign",
                offers_fixes = false
            };
            array[38] = new Alias() {
                from = "clang-analyzer-core.uninitialized.Branch",
                to = "Clang Static Analyzer core.uninitialized.Branch",
                offers_fixes = false
            };
            array[39] = new Alias() {
                from = "clang-analyzer-core.uninitialized.CapturedBlockVariable",
                to = "Clang Static Analyzer core.uninitialized.CapturedBlockVariable",
                offers_fixes = false
            };
            array[40] = new Alias() {
                from = "clang-analyzer-core.uninitialized.NewArraySize",
                to = "Clang Static Analyzer core.uninitialized.NewArraySize",
                offers_fixes = false
            };
            array[41] = new Alias() {
                from = "clang-analyzer-core.uninitialized.UndefReturn",
                to = "Clang Static Analyzer core.uninitialized.UndefReturn",
                offers_fixes = false
            };
            array[42] = new Alias() {
                from = "clang-analyzer-cplusplus.ArrayDelete",
                to = "Clang Static Analyzer cplusplus.ArrayDelete",
                offers_fixes = false
            };
            array[43] = new Alias() {
                from = "clang-analyzer-cplusplus.InnerPointer",
                to = "Clang Static Analyzer cplusplus.InnerPointer",
                offers_fixes = false
            };
            array[44] = new Alias() {
                from = "clang-analyzer-cplusplus.Move",
                to = "Clang Static Analyzer cplusplus.Move",
                offers_fixes = false
            };
            array[45] = new Alias() {
                from = "clang-analyzer-cplusplus.NewDelete",
                to = "Clang Static Analyzer cplusplus.NewDelete",
                offers_fixes = false
            };
            array[46] = new Alias() {
                from = "clang-analyzer-cplusplus.NewDeleteLeaks",
                to = "Clang Static Analyzer cplusplus.NewDeleteLeaks",
                offers_fixes = false
            };
            array[47] = new Alias() {
                from = "clang-analyzer-cplusplus.PlacementNew",
                to = "Clang Static Analyzer cplusplus.PlacementNew",
                offers_fixes = false
            };
            array[48] = new Alias() {
                from = "clang-analyzer-cplusplus.SelfAssignment",
                to = "Clang Static Analyzer cplusplus.SelfAssignment",
                offers_fixes = false
            };
            array[49] = new Alias() {
                from = "clang-analyzer-cplusplus.StringChecker",
                to = "Clang Static Analyzer cplusplus.StringChecker",
                offers_fixes = false
            };
            array[50] = new Alias() {
                from = "clang-analyzer-deadcode.DeadStores",
                to = "Clang Static Analyzer deadcode.DeadStores",
                offers_fixes = false
            };
            array[51] = new Alias() {
                from = "clang-analyzer-fuchsia.HandleChecker",
                to = "Clang Static Analyzer fuchsia.HandleChecker",
                offers_fixes = false
            };
            array[52] = new Alias() {
                from = "clang-analyzer-nullability.NullPassedToNonnull",
                to = "Clang Static Analyzer nullability.NullPassedToNonnull",
                offers_fixes = false
            };
            array[53] = new Alias() {
                from = "clang-analyzer-nullability.NullReturnedFromNonnull",
                to = "Clang Static Analyzer nullability.NullReturnedFromNonnull",
                offers_fixes = false
            };
            array[54] = new Alias() {
                from = "clang-analyzer-nullability.NullableDereferenced",
                to = "Clang Static Analyzer nullability.NullableDereferenced",
                offers_fixes = false
            };
            array[55] = new Alias() {
                from = "clang-analyzer-nullability.NullablePassedToNonnull",
                to = "Clang Static Analyzer nullability.NullablePassedToNonnull",
                offers_fixes = false
            };
            array[56] = new Alias() {
                from = "clang-analyzer-nullability.NullableReturnedFromNonnull",
                to = "Clang Static Analyzer nullability.NullableReturnedFromNonnull",
                offers_fixes = false
            };
            array[57] = new Alias() {
                from = "clang-analyzer-optin.core.EnumCastOutOfRange",
                to = "Clang Static Analyzer optin.core.EnumCastOutOfRange",
                offers_fixes = false
            };
            array[58] = new Alias() {
                from = "clang-analyzer-optin.cplusplus.UninitializedObject",
                to = "Clang Static Analyzer optin.cplusplus.UninitializedObject",
                offers_fixes = false
            };
            array[59] = new Alias() {
                from = "clang-analyzer-optin.cplusplus.VirtualCall",
                to = "Clang Static Analyzer optin.cplusplus.VirtualCall",
                offers_fixes = false
            };
            // The suffix here holds a dash of its own, in "MPI-Checker", so the from string has
            // more dashes than its prefix alone. Splitting this from string at its last dash would
            // not recover the prefix; only the known dashed prefix separates it from the suffix.
            array[60] = new Alias() {
                from = "clang-analyzer-optin.mpi.MPI-Checker",
                to = "Clang Static Analyzer optin.mpi.MPI-Checker",
                offers_fixes = false
            };
            // One of the longest from strings in the table, with four dotted parts after the
            // prefix. Its to string keeps the same dotted suffix after the spaced prefix.
            array[61] = new Alias() {
                from = "clang-analyzer-optin.osx.cocoa.localizability.EmptyLocalizationContextChecker",
                to = "Clang Static Analyzer optin.osx.cocoa.localizability.EmptyLocalizationContextChecker",
                offers_fixes = false
            };
            array[62] = new Alias() {
                from = "clang-analyzer-optin.osx.cocoa.localizability.NonLocalizedStringChecker",
                to = "Clang Static Analyzer optin.osx.cocoa.localizability.NonLocalizedStringChecker",
                offers_fixes = false
            };
            array[63] = new Alias() {
                from = "clang-analyzer-optin.performance.GCDAntipattern",
                to = "Clang Static Analyzer optin.performance.GCDAntipattern",
                offers_fixes = false
            };
            array[64] = new Alias() {
                from = "clang-analyzer-optin.performance.Padding",
                to = "Clang Static Analyzer optin.performance.Padding",
                offers_fixes = false
            };
            array[65] = new Alias() {
                from = "clang-analyzer-optin.portability.UnixAPI",
                to = "Clang Static Analyzer optin.portability.UnixAPI",
                offers_fixes = false
            };
            array[66] = new Alias() {
                from = "clang-analyzer-optin.taint.TaintedAlloc",
                to = "Clang Static Analyzer optin.taint.TaintedAlloc",
                offers_fixes = false
            };
            array[67] = new Alias() {
                from = "clang-analyzer-osx.API",
                to = "Clang Static Analyzer osx.API",
                offers_fixes = false
            };
            array[68] = new Alias() {
                from = "clang-analyzer-osx.NumberObjectConversion",
                to = "Clang Static Analyzer osx.NumberObjectConversion",
                offers_fixes = false
            };
            array[69] = new Alias() {
                from = "clang-analyzer-osx.ObjCProperty",
                to = "Clang Static Analyzer osx.ObjCProperty",
                offers_fixes = false
            };
            array[70] = new Alias() {
                from = "clang-analyzer-osx.SecKeychainAPI",
                to = "Clang Static Analyzer osx.SecKeychainAPI",
                offers_fixes = false
            };
            array[71] = new Alias() {
                from = "clang-analyzer-osx.cocoa.AtSync",
                to = "Clang Static Analyzer osx.cocoa.AtSync",
                offers_fixes = false
            };
            array[72] = new Alias() {
                from = "clang-analyzer-osx.cocoa.AutoreleaseWrite",
                to = "Clang Static Analyzer osx.cocoa.AutoreleaseWrite",
                offers_fixes = false
            };
            array[73] = new Alias() {
                from = "clang-analyzer-osx.cocoa.ClassRelease",
                to = "Clang Static Analyzer osx.cocoa.ClassRelease",
                offers_fixes = false
            };
            array[74] = new Alias() {
                from = "clang-analyzer-osx.cocoa.Dealloc",
                to = "Clang Static Analyzer osx.cocoa.Dealloc",
                offers_fixes = false
            };
            array[75] = new Alias() {
                from = "clang-analyzer-osx.cocoa.IncompatibleMethodTypes",
                to = "Clang Static Analyzer osx.cocoa.IncompatibleMethodTypes",
                offers_fixes = false
            };
            array[76] = new Alias() {
                from = "clang-analyzer-osx.cocoa.Loops",
                to = "Clang Static Analyzer osx.cocoa.Loops",
                offers_fixes = false
            };
            array[77] = new Alias() {
                from = "clang-analyzer-osx.cocoa.MissingSuperCall",
                to = "Clang Static Analyzer osx.cocoa.MissingSuperCall",
                offers_fixes = false
            };
            array[78] = new Alias() {
                from = "clang-analyzer-osx.cocoa.NSAutoreleasePool",
                to = "Clang Static Analyzer osx.cocoa.NSAutoreleasePool",
                offers_fixes = false
            };
            array[79] = new Alias() {
                from = "clang-analyzer-osx.cocoa.NSError",
                to = "Clang Static Analyzer osx.cocoa.NSError",
                offers_fixes = false
            };
            array[80] = new Alias() {
                from = "clang-analyzer-osx.cocoa.NilArg",
                to = "Clang Static Analyzer osx.cocoa.NilArg",
                offers_fixes = false
            };
            array[81] = new Alias() {
                from = "clang-analyzer-osx.cocoa.NonNilReturnValue",
                to = "Clang Static Analyzer osx.cocoa.NonNilReturnValue",
                offers_fixes = false
            };
            array[82] = new Alias() {
                from = "clang-analyzer-osx.cocoa.ObjCGenerics",
                to = "Clang Static Analyzer osx.cocoa.ObjCGenerics",
                offers_fixes = false
            };
            array[83] = new Alias() {
                from = "clang-analyzer-osx.cocoa.RetainCount",
                to = "Clang Static Analyzer osx.cocoa.RetainCount",
                offers_fixes = false
            };
            array[84] = new Alias() {
                from = "clang-analyzer-osx.cocoa.RunLoopAutoreleaseLeak",
                to = "Clang Static Analyzer osx.cocoa.RunLoopAutoreleaseLeak",
                offers_fixes = false
            };
            array[85] = new Alias() {
                from = "clang-analyzer-osx.cocoa.SelfInit",
                to = "Clang Static Analyzer osx.cocoa.SelfInit",
                offers_fixes = false
            };
            array[86] = new Alias() {
                from = "clang-analyzer-osx.cocoa.SuperDealloc",
                to = "Clang Static Analyzer osx.cocoa.SuperDealloc",
                offers_fixes = false
            };
            array[87] = new Alias() {
                from = "clang-analyzer-osx.cocoa.UnusedIvars",
                to = "Clang Static Analyzer osx.cocoa.UnusedIvars",
                offers_fixes = false
            };
            array[88] = new Alias() {
                from = "clang-analyzer-osx.cocoa.VariadicMethodTypes",
                to = "Clang Static Analyzer osx.cocoa.VariadicMethodTypes",
                offers_fixes = false
            };
            array[89] = new Alias() {
                from = "clang-analyzer-osx.coreFoundation.CFError",
                to = "Clang Static Analyzer osx.coreFoundation.CFError",
                offers_fixes = false
            };
            array[90] = new Alias() {
                from = "clang-analyzer-osx.coreFoundation.CFNumber",
                to = "Clang Static Analyzer osx.coreFoundation.CFNumber",
                offers_fixes = false
            };
            array[91] = new Alias() {
                from = "clang-analyzer-osx.coreFoundation.CFRetainRelease",
                to = "Clang Static Analyzer osx.coreFoundation.CFRetainRelease",
                offers_fixes = false
            };
            array[92] = new Alias() {
                from = "clang-analyzer-osx.coreFoundation.containers.OutOfBounds",
                to = "Clang Static Analyzer osx.coreFoundation.containers.OutOfBounds",
                offers_fixes = false
            };
            array[93] = new Alias() {
                from = "clang-analyzer-osx.coreFoundation.containers.PointerSizedValues",
                to = "Clang Static Analyzer osx.coreFoundation.containers.PointerSizedValues",
                offers_fixes = false
            };
            // Indexes 94 to 109 carry a "security" suffix, and these to strings still name no
            // checker in this file. Like the rest of the ninety-six spaced targets, they resolve
            // to nothing in the checkers table.
            array[94] = new Alias() {
                from = "clang-analyzer-security.FloatLoopCounter",
                to = "Clang Static Analyzer security.FloatLoopCounter",
                offers_fixes = false
            };
            array[95] = new Alias() {
                from = "clang-analyzer-security.PutenvStackArray",
                to = "Clang Static Analyzer security.PutenvStackArray",
                offers_fixes = false
            };
            array[96] = new Alias() {
                from = "clang-analyzer-security.SetgidSetuidOrder",
                to = "Clang Static Analyzer security.SetgidSetuidOrder",
                offers_fixes = false
            };
            array[97] = new Alias() {
                from = "clang-analyzer-security.cert.env.InvalidPtr",
                to = "Clang Static Analyzer security.cert.env.InvalidPtr",
                offers_fixes = false
            };
            array[98] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.DeprecatedOrUnsafeBufferHandling",
                to = "Clang Static Analyzer security.insecureAPI.DeprecatedOrUnsafeBufferHandling",
                offers_fixes = false
            };
            array[99] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.UncheckedReturn",
                to = "Clang Static Analyzer security.insecureAPI.UncheckedReturn",
                offers_fixes = false
            };
            array[100] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.bcmp",
                to = "Clang Static Analyzer security.insecureAPI.bcmp",
                offers_fixes = false
            };
            array[101] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.bcopy",
                to = "Clang Static Analyzer security.insecureAPI.bcopy",
                offers_fixes = false
            };
            array[102] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.bzero",
                to = "Clang Static Analyzer security.insecureAPI.bzero",
                offers_fixes = false
            };
            array[103] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.getpw",
                to = "Clang Static Analyzer security.insecureAPI.getpw",
                offers_fixes = false
            };
            array[104] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.gets",
                to = "Clang Static Analyzer security.insecureAPI.gets",
                offers_fixes = false
            };
            array[105] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.mkstemp",
                to = "Clang Static Analyzer security.insecureAPI.mkstemp",
                offers_fixes = false
            };
            array[106] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.mktemp",
                to = "Clang Static Analyzer security.insecureAPI.mktemp",
                offers_fixes = false
            };
            array[107] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.rand",
                to = "Clang Static Analyzer security.insecureAPI.rand",
                offers_fixes = false
            };
            array[108] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.strcpy",
                to = "Clang Static Analyzer security.insecureAPI.strcpy",
                offers_fixes = false
            };
            array[109] = new Alias() {
                from = "clang-analyzer-security.insecureAPI.vfork",
                to = "Clang Static Analyzer security.insecureAPI.vfork",
                offers_fixes = false
            };
            array[110] = new Alias() {
                from = "clang-analyzer-unix.API",
                to = "Clang Static Analyzer unix.API",
                offers_fixes = false
            };
            array[111] = new Alias() {
                from = "clang-analyzer-unix.BlockInCriticalSection",
                to = "Clang Static Analyzer unix.BlockInCriticalSection",
                offers_fixes = false
            };
            array[112] = new Alias() {
                from = "clang-analyzer-unix.Errno",
                to = "Clang Static Analyzer unix.Errno",
                offers_fixes = false
            };
            array[113] = new Alias() {
                from = "clang-analyzer-unix.Malloc",
                to = "Clang Static Analyzer unix.Malloc",
                offers_fixes = false
            };
            array[114] = new Alias() {
                from = "clang-analyzer-unix.MallocSizeof",
                to = "Clang Static Analyzer unix.MallocSizeof",
                offers_fixes = false
            };
            array[115] = new Alias() {
                from = "clang-analyzer-unix.MismatchedDeallocator",
                to = "Clang Static Analyzer unix.MismatchedDeallocator",
                offers_fixes = false
            };
            array[116] = new Alias() {
                from = "clang-analyzer-unix.StdCLibraryFunctions",
                to = "Clang Static Analyzer unix.StdCLibraryFunctions",
                offers_fixes = false
            };
            array[117] = new Alias() {
                from = "clang-analyzer-unix.Stream",
                to = "Clang Static Analyzer unix.Stream",
                offers_fixes = false
            };
            array[118] = new Alias() {
                from = "clang-analyzer-unix.Vfork",
                to = "Clang Static Analyzer unix.Vfork",
                offers_fixes = false
            };
            array[119] = new Alias() {
                from = "clang-analyzer-unix.cstring.BadSizeArg",
                to = "Clang Static Analyzer unix.cstring.BadSizeArg",
                offers_fixes = false
            };
            array[120] = new Alias() {
                from = "clang-analyzer-unix.cstring.NullArg",
                to = "Clang Static Analyzer unix.cstring.NullArg",
                offers_fixes = false
            };
            array[121] = new Alias() {
                from = "clang-analyzer-webkit.NoUncountedMemberChecker",
                to = "Clang Static Analyzer webkit.NoUncountedMemberChecker",
                offers_fixes = false
            };
            array[122] = new Alias() {
                from = "clang-analyzer-webkit.RefCntblBaseVirtualDtor",
                to = "Clang Static Analyzer webkit.RefCntblBaseVirtualDtor",
                offers_fixes = false
            };
            // Index 123 closes the ninety-six entries with spaced targets. From index 124 on,
            // every to string again names a checker in the first table.
            array[123] = new Alias() {
                from = "clang-analyzer-webkit.UncountedLambdaCapturesChecker",
                to = "Clang Static Analyzer webkit.UncountedLambdaCapturesChecker",
                offers_fixes = false
            };
            // Indexes 124 to 134, eleven entries, share one from prefix, and each maps to a
            // checker with a different prefix. This one leads to checker index 248, which alias
            // 139 also targets, both false.
            array[124] = new Alias() {
                from = "cppcoreguidelines-avoid-c-arrays",
                to = "modernize-avoid-c-arrays",
                offers_fixes = false
            };
            array[125] = new Alias() {
                from = "cppcoreguidelines-avoid-magic-numbers",
                to = "readability-magic-numbers",
                offers_fixes = false
            };
            array[126] = new Alias() {
                from = "cppcoreguidelines-c-copy-assignment-signature",
                to = "misc-unconventional-assign-operator",
                offers_fixes = false
            };
            // This alias carries true, matching checker index 279, its target. Alias index 163
            // targets the same checker, so both aliases and the checker have to change together if
            // the flag changes.
            array[127] = new Alias() {
                from = "cppcoreguidelines-explicit-virtual-functions",
                to = "modernize-use-override",
                offers_fixes = true
            };
            array[128] = new Alias() {
                from = "cppcoreguidelines-macro-to-enum",
                to = "modernize-macro-to-enum",
                offers_fixes = true
            };
            array[129] = new Alias() {
                from = "cppcoreguidelines-narrowing-conversions",
                to = "bugprone-narrowing-conversions",
                offers_fixes = false
            };
            // Indexes 130, 131 and 132 map to checker indexes 315, 316 and 317 in that order, all
            // true. The from name at index 131 ends in "operations" where its target ends in
            // "constructor", so the two names differ in more than the prefix.
            array[130] = new Alias() {
                from = "cppcoreguidelines-noexcept-destructor",
                to = "performance-noexcept-destructor",
                offers_fixes = true
            };
            array[131] = new Alias() {
                from = "cppcoreguidelines-noexcept-move-operations",
                to = "performance-noexcept-move-constructor",
                offers_fixes = true
            };
            array[132] = new Alias() {
                from = "cppcoreguidelines-noexcept-swap",
                to = "performance-noexcept-swap",
                offers_fixes = true
            };
            array[133] = new Alias() {
                from = "cppcoreguidelines-non-private-member-variables-in-classes",
                to = "misc-non-private-member-variables-in-classes",
                offers_fixes = false
            };
            array[134] = new Alias() {
                from = "cppcoreguidelines-use-default-member-init",
                to = "modernize-use-default-member-init",
                offers_fixes = true
            };
            // Index 135 is the only alias with its from prefix. It shares its target, checker
            // index 190, with alias index 9, both false.
            array[135] = new Alias() {
                from = "fuchsia-header-anon-namespaces",
                to = "google-build-namespaces",
                offers_fixes = false
            };
            // Indexes 136 to 138 share a from prefix that also begins checker names 189 to 204.
            // None of these three from strings is itself a checker name, so each is found only
            // through this table.
            array[136] = new Alias() {
                from = "google-readability-braces-around-statements",
                to = "readability-braces-around-statements",
                offers_fixes = false
            };
            array[137] = new Alias() {
                from = "google-readability-function-size",
                to = "readability-function-size",
                offers_fixes = false
            };
            array[138] = new Alias() {
                from = "google-readability-namespace-comments",
                to = "llvm-namespace-comment",
                offers_fixes = false
            };
            // Indexes 139 to 164, twenty-six entries, share the from prefix of checkers 205 to
            // 209. This one shares its target, checker index 248, with alias index 124.
            array[139] = new Alias() {
                from = "hicpp-avoid-c-arrays",
                to = "modernize-avoid-c-arrays",
                offers_fixes = false
            };
            array[140] = new Alias() {
                from = "hicpp-avoid-goto",
                to = "cppcoreguidelines-avoid-goto",
                offers_fixes = false
            };
            array[141] = new Alias() {
                from = "hicpp-braces-around-statements",
                to = "readability-braces-around-statements",
                offers_fixes = false
            };
            array[142] = new Alias() {
                from = "hicpp-deprecated-headers",
                to = "modernize-deprecated-headers",
                offers_fixes = true
            };
            array[143] = new Alias() {
                from = "hicpp-explicit-conversions",
                to = "google-explicit-constructor",
                offers_fixes = true
            };
            array[144] = new Alias() {
                from = "hicpp-function-size",
                to = "readability-function-size",
                offers_fixes = false
            };
            array[145] = new Alias() {
                from = "hicpp-invalid-access-moved",
                to = "bugprone-use-after-move",
                offers_fixes = false
            };
            array[146] = new Alias() {
                from = "hicpp-member-init",
                to = "cppcoreguidelines-pro-type-member-init",
                offers_fixes = true
            };
            array[147] = new Alias() {
                from = "hicpp-move-const-arg",
                to = "performance-move-const-arg",
                offers_fixes = true
            };
            array[148] = new Alias() {
                from = "hicpp-named-parameter",
                to = "readability-named-parameter",
                offers_fixes = true
            };
            // This alias shares its target, checker index 232, with alias index 8, both false.
            array[149] = new Alias() {
                from = "hicpp-new-delete-operators",
                to = "misc-new-delete-overloads",
                offers_fixes = false
            };
            array[150] = new Alias() {
                from = "hicpp-no-array-decay",
                to = "cppcoreguidelines-pro-bounds-array-to-pointer-decay",
                offers_fixes = false
            };
            array[151] = new Alias() {
                from = "hicpp-no-malloc",
                to = "cppcoreguidelines-no-malloc",
                offers_fixes = false
            };
            // This alias leads to checker index 316, as alias 131 does, so that checker has two
            // source names, both true.
            array[152] = new Alias() {
                from = "hicpp-noexcept-move",
                to = "performance-noexcept-move-constructor",
                offers_fixes = true
            };
            array[153] = new Alias() {
                from = "hicpp-special-member-functions",
                to = "cppcoreguidelines-special-member-functions",
                offers_fixes = false
            };
            array[154] = new Alias() {
                from = "hicpp-static-assert",
                to = "misc-static-assert",
                offers_fixes = true
            };
            array[155] = new Alias() {
                from = "hicpp-undelegated-constructor",
                to = "bugprone-undelegated-constructor",
                offers_fixes = false
            };
            array[156] = new Alias() {
                from = "hicpp-uppercase-literal-suffix",
                to = "readability-uppercase-literal-suffix",
                offers_fixes = true
            };
            array[157] = new Alias() {
                from = "hicpp-use-auto",
                to = "modernize-use-auto",
                offers_fixes = true
            };
            array[158] = new Alias() {
                from = "hicpp-use-emplace",
                to = "modernize-use-emplace",
                offers_fixes = true
            };
            array[159] = new Alias() {
                from = "hicpp-use-equals-default",
                to = "modernize-use-equals-default",
                offers_fixes = true
            };
            array[160] = new Alias() {
                from = "hicpp-use-equals-delete",
                to = "modernize-use-equals-delete",
                offers_fixes = true
            };
            array[161] = new Alias() {
                from = "hicpp-use-noexcept",
                to = "modernize-use-noexcept",
                offers_fixes = true
            };
            array[162] = new Alias() {
                from = "hicpp-use-nullptr",
                to = "modernize-use-nullptr",
                offers_fixes = true
            };
            array[163] = new Alias() {
                from = "hicpp-use-override",
                to = "modernize-use-override",
                offers_fixes = true
            };
            // Index 164 closes the twenty-six aliases that began at index 139. It leads to checker
            // index 174 with false.
            array[164] = new Alias() {
                from = "hicpp-vararg",
                to = "cppcoreguidelines-pro-type-vararg",
                offers_fixes = false
            };
            // Indexes 165 and 166 share a from prefix with checkers 211 to 218, but neither from
            // string is a checker name. This one leads to checker index 340 with true.
            array[165] = new Alias() {
                from = "llvm-else-after-return",
                to = "readability-else-after-return",
                offers_fixes = true
            };
            // Index 166 is the last slot of the 167-entry array, so adding an alias after it needs
            // array[167] and a size of 168. It leads to checker index 357 with true.
            array[166] = new Alias() {
                from = "llvm-qualified-auto",
                to = "readability-qualified-auto",
                offers_fixes = true
            };
            // Returning the filled array makes it this Lazy's value, built once and shared by
            // every later reader, just as the checkers table is.
            return array;
        });
    }
}
