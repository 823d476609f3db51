/*
 * Wraps Visual Studio's DTE automation object so its version can be read and commands run from any
 * thread by routing each call through ThreadHelper.InvokeOnUIThread. The DTE is looked up lazily
 * from the global service provider. It is held strongly per instance and shared across instances
 * through a static weak reference. The parsed major version is cached statically once found.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Threading;

namespace VaWPFTheming.ThreadSafe
{
    public class ThreadSafeDTE
    {
        /// <summary>
        /// Zero means not yet known. It is set only after a successful parse.
        /// </summary>
        private static int m_build_version;
        private static WeakReference m_weak_dte;
        private DTE m_strong_dte;
        /// <summary>
        /// Lookup order is the instance field, then a live weak reference, then the global service.
        /// A null service result is not cached, so the next access queries again.
        /// </summary>
        private DTE UnsafeDTE // Get when needed
        {
            get
            {
                if (m_strong_dte != null)
                    return m_strong_dte;

                if (m_weak_dte != null && m_weak_dte.IsAlive)
                    return m_strong_dte = m_weak_dte.Target as DTE;

                m_strong_dte = Package.GetGlobalService(typeof(SDTE)) as DTE;

                if (m_weak_dte != null)
                    m_weak_dte.Target = m_strong_dte;
                else
                    m_weak_dte = new WeakReference(m_strong_dte);

                return m_strong_dte;
            }
        }

        /// <summary>
        /// rslt keeps valueOnError only if the lambda never runs; if it runs while the DTE is null,
        /// the result is null.
        /// </summary>
        public string GetVersionString(string valueOnError = null)
        {
            var rslt = valueOnError;

            ThreadHelper.InvokeOnUIThread(() =>
            {
                rslt = UnsafeDTE?.Version;
            });

            return rslt;
        }

        /// <summary>
        /// Example: "16.0" splits into "16" and "0", giving 16, which is cached. A parsed major
        /// version of 0 is returned but not cached.
        /// </summary>
        public int GetBuildVersion(int valueOnError = -1)
        {
            if (m_build_version != 0)
                return m_build_version;

            try
            {
                var vers = GetVersionString();

                var vers_lst = String.IsNullOrEmpty(vers) ? null : vers.Split('.');

                // Split always returns at least one element, so index 0 exists.
                if (vers_lst != null && int.TryParse(vers_lst[0], out int majorVersion))
                {
                    Interlocked.Exchange(ref m_build_version, majorVersion);
                    return m_build_version;
                }
            }
            catch (Exception)
            { /* Fall throughs */ }

            return valueOnError;
        }

        public bool ExecuteCommand(string commandName, string commandArgs = "")
        {
            // Returns false when the DTE is unavailable, when the command throws, or when
            // marshaling fails and yields default(bool).
            return ThreadHelper.InvokeOnUIThread(() =>
            {
                try
                {
                    var dte = UnsafeDTE;

                    if (dte != null)
                    {
                        dte.ExecuteCommand(commandName, commandArgs);
                        return true;
                    }
                }
                catch { }

                return false;
            });
        }

    }
}
