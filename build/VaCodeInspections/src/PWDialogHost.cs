// PWDialogHost / PWToolTipPlacement: PW dialog host and tooltip placement, in no file of the tree (callers: PWConfirmDialog,
// PWDbCleanupDialog, PWProjectPickerDialog; ProjectWideConfigurationControl's tooltip style).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.VisualStudio.PlatformUI;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>Shows a PW dialog's content modally in a VS dialog window.</summary>
    internal static class PWDialogHost
    {
        public static bool? ShowModal(FrameworkElement content, string title, Action<DialogWindow> setup = null)
        {
            var window = new DialogWindow { Title = title, Content = content, SizeToContent = SizeToContent.WidthAndHeight };
            setup?.Invoke(window);
            return window.ShowModal();
        }
    }

    /// <summary>Attached flag of PW tooltips (with Placement=Custom): shown just below the target, at the mouse's x.</summary>
    internal static class PWToolTipPlacement
    {
        public static readonly DependencyProperty BelowTargetAtMouseProperty =
            DependencyProperty.RegisterAttached("BelowTargetAtMouse", typeof(bool), typeof(PWToolTipPlacement), new PropertyMetadata(false, OnChanged));

        public static bool GetBelowTargetAtMouse(DependencyObject d) => (bool)d.GetValue(BelowTargetAtMouseProperty);
        public static void SetBelowTargetAtMouse(DependencyObject d, bool value) => d.SetValue(BelowTargetAtMouseProperty, value);

        static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ToolTip tt)
                tt.CustomPopupPlacementCallback = (bool)e.NewValue
                    ? (popupSize, targetSize, offset) => new[] { new CustomPopupPlacement(
                        new Point(tt.PlacementTarget is IInputElement t ? Mouse.GetPosition(t).X : 0, targetSize.Height), PopupPrimaryAxis.Horizontal) }
                    : (CustomPopupPlacementCallback)null;
        }
    }
}
