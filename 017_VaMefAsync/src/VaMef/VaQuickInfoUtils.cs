/*
 * Shared static helpers: lazily compiled regexes for word-like tokens and "label:" prefixes, word
 * lookup at a snapshot point, typed access to VaQIProperty entries in an IPropertyOwner's property
 * bag, a cached IDE version read from the host process, stack-based caller-name lookup, and
 * wrappers that run a delegate on the UI thread. GetWordAt builds on GetWordAtPosition, which
 * scans the containing line with EnumerateMatches. The UI-thread wrappers swallow cancellation,
 * log other failures through VaManagedService, and return default in those cases.
 */
namespace DradaVia.VisualAssist
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Utilities;
    using Interop;
    using VaWPFTheming;
    #endregion

    internal static class VaQuickInfoUtils
    {
        #region Constants

        private const string DebugMessagesUiThreadPrefix = "#QI ";

        #endregion

        #region Static Fields

        /// <summary>
        /// Matches a run that starts with a word character or '^' and continues with word
        /// characters; in "a.b_2 ^x" the matches are "a", "b_2" and "^x".
        /// </summary>
        private static readonly Lazy<Regex> lazyRegexValue = new Lazy<Regex>(() => new Regex("[\\w^\\d]\\w*", RegexOptions.Compiled));

        /// <summary>
        /// Matches a line that begins, after optional whitespace, with one word, a colon and a
        /// whitespace character, such as "  Note: text"; "a:b" does not match.
        /// </summary>
        private static readonly Lazy<Regex> lazyLabelRegexValue = new Lazy<Regex>(() => new Regex(@"^\s*\w+[:]\s", RegexOptions.Compiled));

        /// <summary>
        /// Read once on first use from the file version of the current process's main module, so it
        /// describes the hosting executable.
        /// </summary>
        private static readonly Lazy<Version> lazyVersionValue = new Lazy<Version>(() =>
        {
            var versionInfo = Process.GetCurrentProcess().MainModule.FileVersionInfo;
            return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
        });

        #endregion

        #region Properties

        // ReSharper disable once UnusedMember.Global
        public static Regex SymbolRegex => lazyRegexValue.Value;

        public static Regex LabelRegex => lazyLabelRegexValue.Value;

        // ReSharper disable once UnusedMember.Global
        public static Version IdeVersion => lazyVersionValue.Value;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Yields matches one at a time, so a caller that stops early, as GetWordAtPosition does,
        /// never scans the rest of the text.
        /// </summary>
        public static IEnumerable<Match> EnumerateMatches(string text)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            for (Match m = lazyRegexValue.Value.Match(text); m?.Success == true; m = m.NextMatch())
                yield return m;
        }

        // ReSharper disable once UnusedMember.Global
        public static MatchCollection GetSymbolMatches(string text)
        {
            return lazyRegexValue.Value.Matches(text);
        }

        /// <summary>
        /// Removing first makes the call replace any earlier value, and a null value simply clears
        /// the key.
        /// </summary>
        public static void SetQIProperty(this IPropertyOwner o, VaQIProperty tag, object value)
        {
            o.Properties.RemoveProperty(tag);
            if (value != null)
                o.Properties.AddProperty(tag, value);
        }

        public static string GetWordAt(SnapshotPoint point)
        {
            string match = GetWordAtPosition(point, out _, out _);
            return match;
        }

        /// <summary>
        /// Finds the match on the point's line that contains the point, with an inclusive end so a
        /// point just after a word still counts; returns the word, its absolute start and length,
        /// or null with -1 and -1 when nothing matches, the line is empty or reading fails.
        /// </summary>
        public static string GetWordAtPosition(SnapshotPoint point, out int startIndex, out int length)
        {
            try
            {
                var line = point.GetContainingLine();
                var text = line?.GetText();
                if (!string.IsNullOrEmpty(text))
                {
                    int posInLine = point.Position - line.Start.Position;
                    foreach (Match m in EnumerateMatches(text))
                    {
                        // For "int foo;" a point at line offset 3 lies at the end of "int" (index
                        // 0, length 3) and returns "int"; offset 4 returns "foo" with length 3.
                        if (posInLine >= m.Index && posInLine <= m.Index + m.Length)
                        {
                            startIndex = line.Start.Position + m.Index;
                            length = m.Length;
                            return m.Value;
                        }

                        // Matches arrive in order, so once one starts after the point no later one
                        // can contain it.
                        if (m.Index > posInLine)
                            break;
                    }
                }
            }
            catch
            {
                //If a snapshot changes while running, do nothing
            }
            startIndex = -1;
            length = -1;
            return null;
        }

        public static bool TryGetQIProperty<T>(this IPropertyOwner o, VaQIProperty tag, out T data)
        {
            return o.Properties.TryGetProperty(tag, out data);
        }

        /// <summary>
        /// Returns default(T), such as null or 0, when the key is missing.
        /// </summary>
        public static T GetQIProperty<T>(this IPropertyOwner o, VaQIProperty tag) =>
            o.TryGetQIProperty(tag, out T prop) ? prop : default;

        /// <summary>
        /// Inclusive at both ends of the major version; with the defaults every version passes, and
        /// (16, 16) accepts only major 16.
        /// </summary>
        public static bool IsVersionInRange(int minVerMajor = 0, int maxVerMajor = Int32.MaxValue) =>
            minVerMajor <= IdeVersion.Major && IdeVersion.Major <= maxVerMajor;

        /// <summary>
        /// When the declaring type's full name holds '&lt;' or '&gt;', returns the text between the
        /// first bracket and the next one, so "A.B+&lt;Run&gt;x" gives "Run"; otherwise returns the
        /// method's own name.
        /// </summary>
        public static string ExtractMethodName(MethodBase memberInfo)
        {
            string typeName = memberInfo.DeclaringType.FullName;
            if (typeName.Contains(">") || typeName.Contains("<"))
            {
                // just return the method name without extra qualifications
                var memberWithoutMethodName = typeName.Split('<', '>')[1];
                return memberWithoutMethodName;
            }

            return memberInfo.Name;
        }

        public static CancellationToken ValidateToken(this CancellationToken token)
        {
            return CancellationToken.None == token ? CancellationToken.None : token;
        }

        public static bool IsCancelled(this CancellationToken token)
        {
            if (!token.IsCancellationRequested)
                return false;

            return true;
        }

        /// <summary>
        /// Frame 1 is whoever read this property; NoInlining keeps the getter as its own frame so
        /// that skip count stays right, and any failure gives a fixed message instead of throwing.
        /// </summary>
        public static string CallerMethodName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                try
                {
                    var frame = new StackFrame(1, true);
                    return ExtractMethodName(frame.GetMethod());
                }
                catch
                {
                }
                return "Getting method name failed!";
            }
        }

        [Conditional("DEBUG_MESSAGES")]
        public static void LogDebugMessage(string text, params object[] args)
        {
        }

        [Conditional("DEBUG_MESSAGES")]
        public static void LogDebugNote(string message)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Conditional("DEBUG_MESSAGES")]
        public static void LogCallerName(string message)
        {
            try
            {
                var frame = new StackFrame(1, true);
                var method = ExtractMethodName(frame.GetMethod());
            }
            catch
            {
            }
        }

        public static bool IsUIThread => ThreadHelper.CheckAccess();

        public static bool IsWithinJoinableTask => ThreadHelper.JoinableTaskFactory.Context.IsWithinJoinableTask;

        [Conditional("DEBUG")]
        public static void AssertNotWithinJoinableTask(string message = "Not executing within JoinableTask!")
        {
        }
        [Conditional("DEBUG")]
        public static void AssertNotOnUIThread(string message = "Not executing on UI thread!")
        {
        }

        [Conditional("DEBUG")]
        public static void AssertOnUIThread(string message = "Executing on UI thread!")
        {
        }
        [Conditional("DEBUG")]
        public static void AssertVsVersion(int minVerMajor = 0, int maxVerMajor = Int32.MaxValue, string message = "Executing on unexpected VS version!")
        {
        }

        /// <summary>
        /// Switches to the main thread, then runs func only if the token is absent or not
        /// cancelled; cancellation or a logged failure returns default(TResult) instead of a
        /// result.
        /// </summary>
        public static async Task<TResult> RunOnUIThreadFuncAsync<TResult>(Func<TResult> func, CancellationToken? token = null)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The token is checked after the switch, so a cancellation requested while waiting
                // for the UI thread still skips the delegate.
                if (token == null || !token.Value.IsCancellationRequested)
                {
                    TResult result = func();
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                //Ignore
            }
            catch (AggregateException ae)
            {
                // Handle swallows the exception only when every inner exception is an
                // OperationCanceledException; otherwise it throws a new AggregateException with
                // the rest, which leaves this method.
                ae.Handle(ex => ex is OperationCanceledException);
            }
            catch (Exception e)
            {
                var message = "ERROR: VaMef Exception Caught in VaQIUtils.CallOnUIThreadAsync(Func<TResult>) :\n"
                              + e.Message
                              + "\nCallstack:\n"
                              + e.StackTrace
                              + "\n";
                // Logging happens only when VaManagedService.Get returns a service; the message
                // carries the exception's text and stack trace.
                VaManagedService.Get()?.WriteToLog(message);
            }
            return default;
        }

        /// <summary>
        /// Same flow as RunOnUIThreadFuncAsync for a delegate without a result.
        /// </summary>
        public static async Task RunOnUIThreadActionAsync(Action action, CancellationToken? token = null)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (token == null || !token.Value.IsCancellationRequested)
                {
                    action();
                }
            }
            catch (OperationCanceledException)
            {
                //Ignore
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex => ex is OperationCanceledException);
            }
            catch (Exception e)
            {
                var message = "ERROR: VaMef Exception Caught in VaQIUtils.CallOnUIThreadAsync(Action) :\n"
                              + e.Message
                              + "\nCallstack:\n"
                              + e.StackTrace
                              + "\n";
                VaManagedService.Get()?.WriteToLog(message);
            }
        }

        #endregion
    }
}
