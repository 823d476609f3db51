// Stand-in for the native C++/CLI half of VaManagedService (VAX64.Interop), which calls into the Visual Assist core
// (VA_X.dll). Neither is in the tree. Without the core every query gives the neutral answer its callers already
// handle: nothing to colour, no suggestions, no directory, nothing shown. The package service is not taken.
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    public partial class VaManagedService
    {
        private void Init() { _servicesInitialized.Set(); }

        private void ReleaseResources() { }

        unsafe public static bool MarshalString(string src, std.r* dst, int codePage) { return false; }

        public bool DelayFileOpenLineAndChar(string file, int line, int charPos, string symbol, bool preview) { return false; }

        public void WriteToLog(string text) { if (mLoggingEnabled) Trace.WriteLine(text); }

        public void WriteToTestLog(string text) { if (mAstEnabled) Trace.WriteLine(text); }

        public uint GetDwordState(string name) { return 0; }

        public bool GetBoolSetting(string name) { return mSettings.GetBoolSetting(name, false); }

        public int ShouldColor(string filePath) { return 0; }

        public int GetSymbolColor(IVsTextBuffer buffer, string lineText, int position, int options, int context) { return 0; }

        public bool ColourBuildOutputLine(string line, ref int start, ref int end, ref bool colour) { return false; }

        public bool ShouldAttemptQuickInfoAugmentation() { return false; }

        public void HasVSNetQuickInfo(bool has) { }

        public void HasVSNetParamInfo(bool has) { }

        public string GetCommentFromPos(int pos, int methodIsDef, ref int commentLen) { return ""; }

        public string GetDefFromPos(int pos, ref string macroText) { return ""; }

        public string GetExtraDefInfoFromPos(int pos) { return ""; }

        public string[] GetSpellingSuggestions(string word) { return new string[0]; }

        public void AddWordToDictionary(string word) { }

        public void IgnoreMisspelledWord(string word) { }

        public bool ShowVACompletionSet(IntPtr completionSet) { return false; }

        public void VsCompletionChanged(VsDisplayedChangedArgs args) { }

        public void OnSetAggregateFocus(int viewId) { }

        public void OnKillAggregateFocus(int viewId) { }

        public void OnCaretVisible(int viewId, bool hidden) { }

        public void OnWorkspacePropertyChanged(int state) { }

        public void AyncWorkspaceCollectionComplete(int requestId, string workspaceFileOrPath, string projects) { }

        public bool IsFolderBasedSolution() { return false; }

        public bool SetVaManagedPackageService(long packageUnknown) { return false; }

        public string[] GetBestFileMatch(string file) { return null; }

        public bool ShouldFileBeAttachedToForBasicServices(string fileOrContentType) { return false; }

        public string GetCustomContentTypes() { return ""; }

        public (Guid, int)? GetVaIconMoniker(int iconIndex) { return null; }

        public string GetVADir(VADirType type) { return null; }

        public string GetDbDir() { return null; }

        public int ShouldDisplayNavBar(string filePath) { return 0; }

        public Tuple<bool, string> StartOptimizeCodeRequest(string code, string prompt) { return null; }

        public Tuple<int, string, string, int> GetOptimizeCodeRequestState() { return null; }

        public bool ShowVaAgentWindowWithPrompt(string prompt, bool activate) { return false; }

        public bool SetAgentAskMode(bool askMode) { return false; }

        public void UpdateInspectionEnabledSetting(bool enabled) { }

        public void AddInclude(string file) { }
    }

    public partial class RefactoringMenuItemCollection
    {
        private void ReleaseResources() { }
    }
}

namespace std
{
    // std::string of the native half (placeholder like the decompiler's [NativeCppClass] types).
    [StructLayout(LayoutKind.Sequential, Size = 0x00000020)]
    [NativeCppClass]
    public struct r
    {
        private long _data;
    }
}

// Service type of the native VA package, queried only to make VS load the core (VaManagedComLib typelib; the
// 64-bit build names it VaManagedComLib64).
namespace VaManagedComLib
{
    public interface SVaGlobalService { }
}

namespace VaManagedComLib64
{
    public interface SVaGlobalService { }
}
