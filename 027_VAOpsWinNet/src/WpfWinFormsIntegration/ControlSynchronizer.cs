/*
 * Keeps the enabled and visible states of a WPF element and a Windows Forms control in step, in
 * both directions. The constructor rejects null controls, copies the WPF state onto the Windows
 * Forms control once, and then subscribes change handlers on both sides. Each handler copies the
 * new value to the other side while a per-property flag is set. The change event that this write
 * raises on the other side is then ignored instead of echoing back. Dispose removes the
 * subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WpfWinFormsIntegration;
using Control = System.Windows.Forms.Control;

namespace WpfWinFormsIntegration
{
    public class ControlSynchronizer : IDisposable
    {
        /// <summary>
        /// Reentrancy guards, each set only for the duration of one cross-side write.
        /// </summary>
        protected bool _updatingEnabled = false;
        protected bool _updatingVisible = false;
        protected bool _updatingReadOnly = false;

        protected bool _disposed;

        protected UIElement _wpfControl;
        protected Control _winFormsControl;


        public ControlSynchronizer(UIElement wpfControl, Control winFormsControl)
        {
            _wpfControl = wpfControl ?? throw new ArgumentNullException("wpfControl");
            _winFormsControl = winFormsControl ?? throw new ArgumentNullException("winFormsControl");

            // Both virtual methods run from this constructor. An override in a derived class
            // therefore runs before that class's constructor body, so assignments made in that
            // body are not yet in place.
            InitializeBaseProperties();
            AttachBaseEventHandlers();
        }

        protected virtual void InitializeBaseProperties()
        {
            _winFormsControl.Enabled = GetWpfEnabled();
            _winFormsControl.Visible = GetWpfVisible();
        }

        protected virtual void AttachBaseEventHandlers()
        {
            if (_wpfControl is System.Windows.Controls.Control bc)
                bc.IsEnabledChanged += WpfControl_IsEnabledChanged;

            _winFormsControl.EnabledChanged += WinFormsControl_EnabledChanged;

            if (_wpfControl is UIElement lc)
                lc.IsVisibleChanged += WpfControl_IsVisibleChanged;

            _winFormsControl.VisibleChanged += WinFormsControl_VisibleChanged;
        }

        protected virtual void DetachBaseEventHandlers()
        {
            if (_wpfControl is System.Windows.Controls.Control bc)
                bc.IsEnabledChanged -= WpfControl_IsEnabledChanged;

            _winFormsControl.EnabledChanged -= WinFormsControl_EnabledChanged;

            if (_wpfControl is UIElement lc)
                lc.IsVisibleChanged -= WpfControl_IsVisibleChanged;

            _winFormsControl.VisibleChanged -= WinFormsControl_VisibleChanged;
        }

        protected bool GetWpfEnabled()
        {

            // Only a System.Windows.Controls.Control reports its IsEnabled; any other element
            // counts as enabled. For such elements, later Enabled changes on the Windows Forms
            // side are not copied back.
            if (_wpfControl is System.Windows.Controls.Control ctl)
                return ctl.IsEnabled;

            return true;
        }

        protected bool GetWpfVisible()
        {
            // This reads the element's own Visibility, so an element set to Visible inside a
            // hidden parent counts as visible. The change handler below copies IsVisible instead,
            // which does reflect hidden parents.
            if (_wpfControl is UIElement ctl)
                return ctl.Visibility == Visibility.Visible;

            return true;
        }

        protected virtual void WpfControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_updatingEnabled)
            {
                _updatingEnabled = true;
                _winFormsControl.Enabled = (bool)e.NewValue;
                _updatingEnabled = false;
            }
        }

        protected virtual void WinFormsControl_EnabledChanged(object sender, EventArgs e)
        {
            if (!_updatingEnabled)
            {
                if (_wpfControl is System.Windows.Controls.Control ctl)
                {
                    _updatingEnabled = true;
                    ctl.IsEnabled = _winFormsControl.Enabled;
                    _updatingEnabled = false;
                }
            }
        }

        protected virtual void WpfControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_updatingVisible)
            {
                _updatingVisible = true;
                _winFormsControl.Visible = (bool)e.NewValue;
                _updatingVisible = false;
            }
        }

        protected virtual void WinFormsControl_VisibleChanged(object sender, EventArgs e)
        {
            if (!_updatingVisible)
            {
                if (_wpfControl is UIElement ctl)
                {
                    _updatingVisible = true;
                    // Hiding maps to Hidden rather than Collapsed, so the WPF element keeps its
                    // layout space.
                    ctl.Visibility = _winFormsControl.Visible ? Visibility.Visible : Visibility.Hidden;
                    _updatingVisible = false;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Event handlers are removed only on an explicit Dispose; the finalizer passes false and
        /// leaves them attached. Once _disposed is set, repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    DetachBaseEventHandlers();
                }

                _disposed = true;
            }
        }

        ~ControlSynchronizer()
        {
            Dispose(false);
        }
    }
}
