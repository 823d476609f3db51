using System;
using System.Windows;

namespace VaOptKeyBinds
{
  class Dialogs
  {
    [STAThread]
    static private int OpenVaOptKeyBindsDlg(bool autonomous)
    {
      try
      {
        using (VaWPFTheming.ThemeContext.EnsureContextInitialized())
        {
          OptKeyBindsDlg.Bindings dlg_binds = new OptKeyBindsDlg.Bindings();
          if ((dlg_binds.dlg == null) || (dlg_binds.dlg.Length == 0))
          {
            if (!autonomous)
              VaWPFTheming.MessageCenter.ShowInfo(VaWPFTheming.MessageCenter.Parent, "All recommended shortcuts have been assigned.", "Visual Assist Recommended Keyboard Shortcuts", MessageBoxButton.OK);
            dlg_binds.UpdateRegistry(); // We update the registry here to get rid of the dirty flags from the recommendations
            return (int)MessageBoxResult.OK;
          }

          OptKeyBindsDlg ow = new OptKeyBindsDlg(dlg_binds);
          string pre = "The following recommended shortcuts were unavailable for assignment during installation of Visual Assist. Use this dialog to assign some or all of the recommendations.";
          if (autonomous)
            pre += " Current assignments and these recommendations are always available via VAssistX | Help | Keyboard Shortcuts.";
          ow.txtIntro.Text = pre;

          using (VaWPFTheming.MessageCenter.BeginModalDialogSession(ow, ow.Title)) // This makes sure the modal dialog is themed when no visual studio window is available and ensure eventual message boxes will be themed as well.
          {
            VaWPFTheming.ThemeContext.ShowModalWindowInVS(ow, true);
          }

          if (ow.ResultButton == MessageBoxResult.OK)
          {
            dlg_binds.UpdateRegistry();
          }

          return (int)ow.ResultButton;
        }
      }
      catch (Exception err)
      {
        VaWPFTheming.MessageCenter.ShowException(err);
      }

      return (int)MessageBoxResult.None; // Don't care..
    }

    [STAThread]
    static private int OpenVaExistingKeyBindsDlg(long openOptKeyBindsDlgFn)
    {
      try
      {
        // Get the function pointer from the exported long:
        IntPtr dlg_fn = new IntPtr(openOptKeyBindsDlgFn);

        // Show the modal VAassistX window in the VS UI thread:
        using (VaWPFTheming.ThemeContext.EnsureContextInitialized()) // This makes sure the modal dialog is themed when no visual studio window is available and ensure eventual message boxes will be themed as well.
        {
          ExistingBindsDlg oeb = new ExistingBindsDlg(dlg_fn);
          using (VaWPFTheming.MessageCenter.BeginModalDialogSession(oeb, oeb.Title)) // This makes sure the modal dialog is themed when no visual studio window is available and ensure eventual message boxes will be themed as well.
          {
            VaWPFTheming.ThemeContext.ShowModalWindowInVS(oeb, true);
          }
        }

        return (int)MessageBoxResult.OK; // Don't care..
      }
      catch (Exception err)
      {
        VaWPFTheming.MessageCenter.ShowException(err);
      }

      return (int)MessageBoxResult.None; // Don't care..
    }
  }
}
