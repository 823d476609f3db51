/*
 * Declares the contracts for parsing a file and for reading a project item's compilation options.
 * It also declares the bit flags that steer a parse and the codes that report its outcome.
 */
using System;

namespace TelvoVan.VaCodeInspections.IPC
{
	public interface IFileParser : IDisposable
	{
		void Enable(bool enabled);

		ParseResultsSketch Parse(ParseData data);

		string filePath { get; }
	}

	public interface IProjectItemInspector : IDisposable
	{
		CompilationOptions GetCompilationOptions(object projectObject, object projectItemObject, string configurationName, bool allowRelativePathSystemIncludes);

		CompilationOptions GetDefaultCompilationOptions(string filePath, string projectPath);

		event EventHandler<EventArgs> SomethingChanged;
	}

	[Flags]
	public enum ParseFlags : uint
	{
		None = 0,
		OnlyMainFile = 1,
		IsHeaderFile = 2,
		ExcludeSystemDirectories = 4,
		AutoDetectUTF8 = 8,
		MacroResolver_v1 = 128,
		/// <summary>
		/// Aliases reuse the bits of the named flags, so NO_HEADERS | IS_HEADER equals 3, the same
		/// as OnlyMainFile | IsHeaderFile.
		/// </summary>
		NO_HEADERS = OnlyMainFile,
		IS_HEADER = IsHeaderFile, FileIsHeader = IsHeaderFile,
		NO_SYSDIRS = ExcludeSystemDirectories, DETECT_UTF8 = AutoDetectUTF8,
		CompileCommand = 16, AnyCompileCommand = 32, expand_macro = MacroResolver_v1
	}

	[Flags]
	public enum SuccessType : uint
	{
		/// <summary>
		/// Codes from 100 upward are failures and lower ones are successes. These are plain
		/// numbers, not separate bits, so combining them with | produces other codes; for example,
		/// 101 | 2 gives 103.
		/// </summary>
		success = 0,
		success_empty = 1,
		success_skipped = 2,
		failed = 100,
		failed_utf8_settings_mismatch = 101,
		failed_uninitialized = 102,
		failed_no_output = 103,
		failed_preprocessor_only = 104,
		Success = success, Failure = failed,
		ProbablyANSINotUTF8_Error = failed_utf8_settings_mismatch,
		PreprocessorOnly_Error = failed_preprocessor_only
	}
}
