/*
 * Shows two modal WPF dialogs inside Visual Studio for keyboard shortcuts. One offers recommended
 * shortcuts that are still unassigned and, on OK, saves them through the bindings object's
 * registry update. The other shows existing bindings and receives a native function pointer, which
 * it hands to its dialog. Both run inside a theme context and a modal dialog session, report
 * exceptions through the message center, and then return 0.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Windows;
using System.Windows.Interop;
using mshtml;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Media;
using VaWPFTheming;

namespace VaOptKeyBinds
{
    class Loader
    {
        // Key Command invocation
        [STAThread]
        int OpenVaOptKeyBindsDlg(bool autonomous)
        {
            try
            {
                using (ThemeContext.EnsureContextInitialized())
                {
                    OptKeyBindsDlg.Bindings b = new OptKeyBindsDlg.Bindings();
                    // With nothing to offer, the dialog is skipped, but the registry is still
                    // updated and 1 is returned, the same value as MessageBoxResult.OK.
                    if (b.dlg == null || b.dlg.Length == 0)
                    {
                        if (!autonomous)
                        {
                            MessageCenter.ShowInfo(MessageCenter.Parent, "All recommended shortcuts have been assigned.", "Visual Assist Recommended Keyboard Shortcuts", MessageBoxButton.OK);
                        }
                        b.UpdateRegistry();
                        return 1;
                    }

                    OptKeyBindsDlg dlgHandler = new OptKeyBindsDlg(b);
                    string txt = "The following recommended shortcuts were unavailable for assignment during installation of Visual Assist. Use this dialog to assign some or all of the recommendations.";
                    if (autonomous)
                    {
                        // Only autonomous calls get this extra sentence, since no info message is
                        // shown for them.
                        txt += " Current assignments and these recommendations are always available via VAssistX | Help | Keyboard Shortcuts.";
                    }
                    dlgHandler.txtIntro.Text = txt;

                    // The using block ends the modal session even if showing the window throws.
                    using (MessageCenter.BeginModalDialogSession(dlgHandler, dlgHandler.Title))
                    {
                        ThemeContext.ShowModalWindowInVS(dlgHandler, forcePreferredThemeToMatchVSTheme: true);
                    }

                    // Only OK saves the choices; for Cancel or a closed window, the result value
                    // is returned without writing.
                    if (dlgHandler.ResultButton == MessageBoxResult.OK)
                    {
                        b.UpdateRegistry();
                    }
                    return (int)dlgHandler.ResultButton;
                }
            }
            catch (Exception e)
            {
                MessageCenter.ShowException(e);
            }

            return 0;
        }

        [STAThread]
        int OpenVaExistingKeyBindsDlg(long openOptKeyBindsDlgFn)
        {
            try
            {
                // The caller passes the pointer as a long; it is rewrapped as IntPtr only for the
                // dialog.
                var openOptKeyBindsDlgPtr = new IntPtr(openOptKeyBindsDlgFn);
                using (ThemeContext.EnsureContextInitialized())
                {
                    var dlgHandler = new ExistingBindsDlg(openOptKeyBindsDlgPtr);
                    using (MessageCenter.BeginModalDialogSession(dlgHandler, dlgHandler.Title))
                    {
                        ThemeContext.ShowModalWindowInVS(dlgHandler, forcePreferredThemeToMatchVSTheme: true);
                    }
                    // The return value is always 1 (OK), however the dialog was closed.
                    return (int)MessageBoxResult.OK;
                }
            }
            catch (Exception e)
            {
                MessageCenter.ShowException(e);
            }

            return 0;
        }
    }
}
