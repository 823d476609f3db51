using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using vaIPCnet;
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC
{
    public static class MyExtensions
    {
        public static Boolean has_succeeded(this SuccessType s)
        {
            return (uint)s < 100;
        }
        public static Boolean has_failed(this SuccessType s)
        {
            return (uint)s >= 100;
        }
    }

    [DataContract]
    public class ParseData
    {
        [DataMember]
        public ParseFlags flags = 0;

        //map from filenames to new content
        [DataMember]
        public Dictionary<string, string> modified_files;

        [DataMember]
        public string checker_filter;

        [DataMember]
        public string warning_filter;

        [DataMember]
        public Dictionary<string, string> checker_options;

        [DataMember]
        public string project_dir;
    };

    [DataContract]
    [DebuggerDisplay("[{start}, {start + length})")]
    public class TrackingSpanData
    {
        [DataMember]
        public Int32 start;
        [DataMember]
        public Int32 length;
        [DataMember]
        public Int32 mode;

        public TrackingSpanData(Int32 start, Int32 length, Int32 mode)
        {
            this.start = start;
            this.length = length;
            this.mode = mode;
        }
    }

    [DataContract]
    public class ReplacementSketch
    {
        [DataMember]
        public TrackingSpanData pendingSpan;

        [DataMember]
        public string Text = string.Empty;
    }

    [DataContract]
    public class QuickFixActionSketch
    {
        [DataMember]
        public int Replacements_new__token;

        [DataMember]
        public string Message = string.Empty;

        [DataMember]
        public List<ReplacementSketch> Replacements = new List<ReplacementSketch>();

        [DataMember]
        public List<ReplacementSketch> Replacements_new = new List<ReplacementSketch>();
    }

    [DataContract]
    public class QuickFixSketch
    {
        [DataMember]
        public string CheckName;

        [DataMember]
        public string Tooltip;

        [DataMember]
        public List<QuickFixActionSketch> Actions;

        [DataMember]
        public TrackingSpanData pendingTriggerSpan;

        [DataMember]
        public Int32 TriggerLine;

        [DataMember]
        public Boolean Valid;

        [DataMember]
        public string Filename;

        public string TextBuffer;

        [DataMember]
        public UInt32 TextBuffer_id;

        [DataMember]
        public Guid guid;

        public ParseResultsSketch parent;

        public Boolean[] Valid_shared;

        public Object userdata;

        public QuickFixSketch()
        {
            CheckName = string.Empty;
            Tooltip = string.Empty;
            Actions = new List<QuickFixActionSketch>();
            TriggerLine = -1;
            Valid = true;
            Filename = string.Empty;
            TextBuffer = null;
            TextBuffer_id = 0;
            guid = Guid.NewGuid();
            parent = null;
            Valid_shared = null;
            userdata = null;
        }
    }

    [DataContract]
    public class ParseResultsInfo
    {
        [DataMember]
        public SuccessType success;

        [DataMember]
        public UInt32 parse_no;

        [DataMember]
        public Guid parse_guid;

        [DataMember]
        public DateTime start_time;

        [DataMember]
        public DateTime end_time;

        [DataMember]
        public string debug_params;

        [DataMember]
        public string debug_yaml;

        [DataMember]
        public string debug_stdout;

        [DataMember]
        public string debug_stderr;

        public ParseResultsInfo()
        {
            success = SuccessType.failed_uninitialized;
            parse_no = 0;
            parse_guid = Guid.Empty;
            start_time = DateTime.Now;
            end_time = DateTime.Now;
            debug_params = string.Empty;
            debug_yaml = string.Empty;
            debug_stdout = string.Empty;
            debug_stderr = string.Empty;
        }
    }

    [DataContract]
    public class ParseResultsSketch
    {
        [DataMember]
        public List<QuickFixSketch> Fixes;

        [DataMember]
        public readonly ParseResultsInfo info;

        [DataMember]
        public List<string> vsbuffers;

        [DataMember]
        public ParseData data;

        public ParseResultsSketch()
        {
            Fixes = new List<QuickFixSketch>();
            info = new ParseResultsInfo();
            vsbuffers = null;
            data = null;
        }
    };

    [DataContract]
    public class CompilationOptions
    {
        [DataMember]
        public string SystemIncludeDirs;

        [DataMember]
        public string UserIncludeDirs;

        [DataMember]
        public string SourceDirs;

        [DataMember]
        public string ForcedIncludes;

        [DataMember]
        public string Defines;

        [DataMember]
        public string Flags;

        [DataMember]
        public string ProjectDir;

        //
        // Summary:
        //     True: ignore compile errors; False: do not ignore compile errors.
        [DataMember]
        public Boolean SuppressErrors;

        //
        // Summary:
        //     True: analyze in most warnings; False: show no warnings.
        [DataMember]
        public Boolean EnableWarnings;

        //
        // Summary:
        //     True: do data flow analysis; False: do basic analysis only (such as sizeof errors,
        //     non-member walk errors and syntax errors).
        [DataMember]
        public Boolean EnableProfiling;

        //
        // Summary:
        //     True: it is a managed C++ project; False: it is a native C++ project.
        [DataMember]
        public Boolean IsManaged;

        //
        // Summary:
        //     True: compile X64; False: compile X32.
        [DataMember]
        public Boolean Is64Bit;

        //
        // Summary:
        //     True: use the C compiler to analyze files; False: use the C++ compiler to analyze
        //     files.
        [DataMember]
        public Boolean CompileAsC;

        //
        // Summary:
        //     Which standard version the C++ standard
        [DataMember]
        public Int32 CppStd;

        //
        // Summary:
        //     The value can be any of [<file>, <file*>filename, space separated lists of those,
        //     empty, doesn't exist].
        [DataMember]
        public String stdafx_h;

        //
        // Summary:
        //     True: enable UTF8 if no BOM and invalid utf8 codes were found; False: don't enable
        //     UTF8 if no BOM and invalid utf8 codes were found, raise utf8 warnings.
        [DataMember]
        public Boolean UTF8IfNoBom;

        //
        // Summary:
        //     True: extensionsless header indicates converting to c++ project; False: extensionsless
        //     header not indicates converting to c++ project.
        [DataMember]
        public Boolean ExtensionlessFileIsHeader;

        //
        // Summary:
        //     The string to fix when it is extensionless header, value "h" or "hpp".
        [DataMember]
        public String ExtHeader;

        //
        // Summary:
        //     True: choose default options to analyze. False: read specific options.
        [DataMember]
        public Boolean DefaultOptions;

        //
        // Summary:
        //     The platform toolset name, which is only for MS Visual Studio 2015 or later.
        [DataMember]
        public String PlatformToolset;

        //
        // Summary:
        //     Is the VisualStudio version that the project uses.
        [DataMember]
        public String VSVer;

        [DataMember]
        public UInt32? VSVer_year;

        [DataMember]
        public UInt32? VSVer_update;

        public CompilationOptions()
        {
            SystemIncludeDirs = string.Empty;
            UserIncludeDirs = string.Empty;
            SourceDirs = string.Empty;
            ForcedIncludes = string.Empty;
            Defines = string.Empty;
            Flags = string.Empty;
            ProjectDir = string.Empty;
            SuppressErrors = true;
            EnableWarnings = false;
            EnableProfiling = false;
            IsManaged = false;
            Is64Bit = false;
            CompileAsC = false;
            CppStd = 0;

            stdafx_h = string.Empty;
            UTF8IfNoBom = false;
            ExtensionlessFileIsHeader = false;
            ExtHeader = null;

            DefaultOptions = false;
            PlatformToolset = string.Empty;
            VSVer = string.Empty;
            
        }
    }
}
