/*
 * Offers casts that return a fallback instead of throwing on a type mismatch, and a wrapper that
 * passes text to an attached debugger through the Win32 OutputDebugStringW call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DradaVia.VisualAssist.MEF
{
    public class Utils
    {
        public static TObj TryCast<TObj>(Object obj) where TObj : class
        {
            // Because of the class constraint the fallback is null, so a failed cast yields null.
            return TryCast<TObj>(obj, default(TObj));
        }

        //-------------------------------------------------------------
        public static TObj TryCast<TObj>(Object obj, TObj defaultValue)
        {
            try
            {
                // Only InvalidCastException is caught here; any other exception propagates to the
                // caller.
                return (TObj)obj;
            }
            catch (InvalidCastException)
            {
            }
            return defaultValue;
        }

        //-------------------------------------------------------------
        private class NativeMethods
        {
            /// <summary>
            /// CharSet.Unicode marshals the managed string as UTF-16, matching the wide-character
            /// entry point.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "OutputDebugStringW", CharSet = CharSet.Unicode)]
            internal static extern void OutputDebugStringW(string lpOutputString);
        };
        //-------------------------------------------------------------
        public static void OutputDebugStringW(string message)
        {
            NativeMethods.OutputDebugStringW(message);
        }

    }
}
