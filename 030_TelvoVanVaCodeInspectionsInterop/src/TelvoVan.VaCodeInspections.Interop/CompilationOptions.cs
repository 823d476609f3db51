/*
 * Holds per-file compilation settings as plain public fields; the constructor gives every string
 * field an empty value instead of null and turns off every flag except SuppressErrors.
 */
namespace TelvoVan.VaCodeInspections.Interop
{
    public class CompilationOptions
    {
        public string SystemIncludeDirs;
        public string UserIncludeDirs;
        public string ForcedIncludes;
        public string Defines;
        public string Flags;
        public bool SuppressErrors;
        public bool EnableWarnings;
        public bool EnableProfiling;
        public bool IsManaged;
        public bool Is64Bit;
        public bool CompileAsC;
        public int CppStd;

        /// <summary>
        /// Defaults are empty include, forced-include, define and flag strings, SuppressErrors on,
        /// the other switches off, and CppStd zero.
        /// </summary>
        public CompilationOptions()
        {
            SystemIncludeDirs = string.Empty;
            UserIncludeDirs = string.Empty;
            ForcedIncludes = string.Empty;
            Defines = string.Empty;
            Flags = string.Empty;
            SuppressErrors = true;
            EnableWarnings = false;
            EnableProfiling = false;
            IsManaged = false;
            Is64Bit = false;
            CompileAsC = false;
            CppStd = 0;
        }
    }
}
