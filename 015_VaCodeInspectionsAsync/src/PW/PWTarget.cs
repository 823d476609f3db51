using System;
using System.Diagnostics;
using System.Security.Cryptography;

using Microsoft.VisualStudio.Shell;

using EnvDTE;
using EnvDTE80;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The build target (active solution configuration + platform) and its folder segment.
    /// </summary>
    internal static class PWTarget
    {
        /// <summary>Parent directory of every target subfolder.</summary>
        public const string TargetsFolderName = "targets";

        /// <summary>
        /// Current target key ("configuration|platform"), "" when undeterminable. Must be
        /// called on the UI thread.
        /// </summary>
        public static string Current() {
            ThreadHelper.ThrowIfNotOnUIThread();

            try {
                var ac = VaPWClangPkg.DTE?.Solution?.SolutionBuild?.ActiveConfiguration;
                if (ac is null) return string.Empty;

                var name = ac.Name ?? string.Empty;
                var platform = ac is SolutionConfiguration2 ac2 ? ac2.PlatformName : null;
                if (string.IsNullOrEmpty(platform)) {
                    Trace.WriteLine("VA: PWTarget - no PlatformName on the active solution configuration; the target degrades to its configuration name and platform switches go unnoticed.");
                    return name;
                } // the configuration name alone may be shared between platforms

                return name + "|" + platform;
            } catch (Exception ex) { Trace.WriteLine($"VA: PWTarget.Current failed: {ex.Message}"); return string.Empty; } // "" on any failure
        } // method Current

        /// <summary>
        /// The target's folder NAME (<c>&lt;name&gt;_&lt;hash[..8]&gt;</c>) without any parent
        /// directory - null for a blank key.
        /// </summary>
        public static string FolderName(string target) => string.IsNullOrWhiteSpace(target) ? null : PWSettingsStore.MakeValidFileName(target) + "_" + PWSettingsStore.ComputeHalfSha256Hex(target.ToLowerInvariant()).Substring(0, 8);

        /// <summary>
        /// Target subfolder path (<c>targets\&lt;name&gt;_&lt;hash[..8]&gt;</c>), or null for a blank
        /// key or a target equal to <paramref name="originTarget"/>.
        /// </summary>
        public static string SubDir(string target, string originTarget) => string.IsNullOrWhiteSpace(target) || IsSame(target, originTarget) ? null : System.IO.Path.Combine(TargetsFolderName, FolderName(target) ?? "");

        /// <summary>The case-insensitive, null-safe target-key comparison.</summary>
        public static bool IsSame(string a, string b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        /// <summary><paramref name="target" /> for display; a blank key displays as "(no configuration)".</summary>
        public static string Display(string target) => string.IsNullOrEmpty(target) ? "(no configuration)" : target;
    } // class PWTarget
} // namespace TelvoVan.VaCodeInspections.PW
