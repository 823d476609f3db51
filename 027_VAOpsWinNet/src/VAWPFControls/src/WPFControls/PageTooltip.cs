/*
 * Shows a tooltip-like panel with an arrow on its left or right edge, and lets XAML attach HTML
 * help tooltips to elements. Once PageTooltip has loaded and been laid out, it finds which of its
 * six side points lies nearest to ArrowTarget on screen and turns that into ArrowAlignment and
 * ArrowOnLeft. Each of those setters redraws the arrows and border corners. PageToolTipExtension
 * puts a marker object in an element's ToolTip and registers with the enclosing PageControl. On
 * ToolTipOpening it swaps the marker for content parsed from an HTML file in the page's help
 * folder, then asks the page to show it as a popup. PageToolTipIdeCmpExtension picks one of two
 * file names by comparing Utils.IdeVersion with Version and hands off to a PageToolTipExtension it
 * keeps through a WeakRef.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace VAOpsWinNet
{
    /// <summary>
    /// Interaction logic for PageTooltip.xaml
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
    public partial class PageTooltip : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registered as a dependency property so TipContent can be bound or styled; its change
        /// callback copies each new value into contentCtrl, so null empties it.
        /// </summary>
        public static readonly DependencyProperty TipContentProperty =
            DependencyProperty.Register("TipContent", typeof(object), typeof(PageTooltip),
                new PropertyMetadata(null, OnTipContentChanged));

        /// <summary>
        /// Raised by the plain CLR setters below so XAML bound to this control, whose DataContext
        /// is itself, sees ArrowAlignment, ArrowOnLeft, ArrowTipElement and CornerRadius change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static void OnTipContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PageTooltip)d).contentCtrl.Content = e.NewValue;
        }

        /// <summary>
        /// Read only in the Loaded handler, so a value set after the control has loaded takes
        /// effect at the next Loaded.
        /// </summary>
        public FrameworkElement ArrowTarget { get; set; }

        public Point LeftArrowTipOffset => new Point(Canvas.GetLeft(_leftArrowTip), Canvas.GetRight(_leftArrowTip));
        public Point RightArrowTipOffset => new Point(Canvas.GetLeft(_rightArrowTip), Canvas.GetRight(_rightArrowTip));

        public object TipContent
        {
            get => GetValue(TipContentProperty);
            set => SetValue(TipContentProperty, value);
        }

        /// <summary>
        /// Starts as VerticalAlignment.Top, the enum's default value.
        /// </summary>
        private VerticalAlignment _arrowAlignment;
        public VerticalAlignment ArrowAlignment
        {
            get => _arrowAlignment;
            set
            {
                // Unchanged values return early, so repeated assignments raise no event and cause
                // no redraw.
                if (_arrowAlignment != value)
                {
                    _arrowAlignment = value;
                    OnPropertyChanged("ArrowAlignment");
                    UpdateVisual();
                }
            }
        }

        /// <summary>
        /// Follows ArrowOnLeft, which is why that setter also raises a change notification for this
        /// name.
        /// </summary>
        public FrameworkElement ArrowTipElement => _arrowOnLeft ? _leftArrowTip : _rightArrowTip;

        [Bindable(false)]
        internal WeakRef<PageControl> Page { get; set; }

        /// <summary>
        /// None is what FindClosestSidePoint returns when the control is not on screen; the other
        /// six are the top, middle and bottom of the left and right edges.
        /// </summary>
        public enum AnchorPoint { None, LeftTop, LeftCenter, LeftBottom, RightTop, RightCenter, RightBottom }

        private bool _arrowOnLeft = false;
        public bool ArrowOnLeft
        {
            get => _arrowOnLeft;
            set
            {
                if (_arrowOnLeft != value)
                {
                    _arrowOnLeft = value;
                    OnPropertyChanged("ArrowOnLeft");
                    OnPropertyChanged("ArrowTipElement");
                    UpdateVisual();
                }
            }
        }

        private double _cornerRadius;
        public double CornerRadius
        {
            get => _cornerRadius;
            set
            {
                if (_cornerRadius != value)
                {
                    _cornerRadius = value;
                    OnPropertyChanged("CornerRadius");
                    UpdateVisual();
                }
            }
        }

        public PageTooltip()
        {
            InitializeComponent();
            // Lets the XAML bind straight to this class's own properties.
            DataContext = this;
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                TipContent = "Test line 1 \r\nTest line 2";
            }
            // Needed because the setters redraw only on change: with the defaults the right arrow
            // shows at the top and the top-right corner is squared.
            UpdateVisual();
            Loaded += PageTooltip_Loaded;
            // handledEventsToo is true so right-clicks that child controls already handled still
            // close the page's popup.
            AddHandler(MouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed && Page?.Target is PageControl t)
            {
                t.ClosePopup();
            }
        }

        /// <summary>
        /// Squared distance from a point to the nearest point of the rectangle: 0 inside or on the
        /// edge, otherwise each axis gap is squared and summed. Example: rect (10,10)-(20,20) and
        /// point (25,5) give gaps 5 and 5, so 50. Squaring keeps the ordering without a square
        /// root.
        /// </summary>
        internal static double CalculateSquaredDistance(in Point point, in Rect rect)
        {
            if (rect.Contains(point))
            {
                return 0;
            }

            double outsideWidth = 0, outsideHeight = 0;

            if (point.X < rect.Left)
            {
                outsideWidth = rect.Left - point.X;
            }
            else if (point.X > rect.Right)
            {
                outsideWidth = point.X - rect.Right;
            }

            if (point.Y < rect.Top)
            {
                outsideHeight = rect.Top - point.Y;
            }
            else if (point.Y > rect.Bottom)
            {
                outsideHeight = point.Y - rect.Bottom;
            }

            return outsideWidth * outsideWidth + outsideHeight * outsideHeight;
        }

        /// <summary>
        /// PointToScreen returns device pixels while RenderSize is in device-independent units, so
        /// both sizes are scaled by their visual's TransformToDevice before the six points and the
        /// target rectangle are built.
        /// </summary>
        public AnchorPoint FindClosestSidePoint(FrameworkElement target)
        {
            var tPres = PresentationSource.FromVisual(this);
            // Without a presentation source the control is not on screen and PointToScreen would
            // throw, so None is returned and the caller leaves the arrow as it is; the target must
            // likewise be connected for its own PointToScreen call.
            if (tPres == null)
            {
                return AnchorPoint.None;
            }
            Matrix t1 = tPres?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            Matrix t2 = PresentationSource.FromVisual(target)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;

            var tPos = this.PointToScreen(new Point(0, 0));
            var tSize = this.RenderSize;
            var tScaled = t1.Transform(new Vector(tSize.Width, tSize.Height));
            var bPos = target.PointToScreen(new Point(0, 0));
            var bSize = target.RenderSize;
            var bScaled = t2.Transform(new Vector(bSize.Width, bSize.Height));
            var tPoints = new Dictionary<AnchorPoint, Point>
            {
                [AnchorPoint.LeftTop] = new Point(tPos.X, tPos.Y),
                [AnchorPoint.LeftCenter] = new Point(tPos.X, tPos.Y + tScaled.Y / 2),
                [AnchorPoint.LeftBottom] = new Point(tPos.X, tPos.Y + tScaled.Y),
                [AnchorPoint.RightTop] = new Point(tPos.X + tScaled.X, tPos.Y),
                [AnchorPoint.RightCenter] = new Point(tPos.X + tScaled.X, tPos.Y + tScaled.Y / 2),
                [AnchorPoint.RightBottom] = new Point(tPos.X + tScaled.X, tPos.Y + tScaled.Y)
            };

            Rect bScreenRect = new Rect(bPos, bScaled);

            var d = tPoints.Select(kvp =>
            {
                AnchorPoint anchor = kvp.Key;
                Point pos = kvp.Value;

                double distance = CalculateSquaredDistance(pos, bScreenRect);
                return new Pair<AnchorPoint, double>(anchor, distance);
            });

            // The smallest squared distance wins; any point inside or touching the target scores
            // 0.
            var closest = d.OrderBy(x => x.Distance).First();
            return closest.Point;
        }
        private void PageTooltip_Loaded(object sender, RoutedEventArgs e)
        {
            if (ArrowTarget != null)
            {
                // Deferred at Render priority so layout has run and RenderSize and screen
                // positions are current; the IsLoaded check covers the control being unloaded
                // before the callback runs.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (!IsLoaded)
                    {
                        return;
                    }

                    // Each assignment below redraws on change. Example: RightCenter gives
                    // ArrowAlignment Center and ArrowOnLeft false; None matches no case and leaves
                    // both values unchanged.
                    var p = FindClosestSidePoint(ArrowTarget);
                    switch (p)
                    {
                        case AnchorPoint.LeftTop:
                        case AnchorPoint.RightTop:
                            ArrowAlignment = VerticalAlignment.Top;
                            break;
                        case AnchorPoint.LeftCenter:
                        case AnchorPoint.RightCenter:
                            ArrowAlignment = VerticalAlignment.Center;
                            break;
                        case AnchorPoint.LeftBottom:
                        case AnchorPoint.RightBottom:
                            ArrowAlignment = VerticalAlignment.Bottom;
                            break;
                    }
                    switch (p)
                    {
                        case AnchorPoint.LeftBottom:
                        case AnchorPoint.LeftCenter:
                        case AnchorPoint.LeftTop:
                            ArrowOnLeft = true;
                            break;
                        case AnchorPoint.RightBottom:
                        case AnchorPoint.RightCenter:
                        case AnchorPoint.RightTop:
                            ArrowOnLeft = false;
                            break;
                    }
                }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// CornerRadius takes top-left, top-right, bottom-right, bottom-left, and the corner where
        /// the arrow meets the border is squared. Example: Top, arrow on left, CornerRadius 4 gives
        /// (0,4,4,4); Center keeps all four rounded. Hidden rather than Collapsed keeps the unused
        /// arrow's layout space.
        /// </summary>
        private void UpdateVisual()
        {
            _leftArrow.VerticalAlignment = _arrowAlignment;
            _rightArrow.VerticalAlignment = _arrowAlignment;
            _leftArrow.Visibility = _arrowOnLeft ? Visibility.Visible : Visibility.Hidden;
            _rightArrow.Visibility = _arrowOnLeft ? Visibility.Hidden : Visibility.Visible;
            _border.CornerRadius = new CornerRadius(
                _arrowAlignment == VerticalAlignment.Top && _arrowOnLeft ? 0 : CornerRadius,
                _arrowAlignment == VerticalAlignment.Top && !_arrowOnLeft ? 0 : CornerRadius,
                _arrowAlignment == VerticalAlignment.Bottom && !_arrowOnLeft ? 0 : CornerRadius,
                _arrowAlignment == VerticalAlignment.Bottom && _arrowOnLeft ? 0 : CornerRadius
                );
        }

    }


    /// <summary>
    /// Description for PageToolTipIdeCmpExtension.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PageToolTipIdeCmpExtension : MarkupExtension
    {
        public string TrueFileName { get; set; }
        public string FalseFileName { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// LT, GT, GTE and LTE compare IdeVersion against Version; any other value tests for
        /// equality.
        /// </summary>
        public Condition Condition { get; set; }

        public bool ShowOnDisabled { get; set; } = true;

        public PageToolTipIdeCmpExtension() { }

        /// <summary>
        /// Holds the extension created on the first successful call so later calls reuse it instead
        /// of choosing a file again.
        /// </summary>
        WeakRef<PageToolTipExtension> weak_resolved = null;
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            PageToolTipExtension ext = null;
            try
            {
                if (weak_resolved?.TryGetTarget(out ext) == true)
                {
                    return ext.ProvideValue(serviceProvider);
                }

                string ttFile = null;
                // Example: Condition LT with Version 16 picks TrueFileName when IdeVersion is 15
                // and FalseFileName when it is 16.
                switch (Condition)
                {
                    case Condition.LT:
                        ttFile = Utils.IdeVersion < Version ? TrueFileName : FalseFileName;
                        break;
                    case Condition.GT:
                        ttFile = Utils.IdeVersion > Version ? TrueFileName : FalseFileName;
                        break;
                    case Condition.GTE:
                        ttFile = Utils.IdeVersion >= Version ? TrueFileName : FalseFileName;
                        break;
                    case Condition.LTE:
                        ttFile = Utils.IdeVersion <= Version ? TrueFileName : FalseFileName;
                        break;
                    default:
                        ttFile = Utils.IdeVersion == Version ? TrueFileName : FalseFileName;
                        break;
                }

                // A null file name, or a target that is not a FrameworkElement, ends with null, so
                // the element gets no tooltip.
                if (ttFile != null)
                {
                    var provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
                    if (provideValueTarget?.TargetObject is FrameworkElement target)
                    {
                        ext = new PageToolTipExtension(target, ttFile);
                        ext.ShowOnDisabled = ShowOnDisabled;
                        weak_resolved = new WeakRef<PageToolTipExtension>(ext, false);

                        return ext.ProvideValue(serviceProvider);
                    }
                }
            }
            catch { }
            // Also reached when any step throws, since exceptions are swallowed.
            return null;
        }
    }

    /// <summary>
    /// Description for PageToolTipExtension.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PageToolTipExtension : MarkupExtension
    {
        /// <summary>
        /// Set by the constructor, ProvideValue and Attach, and cleared by Cleanup.
        /// </summary>
        private FrameworkElement target;
        private PageControl page;

        public string FileName { get; set; }
        public bool ShowOnDisabled { get; set; } = true;
        /// <summary>
        /// Returned from Attach as the element's ToolTip value and later recognised by object
        /// reference, so the real content is loaded only when the tooltip first opens.
        /// </summary>
        private const string ToolTipMarker = "";

        public PageToolTipExtension()
        {
        }

        /// <summary>
        /// Passing attach as false creates the extension without touching the element's ToolTip.
        /// </summary>
        public PageToolTipExtension(FrameworkElement elem, string fileName, bool attach = true)
        {
            target = elem;
            FileName = fileName;
            if (attach) target.ToolTip = Attach();
        }

        /// <summary>
        /// Unhooks both handlers and drops the element and page references, so this instance stops
        /// reacting to loads and tooltip openings.
        /// </summary>
        public void Cleanup()
        {
            if (target != null)
            {
                target.Loaded -= TargetObject_OnLoaded;
                target.ToolTipOpening -= TargetObject_ToolTipOpening;
                target = null;
            }

            page = null;
        }

        /// <summary>
        /// Looks up the PageContext for the page's runtime type, combines its HtmlHelpDir with
        /// FileName and parses that file; the parser returns a delegate that is invoked at once to
        /// build the content. A missing context, directory or file, or any exception, gives null.
        /// </summary>
        private object ResolveTooltip(string tooltip)
        {
            try
            {
                PageContext pc;
                if (PageContext.TryGetForType(page.GetType(), out pc))
                {
                    if (pc.HtmlHelpDir != null)
                    {
                        string fileName = System.IO.Path.Combine(pc.HtmlHelpDir, FileName);
                        if (System.IO.File.Exists(fileName))
                        {
                            try
                            {
                                return HtmlTooltipParser.ParseHtmlToTooltip(System.IO.File.ReadAllText(fileName), pc.HtmlHelpDir)();
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        private void AttachEvents()
        {
            try
            {
                if (target != null)
                {
                    ToolTipService.SetIsEnabled(target, false);
                    ToolTipService.SetShowOnDisabled(target, ShowOnDisabled);
                    // Removing before adding keeps a single subscription however often this runs.
                    target.ToolTipOpening -= TargetObject_ToolTipOpening;
                    // Ok, can't find a way to subcribe after an event is fired, so 
                    // unsubcribe and resubcribe.  Also tooltip will not open if it's 
                    // position doens't change, so disable tooltip, then re-subscribe.
                    target.ToolTipOpening += TargetObject_ToolTipOpening;
                    ToolTipService.SetIsEnabled(target, true);

                    if (Utils.IsMouseOverElement(target))
                    {
                        // The mouse may already be over `target`, so we need to raise
                        // a MouseMove event cause WPF will otherwise not open the tooltip
                        Point pos = Mouse.GetPosition(target);
                        MouseEventArgs args = new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount);
                        args.RoutedEvent = Mouse.MouseMoveEvent;
                        args.Source = target;
                        target.RaiseEvent(args);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs an ancestor PageControl; without one it returns null and the element has no
        /// tooltip. Handlers are hooked now if the element is loaded, otherwise on its first
        /// Loaded, which unsubscribes itself.
        /// </summary>
        private object Attach()
        {
            try
            {
                if (target != null)
                {
                    PageControl control = Utils.FindAncestor<PageControl>(target);
                    if (control != null)
                    {
                        page = control;
                        page.AttachTooltip(this);

                        if (target.IsLoaded)
                        {
                            AttachEvents();
                        }
                        else
                        {
                            target.Loaded += TargetObject_OnLoaded;
                        }

                        return ToolTipMarker;
                    }
                }
            }
            catch { }

            return null;
        }

        private void TargetObject_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (target != null)
            {
                target.Loaded -= TargetObject_OnLoaded;
                AttachEvents();
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                // Find out how the result of the ProvideValue method will be used.
                var provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
                // Overwrites target with the element the markup is applied to, so a reused
                // instance follows the latest element; a non-FrameworkElement leaves target null
                // and Attach returns null.
                target = provideValueTarget?.TargetObject as FrameworkElement;

                return Attach();
            }
            catch { }
            return null;
        }

        private void TargetObject_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
        {
            if (page != null)
            {
                var tb = sender as FrameworkElement;
                if (tb != null)
                {
                    // When hover tooltips are not supported, an opening caused by hovering, with
                    // the mouse over and no keyboard focus inside, is cancelled; keyboard-driven
                    // openings go on.
                    if (!MousePage.IsHoverTooltipSupported && Utils.IsMouseOverElement(tb) && !tb.IsKeyboardFocusWithin)
                    {
                        e.Handled = true;
                        return;
                    }

                    // After replacement ToolTip no longer holds the marker, so the file is read
                    // only once; a null result leaves the element with a null ToolTip.
                    if ((object)ToolTipMarker == tb.ToolTip)
                    {
                        tb.ToolTip = ResolveTooltip(FileName);
                    }

                    // The page's answer decides: true suppresses the standard WPF tooltip because
                    // the page shows its own popup, false lets WPF show ToolTip normally.
                    e.Handled = page.OpenPopupForToolTip(tb);
                }
            }
        }
    }
}
