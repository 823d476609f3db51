/*
 * Shows a LoadingPopup over a target control when constructed and hides and disposes it on
 * Dispose, so a using block brackets the indicator; later Dispose calls do nothing.
 */
using System;
using System.Windows;

namespace VAOpsWinNet;

public class LoadingScope : IDisposable
{
    private LoadingPopup _popup;

    public LoadingScope(FrameworkElement targetControl, int showDelayMs, 
        ILoadingPopupAnimation animation = null)
    {
        _popup = new LoadingPopup();
        _popup.ShowOverControl(targetControl, showDelayMs, animation);
    }

    public void Dispose()
    {
        _popup?.Hide();
        _popup?.Dispose();
        _popup = null;
    }
}
