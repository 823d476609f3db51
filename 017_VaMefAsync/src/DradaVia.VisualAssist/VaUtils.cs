/*
 * Static helpers shared by the extension. The IDE version is read once from the host process's
 * main module. Registry access goes to a per-user key whose name ends with the IDE major version.
 * IsInlineCompletionSupported decides once, from the version, the registry or a default, and
 * caches the answer for the process. Logging goes through VaManagedService with caller file,
 * member and line. Generic index and conversion helpers are included, as is a case-insensitive
 * check of editor content types against fixed, shader, custom and TypeScript rules.
 */
using Microsoft.VisualStudio.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DradaVia.VisualAssist.Classification;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    internal static partial class VaUtils
    {
        /// <summary>
        /// Tri-state cache: null until IsInlineCompletionSupported first decides, then fixed for
        /// the process.
        /// </summary>
        private static bool? g_supportCompletionNodes = null;
        /// <summary>
        /// Computed once, on first access, from the file version of the current process's main
        /// module.
        /// </summary>
        private static readonly Lazy<Version> _ideVersion = new Lazy<Version>(() =>
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                var version = currentProcess.MainModule.FileVersionInfo;
                return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
            }
        });

        public static Version IdeVersion => _ideVersion.Value;

        /// <summary>
        /// Returns true only when the key exists and doWork is non-null and completes. A missing
        /// key returns false without logging, while exceptions are logged and also return false.
        /// The single-argument OpenSubKey opens the key read-only, and using closes it.
        /// </summary>
        public static bool WithVaRegistryKey(Action<RegistryKey> doWork)
        {
            try
            {
                // The key name ends with the IDE major version; for example, major 17 gives
                // "VaNet17".
                var regKeyPath = $@"Software\TelvoVan\Visual Assist X\VaNet{IdeVersion.Major}";
                using (var regKey = Registry.CurrentUser.OpenSubKey(regKeyPath))
                {
                    if (regKey != null && doWork != null)
                    {
                        doWork(regKey);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                VaCompletionUtils.MsgWriteLine("#VCS ERROR, Func: " + GetCallerName() + " Exception: " + ex.Message);
                LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Checks in order: the cached value, versions below 17 (always false), the registry flag,
        /// and finally returnDefaultValue. Whatever is decided is cached, so the first caller's
        /// default also fixes the answer for later callers.
        /// </summary>
        public static bool IsInlineCompletionSupported(bool returnDefaultValue = true)
        {
            if (g_supportCompletionNodes != null)
            {
                return g_supportCompletionNodes.Value;
            }

            // If reading IdeVersion throws, the version check is skipped and the registry decides.
            try
            {
                if (VaUtils.IdeVersion.Major < 17)
                {
                    g_supportCompletionNodes = false;
                    return g_supportCompletionNodes.Value;
                }
            }
            catch
            {
            }

            // Check to see if completion options are written into registry
            if (g_supportCompletionNodes == null)
            {
                WithVaRegistryKey(regKey =>
                {
                    // Only a binary value counts; a value of any other registry type is treated as
                    // absent. A nonzero first byte means supported.
                    var isCompletionSupported = regKey.GetValue("SupportInlineCompletion") as byte[];
                    if (isCompletionSupported != null && isCompletionSupported.Length > 0)
                    {
                        g_supportCompletionNodes = (isCompletionSupported[0] != 0);
                    }
                });
            }

            if (g_supportCompletionNodes == null)
            {
                g_supportCompletionNodes = returnDefaultValue;
            }

            return g_supportCompletionNodes.Value;
        }

        #region Log exceptions

        public static void LogException(Exception ex)
        {
            WriteLog(@"Error: Exception caught in:", ex.Message);
        }

        /// <summary>
        /// The compiler fills memberName with the calling member; called from WithVaRegistryKey's
        /// catch block, it returns "WithVaRegistryKey".
        /// </summary>
        public static string GetCallerName([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            return memberName;
        }

        /// <summary>
        /// The caller attributes are filled at the call site, so an entry looks like
        /// "message[File.cs:42] Member - text". Because LogException calls this method, its entries
        /// show LogException's location. Nothing is written when VaManagedService is unavailable,
        /// and every exception is swallowed.
        /// </summary>
        public static void WriteLog(string message, string pTxt,
            [CallerFilePath]string filePath = "",
            [CallerMemberName]string memberName = "",
            [CallerLineNumber]int lineNumber = 0)
        {
            try
            {
                VaManagedService vaManaged;
                if (VaManagedService.TryGet(out vaManaged))
                {
                    vaManaged.WriteToLog($@"{message}[{Path.GetFileName(filePath)}:{lineNumber}] {memberName} - {pTxt}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the zero-based position of the first match, or -1 for no match or an empty
        /// sequence, and stops enumerating at the first match.
        /// </summary>
        public static int FindIndex<T>(IEnumerable<T> source, Func<T, bool> predicate)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (predicate == null)
                throw new ArgumentNullException("predicate");

            var index = 0;
            foreach (var element in source)
            {
                if (predicate(element))
                    return index;

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Null input returns false. An input that is already a T is cast directly. An enum is
        /// converted through Int64 first, so an enum value of 3 asked for as int gives 3. Anything
        /// else goes through Convert.ChangeType, and a failure returns default(T) and false.
        /// </summary>
        public static bool TryConvert<T>(object input, out T result)
        {
            if (input == null)
            {
                result = default(T);
                return false;
            }

            if (input is T)
            {
                T retValue = (T)input;
                result = retValue;
                return true;
            }

            try
            {
                T tValue;

                if (input != null && input.GetType().IsEnum)
                {
                    var rawRetValue = Convert.ChangeType(Convert.ToInt64(input), typeof(T));
                    if (rawRetValue is T)
                    {
                        T retValue = (T)rawRetValue;
                        result = retValue;
                        return true;
                    }
                }


                var convertedValue = Convert.ChangeType(input, typeof(T));
                if (convertedValue is T)
                {
                    tValue = (T)convertedValue;
                    result = tValue;
                    return true;
                }
            }
            catch
            {
            }

            result = default(T);
            return false;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The comparison is case-insensitive because the name is lowercased first. Names in the
        /// fixed list always match, "hlsl" defers to ShaderContentTypeAssigner, and the
        /// user-configured custom types are checked next; "typescript" needs IDE version 15 or
        /// later and the AST feature enabled.
        /// </summary>
        internal static bool IsSupportedContentType(IContentType contentType)
        {
            var cType = contentType.TypeName;
            cType = cType.ToLower();
            switch (cType)
            {
                case "c/c++":
                case "basic":
                case "htmlx":
                case "csharp":
                case "avrgcc":
                case "html":
                case "xaml":
                case "xml":
                case "css":
                case "gcc":
                case "jscript":
                case "javascript":
                case "plaintext":
                case "unrealscript":
                case "vbscript":
                case "razor.c#":
                case "razor.vb":
                case "code++.markdown":
                    return true;
                default:
                    if ("hlsl".Equals(cType))
                    {
                        // Verify we support HLSL. There are multiple packages with
                        // it including VFX Graph and Hybrid shading. VFX Graph "hlsl" 
                        // does not cooperate with our scanner which leads to crashes
                        ShaderContentTypeAssigner.IsShaderSupportActive();
                        return ShaderContentTypeAssigner.IsShaderSupportEnabled;
                    }

                    // Comparing with true treats a null array, which occurs when loading the
                    // custom list failed, as unsupported.
                    if (CustomContentTypes?.Contains(cType) == true)
                    {
                        return true;
                    }

                    // Add support for TypeScript which requires additional features
                    if ("typescript".Equals(cType) &&
                        (VaManagedService.Get().Settings.IdeVersion >= 15) &&
                        VaManagedService.Get().IsAstEnabled())
                    {
                        return true;
                    }

                    return false;
            }
        }

        /// <summary>
        /// Loaded once as a lowercased, semicolon-separated list; for example, "Foo;bar" becomes
        /// ["foo", "bar"]. On an exception, null is returned without caching, so the next access
        /// tries again.
        /// </summary>
        private static string[] CustomContentTypes
        {
            get
            {
                if (customContentTypes == null)
                {
                    try
                    {
                        customContentTypes = VaManagedService.Get().GetCustomContentTypes().ToLower().Split(';');
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                return customContentTypes;
            }
        }

        private static string[] customContentTypes = null;

        #endregion
    }
}
