/*
 * Records an assembly's file name (no directory, no extension) together with its last write time,
 * truncated to whole seconds. It converts to and from the text "Name;time". Stamps are built from
 * a live type or object, or parsed back from text. IsUpToDate finds the named plugin file and
 * compares its current write time with the stored one, so a changed or missing file reads as
 * stale.
 */
using System;
using System.IO;
using System.Reflection;

namespace DradaVia.SourceLinks
{
    internal class AssemblyStamp
    {
        DateTime timestamp;
        string assemblyName;

        public DateTime GetTimestamp() { return timestamp; }
        void SetTimestamp(DateTime value) { timestamp = value; }
        public string GetAssemblyName() { return assemblyName; }
        void SetAssemblyName(string value) { assemblyName = value; }

        /// <summary>
        /// Directory and last extension are stripped from the first argument, so a parsed name goes
        /// through the same reduction as an assembly path.
        /// </summary>
        AssemblyStamp(string pluginAssyFile, DateTime lastwrite)
        {
            SetTimestamp(TruncateToSeconds(lastwrite));
            SetAssemblyName(Path.GetFileNameWithoutExtension(pluginAssyFile));
        }

        AssemblyStamp(Assembly assy)
        {
            SetAssemblyName(Path.GetFileNameWithoutExtension(assy.Location));
            SetTimestamp(TruncateToSeconds(File.GetLastWriteTime(assy.Location)));
        }

        /// <summary>
        /// Sub-second ticks are dropped so a stamp survives the seconds-only "s" text format:
        /// 12:34:56.789 becomes 12:34:56. The Kind of the input is not carried over.
        /// </summary>
        static DateTime TruncateToSeconds(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        public static AssemblyStamp FromType(Type t)
        {
            if (null != t)
                return new AssemblyStamp(t.Assembly);
            return null;
        }

        public static AssemblyStamp FromObject(object obj)
        {
            return FromType(obj?.GetType());
        }

        public static AssemblyStamp Parse(string str)
        {
            AssemblyStamp stamp;
            return TryParse(str, out stamp) ? stamp : null;
        }

        /// <summary>
        /// Exactly one ';' is accepted: "Name;time" splits into two parts, while a missing or extra
        /// separator returns false. Any exception is logged and also yields false.
        /// </summary>
        public static bool TryParse(string str, out AssemblyStamp obj)
        {
            obj = null;
            bool ok;
            try
            {
                if (string.IsNullOrEmpty(str))
                    return ok = false;
                var parts = str.Split(';');
                DateTime dt;
                if (parts.Length == 2 && DateTime.TryParse(parts[1], out dt))
                {
                    obj = new AssemblyStamp(parts[0], dt);
                    return ok = true;
                }
            }
            catch (Exception e) { SourceLinkUtil.LogException(e, true); }
            return false;
        }

        /// <summary>
        /// Both sides are truncated to seconds, and DateTime.Equals compares ticks only. A file
        /// that can't be found, or any exception during the lookup, counts as not up to date.
        /// </summary>
        public bool IsUpToDate()
        {
            try
            {
                var path = PluginName2.FindPluginFile(GetAssemblyName());
                if (string.IsNullOrEmpty(path) ||
                    !File.Exists(path))
                {
                    return false;
                }
                var dt = TruncateToSeconds(File.GetLastWriteTime(path));
                if (!dt.Equals(GetTimestamp()))
                    return false;
                return true;
            }
            catch (Exception e) { SourceLinkUtil.LogException(e, true); }
            return false;
        }

        /// <summary>
        /// Writes the same "Name;time" shape that TryParse reads, using the sortable "s" format.
        /// With AST enabled and a solution override, DateTime.MinValue is written instead of the
        /// stored time.
        /// </summary>
        public override string ToString()
        {
            if (SourceLinkManager.IsAstEnabled() && SolutionIdentity.HasOverride)
                return GetAssemblyName() + ";" + DateTime.MinValue.ToString("s");
            return GetAssemblyName() + ";" + GetTimestamp().ToString("s");
        }
    }
}
