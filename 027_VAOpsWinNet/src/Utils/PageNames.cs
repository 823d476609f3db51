/*
 * Keeps a fixed catalogue of options-page titles and converts between a title, its position in a
 * display order and the class tagged with it. Classes carry PageClassAttribute to name their page,
 * and GetForType reads that tag back. ToPageIndex and FromPageIndex map titles to and from
 * positions in _orderedPages, and anything unknown or out of range snaps to position 0. ValidNames
 * is filled once, through Props.GetValuesForType, from the const strings declared in PageNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VAOpsWinNet
{

    /// <summary>
    /// Kind of link a tagged class has to its page; every nested class of Props is tagged
    /// Constants.
    /// </summary>
    public enum PageClassKind
    {
        Window,
        Page,
        Command,
        Constants,
        GUI
    }

    /// <summary>
    /// Inherited = false means a subclass does not take its base class's page. AllowMultiple is
    /// left at its default, so a class carries at most one tag, and FirstOrDefault returns that tag
    /// or null for an untagged class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PageClassAttribute : Attribute
    {
        public string PageName { get; }
        public PageClassKind RelationKind { get; }

        public PageClassAttribute(string pageName, PageClassKind relationKind)
        {
            PageName = pageName;
            RelationKind = relationKind;
        }

        public static PageClassAttribute GetFromType(Type type)
        {
            return Utils.GetCachedAttributes<PageClassAttribute>(type).FirstOrDefault();
        }

        public static PageClassAttribute GetFromType<T>()
        {
            return GetFromType(typeof(T));
        }
    }

    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static class PageNames
    {
        public const string Editor = "Editor";
        public const string Coloring = "Coloring";
        public const string Underlining = "Underlining";
        public const string Highlighting = "Highlighting";
        public const string FloatingElements = "Floating Elements";
        public const string SmartSelect = "Smart Select";
        public const string Display = "Display";
        public const string Mouse = "Mouse";
        public const string Navigation = "Navigation";
        public const string Goto = "Goto";
        public const string SourceLinks = "Source Links";
        public const string VAHashtags = "VA Hashtags";
        public const string Suggestions = "Suggestions";
        public const string EnhancedListboxes = "Enhanced Listboxes";
        public const string Projects = "Projects";
        public const string ProjectsAndFiles = "Projects and Files";
        public const string CppDirectories = "C/C++ Directories";
        public const string CodeGeneration = "Code Generation";
        public const string CodeInspection = "Code Inspection";
        public const string VAIntelligence= "VA Intelligence";
        public const string DebugAssistance= "Debug Assistance";
        public const string GamesAndGPUs= "Games & GPUs";
        public const string Advanced = "Advanced";
        public const string Performance = "Performance";
        public const string LoggingAndRecovery = "Logging and Recovery";
        public const string Startup= "Startup";
        public const string SystemInfo= "System Info";
        /// <summary>
        /// Only const fields are collected, so this property is not in its own set. It holds all 27
        /// titles, including Navigation, Projects and Advanced, which have no slot in
        /// _orderedPages, so Contains can be true for a name whose ToPageIndex falls back to 0.
        /// </summary>
        public static HashSet<string> ValidNames { get; } = new HashSet<string>(Props.GetValuesForType(typeof(PageNames)));
        public static bool Contains(string pageName)
        {
            return ValidNames.Contains(pageName);
        }

        public static string GetForType(Type type)
        {
            // An untagged type gives null instead of throwing; for example, typeof(Props.Hashtags)
            // gives "VA Hashtags".
            return PageClassAttribute.GetFromType(type)?.PageName;
        }

        /// <summary>
        /// Position in this array is the page index. There are 24 entries, and index 0 (Coloring)
        /// is the fallback for every unknown name or bad index, so inserting or reordering entries
        /// shifts the indexes callers get.
        /// </summary>
        private static readonly string[] _orderedPages = 
        {
            Coloring,
            Highlighting,
            Underlining,
            Display,
            Editor,
            SmartSelect,
            EnhancedListboxes,
            Suggestions,
            Goto,
            CodeGeneration,
            CodeInspection,
            VAIntelligence,

            FloatingElements,
            Mouse,
            SourceLinks,
            VAHashtags,
            ProjectsAndFiles,
            GamesAndGPUs,
            DebugAssistance,
            CppDirectories,
            Performance,
            Startup,
            SystemInfo,
            LoggingAndRecovery,
        };




        private static int FixIndex(int index)
        {
            // Example: with 24 entries, -1 and 24 both become 0, while 23 stays 23
            // (LoggingAndRecovery).
            if (index < 0 || index >= _orderedPages.Length)
            {
                index = 0;
            }

            return index;

        }

        public static string FromPageIndex(int index)
        {
            index = FixIndex(index);
            return _orderedPages[index];

        }

        public static void NormalizePageName(ref string name)
        {
            // A null name stays null, matches no case below and comes back as null.
            name = name?.Trim();
            // Maps three alternate labels onto current constants, e.g. " Game Development " is
            // trimmed and becomes "Games & GPUs". Matching after the trim is exact and
            // case-sensitive.
            switch (name)
            {
                case "Coloring and Attributes":
                    name = Coloring;
                    break;
                case "Floating Buttons and Icons":
                    name = FloatingElements;
                    break;
                case "Game Development":
                    name = GamesAndGPUs;
                    break;
            }
        }

        public static int ToPageIndex(string name)
        {
            NormalizePageName(ref name);
            // Array.IndexOf returns -1 when nothing matches, and FixIndex turns that into 0. So
            // "Game Development" gives 17, while "Navigation" or null give 0, the same index as
            // "Coloring".
            return FixIndex(Array.IndexOf(_orderedPages, name));
        }
    }
}
