using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VaWPFTheming;

namespace VaOptKeyBinds
{
    /// <summary>
    /// The shortcuts now bound to VA commands; its button has native VA open the recommended shortcuts dialog.
    /// </summary>
    public class ExistingBindsDlg : GlowingWindow
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OpenOptKeyBindsDlgFn ();

        private readonly IntPtr openOptKeyBindsDlg;
        private readonly ListView lvCommands = new ListView();

        public ExistingBindsDlg (IntPtr openOptKeyBindsDlgFn)
        {
            openOptKeyBindsDlg = openOptKeyBindsDlgFn;
            Title = "Visual Assist Keyboard Shortcuts";
            Width = 600;
            Height = 450;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Command", DisplayMemberBinding = new Binding("Command") });
            view.Columns.Add(new GridViewColumn { Header = "Shortcut", DisplayMemberBinding = new Binding("Shortcut") });
            view.Columns.Add(ScopeColumn("Global", "IsGlobal"));
            view.Columns.Add(ScopeColumn("Text Editor", "IsInEditor"));
            lvCommands.View = view;

            var btnRecommended = new Button { Content = "Recommended Shortcuts...", Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 8, 0) };
            var btnClose = new Button { Content = "Close", MinWidth = 75, IsCancel = true };
            btnRecommended.Click += (s, e) => { Marshal.GetDelegateForFunctionPointer<OpenOptKeyBindsDlgFn>(openOptKeyBindsDlg)(); LoadBindings(); };
            btnClose.Click += (s, e) => Close();
            base.AttachOKCancel(btnClose, btnClose);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(btnRecommended);
            buttons.Children.Add(btnClose);
            var root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(lvCommands);
            Content = root;

            LoadBindings();
        }

        private static GridViewColumn ScopeColumn (string header, string path)
        {
            var cb = new FrameworkElementFactory(typeof(CheckBox));
            cb.SetBinding(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.OneWay });
            cb.SetValue(UIElement.IsEnabledProperty, false);
            return new GridViewColumn { Header = header, CellTemplate = new DataTemplate { VisualTree = cb } };
        }

        private void LoadBindings ()
        {
            lvCommands.ItemsSource = VACmdBinding.GetDTEBindings(false).OrderBy(b => b.Command).ThenBy(b => b.Shortcut).ToArray();
        }
    }
}
