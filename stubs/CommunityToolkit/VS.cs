// Stand-in for the VS entry points of Community.VisualStudio.Toolkit (package not served here) that VaMef's Find
// References window uses: the IDE version and the environment colour (theme) change event.
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Community.VisualStudio.Toolkit
{
    public static class VS
    {
        public static Shell Shell { get; } = new Shell();
        public static Events Events { get; } = new Events();
    }

    public class Shell
    {
        // Version of the running IDE (devenv's file version).
        public Task<Version> GetVsVersionAsync()
        {
            FileVersionInfo info = Process.GetCurrentProcess().MainModule.FileVersionInfo;
            return Task.FromResult(new Version(info.FileMajorPart, info.FileMinorPart));
        }
    }

    public class Events
    {
        public ShellEvents ShellEvents { get; } = new ShellEvents();
    }

    public class ShellEvents
    {
        private Action _environmentColorChanged;

        public event Action EnvironmentColorChanged
        {
            add { if (_environmentColorChanged == null) VSColorTheme.ThemeChanged += OnThemeChanged; _environmentColorChanged += value; }
            remove { _environmentColorChanged -= value; if (_environmentColorChanged == null) VSColorTheme.ThemeChanged -= OnThemeChanged; }
        }

        private void OnThemeChanged(ThemeChangedEventArgs e) => _environmentColorChanged?.Invoke();
    }
}

namespace Community.VisualStudio.Toolkit
{
    // A font of the Fonts and Colors settings; Automatic is the face name VS stores for "use the default font".
    public sealed class FontDefinition
    {
        public FontDefinition(string familyName) { FamilyName = familyName; }

        public static FontDefinition Automatic { get; } = new FontDefinition("Automatic");

        public string FamilyName { get; }
    }
}

namespace Microsoft.VisualStudio.Shell
{
    public static class TaskExtensions
    {
        // Runs the task without waiting; a failure is written to the trace when logOnFailure is set.
        public static void FireAndForget(this Microsoft.VisualStudio.Threading.JoinableTask joinableTask, bool logOnFailure = true)
        {
            joinableTask.Task.ContinueWith(t => { if (logOnFailure) Trace.WriteLine(t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

namespace Microsoft.VisualStudio.TextManager.Interop
{
    public static class IVsTextViewExtensions
    {
        // The editor's view behind a native text view, through the editor adapters of VS's MEF composition.
        public static Microsoft.VisualStudio.Text.Editor.IWpfTextView ToIWpfTextView(this IVsTextView nativeView)
        {
            return nativeView != null && DradaVia.VisualAssist.MEF.VaExportProvider.TryGetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>(out var adapters)
                ? adapters.GetWpfTextView(nativeView) : null;
        }
    }
}
