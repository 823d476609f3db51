using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VAOpsWinNet
{
    public class PageControl : UserControl, IOptionsDataContext
    {
        private PageContext _pctx;
        private OptionsDataContext _odc;
        private PageObjectModel _pom;

        private int _version;
        private bool _isActive;

        protected List<PageToolTipExtension> _tooltips = new List<PageToolTipExtension>();

        public static PageControl Active { get; private set; }

        public OptionsDataContext ODC => _odc;

        public PageObjectModel Model => _pom;

        public PageContext Context => _pctx;

        public static CornerRadius OuterRadius = new CornerRadius(0);
        public virtual bool EnableFocusHandling => true;
        private Point DpiScale { get; set; }
        private double OnePixelX { get; set; }
        private double OnePixelY { get; set; }
        private Thickness OnePixelThickness { get; set; }

        [Bindable(false)]
        internal virtual bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    if (_isActive)
                    {
                        Active = this;
                    }
                    else if (Active == this)
                    {
                        Active = null;
                    }
                    OnActiveChanged(value);
                }
            }
        }

        public event EventHandler OnPageCleanup;
        public event EventHandler OnPageSetup;

        protected PageControl()
        {
            PageContext.TryGetForType(GetType(), out _pctx);
            FocusManager.SetIsFocusScope(this, false);
            this.Focusable = false;
            this.IsTabStop = false;
            this.Visibility = Visibility.Collapsed;
            Loaded += PageLoadedInternal;
            Unloaded += PageUnloadedInternal;
        }

        ~PageControl()
        {
            if (_pctx != null)
            {
                _pctx.ContentFinalized = true;
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            ClosePopup();
        }

        // Give the focus to the first focusable control of the page, instead of the whole page.
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            var child = Utils.FindFirstFocusableElement(this);
            if (child != null && child != this)
            {
                Keyboard.Focus(child);
                e.Handled = true;
            }
        }

        protected virtual void OnPageLoaded(int version)
        {
        }

        protected virtual void OnPageUnloaded(int version)
        {
        }

        protected virtual void OnActiveChanged(bool newValue)
        {
            ClosePopup();
        }

        private void PageLoadedInternal(object sender, RoutedEventArgs e)
        {
            OnPageLoaded(_version);
        }

        private void PageUnloadedInternal(object sender, RoutedEventArgs e)
        {
            OnPageUnloaded(_version++);
        }

        internal void ClosePopup()
        {
            ODC?.OptionsCtrl?.ClosePopup();
        }

        internal bool OpenPopupForToolTip(FrameworkElement fe)
        {
            if (fe.ToolTip != null)
            {
                var octrl = ODC?.OptionsCtrl;
                if (octrl != null)
                {
                    if (octrl.IsPopupValid(fe))
                    {
                        octrl.ResetPopupTimer(0.1);
                        return true;
                    }
                    octrl.ClosePopup();

                    Popup popup = octrl.Popup ?? new Popup()
                    {
                        AllowsTransparency = true,
                        StaysOpen = true,
                        IsOpen = false,
                        Style = null,
                    };

                    var tooltip = new PageTooltip()
                    {
                        Page = new WeakRef<PageControl>(this, false),
                        CornerRadius = 10,
                        ArrowTarget = fe,
                        TipContent = fe.ToolTip,
                    };

                    Point controlPosition = fe.TransformToAncestor(this).Transform(new Point(0, 0));

                    bool controlAsARectangle = !(fe is CheckBox || fe is RadioButton);
                    double controlMiddlePosition = controlPosition.X + (controlAsARectangle ?
                        fe.RenderSize.Width * 0.5 : fe.RenderSize.Height * 0.5);

                    bool preferRight = controlMiddlePosition > (RenderSize.Width * 0.51);
                    if (controlAsARectangle && Utils.IsMouseOverElement(fe))
                    {
                        Point mouse = Mouse.GetPosition(this);
                        preferRight = mouse.X > (RenderSize.Width * 0.51);
                    }

                    double topPx = (controlPosition.Y - 10 + fe.RenderSize.Height * 0.5) * DpiScale.Y;
                    double arrowSizePx = 10 * DpiScale.X;

                    popup.PlacementTarget = this;
                    popup.Placement = PlacementMode.Custom;
                    popup.CustomPopupPlacementCallback = (popupSizePx, targetSizePx, offsetPx) =>
                    {
                        var offsetLeft = new Point(-popupSizePx.Width - arrowSizePx, topPx);
                        var offsetRight = new Point(targetSizePx.Width + arrowSizePx, topPx);
                        var priPlacement = new CustomPopupPlacement(preferRight ? offsetRight : offsetLeft,
                            PopupPrimaryAxis.Horizontal);
                        var altPlacement = new CustomPopupPlacement(!preferRight ? offsetRight : offsetLeft,
                            PopupPrimaryAxis.Horizontal);
                        return [priPlacement, altPlacement];
                    };
                    popup.Child = tooltip;
                    octrl.OpenPopup(popup, fe);
                }
            }
            return true;
        }

        internal void AttachTooltip(PageToolTipExtension toolTip)
        {
            _tooltips.Add(toolTip);
        }

        protected virtual void NotifyPropertyChanged(string name)
        {
            Model?.NotifyPropertyChanged(name);
        }

        protected T GetFromRegistry<T>(string name, T defaultValue = default)
        {
            return TryGetFromRegistry<T>(name, out var value) ? value : defaultValue;
        }

        protected bool RegistryValueExists(string name)
        {
            return Utils.RegistryValueExists(name);
        }

        protected bool DeleteRegistryValue(string name)
        {
            return Utils.DeleteRegistryValue(name);
        }

        protected bool TryGetFromRegistry<T>(string name, out T value)
        {
            return Utils.TryGetRegistryValue(name, out value);
        }

        protected void SetToRegistry<T>(string name, T value, bool notifyProperyChange = false)
        {
            Utils.SetRegistryValue(name, value);
            if (notifyProperyChange)
            {
                NotifyPropertyChanged(name);
            }
        }

        internal T GetPropertyOrDefault<T>(string name, T defaultValue = default)
        {
            return TryGetProperty<T>(name, out var value) ? value : defaultValue;
        }

        internal virtual bool TryGetProperty<T>(string name, out T value)
        {
            if (ODC != null && ODC.TryGet(name, out object val) && Utils.ChangeType(typeof(T), ref val))
            {
                value = (T)val;
                return true;
            }
            value = default;
            return false;
        }

        internal virtual void SetProperty<T>(string name, T value)
        {
            if (ODC != null)
            {
                if (ODC.TryGetType(name, out var type))
                {
                    object newVal = value;
                    if (Utils.ChangeType(type, ref newVal))
                    {
                        ODC.Set(name, newVal);
                        return;
                    }
                }
                ODC.Set(name, value);
            }
        }

        public virtual bool TryGet(string name, out object value)
        {
            value = null;
            return false;
        }

        public virtual bool Set(string name, object value)
        {
            return false;
        }

        protected virtual PageObjectModel CreateObjectModel()
        {
            return new PageObjectModel(this);
        }

        internal void PageSetupInternal(OptionsDataContext odc)
        {
            try
            {
                _odc = odc;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    PageSetup(odc);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception)
            {
                /* nop */
            }
            finally
            {
                OnPageSetup?.Invoke(this, EventArgs.Empty);
            }
        }

        internal virtual void PageSetup(OptionsDataContext odc)
        {
            UseLayoutRounding = true;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            DataContext = _pom = CreateObjectModel();
        }

        internal virtual void PageDpiChanged(int dpiX, int dpiY)
        {
            OnePixelX = 96d / dpiX;
            OnePixelY = 96d / dpiY;
            DpiScale = new Point(dpiX / 96d, dpiY / 96d);
            OnePixelThickness = new Thickness(OnePixelX, OnePixelY, OnePixelX, OnePixelY);
            NotifyPropertyChanged(nameof(OnePixelX));
            NotifyPropertyChanged(nameof(OnePixelY));
            NotifyPropertyChanged(nameof(OnePixelThickness));
        }

        internal void PageCleanupInternal()
        {
            try
            {
                // Detach page event hooks
                Loaded -= PageLoadedInternal;
                Unloaded -= PageUnloadedInternal;

                PageCleanup();
            }
            catch (Exception)
            {
                /* nop */
            }
            finally
            {
                try
                {
                    OnPageCleanup?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    /*nop*/
                }
                finally
                {
                    // Cleanup managed resources
                    OnPageCleanup = null;
                    OnPageSetup = null;
                    foreach (var tooltip in _tooltips)
                    {
                        try
                        {
                            tooltip.Cleanup();
                        }
                        catch
                        {

                        }
                    }
                    _tooltips.Clear();
                    _tooltips = null;
                    _pom = null;
                    _odc = null;
                    if (_pctx?.PageContent == this)
                    {
                        _pctx.PageContent = null;
                    }
                    if (IsActive)
                    {
                        IsActive = false;
                        Active = null;
                    }
                    DataContext = null;

                    // Clear page resources
                    Resources.Clear();
                }
            }
        }

        internal virtual void PageCleanup()
        {
            // Inheritors may do their cleanup here
        }

        internal static char? ci(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            for (int i = 0; i < text.Length - 1; ++i)
            {
                if (text[i] == '_' && text[i+1] != '_')
                {
                    return char.ToUpper(text[i+1]);
                }
            }
            return null;
        }

        internal virtual void DialogClosed(bool result)
        {
        }

        [Conditional("DEBUG")]
        protected virtual void NotifyDuplicatedAccelerators()
        {
            var accelerators = new Dictionary<char, List<string>>();
            this.ForeachChildOfType<TextBlock>(tb =>
            {
                var myCtrl = Utils.FindAncestor<Control>(tb);
                if (myCtrl == this || myCtrl is ContentControl)
                {
                    var ch = ci(tb.Text);
                    if (ch != null)
                    {
                        if (accelerators.TryGetValue(ch.Value, out var list))
                        {
                            list.Add(tb.Text);
                        }
                        else
                        {
                            accelerators.Add(ch.Value, new List<string> { tb.Text });
                        }
                    }
                }
                return true;
            });
        }

        internal virtual bool AllowProperty(string name, Type source)
        {
            if (source == null)
            {
                return false;
            }
            if (source == typeof(OptionsDataContext))
            {
                return true;
            }
            if (source == typeof(PageControl))
            {
                return true;
            }
            var myType = _pctx?.PageType ?? GetType();
            return myType.IsAssignableFrom(source);
        }
    }
}
