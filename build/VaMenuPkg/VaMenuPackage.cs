using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace DradaVia.VisualAssist
{
    // Loads in the background as the shell starts, so that MainMenuController can re-shape the main menu
    // once the main window has loaded.
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(PackageGuidString)]
    public sealed class VaMenuPackage : AsyncPackage
    {
        public const string PackageGuidString = "5e0b344c-dae7-423f-abaa-69545fea73ea";

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await MainMenuController.InitializeAsync(this, cancellationToken);
        }
    }
}
